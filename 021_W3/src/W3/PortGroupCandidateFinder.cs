/*
 * Picks one shared port candidate for a group of edges that meet a node under the same group id.
 * FindCommonPortCandidate first reuses a fixed choice that an edge already has: the current port
 * of an edge that is not hierarchical, or a single concrete candidate. Only if no edge supplies
 * one does ChooseCandidateFromPaths run. That method counts the directions in which fallback path
 * searches leave the node and groups each edge's cheapest candidates by side. It then weighs the
 * two to pick a side, and places the port on that side through CalculatePortOffset and
 * FindFreeCoordinate, away from ports that other edges of the node already use.
 */
namespace W3 {
  internal sealed class PortGroupCandidateFinder {
    /// <summary>
    /// Used only to reach its path search, which ChooseCandidateFromPaths runs for each edge.
    /// </summary>
    private readonly zaldaNia.Layout.Router.EdgeRouter router;
    /// <summary>
    /// May be null, which HasNodePortCandidates reads as "no node has node port candidates".
    /// </summary>
    private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.NodePortCandidates> nodePortCandidates;

    internal PortGroupCandidateFinder(zaldaNia.Layout.Router.EdgeRouter router, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.NodePortCandidates> nodePortCandidates) {
      this.router = router;
      this.nodePortCandidates = nodePortCandidates;
    }

    /// <summary>
    /// Loops over the edges in list order and returns from the first edge that yields a candidate.
    /// A non-hierarchical edge always returns at once, from its current port. Later edges are only
    /// looked at while hierarchical edges have no single concrete candidate. The end at this node
    /// counts as the source end only when the edge starts here and its source-side group id matches
    /// groupId; otherwise the target end is used.
    /// </summary>
    internal zaldaNia.Layout.LayoutPortCandidate FindCommonPortCandidate(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data, object groupId) {
      foreach (zaldaNia.Layout.Graph.Edge edge in edges) {
        bool atSource = (object) edge.Source == (object) node && groupId.Equals((object) data.GetEdgeGroupId(edge, true));
        if (!data.IsHierarchicalEdge(edge)) {
          return PortGroupCandidateFinder.CreateFromCurrentPort(edge, atSource);
        }
        zaldaNia.Layout.LayoutPortCandidate candidate = PortGroupCandidateFinder.GetSingleFixedCandidate(edge, atSource, data);
        if (candidate != null) {
          return candidate;
        }
        // A self-loop may carry the group at both ends, so its target end is tried as well when
        // the source end gave nothing.
        if (edge.SelfLoop & atSource && groupId.Equals((object) data.GetEdgeGroupId(edge, false))) {
          zaldaNia.Layout.LayoutPortCandidate targetCandidate = PortGroupCandidateFinder.GetSingleFixedCandidate(edge, false, data);
          if (targetCandidate != null) {
            return targetCandidate;
          }
        }
      }
      return this.ChooseCandidateFromPaths(edges, node, data, groupId);
    }

    /// <summary>
    /// Keeps the edge where it is now: the side comes from the first path segment at that end and
    /// the offset from the existing port offset, with cost 0.
    /// </summary>
    private static zaldaNia.Layout.LayoutPortCandidate CreateFromCurrentPort(zaldaNia.Layout.Graph.Edge edge, bool atSource) {
      zaldaNia.Layout.PortSides side = PortGroupCandidateFinder.GetCurrentPortSide(edge, atSource);
      zaldaNia.Geometry.PointD offset = atSource ? edge.SourcePortOffset : edge.TargetPortOffset;
      return zaldaNia.Layout.LayoutPortCandidate.CreateFixed(side, new System.Nullable<zaldaNia.Geometry.PointD>(offset), 0.0, 1, (zaldaNia.Layout.Graph.LayoutGraph) null);
    }

    /// <summary>
    /// Takes the side from the larger axis of the step from the port point to the next point, and a
    /// tie goes to the vertical axis. Example: from (0,0) to (0,-20) gives |dy| 20, not below |dx|
    /// 0, and 0 is not below -20, so Top; to (30,5) gives Right.
    /// </summary>
    private static zaldaNia.Layout.PortSides GetSideFromDirection(zaldaNia.Geometry.PointD from, zaldaNia.Geometry.PointD to) {
      if (System.Math.Abs(from.Y - to.Y) < System.Math.Abs(from.X - to.X)) {
        if (!(from.X < to.X))
          return zaldaNia.Layout.PortSides.Left;
        else
          return zaldaNia.Layout.PortSides.Right;
      }
      if (!(from.Y < to.Y))
        return zaldaNia.Layout.PortSides.Top;
      else
        return zaldaNia.Layout.PortSides.Bottom;
    }

