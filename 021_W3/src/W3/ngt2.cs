// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class ngt2
  {
    internal abstract partial class VyRp : GraphCopier.DefaultCopyFactory
    {
      public abstract Node FNTo(LayoutGraph graph, Node original);
      protected abstract NodeLabel YNTD(Node node, NodeLabel original);
      protected abstract EdgeLabel HNTj(Edge edge, EdgeLabel original);
      public abstract Edge ONTG(LayoutGraph graph, Node source, Node target, Edge original);
      public abstract void iNTi(LayoutGraph source, LayoutGraph copy);
    }
  }
}
