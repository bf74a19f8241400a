// Missing from the first commit; written from its callers in PartialLayout.
namespace zaldaNia.Layout.Partial
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Finds location candidates for a subgraph whose edges to already placed neighbours should run
  /// straight: one horizontal candidate line through each placed neighbour's center, cheaper the
  /// closer it lies to the preferred location.
  /// </summary>
  internal sealed class EdgeAwarePositionSearch
  {
    private double searchRadius = 1;

    internal void SetSearchRadius(double radius)
    {
      searchRadius = radius;
    }

    internal SortedCandidateList<LocationCandidate> FindCandidates(LayoutGraph graph, PartialSubgraph subgraph, ISet<LayoutGraphItem> placed, PointD location, bool considerNodeAlignment)
    {
      var candidates = new SortedCandidateList<LocationCandidate>(LocationCandidate.CostComparer);
      double step = Math.Max(1, searchRadius);
      foreach (Node neighbor in subgraph.GetPlacedNeighbors())
      {
        if (!placed.Contains(neighbor)) continue;
        double y = neighbor.Layout.CenterY;
        // Cost counts search-radius steps away from the preferred y.
        int cost = (int) (Math.Abs(location.Y - y) / step);
        candidates.Add(new LocationCandidate(new PointD(location.X, y), new PointD(location.X, y), cost));
      }
      if (considerNodeAlignment)
      {
        var area = new SearchArea(location.X - 100 * step, location.Y - 100 * step, 200 * step, 200 * step, location);
        foreach (var candidate in AlignmentSearch.FindCandidates(graph, subgraph, area, location, true, step))
        {
          candidates.Add(candidate);
        }
      }
      if (candidates.Count == 0)
      {
        candidates.Add(new LocationCandidate(location, location, 0));
      }
      return candidates;
    }

    /// <summary>The rectangle that a search covers and the location it prefers.</summary>
    internal sealed class SearchArea
    {
      internal SearchArea(double x, double y, double width, double height, PointD location)
      {
        Bounds = new RectD(x, y, width, height);
        Location = location;
      }

      internal RectD Bounds { get; }
      internal PointD Location { get; }
    }
  }

  /// <summary>
  /// Finds location candidates that align the subgraph's center with the centers of other nodes:
  /// a vertical and a horizontal line through each of them, inside the search area.
  /// </summary>
  internal static class AlignmentSearch
  {
    internal static SortedCandidateList<LocationCandidate> FindCandidates(LayoutGraph graph, PartialSubgraph subgraph, EdgeAwarePositionSearch.SearchArea area, PointD location, bool neighborsOnly, double spacing)
    {
      var candidates = new SortedCandidateList<LocationCandidate>(LocationCandidate.CostComparer);
      RectD bounds = area.Bounds;
      double step = Math.Max(1, spacing);
      IEnumerable<Node> nodes = neighborsOnly ? (IEnumerable<Node>) subgraph.GetPlacedNeighbors() : graph.Nodes;
      foreach (Node node in nodes)
      {
        if (subgraph.Contains(node)) continue;
        PointD center = node.Layout.Center;
        if (center.X >= bounds.X && center.X <= bounds.X + bounds.Width)
        {
          int cost = (int) (Math.Abs(location.X - center.X) / step);
          candidates.Add(new LocationCandidate(new PointD(center.X, bounds.Y), new PointD(center.X, bounds.Y + bounds.Height), cost));
        }
        if (center.Y >= bounds.Y && center.Y <= bounds.Y + bounds.Height)
        {
          int cost = (int) (Math.Abs(location.Y - center.Y) / step);
          candidates.Add(new LocationCandidate(new PointD(bounds.X, center.Y), new PointD(bounds.X + bounds.Width, center.Y), cost));
        }
      }
      return candidates;
    }
  }
}
