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
    /// <summary>The graph whose nodes and edges are walked.</summary>
    internal zaldaNia.Layout.Graph.LayoutGraph o2rC;

    protected I2r6()
    {
    }

    protected I2r6(zaldaNia.Layout.Graph.LayoutGraph graph)
    {
      o2rC = graph;
    }

    /// <summary>Sets the graph whose nodes and edges are walked.</summary>
    internal void u2rB(zaldaNia.Layout.Graph.LayoutGraph graph)
    {
      o2rC = graph;
    }

    protected abstract void ANSO();
    internal abstract IForwardIterator<zaldaNia.Layout.Graph.Edge> cNSr(zaldaNia.Layout.Graph.Node node);
    internal abstract IForwardIterator<zaldaNia.Layout.Graph.Node> xNSo();
  }
}