    /// <summary>
    /// Reads the port point and its neighbour from the front of the path list for the source end
    /// and from the back for the target end, so the path must hold at least two points.
    /// </summary>
    private static zaldaNia.Layout.PortSides GetCurrentPortSide(zaldaNia.Layout.Graph.Edge edge, bool atSource) {
      zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path = GraphPathHelpers.GetPathList(edge);
      zaldaNia.Geometry.PointD end = atSource ? path.Pop() : path.PopLast();
      zaldaNia.Geometry.PointD next = atSource ? path.Pop() : path.PopLast();
      return PortGroupCandidateFinder.GetSideFromDirection(end, next);
    }

    /// <summary>
    /// Returns null for a missing candidate set, for zero or two-plus candidates, and for a single
    /// candidate that is not concrete. Only one concrete candidate counts as a fixed choice.
    /// </summary>
    private static zaldaNia.Layout.LayoutPortCandidate GetSingleFixedCandidate(zaldaNia.Layout.Graph.Edge edge, bool atSource, zaldaNia.Layout.Internal.EdgeRoutingData data) {
      System.Collections.Generic.IEnumerable<zaldaNia.Layout.LayoutPortCandidate> candidates = data.GetPortCandidates(edge, atSource);
      System.Collections.Generic.List<zaldaNia.Layout.LayoutPortCandidate> candidateList;
      if (candidates == null)
        candidateList = (System.Collections.Generic.List<zaldaNia.Layout.LayoutPortCandidate>) null;
      else
        candidateList = System.Linq.Enumerable.ToList<zaldaNia.Layout.LayoutPortCandidate>(candidates);
      System.Collections.Generic.List<zaldaNia.Layout.LayoutPortCandidate> list = candidateList;
      if (list == null || list.Count != 1)
        return (zaldaNia.Layout.LayoutPortCandidate) null;
      zaldaNia.Layout.LayoutPortCandidate single = SequenceEnds.FirstOrDefault<zaldaNia.Layout.LayoutPortCandidate>(list);
      if (!single.IsConcrete)
        return (zaldaNia.Layout.LayoutPortCandidate) null;
      return single;
    }

    private bool HasNodePortCandidates(zaldaNia.Layout.Graph.Node node) {
      if (this.nodePortCandidates != null)
        return this.nodePortCandidates[node] != null;
      else
        return false;
    }

