/*
 * Lays out a graph as a ring of selected outer nodes with the remaining nodes placed inside it,
 * building on SingleCycleLayout. CalculateRadius is the entry point for an automatic radius and
 * PlaceNodesOnFixedRadius for a fixed one. Each picks circle nodes, places them with
 * PlaceWithOrganicLayout or PlaceWithForces, and then runs RefineLayout. The shared isOnCircle map
 * is created at the start of a run and disposed at its end, and the methods in between read and
 * extend it. GetNodeOrder holds the current circle order, and StoreCircleNodes finally appends
 * that order to a list in the graph context.
 */
using System;
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Circular;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;
using OBNOTO;

namespace W3
{
  /// <summary>
  /// Only the nodes chosen for the ring go through the base class's circle placement; every other
  /// node is moved by force-directed runs inside the ring.
  /// </summary>
  internal class CircleRingLayout : SingleCycleLayout
  {
    /// <summary>
    /// Flags for ring membership. In this class the flags are only ever set to true, so within one
    /// run the set of circle nodes can only grow.
    /// </summary>
    private IMapper<Node, bool> isOnCircle;
    /// <summary>
    /// StoreCircleNodes appends the final circle order to the list stored under this key in the
    /// graph context, if such a list is present.
    /// </summary>
    internal static readonly ValueDataKey<YList<Node>> hgKM = bXdP.hXgY;
    /// <summary>
    /// Written by ForceRecordingCircleInfluence and read by RadiusAdjuster; the map exists only
    /// while PlaceWithForces runs the force core.
    /// </summary>
    private IMapper<Node, double> nodeForces;
    /// <summary>
    /// Set through BgKu. Every entry is forced onto the circle, and the list's size raises the
    /// minimum circle size in CalculateRadius; a null value is replaced by an empty list there.
    /// </summary>
    private YList<Node> preferredCircleNodes;
    /// <summary>
    /// RadiusAdjuster updates this instance while forces run; RefineLayout replaces it with a plain
    /// CircleInfluence.
    /// </summary>
    private CircleInfluence circleForce;
    /// <summary>
    /// Total node count, used as the stop condition of InsertBridgingNodes.
    /// </summary>
    private int nodeCount;
    /// <summary>
    /// RefineLayout shrinks an automatic layout back to this radius when placement produced a
    /// larger one.
    /// </summary>
    private double initialRadius;
    /// <summary>
    /// Copy of the input order; it supplies positions for scoring and the order in which circle
    /// nodes are listed.
    /// </summary>
    private YList<Node> orderedNodes;
    /// <summary>
    /// Read through HgKY; when true, PlaceWithOrganicLayout is used instead of PlaceWithForces.
    /// </summary>
    private bool organicPlacement;
    public bool HgKY()
    {
      return organicPlacement;
    }

    public void vgK1(bool value)
    {
      organicPlacement = value;
    }

    public void BgKu(YList<Node> value)
    {
      preferredCircleNodes = value;
    }

    /// <summary>
    /// The TerminationCriterion must be a ConvergenceMonitor; any other type makes the cast throw.
    /// </summary>
    public void XgHC(ForceDirectedLayoutCore partitioner, TimeSpan timeLimit)
    {
      ((ConvergenceMonitor)partitioner.TerminationCriterion).SetMaximumDuration(timeLimit);
    }

    internal override double CalculateRadius(YList<Node> selection, double minimumNodeLayerDistance)
    {
      CalculateNodeSpacings(selection);
      // The radius comes from the summed node spacing taken as a circumference: a total of 628.3
      // gives 100, unless minimumNodeLayerDistance is larger.
      initialRadius = System.Math.Max(GetTotalSpacing() / (2.0 * System.Math.PI), minimumNodeLayerDistance);

      if (preferredCircleNodes == null) preferredCircleNodes = new YList<Node>();

      LayoutGraph graph = GetGraph();
      // The minimum circle size is floor(4·(√n − 1) + 1). For example, 100 nodes give 37 and 16
      // nodes give 13. For nine or more nodes this formula gives at most n, so only a longer
      // preferredCircleNodes list can make it exceed n.
      int count = System.Math.Max(preferredCircleNodes.Count, (int)(4.0 * (System.Math.Sqrt(graph.Nodes.Count) - 1.0) + 1.0));
      nodeCount = graph.Nodes.Count;
      orderedNodes = new YList<Node>(selection);
      // Small graphs put every node on the circle. For example, 6 nodes get an angle offset of
      // 180/6 = 30 degrees.
      if (graph.Nodes.Count <= 8 || graph.Nodes.Count <= count - 1)
      {
        double centerAngle = 180.0/graph.Nodes.Count;
        SetAngleOffset(centerAngle);
        SetNodeOrder(orderedNodes);
        return base.CalculateRadius(orderedNodes, minimumNodeLayerDistance);
      }

      // The map is created only on the path with inner nodes; the small-graph branch above returns
      // without it.
      isOnCircle = graph.CreateNodeDataMap<bool>();
      {
        // A single force core serves both the placement run and the refinement run, so the two
        // iteration handlers stay attached for both.
        ForceDirectedLayoutCore selectionPartitioner = new ForceDirectedLayoutCore(false);
        QualityConfigurator algorithm = new QualityConfigurator();
        selectionPartitioner.AddModule(algorithm);
        selectionPartitioner.PrimaryStateOption = true;
        // The time budget is max(1000·d^0.75, 500) ms, where d is the node count minus the current
        // circle size. For example, d = 16 gives 8000 ms and d = 0 gives 500 ms.
        long milliseconds = (long) System.Math.Max(1000.0*System.Math.Pow(graph.Nodes.Count - GetNodeOrder().Count, 0.75), 500.0);
        ConvergenceMonitor cutAssistant = new ConvergenceMonitor();
        cutAssistant.SetMaximumDuration(TimeSpan.FromMilliseconds(milliseconds));
        cutAssistant.SetFirstThreshold(0.05);
        cutAssistant.SetSecondThreshold(0.03);
        selectionPartitioner.TerminationCriterion = cutAssistant;
        selectionPartitioner.AddIterationHandler(new LargerSideSizeStage());
        // vylx reads GetNodeOrder on each iteration, so it always sees the circle order current at
        // that moment.
        selectionPartitioner.AddIterationHandler(new vylx(this));
        double minNodeLayerDistance;
        if (HgKY())
        {
          minNodeLayerDistance = PlaceWithOrganicLayout();
        }
        else
        {
          minNodeLayerDistance = PlaceWithForces(selectionPartitioner, 
            minimumNodeLayerDistance, count, algorithm);
        }
        // Refinement always runs after either placement and receives GetMinimumNodeDistance() as its minimum
        // distance.
        minNodeLayerDistance = RefineLayout(selectionPartitioner, minNodeLayerDistance,
          algorithm, GetMinimumNodeDistance());
        // Circle nodes are stored before the map is disposed, since the final circle order lives
        // in GetNodeOrder(), not in isOnCircle.
        StoreCircleNodes();
        graph.DisposeDataMap<bool>(isOnCircle);
        return minNodeLayerDistance;
      }
    }

