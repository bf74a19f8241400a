// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Partial
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Places one subgraph of the partial layout: it tries the subgraph's location candidates (best
  /// first) and then rings of positions around the current center, and keeps the first position
  /// where the subgraph keeps the minimum distance to everything already placed and stays inside
  /// the constraints' area.
  /// </summary>
  public partial class SubgraphPlacer
  {
    private double minimumDistance;
    private bool considerNodeAlignment;
    private bool considerEdges;
    private bool compaction;
    private bool resolveOverlaps;
    private int maximumIterations = int.MaxValue;
    private int searchSteps = 500;
    private TimeSpan maximumDuration = TimeSpan.MaxValue;

    internal void SetMinimumDistance(double distance) => minimumDistance = distance;

    internal void SetConsiderNodeAlignment(bool consider) => considerNodeAlignment = consider;

    internal void SetConsiderEdges(bool consider) => considerEdges = consider;

    internal void SetCompaction(bool compact) => compaction = compact;

    internal void SetResolveOverlaps(bool resolve) => resolveOverlaps = resolve;

    internal void SetMaximumIterations(int iterations) => maximumIterations = iterations;

    internal void SetSearchSteps(int steps) => searchSteps = steps;

    internal void SetMaximumDuration(TimeSpan duration) => maximumDuration = duration;

    /// <summary>
    /// Moves the subgraph to a free position and returns true, or leaves it at its current center
    /// and returns false when none was found in time. Without overlap resolution the current
    /// center is kept as it is. Placed elements are never moved here, whether or not
    /// <paramref name="keepFixedElements"/> is set.
    /// </summary>
    internal bool Place(LayoutGraph graph, ISet<LayoutGraphItem> placed, PartialSubgraph subgraph, PlacementConstraints constraints, bool keepFixedElements)
    {
      if (!resolveOverlaps)
      {
        return true;
      }
      DateTime start = DateTime.UtcNow;
      PointD origin = subgraph.GetCenter();
      var placedNodes = new List<RectD>();
      var placedEdges = new List<Edge>();
      foreach (LayoutGraphItem item in placed)
      {
        if (item is Node node && !subgraph.Contains(node))
        {
          placedNodes.Add(node.Layout.Bounds);
        }
        else if (item is Edge edge && considerEdges && !subgraph.Contains(edge.Source) && !subgraph.Contains(edge.Target))
        {
          placedEdges.Add(edge);
        }
      }
      double step = Math.Max(1, minimumDistance);
      int iterations = 0;

      foreach (PointD position in GetPositions(subgraph, origin, step))
      {
        if (iterations++ >= maximumIterations || DateTime.UtcNow - start > maximumDuration)
        {
          break;
        }
        subgraph.MoveCenterTo(position);
        if (IsFree(subgraph, placedNodes, placedEdges, constraints))
        {
          return true;
        }
      }
      subgraph.MoveCenterTo(origin);
      return false;
    }

    /// <summary>
    /// The positions to try, in order: the current center; the candidates' points closest to it
    /// (with node alignment, further points along each candidate line too); then rings of growing
    /// radius around it, nearest points of a ring first when compaction is on.
    /// </summary>
    private IEnumerable<PointD> GetPositions(PartialSubgraph subgraph, PointD origin, double step)
    {
      yield return origin;
      var candidates = subgraph.GetLocationCandidates();
      if (candidates != null)
      {
        foreach (LocationCandidate candidate in candidates)
        {
          PointD closest = candidate.GetClosestPoint(origin);
          yield return closest;
          if (considerNodeAlignment)
          {
            double length = Math.Sqrt((candidate.End.X - candidate.Start.X) * (candidate.End.X - candidate.Start.X) + (candidate.End.Y - candidate.Start.Y) * (candidate.End.Y - candidate.Start.Y));
            if (length > 0)
            {
              double ux = (candidate.End.X - candidate.Start.X) / length;
              double uy = (candidate.End.Y - candidate.Start.Y) / length;
              for (int i = 1; i <= searchSteps; i++)
              {
                PointD forward = candidate.GetClosestPoint(new PointD(closest.X + ux * step * i, closest.Y + uy * step * i));
                PointD backward = candidate.GetClosestPoint(new PointD(closest.X - ux * step * i, closest.Y - uy * step * i));
                if (forward.Equals(closest) && backward.Equals(closest)) break;
                yield return forward;
                yield return backward;
              }
            }
          }
        }
      }
      for (int ring = 1; ring <= searchSteps; ring++)
      {
        var points = new List<PointD>();
        double d = ring * step;
        // The square ring at distance d, sampled every step.
        for (int i = -ring; i <= ring; i++)
        {
          points.Add(new PointD(origin.X + i * step, origin.Y - d));
          points.Add(new PointD(origin.X + i * step, origin.Y + d));
          if (i != -ring && i != ring)
          {
            points.Add(new PointD(origin.X - d, origin.Y + i * step));
            points.Add(new PointD(origin.X + d, origin.Y + i * step));
          }
        }
        if (compaction)
        {
          points.Sort((a, b) => ((a.X - origin.X) * (a.X - origin.X) + (a.Y - origin.Y) * (a.Y - origin.Y))
            .CompareTo((b.X - origin.X) * (b.X - origin.X) + (b.Y - origin.Y) * (b.Y - origin.Y)));
        }
        foreach (PointD p in points)
        {
          yield return p;
        }
      }
    }

    private bool IsFree(PartialSubgraph subgraph, List<RectD> placedNodes, List<Edge> placedEdges, PlacementConstraints constraints)
    {
      RectD bounds = subgraph.GetBounds();
      if (constraints != null)
      {
        if (constraints.Area.HasValue && !constraints.AreaResizable && !constraints.Area.Value.Contains(bounds, 0.001))
        {
          return false;
        }
        foreach (RectD obstacle in constraints.Obstacles)
        {
          if (obstacle.Intersects(bounds))
          {
            return false;
          }
        }
      }
      foreach (Node node in subgraph.GetAllNodes())
      {
        RectD enlarged = node.Layout.Bounds.GetEnlarged(minimumDistance);
        foreach (RectD other in placedNodes)
        {
          if (enlarged.Intersects(other))
          {
            return false;
          }
        }
        foreach (Edge edge in placedEdges)
        {
          PointD previous = edge.SourcePortLocation;
          foreach (Bend bend in edge.Bends)
          {
            var next = new PointD(bend.X, bend.Y);
            if (enlarged.IntersectsLine(previous, next)) return false;
            previous = next;
          }
          if (enlarged.IntersectsLine(previous, edge.TargetPortLocation)) return false;
        }
      }
      return true;
    }
  }
}
