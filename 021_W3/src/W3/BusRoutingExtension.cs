/*
 * Routes edges that share a bus so they run along a common backbone, and hooks into the path
 * search so that routing starts from the cells covered by bus nodes. The static side goes in
 * order: CreateBuses groups edges by BusDescriptor into BusStructure objects, PrepareBusRouting
 * computes a backbone and replaces each bus edge by connector edges to a bus node, and
 * ApplyBusRoutes joins the routed pieces back into one path per original edge. The instance side
 * is a PathSearchExtension. Initialize collects the partition cells of the hub segments, and each
 * path request then seeds its source cells and start entrances from them. FinalizeCurrentEdge
 * reattaches the routed edge to the bus node its path started from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
  sealed class BusRoutingExtension : PathSearchExtension
  {
    /// <summary>
    /// Null means there is no bus to route. Every override then returns early, and CleanUp puts it
    /// back to null.
    /// </summary>
    private BusStructure busStructure;
    /// <summary>
    /// Cells covered by hub bus nodes, listed once each in discovery order; these become the source
    /// cells of each path request.
    /// </summary>
    private List<PartitionCell> busSourceCells;
    /// <summary>
    /// Maps each cell in busSourceCells to the bus node whose cells first included it;
    /// FinalizeCurrentEdge reads it.
    /// </summary>
    private Myk<PartitionCell, Node> cellToBusNode;

    protected internal override void Initialize(PathSearchConfiguration configuration)
    {
      base.Initialize(configuration);
      // The returned BusStructure decides whether this extension takes part in routing at all.
      busStructure = configuration.GetLayoutDataProvider().GetExistingPorts();
      if (busStructure != null)
      {
        ObstacleRouterPartition partition = configuration.GetRouterPartition();
        busSourceCells = new List<PartitionCell>();
        cellToBusNode = new Myk<PartitionCell, Node>();
        // A cell shared by several hub nodes is kept only once and stays mapped to the first node
        // that reached it.
        System.Collections.Generic.HashSet<PartitionCell> visitedCells = new System.Collections.Generic.HashSet<PartitionCell>();
        foreach (BusEdgeSegment busNode in busStructure.dWEE())
        {
          // Only segments flagged by useAsHubSegment contribute source cells.
          if (busNode.useAsHubSegment())
          {
            foreach (PartitionCell cell in partition.JWSu(busNode.Corner))
            {
              if (visitedCells.Add(cell))
              {
                busSourceCells.Add(cell);
                cellToBusNode[cell] = busNode.Corner;
              }
            }
          }
        }
      }
    }

    protected internal override void InitializeCurrentPathRequest()
    {
      if (busStructure != null)
      {
        // Sources are rebuilt for every request, because which cells are usable depends on the
        // request's target.
        Context.ResetSourceCells();
        RoutingObstacle target = Context.CurrentRequest.Target;
        foreach (PartitionCell cell in busSourceCells)
        {
          // Cells that already hold the target obstacle are skipped, so the path does not start
          // inside its own target.
          if (!ContainsObstacle(cell, target))
          {
            Context.AddSourceCell(cell);
          }
        }
        // If every bus cell holds the target, all of them are added back, so the search still has
        // sources. An empty busSourceCells still leaves zero sources.
        if (Context.SourceCellCount() == 0)
        {
          foreach (PartitionCell cell in busSourceCells)
          {
            Context.AddSourceCell(cell);
          }
        }
      }
    }

    /// <summary>
    /// Adds one entrance for each border between a source cell and a neighbour that is not itself a
    /// source. The entrance starts at a point in the middle of the shared border, and its previous
    /// entrance is the source cell.
    /// </summary>
    protected internal override void AppendStartEntrances(IList<CellEntrance> entrances)
    {
      if (busStructure == null)
      {
        return;
      }
      for (int i = 0, count = Context.SourceCellCount(); i < count; i++)
      {
        PartitionCell sourceCell = Context.GetSourceCell(i);
        CellEntrance sourceEntrance = new CellEntrance(sourceCell);
        IList<PartitionCell> neighbors = Configuration.Partition.GetNeighbors(sourceCell);
        for (int j = 0; j < neighbors.Count; j++)
        {
          PartitionCell neighbor = neighbors[j];
          if (!Context.IsSourceCell(neighbor))
          {
            OrthogonalInterval commonInterval = PathSearchEngine.GetCommonBorder(sourceCell, neighbor);
            // Only borders whose length is 1, within 1e-6, produce an entrance. Longer or shorter
            // shared borders are ignored.
            if (System.Math.Abs(commonInterval.Range.Size - 1) < 0.000001)
            {
              // Example: a border from 10 to 11 gives the centre 10 + 1 × 0.5 = 10.5, and the
              // enter interval shrinks to the single point 10.5.
              double center = commonInterval.Minimum + commonInterval.Range.Size * 0.5;
              OrthogonalInterval enterInterval = new OrthogonalInterval(center, center, commonInterval.Location, commonInterval.Vertical);
              CellEntrance entrance = new CellEntrance(neighbor);
              entrance.PreviousEntrance = sourceEntrance;
              entrance.EnterInterval = enterInterval;
              entrance.EnterDirection = PathSearchEngine.GetEnterDirection(sourceEntrance, neighbor);
              entrances.Add(entrance);
            }
          }
        }
      }
    }

    /// <summary>
    /// Adds twice the current edge's bend cost when the entrance interval spans 1 unit, within
    /// 1e-6. Every other start entrance costs nothing, and so does every entrance when no bus is
    /// set.
    /// </summary>
    protected internal override double CalculateStartEntranceCost(CellEntrance entrance)
    {
      if (busStructure == null)
      {
        return 0;
      }
      if (System.Math.Abs(entrance.EnterInterval.Range.Size - 1) < 0.000001)
      {
        return Context.CurrentEdgeDescriptor.EdgeRouterCosts.BendCost*2;
      }
      return 0;
    }

    private bool ContainsObstacle(PartitionCell cell, RoutingObstacle obstacle)
    {
      return Configuration.Partition.GetObstacles(cell).Contains(obstacle);
    }

    /// <summary>
    /// Called after the current edge has been routed. It looks up which bus cell the path started
    /// in and moves the edge's source to that cell's bus node.
    /// </summary>
    protected internal override void FinalizeCurrentEdge()
    {
      if (busStructure != null)
      {
        LayoutGraph graph = Configuration.Graph;
        PartitionCell firstCell = Context.GetPathSearch().GetResult(Context.CurrentEdge).GetEntrance(0).Cell;
        // The lookup result is checked for null before use, so a first cell with no bus node
        // leaves the edge alone.
        Node busNode = cellToBusNode[firstCell];
        Edge edge = Context.CurrentEdge;
        // An edge that already starts at the bus node is not changed again. Otherwise its source
        // is replaced and its target is kept.
        if (busNode != null && !Object.ReferenceEquals(edge.Source, busNode))
        {
          graph.ChangeEdge(edge, busNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
        }
      }
    }

    protected internal override void CleanUp()
    {
      // Dropping all three references makes every override a no-op until Initialize runs again.
      busStructure = null;
      busSourceCells = null;
      cellToBusNode = null;
    }

    /// <summary>
    /// Fills busEdges with every edge for each BusDescriptor and returns each qualifying descriptor
    /// exactly once. A descriptor without bus points qualifies when its second edge shows up; one
    /// with bus points qualifies on its first edge. A lone edge without bus points therefore never
    /// forms a bus. Example: three edges of a descriptor without points give counts 1, 2 and 3, and
    /// the descriptor is added only at count 2. When no descriptor data is registered, the result
    /// is empty.
    /// </summary>
    static internal IList<BusDescriptor> CollectBusDescriptors(LayoutGraph graph, System.Collections.Generic.IDictionary<BusDescriptor, YList<Edge>> busEdges)
    {
      System.Collections.Generic.List<BusDescriptor> result = new System.Collections.Generic.List<BusDescriptor>();
      IMapper<Edge, BusDescriptor> descriptors = graph.Context.GetItemData<BusDescriptor>(zaldaNia.Layout.Router.EdgeRouter.BusDescriptorDataKey);
      if (descriptors == null)
      {
        return result;
      }
      foreach (Edge edge in graph.Edges)
      {
        BusDescriptor descriptor = descriptors[edge];
        if (descriptor != null)
        {
          if (!busEdges.ContainsKey(descriptor))
          {
            busEdges[descriptor] = new YList<Edge>();
          }
          YList<Edge> edges = busEdges[descriptor];
          edges.Add(edge);
          PointD[] busPoints = descriptor.BusPoints;
          bool hasBusPoints = busPoints != null && busPoints.Length > 0;
          if ((edges.Count == 2 && !hasBusPoints) || (edges.Count == 1 & hasBusPoints))
          {
            result.Add(descriptor);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Builds one BusStructure per descriptor that has at least one edge still to be routed. For
    /// descriptors with bus points, their descriptor mapping is removed. For descriptors with fixed
    /// edges, fixed edges disconnected from the main group can be dropped from the bus.
    /// </summary>
    static internal System.Collections.Generic.List<BusStructure> CreateBuses(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data)
    {
      Myk<BusDescriptor, YList<Edge>> busEdges = new Myk<BusDescriptor, YList<Edge>>();
      IList<BusDescriptor> descriptors = CollectBusDescriptors(graph, busEdges);
      System.Collections.Generic.List<BusStructure> buses = new System.Collections.Generic.List<BusStructure>(descriptors.Count);
      foreach (BusDescriptor descriptor in descriptors)
      {
        YList<Edge> edges = busEdges[descriptor];
        // IsHierarchicalEdge marks edges that are still to be routed. A bus whose edges are all
        // fixed is skipped entirely.
        if (HasEdgeToRoute(edges, data))
        {
          BusStructure bus;
          if (descriptor.BusPoints != null)
          {
            data.UnmapBusDescriptors(descriptor);
          }
          else if (HasFixedEdge(edges, data))
          {
            // Fixed edges that do not touch the largest overlapping group are taken out of the
            // edge list before the BusStructure is built.
            System.Collections.Generic.ISet<Edge> disconnected = FindDisconnectedEdges(graph, edges, data);
            if (!CollectionUtil.K7e(disconnected))
            {
              ICursor<Edge> cursor = edges.GetCursor();
              while (cursor.Ok)
              {
                Edge edge = cursor.Current;
                if (disconnected.Contains(edge))
                {
                  edges.RemoveAt(cursor);
                }
                cursor.Next();
              }
            }
          }
          bus = new BusStructure(edges, descriptor);
          buses.Add(bus);
        }
      }
      // Sorted by edge count in descending order, because the comparer swaps its arguments.
      // Example: buses with 3 and 5 edges end up in the order 5, 3.
      buses.Sort(CreateEdgeCountComparer());
      return buses;
    }

    private static IComparer<BusStructure> CreateEdgeCountComparer()
    {
      return W3.IEnumerableExtensions.CreateComparer<BusStructure>((bus1, bus2) =>
          {
            return W3.IEnumerableExtensions.Compare(bus2.TWAz().Count, bus1.TWAz().Count);
          });
    }

    /// <summary>
    /// Builds a structure graph with one node per fixed edge whose path is orthogonal, or
    /// octilinear and then orthogonalized, and links two nodes when any of their segments overlap.
    /// Fixed edges with any other path shape are returned right away. If the nodes form more than
    /// one connected component, every edge outside the largest component is also returned. Edges
    /// still to be routed are ignored unless data is null.
    /// </summary>
    private static System.Collections.Generic.ISet<Edge> FindDisconnectedEdges(LayoutGraph graph, YList<Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data)
    {
      YList<IPlaneObject> segments = new YList<IPlaneObject>();
      LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
      IMapper<Node, Edge> nodeToEdge = structureGraph.CreateNodeDataMap<Edge>();
      System.Collections.Generic.HashSet<Edge> result = new System.Collections.Generic.HashSet<Edge>();
      foreach (Edge edge in edges)
      {
        if (data == null || !data.IsHierarchicalEdge(edge))
        {
          PointD[] path;
          if (OrthogonalPathHelper.IsOrthogonalPath(edge, 0.000001))
          {
            path = GraphPathHelpers.GetPathPoints(edge);
          }
          else if (zaldaNia.Layout.Router.EdgeRouter.IsOctilinearEdge(edge, graph))
          {
            path = OrthogonalPathHelper.Orthogonalize(edge, OrthogonalSegmentUtil.Epsilon, null, null);
          }
          else
          {
            result.Add(edge);
            continue;
          }
          Node edgeNode = structureGraph.CreateNode();
          nodeToEdge[edgeNode] = edge;
          for (int i = 1; i < path.Length; i++)
          {
            LineSegment segment = new LineSegment(path[i - 1], path[i]);
            segments.Add(new SegmentOwner(segment, edgeNode));
          }
        }
      }
      OverlapSweep.ReportOverlaps(segments, new IntersectionHandler(structureGraph));
      YList<Node>[] components;
      // One component, or none, means all fixed paths touch, so only the non-orthogonal edges
      // found above are reported.
      components = W3.GraphConnectivity.FindConnectedComponents(structureGraph, null);
      if (components.Length <= 1)
      {
        return result;
      }
      int largestIndex = 0;
      for (int i = 1; i < components.Length; i++)
      {
        // The strict comparison keeps the first component on ties. Example: sizes 3, 1 and 3 keep
        // index 0 and report the edges of components 1 and 2.
        if (components[i].Count > components[largestIndex].Count)
        {
          largestIndex = i;
        }
      }
      for (int i = 0; i < components.Length; i++)
      {
        if (i != largestIndex)
        {
          foreach (Node node in components[i])
          {
            result.Add(nodeToEdge[node]);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// True when at least one edge is fixed, that is, not marked hierarchical.
    /// </summary>
    private static bool HasFixedEdge(YList<Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data)
    {
      foreach (Edge edge in edges)
      {
        if (!data.IsHierarchicalEdge(edge))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// True when at least one edge is marked hierarchical, meaning it still has to be routed.
    /// </summary>
    private static bool HasEdgeToRoute(YList<Edge> edges, zaldaNia.Layout.Internal.EdgeRoutingData data)
    {
      foreach (Edge edge in edges)
      {
        if (data.IsHierarchicalEdge(edge))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Cuts a fixed edge where it first enters a bus node, starting from each end, and replaces it
    /// by two fake edges. Each fake edge runs from the bus node that was hit to the original end
    /// node and keeps the original bends in between. Both new edges are registered under their
    /// GroupKey, so routed edges of the same group reuse them. The original is removed only after
    /// the target side has also been split.
    /// </summary>
    private static void SplitFixedEdge(Edge edge, LayoutGraph graph, BusStructure bus, zaldaNia.Layout.Internal.EdgeRoutingData data, IDictionary<GroupKey, Edge> groupEdges, IMapper<Edge, YList<Edge>> originalEdges)
    {
      // An edge that starts or ends inside a bus node is left unsplit.
      if (IsInsideBusNode(bus, edge.SourcePortLocation) || IsInsideBusNode(bus, edge.TargetPortLocation))
      {
        return;
      }
      YList<PointD> sourcePath = new YList<PointD>();
      // AddFirst builds the list in reverse, so it ends up running from the intersection point
      // back to the source port. That matches the fake edge's direction, from the bus node to
      // edge.Source.
      sourcePath.AddFirst(edge.SourcePortLocation);
      Intersection sourceIntersection = null;
      foreach (LineSegment segment in GraphPathHelpers.GetPathSegments(edge))
      {
        sourceIntersection = FindClosestIntersection(bus, segment);
        if (sourceIntersection == null)
        {
          sourcePath.AddFirst(segment.SecondEndPoint);
        }
        else
        {
          sourcePath.AddFirst(sourceIntersection.Point);
          break;
        }
      }
      // No bus node crosses the path, so the edge is kept whole and nothing is registered.
      if (sourceIntersection == null)
      {
        return;
      }
      Edge sourceEdge = data.AddFakeEdge(sourceIntersection.Node, edge.Source);
      GraphPathHelpers.SetPath(sourceEdge, sourcePath);
      data.sWwd(sourceEdge);
      data.SetHierarchicalEdge(sourceEdge, false);
      originalEdges[sourceEdge] = new YList<Edge>(edge);
      GroupKey sourceKey = new GroupKey(edge, data, bus.lWEU(), true);
      groupEdges[sourceKey] = sourceEdge;
      bus.eWEW(edge, sourceEdge, true);
      YList<PointD> targetPath = new YList<PointD>();
      targetPath.AddFirst(edge.TargetPortLocation);
      Intersection targetIntersection = null;
      // The same walk on the reversed point list, so the search starts from the target port.
      foreach (LineSegment segment in GraphPathHelpers.GetSegments(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Reverse(GraphPathHelpers.GetPathPoints(edge))))) {
        targetIntersection = FindClosestIntersection(bus, segment);
        if (targetIntersection == null) {
          targetPath.AddFirst(segment.SecondEndPoint);
        } else {
          targetPath.AddFirst(targetIntersection.Point);
          break;
        }
      }
      // If the target side finds no bus node, the source-side fake edge stays in place and the
      // original edge is not removed.
      if (targetIntersection != null)
      {
        Edge targetEdge = data.AddFakeEdge(targetIntersection.Node, edge.Target);
        GraphPathHelpers.SetPath(targetEdge, targetPath);
        data.sWwd(targetEdge);
        data.SetHierarchicalEdge(targetEdge, false);
        originalEdges[targetEdge] = new YList<Edge>(edge);
        GroupKey targetKey = new GroupKey(edge, data, bus.lWEU(), false);
        groupEdges[targetKey] = targetEdge;
        bus.eWEW(edge, targetEdge, false);
        graph.Remove(edge);
      }
    }

    /// <summary>
    /// True when the point lies within the layout bounds of any bus node of the bus.
    /// </summary>
    private static bool IsInsideBusNode(BusStructure bus, PointD point)
    {
      foreach (BusEdgeSegment busNode in bus.dWEE())
      {
        if (RectangleOps.Contains(busNode.Corner.Layout.Bounds, point))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns the bus node whose bounds the segment crosses nearest to the segment's first end
    /// point, or null if none is crossed. With equal distances, the node found earlier is kept.
    /// </summary>
    private static Intersection FindClosestIntersection(BusStructure bus, LineSegment segment)
    {
      Intersection closest = null;
      PointD start = segment.FirstEndPoint;
      foreach (BusEdgeSegment busNode in bus.dWEE())
      {
        PointD? intersectionPoint = zaldaNia.Geometry.OrientedRectangleExtensions.IntersectionPoint(new zaldaNia.Geometry.OrientedRectangle(busNode.Corner.Layout.Bounds), segment.FirstEndPoint, segment.SecondEndPoint, 0.000001);
        if (intersectionPoint != null)
        {
          double distance = zaldaNia.Geometry.PointD.Distance(start, intersectionPoint.Value);
          if (closest == null || closest.Distance > distance)
          {
            closest = new Intersection(busNode.Corner, intersectionPoint.Value, distance);
          }
        }
      }
      return closest;
    }

    /// <summary>
    /// Prepares one routing attempt for a bus. It returns false, and changes nothing, when the
    /// computed backbone matches one already tried. Otherwise it splits fixed edges at the bus and
    /// replaces each hierarchical edge by two grouped connector edges from the first bus node. It
    /// then gives those connectors edge descriptors derived from the edges they stand for, and
    /// returns true.
    /// </summary>
    static internal bool PrepareBusRouting(LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data, zaldaNia.Layout.Router.EdgeRouter router, BusStructure bus, double gridSpacing, YList<YList<LineSegment>> previousBackbones)
    {
      YList<LineSegment> backbone = CalculateBackbone(graph, bus, router, data, gridSpacing);
      if (ContainsSameSegments(previousBackbones, backbone))
      {
        return false;
      }
      // Recording the backbone before use is what lets a later call with the same backbone return
      // false.
      previousBackbones.Add(backbone);
      bus.hWE7(graph, backbone, data);
      System.Collections.Generic.IDictionary<GroupKey, Edge> groupEdges = new Myk<GroupKey, Edge>();
      IMapper<Edge, YList<Edge>> originalEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<Edge>>();
      // Connectors for routed edges all start at the first element of dWEE. The loop below
      // configures only the edges at this node.
      Node firstBusNode = CollectionUtil.CreateIterator(bus.dWEE()).Next().Corner;
      foreach (Edge fixedEdge in GetFixedEdges(bus, data, graph))
      {
        SplitFixedEdge(fixedEdge, graph, bus, data, groupEdges, originalEdges);
      }
      foreach (Edge edge in bus.TWAz())
      {
        if (data.IsHierarchicalEdge(edge))
        {
          ConnectToBusNode(data, bus, groupEdges, originalEdges, firstBusNode, edge, true);
          ConnectToBusNode(data, bus, groupEdges, originalEdges, firstBusNode, edge, false);
          // Each original is removed from the graph. ApplyBusRoutes later puts it back with the
          // combined path.
          graph.Remove(edge);
        }
      }
      foreach (Edge busEdge in firstBusNode.Edges)
      {
        YList<Edge> represented = originalEdges[busEdge];
        if (represented != null && represented.Count != 0)
        {
          // The copied descriptor of the first represented edge is the base. Intermediate points
          // and direct group content routing are cleared for the connector.
          EdgeRouterEdgeDescriptor descriptor = data.GetEdgeDescriptor(represented.First).CreateCopy();
          descriptor.IntermediateRoutingPoints = null;
          descriptor.DirectGroupContentEdgeRouting = false;
          double minimumLastSegmentLength = 0;
          foreach (Edge original in represented)
          {
            EdgeRouterEdgeDescriptor originalDescriptor = data.GetEdgeDescriptor(original);
            // The connector ends at the original's source when its target is that source, so the
            // original's first-segment minimum applies; otherwise its last-segment minimum does.
            // The maximum over all represented edges is kept. Example: minimums 5 and 8 give 8.
            if (Object.ReferenceEquals(busEdge.Target, original.Source))
            {
              minimumLastSegmentLength = System.Math.Max(minimumLastSegmentLength, originalDescriptor.MinimumFirstSegmentLength);
            }
            else
            {
              minimumLastSegmentLength = System.Math.Max(minimumLastSegmentLength, originalDescriptor.MinimumLastSegmentLength);
            }
          }
          descriptor.MinimumLastSegmentLength = minimumLastSegmentLength;
          // The connector's start at the bus node gets a fixed minimum of 3 and no node corner
          // distance.
          descriptor.MinimumFirstSegmentLength = 3;
          descriptor.MinimumNodeCornerDistance = 0;
          data.MapEdgeDescriptor(busEdge, descriptor);
          CopyPortCandidates(represented.First, busEdge, data);
        }
      }
      return true;
    }

    /// <summary>
    /// True when some earlier list has the same number of segments with identical end points in the
    /// same order. A segment with its ends swapped counts as different.
    /// </summary>
    private static bool ContainsSameSegments(YList<YList<LineSegment>> segmentLists, YList<LineSegment> segments)
    {
      foreach (YList<LineSegment> other in segmentLists)
      {
        if (other.Count == segments.Count)
        {
          bool same = true;
          ICursor<LineSegment> otherCursor = other.GetCursor();
          ICursor<LineSegment> cursor = segments.GetCursor();
          while (cursor.Ok)
          {
            LineSegment otherSegment = otherCursor.Current;
            LineSegment segment = cursor.Current;
            if (otherSegment.FirstEndPoint != segment.FirstEndPoint ||
              otherSegment.SecondEndPoint != segment.SecondEndPoint)
            {
              same = false;
              break;
            }
            cursor.Next();
            otherCursor.Next();
          }
          if (same)
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Finds or creates the connector edge for one end of a routed edge. Ends sharing a node and a
    /// group id share one connector. A new connector runs from the bus node to the end node, takes
    /// that end's port offset as its target offset, and is marked to be routed. Either way, the
    /// original is added to the connector's represented edges and handed to the bus through eWEW.
    /// </summary>
    private static void ConnectToBusNode(zaldaNia.Layout.Internal.EdgeRoutingData data, BusStructure bus, IDictionary<GroupKey, Edge> groupEdges, IMapper<Edge, YList<Edge>> originalEdges, Node busNode, Edge edge, bool atSource)
    {
      GroupKey key = new GroupKey(edge, data, bus.lWEU(), atSource);
      // A missing key yields null here; that case is handled below by creating the connector.
      Edge busEdge = groupEdges[key];
      if (busEdge == null)
      {
        Node endNode = atSource ? edge.Source : edge.Target;
        busEdge = data.AddFakeEdge(busNode, endNode);
        PointD portOffset = atSource ? edge.SourcePortOffset : edge.TargetPortOffset;
        busEdge.TargetPortOffset = portOffset;
        data.sWwd(busEdge);
        data.SetHierarchicalEdge(busEdge, true);
        groupEdges[key] = busEdge;
        originalEdges[busEdge] = new YList<Edge>();
      }
      bus.eWEW(edge, busEdge, atSource);
      originalEdges[busEdge].Add(edge);
    }

    /// <summary>
    /// Copies the original's port candidates for the end the connector attaches to. The source end
    /// is used when the connector's target is the original's source. Nothing is mapped when no
    /// candidates exist.
    /// </summary>
    private static void CopyPortCandidates(Edge original, Edge busEdge, zaldaNia.Layout.Internal.EdgeRoutingData data)
    {
      bool atSource = Object.ReferenceEquals(busEdge.Target, original.Source);
      System.Collections.Generic.IEnumerable<LayoutPortCandidate> candidates = data.GetPortCandidates(original, atSource);
      if (candidates != null)
      {
        data.MapPortCandidates(busEdge, candidates, false);
      }
    }

    /// <summary>
    /// Returns the bus backbone as segments. It comes from the points given by GWA4 when kWEX
    /// holds. Otherwise it is computed with the bus edges hidden and the bus nodes temporarily
    /// enlarged, which are both undone before returning. It throws InvalidOperationException when
    /// the result is null or empty.
    /// </summary>
    private static YList<LineSegment> CalculateBackbone(LayoutGraph graph, BusStructure bus, zaldaNia.Layout.Router.EdgeRouter router, zaldaNia.Layout.Internal.EdgeRoutingData data, double gridSpacing)
    {
      YList<LineSegment> backbone;
      if (bus.kWEX())
      {
        backbone = new YList<LineSegment>();
        foreach (LineSegment segment in GraphPathHelpers.GetSegments(bus.GWA4()))
        {
          backbone.Add(segment);
        }
      }
      else
      {
        LayoutGraphHider hider = new LayoutGraphHider(graph);
        hider.HideEdges(bus.TWAz());
        IMapper<Node, SizeD> originalSizes = EnlargeNodes(graph, bus, data, router.MinimumNodeToEdgeDistance);
        double minimumBackboneSegmentLength = bus.lWEU().MinimumBackboneSegmentLength;
        BusBackboneCalculator backboneCalculator = new BusBackboneCalculator(router, minimumBackboneSegmentLength, bus.eWEJ(), gridSpacing);
        YList<Edge> fixedEdges = GetFixedEdges(bus, data, graph);
        // Without fixed octilinear edges, the backbone is computed from scratch using the costs of
        // the first bus edge. With them, it is derived from the paths those fixed edges already
        // have.
        if (fixedEdges.Count == 0)
        {
          Edge firstEdge = bus.TWAz().First;
          EdgeRouterEdgeDescriptor descriptor= data.GetEdgeDescriptor(firstEdge);
          backbone = backboneCalculator.Calculate(graph, bus, descriptor.EdgeRouterCosts, originalSizes);
        }
        else
        {
          backbone = CalculateBackboneFromEdges(graph, fixedEdges, backboneCalculator);
        }
        // Sizes are restored before the edges are unhidden, so the graph leaves this method as it
        // entered.
        RestoreNodeSizes(graph, bus, originalSizes);
        hider.UnhideAll();
      }
      if (backbone == null || backbone.Count == 0)
      {
        throw new InvalidOperationException("No backbone/bus segments!");
      }
      return backbone;
    }

    /// <summary>
    /// Collects the bus edges that are fixed and octilinear, in bus edge order.
    /// </summary>
    private static YList<Edge> GetFixedEdges(BusStructure bus, zaldaNia.Layout.Internal.EdgeRoutingData data, LayoutGraph graph)
    {
      YList<Edge> result = new YList<Edge>();
      foreach (Edge edge in bus.TWAz())
      {
        if (!data.IsHierarchicalEdge(edge)
          && zaldaNia.Layout.Router.EdgeRouter.IsOctilinearEdge(edge, graph))
        {
          result.Add(edge);
        }
      }
      return result;
    }

    /// <summary>
    /// Orthogonalizes octilinear paths when needed and clips each path to its end nodes' bounds
    /// grown by 1. It merges the pieces into maximal segments and passes them to the backbone
    /// calculator.
    /// </summary>
    private static YList<LineSegment> CalculateBackboneFromEdges(LayoutGraph graph, YList<Edge> edges, BusBackboneCalculator backboneCalculator)
    {
      System.Collections.Generic.IList<PointD[]> paths = new System.Collections.Generic.List<PointD[]>();
      foreach (Edge edge in edges)
      {
        if (OrthogonalPathHelper.IsOrthogonalPath(edge, 0.000001))
        {
          RectD sourceBounds = GetEnlargedBounds(edge.Source);
          RectD targetBounds = GetEnlargedBounds(edge.Target);
          PointD[] clippedPath = LayoutGeometry.ClipPathToBoxes(GraphPathHelpers.GetPathPoints(edge), sourceBounds, targetBounds);
          paths.Add(clippedPath);
        }
        else if (zaldaNia.Layout.Router.EdgeRouter.IsOctilinearEdge(edge, graph))
        {
          PointD[] path = OrthogonalPathHelper.Orthogonalize(edge, OrthogonalSegmentUtil.Epsilon, null, null);
          RectD sourceBounds = GetEnlargedBounds(edge.Source);
          RectD targetBounds = GetEnlargedBounds(edge.Target);
          PointD[] clippedPath = LayoutGeometry.ClipPathToBoxes(path, sourceBounds, targetBounds);
          paths.Add(clippedPath);
        }
      }
      IList<LineSegment>[] segments = OrthogonalSegmentUtil.GetMaximalSegments(paths, 0);
      return backboneCalculator.calculateLabelPos(segments);
    }

    /// <summary>
    /// Grows the bounds by 1 on every side. Example: (10, 20, 30 × 40) becomes (9, 19, 32 × 42).
    /// </summary>
    private static RectD GetEnlargedBounds(Node node)
    {
      RectD bounds = node.Layout.Bounds;
      return new RectD(bounds.X - 1, bounds.Y - 1, bounds.Width + 2, bounds.Height + 2);
    }

    /// <summary>
    /// Puts back each bus node's stored size around its current centre, then frees the map. A null
    /// map means no node was enlarged.
    /// </summary>
    private static void RestoreNodeSizes(LayoutGraph graph, BusStructure bus, IMapper<Node, SizeD> originalSizes)
    {
      if (originalSizes != null)
      {
        foreach (Node node in bus.EWEd())
        {
          SizeD size = originalSizes[node];
          PointD center = node.Layout.Center;
          node.Layout.SetSize(size.Width, size.Height);
          node.Layout.SetCenter(center.X, center.Y);
        }
        graph.DisposeDataMap(originalSizes);
      }
    }

    /// <summary>
    /// Grows every bus node around its centre by twice the largest of the minimum node-to-edge
    /// distance and the bus edges' first and last minimum segment lengths, and stores the old
    /// sizes. Example: distance 5 and edge minimums 3 and 10 give 10, so a 30 × 20 node becomes 50
    /// × 40. It returns null when that amount is not positive.
    /// </summary>
    private static IMapper<Node, SizeD> EnlargeNodes(LayoutGraph graph, BusStructure bus, zaldaNia.Layout.Internal.EdgeRoutingData data, double minimumDistance)
    {
      double enlargement = minimumDistance;
      IMapper<Node, SizeD> originalSizes = graph.CreateNodeDataMap<SizeD>();
      foreach (Edge edge in bus.TWAz())
      {
        EdgeRouterEdgeDescriptor descriptor = data.GetEdgeDescriptor(edge);
        enlargement = System.Math.Max(enlargement, descriptor.MinimumFirstSegmentLength);
        enlargement = System.Math.Max(enlargement, descriptor.MinimumLastSegmentLength);
      }
      if (enlargement > 0)
      {
        foreach (Node node in bus.EWEd())
        {
          SizeD size = new SizeD(node.Layout.Width, node.Layout.Height);
          PointD center = node.Layout.Center;
          originalSizes[node] = size;
          node.Layout.SetSize(size.Width + enlargement*2, size.Height + enlargement*2);
          node.Layout.SetCenter(center.X, center.Y);
        }
        return originalSizes;
      }
      return null;
    }

    /// <summary>
    /// Turns the routed bus into final edge paths. It gets a node path through the bus for each
    /// routed edge, splices extra nodes into those paths, and joins each path with the edge's two
    /// connector paths. It puts removed edges back into the graph and finishes with bend cleanup.
    /// </summary>
    internal static void ApplyBusRoutes(LayoutGraph graph, BusStructure bus, zaldaNia.Layout.Internal.EdgeRoutingData data)
    {
      YList<Edge> busEdges = bus.TWAz();
      bus.AWEu(data);
      YList<Edge> additionalEdges = new YList<Edge>();
      IMapper<Edge, YList<Node>> edgePaths = graph.CreateEdgeDataMap<YList<Node>>();
      IMapper<Node, Edge> nodeToEdge = zaldaNia.Utils.Mappers.CreateMapper<Node, Edge>();
      foreach (Edge edge in busEdges)
      {
        if (data.IsHierarchicalEdge(edge))
        {
          // tWE3 also fills additionalEdges and nodeToEdge, which gWEO reads right below.
          YList<Node> path = bus.tWE3(edge, additionalEdges, nodeToEdge);
          edgePaths[edge] = path;
        }
      }
      System.Collections.Generic.IList<YList<Node>> insertions = bus.gWEO(additionalEdges, nodeToEdge);
      if (insertions != null)
      {
        foreach (YList<Node> insertion in insertions)
        {
          // The popped node is the anchor already present in some edge's path. The remaining nodes
          // are inserted after it in list order. Example: path [A, X, B] with anchor X and
          // remaining [n1, n2] becomes [A, X, n1, n2, B].
          Node anchor = insertion.Pop();
          Edge anchorEdge = nodeToEdge[anchor];
          YList<Node> path = edgePaths[anchorEdge];
          for (ListCell<Node> cell = path.FirstCell; cell != null; cell = cell.Next) {
            if (Object.ReferenceEquals(cell.Info, anchor)) {
              foreach (Node node in insertion) {
                // cell moves to each inserted node, so later nodes follow earlier ones instead of
                // going directly after the anchor.
                cell = path.InsertAfter(node, cell);
              }
              break;
            }
          }
        }
      }
      foreach (Edge edge in busEdges)
      {
        if (data.IsHierarchicalEdge(edge))
        {
          YList<Node> path = edgePaths[edge];
          Edge sourceEdge = bus.SWE2(edge, true);
          CombinePaths(edge, sourceEdge, bus.SWE2(edge, false), bus.lWE1(path));
        }
        // Edges removed in PrepareBusRouting are put back here. Fixed edges that were never
        // removed are not inserted twice.
        if (!graph.Contains(edge))
        {
          graph.Reinsert(edge);
        }
      }
      bus.aWEl(graph);
      bus.UWEg();
      RemoveStraightBends(graph, busEdges);
      graph.DisposeDataMap(edgePaths);
    }

    /// <summary>
    /// Runs the collinear-bend stage on the given edges only, by hiding every other edge.
    /// Self-loops with exactly two bends are also hidden, so their bends are left as they are. All
    /// hidden edges are restored afterwards.
    /// </summary>
    private static void RemoveStraightBends(LayoutGraph graph, YList<Edge> edges)
    {
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      hider.HideEdges(graph.Edges);
      hider.UnhideEdges(edges);
      foreach (Edge edge in edges)
      {
        if (edge.SelfLoop && edge.Bends.Count == 2)
        {
          hider.Hide(edge);
        }
      }
      new zaldaNia.Layout.RemoveCollinearBendsStage() { RemoveStraightOnly = true }.ApplyLayout(graph);
      hider.UnhideAll();
    }

    /// <summary>
    /// Joins connector path, bus path and connector path into one path for the edge. Each connector
    /// is reversed when needed, so the sequence runs from edge.Source to edge.Target. The point
    /// each connector shares with the bus path is dropped, so it is not duplicated.
    /// </summary>
    private static void CombinePaths(Edge edge, Edge sourceEdge, Edge targetEdge, YList<PointD> busPath)
    {
      YList<PointD> points = new YList<PointD>();
      YList<PointD> sourcePoints = GraphPathHelpers.GetPathList(sourceEdge);
      if (!Object.ReferenceEquals(sourceEdge.Source, edge.Source))
      {
        sourcePoints.Reverse();
      }
      sourcePoints.PopLast();
      points.AddAll(sourcePoints);
      points.AddAll(busPath);
      YList<PointD> targetPoints = GraphPathHelpers.GetPathList(targetEdge);
      if (!Object.ReferenceEquals(targetEdge.Target, edge.Target))
      {
        targetPoints.Reverse();
      }
      targetPoints.Pop();
      points.AddAll(targetPoints);
      // A three-point self-loop gets its middle point doubled. Example: s, m, t becomes s, m, m,
      // t.
      if (edge.SelfLoop && points.Count == 3)
      {
        ListCell<PointD> middleCell = points.GetCell(1);
        PointD middle = middleCell.Info;
        points.InsertAfter(middle, middleCell);
      }
      GraphPathHelpers.SetPath(edge, points);
    }

    /// <summary>
    /// Shared group id for ends without an explicit port group when the descriptor enables
    /// automatic grouping. All such ends at one node then share a connector.
    /// </summary>
    static readonly object DefaultEdgeGroupId = "DEFAULT_EDGE_GROUP_ID";
    /// <summary>
    /// Links one path segment to the structure-graph node of its edge. Bounds comes from the
    /// segment and is what OverlapSweep uses.
    /// </summary>
    private class SegmentOwner : IPlaneObject
    {
      readonly LineSegment segment;
      readonly Node node;

      internal SegmentOwner(LineSegment segment, Node node)
      {
        this.segment = segment;
        this.node = node;
      }

      public LineSegment Segment
      {
        get
        {
          return segment;
        }
      }

      public Node Node
      {
        get
        {
          return node;
        }
      }

      public RectD Bounds
      {
        get
        {
          return Segment.Bounds;
        }
      }
    }
    /// <summary>
    /// Key for sharing connector edges: the node at the chosen end, plus a group id. The id is the
    /// explicit port group id if one exists, else DefaultEdgeGroupId when automatic grouping is on.
    /// Otherwise it is a pair of the edge and the end, which matches only that same end of that
    /// same edge.
    /// </summary>
    class GroupKey
    {
      readonly Node node;
      readonly object groupId;

      internal GroupKey(Edge edge, zaldaNia.Layout.Internal.EdgeRoutingData data, BusDescriptor descriptor, bool atSource)
      {
        this.node = atSource ? edge.Source : edge.Target;
        object id = data.GetPortGroupId(edge, atSource);
        if (id != null)
        {
          this.groupId = id;
          return;
        }
        if (descriptor.AutomaticEdgeGrouping)
        {
          this.groupId = BusRoutingExtension.DefaultEdgeGroupId;
          return;
        }
        this.groupId = new zaldaNia.Layout.Grouping.Pair(edge, atSource);
      }

      /// <summary>
      /// Equal when both the node and the group id are equal, under their own Equals.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (Object.ReferenceEquals(this, obj))
        {
          return true;
        }
        if (obj == null || this.GetType() != obj.GetType())
        {
          return false;
        }
        GroupKey other = (GroupKey)obj;
        if (!node.Equals(other.node))
        {
          return false;
        }
        if (!groupId.Equals(other.groupId))
        {
          return false;
        }
        return true;
      }

      public override int GetHashCode()
      {
        // Combines the same two fields that Equals compares, so equal keys hash alike.
        return HashCode.Combine(node, groupId);
      }
    }
    /// <summary>
    /// Adds a structure-graph edge for every overlap between segments of different edges. Overlaps
    /// within one edge are ignored. Repeated overlaps may add parallel edges, which do not change
    /// the connected components.
    /// </summary>
    private sealed class IntersectionHandler : OverlapSweep.IOverlapHandler
    {
      private readonly LayoutGraph graph;

      public IntersectionHandler(LayoutGraph graph)
      {
        this.graph = graph;
      }

      public void OnOverlap(object first, object second)
      {
        SegmentOwner firstOwner = (SegmentOwner)first;
        SegmentOwner secondOwner = (SegmentOwner)second;
        if (!Object.ReferenceEquals(firstOwner.Node, secondOwner.Node))
        {
          graph.CreateEdge(firstOwner.Node, secondOwner.Node);
        }
      }
    }
    /// <summary>
    /// Holds the result of FindClosestIntersection: the bus node that was hit, the crossing point,
    /// and its distance from the segment's first end point.
    /// </summary>
    private sealed class Intersection
    {
      readonly double distance;
      readonly Node node;
      readonly PointD point;
      internal Intersection(Node node, PointD point, double distance)
      {
        this.node = node;
        this.point = point;
        this.distance = distance;
      }

      public double Distance
      {
        get
        {
          return distance;
        }
      }

      public Node Node
      {
        get
        {
          return node;
        }
      }

      public PointD Point
      {
        get
        {
          return point;
        }
      }
    }
  }
}
