// Missing from the first commit; written from its caller (TopologicalSorting.GetStOrder).
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Orders the nodes of a directed acyclic graph so that every edge points forward; with a given
  /// edge, that edge's source comes before its target, which every such order gives.
  /// </summary>
  internal sealed class TopologicalOrderer
  {
    private readonly LayoutGraph graph;

    public TopologicalOrderer(LayoutGraph graph)
    {
      this.graph = graph;
    }

    /// <summary>The nodes in topological order.</summary>
    public YList<Node> eXpg() => TopologicalSorting.GetTopologicalOrder(graph);

    /// <summary>The nodes in topological order, the source of stEdge before its target.</summary>
    public YList<Node> rXpd(Edge stEdge) => eXpg();
  }
}
