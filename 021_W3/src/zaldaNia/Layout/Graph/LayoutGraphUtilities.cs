using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// Measurements on a layout graph.
  /// </summary>
  public static class LayoutGraphUtilities
  {
    /// <summary>
    /// The smallest rectangle that holds the given nodes, the paths of the given edges and,
    /// when asked, their labels and the nodes' margins. Empty when there is nothing to hold.
    /// </summary>
    public static RectD GetBounds([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Node> nodes, [NotNull] IEnumerable<Edge> edges,
        bool includeNodeLabels = false, bool includeEdgeLabels = false, bool includeMargins = false)
    {
      RectD bounds = RectD.Empty;
      foreach (Node node in nodes)
      {
        RectD nodeBounds = node.Layout.Bounds;
        if (includeMargins)
        {
          nodeBounds = W3.NodeMarginSupport.GetBoundsWithMargins(graph, node);
        }
        bounds = bounds + nodeBounds;
        if (includeNodeLabels)
        {
          foreach (NodeLabel label in node.Labels)
          {
            bounds = bounds + label.Layout.GetBounds();
          }
        }
      }
      foreach (Edge edge in edges)
      {
        bounds = bounds + edge.SourcePortLocation;
        foreach (Bend bend in edge.Bends)
        {
          bounds = bounds + bend.Location;
        }
        bounds = bounds + edge.TargetPortLocation;
        if (includeEdgeLabels)
        {
          foreach (EdgeLabel label in edge.Labels)
          {
            bounds = bounds + label.Layout.GetBounds();
          }
        }
      }
      return bounds;
    }
  }
}
