/*
 * Turns orthogonal polylines into a layout graph and derives maximal horizontal and vertical runs
 * from it, alongside helpers for tolerant comparison, rounding and grid snapping.
 * GetMaximalSegments rounds the paths and feeds each segment to a SweepGraph as sweep events
 * grouped by the line they lie on. Build then merges overlapping collinear pieces line by line,
 * splits edges where other edges cross them, and drops degree-2 nodes that lie in line with both
 * neighbours. SegmentChain walks the resulting graph in increasing X or Y to find the runs, which
 * come back as extended LineSegments. BuildAndReduce goes further: it prunes the graph to a
 * minimum spanning tree weighted by EdgeCostMapper, removes leftovers and orients the tree's edges
 * away from one root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3 {
  sealed class OrthogonalSegmentUtil {
    /// <summary>
    /// Private so the class is never instantiated; all of its methods are static, and its other
    /// types are nested.
    /// </summary>
    private OrthogonalSegmentUtil() {
    }
    /// <summary>
    /// Declaration order gives Start 0, Point 1 and End 2, and SweepEvent.CompareTo uses these
    /// values to order events that share a coordinate.
    /// </summary>
    enum EventType {
      Start,
      Point,
      End
    }
    /// <summary>
    /// Tolerance of 0.0001 used by AreEqual, and through it by every orientation and zero-length
    /// test in this class.
    /// </summary>
    internal static readonly double Epsilon = System.Math.Pow(0.1, 4);

    internal static bool AreEqual(double value1, double value2) {
      return System.Math.Abs(value1 - value2) < Epsilon;
    }

    /// <summary>
    /// Exact comparison with no tolerance; SweepEvent sorting relies on it, so coordinates are
    /// rounded before they reach the sweep.
    /// </summary>
    internal static int Compare(double value1, double value2) {
      return value1.CompareTo(value2);
    }

    /// <summary>
    /// Rounding to three decimals makes points that differ only by floating-point noise equal, so
    /// they share a pointToNode key and a sweep line.
    /// </summary>
    internal static double RoundValue(double value) {
      return System.Math.Round(value, 3);
    }

    internal static PointD RoundPoint(PointD point) {
      return new PointD(RoundValue(point.X), RoundValue(point.Y));
    }

    /// <summary>
    /// Rounds in place and returns the same array, so the caller's array is changed; null passes
    /// through as null.
    /// </summary>
    internal static PointD[] RoundPoints(PointD[] points) {
      if (null == points) return null;
      for (int i = 0; i < points.Length; i++) {
        points[i] = RoundPoint(points[i]);
      }
      return points;
    }

    /// <summary>
    /// Result for a nonzero extension: the segment is normalized from min to max and both ends are
    /// pushed outward, e.g. (5,2)-(1,2) with extension 1 gives (0,2)-(6,2). A zero extension keeps
    /// the given end order. Any segment whose Y values differ is treated as vertical and keeps
    /// start's X.
    /// </summary>
    internal static LineSegment CreateExtendedSegment(PointD start, PointD end, double extension) {
      if (AreEqual(extension, 0)) return new LineSegment(start, end);
      if (AreEqual(start.Y, end.Y)) {
        double minX = System.Math.Min(start.X, end.X);
        double maxX = System.Math.Max(start.X, end.X);
        return new LineSegment(new PointD(minX - extension, start.Y), new PointD(maxX + extension, start.Y));
      }
      double minY = System.Math.Min(start.Y, end.Y);
      double maxY = System.Math.Max(start.Y, end.Y);
      return new LineSegment(new PointD(start.X, minY - extension), new PointD(start.X, maxY + extension));
    }

    /// <summary>
    /// Returns the crossing point of two segments, or null when they do not meet or are parallel.
    /// Collinear overlaps therefore give no point; those are merged by the sweep instead.
    /// </summary>
    internal static PointD? GetIntersection(LineSegment first, LineSegment second, bool includeEndPoints) {
      if (!GeometryUtilities.LinesIntersect(second.FirstEndPoint, second.SecondEndPoint, first.FirstEndPoint, first.SecondEndPoint)) return null;
      double dx1 = first.DeltaX;
      double dy1 = first.DeltaY;
      double dx2 = second.DeltaX;
      double dy2 = second.DeltaY;
      double denominator = dx2 * dy1 - dy2 * dx1;
      // A zero denominator means the direction vectors are parallel.
      if (denominator == 0) return null;
      // t is the position along first, measured from its FirstEndPoint. For example, first
      // (0,0)-(10,0) and second (4,-2)-(4,3) give -20 / -50 = 0.4, which is the point (4,0).
      double t = (dx2 * (second.FirstEndPoint.Y - first.FirstEndPoint.Y) + dy2 * (first.FirstEndPoint.X - second.FirstEndPoint.X)) / denominator;
      // Only first's end points are tested here, so a crossing at an end of second alone is still
      // reported.
      if (!includeEndPoints && (AreEqual(t, 0) || AreEqual(t, 1))) {
        return null;
      }
      return new PointD(first.FirstEndPoint.X + t * dx1, first.FirstEndPoint.Y + t * dy1);
    }

    internal static double SnapToGrid(double value, int offset, double spacing) {
      return SnapToGridCore(value, offset, spacing, null);
    }

    internal static double SnapToGridDirected(double value, int offset, double spacing, bool roundUp) {
      return SnapToGridCore(value, offset, spacing, roundUp);
    }

    /// <summary>
    /// Finds the grid line at or below value, rounded to an integer, and then picks that line or
    /// the next one up. With offset 2 and spacing 5, 18 gives 17, 19.6 gives 22 (2.6 is not below
    /// 2.5), and 17 stays 17. With roundUp set, 18 gives 22 when true and 17 when false.
    /// </summary>
    static double SnapToGridCore(double value, int offset, double spacing, bool? roundUp) {
      double origin = offset;
      double steps = System.Math.Floor((value - origin) / spacing);
      double snapped = System.Math.Floor(0.5 + steps * spacing + origin);
      if (AreEqual(value, snapped)) return snapped;
      if (roundUp.HasValue) {
        if (roundUp.Value) {
          return snapped + spacing;
        }
        return snapped;
      }
      // At exactly half a spacing this rounds up.
      if (!(System.Math.Abs(value - snapped) < 0.5 * spacing)) return snapped + spacing;
      return snapped;
    }

    /// <summary>
    /// Moves the nearest grid value at most one step toward the range. With offset 2, spacing 5 and
    /// value 18, a range of [18,30] yields 22, while [18,20] yields 17 after stepping back and then
    /// NaN, because no grid line lies inside.
    /// </summary>
    internal static double SnapToGridInRange(double value, int offset, double spacing, double min, double max) {
      double snapped = SnapToGrid(value, offset, spacing);
      if (snapped < min) {
        snapped += spacing;
      }
      if (snapped > max) {
        snapped -= spacing;
      }
      if (snapped < min) return double.NaN;
      return snapped;
    }

    /// <summary>
    /// Returns the coordinate that varies along a line: X when horizontal, Y otherwise.
    /// </summary>
    internal static double GetCoordinate(PointD point, bool horizontal) {
      if (!horizontal) return point.Y;
      return point.X;
    }

    /// <summary>
    /// Result index 0 holds the horizontal runs and index 1 the vertical ones. Each run spans from
    /// its first node centre to its last, widened by extension.
    /// </summary>
    internal static IList<LineSegment>[] GetMaximalSegments(IList<PointD[]> paths, double extension) {
      SweepGraph sweepGraph = new SweepGraph();
      foreach (PointD[] path in paths) {
        // RoundPoints rewrites the caller's path arrays in place.
        sweepGraph.AddPath(RoundPoints(path));
      }
      sweepGraph.Build();
      bool[] directions = new bool[] { true, false };
      IList<LineSegment>[] result = new IList<LineSegment>[directions.Length];
      for (int i = 0; i < directions.Length; i++) {
        IList<SegmentChain> chains = sweepGraph.GetChains(directions[i]);
        result[i] = new List<LineSegment>(chains.Count);
        foreach (SegmentChain chain in chains) {
          PointD start = chain.GetFirst().Layout.Center;
          PointD end = chain.GetLast().Layout.Center;
          result[i].Add(CreateExtendedSegment(start, end, extension));
        }
      }
      return result;
    }

    /// <summary>
    /// Orders two points ascending along the axis; on a tie, second comes first.
    /// </summary>
    internal static PointD[] OrderPoints(PointD first, PointD second, bool horizontal) {
      double firstCoordinate = GetCoordinate(first, horizontal);
      double secondCoordinate = GetCoordinate(second, horizontal);
      if (firstCoordinate < secondCoordinate) {
        return new PointD[] { first, second };
      }
      return new PointD[] { second, first };
    }

    /// <summary>
    /// A maximal straight run of edges. It is built by walking from a node in the increasing
    /// direction; the length is the straight distance between the end centres.
    /// </summary>
    internal sealed class SegmentChain {
      readonly Node first;
      readonly Node last;
      readonly double length;
      readonly YList<Edge> edges;

      /// <summary>
      /// Follows the first matching edge at each node until no edge continues the run, so current
      /// ends at the far end. A start with no matching edge yields the empty chain.
      /// </summary>
      internal static SegmentChain Create(Node start, bool horizontal) {
        YList<Edge> chainEdges = new YList<Edge>();
        Node current = start;
        Edge next = FindNextEdge(current, horizontal);
        while (next != null) {
          current = next.Opposite(current);
          chainEdges.Add(next);
          next = FindNextEdge(current, horizontal);
        }
        if (chainEdges.tRP == 0) return new SegmentChain();
        return new SegmentChain(chainEdges, start, current, start.Layout.Center.DistanceTo(current.Layout.Center));
      }

      /// <summary>
      /// Accepts an edge only if its other end shares the row (or column) within Epsilon and lies
      /// strictly further in X (or Y). This keeps the walk moving forward and stops it from turning
      /// back.
      /// </summary>
      static Edge FindNextEdge(Node node, bool horizontal) {
        PointD center = node.Layout.Center;
        foreach (Edge edge in node.Edges) {
          PointD oppositeCenter = edge.Opposite(node).Layout.Center;
          if (horizontal && AreEqual(center.Y, oppositeCenter.Y) && center.X < oppositeCenter.X || !horizontal && AreEqual(center.X, oppositeCenter.X) && center.Y < oppositeCenter.Y) return edge;
        }
        return null;
      }

      /// <summary>
      /// Empty chain with null ends and length negative infinity, for starts that have no forward
      /// edge.
      /// </summary>
      SegmentChain() {
        edges = new YList<Edge>();
        first = null;
        last = null;
        length = double.NegativeInfinity;
      }

      SegmentChain(YList<Edge> edges, Node first, Node last, double length) {
        this.edges = edges;
        this.first = first;
        this.last = last;
        this.length = length;
      }
      internal YList<Edge> GetEdges() {
        return edges;
      }

      internal Node GetFirst() {
        return first;
      }

      internal Node GetLast() {
        return last;
      }

      internal double GetLength() {
        return length;
      }

      public override string ToString() {
        return "[first=" + first?.ToString() + " last=" + last?.ToString() + " length=" + length.ToString() + "]";
      }
    }

    internal sealed class SweepGraph {
      /// <summary>
      /// Graph being built; each node stands for one distinct rounded point.
      /// </summary>
      internal readonly LayoutGraph graph;
      /// <summary>
      /// Maps exact point values to their nodes, so segments that share an end point join at one
      /// node.
      /// </summary>
      readonly IDictionary<PointD, Node> pointToNode;
      /// <summary>
      /// Events for horizontal lines, keyed by the line's Y; verticalEvents is keyed by X in the
      /// same way.
      /// </summary>
      readonly Dictionary<double, IList<SweepEvent>> horizontalEvents;
      readonly Dictionary<double, IList<SweepEvent>> verticalEvents;
      /// <summary>
      /// Marks edges that came from fixed segments, or split from them.
      /// </summary>
      readonly IMapper<Edge, bool> fixedEdges;
      /// <summary>
      /// Nodes at these centres are never merged away, pruned, or used as the root.
      /// </summary>
      readonly ISet<PointD> fixedPoints;

      internal SweepGraph() {
        graph = new LayoutGraph();
        horizontalEvents = new Dictionary<double, IList<SweepEvent>>();
        verticalEvents = new Dictionary<double, IList<SweepEvent>>();
        pointToNode = new Dictionary<PointD, Node>();
        fixedEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
        fixedPoints = new HashSet<PointD>();
      }

      /// <summary>
      /// The order matters. The per-line sweeps first turn segments into edges without overlaps,
      /// split wherever a perpendicular segment's end point lies on them. Crossings still present
      /// between the edges are then split. Last, collinear degree-2 nodes are removed.
      /// </summary>
      internal void Build() {
        foreach (IList<SweepEvent> events in horizontalEvents.Values) {
          ProcessEvents(events);
        }
        foreach (IList<SweepEvent> events in verticalEvents.Values) {
          ProcessEvents(events);
        }
        SplitAtIntersections();
        MergeCollinearEdges();
      }

      /// <summary>
      /// Each step needs the one before it. The spanning tree and pruning leave a tree.
      /// SplitSingleEdge makes sure a degree-2 node exists for FindRoot, and OrientEdges then needs
      /// an acyclic graph to end its recursion.
      /// </summary>
      internal void BuildAndReduce() {
        Build();
        ReduceToSpanningTree();
        RemoveIsolatedNodes();
        SplitSingleEdge();
        RemoveDanglingNodes();
        OrientEdges(null);
      }

      internal LayoutGraph GetGraph() {
        return graph;
      }

      internal void AddFixedPoint(PointD point) {
        fixedPoints.Add(point);
      }

      /// <summary>
      /// Adds each consecutive pair of points as one segment; an array with zero or one point adds
      /// nothing.
      /// </summary>
      internal void AddPath(PointD[] points) {
        if (points.Length < 1) return;
        PointD previous = points[0];
        for (int i = 1; i < points.Length; i++) {
          PointD current = points[i];
          AddSegment(previous, current);
          previous = points[i];
        }
      }

      internal void AddSegment(PointD start, PointD end) {
        AddSegment(start, end, false);
      }

      /// <summary>
      /// A segment shorter than Epsilon in both axes is ignored, and a diagonal one throws.
      /// </summary>
      internal void AddSegment(PointD start, PointD end, bool isFixed) {
        bool horizontal = AreEqual(start.Y, end.Y);
        bool vertical = AreEqual(start.X, end.X);
        if (horizontal & vertical) return;
        if (!horizontal && !vertical) throw new InvalidOperationException("Segment is not orthogonal: " + start.ToString() + " " + end.ToString());
        PointD[] ordered = OrderPoints(start, end, horizontal);
        // Both end points are also entered as Point events on the perpendicular line through them.
        // A perpendicular run that passes through an end point therefore gets a node there, which
        // makes T-joints connect.
        AddEvent(new SweepEvent(ordered[0], !horizontal));
        AddEvent(new SweepEvent(ordered[1], !horizontal));
        // Start and End carry the segment's own orientation, so they are filed under its line.
        AddEvent(new SweepEvent(ordered[0], ordered[1], EventType.Start, horizontal, isFixed));
        AddEvent(new SweepEvent(ordered[1], ordered[0], EventType.End, horizontal, isFixed));
      }
      void AddEvent(SweepEvent sweepEvent) {
        // The key is the coordinate that is constant along the line: Y for horizontal events and X
        // for vertical ones.
        double key = sweepEvent.IsHorizontal() ? sweepEvent.GetPoint().Y : sweepEvent.GetPoint().X;
        IList<SweepEvent> events;
        if (sweepEvent.IsHorizontal()) {
          if (!horizontalEvents.ContainsKey(key)) {
            events = new YList<SweepEvent>();
            horizontalEvents[key] = events;
          } else {
            events = horizontalEvents[key];
          }
        } else if (!verticalEvents.ContainsKey(key)) {
          events = new YList<SweepEvent>();
          verticalEvents[key] = events;
        } else {
          events = verticalEvents[key];
        }
        events.Add(sweepEvent);
      }

      IList<object> GetAllChains() {
        YList<object> chains = new YList<object>();
        CollectionUtil.AddAll(chains, GetChains(true));
        CollectionUtil.AddAll(chains, GetChains(false));
        return chains;
      }

      /// <summary>
      /// Node centres are sorted so that chain starts are tried in a fixed order. A node already
      /// covered by an earlier chain is not used as a new start.
      /// </summary>
      internal IList<SegmentChain> GetChains(bool horizontal) {
        IList<PointD> centers = new YList<PointD>();
        foreach (Node aNode in graph.Nodes) {
          centers.Add(aNode.Layout.Center);
        }
        ListHelpers.StableSort(centers);
        IList<SegmentChain> chains = new YList<SegmentChain>();
        IMapper<Node, bool> visited = graph.CreateNodeDataMap<bool>();
        foreach (PointD pt in centers) {
          // GetOrCreateNode also handles a centre missing from pointToNode, such as a node created
          // by SplitSingleEdge, by adding a new node for it.
          Node node = GetOrCreateNode(pt);
          if (!visited[node]) {
            SegmentChain chain = SegmentChain.Create(node, horizontal);
            if (chain.GetEdges().tRP != 0) {
              chains.Add(chain);
              foreach (Edge edge in chain.GetEdges()) {
                visited[edge.Source] = true;
                visited[edge.Target] = true;
              }
            }
          }
        }
        // The node data map is allocated on the graph, so it is released here before returning.
        graph.DisposeDataMap<bool>(visited);
        return chains;
      }

      /// <summary>
      /// Links consecutive distinct points into a path of new edges, in list order. With fewer than
      /// two points it returns an empty array.
      /// </summary>
      Edge[] CreateEdges(IList<PointD> points) {
        if (points.Count < 2) return new Edge[0];
        Node previous = null;
        IList<Edge> edges = new YList<Edge>();
        foreach (PointD aP in points) {
          Node node = GetOrCreateNode(aP);
          if (previous != null && !node.Equals(previous)) {
            edges.Add(graph.CreateEdge(previous, node, null, RelativePosition.After, null, RelativePosition.After));
          }
          if (previous == null || !node.Equals(previous)) {
            previous = node;
          }
        }
        return edges.ToArray();
      }

      /// <summary>
      /// A new node is 10 by 10 and centred on the point.
      /// </summary>
      Node GetOrCreateNode(PointD point) {
        if (pointToNode.ContainsKey(point)) return pointToNode[point];
        Node node = graph.CreateNode(null);
        node.Layout.SetSize(10, 10);
        node.Layout.SetCenter(point.X, point.Y);
        pointToNode[point] = node;
        return node;
      }

      /// <summary>
      /// Sweeps the events of one line in coordinate order. Overlapping and touching segments form
      /// one run; ties put Start before Point before End, so a run that ends where another begins
      /// stays open. When no segment is open any more, the run's points become a path of edges. For
      /// example, fixed [0,5] plus plain [3,10] gives points 0, 3, 5 and 10 with flags true, true,
      /// false and false.
      /// </summary>
      void ProcessEvents(IList<SweepEvent> events) {
        ListHelpers.StableSort(events);
        int openCount = 0;
        int fixedCount = 0;
        YList<PointD> points = new YList<PointD>();
        YList<bool> fixedFlags = new YList<bool>();
        foreach (SweepEvent sweepEvent in events) {
          switch (sweepEvent.GetEventType()) {
            case EventType.Start:
              if (sweepEvent.IsFixed()) {
                fixedCount++;
              }
              // Points are added only once each, so a coordinate where several segments start
              // gives a single node.
              if (points.tRP == 0 || !sweepEvent.GetPoint().Equals(points.Last)) {
                points.Add(sweepEvent.GetPoint());
                fixedFlags.Add(fixedCount > 0);
              } else {
                // When another segment starts at the same point, a fixed segment among them still
                // marks the edge that leaves that point.
                fixedFlags.LastCell.Info = fixedFlags.Last || fixedCount > 0;
              }
              openCount++;
              break;
            case EventType.End:
              if (sweepEvent.IsFixed()) {
                fixedCount--;
              }
              if (points.tRP == 0 || !sweepEvent.GetPoint().Equals(points.Last)) {
                points.Add(sweepEvent.GetPoint());
                fixedFlags.Add(fixedCount > 0);
              }
              openCount--;
              if (openCount == 0) {
                Edge[] createdEdges = CreateEdges(points);
                // Each point must give exactly one edge to the next point. The last flag belongs
                // to the end point and has no edge, so it is popped.
                if (fixedFlags.Count != createdEdges.Length + 1) throw new InvalidOperationException("Path list and way edge array size inconsistent.");
                fixedFlags.Pop();
                int index = 0;
                foreach (bool aI in fixedFlags) {
                  // Edge i takes the flag of its starting point, which tells whether a fixed
                  // segment was open beyond it.
                  fixedEdges[createdEdges[index++]] = aI;
                }
                points.Clear();
                fixedFlags.Clear();
              }else if(openCount < 0)
                throw new InvalidOperationException("Event list contains too many end events.");
              break;
            case EventType.Point:
            default:
              // A Point event only adds a node while a run is open; points outside every run on
              // this line are ignored.
              if (points.tRP != 0) {
                if (!sweepEvent.GetPoint().Equals(points.Last)) {
                  points.Add(sweepEvent.GetPoint());
                  fixedFlags.Add(fixedCount > 0);
                }
              }
              break;
          }
        }
        if (openCount > 0) throw new InvalidOperationException("Event list contains too many start events.");
      }

      /// <summary>
      /// Finds where edges cross, using OverlapSweep and IntersectionCollector, and then cuts each
      /// crossed edge into pieces.
      /// </summary>
      void SplitAtIntersections() {
        YList<EdgeSegment> segments = new YList<EdgeSegment>();
        foreach (Edge edge in graph.Edges) {
          segments.Add(new EdgeSegment(edge));
        }
        OverlapSweep.ReportOverlaps(segments, new IntersectionCollector());
        foreach (EdgeSegment aB in segments) {
          YList<PointD> splitPoints = aB.GetSplitPoints();
          // More than two points means at least one interior crossing, since the end points are
          // only added when they are not already among the intersections.
          if (splitPoints.Count > 2) {
            Edge[] newEdges = CreateEdges(splitPoints);
            // Fixed status carries over to every piece.
            if (fixedEdges[aB.GetEdge()]) {
              for (int i = 0; i < newEdges.Length; i++) {
                fixedEdges[newEdges[i]] = true;
              }
            }
            // The original edge object is moved onto the first piece, and the duplicate new edge
            // is removed. The first piece keeps the original edge's identity and its fixedEdges
            // entry.
            graph.ChangeEdge(aB.GetEdge(), newEdges[0].Source, newEdges[0].Target, null, RelativePosition.After, null, RelativePosition.After);
            graph.Remove(newEdges[0]);
          }
        }
      }

      void MergeCollinearEdges() {
        // Iterates over a snapshot, because nodes are removed inside the loop.
        foreach (Node node in zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList(graph.Nodes)) {
          if (node.Degree == 2 && !fixedPoints.Contains(node.Layout.Center)) {
            YList<Edge> nodeEdges = zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList(node.Edges);
            Edge firstEdge = nodeEdges.First;
            Edge lastEdge = nodeEdges.Last;
            // A non-fixed node that lies in line with its two neighbours is redundant. firstEdge
            // is stretched to the far neighbour, lastEdge and the node are deleted, and the node's
            // map entry is dropped.
            if (GeometryUtilities.AreCollinear(firstEdge.Opposite(node).Layout.Center, lastEdge.Opposite(node).Layout.Center, node.Layout.Center)) {
              if (firstEdge.Source.Equals(node)) {
                graph.ChangeEdge(firstEdge, nodeEdges.Last.Opposite(node), firstEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
              } else {
                graph.ChangeEdge(firstEdge, firstEdge.Source, nodeEdges.Last.Opposite(node), null, RelativePosition.After, null, RelativePosition.After);
              }
              graph.Remove(lastEdge);
              graph.Remove(node);
              pointToNode.Remove(RoundPoint(node.Layout.Center));
            }
          }
        }
      }

      /// <summary>
      /// Collects the nodes first and removes them afterwards, so the node list is not changed
      /// during iteration.
      /// </summary>
      void RemoveIsolatedNodes() {
        YList<Node> isolated = new YList<Node>();
        foreach (Node node in zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList(graph.Nodes)) {
          if (node.Degree == 0) {
            isolated.Add(node);
          }
        }
        foreach (Node node in isolated) {
          graph.Remove(node);
        }
      }

      /// <summary>
      /// Only when the graph has exactly one edge: it is replaced by two edges that meet at a new
      /// midpoint node, e.g. (0,0)-(10,0) gets a node at (5,0). This gives FindRoot a node of
      /// degree 2.
      /// </summary>
      void SplitSingleEdge() {
        if (graph.Edges.Count > 1) return;
        Edge edge = graph.Edges.First;
        graph.Remove(edge);
        Node center = graph.CreateNode(null);
        PointD pd = PointD.MidPoint(edge.Source.Layout.Center, edge.Target.Layout.Center);
        center.Layout.SetCenter(pd.X, pd.Y);
        graph.CreateEdge(center, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
        graph.CreateEdge(center, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
      }

      /// <summary>
      /// Peels back chains of dangling, non-fixed nodes. Nodes at fixed points are never queued, so
      /// they are neither removed nor updated.
      /// </summary>
      void RemoveDanglingNodes() {
        NodeBucketQueue queue = new NodeBucketQueue(graph);
        foreach (Node aNode in graph.Nodes) {
          if (!fixedPoints.Contains(RoundPoint(aNode.Layout.Center))) queue.Add(aNode, aNode.Degree);
        }
        YList<Node> removed = new YList<Node>();
        // Each node taken from the queue lowers the ANrM value of every neighbour still in the
        // queue by one.
        while (!queue.Empty && queue.UAj() <= 1) {
          Node node = queue.yNre();
          foreach (Node aNode in node.Neighbors) {
            if (queue.Contains(aNode)) {
              queue.gNrR(aNode, queue.ANrM(aNode) - 1);
            }
          }
          removed.Add(node);
        }
        // Removal waits until the loop ends, so Neighbors and Degree stay intact while the queue
        // is being worked.
        foreach (Node aNode in removed) {
          graph.Remove(aNode);
        }
      }

      /// <summary>
      /// Fills edge costs from the chain each edge belongs to. With excludeFixed, fixed edges are
      /// stored as NaN, and EdgeCostMapper reads NaN as cost 0.
      /// </summary>
      EdgeCostMapper CreateEdgeCosts(bool excludeFixed) {
        IMapper<Edge, double> lengths = graph.CreateEdgeDataMap<double>();
        EdgeCostMapper costs = new EdgeCostMapper(lengths, 1, delegate { graph.DisposeDataMap(lengths); });
        foreach (SegmentChain chain in GetAllChains()) {
          foreach (Edge aE in chain.GetEdges()) {
            if (excludeFixed && fixedEdges[aE]) {
              costs[aE] = double.NaN;
            } else {
              costs[aE] = chain.GetLength();
            }
          }
        }
        return costs;
      }

      /// <summary>
      /// Longer chains cost less and fixed edges cost nothing, so the minimum spanning tree keeps
      /// long runs and fixed edges. Edges left out of the tree are deleted.
      /// </summary>
      void ReduceToSpanningTree() {
        EdgeCostMapper costs = CreateEdgeCosts(true);
        List<Edge> treeEdges = SpanningTrees.MinimumSpanningTree(graph, costs);
        IMapper<Edge, bool> inTree = graph.CreateEdgeDataMap<bool>();
        foreach (Edge aE in treeEdges) {
          inTree[aE] = true;
        }
        YList<Edge> toRemove = new YList<Edge>();
        foreach (Edge aE in graph.Edges) {
          if (!inTree[aE]) {
            toRemove.Add(aE);
          }
        }
        // When a deletion leaves a non-fixed node with one edge, that edge is queued as well, so a
        // branch left hanging is cut back.
        while (toRemove.tRP != 0) {
          Edge edge = toRemove.Pop();
          graph.Remove(edge);
          foreach (Node aNode in new Node[] { edge.Source, edge.Target }) {
            if (aNode.Degree == 1 && !fixedPoints.Contains(aNode.Layout.Center)) {
              toRemove.AddLast(aNode.FirstInEdge ?? aNode.FirstOutEdge);
            }
          }
        }
        // Releases the edge length map through the dispose action.
        costs.Dispose();
      }

      /// <summary>
      /// Recursively walks the tree from the root. At each node it reverses every incoming edge
      /// except the one it arrived by, so all edges point away from the root. The graph must be a
      /// tree, or the recursion does not end.
      /// </summary>
      void OrientEdges(Edge incoming) {
        Node node = incoming == null ? FindRoot() : incoming.Target;
        // The snapshot is needed because ReverseEdge changes InEdges during the loop.
        foreach (Edge aEdge in zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList(node.InEdges)) {
          if (!aEdge.Equals(incoming)) {
            GraphPathHelpers.ReverseEdge(graph, aEdge);
          }
        }
        foreach (Edge aEdge in node.OutEdges) {
          OrientEdges(aEdge);
        }
      }

      /// <summary>
      /// Returns the last non-fixed node of degree above one in node order, or null if there is
      /// none.
      /// </summary>
      Node FindRoot() {
        Node root = null;
        foreach (Node aNode in graph.Nodes) {
          if (aNode.Degree > 1 && !fixedPoints.Contains(aNode.Layout.Center)) {
            root = aNode;
          }
        }
        return root;
      }

      /// <summary>
      /// Records crossing points on both segments of each pair that OverlapSweep reports.
      /// </summary>
      sealed class IntersectionCollector : OverlapSweep.IOverlapHandler {
          public void OnOverlap(object a, object b) {
            EdgeSegment first = ((EdgeSegment) a);
            EdgeSegment second = (EdgeSegment) b;
            // End points are included, so corners and T-joints count as split points; parallel
            // pairs give no point.
            PointD? intersection = GetIntersection(first.GetSegment(), second.GetSegment(), true);
            if(intersection.HasValue) {
              first.AddIntersection(intersection.Value);
              second.AddIntersection(intersection.Value);
            }
          }
      }
    }

    /// <summary>
    /// One sweep event on a single line. It is sorted by its position along the line, and then by
    /// EventType value.
    /// </summary>
    sealed class SweepEvent : IComparable {
      readonly PointD point;
      readonly PointD? otherPoint;
      readonly bool horizontal;
      readonly EventType type;
      readonly bool isFixed;

      /// <summary>
      /// Point events come from the end points of the perpendicular segment; AddSegment passes the
      /// negated orientation to them.
      /// </summary>
      internal SweepEvent(PointD point, bool horizontal) : this(point, null, EventType.Point, horizontal, false) {
      }

      internal SweepEvent(PointD point, PointD? otherPoint, EventType type, bool horizontal, bool isFixed) {
        this.otherPoint = otherPoint;
        this.type = type;
        this.point = point;
        this.horizontal = horizontal;
        this.isFixed = isFixed;
      }

      internal EventType GetEventType() {
        return type;
      }

      double GetCoordinate() {
        return OrthogonalSegmentUtil.GetCoordinate(point, horizontal);
      }

      internal PointD GetPoint() {
        return point;
      }

      internal bool IsHorizontal() {
        return horizontal;
      }

      public bool IsFixed() {
        return isFixed;
      }

      /// <summary>
      /// Sorts first by the coordinate along the line (X for horizontal events), then by the
      /// integer EventType value.
      /// </summary>
      public int CompareTo(object obj) {
        SweepEvent other = (SweepEvent) obj;
        int result = Compare(GetCoordinate(), other.GetCoordinate());
        if (result == 0) {
          return W3.IEnumerableExtensions.Compare((int) GetEventType(), (int) other.GetEventType());
        }
        return result;
      }

      public override string ToString() {
        return "SweepEvent [" + TypeToString(GetEventType()) + ", horizontal=" + horizontal.ToString() + ", fixed=" + IsFixed().ToString() + ", " + point.ToString() + "]";
      }

      static string TypeToString(EventType eventType) {
        switch (eventType) {
          case EventType.Start:
            return "START";
          case EventType.End:
            return "END";
          case EventType.Point:
            return "POINT";
          default:
            return "NONE";
        }
      }
    }

    /// <summary>
    /// Wraps a two-point edge as a rounded, sorted segment with bounds for OverlapSweep, and
    /// gathers the crossing points found on it.
    /// </summary>
    sealed class EdgeSegment : IPlaneObject {
      readonly Edge edge;
      readonly LineSegment segment;
      readonly ISet<PointD> intersections;
      readonly RectD bounds;

      internal EdgeSegment(Edge edge) {
        PointD[] path = RoundPoints(GraphPathHelpers.GetPathPoints(edge));
        // Only straight edges with no bends are accepted.
        if (path.Length != 2) throw new ArgumentException("Edge path length must be equal to 2.");
        ArrayOps.StableSort(path);
        this.edge = edge;
        segment = new LineSegment(path[0], path[1]);
        bounds = new RectD(path[0].X, path[0].Y, path[1].X - path[0].X, path[1].Y - path[0].Y);
        intersections = new HashSet<PointD>();
      }

      public RectD Bounds {
        get {
          return bounds;
        }
      }

      internal LineSegment GetSegment() {
        return segment;
      }

      internal Edge GetEdge() {
        return edge;
      }

      internal void AddIntersection(PointD point) {
        intersections.Add(point);
      }

      /// <summary>
      /// Returns the crossing points plus the edge's end points, each once, sorted. The list is
      /// ready to pass to CreateEdges.
      /// </summary>
      internal YList<PointD> GetSplitPoints() {
        YList<PointD> points = new YList<PointD>(intersections);
        PointD[] path = RoundPoints(GraphPathHelpers.GetPathPoints(edge));
        if (!intersections.Contains(path[0])) {
          points.Add(path[0]);
        }
        if (!intersections.Contains(path[path.Length - 1])) {
          points.Add(path[path.Length - 1]);
        }
        ListHelpers.StableSort(points);
        return points;
      }
    }

    /// <summary>
    /// Turns stored lengths into costs in which longer means cheaper: cost = baseCost +
    /// max(maxValue - value, 0). With lengths 40 and 15 and base 1, the costs are 1 and 26. All
    /// values must be set before they are read, because maxValue rises as they arrive.
    /// </summary>
    sealed class EdgeCostMapper : IMapper<Edge, double>, IDisposable {
      /// <summary>
      /// Largest finite value stored so far; NaN and infinite values do not change it.
      /// </summary>
      double maxValue;
      readonly IMapper<Edge, double> values;
      readonly double baseCost;
      readonly Action disposeAction;

      internal EdgeCostMapper(IMapper<Edge, double> values, double baseCost, Action disposeAction) {
        this.values = values;
        this.baseCost = baseCost;
        this.disposeAction = disposeAction;
        maxValue = double.MinValue;
      }

      public double this[Edge edge] {
        get {
          double value = values[edge];
          // NaN or infinite values cost 0, so those edges are the cheapest.
          if (double.IsNaN(value) || double.IsInfinity(value)) {
            return 0;
          }
          return baseCost + System.Math.Max(maxValue - value, 0);
        }
        set {
          values[edge] = value;
          if (!double.IsInfinity(value) && !double.IsNaN(value) && value > maxValue) {
            maxValue = value;
          }
        }
      }

      /// <summary>
      /// Runs the release action given at construction, which in CreateEdgeCosts disposes the
      /// length data map.
      /// </summary>
      public void Dispose() {
        disposeAction?.Invoke();
      }
    }
  }
}
