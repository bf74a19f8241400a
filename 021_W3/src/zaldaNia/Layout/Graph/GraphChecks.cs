// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Graph
{
  using zaldaNia.Annotations;
  using zaldaNia.Utils;

  /// <summary>Structural queries on a layout graph.</summary>
  internal static class GraphChecks
  {
    /// <summary>The self-loops of the graph, in edge order.</summary>
    [NotNull]
    internal static YList<Edge> GetSelfLoops([NotNull] LayoutGraph graph)
    {
      var selfLoops = new YList<Edge>();
      foreach (Edge edge in graph.Edges)
      {
        if (edge.SelfLoop)
        {
          selfLoops.Add(edge);
        }
      }
      return selfLoops;
    }

    /// <summary>
    /// Whether the edges of the group node cannot be tree edges: the group contains nodes (the tree
    /// layout lays out such groups around their content) and has edges of its own.
    /// </summary>
    internal static bool ParentOfGroupMustBeSelfLoopSuppler([NotNull] this LayoutGraph graph, [NotNull] Node groupNode)
    {
      return groupNode.Degree > 0 && graph.Has_Children(groupNode);
    }
  }
}