    /// <summary>
    /// Outside sketch mode, this runs OrganicLayout on the whole graph, temporarily made connected.
    /// It then shifts all nodes so their bounds' center is at the origin and lets CirclePlacer
    /// choose the ring using isOnCircle. The placer's list becomes the node order, and its ogDS()
    /// value is returned.
    /// </summary>
    private double PlaceWithOrganicLayout()
    {
      LayoutGraph workGraph = GetGraph();
      if (!IsFromSketchMode())
      {
        // The order is cleared before layout, so no circle left over from an earlier step
        // survives.
        SetNodeOrder(new YList<Node>());

        YList<Edge> addedEdges = new YList<Edge>();
        if (!GraphConnectivity.IsConnected(workGraph))
        {
          // The edges added here only hold components together during the organic run and are
          // removed right after it.
          addedEdges = GraphConnectivity.MakeConnected(workGraph);
        }
        OrganicLayout organicLayout = new OrganicLayout();
        organicLayout.CompactnessFactor = 0.3;
        organicLayout.Deterministic = true;
        organicLayout.pgeD(true);
        organicLayout.QualityTimeRatio = 0.50;
        organicLayout.DefaultPreferredEdgeLength = GetMinimumNodeDistance();
        organicLayout.DefaultMinimumNodeDistance = GetMinimumNodeDistance();
        organicLayout.NodeLabelPlacement = NodeLabelPlacement.Ignore;
        organicLayout.EdgeLabelPlacement = EdgeLabelPlacement.Ignore;
        organicLayout.LayoutStages.DisableAll();
        organicLayout.ApplyLayout(workGraph);
        if (addedEdges.Count > 0)
        {
          foreach (Edge edge in addedEdges)
          {
            workGraph.Remove(edge);
          }
        }

        if (!IsAutomaticRadius())
        {
          // Rescales so the farthest node center sits at GetFixedRadius(); the division has no guard if
          // every center is at the origin.
          double density = GetMaximumCenterDistance();
          GraphTransformLayout scaling = new GraphTransformLayout();
          scaling.SetScaleFactor(GetFixedRadius() / density);
          scaling.ApplyLayout(workGraph);
        }
      }

      CirclePlacer circlePlacer = new CirclePlacer();
      circlePlacer.cgDv(isOnCircle);
      circlePlacer.XgDE(IsAutomaticRadius());
      RectD bounds = LayoutGeometry.GetNodeBounds(workGraph.Nodes);
      // The point named upperLeft is the center of the node bounds. Subtracting it moves that
      // center to the origin, which the distance and Atan2 measurements in this class are taken
      // from. The bounds are measured before the shift.
      PointD upperLeft = new PointD(RectangleOps.CenterX(bounds), RectangleOps.CenterY(bounds));
      double xOffset = upperLeft.X;
      double yOffset = upperLeft.Y;
      foreach (Node node in workGraph.Nodes)
      {
        node.Layout.X -= xOffset;
        node.Layout.Y -= yOffset;
      }

      if (!IsFromSketchMode())
      {
        circlePlacer.kgDr(GetMaximumNodeDiameter());
        circlePlacer.pgDJ(false);
      }
      else
      {
        double halfHeight = bounds.Height*0.5;
        double halfWidth = bounds.Width*0.5;
        // In sketch mode the placer gets half the diagonal of the bounds; for example, 60×80
        // bounds give √(30² + 40²) = 50.
        double radius = System.Math.Sqrt(halfHeight * halfHeight + halfWidth*halfWidth);
        circlePlacer.kgDr(radius);
        circlePlacer.pgDJ(false);
      }

      if (!IsAutomaticRadius())
      {
        circlePlacer.VgD3(GetFixedRadius());
      }
      circlePlacer.ApplyLayout(workGraph);
      // The placer's result replaces the node order, which RefineLayout later re-derives from
      // positions.
      SetNodeOrder(circlePlacer.EgDG());

      return circlePlacer.ogDS();
    }

