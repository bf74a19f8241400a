/*
 * Supplies per-node grid data for an orthogonal representation and computes a minimum-cost flow
 * from one source to one sink over groups of edges that share a capacity. Each grid descriptor is
 * filled by eNiT and then queried per node: UnitGridDescriptor answers with constants, while
 * ScaledGridDescriptor derives one subdivision for all crossing nodes from their port counts,
 * corner radii and insets. PotentialMinCostFlowSolver augments along shortest paths under node
 * potentials and may raise edge costs between rounds. Any exception from its Solve sends the same
 * call to SimpleMinCostFlowSolver, which collapses each group to one edge and calls
 * FlowAlgorithms.MinCostFlow.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
#pragma warning disable 1591
namespace W3
{
  /// <summary>
  /// Describes a trivial grid: every size and offset query returns 0, dNSp and NNSF return 1, and
  /// both node tests defer to IsCrossing of the representation passed to eNiT, which must be called
  /// before xNSq or YNSV.
  /// </summary>
  internal sealed class UnitGridDescriptor : G2HK
  {
    private OrthogonalRepresentation layerData;
    public bool xNSq(Node node)
    {
      return layerData.IsCrossing(node);
    }

    public int bNSk(Node node)
    {
      return 0;
    }

    public int zNSh(Node node)
    {
      return 0;
    }

    public bool YNSV(Node node)
    {
      return layerData.IsCrossing(node);
    }

    public double dNSp()
    {
      return 1;
    }

    public int NNSF()
    {
      return 1;
    }

    public bool ANSf()
    {
      return true;
    }

    public int qNS0(Node node)
    {
      return 0;
    }

    public int oNSI(Node node)
    {
      return 0;
    }

    public bool yNSt()
    {
      return true;
    }

    /// <summary>
    /// Only stores the reference and builds no per-node data, so Dispose has nothing to release.
    /// </summary>
    public void eNiT(OrthogonalRepresentation data)
    {
      layerData = data;
    }

    public void Dispose()
    { }
  }

  /// <summary>
  /// In eNiT, computes one subdivision shared by all nodes so that ports on crossing nodes fit
  /// between fine grid steps, plus per-node grid sizes and offsets. The query methods read maps
  /// filled there, so eNiT must run before them and before Dispose.
  /// </summary>
  internal sealed class ScaledGridDescriptor : G2HK
  {
    private OrthogonalRepresentation layerData;
    private zaldaNia.Utils.IMapper<Node, bool> hasGrid;
    private zaldaNia.Utils.IMapper<Node, GridPair> gridSizes;
    private zaldaNia.Utils.IMapper<Node, GridPair> gridOffsets;
    /// <summary>
    /// Number of fine steps per gridSpacing, returned by dNSp.
    /// </summary>
    private int subdivision;
    private readonly int gridSpacing;
    /// <summary>
    /// May be null, in which case HasConstrainedEdge reports false.
    /// </summary>
    private readonly BusComponentAssigner edgeDataProvider;

    public ScaledGridDescriptor(int gridSpacing, BusComponentAssigner edgeDataProvider)
    {
      this.gridSpacing = gridSpacing;
      this.edgeDataProvider = edgeDataProvider;
    }

    /// <summary>
    /// Returns true at the first edge whose e2pp data is non-null, not reversed and has a positive
    /// edge count; eNiT then forces the scale to 1.
    /// </summary>
    private bool HasConstrainedEdge(LayoutGraph graph)
    {
      if (edgeDataProvider == null)
        return false;
      foreach (Edge edge in graph.Edges)
      {
        PathSegment edgeData = edgeDataProvider.e2pp(edge);
        if (edgeData != null && !edgeData.IsReversed() && edgeData.GetEdgeCount() > 0)
          return true;
      }
      return false;
    }

    public void eNiT(OrthogonalRepresentation data)
    {
      layerData = data;
      LayoutGraph graph = data.GetGraph();
      hasGrid = graph.CreateNodeDataMap<bool>();
      gridSizes = graph.CreateNodeDataMap<GridPair>();
      gridOffsets = graph.CreateNodeDataMap<GridPair>();
      // The scale starts at gridSpacing and only shrinks during the first pass, so with no
      // crossing nodes it stays gridSpacing.
      double scale = gridSpacing;
      // Either context map may be absent; a null map, or a null inset entry, means radius 0 and
      // zero insets.
      IMapper<Node, int> cornerRadii = graph.Context.GetItemData<int>(OrthogonalCompactionStage.B2KM);
      IMapper<Node, MinDistAroundNodes.SideDistances> nodeInsets = graph.Context.GetItemData<MinDistAroundNodes.SideDistances>(MinDistAroundNodes.s2bj);
      foreach (Node node in graph.Nodes)
        if (data.IsCrossing(node))
        {
          hasGrid[node] = true;
          var portCounts = data.GetSideEdgeCounts(node, null);
          int[] sideCounts = new int[4];
          for (var side = 0; side < 4; ++side)
          {
            int first = portCounts[side][0];
            int last = portCounts[side][2];
            // Equal counts at index 0 and 2 are taken as they are; otherwise the larger one is
            // reduced by 1 unless index 1 is 1, and never goes below 0. Example: counts 3,0,1 give
            // 3-(1-0)=2, while counts 3,1,1 give 3.
            if (first == last)
            {
              sideCounts[side] = first;
            }
            else
            {
              var larger = first < last ? last : first;
              sideCounts[side] = Math.Max(0, larger - (1 - portCounts[side][1]));
            }
          }
          var radius = 0;
          if (cornerRadii != null)
            radius = cornerRadii[node];
          var insetTop = 0;
          var insetBottom = 0;
          var insetLeft = 0;
          var insetRight = 0;
          if (nodeInsets != null)
          {
            var insets = nodeInsets[node];
            if (insets != null)
            {
              insetTop = insets.Top();
              insetBottom = insets.Bottom();
              insetLeft = insets.Left();
              insetRight = insets.Right();
            }
          }
          // Sides 1 and 3 are later divided into the half height, and sides 0 and 2 into the half
          // width.
          int verticalCount = sideCounts[1] > sideCounts[3] ? sideCounts[1] : sideCounts[3];
          var horizontalCount = sideCounts[0] > sideCounts[2] ? sideCounts[0] : sideCounts[2];
          double halfWidth = (node.Layout.Width - insetLeft - insetRight) / 2.0;
          double halfHeight = (node.Layout.Height - insetTop - insetBottom) / 2.0;
          // The corner radius is clamped to the smaller half extent after insets; half extents 30
          // and 12.5 with radius 20 give radius 12.
          if (radius > Math.Min(halfWidth, halfHeight))
            radius = (int) Math.Floor(Math.Min(halfWidth, halfHeight));
          double usableWidth = halfWidth - radius;
          halfHeight -= radius;
          // Starting at int.MaxValue means a pair of sides with no ports never lowers the scale.
          double horizontalStep = 2147483647.0;
          var verticalStep = 2147483647.0;
          // Each step is the room per port along the half extent left after the radius; the
          // smallest step over all crossing nodes becomes the scale.
          if (verticalCount > 0)
            verticalStep = halfHeight / verticalCount;
          if (verticalStep < scale)
            scale = verticalStep;
          if (horizontalCount > 0)
            horizontalStep = usableWidth / horizontalCount;
          if (horizontalStep < scale)
            scale = horizontalStep;
        }
        else
          hasGrid[node] = false;
      // A zero scale or any edge found by HasConstrainedEdge resets the scale to 1, which later
      // yields subdivision == gridSpacing.
      if (scale == 0.0 || HasConstrainedEdge(graph))
        scale = 1.0;
      // Scales above 1 are floored, and smaller ones are rounded down to a unit fraction, e.g. 0.4
      // becomes 1/ceil(2.5) = 1/3.
      if (scale > 1.0)
      {
        scale = Math.Floor(scale);
      }
      else
      {
        scale = 1.0 / Math.Ceiling(1.0 / scale);
      }
      // The scale is then recomputed so that subdivision steps divide gridSpacing exactly.
      // Example: gridSpacing 10 and a step of 6.67 floor to 6, so subdivision = ceil(10/6) = 2 and
      // scale = 5. A scale of 1/3 gives subdivision 30.
      subdivision = (int) Math.Ceiling(gridSpacing/scale);
      scale = (double) gridSpacing/subdivision;
      foreach (Node node in graph.Nodes)
        if (data.IsCrossing(node))
        {
          var radius = 0;
          if (cornerRadii != null)
            radius = cornerRadii[node];
          int insetTop = 0;
          var insetBottom = 0;
          var insetLeft = 0;
          var insetRight = 0;
          if (nodeInsets != null)
          {
            MinDistAroundNodes.SideDistances insets = nodeInsets[node];
            if (insets != null)
            {
              insetTop = insets.Top();
              insetBottom = insets.Bottom();
              insetLeft = insets.Left();
              insetRight = insets.Right();
            }
          }
          var halfWidth = node.Layout.Width/2.0;
          var halfHeight = node.Layout.Height/2.0;
          // Node extent in whole grid cells, rounded up per half and doubled so it stays symmetric
          // about the center. Width 60, height 40 and spacing 10 give 6 columns and 4 rows.
          int columns = (int) Math.Ceiling(halfWidth/gridSpacing)*2;
          int rows = (int) Math.Ceiling(halfHeight/gridSpacing)*2;
          // This repeats the first pass's inset-aware clamp, but the offsets below use the half
          // extents without insets.
          if (radius > Math.Min((2.0*halfWidth - insetLeft - insetRight)/2.0, (2.0*halfHeight - insetTop - insetBottom)/2.0))
            radius = (int) Math.Floor(Math.Min((2.0*halfWidth - insetLeft - insetRight)/2.0, (2.0*halfHeight - insetTop - insetBottom)/2.0));
          // The offset counts fine steps from the edge of the cell grid to the first step inside
          // the radius. Continuing the example with subdivision 2, scale 5 and radius 0: 6*2/2 -
          // floor(30/5) = 0 and 4*2/2 - floor(20/5) = 0.
          var offsetX = (int) (columns*subdivision/2 - Math.Floor((halfWidth - radius)/scale));
          var offsetY = (int) (rows*subdivision/2 - Math.Floor((halfHeight - radius)/scale));
          gridOffsets[node] = new GridPair(offsetX, offsetY);
          gridSizes[node] = new GridPair(columns, rows);
        }
    }

    public bool yNSt()
    {
      return false;
    }

    public int qNS0(Node node)
    {
      return gridOffsets[node].Horizontal;
    }

    public int oNSI(Node node)
    {
      return gridOffsets[node].Vertical;
    }

    public bool xNSq(Node node)
    {
      return hasGrid[node];
    }

    public int bNSk(Node node)
    {
      return gridSizes[node].Horizontal;
    }

    public int zNSh(Node node)
    {
      return gridSizes[node].Vertical;
    }

    public bool YNSV(Node node)
    {
      return xNSq(node);
    }

    public double dNSp()
    {
      return subdivision;
    }

    public int NNSF()
    {
      return 1;
    }

    public bool ANSf()
    {
      return true;
    }

    /// <summary>
    /// Releases the three maps that eNiT created on the same graph, so it needs eNiT to have run.
    /// </summary>
    public void Dispose()
    {
      layerData.GetGraph().DisposeDataMap(hasGrid);
      layerData.GetGraph().DisposeDataMap(gridSizes);
      layerData.GetGraph().DisposeDataMap(gridOffsets);
    }

    /// <summary>
    /// Immutable pair of ints, used both for column and row counts and for fine-step offsets.
    /// </summary>
    private sealed class GridPair
    {
      internal readonly int Horizontal;
      internal readonly int Vertical;
      internal GridPair(int horizontal, int vertical)
      {
        Horizontal = horizontal;
        Vertical = vertical;
      }
    }
  }

  /// <summary>
  /// Delegates to FlowAlgorithms.MinCostFlow after reducing each edge group to its first edge;
  /// groupCycles and the predecessor and successor maps are not read.
  /// </summary>
  internal sealed class SimpleMinCostFlowSolver : IMinCostFlowSolver
  {
    public int XNSc(LayoutGraph graph, Node source, Node sink, IMapper<Edge, int>  costs, IMapper<Edge, int> flow, int supply,  List<SharedCapacityEdges> groups, List<List<SharedCapacityEdges>> groupCycles, IMapper<Edge, Edge> predecessorMap, IMapper<Edge, Edge> successorMap)
    {
      var supplyProvider = new SupplyProvider();
      supplyProvider.Source = source;
      supplyProvider.Supply = supply;
      supplyProvider.Sink = sink;
      LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
      IMapper<Edge, int> capacities = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
      // Only the first edge of each group gets the group's J2KU capacity. The others are hidden so
      // the library solver sees one edge per group, and UnhideAll restores them once MinCostFlow
      // returns.
      for (int index = 0; index < groups.Count; ++index)
      {
        SharedCapacityEdges group = groups[index];
        Edge[] edgeArray = group.c2Ka();
        capacities[edgeArray[0]] = group.J2KU();
        for (int i = 1; i < edgeArray.Length; ++i)
          layoutGraphHider.Hide(edgeArray[i]);
      }
      // Scratch storage that MinCostFlow requires; it is dropped afterwards.
      IMapper<Node, int> potentials = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
      IMapper<Node, int> supplyOverride = Mappers.FromDelegate<Node, int>(supplyProvider.GetSupply, null);
      int result = FlowAlgorithms.MinCostFlow(graph, capacities, costs, supplyOverride, flow, potentials);
      layoutGraphHider.UnhideAll();
      return result;
    }

    /// <summary>
    /// Gives the source +Supply, the sink -Supply and every other node 0, so balance requires
    /// Supply units to move from source to sink. Source and Sink must be set first, because
    /// GetSupply calls Equals on them.
    /// </summary>
    private sealed class SupplyProvider
    {
      public Node Source;
      public int Supply;
      public Node Sink;
      public SupplyProvider()
      {
      }
      internal int GetSupply(Node node)
      {
        if (Source.Equals(node))
          return Supply;
        if (Sink.Equals(node))
          return -Supply;
        return 0;
      }
    }
  }

  /// <summary>
  /// Successive shortest path solver: each round searches with reduced costs, pushes the bottleneck
  /// amount along the path, updates potentials, then lets n29z raise some costs. All arrays are
  /// indexed by Node.Index and Edge.Index, so these must run from 0 to count-1.
  /// </summary>
  internal sealed class PotentialMinCostFlowSolver : IMinCostFlowSolver
  {
    private LayoutGraph graph;
    private int[] capacities;
    private int[] costs;
    private int[] distances;
    private int[] potentials;
    private int[] flows;
    private SharedCapacityEdges[] edgeGroups;
    private int edgeCount;
    private int nodeCount;
    private INodeIntPriorityQueue queue;
    private List<Node> settledNodes;
    private List<List<SharedCapacityEdges>> groupCycles;
    private Edge[] successors;
    private Edge[] predecessors;
    /// <summary>
    /// Two rows of four entries, one row per side, filled by n29z; a fifth interval makes it throw.
    /// </summary>
    private Edge[][] intervalStarts;
    private Edge[][] intervalEnds;

    /// <summary>
    /// Any exception from Solve, including its own for negative capacity, an unreached sink or too
    /// many intervals, restarts the whole call with SimpleMinCostFlowSolver on the same inputs.
    /// </summary>
    public int XNSc(LayoutGraph layoutGraph, Node source, Node sink, IMapper<Edge, int> edgeCosts, IMapper<Edge, int> flow, int supply, List<SharedCapacityEdges> groups, List<List<SharedCapacityEdges>> cycles, IMapper<Edge, Edge> predecessorMap, IMapper<Edge, Edge> successorMap)
    {
      try
      {
        return Solve(layoutGraph, source, sink, edgeCosts, flow, supply, groups, cycles, predecessorMap, successorMap);
      }
      catch (Exception)
      {
        SimpleMinCostFlowSolver fallback = new SimpleMinCostFlowSolver();
        return fallback.XNSc(layoutGraph, source, sink, edgeCosts, flow, supply, groups, cycles, predecessorMap, successorMap);
      }
    }

    private int Solve(LayoutGraph layoutGraph, Node source, Node sink, IMapper<Edge, int> edgeCosts, IMapper<Edge, int> flow, int supply, List<SharedCapacityEdges> groups, List<List<SharedCapacityEdges>> cycles, IMapper<Edge, Edge> predecessorMap, IMapper<Edge, Edge> successorMap)
    {
      edgeCount = layoutGraph.Edges.Count;
      nodeCount = layoutGraph.Nodes.Count;
      graph = layoutGraph;
      capacities = new int[edgeCount];
      costs = new int[edgeCount];
      distances = new int[nodeCount];
      edgeGroups = new SharedCapacityEdges[edgeCount];
      potentials = new int[nodeCount];
      flows = new int[edgeCount];
      object[] pathEdges = new object[nodeCount];
      int[] residualCapacities = new int[edgeCount];
      successors = new Edge[edgeCount];
      predecessors = new Edge[edgeCount];
      intervalStarts = new Edge[][] {new Edge[4], new Edge[4]};
      intervalEnds = new Edge[][] {new Edge[4], new Edge[4]};
      groupCycles = cycles;

      settledNodes = new List<Node>(layoutGraph.Nodes.Count);
      queue = new NodeBucketQueue(layoutGraph);
      // Each edge listed by a group's d2KK gets that group's capacity and a back reference to the
      // group. The search reads edgeGroups for every out-edge, so each edge is expected to belong
      // to some group.
      for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
      {
        SharedCapacityEdges group = groups[groupIndex];
        foreach (Edge edge in group.d2KK())
        {
          int index = edge.Index;
          edgeGroups[index] = group;
          capacities[index] = group.J2KU();
          if (capacities[index] < 0)
          {
            throw new System.ArgumentException("found negative capacity");
          }
        }
      }
      int remaining = supply;

      // Residual capacity starts equal to capacity because all flows start at 0; the successor and
      // predecessor maps are copied into arrays for n29z.
      foreach (Edge edge in graph.Edges)
      {
        int index = edge.Index;
        costs[index] = edgeCosts[edge];
        residualCapacities[index] = capacities[index];
        successors[edge.Index] = successorMap[edge];
        predecessors[edge.Index] = predecessorMap[edge];
      }
      // Checked once per round, so a long solve can be stopped between augmentations.
      var abortController = graph.Context.LayoutAbortController;
      while (remaining >= 1)
      {
        abortController.Check();
        FindShortestPath(source, sink, costs, residualCapacities, flows, pathEdges);
        int available;
        // Walking back from the sink, a forward path edge limits the amount by its residual
        // capacity and a backward edge by its current flow, capped by the remaining supply.
        // Example: remaining 3, forward residual 2 and backward flow 1 give an augmentation of 1.
        int augmentation = remaining;
        Node current = sink;
        while (current != source)
        {
          object pathElement = pathEdges[current.Index];
          if (pathElement is Edge)
          {
            Edge pathEdge = (Edge)pathElement;
            int index = pathEdge.Index;
            if (ReferenceEquals(current, pathEdge.Target))
            {
              available = residualCapacities[index];
              current = pathEdge.Source;
            }
            else
            {
              available = flows[index];
              current = pathEdge.Target;
            }
          }
          else
          {
            // A null entry, as left at the sink when the search never reached it, lands here and
            // ends the round with an exception.
            throw new System.Exception("Unknown predecesor type !");
          }
          if (available < augmentation)
          {
            augmentation = available;
          }
        }
        // Forward edges gain flow, lose residual capacity and add to their group's V2KF; backward
        // edges give flow back and regain residual capacity.
        current = sink;
        while (current != source)
        {
          int nodeIndex = current.Index;
          object pathElement = pathEdges[nodeIndex];
          if (pathElement is Edge)
          {
            Edge pathEdge = (Edge)pathElement;
            int index = pathEdge.Index;
            if (ReferenceEquals(current, pathEdge.Target))
            {
              flows[index] += augmentation;
              edgeGroups[index].V2KF += augmentation;
              residualCapacities[index] -= augmentation;
              current = pathEdge.Source;
            }
            else
            {
              flows[index] -= augmentation;
              residualCapacities[index] += augmentation;
              current = pathEdge.Target;
            }
          }
        }
        remaining -= augmentation;

        // Costs may change here, and the next search reads the same costs array.
        n29z();
      }
      // The returned cost uses the costs array after any changes by n29z, and the final flows are
      // copied into the caller's flow map.
      var totalCost = 0;
      foreach (Edge edge in graph.Edges)
      {
        int index = edge.Index;
        totalCost += flows[index]*costs[index];
        flow[edge] = flows[index];
      }
      return totalCost;
    }

    /// <summary>
    /// Dijkstra search over the residual graph with reduced length distance + potential(u) -
    /// potential(v) + cost on forward arcs and - cost on backward arcs. pathEdges records the edge
    /// that reached each node, and Solve reads these from the sink back to the source.
    /// </summary>
    private void FindShortestPath(Node source, Node sink, int[] edgeCosts, int[] residualCapacities, int[] edgeFlows, object[] pathEdges)
    {
      queue.Clear();

      // int.MaxValue marks a node not yet reached; that choice decides between Add and gNrR below.
      for (int nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++)
      {
        distances[nodeIndex] = int.MaxValue;
        pathEdges[nodeIndex] = null;
      }

      settledNodes.Clear();

      distances[source.Index] = 0;
      queue.Add(source, 0);
      while (!queue.Empty)
      {
        Node current = queue.yNre();
        int currentIndex = current.Index;
        settledNodes.Add(current);
        // The search stops once the sink is settled; nodes not settled by then are left out of the
        // potential update.
        if (ReferenceEquals(sink, current))
          break;
        int reducedDistance = distances[currentIndex] + potentials[currentIndex];
        for (Edge edge = current.FirstOutEdge; edge != null; edge = edge.Next)
        {
          int edgeIndex = edge.Index;
          // A forward arc is usable while it has residual capacity and its group's V2KF differs
          // from J2KV.
          if (residualCapacities[edgeIndex] >= 1 &&
            edgeGroups[edgeIndex].V2KF != edgeGroups[edgeIndex].J2KV)
          {
            Node neighbor = edge.Target;
            int neighborIndex = neighbor.Index;
            int distance = reducedDistance - potentials[neighborIndex] + edgeCosts[edgeIndex];
            if (distance < distances[neighborIndex])
            {
              if (Equals(distances[neighborIndex], int.MaxValue))
              {
                queue.Add(neighbor, distance);
              }
              else
              {
                queue.gNrR(neighbor, distance);
              }
              distances[neighborIndex] = distance;
              pathEdges[neighborIndex] = edge;
            }
          }
        }
        for (Edge edge = current.FirstInEdge; edge != null; edge = edge.NextLinked)
        {
          int edgeIndex = edge.Index;
          // Flow can be sent back along an in-edge only if that edge carries flow and its group
          // has at most one edge.
          if (edgeFlows[edgeIndex] >= 1 && edgeGroups[edgeIndex].d2KK().Count <= 1)
          {
            Node neighbor = edge.Source;
            int neighborIndex = neighbor.Index;
            int distance = reducedDistance - potentials[neighborIndex] - edgeCosts[edgeIndex];
            if (distance < distances[neighborIndex])
            {
              if (Equals(distances[neighborIndex], int.MaxValue))
              {
                queue.Add(neighbor, distance);
              }
              else
              {
                queue.gNrR(neighbor, distance);
              }
              distances[neighborIndex] = distance;
              pathEdges[neighborIndex] = edge;
            }
          }
        }
      }
      int sinkDistance = distances[sink.Index];
      // A zero sink distance leaves all potentials unchanged.
      if (sinkDistance == 0)
        return;

      // Each settled node's potential moves by its distance minus the sink distance; distances 0
      // and 4 with a sink distance of 7 shift potentials by -7 and -3.
      for (int i = 0; i < settledNodes.Count; i++)
      {
        int nodeIndex = settledNodes[i].Index;
        potentials[nodeIndex] += distances[nodeIndex] - sinkDistance;
      }
    }

    /// <summary>
    /// For each cycle of edge groups, finds flow used on both edges of a pair and splits the cycle
    /// into intervals that alternate between the two sides. When exactly four intervals are found,
    /// it sets cost 10000 on the partner edges inside them. It reads flows, successors and
    /// predecessors that Solve fills, so Solve must set them first.
    /// </summary>
    public void n29z()
    {
      for (var cycleIndex = 0; cycleIndex < groupCycles.Count; cycleIndex++)
      {
        List<SharedCapacityEdges> cycle = groupCycles[cycleIndex];
        if (cycle.Count == 0)
          continue;

        Edge current = cycle[0].d2KK().First;
        Edge start = null;
        Edge lastUsed = null;

        // The walk is capped at cycle.Count + 3 steps. Once any walked edge, including the current
        // one, has carried flow, it takes as start the partner of the first edge whose partner
        // carries flow.
        var steps = 0;
        do
        {
          if (flows[current.Index] > 0)
            lastUsed = current;
          if (lastUsed != null && flows[GetPartnerEdge(current).Index] > 0)
            start = GetPartnerEdge(current);
          current = successors[current.Index];
          steps++;
        } while ((start == null) && (steps < cycle.Count + 3));
        if (start != null)
        {
          int intervalIndex = 0;
          intervalStarts[0][0] = start;
          intervalEnds[0][0] = start;
          // side selects which edge of each pair counts as the current side, and it flips whenever
          // the other edge carries flow. intervalIndex grows on each flip from side 1 back to side
          // 0, so four full alternations reach index 3.
          int side = 0;

          for (Edge edge = predecessors[start.Index];
            !ReferenceEquals(edge, start); edge = predecessors[edge.Index])
          {
            Edge sameSide, otherSide;
            if (side == 0)
            {
              sameSide = edge;
              otherSide = GetPartnerEdge(edge);
            }
            else
            {
              otherSide = edge;
              sameSide = GetPartnerEdge(edge);
            }
            // While on one side, the latest edge there with flow extends that side's current
            // interval.
            if (flows[sameSide.Index] > 0)
              intervalEnds[side][intervalIndex] = sameSide;
            if (flows[otherSide.Index] > 0)
            {
              intervalIndex += side;
              if (intervalIndex > 3)
              {
                throw new Exception("Too many intervals !!!!");
              }
              side = 1 - side;
              intervalStarts[side][intervalIndex] = otherSide;
              intervalEnds[side][intervalIndex] = otherSide;
            }
          }

          // Only exactly four intervals change costs; side 0 is walked along predecessors from
          // start to end, and side 1 along successors from end to start.
          if (intervalIndex == 3)
          {
            for (int interval = 0; interval < 4; interval++)
            {
              for (Edge edge = intervalStarts[0][interval]; !ReferenceEquals(edge, intervalEnds[0][interval]);
                edge = predecessors[edge.Index])
                costs[GetPartnerEdge(edge).Index] = 10000;

              for (Edge edge = intervalEnds[1][interval]; !ReferenceEquals(edge, intervalStarts[1][interval]);
                edge = successors[edge.Index])
                costs[GetPartnerEdge(edge).Index] = 10000;
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the other of the first two edges in the group's c2Ka array: the second if edge is
    /// first, otherwise the first. Groups used here need at least two edges.
    /// </summary>
    private Edge GetPartnerEdge(Edge edge)
    {
      SharedCapacityEdges group = edgeGroups[edge.Index];
      var groupEdges = group.c2Ka();
      return !ReferenceEquals(groupEdges[0], edge) ? groupEdges[0] : groupEdges[1];
    }
  }
}
