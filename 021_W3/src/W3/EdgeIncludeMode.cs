// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>How an edge takes part in routing, by its router scope (ignore, path, path as needed, segments as needed).</summary>
  internal enum EdgeIncludeMode
  {
    LWv0, yWvf, XWvI, qWvZ
  }
}