    /// <summary>
    /// This method picks initial circle nodes, either around a sketch center or by score, and
    /// places them with the base class. It collapses the inner nodes to the origin and runs the
    /// force core with a circle force and a RadiusAdjuster that grows the ring. Afterwards it
    /// re-collects the outer nodes, fills gaps with bridging nodes, and lets the base class
    /// recompute the radius.
    /// </summary>
    private double PlaceWithForces(ForceDirectedLayoutCore partitioner, double minimumNodeLayerDistance, int minimumCircleSize, QualityConfigurator algorithm)
    {
      LayoutGraph workGraph = GetGraph();
      nodeForces = workGraph.CreateNodeDataMap<double>();

      double radius;
      // A center provider is used only when IsFromSketchMode() holds and nodeSequencer has that type; otherwise circle
      // nodes are chosen from the node order.
      SingleCycleLayout.SketchNodeSequencer centerProvider = IsFromSketchMode() ? nodeSequencer as SingleCycleLayout.SketchNodeSequencer : null;
      if (centerProvider != null)
      {
        SelectCircleNodesAroundCenter(centerProvider);
        Node node = GetNodeOrder().First;
        double centerX = centerProvider.GetCenter().X;
        double centerY = centerProvider.GetCenter().Y;
        // The start angle is that of the first circle node around the sketch center, so the base
        // class keeps the sketch's rotation.
        double startAngle = System.Math.Atan2(node.Layout.CenterY - centerY, node.Layout.CenterX - centerX);
        SetAngleOffset(GeometryUtilities.ToDegrees(startAngle));
        radius = base.CalculateRadius(GetNodeOrder(), minimumNodeLayerDistance);
      }
      else
      {
        SelectCircleNodes(minimumCircleSize, workGraph.Nodes.Count);

        // The offset is half the angular step between circle nodes; for example, 12 circle nodes
        // give 15 degrees.
        double centerAngle = 180.0/GetNodeOrder().GetCursor().Count;
        SetAngleOffset(centerAngle);
        radius = base.CalculateRadius(GetNodeOrder(), minimumNodeLayerDistance);
      }

      // Inner nodes start at the origin, and the forces spread them out from there.
      igKA();

      circleForce = new ForceRecordingCircleInfluence(this);
      circleForce.egjj(radius);
      circleForce.Ygji(0.2*radius);
      ggbl circleHandler = new ggbl(circleForce, ggbl.VgbU, 0.0, 1.0);
      circleHandler.ugbS(1.0);
      circleHandler.dgbr(ggbl.hgbv);
      partitioner.AddForce(circleHandler);

      // The RadiusAdjuster starts at the initial radius with a growth factor of 0.2·radius. It is
      // registered only for this run and removed after it.
      RadiusAdjuster radiusAdjuster = new RadiusAdjuster(this);
      partitioner.AddStartHandler(radiusAdjuster);
      radiusAdjuster.XylD(radius);
      radiusAdjuster.xylQ(0.2*radius);

      partitioner.DistanceParameter = GetMinimumNodeDistance();
      partitioner.LengthParameter = GetMinimumNodeDistance();
      algorithm.SetSecondCountValue(2.0);

      partitioner.RunCore(workGraph);

      // The handler and the circle force are removed so that the later refinement run on the same
      // core does not use them.
      partitioner.RemoveStartHandler(radiusAdjuster);
      partitioner.RemoveForce(circleHandler);

      // The map can be disposed only after RunCore, because both ForceRecordingCircleInfluence and
      // RadiusAdjuster use it during the run.
      workGraph.DisposeDataMap<double>(nodeForces);

      radius = GetMaximumCenterDistance();
      // After the force run, nodes within max(GetMaximumNodeDiameter()/2, GetMinimumNodeDistance()) of the outermost distance join the
      // circle.
      double tolerance = System.Math.Max(GetMaximumNodeDiameter()/2, GetMinimumNodeDistance());
      CollectOuterNodes(radius, tolerance);
      InsertBridgingNodes();
      Node firstNode = GetNodeOrder().First;
      // The angle is measured around the origin, the same reference used by
      // GetMaximumCenterDistance and CollectOuterNodes.
      double heuristicStartAngle = System.Math.Atan2(firstNode.Layout.CenterY, firstNode.Layout.CenterX);
      SetAngleOffset(GeometryUtilities.ToDegrees(heuristicStartAngle));
      // The outermost distance serves as the minimum radius, so the recomputed ring never lies
      // inside the current layout.
      radius = base.CalculateRadius(GetNodeOrder(), radius);
      return radius;
    }

