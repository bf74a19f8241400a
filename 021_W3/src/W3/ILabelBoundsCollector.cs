// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>Takes the boxes of the labels that the tree layout has placed.</summary>
  internal interface ILabelBoundsCollector
  {
    void Include([NotNull] LayoutGraph graph, [NotNull] zaldaNia.Layout.Tree.LabelProxy label);
  }
}
