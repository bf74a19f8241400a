// Missing from the first commit; written from its caller (EdgeRouter.RouteSimpleEdges, the edge
// router's shortcut when it has no time left): a fast orthogonal router that gives each edge the
// cheapest of a few fixed path shapes between its ports.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Router;
  using zaldaNia.Utils;

  internal sealed class FastOrthogonalRouter : ILayoutAlgorithm
  {
    private MonotonicPathRestrictions monotonicRestriction;
    private int candidateCount = 5;
    private double bendCost = 1;
    private double edgeDistanceCost;
    private double nodeCrossingCost = 1;
    private double nodeToEdgeDistance;
    private bool gridEnabled;
    private double gridSpacing;

    /// <summary>The grid origin; used while the grid is enabled.</summary>
    internal PointD XWHw { get; set; }

    /// <summary>The directions in which paths may only advance; every shape tried here keeps them.</summary>
    internal void WWH8(MonotonicPathRestrictions restriction) => monotonicRestriction = restriction;

    /// <summary>How many of the path shapes (straight, two L shapes, two Z shapes) are tried.</summary>
    internal void nWHH(int count) => candidateCount = count;

    internal void iWHt(double cost) => bendCost = cost;

    /// <summary>The cost of a segment that runs along a segment routed before.</summary>
    internal void zWHh(double cost) => edgeDistanceCost = cost;

    internal void aWHa(double cost) => nodeCrossingCost = cost;

    internal void qWHr(double distance) => nodeToEdgeDistance = distance;

    internal void vWHT(bool enabled) => gridEnabled = enabled;

    internal void YWHi(double spacing) => gridSpacing = spacing;

    /// <summary>
    /// Routes the edges marked in the route-edges data (all edges without such data) between their
    /// current ports. Nodes other than the edge's own count as crossed when a segment comes closer
    /// than the node-to-edge distance; a segment lying on one routed before costs the edge distance
    /// cost. Every shape advances monotonically in both directions, so each monotonic restriction
    /// holds.
    /// </summary>
    public void ApplyLayout(LayoutGraph graph)
    {
      IMapper<Edge, bool> routeEdges = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
      var routedSegments = new List<LineSegment>();
      foreach (Edge edge in graph.Edges)
      {
        if (routeEdges != null && !routeEdges[edge])
        {
          continue;
        }
        PointD[] best = null;
        double bestCost = double.MaxValue;
        foreach (PointD[] candidate in CreateCandidates(edge.SourcePortLocation, edge.TargetPortLocation))
        {
          double cost = GetCost(graph, edge, candidate, routedSegments);
          if (cost < bestCost)
          {
            bestCost = cost;
            best = candidate;
          }
        }
        GraphPathHelpers.SetPathPoints(edge, best);
        routedSegments.AddRange(GraphPathHelpers.GetSegments(best));
      }
    }

    private List<PointD[]> CreateCandidates(PointD source, PointD target)
    {
      var shapes = new List<PointD[]>();
      if (source.X == target.X || source.Y == target.Y)
      {
        shapes.Add(new[] { source, target });
      }
      shapes.Add(new[] { source, new PointD(target.X, source.Y), target });
      shapes.Add(new[] { source, new PointD(source.X, target.Y), target });
      double middleY = Snap((source.Y + target.Y) * 0.5, XWHw.Y);
      shapes.Add(new[] { source, new PointD(source.X, middleY), new PointD(target.X, middleY), target });
      double middleX = Snap((source.X + target.X) * 0.5, XWHw.X);
      shapes.Add(new[] { source, new PointD(middleX, source.Y), new PointD(middleX, target.Y), target });
      if (shapes.Count > Math.Max(1, candidateCount))
      {
        shapes.RemoveRange(Math.Max(1, candidateCount), shapes.Count - Math.Max(1, candidateCount));
      }
      return shapes;
    }

    private double Snap(double value, double origin)
    {
      return gridEnabled && gridSpacing > 0 ? origin + Math.Round((value - origin) / gridSpacing) * gridSpacing : value;
    }

    private double GetCost(LayoutGraph graph, Edge edge, PointD[] path, List<LineSegment> routedSegments)
    {
      double cost = bendCost * (path.Length - 2);
      foreach (LineSegment segment in GraphPathHelpers.GetSegments(path))
      {
        foreach (Node node in graph.Nodes)
        {
          if (node == edge.Source || node == edge.Target)
          {
            continue;
          }
          RectD bounds = node.Layout.Bounds;
          var zone = new RectD(bounds.X - nodeToEdgeDistance, bounds.Y - nodeToEdgeDistance,
            bounds.Width + 2 * nodeToEdgeDistance, bounds.Height + 2 * nodeToEdgeDistance);
          if (LineSegment.BoxIntersectsSegment(zone, segment.FirstEndPoint, segment.SecondEndPoint))
          {
            cost += nodeCrossingCost;
          }
        }
        foreach (LineSegment other in routedSegments)
        {
          if (Overlaps(segment, other))
          {
            cost += edgeDistanceCost;
          }
        }
      }
      return cost;
    }

    private static bool Overlaps(LineSegment first, LineSegment second)
    {
      PointD a = first.FirstEndPoint, b = first.SecondEndPoint, c = second.FirstEndPoint, d = second.SecondEndPoint;
      if (a.Y == b.Y && c.Y == d.Y && a.Y == c.Y)
      {
        return Math.Min(Math.Max(a.X, b.X), Math.Max(c.X, d.X)) > Math.Max(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
      }
      if (a.X == b.X && c.X == d.X && a.X == c.X)
      {
        return Math.Min(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)) > Math.Max(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
      }
      return false;
    }
  }
}
