/*
 * Adds crossing costs to the orthogonal path search for each candidate lane. It counts three kinds
 * of crossings separately: crossings with the same edge, crossings with edges sharing an end node,
 * and all other crossings. Costs are read once per request, and when all three are zero or less
 * nothing is counted and no entrance listener is added. While enabled, CalculateCosts counts
 * through CountCrossings, which stores the new lane's crossings on the lane. The listener callback
 * MNiE then copies them onto the entrance, where FindEdgeCrossing reads them for later cells.
 */
namespace W3;

using System;
using System.Collections.Generic;
using W3;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

sealed class EdgeCrossingCostExtension : PathSearchExtension, CWS4
{
    /// <summary>
    /// Weights per crossing, copied from the current edge's EdgeRouterCosts on every request.
    /// </summary>
    private double edgeCrossingCost;
    private double adjacentEdgeCrossingCost;
    private double selfCrossingCost;
    /// <summary>
    /// Also decides whether the listener was added, so cancel and finalize test it to remove the
    /// listener symmetrically.
    /// </summary>
    private bool enabled;

    /// <summary>
    /// Counters shared by CountCrossings and AddCrossings within one CalculateCosts call; they may
    /// go negative while subtracting during the U-turn walk.
    /// </summary>
    private int adjacentCrossingCount;
    private int selfCrossingCount;
    private int crossingCount;

    protected internal override void InitializeCurrentPathRequest()
    {
      base.InitializeCurrentPathRequest();
      EdgeRouterCosts edgeRouterCosts = Context.CurrentEdgeDescriptor.EdgeRouterCosts;
      edgeCrossingCost = edgeRouterCosts.EdgeCrossingCost;
      adjacentEdgeCrossingCost = edgeRouterCosts.AdjacentEdgeCrossingCost;
      selfCrossingCost = edgeRouterCosts.SelfCrossingCost;
      // For example, costs 0, 0 and 2 still enable the extension, because only self crossings are
      // priced.
      enabled = edgeCrossingCost > 0 || adjacentEdgeCrossingCost > 0 || selfCrossingCost > 0;
      if (enabled)
      {
        Context.GetPathSearch().AddEntranceListener(this);
      }
    }
        
    protected internal override void CancelCurrentPathRequest()
    {
      base.CancelCurrentPathRequest();
      if (enabled)
      {
        Context.GetPathSearch().RemoveEntranceListener(this);
      }
    }
        
    protected internal override void FinalizePath(PathSearchResult path)
    {
      base.FinalizePath(path);
      if (enabled)
      {
        Context.GetPathSearch().RemoveEntranceListener(this);
      }
    }

    /// <summary>
    /// When disabled, the base calculation is not run at all for this cell.
    /// </summary>
    internal override void CalculateAllCosts(CellEntrance parent, PartitionCell c, OrthogonalInterval[] exitIvals, EdgeCellInfo[] removed, double[] defaultCosts, double[] finalCosts)
    {
      if (enabled)
      {
        base.CalculateAllCosts(parent, c, exitIvals, removed, defaultCosts, finalCosts);
      }
    }