    /// <summary>
    /// This method runs the force core again with a border repulsion force and a circle force set
    /// slightly inside the ring. It then re-collects the outer nodes and places them on the circle,
    /// spreads the inner nodes if there is room, and with an automatic radius grows the whole
    /// layout in up to five steps until no close pairs remain. It returns the final radius.
    /// </summary>
    private double RefineLayout(ForceDirectedLayoutCore partitioner, double radius, QualityConfigurator algorithm, double minNodeLayerDistance)
    {
      if(IsAutomaticRadius() && IsFromSketchMode())
      {
        radius = System.Math.Max(radius, GetTotalSpacing()/(2.0*System.Math.PI));
      }

      LayoutGraph graph = GetGraph();

      // Shrinks positions but not node sizes: for example, radius 200 against initialRadius 100
      // scales by 0.5, and the radius becomes 100.
      if (IsAutomaticRadius() && radius > initialRadius)
      {
        double v = initialRadius / radius;
        GraphTransformLayout shrinkNodeLayout = new GraphTransformLayout();
        shrinkNodeLayout.SetScaleFactor(v);
        shrinkNodeLayout.SetScaleNodeSize(false);
        shrinkNodeLayout.ApplyLayout(graph);
        radius = initialRadius;
      }

      algorithm.SetFirstCountValue(3.0);
      partitioner.LengthParameter = minNodeLayerDistance;
      partitioner.DistanceParameter = minNodeLayerDistance;

      ggbl distanceHandler = new ggbl(new BorderRepulsionForce(), ggbl.ggbJ, 0.0, System.Math.Max(minNodeLayerDistance, GetMaximumNodeDiameter()));
      ((BorderRepulsionForce) distanceHandler.cgbj()).bgJ8(minNodeLayerDistance);
      distanceHandler.ugbS(0.25);
      distanceHandler.dgbr(ggbl.fgb9);
      partitioner.AddForce(distanceHandler);

      circleForce = new CircleInfluence();
      // The circle force targets a radius inset by half the larger of spacing and diameter. For
      // example, radius 200, spacing 30 and diameter 40 give an inset of 20 and a target of 180.
      double publicValueRadiusV = System.Math.Max(minNodeLayerDistance/2, GetMaximumNodeDiameter()/2);
      circleForce.egjj(radius - publicValueRadiusV);
      circleForce.Ygji(System.Math.Max(minNodeLayerDistance/2, GetMaximumNodeDiameter()/2));
      ggbl circleHandler = new ggbl(circleForce, ggbl.VgbU, 0.0, 1.0);
      partitioner.AddForce(circleHandler);
      circleHandler.ugbS(1.0);

      long milliseconds;
      // An automatic, non-organic run reuses the budget already on the monitor. Otherwise the
      // budget is 1000·d^0.75 ms, and the floor of 200 ms below covers d = 0.
      if (IsAutomaticRadius() && !HgKY())
      {
        milliseconds = (long) ((ConvergenceMonitor)partitioner.TerminationCriterion).GetMaximumDuration().TotalMilliseconds;
      }
      else
      {
        milliseconds = (long) (1000.0 * System.Math.Pow(graph.Nodes.Count - GetNodeOrder().Count, 0.75));
      }
      XgHC(partitioner, TimeSpan.FromMilliseconds(System.Math.Max(200, milliseconds)));

      partitioner.RunCore(graph);

      // Overlaps are removed only when the radius may change; with a fixed radius the positions
      // from the force run are kept.
      if (IsAutomaticRadius())
      {
        RemoveOverlapsStage removeOverlaps = new RemoveOverlapsStage();
        removeOverlaps.MinimumNodeDistance = minNodeLayerDistance;
        removeOverlaps.ApplyLayout(graph);
      }

      // The radius before re-collection is kept as the denominator for the inner-node scale below.
      double spoke = radius;
      radius = GetMaximumCenterDistance();
      double radius2 = GetMaximumNodeDiameter()/2.0;
      // The tolerance here is half the largest diameter, tighter than the one used after
      // PlaceWithForces.
      CollectOuterNodes(radius, radius2);
      Node node = GetNodeOrder().First;
      double startAngle = GeometryUtilities.ToDegrees(System.Math.Atan2(node.Layout.CenterY, node.Layout.CenterX));
      if (IsAutomaticRadius())
      {
        SetAngleOffset(startAngle);
        radius = base.CalculateRadius(GetNodeOrder(), radius);
      }
      else
      {
        SetAngleOffset(startAngle);
        // With a fixed radius the returned value stays the outermost center distance measured
        // above.
        base.PlaceNodesOnFixedRadius(GetNodeOrder(), 0.0);
      }

      double maxNodeSize = 0.0;
      foreach (Node node2 in GetNodeOrder())
      {
        maxNodeSize = System.Math.Max(maxNodeSize, node2.Layout.Height);
        maxNodeSize = System.Math.Max(maxNodeSize, node2.Layout.Width);
      }

      // For example, radius 250, a largest side of 30 and a spoke of 200 give 1.1, so inner nodes
      // spread out by 10%. A value of 1 or less leaves them in place.
      double scale = (radius - maxNodeSize) / spoke;
      if (scale > 1.0) ScaleInnerNodes(scale);
      if (!IsAutomaticRadius()) return radius;
      {
        YList<OverlappingNodePair> overlaps = FindOverlaps(graph.Nodes,
          minNodeLayerDistance);
        // Pairs whose bounds are already at least minNodeLayerDistance apart are dropped before
        // the growth loop.
        RemoveResolvedOverlaps(overlaps, minNodeLayerDistance);
        // Each step adds max(largest side / 5, 5) to the radius; for example, a largest side of 30
        // and radius 100 give a step of 6 and a scale of 1.06. The loop ends after five steps even
        // if pairs remain.
        double step = System.Math.Max(maxNodeSize / 5.0, 5.0);
        int iterations = 0;
        while (overlaps.tRP != 0 && iterations++ < 5)
        {
          double newRadius = radius + step;
          ScaleAll(newRadius / radius);
          RemoveResolvedOverlaps(overlaps, minNodeLayerDistance);
          radius = newRadius;
        }

        return radius;
      }
    }

    /// <summary>
    /// Scales every center about the origin and leaves node sizes unchanged, so gaps between nodes
    /// grow with the factor.
    /// </summary>
    private void ScaleAll(double factor)
    {
      foreach (Node node in GetGraph().Nodes)
      {
        double centerX = node.Layout.CenterX;
        double centerY = node.Layout.CenterY*factor;
        node.Layout.SetCenter(centerX*factor, centerY);
      }
    }

    /// <summary>
    /// Grows the rectangle by margin on every side; for example, 10×10 at (0,0) with margin 5
    /// becomes 20×20 at (−5,−5).
    /// </summary>
    private static RectD Enlarge(RectD rect, double margin)
    {
      return new RectD(rect.X - margin, rect.Y - margin, rect.Width + 2.0*margin, rect.Height + 2.0*margin);
    }

