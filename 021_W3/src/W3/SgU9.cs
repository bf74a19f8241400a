// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using zaldaNia.Analysis;
  using zaldaNia.Layout.Grouping;
  using OBNOTO;

  internal partial interface SgU9
  {
    void KNj8(zaldaNia.Layout.Graph.LayoutGraph graph);
    void Dispose(zaldaNia.Layout.Graph.LayoutGraph graph);
  }
}