    /// <summary>
    /// Returns null when the node has node port candidates. Otherwise each edge adds one vote to
    /// directionCounts, indexed by the integer value of the direction in which its path leaves the
    /// node. Later steps read those indices as sides through ToPortSide (0 Top, 1 Right, 2 Bottom,
    /// 3 Left).
    /// </summary>
    private zaldaNia.Layout.LayoutPortCandidate ChooseCandidateFromPaths(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Internal.EdgeRoutingData data, object groupId) {
      if (this.HasNodePortCandidates(node)) {
        return (zaldaNia.Layout.LayoutPortCandidate) null;
      }
      int[] directionCounts = new int[4];
      PathSearchEngine grid = this.router.GetPathSearch();
      foreach (zaldaNia.Layout.Graph.Edge edge in edges) {
        bool atSource = (object) edge.Source == (object) node && groupId.Equals((object) data.GetEdgeGroupId(edge, true));
        // A fresh context per edge, so CurrentEdge of one search does not carry over to the next.
        zaldaNia.Layout.Router.PathSearchContext context = new zaldaNia.Layout.Router.PathSearchContext(grid, grid.configuration);
        context.CurrentEdge = edge;
        System.Nullable<zaldaNia.Layout.Direction> direction = PortGroupCandidateFinder.GetPathDirection(grid.GetFallbackRouter().qWQ5(context), atSource);
        // Edges whose search found no path, or no entrance with a direction, cast no vote.
        if (direction.HasValue) {
          ++directionCounts[(int) direction.Value];
        }
      }
      zaldaNia.Layout.LayoutPortCandidate candidate = PortGroupCandidateFinder.ChooseCandidateBySides(edges, node, data, groupId, directionCounts);
      if (candidate != null) {
        if (candidate.IsConcrete) {
          return candidate;
        }
        // A non-concrete winner has a side but no position, so an offset is computed for that side
        // and its cost is kept.
        zaldaNia.Layout.PortSides candidateSide = candidate.Side;
        zaldaNia.Geometry.PointD candidateOffset = PortGroupCandidateFinder.CalculatePortOffset(candidateSide, node, edges, data);
        return zaldaNia.Layout.LayoutPortCandidate.CreateFixed(candidateSide, new System.Nullable<zaldaNia.Geometry.PointD>(candidateOffset), candidate.Cost, 1, (zaldaNia.Layout.Graph.LayoutGraph) null);
      }
      // Reached when no edge has any candidate. With no votes at all, IndexOfMaximum returns 0, so
      // the side is Top.
      zaldaNia.Layout.PortSides side = PortGroupCandidateFinder.GetMostFrequentSide(directionCounts);
      zaldaNia.Geometry.PointD offset = PortGroupCandidateFinder.CalculatePortOffset(side, node, edges, data);
      return zaldaNia.Layout.LayoutPortCandidate.CreateFixed(side, new System.Nullable<zaldaNia.Geometry.PointD>(offset), 0.0, 1, (zaldaNia.Layout.Graph.LayoutGraph) null);
    }

    /// <summary>
    /// At the source end, the first entrance with a direction is the step leaving the node. At the
    /// target end, the search is read from the back and the last such direction is passed through
    /// KPz.MO2 before it is returned. Null input, or no entrance with a direction, gives no value.
    /// </summary>
    private static System.Nullable<zaldaNia.Layout.Direction> GetPathDirection(zaldaNia.Layout.Router.PathSearchResult result, bool atSource) {
      if (result == null)
        return new System.Nullable<zaldaNia.Layout.Direction>();
      ArrayList<zaldaNia.Layout.Router.CellEntrance> entrances = result.GetEntrances();
      if (atSource) {
        for (int index = 0; index < entrances.Size(); ++index) {
          zaldaNia.Layout.Router.CellEntrance entrance = entrances.Get(index);
          System.Nullable<zaldaNia.Layout.Direction> direction = entrance.EnterDirection;
          if (direction.HasValue) {
            direction = entrance.EnterDirection;
            return direction;
          }
        }
      } else {
        for (int index = entrances.Size() - 1; index >= 0; --index) {
          zaldaNia.Layout.Router.CellEntrance entrance = entrances.Get(index);
          System.Nullable<zaldaNia.Layout.Direction> direction = entrance.EnterDirection;
          if (direction.HasValue) {
            direction = entrance.EnterDirection;
            return new System.Nullable<zaldaNia.Layout.Direction>(KPz.MO2(direction.Value));
          }
        }
      }
      return new System.Nullable<zaldaNia.Layout.Direction>();
    }

    /// <summary>
    /// Integer division keeps a quarter of the slots for the corner margin, capped at 3. Example:
    /// 10 slots gives 2, 20 gives 3, and 3 gives 0.
    /// </summary>
    private static int GetCornerSlotCount(int slotCount) {
      return System.Math.Min(3, slotCount / 4);
    }

