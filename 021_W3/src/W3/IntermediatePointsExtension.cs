namespace W3;

using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Geometry;
using System;

/// <summary>
/// A path search extension that introduces intermediate points into orthogonal edge paths. The path search of an edge
/// with intermediate points is split into successive requests through all provided intermediate points. In addition,
/// costs are assigned for cells that hold an intermediate point of the current edge and for the start of a successive request.
/// </summary>
sealed class IntermediatePointsExtension : PathSearchExtension
{
    /// <summary>
    /// Stores the direction in which the path search of the previous request entered its last cell.
    /// </summary>
    private Direction? previousEnterDirection;

    /// <summary>
    /// Clears the direction left by an earlier request, so a request with no predecessor, or whose
    /// predecessor found no path, charges no start costs.
    /// </summary>
    protected internal override void InitializeCurrentPathRequest()
    {
      base.InitializeCurrentPathRequest();

      previousEnterDirection = null;
      var list = Context.GetCurrentAdjacencyHandler().GetSubRequests();
      // The requests of an edge are kept in routing order, so the entry at index minus one is the
      // segment that ends where this request starts.
      int index = list.IndexOf(Context.CurrentRequest);
      if (index > 0)
      {
        PathSearchResult result = list[index - 1].FoundPath;
        if (result != null)
        {
          // The last entrance of the previous path shows how the edge arrived at the shared
          // intermediate point.
          CellEntrance entrance = result.GetEntrance(result.CellEntranceCount - 1);
          previousEnterDirection = entrance.EnterDirection;
        }
      }
    }

    protected internal override double CalculateStartEntranceCost(CellEntrance candidateEntrance)
    {
      double d = 0.0;
      if (previousEnterDirection.HasValue)
      {
        CellEntrance prevEntrance = candidateEntrance.PreviousEntrance;
        if (prevEntrance != null && Context.IsSourceCell(prevEntrance.Cell))
        {
          // Leaving the shared point in the reverse of the arrival direction would fold the edge
          // back on itself, so it costs a port violation.
          if (KPz.MO2(candidateEntrance.EnterDirection!.Value) == previousEnterDirection)
          {
            d = Context.CurrentEdgeDescriptor.EdgeRouterCosts.PortViolationCost;
          }
          else if (candidateEntrance.EnterDirection != previousEnterDirection)
          {
            // Any other change of direction at the shared point is a bend; continuing straight
            // costs nothing.
            d = Context.CurrentEdgeDescriptor.EdgeRouterCosts.BendCost;
          }
        }
      }
      return d;
    }

    protected override double CalculateCosts(CellEntrance dstEntrance, PartitionCell c, [CanBeNull] OrthogonalInterval exitIval, [CanBeNull] EdgeCellInfo removed, double defaultCosts)
    {
      oWPy prq = Context.GetCurrentAdjacencyHandler();
      // Costs apply only to edges that have intermediate points, and never to the target cell,
      // which may itself hold the point being routed to.
      if (Context.IsTargetCell(c) || prq.GetIntermediatePoints() is null || CollectionUtil.IsNullOrEmpty(prq.GetIntermediatePoints()))
      {
        return 0;
      }
      foreach (RoutingObstacle data in Configuration.Partition.GetObstacles(c))
      {
        var intermediatePointData = data.Data as IntermediatePointData;
        // Only points that belong to this edge's own requests are penalized, so the edge does not
        // pass through its later points out of turn.
        if (intermediatePointData is IntermediatePointData && intermediatePointData.Requests == prq)
        {
          return 1000;
        }
      }

      return 0;
    }

    /// <summary>
    /// Creates the port candidates at intermediate points.
    /// </summary>
    private static IList<LayoutPortCandidate> CreateIntermediatePortCandidates()
    {
      // A single fixed candidate at offset zero with cost one lets the edge enter or leave an
      // intermediate point from any side.
      return new List<LayoutPortCandidate>
      {
        LayoutPortCandidate.CreateFixed(PortSides.Any, PointD.Origin, 0, 1)
      };
    }

    /// <summary>
    /// Checks for edges with intermediate points and let redirection to such points happen.
    /// </summary>
    internal static void RouteThroughIntermediatePoints([NotNull] LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData edgeMap, [NotNull] zaldaNia.Layout.Router.EdgeRouter edgeRouter)
    {
      Edge[] edges = graph.Collect_All_Edges();
      Myk<object, RoutingObstacle> obstaclesToBeRouted = new Myk<object, RoutingObstacle>();
      ObstaclePartition pathSearchConfiguration = edgeRouter.CurrentPartition.WWSP;
      ObstacleRouterPartition context = edgeRouter.CurrentPartition;
      // Every intermediate point obstacle gets the same cost, read once before the loop.
      double obstacleCost = context.MWS1();
      IList<LayoutPortCandidate> intermediatePortCandidates = CreateIntermediatePortCandidates();

      // For each edge with intermediate points ...
      for (int i = 0; i < edges.Length; i++)
      {
        Edge edge = edges[i];
        if (edgeMap.IsHierarchicalEdge(edge))
        {
          oWPy requests = edgeMap.GetRouteProcess(edge, context);
          IList<IPoint> intermediatePoints = requests.GetIntermediatePoints();
          if (intermediatePoints != null && !CollectionUtil.IsNullOrEmpty(intermediatePoints))
          {
            // The first query has no starting constraints as we route free from the source port.
            // For all successive queries we set constraints at both ends.
            PathSearchRequest previousQuery = requests.GetSubRequests()[0];
            IPoint previousPoint = null;
            foreach (IPoint intermediatePoint in intermediatePoints)
            {
              // A point closer than 0.1 to the one before it would give a request of almost zero
              // length, so it is skipped.
              if (previousPoint is not null && previousPoint.DistanceTo(intermediatePoint) < 0.1)
              {
                continue;
              }

              // Obstacles are shared by location, so edges whose intermediate points coincide
              // reuse one 1 x 1 obstacle centred on the point.
              RoutingObstacle routingObstacle = obstaclesToBeRouted[intermediatePoint];
              if (routingObstacle is null)
              {
                routingObstacle = context.kWSM(new RectD(intermediatePoint.X - 0.5, intermediatePoint.Y - 0.5, 1, 1), new IntermediatePointData(intermediatePoint, requests));
                pathSearchConfiguration.AddObstacle(routingObstacle, obstacleCost);
                obstaclesToBeRouted[intermediatePoint] = routingObstacle;
              }

              // Each intermediate point splits the chain: the previous query now ends at the point
              // and the new query starts there.
              PathSearchRequest nextQuery = requests.SplitSubRequest(previousQuery, routingObstacle);
              previousQuery.SetSourcePortCandidates(intermediatePortCandidates);
              nextQuery.SetTargetPortCandidates(intermediatePortCandidates);
              // Intermediate point search assumes that all cells along the search are passable without port violations.
              // By setting MinimumSegmentLength to 0 for the first and last segment we prevent perpendicular 
              // port restriction violations.
              nextQuery.Descriptor.MinimumFirstSegmentLength = 0;
              previousQuery.Descriptor.MinimumLastSegmentLength = 0;
              // The new query becomes the one that the next point splits, so the last query keeps
              // the original target.
              previousQuery = nextQuery;
              previousPoint = intermediatePoint;
            }
          }
        }
      }
    }

    /// <summary>Data class for intermediate point obstacles</summary>
    internal sealed class IntermediatePointData(IPoint location, oWPy requests)
    {
      internal IPoint Location = location;
      internal oWPy Requests = requests;

      public override string ToString()
      {
        return "IntermediatePointData{location=" + Location + "}";
      }
    }
}
