/*
 * Keeps the sequence constraints of a hierarchical layout in a separate structure graph. Its nodes
 * stand for constrained layout nodes, group heads and tails, column markers and one top node, and
 * an edge u→v means u comes before v. mNjC builds this data for the current run and stashes any
 * earlier data; FNjB folds the stashed data back in through Merge, so each mNjC must be paired
 * with an FNjB before Dispose. Between the two calls, mNjZ derives minimum layers and slack from
 * longest paths, and XNjI answers precedence queries from reachability or head/tail orientation.
 * QNjs and qNj6 add the current in-layer order as temporary chain edges, break any resulting
 * cycles with weighted MakeAcyclic, and order nodes by the topological numbers that result.
 */
namespace W3
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using zaldaNia.Analysis;
    using zaldaNia.Annotations;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Grid;
    using zaldaNia.Layout.Hierarchical;
    using zaldaNia.Utils;

    #pragma warning disable CS1591

    /// <summary>
    /// Supports sequence constraints in the hierarchical layout. It maintains an auxiliary constraint graph,
    /// derives the layering of that graph and orders the nodes of each layer accordingly.
    /// </summary>
    internal sealed class SequenceConstraintLayerer : IHierarchicalConstraintSupport  {
      
      /// <summary>
      /// Set from the constructor's second argument and passed to MyInternalData as its fourth
      /// argument, where it becomes skipGroupRedirection and turns off the moving of constraint
      /// edges between groups.
      /// </summary>
      private readonly bool coreAlgorithmEnabled;
      /// <summary>
      /// Set from the third constructor argument and passed on as useReachabilityMatrix, which
      /// picks the full reachability table over the per-layer reachability lists.
      /// </summary>
      private readonly bool selfLoopProcessing;
      /// <summary>
      /// Constraint data of the run in progress. It is null before mNjC and after Dispose; the
      /// public methods either return early or throw while it is null.
      /// </summary>
      private MyInternalData internalData;
      /// <summary>
      /// Holds the data of an enclosing run while a nested run builds its own. FNjB merges it back
      /// and clears it, and Dispose throws while it is still set. It holds one level only: a second
      /// mNjC before FNjB replaces it.
      /// </summary>
      private MyInternalData stashedData;
      /// <summary>
      /// Picked up from the graph context in mNjC and read only by Abort, which lets
      /// ArrangeNodeOrder choose how cycles are resolved.
      /// </summary>
      private LayoutAbortController abortController;
      /// <summary>
      /// Set from the first constructor argument. When true, ArrangeNodeOrder replaces the chain
      /// edges with all-pairs edges even when the order was preinitialized, provided Abort also
      /// returns true.
      /// </summary>
      private readonly bool interlayerEdgeResolutionReference;
      [NotNull]
      internal static readonly ValueDataKey<IReadOnlyList<HierarchicalLayoutLayer>> LayersKey = bXdP.aXWp;
      /// <summary>
      /// Passed to MyInternalData, where GenerateEdgeSequence uses it to expand the edge of a bend
      /// node into the edges whose constraints that node carries; it may be null.
      /// </summary>
      private readonly K7yt sequenceConstraintFactory;

      internal SequenceConstraintLayerer(bool orderInLayerEnabled, bool intraLayerPosEnabled, bool perfectBalanceEnabled, K7yt scFactory) {
        interlayerEdgeResolutionReference = orderInLayerEnabled;
        coreAlgorithmEnabled = intraLayerPosEnabled;
        selfLoopProcessing = perfectBalanceEnabled;
        sequenceConstraintFactory = scFactory;
      }
      
      /// <summary>
      /// Throws while a stashed run is still pending, that is, when mNjC was called without the
      /// matching FNjB. Otherwise it drops the run data, so later calls see an uninitialized state.
      /// </summary>
      public void Dispose() {
        if (stashedData != null) {
          throw new InvalidOperationException("Internal sequence constraints not disposed.");
        }
        internalData = null;
        abortController = null;
      }
      
      /// <summary>
      /// True when the node has a node constraint of its own, or when any outgoing or incoming edge
      /// has an edge constraint. It is false when neither constraint map is registered in the
      /// context.
      /// </summary>
      public bool XNjI(LayoutGraph graph, Node layerNode) {
        IMapper<Node, OrderingConstraintElement> nodeMap = graph.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
        IMapper<Edge, OrderingConstraintElement> edgeMap = graph.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
        if (nodeMap != null && nodeMap[layerNode] != null) {
          return true;
        }
        if (edgeMap != null) {
          for (Edge edge = layerNode.firstOutEdge; edge != null; edge = edge.next) {
            if (edgeMap[edge] != null) {
              return true;
            }
          }
          for (Edge edge = layerNode.firstInEdge; edge != null; edge = edge.nextLinked) {
            if (edgeMap[edge] != null) {
              return true;
            }
          }
        }
        return false;
      }
      
      /// <summary>
      /// Precedence query on the current constraint data. It answers false when no data exists,
      /// when either node is a bend node, and when neither node has a representative.
      /// </summary>
      public bool XNjI(LayoutGraph graph, Node a, Node b) {
        if (internalData == null) {
          return false;
        }
        if (internalData.IsBendNode(a) || internalData.IsBendNode(b)) {
          return false;
        }
        Node na = internalData.GetRepresentative(a);
        Node nb = internalData.GetRepresentative(b);
        if (na != null) {
          SCAReversalInfo ria = internalData.GetInfo(na);
          if (nb != null) {
            SCAReversalInfo rib = internalData.GetInfo(nb);
            // When both representatives carry a reachability index, the answer is whether b's
            // representative can be reached from a's. Otherwise orientation decides: a must be at
            // the head, b must be at the tail, or, when neither has an index, the two orientations
            // must differ.
            if (ria.index > -1) {
              if (rib.index > -1) {
                return internalData.IsReachable(ria.index, rib.index);
              } else {
                return ria.IsLeft();
              }
            } else {
              if (rib.index > -1) {
                return rib.IsRight();
              } else {
                return ria.orientation != rib.orientation;
              }
            }
          } else {
            // With a representative for a only, the answer is true only when a is at the head;
            // with one for b only, it is true only when b is at the tail.
            return ria.IsLeft();
          }
        } else if (nb != null) {
          return internalData.GetInfo(nb).IsRight();
        } else {
          return false;
        }
      }
      
      /// <summary>
      /// Fills layerIdx with a minimum layer and positions with the number of layers a node may
      /// still move down. Both arrays are indexed by graph node index and are computed from longest
      /// paths in the constraint graph.
      /// </summary>
      public void mNjZ(LayoutGraph graph, int[] layerIdx, int[] positions) {
        if (internalData == null) {
          throw new InvalidOperationException("SequenceConstraintSupport has not been initialized.");
        }
        LayoutGraph internalGraph = internalData.constraintGraph;
        Node topNode = internalData.topNode;
        int[] minLayerIdx = new int[internalGraph.Nodes.Count];
        int[] maxLayerIdx = new int[internalGraph.Nodes.Count];
        IMapper<Node, int> components = internalGraph.CreateNodeDataMap<int>();
        int level = GraphConnectivity.FindConnectedComponents(internalGraph, components).Length;
        PartitionNodeHider<int> copier = new PartitionNodeHider<int>(internalGraph, components);
        // MinLayerIndex runs once per connected component; each run is wrapped in calls on the
        // hider keyed by the component index, and all results accumulate in mapper.
        IMapper<Node, int> mapper = internalGraph.CreateNodeDataMap<int>();
        copier.SXN8();
        for (int i = 0; i < level; ++i) {
          int? j = i;
          copier.uXNe(j);
          MinLayerIndex(internalGraph, mapper);
          copier.JXNR(j);
        }
        copier.YXNP();

        // lastLayer becomes the largest minimum layer; for example, values 0, 2 and 1 give 2.
        int lastLayer = 0;
        foreach (Node n in internalGraph.Nodes) {
          int idx = mapper[n];
          minLayerIdx[n.Index] = idx;
          if (lastLayer < idx) {
            lastLayer = idx;
          }
        }
        int bottomLevel = -1;
        int firstLayer = lastLayer + 1;
        internalGraph.DisposeDataMap(mapper);
        // A node's slack is the gap to its nearest successor. For a node at minimum layer 2 with
        // successors at 5 and 4, the slack is 2. A node without successors measures against
        // lastLayer + 1, and negative gaps clamp to 0.
        foreach (Node layerNode in internalGraph.Nodes) {
          int firstPred = lastLayer + 1;
          foreach (Edge edge in layerNode.OutEdges) {
            int j = edge.Target.Index;
            if (firstPred > minLayerIdx[j]) {
              firstPred = minLayerIdx[j];
            }
          }
          maxLayerIdx[layerNode.Index] = Math.Max(firstPred - minLayerIdx[layerNode.Index], 0);
          // bottomLevel ends as the deepest minimum layer among head-oriented sources, and
          // firstLayer as the shallowest among tail-oriented sinks.
          SCAReversalInfo layerNodeInfo = internalData.GetInfo(layerNode);
          if (layerNodeInfo.IsLeft() && layerNode.InDegree == 0) {
            if (bottomLevel < minLayerIdx[layerNode.Index]) {
              bottomLevel = minLayerIdx[layerNode.Index];
            }
          } else if (layerNodeInfo.IsRight() && layerNode.OutDegree == 0 && firstLayer > minLayerIdx[layerNode.Index]) {
            firstLayer = minLayerIdx[layerNode.Index];
          }
        }
        // Build adds an edge into topNode from each head-oriented node and an edge out to each
        // tail-oriented node. A zero degree on either side therefore resets that bound to the full
        // range.
        if (topNode.InDegree == 0) {
          bottomLevel = -1;
        }
        if (topNode.OutDegree == 0) {
          firstLayer = lastLayer + 1;
        }
        // Nodes without a representative, and bend nodes, get the band between the two bounds. For
        // example, bottomLevel 1 and firstLayer 5 give layer 2 with slack 3.
        int finalMinLayer = bottomLevel + 1;
        int finalMaxLayer = Math.Max(firstLayer - finalMinLayer, 0);
        foreach (Node node in graph.Nodes) {
          Node lyer = internalData.GetRepresentative(node);
          int mindex = lyer != null && !internalData.IsBendNode(node) ? lyer.Index : -1;
          if (mindex > -1) {
            layerIdx[node.Index] = minLayerIdx[mindex];
            positions[node.Index] = maxLayerIdx[mindex];
          } else {
            layerIdx[node.Index] = finalMinLayer;
            positions[node.Index] = finalMaxLayer;
          }
        }
      }
      
      /// <summary>
      /// Longest-path layering in topological order: sources get 0, and every other node gets one
      /// more than its highest predecessor, so predecessors at 0 and 2 give 3. Each predecessor is
      /// already set when read, which needs an acyclic graph; Build and Merge enforce that.
      /// </summary>
      private static void MinLayerIndex(LayoutGraph graph, IMapper<Node, int> mapping) {
        foreach (Node node in W3.TopologicalSorting.SortTopologically(graph)) {
          int preds = -1;
          foreach (Edge edge in node.InEdges) {
            int pred = mapping[edge.Source];
            if (preds < pred) {
              preds = pred;
            }
          }
          mapping[node] = ++preds;
        }
      }

      /// <summary>
      /// Lists the flagged constraint edges as pairs of original nodes, with the source first.
      /// Unflagged helper edges, such as the column chain, are left out, as are pairs whose
      /// originals no longer belong to a graph.
      /// </summary>
      public ICollection<Node[]> l7Eh(LayoutGraph graph) {
        if (internalData == null) {
          return YList<Node[]>.EmptyList;
        }
        LayoutGraph connectedGraph = internalData.constraintGraph;
        IList<Node[]> resultList = new List<Node[]>(connectedGraph.Edges.Count);
        foreach (Edge edge in connectedGraph.Edges) {
          if (internalData.IsConstraintEdge(edge)) {
            Node src = internalData.GetInfo(edge.Source).original;
            Node trg = internalData.GetInfo(edge.Target).original;
            if (src != null && src.Graph != null && trg != null && trg.Graph != null) {
              resultList.Add(new[] {src, trg});
            }
          }
        }
        return resultList;
      }
      
      /// <summary>
      /// Applies the constraints to the final layers. If the current order causes no conflict,
      /// nothing changes; otherwise every layer is stably re-sorted by constraint number.
      /// </summary>
      public void QNjs(LayoutGraph graph, HierarchicalLayoutContext core) {
        IReadOnlyList<HierarchicalLayoutLayer> coreLayers = core.Layers;
        
        if (internalData == null) {
          return;
        }
        // With incremental hints present, the incremental-node map is passed on, so pairs of nodes
        // that both map to false can be pinned; otherwise no map is used.
        bool isIncrementalContext = graph.Context.GetItemData(HierarchicalLayout.IncrementalNodeHintsDataKey) != null ||
                                    graph.Context.GetItemData(HierarchicalLayout.IncrementalEdgeHintsDataKey) != null;
        
        // Without positions, each layer is chained in its current list order. A false result means
        // the chains closed no cycle, so the layers already satisfy the constraints.
        if (!ArrangeNodeOrder(coreLayers.Select(l => l.Nodes), null, isIncrementalContext ? graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey) : null, false)) {
          return;
        }
        // Compares nodes by the topological numbers that ArrangeNodeOrder stored. Nodes sharing
        // one representative, such as the begin nodes of a group, compare as equal.
        Comparison<Node> comparer = (n1, n2) => {
                                      return IEnumerableExtensions.Compare(internalData.GetConstraintIndex(n1), internalData.GetConstraintIndex(n2));
                                    };
        // The buffer is reused and only enlarged to the largest layer seen so far; only its first
        // k entries are valid for the current layer.
        Node[] arr = new Node[0];
        for (int i = 0, size = coreLayers.Count; i < size; ++i) {
          YList<Node> coreNodeOrder = coreLayers[i].Nodes;
          if (arr.Length < coreNodeOrder.Count) {
            arr = new Node[coreNodeOrder.Count];
          }
          int k = 0;
          for (ListCell<Node> cell = coreNodeOrder.FirstCell; cell != null; cell = cell.Next) {
            arr[k++] = cell.Info;
          }
          // Stable sorting keeps the existing relative order of nodes with equal numbers. The
          // sorted nodes are written back into the same list cells before the layer takes the new
          // order.
          ArrayOps.StableSortRange(arr, 0, k, comparer);
          k = 0;
          for (ListCell<Node> cell = coreNodeOrder.FirstCell; cell != null; cell = cell.Next) {
            cell.Info = arr[k++];
          }
          coreLayers[i].SetNodeOrder(coreNodeOrder);
        }
      }
      
      /// <summary>
      /// Runs the same ordering step on a permutation, using oldIndices as positions so that each
      /// layer is chained in its previous index order. It returns a comparer on the resulting
      /// constraint numbers and discards the conflict flag.
      /// </summary>
      public Comparison<Node> qNj6(LayoutGraph graph, YList<Node>[] permutation, int[] oldIndices, bool isPreinitialized) {
        if (internalData == null) {
          throw new InvalidOperationException("SequenceConstraintSupport has not been initialized.");
        }
        bool isIncrementalContext = graph.Context.GetItemData(HierarchicalLayout.IncrementalNodeHintsDataKey) != null ||
                                    graph.Context.GetItemData(HierarchicalLayout.IncrementalEdgeHintsDataKey) != null;
        ArrangeNodeOrder(permutation, oldIndices, isIncrementalContext ? graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey) : null, isPreinitialized);
        return (n1, n2) => {
                 return IEnumerableExtensions.Compare(internalData.GetConstraintIndex(n1), internalData.GetConstraintIndex(n2));
               };
      }
      
      /// <summary>
      /// Returns the existing representative, or a new one whose info has no original, no
      /// orientation, index -1 and layer -1.
      /// </summary>
      private static Node GetConnectedNode(Node nn, MyInternalData d) {
        return d.GetRepresentative(nn) ?? d.CreateRepresentative(nn);
      }
      
      /// <summary>
      /// True only when a map is given and maps the node to false. With a null map, the lifted
      /// comparison null == false yields false.
      /// </summary>
      private static bool IsFixedNode(Node layerNode, IMapper<Node, bool> fixedElements) {
        return fixedElements?[layerNode] == false;
      }
      
      /// <summary>
      /// True when no abort controller is set or when its Check returns false.
      /// </summary>
      private bool Abort() {
        return abortController == null || !abortController.Check();
      }
      
      /// <summary>
      /// Adds the given layer orders to the constraint graph as chains of temporary edges, stores
      /// the topological numbers of the combined graph in constraintOrder, and then removes the
      /// temporary edges. It returns true when the chains made the graph cyclic, meaning the given
      /// order breaks some constraint; those cycles are then broken by MakeAcyclic.
      /// </summary>
      private bool ArrangeNodeOrder(IEnumerable<YList<Node>> layering, int[] positions, IMapper<Node, bool> fixedElementMap, bool isPreinitialized) {
        OrderingLayoutCallback callback = new OrderingLayoutCallback(positions);
        LayoutGraph connectedGraph = internalData.constraintGraph;
        bool res = false;
        // The stored array is reused when it is large enough. GetConnectedNode below may add
        // nodes, which is why the size is checked again after the chains are built.
        int[] numbers = internalData.constraintOrder;
        if (numbers.Length < connectedGraph.Nodes.Count) {
          numbers = new int[connectedGraph.Nodes.Count];
        }
        // The constraints alone must already be acyclic; a cycle among them raises
        // ArgumentException before anything is added.
        if (!W3.TopologicalSorting.IsAcyclic(connectedGraph, numbers)) {
          throw new ArgumentException("Cyclic sequence constraints!");
        }
        ArrayList<Edge> additionalEdges = new ArrayList<Edge>();
        ArrayList<Node[]> nodeLists = new ArrayList<Node[]>();
        
        // create order edges in connected structural part of the graph
        foreach (YList<Node> sequenceConstraintNodeList in layering) {
          // A layer with fewer than two nodes imposes no order. With positions, nodes are stably
          // sorted by them first: positions 3, 1 and 2 for x, y and z give the chain y→z→x.
          if (sequenceConstraintNodeList.Count >= 2) {
            Node[] nodes = sequenceConstraintNodeList.ToArray();
            if (callback.positions != null) {
              ArrayOps.StableSort(nodes, callback.CompareByPositions);
            }
            nodeLists.Append(nodes);
            
            // use the element with the lowest positions as first node
            Node current = GetConnectedNode(nodes[0], internalData);
            for (int i = 1; i < nodes.Length; i++) {
              Node next = GetConnectedNode(nodes[i], internalData);
              // Each chain edge points from the earlier node to the later one, so a constraint
              // that requires the reverse order closes a cycle.
              Edge newEdge = connectedGraph.CreateEdge(current, next, null, RelativePosition.After, null, RelativePosition.After);
              additionalEdges.Append(newEdge);
              current = next;
            }
          }
        }

        if (numbers.Length < connectedGraph.Nodes.Count) {
          numbers = new int[connectedGraph.Nodes.Count];
        }
        if (!W3.TopologicalSorting.IsAcyclic(connectedGraph, numbers)) {
          SequenceConstraintNonRevEdgesCallback nonRevCallback = new SequenceConstraintNonRevEdgesCallback();
          res = true;
          nonRevCallback.isCritical = connectedGraph.CreateEdgeDataMap<bool>();
          // Cycles are resolved by replacing the chains with all-pairs edges when Abort is true
          // and either the order is not preinitialized or the first constructor flag is set.
          // Otherwise the chains are kept and flagged critical.
          bool toBeRemoved = Abort() && (!isPreinitialized || interlayerEdgeResolutionReference);
          if (toBeRemoved) {
            // the order edges are replaced by edges between all pairs of nodes below
            using (List<Edge>.Enumerator removed = additionalEdges.L3U()) {
              while (removed.MoveNext()) {
                connectedGraph.Remove(removed.Current);
              }
            }
            additionalEdges.ClearAll();
          } else {
            using (List<Edge>.Enumerator marked = additionalEdges.L3U()) {
              while (marked.MoveNext()) {
                nonRevCallback.isCritical[marked.Current] = true;
              }
            }
          }
          nonRevCallback.isFixed = connectedGraph.CreateEdgeDataMap<bool>();
          // Pairs i<j in sorted order get an edge when the chains were replaced, and otherwise
          // only when both nodes are pinned by the incremental map; an edge between two pinned
          // nodes is flagged fixed. A layer of 3 nodes yields 3 pairs.
          if (toBeRemoved || fixedElementMap != null) {
            using (List<Node[]>.Enumerator lists = nodeLists.L3U()) {
              while (lists.MoveNext()) {
                Node[] nodes = lists.Current;
                for (int i = 0; i < nodes.Length - 1; ++i) {
                  Node first = nodes[i];
                  bool firstIsFixed = IsFixedNode(first, fixedElementMap);
                  Node endOfFirst = GetConnectedNode(first, internalData);
                  for (int j = i + 1; j < nodes.Length; ++j) {
                    Node last = nodes[j];
                    Node endOfLast = GetConnectedNode(last, internalData);
                    bool bothFixed = firstIsFixed && IsFixedNode(last, fixedElementMap);
                    if (toBeRemoved || bothFixed) {
                      Edge nonRev = connectedGraph.CreateEdge(endOfFirst, endOfLast, null, RelativePosition.After, null, RelativePosition.After);
                      additionalEdges.Append(nonRev);
                      nonRevCallback.isCritical[nonRev] = true;
                      nonRevCallback.isFixed[nonRev] = bothFixed;
                    }
                  }
                }
              }
            }
          }
          // With n temporary edges, unflagged original edges cost 2n, pinned temporary edges cost
          // 4n² and other temporary edges cost 1. For n = 3 that is 6, 36 and 1, so temporary
          // order edges are dropped first and pinned pairs last.
          nonRevCallback.feedbackSum = 1.0;
          nonRevCallback.feedbackThreshold = 2 * additionalEdges.Size();
          nonRevCallback.feedbackCriticalThreshold = nonRevCallback.feedbackThreshold * 2.0 * additionalEdges.Size();
          // Kept chains pass incremental = true, which sends MakeAcyclic straight to its greedy
          // removal path.
          MakeAcyclic(connectedGraph, Mappers.FromDelegate<Edge, double>(nonRevCallback.CalculateFeedbackValue, null), !toBeRemoved);
          
          connectedGraph.DisposeDataMap(nonRevCallback.isCritical);
          connectedGraph.DisposeDataMap(nonRevCallback.isFixed);
          // The result is ignored; the numbers written into the array are stored as
          // constraintOrder below.
          W3.TopologicalSorting.IsAcyclic(connectedGraph, numbers);
        }

        // The numbers are stored whether or not a cycle occurred, so the comparers see an order
        // that includes the layer chains.
        internalData.constraintOrder = numbers;
        using (List<Edge>.Enumerator remaining = additionalEdges.L3U()) {
          while (remaining.MoveNext()) {
            Edge additionalEdge = remaining.Current;
            // MakeAcyclic may already have removed some temporary edges, so only those still
            // attached are removed here. Original constraint edges that MakeAcyclic removed stay
            // removed.
            if (additionalEdge.Graph != null) {
              connectedGraph.Remove(additionalEdge);
            }
          }
        }
        
        return res;
      }
      
      /// <summary>
      /// Largest feedback value over all edges, or 0 for a graph without edges. MakeAcyclic uses it
      /// to check that the costs fit into an int after rounding up.
      /// </summary>
      private static double CalculateMaximalFeedbackValue(LayoutGraph graph, IMapper<Edge, double> feedbackValues) {
        double maximal = 0;
        foreach (Edge edge in graph.Edges) {
          maximal = Math.Max(maximal, feedbackValues[edge]);
        }
        return maximal;
      }
      
      /// <summary>
      /// For non-incremental graphs with fewer than 1000 edges and a largest cost below
      /// int.MaxValue, the costs are rounded up (2.3 becomes 3) and passed to
      /// ConstraintIncrementalLayerAssigner.g7dW. Otherwise, and only if a cycle exists, a greedy
      /// feedback edge set weighted by the costs is computed.
      /// </summary>
      internal static void MakeAcyclic(LayoutGraph graph, IMapper<Edge, double> feedbackValues, bool incremental) {
        if (!incremental && graph.Edges.Count < 1000 && CalculateMaximalFeedbackValue(graph, feedbackValues) < int.MaxValue) {
          ConstraintIncrementalLayerAssigner.g7dW(graph, 
            Mappers.FromDelegate<Edge, int>(edge => (int)Math.Ceiling(feedbackValues[edge]), null));
        } else if (!LayoutGraphAlgorithms.IsAcyclic(graph)) {
          IMapper<Edge, bool> isRevEdge = graph.CreateEdgeDataMap<bool>();
          FeedbackEdgeSet.FindCycleEdgesGreedy(graph, isRevEdge, feedbackValues);
          // Flagged edges are deleted rather than reversed, so the order they carried is dropped.
          foreach (Edge edge in graph.Edges) {
            if (isRevEdge[edge]) {
              graph.Remove(edge);
            }
          }
          graph.DisposeDataMap(isRevEdge);
        }
      }

      /// <summary>
      /// Closes a run opened by mNjC: the stashed outer data absorbs the current data through Merge
      /// and becomes current again. The reachability table is then released.
      /// </summary>
      public void FNjB(LayoutGraph graph, HierarchicalLayoutContext context, bool incremental) {
        if (stashedData != null) {
          internalData = stashedData.Merge(internalData);
          stashedData = null;
        }
        internalData.ReleaseReachability();
      }

      /// <summary>
      /// Opens a run: it stashes the current data, picks up the abort controller and builds
      /// constraint data for this graph. The incremental flag becomes considerFixedElements.
      /// </summary>
      public void mNjC(LayoutGraph graph, HierarchicalLayoutContext context, bool incremental) {
        stashedData = internalData;
        abortController = graph.Context.LayoutAbortController;
        internalData = new MyInternalData(graph, context, incremental, coreAlgorithmEnabled, selfLoopProcessing, sequenceConstraintFactory);
        internalData.Build();
      }
      
      /// <summary>
      /// Owns the constraint graph of one run and the maps that tie its nodes back to layout nodes.
      /// Node infos, representatives and reachability indices all refer to this graph.
      /// </summary>
      private sealed class MyInternalData {
        /// <summary>
        /// Nodes are representatives of layout or group nodes, group heads and tails, column
        /// markers and topNode; an edge u→v places u before v.
        /// </summary>
        internal readonly LayoutGraph constraintGraph;

        /// <summary>
        /// Per-node info of the constraint graph. Copies made in Merge share the info object of the
        /// merged data.
        /// </summary>
        private readonly IMapper<Node, SCAReversalInfo> infoMap;
        /// <summary>
        /// Marks edges that come from constraints, as opposed to helper edges such as head–tail
        /// links, group content links and the column chain. MakeAcyclic costs and l7Eh depend on
        /// this flag.
        /// </summary>
        private readonly IMapper<Edge, bool> constraintEdges;
        /// <summary>
        /// Maps a layout node or group node to its constraint-graph node. Several keys can share
        /// one node; for example, all begin nodes of a group map to the group's head.
        /// </summary>
        private readonly DefaultingHashMap<Node, Node> representatives;
        private readonly LayoutGraph graph;
        private readonly HierarchicalLayoutContext context;
        private readonly bool considerFixedElements;
        private readonly bool skipGroupRedirection;
        private readonly bool useReachabilityMatrix;
        private readonly K7yt edgeSequenceFactory;
        
        /// <summary>
        /// Topological number per constraint-graph node index. Build, Merge and ArrangeNodeOrder
        /// write it, and GetConstraintIndex reads it.
        /// </summary>
        internal int[] constraintOrder;
        /// <summary>
        /// reachability[i][j] is true when a directed path leads from node index i to node index j;
        /// it is built only when useReachabilityMatrix is set.
        /// </summary>
        private bool[][] reachability;
        /// <summary>
        /// Per node index, the ascending indices of same-layer representatives that the node
        /// reaches. The entry stays null for nodes that appear in no layer.
        /// </summary>
        private int[][] reachableInLayer;

        internal Node topNode;
        
        internal MyInternalData(LayoutGraph g, HierarchicalLayoutContext c, bool isIOCSelected, bool bEnabled, bool IOLEnabled, K7yt bsf) {
          graph = g;
          context = c;
          considerFixedElements = isIOCSelected;
          skipGroupRedirection = bEnabled;
          useReachabilityMatrix = IOLEnabled;
          edgeSequenceFactory = bsf;
          
          constraintGraph = LayoutGraph.CreateStructureGraph();
          infoMap = constraintGraph.CreateNodeDataMap<SCAReversalInfo>();
          constraintEdges = constraintGraph.CreateEdgeDataMap<bool>();
          representatives = new DefaultingHashMap<Node, Node>();
          topNode = null;
        }

        /// <summary>
        /// Looks the pair up in the matrix, or otherwise searches the per-layer list linearly; a
        /// node without a list reaches nothing.
        /// </summary>
        internal bool IsReachable(int a, int b) {
          if (useReachabilityMatrix) {
            return reachability[a][b];
          }
          int[] ar = reachableInLayer[a];
          return ar != null && ArrayOps.IndexOf(ar, b) >= 0;
        }
        
        internal bool IsBendNode(Node node) {
          HierarchicalLayoutNodeContext dia = context.GetNodeContext(node);
          return dia != null && HierarchicalLayoutNodeType.Bend == dia.Type;
        }
        
        /// <summary>
        /// Applies the bend-node test to the info's original; infos without an original, such as
        /// topNode or column markers, give false.
        /// </summary>
        private bool RepresentsBendNode(SCAReversalInfo info) {
          if (info.original != null) {
            HierarchicalLayoutNodeContext dia = context.GetNodeContext(info.original);
            return dia != null && HierarchicalLayoutNodeType.Bend == dia.Type;
          }
          return false;
        }
        
        internal bool IsConstraintEdge(Edge e) {
          return constraintEdges[e];
        }
        
        /// <summary>
        /// Reads the number of the node's representative, so every node sharing a representative
        /// gets the same number.
        /// </summary>
        internal int GetConstraintIndex(Node nn) {
          return constraintOrder[GetRepresentative(nn).Index];
        }
        
        /// <summary>
        /// Merges md, the data of a nested run, into this data and returns this. Originals that are
        /// new here get a copy, new head or tail copies are tied to all other nodes, and md's edges
        /// are replayed between representatives. Finally the order is recomputed.
        /// </summary>
        internal MyInternalData Merge(MyInternalData md) {
          IList<Node> begins = new List<Node>();
          IList<Node> ends = new List<Node>();
          LayoutGraph oldConnectedGraph = md.constraintGraph;
          foreach (Node node2 in oldConnectedGraph.Nodes) {
            SCAReversalInfo rei = md.GetInfo(node2);
            // Only originals without a representative here get a copy; the copy shares md's info,
            // keeping its orientation, layer and index.
            if (rei.original != null && GetRepresentative(rei.original) == null) {
              Node copy = constraintGraph.CreateNode();
              representatives[rei.original] = copy;
              infoMap[copy] = rei;
              if (rei.orientation == SCAReversalInfo.LEFT) {
                begins.Add(copy);
              } else if (rei.orientation == SCAReversalInfo.RIGHT) {
                ends.Add(copy);
              }
            }
          }

          // Each new head-oriented copy gets a flagged edge to every node that is not
          // head-oriented, and each new tail-oriented copy gets one from every node that is not
          // tail-oriented. Existing edges are not duplicated.
          for (int j = 0, jlen = begins.Count; j < jlen; ++j) {
            Node nnu = begins[j];
            foreach (Node node2 in constraintGraph.Nodes) {
              if (GetInfo(node2).orientation != SCAReversalInfo.LEFT && nnu.GetEdgeTo(node2) == null) {
                constraintEdges[constraintGraph.CreateEdge(nnu, node2)] = true;
              }
            }
          }
          for (int j = 0, jlen = ends.Count; j < jlen; ++j) {
            Node end = ends[j];
            foreach (Node node2 in constraintGraph.Nodes) {
              if (GetInfo(node2).orientation != SCAReversalInfo.RIGHT && node2.GetEdgeTo(end) == null) {
                constraintEdges[constraintGraph.CreateEdge(node2, end)] = true;
              }
            }
          }
          // md's edges are replayed with their flag. When the edge already exists, the source is
          // tied to topNode instead, and an edge whose source has no original becomes an edge from
          // topNode.
          foreach (Edge e in oldConnectedGraph.Edges) {
            SCAReversalInfo src = md.GetInfo(e.Source);
            SCAReversalInfo trg = md.GetInfo(e.Target);
            if (src.original != null) {
              Node copySrc = GetRepresentative(src.original);
              if (trg.original != null) {
                Node copyTrg = GetRepresentative(trg.original);
                if (copySrc.GetEdgeTo(copyTrg) == null) {
                  constraintEdges[constraintGraph.CreateEdge(copySrc, copyTrg)] = md.IsConstraintEdge(e);
                } else if (copySrc.GetEdgeTo(topNode) == null) {
                  constraintEdges[constraintGraph.CreateEdge(copySrc, topNode)] = md.IsConstraintEdge(e);
                }
              }
            } else if (trg.original != null) {
              Node copyTrg = GetRepresentative(trg.original);
              if (topNode.GetEdgeTo(copyTrg) == null) {
                constraintEdges[constraintGraph.CreateEdge(topNode, copyTrg)] = md.IsConstraintEdge(e);
              }
            }
          }
          // Merging can close cycles, which raise the same exception as in Build.
          if (constraintOrder.Length < constraintGraph.Nodes.Count) {
            constraintOrder = new int[constraintGraph.Nodes.Count];
          }
          if (!W3.TopologicalSorting.IsAcyclic(constraintGraph, constraintOrder)) {
            throw new ArgumentException("Cyclic sequence constraints!");
          } 
          
          return this;
        }
        
        /// <summary>
        /// True only when a support instance exists and E7Ht returns true for the edge; such edges
        /// and their bend nodes receive no constraints.
        /// </summary>
        private static bool IsExcluded(Edge e, RecursiveEdgeSupport cs) {
          return cs != null && cs.E7Ht(e);
        }
        
        /// <summary>
        /// Builds the constraint graph in stages: representatives and constraint lists for nodes
        /// and edges, edges between ordered constraint elements, group redirection, pruning of
        /// unpinned pairs in incremental runs, group heads and tails, head/tail links, and a column
        /// chain. It then removes cycles by weighted costs, numbers the nodes topologically and
        /// prepares reachability.
        /// </summary>
        internal void Build() {
          LayoutGraph g = graph;
          IMapper<Node, OrderingConstraintElement> nCons = g.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalNodeSequenceConstraintsDataKey);
          IMapper<Edge, OrderingConstraintElement> eCons = g.Context.GetItemData<OrderingConstraintElement>(W3.LayoutDataKeys.HierarchicalEdgeSequenceConstraintsDataKey);
          // Maps each constraint element to the constraint-graph nodes that carry it. The node and
          // edge passes fill it, and the linking pass reads it.
          DefaultingHashMap<OrderingConstraintElement, YList<Node>> coreNodeMap = new DefaultingHashMap<OrderingConstraintElement, YList<Node>>();
          FYu<Node> visited = new FYu<Node>();
          RecursiveEdgeSupport cstr = RecursiveEdgeSupport.GetInstance(g);
          IReadOnlyList<HierarchicalLayoutLayer> coreLayers = g.Context.GetData(LayersKey);
          // Column span per graph node index; it stays null for nodes without a column and for
          // begin and end nodes, whose context is dropped below.
          LayoutGrid.Column.ColumnSpan[] coreColumns = new LayoutGrid.Column.ColumnSpan[g.Nodes.Count];
          int maxColumn = -1;
          // Caches the expanded edge sequence per edge, so all bend nodes of one edge share a
          // single expansion.
          IMapper<Edge, YList<Edge>> cycleEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<Edge>>();
          OrderingConstraintStore<OrderingConstraintElement> section = null;
          foreach (Node node in g.Nodes) {
            HierarchicalLayoutNodeContext dia = context.GetNodeContext(node);
            Node repr;
            if (dia != null) {
              // group begin and end nodes are represented by their group node
              if (HierarchicalLayoutNodeType.GroupBegin == dia.Type || HierarchicalLayoutNodeType.GroupEnd == dia.Type) {
                repr = dia.GroupNode;
                dia = null;
              } else {
                repr = node;
              }
            } else {
              repr = node;
            }
            // With layers, the column's span in the node's row is used; without them, the column
            // index forms a one-wide span. maxColumn tracks the highest end seen.
            LayoutGrid.Column.ColumnSpan column = null;
            if (dia != null) {
              LayoutGrid.Column hc = dia.Column;
              if (hc != null) {
                if (coreLayers != null) {
                  LayoutGrid.Row cRow = coreLayers[dia.Layer].Row;
                  column = hc?.GetSpan(cRow);
                  if (column != null && column.End > maxColumn) {
                    maxColumn = column.End;
                  }
                } else {
                  int colIdx = hc.Index;
                  column = new LayoutGrid.Column.ColumnSpan(colIdx, colIdx);
                  if (colIdx > maxColumn) {
                    maxColumn = colIdx;
                  }
                }
              }
            }
            coreColumns[node.Index] = column;
            // Each representative key is handled once, so a group's begin and end nodes produce a
            // single entry for their group node.
            if (!visited.JYr(repr)) {
              visited.hYP(repr);
              OrderingConstraintElement[] order;
              // bend nodes take the constraints of the edges they belong to
              if (dia != null && dia.Type == HierarchicalLayoutNodeType.Bend) {
                Edge edge = dia.AssociatedEdge;
                if (IsExcluded(edge, cstr)) {
                  // step over excluded edges
                  continue; // foreach node
                }
                 
                YList<Edge> refRes = cycleEdges[edge];
                if (refRes == null) {
                  refRes = GenerateEdgeSequence(edge, edgeSequenceFactory);
                  cycleEdges[edge] = refRes;
                }
                
                // A bend node collects one slot per edge in its sequence, holding that edge's
                // constraint or null; section tracks the last element handled.
                order = new OrderingConstraintElement[refRes.Count];
                int i = 0;
                foreach (Edge innerEdge in refRes) {
                  OrderingConstraintElement cnstr = eCons != null ? eCons[innerEdge] : null;
                  if (cnstr != null) {
                    section = cnstr.G7wG();
                  }
                  order[i++] = cnstr;
                }
              } else {
                order = new OrderingConstraintElement[1];
                OrderingConstraintElement cnstr = nCons != null ? nCons[repr] : null;
                if (cnstr != null) {
                  section = cnstr.G7wG();
                }
                order[0] = cnstr;
              }
              
              // Nodes without a column get a representative only when they carry at least one
              // constraint. Nodes with a column always get one, so the column chain can reach
              // them.
              if (column == null) {
                bool hasConstraint = false;
                foreach (OrderingConstraintElement cons in order) {
                  if (cons != null) {
                    hasConstraint = true;
                    break; // foreach constraint to check
                  }
                }
                if (!hasConstraint) {
                  continue; // foreach node
                }
              }
              
              Node tmp = CreateRepresentative(repr);
              SCAReversalInfo info = GetInfo(tmp);
              info.original = repr;
              if (dia != null) {
                info.layer = dia.Layer;
              }
              foreach (OrderingConstraintElement cons in order) {
                if (cons == null) {
                  continue;
                }
                // A head or tail constraint sets the orientation; when several appear, the last
                // one wins.
                bool? b = GetExtremalPosition(cons);
                if (b.HasValue) {
                  info.orientation = b.Value ? SCAReversalInfo.LEFT : SCAReversalInfo.RIGHT;
                }
                YList<Node> conNodes = coreNodeMap[cons];
                if (conNodes == null) {
                  conNodes = new YList<Node>();
                  coreNodeMap[cons] = conNodes;
                }
                conNodes.Add(tmp);
              }
            }
          }

          // Each edge constraint element is processed once. Membership in this set later marks
          // element pairs that involve an edge constraint.
          HashSet<OrderingConstraintElement> considered = new HashSet<OrderingConstraintElement>();
          considered.Add(null);
          foreach (Edge e in g.Edges) {
            if (IsExcluded(e, cstr)) {
              // step over excluded edges
              continue;
            }

            Edge persistent = context.GetEdgeContext(e).AssociatedEdge ?? e; // get core constraint
            OrderingConstraintElement cnstr = eCons != null ? eCons[persistent] : null;
            if (cnstr != null && considered.Add(cnstr)) {
              if (cnstr != null) {
                section = cnstr.G7wG();
              }
              YList<Node> co = coreNodeMap[cnstr];
              if (co == null) {
                co = new YList<Node>();
                coreNodeMap[cnstr] = co;
              }
              bool? type = GetExtremalPosition(cnstr);
              HierarchicalLayoutNodeContext srcDia = context.GetNodeContext(persistent.Source);
              // Only regular end nodes get representatives. An end node that already has an
              // orientation keeps it and is not added to this element's list; an undetermined one
              // takes the element's side, or stays undetermined, and is added.
              if (srcDia.Type == HierarchicalLayoutNodeType.Regular) {
                Node tmp = representatives[persistent.Source];
                if (tmp == null) {
                  tmp = CreateRepresentative(persistent.Source);
                  SCAReversalInfo info = GetInfo(tmp);
                  info.original = persistent.Source;
                  info.layer = srcDia.Layer;
                }
                if (GetInfo(tmp).orientation == SCAReversalInfo.UNDEF) {
                  if (type == true) {
                    GetInfo(tmp).orientation = SCAReversalInfo.LEFT;
                  } else if (type == false) {
                    GetInfo(tmp).orientation = SCAReversalInfo.RIGHT;
                  } 
                  co.Add(tmp);
                }
              }
              HierarchicalLayoutNodeContext trgDia = context.GetNodeContext(persistent.Target);
              if (trgDia.Type == HierarchicalLayoutNodeType.Regular) {
                Node tmp = representatives[persistent.Target];
                if (tmp == null) {
                  tmp = CreateRepresentative(persistent.Target);
                  SCAReversalInfo info = GetInfo(tmp);
                  info.original = persistent.Target;
                  info.layer = trgDia.Layer;
                }
                if (GetInfo(tmp).orientation == SCAReversalInfo.UNDEF) {
                  if (type == true) {
                    GetInfo(tmp).orientation = SCAReversalInfo.LEFT;
                  } else if (type == false) {
                    GetInfo(tmp).orientation = SCAReversalInfo.RIGHT;
                  } 
                  co.Add(tmp);
                }
              }
            }
          }
          
          // link the nodes of constraints that are ordered relative to each other
          IMapper<Edge, bool> flippingEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
          // section holds whichever constraint was seen last; it stays null when no constraint was
          // seen.
          if (section != null)
          foreach (Tuple<OrderingConstraintElement, OrderingConstraint, OrderingConstraintElement> t in section.P7EH()) {
            // Each tuple links its first element to its third. Tuples without a third element, or
            // without nodes for either element, add no edges.
            if (t.Item3 == null) {
              continue;
            }
            OrderingConstraintElement section1Constraint = t.Item1;
            OrderingConstraintElement section2Constraint = t.Item3;
            YList<Node> nl1 = coreNodeMap[section1Constraint];
            YList<Node> nl2 = coreNodeMap[section2Constraint];
            
            if (nl1 == null || nl2 == null) {
              continue;
            }
            
            // Pairs that involve an edge constraint are linked only within a layer, and their
            // edges get the lowest cost in MakeAcyclic, so they are the first to be dropped on a
            // conflict.
            bool flippingData = considered.Contains(section1Constraint) || considered.Contains(section2Constraint);
            foreach (Node n1 in nl1) {
              foreach (Node n2 in nl2) {
                if (n1 != null && n2 != null && n1 != n2) {
                  SCAReversalInfo info1 = GetInfo(n1);
                  SCAReversalInfo info2 = GetInfo(n2);

                  // When both nodes have a column, the spans must overlap. A node without a
                  // column, or one whose original lies outside g, never blocks the edge.
                  if (!flippingData || info1.layer == info2.layer) {
                    LayoutGrid.Column.ColumnSpan column1 = info1.original.Graph == g ? coreColumns[info1.original.Index] : null;
                    LayoutGrid.Column.ColumnSpan column2 = info2.original.Graph == g ? coreColumns[info2.original.Index] : null;
                    if (column1 == null || column2 == null || Overlaps(column1, column2)) {
                      // One edge n1→n2 for every ordered pair of distinct nodes, so lists of 2 and
                      // 3 nodes give up to 6 edges.
                      Edge e = constraintGraph.CreateEdge(n1, n2);
                      if (flippingData) {
                        flippingEdges[e] = true;
                      }
                      constraintEdges[e] = true;
                    }
                  }
                }
              }
            }
          }
          
          topNode = constraintGraph.CreateNode(); // topmost node, no associated element
          infoMap[topNode] = new SCAReversalInfo();

          // redirect edges whose end nodes belong to different groups
          GroupingSupport gp = g.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
          // A constraint edge between nodes with different parents is moved to the ancestors that
          // are siblings, so the order applies to whole groups. When one end is ungrouped, the
          // other end moves to its topmost group, and an edge that would become a self-loop is
          // removed.
          if (!skipGroupRedirection && gp.HasGroups) {
            foreach (Edge edge in constraintGraph.Edges) {
              Node a = GetInfo(edge.Source).original;
              Node b = GetInfo(edge.Target).original;
              Node p1 = gp.GetParent(a);
              Node p2 = gp.GetParent(b);

              if (p1 != p2) {
                if (p1 == null) {
                  Node c = p2;
                  // Climbs until the parent is null; c ends as the topmost group containing the
                  // target.
                  while (p2 != null) {
                    c = p2;
                    p2 = gp.GetParent(p2);
                  }
                  Node m = GetRepresentative(c);
                  if (m == null) {
                    m = CreateRepresentative(c);
                    GetInfo(m).original = c;
                  }
                  if (edge.Source != m) {
                    constraintGraph.ChangeEdge(edge, edge.Source, m);
                  } else {
                    constraintGraph.Remove(edge);
                  }
                  continue;
                } else if (p2 == null) {
                  Node c = p1;
                  while (p1 != null) {
                    c = p1;
                    p1 = gp.GetParent(p1);
                  }
                  Node m = GetRepresentative(c);
                  if (m == null) {
                    m = CreateRepresentative(c);
                    GetInfo(m).original = c;
                  }
                  if (edge.Target != m) {
                    constraintGraph.ChangeEdge(edge, m, edge.Target);
                  } else {
                    constraintGraph.Remove(edge);
                  }
                  continue;
                }
                IList<Node> path = new List<Node>();
                path.Add(a);
                FYu<Node> ancestors = new FYu<Node>();
                while (p1 != null) {
                  path.Add(p1);
                  ancestors.hYP(p1);
                  p1 = gp.GetParent(p1);
                }
                // The null appended here stands for the top level, so both the path and the
                // ancestor set contain it, and the search below stops there when the nodes share
                // no group.
                path.Add(p1);
                ancestors.hYP(p1);
                // Example: a lies in G1 inside G0, and b lies in G2 inside G0. Then path is [a,
                // G1, G0, null]; lca climbs from b to G2, whose parent G0 is an ancestor of a.
                Node lca = b;
                while (!ancestors.JYr(gp.GetParent(lca))) {
                  lca = gp.GetParent(lca);
                }
                Node p = lca;
                Node ncestor = gp.GetParent(lca);
                // pred is the entry before the common ancestor in path, which is G1 in the
                // example, so the edge becomes G1→G2.
                Node pred = path[path.IndexOf(ncestor) - 1];
                if (pred != p) {
                  Node first = GetRepresentative(p);
                  if (first == null) {
                    first = CreateRepresentative(p);
                    GetInfo(first).original = p;
                  }
                  Node second = GetRepresentative(pred);
                  if (second == null) {
                    second = CreateRepresentative(pred);
                    GetInfo(second).original = pred;
                  }
                  constraintGraph.ChangeEdge(edge, second, first);
                } else {
                  constraintGraph.Remove(edge);
                }
              }
            }
          }
          
          // In incremental runs, edges whose two ends both map to false are dropped, and nodes
          // mapped to false lose their head or tail side. Constraints then bind only where at
          // least one end maps to true.
          if (considerFixedElements) {
            IMapper<Node, bool> fixedElements = graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey);
            if (fixedElements != null) {
              IList<Edge> remove = new List<Edge>(constraintGraph.Edges.Count);
              foreach (Edge edge in constraintGraph.Edges) {
                Node src = GetInfo(edge.Source).original;
                Node trg = GetInfo(edge.Target).original;
                if (!fixedElements[src] && src.Graph != null && !fixedElements[trg] && trg.Graph != null) {
                  remove.Add(edge);
                }
              }
              for (int i = 0, size = remove.Count; i < size; ++i) {
                constraintGraph.Remove(remove[i]);
              }
              foreach (Node node in constraintGraph.Nodes) {
                SCAReversalInfo info = GetInfo(node);
                if (info.orientation != SCAReversalInfo.UNDEF && !fixedElements[info.original]) {
                  info.orientation = SCAReversalInfo.UNDEF;
                }
              }
            }
          }

          // collect the group begin and end nodes per group
          DefaultingHashMap<Node, IList<Node>> begins = new DefaultingHashMap<Node, IList<Node>>();
          DefaultingHashMap<Node, IList<Node>> ends = new DefaultingHashMap<Node, IList<Node>>();
          IList<Node> hierarchv = new List<Node>();
          FYu<Node> doneBkp = new FYu<Node>();
          // After this pass every graph node has a representative: begin and end nodes through
          // their group node, and all others directly. Each representative's original is that node
          // or group.
          foreach (Node node in graph.Nodes) {
            HierarchicalLayoutNodeContext dia = context.GetNodeContext(node);
            Node bnode;
            bool hasAssoc;
            switch (dia?.Type) {
              case HierarchicalLayoutNodeType.GroupBegin:
                bnode = dia.GroupNode;
                IList<Node> nl = begins[bnode];
                if (nl == null) {
                  nl = new List<Node>();
                  begins[bnode] = nl;
                }
                nl.Add(node);
                hasAssoc = true;
                break;
              case HierarchicalLayoutNodeType.GroupEnd:
                bnode = dia.GroupNode;
                nl = ends[bnode];
                if (nl == null) {
                  nl = new List<Node>();
                  ends[bnode] = nl;
                }
                nl.Add(node);
                hasAssoc = true;
                break;
              default:
                bnode = node;
                hasAssoc = false;
                break;
            }
            if (hasAssoc && !doneBkp.JYr(bnode)) {
              hierarchv.Add(bnode);
              doneBkp.hYP(bnode);
            }

            Node en = GetRepresentative(bnode);
            if (en == null) {
              en = CreateRepresentative(bnode);
            }
            GetInfo(en).original = bnode;
          }

          // replace each group node by a head and a tail node
          DefaultingHashMap<Node, Node> groupHeads = new DefaultingHashMap<Node, Node>();
          DefaultingHashMap<Node, Node> groupTails = new DefaultingHashMap<Node, Node>();
          for (int i = 0, size = hierarchv.Count; i < size; ++i) {
            Node group = hierarchv[i];
            Node groupNode = GetRepresentative(group);
            SCAReversalInfo info = GetInfo(groupNode);
            if (info.orientation != SCAReversalInfo.UNDEF) {
              PropagateOrientation(gp, gp.GetDescendants(group), info.orientation);
            }

            // create new head node for group
            Node head = constraintGraph.CreateNode();
            infoMap[head] = new SCAReversalInfo();
            groupHeads[group] = head;
            foreach (Edge edge in groupNode.InEdges) {
              Node n = edge.Source;
              if (n.GetEdgeTo(head) == null) {
                Edge e = constraintGraph.CreateEdge(n, head);
                constraintEdges[e] = constraintEdges[edge];
              }
            }
            int topmostLayerIndex = int.MaxValue;
            Node[] dns = begins[group].ToArray();
            for (int j = 0; j < dns.Length; ++j) {
              representatives[dns[j]] = head;
              Node n = GetRepresentative(dns[j]);
              if (n != null && head != n) {
                constraintGraph.Remove(n);
              }
              // they could belong to another layer as the group node, so find a suitable representative
              int nodeLayerIndex = context.GetNodeContext(dns[j]).Layer;
              if (topmostLayerIndex > nodeLayerIndex) {
                topmostLayerIndex = nodeLayerIndex;
                GetInfo(head).original = dns[j];
              }
            }
            // create new tail node for group
            Node tail = constraintGraph.CreateNode();
            infoMap[tail] = new SCAReversalInfo();
            groupTails[group] = tail;
            foreach (Edge edge in groupNode.OutEdges) {
              Node n = edge.Target;
              if (tail.GetEdgeTo(n) == null) {
                  Edge e = constraintGraph.CreateEdge(tail, n);
                  constraintEdges[e] = constraintEdges[edge];
              }
            }

            topmostLayerIndex = int.MaxValue;
            dns = ends[group].ToArray();
            for (int j = 0; j < dns.Length; ++j) {
              representatives[dns[j]] = tail;
              Node n = GetRepresentative(dns[j]);
              if (n != null && tail != n) {
                constraintGraph.Remove(n);
              }
              // they could belong to another layer as the group node, so find a suitable representative
              int nodeLayerIndex = context.GetNodeContext(dns[j]).Layer;
              if (topmostLayerIndex > nodeLayerIndex) {
                topmostLayerIndex = nodeLayerIndex;
                GetInfo(tail).original = dns[j];
              }
            }

            // Links head before tail unless they coincide or are already linked. The link is not
            // flagged as a constraint.
            if (head != tail && head.GetEdgeTo(tail) == null) {
              constraintGraph.CreateEdge(head, tail);
            }
          }

          // remove old group nodes
          for (int i = 0, size = hierarchv.Count; i < size; ++i) {
            Node group = hierarchv[i];
            Node node = GetRepresentative(group);
            // The old group representative and its edges leave the graph, since head and tail now
            // carry them.
            constraintGraph.Remove(node);
            representatives.zY2(group);
          }
          DefaultingHashMap<Node, object> map = new DefaultingHashMap<Node, object>();
          // derive the orientation of head and tail nodes from the group content
          IMapper<Node, bool> tempMap = constraintGraph.CreateNodeDataMap<bool>();
          for (int i = 0, size = hierarchv.Count; i < size; ++i) {
            Node group = hierarchv[i];
            Node groupHead = groupHeads[group];
            Node groupTail = groupTails[group];
            
            // The anchor is 1 when every constrained child is at the head, 2 when some are at the
            // tail and none at the head, and 0 otherwise. It is also 0 when a regular child is
            // undetermined or no regular child is represented. With a nonzero anchor, the children
            // become modifiable.
            int anchor = GetGroupAnchor(group, gp, context);
            if (anchor != 0) {
              foreach (Node n in gp.GetChildren(group)) {
                Node lo = GetRepresentative(n);
                if (lo != null) {
                  tempMap[lo] = true;
                }
              }
            }
            // The children's orientations are ORed together. LEFT and RIGHT together give 3, so
            // the head becomes LEFT and the tail RIGHT; with anchor 1 the tail also becomes LEFT,
            // and with anchor 2 the head also becomes RIGHT.
            if ((PropagateConstraintClassification(group, map, gp) & SCAReversalInfo.LEFT) != 0) {
              GetInfo(groupHead).orientation = SCAReversalInfo.LEFT;
              if (anchor == 1) {
                GetInfo(groupTail).orientation = SCAReversalInfo.LEFT;
              }
            }
            if ((PropagateConstraintClassification(group, map, gp) & SCAReversalInfo.RIGHT) != 0) {
              GetInfo(groupTail).orientation = SCAReversalInfo.RIGHT;
              if (anchor == 2) {
                GetInfo(groupHead).orientation = SCAReversalInfo.RIGHT;
              }
            }
          }

          // ungrouped regular nodes are modifiable as well
          foreach (Node node in constraintGraph.Nodes) {
            if (node != topNode) {
              // A node is modifiable when it is a child of an anchored group or an ungrouped
              // regular node.
              bool control = tempMap[node] || IsUngroupedRegularNode(node, context);
              tempMap[node] = control;
            }
          }
          
          // connect nodes at the head or tail with all other nodes
          foreach (Node node in constraintGraph.Nodes) {
            if (node != topNode) {
              SCAReversalInfo info = GetInfo(node);
              bool modifiable = tempMap[node];
              int ori = info.orientation;
              // A head node gets a flagged edge to every node except: other head nodes, unless it
              // is modifiable and they are not; begin nodes of its enclosing groups; and bend
              // nodes. It therefore always skips itself, and topNode gets an edge from it.
              if (SCAReversalInfo.LEFT == ori) {
                foreach (Node m in constraintGraph.Nodes) {
                  SCAReversalInfo cInfos = GetInfo(m);
                  if (cInfos.orientation == SCAReversalInfo.LEFT && (!modifiable || tempMap[m])) {
                    continue;
                  }
                  if (IsBeginOfEnclosingGroup(gp, context, node, m)) {
                    continue;
                  }
                  if (RepresentsBendNode(cInfos)) {
                    continue;
                  }
                  Edge ma = node.GetEdgeTo(m);
                  if (ma == null) {
                    ma = constraintGraph.CreateEdge(node, m);
                  }
                  constraintEdges[ma] = true;
                }
              } else if (SCAReversalInfo.RIGHT == ori) {
                foreach (Node m in constraintGraph.Nodes) {
                  SCAReversalInfo cInfos = GetInfo(m);
                  if (cInfos.orientation == SCAReversalInfo.RIGHT && (!modifiable || tempMap[m])) {
                    continue;
                  }
                  if (IsEndOfEnclosingGroup(gp, context, node, m)) {
                    continue;
                  }
                  if (RepresentsBendNode(cInfos)) {
                    continue;
                  }
                  Edge ma = m.GetEdgeTo(node);
                  if (ma == null) {
                    ma = constraintGraph.CreateEdge(m, node);
                  }
                  constraintEdges[ma] = true;
                }
              }
              
              // connect group begin and end nodes with the group content
              HierarchicalLayoutNodeContext diaCons = context.GetNodeContext(info.original);
              if (diaCons != null) {
                Node parent = diaCons.GroupNode;
                switch (diaCons.Type) {
                  case HierarchicalLayoutNodeType.GroupBegin:
                    foreach (Node n in gp.GetDescendants(parent)) {
                      if (gp.IsGroupNode(n)) {
                        Node copy = groupHeads[n];
                        if (node != copy && copy != null && node.GetEdgeTo(copy) == null) {
                          constraintGraph.CreateEdge(node, copy);
                        }
                      } else {
                        HierarchicalLayoutNodeContext dia2 = context.GetNodeContext(n);
                        if (dia2 != null && (HierarchicalLayoutNodeType.GroupBegin == dia2.Type || HierarchicalLayoutNodeType.GroupEnd == dia2.Type)) {
                          continue;
                        }
                        Node copy = GetRepresentative(n);
                        if (node != copy && copy != null && node.GetEdgeTo(copy) == null) {
                          constraintGraph.CreateEdge(node, copy);
                        }
                      }
                    }
                    break;
                  case HierarchicalLayoutNodeType.GroupEnd:
                    foreach (Node n in gp.GetDescendants(parent)) {
                      if (gp.IsGroupNode(n)) {
                        Node copy = groupTails[n];
                        if (node != copy && copy != null && copy.GetEdgeTo(node) == null) {
                          constraintGraph.CreateEdge(copy, node);
                        }
                      } else {
                        HierarchicalLayoutNodeContext dia2 = context.GetNodeContext(n);
                        if (dia2 != null && (HierarchicalLayoutNodeType.GroupBegin == dia2.Type || HierarchicalLayoutNodeType.GroupEnd == dia2.Type)) {
                          continue;
                        }
                        Node copy = GetRepresentative(n);
                        if (node != copy && copy != null && copy.GetEdgeTo(node) == null) {
                          constraintGraph.CreateEdge(copy, node);
                        }
                      }
                    }
                    break;
                }
              }
            }
          }

          constraintGraph.DisposeDataMap(tempMap);
          
          // chain of column nodes that keeps the nodes in column order
          if (maxColumn > 0) {
            Node[] potential = new Node[maxColumn];
            for (int i = 0; i < potential.Length; ++i) {
              potential[i] = CreateRepresentative(null);
              if (i > 0) {
                constraintGraph.CreateEdge(potential[i - 1], potential[i]);
              }
            }
            
            foreach (Node node in graph.Nodes) {
              HierarchicalLayoutNodeContext dia = context.GetNodeContext(node);
              if (dia == null) {
                continue;
              }
              LayoutGrid.Column hcol = dia.Column;
              if (hcol == null) {
                continue;
              }
              int first = -1;
              int last = -1;
              if (coreLayers != null) {
                LayoutGrid.Row cRow = coreLayers[dia.Layer].Row;
                LayoutGrid.Column.ColumnSpan column = hcol.GetSpan(cRow);
                first = column.Start;
                last = column.End;
              } else {
                first = last = hcol.Index;
              }
              
              if (first < 0) {
                continue;
              }
              if (first > 0) {
                constraintGraph.CreateEdge(potential[first - 1], GetRepresentative(node));
              }
              if (last < potential.Length) {
                constraintGraph.CreateEdge(GetRepresentative(node), potential[last]);
              }
            }
          }

          // Costs favour dropping links from edge-constraint pairs, then constraint edges, then
          // helper edges: with 10 edges they are 1, 10 and 100.
          int edgeCount = constraintGraph.Edges.Count;
          MakeAcyclic(constraintGraph, Mappers.FromDelegate<Edge, double>(edge => {
            if (flippingEdges[edge]) {
              return 1.0;
            }
            if (constraintEdges[edge]) {
              return edgeCount;
            }
            return edgeCount * edgeCount;
          }, null), false);

          // compute the order of the constraint graph
          constraintOrder = new int[constraintGraph.Nodes.Count];
          // A cycle left after MakeAcyclic raises ArgumentException.
          if (!W3.TopologicalSorting.IsAcyclic(constraintGraph, constraintOrder)) {
            throw new ArgumentException("Cyclic sequence constraints!");
          }
          
          // store the indices for the reachability lookup
          foreach (Node conNode in constraintGraph.Nodes) {
            // The index is the node index in this constraint graph and keys both reachability
            // structures.
            GetInfo(conNode).index = conNode.Index;
          }
          // All-pairs distances with unit edge costs fill a node-by-node table; a finite entry
          // marks a directed path.
          if (useReachabilityMatrix) {
            double[] trans = new double[constraintGraph.Edges.Count];
            double[][] distances = ArrayOps.NewJaggedArray<double>(constraintGraph.Nodes.Count, constraintGraph.Nodes.Count);
            ArrayOps.SetAll(trans, 1.0);
            ShortestPaths.SXky(constraintGraph, true, trans, distances);
            reachability = ArrayOps.NewJaggedArray<bool>(distances.Length, distances.Length);
            for (int i = 0; i < reachability.Length; ++i) {
              for (int j = 0; j < reachability[i].Length; ++j) {
                reachability[i][j] = !double.IsInfinity(distances[i][j]);
              }
            }
          } else {
            // Per layer, each representative keeps only the same-layer representatives it reaches,
            // which limits XNjI to nodes of a shared layer.
            reachableInLayer = new int[constraintGraph.Nodes.Count][];
            for (int i = 0; coreLayers != null && i < coreLayers.Count; ++i) {
              HierarchicalLayoutLayer l = coreLayers[i];
              int k = 0;
              Node[] nodes = new Node[l.Nodes.Count];
              foreach (Node node in l.Nodes) {
                Node cons = GetRepresentative(node);
                if (cons != null) {
                  nodes[k++] = cons;
                }
              }
              for (int j = 0; j < k; ++j) {
                Node node = nodes[j];
                int nj = GetInfo(node).index;
                int cnt = 0;
                int[] temp = new int[k];
                double[] dists = new double[constraintGraph.Nodes.Count];
                ShortestPaths.mXqk(constraintGraph, node, true, dists, null);
                for (int other = 0; other < k; ++other) {
                  Node bound = nodes[other];
                  if (!double.IsInfinity(dists[bound.Index])) {
                    temp[cnt++] = GetInfo(bound).index;
                  }
                }
                if (cnt < temp.Length) {
                  temp = Truncate(temp, cnt);
                }
                ArrayOps.StableSort(temp);
                int[] prev = reachableInLayer[nj];
                if (prev == null) {
                  reachableInLayer[nj] = temp;
                } else {
                  // A representative that appears in several layers, such as a group head, merges
                  // its lists and keeps them sorted.
                  reachableInLayer[nj] = MergeSorted(prev, temp);
                }
              }
            }
          }
        }
        
        /// <summary>
        /// Returns null for a missing element or when H7wi is false. Otherwise the first AtHead or
        /// AtTail entry in Y7ww decides: true for head, false for tail, and null when neither
        /// appears.
        /// </summary>
        private bool? GetExtremalPosition(OrderingConstraintElement oc) {
          if (oc == null || !oc.H7wi()) {
            return null;
          }
          foreach (OrderingConstraint io in oc.Y7ww) {
            if (io.Type == OrderingConstraintType.AtHead) {
              return true;
            } else if (io.Type == OrderingConstraintType.AtTail) {
              return false;
            }
          }
          return null;
        }
        
        /// <summary>
        /// Without a factory, or with an empty expansion, the edge stands alone. Otherwise
        /// expansions are followed through a worklist, and edges whose expansion is null are
        /// collected as leaves. The visited set keeps repeated or cyclic expansions from looping.
        /// </summary>
        private static YList<Edge> GenerateEdgeSequence(Edge edge, K7yt bsf) {
          YList<Edge> treatEdges = new YList<Edge>();
          YList<Edge> expanded = bsf == null ? null : bsf.n7yV(edge);
          if (expanded == null || expanded.tRP == 0) {
            treatEdges.Add(edge);
          } else {
            FYu<Edge> visited = new FYu<Edge>();
            visited.hYP(edge);
            YList<Edge> outstanding = new YList<Edge>();
            AddUnvisited(outstanding, expanded.hRY(), visited);
            while (outstanding.tRP != 0) {
              Edge nextCandidate = outstanding.Pop();
              YList<Edge> tmp = bsf.n7yV(nextCandidate);
              if (tmp == null) {
                treatEdges.Add(nextCandidate);
              } else {
                AddUnvisited(outstanding, tmp.hRY(), visited);
              }
            }
          }
          return treatEdges;
        }
        
        /// <summary>
        /// Adds each edge from the iterator that has not been seen yet and records it, so every
        /// edge is queued at most once.
        /// </summary>
        private static void AddUnvisited(YList<Edge> target, IForwardIterator<Edge> crs, FYu<Edge> visited) {
          while (crs.HasNext) {
            Edge innerEdge = crs.Next();
            if (!visited.JYr(innerEdge)) {
              visited.hYP(innerEdge);
              target.Add(innerEdge);
            }
          }
        }
        
        private static int[] Truncate(int[] og, int len) {
          int[] sed = new int[len];
          Array.Copy(og, 0, sed, 0, len);
          
          return sed;
        }
        
        /// <summary>
        /// Merges two ascending arrays and keeps a value present in both only once: [1,4,6] and
        /// [4,5] give [1,4,5,6]. The buffer of 5 is truncated to 4.
        /// </summary>
        private static int[] MergeSorted(int[] first, int[] second) {
          int count = 0;
          int[] merged = new int[first.Length + second.Length];
          int i = 0;
          int j = 0;
          
          while (i < first.Length) {
            if (j >= second.Length) {
              break;
            }
            if (first[i] < second[j]) {
              merged[count++] = first[i++];
            } else if (first[i] > second[j]) {
              while (j < second.Length) {
                if (first[i] <= second[j]) {
                  break;
                }
                merged[count++] = second[j++];
              }
            } else {
              merged[count++] = first[i++];
              j++;
            }
          }
          if (i < first.Length) {
            int rest = first.Length - i;
            Array.Copy(first, i, merged, count, rest);
            count += rest;
          }
          if (j < second.Length) {
            int rest = second.Length - j;
            Array.Copy(second, j, merged, count, rest);
            count += rest;
          }
          if (count < merged.Length) {
            return Truncate(merged, count);
          }
          
          return merged;
        }

        /// <summary>
        /// True only for nodes whose original is a regular layout node outside any group; infos
        /// without an original give false.
        /// </summary>
        private bool IsUngroupedRegularNode(Node n, HierarchicalLayoutContext dc) {
          SCAReversalInfo info = GetInfo(n);
          if (info.original == null) {
            return false;
          }
          HierarchicalLayoutNodeContext dia = dc.GetNodeContext(info.original);
          return dia != null && dia.GroupNode == null && dia.Type == HierarchicalLayoutNodeType.Regular;
        }

        /// <summary>
        /// Closed-interval test: spans 1–3 and 3–5 overlap, while 1–2 and 3–4 do not.
        /// </summary>
        private bool Overlaps(LayoutGrid.Column.ColumnSpan col1, LayoutGrid.Column.ColumnSpan col2) {
          return !(col1.End < col2.Start || col1.Start > col2.End);
        }
        
        internal void ReleaseReachability() {
          reachability = null;
        }

        internal SCAReversalInfo GetInfo(Node nn) {
          return infoMap[nn];
        }
        
        internal Node GetRepresentative(Node n) {
          return representatives[n];
        }
        
        internal Node CreateRepresentative(Node n) {
          Node c = constraintGraph.CreateNode();
          representatives[n] = c;
          infoMap[c] = new SCAReversalInfo();
          return c;
        }
        
        /// <summary>
        /// True when b stands for a group begin node whose group contains a's original, so a is
        /// never forced before the begin of its own enclosing group.
        /// </summary>
        private bool IsBeginOfEnclosingGroup(GroupingSupport partitioning, HierarchicalLayoutContext ctx, Node a, Node b) {
          Node o1 = GetInfo(a).original;
          Node o2 = GetInfo(b).original;
          if (o1 == null || o2 == null) {
            return false;
          }
          HierarchicalLayoutNodeContext diaCons = ctx.GetNodeContext(o2);
          return diaCons != null && diaCons.Type == HierarchicalLayoutNodeType.GroupBegin && partitioning.IsDescendant(o1, diaCons.GroupNode);
        }
        
        /// <summary>
        /// Mirror of the begin test for group end nodes, used by the tail rule.
        /// </summary>
        private bool IsEndOfEnclosingGroup(GroupingSupport partitioning, HierarchicalLayoutContext ctx, Node a, Node b) {
          Node o1 = GetInfo(a).original;
          Node o2 = GetInfo(b).original;
          if (o1 == null || o2 == null) {
            return false;
          }
          HierarchicalLayoutNodeContext diaCons = ctx.GetNodeContext(o2);
          return diaCons != null && diaCons.Type == HierarchicalLayoutNodeType.GroupEnd && partitioning.IsDescendant(o1, diaCons.GroupNode);
        }

        /// <summary>
        /// Assigns the orientation only to undetermined representatives. Nested groups recurse with
        /// their own resulting orientation, so an inner group's explicit side overrides the outer
        /// one below it.
        /// </summary>
        private void PropagateOrientation(GroupingSupport partitioning, YList<Node> nodes, int ori) {
          foreach (Node node in nodes) {
            Node copy = GetRepresentative(node);
            if (copy != null && GetInfo(copy).orientation == SCAReversalInfo.UNDEF) {
              GetInfo(copy).orientation = ori;
            }

            int orientation = copy != null ? GetInfo(copy).orientation : SCAReversalInfo.UNDEF;
            if (orientation != SCAReversalInfo.UNDEF && partitioning.IsGroupNode(node)) {
              PropagateOrientation(partitioning, partitioning.GetDescendants(node), orientation);
            }
          }
        }

        /// <summary>
        /// ORs the orientations of the group's direct children, memoized per group in map, so the
        /// second call for the same group reuses the value.
        /// </summary>
        private int PropagateConstraintClassification(Node n, DefaultingHashMap<Node, object> map, GroupingSupport partitioning) {
          object cc = map[n];
          if (cc == null) {
            int orientation = 0;
            foreach (Node m in partitioning.GetChildren(n)) {
              Node nnu = GetRepresentative(m);
              if (nnu != null) {
                orientation |= GetInfo(nnu).orientation;
              }
            }
            cc = orientation;
            map[n] = cc;
          }
          return (int)cc;
        }

        /// <summary>
        /// Scans the direct children that have representatives. A mix of head and tail sides, or an
        /// undetermined regular child, returns 0 at once.
        /// </summary>
        private int GetGroupAnchor(Node n, GroupingSupport i, HierarchicalLayoutContext dc) {
          int count = 0;
          bool hasOnlyExits = true;
          bool hasOnlyEntries = true;
          
          foreach (Node m in i.GetChildren(n)) {
            Node nnu = GetRepresentative(m);
            if (nnu != null) {
              int layout = GetInfo(nnu).orientation;
              if (layout == SCAReversalInfo.RIGHT) {
                hasOnlyExits = false;
              } else if (layout == SCAReversalInfo.LEFT) {
                hasOnlyEntries = false;
              } 
              
              if (!hasOnlyExits && !hasOnlyEntries) {
                return 0;
              } 
              
              HierarchicalLayoutNodeContext diaCons = dc.GetNodeContext(m);
              if (diaCons != null && HierarchicalLayoutNodeType.Regular == diaCons.Type) {
                count++;
                if (layout == SCAReversalInfo.UNDEF) {
                  return 0;
                }
              }
            }
          }
          if (count != 0) {
            if (!hasOnlyExits) {
              return 2;
            } else {
              return 1;
            }
          } else {
            return 0;
          }
        }
      }
      
      /// <summary>
      /// Info attached to each constraint-graph node. LEFT and RIGHT are distinct bits, so group
      /// classification can OR them.
      /// </summary>
      private sealed class SCAReversalInfo {
        internal const int UNDEF = 0;
        internal const int LEFT = 1;
        internal const int RIGHT = 2;

        internal Node original;
        internal int orientation;
        /// <summary>
        /// Stays -1 until Build numbers the nodes; XNjI treats -1 as having no reachability data.
        /// </summary>
        internal int index;
        /// <summary>
        /// Stays -1 when no node context supplied a layer; the linking pass compares it only for
        /// edge-constraint pairs.
        /// </summary>
        internal int layer;

        internal SCAReversalInfo() {
          original = null;
          orientation = UNDEF;
          index = -1;
          layer = -1;
        }

        internal bool IsLeft() {
          return LEFT == orientation;
        }
        
        internal bool IsRight() {
          return RIGHT == orientation;
        }
      }
      
      /// <summary>
      /// Orders nodes by an external position array indexed by node index; the array must cover
      /// every node being sorted.
      /// </summary>
      private sealed class OrderingLayoutCallback {
        internal readonly int[] positions;
        
        internal OrderingLayoutCallback(int[] p) {
          positions = p;
        }
        
        internal int CompareByPositions(Node o1, Node o2) {
          return IEnumerableExtensions.Compare(positions[o1.Index], positions[o2.Index]);
        }
      }

      /// <summary>
      /// Holds the cost settings ArrangeNodeOrder uses when breaking cycles caused by layer chains.
      /// </summary>
      private sealed class SequenceConstraintNonRevEdgesCallback {
        internal IMapper<Edge, bool> isCritical;
        internal double feedbackThreshold;
        internal IMapper<Edge, bool> isFixed;
        internal double feedbackCriticalThreshold;
        internal double feedbackSum;
        
        /// <summary>
        /// Unflagged edges cost feedbackThreshold, fixed critical edges cost
        /// feedbackCriticalThreshold, and other critical edges cost feedbackSum.
        /// </summary>
        internal double CalculateFeedbackValue(Edge edge) {
          if (!isCritical[edge]) {
            return feedbackThreshold;
          } else if (isFixed[edge]) {
            return feedbackCriticalThreshold;
          }
          return feedbackSum;
        }
      }
    }
    
    #pragma warning restore CS1591
}