    /// <summary>
    /// Calculates the crossing costs of the given lane using <see cref="CountCrossings" />.
    /// </summary>
    protected override double CalculateCosts(CellEntrance dstEntrance, PartitionCell c, OrthogonalInterval exitIval, EdgeCellInfo removed, double defaultCosts)
    {
      adjacentCrossingCount = 0;
      selfCrossingCount = 0;
      // Example: 2 ordinary crossings at weight 1 plus 1 adjacent crossing at weight 0.5 give 2.5;
      // net subtractions below zero are clamped to 0 at the end.
      crossingCount = 0;

      // U-turn whose enter and exit ranges differ: the path may loop back over its own earlier
      // lanes, so those must not be counted as crossings.
      if (removed != null && removed.Type == RoutingType.UTurn && !removed.EnterInterval.HasSameRange(removed.ExitInterval))
      {
        // Detect cycle after the U-turn we are currently evaluating. Don't cross the edge which just turned around.
        zaldaNia.Layout.Router.Interval previousEnterInterval = removed.EnterInterval.Range;
        zaldaNia.Layout.Router.Interval previousExitInterval = exitIval.Range;
        HashSet<object> ignoreItems = [];
        // This first pass, with isNewLane, fills ignoreItems with every crossed item that already
        // has a recorded crossing on the entrance; later passes skip those items.
        CountCrossings(dstEntrance, removed, previousEnterInterval, previousExitInterval, isNewLane: true, ignoreItems, final: false);
        bool foundCyclus = true;
        EdgeCellInfo lane = dstEntrance.PreviousEdgeCellInfo;
        CellEntrance ended = dstEntrance.PreviousEntrance;
        // Walks back through earlier entrances while their lanes are straight. Each step subtracts
        // crossings measured along the enter range and adds those along the exit range. The first
        // non-straight lane's enter range replaces both ranges; it is counted once, and then the
        // walk stops.
        while (foundCyclus && ended != null && lane != null)
        {
          zaldaNia.Layout.Router.Interval enterInterval = previousEnterInterval;
          zaldaNia.Layout.Router.Interval exitInterval = previousExitInterval;

          foundCyclus = lane.Type == RoutingType.Straight;
          if (!foundCyclus)
          {
            previousExitInterval = previousEnterInterval = lane.EnterInterval.Range;
          }

          CountCrossings(ended, lane, previousEnterInterval, enterInterval, isNewLane: false, ignoreItems, final: true);
          CountCrossings(ended, lane, previousExitInterval, exitInterval, isNewLane: false, ignoreItems, final: false);

          // Get the next lane and its parent
          lane = ended.PreviousEdgeCellInfo;
          ended = ended.PreviousEntrance;
        }
      }
      else
      {
        // Ordinary case: one count over the removed lane's own ranges, with no ignore set.
        CountCrossings(dstEntrance, removed, removed.EnterInterval.Range, removed.ExitInterval.Range, isNewLane: true, null, false);
      }

      // prevent costs to be negative
      return Math.Max(crossingCount * edgeCrossingCost + selfCrossingCount * selfCrossingCost + adjacentCrossingCount * adjacentEdgeCrossingCost, 0.0);
    }

    /// <summary>
    /// Tests every lane stored in the entrance's cell against lane between the two ranges; final
    /// chooses subtracting instead of adding.
    /// </summary>
    private void CountCrossings(CellEntrance ended, EdgeCellInfo lane, zaldaNia.Layout.Router.Interval enterInterval, zaldaNia.Layout.Router.Interval exitIvalPrev, bool isNewLane, HashSet<object> ignoreItems, bool final)
    {
      YList<EdgeCellInfo> crossingLanes = ended.Cell.GetAttachedData().GetEdgeCellInfos();
      // Returns without counting when the cell holds no lanes or tRP is zero.
      if (crossingLanes != null && crossingLanes.tRP != 0)
      {
        ArrayList<LaneCrossingChecker.RequestCrossing> crossings = new ArrayList<LaneCrossingChecker.RequestCrossing>(crossingLanes.Count);
        HashSet<LaneChannels> visitedSharedLanes = [];
        var dstRequest = Context.CurrentRequest;
        for (ListCell<EdgeCellInfo> cell = crossingLanes.FirstCell; cell != null; cell = cell.Next)
        {
          // test crossing interval against this interval.
          EdgeCellInfo crossinglane = cell.Info;
          // the edge stored as the crossingLane might have no EdgeRoute if it was found as a shared
          // edge in another partition cell of the same edge
          LaneCrossingChecker.RequestCrossing edgeCrossing = FindEdgeCrossing(ended, dstRequest, crossinglane.Item);
          // The test receives any crossing recorded earlier on this entrance for the current
          // request and this item; it may be null.
          LaneCrossingChecker.CrossingTestResult crossingType = crossinglane.uWeC().aWet(lane, edgeCrossing, enterInterval, exitIvalPrev);
          LaneChannels crossingEdgeInfo = crossinglane.GetChannelPair();
          // Lanes without a channel pair are always counted, and a shared pair only the first time
          // it appears in this cell.
          if (crossingEdgeInfo is null || visitedSharedLanes.Add(crossingEdgeInfo))
          {
            // don't add the same shared edge more than once
            // don't add lanes that were calculated this path search, they are not routed yet.
            if (ignoreItems == null || !ignoreItems.Contains(crossinglane.Item))
            {
              AddCrossings(crossingType.v5Qy(), final, crossinglane);
            }
          }

          // Results are collected even when the counting above was skipped for a duplicate or
          // ignored lane.
          if (crossingType.m5QX())
          {
            crossings.Append(crossingType.m5Qm());
          }

          // Added after counting, so the first pass still counts these items itself.
          if (isNewLane && edgeCrossing != null && ignoreItems is not null)
          {
            ignoreItems.Add(crossinglane.Item);
          }
        }

        // Only a new lane gets a list, and only when it is not empty; lanes visited in the walk
        // keep theirs.
        if (isNewLane && !crossings.IsEmpty())
        {
          lane.HWMj = crossings;
        }
      }
    }