    /// <summary>
    /// Returns an offset from the node centre. The offset puts the port on the node border for the
    /// given side, at a free spot along that side near the average centre of the opposite nodes.
    /// Sides other than the four single sides get (0,0).
    /// </summary>
    private static zaldaNia.Geometry.PointD CalculatePortOffset(zaldaNia.Layout.PortSides side, zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data) {
      zaldaNia.Geometry.PointD center = node.Layout.Center;
      zaldaNia.Geometry.RectD bounds = node.Layout.Bounds;
      double cornerDistance = PortGroupCandidateFinder.GetMaximumCornerDistance(edges, data);
      double edgeDistance = PortGroupCandidateFinder.GetMaximumEdgeDistance(edges, data);
      System.Nullable<zaldaNia.Geometry.PointD> oppositeCenter = PortGroupCandidateFinder.GetOppositeCenter(node, edges);
      if (side == zaldaNia.Layout.PortSides.Top || side == zaldaNia.Layout.PortSides.Bottom) {
        // Top and bottom ports lie half the node height above or below the centre.
        double offsetY = (side == zaldaNia.Layout.PortSides.Top ? -0.5 : 0.5) * bounds.Height;
        // The usable stretch is the side shortened by the largest corner distance at each end;
        // slotCountX is how many ports fit at the edge distance.
        double minX = bounds.X + cornerDistance;
        double maxX = bounds.X + bounds.Width - cornerDistance;
        double rangeX = maxX - minX;
        int slotCountX = (int) System.Math.Floor(rangeX / edgeDistance) + 1;
        double marginX = (double) PortGroupCandidateFinder.GetCornerSlotCount(slotCountX) * edgeDistance;
        double x;
        // Falls back to the centre with no opposite node, an empty stretch, fewer than 3 slots, or
        // a short stretch (below 50) when the group holds all of the node's edges. Otherwise the
        // opposite centre is clamped into the stretch minus the margin. Example: X 0, width 100,
        // corner 10, edge distance 10 gives 10..90, 9 slots, margin 2*10 = 20, so x is clamped
        // into 30..70.
        if (!oppositeCenter.HasValue || minX >= maxX || slotCountX < 3 || node.Degree == edges.Count && rangeX < 50.0)
          x = center.X;
        else if (minX + marginX >= oppositeCenter.Value.X)
          x = minX + marginX;
        else if (maxX - marginX <= oppositeCenter.Value.X)
          x = maxX - marginX;
        else
          x = oppositeCenter.Value.X;
        zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> occupiedX = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
        // Starts with the group's own edges in the set so that only the node's other edges add
        // occupied positions, each at most once.
        System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge> handledX = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>((System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Edge>) edges);
        foreach (zaldaNia.Layout.Graph.Edge edge in node.Edges) {
          if (handledX.Add(edge)) {
            bool sourceIsNode = (object) edge.Source == (object) node;
            occupiedX.Splice(PortGroupCandidateFinder.GetPortLocationsOnSide(edge, sourceIsNode, data, side));
            // A self-loop has both ends on this node, so its target end is collected too.
            if (edge.SelfLoop)
              occupiedX.Splice(PortGroupCandidateFinder.GetPortLocationsOnSide(edge, false, data, side));
          }
        }
        double[] sortedX = PortGroupCandidateFinder.GetSortedCoordinates(occupiedX, side);
        // The free coordinate is absolute, so the centre is subtracted to turn it back into an
        // offset.
        return new zaldaNia.Geometry.PointD(PortGroupCandidateFinder.FindFreeCoordinate(x, minX, maxX, sortedX, edgeDistance) - center.X, offsetY);
      }
      if (side != zaldaNia.Layout.PortSides.Right && side != zaldaNia.Layout.PortSides.Left)
        return new zaldaNia.Geometry.PointD(0.0, 0.0);
      // The same steps as above, along the Y axis for left and right sides.
      double offsetX = (side == zaldaNia.Layout.PortSides.Left ? -0.5 : 0.5) * bounds.Width;
      double minY = bounds.Y + cornerDistance;
      double maxY = bounds.Y + bounds.Height - cornerDistance;
      double rangeY = maxY - minY;
      int slotCountY = (int) System.Math.Floor(rangeY / edgeDistance) + 1;
      double marginY = (double) PortGroupCandidateFinder.GetCornerSlotCount(slotCountY) * edgeDistance;
      double y;
      if (!oppositeCenter.HasValue || minY >= maxY || slotCountY < 3 || node.Degree == edges.Count && rangeY < 50.0)
        y = center.Y;
      else if (minY + marginY >= oppositeCenter.Value.Y)
        y = minY + marginY;
      else if (maxY - marginY <= oppositeCenter.Value.Y)
        y = maxY - marginY;
      else
        y = oppositeCenter.Value.Y;
      zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> occupiedY = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
      System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge> handledY = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>((System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Edge>) edges);
      foreach (zaldaNia.Layout.Graph.Edge edge in node.Edges) {
        if (handledY.Add(edge)) {
          bool sourceIsNode = (object) edge.Source == (object) node;
          occupiedY.Splice(PortGroupCandidateFinder.GetPortLocationsOnSide(edge, sourceIsNode, data, side));
          if (edge.SelfLoop)
            occupiedY.Splice(PortGroupCandidateFinder.GetPortLocationsOnSide(edge, false, data, side));
        }
      }
      double[] sortedY = PortGroupCandidateFinder.GetSortedCoordinates(occupiedY, side);
      return new zaldaNia.Geometry.PointD(offsetX, PortGroupCandidateFinder.FindFreeCoordinate(y, minY, maxY, sortedY, edgeDistance) - center.Y);
    }

