// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal abstract partial class hOh
  {
    /// <summary>The base adjustment: a changeable copy of the original, which may be frozen.</summary>
    protected virtual EdgeLabelPreferredPlacement gNoN( EdgeLabelPreferredPlacement original) => new EdgeLabelPreferredPlacement(original);
  }
}