    /// <summary>
    /// Adds or subtracts the given number of crossings to the counter that matches the crossed lane.
    /// </summary>
    private void AddCrossings(int numberOfCrossings, bool subtract, EdgeCellInfo crossingLane)
    {
      if (numberOfCrossings == 0)
      {
        return;
      }
      // Same-edge is checked first, so a self crossing is never also counted as adjacent.
      if (IsSameEdge(crossingLane))
      {
        if (subtract)
        {
          selfCrossingCount -= numberOfCrossings;
        }
        else
        {
          selfCrossingCount += numberOfCrossings;
        }
      }
      else
      {
        if (IsAdjacentEdge(crossingLane))
        {
          if (subtract)
          {
            adjacentCrossingCount -= numberOfCrossings;
          }
          else
          {
            adjacentCrossingCount += numberOfCrossings;
          }
        }
        else if (subtract)
        {
          crossingCount -= numberOfCrossings;
        }
        else
        {
          crossingCount += numberOfCrossings;
        }
      }
    }

    /// <summary>
    /// True when the other edge shares any end node with the current edge, for example A→B and B→C.
    /// Items that are neither requests nor edges give false.
    /// </summary>
    private bool IsAdjacentEdge(EdgeCellInfo crossingLane)
    {
      zaldaNia.Layout.Graph.Edge currentEdge = Context.CurrentEdge;
      zaldaNia.Layout.Graph.Edge otherEdge = null;

      if (crossingLane.Item is PathSearchRequest)
      {
        otherEdge = ((PathSearchRequest)crossingLane.Item).GetOriginalEdge();
      }
      else if (crossingLane.Item is zaldaNia.Layout.Graph.Edge)
      {
        otherEdge = (zaldaNia.Layout.Graph.Edge)crossingLane.Item;
      }

      if (otherEdge != null)
      {
        if (currentEdge.Source == otherEdge.Source || 
            currentEdge.Source == otherEdge.Target || 
            currentEdge.Target == otherEdge.Source ||
            currentEdge.Target == otherEdge.Target)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Requests compare by original edge. Plain edges compare after mapping both sides through
    /// GetOriginal, so parts of one original edge count as the same edge.
    /// </summary>
    private bool IsSameEdge(EdgeCellInfo crossingLane)
    {
      var currentEdge = Context.CurrentEdge;
          
      if (crossingLane.Item is PathSearchRequest)
      {
        return currentEdge == ((PathSearchRequest)crossingLane.Item).GetOriginalEdge();
      }
          
      if (crossingLane.Item is zaldaNia.Layout.Graph.Edge)
      {
        var other = (zaldaNia.Layout.Graph.Edge)crossingLane.Item;
        var edgeMap = Configuration.GetLayoutDataProvider();
        return edgeMap.GetOriginal(currentEdge) == edgeMap.GetOriginal(other);
      }

      return false;
    }

    /// <summary>
    /// Linear search of the entrance's stored crossings for this request and crossed item; null if
    /// the entrance has none.
    /// </summary>
    private LaneCrossingChecker.RequestCrossing FindEdgeCrossing(CellEntrance ended, PathSearchRequest request, object crossedItem)
    {
      var edgeCrossings = ended.Items;
      if (edgeCrossings != null && !edgeCrossings.IsEmpty())
      {
        for (int i = 0; i < edgeCrossings.Size(); i++)
        {
          var edgeCrossing = edgeCrossings.Get(i);
          if (edgeCrossing.H5G6() == request && edgeCrossing.u5GZ() == crossedItem)
          {
            return edgeCrossing;
          }
        }
      }
          
      return null;
    }

    /// <summary>
    /// Store crossings for the current lane
    /// </summary>
    public void MNiE(CellEntrance dstEntrance, PathSearchContext context, SemaphoreStatus semaphoreStatus)
    {
      // On any status other than gWGK (popped), the crossings stored on the lane are copied to the
      // entrance, where FindEdgeCrossing later reads them.
      if (semaphoreStatus != SemaphoreStatus.gWGK)
      {
        var lane = dstEntrance.PreviousEdgeCellInfo;
        // Start entrances and entrances without a lane keep their Items unchanged.
        if (dstEntrance.PreviousEntrance != null && lane != null)
        {
          // mark end lane to remember crossings
          dstEntrance.Items = lane.HWMj;
        }
      }
    }
}