    /// <summary>
    /// Expects occupied in ascending order. Gap i runs from the occupied point before it (or min)
    /// to the one after it (or max). The two outer gaps need distance of room and inner gaps need
    /// twice that, to keep clear of points on both sides. If the first gap reaching preferred fits,
    /// preferred is clamped to stay distance inside it. Example: min 0, max 100, occupied [40,60],
    /// distance 15: preferred 30 lies in gap 0..40 and becomes 25.
    /// </summary>
    private static double FindFreeCoordinate(double preferred, double min, double max, double[] occupied, double distance) {
      if (occupied.Length == 0)
        return preferred;
      int blockedGap = -1;
      bool[] fits = new bool[occupied.Length + 1];
      for (int gap = 0; gap < fits.Length; ++gap) {
        double start = gap == 0 ? min : System.Math.Max(min, occupied[gap - 1]);
        double end = gap >= occupied.Length ? max : System.Math.Min(max, occupied[gap]);
        double required = gap == 0 || gap >= occupied.Length ? distance : 2.0 * distance;
        fits[gap] = PortGroupCandidateFinder.HasSpace(start, end, required);
        // Only the first gap whose end reaches preferred is tested. If it lacks room it is
        // remembered as blocked, and the loop goes on only to fill fits for the later gaps.
        if (end >= preferred && blockedGap == -1) {
          if (fits[gap]) {
            if (start + distance > preferred)
              return start + distance;
            if (preferred > end - distance)
              return end - distance;
            return preferred;
          }
          else
            blockedGap = gap;
        }
      }
      // Looks for the nearest fitting gap after the blocked one and takes its middle, or max for
      // the last gap. double.MaxValue marks "none found".
      double next = double.MaxValue;
      for (int gap = blockedGap + 1; gap < fits.Length; ++gap) {
        if (fits[gap]) {
          next = gap >= occupied.Length ? max : System.Math.Min(max, PortGroupCandidateFinder.Middle(occupied[gap - 1], occupied[gap]));
          break;
        }
      }
      // Looks for the nearest fitting gap before the blocked one and takes its middle, or min for
      // the first gap. The same sentinel is used here even though this value lies below preferred.
      double previous = double.MaxValue;
      for (int gap = blockedGap - 1; gap >= 0; --gap) {
        if (fits[gap]) {
          previous = gap == 0 ? min : System.Math.Max(min, PortGroupCandidateFinder.Middle(occupied[gap - 1], occupied[gap]));
          break;
        }
      }
      if (next == double.MaxValue) {
        if (previous != double.MaxValue)
          return previous;
        return preferred;
      }
      if (previous == double.MaxValue)
        return next;
      // Picks the closer one, and a tie goes to next. Example: occupied [40,60], distance 15,
      // preferred 50: gap 40..60 is blocked (20 < 30), previous is 0 and next is 100, equally far,
      // so 100 is returned.
      if (System.Math.Abs(previous - preferred) < System.Math.Abs(next - preferred))
        return previous;
      else
        return next;
    }

    private static double Middle(double first, double second) {
      return (second + first) * 0.5;
    }

    private static bool HasSpace(double start, double end, double required) {
      return end - start >= required;
    }

    /// <summary>
    /// Largest minimum corner distance over the group's edge descriptors; 0 when no edge has a
    /// descriptor.
    /// </summary>
    private static double GetMaximumCornerDistance(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data) {
      double maximum = 0.0;
      foreach (zaldaNia.Layout.Graph.Edge edge in edges) {
        zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor = data.GetEdgeDescriptor(edge);
        if (edgeRouterEdgeDescriptor != null)
          maximum = System.Math.Max(maximum, edgeRouterEdgeDescriptor.MinimumNodeCornerDistance);
      }
      return maximum;
    }

