// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Tree
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Tells, while the tree layout runs, which edges keep none of their old bends: the edges that
  /// the layout reversed to make the tree directed. The layout registers it under <see cref="DataKey"/>.
  /// </summary>
  internal sealed class RemoveEdgeBendsDataProvider
  {
    internal static readonly ValueDataKey<RemoveEdgeBendsDataProvider> DataKey =
      new ValueDataKey<RemoveEdgeBendsDataProvider>("zaldaNia.Layout.Tree.TreeLayout.RemoveEdgeBendsDataKey");

    private readonly LayoutGraph graph;
    private readonly HashSet<Edge> edges = new HashSet<Edge>();

    internal RemoveEdgeBendsDataProvider(LayoutGraph graph)
    {
      this.graph = graph;
    }

    /// <summary>The provider registered for the graph, or null.</summary>
    [CanBeNull]
    internal static RemoveEdgeBendsDataProvider GetInstance(LayoutGraph graph) => graph.Context.GetData(DataKey);

    /// <summary>Marks the edge as one whose old bends are not kept.</summary>
    internal void AddEdge(Edge edge) => edges.Add(edge);

    /// <summary>Whether the edge's old bends are not kept.</summary>
    internal bool this[Edge edge] => edges.Contains(edge);
  }
}
