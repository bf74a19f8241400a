/*
 * Splits a tree-shaped layout graph into page graphs whose layouts fit the multi-page layout's
 * maximum page size, and separately tests whether a graph qualifies as a forest of directed trees.
 * NghT copies the input without group nodes, hands each connected component to SplitComponent, and
 * collects the results in the shared pageGraphs list in the order the pages were produced.
 * SplitComponent replaces edges marked as non-tree with end stubs, then runs ExtractPages
 * repeatedly; each pass estimates subtree bounds bottom-up and cuts one or more subtrees off the
 * working graph as pages. The reversed flag, fixed once per component, decides whether children
 * are reached through successors or predecessors, and every traversal helper reads it. NghT must
 * set the context field before any member that reads it runs.
 */
namespace W3 {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Grouping;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Multipage;
  using zaldaNia.Layout.Tree;
  using zaldaNia.Utils;

  internal sealed class MultiPageHelper {
    private readonly MultiPageLayout multiPageLayout;
    /// <summary>
    /// Fetched from CgtH at the start of NghT; the extraction steps read node and edge infos, ids
    /// and page nodes from it, so they rely on NghT having set it.
    /// </summary>
    private MultiPageLayoutContext context;
    /// <summary>
    /// Output of the current NghT call. The extraction helpers append page graphs here, and
    /// FixConnectorEdgeDirections rewrites edges in every graph the list holds so far.
    /// </summary>
    private List<LayoutGraph> pageGraphs;

    internal MultiPageHelper(MultiPageLayout layout) {
      multiPageLayout = layout;
    }

    /// <summary>
    /// Unwraps at most one TreeReductionStage around the core layout, so a tree layout nested
    /// deeper than that is not recognized.
    /// </summary>
    private bool UsesTreeLayout() {
      ILayoutAlgorithm coreLayout = multiPageLayout.CoreLayout;
      if (coreLayout is TreeReductionStage) {
        coreLayout = ((TreeReductionStage)coreLayout).CoreLayout;
      }
      return coreLayout is TreeLayout;
    }

    /// <summary>
    /// Decides whether the graph is a forest of directed trees once non-tree edges and group nodes
    /// are hidden, and returns false at once when the core layout is not a tree layout. On every
    /// path past that first check, all hidden elements are shown again before returning.
    /// </summary>
    internal bool Nghw(LayoutGraph graph) {
      if (false == UsesTreeLayout()) {
        return false;
      }

      LayoutGraphHider hider = new LayoutGraphHider(graph);
      IMapper<Edge, bool> nonTreeEdges = graph.Context.GetItemData<bool>(TreeReductionStage.NonTreeEdgesDataKey);
      if (nonTreeEdges != null) {
        foreach (Edge edge in graph.Edges) {
          if (nonTreeEdges[edge]) {
            hider.Hide(edge);
          }
        }
      }
      MultiPageLayoutContext layoutContext = multiPageLayout.CgtH();
      foreach (Node node in graph.Nodes) {
        if (layoutContext.GetNodeInfo(node).GetNodeType() == MultiPageNodeType.Group) {
          hider.Hide(node);
        }
      }
      // A forest with n nodes has at most n-1 edges, so, for example, 4 nodes with 4 visible edges
      // fail here.
      if (graph.Nodes.Count <= graph.Edges.Count) {
        hider.UnhideAll();
        return false;
      } else {
        bool isTree = true;
        IMapper<Node, int> componentIds = graph.CreateNodeDataMap<int>();
        int componentCount = W3.GraphConnectivity.FindConnectedComponents(graph, componentIds).Length;
        // A single component is tested directly; otherwise the partition hider exposes the
        // components one at a time.
        if (componentCount == 1) {
          isTree = IsDirectedTree(graph);
        } else {
          PartitionNodeHider<int> componentHider = new PartitionNodeHider<int>(graph, componentIds);
          componentHider.SXN8();
          // The increment clause tests the component just exposed by GXNM, so the loop stops after
          // the first component that is not a directed tree, leaving isTree false.
          for (int component = 0; component < componentCount && isTree; isTree = IsDirectedTree(graph), component++) {
            componentHider.GXNM(component);
          }
          componentHider.YXNP();
        }
        graph.DisposeDataMap<int>(componentIds);
        hider.UnhideAll();

        return isTree;
      }
    }

    /// <summary>
    /// Accepts a tree whose edges all point one way along the tree paths. The count check requires
    /// exactly one edge fewer than nodes. The directed test then runs on the edges as given and,
    /// failing that, on all edges reversed. The second reversal pass restores the caller's edge
    /// directions.
    /// </summary>
    private static bool IsDirectedTree(LayoutGraph graph) {
      if (graph.Nodes.Count != graph.Edges.Count + 1) {
        return false;
      }

      if (TreeAlgorithms.IsTree(graph, true)) {
        return true;
      }

      foreach (Edge item in graph.Edges) {
        graph.ReverseEdge(item);
      }
      bool result = TreeAlgorithms.IsTree(graph, true);
      foreach (Edge item in graph.Edges) {
        graph.ReverseEdge(item);
      }
      return result;
    }

