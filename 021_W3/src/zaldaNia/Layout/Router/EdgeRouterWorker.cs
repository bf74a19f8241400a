/*
 * Computes lower bounds for a greedy cell-based path search by running a reverse shortest-path
 * search on a line graph that is built lazily before each path. Each partition cell the search
 * touches gets a wrapper with eight line nodes. Inner edges carry bend and length costs, and edges
 * between neighbor cells carry obstacle, node-distance and port costs. Per-edge cost fields are
 * patched in place when the cost set, the descriptor or the already routed paths change.
 * OnBeginPath must run first for each path: it applies cached changes, temporarily lowers costs
 * for the edge's own endpoints, labels and enclosing groups, searches from the target cells until
 * a source cell is settled, stores the distances in the cells and then restores the temporary
 * changes; GetLowerBound reads those distances, OnEndPath queues finished paths for the next
 * OnBeginPath, and OnEndLastPath drops the graph.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
  /// <summary>
  /// A helper that is optimized for greedy path search, as it is used by <see cref="EdgeRouter"/>.
  /// </summary>
  /// <remarks>
  /// This worker pre-computes the shortest path from target to source and uses the
  /// distance between a cell and the target as additional lower bound for the shortest
  /// path of the current search.
  /// <para>Preparations are performed in <see cref="OnBeginPath"/>.</para>
  /// </remarks>
  internal sealed class EdgeRouterWorker
  {
    /// <summary>
    /// Supplies the partition, graph, grouping and router settings used throughout the worker.
    /// </summary>
    private readonly PathSearchConfiguration myGreedySearchConfiguration;
    /// <summary>
    /// Cell partition whose neighbor and obstacle queries drive how the line graph grows and which
    /// costs its edges get.
    /// </summary>
    private readonly GraphPartition partition;
    // data caching
    private LineGraph lineGraph;
    /// <summary>
    /// Every cell that has received a wrapper, in creation order; cost updates and the distance
    /// write-back after each search iterate this list.
    /// </summary>
    private W3.FastArrayList<PartitionCell> cells;
    /// <summary>
    /// Maps a group node to the wrappers of cells whose cost-relevant obstacles are all group nodes
    /// and in which it is not the parent of another of those groups; rebuilt when obstacle crossing
    /// costs change.
    /// </summary>
    private IMapper<Node, W3.FastArrayList<object>> nodeToGroupInfoMapMapper;
    /// <summary>
    /// Nodes whose costs are ignored for the current path, namely group nodes whose bounds contain
    /// the source or target area; recreated per path.
    /// </summary>
    private HashSet<Node> modifiedObstacles;
    /// <summary>
    /// Maps a node label to the wrappers of the cells that hold its obstacle, so those cells can be
    /// reset when the label belongs to the current edge's endpoints.
    /// </summary>
    private HashMap<NodeLabel, W3.FastArrayList<LineCellWrapper>> nodeLabelToLineCellMap;
    /// <summary>
    /// Labels of the current edge's source and target; only created when node labels are
    /// considered.
    /// </summary>
    private HashSet<NodeLabel> finalPathNodeLabels;
    /// <summary>
    /// Wrappers whose nearby nodes are all ignored for the current path, so their node-distance
    /// costs are zeroed; recreated per path.
    /// </summary>
    private HashSet<LineCellWrapper> modifiedLineCellWrappers;
    /// <summary>
    /// Maps a node to the wrappers of cells it lies near; filled in CreateWrapper and read by
    /// BufferObstacleNodes.
    /// </summary>
    private IMapper<Node, W3.FastArrayList<object>> nodeToNearbyWrappersMapper;
    /// <summary>
    /// Entries whose node-distance cost was zeroed for this path; restored in the finally block of
    /// OnBeginPath.
    /// </summary>
    private W3.FastArrayList<PathSearchEntry> nodeDistanceResetEntries;
    /// <summary>
    /// Entries whose crossing cost was zeroed for this path; restored to their maximum crossing
    /// cost afterwards.
    /// </summary>
    private W3.FastArrayList<PathSearchEntry> crossingResetEntries;
    /// <summary>
    /// Entries that received a port violation cost for this path; set back to 0 afterwards.
    /// </summary>
    private W3.FastArrayList<PathSearchEntry> portViolationEntries;

    /// <summary>
    /// Results queued by OnEndPath and applied at the start of the next OnBeginPath, once the new
    /// cost set is known.
    /// </summary>
    private readonly YList<PathSearchResult> pathSearchResults;

    private PathSearchContext context;
    /// <summary>
    /// Cost set of the last prepared path; each Modify method compares the next path's set with it
    /// to decide which cached entry costs must be updated.
    /// </summary>
    private EdgeRouterCosts currentCosts;
    /// <summary>
    /// Descriptor of the last prepared path; a change of its minimum edge distance triggers
    /// ResetStartEntries.
    /// </summary>
    private EdgeRouterEdgeDescriptor currentDescriptor;
    /// <summary>
    /// Longest interval of the context; straight inner edge lengths are divided by it.
    /// </summary>
    private double maxIntervalSize;

    /// <summary>
    /// True only after a complete pre-routing for the current path; any early return or exception
    /// in OnBeginPath leaves it false, so GetLowerBound then yields 0.
    /// </summary>
    private bool canUseEdgeRouter;
    /// <summary>
    /// Cut-off of the search: the distance of the first settled source-cell node plus two bend
    /// costs; also the base bound for cells outside the settled region.
    /// </summary>
    private double targetViolation;
    /// <summary>
    /// Priority queue reused across searches; its capacity is raised to the graph's node count
    /// before each search and it is cleared afterwards.
    /// </summary>
    private readonly NodeHeap cellHeap = new NodeHeap(1);


    /// <summary>
    /// Creates a new worker for <see cref="EdgeRouter"/>.
    /// </summary>
    /// <param name="greedySearchConfiguration">the configuration for greedy path search</param>
    internal EdgeRouterWorker(PathSearchConfiguration greedySearchConfiguration)
    {
      // Only the configuration and partition are kept here; graph structures are built lazily by
      // Initialize on the first eligible path.
      this.myGreedySearchConfiguration = greedySearchConfiguration;
      this.partition = greedySearchConfiguration.GetPartition();
      pathSearchResults = new YList<PathSearchResult>();
    }

    /// <summary>
    /// Creates the data structures that are shared by all paths.
    /// </summary>
    private void Initialize()
    {
      // Initial capacity only, 30 percent of the partition's cells: 1000 cells give 300, and the
      // list grows when the search touches more.
      int mapSize = (int) (partition.Cells.Size() * 0.3);
      cells = new W3.FastArrayList<PartitionCell>(mapSize);
      lineGraph = new LineGraph();
      // Both node maps live on the configuration's graph and are disposed in OnEndLastPath; the
      // group map is also replaced when crossing costs change.
      nodeToGroupInfoMapMapper = myGreedySearchConfiguration.Graph.CreateNodeDataMap<W3.FastArrayList<object>>();
      nodeToNearbyWrappersMapper = myGreedySearchConfiguration.Graph.CreateNodeDataMap<W3.FastArrayList<object>>();
      nodeLabelToLineCellMap = new HashMap<NodeLabel, W3.FastArrayList<LineCellWrapper>>();
    }

    /// <summary>
    /// Connects the line nodes of two adjacent cells in both directions.
    /// </summary>
    /// <param name="sourceWrapper">the wrapper of the cell that is already expanded</param>
    /// <param name="targetWrapper">the wrapper of the adjacent cell</param>
    private void InitializeAdjacentCells(LineCellWrapper sourceWrapper, LineCellWrapper targetWrapper)
    {
      // Even-indexed line nodes (0 top, 2 right, 4 bottom, 6 left) are where the search enters a
      // cell, odd ones (1 top, 3 right, 5 bottom, 7 left) where it leaves. Each branch links the
      // odd node on the shared side of one cell to the even node on the facing side of the other,
      // once per direction.
      Direction direction = CellGeometry.GetDirection(sourceWrapper.LineCell, targetWrapper.LineCell);
      if (direction == Direction.Up)
      {
        // Neighbor above: its bottom exit 5 feeds the source cell's top entry 0, and the source's
        // top exit 1 feeds the neighbor's bottom entry 4.
        UpdateModifiedCostsFromNodeDataProvider(targetWrapper, 5, sourceWrapper, 0);
        UpdateModifiedCostsFromNodeDataProvider(sourceWrapper, 1, targetWrapper, 4);
        return;
      }
      if (direction == Direction.Down)
      {
        // Neighbor below: the mirror of the case above, with top and bottom swapped.
        UpdateModifiedCostsFromNodeDataProvider(targetWrapper, 1, sourceWrapper, 4);
        UpdateModifiedCostsFromNodeDataProvider(sourceWrapper, 5, targetWrapper, 0);
        return;
      }
      if (direction == Direction.Right)
      {
        // Neighbor to the right: its left exit 7 feeds the source's right entry 2, and the
        // source's right exit 3 feeds its left entry 6.
        UpdateModifiedCostsFromNodeDataProvider(targetWrapper, 7, sourceWrapper, 2);
        UpdateModifiedCostsFromNodeDataProvider(sourceWrapper, 3, targetWrapper, 6);
        return;
      }
      // Remaining direction, neighbor to the left: its right exit 3 feeds the source's left entry
      // 6, and the source's left exit 7 feeds its right entry 2.
      UpdateModifiedCostsFromNodeDataProvider(targetWrapper, 3, sourceWrapper, 6);
      UpdateModifiedCostsFromNodeDataProvider(sourceWrapper, 7, targetWrapper, 2);
    }

    /// <summary>
    /// Returns a lower bound for the remaining costs of a path that enters a cell at the given entrance.
    /// </summary>
    /// <param name="entrance">the cell entrance</param>
    /// <returns>the lower bound or 0 if no bound is available</returns>
    internal double GetLowerBound(CellEntrance entrance)
    {
      // Without a completed pre-routing for the current path, 0 is the only bound the worker
      // gives.
      if (!canUseEdgeRouter)
      {
        return 0;
      }
      Direction? enterDirection = entrance.EnterDirection;
      PartitionCell cell = entrance.Cell;
      // No wrapper means the pre-routing never reached this cell, so an estimate is derived from
      // the cell's obstacles instead.
      if (cell.WorkerData == null)
      {
        return ComputeLowerBound(cell);
      }
      // A wrapper without stored distances yields 0.
      if (cell.TargetDistances == null)
      {
        return 0;
      }
      // Distances were computed from the target backwards, so a path entering upward, through the
      // bottom, takes the distance of bottom exit node 5; likewise Down uses top node 1 and Right
      // uses left node 7.
      if (enterDirection == Direction.Up)
      {
        return cell.TargetDistances[5];
      }
      if (enterDirection == Direction.Down)
      {
        return cell.TargetDistances[1];
      }
      if (enterDirection == Direction.Right)
      {
        return cell.TargetDistances[7];
      }
      // Any other enter direction, including none, uses right exit node 3.
      return cell.TargetDistances[3];
    }

    /// <summary>
    /// Computes a lower bound for a cell that was not reached during pre-routing.
    /// </summary>
    private double ComputeLowerBound(PartitionCell cell)
    {
      // Starts from targetViolation and subtracts the larger of the cheapest qualifying crossing
      // cost and, when it applies, the node-distance cost. Example: targetViolation 50, cheapest
      // crossing 10 and node-distance cost 15 with a relevant nearby node give 35.
      double crossingCost = 0;
      double nodeCrossingCost = currentCosts.NodeCrossingCost;
      double nodeLabelCrossingCost = currentCosts.NodeLabelCrossingCost;
      double edgeLabelCrossingCost = currentCosts.EdgeLabelCrossingCost;
      double groupNodeCrossingCost = currentCosts.GroupNodeCrossingCost;
      PathSearchRequest request = context.CurrentRequest;
      object sourceData = request.Source.Data;
      object targetData = request.Target.Data;
      // The obstacles are only scanned when some obstacle crossing cost is positive; otherwise
      // crossingCost stays 0.
      if (nodeCrossingCost > 0 || nodeLabelCrossingCost > 0 || edgeLabelCrossingCost > 0 || groupNodeCrossingCost > 0)
      {
        double minCost = double.MaxValue;
        IList<RoutingObstacle> obstacles = partition.GetObstacles(cell);
        for (int i = 0; i < obstacles.Count; i++)
        {
          object owner = obstacles[i].Data;
          if (owner is Node node)
          {
            // Group nodes in modifiedObstacles contain the source or target and are not charged as
            // groups; a group node that fails this test is then checked against the plain node
            // cost.
            if (myGreedySearchConfiguration.Grouping.IsGroupNode(node) && groupNodeCrossingCost > 0
                && !modifiedObstacles.Contains(node))
            {
              minCost = Math.Min(minCost, groupNodeCrossingCost);
            }
            else if (nodeCrossingCost > 0 && sourceData != (object) node && targetData != (object) node)
            {
              // The request's own source and target nodes never count as crossed nodes.
              minCost = Math.Min(minCost, nodeCrossingCost);
            }
          }
          else if (nodeLabelCrossingCost > 0 && owner is NodeLabelObstacles.NodeLabelObstacle labelObstacle
                   && !finalPathNodeLabels.Contains(labelObstacle.GetNodeLabel()))
          {
            // Labels of the current edge's endpoints were skipped by the test above.
            minCost = Math.Min(minCost, nodeLabelCrossingCost);
          }
          else if (edgeLabelCrossingCost > 0 && owner is EdgeLabelObstacles.EdgeLabelObstacle)
          {
            minCost = Math.Min(minCost, edgeLabelCrossingCost);
          }
        }
        // If no obstacle qualified, the cell adds no crossing cost.
        if (minCost != double.MaxValue)
        {
          crossingCost = minCost;
        }
      }
      double nodeDistanceCost = currentCosts.MinimumNodeToEdgeDistanceCost;
      // The node-distance cost only matters when it would lower the bound more than the crossing
      // cost does.
      if (nodeDistanceCost > crossingCost && nodeDistanceCost > 0)
      {
        IList<Node> nodesInDistance = cell.GetNodesInNodeToEdgeDistance();
        if (nodesInDistance != null && !W3.CollectionUtil.IsEmpty(nodesInDistance))
        {
          for (int i = 0; i < nodesInDistance.Count; i++)
          {
            Node node = nodesInDistance[i];
            // One nearby node that is neither ignored nor the source or target is enough to apply
            // the node-distance cost.
            if (!modifiedObstacles.Contains(node) && (object) node != sourceData && (object) node != targetData)
            {
              return Math.Max(0, targetViolation - nodeDistanceCost);
            }
          }
        }
      }
      // Floored at 0, so costs above targetViolation never give a negative bound.
      return Math.Max(0, targetViolation - crossingCost);
    }

    /// <summary>
    /// Prepares the lower bounds for the path of the current request.
    /// </summary>
    /// <param name="context">the context of the current path search</param>
    internal void OnBeginPath(PathSearchContext context)
    {
      // Reset first so that every early return below leaves GetLowerBound at 0 for this path.
      this.context = context;
      this.canUseEdgeRouter = false;
      // This check and the ones after it skip pre-routing for unsuitable search setups, greedy
      // obstacles, identical or overlapping endpoints, same-obstacle requests and dummy endpoints.
      if (!context.GetPathSearch().CanUseBorderOnlyWorkers() || context.GetPathSearch().UsesNodeSearch())
      {
        return;
      }
      if (context.ContainsGreedyObstacles())
      {
        return;
      }
      PathSearchRequest csr = context.CurrentRequest;
      if (csr.Source == csr.Target)
      {
        // target and source are identical
        return;
      }
      if (csr.SameObstacleToBeIgnored())
      {
        return;
      }
      if (IsDummyEntry(csr.Source.Data) || IsDummyEntry(csr.Target.Data))
      {
        // source or target cell is a dummy
        return;
      }

      if (AreSourceAndTargetOverlapping(context))
      {
        // source and target cells overlap
        return;
      }
      // Created lazily on the first eligible path, and again after OnEndLastPath has cleared it.
      if (lineGraph == null)
      {
        Initialize();
      }
      // These locals shadow the fields, which still hold the previous path's values until they are
      // overwritten below; the Modify methods compare against those fields.
      EdgeRouterEdgeDescriptor currentDescriptor = context.CurrentRequest.Descriptor;
      EdgeRouterCosts currentCosts = currentDescriptor.EdgeRouterCosts;
      // A changed minimum edge distance invalidates every edge-distance flag, so they are
      // recomputed for all cached cells.
      if (!CanReuseComputation(currentDescriptor, this.currentDescriptor))
      {
        ResetStartEntries(currentDescriptor);
      }
      // Each Modify method checks its own group of costs against the previous set and patches only
      // the entry fields it owns.
      if (!CanReuseComputation(currentCosts, this.currentCosts))
      {
        ModifyEdgeCrossingCosts(currentCosts);
        ModifyObstacleCosts(currentCosts);
        ModifyBendCosts(currentCosts);
        ModifyPathCosts(currentCosts);
        ModifyEdgeDistanceCosts(currentCosts);
        // Passes false to AddCellCosts, so no per-path resets are made while the per-path lists
        // and sets still belong to the previous path.
        ModifyCrossingCosts(currentCosts);
      }
      // From here on the fields hold the new path's values, which UpdateCostsFromPath,
      // CreateWrapper and the search read.
      this.currentCosts = currentCosts;
      this.currentDescriptor = currentDescriptor;
      // Restore value for zeroed node-distance entries; UpdateModifiedCostsFromNodeDataProvider
      // assigns the same minimum to new entries.
      var minNodeToEdgeDistance = Math.Min(currentCosts.MinimumNodeToEdgeDistanceCost,
        currentCosts.MinimumGroupNodeToEdgeDistanceCost);
      maxIntervalSize = context.GetMaximumInterval();
      // Applies each path queued by OnEndPath with the current costs, so later edges pay for
      // crossing or crowding it.
      while (pathSearchResults.Size != 0)
      {
        UpdateCostsFromPath(pathSearchResults.Pop());
      }

      // Fresh per-path lists; everything recorded in them is undone in the finally block below.
      nodeDistanceResetEntries = new W3.FastArrayList<PathSearchEntry>();
      crossingResetEntries = new W3.FastArrayList<PathSearchEntry>();
      portViolationEntries = new W3.FastArrayList<PathSearchEntry>();
      double maxViol = currentCosts.PortViolationCost;
      modifiedLineCellWrappers = new HashSet<LineCellWrapper>();
      modifiedObstacles = new HashSet<Node>();
      // Labels of the edge's own endpoints must not block it, so cells that hold them get their
      // crossing costs reset.
      if (myGreedySearchConfiguration.EdgeRouter.ConsiderNodeLabels())
      {
        finalPathNodeLabels = new HashSet<NodeLabel>();
        // labels of source and target are not considered as obstacles
        BufferNodeLabelNodes(context.CurrentEdge.Source);
        BufferNodeLabelNodes(context.CurrentEdge.Target);
      }
      // include group nodes that contain source or target
      BufferGroupNodeNodes(context.CurrentRequest.Source.Bounds);
      // Group nodes whose bounds contain the source or target area are entered anyway, so their
      // costs are ignored for this path.
      BufferGroupNodeNodes(context.CurrentRequest.Target.Bounds);
      // Node-distance costs caused only by the edge's own endpoints are zeroed.
      BufferObstacleNodes(context.CurrentEdge.Source);
      BufferObstacleNodes(context.CurrentEdge.Target);
      W3.FastArrayList<PathSearchEntry> startEntries = new W3.FastArrayList<PathSearchEntry>();
      // Allowed target sides from the port candidates, or null if every side is allowed.
      bool[] sides = GetSourceSides(context);
      for (int i = 0; i < context.TargetCellCount(); ++i)
      {
        // Target cells may already have wrappers from earlier paths; otherwise they are created
        // now together with their inner edges and cost data.
        LineCellWrapper wrapper = GetWrapper(context.GetTargetCell(i)) ?? CreateWrapper(context.GetTargetCell(i));
        // A non-null StartSides also lets UpdateModifiedCostsFromNodeDataProvider re-apply port
        // costs to edges created next to this cell later.
        wrapper.StartSides = sides;  // mark them as target cells
        // Crossing costs inside a target cell are not charged.
        ResetNodeLabelViolations(wrapper);
        // The artificial start node feeds all four exit nodes of each target cell, so the search
        // starts from every target cell at once.
        startEntries.Add(lineGraph.ConnectToStart(wrapper.Nodes[1]));
        startEntries.Add(lineGraph.ConnectToStart(wrapper.Nodes[5]));
        startEntries.Add(lineGraph.ConnectToStart(wrapper.Nodes[7]));
        startEntries.Add(lineGraph.ConnectToStart(wrapper.Nodes[3]));
        // Exits on sides that the port candidates forbid get the port violation cost on their
        // outgoing edges.
        AddPortViolationEdges(portViolationEntries, wrapper, sides, maxViol);
      }
      for (int i = 0; i < context.SourceCellCount(); ++i)
      {
        var wrapper = GetWrapper(context.GetSourceCell(i)) ?? CreateWrapper(context.GetSourceCell(i));
        // Marks where the search may stop; the first settled node of such a cell fixes
        // targetViolation.
        wrapper.IsSourceCell = true; // mark as source cell
        ResetNodeLabelViolations(wrapper);
      }

      // Cleanup runs even if the search throws, so cached entries never keep this path's temporary
      // costs.
      try
      {
        // compute shortest paths
        TraverseFinalPath(lineGraph);
      }
      finally
      {
        // cleanup
        for (int i = 0; i < portViolationEntries.Size(); ++i)
        {
          // Port violations apply only to the current target and are removed from every entry that
          // received one.
          portViolationEntries.Get(i).PortViolationCost = 0;
        }
        for (int i = 0; i < context.SourceCellCount(); ++i)
        {
          // Source and target marks are cleared so the next path can set its own.
          GetWrapper(context.GetSourceCell(i)).IsSourceCell = false;
        }
        for (int i = 0; i < context.TargetCellCount(); ++i)
        {
          GetWrapper(context.GetTargetCell(i)).StartSides = null;
        }
        for (int i = 0; i < startEntries.Size(); ++i)
        {
          // Start edges are removed so the next path can connect its own target cells; the start
          // node itself stays.
          lineGraph.Graph.Remove(startEntries.Get(i).Edge);
        }
        for (int i = 0; i < nodeDistanceResetEntries.Size(); ++i)
        {
          // Zeroed node-distance entries get back the minimum distance cost of this path's cost
          // set.
          nodeDistanceResetEntries.Get(i).NodeDistanceCost = minNodeToEdgeDistance;
        }
        for (int i = 0; i < crossingResetEntries.Size(); ++i)
        {
          PathSearchEntry entry = crossingResetEntries.Get(i);
          // Crossing costs go back to the maximum recorded for each entry.
          entry.CrossingCost = entry.MaximumCrossingCost;
        }
      }
      // Reached only if TraverseFinalPath returned normally; it throws when no source cell was
      // reached.
      this.canUseEdgeRouter = true;
    }

    private static bool IsDummyEntry(object owner)
    {
      return owner is DummyNodes.DummyNode;
    }

    private void ModifyCrossingCosts(EdgeRouterCosts newCosts)
    {
      // Runs only when an obstacle crossing cost differs from the previous set; the per-cell
      // violations depend on which of these costs are positive, so all cached cells are
      // recomputed.
      if (!HasCrossingCosts(newCosts, currentCosts))
      {
        // these costs are cell-specific -> must be recalculated
        if (nodeToGroupInfoMapMapper != null)
        {
          // dispose the old mapper first to save memory
          myGreedySearchConfiguration.Graph.DisposeDataMap(nodeToGroupInfoMapMapper);
        }
        nodeToGroupInfoMapMapper = myGreedySearchConfiguration.Graph.CreateNodeDataMap<W3.FastArrayList<object>>();

        // The label index is rebuilt from scratch, as AddCellCosts registers each label again.
        nodeLabelToLineCellMap = new HashMap<NodeLabel, W3.FastArrayList<LineCellWrapper>>();

        for (int i = 0; i < cells.Size(); i++)
        {
          PartitionCell pc = cells.Get(i);
          // false: these cells are not new to this path, so no per-path resets are made here.
          AddCellCosts(pc, newCosts, false);
        }
      }
    }

    /// <summary>
    /// Adds the crossing costs of the obstacles in the specified cell to the line graph.
    /// </summary>
    private void AddCellCosts(PartitionCell cell, EdgeRouterCosts costs, bool cellExtraObstaclesOnly)
    {
      double nodeCrossingCost = costs.NodeCrossingCost, nodeLabelCrossingCost = costs.NodeLabelCrossingCost, edgeLabelCrossingCost = costs.EdgeLabelCrossingCost, groupNodeCrossingCost = costs.GroupNodeCrossingCost;

      LineCellWrapper wrapper = GetWrapper(cell);
      YList<Node> groupNodes = new YList<Node>();
      HashSet<object> obstacles = new HashSet<object>();
      // Ends as the smallest positive crossing cost among the cell's cost-relevant obstacles;
      // obstacles whose cost is 0 are not recorded. Example: a node costing 5 and an edge label
      // costing 2 give 2.
      double maxViolation = double.MaxValue;

      IList<RoutingObstacle> cellObstacles = partition.GetObstacles(cell);
      for (int i = 0; i < cellObstacles.Count; i++)
      {
        var owner = cellObstacles[i].Data;
        if (owner is Node nodeDP)
        {
          // A group node with a group cost of 0 is not recorded at all, not even as a plain node.
          bool isGroup = myGreedySearchConfiguration.Grouping.IsGroupNode(nodeDP);
          if (isGroup && groupNodeCrossingCost > 0)
          {
            groupNodes.Add(nodeDP);
            obstacles.Add(owner);
            maxViolation = Math.Min(maxViolation, groupNodeCrossingCost);
          }
          else if (!isGroup && nodeCrossingCost > 0)
          {
            obstacles.Add(owner);
            maxViolation = Math.Min(maxViolation, nodeCrossingCost);
          }
        }
        else if (nodeLabelCrossingCost > 0 && owner is NodeLabelObstacles.NodeLabelObstacle nlObjectProvider)
        {
          NodeLabel nodeLabel = nlObjectProvider.GetNodeLabel();
          // Registers the wrapper under the label and, for a cell new to this path, resets its
          // crossing costs when the label belongs to the current edge.
          GetOrCreateNodeLabelPartitionEntry(wrapper, nodeLabel, cellExtraObstaclesOnly);
          obstacles.Add(owner);
          maxViolation = Math.Min(maxViolation, nodeLabelCrossingCost);
        }
        else if (edgeLabelCrossingCost > 0 && owner is EdgeLabelObstacles.EdgeLabelObstacle)
        {
          obstacles.Add(owner);
          maxViolation = Math.Min(maxViolation, edgeLabelCrossingCost);
        }
      }


      if (obstacles.Count > 0)
      {
        // The violation is set on the inner edges into the cell's exit nodes; a cell with no
        // recorded obstacles gets 0 below.
        wrapper.CrossingCostViolation = maxViolation;
        AddGroupNodePCInfo(wrapper, maxViolation);
        // all obstacles are group nodes
        if (obstacles.Count == groupNodes.Count)
        {
          // Only cells whose obstacles are all group nodes are indexed by group, so
          // BufferGroupNodeNodes can reset them when that group contains an endpoint.
          AddLocalGroupNodePCInfo(wrapper, groupNodes, cellExtraObstaclesOnly);
        }
      }
      else
      {
        wrapper.CrossingCostViolation = 0;
      }
      // Replaced even when empty, because HasObstacles and HasSameObstacles read this set.
      wrapper.CostRelevantObstacles = obstacles;
    }

    private void ModifyPathCosts(EdgeRouterCosts newCosts)
    {
      // Only straight inner edges carry length, and they are recomputed with the new factor.
      if (newCosts.EdgeLengthCost != currentCosts.EdgeLengthCost)
      {
        // edge length costs have changed: adjust edge length costs per cell
        double newEdgeLength = newCosts.EdgeLengthCost;
        foreach (Edge edge in lineGraph.Graph.Edges)
        {
          PathSearchEntry entry = LineGraph.GetEntry(edge);
          if (entry.IsLengthEntry)
          {
            LineNode node = LineGraph.GetLineNode(edge.Source);
            LineCellWrapper wrapper = node.Wrapper;
            // Straight edges leaving the right or left entry (nodes 2, 6) span the width, those
            // leaving top or bottom (0, 4) the height. Example: width 40, maxIntervalSize 80 and
            // factor 3 give 1.5.
            double length = (wrapper.LineNodes[2] == node || wrapper.LineNodes[6] == node
              ? wrapper.LineCell.Width
              : wrapper.LineCell.Height) / maxIntervalSize;
            entry.LengthCost = length * newEdgeLength;
          }
        }
      }
    }

    private void ModifyBendCosts(EdgeRouterCosts newCosts)
    {
      // Every entry stores its bend count, so its cost becomes count times the new bend cost;
      // entries without bends keep count 0 and cost 0.
      if (newCosts.BendCost != currentCosts.BendCost)
      {
        double newBLC = newCosts.BendCost;
        foreach (Edge edge in lineGraph.Graph.Edges)
        {
          PathSearchEntry entry = LineGraph.GetEntry(edge);
          entry.BendCost = entry.BendCount * newBLC;
        }
      }
    }

    private void ModifyObstacleCosts(EdgeRouterCosts newCosts)
    {
      // these costs are global -> no recalculation needed
      if (newCosts.MinimumNodeToEdgeDistanceCost != currentCosts.MinimumNodeToEdgeDistanceCost
          || newCosts.MinimumGroupNodeToEdgeDistanceCost != currentCosts.MinimumGroupNodeToEdgeDistanceCost)
      {
        // Only entries flagged as node-distance constrained are updated, and they receive the
        // plain node-to-edge distance cost.
        var nodeToEdgeDistanceCrossingCost = newCosts.MinimumNodeToEdgeDistanceCost;
        foreach (Edge edge in lineGraph.Graph.Edges)
        {
          PathSearchEntry entry = LineGraph.GetEntry(edge);
          if (entry.IsNodeDistanceConstrained)
          {
            entry.NodeDistanceCost = nodeToEdgeDistanceCrossingCost;
          }
        }
      }
    }

    private void ResetStartEntries(EdgeRouterEdgeDescriptor newDescriptor)
    {
      // Clears every edge-distance flag and cost, then flags the crowded sides of each cached cell
      // again using the new descriptor's minimum distance.
      foreach (Edge edge in lineGraph.Graph.Edges)
      {
        PathSearchEntry entry = LineGraph.GetEntry(edge);
        if (entry.IsEdgeDistanceConstrained)
        {
          entry.IsEdgeDistanceConstrained = false;
          entry.EdgeDistanceCost = 0;
        }
      }

      for (int i = 0; i < cells.Size(); ++i)
      {
        var pc = cells.Get(i);
        LineCellWrapper c = GetWrapper(pc);
        AddOutEdgeSpreadEntry(pc, c, newDescriptor.MinimumEdgeDistance, currentCosts.MinimumEdgeDistanceCost);
      }
    }

    private void ModifyEdgeDistanceCosts(EdgeRouterCosts newCosts)
    {
      // Only entries flagged as edge-distance constrained take the new cost.
      if (newCosts.MinimumEdgeDistanceCost != currentCosts.MinimumEdgeDistanceCost)
      {
        double newCost = newCosts.MinimumEdgeDistanceCost;
        foreach (Edge edge in lineGraph.Graph.Edges)
        {
          PathSearchEntry entry = LineGraph.GetEntry(edge);
          if (entry.IsEdgeDistanceConstrained)
          {
            entry.EdgeDistanceCost = newCost;
          }
        }
      }
    }

    private void ModifyEdgeCrossingCosts(EdgeRouterCosts newCosts)
    {
      // An entry's edge crossing cost is its stored count of routed edges times the combined
      // crossing cost, so a change in that cost rescales every entry.
      if (TotalCrossingCost(newCosts) != TotalCrossingCost(currentCosts))
      {
        double newNCC = TotalCrossingCost(newCosts);

        foreach (Edge edge in lineGraph.Graph.Edges)
        {
          PathSearchEntry entry = LineGraph.GetEntry(edge);
          entry.EdgeCrossingCost = newNCC * entry.EdgeCount;
        }
      }
    }

    private static double TotalCrossingCost(EdgeRouterCosts costs)
    {
      // Takes the cheapest of the three edge crossing costs, which is at most each of them.
      // Example: 5, 2 and 8 give 2.
      return Math.Min(Math.Min(costs.EdgeCrossingCost, costs.AdjacentEdgeCrossingCost), costs.SelfCrossingCost);
    }

    /// <summary>
    /// Registers the labels of the given node and ignores the crossing costs of the cells they occupy.
    /// </summary>
    /// <param name="node">the node whose labels are registered</param>
    private void BufferNodeLabelNodes(Node node)
    {
      foreach (NodeLabel label in node.Labels)
      {
        // Recorded so that cells wrapped later also reset their costs for this label in
        // GetOrCreateNodeLabelPartitionEntry.
        finalPathNodeLabels.Add(label);
        // Lists only the wrappers registered so far; a null list is skipped.
        var containingWrappers = nodeLabelToLineCellMap[label];
        if (containingWrappers != null)
        {
          for (int i = 0; i < containingWrappers.Size(); ++i)
          {
            var wrapper = containingWrappers.Get(i);
            ResetNodeLabelViolations(wrapper);
          }
        }
      }
    }

    /// <summary>
    /// Ignores the crossing costs for all edges that enter the border nodes of the given cell.
    /// </summary>
    /// <param name="wrapper">the wrapper</param>
    private void ResetNodeLabelViolations(LineCellWrapper wrapper)
    {
      // Zeroes crossing costs on the inner edges leading to the four exit nodes and records the
      // affected entries for restore.
      Node[] nodes = wrapper.Nodes;
      ResetNodeLabelViolationsOfNode(nodes[1]);
      ResetNodeLabelViolationsOfNode(nodes[5]);
      ResetNodeLabelViolationsOfNode(nodes[7]);
      ResetNodeLabelViolationsOfNode(nodes[3]);
      // The flag lets TraverseDependentEdges repeat the reset for edges added later, and it stops
      // BufferObstacleCosts from charging the cell's violation.
      wrapper.CrossingCostsReset = true;
    }

    private void ResetNodeLabelViolationsOfNode(Node node)
    {
      // Only entries with a positive maximum are zeroed and listed; an entry may be listed more
      // than once, and restoring it again copies the same maximum.
      for (Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
      {
        PathSearchEntry entry = LineGraph.GetEntry(edge);
        if (entry.MaximumCrossingCost > 0)
        {
          entry.CrossingCost = 0;
          crossingResetEntries.Add(entry);
        }
      }
    }

    /// <summary>
    /// Sets the crossing costs for all edges that enter the border nodes of the given cell.
    /// </summary>
    /// <param name="wrapper">the wrapper</param>
    /// <param name="violation">the crossing costs</param>
    private void AddGroupNodePCInfo(LineCellWrapper wrapper, double violation)
    {
      Node[] nodes = wrapper.Nodes;
      AddGroupNodePCInfoForNode(nodes[1], violation);
      AddGroupNodePCInfoForNode(nodes[5], violation);
      AddGroupNodePCInfoForNode(nodes[7], violation);
      AddGroupNodePCInfoForNode(nodes[3], violation);
    }

    private void AddGroupNodePCInfoForNode(Node node, double violation)
    {
      // Sets both the current and the maximum crossing cost, because resets zero only the current
      // value and restore copies the maximum back.
      for (Edge edge2 = node.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
      {
        PathSearchEntry entry2 = LineGraph.GetEntry(edge2);
        entry2.MaximumCrossingCost = violation;
        entry2.CrossingCost = violation;
      }
    }

    /// <summary>
    /// Registers the group nodes that contain the given area and ignores their costs.
    /// </summary>
    /// <param name="area">the area</param>
    private void BufferGroupNodeNodes(RectD area)
    {
      // Candidates come from cells intersecting the area, and only groups whose bounds fully
      // contain the area are ignored.
      IIterator<Node> bl = Iterators.Create(GetGroupNodes(area));
      while (bl.HasNext)
      {
        var node = bl.Next();
        if (RectUtil.Contains(node.Layout.Bounds, area))
        {
          // Added before BufferObstacleNodes, so the group already counts as ignored when it
          // decides whether a nearby cell is affected only by ignored nodes.
          modifiedObstacles.Add(node);
          var nodeToCellWrapperList = nodeToGroupInfoMapMapper[node];
          if (nodeToCellWrapperList != null)
          {
            for (int i0 = 0; i0 < nodeToCellWrapperList.Size(); ++i0)
            {
              var wrapper = (LineCellWrapper) nodeToCellWrapperList.Get(i0);
              ResetNodeLabelViolations(wrapper);
            }
          }
          BufferObstacleNodes(node);
        }
      }
    }

    /// <summary>
    /// Returns the group nodes that intersect the cells which intersect the given area.
    /// </summary>
    private HashSet<Node> GetGroupNodes(RectD area)
    {
      IList<PartitionCell> intersectingCells = partition.GetIntersectingCells(area);
      // A set, so a group intersecting several cells is listed once.
      HashSet<Node> groupNodes = new HashSet<Node>();
      LayoutGraphGrouping grouping = myGreedySearchConfiguration.Grouping;
      for (int i = 0; i < intersectingCells.Count; i++)
      {
        IList<Node> nodes = intersectingCells[i].GetIntersectingNodes();
        for (int j = 0; j < nodes.Count; j++)
        {
          Node node = nodes[j];
          if (grouping.IsGroupNode(node))
          {
            groupNodes.Add(node);
          }
        }
      }
      return groupNodes;
    }

    /// <summary>
    /// Ignores the node distance costs of the cells near the given node if all their nearby nodes are ignored.
    /// </summary>
    /// <param name="node">the node</param>
    private void BufferObstacleNodes(Node node)
    {
      var wrappersList = nodeToNearbyWrappersMapper[node];
      if (wrappersList != null)
      {
        for (int i = 0; i < wrappersList.Size(); ++i)
        {
          var wrapper = (LineCellWrapper) wrappersList.Get(i);
          // Wrappers already marked are skipped so their entries are not zeroed twice.
          if (!modifiedLineCellWrappers.Contains(wrapper))
          {
            HashSet<Node> nodes = wrapper.GetNodesInDistance();
            bool isIntersectedByRoot = true;
            // With a single nearby node, that node is the one passed in, which callers treat as
            // ignored, so only larger sets need the check.
            if (nodes.Count > 1)
            {
              object srcDataNode = context.CurrentRequest.Source.Data;
              object tarDataNode = context.CurrentRequest.Target.Data;
              IIterator<Node> iterator = Iterators.Create(nodes);
              while (iterator.HasNext)
              {
                var containedNode = iterator.Next();
                // One nearby node that is neither ignored nor an endpoint of the request keeps the
                // cell's node-distance costs.
                if (!modifiedObstacles.Contains(containedNode)
                    && srcDataNode != (object) containedNode && tarDataNode != (object) containedNode)
                {
                  isIntersectedByRoot = false;
                  break;
                }
              }
            }

            if (isIntersectedByRoot)
            {
              // all nearby nodes belong to source, target or their enclosing group nodes
              AddIndividualEdgePCInfo(wrapper);
              modifiedLineCellWrappers.Add(wrapper);
            }
          }
        }
      }
    }

    private void AddIndividualEdgePCInfo(LineCellWrapper wrapper)
    {
      Node[] nodes = wrapper.Nodes;
      AddIndividualEdgePCInfoForAdjacencyCells(nodes[1]);
      AddIndividualEdgePCInfoForAdjacencyCells(nodes[5]);
      AddIndividualEdgePCInfoForAdjacencyCells(nodes[7]);
      AddIndividualEdgePCInfoForAdjacencyCells(nodes[3]);
    }

    private void AddIndividualEdgePCInfoForAdjacencyCells(Node node)
    {
      // Only entries flagged as node-distance constrained are zeroed, and each is recorded for
      // restore.
      for (Edge edge2 = node.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
      {
        PathSearchEntry e = LineGraph.GetEntry(edge2);
        if (e.IsNodeDistanceConstrained)
        {
          e.NodeDistanceCost = 0;
          nodeDistanceResetEntries.Add(e);
        }
      }
    }

    /// <summary>
    /// Creates the wrapper and the line nodes for the given cell.
    /// </summary>
    private LineCellWrapper CreateWrapper(PartitionCell cell)
    {
      // The wrapper constructor adds eight nodes to the line graph; each LineNode then gets its
      // back reference, which the search needs to reach the cell.
      LineCellWrapper wrapper = new LineCellWrapper(cell, lineGraph);
      for (int i = 0; i < wrapper.Nodes.Length; i++)
      {
        wrapper.LineNodes[i].Wrapper = wrapper;
      }
      // WorkerData must be set before AddCellCosts, which looks the wrapper up through GetWrapper.
      cell.WorkerData = wrapper;
      // true: the cell is new to this path, so label and group resets for the current endpoints
      // apply at once.
      AddCellCosts(cell, currentCosts, true);
      // Inner edges use the cost set and interval of the current path.
      wrapper.CreateInnerEdges(currentCosts, maxIntervalSize);
      cells.Add(cell);
      // Counts edges already routed through the cell so that crossing them is charged.
      AddOutEdgeSpreadInfo(cell, wrapper, TotalCrossingCost(currentCosts));
      IList<Node> nodesInDistance = cell.GetNodesInNodeToEdgeDistance();
      // Registers the wrapper with every nearby node and, if all of them are ignored for this
      // path, marks it so its node-distance costs are zeroed.
      if (nodesInDistance != null && !W3.CollectionUtil.IsEmpty(nodesInDistance))
      {
        wrapper.HasNodesInDistance = true;
        bool allIgnored = true;
        object sourceData = context.CurrentRequest.Source.Data;
        object targetData = context.CurrentRequest.Target.Data;
        for (int i = 0; i < nodesInDistance.Count; i++)
        {
          Node node = nodesInDistance[i];
          W3.FastArrayList<object> wrappers = nodeToNearbyWrappersMapper[node];
          if (wrappers == null)
          {
            wrappers = new W3.FastArrayList<object>();
            nodeToNearbyWrappersMapper[node] = wrappers;
          }
          wrappers.Add(wrapper);
          if (!modifiedObstacles.Contains(node) && (object) node != sourceData && (object) node != targetData)
          {
            allIgnored = false;
          }
        }
        if (allIgnored)
        {
          modifiedLineCellWrappers.Add(wrapper);
        }
      }
      return wrapper;
    }

    /// <summary>
    /// Sets the edge crossing costs for the edges that traverse the given cell.
    /// </summary>
    private void AddOutEdgeSpreadInfo(PartitionCell cell, LineCellWrapper wrapper, double edgeCrossingCost)
    {
      // Recounts from scratch on every call, so it can run again for a cell after new paths were
      // routed through it.
      YList<EdgeCellInfo> origEntries = cell.GetCellInfo().GetEdgeCellInfos();
      if (origEntries != null && origEntries.Size != 0) // at least 1 edge
      {
        // Only the four straight inner edges receive counts, and each count is reset to 0 before
        // counting.
        PathSearchEntry entry63 = wrapper.GetEntry(6, 3);
        entry63.EdgeCount = 0;
        PathSearchEntry entry27 = wrapper.GetEntry(2, 7);
        entry27.EdgeCount = 0;
        PathSearchEntry entry05 = wrapper.GetEntry(0, 5);
        entry05.EdgeCount = 0;
        PathSearchEntry entry41 = wrapper.GetEntry(4, 1);
        entry41.EdgeCount = 0;

        for (ListCell<EdgeCellInfo> ec = origEntries.FirstCell; ec != null; ec = ec.Next)
        {
          EdgeCellInfo ei = ec.Info;
          RoutingType type = ei.Type;
          // Only edge infos of type StraightBending or None are counted; a horizontal exit
          // direction adds to both horizontal straight edges, any other exit direction to both
          // vertical ones.
          if (type == RoutingType.StraightBending || type == RoutingType.None)
          {
            if (Directions.IsHorizontal(ei.ExitDirection.Value))
            {
              entry63.EdgeCount++;
              entry27.EdgeCount++;
            }
            else
            {
              entry05.EdgeCount++;
              entry41.EdgeCount++;
            }
          }
        }
        // Example: two horizontal edges and crossing cost 3 give both horizontal entries a cost of
        // 6.
        entry63.EdgeCrossingCost = entry63.EdgeCount * edgeCrossingCost;
        entry27.EdgeCrossingCost = entry27.EdgeCount * edgeCrossingCost;
        entry05.EdgeCrossingCost = entry05.EdgeCount * edgeCrossingCost;
        entry41.EdgeCrossingCost = entry41.EdgeCount * edgeCrossingCost;
      }
    }

    /// <summary>
    /// Registers the wrapper with the given node label.
    /// </summary>
    /// <param name="lineCellWapper">the wrapper of the cell that contains the label</param>
    /// <param name="nodeLabel">the node label</param>
    /// <param name="cellExtraObstaclesOnly">whether the wrapper is created for the current path</param>
    private void GetOrCreateNodeLabelPartitionEntry(LineCellWrapper lineCellWapper, NodeLabel nodeLabel, bool cellExtraObstaclesOnly)
    {
      // Only for cells new to this path; cells that were already cached got their reset through
      // BufferNodeLabelNodes.
      if (cellExtraObstaclesOnly && finalPathNodeLabels.Contains(nodeLabel))
      {
        ResetNodeLabelViolations(lineCellWapper);
      }
      // add this wrapper to the list of wrappers for this nodeLabel
      W3.FastArrayList<LineCellWrapper> containingWrappers = nodeLabelToLineCellMap[nodeLabel];
      if (containingWrappers == null)
      {
        containingWrappers = new W3.FastArrayList<LineCellWrapper>();
        nodeLabelToLineCellMap[nodeLabel] = containingWrappers;
      }
      containingWrappers.Add(lineCellWapper);
    }

    /// <summary>
    /// Registers the wrapper with the innermost of the given group nodes.
    /// </summary>
    private void AddLocalGroupNodePCInfo(LineCellWrapper lineCellWrapper, YList<Node> groupNodes, bool cellExtraObstaclesOnly)
    {
      LayoutGraphGrouping grouping = myGreedySearchConfiguration.Grouping;
      // Collects the parents of all listed groups; a group that is the parent of another listed
      // group is not indexed. Example: group A nested in group B indexes only A.
      var parentGroupSet = new HashSet<Node>();
      foreach (Node groupNode in groupNodes)
      {
        Node parentGroup = grouping.GetParent(groupNode);
        parentGroupSet.Add(parentGroup);
      }
      foreach (Node node in groupNodes)
      {
        if (!parentGroupSet.Contains(node))
        {
          var infoset = nodeToGroupInfoMapMapper[node];
          if (infoset == null)
          {
            infoset = new W3.FastArrayList<object>();
            nodeToGroupInfoMapMapper[node] = infoset;
          }
          infoset.Add(lineCellWrapper);
          // For a cell new to this path, an indexed group already ignored for this path resets the
          // cell's crossing costs at once.
          if (cellExtraObstaclesOnly && modifiedObstacles.Contains(node))
          {
            ResetNodeLabelViolations(lineCellWrapper);
          }
        }
      }
    }

    /// <summary>
    /// Returns the sides allowed by the port candidates of the current request or
    /// <see langword="null"/> if any side is allowed.
    /// </summary>
    private bool[] GetSourceSides(PathSearchContext context)
    {
      // Reads the target's candidate info; the side indexes are 0 top, 1 right, 2 bottom, 3 left.
      IList<LayoutPortCandidate> candidates = context.CurrentRequest.GetTargetCandidateInfo().GetCandidates(false);
      if (candidates != null && !W3.CollectionUtil.IsEmpty(candidates))
      {
        bool[] sides = new bool[4];
        for (int i = 0; i < candidates.Count; i++)
        {
          LayoutPortCandidate candidate = candidates[i];
          // A single unrestricted candidate makes every side allowed.
          if (candidate.Side == PortSides.Any)
          {
            return null;
          }
          if (candidate.IsOnSide(PortSides.Top))
          {
            sides[0] = true;
          }
          if (candidate.IsOnSide(PortSides.Right))
          {
            sides[1] = true;
          }
          if (candidate.IsOnSide(PortSides.Bottom))
          {
            sides[2] = true;
          }
          if (candidate.IsOnSide(PortSides.Left))
          {
            sides[3] = true;
          }
        }
        return sides;
      }
      // No candidates also means no side restriction.
      return null;
    }

    /// <summary>
    /// Adds port violation costs to the edges that leave the given cell at sides that are not allowed.
    /// </summary>
    /// <param name="portViolatedPathSearchEntries">the list that collects the modified entries</param>
    /// <param name="wrapper">the wrapper</param>
    /// <param name="sides">the allowed sides</param>
    /// <param name="maxViolation">the violation</param>
    private static void AddPortViolationEdges(W3.FastArrayList<PathSearchEntry> portViolatedPathSearchEntries,
      LineCellWrapper wrapper, bool[] sides, double maxViolation)
    {
      // null means all sides are allowed; for each forbidden side, the exit node on that side gets
      // the cost on its outgoing edges.
      if (sides == null)
      {
        return;
      }
      if (!sides[0])
      {
        // top
        AddPortViolationForNode(portViolatedPathSearchEntries, wrapper.Nodes[1], maxViolation);
      }
      if (!sides[1])
      {
        // right
        AddPortViolationForNode(portViolatedPathSearchEntries, wrapper.Nodes[3], maxViolation);
      }
      if (!sides[2])
      {
        // bottom
        AddPortViolationForNode(portViolatedPathSearchEntries, wrapper.Nodes[5], maxViolation);
      }
      if (!sides[3])
      {
        // left
        AddPortViolationForNode(portViolatedPathSearchEntries, wrapper.Nodes[7], maxViolation);
      }
    }

    private static void AddPortViolationForNode(W3.FastArrayList<PathSearchEntry> portViolatedPathSearchEntries, Node node,
      double maxViolation)
    {
      // Out-edges of an exit node lead into neighbor cells and exist only for neighbors linked so
      // far, so UpdateModifiedCostsFromNodeDataProvider calls this again as new edges appear.
      foreach (Edge edge2 in node.OutEdges)
      {
        var entry2 = LineGraph.GetEntry(edge2);
        // Entries that already carry a violation are neither overwritten nor listed twice.
        if (entry2.PortViolationCost == 0)
        {
          entry2.PortViolationCost = maxViolation;
          portViolatedPathSearchEntries.Add(entry2);
        }
      }
    }

    /// <summary>
    /// Stores the result so that the costs of the cells it traverses are updated before the next path.
    /// </summary>
    internal void OnEndPath(PathSearchResult result)
    {
      // During rerouting no results are queued, so cached costs are not updated from rerouted
      // paths.
      if (myGreedySearchConfiguration.EdgeRouter.Rerouting)
      {
        return;
      }
      pathSearchResults.Add(result);
    }

    /// <summary>
    /// Updates the edge crossing and edge distance costs of the cells traversed by the given path.
    /// </summary>
    /// <param name="pathSearchResult">the path search result</param>
    private void UpdateCostsFromPath(PathSearchResult pathSearchResult)
    {
      var edgeCrossingCost = TotalCrossingCost(currentCosts);
      var minimumEdgeDistanceCost = currentCosts.MinimumEdgeDistanceCost;
      var minimumEdgeDistance = currentDescriptor.MinimumEdgeDistance;
      // Nothing is recorded when neither crossing nor crowding is penalized.
      if (edgeCrossingCost <= 0 && minimumEdgeDistanceCost <= 0)
      {
        return;
      }
      W3.FastArrayList<CellEntrance> entrances = pathSearchResult.GetCellEntrances();
      for (int i = 0; i < entrances.Size(); ++i)
      {
        CellEntrance entrance = entrances.Get(i);
        var previousCellEntry = entrance.PreviousEntrance;
        var previousEdgeCellInfo = entrance.PreviousEdgeCellInfo;
        // Each entrance updates the cell the path traversed before it; the first entrance has no
        // predecessor.
        if (previousCellEntry == null || previousEdgeCellInfo == null)
        {
          continue;
        }

        var wrapper = GetWrapper(previousCellEntry.Cell);
        // Cells that never got a wrapper have no entries to update.
        if (wrapper == null)
        {
          continue;
        }
        var lineCell = previousCellEntry.Cell;
        if (edgeCrossingCost > 0)
        {
          AddOutEdgeSpreadInfo(lineCell, wrapper, edgeCrossingCost);
        }

        // Crowding is only checked with a positive minimum distance, which AddOutEdgeSpreadEntry
        // divides by.
        if (minimumEdgeDistanceCost > 0 && minimumEdgeDistance > 0)
        {
          AddOutEdgeSpreadEntry(lineCell, wrapper, minimumEdgeDistance, minimumEdgeDistanceCost);
        }
      }
    }

    private void AddOutEdgeSpreadEntry(PartitionCell pc, LineCellWrapper c, double minimumEdgeDistance,
      double minimumEdgeDistanceCost)
    {
      // contained edges in cell that leave it
      int[] outEdges = new int[4];
      // Per side, the number of edge ends that use it; the checks below map index 0 to top, 1 to
      // right, 2 to bottom and 3 to left.
      HashSet<Interval>[] intervalSets = new HashSet<Interval>[]
        { new HashSet<Interval>(), new HashSet<Interval>(), new HashSet<Interval>(), new HashSet<Interval>() };
      YList<EdgeCellInfo> origEdgeEntriesColl = pc.GetCellInfo().GetEdgeCellInfos();
      if (origEdgeEntriesColl != null && origEdgeEntriesColl.Size != 0) // at least 1 edge
      {
        for (ListCell<EdgeCellInfo> ec = origEdgeEntriesColl.FirstCell; ec != null; ec = ec.Next)
        {
          EdgeCellInfo ei = ec.Info;
          var enterDir = ei.EnterDirection;
          if (enterDir.HasValue)
          {
            // An edge entering while moving in one direction crosses the opposite side, so the
            // side index is the opposite of its enter direction.
            int index = (int) Directions.Opposite(enterDir.Value);
            // Ends with an interval of positive size always count; zero-size ends count once per
            // distinct range on a side, because HashSet.Add returns false for a repeat.
            if (ei.EnterInterval.Size > 0 || intervalSets[index].Add(ei.EnterInterval.Range))
            {
              ++(outEdges[index]);
            }
          }
          var exitDir = ei.ExitDirection;
          if (exitDir.HasValue)
          {
            int index = (int) exitDir.Value;
            if (ei.ExitInterval.Size > 0 || intervalSets[index].Add(ei.ExitInterval.Range))
            {
              ++(outEdges[index]);
            }
          }
        }
        var pcWidth = pc.Width;
        var pcHeight = pc.Height;

        // Example: width 30 and minimum distance 10 allow 1 + 3 = 4 vertical edges through top or
        // bottom; a fifth makes that side crowded.
        int maxNrVerticalEdges =
          1 + (int) Math.Floor(pcWidth / minimumEdgeDistance); // only depends on width of cell
        int maxNrHorizontalEdges =
          1 + (int) Math.Floor(pcHeight / minimumEdgeDistance); // only depends on height of cell
        // Crowded sides charge the edge-distance cost on the inner edges leading to that side's
        // exit node.
        if (outEdges[0] > maxNrVerticalEdges)
        {
          // more edges than fit
          AddEdgeSpreadPCInfo(minimumEdgeDistanceCost, c.Nodes[1]);
        }
        if (outEdges[2] > maxNrVerticalEdges)
        {
          // more edges than fit
          AddEdgeSpreadPCInfo(minimumEdgeDistanceCost, c.Nodes[5]);
        }
        if (outEdges[1] > maxNrHorizontalEdges)
        {
          // more edges than fit
          AddEdgeSpreadPCInfo(minimumEdgeDistanceCost, c.Nodes[3]);
        }
        if (outEdges[3] > maxNrHorizontalEdges)
        {
          // more edges than fit
          AddEdgeSpreadPCInfo(minimumEdgeDistanceCost, c.Nodes[7]);
        }
      }
    }

    /// <summary>
    /// Sets the edge distance costs for all edges that enter the given node.
    /// </summary>
    /// <param name="maxIntervalSize">the edge distance costs</param>
    /// <param name="node4">the Node to which this violation refers</param>
    private void AddEdgeSpreadPCInfo(double maxIntervalSize, Node node4)
    {
      // The parameter named maxIntervalSize holds the edge-distance cost; it overwrites the cost
      // of every in-edge and flags the entry for later cost changes and ResetStartEntries.
      foreach (Edge inEdge in node4.InEdges)
      {
        PathSearchEntry entry = LineGraph.GetEntry(inEdge);
        entry.EdgeDistanceCost = maxIntervalSize;
        entry.IsEdgeDistanceConstrained = true;
      }
    }

    /// <summary>
    /// Computes the shortest distances from the target cells until the source cells are reached and
    /// stores them as lower bounds in the cells.
    /// </summary>
    /// <param name="lineGraph">the line graph</param>
    /// <exception cref="InvalidOperationException">if no source cell is reached</exception>
    private void TraverseFinalPath(LineGraph lineGraph)
    {
      LayoutGraph graph = lineGraph.Graph;
      // An empty graph has nothing to search.
      if (graph.Nodes.Count == 0)
      {
        return;
      }
      LineNode startNode = this.lineGraph.StartNode;
      // Room for every node, as each one can be queued at the same time.
      cellHeap.EnsureCapacity(graph.Nodes.Count);
      // The artificial start node is the only root; its edges spread the search to all target
      // cells.
      startNode.Distance = 0;
      cellHeap.Add(startNode.Node, 0);
      bool path = false;
      // No cut-off applies until a source cell is settled.
      targetViolation = double.MaxValue;
      while (!cellHeap.Empty)
      {
        Node node = cellHeap.RemoveMin();
        LineNode lineNode = LineGraph.GetLineNode(node);
        // Queued false marks the node as settled; nodes left with Reached and Queued both true are
        // unsettled when the loop ends.
        lineNode.Queued = false;
        double distance = lineNode.Distance;
        // Once the smallest queued distance exceeds the cut-off, the search stops.
        if (distance > targetViolation)
        {
          break;
        }
        // The first settled node in a source cell fixes the cut-off at its distance plus two
        // bends, so nodes a little beyond the best path still get exact distances. Example:
        // distance 40 and bend cost 3 give 46.
        if (!path && lineNode != lineGraph.StartNode && lineNode.Wrapper.IsSourceCell)
        {
          targetViolation = distance + 2 * currentCosts.BendCost;
          path = true;
        }
        // The graph grows lazily: a cell's neighbors are wrapped and linked the first time any of
        // its nodes is settled.
        if (lineNode != lineGraph.StartNode && !lineNode.Wrapper.Expanded)
        {
          TraverseDependentEdges(lineNode);
        }
        for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
        {
          var target = edge.Target;
          var targetNode = LineGraph.GetLineNode(target);
          // Distance stores pure edge costs, while the heap key adds the obstacle costs of the
          // reached node's cell, so costly cells are dequeued later without changing stored
          // distances.
          var edgeDistSum = distance + LineGraph.GetEntry(edge).GetCost();
          // On first reach the distance is set without comparison; the start node is never queued
          // again.
          if (!targetNode.Reached && targetNode != startNode)
          {
            targetNode.Distance = edgeDistSum;
            cellHeap.Add(target, edgeDistSum + BufferObstacleCosts(targetNode));
            targetNode.Queued = true;
          }
          else
          {
            // Later reaches relax only on an improvement larger than 1e-7, which keeps rounding
            // noise from requeuing nodes.
            if (!(edgeDistSum + 1e-7 < targetNode.Distance))
            {
              continue;
            }
            targetNode.Distance = edgeDistSum;
            // A node that was already dequeued is added again instead of having its priority
            // decreased.
            if (cellHeap.Contains(target))
            {
              cellHeap.DecreasePriority(target, edgeDistSum + BufferObstacleCosts(targetNode));
            }
            else
            {
              cellHeap.Add(target, edgeDistSum + BufferObstacleCosts(targetNode));
            }
          }
          targetNode.Reached = true;
        }
      }
      // Leftover nodes are dropped so the heap is empty for the next path.
      cellHeap.Clear();

      // Writes eight bounds per cached cell, one per line node, in the node order that
      // GetLowerBound indexes.
      for (int i = 0; i < cells.Size(); ++i)
      {
        PartitionCell pc = cells.Get(i);
        if (pc.TargetDistances == null)
        {
          pc.TargetDistances = new double[8];
        }
        LineCellWrapper lcw = GetWrapper(pc);
        for (int j = 0; j < 8; ++j)
        {
          LineNode lineNode = lcw.LineNodes[j];
          double edgeDist = lineNode.Distance;
          // nodes that were not finally settled
          if (edgeDist > targetViolation || (lineNode.Reached && lineNode.Queued))
          {
            // Unsettled nodes get the cut-off minus their cell's obstacle costs, floored at 0.
            // Example: cut-off 46 and costs 10 give 36.
            double cost = BufferObstacleCosts(lineNode);

            if (cost > 0)
            {
              pc.TargetDistances[j] = Math.Max(0, targetViolation - cost);
            }
            else
            {
              pc.TargetDistances[j] = targetViolation;
            }
          }
          else
          {
            // Settled nodes keep their exact distance from the target cells.
            pc.TargetDistances[j] = edgeDist;
          }
          // for any consecutive dijkstra shortest path search
          lineNode.Distance = double.MaxValue;
          lineNode.Reached = false;
          lineNode.Queued = false;
        }
        // Reset flags apply to one path only; the next OnBeginPath sets them again where needed.
        lcw.CrossingCostsReset = false;
      }
      // Thrown after the write-back, so distances and node state are already reset; the finally
      // block of OnBeginPath still runs.
      if (!path)
      {
        throw new InvalidOperationException("Did not reach source cell in pre-routing.");
      }
    }

    /// <summary>
    /// Returns the obstacle costs that a path has to pay when it enters the cell of the given line node.
    /// </summary>
    /// <param name="lineNode">the line node</param>
    /// <returns>the costs of obstacles</returns>
    private double BufferObstacleCosts(LineNode lineNode)
    {
      var wrapper = lineNode.Wrapper;
      double pathLength = 0;
      // The node-distance cost applies unless all of the cell's nearby nodes are ignored for this
      // path.
      if (wrapper.HasNodesInDistance && !modifiedLineCellWrappers.Contains(wrapper))
      {
        pathLength += Math.Min(currentCosts.MinimumNodeToEdgeDistanceCost, currentCosts.MinimumGroupNodeToEdgeDistanceCost);
      }
      // The crossing cost applies unless the cell's crossing costs were reset for this path.
      if (wrapper.HasObstacles() && !wrapper.CrossingCostsReset)
      {
        pathLength += wrapper.CrossingCostViolation;
      }
      return pathLength;
    }

    /// <summary>
    /// Connects the cell of the given line node with all its neighbor cells.
    /// </summary>
    private void TraverseDependentEdges(LineNode lineNode)
    {
      LineCellWrapper lineCellWrapper = lineNode.Wrapper;
      // Marked before the loop; neighbors already expanded are skipped, since expanding them
      // linked them with their own neighbors.
      lineCellWrapper.Expanded = true;
      var partitionVector = partition.GetNeighbors(lineCellWrapper.LineCell);
      for (int i = 0; i < partitionVector.Count; i++)
      {
        var pc = partitionVector[i];
        // Neighbors are wrapped on demand, which also gives them their inner edges and cost data.
        var newLineCellWrapper = GetWrapper(pc) ?? CreateWrapper(pc);

        if (!newLineCellWrapper.Expanded)
        {
          InitializeAdjacentCells(lineCellWrapper, newLineCellWrapper);
          // The new edges need the same resets and zeroings that were made for the cells' existing
          // edges, so they are repeated for both cells.
          if (lineCellWrapper.CrossingCostsReset)
          {
            ResetNodeLabelViolations(lineCellWrapper);
          }
          if (newLineCellWrapper.CrossingCostsReset)
          {
            ResetNodeLabelViolations(newLineCellWrapper);
          }
          if (modifiedLineCellWrappers.Contains(lineCellWrapper))
          {
            AddIndividualEdgePCInfo(lineCellWrapper);
          }
          if (modifiedLineCellWrappers.Contains(newLineCellWrapper))
          {
            AddIndividualEdgePCInfo(newLineCellWrapper);
          }
        }
      }
    }

    /// <summary>
    /// Creates an edge from a node of the parent cell to a node of the adjacent cell and assigns its costs.
    /// </summary>
    private void UpdateModifiedCostsFromNodeDataProvider(
      LineCellWrapper parent,
      int side,
      LineCellWrapper current,
      int currentSide)
    {
      // Creates one directed edge from the parent's exit node to the current cell's entry node.
      var currentNode = current.Nodes[currentSide];
      var entry = lineGraph.CreateEntry(parent.Nodes[side], currentNode);
      // Leaving a cell that has nearby nodes costs the node distance, unless the current cell has
      // exactly the same nearby nodes.
      if (parent.HasNodesInDistance && !HasSameNodesInDistance(parent, current))
      {
        entry.NodeDistanceCost = Math.Min(currentCosts.MinimumNodeToEdgeDistanceCost,
          currentCosts.MinimumGroupNodeToEdgeDistanceCost);
        entry.IsNodeDistanceConstrained = true;
      }
      double crossingCost = parent.CrossingCostViolation;
      // The parent's crossing violation is charged when the edge leads into a cell with no or
      // different cost-relevant obstacles; moving between cells with the same obstacle set adds
      // nothing here.
      if (parent.HasObstacles())
      {
        if (!current.HasObstacles() || !HasSameObstacles(parent, current))
        {
          entry.CrossingCost = crossingCost;
          entry.MaximumCrossingCost = crossingCost;
        }
      }
      // If the current cell is a target cell, port costs are applied again so this new edge is
      // included.
      if (current.StartSides != null)
      {
        AddPortViolationEdges(portViolationEntries, current, current.StartSides, currentCosts.PortViolationCost);
      }
    }

    private static bool HasSameNodesInDistance(LineCellWrapper wrapper1, LineCellWrapper wrapper2)
    {
      // Relies on wrapper1 having nearby nodes, as its caller checks; false when wrapper2 has
      // none.
      if (wrapper2.HasNodesInDistance)
      {
        HashSet<Node> nodes1 = wrapper1.GetNodesInDistance();
        HashSet<Node> nodes2 = wrapper2.GetNodesInDistance();
        // Equal size plus containment in one direction means the sets are equal.
        if (nodes1.Count != nodes2.Count)
        {
          return false;
        }
        foreach (Node node in nodes1)
        {
          if (!nodes2.Contains(node))
          {
            return false;
          }
        }
        return true;
      }
      return false;
    }

    private static bool HasSameObstacles(LineCellWrapper wrapper1, LineCellWrapper wrapper2)
    {
      HashSet<object> obstacles1 = wrapper1.CostRelevantObstacles;
      HashSet<object> obstacles2 = wrapper2.CostRelevantObstacles;
      // Equal size plus containment in one direction means the obstacle sets are equal.
      if (obstacles1.Count != obstacles2.Count)
      {
        return false;
      }
      IIterator<object> iterator = Iterators.Create(obstacles1);
      while (iterator.HasNext)
      {
        if (!obstacles2.Contains(iterator.Next()))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Returns whether the results computed for the previous edge descriptor can be reused.
    /// </summary>
    /// <param name="currentDescriptor">the current edge descriptor</param>
    /// <param name="previousDescriptor">the previous edge descriptor</param>
    /// <returns>true if the edge distance is unchanged or there is no previous descriptor</returns>
    private static bool CanReuseComputation(EdgeRouterEdgeDescriptor currentDescriptor, EdgeRouterEdgeDescriptor previousDescriptor)
    {
      // With no previous path, there is nothing cached that could be stale.
      if (previousDescriptor == null)
      {
        return true;
      }
      return currentDescriptor.MinimumEdgeDistance == previousDescriptor.MinimumEdgeDistance;
    }

    /// <summary>
    /// Returns whether the costs computed for the previous cost set can be reused.
    /// </summary>
    /// <param name="currentCosts">the current cost set</param>
    /// <param name="previousCosts">the previous cost set</param>
    /// <returns>true if the relevant costs are unchanged or there is no previous cost set</returns>
    private static bool CanReuseComputation(EdgeRouterCosts currentCosts, EdgeRouterCosts previousCosts)
    {
      if (previousCosts == null)
      {
        return true;
      }
      // The port violation cost is not compared because it is applied per path and removed
      // afterwards.
      return HasCrossingCosts(currentCosts, previousCosts)
             && currentCosts.MinimumGroupNodeToEdgeDistanceCost == previousCosts.MinimumGroupNodeToEdgeDistanceCost
             && currentCosts.MinimumNodeToEdgeDistanceCost == previousCosts.MinimumNodeToEdgeDistanceCost
             && currentCosts.MinimumEdgeDistanceCost == previousCosts.MinimumEdgeDistanceCost
             && currentCosts.BendCost == previousCosts.BendCost
             && TotalCrossingCost(currentCosts) == TotalCrossingCost(previousCosts)
             && currentCosts.EdgeLengthCost == previousCosts.EdgeLengthCost;
    }

    /// <summary>
    /// Returns whether the obstacle crossing costs of the cost sets are equal.
    /// </summary>
    /// <param name="costs1">the first cost set</param>
    /// <param name="costs2">the second cost set</param>
    /// <returns>true if the obstacle crossing costs are equal</returns>
    private static bool HasCrossingCosts(
      EdgeRouterCosts costs1,
      EdgeRouterCosts costs2)
    {
      // Compares only obstacle crossing costs; edge crossing costs are handled through
      // TotalCrossingCost.
      return costs1.NodeCrossingCost == costs2.NodeCrossingCost
             && costs1.NodeLabelCrossingCost == costs2.NodeLabelCrossingCost
             && costs1.EdgeLabelCrossingCost == costs2.EdgeLabelCrossingCost
             && costs1.GroupNodeCrossingCost == costs2.GroupNodeCrossingCost;
    }

    private static bool AreSourceAndTargetOverlapping(PathSearchContext context)
    {
      RectD sourceBounds = context.CombinedSourceCell.Bounds;
      RectD targetBounds = context.CombinedTargetCell.Bounds;
      // Rectangle intersection widened by 1e-6, so touching bounds count too. Example: a source
      // spanning x 0 to 10 and a target starting at x 10 overlap horizontally.
      return sourceBounds.X + sourceBounds.Width > targetBounds.X - 1e-6
             && sourceBounds.Y + sourceBounds.Height > targetBounds.Y - 1e-6
             && sourceBounds.X < targetBounds.X + targetBounds.Width + 1e-6
             && sourceBounds.Y < targetBounds.Y + targetBounds.Height + 1e-6;
    }

    internal void OnEndLastPath()
    {
      if (nodeToNearbyWrappersMapper != null)
      {
        context.Configuration.Graph.DisposeDataMap(nodeToNearbyWrappersMapper);
      }
      if (nodeToGroupInfoMapMapper != null)
      {
        context.Configuration.Graph.DisposeDataMap(nodeToGroupInfoMapMapper);
      }
      // Clearing the graph makes the next OnBeginPath call Initialize again.
      lineGraph = null;
    }

    private static LineCellWrapper GetWrapper(PartitionCell cell)
    {
      // Null for cells that never got a wrapper, which callers test with ?? or an explicit null
      // check.
      return (LineCellWrapper) cell.WorkerData;
    }

    /// <summary>
    /// A helper class which encapsulates a <see cref="PartitionCell"/> and the eight line nodes
    /// that are associated with it.
    /// </summary>
    private sealed class LineCellWrapper
    {
      private readonly LineGraph lineGraph;
      /// <summary>
      /// The wrapped cell; its width and height set the length costs.
      /// </summary>
      internal readonly PartitionCell LineCell;
      /// <summary>
      /// Graph nodes at indexes 0 to 7, parallel to LineNodes.
      /// </summary>
      internal readonly Node[] Nodes;
      internal readonly LineNode[] LineNodes;
      /// <summary>
      /// True while the cell's crossing costs are ignored for the current path; cleared after each
      /// search.
      /// </summary>
      internal bool CrossingCostsReset;
      /// <summary>
      /// Smallest positive crossing cost among the cell's obstacles, or 0.
      /// </summary>
      internal double CrossingCostViolation;
      /// <summary>
      /// Obstacles that carry a positive crossing cost under the current cost set.
      /// </summary>
      internal HashSet<object> CostRelevantObstacles;
      /// <summary>
      /// Set by CreateWrapper when the cell has nodes within node-to-edge distance.
      /// </summary>
      internal bool HasNodesInDistance;
      /// <summary>
      /// Built lazily by GetNodesInDistance and stays null when there are no such nodes.
      /// </summary>
      private HashSet<Node> nodesInDistance;
      /// <summary>
      /// Set for source cells during one search only.
      /// </summary>
      internal bool IsSourceCell;
      /// <summary>
      /// Set once the cell's neighbors were wrapped and linked; persists across paths.
      /// </summary>
      internal bool Expanded;
      /// <summary>
      /// Allowed target sides during one search; non-null only for target cells.
      /// </summary>
      internal bool[] StartSides;

      /// <summary>
      /// Creates the line nodes for the given cell.
      /// </summary>
      /// <param name="lineCell">the <see cref="PartitionCell"/> with which the line nodes are associated.</param>
      /// <param name="lineGraph">the graph that holds the line nodes.</param>
      internal LineCellWrapper(PartitionCell lineCell, LineGraph lineGraph)
      {
        LineCell = lineCell;
        this.lineGraph = lineGraph;
        Nodes = new Node[8];
        LineNodes = new LineNode[8];
        // The eight nodes are created in the shared line graph; edges are added separately.
        for (int i = 0; i < Nodes.Length; ++i)
        {
          var lineNode = lineGraph.CreateLineNode();
          Nodes[i] = lineNode.Node;
          LineNodes[i] = lineNode;
        }
      }

      /// <summary>
      /// Returns whether this cell contains obstacles that cause crossing costs.
      /// </summary>
      internal bool HasObstacles()
      {
        return CostRelevantObstacles.Count > 0;
      }

      /// <summary>
      /// Returns the nodes that are closer to this cell than the minimum node to edge distance.
      /// </summary>
      internal HashSet<Node> GetNodesInDistance()
      {
        // Computed once and cached; remains null when the cell has no nearby nodes.
        if (nodesInDistance == null)
        {
          IList<Node> nodes = LineCell.GetNodesInNodeToEdgeDistance();
          if (!W3.CollectionUtil.IsEmpty(nodes))
          {
            nodesInDistance = HashSets.Create<Node>(nodes.Count);
            for (int i = 0; i < nodes.Count; i++)
            {
              nodesInDistance.Add(nodes[i]);
            }
          }
        }
        return nodesInDistance;
      }

      /// <summary>
      /// Creates the edges that connect the line nodes of this cell.
      /// </summary>
      internal void CreateInnerEdges(EdgeRouterCosts costs, double maxInterval)
      {
        // Each entry node gets four edges: two quarter turns with one bend, a return through its
        // own side with two bends, and a straight crossing with length cost and no bend.
        double bendCost = costs.BendCost;
        double edgeLengthCost = costs.EdgeLengthCost;
        // Example: height 20, maxInterval 40 and length cost 2 give a vertical length cost of 1.
        double verticalLengthCost = LineCell.Height / maxInterval * edgeLengthCost;
        double horizontalLengthCost = LineCell.Width / maxInterval * edgeLengthCost;
        PathSearchEntry edge07 = lineGraph.CreateEntry(Nodes[0], Nodes[7]);
        edge07.BendCount = 1;
        edge07.BendCost = bendCost;
        PathSearchEntry edge03 = lineGraph.CreateEntry(Nodes[0], Nodes[3]);
        edge03.BendCount = 1;
        edge03.BendCost = bendCost;
        PathSearchEntry edge47 = lineGraph.CreateEntry(Nodes[4], Nodes[7]);
        edge47.BendCount = 1;
        edge47.BendCost = bendCost;
        PathSearchEntry edge43 = lineGraph.CreateEntry(Nodes[4], Nodes[3]);
        edge43.BendCount = 1;
        edge43.BendCost = bendCost;
        PathSearchEntry edge65 = lineGraph.CreateEntry(Nodes[6], Nodes[5]);
        edge65.BendCount = 1;
        edge65.BendCost = bendCost;
        PathSearchEntry edge61 = lineGraph.CreateEntry(Nodes[6], Nodes[1]);
        edge61.BendCount = 1;
        edge61.BendCost = bendCost;
        PathSearchEntry edge25 = lineGraph.CreateEntry(Nodes[2], Nodes[5]);
        edge25.BendCount = 1;
        edge25.BendCost = bendCost;
        PathSearchEntry edge21 = lineGraph.CreateEntry(Nodes[2], Nodes[1]);
        edge21.BendCount = 1;
        edge21.BendCost = bendCost;
        PathSearchEntry edge01 = lineGraph.CreateEntry(Nodes[0], Nodes[1]);
        edge01.BendCount = 2;
        edge01.BendCost = 2 * bendCost;
        PathSearchEntry edge45 = lineGraph.CreateEntry(Nodes[4], Nodes[5]);
        edge45.BendCount = 2;
        edge45.BendCost = 2 * bendCost;
        PathSearchEntry edge67 = lineGraph.CreateEntry(Nodes[6], Nodes[7]);
        edge67.BendCount = 2;
        edge67.BendCost = 2 * bendCost;
        PathSearchEntry edge23 = lineGraph.CreateEntry(Nodes[2], Nodes[3]);
        edge23.BendCount = 2;
        edge23.BendCost = 2 * bendCost;
        PathSearchEntry edge41 = lineGraph.CreateEntry(Nodes[4], Nodes[1]);
        edge41.IsLengthEntry = true;
        edge41.LengthCost = verticalLengthCost;
        PathSearchEntry edge63 = lineGraph.CreateEntry(Nodes[6], Nodes[3]);
        edge63.IsLengthEntry = true;
        edge63.LengthCost = horizontalLengthCost;
        PathSearchEntry edge27 = lineGraph.CreateEntry(Nodes[2], Nodes[7]);
        edge27.IsLengthEntry = true;
        edge27.LengthCost = horizontalLengthCost;
        PathSearchEntry edge05 = lineGraph.CreateEntry(Nodes[0], Nodes[5]);
        edge05.IsLengthEntry = true;
        edge05.LengthCost = verticalLengthCost;
      }

      /// <summary>
      /// Returns the entry of the edge between the two specified line nodes of this cell.
      /// </summary>
      internal PathSearchEntry GetEntry(int sourceIndex, int targetIndex)
      {
        // Only valid for node pairs joined by an inner edge; AddOutEdgeSpreadInfo looks up the
        // straight ones this way.
        return LineGraph.GetEntry(Nodes[sourceIndex].GetEdgeTo(Nodes[targetIndex]));
      }
    }

    /// <summary>
    /// The graph on which the shortest distances are computed.
    /// </summary>
    private sealed class LineGraph
    {
      private readonly LayoutGraph graph;
      private readonly LineNode startNode;

      public LineGraph()
      {
        // The structure graph holds only topology; costs live in the entries attached through Tag.
        graph = LayoutGraph.CreateStructureGraph();
        // The start node never gets a wrapper, so the search checks for it before using Wrapper.
        startNode = CreateLineNode();
      }

      [NotNull]
      public LayoutGraph Graph
      {
        get { return graph; }
      }

      [NotNull]
      public LineNode StartNode
      {
        get { return startNode; }
      }

      [NotNull]
      public static LineNode GetLineNode(Node node)
      {
        // Tags link graph elements to their LineNode and PathSearchEntry and are set in those
        // constructors.
        return (LineNode) node.Tag;
      }

      [NotNull]
      public static PathSearchEntry GetEntry(Edge edge)
      {
        return (PathSearchEntry) edge.Tag;
      }

      [NotNull]
      public LineNode CreateLineNode()
      {
        return new LineNode(Graph.CreateNode((Node) null, default(RectD?)));
      }

      /// <summary>
      /// Returns the entry of a new edge between the two specified nodes.
      /// </summary>
      [NotNull]
      public PathSearchEntry CreateEntry(Node source, Node target)
      {
        // Every edge gets its entry immediately, so GetEntry works for all edges of the graph.
        return new PathSearchEntry(Graph.CreateEdge(source, target, null, RelativePosition.After, null, RelativePosition.After));
      }

      [NotNull]
      public PathSearchEntry ConnectToStart(Node node)
      {
        // Start edges are created with default entry fields.
        return CreateEntry(StartNode.Node, node);
      }
    }

    private sealed class LineNode
    {
      [NotNull]
      public readonly Node Node;
      /// <summary>
      /// MaxValue marks the node as unreached; TraverseFinalPath restores it after each search.
      /// </summary>
      public double Distance;
      /// <summary>
      /// Set once an edge reaches the node in the current search.
      /// </summary>
      public bool Reached;
      /// <summary>
      /// True while the node waits in the heap.
      /// </summary>
      public bool Queued;
      [CanBeNull]
      public LineCellWrapper Wrapper;

      public LineNode([NotNull] Node node)
      {
        Distance = double.MaxValue;
        Node = node;
        node.Tag = this;
      }
    }

    private sealed class PathSearchEntry
    {
      [NotNull]
      public readonly Edge Edge;
      /// <summary>
      /// Bend cost, kept equal to BendCount times the bend cost of the current cost set.
      /// </summary>
      public double BendCost;
      public int BendCount;
      /// <summary>
      /// Length cost, set only on straight inner edges flagged by IsLengthEntry.
      /// </summary>
      public double LengthCost;
      public bool IsLengthEntry;
      /// <summary>
      /// Node-distance cost, zeroed per path for ignored nodes and restored afterwards.
      /// </summary>
      public double NodeDistanceCost;
      public bool IsNodeDistanceConstrained;
      /// <summary>
      /// Edge crossing cost, EdgeCount times the combined crossing cost.
      /// </summary>
      public double EdgeCrossingCost;
      public int EdgeCount;
      /// <summary>
      /// Edge-distance cost, charged when a side of the cell is crowded.
      /// </summary>
      public double EdgeDistanceCost;
      public bool IsEdgeDistanceConstrained;
      /// <summary>
      /// Port violation cost, set for one path only.
      /// </summary>
      public double PortViolationCost;
      /// <summary>
      /// Current crossing cost; MaximumCrossingCost is the value it is restored to after a per-path
      /// reset.
      /// </summary>
      public double CrossingCost;
      public double MaximumCrossingCost;

      public PathSearchEntry([NotNull] Edge edge)
      {
        Edge = edge;
        edge.Tag = this;
      }

      public double GetCost()
      {
        // Sum of all seven cost components; each is stored separately so it can be patched or
        // reset on its own, and MaximumCrossingCost is not added.
        return BendCost + LengthCost + NodeDistanceCost + EdgeCrossingCost + PortViolationCost + EdgeDistanceCost + CrossingCost;
      }
    }
  }
}