    /// <summary>
    /// Largest minimum edge distance over the group's edge descriptors; 0 when no edge has a
    /// descriptor.
    /// </summary>
    private static double GetMaximumEdgeDistance(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data) {
      double maximum = 0.0;
      foreach (zaldaNia.Layout.Graph.Edge edge in edges) {
        zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor edgeRouterEdgeDescriptor = data.GetEdgeDescriptor(edge);
        if (edgeRouterEdgeDescriptor != null)
          maximum = System.Math.Max(maximum, edgeRouterEdgeDescriptor.MinimumEdgeDistance);
      }
      return maximum;
    }

    /// <summary>
    /// Averages the centres of the nodes at the other ends of the group's edges and skips
    /// self-loops. Example: (0,0) and (100,50) give (50,25). Returns no value when every edge is a
    /// self-loop or the list is empty.
    /// </summary>
    private static System.Nullable<zaldaNia.Geometry.PointD> GetOppositeCenter(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges) {
      double x = 0.0;
      double y = 0.0;
      int count = 0;
      foreach (zaldaNia.Layout.Graph.Edge edge in edges) {
        if (!edge.SelfLoop) {
          zaldaNia.Layout.Graph.Node opposite = edge.Opposite(node);
          x = x + opposite.Layout.CenterX;
          y = y + opposite.Layout.CenterY;
          ++count;
        }
      }
      if (count != 0)
        return new System.Nullable<zaldaNia.Geometry.PointD>(new zaldaNia.Geometry.PointD(x / (double) count, y / (double) count));
      else
        return new System.Nullable<zaldaNia.Geometry.PointD>();
    }

    /// <summary>
    /// Buckets each edge's cheapest candidates by side in the order Top, Right, Bottom, Left. A
    /// candidate that lies on several sides goes into each of those buckets. The fullest bucket
    /// wins, and its cheapest candidate is the first choice. The side most voted by path directions
    /// may replace it if its own cheapest candidate costs at most the first choice's cost plus the
    /// vote lead.
    /// </summary>
    private static zaldaNia.Layout.LayoutPortCandidate ChooseCandidateBySides(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Internal.EdgeRoutingData data, object groupId, int[] directionCounts) {
      System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate>[] candidatesBySide = new System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate>[4];
      for (int index = 0; index < candidatesBySide.Length; ++index) {
        candidatesBySide[index] = new System.Collections.Generic.List<zaldaNia.Layout.LayoutPortCandidate>();
      }
      foreach (zaldaNia.Layout.Graph.Edge edge in edges) {
        bool sourceIsNode = (object) edge.Source == (object) node && groupId.Equals((object) data.GetEdgeGroupId(edge, true));
        foreach (zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate in PortGroupCandidateFinder.GetCheapestCandidates(edge, sourceIsNode, data)) {
          if (layoutPortCandidate.IsOnSide(zaldaNia.Layout.PortSides.Top))
            candidatesBySide[0].Add(layoutPortCandidate);
          if (layoutPortCandidate.IsOnSide(zaldaNia.Layout.PortSides.Right))
            candidatesBySide[1].Add(layoutPortCandidate);
          if (layoutPortCandidate.IsOnSide(zaldaNia.Layout.PortSides.Bottom))
            candidatesBySide[2].Add(layoutPortCandidate);
          if (layoutPortCandidate.IsOnSide(zaldaNia.Layout.PortSides.Left))
            candidatesBySide[3].Add(layoutPortCandidate);
        }
      }
      int bestSide = PortGroupCandidateFinder.GetMostPopulatedSide(candidatesBySide);
      zaldaNia.Layout.LayoutPortCandidate best = PortGroupCandidateFinder.GetCheapestCandidate(candidatesBySide[bestSide]);
      // The fullest bucket is empty only when every bucket is empty, meaning no edge has any
      // candidate.
      if (best == null)
        return (zaldaNia.Layout.LayoutPortCandidate) null;
      int preferredSide = PortGroupCandidateFinder.IndexOfMaximum(directionCounts);
      int advantage = directionCounts[preferredSide] - directionCounts[bestSide];
      if (advantage > 0) {
        zaldaNia.Layout.LayoutPortCandidate alternative = PortGroupCandidateFinder.GetCheapestCandidate(candidatesBySide[preferredSide]);
        // Example: first choice on Top with cost 2 and 1 vote, Right with 4 votes, so the lead is
        // 3; Right's cheapest at cost 4 is within 2 + 3, so Right wins.
        if (alternative != null && alternative.Cost <= best.Cost + (double) advantage) {
          best = alternative;
          bestSide = preferredSide;
        }
      }
      zaldaNia.Layout.PortSides side = PortGroupCandidateFinder.ToPortSide(bestSide);
      // The candidate may name more than the chosen side, so a new one is built on that single
      // side with the same cost, keeping the offset if it is concrete and staying free if not.
      if (best.Side != side) {
        if (best.IsConcrete)
          return zaldaNia.Layout.LayoutPortCandidate.CreateFixed(side, new System.Nullable<zaldaNia.Geometry.PointD>(best.Offset), best.Cost, 1, (zaldaNia.Layout.Graph.LayoutGraph) null);
        else
          return zaldaNia.Layout.LayoutPortCandidate.CreateFree(side, best.Cost, 1, (zaldaNia.Layout.Graph.LayoutGraph) null);
      }
      return best;
    }