    /// <summary>
    /// A pair stays in the list only while IylA still reports it as too close.
    /// </summary>
    private void RemoveResolvedOverlaps(YList<OverlappingNodePair> overlaps, double minimumNodeLayerDistance)
    {
      for (ICursor<OverlappingNodePair> cursor = overlaps.GetCursor(); cursor.Ok; cursor.Next())
      {
        if (cursor.Current.IylA(minimumNodeLayerDistance)) continue;
        overlaps.RemoveAt(cursor);
      }
    }

    /// <summary>
    /// Each node's bounds grow by s/2 per side, so two enlarged boxes intersect when the gap
    /// between the real bounds is below s. OverlapSweep then reports those pairs to the collector.
    /// </summary>
    private YList<OverlappingNodePair> FindOverlaps(ILinkedItemEnumerable<Node> nodes, double s)
    {
      YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();
      double safetyRange = s*0.5;
      foreach (Node node in nodes)
      {
        planeObjects.Add(new NodeAreaItem(node, Enlarge(node.Layout.Bounds, safetyRange)));
      }

      NodeOverlapCollector collector = new NodeOverlapCollector();
      OverlapSweep.ReportOverlaps(planeObjects, collector);
      return collector.zyly();
    }

    /// <summary>
    /// Each node gets a score: −1 if it is already on the circle, 0 for a leaf in a tree, and
    /// otherwise the sum over its edges of the cyclic distance to the neighbor in orderedNodes
    /// minus 1. After a stable ascending sort, the first count nodes are taken while fewer than
    /// minimumCount are chosen; after that only those scoring 0 or less are taken. The chosen nodes
    /// become the node order in their original sequence.
    /// </summary>
    private void SelectCircleNodes(int minimumCount, int count)
    {
      LayoutGraph workGraph = GetGraph();
      IMapper<Node, int> scores = workGraph.CreateNodeDataMap<int>();
      int num = workGraph.Nodes.Count;
      if (preferredCircleNodes != null)
      {
        foreach (Node preferred in preferredCircleNodes)
        {
          isOnCircle[preferred] = true;
        }
      }
      var nodes = orderedNodes.ToArray();
      var positions = workGraph.CreateNodeDataMap<int>();
      int position = 0;
      foreach (Node ordered in orderedNodes)
      {
        positions[ordered] = position;
        position++;
      }

      bool isTree = TreeAlgorithms.IsTree(workGraph, false);
      for (int i = 0; i < nodes.Length; i++)
      {
        Node node = nodes[i];
        if (isOnCircle[node])
        {
          scores[node] = -1;
        }
        else if (isTree && node.Degree == 1)
        {
          scores[node] = 0;
        }
        else
        {
          int distance = 0;
          foreach (Edge edge in node.Edges)
          {
            int num3 = positions[edge.Opposite(node)];
            int num4;
            if (i > num3)
            {
              // The shorter way round the cycle of num positions. For example, with num = 10 and
              // positions 9 and 2, this gives min(7, 3) − 1 = 2, neighbors in adjacent positions
              // add 0, and a self-loop adds −1.
              num4 = System.Math.Min(i - num3, num3 + num - i) - 1;
            }
            else
            {
              num4 = System.Math.Min(num3 - i, num + i - num3) - 1;
            }

            distance += num4;
          }

          scores[node] = distance;
        }
      }

      ArrayOps.StableSort<Node>(nodes, (n1, n2) => IEnumerableExtensions.Compare(scores[n1], scores[n2]));
      int selected = 0;
      for (int i = 0; i < count; i++)
      {
        Node candidate = nodes[i];
        if (selected < minimumCount || scores[candidate] <= 0)
        {
          isOnCircle[candidate] = true;
          selected++;
        }
      }

      {
        YList<Node> circleNodes = new YList<Node>();
        foreach (Node node in orderedNodes)
        {
          if (isOnCircle[node])
          {
            circleNodes.Add(node);
          }
        }

        SetNodeOrder(circleNodes);
        // InsertBridgingNodes itself returns as soon as the circle reaches nodeCount.
        if (GetNodeOrder().Count <= count)
        {
          InsertBridgingNodes();
        }
        workGraph.DisposeDataMap<int>(scores);
        workGraph.DisposeDataMap<int>(positions);
      }
    }

    /// <summary>
    /// Repeats passes over the non-circle nodes. A node whose circle neighbors are exactly two,
    /// lying in cells linked by circle.hR5, is inserted between them and marked; for example,
    /// circle A,B,C with X adjacent to A and B becomes A,X,B,C. Passes continue until one inserts
    /// nothing, or until the circle holds nodeCount nodes.
    /// </summary>
    private void InsertBridgingNodes()
    {
      YList<Node> circle = GetNodeOrder();
      if (circle.Count >= nodeCount)
      {
        return;
      }

      YList<Node> remaining = new YList<Node>();
      foreach (Node node in GetGraph().Nodes)
      {
        if (!isOnCircle[node])
        {
          remaining.Add(node);
        }
      }

      bool flag;
      do
      {
        flag = false;
        ListCell<Node> cell2;
        for (ListCell<Node> cell = remaining.FirstCell; cell != null; cell = cell2)
        {
          // The next cell is saved first, because RemoveCell may take the current cell out of the
          // list.
          cell2 = cell.Next;
          Node node = cell.Info;

          YList<Node> list = new YList<Node>();
          foreach (Node node2 in node.Neighbors)
          {
            if (isOnCircle[node2])
            {
              list.Add(node2);
            }
          }

          if (list.Count == 2)
          {
            Node first = list.First;
            Node last = list.Last;
            ListCell<Node> first2 = circle.FindCell(first);
            ListCell<Node> second = circle.FindCell(last);
            if (circle.hR5(first2) == second)
            {
              circle.InsertAfter(node, first2);
              isOnCircle[node] = true;
              remaining.RemoveCell(cell);
              flag = true;
            }
            else if (circle.hR5(second) == first2)
            {
              circle.InsertAfter(node, second);
              isOnCircle[node] = true;
              remaining.RemoveCell(cell);
              flag = true;
            }
          }

          if (circle.Count >= nodeCount)
          {
            return;
          }
        }
      } while (flag);
    }

