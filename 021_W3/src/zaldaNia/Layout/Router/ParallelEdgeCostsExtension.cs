using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  /// Introduces costs for edges whose end nodes equal those of an edge that has been routed before.
  /// </summary>
  sealed class ParallelEdgeCostsExtension : PathSearchExtension
  {
    /// <summary>
    /// Endpoint pairs of edges already routed; a pair is added only when its path passes the start
    /// entrance and ends in a point range.
    /// </summary>
    private readonly HashSet<EndpointPair> routedPairs;
    /// <summary>
    /// Point ranges recorded per endpoint pair, used to tell which zero-size entrances an earlier
    /// parallel edge actually ended at.
    /// </summary>
    private readonly HashSet<EndpointRange> routedRanges;
    private double heuristicCost;
    private bool hasRoutedPredecessor;
    private EndpointPair currentPair;

    /// <summary>
    /// Initializes this extension.
    /// </summary>
    public ParallelEdgeCostsExtension()
    {
      routedPairs = new HashSet<EndpointPair>();
      routedRanges = new HashSet<EndpointRange>();
    }

    /// <summary>
    /// Determines whether an edge with the same end nodes as the current edge has been routed before.
    /// </summary>
    protected internal override void InitializeCurrentEdge()
    {
      base.InitializeCurrentEdge();

      currentPair = new EndpointPair(Context.CurrentEdge);
      hasRoutedPredecessor = routedPairs.Contains(currentPair);
    }

    /// <summary>
    /// Initializes this extension with the search costs.
    /// </summary>
    protected internal override void InitializeCurrentPathRequest()
    {
      base.InitializeCurrentPathRequest();

      var costs = Context.CurrentEdgeDescriptor.EdgeRouterCosts;
      // Two and a half bends; for example a bend cost of 4 gives a penalty of 10 per matching
      // entrance.
      heuristicCost = costs.BendCost * 2.5;
    }

    /// <summary>
    /// Once the search is complete, stores the end nodes and the entrance range
    /// of the last entrance of the current edge's path.
    /// </summary>
    protected internal override void FinalizeCurrentEdge()
    {
      base.FinalizeCurrentEdge();

      Graph.Edge current = Context.CurrentEdge;
      PathSearchResult result = Context.GetPathSearch().GetResult(current);

      // A path that ends at its start entrance records nothing, so a later parallel edge gets no
      // penalty from it.
      if (EndsBeyondStart(result))
      {
        Interval entranceRange = GetLastEntrance(result).EnterInterval.Range;
        // Only point ranges (size up to 1E-06) are recorded, because the equality lookup in
        // IsUnrecordedRange only makes sense for points.
        if (IsExtended(entranceRange)) return;

        var endPointsRelation = new EndpointPair(current);
        routedPairs.Add(endPointsRelation);
        routedRanges.Add(new EndpointRange(endPointsRelation, entranceRange));
      }
    }

    protected internal override double CalculateStartEntranceCost(CellEntrance entrance)
    {
      PathSearchRequest request = Context.CurrentRequest;

      // Applies only when a parallel edge was routed before and both request checks pass;
      // otherwise the start costs nothing extra.
      if (hasRoutedPredecessor && request.IsSourceOriginal() && request.IsTargetOriginal())
      {
        RectD entranceBounds = entrance.PreviousEntrance.Cell.Bounds;
        RectD combinedTargetCell = Context.CombinedTargetCell.Bounds;
        var edgeRouter = Context.Configuration.EdgeRouter;
        double minimumDistance = edgeRouter.MinimumNodeToEdgeDistance;

        // An entrance whose previous cell lies within the minimum node-to-edge distance of the
        // combined target cell takes the full distance cost.
        if (RectangleOps.DistanceBetween(entranceBounds, combinedTargetCell) <= minimumDistance)
        {
          return Context.CurrentEdgeDescriptor.EdgeRouterCosts.MinimumNodeToEdgeDistanceCost;
        }
      }
      return 0;
    }
    
    /// <summary>
    /// This method returns the entrance range of a <see cref="CellEntrance"/>.
    /// </summary>
    private static Interval GetEnterRange(CellEntrance entrance)
    {
      OrthogonalInterval interval = entrance.EnterInterval;
      // Returns null when the entrance has no interval; callers treat null as neither extended nor
      // unrecorded.
      return interval != null ? interval.Range : null;
    }

    /// <summary>
    /// Checks if the last entrance of the given result is not the start entrance.
    /// </summary>
    private static bool EndsBeyondStart(PathSearchResult result)
    {
      CellEntrance cellEntrance = GetLastEntrance(result);
      return !cellEntrance.IsRestricted();
    }

    /// <summary>
    /// Returns the last entrance for a given <see cref="PathSearchResult"/>.
    /// </summary>
    private static CellEntrance GetLastEntrance(PathSearchResult result)
    {
      ArrayList<CellEntrance> cellEntrances = result.GetEntrances();
      // The last entrance is the one at index CellEntranceCount - 1; an empty result would make
      // this index -1.
      return cellEntrances.Get(result.CellEntranceCount - 1);
    }

    /// <summary>
    /// Checks if the given entrance range is not null and of non-diminishing size.
    /// </summary>
    private static bool IsExtended(Interval range)
    {
      // The 1E-06 tolerance counts near-zero ranges as points, so rounding noise does not make a
      // point look extended.
      return range != null && range.Size > 1E-06;
    }

    /// <summary>
    /// Calculates additional costs for the heuristic evaluation of the search.
    /// </summary>
    /// <remarks>
    /// This method returns a nonzero value only if an edge with the same end nodes has been routed before
    /// and the entrance is not the start entrance and its range is either missing or
    /// a point range that was recorded for these end nodes.
    /// </remarks>
    protected internal override double CalculateHeuristicCosts(CellEntrance entrance)
    {
      if (!hasRoutedPredecessor) return 0;

      Interval cellRange = GetEnterRange(entrance);
      // The penalty remains only for a non-start entrance whose range is missing or is a point
      // already recorded for this pair.
      if (entrance.IsRestricted() || IsExtended(cellRange) || IsUnrecordedRange(cellRange))
      {
        return 0;
      }
      return heuristicCost;
    }

    private bool IsUnrecordedRange(Interval range)
    {
      return range != null && !routedRanges.Contains(new EndpointRange(currentPair, range));
    }

    /// <summary>
    /// POD class containing the end nodes of an edge together with an entrance range.
    /// </summary>
    private class EndpointRange
    {
      private readonly EndpointPair endpoints;
      private readonly Interval range;

      internal EndpointRange(EndpointPair endpoints, Interval range)
      {
        this.endpoints = endpoints;
        this.range = range;
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(this, obj)) return true;
        // Comparing GetType makes a subclass instance never equal, which keeps equality symmetric.
        if (obj == null || GetType() != obj.GetType()) return false;

        var other = (EndpointRange) obj;
        if (!endpoints.Equals(other.endpoints)) return false;

        if (!range.Equals(other.range)) return false;

        return true;
      }

      public override int GetHashCode()
      {
        // Must match Equals, since both hash sets depend on pair and range hashing together.
        return HashCode.Combine(endpoints, range);
      }
    }

    /// <summary>
    /// POD class containing information about source and target node of an edge.
    /// </summary>
    private class EndpointPair
    {
      private readonly Graph.Node first;
      private readonly Graph.Node second;

      internal EndpointPair(Graph.Edge edge) : this(edge.Source, edge.Target)
      {
      }

      private EndpointPair(Graph.Node source, Graph.Node target)
      {
        // Orders the nodes by index so that an edge and its reverse give equal pairs; for example,
        // source 7 and target 3 are stored as (3, 7).
        bool flag = source.Index <= target.Index;
        first = flag ? source : target;
        second = flag ? target : source;
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(this, obj)) return true;
        if (obj == null || GetType() != obj.GetType()) return false;

        var other = (EndpointPair) obj;
        if (!first.Equals(other.first)) return false;

        if (!second.Equals(other.second)) return false;

        return true;
      }

      public override int GetHashCode()
      {
        return HashCode.Combine(first, second);
      }
    }
  }
}