    /// <summary>
    /// Lowest cost wins, and among equal costs a later concrete candidate replaces the current one.
    /// Returns null for an empty list.
    /// </summary>
    private static zaldaNia.Layout.LayoutPortCandidate GetCheapestCandidate(System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate> candidates) {
      zaldaNia.Layout.LayoutPortCandidate best = (zaldaNia.Layout.LayoutPortCandidate) null;
      foreach (zaldaNia.Layout.LayoutPortCandidate candidate in candidates) {
        if (best == null || best.Cost > candidate.Cost)
          best = candidate;
        else if (best.Cost == candidate.Cost && candidate.IsConcrete)
          best = candidate;
      }
      return best;
    }

    /// <summary>
    /// Takes X along top and bottom sides and Y along left and right, sorted ascending, as
    /// FindFreeCoordinate needs. Null or empty input gives an empty array.
    /// </summary>
    private static double[] GetSortedCoordinates(System.Collections.Generic.IList<zaldaNia.Geometry.PointD> points, zaldaNia.Layout.PortSides side) {
      if (CollectionUtil.IsNullOrEmpty<zaldaNia.Geometry.PointD>(points))
        return new double[0];
      bool horizontal = side == zaldaNia.Layout.PortSides.Top || side == zaldaNia.Layout.PortSides.Bottom;
      double[] coordinates = new double[points.Count];
      int index = 0;
      foreach (zaldaNia.Geometry.PointD point in points) {
        coordinates[index++] = horizontal ? point.X : point.Y;
      }
      ArrayOps.Sort(coordinates);
      return coordinates;
    }

    /// <summary>
    /// Gives the absolute port locations an edge end uses on the given side. For a non-hierarchical
    /// edge, this is its current port point if its first segment leaves on that side. For a
    /// hierarchical edge, it is the node centre plus the offset of each cheapest concrete candidate
    /// on that side.
    /// </summary>
    private static zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> GetPortLocationsOnSide(zaldaNia.Layout.Graph.Edge edge, bool atSource, zaldaNia.Layout.Internal.EdgeRoutingData data, zaldaNia.Layout.PortSides side) {
      zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> locations = new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
      if (!data.IsHierarchicalEdge(edge)) {
        zaldaNia.Utils.YList<zaldaNia.Geometry.PointD> path = GraphPathHelpers.GetPathList(edge);
        zaldaNia.Geometry.PointD end = atSource ? path.Pop() : path.PopLast();
        zaldaNia.Geometry.PointD start = atSource ? path.Pop() : path.PopLast();
        if (PortGroupCandidateFinder.GetSideOfSegment(end, start) == side)
          locations.Add(new zaldaNia.Geometry.PointD(end.X, end.Y));
      }
      else {
        System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate> list = PortGroupCandidateFinder.GetCheapestCandidates(edge, atSource, data);
        zaldaNia.Geometry.PointD center = (atSource ? edge.Source : edge.Target).Layout.Center;
        foreach (zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate in list) {
          if (layoutPortCandidate.IsOnSide(side)) {
            // A free candidate on this side has no fixed spot, so the whole end reports no
            // locations, and any points already collected are dropped.
            if (layoutPortCandidate.IsConcrete)
              locations.Add(center + layoutPortCandidate.Offset);
            else
              return new zaldaNia.Utils.YList<zaldaNia.Geometry.PointD>();
          }
        }
      }
      return locations;
    }