    /// <summary>
    /// Like ScaleAll, but circle nodes keep their positions.
    /// </summary>
    private void ScaleInnerNodes(double ratio)
    {
      foreach (Node node in GetGraph().Nodes)
      {
        if (!isOnCircle[node])
        {
          double centerX = node.Layout.CenterX;
          double centerY = node.Layout.CenterY*ratio;
          node.Layout.SetCenter(centerX*ratio, centerY);
        }
      }
    }

    /// <summary>
    /// Largest distance of a node center from the origin; for example, a center at (30,40) gives
    /// 50. An empty graph gives 0.
    /// </summary>
    private double GetMaximumCenterDistance()
    {
      double d = 0.0;
      foreach (Node node in GetGraph().Nodes)
      {
        double x = node.Layout.CenterX;
        double y = node.Layout.CenterY;
        d = System.Math.Max(d, System.Math.Sqrt(x*x + y*y));
      }

      return d;
    }

    /// <summary>
    /// Marks nodes at distance n − e or more and lists all marked nodes, including ones marked
    /// earlier, sorted by Atan2 angle from −π to π. For example, n = 200 and e = 20 mark every node
    /// at 180 or beyond.
    /// </summary>
    private void CollectOuterNodes(double n, double e)
    {
      YList<Node> list = new YList<Node>();
      foreach (Node node in GetGraph().Nodes)
      {
        double x = node.Layout.CenterX;
        double y = node.Layout.CenterY;
        if (System.Math.Sqrt(x*x + y*y) >= n - e)
        {
          isOnCircle[node] = true;
        }

        if (isOnCircle[node])
        {
          list.Add(node);
        }
      }

      ListHelpers.StableSort<Node>(list, (n1, n2) =>
      {
        double a1 = System.Math.Atan2(n1.Layout.CenterY, n1.Layout.CenterX);
        double a2 = System.Math.Atan2(n2.Layout.CenterY, n2.Layout.CenterX);
        if (a1 < a2) return -1;
        if (a1 > a2) return 1;
        return 0;
      });
      SetNodeOrder(list);
    }

    /// <summary>
    /// The fixed-radius entry point builds its own map and force core. Without organic placement it
    /// selects at least eight circle nodes, and a graph that fits entirely goes on the base circle.
    /// Otherwise the circle nodes are placed at the fixed radius, inner nodes are collapsed to the
    /// origin, and RefineLayout runs.
    /// </summary>
    internal override void PlaceNodesOnFixedRadius(ILinkedItemEnumerable<Node> selection, double minimumNodeLayerDistance)
    {
      var graph = GetGraph();
      isOnCircle = graph.CreateNodeDataMap<bool>();
      orderedNodes = new YList<Node>(selection);
      ForceDirectedLayoutCore selectionPartitioner = new ForceDirectedLayoutCore(false);
      QualityConfigurator algorithm = new QualityConfigurator();
      selectionPartitioner.AddModule(algorithm);
      selectionPartitioner.PrimaryStateOption = true;
      selectionPartitioner.AddIterationHandler(new LargerSideSizeStage());
      selectionPartitioner.AddIterationHandler(new vylx(this));
      nodeCount = graph.Nodes.Count;
      if(!HgKY())
      { 
        SelectCircleNodes(8, nodeCount);
        if (graph.Nodes.Count <= 8 || graph.Nodes.Count <= GetNodeOrder().Count)
        {
          double centerAngle = 180.0/graph.Nodes.Count;
          SetAngleOffset(centerAngle);
          base.PlaceNodesOnFixedRadius(orderedNodes, 0.0);
          // After placing the whole selection, the order is reset to the full input order rather
          // than the selection's result.
          SetNodeOrder(orderedNodes);
          return;
        }
        double startAngle = 180.0/GetNodeOrder().Count;
        SetAngleOffset(startAngle);
        base.PlaceNodesOnFixedRadius(GetNodeOrder(), 0.0);
        igKA();
        // The minimum spacing for refinement is GetFixedRadius()/sqrt(n): with GetFixedRadius() 300 and 100 nodes it
        // is 30.
        RefineLayout(selectionPartitioner, GetFixedRadius(), algorithm, GetFixedRadius()/System.Math.Sqrt(graph.Nodes.Count));
      }
      else
      {
        PlaceWithOrganicLayout();
        RefineLayout(selectionPartitioner, GetFixedRadius(), algorithm, GetFixedRadius()/System.Math.Sqrt(graph.Nodes.Count));
      }

      graph.DisposeDataMap<bool>(isOnCircle);
      StoreCircleNodes();
    }

    /// <summary>
    /// Appends to the stored list rather than replacing it; if the context holds no list under
    /// hgKM, nothing is stored.
    /// </summary>
    private void StoreCircleNodes()
    {
      var storedNodes = GetGraph().Context.GetData(hgKM);
      if (storedNodes != null)
      {
        storedNodes.AddAll(GetNodeOrder().GetCursor());
      }
    }

