/*
 * Restricts where a path search may start or end when one end of an edge is a group node that
 * contains the other end. The static nWuw picks those edges and maps each one to a
 * FixedPortGroupNode wrapper. TWu9 then walks the hierarchical edges, picks a port candidate for
 * each subrequest, attaches the wrapper with SetMergeInfo, and may add small port obstacles with
 * extra subrequests. During the search, InitializeCurrentPathRequest reads that merge info to
 * replace the source or target cells, and CalculateCosts penalizes leaving the group's cells. The
 * map must therefore exist before TWu9 runs, and TWu9 must run before the search. groupNodeCells
 * holds state for a single request and is dropped when the path is finalized or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using LayoutGraph = zaldaNia.Layout.Graph.LayoutGraph;
using LayoutGraphGrouping = zaldaNia.Layout.Graph.LayoutGraphGrouping;
using LayoutEdge = zaldaNia.Layout.Graph.Edge;
using LayoutNode = zaldaNia.Layout.Graph.Node;
namespace W3
{
  /// <summary>
  /// A path search extension to handle restricted node ports for group node edges.
  /// <para>
  /// Ensures that edge to group node search ends at allowed positions.
  /// Ensures that edge group search starts at allowed positions.
  /// </para>
  /// </summary>
  internal class GroupNodePathSearchExtension : PathSearchExtension
  {
    /// <summary>
    /// Sentinel returned by GetSideTowards when the other bounds do not lie clearly beyond any side
    /// of the group; ProcessGroupCandidates retries with a smaller padding when it gets it.
    /// </summary>
    private const PortSides NoSide = (PortSides)(-1);

    /// <summary>
    /// Set anew for every request from IsMerged; it gates the cost penalty and the clearing of
    /// groupNodeCells.
    /// </summary>
    private bool hasSpecialGroupNode;
    /// <summary>
    /// Holds the partition cells of the wrapped group node for the current merged request, kept as
    /// a set so CalculateCosts can test membership quickly.
    /// </summary>
    private HashSet<PartitionCell> groupNodeCells;

    protected internal override void InitializeCurrentPathRequest()
    {
      base.InitializeCurrentPathRequest();
      var currentRequest = Context.CurrentRequest;
      this.hasSpecialGroupNode = currentRequest.IsMerged();
      if (this.hasSpecialGroupNode)
      {
        // Decides which end is rebuilt: only the source cells or only the target cells are reset
        // and refilled below.
        var fromSource = currentRequest.IsMergedAtSource();
        var specialNode = currentRequest.GetMergeInfo();
        // JWSu returns a list for the wrapped node; the list is kept for indexed iteration and
        // copied into a set for the cost lookups.
        var groupCells = Configuration.GetRouterPartition().JWSu(specialNode.fWuZ());
        this.groupNodeCells = new HashSet<PartitionCell>(groupCells);
        // The default cells of that end are discarded, so the end consists only of the cells this
        // method adds.
        if (fromSource)
        {
          Context.ResetSourceCells();
        }
        else
        {
          Context.ResetTargetCells();
        }
        var partition = Configuration.Partition;
        var candidate = specialNode.bWuC;
        // Without a concrete candidate, or when a fixed side is set, the end becomes the ring of
        // cells just outside the group; otherwise it becomes the cells at the exact port point.
        if (candidate == null || !(candidate.IsConcrete) || specialNode.uWu4())
        {
          // Seeding visited with the group cells keeps cells inside the group out of the ring and
          // adds each outside neighbor at most once, even when it touches several group cells.
          var visited = new HashSet<PartitionCell>(groupCells);
          if (specialNode.uWu4())
          {
            // uWu4 guarantees that nWRd has a value here, so Value cannot fail; narrowing the
            // candidate to that side admits only neighbors in that direction.
            candidate = candidate?.WithSide(specialNode.nWRd().Value);
          }
          for (var a = 0; a < groupCells.Count; a++)
          {
            var groupCell = groupCells[a];
            foreach (var neighbor in partition.GetNeighbors(groupCell))
            {
              if (visited.Add(neighbor))
              {
                // A null candidate accepts every neighbor. Otherwise the step from the group cell
                // to the neighbor must be on one of the candidate's sides: a neighbor above the
                // cell maps to Top, so with a Left-only candidate it is skipped.
                if (candidate == null || candidate.IsOnSide(GetDirectionSide(groupCell, neighbor)))
                {
                  if (fromSource)
                  {
                    Context.AddSourceCell(neighbor);
                  }
                  else
                  {
                    Context.AddTargetCell(neighbor);
                  }
                }
              }
            }
          }
          // Returning here keeps the port-point branch below from also adding cells.
          return;
        }
        {
          // Reached only for a concrete candidate with no fixed side; the port point is the center
          // of that end's bounds shifted by the candidate offset.
          var bounds = (fromSource ? currentRequest.Source : currentRequest.Target).Bounds;
          {
            var portLocation = bounds.GetCenter() + candidate.Offset;
            {
              // A tiny square centered on the port point selects the cells around it, e.g. point
              // (100, 50) gives the square from (99.999999, 49.999999) with size 2E-06.
              var portRect = new RectD(portLocation.X - 1E-06, portLocation.Y - 1E-06, 2E-06, 2E-06);
              foreach (var cell in partition.GetIntersectingCells(portRect))
              {
                if (fromSource)
                {
                  Context.AddSourceCell(cell);
                }
                else
                {
                  Context.AddTargetCell(cell);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// For a merged request, entering any cell that is neither a target cell nor one of the group's
    /// cells returns 10000; every other case returns 0. The search is thus pushed to stay inside
    /// the group until it reaches the target.
    /// </summary>
    protected override double CalculateCosts(CellEntrance entrance, PartitionCell cell, OrthogonalInterval yInterval, EdgeCellInfo edgeCellInfo, double costsToDate)
    {
      if (this.hasSpecialGroupNode && !Context.IsTargetCell(cell) && !(this.groupNodeCells.Contains(cell)))
      {
        return 10000;
      }
      return 0;
    }

    /// <summary>
    /// Only the cell set is dropped; hasSpecialGroupNode is recomputed by the next
    /// InitializeCurrentPathRequest.
    /// </summary>
    protected internal override void CancelCurrentPathRequest()
    {
      if (this.hasSpecialGroupNode)
      {
        this.groupNodeCells = null;
      }
    }

    protected internal override void FinalizePath(PathSearchResult result)
    {
      if (this.hasSpecialGroupNode)
      {
        this.groupNodeCells = null;
      }
    }

    /// <summary>
    /// Maps the step between two adjacent cells to the port side facing that step. Any other
    /// direction value throws.
    /// </summary>
    private PortSides GetDirectionSide(PartitionCell from, PartitionCell to)
    {
      var direction = PathSearchEngine.GetDirection(from, to);
      if (Direction.Up == direction)
      {
        return PortSides.Top;
      }
      if (Direction.Down == direction)
      {
        return PortSides.Bottom;
      }
      if (Direction.Left == direction)
      {
        return PortSides.Left;
      }
      if (Direction.Right == direction)
      {
        return PortSides.Right;
      }
      throw new InvalidOperationException("Illegal direction");
    }

    /// <summary>
    /// Returns null when the descriptors are unmodified and the default descriptor does not ask for
    /// direct group content routing; TWu9 treats a null map as having no special edges.
    /// </summary>
    internal static IMapper<LayoutEdge, FixedPortGroupNode> nWuw(LayoutGraph graph, zaldaNia.Layout.Router.EdgeRouter edgeRouter, zaldaNia.Layout.Internal.EdgeRoutingData group)
    {
      var defaultDescriptor = edgeRouter.DefaultEdgeDescriptor;
      if (!group.DescriptorsModified() && !defaultDescriptor.DirectGroupContentEdgeRouting)
      {
        return null;
      }
      // Caches descendant sets per group node, so a group shared by many edges is expanded only
      // once.
      var descendantsCache = new Myk<LayoutNode, HashSet<LayoutNode>>();
      var result = zaldaNia.Utils.Mappers.CreateEdgeMapper<FixedPortGroupNode>();
      var grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      foreach (var edge in graph.Edges)
      {
        var descriptor = edgeRouter.GetEdgeDescriptor(edge);
        if (descriptor.DirectGroupContentEdgeRouting)
        {
          var source = edge.Source;
          var target = edge.Target;
          var edgeGroup = group.GetEdgeEndpoint(edge);
          // The source end is tried first. It qualifies if it is a group, no candidate is accepted
          // by SWGV, and no routing point lies outside it. A group source G with its child c as
          // target maps the edge to a wrapper of G.
          if (grouping.IsGroupNode(source) && !HasMatchingCandidate(graph, edgeGroup, edge, true) && !HasRoutingPointOutside(source, descriptor))
          {
            var sourceDescendants = descendantsCache[source];
            if (sourceDescendants == null)
            {
              sourceDescendants = new HashSet<LayoutNode>(grouping.GetDescendants(source));
              descendantsCache[source] = sourceDescendants;
            }
            if (sourceDescendants.Contains(target))
            {
              result[edge] = new FixedPortGroupNode(source);
              // continue skips the target test, so an edge maps to at most one wrapper, with the
              // source end taking precedence.
              continue;
            }
          }
          // Mirror of the source test, used when the target is a group that contains the source
          // among its descendants.
          if (grouping.IsGroupNode(target) && !HasMatchingCandidate(graph, edgeGroup, edge, false) && !HasRoutingPointOutside(target, descriptor))
          {
            var targetDescendants = descendantsCache[target];
            if (targetDescendants == null)
            {
              targetDescendants = new HashSet<LayoutNode>(grouping.GetDescendants(target));
              descendantsCache[target] = targetDescendants;
            }
            if (targetDescendants.Contains(source))
            {
              result[edge] = new FixedPortGroupNode(target);
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// True if any intermediate routing point lies outside the node bounds, going by Contains. Such
    /// edges keep their normal routing.
    /// </summary>
    private static bool HasRoutingPointOutside(LayoutNode node, EdgeRouterEdgeDescriptor descriptor)
    {
      var intermediatePoints = descriptor.IntermediateRoutingPoints;
      // A null or empty list of points leaves the method at false without reading the bounds.
      var pointList = intermediatePoints == null ? null : intermediatePoints.ToList();
      var points = pointList;
      if (points != null && points.Count > 0)
      {
        var bounds = node.Layout.Bounds;
        foreach (var point in points)
        {
          if (!(RectangleOps.Contains(bounds, point.X, point.Y)))
          {
            return true;
          }
        }
      }
      return false;
    }

    private static List<LayoutPortCandidate> CreateAnySideCandidates(LayoutPortCandidate sourceCandidate)
    {
      // Produces one candidate that keeps the given candidate's data but accepts any side, so only
      // the offset still constrains the search.
      return new List<LayoutPortCandidate> { sourceCandidate.WithSide(PortSides.Any) };
    }

    private static List<LayoutPortCandidate> CreateRelativeCandidates(LayoutPortCandidate otherCandidate, PointD portRelativeLocation, RectD bounds)
    {
      // Turns an absolute port point into an offset from the bounds center, e.g. point (110, 40)
      // with center (100, 50) gives offset (10, -10).
      var offset = portRelativeLocation - bounds.GetCenter();
      return new List<LayoutPortCandidate>
      {
        otherCandidate.WithOffset(offset)
      };
    }

    /// <summary>
    /// Moves the candidate offset onto the obstacle border for its side. For bounds 40x20 with side
    /// Top and offset (5, 3), the result is (5, -10). Any side other than exactly Top or Bottom
    /// takes the second branch, and there anything other than exactly Left lands on the right
    /// border.
    /// </summary>
    private static LayoutPortCandidate CreateBorderCandidate(RoutingObstacle node, LayoutPortCandidate candidate)
    {
      double x;
      double y;
      var side = candidate.Side;
      var bounds = node.Bounds;
      if (side == PortSides.Top || side == PortSides.Bottom)
      {
        x = candidate.Offset.X;
        y = side == PortSides.Top ? -bounds.Height * 0.5 : bounds.Height * 0.5;
      }
      else
      {
        x = side == PortSides.Left ? -bounds.Width * 0.5 : bounds.Width * 0.5;
        y = candidate.Offset.Y;
      }
      return candidate.WithOffset(new PointD(x, y));
    }

    /// <summary>
    /// Picks one candidate for the group end and stores it on the wrapper, along with the border
    /// side when the candidate is concrete. It returns early when xWqM is false for that end.
    /// </summary>
    private static void AssignGroupNodeCandidate(FixedPortGroupNode specialPortGroupNode, EdgePortCandidateAssignment group, bool fromSourceToTarget)
    {
      if (!group.xWqM(fromSourceToTarget))
      {
        return;
      }
      var candidates = group.TWqx(fromSourceToTarget);
      LayoutPortCandidate groupNodeCandidate = null;
      if (candidates.Count == 1)
      {
        groupNodeCandidate = candidates[0];
      }
      else
      {
        var cost = double.MaxValue;
        foreach (var candidate in candidates)
        {
          // The comparison uses <=, so a later candidate wins a tie: costs 2, 1, 1 select the
          // third. An empty list leaves the result null and throws below.
          if (candidate.Cost <= cost)
          {
            cost = candidate.Cost;
            groupNodeCandidate = candidate;
          }
        }
      }
      if (groupNodeCandidate == null)
      {
        throw new InvalidOperationException("Did not find PortCandidate");
      }
      if (groupNodeCandidate.IsConcrete)
      {
        // GetBorderSide yields null when the port point is not on the group border, which clears
        // any fixed side set earlier.
        var side = GetBorderSide(specialPortGroupNode.fWuZ().Layout.Bounds, group, groupNodeCandidate, fromSourceToTarget);
        specialPortGroupNode.YWRW(side);
      }
      specialPortGroupNode.bWuC = groupNodeCandidate;
    }

    /// <summary>
    /// True only when the port point lies on a border of the group and the candidate accepts one of
    /// the three sides allowed for that border.
    /// </summary>
    private static bool IsOnAllowedBorderSide(RectD groupBounds, EdgePortCandidateAssignment group, LayoutPortCandidate candidate, bool fromSource)
    {
      var side = GetBorderSide(groupBounds, group, candidate, fromSource);
      return side.HasValue && candidate.IsOnSide(GetAllowedSides(side.Value));
    }

    /// <summary>
    /// Tests left, right, top and bottom borders in that order with a 1E-06 tolerance, so a corner
    /// counts as left or right. For bounds (0, 0, 100, 50), the point (0, 50) gives Left. A point
    /// on a border line but outside its span returns null without testing the other borders.
    /// </summary>
    private static PortSides? GetBorderSide(RectD groupBounds, EdgePortCandidateAssignment group, LayoutPortCandidate candidate, bool fromSource)
    {
      var portLoc = group.vWqr(candidate, fromSource);
      if (Math.Abs(groupBounds.X - portLoc.X) < 1E-06)
      {
        if (portLoc.Y >= groupBounds.Y && portLoc.Y <= groupBounds.Y + groupBounds.Height)
        {
          return PortSides.Left;
        }
        return null;
      }
      if (Math.Abs(groupBounds.X + groupBounds.Width - portLoc.X) < 1E-06)
      {
        if (portLoc.Y >= groupBounds.Y && portLoc.Y <= groupBounds.Y + groupBounds.Height)
        {
          return PortSides.Right;
        }
        return null;
      }
      if (Math.Abs(groupBounds.Y - portLoc.Y) < 1E-06)
      {
        if (portLoc.X >= groupBounds.X && portLoc.X <= groupBounds.X + groupBounds.Width)
        {
          return PortSides.Top;
        }
        return null;
      }
      if (Math.Abs(groupBounds.Y + groupBounds.Height - portLoc.Y) < 1E-06)
      {
        if (portLoc.X >= groupBounds.X && portLoc.X <= groupBounds.X + groupBounds.Width)
        {
          return PortSides.Bottom;
        }
        return null;
      }
      return null;
    }

    /// <summary>
    /// Allows every side except the one opposite the border, e.g. a Top border allows Top, Right
    /// and Left. A combined or Any value throws.
    /// </summary>
    private static PortSides GetAllowedSides(PortSides groupSide)
    {
      switch (groupSide)
      {
        case PortSides.Top:
          return PortSides.Top | PortSides.Right | PortSides.Left;
        case PortSides.Bottom:
          return PortSides.Right | PortSides.Left | PortSides.Bottom;
        case PortSides.Left:
          return PortSides.Top | PortSides.Left | PortSides.Bottom;
        case PortSides.Right:
          return PortSides.Top | PortSides.Right | PortSides.Bottom;
        default:
          throw new ArgumentException("Invalid border side");
      }
    }

    /// <summary>
    /// Returns true at the first candidate from gWqO that SWGV accepts for the chosen end node, and
    /// false when none does or the list is empty.
    /// </summary>
    private static bool HasMatchingCandidate(LayoutGraph graph, EdgePortCandidateAssignment group, LayoutEdge edge, bool fromSource)
    {
      foreach (var candidate in group.gWqO(fromSource))
      {
        var otherNode = fromSource ? edge.Source : edge.Target;
        if (FixedPortObstacleExtension.SWGV(graph, otherNode, candidate))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Prepares each hierarchical edge's subrequests. Edges in the map get merge info and an
    /// assigned candidate. Unmapped edges, when addGroupsAsObstacles is set, may get port obstacles
    /// and extra subrequests.
    /// </summary>
    internal static void TWu9(LayoutGraph graph, LayoutGraphGrouping grouping, zaldaNia.Layout.Router.EdgeRouter edgeRouter, zaldaNia.Layout.Internal.EdgeRoutingData group, IMapper<LayoutEdge, FixedPortGroupNode> edgeToSpecialNode, bool addGroupsAsObstacles)
    {
      var routerData = edgeRouter.CurrentPartition;
      var obstacleContext = routerData.WWSP;
      foreach (var edge in graph.Edges)
      {
        if (group.IsHierarchicalEdge(edge))
        {
          var request = group.GetRouteProcess(edge, routerData);
          // A null map from nWuw sends every edge down the unmapped branch.
          var cell = edgeToSpecialNode == null ?
            null :
            edgeToSpecialNode[edge];
          if (cell != null)
          {
            // Read once per edge and reused as the crossing cost of every port obstacle this edge
            // adds.
            var cost = group.GetEdgeDescriptor(edge).EdgeRouterCosts.PortCrossingCost;
            foreach (var path in request.GetSubRequests())
            {
              // Only paths whose end at the group node is related by OverlapsOrTouches to the opposite end's
              // bounds are handled here.
              if (path.Source.Data == cell.fWuZ() && RectangleOps.OverlapsOrTouches(path.Source.Bounds, path.Target.Bounds))
              {
                // After a candidate is assigned, the subrequest gets an any-side copy of it; the
                // side limit is enforced instead through the fixed side when the search starts.
                AssignGroupNodeCandidate(cell, path.GetPortCandidateInfo(), true);
                var sourceCandidate = cell.bWuC;
                if (sourceCandidate != null)
                {
                  SetCandidates(path, request, CreateAnySideCandidates(sourceCandidate), true);
                }
              }
              else
              {
                // Subrequests where neither end is the wrapped group touching the opposite end are
                // left unchanged, with no merge info.
                if (path.Target.Data != cell.fWuZ() || !(RectangleOps.OverlapsOrTouches(path.Target.Bounds, path.Source.Bounds)))
                {
                  continue;
                }
                AssignGroupNodeCandidate(cell, path.GetPortCandidateInfo(), false);
                var targetCandidate = cell.bWuC;
                if (targetCandidate != null)
                {
                  SetCandidates(path, request, CreateAnySideCandidates(targetCandidate), false);
                }
              }
              // Every handled subrequest shares the same wrapper, so each AssignGroupNodeCandidate
              // call replaces the candidate and side left by the previous subrequest.
              path.SetMergeInfo(cell);
              var candidate = cell.bWuC;
              // A port obstacle is added only for a concrete candidate without a fixed side, i.e.
              // the case where the search targets the exact port point.
              if (addGroupsAsObstacles && candidate != null && candidate.IsConcrete && !(cell.uWu4()) && obstacleContext != null)
              {
                var node = path.Source.Data == cell.fWuZ() ? path.Source : path.Target;
                var location = GetPortLocation(node, candidate);
                var rect = CreatePortObstacleBounds(node, location);
                var portObstacle = routerData.kWSM(rect, new GroupNodePathSearchExtension.T5o4());
                portObstacle.Cost = cost;
                obstacleContext.AddObstacle(portObstacle, routerData.MWS1());
              }
            }
            continue;
          }
          if (addGroupsAsObstacles && obstacleContext != null)
          {
            // Candidates for all subrequests are computed first, so the inserts in the second loop
            // do not disturb that pass; a missing entry reads as null below.
            var sDict = new Myk<PathSearchRequest, LayoutPortCandidate>();
            var tDict = new Myk<PathSearchRequest, LayoutPortCandidate>();
            var requests = request.GetSubRequests();
            for (var a = 0; a < requests.Count; a++)
            {
              var pathSearchRequest = requests[a];
              var sourceCandidate = ProcessGroupCandidates(request, pathSearchRequest, grouping, true);
              if (sourceCandidate != null)
              {
                sDict[pathSearchRequest] = sourceCandidate;
              }
              var targetCandidate = ProcessGroupCandidates(request, pathSearchRequest, grouping, false);
              if (targetCandidate != null)
              {
                tDict[pathSearchRequest] = targetCandidate;
              }
            }
            // Each insert shifts the later indices, so i is advanced to keep pointing at key. With
            // one subrequest R and both candidates, R moves to index 1, the target copy goes to
            // index 2, and the loop continues after it.
            for (var i = 0; i < requests.Count; ++i)
            {
              var key = requests[i];
              var sourceCandidate = sDict[key];
              if (sourceCandidate != null)
              {
                var copy = CreatePortObstacleRequest(key, routerData, obstacleContext, group, sourceCandidate, edge, true);
                request.InsertSubRequest(i, copy);
                ++i;
              }
              var targetCandidate = tDict[key];
              if (targetCandidate != null)
              {
                var copy = CreatePortObstacleRequest(key, routerData, obstacleContext, group, targetCandidate, edge, false);
                request.InsertSubRequest((i + 1), copy);
                ++i;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// For the source end, candidates go on the whole request when the subrequest shares its
    /// source, and on the subrequest's target otherwise. The target end mirrors this with the roles
    /// swapped.
    /// </summary>
    private static void SetCandidates(PathSearchRequest request, oWPy structure, ICollection<LayoutPortCandidate> candidates, bool fromSourceToTarget)
    {
      if (fromSourceToTarget)
      {
        if (structure.Source == request.Source)
        {
          structure.SetSourcePortCandidates(candidates);
        }
        else
        {
          request.SetTargetPortCandidates(candidates);
        }
      }
      else
      {
        if (structure.Target == request.Target)
        {
          structure.SetTargetPortCandidates(candidates);
        }
        else
        {
          request.SetSourcePortCandidates(candidates);
        }
      }
    }

    /// <summary>
    /// Adds a small obstacle at the port point, priced by the edge's port crossing cost. It builds
    /// a subrequest between that obstacle and the group end, and restricts the given subrequest to
    /// a border candidate. The returned copy is inserted next to the given subrequest by TWu9.
    /// </summary>
    private static PathSearchRequest CreatePortObstacleRequest(PathSearchRequest request, ObstacleRouterPartition edgeRouter, ObstaclePartition edgeRouterContext, zaldaNia.Layout.Internal.EdgeRoutingData layoutGroup, LayoutPortCandidate obstacleCandidate, LayoutEdge edge, bool fromSourceToTarget)
    {
      var obstacle = fromSourceToTarget ? request.Source : request.Target;
      var location = GetPortLocation(obstacle, obstacleCandidate);
      var rect = CreatePortObstacleBounds(obstacle, location);
      var portObstacle = edgeRouter.kWSM(rect, new GroupNodePathSearchExtension.T5o4());
      var cost = layoutGroup.GetEdgeDescriptor(edge).EdgeRouterCosts.PortCrossingCost;
      portObstacle.Cost = cost;
      edgeRouterContext.AddObstacle(portObstacle, edgeRouter.MWS1());
      PathSearchRequest copyRequest;
      if (fromSourceToTarget)
      {
        var sourceGroupCandidates = CreateRelativeCandidates(obstacleCandidate, location, rect);
        var targetCandidates = CreateAnySideCandidates(obstacleCandidate);
        // The copy starts at the port obstacle at the exact port point and may enter the group
        // from any side.
        copyRequest = new PathSearchRequest(edge, portObstacle, obstacle, layoutGroup, request.Descriptor.CreateCopy(), sourceGroupCandidates, targetCandidates);
      }
      else
      {
        var sourceCandidates = CreateAnySideCandidates(obstacleCandidate);
        var targetGroupCandidates = CreateRelativeCandidates(obstacleCandidate, location, rect);
        copyRequest = new PathSearchRequest(edge, obstacle, portObstacle, layoutGroup, request.Descriptor.CreateCopy(), sourceCandidates, targetGroupCandidates);
      }
      // The wrapper has a fixed side, so InitializeCurrentPathRequest takes the neighbor-ring
      // branch for the copy, limited to that side.
      var portObstacleNode = new FixedPortGroupNode(fromSourceToTarget ? edge.Source : edge.Target);
      var portObstacleCandidate = CreateBorderCandidate(obstacle, obstacleCandidate);
      portObstacleNode.bWuC = portObstacleCandidate;
      portObstacleNode.YWRW(portObstacleCandidate.Side);
      copyRequest.SetMergeInfo(portObstacleNode);
      if (fromSourceToTarget)
      {
        var sourceCandidates = new List<LayoutPortCandidate> { portObstacleCandidate };
        request.SetTargetPortCandidates(sourceCandidates);
      }
      else
      {
        var targetCandidates = new List<LayoutPortCandidate> { portObstacleCandidate };
        request.SetSourcePortCandidates(targetCandidates);
      }
      return copyRequest;
    }

    /// <summary>
    /// Builds a rectangle of at most 1x1 around the point, shrunk on each axis so it does not cross
    /// the node bounds.
    /// </summary>
    private static RectD CreatePortObstacleBounds(RoutingObstacle node, PointD runthrough)
    {
      var rect = node.Bounds;
      var xResult = GetObstacleRange(rect.X, runthrough.X, rect.GetMaxX());
      var x = xResult.Item1;
      var width = xResult.Item2;
      var yResult = GetObstacleRange(rect.Y, runthrough.Y, rect.GetMaxY());
      var y = yResult.Item1;
      var height = yResult.Item2;
      return new RectD(x, y, width, height);
    }

    /// <summary>
    /// Extends 0.5 from value toward each bound when there is at least 1 of room; otherwise it goes
    /// halfway to that bound. With min 0, max 10 and value 5, the result is (4.5, 1); with value
    /// 0.4, it is (0.2, 0.7). The result is returned as start and length.
    /// </summary>
    private static Tuple<double, double> GetObstacleRange(double min, double value, double max)
    {
      double start;
      if (value - min >= 1)
      {
        start = value - 0.5;
      }
      else
      {
        start = ((min + value) * 0.5);
      }
      double end;
      if (max - value >= 1)
      {
        end = value + 0.5;
      }
      else
      {
        end = ((value + max) * 0.5);
      }
      return new Tuple<double, double>(start, end - start);
    }

    /// <summary>
    /// Works only on an original end that is a group node with JWqP true. Concrete candidates are
    /// split into those accepted by jWuV and the rest, which are kept or narrowed to allowed border
    /// sides; non-concrete candidates are dropped. A candidate is returned only when every kept
    /// candidate falls in the first group, and TWu9 then turns it into a port obstacle.
    /// </summary>
    private static LayoutPortCandidate ProcessGroupCandidates(oWPy structure, PathSearchRequest request, LayoutGraphGrouping grouping, bool fromSourceToTarget)
    {
      if (fromSourceToTarget && !request.IsSourceOriginal() || !fromSourceToTarget && !request.IsTargetOriginal())
      {
        return null;
      }
      var node = fromSourceToTarget ? request.Source : request.Target;
      if (!grouping.IsGroupNode((LayoutNode)node.Data))
      {
        return null;
      }
      var groupInfo = request.GetPortCandidateInfo();
      if (!(groupInfo.JWqP(fromSourceToTarget)))
      {
        return null;
      }
      var groupBounds = node.Bounds;
      var otherBounds = (fromSourceToTarget ? request.Target : request.Source).Bounds;
      var insidePartnerNodeCandidates = new List<LayoutPortCandidate>();
      var insideGroupNodeCandidates = new List<LayoutPortCandidate>();
      var needsEdgeChange = false;
      foreach (var candidate in groupInfo.TWqx(fromSourceToTarget))
      {
        if (!(candidate.IsConcrete))
        {
          continue;
        }
        if (jWuV(groupBounds, groupInfo, candidate, fromSourceToTarget))
        {
          insidePartnerNodeCandidates.Add(candidate);
        }
        else if (IsOnAllowedBorderSide(groupBounds, groupInfo, candidate, fromSourceToTarget))
        {
          var side = GetBorderSide(groupBounds, groupInfo, candidate, fromSourceToTarget).Value;
          // A candidate that already accepts the border side is narrowed to exactly that side.
          // Otherwise its sides are masked with the allowed set, e.g. Top|Left on a Bottom border
          // becomes Left.
          if (candidate.IsOnSide(side))
          {
            insideGroupNodeCandidates.Add(candidate.WithSide(side));
          }
          else
          {
            var allowedPorts = GetAllowedSides(side);
            insideGroupNodeCandidates.Add(candidate.WithSide(candidate.Side & allowedPorts));
          }
          needsEdgeChange = true;
        }
        else
        {
          insideGroupNodeCandidates.Add(candidate);
        }
      }
      // IsNullOrEmpty appears to test for an empty list here. With no candidates inside the partner, the
      // group candidates are only replaced when at least one border side was narrowed.
      if (CollectionOps.IsNullOrEmpty<LayoutPortCandidate>(insidePartnerNodeCandidates))
      {
        if (needsEdgeChange)
        {
          SetCandidates(request, structure, insideGroupNodeCandidates, fromSourceToTarget);
        }
        return null;
      }
      if (CollectionOps.IsNullOrEmpty<LayoutPortCandidate>(insideGroupNodeCandidates))
      {
        // Picks the cheapest candidate; the strict comparison keeps the earliest one on a tie.
        var winner = insidePartnerNodeCandidates[0];
        for (var a = 1; a < insidePartnerNodeCandidates.Count; a++)
        {
          var candidate = insidePartnerNodeCandidates[a];
          if (winner.Cost > candidate.Cost)
          {
            winner = candidate;
          }
        }
        // An Any side is replaced by the side facing the other end, trying paddings 10, then 5,
        // then 0. For a group spanning y 0 to 100 with the other bottom at y -8, padding 10 fails
        // and padding 5 gives Top. If all three fail, NoSide is passed on.
        if (winner.Side == PortSides.Any)
        {
          var side = GetSideTowards(groupBounds, otherBounds, 10);
          if (side == NoSide)
          {
            side = GetSideTowards(groupBounds, otherBounds, 5);
          }
          if (side == NoSide)
          {
            side = GetSideTowards(groupBounds, otherBounds, 0);
          }
          winner = LayoutPortCandidate.CreateFixed(side, winner.Offset, winner.Cost, 1, null);
        }
        var winnerCandidates = new List<LayoutPortCandidate> { winner };
        SetCandidates(request, structure, winnerCandidates, fromSourceToTarget);
        return winner;
      }
      else
      {
        // With candidates of both kinds, only the border and unchanged candidates are kept, and no
        // obstacle is requested.
        SetCandidates(request, structure, insideGroupNodeCandidates, fromSourceToTarget);
        return null;
      }
    }

    /// <summary>
    /// True for a concrete candidate that neither yWGh accepts for the bounds nor sits on an
    /// allowed border side.
    /// </summary>
    internal static bool jWuV(RectD groupBounds, EdgePortCandidateAssignment group, LayoutPortCandidate candidate, bool fromSource)
    {
      return candidate.IsConcrete && !(FixedPortObstacleExtension.yWGh(groupBounds, candidate) || IsOnAllowedBorderSide(groupBounds, group, candidate, fromSource));
    }

    /// <summary>
    /// The port point is the obstacle center plus the candidate offset, the same rule
    /// InitializeCurrentPathRequest uses.
    /// </summary>
    private static PointD GetPortLocation(RoutingObstacle node, LayoutPortCandidate candidate)
    {
      return node.Bounds.GetCenter() + candidate.Offset;
    }

    /// <summary>
    /// Checks above, right, below and left in that order. The other bounds must lie beyond the
    /// group edge by more than padding, so an other node above and to the right gives Top.
    /// </summary>
    private static PortSides GetSideTowards(RectD groupBounds, RectD otherBounds, int padding)
    {
      if (otherBounds.Y + otherBounds.Height < groupBounds.Y - padding)
      {
        return PortSides.Top;
      }
      else if (otherBounds.X > groupBounds.X + groupBounds.Width + padding)
      {
        return PortSides.Right;
      }
      else if (otherBounds.Y > groupBounds.Y + groupBounds.Height + padding)
      {
        return PortSides.Bottom;
      }
      else if (otherBounds.X + otherBounds.Width < groupBounds.X - padding)
      {
        return PortSides.Left;
      }
      return NoSide;
    }

    /// <summary>
    /// A new empty instance goes to kWSM with every port obstacle created here.
    /// </summary>
    internal sealed class T5o4
    {
    }
  }
}
namespace W3
{
  /// <summary>
  /// Keeps track of the group nodes which should be treated with a fixed port as endpoint of a group-to-node-edge.
  /// <para>
  /// In essence this is only a wrapper for group nodes.
  /// </para>
  /// </summary>
  internal sealed class FixedPortGroupNode
  {
    /// <summary>
    /// The group node is fixed at construction and returned by fWuZ; nWuw and TWu9 compare it with
    /// request ends.
    /// </summary>
    private readonly LayoutNode node;
    /// <summary>
    /// Null until AssignGroupNodeCandidate or CreatePortObstacleRequest stores one; a null
    /// candidate makes InitializeCurrentPathRequest accept every neighbor cell.
    /// </summary>
    private LayoutPortCandidate candidate;

    /// <summary>
    /// A null value means no fixed side. AssignGroupNodeCandidate may reset it to null when a
    /// concrete port is off the border.
    /// </summary>
    private PortSides? fixedSide;

    /**
     * Creates a new wrapper for the given group node.
     */
    public FixedPortGroupNode(LayoutNode node)
    {
      this.node = node;
    }

    public LayoutNode fWuZ()
    {
      return this.node;
    }

    /// <summary>
    /// Gets/Sets the candidate for the port of the node.
    /// </summary>
    public LayoutPortCandidate bWuC
    {
      get
      {
        return this.candidate;
      }
      set
      {
        this.candidate = value;
      }
    }

    /// <summary>
    /// Gets whether the exit side of the node is fixed.
    /// </summary>
    public bool uWu4()
    {
      return nWRd() != null;
    }

    /// <summary>
    /// Gets the fixed exit side of the node.
    /// </summary>
    public PortSides? nWRd()
    {
      return fixedSide;
    }

    /// <summary>
    /// Sets the fixed exit side of the node.
    /// </summary>
    public void YWRW(PortSides? side)
    {
      this.fixedSide = side;
    }
  }
}
