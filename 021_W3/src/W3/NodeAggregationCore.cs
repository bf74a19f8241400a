/*
 * Groups nodes into a hierarchy of NodeAggregationInfo objects grown from seed nodes. Nodes
 * flagged true under AggregationNodeDataKey become candidates. If connecting is enabled, the
 * candidate set can grow with nodes on shortest paths between candidates. Self-loops and all edges
 * outside a maximum-weight spanning tree are then hidden. Each candidate grows a depth-first
 * region over the remaining tree edges, and nodes are placed under fresh block infos once a
 * per-info child limit is hit. Every node's final info is written to the item data under
 * AggregationInfoDataKey, and all hidden edges are restored.
 */
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class NodeAggregationCore
  {
    public static readonly NodeDataKey<NodeAggregationInfo> AggregationInfoDataKey = bXdP.EXdr;

    public static readonly NodeDataKey<bool> AggregationNodeDataKey = bXdP.eXdo;

    private bool connectCandidates;
    private System.TimeSpan maximumDuration = System.TimeSpan.MaxValue;
    /// <summary>
    /// An info takes neighbors directly while its childCount is below maximumChildCount - 1, which
    /// is 9 with the default of 10. After that, further neighbors go into block infos.
    /// </summary>
    private int maximumChildCount = 10;
    /// <summary>
    /// CollectNeighbors extends a node's direct neighbor list through chains until it holds this
    /// many nodes.
    /// </summary>
    private int preferredNeighborCount = 5;

    /// <summary>
    /// Adds only a counter of assigned children, which the region growth checks against the child
    /// limit. Both constructors pass their arguments unchanged to NodeAggregationInfo.
    /// </summary>
    private sealed class CountingAggregationInfo : NodeAggregationInfo
    {
      internal int childCount;

      internal CountingAggregationInfo(NodeAggregationInfo info) : base(info)
      {
      }

      internal CountingAggregationInfo(NodeAggregationInfo blockInfo, bool aggregatedNode) : base(blockInfo, aggregatedNode)
      {
      }
    }

    public bool IsConnectingCandidates()
    {
      return connectCandidates;
    }

    public void SetConnectingCandidates(bool flag)
    {
      this.connectCandidates = flag;
    }

    public int GetPreferredNeighborCount()
    {
      return this.preferredNeighborCount;
    }

    public void SetPreferredNeighborCount(int num)
    {
      this.preferredNeighborCount = num;
    }

    public int GetMaximumChildCount()
    {
      return this.maximumChildCount;
    }

    public void SetMaximumChildCount(int num)
    {
      this.maximumChildCount = num;
    }

    public System.TimeSpan GetMaximumDuration()
    {
      return this.maximumDuration;
    }

    public void SetMaximumDuration(System.TimeSpan span)
    {
      this.maximumDuration = span;
    }

    public void Aggregate(LayoutGraph graph)
    {
      // Both item data maps must be registered on the graph context, or an ArgumentException is
      // thrown before anything is hidden.
      var nodeAggregations = graph.Context.GetItemData<NodeAggregationInfo>(AggregationInfoDataKey);
      if (nodeAggregations == null)
      {
        throw new System.ArgumentException("No item data registered with key " + AggregationInfoDataKey);
      }

      var aggregationNodes = graph.Context.GetItemData<bool>(AggregationNodeDataKey);
      if (aggregationNodes == null)
      {
        throw new System.ArgumentException("No item data registered with key " + AggregationNodeDataKey);
      }

      LayoutGraphHider hider = new LayoutGraphHider(graph);
      foreach (Edge edge in graph.Edges)
      {
        if (edge.SelfLoop)
        {
          hider.Hide(edge);
        }
      }

      YList<Node> candidateNodes = new YList<Node>();
      // Candidates are fixed: region growth never assigns them to another region, so each region
      // stops where another candidate begins.
      HashSet<Node> fixNodes = new HashSet<Node>();
      foreach (Node node in graph.Nodes)
      {
        if (aggregationNodes[node])
        {
          candidateNodes.Add(node);
          fixNodes.Add(node);
        }
      }

      if (IsConnectingCandidates())
      {
        // Can append path nodes to both candidateNodes and fixNodes, so they also become seeds.
        ConnectCandidates(candidateNodes, fixNodes, graph);
      }

      // From here on only spanning-tree edges are visible, so node.Neighbors in the region growth
      // follows the tree.
      HideNonSpanningTreeEdges(candidateNodes, graph, hider);
      IMapper<Node, IList<object>> parentBlockMapper = graph.CreateNodeDataMap<IList<object>>();
      IMapper<Node, NodeAggregationInfo> aggregationInfos = graph.CreateNodeDataMap<NodeAggregationInfo>();
      // Shared top-level info: each candidate's info is built from it, and unreached nodes are
      // later placed under it as non-aggregated.
      CountingAggregationInfo root = new CountingAggregationInfo(null, true);
      foreach (Node candidate in candidateNodes)
      {
        aggregationInfos[candidate] = new CountingAggregationInfo(root);
      }

      foreach (Node candidate in candidateNodes)
      {
        // A stack holds the nodes of this candidate's region that still need their neighbors
        // assigned.
        YList<Node> cursor = new YList<Node>(candidate);
        while (cursor.tRP != 0)
        {
          Node node = cursor.Pop();
          CountingAggregationInfo parentInfo = (CountingAggregationInfo)aggregationInfos[node];
          YList<Node> list = CollectNeighbors(node, aggregationInfos, fixNodes);
          foreach (Node neighbor in list)
          {
            // Only unfixed, still unassigned neighbors are taken, so a node joins the first region
            // that reaches it.
            if (!fixNodes.Contains(neighbor) && aggregationInfos[neighbor] == null)
            {
              cursor.Push(neighbor);
              CountingAggregationInfo result;
              if (parentInfo.childCount < (GetMaximumChildCount() - 1))
              {
                result = parentInfo;
              }
              else
              {
                CountingAggregationInfo block = null;
                // Per node, the block infos created once its own info was full; a block is reused
                // until it is full too. With the default limit, a node's info takes 9 neighbors.
                // The 10th neighbor creates block1, which raises the node's count to 10, and
                // block1 then takes 9 more.
                IList<object> parentBlocks = parentBlockMapper[node];
                if (parentBlocks != null)
                {
                  foreach (CountingAggregationInfo candidateBlock in parentBlocks)
                  {
                    if (candidateBlock.childCount < (GetMaximumChildCount() - 1))
                    {
                      block = candidateBlock;
                      break;
                    }
                  }
                }

                if (block == null)
                {
                  block = new CountingAggregationInfo(parentInfo, true);
                  parentInfo.childCount = parentInfo.childCount + 1;
                  if (parentBlocks == null)
                  {
                    parentBlocks = new List<object>();
                    parentBlockMapper[node] = parentBlocks;
                  }

                  parentBlocks.Add(block);
                }

                result = block;
              }

              // The neighbor gets its own info built from the chosen parent or block, and that
              // parent's counter counts it.
              aggregationInfos[neighbor] = new CountingAggregationInfo(result);
              result.childCount = result.childCount + 1;
            }
          }
        }
      }

      // Unreached nodes get a non-aggregated info under root, and any info still without a parent
      // is attached to root.
      foreach (Node node in graph.Nodes)
      {
        NodeAggregationInfo nodeAggregationInfo = aggregationInfos[node];
        if (nodeAggregationInfo == null)
        {
          NodeAggregationInfo info = new NodeAggregationInfo(root, false);
          aggregationInfos[node] = info;
        }
        else if (nodeAggregationInfo.ParentNodeAggregation == null)
        {
          nodeAggregationInfo.SetParentNodeAggregation(root);
        }
      }

      foreach (Node node in graph.Nodes)
      {
        // Copied into the registered item data before the temporary maps are disposed.
        nodeAggregations[node] = aggregationInfos[node];
      }

      graph.DisposeDataMap(aggregationInfos);
      graph.DisposeDataMap(parentBlockMapper);
      hider.UnhideAll();
    }

    /// <summary>
    /// Edge weight comes from EdgeWeightDataKey data, else from the larger endpoint
    /// NodeWeightDataKey value, else 1; negatives become 0. A temporary helper node is joined to
    /// every candidate with weight maxWeight + 1, and the spanning tree minimizes maxEdgeWeight -
    /// weight. Helper edges therefore cost 0 and real edges cost at least 1. For example, with
    /// maxWeight 3 the helper edges cost 0, a weight-3 edge costs 1 and a weight-0 edge costs 4.
    /// The zero-cost star enters the tree first, so no real path between two candidates can close
    /// it. After the helper is removed, each tree component holds at most one candidate.
    /// </summary>
    private void HideNonSpanningTreeEdges(YList<Node> candidateSet, LayoutGraph graph, LayoutGraphHider graphHider)
    {
      var weightData = graph.Context.GetItemData<double>(LayoutGraphNodeAggregation.EdgeWeightDataKey);
      var nodeWeightData = graph.Context.GetItemData<double>(LayoutGraphNodeAggregation.NodeWeightDataKey);
      var edgeWeights = graph.CreateEdgeDataMap<double>();
      double maxWeight = 0d;
      foreach (Edge e in graph.Edges)
      {
        var edgeWeight = weightData != null
          ? weightData[e]
          : nodeWeightData != null
            ? System.Math.Max(nodeWeightData[e.Source], nodeWeightData[e.Target])
            : 1;
        edgeWeights[e] = System.Math.Max(0, edgeWeight);
        if (edgeWeight > maxWeight)
        {
          maxWeight = edgeWeight;
        }
      }

      Node helper = graph.CreateNode();
      var maxEdgeWeight = maxWeight + 1;
      foreach (Node n in candidateSet)
      {
        Edge e = graph.CreateEdge(helper, n, null, RelativePosition.After, null, RelativePosition.After);
        edgeWeights[e] = maxEdgeWeight;
      }

      var mstEdges =
        new HashSet<Edge>((IEnumerable<Edge>) SpanningTrees.MinimumSpanningTree(graph,
          Mappers.FromDelegate<Edge, double>(e => maxEdgeWeight - edgeWeights[e], null)));
      graph.Remove(helper);
      graph.DisposeDataMap(edgeWeights);

      // only use spanning tree edges for layout graph aggregation
      foreach (Edge e in graph.Edges)
      {
        if (!mstEdges.Contains(e))
        {
          graphHider.Hide(e);
        }
      }
    }

    /// <summary>
    /// Scans outgoing edges for a target that is unvisited, not in set or candidateSet, not the
    /// node itself and still unassigned. It prefers the first such target with out-degree 1, else
    /// takes the first of any, else returns null.
    /// </summary>
    private Node FindNextChainNode(Node node, IMapper<Node, NodeAggregationInfo> nodeInfo, HashSet<Node> candidateSet,
      HashSet<Node> set, HashSet<Node> visited)
    {
      YList<Node> result = new YList<Node>();
      YList<Node> list = new YList<Node>();
      foreach (Edge outEdge in node.OutEdges)
      {
        Node target = outEdge.Target;
        if (!visited.Contains(target) && !set.Contains(target) && !target.Equals(node) &&
            !candidateSet.Contains(target))
        {
          if (nodeInfo[target] == null)
          {
            if (target.OutDegree == 1)
            {
              result.Add(target);
            }

            list.Add(target);
          }
        }
      }

      if (result.Count > 0)
      {
        return result.First;
      }

      if (list.Count > 0)
      {
        return list.First;
      }

      return null;
    }

    /// <summary>
    /// Follows FindNextChainNode step by step from node and marks each step in visited, so a chain
    /// never repeats a node. The start node itself is not included.
    /// </summary>
    private YList<Node> CollectChain(Node node, IMapper<Node, NodeAggregationInfo> nodeInfo, HashSet<Node> candidateSet,
      HashSet<Node> set, HashSet<Node> visited)
    {
      Node next = FindNextChainNode(node, nodeInfo, candidateSet, set, visited);
      YList<Node> result = new YList<Node>();
      if (next != null && visited.Add(next))
      {
        while (next != null)
        {
          result.Add(next);
          next = FindNextChainNode(next, nodeInfo, candidateSet, set, visited);
          if (next != null)
          {
            visited.Add(next);
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Starts with the direct neighbors that are unfixed and unassigned. If there is at least one
    /// but fewer than the preferred count, chains reached from the neighbors are added until that
    /// count is hit or the worklist runs out. The result is ordered by ascending degree.
    /// </summary>
    private YList<Node> CollectNeighbors(Node node, IMapper<Node, NodeAggregationInfo> nodeInfo, HashSet<Node> set)
    {
      YList<Node> result = new YList<Node>();
      foreach (Node neighbor in node.Neighbors)
      {
        if (!set.Contains(neighbor) && nodeInfo[neighbor] == null)
        {
          result.Add(neighbor);
        }
      }

      if (result.Count > 0 && result.Count < this.GetPreferredNeighborCount())
      {
        // The worklist is seeded with every neighbor, assigned or not, so it is non-empty on the
        // first Pop. Emptiness is checked only after each pass.
        YList<Node> queue = new YList<Node>(node.GetNeighborCursor());
        HashSet<Node> collected = new HashSet<Node>(queue);
        HashSet<Node> visited = new HashSet<Node>(queue);
        bool done = false;

        while (!done)
        {
          Node next = queue.Pop();
          foreach (Node current in CollectChain(next, nodeInfo, set, collected, visited))
          {
            if (!current.Equals(node) && !set.Contains(current) && nodeInfo[current] == null)
            {
              if (collected.Add(current))
              {
                queue.Add(current);
                result.Add(current);
              }

              // The result grows by one at a time from below the preferred count, so the equality
              // is hit exactly.
              if (result.Count == this.GetPreferredNeighborCount())
              {
                done = true;
                break;
              }
            }
          }

          if (queue.Count == 0)
          {
            done = true;
          }
        }
      }

      result.Sort((o1, o2) =>
      {
        Node first = o1;
        Node second = o2;
        if (first.Degree < second.Degree)
        {
          return -1;
        }

        if (first.Degree > second.Degree)
        {
          return 1;
        }

        return 0;
      });
      return result;
    }

    /// <summary>
    /// Skips the work if the candidates already connect among themselves. Otherwise it builds a
    /// shortest-path tree from the first candidate and walks each candidate back along
    /// previousEdges, adding every newly met node to both sets. The walk stops at a node already
    /// fixed, because the path beyond it is already joined.
    /// </summary>
    private static void ConnectCandidates(YList<Node> aggregationCandidates, HashSet<Node> fixNodes, LayoutGraph graph)
    {
      if (IsConnected(aggregationCandidates))
      {
        return;
      }

      double[] distances = new double[graph.Nodes.Count];
      Edge[] previousEdges = new Edge[graph.Nodes.Count];
      Node first = aggregationCandidates.First;
      ShortestPaths.mXqk(graph, first, false, distances, previousEdges);
      foreach (Node candidate in aggregationCandidates)
      {
        Node current = candidate;
        Edge edge = previousEdges[current.Index];
        while (edge != null)
        {
          Node opposite = edge.Opposite(current);
          if (!fixNodes.Add(opposite))
          {
            break;
          }

          aggregationCandidates.Add(opposite);
          edge = previousEdges[opposite.Index];
          current = opposite;
        }
      }
    }

    /// <summary>
    /// Fewer than two candidates count as connected. Otherwise a structure graph gets one node per
    /// candidate and an edge for each Successors link between two candidates. tempNodeMap yields
    /// null for non-candidates, which drops those links.
    /// </summary>
    private static bool IsConnected(YList<Node> aggregationCandidates)
    {
      if (aggregationCandidates.Count < 2)
      {
        return true;
      }

      LayoutGraph tempGraph = LayoutGraph.CreateStructureGraph();
      IMapper<Node, Node> tempNodeMap = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
      foreach (Node candidate in aggregationCandidates)
      {
        Node tempCandidate = tempGraph.CreateNode();
        tempNodeMap[candidate] = tempCandidate;
      }

      foreach (Node candidate in aggregationCandidates)
      {
        Node tempCandidateSource = tempNodeMap[candidate];
        foreach (Node candidateTarget in candidate.Successors)
        {
          Node tempCandidateTarget = tempNodeMap[candidateTarget];
          if (tempCandidateTarget != null)
          {
            tempGraph.CreateEdge(tempCandidateSource, tempCandidateTarget, null, RelativePosition.After,
              null, RelativePosition.After);
          }
        }
      }

      return GraphConnectivity.IsConnected(tempGraph);
    }
  }
}
