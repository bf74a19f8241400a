// Missing from the first commit; written from its caller (EdgeRouter.RouteSimpleEdges): moves the
// inner segments of orthogonally routed edges onto the grid lines, keeping a minimum distance to
// the nodes.
namespace W3
{
  using System;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal sealed class GridSegmentSnapper : ILayoutAlgorithm
  {
    private double minimumDistance;
    private bool gridEnabled;
    private double gridSpacing;
    private double originX;
    private double originY;

    /// <summary>The distance a moved segment keeps to the nodes other than its edge's ends.</summary>
    internal void MWKF(double distance) => minimumDistance = distance;

    internal void AWKT(bool enabled) => gridEnabled = enabled;

    internal void VWKn(double spacing) => gridSpacing = spacing;

    internal void RWKo(double x, double y)
    {
      originX = x;
      originY = y;
    }

    /// <summary>
    /// For each edge marked in the route-edges data (all edges without such data), moves every
    /// horizontal or vertical segment that touches no port to the nearest grid line, together with
    /// the bends at its ends. A move that would bring the segment closer than the minimum distance
    /// to another node is left out. Nothing changes while the grid is off.
    /// </summary>
    public void ApplyLayout(LayoutGraph graph)
    {
      if (!gridEnabled || gridSpacing <= 0)
      {
        return;
      }
      IMapper<Edge, bool> routeEdges = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
      foreach (Edge edge in graph.Edges)
      {
        if (routeEdges != null && !routeEdges[edge])
        {
          continue;
        }
        PointD[] points = GraphPathHelpers.GetPathPoints(edge);
        bool moved = false;
        for (int i = 1; i + 2 < points.Length; i++)
        {
          PointD start = points[i];
          PointD end = points[i + 1];
          PointD newStart, newEnd;
          if (start.Y == end.Y)
          {
            double y = originY + Math.Round((start.Y - originY) / gridSpacing) * gridSpacing;
            newStart = new PointD(start.X, y);
            newEnd = new PointD(end.X, y);
          }
          else if (start.X == end.X)
          {
            double x = originX + Math.Round((start.X - originX) / gridSpacing) * gridSpacing;
            newStart = new PointD(x, start.Y);
            newEnd = new PointD(x, end.Y);
          }
          else
          {
            continue;
          }
          if (newStart == start || KeepsDistance(graph, edge, points[i - 1], newStart) && KeepsDistance(graph, edge, newStart, newEnd) && KeepsDistance(graph, edge, newEnd, points[i + 2]))
          {
            moved |= newStart != start;
            points[i] = newStart;
            points[i + 1] = newEnd;
          }
        }
        if (moved)
        {
          GraphPathHelpers.SetPathPoints(edge, points);
        }
      }
    }

    private bool KeepsDistance(LayoutGraph graph, Edge edge, PointD start, PointD end)
    {
      foreach (Node node in graph.Nodes)
      {
        if (node == edge.Source || node == edge.Target)
        {
          continue;
        }
        RectD bounds = node.Layout.Bounds;
        var zone = new RectD(bounds.X - minimumDistance, bounds.Y - minimumDistance,
          bounds.Width + 2 * minimumDistance, bounds.Height + 2 * minimumDistance);
        if (LineSegment.BoxIntersectsSegment(zone, start, end))
        {
          return false;
        }
      }
      return true;
    }
  }
}