    /// <summary>
    /// Non-circle nodes are moved to the origin, so the following force run pushes them outward
    /// from the center.
    /// </summary>
    internal void igKA()
    {
      foreach (Node node in GetGraph().Nodes)
      {
        if (!isOnCircle[node])
        {
          node.Layout.SetCenter(0.0, 0.0);
        }
      }
    }

    /// <summary>
    /// Fits a ring to the sketch. Nodes more than two standard deviations from the mean centroid
    /// distance are hidden, CirclePlacer runs on the rest at the mean distance, and nodes near or
    /// beyond the refitted mean are marked. The node order then follows centerProvider's sequence
    /// around the refitted center.
    /// </summary>
    private void SelectCircleNodesAroundCenter(SingleCycleLayout.SketchNodeSequencer centerProvider)
    {
      LayoutGraph graph = GetGraph();
      PointD center = GetCenter(graph.Nodes);
      double num1 = 0.0;
      double num2 = 0.0;
      double num3 = graph.Nodes.Count;
      foreach (Node node in graph.Nodes)
      {
        double num4 = center.DistanceTo(node.Layout.Center);
        num1 += num4;
        num2 += num4*num4;
      }

      double centerDistance = num1/num3;
      // Sample variance (n·Σd² − (Σd)²)/(n(n − 1)); for example, distances 1 and 3 give (20 −
      // 16)/2 = 2. Negative results from rounding are clamped to 0.
      double num5 = (num3*num2 - num1*num1)/(num3*(num3 - 1.0));
      if (num5 < 0.0)
      {
        num5 = 0.0;
      }

      double radialStandardDeviation = System.Math.Sqrt(num5);
      YList<Node> outliers = new YList<Node>();
      if (radialStandardDeviation > 0.1)
      {
        foreach (Node node in graph.Nodes)
        {
          double num4 = center.DistanceTo(node.Layout.Center);
          // For example, a mean of 100 and a deviation of 10 treat nodes closer than 80 or farther
          // than 120 as outliers.
          if (num4 < centerDistance - 2.0*radialStandardDeviation || num4 > centerDistance + 2.0*radialStandardDeviation)
          {
            outliers.Add(node);
          }
        }
      }

      // Hidden outliers take no part in the CirclePlacer run, and UnhideAll restores them
      // afterward.
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      hider.HideNodes(outliers);
      CirclePlacer circlePlacer = new CirclePlacer();
      circlePlacer.pgDJ(true);
      circlePlacer.bgD8(center);
      circlePlacer.cgDv(isOnCircle);
      circlePlacer.XgDE(false);
      circlePlacer.VgD3(centerDistance);
      circlePlacer.kgDr(centerDistance);
      circlePlacer.pgDJ(true);
      circlePlacer.ApplyLayout(graph);
      YList<Node> list = circlePlacer.EgDG();
      hider.UnhideAll();
      // The center and the mean distance are recomputed from the placer's list, so the membership
      // test below uses the fitted ring.
      center = GetCenter(list);
      num1 = 0.0;
      num3 = list.Count;
      foreach (Node node in list)
      {
        double num4 = center.DistanceTo(node.Layout.Center);
        num1 += num4;
      }

      centerDistance = num1/num3;
      foreach (Node node in graph.Nodes)
      {
        // After the fit, every node within GetMaximumNodeDiameter() of the mean distance, or beyond it, is on the
        // circle.
        if (center.DistanceTo(node.Layout.Center) >= centerDistance - GetMaximumNodeDiameter())
        {
          isOnCircle[node] = true;
        }
      }

      if (preferredCircleNodes != null)
      {
        foreach (Node node in preferredCircleNodes)
        {
          isOnCircle[node] = true;
        }
      }

      SetNodeOrder(new YList<Node>());
      // The refitted center must be handed over before GetNodeSequence is called.
      centerProvider.SetCenter(new PointD(center.X, center.Y));
      orderedNodes = new YList<Node>(centerProvider.GetNodeSequence(graph));
      foreach (Node node in orderedNodes)
      {
        if (isOnCircle[node])
        {
          GetNodeOrder().AddLast(node);
        }
      }
    }

    /// <summary>
    /// Arithmetic mean of the node centers; an empty set gives 0/0, which is NaN for doubles.
    /// </summary>
    private PointD GetCenter(ILinkedItemEnumerable<Node> nodes)
    {
      double num1 = 0.0;
      double num2 = 0.0;
      foreach (Node node in nodes)
      {
        num1 += node.Layout.CenterX;
        num2 += node.Layout.CenterY;
      }

      num1 /= nodes.Count;
      num2 /= nodes.Count;
      return new PointD(num1, num2);
    }

    /// <summary>
    /// Receives pairs from OverlapSweep and unwraps each NodeAreaItem to its node; zyly returns the
    /// live list, not a copy.
    /// </summary>
    internal sealed class NodeOverlapCollector : OverlapSweep.IOverlapHandler
    {
      private readonly YList<OverlappingNodePair> overlaps;
      public YList<OverlappingNodePair> zyly()
      {
        return overlaps;
      }

      public void OnOverlap(object first, object second)
      {
        NodeAreaItem firstObject = (NodeAreaItem) first;
        NodeAreaItem secondObject = (NodeAreaItem) second;
        zyly().Add(new OverlappingNodePair(firstObject.gyl1(), secondObject.gyl1()));
      }

      public NodeOverlapCollector()
      {
        overlaps = new YList<OverlappingNodePair>();
      }
    }

