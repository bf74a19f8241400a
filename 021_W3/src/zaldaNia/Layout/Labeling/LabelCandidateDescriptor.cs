namespace zaldaNia.Layout.Labeling
{
  /// <summary>The plain descriptor of a label candidate.</summary>
  internal class LabelCandidateDescriptor : ILabelCandidateDescriptor
  {
  }

  /// <summary>A descriptor that carries more than the plain one.</summary>
  internal interface IExtendedLabelCandidateDescriptor : ILabelCandidateDescriptor
  {
  }
}
