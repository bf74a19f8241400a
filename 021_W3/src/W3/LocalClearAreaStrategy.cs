// Missing from the first commit; written from its callers in ClearAreaLayout.
namespace W3
{
  using System;
  using zaldaNia.Geometry;
  using zaldaNia.Utils;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Partial;

  /// <summary>
  /// The local clear-area strategies (LocalIndividual, LocalUniform): the area is cleared by the
  /// clear-area algorithm with the layout's local strategy, which shifts only what is near the
  /// area.
  /// </summary>
  internal sealed class LocalClearAreaStrategy : ILayoutAlgorithm
  {
    private readonly ClearAreaLayout layout;

    internal LocalClearAreaStrategy(ClearAreaLayout layout)
    {
      this.layout = layout;
    }

    public void ApplyLayout(LayoutGraph graph)
    {
      new ClearAreaAlgorithm(layout, layout.ClearAreaStrategy).ApplyLayout(graph);
    }

    /// <summary>The side of the bounds nearest to the point.</summary>
    internal static PortSides J2XE(RectD bounds, PointD point)
    {
      double left = Math.Abs(point.X - bounds.X);
      double right = Math.Abs(bounds.X + bounds.Width - point.X);
      double top = Math.Abs(point.Y - bounds.Y);
      double bottom = Math.Abs(bounds.Y + bounds.Height - point.Y);
      double min = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
      if (min == top) return PortSides.Top;
      if (min == bottom) return PortSides.Bottom;
      if (min == left) return PortSides.Left;
      return PortSides.Right;
    }

    /// <summary>The rectangle enlarged by the tolerance on every side.</summary>
    internal static RectD h274(RectD bounds, double tolerance)
    {
      return bounds.GetEnlarged(tolerance);
    }

    /// <summary>
    /// The node margins to use while clearing: the given ones, except that helper nodes (nodes
    /// whose edges are all helper edges) get none.
    /// </summary>
    internal static IMapper<Node, InsetsD?> t27t(LayoutGraph graph, IMapper<Node, InsetsD?> margins, IMapper<Edge, bool> isHelperEdge)
    {
      return Mappers.FromDelegate<Node, InsetsD?>(node =>
      {
        if (node.Degree > 0)
        {
          bool helper = true;
          foreach (Edge edge in node.Edges)
          {
            if (!isHelperEdge[edge])
            {
              helper = false;
              break;
            }
          }
          if (helper) return null;
        }
        return margins?[node];
      }, null);
    }
  }
}
