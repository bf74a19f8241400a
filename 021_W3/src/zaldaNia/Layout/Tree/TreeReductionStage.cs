using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;
using zaldaNia.Annotations;
using LayoutKeys = zaldaNia.Layout.LayoutKeys;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// Implements a stage that transforms the graph to a tree and adds layout of the removed edges after layout
  /// of the resulting tree structure.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The layout of these removed edges is controlled by <see cref="NonTreeEdgeRouter" />.
  /// </para>
  /// <para>
  /// The algorithm's result data acceptor is a take-from instance of type <see cref="ICollection{TEdge}" />,
  /// which can be accessed via the <see cref="TreeReductionStageData{TNode,TEdge,TNodeLabel,TEdgeLabel}.NonTreeEdgesResult" />
  /// property.
  /// If a data provider for <see cref="NonTreeEdgesResultDataKey" /> has been provided, it will be populated for all
  /// edges that
  /// were treated as non-tree edges by this algorithm.
  /// </para>
  /// <para>
  /// Additionally, this stage can place labels on the non-tree edges (<see cref="NonTreeEdgeLabeling" />) and
  /// bundle parallel non-tree edges
  /// using the settings provided by the <see cref="EdgeBundling" />.
  /// </para>
  /// </remarks>
  public class TreeReductionStage : LayoutStageBase
  {
    /// <summary>
    /// Identifies the edges that should be treated as non-tree edges.
    /// </summary>
    [NotNull] public static readonly EdgeDataKey<bool> NonTreeEdgesDataKey = W3.LayoutDataKeys.TreeReductionNonTreeEdgesDataKey;

    /// <summary>
    /// Identifies an edge data provider whose values indicate whether the edge has been treated as a non-tree edge
    /// and has been routed by the <see cref="NonTreeEdgeRouter"/>.
    /// </summary>
    [NotNull] public static readonly EdgeDataKey<bool> NonTreeEdgesResultDataKey = W3.LayoutDataKeys.TreeReductionNonTreeEdgesResultDataKey;

    private bool _independentComponents;
    private bool _allowMultiParent;
    private ILayoutAlgorithm _nonTreeEdgeRouter;
    private readonly EdgeBundling _edgeBundling;
    private GenericLabeling _nonTreeEdgeLabeling;

    /// <inheritdoc />
    public TreeReductionStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
    : base(coreLayout)
    {
      _edgeBundling = new EdgeBundling();
    }

    /// <summary>
    /// Links every component that has a leaf inside the group to one shared representative by
    /// adding a dummy edge, so the group's members end up in one tree. The representatives array is
    /// updated in place, so later groups see the merged representative.
    /// </summary>
    private static YList<Edge> DetermineSelfLoopsForFreeNode(Node group, LayoutGraphGrouping mapping, IMapper<Node, int> nodeId,
        Node[] representatives)
    {
      YList<Edge> result = new YList<Edge>();
      LayoutGraph graph = group.Graph;
      Node helper = null;
      foreach (Node child in mapping.GetDescendants(group))
      {
        if (!mapping.IsGroupNode(child))
        {
          int id = nodeId[child];
          Node representative = representatives[id];
          if (helper == null)
          {
            helper = representative;
          }
          else if (representative != helper)
          {
            result.Add(graph.CreateEdge(helper, representative));
            // Records the merge so a later descendant from the same component does not get a
            // second dummy edge.
            representatives[id] = helper;
          }
        }
      }
      return result;
    }

    private YList<Edge> GetDummiesForGroupedFreeNodes(LayoutGraph graph)
    {
      YList<Edge> dummies = new YList<Edge>();
      // Only grouped, disconnected graphs need dummies; for any other graph the result is an empty
      // list.
      if (LayoutGraphGrouping.IsGrouped(graph) && !W3.GraphConnectivity.IsConnected(graph))
      {
        IMapper<Node, int> componentIds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
        int componentCount = W3.GraphConnectivity.FindConnectedComponents(graph, componentIds).Length;
        Node[] representatives = new Node[componentCount];
        PartitionHider<int> partitionHider = new PartitionHider<int>(graph, componentIds);
        for (int i = 0; i < componentCount; i++)
        {
          // Shows one component at a time, so the representative is picked from that component
          // alone.
          partitionHider.ShowPartition(i);
          representatives[i] = DetermineRepresentative(graph);
        }
        partitionHider.ShowAll();
        LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
        foreach (Node child in grouping.GetChildren(grouping.Root))
        {
          if (grouping.IsGroupNode(child))
          {
            dummies.Splice(DetermineSelfLoopsForFreeNode(child, grouping, componentIds, representatives));
          }
        }
      }
      return dummies;
    }

    private Node DetermineRepresentative(LayoutGraph graph)
    {
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      if (AllowMultiParent)
      {
        MultiParentSupport.IdentifyPseudoRoots(graph, hider, null, null);
      }
      // Uses the tree root when the component is a tree, otherwise the first node, which keeps the
      // dummy edges on the root side.
      Node representative = W3.TreeAlgorithms.IsTree(graph, false) ? W3.TreeAlgorithms.GetRoot(graph) : graph.Nodes.First;
      // The hider may have hidden edges for multi-parent preparation; they must be back before the
      // next component is shown.
      hider.UnhideAll();
      return representative;
    }
  
    /// <summary>Implements the actual work of this stage.</summary>
    /// <param name="graph">the graph to layout</param>
    /// <exception cref="System.InvalidOperationException">
    /// no layout core has been set,
    /// or the <see cref="ILayoutAlgorithm.ApplyLayout(LayoutGraph)"/> method that throws an <see cref="InvalidOperationException"/>.
    /// </exception>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {

      IMapper<Edge,bool> nonTreeEdgeMap = graph.Context.GetItemData(NonTreeEdgesDataKey);

      // before computing the tree reduction, remove all non-tree edges
      YList<Edge> removedNonTreeEdges = new YList<Edge>();
      if (nonTreeEdgeMap != null) {
        // Removed edges are kept in a list so they can be reinserted after the core layout; the
        // data map is only read, never written.
        foreach (Edge edge in graph.Edges)
        {
          if (nonTreeEdgeMap[edge])
          {
            graph.Remove(edge);
            removedNonTreeEdges.Add(edge);
          }
        }
      }

      // Must run after explicit non-tree edges are removed, since the removal can split
      // components.
      YList<Edge> dummiesForFreeNodes = GetDummiesForGroupedFreeNodes(graph);

      LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
      
      // Group nodes that must supply self-loops are hidden while the spanning tree is computed, so
      // their edges never become tree edges.
      YList<Node> selfLoopSuppliers = GetSelfLoopSuppliers(graph);
      LayoutGraphHider selfLoopHider = null;
      if (selfLoopSuppliers.Count != 0)
      {
        selfLoopHider = new LayoutGraphHider(graph);
        selfLoopHider.HideNodes(selfLoopSuppliers);
      }

      // Collected before the tree edges are hidden, so the list holds self-loops of the visible
      // graph.
      YList<Edge> selfLoops = GraphChecks.GetSelfLoops(graph);

      bool hasMultiParent = AllowMultiParent;
      // Despite its name, this list holds the edges that are not in the spanning tree. Hiding them
      // leaves only the tree for the core layout.
      YList<Edge> treeEdges = GetTreeEdges(graph, hasMultiParent, grouping);
      // hide the non-tree edges
      LayoutGraphHider hider = new LayoutGraphHider(graph);
      hider.HideEdges(treeEdges);

      // The remaining graph counts as a forest of independent components when it is not a single
      // tree. Edge bundling is skipped in that case.
      _independentComponents = !W3.TreeAlgorithms.IsTree(graph, false);

      // Self-loops are removed for good here and are not reinserted later by this method.
      foreach (Edge edge in selfLoops)
      {
        graph.Remove(edge);
      }

      if (selfLoopHider != null)
      {
        selfLoopHider.UnhideAll();
        foreach (Node node in selfLoopSuppliers)
        {
          // After unhiding, each edge of a supplier node is treated as a non-tree edge and hidden
          // from the core layout.
          foreach (Edge selfLoop in node.Edges)
          {
            treeEdges.Add(selfLoop);
            hider.Hide(selfLoop);
          }
        }
      }

      ApplyCoreLayout(graph);

      // re-insert the removed non-tree edges after running the core layout algorithm
      hider.UnhideEdges(treeEdges);
      foreach (Edge edge in removedNonTreeEdges)
      {
        graph.Reinsert(edge);
      }
      foreach (Edge dummy in dummiesForFreeNodes)
      {
        graph.Remove(dummy);
      }
      // From here on the list covers both computed and explicit non-tree edges, so all of them are
      // reported, routed and labelled.
      treeEdges.Splice(removedNonTreeEdges);

      if (treeEdges.Count > 0)
      {
        // mark all non-tree edges
        IMapper<Edge,bool> resultAcceptor = graph.Context.GetItemData(NonTreeEdgesResultDataKey);
        // A temporary map is used so the router sees exactly these edges. It is disposed only
        // after routing and labelling.
        IMapper<Edge,bool> normalNonTreeEdgeMap = graph.CreateEdgeDataMap<bool>();
        foreach (Edge edge in treeEdges)
        {
          normalNonTreeEdgeMap[edge] = true;
          if (resultAcceptor != null) {
            resultAcceptor[edge] = true;
          }
        }

        RouteNonTreeEdges(graph, normalNonTreeEdgeMap);
        RouteNonTreeEdgeLabels(graph, treeEdges);

        graph.DisposeDataMap<bool>(normalNonTreeEdgeMap);
      }
    }

    private static YList<Node> GetSelfLoopSuppliers([NotNull] LayoutGraph graph)
    {
      YList<Node> selfLoopSuppliers = new YList<Node>();
      if (LayoutGraphGrouping.IsGrouped(graph))
      {
        foreach (Node groupNode in graph.Nodes)
        {
          if (graph.IsGroupNode(groupNode) && graph.ParentOfGroupMustBeSelfLoopSuppler(groupNode))
          {
            selfLoopSuppliers.Add(groupNode);
          }
        }
      }
      return selfLoopSuppliers;
    }

    /// <summary>
    /// Routes the non-tree edges by invoking the
    /// <see cref="NonTreeEdgeRouter"/>.
    /// </summary>
    /// <remarks>
    /// This implementation sets the data acceptor <see cref="LayoutKeys.RouteEdgesDataKey"/> on the graph's
    /// layout context that identifies the edges that should be routed.
    /// Subclasses may override this method for performing additional tasks.
    /// The <paramref name="nonTreeEdgeMap "/> must remain unchanged by this method.
    /// </remarks>
    /// <param name="graph">the graph the edges belong to</param>
    /// <param name="nonTreeEdgeMap">the edge data map that stores nonTreeEdgeMap</param>
    protected virtual void RouteNonTreeEdges([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge,bool> nonTreeEdgeMap)
    {
      // Bundling needs at least two bundled non-tree edges and a single tree. NumberOfBundledEdges
      // returns 0 when there is at most one non-tree edge.
      bool useEdgeBundling = NumberOfBundledEdges(graph, EdgeBundling, nonTreeEdgeMap) > 1 && !_independentComponents;
      if (NonTreeEdgeRouter == null && !useEdgeBundling)
      {
        // no need to do anything
      }
      else
      {
        if (!useEdgeBundling)
        {
          using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, nonTreeEdgeMap))
          {
              NonTreeEdgeRouter.ApplyLayout(graph);
          }
        }
        else
        {
          // The caller's bundling setting is saved here and restored after the helper layout runs.
          EdgeBundling existing = graph.Context.GetData(W3.BundledSplineRouter.EdgeBundlingDataKey);

          graph.Context.AddData(W3.BundledSplineRouter.EdgeBundlingDataKey, EdgeBundling);
          W3.BundledSplineRouter helper = new W3.BundledSplineRouter();
          helper.SetReroutedEdges(nonTreeEdgeMap);

          helper.ApplyLayout(graph);

          IMapper<Edge,bool> routeEdges = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
          foreach (Edge e in graph.Edges)
          {
            // Self-loops and unbundled non-tree edges still need the router; bundled edges keep
            // the routes made by the helper.
            if (e.SelfLoop || (nonTreeEdgeMap[e] && !BundleDescriptorFor(graph, e).Bundled))
            {
              routeEdges[e] = true;
            }
          }
          
          using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, routeEdges))
          {
            // The router may be null here because bundling alone can handle every edge.
            NonTreeEdgeRouter?.ApplyLayout(graph);
          }

          // restore the original edge bundling settings
          graph.Context.Remove(W3.BundledSplineRouter.EdgeBundlingDataKey);
          if (existing != null)
          {
            graph.Context.AddData(W3.BundledSplineRouter.EdgeBundlingDataKey, existing);
          }
        }
      }
    }

    private void RouteNonTreeEdgeLabels(LayoutGraph graph, YList<Edge> edges)
    {
      if (NonTreeEdgeLabeling == null)
      {
        return;
      }

      // mark all non-tree edge labels and let the NonTreeEdgeLabeling place them
      IMapper<EdgeLabel, bool> nonTreeEdgeLabelMap = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, bool>();
      // Labelling runs only if some non-tree edge has labels, so edges without labels never
      // trigger a labelling pass.
      bool hasEdgeLabelsToPlace = false;
      foreach (Edge edge in edges)
      {
        foreach (EdgeLabel label in edge.Labels)
        {
          nonTreeEdgeLabelMap[label] = true;
          hasEdgeLabelsToPlace = true;
        }
      }
      if (hasEdgeLabelsToPlace)
      {
        using (graph.Context.MapItemData(LayoutKeys.PlaceEdgeLabelsDataKey, nonTreeEdgeLabelMap))
        {
          NonTreeEdgeLabeling.ApplyLayout(graph);
          
          IMapper<Edge,EdgeLabelCandidate[]> layouts = graph.Context.GetItemData(LabelingKeys.EdgeLabelCandidatesDpKey);
          if (layouts != null)
          {
            ApplyLabelLayout(edges, layouts);
          }
        }
      }
    }

    private static void ApplyLabelLayout(YList<Edge> edges, IMapper<Edge, EdgeLabelCandidate[]> layouts)
    {
      // apply the results
      foreach (Edge edge in edges)
      {
        EdgeLabel[] labels = edge.Labels.ToArray();
        if (labels.Length != 0)
        {
          EdgeLabelCandidate[] layout = layouts[edge];
          // Candidates are copied by index, so they are applied only when their count matches the
          // label count; otherwise the edge is skipped.
          if (layout.Length == labels.Length)
          {
            for (int j = 0; j < labels.Length; j++)
            {
              labels[j].Layout = new OrientedRectangle(layout[j].Box);
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the core algorithm also considers polytrees (i.e. DAGs with a multi-parent tree structure)
    /// as tree or whether every node must have at most one parent (as for strict trees, default).
    /// </summary>
    public bool AllowMultiParent {
      get { return _allowMultiParent; }
      set { _allowMultiParent = value; }
    }

    /// <summary>
    /// Gets or sets the algorithm that places edges to non-tree edges.
    /// </summary>
    [CanBeNull]
    public ILayoutAlgorithm NonTreeEdgeRouter
    {
      get { return _nonTreeEdgeRouter; }
      set { _nonTreeEdgeRouter = value; }
    }

    /// <summary>
    /// Gets or sets the algorithm that places the labels of non-tree edges.
    /// </summary>
    /// <remarks>
    /// Only edge labels contained in non-tree edges are affected.
    /// </remarks>
    [CanBeNull]
    public GenericLabeling NonTreeEdgeLabeling
    {
      get { return _nonTreeEdgeLabeling; }
      set { _nonTreeEdgeLabeling = value; }
    }

    private static bool IsForbiddenParentOfGroup(Edge edge, IMapper<Node,Node> isGroupMap)
    {
      // True when either end is mapped to a group by PrepareGraph. Such edges get weight 1 rather
      // than 10, so the maximum spanning tree avoids them.
      return isGroupMap[edge.Source] != null || isGroupMap[edge.Target] != null;
    }

    private static YList<Edge> GetTreeEdges(LayoutGraph graph, bool hasMultiParent, LayoutGraphGrouping grouping)
    {
      if (hasMultiParent)
      {
        IMapper<Node,Node> isGroupMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Node>();
        LayoutGraphHider hider = new LayoutGraphHider(graph);

        MultiParentSupport.IdentifyPseudoRoots(graph, hider, isGroupMap, grouping);

        // Weights 10 and 1 make the spanning tree prefer edges that do not touch a group.
        List<Edge> treeEdges = W3.GraphConnectivity.MaximumSpanningTree(graph,
            Mappers.FromDelegate<Edge, double>(e => IsForbiddenParentOfGroup(e, isGroupMap) ? 1 : 10, null));

        YList<Edge> selectedEdges = graph.Edges.ToYList();
        selectedEdges.RemoveAll(treeEdges);

        bool checkLevelOfGroups = true;
        // If a group-touching edge is still left outside the tree, the polytree result is dropped
        // and the strict spanning tree is computed instead.
        foreach (Edge edge in selectedEdges)
        {
          if (IsForbiddenParentOfGroup(edge, isGroupMap))
          {
            checkLevelOfGroups = false;
            break;
          }
        }
        // Unhide before the possible recursion, so the fallback sees the original graph.
        hider.UnhideAll();

        if (checkLevelOfGroups)
        {
          return selectedEdges;
        }
        else
        {
          return GetTreeEdges(graph, false, grouping);
        }
      }
      else
      {
        YList<Edge> treeEdges = W3.SpanningTrees.SpanningTree(graph);
        YList<Edge> nonTreeEdges = graph.Edges.ToYList();
        nonTreeEdges.RemoveAll(treeEdges);
        return nonTreeEdges;
      }
    }

    private static int NumberOfBundledEdges(LayoutGraph graph, EdgeBundling bundling, IMapper<Edge,bool> nonTreeEdgeMap)
    {
      IMapper<Edge,EdgeBundleDescriptor> bundleDescriptorMap = graph.Context.GetItemData(EdgeBundling.EdgeBundleDescriptorDataKey);
      int nonTreeEdges = 0;
      foreach (Edge e in graph.Edges)
      {
        if (nonTreeEdgeMap[e])
        {
          ++nonTreeEdges;
        }
      }
      if (nonTreeEdges <= 1)
      {
        return 0;
      }
      if (bundleDescriptorMap == null)
      {
        // Without per-edge descriptors the result is the count of all edges, not only non-tree
        // edges; it is only compared with 1.
        return bundling.DefaultBundleDescriptor.Bundled ? graph.Edges.Count : 0;
      }

      int d = 0;
      foreach (Edge e in graph.Edges)
      {
        EdgeBundleDescriptor ebd = bundleDescriptorMap[e];
        if (nonTreeEdgeMap[e])
        {
          if (ebd != null)
          {
            d = ebd.Bundled ? ++d : d;
          }
          else
          {
            d = bundling.DefaultBundleDescriptor.Bundled ? ++d : d;
          }
        }
      }
      return d;
    }

    /// <summary>
    /// Gets the bundle descriptor used for a particular edge, using the default specified if the
    /// edge has no descriptor of its own.
    /// </summary>
    private EdgeBundleDescriptor BundleDescriptorFor(LayoutGraph graph, Edge edge)
    {
      IMapper<Edge,EdgeBundleDescriptor> bundleDescriptorMap = graph.Context.GetItemData(EdgeBundling.EdgeBundleDescriptorDataKey);
      EdgeBundleDescriptor edgeBundleDescriptor = bundleDescriptorMap?[edge];
      // The default descriptor is copied, so callers never change the stage's own default.
      return edgeBundleDescriptor ?? new EdgeBundleDescriptor(EdgeBundling.DefaultBundleDescriptor);
    }

    /// <summary>
    /// Gets the policy for bundling non-tree edges.
    /// </summary>
    [NotNull]
    public EdgeBundling EdgeBundling {
      get { return _edgeBundling; }
    }
  }
}
