// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>The stored path of an edge: its port offsets (relative to the node centers) and its bends.</summary>
  internal partial class StoredEdgePath
  {
    internal PointD lX5Y;
    internal PointD bX51;
    internal PointD[] BX5l = System.Array.Empty<PointD>();
  }
}
