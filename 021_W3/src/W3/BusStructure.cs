using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Encapsulates the connectivity of a set bus edges and other bus nodes
  /// </summary>
  sealed class BusStructure
  {
    /// <summary>
    /// Reference to all bus relevant edges. Bus relevant edges are the edges connected to bus nodes and its incident connection edges.
    /// </summary>
    private readonly YList<Edge> busRelevantEdges;
    /// <summary>
    /// The nodes incident to the bus relevant edges, in the order of their first occurrence.
    /// </summary>
    private readonly List<Node> busNodes;
    /// <summary>
    /// Layout graph specially directed for bus structures.
    /// </summary>
    private LayoutGraph busGraph;
    /// <summary>
    /// Collection of edges that have been created for representing bus edges in the bus layout graph.
    /// </summary>
    private List<BusEdgeSegment> busStructureEdgeInfos;
    /// <summary>
    /// Mapping for coordinates along the x axis in the bus layout graph.
    /// </summary>
    private IMapper<Node, double> xCoordinates;
    /// <summary>
    /// Mapping for coordinates along the y axis in the bus layout graph.
    /// </summary>
    private IMapper<Node, double> yCoordinates;
    /// <summary>
    /// Mapping for bus relevant edges and their corresponding bus node from the bus layout graph.
    /// </summary>
    private IMapper<Edge, Node> edgeToBusNodeMapping;
    /// <summary>
    /// Mapping for switching bus relevant edges when switching from east to west or north to south incident bus node sides.
    /// </summary>
    private IMapper<Edge, Edge> switchMapping;
    /// <summary>
    /// Mapping for switching bus relevant edges when switching from north to south or east to west incident bus node sides.
    /// </summary>
    private IMapper<Edge, Edge> reverseSwitchMapping;
    /// <summary>
    /// Stores the euclidean distances for edges of <see cref="busGraph"/> to make them accessible outside <see cref="zaldaNia.Layout.Graph.LayoutGraph"/>'s lifecycle.
    /// Created when the edge lengths are first requested, and cleared when the routing data is disposed.
    /// </summary>
    private double[] edgeLengths;
    /// <summary>
    /// BusSructure is instantiated by a connector bus strategy that allows bus-to-bus connections, meaning one bus node can be connected to another one.
    /// </summary>
    private readonly bool connectionBusAllowed;
    /// <summary>
    /// Defines the bus border type of the bus node.
    /// </summary>
    private int borderType;
    /// <summary>
    /// Holds the polyline of the bus.
    /// </summary>
    private readonly BusDescriptor busDescriptor;

    /// <summary>
    /// Initializes an instance of this class for a routing run.
    /// </summary>
    /// <param name="busRelevantEdges">The edges relevant for the bus.</param>
    /// <param name="busDescription">The given polyline of the potential bus.</param>
    internal BusStructure(YList<Edge> busRelevantEdges, BusDescriptor busDescription)
    {
      this.busDescriptor = busDescription;
      this.busRelevantEdges = busRelevantEdges;
      switchMapping = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
      reverseSwitchMapping = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
      zWET(1);
      HashSet<Node> sourceSet = new HashSet<Node>();
      busNodes = new List<Node>();
      // use specific order of nodes in bus - get nodes in the order of the edges
      foreach (Edge edge in busRelevantEdges)
      {
        if (sourceSet.Add(edge.Source))
        {
          busNodes.Add(edge.Source);
        }
        if (sourceSet.Add(edge.Target))
        {
          busNodes.Add(edge.Target);
        }
      }
    }

    /// <summary>
    /// Creates a copy of the given bus structure for the router.
    /// The copy can be used in different comparing threads.
    /// </summary>
    /// <param name="busStructure">Already calculated bus structure for copy process</param>
    /// <param name="borderType">Optional param to replace <see cref="borderType"/> of <c>busStructure</c> for copy</param>
    /// <param name="isConnectionBusAllowed">Optional param to replace <see cref="connectionBusAllowed"/> of <c>busStructure</c> for copy</param>
    internal BusStructure(BusStructure busStructure, int? borderType = null, bool isConnectionBusAllowed = false) : this(busStructure.TWAz(), busStructure.lWEU())
    {
      connectionBusAllowed = isConnectionBusAllowed;

      // for comparing a bus strategy using different border types
      if (borderType != null)
      {
        zWET(borderType.Value);
      }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool QWEj()
    {
      return connectionBusAllowed;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal int eWEJ()
    {
      return borderType;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal void zWET(int value)
    {
      borderType = value;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal BusDescriptor lWEU()
    {
      return busDescriptor;
    }

    /// <summary>
    /// Returns the bus polyline points.
    /// </summary>
    internal PointD[] GWA4()
    {
      return lWEU().BusPoints;
    }

    /// <summary>
    /// Returns the edges that are relevant for the potential bus.
    /// </summary>
    internal YList<Edge> TWAz()
    {
      return busRelevantEdges;
    }

    /// <summary>
    /// Return the nodes for which this is a bus structure.
    /// </summary>
    internal List<Node> EWEd()
    {
      return busNodes;
    }

    /// <summary>
    /// Stores the given switch edges <paramref name="firstSwitch"/> and <paramref name="secondSwitch"/> during a routing run.
    /// </summary>
    /// <param name="firstSwitch"></param>
    /// <param name="secondSwitch"></param>
    /// <param name="map"></param>
    internal void eWEW(Edge firstSwitch, Edge secondSwitch, bool map)
    {
      if (map)
      {
        switchMapping[firstSwitch] = secondSwitch;
      }
      else
      {
        reverseSwitchMapping[firstSwitch] = secondSwitch;
      }
    }

    /// <summary>
    /// Returns the requested switch edge for the given edge during a routing run.
    /// </summary>
    /// <param name="edge"></param>
    /// <param name="nesw">If true, switch EAST_WEST to NORTH_SOUTH, else backwards</param>
    /// <returns></returns>
    internal Edge SWE2(Edge edge, bool nesw)
    {
      if (nesw)
      {
        return switchMapping[edge];
      }
      else
      {
        return reverseSwitchMapping[edge];
      }
    }

    /// <summary>
    /// Removes mappings to relevant routing information stored.
    /// </summary>
    internal void UWEg()
    {
      switchMapping = null;
      reverseSwitchMapping = null;
      busGraph.DisposeDataMap(xCoordinates);
      busGraph.DisposeDataMap(yCoordinates);
      busGraph = null;
      edgeToBusNodeMapping = null;
      edgeLengths = null;
    }

    /// <summary>
    /// Creates of a layout graph based on a polyline and the bus connectivity.
    /// </summary>
    /// <param name="layoutGraph">the graph to be routed</param>
    /// <param name="linesegments">the linesegment list of the bus polyline</param>
    /// <param name="busGrid">the grid containing all bus coordinates</param>
    internal void hWE7(LayoutGraph layoutGraph, YList<LineSegment> linesegments, zaldaNia.Layout.Internal.EdgeRoutingData busGrid)
    {
      // Maps every split piece to the segment it was cut from, so each bus structure edge can
      // report the segment as it came from the polyline, whatever the number of splits in between.
      Myk<LineSegment, LineSegment> originalSegmentMapping = new Myk<LineSegment, LineSegment>();
      // we handle special case segments. 
      // the first and last are in some cases segments that span the whole bus region, so therefore 
      // we actually have more segments than intersection points
      // to solve this problem we address it head one and pre-handle these special cases
      linesegments = SplitAtIntersections(linesegments, originalSegmentMapping);
      linesegments = SplitAtGroupBorders(layoutGraph, linesegments, originalSegmentMapping);

      busGraph = LayoutGraph.CreateStructureGraph();
      xCoordinates = busGraph.CreateNodeDataMap<double>();
      yCoordinates = busGraph.CreateNodeDataMap<double>();
      busStructureEdgeInfos = new List<BusEdgeSegment>();

      // the map is used to ensure that we don't create nodes with the same coordinates, thus creating loops 
      // which we want to avoid
      Myk<object, Node> coordinateToBusStructureNodeMap = new Myk<object, Node>();
      foreach (LineSegment relevantBusLineSegment in linesegments)
      {
        PointD sourceLoc = relevantBusLineSegment.FirstEndPoint;

        Node sourceNode;
        if (!coordinateToBusStructureNodeMap.ContainsKey(sourceLoc))
        {
          sourceNode = busGraph.CreateNode();
          coordinateToBusStructureNodeMap[sourceLoc] = sourceNode;
          SetCoordinates(sourceNode, sourceLoc.X, sourceLoc.Y);
        }
        else
        {
          sourceNode = coordinateToBusStructureNodeMap[sourceLoc];
        }

        PointD targetLoc = relevantBusLineSegment.SecondEndPoint;

        Node targetNode;
        if (!coordinateToBusStructureNodeMap.ContainsKey(targetLoc))
        {
          targetNode = busGraph.CreateNode();
          coordinateToBusStructureNodeMap[targetLoc] = targetNode;
          SetCoordinates(targetNode, targetLoc.X, targetLoc.Y);
        }
        else
        {
          targetNode = coordinateToBusStructureNodeMap[targetLoc];
        }

        // Only the first of two segments joining the same pair of nodes creates an edge, so
        // duplicate pieces produce neither parallel edges nor a second bus node.
        if (sourceNode.GetConnectingEdge(targetNode) == null)
        {
          Edge busStructureEdge = busGraph.CreateEdge(sourceNode, targetNode);
          // Each bus structure edge gets its own node from the grid; its size and center are set
          // just below from the segment's covering rectangle.
          Node busNode = busGrid.AddFakeNode(PointD.Origin);

          LineSegment originalLineSegment = GetOriginalSegment(relevantBusLineSegment, originalSegmentMapping);
          BusEdgeSegment busStructureNodeInfo = new BusEdgeSegment(busStructureEdge, relevantBusLineSegment, busNode, originalLineSegment);
          busStructureEdgeInfos.Add(busStructureNodeInfo);
          // The covering rectangle is one unit thick across the segment; a horizontal segment from
          // (10,5) to (30,5) gives a 20 by 1 rectangle at (10,4.5), centered at (20,5).
          RectD edgeCoveringBounds = GetCoveringBounds(relevantBusLineSegment.FirstEndPoint, relevantBusLineSegment.SecondEndPoint, 1);
          PointD newCenter = new PointD(edgeCoveringBounds.X + edgeCoveringBounds.Width * 0.5, edgeCoveringBounds.Y + edgeCoveringBounds.Height * 0.5);
          busNode.Layout.SetSize(edgeCoveringBounds.Width, edgeCoveringBounds.Height);
          busNode.Layout.SetCenter(newCenter.X, newCenter.Y);
        }
      }
      // A bus whose pieces fall apart into more than one component cannot carry connections
      // between them, so building stops here with an exception.
      if (!GraphConnectivity.IsConnected(busGraph))
      {
        throw new InvalidOperationException("Bus graph is not connected!");
      }
    }

    /// <summary>
    /// Checks if bus structure has contained valid bus polyline points, e.g. for a connector bus this may not be true.
    /// </summary>
    internal bool kWEX()
    {
      return (GWA4() != null && GWA4().Length != 0);
    }

    /// <summary>
    /// Sets the x and y coordinates for the given <paramref name="node"/> in a bus relevant graph.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="x"></param>
    /// <param name="y"></param>
    private void SetCoordinates(Node node, double x, double y)
    {
      xCoordinates[node] = x;
      yCoordinates[node] = y;
    }

    /// <summary>
    /// Returns the x coordinate for the given <paramref name="node"/>, used in bus structure.
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private double GetX(Node node)
    {
      return xCoordinates[node];
    }

    /// <summary>
    /// Returns the y coordinate for the given <paramref name="node"/>, used in bus structure.
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    private double GetY(Node node)
    {
      return yCoordinates[node];
    }

    /// <summary>
    /// Ensures a bus structure graph that has same amount of line segments and points at intersections.
    /// </summary>
    /// <param name="linesegments"></param>
    /// <param name="mapping"></param>
    /// <returns></returns>
    private YList<LineSegment> SplitAtIntersections(YList<LineSegment> linesegments, Myk<LineSegment, LineSegment> mapping)
    {
      // With fewer than two segments nothing can cross, and the list is returned unchanged.
      if (linesegments.Count >= 2)
      {
        // if the bus has connector bus strategy and a fixed polyline, we have to be able to
        // cut the polyline between the fixed points
        if (kWEX())
        {
          linesegments = MergeOverlappingSegments(linesegments, true);
          linesegments = MergeOverlappingSegments(linesegments, false);
        }

        // the first and last are in some cases segments that span the whole bus region, so therefore 
        // we actually have more segments than intersection points
        // to solve this problem we address it head one and pre-handle these special cases
        Myk<LineSegment, YList<PointD>> linesegmentIntersectionPointsMap = new Myk<LineSegment, YList<PointD>>();
        IntersectionCollector actionDelegate = new IntersectionCollector(linesegmentIntersectionPointsMap);
        OverlapSweep.ReportOverlaps(linesegments, actionDelegate);
        // Without crossings and without given bus points only one segment is kept: the first one
        // popped, replaced by any later segment that is strictly longer. For lengths 0, 40 and 40
        // the first 40 is kept; zero-length pieces never win unless all are zero.
        if (!actionDelegate.HasIntersections() && !kWEX())
        {
          // we have a simple chain of non-intersecting line segments, so we handle the special 
          // case that we might have additional segments with length 0 that lie at parallel 
          // and at crossing bus edges at theirs source and target bus bus node, find a way
          // to remove them

          YList<LineSegment> linesegmentsToReturn = new YList<LineSegment>();
          // Pop takes the first segment off the input list, so the loop below only compares it
          // with the remaining segments.
          linesegmentsToReturn.Add(linesegments.Pop());
          double firstLength = linesegmentsToReturn.First.Length();
          foreach (LineSegment linesegment in linesegments)
          {
            if (linesegment.Length() > firstLength)
            {
              linesegmentsToReturn.Pop();
              linesegmentsToReturn.Add(linesegment);
              firstLength = linesegment.Length();
            }
          }
          return linesegmentsToReturn;
        }

        if (actionDelegate.HasIntersections())
        {
          YList<LineSegment> relevantBusLineSegmentList = new YList<LineSegment>();
          foreach (LineSegment linesegment in linesegments)
          {
            // A segment that took part in no crossing has no entry here and is kept whole in the
            // else branch.
            YList<PointD> intersectionPoints = linesegmentIntersectionPointsMap[linesegment];
            if (intersectionPoints != null)
            {
              // Intersection points are sorted along the segment's own direction before its end
              // points are added at both ends, so consecutive points always form adjacent pieces;
              // for (0,0)-(10,0) with crossings at 7 and 3 this gives pieces 0-3, 3-7 and 7-10.
              ListHelpers.StableSort(intersectionPoints, new PointComparer(linesegment));
              intersectionPoints.AddFirst(linesegment.FirstEndPoint);
              intersectionPoints.Add(linesegment.SecondEndPoint);
              PointD? lastPoint = null;
              foreach (PointD intersectionPoint in intersectionPoints)
              {
                if (lastPoint != null)
                {
                  LineSegment ls = new LineSegment(lastPoint.Value, intersectionPoint);
                  mapping[ls] = GetOriginalSegment(linesegment, mapping);
                  // Split pieces go to the front and untouched segments to the back, so the order
                  // of the result differs from the input order.
                  relevantBusLineSegmentList.AddFirst(ls);
                }
                lastPoint = intersectionPoint;
              }
            }
            else
            {
              relevantBusLineSegmentList.Add(linesegment);
            }
          }
          return relevantBusLineSegmentList;
        }
      }
      // Reached with fewer than two segments, or when bus points are given but no crossing was
      // found; in the latter case the merged list is returned.
      return linesegments;
    }

    /// <summary>
    /// Cleans overlapping line segments, e.g. segments that overlap one another one.
    /// </summary>
    /// <param name="linesegments"></param>
    /// <param name="horizontal"></param>
    /// <returns></returns>
    private YList<LineSegment> MergeOverlappingSegments(YList<LineSegment> linesegments, bool horizontal)
    {
      // Each interval records the segment's span along its axis together with its fixed
      // coordinate, the Y of a horizontal segment or the X of a vertical one, which serves as the
      // key for grouping.
      List<OrthogonalInterval> oilist = new List<OrthogonalInterval>();

      foreach (LineSegment linesegment in linesegments)
      {
        PointD first = linesegment.FirstEndPoint;
        PointD second = linesegment.SecondEndPoint;
        if (horizontal && linesegment.IsHorizontal(1e-08))
        {
          oilist.Add(new OrthogonalInterval(first.X, second.X, first.Y, false));
        }
        else if (!horizontal && linesegment.IsVertical(1e-08))
        {
          oilist.Add(new OrthogonalInterval(first.Y, second.Y, first.X, true));
        }
      }

      if (CollectionOps.IsNullOrEmpty(oilist))
      {
        return linesegments;
      }

      List<double> overlapLocations = new List<double>();
      Dictionary<double, List<OrthogonalInterval>> intervalsMap = new Dictionary<double, List<OrthogonalInterval>>();
      foreach (OrthogonalInterval oi in oilist)
      {
        double location = oi.Location;
        if (!intervalsMap.ContainsKey(location))
        {
          intervalsMap[location] = new List<OrthogonalInterval>();
        }

        List<OrthogonalInterval> intervalList = intervalsMap[location];
        // A location is recorded once, at the moment its second interval arrives, so
        // overlapLocations holds each line carrying two or more segments exactly once.
        if (intervalList.Count == 1)
        {
          overlapLocations.Add(location);
        }

        intervalList.Add(oi);
      }

      if (CollectionOps.IsNullOrEmpty(overlapLocations))
      {
        return linesegments;
      }

      YList<LineSegment> newLinesegments = new YList<LineSegment>();
      foreach (double rem in overlapLocations)
      {
        List<OrthogonalInterval> overlapList = intervalsMap[rem];
        // Sorting by minimum lets one forward pass grow a union while neighbors touch and start a
        // new segment at each gap.
        ListHelpers.StableSort(overlapList, (oi1, oi2) => W3.IEnumerableExtensions.Compare(oi1.Minimum, oi2.Minimum));
        zaldaNia.Layout.Router.Interval next = overlapList[0].Range;
        for (int j = 1; j < overlapList.Count; ++j)
        {
          OrthogonalInterval oi = overlapList[j];

          // A tolerance of 0 still joins intervals that only touch at an end, so 0-5 and 5-9
          // become 0-9.
          if (oi.Range.Intersects(next, 0))
          {
            next = zaldaNia.Layout.Router.Interval.CalculateUnion(oi.Range, next);
            // The last interval must flush the running union, because no later iteration will emit
            // it.
            if (j == overlapList.Count - 1)
            {
              if (horizontal)
              {
                newLinesegments.Add(new LineSegment(new PointD(next.Minimum, oi.Location), new PointD(next.Maximum, oi.Location)));
              }
              else
              {
                newLinesegments.Add(new LineSegment(new PointD(oi.Location, next.Minimum), new PointD(oi.Location, next.Maximum)));
              }
            }
          }
          else
          {
            // On a gap the union built so far is emitted and a new one starts; when the gap comes
            // at the last interval, both the old union and the last interval are written. For 0-3,
            // 5-8 on one line this gives segments 0-3 and 5-8.
            if (horizontal)
            {
              newLinesegments.Add(new LineSegment(new PointD(next.Minimum, oi.Location), new PointD(next.Maximum, oi.Location)));
            }
            else
            {
              newLinesegments.Add(new LineSegment(new PointD(oi.Location, next.Minimum), new PointD(oi.Location, next.Maximum)));
            }
            next = oi.Range;
            if (j == overlapList.Count - 1)
            {
              newLinesegments.Add(horizontal
                  ? new LineSegment(new PointD(next.Minimum, oi.Location), new PointD(next.Maximum, oi.Location))
                  : new LineSegment(new PointD(oi.Location, next.Minimum), new PointD(oi.Location, next.Maximum)));
            }
          }
        }
      }

      // finally remove the broken old segments
      {
        ListCell<LineSegment> listCell = linesegments.FirstCell;
        ListCell<LineSegment> next;
        for (; listCell != null; listCell = next)
        {
          // The next cell is read before the current one may be removed, so the walk goes on after
          // RemoveCell.
          next = listCell.Next;
          LineSegment linesegment = listCell.Info;
          double? overlapOrientation = null;
          if (horizontal && linesegment.IsHorizontal(1e-08))
          {
            overlapOrientation = linesegment.FirstEndPoint.Y;
          }
          else if (!horizontal && linesegment.IsVertical(1e-08))
          {
            overlapOrientation = linesegment.FirstEndPoint.X;
          }
          if (overlapOrientation != null)
          {
            // Every segment of the chosen orientation was put into the map above, so the lookup
            // finds its location; only segments on shared lines are removed, because the merged
            // copies replace them.
            List<OrthogonalInterval> overlaps = intervalsMap[overlapOrientation.Value];
            if (overlaps != null && overlaps.Count > 1)
            {
              linesegments.RemoveCell(listCell);
            }
          }
        }
      }

      // The merged segments are appended at the end; the caller gets back the list it passed in,
      // modified.
      linesegments.Splice(newLinesegments);
      return linesegments;
    }

    /// <summary>
    /// Returns the rectangle that covers the potential defined by the given points.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    /// <param name="lineWidth"></param>
    /// <returns></returns>
    private static RectD GetCoveringBounds(PointD start, PointD end, double lineWidth)
    {
      RectD busPathCoveringRect;
      // Points less than 1e-06 apart in Y count as horizontal; a segment of length zero is
      // therefore horizontal, with zero width.
      if (Math.Abs(end.Y - start.Y) < 1e-06)
      {
        // segment is horizontal
        PointD leftEnd = (end.X < start.X ? end : start);
        // With equal end points leftEnd is start, so rightEnd becomes end and the width is 0.
        PointD rightEnd = (leftEnd == end ? start : end);
        busPathCoveringRect = new RectD(leftEnd.X, leftEnd.Y - lineWidth * 0.5, rightEnd.X - leftEnd.X, lineWidth);
      }
      else if (Math.Abs(end.X - start.X) < 1e-06)
      {
        PointD upperEnd = (end.Y < start.Y ? end : start);
        PointD lowerEnd = (upperEnd == end ? start : end);
        busPathCoveringRect = new RectD(upperEnd.X - lineWidth * 0.5, upperEnd.Y, lineWidth, lowerEnd.Y - upperEnd.Y);
      }
      else
      {
        // A bus segment has to be axis-parallel, because only such segments yield a covering
        // rectangle.
        throw new InvalidOperationException("Non-orthogonal bus segment");
      }

      return busPathCoveringRect;
    }

    /// <summary>
    /// Getter for the property which defines which edges go via bus routing.
    /// </summary>
    /// <returns></returns>
    internal List<BusEdgeSegment> dWEE()
    {
      return busStructureEdgeInfos;
    }

    /// <summary>
    /// Return the node list which the given edge uses in this bus structure.
    /// </summary>
    /// <param name="originalEdge"></param>
    /// <param name="nodesWithoutAssignment">If not null, the bus structure edges of the path are added here.</param>
    /// <param name="nodeInEdgeMapping"></param>
    /// <returns>Return the nodes that the originalEdge uses.</returns>
    internal YList<Node> tWE3(Edge originalEdge, YList<Edge> nodesWithoutAssignment, IMapper<Node, Edge> nodeInEdgeMapping)
    {
      // get the bus structure nodes that must be encountered
      Node source = edgeToBusNodeMapping[SWE2(originalEdge, true)];
      Node target = edgeToBusNodeMapping[SWE2(originalEdge, false)];
      // Both ends on the same structure node: the path is that single node, and no edge is added
      // to nodesWithoutAssignment.
      if (source == target)
      {
        nodeInEdgeMapping[source] = originalEdge;
        return new YList<Node>(source);
      }

      // we need to distinguish by edge length for the shortest path algorithm - precalculate lengths 
      Edge[] parentEdgeMap = new Edge[busGraph.Nodes.Count];
      // Edges are weighted by their euclidean length, so between two routes along the bus the
      // shorter one is taken.
      ShortestPaths.EXqC(busGraph, source, target, false, GetEdgeLengths(), parentEdgeMap);
      // get the path through the bus structure graph that we encounter
      YList<Node> path = new YList<Node>();
      Edge busStructureEdge = parentEdgeMap[target.Index];
      Node source1 = busStructureEdge.Opposite(target);

      if (nodesWithoutAssignment != null)
      {
        nodesWithoutAssignment.Add(parentEdgeMap[target.Index]);
      }

      // te store the originalframe edge that is mapped to the busstructure
      nodeInEdgeMapping[target] = originalEdge;

      path.Add(target);

      // Walks the parent edges back to the source and puts each node in front, so the path runs
      // from source to target.
      while (source1 != source)
      {
        path.AddFirst(source1);
        // te store the originalframe edge that is mapped to the busstructure
        nodeInEdgeMapping[source1] = originalEdge;
        Edge busStructureEdge1 = parentEdgeMap[source1.Index];
        source1 = busStructureEdge1.Opposite(source1);
        if (nodesWithoutAssignment != null)
        {
          nodesWithoutAssignment.Add(busStructureEdge1);
        }
      }
      path.AddFirst(source);

      // te store the originalframe edge that is mapped to the busstructure
      nodeInEdgeMapping[source] = originalEdge;

      return path;
    }

    /// <summary>
    /// Computed once and cached, indexed by edge index, until UWEg clears it; edges that change
    /// after the first call are not reflected.
    /// </summary>
    private double[] GetEdgeLengths()
    {
      // AWEu removes edges and adds new ones, so the cache must not be built before AWEu has run,
      // or the indices would not match.
      if (edgeLengths == null)
      {
        edgeLengths = new double[busGraph.Edges.Count];
        foreach (Edge edge in busGraph.Edges)
        {
          PointD sourcePoint = new PointD(GetX(edge.Source), GetY(edge.Source));
          PointD targetPoint = new PointD(GetX(edge.Target), GetY(edge.Target));
          edgeLengths[edge.Index] = sourcePoint.DistanceTo(targetPoint);
        }
      }
      return edgeLengths;
    }

    /// <summary>
    /// Transforms the given nodes to their end points in a bus context.
    /// </summary>
    /// <param name="nodes"></param>
    /// <returns></returns>
    internal YList<PointD> lWE1(YList<Node> nodes)
    {
      YList<PointD> translatedNodes = new YList<PointD>();
      foreach (Node node in nodes)
      {
        translatedNodes.Add(new PointD(GetX(node), GetY(node)));
      }

      return translatedNodes;
    }

    /// <summary>
    /// Removes nodes and edges that form the bus structure from the given layout graph
    /// </summary>
    /// <param name="graph">the graph to be routed</param>
    internal void aWEl(LayoutGraph graph)
    {
      foreach (BusEdgeSegment edge in dWEE())
      {
        graph.Remove(edge.Corner);
      }
    }

    /// <summary>
    /// Adds nodes needed for bus routing to the layout graph.
    /// </summary>
    /// <param name="orthogonalBusDescriptorModuleContext"></param>
    internal void AWEu(zaldaNia.Layout.Internal.EdgeRoutingData orthogonalBusDescriptorModuleContext)
    {
      // Each pass splits one bus structure edge into a chain through the source port locations of
      // its connecting edges, so that a connection can later enter the bus exactly at its port.
      edgeToBusNodeMapping = zaldaNia.Utils.Mappers.CreateMapper<Edge, Node>();

      foreach (BusEdgeSegment busStructureEdgeInfo in dWEE())
      {
        Node busNode = busStructureEdgeInfo.Corner;
        bool horizontal = busStructureEdgeInfo.HorizontalSegment;

        // First the bend points and ports of the connecting edges are adjusted to the bus
        // orientation; the port locations read below depend on this.
        foreach (Edge busRelevantEdge in busNode.OutEdges)
        {
          if (orthogonalBusDescriptorModuleContext.IsHierarchicalEdge(busRelevantEdge))
          {
            AdjustBusEdge(busRelevantEdge, busNode, horizontal);
          }
        }
        busNode.SortOutEdges((edge1, edge2) =>
        {
          PointD location1 = edge1.SourcePortLocation;
          PointD location2 = edge2.SourcePortLocation;
          return horizontal ? W3.IEnumerableExtensions.Compare(location1.X, location2.X) : W3.IEnumerableExtensions.Compare(location1.Y, location2.Y);
        });

        Node source = busStructureEdgeInfo.Edge.Source;
        Node target = busStructureEdgeInfo.Edge.Target;

        // The original edge is dropped and rebuilt as a chain of shorter edges that runs through
        // the same end points.
        busGraph.Remove(busStructureEdgeInfo.Edge);

        // Nodes are keyed by their coordinate along the bus axis, so ports at the same position,
        // or at an end node's position, share one node instead of creating duplicates.
        Myk<double, Node> portDistanceToBusNodeMap = new Myk<double, Node>();
        portDistanceToBusNodeMap[horizontal ? GetX(source) : GetY(source)] = source;
        portDistanceToBusNodeMap[horizontal ? GetX(target) : GetY(target)] = target;
        YList<Node> orderedNodes = new YList<Node>();
        orderedNodes.Add(source);
        orderedNodes.Add(target);

        foreach (Edge busRelevantEdge in busNode.OutEdges)
        {
          if (orthogonalBusDescriptorModuleContext.IsHierarchicalEdge(busRelevantEdge))
          {
            PointD portLocation = busRelevantEdge.SourcePortLocation;
            double distance = horizontal ? portLocation.X : portLocation.Y;
            Node innerBusNode;
            if (!portDistanceToBusNodeMap.ContainsKey(distance))
            {
              innerBusNode = busGraph.CreateNode();
              SetCoordinates(innerBusNode, portLocation.X, portLocation.Y);
              portDistanceToBusNodeMap[distance] = innerBusNode;
              orderedNodes.Add(innerBusNode);
            }
            else
            {
              innerBusNode = portDistanceToBusNodeMap[distance];
            }
            edgeToBusNodeMapping[busRelevantEdge] = innerBusNode;
          }
        }

        // Ordering along the axis makes consecutive nodes neighbors, so the chain below links them
        // without crossings; for ends at 0 and 100 and ports at 60 and 20 this gives 0-20-60-100.
        orderedNodes.Sort((node1, node2) =>
            W3.IEnumerableExtensions.Compare(horizontal ? GetX(node1) : GetY(node1), horizontal ? GetX(node2) : GetY(node2)));

        Node last = null;
        // now put together all the needed nodes with this new found essential ordering
        foreach (Node n in orderedNodes)
        {
          if (last != null)
          {
            busGraph.CreateEdge(last, n);
          }
          last = n;
        }
      }
    }

    /// <summary>
    /// Ensures that all points of the bus polyline are mapped to nodes.
    /// </summary>
    private void EnsureBusPoints()
    {
      // fixed bus structure - create the bus structure excatly by the polyline
      if (lWEU().BusPoints != null)
      {
        lWEU().SetComputedBusPoints(lWEU().BusPoints);
        return;
      }

      YList<Node> nodes = new YList<Node>();
      // Two nodes mean a single segment, so both are used as the point list with no traversal.
      if (busGraph.Nodes.Count == 2)
      {
        // bus strategy is connector
        nodes.AddAll(busGraph.Nodes);
      }
      else
      {
        // The depth-first walk starts at the node of highest degree; when several share the top
        // degree, the first one found is used.
        Node highestDegreeNode = null;
        foreach (Node node in busGraph.Nodes)
        {
          if (highestDegreeNode == null || node.Degree > highestDegreeNode.Degree)
          {
            highestDegreeNode = node;
          }
        }
        RingCollector collector = new RingCollector(nodes);
        collector.SetLookFurther(false);
        collector.Start(busGraph, highestDegreeNode);
      }

      Node min = nodes.First;
      double minx = double.MaxValue;
      double miny = double.MaxValue;
      foreach (Node node in nodes)
      {
        double x = xCoordinates[node];
        double y = yCoordinates[node];
        // The smallest X wins, with ties going to the smaller Y; the points are compared exactly,
        // with no tolerance.
        if (x < minx || (x == minx && y < miny))
        {
          min = node;
          minx = x;
          miny = y;
        }
      }

      // rotate polyline to start at "left top"
      Node first = nodes.First;
      // Rotates the node list until the chosen node comes first; its node is then added once more
      // at the end, so the point list starts and ends on the same node.
      while (first != min)
      {
        nodes.AddLast(nodes.Pop());
        first = nodes.First;
      }
      nodes.AddLast(min);

      YList<PointD> points = new YList<PointD>();
      foreach (Node node in nodes)
      {
        points.Add(new PointD(xCoordinates[node], yCoordinates[node]));
      }

      // clean collinear points that might have occurred
      RemoveCollinearPoints(points);
      RemoveSymmetricPoints(points);

      lWEU().SetComputedBusPoints(points.ToArray());
    }

    /// <summary>
    /// Removes surrounding points that are symmetrical, so that only one starting point is kept.
    /// </summary>
    /// <param name="points"></param>
    private static void RemoveSymmetricPoints(YList<PointD> points)
    {
      //look for all points at beginning and end and eliminate wrong points who are on same coordinate
      //(x|x)
      //(x|x)
      //(x|x)
      //(y|y)
      //result = one x-point in beginning and one y-point in (y|y) and (x|x)

      int initialSize = points.Count;
      PointD[] pArray = points.ToArray();

      int symmCount = 0;
      // Compares the i-th point from the front with the i-th from the back, only up to the middle,
      // stopping at the first pair that differs; every matching pair drops one trailing point. For
      // A,B,C,B,A the pairs A/A and B/B match, so two points are removed and A,B,C remains.
      for (int i = 0; i < initialSize / 2; i++)
      {
        if (!pArray[i].Equals(pArray[initialSize - i - 1]))
        {
          break;
        }
        symmCount++;
      }
      for (int j = 0; j < symmCount; j++)
      {
        points.RemoveCell(points.LastCell);
      }
    }

    /// <summary>
    /// Removes points from the polyline that are collinear.
    /// </summary>
    /// <param name="points"></param>
    private static void RemoveCollinearPoints(YList<PointD> points)
    {
      // Requires at least two points; with fewer the second cell is null and its Info is read
      // anyway.
      ListCell<PointD> firstPoint = points.FirstCell;
      PointD firstPointPosition = firstPoint.Info;
      ListCell<PointD> secondPoint = firstPoint.Next;
      PointD secondPointPosition = secondPoint.Info;
      for (ListCell<PointD> thirdPoint = secondPoint.Next; thirdPoint != null; thirdPoint = thirdPoint.Next)
      {
        PointD thirdPointPosition = thirdPoint.Info;

        //eleminate collineare points
        //(5|0)      (5|0)
        //(5|5)  =>   x 
        //(0|5)      (0|5)
        if (IsCollinear(firstPointPosition, secondPointPosition, thirdPointPosition))
        {
          points.RemoveCell(secondPoint);
        }
        else
        {
          firstPointPosition = secondPointPosition;
        }
        secondPoint = thirdPoint;
        secondPointPosition = thirdPointPosition;
      }
    }

    /// <summary>
    /// Check if points are collinear.
    /// </summary>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <param name="p3"></param>
    /// <returns></returns>
    private static bool IsCollinear(PointD p1, PointD p2, PointD p3)
    {
      // Collinearity alone is not enough: the middle point must also lie between the other two,
      // otherwise a turn back along the same line would be removed.
      return GeometryUtilities.AreCollinear(p1, p2, p3) && IsBetween(p1, p2, p3);
    }

    /// <summary> 
    /// Return true if second point touches the segment between first and third. 
    /// Should only be used with the points on the same line, which the existing 
    /// calling method does 
    /// </summary> 
    private static bool IsBetween(PointD p1, PointD p2, PointD p3)
    {
      // True when both X and Y change in the same direction from p1 to p2 and from p2 to p3; equal
      // coordinates count as not greater on both sides and pass.
      return (((p1.X > p2.X) == (p2.X > p3.X)) && ((p1.Y > p2.Y) == (p2.Y > p3.Y)));
    }

    /// <summary>
    /// Determines those nodes in the bus structure graph that don't use connection edges.
    /// </summary>
    /// <param name="busRelevantEdges"></param>
    /// <param name="busStructureNodeToBusInEdgeMapping"></param>
    /// <returns></returns>
    internal IList<YList<Node>> gWEO(YList<Edge> busRelevantEdges, IMapper<Node, Edge> busStructureNodeToBusInEdgeMapping)
    {
      LayoutGraphHider hider = new LayoutGraphHider(busGraph);

      List<YList<Node>> fixedEdgeBusPolylines = null;

      // hide dangling bus frame edges, since they may create simple loops that are undesired
      // but actually connecting them would be the desired output
      foreach (Node n in busGraph.Nodes)
      {
        Node curNode = n;
        while (curNode.Degree == 1 && busStructureNodeToBusInEdgeMapping[curNode] == null)
        {
          Edge cur = curNode.FirstEdge;
          hider.Hide(cur);
          curNode = cur.Opposite(curNode);
        }
      }

      // The bus points are derived here, after dangling ends are hidden but while their nodes
      // still exist in the graph.
      EnsureBusPoints();

      // hide bus relevant edges that have two ends since
      // these would create simple loops have been created
      HashSet<Node> nodesTouchedByBusRelevantEdges = new HashSet<Node>();
      foreach (Edge busRelevantEdge in busRelevantEdges)
      {
        // Only edges that belong to the bus graph are hidden, and their end nodes are remembered
        // as places where polylines start.
        if (busGraph.Contains(busRelevantEdge))
        {
          nodesTouchedByBusRelevantEdges.Add(busRelevantEdge.Source);
          nodesTouchedByBusRelevantEdges.Add(busRelevantEdge.Target);
          hider.Hide(busRelevantEdge);
        }
      }

      Node stub = null;
      YList<Node> ends = new YList<Node>();
      foreach (Node n in busGraph.Nodes)
      {
        if (n.Degree > 0 && nodesTouchedByBusRelevantEdges.Contains(n))
        {
          ends.Add(n);
        }
        else if (stub == null && ends.Count == 0 && n.Degree == 1 && busStructureNodeToBusInEdgeMapping[n] != null)
        {
          stub = n;
        }
      }
      if (ends.Count == 0 && stub != null)
      {
        ends.Add(stub);
      }

      // Runs until the ends are used up or every edge is hidden; a start node whose edges are
      // already hidden is skipped.
      while (ends.Count != 0 && busGraph.Edges.Count > 0)
      {
        Node src = ends.Pop();
        if (src.Degree != 0)
        {
          // collect chain
          YList<Node> chain = new YList<Node>();
          ChainCollector nodeCollector = new ChainCollector(chain);
          nodeCollector.SetLookFurther(false);
          nodeCollector.Start(busGraph, src);

          if (chain.Count != 0)
          {
            Node n1 = null;
            foreach (Node currentNode in chain)
            {
              if (n1 != null)
              {
                Edge edge = currentNode.GetConnectingEdge(n1);
                if (edge != null)
                {
                  // Hiding the edges of the collected chain keeps a later start node from walking
                  // the same part of the bus again.
                  hider.Hide(edge);
                }
              }
              n1 = currentNode;
            }
          }

          if (chain.Count != 0)
          {
            // The start node is added at both ends of the chain, in the same way the bus points
            // end where they begin.
            chain.AddFirst(src);
            chain.Add(src);
            fixedEdgeBusPolylines = fixedEdgeBusPolylines ?? new List<YList<Node>>();
            fixedEdgeBusPolylines.Add(chain);
          }
        }
      }

      // Everything hidden here is restored, so the bus graph is unchanged after this call.
      hider.UnhideAll();

      // Returns null, not an empty list, when no chain was found.
      return fixedEdgeBusPolylines;
    }

    /// <summary>
    /// Creates the new adjacency information in the bus structure graph.
    /// </summary>
    /// <param name="edge"></param>
    /// <param name="node"></param>
    /// <param name="antiClockwiseSub90"></param>
    private static void AdjustBusEdge(Edge edge, Node node, bool antiClockwiseSub90)
    {
      // The bus node must be the edge's source; otherwise the port and bend changes below would
      // touch the wrong end.
      if (edge.Source != node)
      {
        throw new InvalidOperationException("Bus node not at source side!");
      }
      YList<PointD> localPoints = GraphPathHelpers.GetPathList(edge);
      PointD secondPoint = localPoints.FirstCell.Next.Info;
      PointD firstPoint = localPoints.First;
      bool horizontal = Math.Abs(firstPoint.Y - secondPoint.Y) < 1e-06;
      // The flag carries the bus orientation: true for a horizontal bus. When the first edge
      // segment runs parallel to the bus but off its center line, a one-unit jog is added that
      // brings the edge onto the center line.
      if (horizontal == antiClockwiseSub90)
      {
        double borderCoordinate = antiClockwiseSub90 ? node.Layout.CenterY : node.Layout.CenterX;
        double edgeCoordinate = horizontal ? firstPoint.Y : firstPoint.X;
        if (Math.Abs(borderCoordinate - edgeCoordinate) > 1e-06)
        {
          if (antiClockwiseSub90)
          {
            bool left = firstPoint.X > secondPoint.X;
            double x = left ? firstPoint.X - 1 : firstPoint.X + 1;
            AddFirstBend(edge, new PointD(x, firstPoint.Y));
            AddFirstBend(edge, new PointD(x, borderCoordinate));
            // This location is overwritten by the next line, so the port ends up at the edge's X
            // on the bus center line.
            edge.SourcePortLocation = new PointD(left ? firstPoint.X + 1 : firstPoint.X - 1, borderCoordinate);
            edge.SourcePortLocation = new PointD(firstPoint.X, borderCoordinate);
          }
          else
          {
            // The jog points one unit toward the second point, away from the port, so the new
            // bends stay on the same side as the edge.
            double y = firstPoint.Y > secondPoint.Y ? firstPoint.Y - 1 : firstPoint.Y + 1;
            AddFirstBend(edge, new PointD(firstPoint.X, y));
            AddFirstBend(edge, new PointD(borderCoordinate, y));
            edge.SourcePortLocation = new PointD(borderCoordinate, firstPoint.Y);
          }
        }
      }
      else
      {
        // swap the port locations to always define a major axis
        PointD offs = edge.SourcePortOffset;
        // When the edge leaves at right angles to the bus, the offset along the edge's own
        // direction is set to zero, so the port lies on the bus axis and keeps only its position
        // along the bus.
        edge.SourcePortOffset = new PointD(horizontal ? 0 : offs.X, horizontal ? offs.Y : 0);
      }
    }

    /// <summary>
    /// Sets a new bend for the given <paramref name="edge"/> at the location defined by the <see cref="PointD">coordinates</see>.
    /// </summary>
    /// <param name="edge">An edge whose routing shall be changed.</param>
    /// <param name="coordinates">Coordinates defining a bend's position.</param>
    private static void AddFirstBend(Edge edge, PointD coordinates)
    {
      // Inserting before the current first bend makes the point the first bend; calling twice
      // therefore puts the second point nearer to the port.
      edge.AddBend(coordinates.X, coordinates.Y, edge.Bends.First, RelativePosition.Before);
    }

    /// <summary>
    /// Convenience method for comparing two <see cref="PointD">points</see>.
    /// </summary>
    /// <param name="one">One <see cref="PointD"/>.</param>
    /// <param name="two">Another <see cref="PointD"/>.</param>
    /// <returns><code>True</code> if the specified <see cref="PointD">coordinates</see> are identical, <code>false</code> otherwise.</returns>
    internal static bool TWEG(PointD one, PointD two)
    {
      // Exact comparison, with no tolerance; intersection points that differ only by rounding
      // count as different.
      return (one.X == two.X) && (one.Y == two.Y);
    }

    /// <summary>
    /// Convenience method for comparing double values, until now only used for comparing point coordinates.
    /// </summary>
    /// <param name="one">First value.</param>
    /// <param name="two">Second value.</param>
    /// <returns><code>True</code> if the specified values are identical, <code>false</code> otherwise.</returns>
    internal static bool oWEQ(double one, double two)
    {
      return one == two;
    }

    /// <summary>
    /// <p>Endpoints are not always part of the linesegments provided by bus descriptor module. The missing ones are connection bus edges.
    /// The intersections between two linesegments may be located at linesegments' endpoints.
    /// Additionally, if a linesegment has an intersection point at one of its ends and no other intersections occurred, for the overall bus structure graph the linesegment itself as
    /// well as one incident connection bus edge becomes superfluous.
    /// To avoid this, points needed for correct bus structure generation are created here.</p>
    /// 
    /// <p>Semantics of returned points is as follows:
    /// <code>.. ls1.SourceCoordinate x3 x2 x1 ls2.SourceCoordinate ls1.TargetCoordinate x5 x4 ls2.TargetCoordinate ..</code></p>
    /// </summary>
    /// <param name="layoutGraph">The graph to be routed.</param>
    /// <param name="linesegments">The linesegments of a bus creating layout graph.</param>
    /// <param name="originalSegmentsMapping">Mapping to bus's original linesegments created by <c>BusDescriptorModule</c>.</param>
    /// <returns></returns>
    private YList<LineSegment> SplitAtGroupBorders(LayoutGraph layoutGraph, YList<LineSegment> linesegments, Myk<LineSegment, LineSegment> originalSegmentsMapping)
    {
      // the below rectangles intersection is not used for orthogonal layout graphs!
      if (!GraphPathHelpers.HasLayoutGrid(layoutGraph))
      {
        return linesegments;
      }
      YList<IPlaneObject> objects = new YList<IPlaneObject>();

      foreach (Node n in layoutGraph.Nodes)
      {
        if (layoutGraph.IsGroupNode(n))
        {
          objects.Add(new GroupBounds(n));
        }
      }

      // if we don't have groups, we don't need to check
      if (objects.tRP == 0)
      {
        return linesegments;
      }

      // first collect all linesegments that intersect with the groups, use this knowledge to splice new 
      // linesegments if points intersect with the rectangles
      List<SegmentWrapper> nodeWrappers = new List<SegmentWrapper>(linesegments.Count);
      foreach (LineSegment linesegment in linesegments)
      {
        SegmentWrapper wrapper = new SegmentWrapper(linesegment);
        // Groups and segments go into one list, so the sweep reports every pair whose bounds
        // overlap; pairs of two groups or two segments are ignored by the collector.
        objects.Add(wrapper);
        nodeWrappers.Add(wrapper);
      }

      //get for each linesegment all intersections points
      OverlapSweep.ReportOverlaps(objects, new GroupIntersectionCollector());

      YList<LineSegment> relevantBusLineSegmentList = new YList<LineSegment>();

      foreach (SegmentWrapper wrapper in nodeWrappers)
      {
        LineSegment linesegment = wrapper.GetSegment();
        YList<PointD> intersectionPoints = wrapper.GetIntersections();
        if (intersectionPoints != null)
        {
          //sort the series of intersection points 
          ListHelpers.StableSort(intersectionPoints, new PointComparer(linesegment));

          //insert the linesegment's endpoints and create a new concatenations of points for the segements
          //this makes repairs again what other classes may have destroyed
          intersectionPoints.AddFirst(linesegment.FirstEndPoint);
          intersectionPoints.Add(linesegment.SecondEndPoint);
          PointD? lastPoint = null;
          foreach (PointD intersectionPoint in intersectionPoints)
          {
            if (lastPoint != null)
            {
              LineSegment ls = new LineSegment(lastPoint.Value, intersectionPoint);
              originalSegmentsMapping[ls] = GetOriginalSegment(linesegment, originalSegmentsMapping);
              // As in the crossing split, pieces go to the front and whole segments to the back.
              relevantBusLineSegmentList.AddFirst(ls);
            }
            lastPoint = intersectionPoint;
          }
        }
        else
        {
          relevantBusLineSegmentList.Add(linesegment);
        }
      }
      return relevantBusLineSegmentList;
    }

    /// <summary>
    /// Convenience method for looking up the original linesegment of the given <paramref name="busLineSegment"/>.
    /// </summary>
    /// <param name="busLineSegment">The linesegment created by bus descriptor module.</param>
    /// <param name="busLineSegmentToOriginalEdgesMapping">Storage for already handled linesegments.</param>
    /// <returns>The mapped original linesegment or the linesegment given.</returns>
    private static LineSegment GetOriginalSegment(LineSegment busLineSegment, Myk<LineSegment, LineSegment> busLineSegmentToOriginalEdgesMapping)
    {
      LineSegment originalSegment = busLineSegmentToOriginalEdgesMapping[busLineSegment];
      // A segment that was never split maps to nothing and stands for itself.
      return originalSegment ?? busLineSegment;
    }

    /// <summary>
    /// Records the nodes in walk order, adding a node again on backtracking, so a tree yields a
    /// closed tour; the node just added is never added twice in a row.
    /// </summary>
    sealed class RingCollector : DepthFirstSearch
    {
      private readonly YList<Node> ring;
      internal Node lastNode;

      public RingCollector(YList<Node> ring)
      {
        this.ring = ring;
      }

      /// <summary>
      /// Called when backtracking to a <see cref="zaldaNia.Layout.Graph.Node"/>.
      /// </summary>
      /// <param name="node">The <see cref="zaldaNia.Layout.Graph.Node"/> traversed.</param>
      /// <param name="treeNumber">the number of the tree this node belongs to.</param>
      protected override void EnterNode(Node node, int treeNumber)
      {
        ring.Add(node);
        lastNode = node;
      }

      /// <summary>
      /// Called when visiting a new <see cref="zaldaNia.Layout.Graph.Node"/>.
      /// </summary>
      /// <param name="node">The newly visited <see cref="zaldaNia.Layout.Graph.Node"/>.</param>
      /// <param name="treeNumber">the number of the tree this node belongs to.</param>
      /// <param name="depthFirstIndex">The current index in depth-first-search order in the current tree.</param>
      protected override void FinishNode(Node node, int treeNumber, int depthFirstIndex)
      {
        if (lastNode != node)
        {
          ring.Add(node);
        }
        lastNode = node;
      }

      /// <summary>
      /// Called when an edge is traversed with a given start <see cref="zaldaNia.Layout.Graph.Node"/>.
      /// </summary>
      /// <param name="edge">The traversed <see cref="zaldaNia.Layout.Graph.Edge"/>.</param>
      /// <param name="fromNode">The <see cref="zaldaNia.Layout.Graph.Node"/> from which the edge was traversed.</param>
      protected override void LeaveEdge(Edge edge, Node fromNode)
      {
        Node otherNode = edge.Opposite(fromNode);
        if (lastNode != otherNode)
        {
          ring.Add(otherNode);
        }
        lastNode = otherNode;
      }
    }

    /// <summary>
    /// Works like RingCollector, but collects the walk from one start node of a polyline.
    /// </summary>
    sealed class ChainCollector : DepthFirstSearch
    {
      private readonly YList<Node> chain;
      internal Node lastNode;

      public ChainCollector(YList<Node> chain)
      {
        this.chain = chain;
      }

      /// <summary>
      /// Called when backtracking to a <see cref="zaldaNia.Layout.Graph.Node"/>.
      /// </summary>
      /// <param name="node">The <see cref="zaldaNia.Layout.Graph.Node"/> traversed.</param>
      /// <param name="treeNumber">the number of the tree this node belongs to.</param>
      protected override void EnterNode(Node node, int treeNumber)
      {
        chain.Add(node);
        lastNode = node;
      }

      /// <summary>
      /// Called when visiting a new <see cref="zaldaNia.Layout.Graph.Node"/>.
      /// </summary>
      /// <param name="node">The newly visited <see cref="zaldaNia.Layout.Graph.Node"/>.</param>
      /// <param name="treeNumber">the number of the tree this node belongs to.</param>
      /// <param name="depthFirstIndex">The current index in depth-first-search order in the current tree.</param>
      protected override void FinishNode(Node node, int treeNumber, int depthFirstIndex)
      {
        if (lastNode != node)
        {
          chain.Add(node);
        }
        lastNode = node;
      }

      /// <summary>
      /// Called when an edge is traversed with a given start <see cref="zaldaNia.Layout.Graph.Node"/>.
      /// </summary>
      /// <param name="edge">The traversed <see cref="zaldaNia.Layout.Graph.Edge"/>.</param>
      /// <param name="fromNode">The <see cref="zaldaNia.Layout.Graph.Node"/> from which the edge was traversed.</param>
      protected override void LeaveEdge(Edge edge, Node fromNode)
      {
        Node otherNode = edge.Opposite(fromNode);
        if (lastNode != otherNode)
        {
          chain.Add(otherNode);
        }
        lastNode = otherNode;
      }
    }

    sealed class IntersectionCollector : OverlapSweep.IOverlapHandler
    {
      private readonly Myk<LineSegment, YList<PointD>> intersectionPointsMap;
      private bool intersectionFound;

      internal IntersectionCollector(Myk<LineSegment, YList<PointD>> intersectionPointsMap)
      {
        this.intersectionPointsMap = intersectionPointsMap;
        intersectionFound = false;
      }

      public void OnOverlap(object one, object two)
      {
        LineSegment ls1 = (LineSegment)one;
        LineSegment ls2 = (LineSegment)two;
        PointD? intersection = LineSegment.GetIntersection(ls1, ls2, 1e-08);

        // Crossings are only expected between a horizontal and a vertical segment; two segments
        // with the same orientation count as an error.
        if (ls1.IsHorizontal(1e-08) == ls2.IsHorizontal(1e-08))
        {
          throw new InvalidOperationException("'Intersection' between segments of same orientation");
        }
        PointD? actualIntersection1 = null, actualIntersection2 = null;
        // When no proper intersection exists, an end of one segment may still lie on the line of
        // the other, a T-shaped touch. Only the segment that is touched in its interior gets a
        // split point; the touching segment needs none.
        if (!intersection.HasValue)
        {
          LineSegment vertical = ls1.IsVertical(1e-08) ? ls1 : ls2;
          LineSegment horizontal = vertical == ls1 ? ls2 : ls1;

          PointD s = horizontal.FirstEndPoint, t = horizontal.SecondEndPoint;
          double y = s.Y;
          PointD u = vertical.FirstEndPoint, v = vertical.SecondEndPoint;
          double x = u.X;
          // The vertical segment ends at the horizontal's height without sharing an end point with
          // it, so the horizontal segment is split there.
          if ((oWEQ(u.Y, y) && !TWEG(u, s) && !TWEG(u, t)) || (oWEQ(v.Y, y) && !TWEG(v, s) && !TWEG(v, t)))
          {
            if (vertical == ls1)
            {
              actualIntersection2 = new PointD(x, y);
            }
            else
            {
              actualIntersection1 = new PointD(x, y);
            }
          }
          else if ((oWEQ(s.X, x) && !TWEG(s, u) && !TWEG(s, v)) || (oWEQ(t.X, x) && !TWEG(t, u) && !TWEG(t, v)))
          {
            if (vertical == ls1)
            {
              actualIntersection1 = new PointD(x, y);
            }
            else
            {
              actualIntersection2 = new PointD(x, y);
            }
          }
        }
        else
        {
          // A real crossing splits both segments at the same point.
          actualIntersection1 = intersection;
          actualIntersection2 = intersection;
        }

        if (actualIntersection1.HasValue)
        {
          intersectionFound = true;
          if (!intersectionPointsMap.ContainsKey(ls1))
          {
            intersectionPointsMap[ls1] = new YList<PointD>();
          }
          intersectionPointsMap[ls1].Add(actualIntersection1.Value);
        }
        if (actualIntersection2.HasValue)
        {
          intersectionFound = true;
          if (!intersectionPointsMap.ContainsKey(ls2))
          {
            intersectionPointsMap[ls2] = new YList<PointD>();
          }
          intersectionPointsMap[ls2].Add(actualIntersection2.Value);
        }
      }

      internal bool HasIntersections()
      {
        return intersectionFound;
      }
    }

    sealed class GroupBounds : IPlaneObject
    {
      private readonly RectD bounds;

      internal GroupBounds(Node n)
      {
        this.bounds = n.Layout.Bounds;
      }

      public RectD Bounds
      {
        get
        {
          return bounds;
        }
      }
    }

    sealed class SegmentWrapper : IPlaneObject
    {
      private readonly LineSegment segment;
      private YList<PointD> intersections;

      internal SegmentWrapper(LineSegment linesegment)
      {
        segment = linesegment;
      }

      public RectD Bounds
      {
        get
        {
          return segment.Bounds;
        }
      }

      /// <summary>
      /// Returns the wrapped line segment.
      /// </summary>
      /// <returns>The line segment of this node wrapper.</returns>
      internal LineSegment GetSegment()
      {
        return segment;
      }

      /// <summary>
      /// Adds an intersection point if it is not null, no action otherwise.
      /// </summary>
      /// <param name="intersection">The intersection point which shall be added.</param>
      internal void AddIntersection(PointD? intersection)
      {
        if (intersection.HasValue)
        {
          if (intersections == null)
          {
            intersections = new YList<PointD>();
          }
          intersections.Add(intersection.Value);
        }
      }

      /// <summary>
      /// Returns the used <see cref="intersections"/> list.
      /// </summary>
      /// <returns>The used <see cref="intersections"/> list, or null if no intersection was added.</returns>
      internal YList<PointD> GetIntersections()
      {
        return intersections;
      }
    }

    sealed class GroupIntersectionCollector : OverlapSweep.IOverlapHandler
    {
      public void OnOverlap(object one, object two)
      {
        GroupBounds group = null;
        SegmentWrapper wrapper = null;
        if (one is GroupBounds && two is SegmentWrapper)
        {
          group = (GroupBounds)one;
          wrapper = (SegmentWrapper)two;
        }
        else if (one is SegmentWrapper && two is GroupBounds)
        {
          group = (GroupBounds)two;
          wrapper = (SegmentWrapper)one;
        }
        else
        {
          // Only pairs of a group and a segment are handled; pairs of two groups or two segments
          // are skipped.
          return;
        }
        RectD bounds = group.Bounds;
        LineSegment busStructureSegment = wrapper.GetSegment();

        LineSegment vertline, horzline;

        // A horizontal segment can only cross a group's left and right borders and a vertical one
        // only its top and bottom, so only those two borders are tested.
        if (busStructureSegment.IsHorizontal(1e-08))
        {
          vertline = new LineSegment(new PointD(bounds.X, bounds.Y), new PointD(bounds.X, bounds.Y + bounds.Height));
          wrapper.AddIntersection(LineSegment.GetIntersection(vertline, busStructureSegment, 1e-08));

          vertline = new LineSegment(new PointD(bounds.X + bounds.Width, bounds.Y), new PointD(bounds.X + bounds.Width, bounds.Y + bounds.Height));
          wrapper.AddIntersection(LineSegment.GetIntersection(vertline, busStructureSegment, 1e-08));
        }
        else
        {
          horzline = new LineSegment(new PointD(bounds.X, bounds.Y), new PointD(bounds.X + bounds.Width, bounds.Y));
          wrapper.AddIntersection(LineSegment.GetIntersection(horzline, busStructureSegment, 1e-08));

          horzline = new LineSegment(new PointD(bounds.X, bounds.Y + bounds.Height), new PointD(bounds.X + bounds.Width, bounds.Y + bounds.Height));
          wrapper.AddIntersection(LineSegment.GetIntersection(horzline, busStructureSegment, 1e-08));
        }
      }
    }

    sealed class PointComparer : System.Collections.Generic.IComparer<PointD>
    {
      private readonly LineSegment segment;

      public PointComparer(LineSegment linesegment)
      {
        this.segment = linesegment;
      }

      /// <summary>
      /// Orders points along the segment's direction from first to second end point, so the sort
      /// lines intersections up from its first end; a reversed segment reverses the order.
      /// </summary>
      public int Compare(PointD p1, PointD p2)
      {
        PointD one = p1, two = p2;

        if (segment.IsHorizontal(1e-08))
        {
          if (segment.FirstEndPoint.X < segment.SecondEndPoint.X)
          {
            return W3.IEnumerableExtensions.Compare(one.X, two.X);
          }
          else
          {
            return -1 * W3.IEnumerableExtensions.Compare(one.X, two.X);
          }
        }
        else
        {
          if (segment.FirstEndPoint.Y < segment.SecondEndPoint.Y)
          {
            return W3.IEnumerableExtensions.Compare(one.Y, two.Y);
          }
          else
          {
            return -1 * W3.IEnumerableExtensions.Compare(one.Y, two.Y);
          }
        }
      }
    }
  }
}
