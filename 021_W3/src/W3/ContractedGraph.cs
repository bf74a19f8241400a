// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// A graph seen one hierarchy level at a time: the nodes are keyed by the mapper given at
  /// construction (a node's parent group), and a level shows only the nodes whose key is that
  /// level's root.
  /// </summary>
  internal partial class ContractedGraph<T>
  {
    private readonly LayoutGraph graph;
    private readonly IMapper<Node, T> keys;
    private LayoutGraphHider hider;

    internal ContractedGraph(LayoutGraph graph, IMapper<Node, T> keys)
    {
      this.graph = graph;
      this.keys = keys;
    }

    /// <summary>
    /// Hides every node (with its edges) whose key is not the given root, so that only that
    /// level's nodes stay in the graph until UnswapOldNodeData.
    /// </summary>
    internal void SwapOldNodeData(T root)
    {
      hider = new LayoutGraphHider(graph);
      foreach (Node node in graph.Nodes.ToYList())
      {
        if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(keys[node], root))
        {
          hider.Hide(node);
        }
      }
    }

    /// <summary>Brings back the nodes and edges that SwapOldNodeData hid.</summary>
    internal void UnswapOldNodeData()
    {
      hider.UnhideAll();
      hider = null;
    }
  }
}
