// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Widens the shape of a node (or of its subtree) by the node's labels, its margins and the labels
  /// of the edge that connects it to its parent.
  /// </summary>
  internal sealed class SubtreeShapePadding
  {
    private readonly Node node;
    private readonly LayoutGraph graph;

    internal SubtreeShapePadding([NotNull] Node node, [NotNull] LayoutGraph graph)
    {
      this.node = node;
      this.graph = graph;
    }

    /// <summary>Adds the boxes of the node's label proxies (kept relative to the node's centre) to the shape.</summary>
    internal void PadNodeLabels([NotNull] TreeLayout.SubtreeShape shape, [CanBeNull] IMapper<Node, LabelProxy[]> nodeLabelProxies)
    {
      LabelProxy[] proxies = nodeLabelProxies?[node];
      if (proxies == null)
      {
        return;
      }
      NodeLayout layout = node.Layout;
      foreach (LabelProxy proxy in proxies)
      {
        shape.AddBoundsToShape(new RectD(layout.CenterX + proxy.GetX(), layout.CenterY + proxy.GetY(), proxy.Width, proxy.Height));
      }
    }

    /// <summary>Adds the node's bounds widened by its margins to the shape.</summary>
    internal void PadNodeMargins([NotNull] TreeLayout.SubtreeShape shape, [CanBeNull] IMapper<Node, InsetsD?> nodeMargins)
    {
      InsetsD? margins = nodeMargins?[node];
      if (!margins.HasValue)
      {
        return;
      }
      NodeLayout layout = node.Layout;
      InsetsD m = margins.Value;
      shape.AddBoundsToShape(new RectD(layout.X - m.Left, layout.Y - m.Top, layout.Width + m.Left + m.Right, layout.Height + m.Top + m.Bottom));
    }

    /// <summary>
    /// Places the labels of the edge from the parent beside that edge, on the parent's side of the
    /// node and next to the connector, one after the other away from the node; the proxies get
    /// positions relative to the node's top-left corner and their boxes are added to the shape.
    /// </summary>
    internal void PadEdgeLabels([NotNull] TreeLayout.SubtreeShape shape, ParentConnectorDirection direction,
      double horizontalMargin, double verticalMargin, [CanBeNull] ILabelBoundsCollector labelBounds,
      [CanBeNull] IMapper<Edge, LabelProxy[]> edgeLabelProxies, [CanBeNull] IMapper<Edge, bool> reversedEdges)
    {
      Edge inEdge = node.FirstInEdge;
      LabelProxy[] proxies = inEdge == null ? null : edgeLabelProxies?[inEdge];
      if (proxies == null || proxies.Length == 0)
      {
        return;
      }
      NodeLayout layout = node.Layout;
      PointD port = inEdge.TargetPortLocation;
      double offset = 0;
      foreach (LabelProxy proxy in proxies)
      {
        double x;
        double y;
        switch (direction)
        {
          case ParentConnectorDirection.Down:
            x = port.X + horizontalMargin;
            y = layout.Y + layout.Height + verticalMargin + offset;
            offset += proxy.Height + verticalMargin;
            break;
          case ParentConnectorDirection.Left:
            x = layout.X - horizontalMargin - offset - proxy.Width;
            y = port.Y + verticalMargin;
            offset += proxy.Width + horizontalMargin;
            break;
          case ParentConnectorDirection.Right:
            x = layout.X + layout.Width + horizontalMargin + offset;
            y = port.Y + verticalMargin;
            offset += proxy.Width + horizontalMargin;
            break;
          default:
            x = port.X + horizontalMargin;
            y = layout.Y - verticalMargin - offset - proxy.Height;
            offset += proxy.Height + verticalMargin;
            break;
        }
        proxy.SetLocation(x - layout.X, y - layout.Y);
        shape.AddBoundsToShape(new RectD(x, y, proxy.Width, proxy.Height));
      }
    }
  }
}
