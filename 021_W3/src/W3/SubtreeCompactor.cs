/*
 * Shortens a laid-out tree by sliding each subtree toward its parent along its incoming edge, and
 * keeps a move only when no new overlap appears. ApplyLayoutImpl first orders the non-root nodes.
 * It then wraps every node, occupied rectangle and edge segment in a Plane, and a collecting
 * ConflictCollector records the overlaps already present in knownConflicts. For each node,
 * ShortenEdge repeatedly halves the remaining distance and tests every trial position with
 * IsValidPlacement, whose overlap sweep ignores the recorded pairs. The node-data mappers read at
 * the start and the knownConflicts table are shared by all these steps for one run.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Geometry;

namespace W3 {
  /// <summary>
  /// A layout stage that moves the subtrees of a tree towards their parent nodes as far as possible
  /// while keeping a minimum edge length and avoiding overlaps of nodes, occupied areas and edges.
  /// </summary>
  internal class SubtreeCompactor : LayoutStageBase {
    /// <summary>
    /// DataProvider key for nodes that marks whether a node may be moved (0) or has a fixed center (1).
    /// </summary>
    public static readonly NodeDataKey<int> DXS4 = bXdP.oXdC;
    /// <summary>
    /// DataProvider key for nodes that caches the occupied rectangles
    /// </summary>
    public static readonly NodeDataKey<YList<object>> JXSz = bXdP.xXd4;
    /// <summary>
    /// DataProvider key for edges that caches the additional edge paths that depend on the node positions
    /// </summary>
    public static readonly EdgeDataKey<YList<OffsetEdgePath>> RXDd = bXdP.wXdB;
    /// <summary>
    /// the minimum edge length that is remained throughout the layout process
    /// </summary>
    private double minimumEdgeLength = 10;
    /// <summary>
    /// the minimum distance that is kept around moved nodes
    /// </summary>
    private double minimumDistance = 10;

    /// <summary>
    /// Extra clearance used in NodeTouchesSegment: a node counts as touching a segment once the gap
    /// is below this value. It is raised to at least 1 at the start of each run.
    /// </summary>
    private int edgeDistance = 1;

    /// <summary>
    /// Graph of the current run, set at the start of ApplyLayoutImpl and read by every helper that
    /// iterates nodes or edges.
    /// </summary>
    private LayoutGraph layoutGraph = null;

    /// <summary>
    /// Pairs of planes that already overlap in the input layout. The collecting ConflictCollector
    /// fills it in CreatePlanes, and check-mode collectors consult it so that old overlaps never
    /// veto a move. Each key is stored as its own value.
    /// </summary>
    private Myk<object, object> knownConflicts;

    /// <summary>
    /// Slot of the array returned by CollectAffectedPlanes that holds every plane near the moved
    /// subtree, whether movable or fixed.
    /// </summary>
    private readonly sbyte allPlanesIndex = (sbyte)1;

    /// <summary>
    /// When this mapper is null, IsLocationModifiable treats every node as modifiable and
    /// IsCenterFixed treats none as fixed.
    /// </summary>
    private IMapper<Node, int> nodeKinds;

    /// <summary>
    /// Occupied rectangles per node, stored relative to the node's center. A null mapper is turned
    /// into no rectangles by GetOccupationRectangles.
    /// </summary>
    private IMapper<Node, YList<object>> occupationRectangles;

    /// <summary>
    /// Extra offset edge paths per edge; a null mapper means that no edge has any.
    /// </summary>
    private IMapper<Edge, YList<OffsetEdgePath>> dependentEdgePaths;

    /// <summary>
    /// Slot of the CollectAffectedPlanes array that holds only the planes moving with the current
    /// subtree.
    /// </summary>
    private readonly sbyte movablePlanesIndex = (sbyte)0;

    public SubtreeCompactor() : base(null) {
    }

    /// <summary>
    /// Calculates a layout for the specified graph.
    /// </summary>
    /// <param name="graph">The graph to be layouted.</param>
    protected override void ApplyLayoutImpl(LayoutGraph graph) {
      // A fresh table per run; the collector created in CreatePlanes clears it again before
      // filling it.
      knownConflicts = new Myk<object, object>();
      layoutGraph = graph;
      // Each helper that reads these three mappers checks them for null before use.
      nodeKinds = graph.Context.GetItemData<int>(DXS4);
      occupationRectangles = graph.Context.GetItemData<YList<object>>(JXSz);
      dependentEdgePaths = graph.Context.GetItemData<YList<OffsetEdgePath>>(RXDd);

      // Clamps the minimum distance to at least 1 before any plane is built, since it is the
      // margin for enlarged node bounds and affected areas.
      OXSZ(Math.Max(1d, XXSI()));
      edgeDistance = Math.Max(1, edgeDistance);

      // remember original root and graph structure
      Node root = WXS6();
      YList<Edge> reversedEdges = TreeAlgorithms.GetTreeEdges(graph, root);

      // compute the order in which the nodes are moved
      YList<Node> nodes = LinkedItemEnumerableExtensions.ToYList(graph.Nodes);
      // Three keys drive the move order in NodeOrderComparer: the level from rXSp, the summed
      // subtree area from wXSh and the angular child ids from AssignChildOrder.
      var rootLevels = graph.CreateNodeDataMap<int>();
      rXSp(root, rootLevels);
      var subtreeAreas = graph.CreateNodeDataMap<double>();
      wXSh(root, subtreeAreas);
      var orderIds = graph.CreateNodeDataMap<int>();
      AssignChildOrder(orderIds);
      // After sorting, nodes with a higher level come first. Within a level, a clearly smaller
      // subtree area comes first, then a lower child id.
      nodes.Sort(new NodeOrderComparer(rootLevels, subtreeAreas, orderIds));
      // Planes are created after sorting but before any move, so the overlaps recorded in
      // knownConflicts describe the untouched input layout.
      YList<IPlaneObject> planes = CreatePlanes();
      // Scratch storage shared by every ShortenEdge call for saving and restoring subtree centers.
      var nodeCenters = graph.CreateNodeDataMap<PointD>();
      foreach (Node node in nodes) {
        if (node != root) {
          // Each non-root subtree slides toward its parent along the node's first in-edge, in
          // sorted order, so earlier moves shape the free space that later ones see.
          Edge inEdge = GetFirstInEdge(node);
          ShortenEdge(inEdge, nodeCenters, planes);
        }
      }
      // 'un-reverse' the changed edges again
      foreach (Edge reversedEdge in reversedEdges) {
        graph.ReverseEdge(reversedEdge);
      }
      // dispose intermediate data maps
      graph.DisposeDataMap<PointD>(nodeCenters);
      graph.DisposeDataMap<int>(orderIds);
      graph.DisposeDataMap<int>(rootLevels);
      graph.DisposeDataMap<double>(subtreeAreas);
    }

    /// <summary>
    /// Assigns ids to the children of nodes with many children. In angular order around the parent,
    /// every other remaining child gets the current id, then the id is increased.
    /// </summary>
    /// <param name="orderIds">Mapping of nodes to their ids.</param>
    private void AssignChildOrder(IMapper<Node, int> orderIds) {
      // Only nodes with more than four out-edges get ids here; children of other nodes receive no
      // id from this method.
      foreach (var node in layoutGraph.Nodes) {
        if (node.OutDegree > 4) {
          var comparer = new ChildAngleComparer();
          comparer.Center = node.Layout.Center;
          // The start angle points toward the parent. A node without in-edges uses pi, which is
          // the direction of negative x.
          PointD? parentCenter = node.InDegree > 0 ? (PointD?)node.FirstInEdge.Source.Layout.Center : null;
          comparer.StartAngle = parentCenter.HasValue ? GetAngle(comparer.Center, parentCenter.Value) : Math.PI;
          YList<Edge> outEdges = LinkedItemEnumerableExtensions.ToYList(node.OutEdges);
          // ChildAngleComparer puts larger angles, measured from the start angle, first.
          outEdges.Sort(new Comparison<Edge>(comparer.Compare));

          YList<Node> children = new YList<Node>();
          foreach (var outEdge in outEdges) children.Add(outEdge.Target);

          // Each outer pass gives the current id to alternate remaining children while removing
          // them. Later passes work on what is left and hand out higher ids.
          int nextId = 1;
          while (children.tRP != 0) {
            bool inc = true;
            ICursor<Node> childrenCursor = children.GetCursor();
            while (childrenCursor.Ok) {
              if (inc) orderIds[children.RemoveAt(childrenCursor)] = nextId;
              inc = !inc;
              childrenCursor.Next();
            }
            nextId++;
          }
        }
      }
    }

    /// <summary>
    /// Angle of the vector from a to b, in the range Math.Atan2 returns, -pi to pi. Example:
    /// a=(0,0) and b=(0,5) give pi/2.
    /// </summary>
    private static double GetAngle(PointD a, PointD b) {
      double dy = b.Y - a.Y;
      double dx = b.X - a.X;
      return Math.Atan2(dy, dx);
    }

    /// <summary>
    /// Midpoint used by ShortenEdge to halve its search interval.
    /// </summary>
    private PointD GetMidPoint(LineSegment segment) {
      return PointD.MidPoint(segment.FirstEndPoint, segment.SecondEndPoint);
    }

    /// <summary>
    /// Binary search for how far the subtree under edge's target can slide toward the source port.
    /// The segment is the search interval, running from the subtree's current offset (first end,
    /// starting at the target port) to the source port. Each round moves the subtree halfway. A
    /// valid placement keeps the move and shrinks the interval to the remaining half; otherwise the
    /// centers are restored and the interval shrinks to the first half. Example: length 80, move 40
    /// valid, 20 invalid, 10 valid gives a total move of 50 and stops.
    /// </summary>
    private void ShortenEdge(Edge edge, IMapper<Node, PointD> nodeCenters, YList<IPlaneObject> planes) {
      Node target = edge.Target;
      // Marks subtree members by node index so that CollectAffectedPlanes can tell moved items
      // from fixed ones by a single array lookup.
      bool[] modifiableNodes = new bool[layoutGraph.Nodes.Count];
      YList<Node> subtree = GetSubtree(target);
      foreach (Node subtreeNode in subtree) modifiableNodes[subtreeNode.Index] = true;
      LineSegment segment = new LineSegment(edge.TargetPortLocation, edge.SourcePortLocation);
      // The affected area and the plane lists are computed once for the whole search and cover
      // every position the subtree may reach along the segment.
      RectD affectedArea = GetAffectedArea(segment, subtree, XXSI()); // MinimumDistance
      YList<Plane>[] areas = CollectAffectedPlanes(modifiableNodes, affectedArea, planes);
      // Each round halves the segment, so the loop ends after about log2(length/10) rounds.
      while (segment.Length() > 10) {
        // Centers are saved before each trial move so that an invalid trial can be undone exactly.
        SaveCenters(subtree, nodeCenters);
        PointD source = segment.FirstEndPoint;
        PointD middle = GetMidPoint(segment);
        // Moving by the middle minus the first end shifts the subtree by half the remaining
        // interval.
        LayoutGeometry.MoveNodes(layoutGraph, subtree, middle.X - source.X, middle.Y - source.Y);
        if (IsValidPlacement(edge, areas)) {
          segment = new LineSegment(GetMidPoint(segment), segment.SecondEndPoint);
        } else {
          segment = new LineSegment(segment.FirstEndPoint, GetMidPoint(segment));
          RestoreCenters(subtree, nodeCenters);
        }
      }
    }

    /// <summary>
    /// Builds two lists of planes near affectedRect. Slot movablePlanesIndex gets the planes that
    /// move with the subtree; slot allPlanesIndex gets those plus the fixed planes. The method also
    /// resets each plane's movable flag and working geometry. Subtree items become movable, and
    /// planes still movable from an earlier call are refreshed from their current geometry and made
    /// fixed. All other planes keep their stored geometry and are only tested for overlap.
    /// </summary>
    private YList<Plane>[] CollectAffectedPlanes(bool[] modifiableNodes, RectD affectedRect, YList<IPlaneObject> allPlanes) {
      YList<Plane>[] result = new YList<Plane>[2];
      result[movablePlanesIndex] = new YList<Plane>();
      result[allPlanesIndex] = new YList<Plane>();
      foreach (Plane plane in allPlanes) {
        if (plane.IsNode()) {
          var node = (Node)plane.GetItem();
          var modifiable = modifiableNodes[node.Index];
          if (modifiable) {
            var bounds = node.Layout.Bounds;
            // Moved nodes are tested with bounds grown by the minimum distance on every side, so
            // the gap to other items is kept.
            var workingBounds = Enlarge(bounds, XXSI()); // MinimumDistance
            plane.SetWorkingPath(new BoundedPlaneItem<RectD>(workingBounds, workingBounds));
            plane.SetOriginalBounds(bounds);
            plane.SetMovable(modifiable);
            if (RectangleOps.Overlaps(workingBounds, affectedRect)) {
              result[movablePlanesIndex].Add(plane);
              result[allPlanesIndex].Add(plane);
            }
          } else if (plane.IsMovable()) {
            var bounds = node.Layout.Bounds;
            plane.SetWorkingPath(new BoundedPlaneItem<RectD>(bounds, bounds));
            plane.SetOriginalBounds(bounds);
            plane.SetMovable(false);
            if (RectangleOps.Overlaps(bounds, affectedRect)) {
              result[allPlanesIndex].Add(plane);
            }
          } else if (RectangleOps.Overlaps(plane.Bounds, affectedRect)) {
            result[allPlanesIndex].Add(plane);
          }
        } else if (plane.IsOccupation()) {
          bool employ = modifiableNodes[((Node)plane.GetItem()).Index];
          if (employ || plane.IsMovable()) {
            Node node = (Node)plane.GetItem();
            // For occupation planes, the original bounds hold the rectangle relative to the node
            // center, so the absolute rectangle is rebuilt from the node's current center.
            // Example: center (50,50) and relative (-5,-5,10,10) give (45,45,10,10).
            RectD relativeBounds = plane.GetOriginalBounds().Value;
            var temp = new RectD(node.Layout.CenterX + relativeBounds.X, node.Layout.CenterY + relativeBounds.Y, relativeBounds.Width, relativeBounds.Height);
            plane.SetWorkingPath(new BoundedPlaneItem<RectD>(temp, temp));
            plane.SetMovable(employ);
            if (RectangleOps.Overlaps(temp, affectedRect)) {
              if (employ) {
                result[movablePlanesIndex].Add(plane);
              }
              result[allPlanesIndex].Add(plane);
            }
          } else if (RectangleOps.Overlaps(plane.Bounds, affectedRect)) {
            result[allPlanesIndex].Add(plane);
          }
        } else {
          var edge = (Edge)plane.GetItem();
          // An edge moves with the subtree when either end node belongs to it, which includes the
          // edge being shortened.
          var employ = modifiableNodes[edge.Source.Index] || modifiableNodes[edge.Target.Index];
          if (employ || plane.IsMovable()) {
            // An extra edge path is rebuilt from its end-node centers; a plain edge is rebuilt
            // from its current port locations.
            LineSegment workingPath = plane.HasDependentPath() ? plane.GetDependentPath().GetPath(layoutGraph) : GetSegment(edge);
            plane.SetWorkingPath(workingPath);
            plane.SetMovable(employ);
            if (RectangleOps.Overlaps(workingPath.Bounds, affectedRect)) {
              if (employ) result[movablePlanesIndex].Add(plane);
              result[allPlanesIndex].Add(plane);
            }
          } else if (RectangleOps.Overlaps(plane.Bounds, affectedRect)) {
            result[allPlanesIndex].Add(plane);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Takes the union of the subtree's occupied bounds, sweeps it along the segment vector from
    /// first to second end, and adds margin on every side. On each axis, a positive difference
    /// extends the max side and any other difference extends the min side. Example: one rectangle
    /// at x=0 of width 10, x difference -30 and margin 10 give minx -30, maxx 10, result x -40 and
    /// width 60.
    /// </summary>
    private RectD GetAffectedArea(LineSegment segment, YList<Node> subtree, double margin) {
      var loc1 = segment.FirstEndPoint;
      var loc2 = segment.SecondEndPoint;
      var edgeDiff = loc2.X - loc1.X;
      var edgeDiff2 = loc2.Y - loc1.Y;
      var minx = double.MaxValue;
      var miny = double.MaxValue;
      var maxx = double.MinValue;
      var maxy = double.MinValue;
      foreach (var subtreeNode in subtree) {
        RectD occRect = GetOccupiedBounds(subtreeNode);

        if (edgeDiff > 0) {
          minx = Math.Min(minx, occRect.X);
          maxx = Math.Max(maxx, occRect.X + occRect.Width + edgeDiff);
        } else {
          minx = Math.Min(minx, occRect.X + edgeDiff);
          maxx = Math.Max(maxx, occRect.X + occRect.Width);
        }

        if (edgeDiff2 > 0) {
          miny = Math.Min(miny, occRect.Y);
          maxy = Math.Max(maxy, occRect.Y + occRect.Height + edgeDiff2);
        } else {
          miny = Math.Min(miny, occRect.Y + edgeDiff2);
          maxy = Math.Max(maxy, occRect.Y + occRect.Height);
        }
      }
      return new RectD(minx - margin, miny - margin,
                       maxx - minx + 2 * margin,
                       maxy - miny + 2 * margin);
    }

    /// <summary>
    /// Union of the node box and its occupied rectangles, which are offset from the node center.
    /// Example: node (0,0,10,10) with rectangle (-10,-2,4,4) around center (5,5) gives
    /// (-5,0,15,10).
    /// </summary>
    private RectD GetOccupiedBounds(Node node) {
      var minx = double.MaxValue;
      var miny = double.MaxValue;
      var maxx = double.MinValue;
      var maxy = double.MinValue;
      var layout = node.Layout;
      minx = Math.Min(minx, layout.X);
      miny = Math.Min(miny, layout.Y);
      maxx = Math.Max(maxx, layout.X + layout.Width);
      maxy = Math.Max(maxy, layout.Y + layout.Height);
      var rects = GetOccupationRectangles(node);
      if (rects != null && rects.tRP != 0) { // Size
        var center = node.Layout.Center;
        foreach (RectD rect in rects) {
          minx = Math.Min(minx, center.X + rect.X);
          miny = Math.Min(miny, center.Y + rect.Y);
          maxx = Math.Max(maxx, center.X + rect.X + rect.Width);
          maxy = Math.Max(maxy, center.Y + rect.Y + rect.Height);
        }
      }
      return new RectD(minx, miny, maxx - minx, maxy - miny);
    }

    /// <summary>
    /// Returns null when no occupation mapper exists; callers treat that as no rectangles.
    /// </summary>
    private YList<object> GetOccupationRectangles(Node node) {
      if (occupationRectangles == null) return null;
      return occupationRectangles[node];
    }

    /// <summary>
    /// Stores each node's current center in memory, overwriting values from an earlier round.
    /// </summary>
    private void SaveCenters(ILinkedItemEnumerable<Node> nodes, IMapper<Node, PointD> memory) {
      foreach (Node node in nodes) memory[node] = node.Layout.Center;
    }

    /// <summary>
    /// Must follow a SaveCenters call on the same nodes in the same round, so that every node
    /// returns to its pre-trial center.
    /// </summary>
    private void RestoreCenters(ILinkedItemEnumerable<Node> nodes, IMapper<Node, PointD> memory) {
      foreach (Node node in nodes) {
        PointD loc = memory[node];
        node.Layout.SetCenter(loc.X, loc.Y);
      }
    }

    /// <summary>
    /// Radius used for center-fixed nodes: half the larger side. Example: a 30x10 node gives 15.
    /// </summary>
    private double GetHalfSize(Node node) {
      return Math.Max(node.Layout.Width, node.Layout.Height) * 0.5;
    }

    private YList<OffsetEdgePath> GetDependentPaths(Edge edge) {
      if (dependentEdgePaths == null) return null;
      return dependentEdgePaths[edge];
    }

    /// <summary>
    /// A trial position is valid only when the edge and each of its extra paths are at least the
    /// minimum edge length long and no new overlap appears. The cheap length tests run before the
    /// sweep.
    /// </summary>
    private bool IsValidPlacement(Edge edge, YList<Plane>[] areas) {
      if (PointD.Distance(edge.SourcePortLocation, edge.TargetPortLocation) < QXSF() /*MinimumEdgeLength*/) return false;
      YList<OffsetEdgePath> paths = GetDependentPaths(edge);
      if (paths != null) {
        foreach (OffsetEdgePath path in paths) {
          if (path.GetPath(layoutGraph).Length() < QXSF()) return false;
        }
      }
      if (HasConflicts(areas, edge)) return false;

      return true;
    }

    /// <summary>
    /// Compares two node planes through their working bounds, which for moved nodes include the
    /// minimum distance margin. For two modifiable nodes, box overlap decides. For two center-fixed
    /// nodes, circles of half the larger side are compared. In a mixed pair, the modifiable node
    /// gets a circle of half its diagonal and the fixed one half its larger side. Example: fixed
    /// 20x20 and modifiable 6x8 with centers 14 apart give 14 - 10 - 5 = -1, so they overlap.
    /// </summary>
    internal bool NodesOverlap(Plane a, Plane b) {
      Node nodeA = (Node)a.GetItem();
      Node nodeB = (Node)b.GetItem();
      RectD aRect = a.Bounds;
      RectD bRect = b.Bounds;
      if (!RectangleOps.Overlaps(aRect, bRect)) return false;
      if (IsLocationModifiable(nodeA) && IsLocationModifiable(nodeB)) return true;
      else if (IsCenterFixed(nodeA) && IsCenterFixed(nodeB)) {
        var radiusSelf = Math.Max(aRect.Width, aRect.Height) * 0.5;
        var radiusOther = Math.Max(bRect.Width, bRect.Height) * 0.5;
        return PointD.Distance(nodeA.Layout.Center, nodeB.Layout.Center) - radiusSelf - radiusOther < 0;
      } else {
        var modifiable = IsLocationModifiable(nodeA) ? a : b;
        var wrapping = IsCenterFixed(nodeA) ? a : b;

        var modifiableBounds = modifiable.Bounds;
        var w = modifiableBounds.Width;
        var h = modifiableBounds.Height;
        var radiusNode = Math.Sqrt(h * h + w * w) * 0.5;
        var wrappingBounds = wrapping.Bounds;
        var radiusWrapping = Math.Max(wrappingBounds.Width, wrappingBounds.Height) * 0.5;
        return PointD.Distance(nodeA.Layout.Center, nodeB.Layout.Center) - radiusWrapping - radiusNode < 0;
      }
    }

    private bool IsCenterFixed(Node node) {
      return nodeKinds != null && nodeKinds[node] == 1;
    }

    private bool IsLocationModifiable(Node node) {
      return nodeKinds == null || nodeKinds[node] == 0;
    }

    /// <summary>
    /// A node touches a segment when its center lies closer to the segment than its radius plus
    /// edgeDistance. Center-fixed nodes use half the larger side; others use the distance from
    /// center to top-left corner, which is half the diagonal. Example: a 6x8 node whose center is 6
    /// from the segment, with edgeDistance 1, gives 6 - 5 - 1 = 0, so it does not touch.
    /// </summary>
    internal bool NodeTouchesSegment(Node node, LineSegment segment) {
      if (!RectangleOps.Overlaps(node.Layout.Bounds, segment.Bounds)) return false;
      var distance = 0d;
      if (IsCenterFixed(node)) distance = GetDistanceToSegment(segment, node.Layout.Center) - GetHalfSize(node) - edgeDistance;
      else {
        double radius = PointD.Distance(node.Layout.Center, node.Layout.TopLeft);
        distance = GetDistanceToSegment(segment, node.Layout.Center) - radius - edgeDistance;
      }
      return distance < 0;
    }

    /// <summary>
    /// Grows a rectangle by spacing on all four sides, so width and height each grow by twice the
    /// spacing.
    /// </summary>
    private static RectD Enlarge(RectD rect, double spacing) {
      PointD upperLeft = rect.GetTopLeft();
      RectD result = new RectD(upperLeft.X - spacing, upperLeft.Y - spacing,
                               rect.Width + 2 * spacing, rect.Height + 2 * spacing);
      return result;
    }

    /// <summary>
    /// Tests a node plane against an occupied rectangle, using the node's stored bounds without the
    /// distance margin. A modifiable node overlaps as soon as the boxes do. Otherwise, the node's
    /// circle of half its larger side is compared with the rectangle's circle of half its diagonal.
    /// </summary>
    internal bool OccupationOverlaps(Plane nodePlane, Plane occupationPlane) {
      var node = (Node)nodePlane.GetItem();
      var occupiedRect = occupationPlane.Bounds;
      if (!RectangleOps.Overlaps(nodePlane.GetOriginalBounds().Value, occupiedRect)) return false;
      if (IsLocationModifiable(node)) return true;
      else {
        var occupiedRadius = Math.Sqrt(occupiedRect.Height * occupiedRect.Height + occupiedRect.Width * occupiedRect.Width) * 0.5;
        var nodeRadius = Math.Max(nodePlane.GetOriginalBounds().Value.Width, nodePlane.GetOriginalBounds().Value.Height) * 0.5;
        var point = new PointD(occupiedRect.X + occupiedRect.Width * 0.5, occupiedRect.Y + occupiedRect.Height * 0.5);
        return PointD.Distance(node.Layout.Center, point) - nodeRadius - occupiedRadius < 0;
      }
    }

    /// <summary>
    /// In check mode, node, edge and edge-occupation pairs are tested only when this is true. Two
    /// fixed items keep their relative placement, and two moved items shift together.
    /// </summary>
    internal bool ExactlyOneMovable(Plane a, Plane b) {
      int c = (a.IsMovable() ? 1 : 0) + (b.IsMovable() ? 1 : 0);
      return c == 1;
    }

    /// <summary>
    /// Euclidean distance from center to the closest point of the segment, computed from squared
    /// lengths with a single square root. For a zero-length segment the first dot product is zero,
    /// so the plain distance to that point is returned. Example: segment (0,0)-(10,0) and point
    /// (4,3): dot 40, shifted point (6,-3), dot 60, 3600/100 = 36, then 36 + 9 - 36 = 9, giving 3.
    /// </summary>
    private static double GetDistanceToSegment(LineSegment segment, PointD center) {
      double lineX1 = segment.FirstEndPoint.X;
      double lineX2 = segment.SecondEndPoint.X;
      double lineY1 = segment.FirstEndPoint.Y;
      double lineY2 = segment.SecondEndPoint.Y;
      double pointX = center.X;
      double pointY = center.Y;

      //
      // The reference plane is the segment's first end point
      //
      lineX2 -= lineX1;
      lineY2 -= lineY1;
      pointX -= lineX1;
      pointY -= lineY1;

      double segmentDistance = 0;
      // Dot product of the point vector with the segment vector. Zero or less means the point lies
      // behind the first end point, whose distance is then returned.
      double edgeLength2 = pointX * lineX2 + pointY * lineY2;

      //
      // If the angle between line and segment is smaller than 90 degrees
      //
      if (edgeLength2 > 0) {
        //
        // Move the reference plane to the second end point
        //
        pointX = lineX2 - pointX;
        pointY = lineY2 - pointY;
        edgeLength2 = pointX * lineX2 + pointY * lineY2;

        //
        // If the angle between line and segment is now greater than 90 degrees
        // the distance equals the distance of the point to the second end point
        //
        if (edgeLength2 <= 0) {
          segmentDistance = 0;
        } else {
          segmentDistance = (edgeLength2 * edgeLength2) / (lineX2 * lineX2 + lineY2 * lineY2);
        }
      }

      //
      // compute the point's distance to the closest point on the segment
      //
      double distance2 = pointX * pointX + pointY * pointY - segmentDistance;

      //
      // Numerically, distance should always be greater than 0,
      // but rounding errors in the above computation can lead to slightly negative numbers
      // in those cases this ensures that there is still a correct value returned
      //
      if (distance2 < 0) {
        return 0;
      } else {
        return Math.Sqrt(distance2);
      }
    }

    /// <summary>
    /// Refreshes the geometry of every movable plane after a trial move and computes the box around
    /// them. It then runs a check-mode sweep over all movable planes plus the fixed planes that
    /// overlap that box.
    /// </summary>
    private bool HasConflicts(YList<Plane>[] areas, Edge currentEdge) {
      var minx = double.MaxValue;
      var miny = double.MaxValue;
      var maxx = double.MinValue;
      var maxy = double.MinValue;
      // Moved planes get fresh geometry from current node positions. Node planes also refresh the
      // original bounds that OccupationOverlaps reads.
      foreach (Plane plane in areas[movablePlanesIndex]) {
        if (plane.IsNode()) {
          var bounds = ((Node)plane.GetItem()).Layout.Bounds;
          var workingBounds = Enlarge(bounds, XXSI()); // MinimumDistance
          plane.SetOriginalBounds(new RectD?(bounds));
          plane.SetWorkingPath(new BoundedPlaneItem<RectD>(workingBounds, workingBounds));
          minx = Math.Min(minx, workingBounds.X);
          miny = Math.Min(miny, workingBounds.Y);
          maxx = Math.Max(maxx, workingBounds.X + workingBounds.Width);
          maxy = Math.Max(maxy, workingBounds.Y + workingBounds.Height);
        } else if (plane.IsEdge()) {
          var edge = (Edge)plane.GetItem();
          LineSegment workingPath = plane.HasDependentPath() ? plane.GetDependentPath().GetPath(layoutGraph) : GetSegment(edge);
          plane.SetWorkingPath(workingPath);
          // The main segment of the edge being shortened reaches back to its unmoved source, so it
          // does not grow the box; its extra paths still do.
          if (edge != currentEdge || plane.HasDependentPath()) {
            RectD extent = workingPath.Bounds;
            minx = Math.Min(minx, extent.X);
            miny = Math.Min(miny, extent.Y);
            maxx = Math.Max(maxx, extent.X + extent.Width);
            maxy = Math.Max(maxy, extent.Y + extent.Height);
          }
        } else {
          var center = ((Node)plane.GetItem()).Layout.Center;
          var bounds = plane.GetOriginalBounds().Value;
          var workingBounds = new RectD(center.X + bounds.X, center.Y + bounds.Y, bounds.Width, bounds.Height);
          plane.SetWorkingPath(new BoundedPlaneItem<RectD>(workingBounds, workingBounds));
          minx = Math.Min(minx, workingBounds.X);
          miny = Math.Min(miny, workingBounds.Y);
          maxx = Math.Max(maxx, workingBounds.X + workingBounds.Width);
          maxy = Math.Max(maxy, workingBounds.Y + workingBounds.Height);
        }
      }
      var area = new RectD(minx, miny, maxx - minx, maxy - miny);
      var candidatePlanes = new YList<IPlaneObject>();
      // Movable planes always join the sweep; fixed ones join only when they lie near the moved
      // items.
      foreach (Plane plane in areas[allPlanesIndex]) {
        if (plane.IsMovable()) {
          candidatePlanes.Add(plane);
        } else if (RectangleOps.Overlaps(plane.Bounds, area)) {
          candidatePlanes.Add(plane);
        }
      }
      // Check mode: only pairs missing from knownConflicts count as conflicts.
      ConflictCollector listener = new ConflictCollector(this, false);
      OverlapSweep.ReportOverlaps<IPlaneObject>(candidatePlanes, listener);
      return listener.HasConflict();
    }

    /// <summary>
    /// Minimum edge length read by IsValidPlacement for the edge and its extra paths; pXSf sets it.
    /// </summary>
    public double QXSF() {
      return minimumEdgeLength;
    }

    public void pXSf(double v) {
      minimumEdgeLength = v;
    }

    /// <summary>
    /// Minimum distance, used as the margin for enlarged node bounds and affected areas; OXSZ sets
    /// it.
    /// </summary>
    public double XXSI() {
      return minimumDistance;
    }

    public void OXSZ(double v) {
      minimumDistance = v;
    }

    /// <summary>
    /// Wraps every node, every occupied rectangle and every edge segment or extra edge path in a
    /// Plane with a unique number counted up from 1. These numbers drive plane equality and
    /// PlanePair lookups. Occupation planes keep their center-relative rectangle as original
    /// bounds. A final collecting sweep records every overlap already present in knownConflicts.
    /// </summary>
    private YList<IPlaneObject> CreatePlanes() {
      YList<IPlaneObject> planes = new YList<IPlaneObject>();
      int number = 1;

      foreach (Node node in layoutGraph.Nodes) {
        planes.Add(new Plane(node, number++, node.Layout.Bounds, node.Layout.Bounds, PlacementItemKind.HG9));

        YList<object> occupationRects = GetOccupationRectangles(node);
        if (occupationRects != null && occupationRects.tRP != 0) { // Size
          PointD center = node.Layout.Center;
          foreach (RectD occupationRect in occupationRects) {
            RectD rect = new RectD(center.X + occupationRect.X,
                                   center.Y + occupationRect.Y, occupationRect.Width, occupationRect.Height);
            planes.Add(new Plane(node, number++, rect, occupationRect, PlacementItemKind.dGh));
          }
        }
      }

      foreach (Edge edge in layoutGraph.Edges) {
        // Plain edge planes store no original bounds. Extra paths carry their OffsetEdgePath so
        // that their geometry can be rebuilt from node centers.
        planes.Add(new Plane(edge, number++, GetSegment(edge), PlacementItemKind.mGc));
        YList<OffsetEdgePath> paths = GetDependentPaths(edge);
        if (paths != null && paths.tRP != 0) {
          foreach (OffsetEdgePath path in paths) {
            LineSegment segment = path.GetPath(layoutGraph);
            planes.Add(new Plane(edge, number++, segment, PlacementItemKind.mGc, path));
          }
        }
      }

      // Collecting mode clears knownConflicts and stores every detected overlap pair, whatever the
      // movable flags.
      ConflictCollector collector = new ConflictCollector(this, true);
      OverlapSweep.ReportOverlaps<IPlaneObject>(planes, collector);

      return planes;
    }

    private LineSegment GetSegment(Edge edge) {
      return new LineSegment(edge.SourcePortLocation, edge.TargetPortLocation);
    }

    private YList<Node> GetSubtree(Node subtreeRoot) {
      var subtree = new YList<Node>(subtreeRoot);
      TreeAlgorithms.CollectSubtreeNodes(subtreeRoot, subtree);
      return subtree;
    }

    /// <summary>
    /// Returns null for a node without in-edges.
    /// </summary>
    private Edge GetFirstInEdge(Node node) {
      ICursor<Edge> cursor = node.GetInEdgeCursor(null);
      if (!cursor.Ok) return null;
      return cursor.Current;
    }

    /// <summary>
    /// Fills nodeAreas for root and for every node reached through out-edges.
    /// </summary>
    public void wXSh(Node root, IMapper<Node, double> nodeAreas) {
      ComputeSubtreeArea(root, nodeAreas);
    }

    /// <summary>
    /// Post-order sum of width times height over the subtree, stored for each node. Example: a
    /// 10x10 root with 5x4 and 2x3 leaves stores 20, 6 and 126.
    /// </summary>
    private double ComputeSubtreeArea(Node subtreeRoot, IMapper<Node, double> nodeAreas) {
      var result = subtreeRoot.Layout.Width * subtreeRoot.Layout.Height;
      for (var edge = subtreeRoot.FirstOutEdge; edge != null; edge = edge.Next) {
        var target = edge.Target;
        result += ComputeSubtreeArea(target, nodeAreas);
      }
      nodeAreas[subtreeRoot] = result;
      return result;
    }

    /// <summary>
    /// Fills levelMap using BfsLayerer.OXn1 from startNode with undirected traversal;
    /// NodeOrderComparer moves nodes with higher values first.
    /// </summary>
    public void rXSp(Node startNode, IMapper<Node, int> levelMap) {
      BfsLayerer.OXn1(layoutGraph, new YList<Node>(startNode), levelMap, TraversalDirection.Undirected, 0);
    }

    /// <summary>
    /// Retrieves the root node of the tree.
    /// </summary>
    /// <returns>Returns the root node.
    /// </returns>
    public Node WXS6() {
      return TreeAlgorithms.GetRoot(layoutGraph);
    }

    /// <summary>
    /// Wraps one layout item for the overlap sweep: its kind, a unique number, a movable flag,
    /// original bounds and the current working geometry whose bounds the sweep reads. Node planes
    /// hold absolute node bounds as original bounds, occupation planes the rectangle relative to
    /// the node center, and edge planes none. Equality and hash code use only the number.
    /// </summary>
    internal sealed class Plane : IPlaneObject {
      private readonly PlacementItemKind kind;
      internal readonly int number;
      private readonly OffsetEdgePath dependentPath;
      private bool movable;
      private RectD? originalBounds;
      private readonly object item;
      private IPlaneObject workingPath;

      /// <summary>
      /// Used for nodes and occupied rectangles; an edge kind leaves the original bounds unset.
      /// </summary>
      public Plane(object item, int nr, RectD boundary, RectD oldBounds, PlacementItemKind flags) {
        SetOriginalBounds(default(RectD?));
        this.dependentPath = null;
        number = nr;
        this.item = item;
        AssignWorkingPath(new BoundedPlaneItem<RectD>(boundary, boundary));
        kind = flags;
        if (flags != PlacementItemKind.mGc) {
          SetOriginalBounds(new RectD?(oldBounds));
        }
      }

      public Plane(object item, int nr, IPlaneObject path, PlacementItemKind flags) {
        SetOriginalBounds(default(RectD?));
        this.dependentPath = null;
        number = nr;
        this.item = item;
        AssignWorkingPath(path);
        kind = flags;
      }

      /// <summary>
      /// The offset path is kept only for the edge kind, so HasDependentPath is false for any other
      /// kind.
      /// </summary>
      public Plane(object item, int nr, IPlaneObject path, PlacementItemKind flags, OffsetEdgePath dependPath) {
        SetOriginalBounds(default(RectD?));
        this.dependentPath = null;
        number = nr;
        this.item = item;
        AssignWorkingPath(path);
        kind = flags;
        if (flags == PlacementItemKind.mGc) {
          this.dependentPath = dependPath;
        }
      }

      public bool HasDependentPath() {
        return this.GetDependentPath() != null;
      }

      public OffsetEdgePath GetDependentPath() {
        return this.dependentPath;
      }

      public bool IsMovable() {
        return this.movable;
      }

      public void SetMovable(bool flag) {
        this.movable = flag;
      }

      public bool IsMovableNode() {
        return this.IsMovable() && this.kind == PlacementItemKind.HG9;
      }

      public RectD? GetOriginalBounds() {
        return this.originalBounds;
      }

      public void SetOriginalBounds(RectD? oldBounds) {
        this.originalBounds = oldBounds;
      }

      public void SetWorkingPath(IPlaneObject path) {
        this.AssignWorkingPath(path);
      }

      public bool IsNode() {
        return this.kind == PlacementItemKind.HG9;
      }

      public bool IsEdge() {
        return this.kind == PlacementItemKind.mGc;
      }

      public bool IsOccupation() {
        return this.kind == PlacementItemKind.dGh;
      }

      public object GetItem() {
        return this.item;
      }

      public IPlaneObject GetWorkingPath() {
        return this.workingPath;
      }

      private void AssignWorkingPath(IPlaneObject path) {
        this.workingPath = path;
      }

      /// <summary>
      /// Sweep bounds always follow the latest working path, so callers refresh it after moving
      /// nodes.
      /// </summary>
      public RectD Bounds {
        get {
          return GetWorkingPath().Bounds;
        }
      }

      /// <summary>
      /// Checks two planes for equality.
      /// </summary>
      /// <param name="o">The object to be compared against.</param>
      /// <returns>Returns true if both are planes and have the same plane number. False otherwise.</returns>
      public override bool Equals(object o) {
        return o is Plane && ((Plane)o).number == number;
      }

      /// <summary>
      /// Return the hash code of the plane.
      /// </summary>
      /// <returns>Returns the plane number for a hash code.
      /// </returns>
      public override int GetHashCode() {
        return number;
      }
    }

    /// <summary>
    /// Unordered pair key: (3,5) equals (5,3), and the XOR hash 3^5=6 is the same both ways.
    /// </summary>
    internal sealed class PlanePair {
      internal readonly Plane First;
      internal readonly Plane Second;
      public PlanePair(Plane p1, Plane p2) {
        this.First = p1;
        this.Second = p2;
      }

      public override bool Equals(object o) {
        if (o is PlanePair) {
          PlanePair other = (PlanePair)o;
          return (this.First.number == other.First.number && this.Second.number == other.Second.number) || (this.First.number == other.Second.number && this.Second.number == other.First.number);
        }
        return false;
      }

      public override int GetHashCode() {
        return this.First.number ^ this.Second.number;
      }
    }

    /// <summary>
    /// Receives candidate overlaps from OverlapSweep and refines them by item kind. In collecting
    /// mode, each real overlap is stored in knownConflicts. In check mode, any overlap missing from
    /// knownConflicts sets the conflict flag. Node, edge and edge-occupation pairs are tested in
    /// check mode only when exactly one side is movable; occupation-occupation and node-occupation
    /// pairs have no such filter.
    /// </summary>
    internal sealed class ConflictCollector : OverlapSweep.IOverlapHandler {
      private readonly bool collecting;
      private bool conflictFound;
      private readonly SubtreeCompactor owner;

      public ConflictCollector(SubtreeCompactor owner, bool collecting) {
        this.owner = owner;
        this.collecting = collecting;
        SetConflict(false);
        if (collecting) {
          this.owner.knownConflicts.Clear();
        }
      }

      public bool HasConflict() {
        return this.conflictFound;
      }

      private void SetConflict(bool flag) {
        this.conflictFound = flag;
      }

      private bool IsUnknown(PlanePair pair) {
        return !owner.knownConflicts.ContainsKey(pair);
      }

      public void OnOverlap(object a, object b) {
        Plane first = (Plane)a;
        Plane second = (Plane)b;
        // Pairs whose current bounds do not overlap are ignored before any kind-specific test.
        if (!RectangleOps.Overlaps(first.Bounds, second.Bounds)) return;
        PlanePair pair = new PlanePair(first, second);
        if (first.IsOccupation() || second.IsOccupation()) {
          if (first.IsOccupation() && second.IsOccupation()) {
            if (collecting) {
              owner.knownConflicts[pair] = pair;
              return;
            } else if (IsUnknown(pair)) {
              SetConflict(true);
              return;
            }
          } else if (first.IsNode() || second.IsNode()) {
            Plane nodePlane = first.IsNode() ? first : second;
            Plane occupationPlane = first.IsOccupation() ? first : second;
            if (owner.OccupationOverlaps(nodePlane, occupationPlane)) {
              if (collecting) {
                owner.knownConflicts[pair] = pair;
                return;
              } else if (IsUnknown(pair)) {
                SetConflict(true);
                return;
              }
            }
          } else {
            Plane occupationPlane = first.IsOccupation() ? first : second;
            Plane edgePlane = first.IsOccupation() ? second : first;
            // The edge segment is tested against the box of the occupied rectangle.
            if ((owner.ExactlyOneMovable(first, second) || collecting) && ((LineSegment)edgePlane.GetWorkingPath()).Intersects(occupationPlane.GetWorkingPath().Bounds)) {
              if (collecting) {
                owner.knownConflicts[pair] = pair;
                return;
              } else if (IsUnknown(pair)) {
                SetConflict(true);
                return;
              }
            }
          }
        } else if (first.IsNode() && second.IsNode()) {
          if ((owner.ExactlyOneMovable(first, second) || collecting) && owner.NodesOverlap(first, second)) {
            if (collecting) {
              owner.knownConflicts[pair] = pair;
              return;
            } else if (IsUnknown(pair)) {
              SetConflict(true);
              return;
            }
          }
        } else if (first.IsEdge() && second.IsEdge()) {
          Edge firstEdge = (Edge)first.GetItem();
          Edge secondEdge = (Edge)second.GetItem();
          // Two planes of the same edge, such as its segment and one of its extra paths, never
          // conflict.
          if (firstEdge != secondEdge && (owner.ExactlyOneMovable(first, second) || collecting)) {
            LineSegment s1 = (LineSegment)first.GetWorkingPath();
            LineSegment s2 = (LineSegment)second.GetWorkingPath();
            if (LineSegment.GetIntersection(s1, s2, 1E-08).HasValue) {
              if (collecting) {
                owner.knownConflicts[pair] = pair;
                return;
              } else if (IsUnknown(pair)) {
                SetConflict(true);
                return;
              }
            }
          }
        } else if (first.IsNode() && second.IsEdge() || first.IsEdge() && second.IsNode()) {
          Node node = (Node)(first.IsNode() ? first.GetItem() : second.GetItem());
          Edge edge = (Edge)(first.IsEdge() ? first.GetItem() : second.GetItem());
          // An edge is never tested against its own end nodes, which it always touches.
          if (edge.Source != node && edge.Target != node) {
            if (owner.ExactlyOneMovable(first, second) || collecting) {
              var segment = (LineSegment)(first.IsEdge() ? first.GetWorkingPath() : second.GetWorkingPath());
              if (owner.NodeTouchesSegment(node, segment)) {
                if (collecting) {
                  owner.knownConflicts[pair] = pair;
                  return;
                } else if (IsUnknown(pair)) {
                  SetConflict(true);
                  return;
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Segment between the current centers of an edge's end nodes, each shifted by a fixed offset,
    /// so it follows the nodes as they move. Example: centers (0,0) and (10,0) with offsets (0,2)
    /// and (0,2) give (0,2)-(10,2).
    /// </summary>
    internal sealed class OffsetEdgePath {
      private readonly Edge edge;
      private readonly PointD sourceOffset;
      private readonly PointD targetOffset;

      internal OffsetEdgePath(Edge iEdge, PointD loc1, PointD loc2) {
        edge = iEdge;
        sourceOffset = loc1;
        targetOffset = loc2;
      }

      internal LineSegment GetPath(LayoutGraph graph) {
        var point1 = edge.Source.Layout.Center;
        var point2 = edge.Target.Layout.Center;
        return new LineSegment(point1 + sourceOffset, point2 + targetOffset);
      }
    }

    /// <summary>
    /// Sort key for the move order: higher level first, then clearly smaller subtree area first,
    /// then lower child order id. Ties return 0.
    /// </summary>
    internal sealed class NodeOrderComparer : IComparer<Node> {
      internal IMapper<Node, int> levels;
      internal IMapper<Node, double> areas;
      internal IMapper<Node, int> orderIds;

      public NodeOrderComparer(IMapper<Node, int> levels, IMapper<Node, double> areas, IMapper<Node, int> orderIds) {
        this.levels = levels;
        this.areas = areas;
        this.orderIds = orderIds;
      }

      public int Compare(Node a, Node b) {
        Node node1 = a;
        Node node2 = b;
        if (this.levels[node1] < this.levels[node2])
          return 1;
        if (this.levels[node1] > this.levels[node2])
          return -1;
        if (this.IsClearlySmaller(this.areas[node1], this.areas[node2]))
          return -1;
        if (this.IsClearlySmaller(this.areas[node2], this.areas[node1]))
          return 1;
        if (this.orderIds[node1] < this.orderIds[node2])
          return -1;
        if (this.orderIds[node1] > this.orderIds[node2])
          return 1;
        return 0;
      }

      /// <summary>
      /// True when b exceeds a by more than 100, so small area differences fall through to the id
      /// comparison. Example: 50 against 120 gives false, 50 against 200 gives true.
      /// </summary>
      private bool IsClearlySmaller(double a, double b) {
        if (a < b) {
          if (a > -1) {
            return 100 < b - a;
          } else {
            return a + 100 < b;
          }
        } else {
          return false;
        }
      }
    }

    /// <summary>
    /// Orders out-edges by the angle of each target center around Center. Angles below StartAngle
    /// are unwrapped by adding 2 pi, and larger unwrapped angles come first. Example: with
    /// StartAngle pi/2 and targets at angles 0 and pi, 0 becomes 2 pi and sorts before pi.
    /// </summary>
    private sealed class ChildAngleComparer {
      public PointD Center;
      public double StartAngle;

      internal int Compare(Edge e1, Edge e2) {
        PointD tp1 = e1.Target.Layout.Center;
        PointD tp2 = e2.Target.Layout.Center;
        double a1 = SubtreeCompactor.GetAngle(this.Center, tp1);
        if (a1 < this.StartAngle) {
          a1 = a1 + 2 * Math.PI;
        }
        double a2 = SubtreeCompactor.GetAngle(this.Center, tp2);
        if (a2 < this.StartAngle) {
          a2 = a2 + 2 * Math.PI;
        }

        if (a1 > a2) {
          return -1;
        }
        if (a1 < a2) {
          return 1;
        }
        return 0;
      }
    }
  }
}
