// Missing from the first commit; written from its callers (the circular layout).
namespace zaldaNia.Layout
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;

  /// <summary>Small queries on a layout graph.</summary>
  internal static class LayoutUtils
  {
    /// <summary>Whether any node of the graph has a label.</summary>
    internal static bool HasNodeLabels(LayoutGraph graph)
    {
      foreach (Node node in graph.Nodes)
      {
        if (node.Labels.Count > 0)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>The node's bounds grown by its registered margins.</summary>
    internal static RectD GetNodeBounds(LayoutGraph graph, Node node) => W3.NodeMarginSupport.GetBoundsWithMargins(graph, node);
  }
}