    /// <summary>
    /// Returns the page graphs for the whole input. The work graph is a copy made with
    /// forceUndirected set, so the removals during splitting act on the copy, not on the input
    /// graph.
    /// </summary>
    internal List<LayoutGraph> NghT(LayoutGraph graph) {
      // Both fields are reset on each call, so pages from an earlier call are never carried over.
      pageGraphs = new List<LayoutGraph>();
      context = multiPageLayout.CgtH();
      LayoutGraph workGraph = CreateSubgraph(graph, graph.Nodes, true);

      IMapper<Node, int> componentIds = workGraph.CreateNodeDataMap<int>();
      int componentCount = W3.GraphConnectivity.FindConnectedComponents(workGraph, componentIds).Length;
      if (componentCount == 1) {
        SplitComponent(workGraph);
      } else {
        PartitionNodeHider<int> componentHider = new PartitionNodeHider<int>(workGraph, componentIds);
        componentHider.SXN8();
        for (int component = 0; component < componentCount; component++) {
          componentHider.GXNM(component);
          SplitComponent(workGraph);
        }
        componentHider.YXNP();
      }

      workGraph.DisposeDataMap<int>(componentIds);

      // Merging through cgtz happens only after every component has been split.
      if (multiPageLayout.MultipleComponentsOnSinglePage) {
        multiPageLayout.cgtz(pageGraphs);
      }
      return pageGraphs;
    }

    /// <summary>
    /// Hides non-tree edges only for the duration of the directed tree test; SplitComponent uses
    /// the result as its reversed flag.
    /// </summary>
    private static bool IsTreeWithoutNonTreeEdges(LayoutGraph graph) {
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      IMapper<Edge, bool> nonTreeEdges = graph.Context.GetItemData<bool>(TreeReductionStage.NonTreeEdgesDataKey);
      if (nonTreeEdges != null) {
        foreach (Edge edge in graph.Edges) {
          if (nonTreeEdges[edge]) {
            hider.Hide(edge);
          }
        }
      }
      bool isTree = TreeAlgorithms.IsTree(graph, true);
      hider.UnhideAll();

      return isTree;
    }

    /// <summary>
    /// The order matters. The direction flag is computed first, the marked non-tree edges are then
    /// replaced, and only afterwards are pages extracted, so the extraction passes no longer meet
    /// those edges.
    /// </summary>
    private void SplitComponent(LayoutGraph graph) {
      bool reversed = IsTreeWithoutNonTreeEdges(graph);
      IMapper<Edge, bool> nonTreeEdges = graph.Context.GetItemData<bool>(TreeReductionStage.NonTreeEdgesDataKey);
      if (nonTreeEdges != null) {
        SplitNonTreeEdges(graph, nonTreeEdges, reversed);
      }

      if (IsGroupingEnabled()) {
        multiPageLayout.agqZ(graph);
      }
      // Each pass removes the nodes it placed on pages. It reports completion when the working
      // graph is empty or was taken whole as a page.
      bool finished = ExtractPages(graph, reversed);
      while (!finished) {
        finished = ExtractPages(graph, reversed);
      }

      // Runs only when non-tree data exists, and covers connector edges in every page produced so
      // far.
      if (nonTreeEdges != null) {
        FixConnectorEdgeDirections();
      }
    }

    /// <summary>
    /// Iterates over a snapshot list because edges are removed inside the loop. Each marked edge
    /// gets two nodes from lgtt, one per end, and egtk links their infos to each other by id. jgtc
    /// then attaches the source to the target-side node and the target to the source-side node,
    /// both carrying the edge the context maps the original to.
    /// </summary>
    private void SplitNonTreeEdges(LayoutGraph graph, IMapper<Edge, bool> nonTreeEdges, bool reversed) {
      foreach (Edge edge in graph.Edges.ToYList()) {
        if (nonTreeEdges[edge]) {
          Node targetConnector = multiPageLayout.lgtt(graph, new YList<Edge>(edge), edge.Target);
          Node sourceConnector = multiPageLayout.lgtt(graph, new YList<Edge>(edge), edge.Source);

          zaldaNia.Layout.Multipage.MultiPageNodeInfo targetInfo = context.GetNodeInfo(targetConnector);
          zaldaNia.Layout.Multipage.MultiPageNodeInfo sourceInfo = context.GetNodeInfo(sourceConnector);
          multiPageLayout.egtk(targetInfo, sourceInfo.GetNodeId());
          multiPageLayout.egtk(sourceInfo, targetInfo.GetNodeId());

          MultiPageEdgeInfo edgeInfo = context.GetEdgeInfo(edge);
          Edge representedEdge = context.GetEdge(edgeInfo.GetId());

          multiPageLayout.jgtc(graph, edge.Source, targetConnector, representedEdge, reversed);
          multiPageLayout.jgtc(graph, edge.Target, sourceConnector, representedEdge, reversed);
          graph.Remove(edge);
        }
      }
    }

