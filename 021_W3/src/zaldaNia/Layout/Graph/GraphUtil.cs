// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Graph
{
  using zaldaNia.Annotations;

  /// <summary>Edge helpers of the tree layout.</summary>
  internal static class GraphUtil
  {
    /// <summary>
    /// Takes the edge's path out of the drawing: its bends are dropped, since the layout reverses
    /// the edge and routes it anew.
    /// </summary>
    internal static void HideEdge([NotNull] LayoutGraph graph, [NotNull] Edge edge)
    {
      edge.ClearBends();
    }
  }
}
