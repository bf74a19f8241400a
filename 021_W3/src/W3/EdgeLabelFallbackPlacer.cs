// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class EdgeLabelFallbackPlacer
  {
    /// <summary>A box of the given size, upright and centered on the middle of the edge's path:
    /// where a label with no candidate is put.</summary>
    internal IOrientedRectangle GetLayout(Edge edge, ISize size)
    {
      return EdgeLabelPosition.CreateDefault().GetLabelBox(edge, size);
    }
  }
}