    /// <summary>
    /// Flips each connector edge that points against the edge it represents. For a represented edge
    /// A-&gt;B, a connector edge that ends at A or starts at B is reversed, so stub-&gt;A becomes
    /// A-&gt;stub.
    /// </summary>
    private void FixConnectorEdgeDirections() {
      foreach (LayoutGraph graph in pageGraphs) {
        foreach (Edge item in graph.Edges) {
          MultiPageEdgeInfo edgeInfo = context.GetEdgeInfo(item);
          if (edgeInfo.GetEdgeType() == MultiPageEdgeType.Connector) {
            Edge representedEdge = edgeInfo.GetRepresentedEdge();
            if (representedEdge.Source == item.Target || representedEdge.Target == item.Source) {
              graph.ReverseEdge(item);
            }
          }
        }
      }
    }

    /// <summary>
    /// Bounding box of two optional rectangles, where a missing one acts as the identity; for
    /// example, (0,0,10,10) and (20,5,10,10) give (0,0,30,15).
    /// </summary>
    private static RectD? Union(RectD? first, RectD? second) {
      if (!first.HasValue) {
        return second;
      }

      if (!second.HasValue) {
        return first;
      }

      RectD rectD = first.Value;
      RectD rectD2 = second.Value;
      double minX = Math.Min(rectD.X, rectD2.X);
      double maxX = Math.Max(rectD.X + rectD.Width, rectD2.X + rectD2.Width);
      double minY = Math.Min(rectD.Y, rectD2.Y);
      double maxY = Math.Max(rectD.Y + rectD.Height, rectD2.Y + rectD2.Height);
      return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    private static YList<Node> GetSubtree(Node root, bool reversed) {
      return CollectSubtree(root, null, reversed);
    }

    /// <summary>
    /// Stack-based walk from the root. When fittingChildren is given, only those children of the
    /// root and their descendants are collected; otherwise all of its children are. The root is
    /// always first in the result.
    /// </summary>
    private static YList<Node> CollectSubtree(Node root, YList<Node> fittingChildren, bool reversed) {
      YList<Node> yList = new YList<Node>(root);
      YList<Node> yList2 = ((fittingChildren != null) ? new YList<Node>(fittingChildren) : new YList<Node>((IEnumerable<Node>)GetChildren(root, reversed)));
      while (yList2.tRP != 0) {
        Node node = yList2.Pop();
        yList.Add(node);
        yList2.AddAll((IEnumerable<Node>)GetChildren(node, reversed));
      }
      return yList;
    }

    /// <summary>
    /// Estimates the space needed to place added next to current, rather than their true union.
    /// Overlapping boxes are unioned, horizontally separated boxes are laid side by side with a
    /// 30-unit gap, and the remaining cases are stacked with that gap. The result keeps current's
    /// corner; for example, 100x50 and 80x70 side by side give 210x70.
    /// </summary>
    private static RectD Combine(RectD? current, RectD added) {
      if (!current.HasValue) {
        return added;
      }

      if (RectangleOps.Overlaps(current.Value, added)) {
        return Union(current, added).Value;
      }

      double width;
      double height;
      if (current.Value.X + current.Value.Width <= added.X || added.X + added.Width <= current.Value.X) {
        width = current.Value.Width + added.Width + 30.0;
        height = Math.Max(current.Value.Height, added.Height);
      } else {
        width = Math.Max(current.Value.Width, added.Width);
        height = current.Value.Height + added.Height + 30.0;
      }

      return new RectD(current.Value.X, current.Value.Y, width, height);
    }

    private static double Area(RectD rect) {
      return rect.Width * rect.Height;
    }

    /// <summary>
    /// Returns the nodes reachable from the root, with each node placed before all of its
    /// ancestors: every popped node is prepended, and its children are popped and prepended later.
    /// Root detection and traversal run after LgqI has been given the hider, and everything is
    /// shown again before returning.
    /// </summary>
    private YList<Node> GetBottomUpOrder(LayoutGraph graph, bool reversed) {
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      multiPageLayout.LgqI(graph, hider);
      Node root = TreeAlgorithms.GetRoot(graph);
      YList<Node> stack = new YList<Node>();
      stack.Add(root);
      YList<Node> order = new YList<Node>();
      while (stack.tRP != 0) {
        Node node = stack.Pop();
        order.AddFirst(node);
        stack.AddAll((IEnumerable<Node>)GetChildren(node, reversed));
      }
      hider.UnhideAll();
      return order;
    }

    /// <summary>
    /// Sums the insets from wgqs over every enclosing group of node, walking outward and skipping
    /// groups in ignoreGroups; for example, groups with top insets 10 and 5 give a top of 15. A
    /// group resolves to its page node for its id, or to its info's layout node when there is none.
    /// The result is all zero when grouping is off.
    /// </summary>
    private InsetsD GetGroupInsets(Node node, LayoutGraphGrouping grouping, ISet<Node> ignoreGroups) {
      double top = 0.0;
      double bottom = 0.0;
      double left = 0.0;
      double right = 0.0;
      if (IsGroupingEnabled()) {
        for (Node parent = grouping.GetParent(node); parent != null; parent = grouping.GetParent(parent)) {
          object nodeId = context.GetNodeId(parent);
          Node groupNode = context.GetPageNode(nodeId) ?? context.GetNodeInfo(parent).LayoutNode;
          if (ignoreGroups == null || !ignoreGroups.Contains(groupNode)) {
            InsetsD value = multiPageLayout.wgqs(context.GetNodeId(groupNode)).Value;
            top += value.Top;
            bottom += value.Bottom;
            left += value.Left;
            right += value.Right;
          }
        }
      }

      return new InsetsD(left, top, right, bottom);
    }

    /// <summary>
    /// Uses the same group resolution as GetGroupInsets; the set is empty for a null node or when
    /// grouping is off.
    /// </summary>
    private ISet<Node> GetAncestorGroups(Node node, LayoutGraphGrouping grouping) {
      HashSet<Node> hashSet = new HashSet<Node>();
      if (node != null && IsGroupingEnabled()) {
        for (Node parent = grouping.GetParent(node); parent != null; parent = grouping.GetParent(parent)) {
          object nodeId = context.GetNodeId(parent);
          Node item = context.GetPageNode(nodeId) ?? context.GetNodeInfo(parent).LayoutNode;
          hashSet.Add(item);
        }
      }

      return hashSet;
    }

    private static RectD Enlarge(RectD rect, InsetsD insets) {
      return new RectD(rect.X - insets.Left, rect.Y - insets.Top, rect.Width + insets.Left + insets.Right, rect.Height + insets.Top + insets.Bottom);
    }

    /// <summary>
    /// Both dimensions must be within the maximum page size; a size equal to the limit fits.
    /// </summary>
    private bool FitsOnPage(RectD rect) {
      SizeD maximumPageSize = multiPageLayout.MaximumPageSize;
      if (rect.Width <= maximumPageSize.Width) {
        return rect.Height <= maximumPageSize.Height;
      }

      return false;
    }

    /// <summary>
    /// When reversed is false, children are predecessors and the parent is the target of the first
    /// out-edge. When reversed is true, children are successors and the parent is the source of the
    /// first in-edge. The helpers below follow the same rule.
    /// </summary>
    private static ILinkedItemEnumerable<Node> GetChildren(Node node, bool reversed) {
      if (!reversed) {
        return node.Predecessors;
      }

      return node.Successors;
    }

    private static int ChildCount(Node node, bool reversed) {
      if (!reversed) {
        return node.InDegree;
      }

      return node.OutDegree;
    }

    private static bool HasParent(Node node, bool reversed) {
      return (reversed ? node.InDegree : node.OutDegree) > 0;
    }

    private static Edge GetParentEdge(Node node, bool reversed) {
      if (!reversed) {
        return node.FirstOutEdge;
      }

      return node.FirstInEdge;
    }

    /// <summary>
    /// Returns null at the root.
    /// </summary>
    private static Node GetParent(Node node, bool reversed) {
      if (reversed) {
        if (node.InDegree > 0) {
          return node.FirstInEdge.Source;
        }

        return null;
      }

      if (node.OutDegree <= 0) {
        return null;
      }

      return node.FirstOutEdge.Target;
    }

    /// <summary>
    /// One extraction pass. Bounds are computed bottom-up per subtree, and roots of subtrees too
    /// large for a page become sink nodes. Up to three strategies then run in order: largest child
    /// subtrees (only without additional parents), subsets of a sink node's children, and the
    /// largest placeable subtree as a fallback.
    /// </summary>
    private bool ExtractPages(LayoutGraph graph, bool reversed) {
      // When Agt4 holds after Ygqb, or only one node remains, the whole remaining graph becomes
      // one page.
      multiPageLayout.Ygqb(graph);
      if (multiPageLayout.Agt4(graph) || graph.Nodes.Count == 1) {
        pageGraphs.Add(graph);
        return true;
      }

      YList<Node> bottomUpNodes = GetBottomUpOrder(graph, reversed);
      YList<Node> sinkNodes = new YList<Node>();
      IMapper<Node, RectD?> bounds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, RectD?>();
      Node largestNode = null;
      LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      // The bottom-up order guarantees that every child is visited before its parent.
      foreach (Node node in bottomUpNodes) {
        if (grouping.IsGroupNode(node)) {
          continue;
        }

        RectD? subtreeBounds = new RectD?(NodeMarginSupport.GetBoundsWithMargins(graph, node));
        // A child without recorded bounds makes this subtree unplaceable, so this node also gets
        // no bounds and is skipped.
        foreach (Node child in GetChildren(node, reversed)) {
          RectD? childBounds = bounds[child];
          if (!childBounds.HasValue) {
            subtreeBounds = null;
            break;
          }

          subtreeBounds = Union(subtreeBounds, childBounds);
        }

        if (!subtreeBounds.HasValue) {
          continue;
        }

        InsetsD insets = GetGroupInsets(node, grouping, null);
        RectD enlargedBounds = Enlarge(subtreeBounds.Value, insets);
        RectD? largestBounds;
        // The subtree is too big even with all enclosing group insets. The node becomes a sink,
        // and its bounds are cleared so that all its ancestors fail as well.
        if (!FitsOnPage(enlargedBounds)) {
          sinkNodes.Add(node);
          bounds[node] = null;
          continue;
        }

        Node parent = GetParent(node, reversed);
        // At the parent, the union of its children's stored bounds is enlarged by the parent's
        // full group insets. Depending on K7e over the parent's groups, the stored bounds here get
        // either the full insets or only the insets of groups not shared with the parent.
        ISet<Node> ignoredGroups = GetAncestorGroups(parent, grouping);
        InsetsD remainingInsets = CollectionUtil.K7e(ignoredGroups) ? insets : GetGroupInsets(node, grouping, ignoredGroups);
        subtreeBounds = new RectD?(Enlarge(subtreeBounds.Value, remainingInsets));
        bounds[node] = subtreeBounds;
        // The first placeable node seeds largestNode. Afterwards, only nodes with children can
        // replace it, and only if their area is larger.
        if (largestNode == null) {
          largestNode = node;
        } else if (ChildCount(node, reversed) > 0) {
          largestBounds = bounds[largestNode];
          if (largestBounds.HasValue) {
            largestBounds = bounds[largestNode];
            if (Area(largestBounds.Value) < Area(subtreeBounds.Value)) {
              largestNode = node;
            }
          }
        }
      }

      bool extracted = false;
      // ExtractChildSubsets runs when additional parents are requested, since the first strategy
      // is skipped then, or when the first strategy extracted nothing.
      if (multiPageLayout.AdditionalParentCount == 0) {
        extracted = ExtractLargestChildSubtrees(graph, sinkNodes, bounds, reversed);
      }

      if (!extracted || multiPageLayout.AdditionalParentCount > 0) {
        extracted = ExtractChildSubsets(graph, sinkNodes, bounds, reversed);
      }

      if (!extracted && largestNode != null) {
        YList<Node> subtree = GetSubtree(largestNode, reversed);
        bool parentAdded = false;
        // A leaf is not paged alone: its parent is added as the top node, and this uses up one of
        // the additional parent slots below.
        if (ChildCount(largestNode, reversed) == 0 && HasParent(largestNode, reversed)) {
          largestNode = GetParent(largestNode, reversed);
          subtree.Add(largestNode);
          parentAdded = true;
        }

        // A root with a single child gets no proxy, and it is removed together with the rest of
        // its subtree at the end.
        bool skipProxyReference = !HasParent(largestNode, reversed) && ChildCount(largestNode, reversed) == 1;
        bool useProxyReference = multiPageLayout.UseProxyReferenceNodes && !skipProxyReference;
        int ancestorCount = (parentAdded ? (multiPageLayout.AdditionalParentCount - 1) : multiPageLayout.AdditionalParentCount);

        YList<Node> ancestors = GetAncestors(largestNode, ancestorCount, reversed);
        LayoutGraph layoutGraph = CreateSubgraphWithAncestors(graph, subtree, ancestors, false);
        Node firstNode = TreeAlgorithms.GetRoot(layoutGraph);
        Node currentNode = firstNode;
        // Ancestors are ordered top-down, and following the first child from the copy's root
        // visits their copies in the same order, so NgtV pairs each copy with its original. After
        // the loop, currentNode is the copy of largestNode.
        foreach (Node crossgraphParent in ancestors) {
          multiPageLayout.NgtV(currentNode, crossgraphParent);
          currentNode = GetChildren(currentNode, reversed).First;
        }

        bool removeAncestors = ancestors.tRP != 0;
        Node proxyReference = null;
        if (useProxyReference) {
          // For a page of at most two nodes, the proxy goes into the page graph instead of the
          // working graph, and ancestor removal is forced.
          if (subtree.Count <= 2) {
            zaldaNia.Layout.Multipage.MultiPageNodeInfo nodeInfo = context.GetNodeInfo(largestNode);
            if (nodeInfo.GetNodeType() == MultiPageNodeType.Normal) {
              multiPageLayout.xgt9(currentNode, nodeInfo);
              multiPageLayout.NgtV(largestNode, currentNode);
            }

            Node proxy = multiPageLayout.Ogt0(layoutGraph, largestNode);
            AddProxyEdge(layoutGraph, proxy, currentNode, largestNode, reversed);
            removeAncestors = true;
          } else {
            multiPageLayout.NgtV(currentNode, largestNode);
            proxyReference = multiPageLayout.Ogt0(graph, currentNode);
            AddProxyEdge(graph, proxyReference, largestNode, currentNode, reversed);
          }
        } else if (!skipProxyReference) {
          multiPageLayout.NgtV(currentNode, largestNode);
        }

        if (IsGroupingEnabled()) {
          multiPageLayout.agqZ(layoutGraph);
        }

        if (removeAncestors) {
          multiPageLayout.Ygqb(layoutGraph);
          Node ancestorNode = firstNode;
          // With fewer than 20 edges, Ygqb is rerun after each removal; larger graphs only get
          // LayoutGroups between removals.
          bool splitLayoutAfterEssentialRemoval = layoutGraph.Edges.Count < 20;
          // Ancestors are dropped top-down, one at a time, until Agt4 holds.
          for (int i = 0; i < ancestors.Count && !multiPageLayout.Agt4(layoutGraph); i++) {
            Node nextNode = GetChildren(ancestorNode, reversed).First;
            layoutGraph.Remove(ancestorNode);
            if (splitLayoutAfterEssentialRemoval) {
              multiPageLayout.Ygqb(layoutGraph);
            } else {
              LayoutGroups(layoutGraph);
            }

            ancestorNode = nextNode;
          }

          // If removing the ancestors still does not satisfy Agt4, the page is rebuilt from the
          // subtree alone, and a working-graph proxy is replaced by one tied to the new root copy.
          if (!multiPageLayout.Agt4(layoutGraph) && (!useProxyReference || proxyReference != null)) {
            layoutGraph = CreateSubgraph(graph, subtree, false);
            if (proxyReference != null) {
              graph.Remove(proxyReference);
              currentNode = TreeAlgorithms.GetRoot(layoutGraph);
              multiPageLayout.NgtV(currentNode, largestNode);
              proxyReference = multiPageLayout.Ogt0(graph, currentNode);
              AddProxyEdge(graph, proxyReference, largestNode, currentNode, reversed);
            }

            multiPageLayout.agqZ(layoutGraph);
            LayoutGroups(layoutGraph);
          }
        } else {
          LayoutGroups(layoutGraph);
        }

        // After the page is recorded, its nodes leave the working graph. largestNode stays as the
        // attachment point unless it is a single-child root.
        pageGraphs.Add(layoutGraph);
        multiPageLayout.tgqw(layoutGraph);
        foreach (Node subtreeNode in subtree) {
          if (skipProxyReference || subtreeNode != largestNode) {
            graph.Remove(subtreeNode);
          }
        }
      }

      // Runs on the remaining graph after every pass, whether or not anything was extracted.
      multiPageLayout.bgt6(graph);
      return graph.Nodes.Count == 0;
    }

    private bool IsGroupingEnabled() {
      return multiPageLayout.GroupingPolicy != MultiPageGroupingPolicy.None;
    }

    private void LayoutGroups(LayoutGraph graph) {
      if (IsGroupingEnabled()) {
        new RecursiveGroupLayout(RecursiveGroupLayout.FixContentLayout, null).ApplyLayout(graph);
      }
    }

    /// <summary>
    /// Orders the children by the area of their recorded bounds, with o2 compared against o1; a
    /// child without bounds is compared using RectD.Empty.
    /// </summary>
    private static YList<Node> GetChildrenBySize(Node node, IMapper<Node, RectD?> bounds, bool reversed) {
      YList<Node> children = new YList<Node>((IEnumerable<Node>)GetChildren(node, reversed));
      children.Sort((Node o1, Node o2) => W3.IEnumerableExtensions.Compare(Area(bounds[o2] ?? RectD.Empty), Area(bounds[o1] ?? RectD.Empty)));
      return children;
    }

    /// <summary>
    /// For each sink node, children are taken in GetChildrenBySize order. A child is kept whenever
    /// the Combine estimate with the already kept children, plus the node's group insets, still
    /// fits a page; a child that does not fit is skipped rather than ending the scan. The kept set
    /// is tried whole and, after each failure, without its last kept child. After the first
    /// success, no later sink node is tried.
    /// </summary>
    private bool ExtractChildSubsets(LayoutGraph graph, YList<Node> sinkNodes, IMapper<Node, RectD?> bounds, bool reversed) {
      bool result = false;
      LayoutGraphGrouping readonlyGrouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      foreach (Node node in sinkNodes) {
        InsetsD insets = GetGroupInsets(node, readonlyGrouping, null);
        RectD? combinedBounds = null;
        YList<Node> fittingChildren = new YList<Node>();
        foreach (Node child in GetChildrenBySize(node, bounds, reversed)) {
          RectD childBounds = bounds[child] ?? RectD.Empty;
          RectD candidateBounds = Combine(combinedBounds, childBounds);
          RectD enlargedBounds = Enlarge(candidateBounds, insets);
          if (FitsOnPage(enlargedBounds)) {
            fittingChildren.Add(child);
            combinedBounds = candidateBounds;
          }
        }

        while (fittingChildren.tRP != 0 && !result) {
          result = TryExtractSubtree(graph, node, fittingChildren, reversed);
          fittingChildren.PopLast();
        }
      }

      return result;
    }

    /// <summary>
    /// Builds a page from forkNode and the subtrees of childrenSubset, with up to
    /// AdditionalParentCount ancestors on top. A subtree of fewer than two nodes is refused, and so
    /// is one of exactly two when proxies are in use. Ancestors are removed top-down while Agt4
    /// fails, and the page is kept only once Agt4 holds.
    /// </summary>
    private bool TryExtractSubtree(LayoutGraph graph, Node forkNode, YList<Node> childrenSubset, bool reversed) {
      bool extracted = false;
      bool skipProxyReferenceRemoval = !HasParent(forkNode, reversed) && ChildCount(forkNode, reversed) == 1;
      bool reduceSinkNodes = multiPageLayout.UseProxyReferenceNodes && !skipProxyReferenceRemoval;
      YList<Node> subtree = CollectSubtree(forkNode, childrenSubset, reversed);
      if (reduceSinkNodes && subtree.Count == 2 || subtree.Count < 2) {
        return false;
      }

      YList<Node> ancestors = GetAncestors(forkNode, multiPageLayout.AdditionalParentCount, reversed);
      LayoutGraph layoutGraph = CreateSubgraphWithAncestors(graph, subtree, ancestors, false);
      Node firstNode = TreeAlgorithms.GetRoot(layoutGraph);
      Node currentNode = firstNode;
      foreach (Node crossgraphParent in ancestors) {
        multiPageLayout.NgtV(currentNode, crossgraphParent);
        currentNode = GetChildren(currentNode, reversed).First;
      }

      if (!skipProxyReferenceRemoval) {
        multiPageLayout.NgtV(currentNode, forkNode);
      }

      if (IsGroupingEnabled()) {
        multiPageLayout.agqZ(layoutGraph);
      }

      multiPageLayout.Ygqb(layoutGraph);
      for (int i = 0; i < ancestors.Count && !multiPageLayout.Agt4(layoutGraph); i++) {
        Node nextNode = GetChildren(firstNode, reversed).First;
        layoutGraph.Remove(firstNode);
        firstNode = nextNode;
      }

      if (multiPageLayout.Agt4(layoutGraph)) {
        pageGraphs.Add(layoutGraph);
        multiPageLayout.tgqw(layoutGraph);
        extracted = true;
        foreach (Node item in subtree) {
          if (skipProxyReferenceRemoval || item != forkNode) {
            graph.Remove(item);
          }
        }

        // The proxy is centered on forkNode, which stays in the working graph in place of the
        // moved children.
        if (multiPageLayout.UseProxyReferenceNodes && !skipProxyReferenceRemoval) {
          Node proxyReference = multiPageLayout.Ogt0(graph, currentNode);
          proxyReference.Layout.SetCenter(forkNode.Layout.Center.X, forkNode.Layout.Center.Y);
          AddProxyEdge(graph, proxyReference, forkNode, currentNode, reversed);
        }
      }

      return extracted;
    }

    /// <summary>
    /// Creates the edge through TgtF. When hasSourceAsSource is false, the edge is turned so that
    /// it starts at source; callers pass the reversed flag here.
    /// </summary>
    private Edge AddProxyEdge(LayoutGraph graph, Node source, Node oppositeNode, Node reference, bool hasSourceAsSource) {
      Edge edge = multiPageLayout.TgtF(graph, source, oppositeNode, reference);
      if (!hasSourceAsSource && edge.Source != source) {
        graph.ReverseEdge(edge);
      }

      return edge;
    }

    /// <summary>
    /// For each sink node, tries to move the subtree of its first child in GetChildrenBySize order
    /// onto its own page. The page gets a node from lgtt for the parent, joined to the copied root
    /// by jgtc. On success, the working graph gets an lgtt node in place of the child, joined to
    /// the parent with the flag inverted, and the two nodes' infos are linked by id.
    /// </summary>
    private bool ExtractLargestChildSubtrees(LayoutGraph graph, YList<Node> sinkNodes, IMapper<Node, RectD?> bounds, bool reversed) {
      bool extracted = false;
      foreach (Node sinkNode in sinkNodes) {
        Node node = GetChildrenBySize(sinkNode, bounds, reversed).First;
        YList<Node> subtree = ((node != null) ? GetSubtree(node, reversed) : null);
        // A leaf child is never moved on its own.
        if (node == null || subtree.Count <= 1) {
          continue;
        }

        LayoutGraph layoutGraph = CreateSubgraph(graph, subtree, forceUndirected: false);
        Node root = TreeAlgorithms.GetRoot(layoutGraph);
        Edge edge = GetParentEdge(node, reversed);
        MultiPageEdgeInfo edgeInfo = context.GetEdgeInfo(edge);
        Edge pseudoEdge = context.GetEdge(edgeInfo.GetId());
        Node parent = GetParent(node, reversed);
        Node referenceNode = multiPageLayout.lgtt(layoutGraph, new YList<Edge>(edge), parent);
        multiPageLayout.jgtc(layoutGraph, referenceNode, root, pseudoEdge, reversed);
        if (IsGroupingEnabled()) {
          multiPageLayout.agqZ(layoutGraph);
        }

        multiPageLayout.Ygqb(layoutGraph);
        if (multiPageLayout.Agt4(layoutGraph)) {
          pageGraphs.Add(layoutGraph);
          multiPageLayout.tgqw(layoutGraph);
          extracted = true;
          Node connector = multiPageLayout.lgtt(graph, new YList<Edge>(edge), node);
          multiPageLayout.jgtc(graph, connector, parent, pseudoEdge, !reversed);
          zaldaNia.Layout.Multipage.MultiPageNodeInfo connectorInfo = context.GetNodeInfo(connector);
          zaldaNia.Layout.Multipage.MultiPageNodeInfo fittingParentStub = context.GetNodeInfo(referenceNode);
          multiPageLayout.egtk(fittingParentStub, connectorInfo.GetNodeId());
          multiPageLayout.egtk(connectorInfo, fittingParentStub.GetNodeId());
          foreach (Node subtreeNode in subtree) {
            graph.Remove(subtreeNode);
          }
        }
      }

      return extracted;
    }

    /// <summary>
    /// Walks up at most count parents, stopping at the root, and returns them top-down; for
    /// example, count 2 gives [grandparent, parent].
    /// </summary>
    private static YList<Node> GetAncestors(Node node, int count, bool reversed) {
      YList<Node> ancestors = new YList<Node>();
      Node current = node;
      for (int i = 0; i < count && HasParent(current, reversed); i++) {
        current = GetParent(current, reversed);
        ancestors.AddFirst(current);
      }

      return ancestors;
    }

    private LayoutGraph CreateSubgraphWithAncestors(LayoutGraph graph, YList<Node> originators, YList<Node> crossgraphParents, bool forceUndirected) {
      YList<Node> nodes = new YList<Node>((IEnumerable<Node>)originators);
      nodes.AddAll((IEnumerable<Node>)crossgraphParents);
      return CreateSubgraph(graph, nodes, forceUndirected);
    }

    /// <summary>
    /// Copies only the given nodes, excluding group nodes, using a copier built from
    /// lgkW(forceUndirected).
    /// </summary>
    private LayoutGraph CreateSubgraph(LayoutGraph graph, ILinkedItemEnumerable<Node> ownNodes, bool forceUndirected) {
      GraphCopier factory = new GraphCopier(multiPageLayout.lgkW(forceUndirected));
      return factory.CreateCopy(graph, WithoutGroupNodes(graph, ownNodes));
    }

    /// <summary>
    /// The filter result is materialized into a list up front, so the copier receives a fixed set
    /// of nodes.
    /// </summary>
    private IEnumerable<Node> WithoutGroupNodes(LayoutGraph graph, ILinkedItemEnumerable<Node> ownNodes) {
      return (from node in (IEnumerable<Node>)ownNodes
        where !graph.IsGroupNode(node)
        select node).ToList();
    }
  }
}