    /// <summary>
    /// Holds two nodes whose enlarged areas intersected; whether they still count as close is
    /// checked again with IylA.
    /// </summary>
    internal sealed class OverlappingNodePair
    {
      internal Node HylE;
      internal Node Fyl3;
      internal OverlappingNodePair(Node first, Node second)
      {
        HylE = first;
        Fyl3 = second;
      }

      /// <summary>
      /// With a positive distance, returns true while the gap between the two bounds is below it.
      /// With zero or a negative value, returns true only for actual overlap.
      /// </summary>
      internal bool IylA(double distance)
      {
        if (distance > 0.0)
        {
          return HylE.Layout.Bounds.DistanceTo(Fyl3.Layout.Bounds) < distance;
        }

        return RectangleOps.Overlaps(HylE.Layout.Bounds, Fyl3.Layout.Bounds);
      }
    }

    /// <summary>
    /// The sweep sees the enlarged area stored here, not the node's own bounds.
    /// </summary>
    internal sealed class NodeAreaItem : IPlaneObject
    {
      private readonly Node owner;
      private readonly RectD area;
      internal NodeAreaItem(Node node, RectD bounds)
      {
        owner = node;
        area = bounds;
      }

      public Node gyl1()
      {
        return owner;
      }

      public RectD Bounds
      {
        get { return area; }
      }
    }

    /// <summary>
    /// On each iteration, passes the node's larger side to ryEr; for example, a 30×50 node gives
    /// 50.
    /// </summary>
    internal sealed class LargerSideSizeStage : IOrganicStage
    {
      public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
      {
        foreach (Node node in state.GetLayoutGraph().Nodes)
        {
          state.Egvf(node).ryEr(System.Math.Max(node.Layout.Width, node.Layout.Height));
        }
      }
    }

    internal sealed class vylx : IOrganicStage
    {
      private readonly CircleRingLayout layerer;
      /// <summary>
      /// Registered as an iteration handler, it reads the live node order each time, so order
      /// changes between runs are picked up.
      /// </summary>
      public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
      {
        foreach (Node node in layerer.GetNodeOrder())
        {
          // Gives every circle node the value 1.0 through SetSpeed.
          state.Egvf(node).SetSpeed(1.0);
        }
      }
      internal vylx(CircleRingLayout owner)
      {
        layerer = owner;
      }
    }
    /// <summary>
    /// Lets the base compute the force, then records force.ogKD() per node into nodeForces. This
    /// works only while that map exists during PlaceWithForces.
    /// </summary>
    internal sealed class ForceRecordingCircleInfluence : CircleInfluence
    {
      private readonly CircleRingLayout layerer;
      public override rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeState, OrganicLayoutContext context, rgKi force)
      {
        base.NNDI(nodeState, context, force);
        layerer.nodeForces[nodeState.GetNode()] = force.ogKD();
        return force;
      }

      internal ForceRecordingCircleInfluence(CircleRingLayout owner)
      {
        layerer = owner;
      }
    }

    /// <summary>
    /// Registered as a start handler during PlaceWithForces. It enlarges the ring according to the
    /// forces on the inner nodes and scales the circle nodes outward to match.
    /// </summary>
    internal sealed class RadiusAdjuster : IOrganicStage
    {
      private double growthFactor;
      private double currentRadius;
      private readonly CircleRingLayout layerer;
      public double fylG()
      {
        return growthFactor;
      }
      public void xylQ(double value)
      {
        growthFactor = value;
      }

      public double TylS()
      {
        return currentRadius;
      }

      public void XylD(double value)
      {
        currentRadius = value;
      }

      public void Apply(OrganicLayoutContext context, OrganicLayoutState state)
      {
        LayoutGraph graph = state.GetLayoutGraph();
        YList<Node> circleNodes = layerer.GetNodeOrder();
        // With no inner nodes there is nothing to weigh; this also keeps the average below from
        // dividing by zero.
        if (graph.Nodes.Count - circleNodes.Count <= 0)
        {
          return;
        }

        double averageForce = 0.0;
        // Each inner node's force is weighted by its GetCharge() value divided by EgUu().
        double inverse = 1.0 / state.EgUu();
        foreach (Node node in graph.Nodes)
        {
          if (layerer.isOnCircle[node]) continue;
          double num4 = state.Egvf(node).GetCharge() * inverse;
          averageForce += layerer.nodeForces[node] * num4;
        }

        averageForce /= graph.Nodes.Count - circleNodes.Count;
        double threshold = fylG();
        double damping = 1.0 - context.kND6();
        // The growth is growthFactor·average·(1 − kND6()) and applies only when it reaches
        // growthFactor. For example, factor 20, average 2 and damping 0.75 give 30, so a radius of
        // 200 becomes 230.
        double num5 = fylG() * averageForce * damping;
        if (!(averageForce != 0.0) || !(num5 >= threshold)) return;
        double num6 = TylS();
        XylD(TylS() + num5);
        layerer.circleForce.egjj(TylS());
        // Ratio of new to old radius; for the example above, 230/200 = 1.15.
        double num7 = TylS() / num6;
        foreach (Node node in circleNodes)
        {
          OrganicLayoutState.OrganicNodeInfo jyAo = state.Egvf(node);
          double num8 = jyAo.GetCenterX() * num7;
          double num9 = jyAo.GetCenterY() * num7;
          // Each circle node's coordinates, scaled by that ratio, are passed to wyAU, which keeps
          // the ring's shape relative to the origin.
          jyAo.wyAU(num8, num9, 0.0);
        }
      }

      internal RadiusAdjuster(CircleRingLayout owner)
      {
        layerer = owner;
      }
    }
  }
}
