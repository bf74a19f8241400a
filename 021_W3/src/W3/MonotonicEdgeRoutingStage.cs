using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Layout stage that runs the core layout and afterwards reroutes all edges that are not part of
  /// a selected tree of edges with monotonic paths.
  /// </summary>
  internal class MonotonicEdgeRoutingStage : LayoutStageBase
  {
    private LayoutAbortController abortController;
    private SeriesParallelLayoutContext routingListener;
    private ILayoutAlgorithm routingAlgorithm;

    /// <summary>
    /// Creates a new instance that uses an <see cref="EdgeRouter"/> with monotonic path restrictions.
    /// </summary>
    public MonotonicEdgeRoutingStage() : base(null)
    {
      // All edges routed by the default router are restricted to monotonic paths in both
      // directions. Replacing RoutingAlgorithm drops this restriction.
      zaldaNia.Layout.Router.EdgeRouter edgeRouter = new zaldaNia.Layout.Router.EdgeRouter(null);
      edgeRouter.DefaultEdgeDescriptor.MonotonicPathRestriction =
        MonotonicPathRestrictions.Both;
      RoutingAlgorithm = edgeRouter;
    }

    /// <summary>
    /// Selects an incoming edge with minimal costs for each node.
    /// </summary>
    private static YList<Edge> SelectCheapestInEdges(LayoutGraph graph, IMapper<Edge, double> costs)
    {
      YList<Edge> result = new YList<Edge>();
      foreach (Node node in graph.Nodes)
      {
        Edge bestEdge = null;
        foreach (Edge edge in node.InEdges)
        {
          if (bestEdge == null || costs[bestEdge] > costs[edge]) {
            bestEdge = edge;
          }
        }
        // Null is added for nodes without incoming edges, so the list may hold nulls.
        result.Add(bestEdge);
      }
      return result;
    }

    /// <summary>
    /// Hides all edges except for the spanning tree edges provided.
    /// </summary>
    /// <param name="graph">the graph to manipulate</param>
    /// <param name="hider">the graph hider to use</param>
    /// <param name="spanningTreeEdges">the set of edges to keep shown</param>
    private static void HideNonTreeEdges(LayoutGraph graph, LayoutGraphHider hider, ISet<Edge> spanningTreeEdges)
    {
      foreach (Edge edge in graph.Edges)
      {
        if (!spanningTreeEdges.Contains(edge)) {
          hider.Hide(edge);
        }
      }
    }

    /// <summary>
    /// Checks whether the currently shown edges are an improvement.
    /// </summary>
    private bool IsImprovement(LayoutGraph graph, SeriesParallelGroupSupport bendCostFactory)
    {
      abortController.Check();
      return FW27.uW25(graph, null, bendCostFactory);
    }

    /// <summary>
    /// Tries to replace spanning tree edges that were not part of the original graph by original outgoing edges of the same node.
    /// </summary>
    private void ReplaceTreeEdges(LayoutGraph graph, YList<Node> nodeList,
      ISet<Edge> spanningTreeEdges, IMapper<Edge, bool> preAssignedRoutes,
      SeriesParallelGroupSupport bendCostFactory)
    {

      YList<Node> loopNodes = new YList<Node>();
      // For each node, the original outgoing edges are candidates. Non-original outgoing tree
      // edges mark the node for replacement trials.
      IMapper<Node, YList<Edge>> outEdgesNotOnSpanningTree = zaldaNia.Utils.Mappers.CreateMapper<Node, YList<Edge>>();
      IMapper<Node, Edge> outEdgeOnSpanningTree = zaldaNia.Utils.Mappers.CreateMapper<Node, Edge>();
      foreach (Node node in nodeList) {
        YList<Edge> outEdges = new YList<Edge>();
        foreach (Edge edge in node.OutEdges) {
          if (preAssignedRoutes[edge]) {
            // Remember original outgoing edges as candidates
            outEdges.Add(edge);
          }
          else if (spanningTreeEdges.Contains(edge)) {
            loopNodes.Add(node);
            outEdgeOnSpanningTree[node] = edge;
          }
        }

        outEdgesNotOnSpanningTree[node] = outEdges;
      }

      // Hide all edges that are not in the tree.
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      HideNonTreeEdges(graph, hider, spanningTreeEdges);
      // remember whether something changed in the last loop
      bool changed = true;
      while (changed && !abortController.Check()) {
        changed = false;
        ICursor<Node> nodesCursor = loopNodes.GetCursor();
        while (nodesCursor.Ok) {
          Node node = nodesCursor.Current;
          Edge spanningTreeEdge = outEdgeOnSpanningTree[node];
          foreach (Edge outEdge in outEdgesNotOnSpanningTree[node]) {
            // Unhide candidate edge
            hider.Unhide(outEdge);
            // Hide former spanning tree edge, so that the candidate takes its place
            hider.Hide(spanningTreeEdge);
            // Each trial shows the candidate edge in place of the node's tree edge. The former
            // tree edge is shown again before the result is acted on.
            bool success = IsImprovement(graph, bendCostFactory);
            // Unhide former spanning tree edge for future candidate checks
            hider.Unhide(spanningTreeEdge);

            if (success) {
              spanningTreeEdges.Add(outEdge);
              loopNodes.RemoveAt(nodesCursor);
              // On success the former tree edge is removed from the graph, not just hidden. The
              // node's other candidates are skipped because the tree edge has changed.
              graph.Remove(spanningTreeEdge);
              changed = true;
              break;
            }
            else {
              // A rejected candidate is hidden again, so later trials see only the tree.
              hider.Hide(outEdge);
            }
          }

          nodesCursor.Next();
        }

      }

      // Edges are shown again here, except the former tree edges that were removed.
      hider.UnhideAll();
    }

    /// <summary>
    /// Tries to replace the given edges by edges that start at the given node.
    /// </summary>
    private void RerouteFromRoot(LayoutGraph graph, YList<Edge> outgoingSelfLoopPreds,
      Node dummyLoopNode, ISet<Edge> spanningTreeEdges, SeriesParallelGroupSupport bendCostFactory)
    {

      LayoutGraphHider hider = new LayoutGraphHider(graph);
      // Hide all edges that are not in the tree.
      HideNonTreeEdges(graph, hider, spanningTreeEdges);
      bool changed = true;
      while (changed && !abortController.Check()) {
        changed = false;
        ICursor<Edge> edgeCursor = outgoingSelfLoopPreds.GetCursor();
        while (edgeCursor.Ok) {
          Edge candidate = edgeCursor.Current;
          // Edges already leaving the top root are skipped because they cannot be moved to it.
          if (candidate.Source != dummyLoopNode) {
            graph.Remove(candidate);
            Edge testEdge = graph.CreateEdge(dummyLoopNode, candidate.Target, null, RelativePosition.After, null, RelativePosition.After);
            bool success = IsImprovement(graph, bendCostFactory);
            // The candidate is put back before the result is acted on, and is removed for good
            // only on success.
            graph.Reinsert(candidate);


            // Remove the original edge on success and remember the newly added edge
            if (success) {
              spanningTreeEdges.Add(testEdge);
              outgoingSelfLoopPreds.RemoveAt(edgeCursor);
              graph.Remove(candidate);
              changed = true;
            }
            // Remove the test edge otherwise
            else {
              graph.Remove(testEdge);
            }
          }

          edgeCursor.Next();
        }

      }

      hider.UnhideAll();
    }

    /// <summary>
    /// Adds original edges to the spanning tree edges if this is an improvement.
    /// </summary>
    private void AddTreeEdges(LayoutGraph graph, ISet<Edge> spanningTreeEdges, IMapper<Edge, bool> preassignedRoutes,
      SeriesParallelGroupSupport bendCostFactory)
    {

      YList<Edge> additionalEdges = new YList<Edge>();

      // Compute edges not part of the spanning tree
      foreach (Edge edge in graph.Edges) {
        if (preassignedRoutes[edge] && !spanningTreeEdges.Contains(edge)) {
          additionalEdges.Add(edge);
        }
      }

      LayoutGraphHider hider = new LayoutGraphHider(graph);
      // Hide all edges that are not in the tree.
      HideNonTreeEdges(graph, hider, spanningTreeEdges);
      // The edges are added greedily in graph edge order, so an edge accepted early stays shown
      // while later edges are tested.
      foreach (Edge edge in additionalEdges) {
        // Add an additional edge from the set
        hider.Unhide(edge);
        bool success = IsImprovement(graph, bendCostFactory);
        // If the edge is not beneficial, hide it
        if (success) {
          spanningTreeEdges.Add(edge);
        }
        else {
          hider.Hide(edge);
        }
      }

      hider.UnhideAll();
    }

    protected override void ApplyLayoutImpl(LayoutGraph graph)
    {
      // Only runs the core layout for a null or empty graph, a graph without edges, or when the
      // series-parallel check passes. That check uses its own instance with node and edge labels
      // ignored. None of the temporary nodes, edges or data below is created in those cases.
      if (graph == null || graph.IsEmpty || graph.Edges.Count == 0 || new SeriesParallelLayout()
      {
        NodeLabelPlacement = NodeLabelPlacement.Ignore,
        EdgeLabelPlacement = EdgeLabelPlacement.Ignore
      }.aW2p(graph)) {
        ApplyCoreLayout(graph);
        return;
      }

      // mark all original edges
      abortController = graph.Context.LayoutAbortController;
      IMapper<Edge, bool> allEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
      foreach (Edge edge in graph.Edges) {
        allEdges[edge] = true;
      }

      // hide group nodes right away
      ISet<Edge> groupEdges = new HashSet<Edge>();
      LayoutGraphHider graphHider = HideGroupNodes(graph, groupEdges);
      // All the trial-and-error steps re-run the improvement check once per candidate edge, so
      // they only run for graphs with fewer than 300 edges. With 300 or more edges, the first
      // selected tree is used as it is.
      bool useHeuristics = graph.Edges.Count < 300;
      // Stays null when heuristics are off or when GraphPathHelpers.IsFlat(graph) holds. The final cleanup only
      // touches it when it is not null.
      SeriesParallelGroupSupport bendCostFactory = useHeuristics && !GraphPathHelpers.IsFlat(graph) ? new SeriesParallelGroupSupport(graph, null) : null;

      // reverse the marked edges
      YList<Edge> reversedEdges = new YList<Edge>();
      IMapper<Edge, bool> edgesToReverse = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
      // The edges marked here are reversed in place and collected, so that RestoreReversedEdges
      // can turn them back after the core layout.
      FeedbackEdgeSet.FindCycleEdgesGreedy(graph, edgesToReverse, null);
      foreach (Edge edge in graph.Edges) {
        if (edgesToReverse[edge]) {
          graph.ReverseEdge(edge);
          reversedEdges.Add(edge);
        }
      }

      // after edge reversion, remember all reversed edges as a map
      IMapper<Edge, bool> reversedEdgeMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
      foreach (Edge edge in reversedEdges) {
        reversedEdgeMap[edge] = true;
      }

      IMapper<Edge, EQJ[]> edgeLabels = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
      DefaultEdgeLabelPlacementAdjuster labelBackup = new DefaultEdgeLabelPlacementAdjuster();
      // The labels of reversed edges are inverted only if label data exists and at least one edge
      // was reversed. The backup is taken first so the label state can be restored at the end.
      if (edgeLabels != null && reversedEdges.tRP != 0) {
        labelBackup.xOf(graph);
        IMapper<Edge, EQJ[]> invertedLabels = zaldaNia.Utils.Mappers.CreateEdgeMapper<EQJ[]>();
        foreach (Edge edge in reversedEdges) {
          EQJ[] labeled = InvertLabels(edgeLabels[edge]);
          invertedLabels[edge] = labeled;
        }

        // Overlays the label data. Reversed edges get the inverted labels and all others keep the
        // captured original mapper. That mapper is put back after the core layout.
        graph.Context.AddItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey,
          new DataGetter<Edge, EQJ[]>(edge => reversedEdgeMap[edge] ? invertedLabels[edge] : edgeLabels[edge]),
          (DataSetter<Edge, EQJ[]>) null);
      }

      YList<Node> srcNodes = new YList<Node>();
      YList<Edge> predecessorEdges = new YList<Edge>();
      // Compute nodes with incoming degree equal to zero
      foreach (Node node in graph.Nodes) {
        if (node.InDegree == 0) {
          bool foundPred = false;
          foreach (Node predPred in node.Successors) {
            if (foundPred) {
              break;
            }

            foreach (Node pred in predPred.Predecessors) {
              if (foundPred) {
                break;
              }

              if (pred != node) {
                // The trial edge from a predecessor of a predecessor is kept only if
                // LayoutGraphAlgorithms.HasCycle returns false for the graph; otherwise it is removed
                // again. Kept edges are added to predecessorEdges and are later retried from
                // topRootNode.
                Edge testEdge = graph.CreateEdge(pred, node, null, RelativePosition.After, null, RelativePosition.After);
                if (LayoutGraphAlgorithms.HasCycle(graph)) {
                  graph.Remove(testEdge);
                }
                else {
                  predecessorEdges.Add(testEdge);
                  foundPred = true;
                }
              }
            }
          }

          // Add node to srcNodes, if it has still no predecessor
          if (!foundPred) {
            srcNodes.Add(node);
          }
        }
      }

      // If there is more than one node with incoming degree zero, add a node
      // and edges to combine these nodes below one root node.
      Node topRootNode = srcNodes.Count > 1 ? graph.CreateNode() : srcNodes.First;
      if (srcNodes.Count > 1) {
        foreach (Node srcNode in srcNodes) {
          graph.CreateEdge(topRootNode, srcNode, null, RelativePosition.After, null, RelativePosition.After);
        }
      }

      // The cost is 1 for every edge and the comparison is strict, so each node keeps its first
      // incoming edge. A node without incoming edges contributes null to the list.
      YList<Edge> sourceEdges = SelectCheapestInEdges(graph, Mappers.FromConstant<Edge, double>(1));

      // Manage the tree edges
      LayoutGraphHider graphHider2 = new LayoutGraphHider(graph);
      // Only the cheapest in-edges stay shown while the component nodes are computed. All edges
      // are shown again right after.
      var srcTreeEdges = new HashSet<Edge>(sourceEdges);
      foreach (Edge edge in graph.Edges) {
        if (!srcTreeEdges.Contains(edge)) {
          graphHider2.Hide(edge);
        }
      }

      YList<Node> componentNodes = TreeAlgorithms.GetLeaves(graph, true);
      // show all edges again
      graphHider2.UnhideAll();
      ISet<Edge> treeEdges = new HashSet<Edge>(sourceEdges);
      // first try to identify a single node that can act as a root node
      Node rootNode = FindRootNode(componentNodes);
      // no suitable node found -> create new dummy root node
      Node dummyRoot = rootNode == null ? graph.CreateNode() : null;
      YList<Edge> rootEdges = ConnectToRoot(rootNode ?? dummyRoot, componentNodes, graph, treeEdges);

      // If an existing node became the root, the created root edges are tried, one at a time,
      // against a new dummy root. Each candidate is hidden while an edge from its source to the
      // dummy root is tested. On success the candidate is removed for good; otherwise the test
      // edge is removed.
      if (dummyRoot == null && useHeuristics && !abortController.Check()) {
        dummyRoot = graph.CreateNode();
        Edge edge = graph.CreateEdge(rootNode, dummyRoot, null, RelativePosition.After, null, RelativePosition.After);
        treeEdges.Add(edge);
        HideNonTreeEdges(graph, graphHider2, treeEdges);
        bool changed = true;
        while (changed && !abortController.Check()) {
          changed = false;
          ICursor<Edge> edgeCursor = rootEdges.GetCursor();
          while (edgeCursor.Ok) {
            Edge candidate = edgeCursor.Current;
            graphHider2.Hide(candidate);
            Edge testEdge = graph.CreateEdge(candidate.Source, dummyRoot, null, RelativePosition.After, null, RelativePosition.After);
            bool success = IsImprovement(graph, bendCostFactory);
            graphHider2.Unhide(candidate);


            // Remove the original edge on success and remember the newly added edge
            if (success) {
              graph.Remove(candidate);
              rootEdges.RemoveAt(edgeCursor);
              treeEdges.Add(testEdge);
              changed = true;
            }
            // Remove the test edge otherwise
            else {
              graph.Remove(testEdge);
            }
            edgeCursor.Next();
          }
          // The edges shown during the trials are restored after every pass, so the next pass
          // starts from the full graph.
          graphHider2.UnhideAll();
        }

      }

      IList<Chain> collapsedChains =
        CollectChains(graph, srcTreeEdges);
      // Backward chain edges are reversed inside AddChainEdges and appended to reversedEdges. That
      // keeps them in the list that gets turned back later.
      AddChainEdges(graph, reversedEdges, treeEdges, collapsedChains);

      if (useHeuristics && !abortController.Check()) {
        // The three refinements run in this order on the shared treeEdges set. Each one keeps the
        // changes that passed the improvement check, so later steps test against the result of
        // earlier ones.
        ReplaceTreeEdges(graph, componentNodes, treeEdges, allEdges, bendCostFactory);
        RerouteFromRoot(graph, predecessorEdges, topRootNode, treeEdges, bendCostFactory);
        AddTreeEdges(graph, treeEdges, allEdges, bendCostFactory);
      }

      // The core layout below sees only the tree edges. Every other edge is rerouted afterwards.
      HideNonTreeEdges(graph, graphHider2, treeEdges);
      // back up old edge group id data providers
      IMapper<Edge, object> oldSourceEdgeGroupIdDP =
        graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
      IMapper<Edge, object> oldTargetEdgeGroupIdDP =
        graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
      // A layer is pushed only when edges were reversed and group id data exists. The same
      // condition guards the PopLayer call, so pushes and pops stay paired.
      bool pushedOverlay = reversedEdges.tRP != 0 && (oldSourceEdgeGroupIdDP != null || oldTargetEdgeGroupIdDP != null);

      if (pushedOverlay) {
        graph.Context.PushLayer(null);
      }
      if ((oldSourceEdgeGroupIdDP != null) || (oldTargetEdgeGroupIdDP != null)) {
        // swap source and target group ids of reversed edges
        if (reversedEdges.tRP != 0) {
          // For reversed edges, the source group id comes from the old target mapper and the
          // target id from the old source mapper. SelectMapper takes the mapper for false before
          // the one for true. A missing mapper yields null.
          graph.Context.AddItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey, SelectMapper<Edge, object>(reversedEdgeMap, oldSourceEdgeGroupIdDP, oldTargetEdgeGroupIdDP));
          graph.Context.AddItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey, SelectMapper<Edge, object>(reversedEdgeMap, oldTargetEdgeGroupIdDP, oldSourceEdgeGroupIdDP));
        }

      }

      ApplyCoreLayout(graph);

      // The hidden non-tree edges must be shown again before the layers and labels are restored
      // and before they are rerouted.
      graphHider2.UnhideAll();
      if (reversedEdges.tRP != 0) {
        if (pushedOverlay) {
          graph.Context.PopLayer();
        }
        // restore old labels, if any
        if (edgeLabels != null) {
          graph.Context.AddItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey, edgeLabels);
          labelBackup.qO0(graph);
        }
      }
      // Group nodes come back before their bounds are fitted. Reversed edges are turned back
      // before the temporary edges are removed, so every edge has its original direction when
      // routing starts.
      UnhideGroupNodes(graphHider);
      AdjustGroupBounds(graph);
      RestoreReversedEdges(graph, reversedEdges);
      // remove all edges that were not part of the original graph
      foreach (Edge edge4 in graph.Edges) {
        // allEdges is true only for edges present at the start. Every test, root and helper edge
        // has the default false and is removed here.
        if (!allEdges[edge4]) {
          graph.Remove(edge4);
        }
      }

      if (srcNodes.Count > 1) {
        // Remove the previously created node to combine nodes with incoming degree zero.
        graph.Remove(topRootNode);
      }
      if (dummyRoot != null) {
        // Remove the dummy root node, if it was created
        graph.Remove(dummyRoot);
      }
      // Routes all edges outside the tree, plus every edge that touched a group node, because
      // those were hidden during the core layout.
      IMapper<Edge, bool> edgeSelector = Mappers.FromDelegate<Edge, bool>(edge => !treeEdges.Contains(edge) || groupEdges.Contains(edge), null);
      RouteEdges(graph, edgeSelector);
      routingListener.SetEdgeFlags(edgeSelector);
      if (bendCostFactory != null) {
        bendCostFactory.TWW2();
      }
    }

    /// <summary>
    /// A null labels array is not handled here; callers only pass arrays of reversed edges taken
    /// from existing label data.
    /// </summary>
    private static EQJ[] InvertLabels(EQJ[] labels)
    {
      EQJ[] restored = new EQJ[labels.Length];
      for (int i = 0; i < labels.Length; i++) {
        restored[i] = InvertLabel(labels[i]);
      }
      return restored;
    }

    /// <summary>
    ///   Inverts the preferred placement of the specified label.
    /// </summary>
    private static EQJ InvertLabel(EQJ label)
    {
      EdgeLabelPreferredPlacement placement = label.pQF;
      EdgeLabelPreferredPlacement inverted = new EdgeLabelPreferredPlacement(placement);
      // One placement check maps to AtSource and the other to AtTarget, since source and target
      // are swapped while the edge is reversed.
      if (placement.AllowsTargetPort()) {
        inverted.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
      }
      else if (placement.AllowsSourcePort()) {
        inverted.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
      }

      // The left and right sides are swapped only when the first check holds.
      if (placement.IsRelativeToEdgeFlow()) {
        if (placement.AllowsLeftOfEdge()) {
          inverted.EdgeSide = LabelEdgeSides.RightOfEdge;
        }
        else if (placement.AllowsRightOfEdge()) {
          inverted.EdgeSide = LabelEdgeSides.LeftOfEdge;
        }
      }

      if (placement.AngleReference == LabelAngleReferences.RelativeToEdgeFlow) {
        double angle = placement.Angle;
        // Angles relative to the edge flow turn by half a turn. For example, 0.5 rad becomes about
        // 3.64 rad. The value is not normalized.
        inverted.Angle = angle + Math.PI;
      }

      return new EQJ(label.DQa, label.WQU(), inverted);
    }

    /// <summary>
    /// Picks between two mappers per key. A null mapper yields default(V) instead of a lookup.
    /// </summary>
    private static IMapper<K, V> SelectMapper<K, V>
        (IMapper<K, bool> condition, IMapper<K, V> otherwise, IMapper<K, V> ifTrue)
      where K : class
      where V : class
    {
      return Mappers.FromDelegate<K, V>(delegate(K dataHolder) {
        if (condition[dataHolder]) {
          return (ifTrue == null) ? default(V) : ifTrue[dataHolder];
        }
        else {
          return (otherwise == null) ? default(V) : otherwise[dataHolder];
        }
      }, null);
    }


    /// <summary>
    /// Find a node that is connected to a high number of other nodes to serve as a single root node for the spanning tree.
    /// </summary>
    private Node FindRootNode(YList<Node> nodes)
    {
      HashSet<Node> nodeSet = new HashSet<Node>(nodes);
      Node bestNode = null;
      int maxConnected = 0;
      foreach (Node node in nodes) {
        int connected = 0;
        foreach (Node predecessor in node.Predecessors) {
          if (nodeSet.Contains(predecessor)) {
            connected++;
          }
        }

        // Ties on the connection count go to the node with the larger difference of in-degree
        // minus out-degree.
        if (bestNode == null ||
            connected > maxConnected ||
            (connected == maxConnected &&
             (node.InDegree - node.OutDegree) > (bestNode.InDegree - bestNode.OutDegree))) {
          bestNode = node;
          maxConnected = connected;
        }
      }
      // only use this node if it has sufficient connections
      if (maxConnected < (nodes.Count - 1) * 0.5) {
        return null;
      }
      return bestNode;
    }

    /// <summary>
    /// Add edges so that the given root node is connected to all other nodes.
    /// </summary>
    private YList<Edge> ConnectToRoot(Node rootNode, YList<Node> nodes, LayoutGraph graph,
        ISet<Edge> spanningTreeEdges)
    {
      // we create edges from all other nodes to the root which might otherwise not be connected
      YList<Edge> createdEdges = new YList<Edge>();
      foreach (Node node in nodes) {
        if (!node.Equals(rootNode)) {
          // If GetEdgeTo returns an edge, that edge is reused as a tree edge and is not listed as
          // created. Only the newly created edges are returned, so only those are candidates for
          // retargeting.
          Edge existingEdge = node.GetEdgeTo(rootNode);
          if (existingEdge == null) {
            existingEdge = graph.CreateEdge(node, rootNode, null, RelativePosition.After, null, RelativePosition.After);
            createdEdges.Add(existingEdge);
          }

          spanningTreeEdges.Add(existingEdge);
        }
      }

      return createdEdges;
    }

    /// <summary>
    /// Constructs chains of nodes that have at most one incoming and at most one outgoing edge in the given edge set.
    /// </summary>
    private IList<Chain> CollectChains(LayoutGraph graph, ISet<Edge> edgeSet)
    {
      // store all found chains
      IList<Chain> collapsedChains = new List<Chain>();
      // remember already visited nodes
      HashSet<Node> visited = new HashSet<Node>();
      foreach (Node node in graph.Nodes) {
        // A node is visited at most once as a chain start. An end node is marked visited only if
        // it has no further tree edge in that direction, so a branching end node can still start
        // or join another chain.
        if (visited.Add(node) && IsChainNode(node, edgeSet)) {
          Chain chain = new Chain(node);
          // collect predecessors
          if (InTreeDegree(node, edgeSet) > 0) {
            Node pred = FirstTreeInEdge(node, edgeSet).Source;
            while (InTreeDegree(pred, edgeSet) > 0 && IsChainNode(pred, edgeSet)) {
              visited.Add(pred);
              chain.Prepend(pred);
              pred = FirstTreeInEdge(pred, edgeSet).Source;
            }
            // The last pred ends the chain
            chain.Prepend(pred);
            if (InTreeDegree(pred, edgeSet) == 0) {
              visited.Add(pred);
            }
          }
          // collect successors
          if (OutTreeDegree(node, edgeSet) > 0) {
            Node succ = FirstTreeOutEdge(node, edgeSet).Target;
            while (OutTreeDegree(succ, edgeSet) > 0 && IsChainNode(succ, edgeSet)) {
              visited.Add(succ);
              chain.Append(succ);
              succ = FirstTreeOutEdge(succ, edgeSet).Target;
            }
            // The last succ ends the chain
            chain.Append(succ);
            if (OutTreeDegree(succ, edgeSet) == 0) {
              visited.Add(succ);
            }
          }

          // Find additional edges between nodes of the chain
          YList<Node> chainList = chain.Nodes;
          HashSet<Node> nodeSet = new HashSet<Node>(chainList);
          foreach (Node n in chainList) {
            foreach (Edge edge in n.Edges) {
              // Non-tree edges whose two ends both lie in the chain become chain edges too. They
              // compete for tree membership in AddChainEdges.
              if (!edgeSet.Contains(edge) && nodeSet.Contains(edge.Opposite(n))) {
                chain.AddEdge(edge);
              }
            }
          }

          collapsedChains.Add(chain);
        }
      }

      return collapsedChains;
    }

    private static bool IsChainNode(Node node, ISet<Edge> edgeSet)
    {
      return InTreeDegree(node, edgeSet) < 2 && OutTreeDegree(node, edgeSet) < 2;
    }

    private static int InTreeDegree(Node node, ISet<Edge> edgeSet)
    {
      int count = 0;
      foreach (Edge edge in node.InEdges) {
        if (edgeSet.Contains(edge)) {
          count++;
        }
      }
      return count;
    }

    private static int OutTreeDegree(Node node, ISet<Edge> edgeSet)
    {
      int count = 0;
      foreach (Edge edge in node.OutEdges) {
        if (edgeSet.Contains(edge)) {
          count++;
        }
      }
      return count;
    }

    private static Edge FirstTreeInEdge(Node node, ISet<Edge> edgeSet)
    {
      foreach (Edge edge in node.InEdges) {
        if (edgeSet.Contains(edge)) {
          return edge;
        }
      }
      return null;
    }

    private static Edge FirstTreeOutEdge(Node node, ISet<Edge> edgeSet)
    {
      foreach (Edge edge in node.OutEdges) {
        if (edgeSet.Contains(edge)) {
          return edge;
        }
      }
      return null;
    }

    /// <summary>
    /// Update the spanning tree edges set to reflect the collapsed chains of edges.
    /// Chain edges pointing backwards are reversed and remembered.
    /// </summary>
    private void AddChainEdges(LayoutGraph graph, YList<Edge> outedgesFirst, ISet<Edge> spanningTreeEdges,
        IList<Chain> chains)
    {

      foreach (Chain chain in chains) {
        // temporary graph
        LayoutGraph tmpGraph = LayoutGraph.CreateStructureGraph();
        // the chain edges spanning each chain position
        YList<Edge>[] nodesEdgesMap = new YList<Edge>[chain.Nodes.Count];
        // mapping of nodes in temporary graph to edges in chain
        IDictionary<Node, Edge> nodeEdgeMap = new Myk<Node, Edge>();
        IDictionary<Edge, Node> edgeNodeMap = new Myk<Edge, Node>(); // mapping from edge to mirror node in temporary graph

        foreach (Edge edge in chain.Edges) {
          // use a temporary mirror node for each chain edge
          Node house = tmpGraph.CreateNode();
          nodeEdgeMap[house] = edge;
          edgeNodeMap[edge] = house;

          int sourcePosition = chain.IndexOf(edge.Source);
          int targetPosition = chain.IndexOf(edge.Target);

          // check whether orientation of the chain's edge needs to be inverted in the graph
          if (sourcePosition > targetPosition) {
            graph.ReverseEdge(edge);
            outedgesFirst.Add(edge);
            int tmp = sourcePosition;
            sourcePosition = targetPosition;
            targetPosition = tmp;
          }

          HashSet<Edge> targetNodes = new HashSet<Edge>();

          // connect to already mirrored edges
          for (int i = sourcePosition; i <= targetPosition; ++i) {
            YList<Edge> edgesCopied = nodesEdgesMap[i];
            if (edgesCopied != null) {
              foreach (Edge adjEdge in edgesCopied) {
                if (targetNodes.Add(adjEdge) && chain.IndexOf(adjEdge.Source) != sourcePosition &&
                    chain.IndexOf(adjEdge.Target) != targetPosition) {
                  tmpGraph.CreateEdge(house, edgeNodeMap[adjEdge], null, RelativePosition.After, null, RelativePosition.After);
                }
              }
            }

            if (edgesCopied == null) {
              edgesCopied = new YList<Edge>();
              nodesEdgesMap[i] = edgesCopied;
            }

            edgesCopied.Add(edge);
          }
        }

        // store all selected chain edges in the spanning tree
        foreach (Node v in IndependentSets.FindIndependentSet(tmpGraph)) {
          Edge edge = nodeEdgeMap[v];
          spanningTreeEdges.Add(edge);
        }
      }
    }

    /// <summary>
    /// Reverses the given edges back to their original direction.
    /// </summary>
    private static void RestoreReversedEdges(LayoutGraph graph, YList<Edge> reversedEdges)
    {
      // Both a null list and an empty list are skipped.
      if (reversedEdges != null && reversedEdges.tRP != 0) {
        foreach (Edge edge in reversedEdges) {
          graph.ReverseEdge(edge);
        }
      }
    }

    private static LayoutGraphHider HideGroupNodes(LayoutGraph graph, ISet<Edge> removedEdgesSink)
    {
      // hide group nodes and remember their edges
      LayoutGraphHider graphHider;
      // No hider is created when GraphPathHelpers.IsFlat(graph) holds. UnhideGroupNodes accepts the resulting
      // null.
      if (!GraphPathHelpers.IsFlat(graph)) {
        graphHider = new LayoutGraphHider(graph);

        LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);

        foreach (Node node in graph.Nodes) {
          if (grouping.HasChildren(node)) {
            // Every edge at a group node is recorded before hiding, so these edges are always
            // rerouted at the end.
            foreach (Edge edge in node.Edges) {
              removedEdgesSink.Add(edge);
            }
            graphHider.Hide(node);
          }
        }
      }
      else {
        graphHider = null;
      }
      return graphHider;
    }

    private static void UnhideGroupNodes(LayoutGraphHider graphHider)
    {
      if (graphHider != null) {
        graphHider.UnhideAll();
      }
    }

    /// <summary>
    /// Adjusts the bounds of group nodes to their content without moving the content.
    /// </summary>
    protected void AdjustGroupBounds(LayoutGraph graph)
    {
      RecursiveGroupLayout recursiveGroupLayout = new RecursiveGroupLayout(
          RecursiveGroupLayout.FixContentLayout,
          null);
      // Empty groups are skipped, and the contents are not moved; only the group bounds are
      // recomputed.
      recursiveGroupLayout.ConsiderEmptyGroups = false;
      recursiveGroupLayout.GroupBoundsCalculator = new ChildrenBoundsCalculator();
      recursiveGroupLayout.ApplyLayout(graph);
    }

    /// <summary>
    /// Calls the routing algorithm for the selected edges.
    /// </summary>
    protected void RouteEdges(LayoutGraph graph, IMapper<Edge, bool> srcTreeEdges)
    {
      // The edge selection is registered only for the duration of the routing call and is released
      // by the using block.
      using (graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, srcTreeEdges)) {
        RoutingAlgorithm.ApplyLayout(graph);
      }
    }

    internal SeriesParallelLayoutContext GetRoutingListener()
    {
      return routingListener;
    }

    internal void SetRoutingListener(SeriesParallelLayoutContext value)
    {
      routingListener = value;
    }

    public ILayoutAlgorithm RoutingAlgorithm
    {
      get { return routingAlgorithm; }
      set { routingAlgorithm = value; }
    }

    private sealed class ChildrenBoundsCalculator : GroupBoundsCalculator
    {
      public override RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
      {
        // The bounds are computed from all nodes and edges of the graph, not from the given
        // children.
        RectD innerNodeBounds = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(graph, graph.Nodes, graph.Edges, false, false, true);
        return SeriesParallelGroupSupport.oWWd(
            graph,
            groupNode,
            innerNodeBounds.X,
            innerNodeBounds.Y,
            innerNodeBounds.Width,
            innerNodeBounds.Height
            );
      }
    }

    private sealed class Chain
    {
      private readonly ISet<Edge> edgeSet;
      private readonly YList<Node> nodes;
      private readonly YList<Edge> edges;

      public Chain(Node node)
      {
        nodes = new YList<Node>();
        edges = new YList<Edge>();
        edgeSet = new HashSet<Edge>();
        Nodes.Add(node);
      }

      public void Prepend(Node node)
      {
        Nodes.AddFirst(node);
      }

      public void Append(Node node)
      {
        Nodes.AddLast(node);
      }

      public YList<Node> Nodes
      {
        get { return nodes; }
      }

      public YList<Edge> Edges
      {
        get { return edges; }
      }

      public void AddEdge(Edge edge)
      {
        // An edge is added to the list only when this check on the set passes.
        if (CollectionUtil.AddIfAbsent(edgeSet, edge)) {
          Edges.Add(edge);
        }
      }

      public int IndexOf(Node node)
      {
        return Nodes.IndexOf(node);
      }
    }
  }
}
