using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{

  /// <summary>
  /// Computes an order of swimlanes that keeps swimlanes connected by edges or sharing a group close to each other.
  /// </summary>
  internal static class LayerSorter
  {
    /// <summary>
    /// Each iteration starts from a new random interleaving; the best result over all of them is
    /// kept.
    /// </summary>
    private const int NUMBER_OF_ITERATIONS = 5;

    /// <summary>
    /// Assigns new positions to the swimlanes of <paramref name="node2Swimlane"/> such that strongly connected swimlanes are placed close to each other.
    /// Uses 5 iterations.
    /// </summary>
    /// <param name="graph">Graph to optimize</param>
    /// <param name="node2Swimlane">A mapping from node to swimlane that the node is contained in and that specifies the ordering of the swimlanes</param>
    public static void Sort([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, SortPosition> node2Swimlane)
    {
      Sort(graph, node2Swimlane, NUMBER_OF_ITERATIONS, SwimlaneStructure.All);
    }

    /// <summary>
    /// Assigns new positions to the swimlanes of <paramref name="node2Swimlane"/> such that strongly connected swimlanes are placed close to each other.
    /// </summary>
    /// <param name="graph">Graph to optimize</param>
    /// <param name="node2Swimlane">A mapping from node to swimlane that the node is contained in and that specifies the ordering of the swimlanes</param>
    /// <param name="iterations">Number of iterations of the algorithm.</param>
    /// <param name="graphType">The <see cref="SwimlaneStructure"/> that is considered for the input <paramref name="graph"/>.</param>
    public static void Sort([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, SortPosition> node2Swimlane, int iterations, SwimlaneStructure graphType)
    {
      // Null input is ignored silently rather than thrown on.
      if (graph == null || node2Swimlane == null)
      {
        return;
      }
      // Consider grouping and swimlane edges to preserve swimlane structure and contiguous layouting of grouped nodes.
      LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
      IMapper<Edge, int> edgeWeights = structureGraph.CreateEdgeDataMap<int>();
      IMapper<Node, SortPosition> sortPosition = structureGraph.CreateNodeDataMap<SortPosition>();
      AddSwimlaneEdgesAndTraversalCosts(structureGraph, edgeWeights, graph, node2Swimlane, sortPosition, graphType);

      // Indexed by structure node index, which runs from 0 to Count-1 for nodes created in this
      // method.
      int[] positions = new int[structureGraph.Nodes.Count];
      int[] bestPositions = new int[structureGraph.Nodes.Count];
      double bestCost = Double.MaxValue;

      // Fixed seed makes the chosen order repeatable for the same input.
      var random = new RandomSource(7L);
      var freeNode = Mappers.FromNodeArray(new bool[structureGraph.Nodes.Count]);
      var fixedNodes = new List<Node>();
      var freeNodes = new List<Node>();
      foreach (Node node in structureGraph.Nodes)
      {
        var info = sortPosition[node];
        if (info.Fixed)
        {
          fixedNodes.Add(node);
          freeNode[node] = false;
        }
        else
        {
          freeNodes.Add(node);
          freeNode[node] = true;
        }
      }

      var fixedNodesArr = fixedNodes.ToArray();
      var freeNodesArr = freeNodes.ToArray();

      // sort free nodes by their position
      Array.Sort(freeNodesArr, (n1, n2) =>
      {
        SortPosition i1 = sortPosition[n1];
        SortPosition i2 = sortPosition[n2];
        if (i1.Position > i2.Position)
        {
          return 1;
        }
        return i1.Position < i2.Position ? -1 : 0;
      });

      // Builds the first candidate order.
      Node[] nodes = MergeShuffle(fixedNodesArr, freeNodesArr, random);
      // repeat the algorithm to find the best position
      for (int i = 0; i < iterations; ++i)
      {
        // remember positions
        for (int index = 0; index < nodes.Length; index++)
        {
          positions[nodes[index].Index] = index;
        }
        double cost = ComputeCost(structureGraph, edgeWeights, positions);

        // iterate through layer
        // swap adjacent nodes if the cost decrease
        bool swapped;
        do
        {
          swapped = false;
          for (int j = 1; j < nodes.Length; ++j)
          {
            // A pair of two free nodes is never swapped, so the free nodes keep their sorted
            // relative order while fixed nodes move among them.
            if (freeNode[nodes[j - 1]] && freeNode[nodes[j]])
            {
              continue;
            }
            // Delta is the change of total cost if the two neighbors trade places; only a strict
            // decrease is taken, so the loop ends.
            double delta = ComputeSwapDelta(nodes[j - 1], nodes[j], positions, edgeWeights);
            if (delta < 0)
            {
              // The left node moves one step right and the right node one step left, matching the
              // swap below.
              positions[nodes[j - 1].Index]++;
              positions[nodes[j].Index]--;
              Node swapNode = nodes[j - 1];
              nodes[j - 1] = nodes[j];
              nodes[j] = swapNode;
              cost += delta;
              swapped = true;
            }
          }
        } while (swapped);
        // if we found better positions save them
        if (bestCost > cost)
        {
          for (int j = 0; j < positions.Length; ++j)
          {
            bestPositions[j] = positions[j];
          }
          bestCost = cost;
        }
        // repeat algorithm
        nodes = MergeShuffle(fixedNodesArr, freeNodesArr, random);
      }
      // update positions
      foreach (Node node in structureGraph.Nodes)
      {
        // Writes back into the shared SortPosition objects, so the caller's node2Swimlane sees the
        // new order.
        sortPosition[node].Position = bestPositions[node.Index];
      }
      structureGraph.DisposeDataMap(sortPosition);
      structureGraph.DisposeDataMap(edgeWeights);
      structureGraph.Clear();
    }

    /// <summary>
    /// Shuffles fixedNodes in place, so each call changes the shared array.
    /// </summary>
    private static Node[] MergeShuffle(Node[] fixedNodes, Node[] freeNodes, RandomSource random)
    {
      random.HRJ(fixedNodes);
      Node[] output = new Node[fixedNodes.Length + freeNodes.Length];
      int fixedIndex = 0;
      int freeIndex = 0;
      // randomly interleave the shuffled fixed nodes with the free nodes, keeping the order of the free nodes
      for (int i = 0; i < output.Length; i++)
      {
        int remaining = fixedNodes.Length - fixedIndex + freeNodes.Length - freeIndex;
        // Picking a fixed node with probability remaining fixed / remaining total gives every
        // interleaving the same chance; e.g. 2 fixed, 3 free: first pick is fixed with chance 2/5.
        if (random.PNoX(remaining) < fixedNodes.Length - fixedIndex)
        {
          output[i] = fixedNodes[fixedIndex++];
        }
        else
        {
          output[i] = freeNodes[freeIndex++];
        }
      }
      return output;
    }

    /// <summary>
    /// Updates <paramref name="structureGraph"/> with edges that reflect the (constant) traversal costs from swimlane to swimlane and adds temporary edges between siblings in a structure (grouping hierarchy).
    /// </summary>
    private static void AddSwimlaneEdgesAndTraversalCosts(LayoutGraph structureGraph, IMapper<Edge, int> edgeWeights, LayoutGraph graph, IMapper<Node, SortPosition> node2Swimlane, IMapper<Node, SortPosition> sortPosition, SwimlaneStructure graphType)
    {
      // One structure node per distinct swimlane; nodes with no swimlane are ignored.
      IDictionary<SortPosition, Node> swimlaneNodes = new Dictionary<SortPosition, Node>();
      foreach (Node node in graph.Nodes)
      {
        SortPosition swimlane = node2Swimlane[node];
        if (swimlane != null && !swimlaneNodes.ContainsKey(swimlane))
        {
          Node swimlaneNode = structureGraph.CreateNode();
          swimlaneNodes[swimlane] = swimlaneNode;
          sortPosition[swimlaneNode] = swimlane;
        }
      }
      // Upper-triangle matrix of the single structure edge for each swimlane pair, so repeated
      // connections add weight instead of parallel edges.
      Edge[][] movement = ArrayHelper.CreateJaggedArray<Edge>(structureGraph.Nodes.Count, structureGraph.Nodes.Count);
      if (graphType == SwimlaneStructure.Grouping || graphType == SwimlaneStructure.All)
      {
        AddGroupSiblingEdges(graph, structureGraph, node2Swimlane, swimlaneNodes, edgeWeights, movement);
      }
      if (graphType == SwimlaneStructure.Swimlanes || graphType == SwimlaneStructure.All)
      {
        AddSwimlaneEdges(graph, structureGraph, node2Swimlane, swimlaneNodes, edgeWeights, movement);
      }
    }

    private static void AddSwimlaneEdges(LayoutGraph graph, LayoutGraph structureGraph, IMapper<Node, SortPosition> node2Swimlane, IDictionary<SortPosition, Node> swimlaneNodes, IMapper<Edge, int> edgeWeights, Edge[][] movement)
    {
      Node[] structureNodes = structureGraph.Collect_All_Nodes();
      foreach (Edge edge in graph.Edges)
      {
        SortPosition swimlane1 = node2Swimlane[edge.Source];
        SortPosition swimlane2 = node2Swimlane[edge.Target];
        if (swimlane1 == null || swimlane2 == null)
        {
          continue;
        }
        Node sNode = swimlaneNodes[swimlane1];
        Node tNode = swimlaneNodes[swimlane2];
        // Edges within one swimlane do not affect lane order and are skipped.
        if (sNode != tNode)
        {
          int min = Math.Min(sNode.Index, tNode.Index);
          int max = Math.Max(sNode.Index, tNode.Index);
          if (movement[min][max] == null)
          {
            Edge newEdge = structureGraph.CreateEdge(structureNodes[min], structureNodes[max]);
            movement[min][max] = newEdge;
            // weight counts the edges between both swimlanes
            edgeWeights[newEdge] = 1;
          }
          else
          {
            Edge newEdge = movement[min][max];
            edgeWeights[newEdge]++;
          }
        }
      }
    }

    private static void AddGroupSiblingEdges(LayoutGraph graph, LayoutGraph structureGraph, IMapper<Node, SortPosition> node2Swimlane, IDictionary<SortPosition, Node> swimlaneNodes, IMapper<Edge, int> edgeWeights, Edge[][] movement)
    {
      if (!LayoutGraphHelper.IsGrouped(graph))
      {
        return; // no groups in graph -> no group structure
      }
      LayoutGraphGrouping groupHelper = LayoutGraphGrouping.CreateReadOnlyView(graph);
      // Marks swimlanes already listed for the current group so each appears once; it is reset
      // after each group.
      IMapper<Node, bool> visited = structureGraph.CreateNodeDataMap<bool>();
      foreach (Node node in graph.Nodes)
      {
        if (!groupHelper.IsGroupNode(node))
        {
          continue;
        }
        YList<Node> siblings = new YList<Node>();
        // All descendants count, so nested groups also pull the lanes of their inner members
        // together.
        foreach (Node member in groupHelper.GetDescendants(node))
        {
          if (!groupHelper.IsGroupNode(member))
          {
            SortPosition swimlane = node2Swimlane[member];
            if (swimlane != null)
            {
              Node swimlaneNode = swimlaneNodes[swimlane];
              if (!visited[swimlaneNode])
              {
                siblings.Add(swimlaneNode);
                visited[swimlaneNode] = true;
              }
            }
          }
        }
        Node[] groupSiblings = siblings.ToArray();
        // sibling adjacencies are added and become part of the shortest paths between any two nodes in the structure graph
        for (int i = 0; i < groupSiblings.Length - 1; ++i)
        {
          Node sibling1 = groupSiblings[i];
          for (int j = i + 1; j < groupSiblings.Length; ++j)
          {
            Node sibling2 = groupSiblings[j];
            Node src = sibling1.Index < sibling2.Index ? sibling1 : sibling2;
            Node tar = sibling1.Index < sibling2.Index ? sibling2 : sibling1;
            if (movement[src.Index][tar.Index] == null)
            {
              Edge newEdge = structureGraph.CreateEdge(src, tar);
              movement[src.Index][tar.Index] = newEdge;
              // One shared group adds 10, ten times one graph edge; e.g. two lanes sharing a group
              // and linked by 3 edges weigh 13.
              edgeWeights[newEdge] = 10; // high weight keeps swimlanes of a group together
            }
            else
            {
              Edge newEdge = movement[src.Index][tar.Index];
              edgeWeights[newEdge] += 10;
            }
          }
        }
        foreach (Node sibling in siblings)
        {
          visited[sibling] = false;
        }
      }
      structureGraph.DisposeDataMap(visited);
    }

    /// <summary>
    /// Assumes second sits directly right of first; a neighbor at the partner's position keeps the
    /// same distance after the swap and is skipped.
    /// </summary>
    private static double ComputeSwapDelta(Node first, Node second, int[] positions, IMapper<Edge, int> edgeWeights)
    {
      int delta = 0;
      int firstPosition = positions[first.Index];
      int secondPosition = positions[second.Index];
      foreach (Edge edge in first.Edges)
      {
        int p = positions[edge.Opposite(first).Index];
        if (p != secondPosition) // only count real swaps
        {
          // E.g. first at 2 with a neighbor at 5 and weight 1: moving to 3 gives 4 - 9 = -5.
          delta = (int)(delta + edgeWeights[edge] * (SquaredDistance(firstPosition + 1, p) - SquaredDistance(firstPosition, p)));
        }
      }
      foreach (Edge edge in second.Edges)
      {
        int p = positions[edge.Opposite(second).Index];
        if (p != firstPosition) // only count real swaps
        {
          delta = (int)(delta + edgeWeights[edge] * (SquaredDistance(secondPosition - 1, p) - SquaredDistance(secondPosition, p)));
        }
      }
      return delta;
    }

    private static double ComputeCost(LayoutGraph structureGraph, IMapper<Edge, int> edgeWeights, int[] positions)
    {
      double cost = 0;
      foreach (Node node in structureGraph.Nodes)
      {
        int sourcePosition = positions[node.Index];
        // Each structure edge is counted once via its source, giving the sum of weight times
        // squared position distance.
        foreach (Edge edge in node.OutEdges)
        {
          int targetPosition = positions[edge.Target.Index];
          cost += edgeWeights[edge] * SquaredDistance(sourcePosition, targetPosition);
        }
      }
      return cost;
    }

    /// <summary>
    /// Squared distance penalizes far-apart lanes more than several short gaps.
    /// </summary>
    private static double SquaredDistance(int first, int second)
    {
      return Math.Pow(Math.Abs(first - second), 2);
    }


    /// <summary>
    /// Sort position in swimlane sorting
    /// </summary>
    internal class SortPosition
    {
      /// <summary>
      /// position of swimlane node
      /// </summary>
      int position;
      /// <summary>
      /// whether or not the node needs to be fixed (set if it is a port node)
      /// </summary>
      bool isFixed;

      public SortPosition(int position, bool isFixed)
      {
        this.position = position;
        Fixed = isFixed;
      }

      /// <summary>
      /// the swimlane node position the node must be kept at
      /// </summary>
      public int Position
      {
        get
        {
          return position;
        }
        set
        {
          // Positions must be non-negative; a negative value throws.
          if (value < 0)
          {
            throw new ArgumentException("Negative position: " + value);
          }
          this.position = value;
        }
      }


      /// <summary>
      /// whether or not the node needs to be fixed (set if it is a port node)
      /// </summary>
      public bool Fixed
      {
        get
        {
          return isFixed;
        }
        set
        {
          this.isFixed = value;
        }
      }
    }
  }
}