    /// <summary>
    /// The end is the port point and start its neighbour on the path. A segment with an X
    /// difference below 1E-06 counts as vertical and every other segment counts as horizontal, so a
    /// diagonal step gives Left or Right here, unlike GetSideFromDirection.
    /// </summary>
    private static zaldaNia.Layout.PortSides GetSideOfSegment(zaldaNia.Geometry.PointD end, zaldaNia.Geometry.PointD start) {
      if (System.Math.Abs(end.X - start.X) < 1E-06) {
        if (!(end.Y < start.Y))
          return zaldaNia.Layout.PortSides.Top;
        else
          return zaldaNia.Layout.PortSides.Bottom;
      }
      if (!(end.X < start.X))
        return zaldaNia.Layout.PortSides.Left;
      else
        return zaldaNia.Layout.PortSides.Right;
    }

    /// <summary>
    /// Keeps every candidate that shares the lowest cost and clears the list whenever a cheaper one
    /// shows up. Example: costs 3, 1, 2, 1 keep both cost-1 candidates. A missing candidate set
    /// gives an empty list.
    /// </summary>
    private static System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate> GetCheapestCandidates(zaldaNia.Layout.Graph.Edge edge, bool atSource, zaldaNia.Layout.Internal.EdgeRoutingData data) {
      System.Collections.Generic.List<zaldaNia.Layout.LayoutPortCandidate> result = new System.Collections.Generic.List<zaldaNia.Layout.LayoutPortCandidate>();
      System.Collections.Generic.IEnumerable<zaldaNia.Layout.LayoutPortCandidate> layoutPortCandidates = data.GetPortCandidates(edge, atSource);
      if (layoutPortCandidates == null)
        return (System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate>) result;
      double minimumCost = double.MaxValue;
      foreach (zaldaNia.Layout.LayoutPortCandidate layoutPortCandidate in layoutPortCandidates) {
        if (layoutPortCandidate.Cost < minimumCost) {
          result.Clear();
          minimumCost = layoutPortCandidate.Cost;
        }
        if (layoutPortCandidate.Cost <= minimumCost)
          result.Add(layoutPortCandidate);
      }
      return (System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate>) result;
    }

    /// <summary>
    /// Ties go to the lowest index, so Top is picked first, then Right, then Bottom.
    /// </summary>
    private static int GetMostPopulatedSide(System.Collections.Generic.IList<zaldaNia.Layout.LayoutPortCandidate>[] candidatesBySide) {
      int[] counts = new int[4];
      for (int index = 0; index < counts.Length; ++index) {
        counts[index] = candidatesBySide[index].Count;
      }
      return PortGroupCandidateFinder.IndexOfMaximum(counts);
    }

    private static zaldaNia.Layout.PortSides GetMostFrequentSide(int[] counts) {
      return PortGroupCandidateFinder.ToPortSide(PortGroupCandidateFinder.IndexOfMaximum(counts));
    }

    /// <summary>
    /// The strict comparison keeps the first of equal maxima.
    /// </summary>
    private static int IndexOfMaximum(int[] values) {
      int maximumIndex = 0;
      for (int index = 1; index < values.Length; ++index) {
        if (values[index] > values[maximumIndex])
          maximumIndex = index;
      }
      return maximumIndex;
    }

    /// <summary>
    /// Maps bucket and vote indices to sides in the order used throughout; any index outside 0 to 3
    /// throws.
    /// </summary>
    private static zaldaNia.Layout.PortSides ToPortSide(int index) {
      if (index == 0)
        return zaldaNia.Layout.PortSides.Top;
      if (index == 1)
        return zaldaNia.Layout.PortSides.Right;
      if (index == 2)
        return zaldaNia.Layout.PortSides.Bottom;
      if (index == 3)
        return zaldaNia.Layout.PortSides.Left;
      throw new System.InvalidOperationException("Unknown direction integer value.");
    }
  }
}
