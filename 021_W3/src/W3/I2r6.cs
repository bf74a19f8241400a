// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal abstract partial class I2r6
  {
    protected abstract void ANSO();
    internal abstract aNN<zaldaNia.Layout.Graph.Edge> cNSr(zaldaNia.Layout.Graph.Node node);
    internal abstract aNN<zaldaNia.Layout.Graph.Node> xNSo();
  }
}
