/*
 * Lays out a grouped graph one pass per group with its own layout, innermost groups first, then
 * moves each group's content by however far enclosing passes moved that group. ApplyLayoutImpl
 * drives everything. For each pass, GroupContentHider shows only that pass's nodes, and
 * AdjustPortCandidates redirects edges that lead into already laid-out nested groups so that they
 * end at the nested group node, with port candidates derived from the inner layout. The pass's
 * algorithm then runs on a temporary grouping from ReplaceGrouping, after which AdjustAllEdges
 * returns the edges to their original ends and records where they cross node sides. Those crossing
 * points raise the cost of nearby generated candidates, and the location each group had after its
 * pass lets RestorePositionsTraverse move its content, bends and grid rows and columns along. The
 * per-run maps are created and disposed inside ApplyLayoutImpl, so most helpers depend on state
 * that exists only during that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Grouping
{
  /// <summary>
  /// Lays out a grouped graph recursively with a bottom-up strategy.
  /// <para>
  /// This layout stage processes all groups bottom-up, meaning that the content of each group is laid out before the group
  /// itself is laid out.
  /// The layout algorithm of a group node is taken from the data provider registered with
  /// <see cref="GroupNodeLayoutDataKey"/>. If no such provider is registered, every group node is laid out with the
  /// <see cref="LayoutStageBase.CoreLayout"/>.
  /// The top level of the hierarchy is laid out with the <see cref="LayoutStageBase.CoreLayout"/>, if there is one.
  /// </para>
  /// <para>
  /// Group nodes that are assigned no layout algorithm or <see cref="NonRecursiveLayout"/> are not processed on their own;
  /// their content is laid out together with the content of the enclosing group.
  /// </para>
  /// <para>
  /// Other useful parameters:
  /// AutoAssignPortCandidates, ConsiderEmptyGroups, FromSketchMode, GroupBoundsCalculator, InterEdgeRouter
  /// </para>
  /// </summary>
  public class RecursiveGroupLayout : LayoutStageBase
  {
    /// <summary>
    /// Data key for the layout algorithm that is used to arrange the content of each group node.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<ILayoutAlgorithm> GroupNodeLayoutDataKey = W3.LayoutDataKeys.RecursiveGroupNodeLayoutDataKey;

    /// <summary>
    /// A layout that should become a value of the <see cref="GroupNodeLayoutDataKey"/> data provider for
    /// group nodes which should NOT be laid out with the <see cref="LayoutStageBase.CoreLayout"/>.
    /// <see cref="RecursiveGroupLayout.FixContentLayout"/> is responsible, that all childs of these group nodes do
    /// not move within these group nodes.
    /// </summary>
    [NotNull]
    public static readonly ILayoutAlgorithm FixContentLayout = new DummyLayout();

    /// <summary>
    /// A layout that should become a value of the <see cref="GroupNodeLayoutDataKey"/> data provider for
    /// group nodes whose bounds should not be recalculated by the <see cref="GroupBoundsCalculator"/>.
    /// </summary>
    [NotNull]
    public static readonly ILayoutAlgorithm FixGroupLayout = new DummyLayout();

    /// <summary>
    /// A layout that should become a value of the <see cref="GroupNodeLayoutDataKey"/> data provider for
    /// group nodes which should not be laid out and processed with <see cref="RecursiveGroupLayout"/>.
    /// The children of these group nodes are laid out together with the content of the enclosing group.
    /// </summary>
    [NotNull]
    public static readonly ILayoutAlgorithm NonRecursiveLayout = new DummyLayout();

    /// <summary>
    /// Data key whose non-null values serve as split-ids for the source node of an edge.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<object> SourceSplitIdDataKey = W3.LayoutDataKeys.RecursiveGroupSourceSplitIdDataKey;

    /// <summary>
    /// Data key whose non-null values serve as split-ids for the target node of an edge.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<object> TargetSplitIdDataKey = W3.LayoutDataKeys.RecursiveGroupTargetSplitIdDataKey;

    /// <summary>
    /// Key under which ApplyLayoutImpl adds the result of CreateGridMapper, which may be null, to
    /// the layout context.
    /// </summary>
    [NotNull]
    internal static readonly ValueDataKey<Mapper<Node, LayoutGrid>> GridMapperDataKey = W3.LayoutDataKeys.GridMapperDataKey;

    /// <summary>
    /// Layout whose ApplyLayout leaves the graph untouched. The three public marker instances
    /// differ only by reference, and the code tells them apart with ReferenceEquals, never by type.
    /// </summary>
    private sealed class DummyLayout : ILayoutAlgorithm
    {
      public void ApplyLayout(LayoutGraph graph)
      {
        // do nothing
      }
    }

    /// <summary>
    /// The graph being laid out. It is set at the start of ApplyLayoutImpl and used by the helpers
    /// that take no graph parameter.
    /// </summary>
    private LayoutGraph layout;
    /// <summary>
    /// Location (X, Y) each laid-out group had right after its bounds were set; the difference to
    /// its later location is the shift applied to its content. Entries are cleared in
    /// RestorePositionsTraverse, and the field is set to null after the run, which makes the offset
    /// helpers return zero.
    /// </summary>
    private IMapper<Node, PointD?> nodeOffsetMap;
    /// <summary>
    /// Marks edges whose bends RestorePositionsTraverse has already moved, so an edge reached from
    /// both ends or from a boundary list is shifted only once.
    /// </summary>
    private IMapper<Edge, bool> edgesAlreadyShifted;
    /// <summary>
    /// Per node, the points (relative to its center) where laid-out edges left each side.
    /// ProcessPoint fills them, and the Create*Candidates methods use them to penalize nearby
    /// generated candidates.
    /// </summary>
    private IMapper<Node, SidePointsHolder> sidePointsMap;
    /// <summary>
    /// Descriptors read from GroupNodeLayoutDataKey. When no provider is registered this stays
    /// null, every group is treated as having its own layout, and each gets CoreLayout.
    /// </summary>
    private IMapper<Node, ILayoutAlgorithm> nodeDescriptorMap;

    /// <summary>
    /// Computes group bounds after each pass; when null, groups are only reinserted and keep their
    /// size.
    /// </summary>
    [CanBeNull]
    private IGroupBoundsCalculator calculator;

    /// <summary>
    /// Handles split information and the dummy nodes and edges for the whole run; created in
    /// ApplyLayoutImpl and restored near its end.
    /// </summary>
    private MultiStageLayout multiStageLayout;

    private bool fromSketchMode;
    private bool autoAssignPortCandidates;
    private bool considerEmptyGroups;

    [CanBeNull]
    private ILayoutAlgorithm interEdgeRouter;

    /// <summary>
    /// Grid assigned per group by CreateGridMapper, or null; RestorePositionsTraverse shifts a
    /// group's grid rows and columns along with its content.
    /// </summary>
    private Mapper<Node, LayoutGrid> gridMapper;
    /// <summary>
    /// Node centers captured before any pass when FromSketchMode is on; read by
    /// MoveGroupContentRestorePosition.
    /// </summary>
    private IMapper<Node, PointD?> nodeLayoutMap;
    /// <summary>
    /// Original source and target of each edge that AdjustPortCandidates redirected to a nested
    /// group node; AdjustAllEdges reconnects the edge to these.
    /// </summary>
    private IDictionary<Edge, Node> originalSources;
    private IDictionary<Edge, Node> originalTargets;
    /// <summary>
    /// Per edge, separate lists of the copied candidates taken in AssignPortCandidatesOutset.
    /// Condense builds group-level candidates from them while the entries of
    /// sourcePortCandidatesMap and targetPortCandidatesMap are overwritten.
    /// </summary>
    private IMapper<Edge, YList<LayoutPortCandidate>> interEdgeOwnerSourcePortCandidatesMap;
    private IMapper<Edge, YList<LayoutPortCandidate>> interEdgeOwnerTargetPortCandidatesMap;
    /// <summary>
    /// Copied candidates registered in the context under the standard keys in place of the input
    /// providers; AdjustPortCandidates replaces entries for redirected edges.
    /// </summary>
    private IMapper<Edge, EdgePortCandidates> sourcePortCandidatesMap;
    private IMapper<Edge, EdgePortCandidates> targetPortCandidatesMap;
    /// <summary>
    /// Degree of each node, captured before the first ShowGroupContent call hides anything, so
    /// candidate counts do not depend on which edges are hidden at the time.
    /// </summary>
    private IMapper<Node, int> nodeDegreeMap;
    /// <summary>
    /// Per-node cache of generated side candidates; each side list is built once and then returned
    /// as is.
    /// </summary>
    private IMapper<Node, SideCandidatesHolder> sideCandidatesMap;
    /// <summary>
    /// Node candidates built in AdjustPortCandidates; published in the context only when no other
    /// NodePortCandidates provider exists.
    /// </summary>
    private IMapper<Node, NodePortCandidates> nodePortCandidatesMap;

    /// <summary>
    /// Initializes a new instance of the <see cref="RecursiveGroupLayout"/> class.
    /// </summary>
    /// <param name="coreLayout">The core layout algorithm.</param>
    /// <param name="groupBoundsCalculator">The group bounds calculator.</param>
    public RecursiveGroupLayout([CanBeNull] ILayoutAlgorithm coreLayout = null, [CanBeNull] IGroupBoundsCalculator groupBoundsCalculator = null) : base(coreLayout)
    {
      // A null argument selects the default calculator; setting GroupBoundsCalculator to null
      // afterwards switches bounds computation off.
      this.GroupBoundsCalculator = groupBoundsCalculator ?? new GroupBoundsCalculator();
    }

    /// <summary>
    /// Gets or sets whether the initial node positions are restored before the content of each group is laid out.
    /// </summary>
    public bool FromSketchMode
    {
      get { return fromSketchMode; }
      // When true, every node's center is stored before any pass, and each pass moves its content
      // back to those centers just before its algorithm runs.
      set { fromSketchMode = value; }
    }

    /// <summary>
    /// Gets or sets whether port candidates are created automatically for edges crossing group bounds that have none.
    /// </summary>
    public bool AutoAssignPortCandidates
    {
      get { return autoAssignPortCandidates; }
      // Read by Condense. When an edge into a nested group has no stored candidates, true makes it
      // generate side candidates with cost 1.0; false leaves it without candidates and counts a
      // split.
      set { autoAssignPortCandidates = value; }
    }

    /// <summary>
    /// Gets or sets whether group nodes without children are handled as groups.
    /// </summary>
    public bool ConsiderEmptyGroups
    {
      get { return considerEmptyGroups; }
      // Read by IsGroup. When false, a group node without children is handled like an ordinary
      // node and never gets a pass of its own.
      set { considerEmptyGroups = value; }
    }

    /// <summary>
    /// Gets or sets a (possibly null) layout algorithm that should be used for the routing of edges that span multiple group bounds.
    /// If not given, only edges whose ports lie outside their nodes get their paths reset.
    /// </summary>
    [CanBeNull]
    public ILayoutAlgorithm InterEdgeRouter
    {
      get { return interEdgeRouter; }
      // Read by RouteInterEdges after all groups are placed and the context layers are popped.
      set { interEdgeRouter = value; }
    }

    /// <summary>
    /// A node gets its own pass when there is no descriptor map, or when its descriptor is non-null
    /// and not NonRecursiveLayout. FixContentLayout and FixGroupLayout therefore count as own
    /// layouts, while a null descriptor merges the node's content into its parent's pass.
    /// </summary>
    internal bool IsGroupLayout(Node node)
    {
      return nodeDescriptorMap == null
        || (nodeDescriptorMap[node] != null && !ReferenceEquals(nodeDescriptorMap[node], NonRecursiveLayout));
    }

    /// <summary>
    /// Resets the centers of a group's content to the positions stored by
    /// StorePositionInNodeLayoutMap. Content of nested groups without their own layout is included.
    /// Nested groups that have one are reset only as a whole node, because their children were
    /// placed in their own pass. Nodes without a stored center stay where they are.
    /// </summary>
    private void MoveGroupContentRestorePosition(Node n, LayoutGraphGrouping groupGraph)
    {
      YList<Node> queue = new YList<Node>(groupGraph.GetChildren(n));
      while (queue.Count != 0)
      {
        Node child = queue.Pop();
        if (IsGroup(child, groupGraph))
        {
          if (!IsGroupLayout(child))
          {
            queue.AddAll(groupGraph.GetChildren(child));
          }
        }

        PointD? location = nodeLayoutMap[child];
        if (location != null)
        {
          child.Layout.SetCenter(location.Value.X, location.Value.Y);
        }
      }
    }

    /// <summary>
    /// A group node counts as a group only if it has children or ConsiderEmptyGroups is set; an
    /// empty group with the flag off is laid out like a leaf.
    /// </summary>
    private bool IsGroup(Node n, LayoutGraphGrouping groupGraph)
    {
      return groupGraph.IsGroupNode(n) && (ConsiderEmptyGroups || groupGraph.HasChildren(n));
    }

    /// <summary>
    /// Maps every node below n to the identity of the pass that lays it out. Children of a group
    /// with its own layout get that group, and children of a group without one inherit the identity
    /// passed in. A group node itself gets its parent's identity, and the root call passes a fresh
    /// object for the top level.
    /// </summary>
    private void VisitGroupNodes(Node n, [CanBeNull] object group, IMapper<Node, object> groupMapper, LayoutGraphGrouping groupGraph)
    {
      foreach (var child in groupGraph.GetChildren(n))
      {
        groupMapper[child] = group;
        if (IsGroup(child, groupGraph))
        {
          if (IsGroupLayout(child))
          {
            VisitGroupNodes(child, child, groupMapper, groupGraph);
          }
          else
          {
            VisitGroupNodes(child, group, groupMapper, groupGraph);
          }
        }
      }
    }

    /// <summary>
    /// Returns the node's descriptor, or CoreLayout when no descriptor map exists or node is null;
    /// the null case selects the top-level algorithm. The result may be null.
    /// </summary>
    [CanBeNull]
    private ILayoutAlgorithm GetDescriptor([CanBeNull] Node node)
    {
      if (nodeDescriptorMap != null && node != null)
      {
        return nodeDescriptorMap[node];
      }
      return CoreLayout;
    }

    /// <summary>
    /// Copies each edge's source and target candidates, via Copy, into new maps and registers them
    /// under the standard keys, so AdjustPortCandidates can replace entries without touching the
    /// input providers. Separate lists of the copies are kept per edge for Condense. An edge
    /// without candidates gets no entry in any of the four maps.
    /// </summary>
    private void AssignPortCandidatesOutset()
    {
      interEdgeOwnerSourcePortCandidatesMap = layout.CreateEdgeDataMap<YList<LayoutPortCandidate>>();
      interEdgeOwnerTargetPortCandidatesMap = layout.CreateEdgeDataMap<YList<LayoutPortCandidate>>();
      sourcePortCandidatesMap = layout.CreateEdgeDataMap<EdgePortCandidates>();
      targetPortCandidatesMap = layout.CreateEdgeDataMap<EdgePortCandidates>();
      IMapper<Edge, EdgePortCandidates> sourceCandidateProvider = layout.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
      IMapper<Edge, EdgePortCandidates> targetCandidateProvider = layout.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
      foreach (Edge e in layout.Edges)
      {
        var candidates = GetEdgePortCandidates(e, true, sourceCandidateProvider);
        if (candidates != null)
        {
          sourcePortCandidatesMap[e] = candidates;
          interEdgeOwnerSourcePortCandidatesMap[e] = new YList<LayoutPortCandidate>(candidates.Candidates);
        }
        candidates = GetEdgePortCandidates(e, false, targetCandidateProvider);
        if (candidates != null)
        {
          targetPortCandidatesMap[e] = candidates;
          interEdgeOwnerTargetPortCandidatesMap[e] = new YList<LayoutPortCandidate>(candidates.Candidates);
        }
      }
      // From here on, nested algorithms read the copied maps under the standard keys.
      layout.Context.AddItemData(EdgePortCandidates.SourcePortCandidatesDataKey, sourcePortCandidatesMap);
      layout.Context.AddItemData(EdgePortCandidates.TargetPortCandidatesDataKey, targetPortCandidatesMap);
    }

    /// <summary>
    /// Returns a new EdgePortCandidates with a copy of each candidate for the given edge end, or
    /// null when there is no provider or no entry for the edge.
    /// </summary>
    [CanBeNull]
    private static EdgePortCandidates GetEdgePortCandidates(Edge edge, bool source, [CanBeNull] IMapper<Edge, EdgePortCandidates> candidateProvider)
    {
      if (candidateProvider != null)
      {
        var epc1 = candidateProvider[edge];
        if (epc1 != null)
        {
          return new EdgePortCandidates(epc1.Candidates.Select(candidate => candidate.Copy(edge, source)).ToList());
        }
        return null;
      }
      return null;
    }

    /// <summary>
    /// Disposes the four edge maps made in AssignPortCandidatesOutset; ApplyLayoutImpl calls it
    /// after both context layers have been popped.
    /// </summary>
    private void RestorePortCandidates()
    {
      layout.DisposeDataMap(sourcePortCandidatesMap);
      layout.DisposeDataMap(targetPortCandidatesMap);

      layout.DisposeDataMap(interEdgeOwnerSourcePortCandidatesMap);
      layout.DisposeDataMap(interEdgeOwnerTargetPortCandidatesMap);
    }

    /// <summary>
    /// True only when the graph carries grouping information and at least one node is a group node;
    /// otherwise ApplyLayoutImpl hands the whole graph to the core layout.
    /// </summary>
    private static bool ContainsGroup(LayoutGraph g)
    {
      return LayoutGraphHelper.IsGrouped(g) && g.Nodes.Any(g.IsGroupNode);
    }

    /// <summary> 
    /// Overwrites <see cref="LayoutStageBase.ApplyLayoutImpl"/> to lay out the given graph <paramref name="graph"/> 
    /// recursively, group by group. If the graph contains no groups, the core layout is applied directly.
    /// </summary> 
    /// <seealso cref="LayoutStageBase.ApplyLayoutImpl"/>
    /// <param name="graph">graph that should be laid out 
    /// This value must not be <see langword="null"/>.</param> 
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      // Stored for the helper methods, which all operate on this graph.
      this.layout = graph;
      if (!ContainsGroup(graph))
      {
        // no groups indicated, delegate to core
        ApplyCoreLayout(graph);
        return;
      }

      // initialize the side point caches
      sidePointsMap = graph.CreateNodeDataMap<SidePointsHolder>();
      foreach (var node in graph.Nodes)
      {
        sidePointsMap[node] = new SidePointsHolder();
      }

      // Read-only view of the input hierarchy. Every parent, child and representative query below
      // uses it, while ReplaceGrouping builds temporary groupings for each pass.
      LayoutGraphGrouping inputGrouping = LayoutGraphGrouping.CreateReadOnlyView(graph);

      // determine dummy edges
      multiStageLayout = new MultiStageLayout(graph, inputGrouping);
      multiStageLayout.DetermineSplitInformation();

      // Boundary edges per group are collected once from the input hierarchy and reused by
      // AdjustPortCandidates and RestorePositionsTraverse.
      var boundaryEdges = new Partial.GroupBoundaryEdges(inputGrouping);

      multiStageLayout.CleanupDummyEdgeBends();

      // hide the group layout algorithms from the nested layouts
      graph.Context.PushLayer(null);
      // When a descriptor map exists it is hidden from the context so nested algorithms do not see
      // it, while the map itself stays in nodeDescriptorMap for IsGroupLayout and GetDescriptor.
      nodeDescriptorMap = graph.Context.GetItemData<ILayoutAlgorithm>(GroupNodeLayoutDataKey);
      if (nodeDescriptorMap != null)
      {
        graph.Context.HideItemData(GroupNodeLayoutDataKey);
      }

      InitializeProcessingData();

      nodeOffsetMap = graph.CreateNodeDataMap<PointD?>();

      bool anyGroupLaidOut = false;
      // nodeGroup ends up holding, per node, the pass that lays it out, and GetInputInterEdges
      // compares these identities after all passes. Example: an edge from a child of group G (with
      // its own layout) to a top-level node maps to G and to groupIdentity, so it counts as an
      // inter-edge.
      IMapper<Node, object> nodeGroup = graph.CreateNodeDataMap<object>();
      object groupIdentity = new object();
      VisitGroupNodes(inputGrouping.Root, groupIdentity, nodeGroup, inputGrouping);

      // Each ShowGroupContent call first hides the whole graph, so only one pass's nodes are
      // visible at a time.
      var hider = new GroupContentHider(this, graph, inputGrouping);

      // use layout position from sketch or calculated layout from below step
      nodeLayoutMap = graph.CreateNodeDataMap<PointD?>();
      // Centers are captured here, before any pass moves nodes, so every pass restores the initial
      // sketch and not a result of an earlier pass.
      if (FromSketchMode)
      {
        StorePositionInNodeLayoutMap();
      }

      // Grid cell descriptors are optional; without them CreateGridMapper returns null and no grid
      // is shifted later.
      IMapper<Node, LayoutGrid.CellDescriptor> gridCellMapper = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
      gridMapper = CreateGridMapper(inputGrouping, gridCellMapper);
      graph.Context.AddData(GridMapperDataKey, gridMapper);

      // Runs before the per-group loop, which reads and overwrites the maps this call creates.
      AssignPortCandidatesOutset();

      // Second context layer; the two PopLayer calls after all passes balance the two PushLayer
      // calls.
      graph.Context.PushLayer(null);
      nodeDegreeMap = graph.CreateNodeDataMap<int>();
      sideCandidatesMap = graph.CreateNodeDataMap<SideCandidatesHolder>();

      foreach (var node in graph.Nodes)
      {
        nodeDegreeMap[node] = node.Degree;
        sideCandidatesMap[node] = new SideCandidatesHolder();
      }

      nodePortCandidatesMap = graph.CreateNodeDataMap<NodePortCandidates>();

      // An existing node candidate provider is left in place, and nodePortCandidatesMap is
      // published only when none is registered; AdjustPortCandidates fills it either way.
      if (graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey) == null)
      {
        graph.Context.AddItemData(NodePortCandidates.NodePortCandidatesDataKey, nodePortCandidatesMap);
      }

      edgesAlreadyShifted = graph.CreateEdgeDataMap<bool>();

      // Descendants of the root are collected once and walked from the last cell back to the
      // first; this backward walk supplies the bottom-up order the class summary describes.
      YList<Node> bottomUpStack = LinkedItemEnumerableExtensions.ToYList(inputGrouping.GetDescendants(inputGrouping.Root));
      var abortController = graph.Context.LayoutAbortController;
      for (ListCell<Node> n = bottomUpStack.LastCell; n != null; n = n.Previous)
      {
        Node node = n.Info;
        // Only groups with their own layout get a pass. Content of other groups is laid out in the
        // pass of the nearest such ancestor or at the top level.
        if (IsGroup(node, inputGrouping) && IsGroupLayout(node))
        {
          abortController.checkAbortTime();

          // Null here only when no descriptor map exists and CoreLayout is null. In that case the
          // a != null checks below skip the layout and the offset recording, but the group is
          // still placed.
          ILayoutAlgorithm a = GetDescriptor(node);

          // set up hider
          hider.ShowGroupContent(node);

          // Order inside a pass: redirect edges into nested groups, optionally restore sketch
          // positions, swap in a grouping where only this group and its groups without own layout
          // remain, run the algorithm, then restore the grouping. FixContentLayout and
          // FixGroupLayout also take this path, but move nothing.
          if (a != null && !ReferenceEquals(a, NonRecursiveLayout))
          {
            AdjustPortCandidates(inputGrouping, boundaryEdges);
            if (FromSketchMode)
            {
              MoveGroupContentRestorePosition(node, inputGrouping);
            }
            LayoutGraphGrouping grouping = ReplaceGrouping(node, inputGrouping);
            a.ApplyLayout(graph);
            grouping.Restore();
          }

          // Dummy nodes from the split handling are neither resized nor reinserted here.
          if (!multiStageLayout.IsDummyNode(node))
          {
            // Bounds come from the laid-out children. The node is reinserted first, because
            // ShowGroupContent left it hidden during its own pass, and only then sized and placed.
            // FixGroupLayout groups are only reinserted.
            if (calculator != null && !ReferenceEquals(a, FixGroupLayout) && !ReferenceEquals(a, NonRecursiveLayout))
            {
              RectD rect = calculator.CalculateBounds(graph, node, inputGrouping.GetChildren(node));
              graph.Reinsert(node);
              node.Layout.SetSize(rect.Width, rect.Height);
              node.Layout.SetLocation(rect.X, rect.Y);
            }
            else
            {
              graph.Reinsert(node);
            }
          }
          // The location recorded here is the reference point for content shifting. Example:
          // recorded (100, 50), later moved by an enclosing pass to (300, 80), so its content
          // moves by (200, 30).
          if (a != null && !ReferenceEquals(a, NonRecursiveLayout))
          {
            var nodeLayout = node.Layout;
            nodeOffsetMap[node] = new PointD(nodeLayout.X, nodeLayout.Y);
            anyGroupLaidOut = true;
            // Edges redirected for this pass go back to their original ends, and their crossing
            // points are recorded for later candidate generation.
            AdjustAllEdges(inputGrouping);
          }
        }
      }

      // Passing null selects CoreLayout for the top level; if that is null, the top level is not
      // laid out and only unhiding and shifting follow.
      ILayoutAlgorithm defaultLayoutAlgorithm = GetDescriptor(null);
      // set up hider
      hider.ShowGroupContent(inputGrouping.Root);

      if (defaultLayoutAlgorithm != null)
      {
        abortController.checkAbortTime();
        AdjustPortCandidates(inputGrouping, boundaryEdges);
        if (FromSketchMode)
        {
          MoveGroupContentRestorePosition(inputGrouping.Root, inputGrouping);
        }
        LayoutGraphGrouping grouping = ReplaceGrouping(inputGrouping.Root, inputGrouping);
        defaultLayoutAlgorithm.ApplyLayout(graph);
        grouping.Restore();
        AdjustAllEdges(inputGrouping);
      }

      // restore all nodes
      hider.UnhideAll();

      // Skipped when no pass recorded an offset, since no content would move.
      if (anyGroupLaidOut)
      {
        // traverse the hierarchy once again, so that the moves of the groups are applied to their content
        RestorePositionsTraverse(inputGrouping, boundaryEdges, inputGrouping.Root, 0, 0);
      }

      graph.DisposeDataMap(edgesAlreadyShifted);
      edgesAlreadyShifted = null;

      graph.Context.PopLayer();
      graph.Context.PopLayer();
      RestorePortCandidates();

      // Inter-edges are found with the identities from before the passes, after the layers are
      // popped and before the split structures are restored.
      var inputInterEdges = GetInputInterEdges(nodeGroup);

      RouteInterEdges(graph, inputInterEdges);

      // Split structures are restored before the per-run maps are disposed, and the dummy edges
      // are restored last.
      multiStageLayout.Restore();

      graph.DisposeDataMap(nodeLayoutMap);
      graph.DisposeDataMap(nodeDegreeMap);
      graph.DisposeDataMap(sideCandidatesMap);
      graph.DisposeDataMap(nodePortCandidatesMap);
      graph.DisposeDataMap(nodeGroup);
      graph.DisposeDataMap(sidePointsMap);
      graph.DisposeDataMap(nodeOffsetMap);
      // Set to null so GetCachedNodeOffset and GetNetParentOffset return zero outside a run.
      nodeOffsetMap = null;

      // restore all removed nodes
      multiStageLayout.RestoreDummyEdges();
    }

    /// <summary>
    /// An edge counts as an inter-edge when nodeGroup puts its ends in different passes and it is
    /// not a split dummy edge.
    /// </summary>
    private IEnumerable<Edge> GetInputInterEdges(IMapper<Node, object> nodeGroup)
    {
      return layout.Edges.Where(e => !ReferenceEquals(nodeGroup[e.Source], nodeGroup[e.Target]) && !multiStageLayout.IsDummyEdge(e));
    }

    /// <summary>
    /// Routes the inter-edges pointed to by the given enumeration.
    /// If no <see cref="InterEdgeRouter"/> is set, only edges whose ports lie outside their nodes get their paths reset.
    /// </summary>
    /// <param name="graph">The graph to operate on.</param>
    /// <param name="interEdges">All inter-edges to route.</param>
    protected virtual void RouteInterEdges([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Edge> interEdges)
    {
      // Without a router, only edges with a port outside its node's bounds (0.1 tolerance) get
      // their path reset; all others keep the bends produced by the passes.
      ILayoutAlgorithm router = InterEdgeRouter;
      if (router == null)
      {
        foreach (Edge edge in interEdges)
        {
          if (!IsWithinBounds(edge.Source.Layout, edge.SourcePortLocation) ||
              !IsWithinBounds(edge.Target.Layout, edge.TargetPortLocation))
          {
            edge.ResetPath(true);
          }
        }
      }
      else
      {
        // With a router, every inter-edge is marked in a mapper, and that mapper is exposed under
        // RouteEdgesDataKey only for the duration of the router call.
        IMapper<Edge, bool> constraints = Mappers.CreateMapper<Edge, bool>();
        foreach (Edge interEdge in interEdges)
        {
          constraints[interEdge] = true;
        }

        using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, constraints))
        {
          router.ApplyLayout(graph);
        }
      }
    }

    /// <summary>
    /// Strict comparison against the bounds widened by 0.1 on every side. Example: node X 0 and
    /// width 50; a port at x 50.05 passes, one at 50.1 does not.
    /// </summary>
    private static bool IsWithinBounds(NodeLayout l, PointD p)
    {
      return l.X - 0.1 < p.X &&
             l.X + l.Width + 0.1 > p.X &&
             l.Y - 0.1 < p.Y &&
             l.Y + l.Height + 0.1 > p.Y;
    }

    /// <summary>
    /// Moves each child of n by (dx, dy). For a child group with a recorded offset, it recurses
    /// with that group's total shift: its current location, which already includes dx and dy, minus
    /// the recorded one. Example: recorded (100, 50), now at (130, 60), so its children move by
    /// (30, 10). Groups without a recorded offset pass dx, dy on unchanged.
    /// </summary>
    private void RestorePositionsTraverse(LayoutGraphGrouping inputGrouping, Partial.GroupBoundaryEdges boundaryEdges, Node n, double dx, double dy)
    {
      foreach (var child in inputGrouping.GetChildren(n))
      {
        var nodeLayout = child.Layout;
        nodeLayout.SetLocation(nodeLayout.X + dx, nodeLayout.Y + dy);
        // move classical edges
        foreach (Edge e in child.Edges)
        {
          if (!edgesAlreadyShifted[e])
          {
            // An edge to a node under the same parent always moves with the child. Otherwise a
            // split dummy edge moves unless the opposite end's representative at the child's level
            // is the child itself, and an ordinary edge moves only when the opposite end has such
            // a representative.
            Node opposite = e.Opposite(child);
            if (!ReferenceEquals(inputGrouping.GetParent(opposite), n))
            {
              Node representative = inputGrouping.GetRepresentative(opposite, inputGrouping.GetParent(child));
              bool shift = multiStageLayout.IsDummyEdge(e)
                ? !ReferenceEquals(representative, child)
                : representative != null;
              if (!shift)
              {
                continue;
              }
            }
            ShiftCoordinates(e, dx, dy);
            edgesAlreadyShifted[e] = true;
          }
        }

        // Boundary edges of a group move only when neither end has a representative in the other
        // end's parent, and each moves at most once.
        if (IsGroup(child, inputGrouping))
        {
          // move interedges if they have already been inserted
          foreach (Edge e in boundaryEdges.GetIncomingEdges(child))
          {
            if (!edgesAlreadyShifted[e])
            {
              Node source = e.Source;
              Node target = e.Target;
              if (inputGrouping.GetRepresentative(source, inputGrouping.GetParent(target)) == null && inputGrouping.GetRepresentative(target, inputGrouping.GetParent(source)) == null)
              {
                ShiftCoordinates(e, dx, dy);
                edgesAlreadyShifted[e] = true;
              }
            }
          }

          foreach (Edge e in boundaryEdges.GetOutgoingEdges(child))
          {
            if (!edgesAlreadyShifted[e])
            {
              Node source = e.Source;
              Node target = e.Target;
              if (inputGrouping.GetRepresentative(source, inputGrouping.GetParent(target)) == null && inputGrouping.GetRepresentative(target, inputGrouping.GetParent(source)) == null)
              {
                ShiftCoordinates(e, dx, dy);
                edgesAlreadyShifted[e] = true;
              }
            }
          }

          PointD? nodeOffset = nodeOffsetMap[child];
          if (nodeOffset == null)
          {
            RestorePositionsTraverse(inputGrouping, boundaryEdges, child, dx, dy);
          }
          else
          {
            RestorePositionsTraverse(inputGrouping, boundaryEdges, child, nodeLayout.X - nodeOffset.Value.X, nodeLayout.Y - nodeOffset.Value.Y);
          }

          // Cleared so the same offset is not applied again.
          nodeOffsetMap[child] = null;
        }
      }
      // The grid assigned to n, if any, shifts by the same dx, dy as n's direct children.
      if (gridMapper != null && n != null)
      {
        LayoutGrid grid = gridMapper[n];
        if (grid != null)
        {
          foreach (var col in grid.Columns)
          {
            col.Position += dx;
          }
          foreach (var row in grid.Rows)
          {
            row.Position += dy;
          }
        }
      }
    }

    /// <summary>
    /// Only the bends move; port locations are not touched here.
    /// </summary>
    private void ShiftCoordinates([NotNull] Edge e, double dx, double dy)
    {
      foreach (var bend in e.Bends)
      {
        bend.X = bend.X + dx;
        bend.Y = bend.Y + dy;
      }
    }

    /// <summary>
    /// Gets or sets a <see cref="IGroupBoundsCalculator"/> that is used to compute the bounds of a group.
    /// The default value is an instance of <see cref="GroupBoundsCalculator"/>.
    /// </summary>
    [CanBeNull]
    public IGroupBoundsCalculator GroupBoundsCalculator
    {
      get { return calculator; }
      set { calculator = value; }
    }

    /// <summary>
    /// Stores every visible node's center, overwriting earlier entries.
    /// </summary>
    private void StorePositionInNodeLayoutMap()
    {
      foreach (var node in layout.Nodes)
      {
        this.nodeLayoutMap[node] = node.Layout.Center;
      }
    }

    /// <summary>
    /// Assigns at most one layout grid per group, visiting the hierarchy level by level from the
    /// root (null). A group gets a grid only when every child with a grid cell uses that same grid
    /// and no group visited earlier claimed it. Example: children with grids A, A and none give A;
    /// children with A and B give nothing. Returns null without a cell mapper or when no group got
    /// a grid.
    /// </summary>
    [CanBeNull]
    internal static Mapper<Node, LayoutGrid> CreateGridMapper(LayoutGraphGrouping grouping, IMapper<Node, LayoutGrid.CellDescriptor> cellMapper)
    {
      if (cellMapper == null)
      {
        return null;
      }

      Mapper<Node, LayoutGrid> result = new Mapper<Node, LayoutGrid>();
      var usedGrids = new HashSet<LayoutGrid>();
      List<Node> currentChildren = new List<Node> { null };
      while (currentChildren.Count > 0)
      {
        List<Node> nextChildren = new List<Node>();
        foreach (Node group in currentChildren)
        {
          var children = grouping.GetChildren(group);
          nextChildren.AddRange(children);
          var candidates = children.Select(child => cellMapper[child])
                           .Select(descriptor => descriptor == null ? null : descriptor.LayoutGrid)
                           .Where(grid => grid != null).ToList();
          if (candidates.Count == 0)
          {
            continue;
          }

          var suitedGrid = Maps.GetMostCommonValue(candidates);
          if (candidates.Any(grid => grid != suitedGrid))
          {
            // there is a conflicting grid info for a child => give up
            continue;
          }

          if (!usedGrids.Add(suitedGrid))
          {
            // there is already a group with this grid assigned => give up
            continue;
          }

          result[group] = suitedGrid;
        }
        currentChildren = nextChildren;
      }
      if (usedGrids.Count == 0)
      {
        return null;
      }
      return result;
    }

    /// <summary>
    /// Builds the temporary grouping for one pass, in which only the given group and groups without
    /// their own layout stay groups, so nested groups with their own layout appear as plain nodes.
    /// A node keeps its parent only when that parent stays a group, otherwise it becomes top-level.
    /// Each caller calls Restore on the result right after the layout.
    /// </summary>
    private LayoutGraphGrouping ReplaceGrouping([CanBeNull] Node group, LayoutGraphGrouping inputGrouping)
    {
      Func<Node, bool> isRelevantGroup = n =>
      {
        return IsGroup(n, inputGrouping) && (!IsGroupLayout(n) || ReferenceEquals(n, group));
      };
      return LayoutGraphGrouping.ReplaceGrouping(this.layout, isRelevantGroup, n =>
      {
        Node parent = inputGrouping.GetParent(n);
        if (parent != null)
        {
          if (IsGroup(parent, inputGrouping) && (!IsGroupLayout(parent) || ReferenceEquals(parent, group)))
          {
            return parent;
          }
        }
        return null;
      });
    }

    /// <summary>
    /// Fresh dictionaries per run for the original ends of redirected edges.
    /// </summary>
    private void InitializeProcessingData()
    {
      originalSources = new Dictionary<Edge, Node>();
      originalTargets = new Dictionary<Edge, Node>();
    }

    /// <summary>
    /// Expands one stored candidate into candidates in the nested group node's frame. A concrete
    /// candidate keeps its side and cost and moves by offset. Any other candidate yields the
    /// generated candidates of each side it allows, so one open on all four sides contributes four
    /// lists.
    /// </summary>
    private List<LayoutPortCandidate> GetPortCandidate(LayoutPortCandidate candidate, PointD offset, Edge edge, bool source)
    {
      List<LayoutPortCandidate> result = new List<LayoutPortCandidate>();
      if (candidate.IsConcrete)
      {
        PointD newLocation = candidate.Offset + offset;
        result.Add(LayoutPortCandidate.CreateFixed(candidate.Side, newLocation, candidate.Cost));
      }
      else
      {
        Node n = source ? edge.Source : edge.Target;
        SidePointsHolder sidePoints = sidePointsMap[n];
        if (candidate.IsOnSide(PortSides.Top))
        {
          result.AddRange(CreateTopCandidates(edge, source, offset, candidate.Cost, sidePoints.TopPoints));
        }
        if (candidate.IsOnSide(PortSides.Bottom))
        {
          result.AddRange(CreateBottomCandidates(edge, source, offset, candidate.Cost, sidePoints.BottomPoints));
        }
        if (candidate.IsOnSide(PortSides.Left))
        {
          result.AddRange(CreateLeftCandidates(edge, source, offset, candidate.Cost, sidePoints.LeftPoints));
        }
        if (candidate.IsOnSide(PortSides.Right))
        {
          result.AddRange(CreateRightCandidates(edge, source, offset, candidate.Cost, sidePoints.RightPoints));
        }
      }
      return result;
    }

    /// <summary>
    /// Builds candidates for the end of edge lying at node, shifted by offset into the enclosing
    /// group's frame. The target end is checked first, so for a self-loop at node the target
    /// candidates are used. Returns null when node is not an end of the edge, or when there are no
    /// stored candidates and AutoAssignPortCandidates is off; the caller then counts a split.
    /// </summary>
    private EdgePortCandidates Condense(Node node, Edge edge, PointD offset)
    {
      if (ReferenceEquals(edge.Target, node))
      {
        YList<LayoutPortCandidate> candidates = interEdgeOwnerTargetPortCandidatesMap[edge];
        if (candidates == null || candidates.Count == 0)
        {
          if (AutoAssignPortCandidates)
          {
            return GetPortCandidates(edge, false, offset, 1.0);
          }
          return null;
        }

        List<LayoutPortCandidate> list = new List<LayoutPortCandidate>();
        foreach (LayoutPortCandidate candidate in candidates)
        {
          list.AddRange(GetPortCandidate(candidate, offset, edge, false));
        }
        return new EdgePortCandidates(list);
      }

      if (ReferenceEquals(edge.Source, node))
      {
        YList<LayoutPortCandidate> candidates = interEdgeOwnerSourcePortCandidatesMap[edge];
        if (candidates == null || candidates.Count == 0)
        {
          if (AutoAssignPortCandidates)
          {
            return GetPortCandidates(edge, true, offset, 1.0);
          }
          return null;
        }

        List<LayoutPortCandidate> list = new List<LayoutPortCandidate>();
        foreach (LayoutPortCandidate candidate in candidates)
        {
          list.AddRange(GetPortCandidate(candidate, offset, edge, true));
        }
        return new EdgePortCandidates(list);
      }

      // node is not incident to edge
      return null;
    }

    private static PointD SubstractPoint(PointD result, PointD shiftPoint)
    {
      return new PointD(result.X - shiftPoint.X, result.Y - shiftPoint.Y);
    }

    /// <summary>
    /// Records where an edge leaves a node rectangle, relative to its center, on the matching side
    /// list. It walks segments from the start of points until one is not fully inside rect. If that
    /// segment starts inside, its crossing with the top, bottom, left and right border is tested in
    /// that order (tolerance 1e-08). Otherwise the side follows from the start point's position.
    /// Example: rect at (0, 0) sized 40 by 20; segment (20, 10) to (20, -30) crosses the top at
    /// (20, 0), recorded as (0, -10).
    /// </summary>
    private void ProcessPoint(RectD rect, PointD[] points, SidePointsHolder holder)
    {
      int shiftedIndex = 0;
      var line = LayoutGraphHelper.GetSegment(points, shiftedIndex);

      while (shiftedIndex < (points.Length - 1)
          && rect.Contains(line.FirstEndPoint)
          && rect.Contains(line.SecondEndPoint))
      {
        line = LayoutGraphHelper.GetSegment(points, ++shiftedIndex);
      }
      if (line == null)
      {
        return;
      }
      PointD relevant = line.FirstEndPoint;
      // lowerLeftPoint holds the rectangle's top-left corner from GetTopLeft; the four borders
      // below are built from it.
      PointD lowerLeftPoint = rect.GetTopLeft();
      PointD midPoint = new PointD(lowerLeftPoint.X + rect.Width * 0.5, lowerLeftPoint.Y + rect.Height * 0.5);
      if (rect.Contains(relevant))
      {
        var line1 = new LineSegment(lowerLeftPoint, new PointD(lowerLeftPoint.X + rect.Width, lowerLeftPoint.Y));
        var intersec = LineSegment.GetIntersection(line, line1, 1e-08);
        if (intersec != null)
        {
          holder.TopPoints.Add(SubstractPoint(intersec.Value, midPoint));
          return;
        }

        var line2 = new LineSegment(new PointD(lowerLeftPoint.X, lowerLeftPoint.Y + rect.Height), new PointD(lowerLeftPoint.X + rect.Width, lowerLeftPoint.Y + rect.Height));
        intersec = LineSegment.GetIntersection(line, line2, 1e-08);
        if (intersec != null)
        {
          holder.BottomPoints.Add(SubstractPoint(intersec.Value, midPoint));
          return;
        }

        var line3 = new LineSegment(new PointD(lowerLeftPoint.X, lowerLeftPoint.Y), new PointD(lowerLeftPoint.X, lowerLeftPoint.Y + rect.Height));
        intersec = LineSegment.GetIntersection(line, line3, 1e-08);
        if (intersec != null)
        {
          holder.LeftPoints.Add(SubstractPoint(intersec.Value, midPoint));
          return;
        }

        var line4 = new LineSegment(new PointD(lowerLeftPoint.X + rect.Width, lowerLeftPoint.Y),
                                    new PointD(lowerLeftPoint.X + rect.Width, lowerLeftPoint.Y + rect.Height));
        intersec = LineSegment.GetIntersection(line, line4, 1e-08);
        if (intersec != null)
        {
          holder.RightPoints.Add(SubstractPoint(intersec.Value, midPoint));
          return;
        }

      }
      // Fallback comparison of the segment start with the borders; a start strictly inside without
      // any crossing records nothing.
      if (relevant.Y <= lowerLeftPoint.Y)
      {
        holder.TopPoints.Add(SubstractPoint(relevant, midPoint));
        return;
      }
      if (relevant.Y >= lowerLeftPoint.Y + rect.Height)
      {
        holder.BottomPoints.Add(SubstractPoint(relevant, midPoint));
        return;
      }
      if (relevant.X <= lowerLeftPoint.X)
      {
        holder.LeftPoints.Add(SubstractPoint(relevant, midPoint));
        return;
      }
      if (relevant.X >= lowerLeftPoint.X + rect.Width)
      {
        holder.RightPoints.Add(SubstractPoint(relevant, midPoint));
      }
    }

    /// <summary>
    /// Points are walked from the node's own end. For a target end the array is cloned and
    /// reversed, so the caller's array keeps its order.
    /// </summary>
    private void AdjustTransferredEdgesInXRange(Edge edge, bool source, PointD[] points)
    {
      Node n = source ? edge.Source : edge.Target;
      SidePointsHolder holder = sidePointsMap[n];
      RectD bounds = n.Layout.Bounds;
      if (!source)
      {
        points = (PointD[])points.Clone();
        Array.Reverse(points);
      }

      ProcessPoint(bounds, points, holder);
    }

    /// <summary>
    /// True when point and x differ by less than 2. Example: 10 and 11.5 give true, 10 and 12 give
    /// false.
    /// </summary>
    private bool Contains(double point, double x)
    {
      return ((point + 2.0) > x) && ((point - 2.0) < x);
    }

    /// <summary>
    /// Creates evenly spaced fixed candidates on the top side of the edge's end node, relative to
    /// its center and moved by offset, or returns the cached list for that node regardless of the
    /// offset and cost passed now. The middle slot costs cost and the others cost + 1. A slot
    /// within 2 of the crossing point under the cursor costs 10 more. Example: degree 4 gives 5
    /// slots; width 60 gives spacing 10 and x positions -20, -10, 0, 10, 20, with 0 the middle.
    /// </summary>
    private YList<LayoutPortCandidate> CreateTopCandidates(Edge edge, bool source, PointD offset,
                                                           double cost, YList<PointD> points)
    {
      Node n = source ? edge.Source : edge.Target;
      SideCandidatesHolder holder = sideCandidatesMap[n];
      if (holder != null && holder.TopCandidates != null)
      {
        return holder.TopCandidates;
      }

      YList<LayoutPortCandidate> candidates = new YList<LayoutPortCandidate>();
      int size;
      if (source)
      {
        int sourceDegree = nodeDegreeMap[edge.Source];
        // Degree is rounded up to an odd count so a middle slot exists: degree 0 gives 1 slot,
        // degree 3 stays 3.
        size = sourceDegree % 2 == 0 ? sourceDegree + 1 : sourceDegree;
      }
      else
      {
        int targetDegree = nodeDegreeMap[edge.Target];
        size = targetDegree % 2 == 0 ? targetDegree + 1 : targetDegree;
      }
      NodeLayout l = source ? edge.Source.Layout : edge.Target.Layout;

      // The cursor only moves forward. It skips a point once a position is more than 2 past it, so
      // points are compared in list order, and last becomes double.MaxValue once the list is
      // exhausted, which no position passes.
      ICursor<PointD> cursor = points.GetCursor();

      double last = cursor.Ok ? cursor.Current.X : double.MaxValue;
      double y = l.Height * 0.5;
      double x = l.Width * 0.5;
      double shift = l.Width / (size + 1.0);
      int middle = (size - 1) / 2;
      for (int i = 0; i < size; i++)
      {
        double position = (-x) + (shift * (i + 1));
        while (position > last + 2.0)
        {
          cursor.Next();
          last = cursor.Ok ? cursor.Current.X : double.MaxValue;
        }

        double localCost = cost;
        if (i != middle)
        {
          localCost += 1;
        }

        if (Contains(position, last))
        {
          localCost += 10;
        }

        PointD newLocation = new PointD(position, -y) + offset;
        candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, newLocation, localCost));
      }

      if (holder != null)
      {
        holder.TopCandidates = candidates;
      }
      return candidates;
    }

    /// <summary>
    /// Same scheme as CreateTopCandidates on the bottom side: x positions across the width at y =
    /// +height/2, cached in BottomCandidates.
    /// </summary>
    private YList<LayoutPortCandidate> CreateBottomCandidates(Edge edge, bool source, PointD offset,
                                                              double cost, YList<PointD> points)
    {
      Node n = source ? edge.Source : edge.Target;
      SideCandidatesHolder holder = sideCandidatesMap[n];
      if (holder != null && holder.BottomCandidates != null)
      {
        return holder.BottomCandidates;
      }
      YList<LayoutPortCandidate> candidates = new YList<LayoutPortCandidate>();
      int size;
      if (source)
      {
        int sourceDegree = nodeDegreeMap[edge.Source];
        size = sourceDegree % 2 == 0 ? sourceDegree + 1 : sourceDegree;
      }
      else
      {
        int targetDegree = nodeDegreeMap[edge.Target];
        size = targetDegree % 2 == 0 ? targetDegree + 1 : targetDegree;
      }
      NodeLayout l = source ? edge.Source.Layout : edge.Target.Layout;

      ICursor<PointD> cursor = points.GetCursor();

      double last = cursor.Ok ? cursor.Current.X : double.MaxValue;
      double y = l.Height * 0.5;
      double x = l.Width * 0.5;
      double shift = l.Width / (size + 1.0);
      int middle = (size - 1) / 2;
      for (int i = 0; i < size; i++)
      {
        double position = (-x) + (shift * (i + 1));
        while (position > last + 2.0)
        {
          cursor.Next();
          last = cursor.Ok ? cursor.Current.X : double.MaxValue;
        }

        double localCost = cost;
        if (i != middle)
        {
          localCost += 1;
        }

        if (Contains(position, last))
        {
          localCost += 10;
        }

        PointD newLocation = new PointD(position, y) + offset;
        candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, newLocation, localCost));
      }
      if (holder != null)
      {
        holder.BottomCandidates = candidates;
      }
      return candidates;
    }

    /// <summary>
    /// Same scheme along the left side: positions run across the height at x = -width/2 and are
    /// compared with the Y values of the recorded left points.
    /// </summary>
    private YList<LayoutPortCandidate> CreateLeftCandidates(Edge edge, bool source, PointD offset,
                                                            double cost, YList<PointD> points)
    {
      Node n = source ? edge.Source : edge.Target;
      SideCandidatesHolder holder = sideCandidatesMap[n];
      if (holder != null && holder.LeftCandidates != null)
      {
        return holder.LeftCandidates;
      }
      YList<LayoutPortCandidate> candidates = new YList<LayoutPortCandidate>();
      int size;
      if (source)
      {
        int sourceDegree = nodeDegreeMap[edge.Source];
        size = sourceDegree % 2 == 0 ? sourceDegree + 1 : sourceDegree;
      }
      else
      {
        int targetDegree = nodeDegreeMap[edge.Target];
        size = targetDegree % 2 == 0 ? targetDegree + 1 : targetDegree;
      }
      NodeLayout l = source ? edge.Source.Layout : edge.Target.Layout;
      ICursor<PointD> cursor = points.GetCursor();

      double last = cursor.Ok ? cursor.Current.Y : double.MaxValue;
      double y = l.Height * 0.5;
      double x = l.Width * 0.5;
      double shift = l.Height / (size + 1.0);
      int middle = (size - 1) / 2;
      for (int i = 0; i < size; i++)
      {
        double position = (-y) + (shift * (i + 1));
        while (position > last + 2.0)
        {
          cursor.Next();
          last = cursor.Ok ? cursor.Current.Y : double.MaxValue;
        }

        double localCost = cost;
        if (i != middle)
        {
          localCost += 1;
        }

        if (Contains(position, last))
        {
          localCost += 10;
        }

        PointD newLocation = new PointD(-x, position) + offset;
        candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, newLocation, localCost));
      }
      if (holder != null)
      {
        holder.LeftCandidates = candidates;
      }
      return candidates;
    }

    /// <summary>
    /// Same scheme along the right side: positions run across the height at x = +width/2, compared
    /// with the Y values of the recorded right points.
    /// </summary>
    private YList<LayoutPortCandidate> CreateRightCandidates(Edge edge, bool source, PointD offset,
                                                             double cost, YList<PointD> points)
    {
      Node n = source ? edge.Source : edge.Target;
      SideCandidatesHolder holder = sideCandidatesMap[n];
      if (holder != null && holder.RightCandidates != null)
      {
        return holder.RightCandidates;
      }
      YList<LayoutPortCandidate> candidates = new YList<LayoutPortCandidate>();
      int size;
      if (source)
      {
        int sourceDegree = nodeDegreeMap[edge.Source];
        size = sourceDegree % 2 == 0 ? sourceDegree + 1 : sourceDegree;
      }
      else
      {
        int targetDegree = nodeDegreeMap[edge.Target];
        size = targetDegree % 2 == 0 ? targetDegree + 1 : targetDegree;
      }
      NodeLayout l = source ? edge.Source.Layout : edge.Target.Layout;
      ICursor<PointD> cursor = points.GetCursor();

      double last = cursor.Ok ? cursor.Current.Y : double.MaxValue;
      double y = l.Height * 0.5;
      double x = l.Width * 0.5;
      double shift = l.Height / (size + 1.0);
      int middle = (size - 1) / 2;
      for (int i = 0; i < size; i++)
      {
        double position = (-y) + (shift * (i + 1));
        while (position > last + 2.0)
        {
          cursor.Next();
          last = cursor.Ok ? cursor.Current.Y : double.MaxValue;
        }

        double localCost = cost;
        if (i != middle)
        {
          localCost += 1;
        }

        if (Contains(position, last))
        {
          localCost += 10;
        }

        PointD newLocation = new PointD(x, position) + offset;
        candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, newLocation, localCost));
      }
      if (holder != null)
      {
        holder.RightCandidates = candidates;
        return holder.RightCandidates;
      }
      return candidates;
    }

    /// <summary>
    /// Fills all four side caches of the edge's end node and returns their concatenation in top,
    /// bottom, left, right order. Sides cached earlier keep their lists, so offset and cost apply
    /// only to sides generated now. Returns null only when the node has no holder.
    /// </summary>
    private EdgePortCandidates GetPortCandidates(Edge edge, bool source, PointD offset, double cost)
    {
      Node n = source ? edge.Source : edge.Target;
      SidePointsHolder sidePoints = sidePointsMap[n];
      CreateTopCandidates(edge, source, offset, cost, sidePoints.TopPoints);
      CreateBottomCandidates(edge, source, offset, cost, sidePoints.BottomPoints);
      CreateLeftCandidates(edge, source, offset, cost, sidePoints.LeftPoints);
      CreateRightCandidates(edge, source, offset, cost, sidePoints.RightPoints);

      var result = source ? sideCandidatesMap[edge.Source] : sideCandidatesMap[edge.Target];
      if (result != null)
      {
        return new EdgePortCandidates(result.AllCandidates);
      }
      return null;
    }

    /// <summary>
    /// Creates zero-cost fixed candidates on all four sides of a node for the given split count,
    /// rounded up to an odd number per side; here x is half the height and y half the width.
    /// Example: 2 splits, width 40, height 20 give 3 per side: top and bottom at x -10, 0, 10 and y
    /// ∓10, left and right at x ∓20 and y -5, 0, 5. Zero splits give an empty set.
    /// </summary>
    private NodePortCandidates CreatePortCandidates(Node node, int numberOfCandidates)
    {
      NodePortCandidates result = new NodePortCandidates();
      if (numberOfCandidates == 0)
      {
        return result;
      }
      NodeLayout l = node.Layout;
      int size = numberOfCandidates % 2 == 0 ? numberOfCandidates + 1 : numberOfCandidates;
      double x = l.Height * 0.5;
      double y = l.Width * 0.5;
      double shift = l.Width / (size + 1.0);
      for (int i = 0; i < size; ++i)
      {
        double xPosition = (-y) + (shift * (i + 1));
        PointD point = new PointD(xPosition, -x);
        result.AddFixedCandidate(PortSides.Top, point, 0);
        point = new PointD(xPosition, x);
        result.AddFixedCandidate(PortSides.Bottom, point, 0);
      }
      shift = l.Height / (size + 1.0);
      for (int i = 0; i < size; ++i)
      {
        double yPosition = (-x) + (shift * (i + 1));
        PointD point = new PointD(-y, yPosition);
        result.AddFixedCandidate(PortSides.Left, point, 0);
        point = new PointD(y, yPosition);
        result.AddFixedCandidate(PortSides.Right, point, 0);
      }
      return result;
    }

    /// <summary>
    /// Runs before every pass. Each visible group with its own layout is a nested group already
    /// laid out. Edges crossing its border are redirected so the inner end becomes the group node,
    /// with their candidates condensed into the group's frame, the port location moved by the net
    /// shift of groups in between, and the original end recorded for AdjustAllEdges. Each such
    /// group then gets node candidates, which its outside edges also receive.
    /// </summary>
    private void AdjustPortCandidates(LayoutGraphGrouping inputGrouping, Partial.GroupBoundaryEdges boundaryEdges)
    {
      YList<Node> interEdgeSources = new YList<Node>();
      var handledOutEdges = new HashSet<Edge>();
      var handledInEdges = new HashSet<Edge>();

      foreach (var node in layout.Nodes)
      {
        YList<LayoutPortCandidate> additionalCandidatesForProblem = new YList<LayoutPortCandidate>();

        // for all group nodes that have a layout algorithm
        if (IsGroup(node, inputGrouping) && IsGroupLayout(node))
        {
          // Reference point: the vectors below run from the group center to the inner end's
          // center.
          PointD offset = node.Layout.Center;
          // Split count starts from multiStageLayout; each edge that ends up without candidates
          // adds one, and the total sizes the generated node candidates.
          int splits = multiStageLayout.CountSplits(node, additionalCandidatesForProblem, sourcePortCandidatesMap, targetPortCandidatesMap);

          interEdgeSources.Add(node);

          foreach (Edge incoming in boundaryEdges.GetIncomingEdges(node))
          {
            handledInEdges.Add(incoming);
            // Edges that already end at the group node are not redirected.
            if (incoming.Target != node)
            {
              // For a split dummy node, edges starting at the node itself and source dummy edges
              // are skipped.
              if (!multiStageLayout.IsDummyNode(node) || (incoming.Source != node && !multiStageLayout.IsSourceDummyEdge(incoming)))
              {
                PointD targetOffset = incoming.Target.Layout.Center;
                var vector = new PointD(targetOffset.X - offset.X, targetOffset.Y - offset.Y);

                // Source visible: the edge is redirected directly and reinserted if it was hidden,
                // so the pass sees it.
                if (incoming.Source.Graph != null)
                {
                  originalTargets[incoming] = incoming.Target;

                  PointD oldTargetPortLocation = incoming.TargetPortLocation;
                  // Net shift of the groups between the inner end and this group, added to the
                  // port location so it matches the moved content.
                  PointD netParentOffset =
                    GetNetParentOffset(inputGrouping, incoming.Target, node);

                  var epc = Condense(incoming.Target, incoming, netParentOffset + vector);
                  if (epc != null)
                  {
                    targetPortCandidatesMap[incoming] = epc;
                    additionalCandidatesForProblem.AddAll(epc.Candidates);
                  }
                  else
                  {
                    splits++;
                  }

                  // The edge now runs from its outside source to the group node.
                  SubstituteNodeForNode(incoming, incoming.Source, node);

                  incoming.TargetPortLocation = new PointD(oldTargetPortLocation.X + netParentOffset.X,
                                                           oldTargetPortLocation.Y + netParentOffset.Y);

                  if (incoming.Graph == null)
                  {
                    layout.Reinsert(incoming);
                  }
                }
                else
                {
                  // Source hidden: the edge is redirected only when the source is represented by a
                  // visible node under the nearest ancestor with its own layout; it stays hidden.
                  Node grandParent = GetNetParent(inputGrouping, node);
                  Node groupRep = inputGrouping.GetRepresentative(incoming.Source, grandParent);

                  if (groupRep != null && groupRep.Graph != null)
                  {
                    originalTargets[incoming] = incoming.Target;

                    PointD oldTargetPortLocation = incoming.TargetPortLocation;
                    PointD netParentOffsetLocal =
                      GetNetParentOffset(inputGrouping, incoming.Target, node);
                    EdgePortCandidates epc =
                      Condense(incoming.Target, incoming, netParentOffsetLocal + vector);
                    if (epc != null)
                    {
                      targetPortCandidatesMap[incoming] = epc;
                      additionalCandidatesForProblem.AddAll(epc.Candidates);
                    }
                    else
                    {
                      splits++;
                    }

                    SubstituteNodeForNode(incoming, incoming.Source, node);

                    incoming.TargetPortLocation =
                      new PointD(oldTargetPortLocation.X + netParentOffsetLocal.X,
                                 oldTargetPortLocation.Y + netParentOffsetLocal.Y);
                  }
                }
              }
            }
          }

          // Mirror of the incoming case for edges leaving the group's content, with source and
          // target roles swapped.
          foreach (Edge outgoing in boundaryEdges.GetOutgoingEdges(node))
          {
            handledOutEdges.Add(outgoing);
            if (outgoing.Source != node)
            {
              if (!multiStageLayout.IsDummyNode(node) || (outgoing.Target != node && !multiStageLayout.IsTargetDummyEdge(outgoing)))
              {
                PointD sourceOffset = outgoing.Source.Layout.Center;
                var vector = new PointD(sourceOffset.X - offset.X, sourceOffset.Y - offset.Y);

                if (outgoing.Target.Graph != null)
                {
                  originalSources[outgoing] = outgoing.Source;
                  PointD oldSourcePortLocation = outgoing.SourcePortLocation;
                  PointD netParentOffset =
                    GetNetParentOffset(inputGrouping, outgoing.Source, node);
                  var epc = Condense(outgoing.Source, outgoing, netParentOffset + vector);
                  if (epc != null)
                  {
                    sourcePortCandidatesMap[outgoing] = epc;
                    additionalCandidatesForProblem.AddAll(epc.Candidates);
                  }
                  else
                  {
                    splits++;
                  }

                  SubstituteNodeForNode(outgoing, node, outgoing.Target);
                  outgoing.SourcePortLocation = new PointD(oldSourcePortLocation.X + netParentOffset.X,
                                                           oldSourcePortLocation.Y + netParentOffset.Y);
                  if (outgoing.Graph == null)
                  {
                    layout.Reinsert(outgoing);
                  }
                }
                else
                {
                  Node grandParent = GetNetParent(inputGrouping, node);
                  Node groupRep = inputGrouping.GetRepresentative(outgoing.Target, grandParent);

                  if (groupRep != null && groupRep.Graph != null)
                  {
                    originalSources[outgoing] = outgoing.Source;

                    PointD oldSourcePortLocation = outgoing.SourcePortLocation;
                    PointD netParentOffsetLocal =
                      GetNetParentOffset(inputGrouping, outgoing.Source, node);
                    EdgePortCandidates epc =
                      Condense(outgoing.Source, outgoing, netParentOffsetLocal + vector);
                    if (epc != null)
                    {
                      sourcePortCandidatesMap[outgoing] = epc;
                      additionalCandidatesForProblem.AddAll(epc.Candidates);
                    }
                    else
                    {
                      splits++;
                    }

                    SubstituteNodeForNode(outgoing, node, outgoing.Target);
                    outgoing.SourcePortLocation =
                      new PointD(oldSourcePortLocation.X + netParentOffsetLocal.X,
                                 oldSourcePortLocation.Y + netParentOffsetLocal.Y);
                  }
                }
              }
            }
          }

          // Node candidates are built only when at least one condensed candidate exists: generated
          // side candidates for the split count, plus each condensed candidate once, with
          // duplicates detected by reference through PortCandidateIdentity.
          if (additionalCandidatesForProblem.Count != 0)
          {
            var npc = CreatePortCandidates(node, splits);
            var alreadySeenCandidates = new HashSet<PortCandidateIdentity>();
            foreach (var candidate in additionalCandidatesForProblem)
            {
              if (alreadySeenCandidates.Add(new PortCandidateIdentity(candidate)))
              {
                npc.hTI(candidate);
              }
            }
            nodePortCandidatesMap[node] = npc;
            // Edges of the group whose other end is not inside it merge in the group's node
            // candidates through UpdateEdgeCandidates.
            foreach (var edge in node.Edges)
            {
              Node source = edge.Source;
              Node target = edge.Target;
              if (ReferenceEquals(source, node) && inputGrouping.GetRepresentative(target, node) == null)
              {
                UpdateEdgeCandidates(edge, node, npc, sourcePortCandidatesMap);
              }
              else if (ReferenceEquals(target, node) && inputGrouping.GetRepresentative(source, node) == null)
              {
                UpdateEdgeCandidates(edge, node, npc, targetPortCandidatesMap);
              }
            }
          }
        }
      }

      // add the original candidates of all edges that were not handled above
      foreach (var node in interEdgeSources)
      {
        // Groups without node candidates are skipped. The map is not cleared between passes, so an
        // entry may also come from an earlier call.
        var candidateList = nodePortCandidatesMap[node];
        if (candidateList != null)
        {
          foreach (var edge in node.OutEdges)
          {
            if (!handledOutEdges.Contains(edge))
            {
              var candidates = interEdgeOwnerSourcePortCandidatesMap[edge];
              if (candidates == null || candidates.Count == 0) continue;
              foreach (var candidate in candidates)
              {
                candidateList.hTI(candidate);
              }
            }
          }

          foreach (var edge in node.InEdges)
          {
            if (!handledInEdges.Contains(edge))
            {
              var candidates = interEdgeOwnerTargetPortCandidatesMap[edge];
              if (candidates == null || candidates.Count == 0) continue;
              foreach (var candidate in candidates)
              {
                candidateList.hTI(candidate);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Nearest ancestor with its own layout, or null when there is none (the top level).
    /// </summary>
    private Node GetNetParent(LayoutGraphGrouping inputGrouping, [NotNull] Node node)
    {
      var parent = inputGrouping.GetParent(node);
      while (parent != null && !IsGroupLayout(parent))
      {
        parent = inputGrouping.GetParent(parent);
      }
      return parent;
    }

    /// <summary>
    /// Appends the group's node candidates from npc.HTB to the edge's existing list and stores a
    /// new EdgePortCandidates. A node candidate is kept only when its X offset equals half the
    /// width or its Y offset equals half the height; with width 40 and height 20, X 20 or Y 10. An
    /// edge with no entry or an empty list is left unchanged.
    /// </summary>
    private void UpdateEdgeCandidates(Edge edge, Node node, NodePortCandidates npc, IMapper<Edge, EdgePortCandidates> candidateMap)
    {
      var epc = candidateMap[edge];
      List<LayoutPortCandidate> pcal;

      if (epc == null)
      {
        pcal = new List<LayoutPortCandidate>();
      }
      else
      {
        pcal = new List<LayoutPortCandidate>(epc.Candidates);
      }

      if (pcal.Count > 0)
      {
        double halfWidth = node.Layout.Width * 0.5;
        double halfHeight = node.Layout.Height * 0.5;
        foreach (var lpc in npc.HTB)
        {
          if (lpc.Offset.X != halfWidth && lpc.Offset.Y != halfHeight)
          {
            continue;
          }
          pcal.Add(lpc);
        }
        candidateMap[edge] = new EdgePortCandidates(pcal);
      }
    }

    /// <summary>
    /// Reconnects e so that from becomes its source and to its target, as the callers use it.
    /// Hidden endpoints and a hidden edge are reinserted for the change and removed again
    /// afterwards, the edge before its endpoints, so visibility is unchanged.
    /// </summary>
    private void SubstituteNodeForNode(Edge e, Node from, Node to)
    {
      bool tempSource = false;
      Node s = e.Source;
      if (s.Graph == null)
      {
        layout.Reinsert(s);
        tempSource = true;
      }

      bool tempTarget = false;
      Node t = e.Target;
      if (t.Graph == null)
      {
        layout.Reinsert(t);
        tempTarget = true;
      }

      bool wasDeleted = false;
      if (e.Graph == null)
      {
        layout.Reinsert(e);
        wasDeleted = true;
      }

      layout.ChangeEdge(e, from, to, null, RelativePosition.After, null, RelativePosition.After);

      if (wasDeleted)
      {
        layout.Remove(e);
      }

      if (tempSource)
      {
        layout.Remove(s);
      }

      if (tempTarget)
      {
        layout.Remove(t);
      }
    }

    /// <summary>
    /// Returns a new array with every point moved by -split; a null split means no shift, and the
    /// input array is not changed.
    /// </summary>
    private static PointD[] SubstractFromPoints(PointD[] bends, PointD? split)
    {
      if (!split.HasValue)
      {
        split = new PointD(0, 0);
      }

      PointD[] constructedBends = new PointD[bends.Length];
      for (int i = 0; i < bends.Length; i++)
      {
        PointD b = bends[i];
        constructedBends[i] = new PointD(b.X - split.Value.X, b.Y - split.Value.Y);
      }
      return constructedBends;
    }

    /// <summary>
    /// Runs after every pass. Dummy edge bends are adjusted first. An edge redirected at its source
    /// goes back to its original source, with bends and port location moved back by the net shift
    /// of the groups in between. Its crossing point at that source is then recorded, and the edge
    /// is hidden again. Other edges only record their crossing point. Targets are handled the same
    /// way afterwards.
    /// </summary>
    private void AdjustAllEdges(LayoutGraphGrouping graphGrouping)
    {
      multiStageLayout.AdjustDummyEdgeBends();

      // Copied to a list because the loops remove edges from the graph.
      var edges = LinkedItemEnumerableExtensions.ToYList(layout.Edges);
      foreach (Edge e in edges)
      {
        Node originalSource;
        if (originalSources.TryGetValue(e, out originalSource) && originalSource != null)
        {
          PointD p = e.SourcePortLocation;
          PointD offset = GetNetParentOffset(graphGrouping, originalSource, graphGrouping.GetParent(e.Source));
          // The bend copy is taken before reconnecting, moved into the inner end's frame.
          PointD[] p1 = SubstractFromPoints(LayoutGraphHelper.GetBendsAsPointArray(e), offset);
          SubstituteNodeForNode(e, originalSource, e.Target);
          e.SourcePortLocation = new PointD(p.X - offset.X, p.Y - offset.Y);
          AdjustTransferredEdgesInXRange(e, true, p1);
          if (e.Graph != null)
          {
            // The edge belongs to a nested group's content, so it is hidden again.
            layout.Remove(e);
          }
        }
        else
        {
          AdjustTransferredEdgesInXRange(e, true, SubstractFromPoints(LayoutGraphHelper.GetBendsAsPointArray(e), null));
        }
      }

      foreach (Edge e in edges)
      {
        Node originalTarget;
        if (originalTargets.TryGetValue(e, out originalTarget) && originalTarget != null)
        {
          PointD p = e.TargetPortLocation;
          PointD offset = GetNetParentOffset(graphGrouping, originalTarget,
                                             graphGrouping.GetParent(e.Target));
          PointD[] p1 = SubstractFromPoints(LayoutGraphHelper.GetBendsAsPointArray(e), offset);

          SubstituteNodeForNode(e, e.Source, originalTarget);
          e.TargetPortLocation = new PointD(p.X - offset.X, p.Y - offset.Y);
          AdjustTransferredEdgesInXRange(e, false, p1);
          if (e.Graph != null)
          {
            layout.Remove(e);
          }
        }
        else
        {
          AdjustTransferredEdgesInXRange(e, false, SubstractFromPoints(LayoutGraphHelper.GetBendsAsPointArray(e), null));
        }
      }
    }

    /// <summary>
    /// Shift of a group since its pass, computed as current location minus recorded location; zero
    /// when nothing is recorded or outside a run.
    /// </summary>
    private PointD GetCachedNodeOffset(Node node)
    {
      PointD offset;
      offset = new PointD();
      var l = node.Layout;
      if (nodeOffsetMap != null)
      {
        var offsetCandidate = nodeOffsetMap[node];
        if (offsetCandidate != null)
        {
          offset = new PointD(l.X - offsetCandidate.Value.X, l.Y - offsetCandidate.Value.Y);
        }
      }
      return offset;
    }

    /// <summary>
    /// Sum of the shifts of all groups from node's parent up to, but not including, ancestor; zero
    /// outside a run. Example: node in G2 inside G1 inside ancestor, with G2 shifted (5, 0) and G1
    /// shifted (10, 3), gives (15, 3). If ancestor is never reached, the sum runs up to the root.
    /// </summary>
    private PointD GetNetParentOffset(LayoutGraphGrouping graph, Node node, Node ancestor)
    {
      PointD result;

      result = new PointD();
      if (nodeOffsetMap != null)
      {
        Node cursor = graph.GetParent(node);
        while (cursor != null && !ReferenceEquals(cursor, ancestor))
        {
          result += GetCachedNodeOffset(cursor);
          cursor = graph.GetParent(cursor);
        }
      }
      return result;
    }

    /// <summary>
    /// Shows exactly the nodes of one pass, namely a group's children plus the content of nested
    /// groups without their own layout, through a LayoutGraphHider over the whole graph.
    /// </summary>
    internal sealed class GroupContentHider
    {
      private readonly LayoutGraphGrouping grouping;
      private readonly LayoutGraphHider hider;
      private readonly RecursiveGroupLayout owner;

      internal GroupContentHider(RecursiveGroupLayout owner, LayoutGraph graph, LayoutGraphGrouping grouping)
      {
        this.owner = owner;
        this.grouping = grouping;
        this.hider = new LayoutGraphHider(graph);
      }

      public void ShowGroupContent(Node group)
      {
        // Everything is hidden first, so the content shown for the previous pass disappears.
        hider.HideAll();
        if (group == null || owner.IsGroupLayout(group))
        {
          YList<Node> content = new YList<Node>();
          YList<Node> queue = new YList<Node>(grouping.GetChildren(group));
          while (queue.Count != 0)
          {
            Node node = queue.Pop();
            content.Add(node);
            if (owner.IsGroup(node, grouping) && !owner.IsGroupLayout(node))
            {
              queue.AddAll(grouping.GetChildren(node));
            }
          }
          hider.UnhideNodes(content, true);
          // A split dummy group node stays visible with its edges, except non-dummy edges to nodes
          // inside it.
          if (owner.multiStageLayout.IsDummyNode(group))
          {
            hider.Unhide(group, true);
            foreach (Edge edge in group.Edges)
            {
              if (!owner.multiStageLayout.IsDummyEdge(edge) && grouping.GetRepresentative(edge.Opposite(group), group) != null)
              {
                hider.Hide(edge);
              }
            }
          }
        }
        else
        {
          // For a group without its own layout, only the node itself is shown.
          hider.Unhide(group, false);
        }
      }

      public void UnhideAll()
      {
        hider.UnhideAll();
      }
    }

    /// <summary>
    /// Wraps a candidate so that a HashSet compares candidates by reference, not by any equality
    /// LayoutPortCandidate defines.
    /// </summary>
    internal class PortCandidateIdentity
    {
      internal readonly LayoutPortCandidate Candidate;

      internal PortCandidateIdentity(LayoutPortCandidate candidate)
      {
        Candidate = candidate;
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(this, obj))
        {
          return true;
        }
        if (obj == null || GetType() != obj.GetType())
        {
          return false;
        }
        return ReferenceEquals(Candidate, ((PortCandidateIdentity)obj).Candidate);
      }

      public override int GetHashCode()
      {
        return Candidate.GetHashCode();
      }
    }

    /// <summary>
    /// Crossing points per side of one node, relative to its center; the lists only grow during a
    /// run.
    /// </summary>
    internal sealed class SidePointsHolder
    {
      internal YList<PointD> TopPoints;
      internal YList<PointD> BottomPoints;
      internal YList<PointD> LeftPoints;
      internal YList<PointD> RightPoints;

      internal SidePointsHolder()
      {
        TopPoints = new YList<PointD>();
        BottomPoints = new YList<PointD>();
        LeftPoints = new YList<PointD>();
        RightPoints = new YList<PointD>();
      }
    }

    /// <summary>
    /// Per-side candidate cache of one node; a null list means that side has not been generated
    /// yet.
    /// </summary>
    internal sealed class SideCandidatesHolder
    {
      internal YList<LayoutPortCandidate> TopCandidates;
      internal YList<LayoutPortCandidate> BottomCandidates;
      internal YList<LayoutPortCandidate> LeftCandidates;
      internal YList<LayoutPortCandidate> RightCandidates;

      /// <summary>
      /// Concatenates the generated sides in top, bottom, left, right order, skipping those not
      /// generated, into a new list on each call.
      /// </summary>
      public List<LayoutPortCandidate> AllCandidates
      {
        get
        {
          List<LayoutPortCandidate> all = new List<LayoutPortCandidate>();
          if (TopCandidates != null)
          {
            all.AddRange(TopCandidates);
          }
          if (BottomCandidates != null)
          {
            all.AddRange(BottomCandidates);
          }
          if (LeftCandidates != null)
          {
            all.AddRange(LeftCandidates);
          }
          if (RightCandidates != null)
          {
            all.AddRange(RightCandidates);
          }
          return all;
        }
      }
    }
  }
}
