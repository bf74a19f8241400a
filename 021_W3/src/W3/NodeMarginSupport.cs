using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// Node margins: the space that is kept free around a node, registered under the node margin key.
  /// </summary>
  internal static class NodeMarginSupport
  {
    /// <summary>Whether the graph has node margins registered.</summary>
    internal static bool HasMargins(LayoutGraph graph) => graph.Context.GetItemData(bXdP.TXgL) != null;

    /// <summary>The margins of the node; empty when none are registered.</summary>
    internal static InsetsD GetMargins(LayoutGraph graph, Node node)
    {
      var margins = graph.Context.GetItemData(bXdP.TXgL);
      return margins?[node] ?? InsetsD.Empty;
    }

    /// <summary>The node's bounds grown by its margins.</summary>
    internal static RectD GetBoundsWithMargins(LayoutGraph graph, Node node) => node.Layout.Bounds + GetMargins(graph, node);
  }
}
