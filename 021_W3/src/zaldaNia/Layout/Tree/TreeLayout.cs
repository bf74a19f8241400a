/*
 * Lays out directed trees, with optional support for group nodes and for nodes with several
 * parents. ApplyLayout runs the configured stage stack around ApplyLayoutCore. ApplyLayoutCore
 * checks that the graph is a tree. It then either hands the graph to a contour-based fast layout,
 * when every node uses simple and matching settings, or runs the full pipeline. The full pipeline
 * hides group nodes that have content, reverses edges that point against the tree direction, and
 * builds one placer and one processor per node. LayoutTree then places subtrees bottom-up, with a
 * SubtreeShape per node recording its outline and how far its parent moved it. The per-run mappers
 * are fields that are created at the start of ApplyLayoutCore and disposed or restored in its
 * finally block, so the helpers that read them only work during a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Internal;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Tree
{
	/// <summary>
	/// The tree layout is a hierarchical layout style that usually draws all tree edges
	/// in a unique drawing direction. The main algorithm is able to draw
	/// arbitrary trees in various styles.
	/// <para>
	/// The main idea of the algorithm is to use the <see cref="ISubtreePlacer"/> instances to
	/// layout and maintain subtrees. For each node that is currently being layouted,
	/// its subtree is assembled by the <see cref="LayoutRoot"/> method by calling its
	/// <see cref="ISubtreePlacer"/> instance.
	/// </para>
	/// <para>
	/// The tree structure that the input graph is expected to have is directed.
	/// Edge directions that do not match the expectation will be reversed as preprocessing step.
	/// The displayed graph still contains the edges in the original direction.
	/// </para>
	/// </summary>
	public class TreeLayout : ILayoutAlgorithm
	{
	    /// <summary>
	    /// Node data key for a per-node subtree placer. CreateSubtreePlacer,
	    /// GetUnsortedSubtreePlacer and the fast-path check use DefaultSubtreePlacer for nodes that
	    /// map to null.
	    /// </summary>
	    [NotNull]
	    public static readonly NodeDataKey<ISubtreePlacer> SubtreePlacerDataKey = W3.LayoutDataKeys.TreeSubtreePlacerDataKey;

	    /// <summary>
	    /// Node data key for a per-node port assigner. GetPortAssigner and the fast path use
	    /// DefaultPortAssigner for nodes that map to null.
	    /// </summary>
	    [NotNull]
	    public static readonly NodeDataKey<ITreeLayoutPortAssigner> PortAssignerDataKey = W3.LayoutDataKeys.TreePortAssignerDataKey;

	    /// <summary>
	    /// Node data key for the comparison that orders a node's outgoing edges. SortOutEdges reads
	    /// it per node. The fast path uses the first node's value for the whole tree, and
	    /// CheckGraphCompliance demands that all nodes agree with it.
	    /// </summary>
	    [NotNull]
	    public static readonly NodeDataKey<Comparison<Edge>> OutEdgeComparisonDataKey = W3.LayoutDataKeys.TreeOutEdgeComparisonDataKey;

		/// <summary>
		/// Edge data key whose positive values mark critical edges. When a node has several
		/// critical out-edges, GetCriticalOutEdge picks the one with the largest value.
		/// </summary>
		[NotNull]
		public static readonly EdgeDataKey<double> CriticalEdgeDataKey = W3.LayoutDataKeys.TreeCriticalEdgeDataKey;

		[NotNull]
		public static readonly NodeDataKey<MultiParentDescriptor> MultiParentDescriptorDataKey = W3.LayoutDataKeys.TreeMultiParentDescriptorDataKey;

		/// <summary>
		/// Node data key read by TreeRootHelpers.FindSelectedRoot in GetReverseableEdges. The root
		/// it yields takes precedence over the computed root.
		/// </summary>
		[NotNull]
		public static readonly NodeDataKey<bool> SelectedRootDataKey = W3.LayoutDataKeys.TreeSelectedRootDataKey;

	    /// <summary>
	    /// Key under which TreeGroupBoundsCalculator looks up the orientation stage in the graph
	    /// context, so that it can map edge label proxies back to layout coordinates.
	    /// </summary>
	    [NotNull]
	    private static readonly ValueDataKey<OrientationStage> OrientationStageDataKey = OrientationStage.OrientationStageKey;

		/// <summary>
		/// Subtree shape per node for the current run. LayoutTree fills it, and the finally block
		/// of ApplyLayoutCore disposes it and sets the field to null.
		/// </summary>
		private IMapper<Node, SubtreeShape> m_nodeTreeInfo;
		/// <summary>
		/// Per node, the direction in which the connector to the parent leaves the subtree.
		/// DetermineChildConnectors fills it top-down in LayoutTree, and it is passed on to
		/// PlaceSubtree and to the label padding.
		/// </summary>
		private IMapper<Node, ParentConnectorDirection> m_parentDirectionMapper;
		/// <summary>
		/// Delegate mapper that builds a fresh single-node shape on every lookup and passes it
		/// through ModifyNodeShape. Placers receive it as their source of node shapes.
		/// </summary>
		private readonly IMapper<Node, SubtreeShape> m_nodeTreeInfoMapper;
		/// <summary>
		/// Delegate mapper that reads the shape already computed for a node from m_nodeTreeInfo.
		/// </summary>
		private readonly IMapper<Node, SubtreeShape> m_subtreeShapeMapper;
		private DelegatingMapper<Node, ISubtreePlacer> m_subtreePlacerData;
		/// <summary>
		/// Raw per-node placer data, read only by GetUnsortedSubtreePlacer, without any
		/// multi-parent or group wrapping.
		/// </summary>
		private IMapper<Node, ISubtreePlacer> m_spMap;
		private DelegatingMapper<Node, ITreeLayoutPortAssigner> m_portAssignmentMapper;
		private DelegatingMapper<Node, Comparison<Edge>> m_edgeComparatorMapper;
		/// <summary>
		/// Source and target port group ids per edge. ApplyLayoutCore fills their gaps from the
		/// edge group ids, ReverseEdges swaps them whenever an edge flips, and the finally block
		/// restores them.
		/// </summary>
		private DelegatingMapper<Edge, object> m_sourceGroupIdDataMap;
		private DelegatingMapper<Edge, object> m_targetGroupIdDataMap;
		/// <summary>
		/// Cache of the fully wrapped placer per node. ApplyLayoutCore creates it anew for each
		/// full run, so wrappers built for another graph are not reused.
		/// </summary>
		private IMapper<Node, ISubtreePlacer> m_layouterMapper;
		/// <summary>
		/// Reset to null at the end of each full run.
		/// </summary>
		internal LayerPaddingData.Context m_layerPaddingContext;
		private ISubtreePlacer m_defaultSubtreePlacer;
		private ITreeLayoutPortAssigner m_defaultPortAssigner;
		/// <summary>
		/// Per tree node, the group nodes whose leaves have that node as their closest common
		/// ancestor. ObtainForGroupHierarchy nests the placer once for each entry.
		/// </summary>
		private IMapper<Node, YList<Node>> m_groupNodesAtRoot;
		/// <summary>
		/// Per group node, the closest common ancestor of its leaves, i.e. the tree node at which
		/// the group is wrapped.
		/// </summary>
		private IMapper<Node, Node> m_calculatedRoots;
		/// <summary>
		/// Per common ancestor, true when the ancestor's leaf count equals the leaf count of the
		/// group registered there.
		/// </summary>
		private IMapper<Node, bool> m_occupiedRootFlagMapper;
		private IMapper<Node, InsetsD?> m_groupNodePaddingDataProvider;
		private LayoutGraphGrouping m_groupHierarchy;
		/// <summary>
		/// Marks the edges that were reversed in this run. It is disposed and set to null in the
		/// finally block.
		/// </summary>
		private IMapper<Edge, bool> m_reversedEdgeMap;
		private LayoutAbortController m_abortController;
		private readonly ILabelBoundsCollector m_labelBoundsCollector;
		private bool m_allowMultiParent;
		private MultiParentSupport m_multiParentSupport;
		/// <summary>
		/// Snapshot of the nodes present before multi-parent support is set up. It is handed to
		/// every NestedSubtreePlacer.
		/// </summary>
		private HashSet<Node> m_originalNodes;
		private bool m_nodeMargins;
		/// <summary>
		/// DelegatingPlacerProcessor per node, accessed through SetLayoutData and GetLayoutData.
		/// </summary>
		private IMapper<Node, CompactSubtreePlacer.DelegatingPlacerProcessor> m_layoutData;
		private IMapper<Edge, LabelProxy[]> m_edgeLabelProxies;
		private IMapper<Node, LabelProxy[]> m_nodeLabelProxies;
		private IMapper<Node, InsetsD?> m_nodeMarginProvider;
		/// <summary>
		/// Comparer that orders edges by target node type. It exists only when some node has a
		/// type. One instance serves all nodes, so SortOutEdges sets its inner comparison before
		/// each sort and clears it afterwards.
		/// </summary>
		private TargetNodeTypeEdgeComparer m_nodeTypeComparer;
		private bool m_fromSketchMode;

		/// <summary>
		/// Label margins passed to the edge label padding in LayoutRoot. Multi-parent roots and
		/// dummy nodes receive only the horizontal margin.
		/// </summary>
		private readonly double EDGELABEL_HORIZONTAL_MARGIN = 2;
		private readonly double EDGELABEL_VERTICAL_MARGIN = 5;
		private NodeLabelPlacement m_nodeLabelPlacement = NodeLabelPlacement.Consider;
		private EdgeLabelPlacement m_edgeLabelPlacement = EdgeLabelPlacement.Integrated;
		private bool m_groupingSupported = true;

		private readonly LayoutStageStack m_layoutStages = new LayoutStageStack();

		/// <summary>
		/// Sets a centered port assigner and a single-layer placer as defaults, then builds the
		/// stage stack. It finishes by configuring the label proxy stage for the default label
		/// settings: node labels considered and edge labels integrated.
		/// </summary>
		public TreeLayout()
		{
			// Each lookup creates a new shape from the node's current layout, so a placer sees the
			// node where it stands at that moment and not where it stood when the run started.
			m_nodeTreeInfoMapper = Mappers.FromDelegate<Node, SubtreeShape>(n => ModifyNodeShape(n, CreateDefaultSubtreeShape(n)), null);
			m_subtreeShapeMapper = Mappers.FromDelegate<Node, SubtreeShape>(GetSubtreeShape, null);
			m_defaultPortAssigner = new TreeLayoutPortAssigner(PortAssignmentMode.Center, 0.5);
			m_defaultSubtreePlacer = new SingleLayerSubtreePlacer(SubtreeTransform.None, SingleLayerSubtreePlacerRootAlignment.Center, SingleLayerSubtreePlacerRoutingStyle.Orthogonal, 20, 20, 20, 20, 0.1, 0);
			m_labelBoundsCollector = new LabelBoundsCollector();

			InitLayoutStages();

			ConfigureLabelProxyStage();
		}

		//
		// the layout stages
		//

		private void InitLayoutStages()
		{
		    // Builds the stage stack: label dummy insertion, port placement that moves ports on
		    // route correction, the default stages, generic labeling, group hiding, the
		    // orientation stage and tree reduction.
		    LayoutStages.Append(new LabelDummyInsertionStage());

			LayoutStages.Append(new PortPlacementStage(null)
				{
					RouteCorrectionPolicy = RouteCorrectionPolicy.MovePorts
				});
			LayoutStages.EnableDefaults();


            // The generic labeling stage is fetched as required, then enabled with FillEmptyScope
            // switched off.
            GenericLabeling labeling = LayoutStages.GetRequired<GenericLabeling>();

            labeling.Enabled = true;
            labeling.FillEmptyScope = false;

			// Group hiding is enabled exactly when grouping support is off. SetGroupingSupported
			// keeps the same rule later.
			SetGroupHidingStageEnabled(!IsGroupingSupported());

			OrientationStage.EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore;

			// Edges that the reduction stage removes from the tree are routed as straight lines.
			LayoutStages.Append(new TreeReductionStage(null)
			{
                Enabled = true,
                NonTreeEdgeRouter = new StraightLineEdgeRouter(null)
            });
		}

        /// <summary>
        /// Returns the (optional) instance of <see cref="CompactSubtreePlacer.DelegatingPlacerProcessor"/> that was assigned to the given node.
        /// </summary>
        internal CompactSubtreePlacer.DelegatingPlacerProcessor GetLayoutData(Node cNode) {
            // Returns null when no map exists yet. During a full run the map holds whatever
            // SetLayoutData stored.
            return m_layoutData == null ? null : m_layoutData[cNode];
        }

        /// <summary>
        /// Sets the (optional) instance of <see cref="CompactSubtreePlacer.DelegatingPlacerProcessor"/> that was used at the given node.
        /// </summary>
        internal void SetLayoutData(Node cNode, CompactSubtreePlacer.DelegatingPlacerProcessor layoutData) {
            // When no map exists, the value is dropped without error.
            if (m_layoutData != null) {
                m_layoutData[cNode] = layoutData;
            }
        }

        internal IMapper<Node, ParentConnectorDirection> GetParentDirectionMapper(){
            return m_parentDirectionMapper;
        }

		internal ILabelBoundsCollector GetLabelBoundsCollector()
		{
			return m_labelBoundsCollector;
		}

		internal IMapper<Edge, LabelProxy[]> GetEdgeLabelProxies()
		{
			return m_edgeLabelProxies;
		}

		internal IMapper<Node, LabelProxy[]> GetNodeLabelProxies()
		{
			return m_nodeLabelProxies;
		}

		internal IMapper<Edge, bool> GetReversedEdgeMap()
		{
			return m_reversedEdgeMap;
		}

		/// <summary>
		/// When true, SortOutEdges first orders each node's out-edges by its placer's from-sketch
		/// comparison, and only then applies any configured comparison.
		/// </summary>
		public bool FromSketchMode
		{
			get
			{
				return m_fromSketchMode;
			}
			set
			{
				m_fromSketchMode = value;
			}
		}

		[NotNull]
		public LayoutStageStack LayoutStages
		{
			get
			{
				return m_layoutStages;
			}
		}

		[NotNull]
		internal OrientationStage OrientationStage
		{
			// LayoutOrientation reads and writes the orientation through this stage.
			get { return LayoutStages.GetRequired<OrientationStage>(); }
		}

		[NotNull]
		public ComponentLayout ComponentLayout
		{
			get { return LayoutStages.GetRequired<ComponentLayout>(); }
		}

		[NotNull]
		public SelfLoopRouter SelfLoopRouter
		{
			get { return LayoutStages.GetRequired<SelfLoopRouter>(); }
		}

		[NotNull]
		public ParallelEdgeRouter ParallelEdgeRouter
		{
			get { return LayoutStages.GetRequired<ParallelEdgeRouter>(); }
		}

		[NotNull]
		public TreeReductionStage TreeReductionStage
		{
			get { return LayoutStages.GetRequired<TreeReductionStage>(); }
		}

	    [System.Runtime.CompilerServices.SpecialName]
		internal GroupHidingStage GetGroupHidingStage() {
			return LayoutStages.Get<GroupHidingStage>();
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal void SetGroupHidingStage(GroupHidingStage value) {
			LayoutStages.Replace<GroupHidingStage>(value);
		}

		[System.Runtime.CompilerServices.SpecialName]
		private void SetGroupHidingStageEnabled(bool value) {
			// Uses Get rather than GetRequired, so this relies on the stack still containing a
			// group hiding stage.
			GetGroupHidingStage().Enabled = value;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal bool IsGroupingSupported()
		{
			return m_groupingSupported;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal void SetGroupingSupported(bool value)
		{
			// The hiding stage stays the inverse of this flag. With grouping unsupported, groups
			// are hidden before the core runs.
			m_groupingSupported = value;
			SetGroupHidingStageEnabled(!value);
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal void SetComponentLayoutEnabled(bool value)
		{
			this.ComponentLayout.Enabled = value;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal void SetParallelEdgeRouterEnabled(bool value)
		{
			ParallelEdgeRouter.Enabled = value;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal void SetSelfLoopRouterEnabled(bool value)
		{
			SelfLoopRouter.Enabled = value;
		}

	   [System.Runtime.CompilerServices.SpecialName]
		internal void SetOrientationStageEnabled(bool value) {
			OrientationStage.Enabled = value;
		}

	    /// <summary>
		/// Toggles the orientation of the layout.
		/// </summary>
		public LayoutOrientation LayoutOrientation
		{
			get
            {
                return OrientationStage.Orientation;
            }
			set
			{
				OrientationStage.Orientation = value;
			}
		}

		///	<summary>
		///		Determines whether or not the given graph is a tree.
		///	</summary>
		///	<param name="graph">the input graph</param>
		///	<param name="groupingSupported">whether group nodes that contain other group nodes are hidden during the check</param>
		///	<param name="considerMultipleParents">whether a check for multiple parent nodes should be made</param>
		///	<returns>whether or not the given graph is a tree</returns>
		internal static bool CheckIsTree(LayoutGraph graph, bool groupingSupported, bool considerMultipleParents)
		{
		    // A null graph counts as not being a tree.
		    if (graph == null)
		    {
		        return false;
		    }

			// With grouping, group nodes that contain other nodes are hidden, so only leaves and
			// empty groups take part in the tree test.
			LayoutGraphHider hider = null;
		    LayoutGraphGrouping hierachy = LayoutGraphGrouping.CreateReadOnlyView(graph);
		    if (groupingSupported && LayoutGraphGrouping.IsGrouped(graph))
			{
				hider = new LayoutGraphHider(graph);
				HashSet<Node> groupLeafs = new HashSet<Node>();
				// The set collects every node's parent, so a group node lands in it only if some
				// node lists it as its parent.
				foreach (Node node in graph.Nodes)
				{
					groupLeafs.Add(hierachy.GetParent(node));
				}
				foreach (Node node in graph.Nodes)
				{
					if (hierachy.IsGroupNode(node) && groupLeafs.Contains(node))
						hider.Hide(node);
				}
			}
			// The multi-parent cycle check runs while the groups with content are still hidden.
			bool cycleFound = considerMultipleParents && MultiParentSupport.HasMultiParentCycle(graph, hierachy);

			bool result = W3.TreeAlgorithms.IsTree(graph, false);
			// Unhiding restores the graph before returning, so the check leaves no change behind.
			if (hider != null)
				hider.UnhideAll();

			// True when either the plain tree test passes or a multi-parent cycle was found.
			return result | cycleFound;
		}

		/// <summary>
		///   Determines whether the given graph can be laid out by the fast tree layout algorithm.
		/// </summary>
		/// <returns>
		///   <code>true</code> if the graph is compliant with the configuration
		/// </returns>
		internal bool CheckGraphCompliance(LayoutGraph graph)
		{
			// The fast path requires all of the following. The graph is a tree when checked
			// without grouping. Neither node labels nor integrated edge labels are in use. All
			// nodes share one comparison and one assigner instance. Every placer is a plain
			// level-aligned placer or a BasicSubtreePlacer. Any other setup returns false, and
			// ApplyLayoutCore then runs the full pipeline.
			if (!CheckIsTree(graph, false, false))
				return false;

			if (ConsiderLabels() || ConsiderEdgeLabelsInSubtrees())
			{
				//When labels are to be handled, no fast version is used.
				return false;
			}
			var spMap = graph.Context.GetItemData(SubtreePlacerDataKey);
			var ecMap = graph.Context.GetItemData(OutEdgeComparisonDataKey);
			var paMap = graph.Context.GetItemData(PortAssignerDataKey);

			LevelAlignedSubtreePlacer alignedSubtreePlacer = null;

			// The first node's comparison and assigner become the reference that every node is
			// compared to in the loop below.
			Comparison<Edge> edgeComparator = ecMap != null ? ecMap[graph.Nodes.First] : null;
			ITreeLayoutPortAssigner assigner = paMap != null ? paMap[graph.Nodes.First] : null;
			if (assigner == null) {
				assigner = m_defaultPortAssigner;
			}
			var firstAssigner = assigner as TreeLayoutPortAssigner;
			// Only the concrete TreeLayoutPortAssigner can be translated into fast-layout port
			// styles.
			if (firstAssigner == null)
			{
				return false;
			}

			var modeOK = false;
			switch (firstAssigner.Mode) {
				case PortAssignmentMode.Center: modeOK = true;
					break;
				case PortAssignmentMode.Distributed:
					// Distributed ports qualify only with the normal order and a border gap ratio
					// of exactly 0.5. Every mode other than these two fails.
					if (!firstAssigner.ReversedPortOrder && firstAssigner.BorderToPortGapRatio == 0.5)
						modeOK = true;
					break;
				default: modeOK = false;
					break;
			}
			if (!modeOK) return false;


			foreach (var node in graph.Nodes)
			{
				ISubtreePlacer placer = spMap != null ? spMap[node] : null;
				if (placer == null) {
					placer = m_defaultSubtreePlacer;
				}
				var placeralg = placer as LevelAlignedSubtreePlacer;
				if (placeralg != null)
				{
					var lapalg = placeralg;
					// Aligned ports, dendrogram style, polyline labeling, a root alignment other
					// than CenterOfPorts, a vertical alignment other than 0.5 or a spacing larger
					// than the bus part of the layer gap all reject the fast path. For example,
					// with LayerSpacing 40 and BusAlignment 0.5, a Spacing above 20 fails.
					if (lapalg.AlignPorts || lapalg.DendrogramStyle || lapalg.PolylineLabeling ||
						lapalg.RootAlignment != SubtreeRootAlignment.CenterOfPorts ||
						lapalg.VerticalAlignment != 0.5 || lapalg.Spacing > (lapalg.BusAlignment * lapalg.LayerSpacing))
					{
						return false;
					}
					else
					{
						// The first qualifying level-aligned placer becomes the reference. Later
						// ones must match its routing style, bus alignment, layer spacing and
						// spacing exactly, because the fast layout takes only one set of values.
						if (alignedSubtreePlacer == null)
							alignedSubtreePlacer = lapalg;
						else if (lapalg.EdgeRoutingStyle != alignedSubtreePlacer.EdgeRoutingStyle ||
							lapalg.BusAlignment != alignedSubtreePlacer.BusAlignment ||
							lapalg.LayerSpacing != alignedSubtreePlacer.LayerSpacing ||
							lapalg.Spacing != alignedSubtreePlacer.Spacing)
							return false;
					}
				}
				else if (!(placer is BasicSubtreePlacer))
				{
					return false;
				}

				Comparison<Edge> c = ecMap != null ? ecMap[node] : null;
				// Delegate equality compares method and target, so every node needs an equal
				// comparison, or all nodes need none.
				if (!Equals(edgeComparator, c))
				{
					return false;
				}

				ITreeLayoutPortAssigner nodeAssigner = paMap != null ? paMap[node] : null;
				if (nodeAssigner == null) {
					nodeAssigner = m_defaultPortAssigner;
				}
				// Reference identity is required here: two distinct assigners with the same
				// settings still fail.
				if (!ReferenceEquals(assigner, nodeAssigner))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Gathers every node below the hierarchy root that has children, working through a stack.
		/// Each group is added before its children are pushed, so it precedes the groups nested in
		/// it. Reversing the list therefore puts nested groups before the groups that contain them,
		/// and ObtainForGroupHierarchy relies on that order when it wraps placers inner first.
		/// </summary>
		[NotNull]
		private YList<Node> CollectNotLastLayerGroupNodes([NotNull] LayoutGraphGrouping hierarchy)
		{
			YList<Node> groupNodes = new YList<Node>();
			YList<Node> nodesStack = hierarchy.GetChildren(hierarchy.Root).ToYList();
			while (nodesStack.Count > 0)
			{
				Node node = nodesStack.Pop();
				if (hierarchy.HasChildren(node))
				{
					groupNodes.Add(node);
					nodesStack.AddAll(hierarchy.GetChildren(node));
				}
			}
			groupNodes.Reverse();
			return groupNodes;
		}

		public virtual void ApplyLayout(LayoutGraph graph)
		{
			// Adjusts generic labeling for the current node and edge label settings. The returned
			// object undoes that adjustment once the stages have run.
			var rt = W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, m_nodeLabelPlacement,
				m_edgeLabelPlacement);
			// Links the stage stack so that ApplyLayoutCore runs as the innermost layout.
			LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);
			
			rt.Restore();
		}

		/// <summary>
		///   Lays out the tree without the stages of <see cref="LayoutStages"/>.
		/// </summary>
		/// <exception cref="ArgumentException">if the graph is not a tree.</exception>
		protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
		{
			// Uses the same hiding rule as the layout itself, so a grouped graph is judged on its
			// leaves and empty groups.
			if (!CheckIsTree(graph, IsGroupingSupported(), AllowMultiParent))
			{
				throw new ArgumentException("Graph is not a tree");
			}
			// An empty graph returns before any data is registered.
			if (graph.Nodes.Count == 0)
			{
				return;
			}

			// The bends provider collects reversed edges in ReverseEdges. Every exit path after
			// this point removes it again.
			var removeBends = new RemoveEdgeBendsDataProvider(graph);
			graph.Context.AddData<RemoveEdgeBendsDataProvider>(RemoveEdgeBendsDataProvider.DataKey, removeBends);
			if (CheckGraphCompliance(graph))
			{
				ApplyFastLayout(graph);
				graph.Context.Remove<RemoveEdgeBendsDataProvider>(RemoveEdgeBendsDataProvider.DataKey);
				return;
			}

			// The abort controller is checked once per subtree in LayoutRoot.
			m_abortController = graph.Context.LayoutAbortController;
			// The depth information of bus-style level aligned placers is computed anew for each layout.
			cBn = null;
			// The snapshot is taken before multi-parent support is set up.
			CollectOriginalNodes(graph);
			bool grouped = LayoutGraphGrouping.IsGrouped(graph) && m_groupingSupported;
			m_groupHierarchy = null;
			YList<Node> groupNodes = null;
			LayoutGraphHider hider = null;
			// Groups with content are hidden, so that only leaves and empty groups form the tree
			// being placed.
			if (grouped)
			{
				m_groupHierarchy = LayoutGraphGrouping.CreateReadOnlyView(graph);
				groupNodes = CollectNotLastLayerGroupNodes(m_groupHierarchy);
				hider = new LayoutGraphHider(graph);
				hider.HideNodes(groupNodes);
			}
			// If every node was a hidden group, nothing is left to place, so the graph is restored
			// and the method returns.
			if (grouped && graph.IsEmpty && groupNodes.Count > 0)
			{
				hider.UnhideAll();
				m_groupHierarchy = null;
				graph.Context.Remove<RemoveEdgeBendsDataProvider>(RemoveEdgeBendsDataProvider.DataKey);
				return;
			}

			// Per-run maps. All of them are disposed in the finally block.
			m_nodeTreeInfo = graph.CreateNodeDataMap<SubtreeShape>();
			m_parentDirectionMapper = graph.CreateNodeDataMap<ParentConnectorDirection>();
			IMapper<Node, ISubtreePlacerProcessor> processors = graph.CreateNodeDataMap<ISubtreePlacerProcessor>();
			m_groupNodePaddingDataProvider = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
			m_spMap = graph.Context.GetItemData<ISubtreePlacer>(SubtreePlacerDataKey);
			// These are obtained as delegating mappers with write access, so edge reversal can
			// change the ids. Restore in the finally block undoes the changes.
			m_sourceGroupIdDataMap = graph.Context.GetItemMapper<object>(LayoutKeys.SourcePortGroupIdDataKey, true);
			m_targetGroupIdDataMap = graph.Context.GetItemMapper<object>(LayoutKeys.TargetPortGroupIdDataKey, true);
			IMapper<Edge, object> sourceEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
			IMapper<Edge, object> targetEdgeGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
			// A port group id takes precedence. An edge group id is copied in only where the port
			// group id is null, e.g. an edge with source edge group "x" and no source port group
			// ends up with source port group "x".
			foreach (Edge edge in graph.Edges)
			{
				if (m_sourceGroupIdDataMap[edge] == null && sourceEdgeGroupIds != null && sourceEdgeGroupIds[edge] != null)
				{
					m_sourceGroupIdDataMap[edge] = sourceEdgeGroupIds[edge];
				}
				if (m_targetGroupIdDataMap[edge] == null && targetEdgeGroupIds != null && targetEdgeGroupIds[edge] != null)
				{
					m_targetGroupIdDataMap[edge] = targetEdgeGroupIds[edge];
				}
			}

			LayoutDataBackup backup = null;
			LayoutDataBackupState backupState = null;
			try
			{
				// Edges against the tree direction are collected with multi-parent handling and
				// the group view, reversed, and marked in m_reversedEdgeMap.
				YList<Edge> reversedEdges = GetReverseableEdges(graph, m_allowMultiParent, m_groupHierarchy);
				ReverseEdges(graph, reversedEdges);
				m_reversedEdgeMap = graph.CreateEdgeDataMap<bool>();
				foreach (Edge edge in reversedEdges)
				{
					m_reversedEdgeMap[edge] = true;
				}

				m_nodeTypeComparer = null;
				// The type comparer is created only if at least one node has a non-null type, so
				// untyped graphs keep their configured comparisons unchanged.
				IMapper<Node, object> nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
				if (nodeTypes != null)
				{
					foreach (Node node in graph.Nodes)
					{
						if (nodeTypes[node] != null)
						{
							m_nodeTypeComparer = new TargetNodeTypeEdgeComparer(graph, nodeTypes, null);
							break;
						}
					}
				}
				if (AllowMultiParent)
				{
					// With grouping, the hierarchy view is rebuilt with all nodes visible after
					// multi-parent support is set up, and the groups are then hidden again.
					m_multiParentSupport = new MultiParentSupport(graph);
					if (grouped)
					{
						hider.UnhideAll();
						m_groupHierarchy = LayoutGraphGrouping.CreateReadOnlyView(graph);
						hider.HideNodes(groupNodes);
					}
				}
				// Delegating mappers that processors may write to during PreProcess. They are
				// restored in the finally block.
				m_subtreePlacerData = graph.Context.GetItemMapper<ISubtreePlacer>(SubtreePlacerDataKey, true);
				m_portAssignmentMapper = graph.Context.GetItemMapper<ITreeLayoutPortAssigner>(PortAssignerDataKey, true);
				m_edgeComparatorMapper = graph.Context.GetItemMapper<Comparison<Edge>>(OutEdgeComparisonDataKey, true);
				// A fresh cache, so GetSubtreePlacer wraps placers against this run's groups and
				// multi-parent data.
				m_layouterMapper = Mappers.CreateMapper<Node, ISubtreePlacer>();
				m_layoutData = graph.CreateNodeDataMap<CompactSubtreePlacer.DelegatingPlacerProcessor>();
				// Publishes this layout in the graph context under CompactSubtreePlacer.ltY for
				// the duration of the run. The finally block removes it.
				graph.Context.AddData<TreeLayout>(CompactSubtreePlacer.ltY, this);
				m_nodeLabelProxies = graph.Context.GetItemData<LabelProxy[]>(LabelProxyStage.NodeLabelProxiesDataKey);
				m_edgeLabelProxies = graph.Context.GetItemData<LabelProxy[]>(LabelProxyStage.EdgeLabelProxiesDataKey);
				m_nodeMargins = NodeMarginUtil.HasNodeMargins(graph);
				if (m_nodeMargins)
				{
					m_nodeMarginProvider = graph.Context.GetItemData<InsetsD?>(LayoutKeys.NodeMarginDataKey);
				}

				// The root is taken after edge reversal, when all tree edges point away from it.
				Node root = W3.TreeAlgorithms.GetRoot(graph);
				if (m_nodeTypeComparer != null)
				{
					m_nodeTypeComparer.ksM(root);
				}
				if (grouped)
				{
					// Depths from the root are used by FindCCA to lift nodes to a common level.
					IMapper<Node, int> bfsOrder = BuildIndexToNode(graph, root);
					IMapper<Node, int> leafCounts = graph.CreateNodeDataMap<int>();
					TreeUtil.CountLeaves(graph, leafCounts);
					m_groupNodesAtRoot = graph.CreateNodeDataMap<YList<Node>>();
					m_calculatedRoots = graph.CreateNodeDataMap<Node>();
					m_occupiedRootFlagMapper = graph.CreateNodeDataMap<bool>();
					foreach (Node groupNode in groupNodes)
					{
						YList<Node> leaves = CollectLeafDescendants(groupNode, m_groupHierarchy);
						if (leaves.Count > 0)
						{
							Node commonAncestor = FindCCA(root, leaves, bfsOrder);
							m_calculatedRoots[groupNode] = commonAncestor;
							// For example, if the ancestor's subtree has 4 leaves and the group
							// holds all 4, the flag is true; with 3 it is false.
							m_occupiedRootFlagMapper[commonAncestor] = leafCounts[commonAncestor] == leaves.Count;
							if (m_groupNodesAtRoot[commonAncestor] == null)
							{
								m_groupNodesAtRoot[commonAncestor] = new YList<Node>(groupNode);
							}
							else
							{
								m_groupNodesAtRoot[commonAncestor].Add(groupNode);
							}
						}
					}
					graph.DisposeDataMap(leafCounts);
				}

				// Creates one processor per node. That must happen before PlacePreprocessedTree
				// runs their preprocessing.
				PreprocessSubtreePlacers(root, graph, processors);
				// Graph data is stored after the processors exist and restored in the finally
				// block, even if placement throws.
				backup = new LayoutDataBackup(this);
				backupState = backup.Store(graph);
				ResetLayoutData(root);

				// The returned list is in reverse order of preprocessing, and postprocessing walks
				// it in that order.
				IList<ISubtreePlacerProcessor> placedProcessors = PlacePreprocessedTree(root, graph, processors);
				if (grouped && groupNodes.Count > 0)
				{
					// Runs only after preprocessing, and feeds group paddings into the
					// level-aligned layers of the placers.
					BuildGroupHierarchyLayerOffsetMapper(graph, groupNodes);
				}
				LayoutTree(graph, root);
				PostprocessSubtreePlacers(graph, placedProcessors);
				// Dummy nodes were left out of the label proxy translation in
				// PostprocessSubtreePlacers. Their proxies are translated here, before the
				// multi-parent structure is restored.
				if (AllowMultiParent)
				{
					TranslateNodeLabelProxies(graph, m_multiParentSupport.GetDummyNodes());
					m_multiParentSupport.Restore(graph);
				}
				// Reversing the same list a second time gives those edges their original direction
				// again.
				ReverseEdges(graph, reversedEdges);
				new RemoveCollinearBendsStage().ApplyLayout(graph);
				if (grouped)
				{
					hider.UnhideAll();
					// Group bounds are computed around the finished content without moving it.
					// TreeGroupBoundsCalculator includes label proxies in those bounds.
					new ContentFixingGroupLayout(RecursiveGroupLayout.FixContentLayout)
					{
						ConsiderEmptyGroups = false,
						GroupBoundsCalculator = new TreeGroupBoundsCalculator(this)
					}.ApplyLayout(graph);
					graph.DisposeDataMap(m_groupNodesAtRoot);
					graph.DisposeDataMap(m_calculatedRoots);
					graph.DisposeDataMap(m_occupiedRootFlagMapper);
					m_groupHierarchy = null;
				}
			}
			finally
			{
				// Runs on success and on failure alike. It restores the delegating mappers,
				// disposes the per-run maps and clears the fields, so that mapper-based helpers
				// such as GetPortAssigner fall back to defaults between runs.
				m_portAssignmentMapper.Restore();
				m_portAssignmentMapper = null;
				graph.DisposeDataMap(processors);
				graph.Context.Remove<TreeLayout>(CompactSubtreePlacer.ltY);
				graph.DisposeDataMap(m_layoutData);
				m_subtreePlacerData.Restore();
				m_subtreePlacerData = null;
				if (backup != null)
				{
					// The backup exists only if the run got past PreprocessSubtreePlacers.
					backup.Restore(backupState, graph);
				}
				m_edgeComparatorMapper.Restore();
				m_edgeComparatorMapper = null;
				m_sourceGroupIdDataMap.Restore();
				m_targetGroupIdDataMap.Restore();
				if (m_reversedEdgeMap != null)
				{
					graph.DisposeDataMap(m_reversedEdgeMap);
					m_reversedEdgeMap = null;
				}
				graph.Context.Remove<RemoveEdgeBendsDataProvider>(RemoveEdgeBendsDataProvider.DataKey);
				graph.DisposeDataMap(m_parentDirectionMapper);
				graph.DisposeDataMap(m_nodeTreeInfo);
				m_parentDirectionMapper = null;
				m_nodeTreeInfo = null;
				m_nodeTypeComparer = null;
				m_layerPaddingContext = null;
				m_groupNodePaddingDataProvider = null;
			}
		}

		/// <summary>
		///   Lays out the graph with the fast tree layout algorithm using the settings of the first level aligned placer.
		/// </summary>
		private void ApplyFastLayout(LayoutGraph graph)
		{
			// Uses the first level-aligned placer found in node order, or the default placer when
			// there is no placer data. A new level-aligned placer aligned to the center of ports
			// is the last fallback.
			LevelAlignedSubtreePlacer placer = null;
			IMapper<Node, ISubtreePlacer> spMap = graph.Context.GetItemData<ISubtreePlacer>(SubtreePlacerDataKey);
			if (spMap != null)
			{
				foreach (Node node in graph.Nodes)
				{
					var levelAligned = (spMap[node] ?? m_defaultSubtreePlacer) as LevelAlignedSubtreePlacer;
					if (levelAligned != null)
					{
						placer = levelAligned;
						break;
					}
				}
			}
			else
			{
				var levelAligned = m_defaultSubtreePlacer as LevelAlignedSubtreePlacer;
				if (levelAligned != null)
				{
					placer = levelAligned;
				}
			}
			if (placer == null)
			{
				placer = new LevelAlignedSubtreePlacer(null) { RootAlignment = SubtreeRootAlignment.CenterOfPorts };
			}

			// The orthogonal routing style maps to gFu.EFe; every other style maps to straight
			// routing.
			gFu edgeStyle = placer.EdgeRoutingStyle == LevelAlignedSubtreePlacerRoutingStyle.Orthogonal
				? gFu.EFe
				: gFu.Straight;
			// CheckGraphCompliance already required a TreeLayoutPortAssigner on the first node, so
			// the cast holds on this path.
			var assigner = (TreeLayoutPortAssigner)(graph.Context.GetItemData<ITreeLayoutPortAssigner>(PortAssignerDataKey)?[graph.Nodes.First] ?? m_defaultPortAssigner);
			TreePortStyle portStyle = assigner.Mode == PortAssignmentMode.Center
				? TreePortStyle.dF8
				: TreePortStyle.zFP;

			var fastLayout = new ContourTreeLayout();
			ConfigureOutEdgeOrder(graph, fastLayout);
			fastLayout.cp0(edgeStyle);
			fastLayout.vpC(placer.LayerSpacing);
			// The layer gap is split at the bus alignment. For example, LayerSpacing 40 with
			// BusAlignment 0.3 passes 12 to HFd and 28 to hFg.
			fastLayout.HFd(placer.LayerSpacing * placer.BusAlignment);
			fastLayout.hFg(placer.LayerSpacing * (1 - placer.BusAlignment));
			fastLayout.mps(placer.Spacing);
			fastLayout.ypp(portStyle);
			fastLayout.ApplyLayout(graph);
		}

		private static void ConfigureOutEdgeOrder(LayoutGraph graph, ContourTreeLayout fastLayout)
		{
			// The fast layout takes one comparer for the whole tree. It comes from the first
			// node's comparison, or from ordering by target position, and is wrapped by node type
			// when any node has a type.
			IMapper<Node, object> nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
			bool hasNodeTypes = false;
			if (nodeTypes != null)
			{
				foreach (Node node in graph.Nodes)
				{
					if (nodeTypes[node] != null)
					{
						hasNodeTypes = true;
						break;
					}
				}
			}
			Comparison<Edge> comparison = graph.Context.GetItemData(OutEdgeComparisonDataKey)?[graph.Nodes.First];
			if (comparison == null)
			{
				comparison = TreeRootHelpers.ByTargetPosition();
			}
			if (hasNodeTypes)
			{
				fastLayout.eFy = new TargetNodeTypeEdgeComparer(graph, nodeTypes, comparison);
				return;
			}
			fastLayout.eFy = Comparer<Edge>.Create(comparison);
		}

		private void CollectOriginalNodes(LayoutGraph graph)
		{
			// Records every node present before multi-parent support is set up.
			m_originalNodes = new HashSet<Node>();
			foreach (Node node in graph.Nodes)
			{
				m_originalNodes.Add(node);
			}
		}

		private void BuildGroupHierarchyLayerOffsetMapper([NotNull] LayoutGraph graph, [NotNull] YList<Node> groupNodes)
		{
			// Without aligned-layer data or a group padding provider there is nothing to apply.
			IMapper<Node, LevelAlignedSubtreePlacerImpl.AlignedLayer> layerData = graph.Context.GetItemData(LevelAlignedSubtreePlacerImpl.kh9);
            if (layerData == null || m_groupNodePaddingDataProvider == null)
		        return;
		    IMapper<Node, SizeD?> minimumGroupNodeSizes = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);

			// Offsets start at 0 per node and accumulate over all groups. A leaf inside two nested
			// padded groups therefore receives both paddings.
			IMapper<Node, double> topEdgeOffsetMapper = Mappers.FromNodeArray<double>(new double[graph.Nodes.Count]);
			IMapper<Node, double> bottomEdgeOffsetMapper = Mappers.FromNodeArray<double>(new double[graph.Nodes.Count]);

			foreach (var node in groupNodes)
			{
				var nodeGroupPadding = m_groupNodePaddingDataProvider[node];
				var childrenInsets = NodeMarginUtil.GetNodeMargins(graph, node);
				// Groups without padding and without child margins are skipped, unless a minimum
				// size is set for them.
				if (!nodeGroupPadding.HasValue && InsetsD.Empty.Equals(childrenInsets))
				{
					if (minimumGroupNodeSizes == null || !minimumGroupNodeSizes[node].HasValue)
						continue;
				}

				int minLayerIdx = int.MaxValue; //the minimum layer index that can be found in the navigated tree
				int maxLayerIdx = int.MinValue; //the maximum layer index that can be found in the navigated tree
                var topNodes = new YList<Node>();
                var bottomNodes = new YList<Node>();
				foreach (var desCandidate in CollectLeafDescendants(node, m_groupHierarchy))
				{
				    var desNodeTreeInfo = layerData[desCandidate];
					if (desNodeTreeInfo == null) continue;

					// A leaf at a deeper layer resets the bottom list, and a leaf at the same
					// layer joins it; the top list works the same way with shallower layers. For
					// example, leaves at layers 2, 3, 3 and 1 give two bottom nodes at layer 3 and
					// one top node at layer 1.
					if (desNodeTreeInfo.Y51A() >= maxLayerIdx)
					{
						//if a new layer has been found
						if (desNodeTreeInfo.Y51A() > maxLayerIdx)
						{
							maxLayerIdx = desNodeTreeInfo.Y51A();
							bottomNodes.Clear();
						}
						bottomNodes.Add(desCandidate);

					}
					if (desNodeTreeInfo.Y51A() <= minLayerIdx)
					{
						//if a new layer has been found
						if (desNodeTreeInfo.Y51A() < minLayerIdx)
						{
							minLayerIdx = desNodeTreeInfo.Y51A();
							topNodes.Clear();
						}
						topNodes.Add(desCandidate);
					}
				}

				// Height missing to reach the minimum group height is split evenly between top and
				// bottom. For example, with minimum 100, current height 60 and top padding 10, the
				// top offset grows by 10 + 20 = 30.
				var additionalHeight = 0.0;
				if (minimumGroupNodeSizes != null)
				{
					var requestedSize = minimumGroupNodeSizes[node];
					if (requestedSize.HasValue)
					{
						var minHeight = requestedSize.Value.Height;
						var innerHeight = node.Layout.Bounds.Height;
						if (innerHeight < minHeight) {
							additionalHeight = minHeight - innerHeight;
						}
					}
				}

				foreach (var n in topNodes)
				{
					var offset = topEdgeOffsetMapper[n];
					var additional = nodeGroupPadding.HasValue ? nodeGroupPadding.GetValueOrDefault().Top : 0;
					topEdgeOffsetMapper[n] = offset + additional + childrenInsets.Top + additionalHeight / 2;
				}
				foreach (var n in bottomNodes)
				{
					var offset = bottomEdgeOffsetMapper[n];
					var additional = nodeGroupPadding.HasValue ? nodeGroupPadding.GetValueOrDefault().Bottom : 0;
					bottomEdgeOffsetMapper[n] = offset + additional + childrenInsets.Bottom + additionalHeight / 2;
				}
			}

            // Unwraps one NestedSubtreePlacer level. Only level-aligned placers receive the
            // offsets, through z51m.
            foreach (var node in graph.Nodes)
            {
                var topsAndBottoms = layerData[node];
                if (topsAndBottoms == null) continue;
                var placer = this.GetSubtreePlacer(node);
                if (placer is NestedSubtreePlacer)
                {
                    placer = ((NestedSubtreePlacer)placer).GetInnerPlacer();
                }
                if (placer is LevelAlignedSubtreePlacer)
                {
                    FramedSubtreePlacerBase.PlacerMatrix labelingPlacement = FramedSubtreePlacerBase.PlacerMatrix.FromTransform(((LevelAlignedSubtreePlacer)placer).Transformation);
                    topsAndBottoms.z51m(node, this, labelingPlacement, topEdgeOffsetMapper[node], bottomEdgeOffsetMapper[node]);
                }
            }
		}

		/// <summary>
		///   Builds a node map to query the BFS order.
		/// </summary>
		/// <param name="graph">the graph to work on</param>
		/// <param name="root">the root node to start with</param>
		/// <returns>
		///   a map that maps each node to its breadth-first-search layer (starting by <code>root</code> with 0).
		/// </returns>
		[NotNull]
		private IMapper<Node, int> BuildIndexToNode([NotNull] LayoutGraph graph, [NotNull] Node root)
		{
			// Layer index i of the undirected breadth-first layering from the root is the node's
			// depth, with the root at 0.
			IMapper<Node, int> bfsOrder = Mappers.FromNodeArray<int>(new int[graph.Nodes.Count]);
			YList<Node>[] bfs = W3.BfsLayerer.OXn1(graph, new YList<Node>(root), null, TraversalDirection.Undirected, 0);
			for (int nodeBfsIndex = 0; nodeBfsIndex < bfs.Length; nodeBfsIndex++)
			{
				foreach (Node node in bfs[nodeBfsIndex])
				{
					bfsOrder[node] = nodeBfsIndex;
				}
			}
			return bfsOrder;
		}

		///	<summary>
		///		Returns the closest common ancestor for the given nodes n1 and n2.
		///	</summary>
		///	<param name="n1">node</param>
		///	<param name="n2">node</param>
		///	<param name="orderer">contains the breadth-first-search order so we consequently know the depth-level of each node.</param>
		///	<returns>the closest common ancestor of node n1 and node n2</returns>
		[NotNull]
		private static Node FindCCA([NotNull] Node n1, [NotNull] Node n2, [NotNull] IMapper<Node, int> orderer)
		{
			// First lifts the deeper node along parent edges until both nodes are at the same
			// depth, then lifts both nodes in step until they meet. This needs every non-root node
			// to have its parent edge as FirstInEdge. For example, with depths 1 and 3, the second
			// node is lifted twice before the joint climb begins.
			if (n1 == n2) return n1;
			var node = n1;

			var node2 = n2;
			while (orderer[node] < orderer[node2])
			{
			    node2 = node2.FirstInEdge.Source;
			}
			while (orderer[node] > orderer[node2])
			{
			    node = node.FirstInEdge.Source;
			}
			while (node != node2)
			{
			    node = node.FirstInEdge.Source;
				node2 = node2.FirstInEdge.Source;
			}
			return node;
		}

		///	<param name="root">the root of the tree</param>
		///	<param name="nodes">the nodes whose common ancestor is searched</param>
		///	<param name="orderer">contains the breadth-first search order so we consequently know the depth-level of each node.</param>
		///	<returns>the closest common ancestor of all nodes.</returns>
		[NotNull]
		private static Node FindCCA([NotNull] Node root, [NotNull] YList<Node> nodes, [NotNull] IMapper<Node, int> orderer)
		{
			// Folds the pairwise search over all nodes. It stops early once the root is reached,
			// since no ancestor lies above it.
			Node result = nodes.First;
			foreach (Node node in nodes)
			{
				result = FindCCA(result, node, orderer);
				//No common ancestor above the root.
				if (result == root)
					return root;
			}
			return result;
		}

		[NotNull]
		private YList<Node> CollectLeafDescendants([NotNull] Node groupNode, [NotNull] LayoutGraphGrouping hierarchy)
		{
			// Leaves are descendants with no children of their own, so empty group nodes count as
			// leaves.
			ILinkedItemEnumerable<Node> descendants = hierarchy.GetDescendants(groupNode);
			YList<Node> leaves = new YList<Node>();
			foreach (Node node in descendants)
			{
				if (!hierarchy.HasChildren(node))
				{
					leaves.Add(node);
				}
			}
			return leaves;
		}

		///	<summary>
		///		Lays out the subtrees in post order and moves them to their final positions afterwards.
		///	</summary>
		///	<param name="graph">the graph to work on</param>
		///	<param name="root">the root node of the tree</param>
		private void LayoutTree([NotNull] LayoutGraph graph, [NotNull] Node root)
		{
			// The array is in post order: every node comes after all of its descendants.
			var allNodes = CreatePostOrderNodes(graph, root);

			// Walking backwards visits parents before children, so each child's connector
			// direction is already known when that child is placed later.
			for (int i = allNodes.Length - 1; i >= 0; i--)
			{
				var cur = allNodes[i];
				if (cur.OutDegree > 0)
				{
					SortOutEdges(cur, null, null);
					GetSubtreePlacer(cur).DetermineChildConnectors(cur, m_parentDirectionMapper);
				}
			}
			// Post order places children before their parent. The children's origins are recorded,
			// LayoutRoot lets the placer move them, and ComputeChildOffsets turns the change into
			// DX/DY.
			for (int i = 0; i < allNodes.Length; i++)
			{
				var cur = allNodes[i];
				StoreChildOrigins(cur);
				SubtreeShape shape = LayoutRoot(graph, cur);
				m_nodeTreeInfo[cur] = shape;
				ComputeChildOffsets(cur);
			}
			// Top-down pass. A node is moved by its parent's accumulated offset, and its own
			// accumulated DX shifts its out-edge bends. For example, if P moved child C by 20 and
			// P was later moved by 5, C moves by 5 here, C.DX becomes 25, and C's bends shift by
			// 25.
			for (int i = allNodes.Length - 1; i >= 0; i--)
			{
				double dx = 0, dy = 0;
				var cur = allNodes[i];
				if (cur != root)
				{
					var par = cur.FirstInEdge.Source;
					var s = GetSubtreeShape(par);
					dx = s.DX;
					dy = s.DY;
				}
				var shape = GetSubtreeShape(cur);
				shape.DX += dx;
				shape.DY += dy;
				SetLocation(cur, dx, dy);
			}
		}

		/// <summary>
		///   Sorts the outgoing edges of the given node or the given list of edges.
		/// </summary>
		internal void SortOutEdges(Node node, YList<Edge> outEdges = null, Comparison<Edge> optionalComp = null)
		{
			Action<Comparison<Edge>> sortingCallback = comp => {
				if (outEdges is null) {
					node.SortOutEdges(comp);
				}
				else {
					outEdges.Sort(comp);
				}
			};

			// In from-sketch mode, the sketch order is applied first. A configured comparison then
			// sorts again.
			if (FromSketchMode)
			{
				ISubtreePlacer placer = GetSubtreePlacer(node);
				if (placer is CompactSubtreePlacer)//Check inner placer
				{
					// A compact placer is unwrapped through wtL, so the placer it delegates to
					// decides whether a from-sketch comparison exists.
					placer = ((CompactSubtreePlacer)placer).wtL(node, node.Graph);
				}
				if (placer is IFromSketchSubtreePlacer)
				{
					Comparison<Edge> fromSketchSubtreePlacerComp = ((IFromSketchSubtreePlacer)placer).CreateFromSketchComparison();
					sortingCallback(fromSketchSubtreePlacerComp);
				}
			}

			// The per-node comparison takes precedence over the optional one.
			Comparison<Edge> comp2 = m_edgeComparatorMapper?[node] ?? optionalComp;

			if (m_nodeTypeComparer != null)
			{
				// The shared type comparer wraps the chosen comparison. From then on, comp2 is
				// non-null and a sort always happens.
				m_nodeTypeComparer.rsi = comp2;
				comp2 = m_nodeTypeComparer.Compare;
			}

			if (comp2 != null)
				sortingCallback(comp2);

			// Cleared so that a comparison set for this node does not carry over to the next node.
			if (m_nodeTypeComparer != null)
				m_nodeTypeComparer.rsi = null;
		}

		/// <summary>
		///   Creates the subtree placer processors for all nodes of the tree.
		/// </summary>
		/// <param name="root">the root of the tree</param>
	    ///	<param name="graph">the graph to work on</param>
        /// <param name="coreLayouters">the processors per node</param>
		private void PreprocessSubtreePlacers([NotNull] Node root, [NotNull] LayoutGraph graph, IMapper<Node, ISubtreePlacerProcessor> coreLayouters)
		{
			// The root is popped first, so every node gets its processor before any of its
			// children do. Each node is visited once because the graph is a tree.
			YList<Node> postOrderTraversalPass = new YList<Node> { root };
		    while (postOrderTraversalPass.Count > 0)
		    {
		        Node node = postOrderTraversalPass.PopLast();
		        postOrderTraversalPass.AddAll(node.Successors);
		        coreLayouters[node] = CreateHierarchyLayouter(node, graph, coreLayouters);
		    }
		}

	    private void ResetLayoutData(Node node)
	    {
	        // Returns when no map exists. Otherwise it resets every stored processor in the
	        // subtree below node.
	        if (m_layoutData == null)
	        {
	            return;
	        }

	        YList<Node> nodesToVisit = new YList<Node>(node);
	        while (nodesToVisit.Count > 0)
	        {
	            Node n = nodesToVisit.PopLast();
	            CompactSubtreePlacer.DelegatingPlacerProcessor layouterData = GetLayoutData(n);
	            if (layouterData != null)
	            {
	                layouterData.Reset();
	            }
	            nodesToVisit.AddAll(n.Successors);
	        }
	    }

	    [NotNull]
        private ISubtreePlacerProcessor CreateHierarchyLayouter([NotNull] Node node,
	        [NotNull] LayoutGraph graph, [NotNull] IMapper<Node, ISubtreePlacerProcessor> coreLayouters)
        {
            // Reuses a processor that PreprocessSubtreePlacers already stored, so that
            // PlacePreprocessedTree works with the same instances.
            var layouter = coreLayouters[node];
            if (layouter != null)
            {
                return layouter;
            }
            else
            {
                var placer = GetSubtreePlacer(node);
                return placer.CreateProcessor(this, graph, node);
            }
        }

		///	<summary>
		///		Runs the preprocessing of the subtree placer processors of all nodes of the tree.
		///	</summary>
	    ///	<param name="root">the root of the tree</param>
		///	<param name="graph">the graph to work on</param>
		///	<param name="coreLayouters">the processors per node</param>
		///	<returns>the processors in reversed order of their preprocessing</returns>
		[NotNull]
		private IList<ISubtreePlacerProcessor> PlacePreprocessedTree([NotNull] Node root, [NotNull] LayoutGraph graph, IMapper<Node, ISubtreePlacerProcessor> coreLayouters)
		{
			// The stack pops the last entry, so the traversal is depth-first with parents before
			// children.
			YList<ISubtreePlacerProcessor> breadthFirstSearchIter = new YList<ISubtreePlacerProcessor>();
			// push root
			YList<Node> nodesToVisit = new YList<Node>();
			nodesToVisit.Add(root);
			while (nodesToVisit.Count > 0)
			{
				Node node = nodesToVisit.PopLast();
				ISubtreePlacerProcessor layouter = CreateHierarchyLayouter(node, graph, coreLayouters);
				if (layouter != null)
				{
					layouter.PreProcess(m_subtreePlacerData,
						m_portAssignmentMapper, m_edgeComparatorMapper);
					// Adding each processor at the front reverses the order, so children are
					// postprocessed before their parents.
					breadthFirstSearchIter.AddFirst(layouter);
				}
				for (Edge outEdge = node.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
				{
					// push target
					nodesToVisit.Add(outEdge.Target);
				}
			}
			return breadthFirstSearchIter;
		}

		private void PostprocessSubtreePlacers([NotNull] LayoutGraph graph, [NotNull] IList<ISubtreePlacerProcessor> outIter)
		{
			IEnumerable<Node> nodes = graph.Nodes;
			if (AllowMultiParent && m_multiParentSupport != null)
			{
				// Multi-parent dummy nodes are skipped here; ApplyLayoutCore translates their
				// proxies separately.
				nodes = nodes.Where(n => !m_multiParentSupport.IsDummyNode(n));
			}
			TranslateNodeLabelProxies(graph, nodes);
			CalculateLayoutForEdgeLabels(graph);
			foreach (ISubtreePlacerProcessor sp in outIter)
			{
				if (sp != null)
				{
					sp.PostProcess();
				}
			}
		}

		/// <summary>
		/// Moves the node label proxies of the given nodes from node relative to absolute coordinates.
		/// </summary>
		private void TranslateNodeLabelProxies([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Node> nodes)
		{
		    // Proxies are stored relative to the node center. For example, a node at (100,50) with
		    // size 40x20 has its center at (120,60), so a proxy at (-10,15) moves to (110,75).
		    var ld = graph.Context.GetItemData<LabelProxy[]>(LabelProxyStage.NodeLabelProxiesDataKey);
			if (ld != null)
			{
				foreach (Node node in nodes)
				{
					NodeLayout layout = node.Layout;
					var orgPositions = ld[node];
					if (orgPositions != null)
					{
						for (int i = 0; i < orgPositions.Length; i++)
						{
							LabelProxy labelProxy = orgPositions[i];
							double cx = layout.X + layout.Width * 0.5;
							double cy = layout.Y + layout.Height * 0.5;
							labelProxy.SetLocation(labelProxy.GetX() + cx, labelProxy.GetY() + cy);
						}
					}
				}
			}
		}

		/// <summary>
		/// Calculate the edge label layouts for final placement of the edge labels.
		/// </summary>
		private void CalculateLayoutForEdgeLabels(LayoutGraph graph)
		{
			// Edge label proxies are stored relative to the target node's top-left corner. They
			// become absolute here and are then added to the label bounds collector.
			var el = graph.Context.GetItemData<LabelProxy[]>(LabelProxyStage.EdgeLabelProxiesDataKey);
		    if (el != null)
			{
			    foreach (Edge edge in graph.Edges)
				{
					NodeLayout tLayout = edge.Target.Layout;
					var orgPositions = el[edge];
					if (orgPositions != null)
					{
						for (int i = 0; i < orgPositions.Length; i++)
						{
							LabelProxy labelport = orgPositions[i];
							double layoutX = labelport.GetX();
							double layoutY = labelport.GetY();
							labelport.SetLocation(layoutX + tLayout.X, layoutY + tLayout.Y);
						    m_labelBoundsCollector.Include(graph, labelport);
						}
					}
				}
			}
		}

		/// <summary>
		///   Stores the current origin of the subtree shapes of the children of the given node.
		/// </summary>
		/// <param name="par">the node whose children are handled</param>
		private void StoreChildOrigins([NotNull] Node par)
		{
			// DX/DY temporarily hold each child's origin, so that ComputeChildOffsets can subtract
			// it after placement.
			for (Edge outEdge = par.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
			{
				Node child = outEdge.Target;
				SubtreeShape childContext = GetSubtreeShape(child);
				childContext.DX = childContext.OriginX;
				childContext.DY = childContext.OriginY;
			}
		}

		/// <summary>
		///   Computes how far the subtree shapes of the children of the given node were moved since their origins were stored.
		/// </summary>
		/// <param name="par">the root of a subtree</param>
		private void ComputeChildOffsets([NotNull] Node par)
		{
			// Turns the stored origin into the displacement. For example, an origin that moved
			// from (10,0) to (30,5) gives DX 20 and DY 5.
			for (Edge outEdge = par.FirstOutEdge; outEdge != null; outEdge = outEdge.Next)
			{
				Node child = outEdge.Target;
				SubtreeShape childContext = GetSubtreeShape(child);
				childContext.DX = childContext.OriginX - childContext.DX;
				childContext.DY = childContext.OriginY - childContext.DY;
			}
		}

		/// <summary>
		///   Gets the subtree shape for the given node if such has already been computed.
		/// </summary>
		/// <param name="localRoot">the root of the subtree.</param>
		/// <returns>the subtree shape of the given root or <code>null</code> if no shape is present.</returns>
		[CanBeNull]
		protected SubtreeShape GetSubtreeShape([NotNull] Node localRoot)
		{
			return m_nodeTreeInfo[localRoot];
		}

		///	<summary>
		///		Moves the subtree shape of the given node and the bends of its outgoing edges.
		///	</summary>
		///	<param name="localRoot">the root node of the subtree</param>
		///	<param name="dx">the offset for all tree nodes in x direction</param>
		///	<param name="dy">the offset for all tree nodes in y direction</param>
		private void SetLocation([NotNull] Node localRoot, double dx, double dy)
		{
			// Move shifts the border lines and the node layout. The out-edge bends follow the
			// node's accumulated offset, since they were created when the node stood at its old
			// position.
			SubtreeShape rootShape = GetSubtreeShape(localRoot);
			rootShape.Move(dx, dy);
			for (Edge ie = localRoot.FirstOutEdge; ie != null; ie = ie.Next)
			{
				foreach (Bend pos in ie.Bends)
				{
					pos.X = pos.X + rootShape.DX;
					pos.Y = pos.Y + rootShape.DY;
				}
			}
		}

		/// <summary>
		/// Layout of a root node.
		/// </summary>
		/// <param name="graph">
		/// 	the graph to invoke the algorithm on.
		/// </param>
		/// <param name="localRoot">
		/// 	the root node to start with.
		/// </param>
		/// <returns>
		/// 	the subtree shape for the all the nodes below the local root 
		/// </returns>
		[NotNull]
		protected virtual SubtreeShape LayoutRoot([NotNull] LayoutGraph graph, [NotNull] Node localRoot)
		{
		    // Ports are assigned before placement, so the placer works with the final port
		    // offsets.
		    m_abortController.Check();
            ITreeLayoutPortAssigner portAssigner = GetPortAssigner(localRoot);
            ISubtreePlacer spAlgorithm = GetSubtreePlacer(localRoot);
			portAssigner.AssignPorts(graph, localRoot);
			var subtreeShape = spAlgorithm.PlaceSubtree(m_nodeTreeInfoMapper, m_subtreeShapeMapper, graph, localRoot, m_parentDirectionMapper[localRoot]);

			// The core box grows to cover the children's core boxes, in addition to whatever the
			// placer merged itself.
			foreach (Node child in localRoot.Successors)
			{
				SubtreeShape childShape = GetSubtreeShape(child);
				subtreeShape.GetCoreBox().MergeWith(childShape.GetCoreBox());
			}

			// Now we incorporate label in the size of the nodes
			if(ConsiderEdgeLabelsInSubtrees())
			{
				if (m_multiParentSupport != null)
				{
					// Multi-parent roots and their dummy nodes pad edge labels through
					// MultiParentSupport, using only the horizontal margin.
					if (m_multiParentSupport.IsMultiParentRoot(localRoot) || m_multiParentSupport.IsDummyNode(localRoot))
					{
                        m_multiParentSupport.PadEdgeLabels(subtreeShape, m_parentDirectionMapper[localRoot],
                            EDGELABEL_HORIZONTAL_MARGIN,
                            GetLabelBoundsCollector(), GetEdgeLabelProxies(),
                            GetReversedEdgeMap());
					}
					else
					{
                        SubtreeShapePadding edgeLabelPadding = new SubtreeShapePadding(localRoot, graph);
                        edgeLabelPadding.PadEdgeLabels(subtreeShape, m_parentDirectionMapper[localRoot],
							EDGELABEL_HORIZONTAL_MARGIN, EDGELABEL_VERTICAL_MARGIN, GetLabelBoundsCollector(), GetEdgeLabelProxies(),
							m_reversedEdgeMap);
					}
				}
				else
				{
                    SubtreeShapePadding edgeLabelPadding = new SubtreeShapePadding(localRoot, graph);
					edgeLabelPadding.PadEdgeLabels(subtreeShape, m_parentDirectionMapper[localRoot],
						EDGELABEL_HORIZONTAL_MARGIN, EDGELABEL_VERTICAL_MARGIN, GetLabelBoundsCollector(), GetEdgeLabelProxies(),
						m_reversedEdgeMap);
				}
			}
			return subtreeShape;
		}

		/// <summary>
		///   Returns the port assigner for the given node.
		/// </summary>
		/// <returns>the port assigner given by the data provider or the default port assigner</returns>
		[NotNull]
		protected ITreeLayoutPortAssigner GetPortAssigner([NotNull] Node localRoot)
		{
		    // The mapper is null between runs, and nodes without an entry get the default.
		    var mapper = m_portAssignmentMapper;
		    if (mapper != null)
		    {
		        var assigner = mapper[localRoot];
		        if (assigner != null)
		            return assigner;
		    }
			return m_defaultPortAssigner;

		}

		/// <summary>
		///   Returns the subtree placer instance for this node and caches it.
		/// </summary>
		/// <returns>the subtree placer instance for the given node</returns>
		[NotNull]
		protected ISubtreePlacer GetSubtreePlacer([NotNull] Node localRoot)
		{
			// The cache is filled on first use, so group and multi-parent wrappers are built once
			// per node and run.
			ISubtreePlacer node = m_layouterMapper[localRoot];
			if (node != null)
			{
				return node;
			}
			var node1 = CreateSubtreePlacer(localRoot);
			m_layouterMapper[localRoot] = node1;

			return node1;
		}

		internal ISubtreePlacer GetUnsortedSubtreePlacer([NotNull] Node localRoot) {
			// Returns the raw configured placer, without the wrapping done in CreateSubtreePlacer.
			ISubtreePlacer placer = m_spMap == null ? null : m_spMap[localRoot];
			return placer ?? m_defaultSubtreePlacer;
		}

		[NotNull]
		private ISubtreePlacer CreateSubtreePlacer([NotNull] Node localRoot)
		{
			// Chooses the configured or default placer, wraps it for multi-parent nodes, then
			// nests it for any groups rooted at this node.
			ISubtreePlacer placer = null;
			if (m_subtreePlacerData != null)
			{
				placer = m_subtreePlacerData[localRoot];
			}

			// use the default placer only if none has been passed
			placer = AttemptProxiedPlacer(localRoot, placer ?? m_defaultSubtreePlacer);

			// wrap the placer for the group nodes in this tree
			return ObtainForGroupHierarchy(localRoot, placer);
		}

		[NotNull]
		private ISubtreePlacer AttemptProxiedPlacer([NotNull] Node localRoot, [NotNull] ISubtreePlacer placer)
		{
			// Relies on m_multiParentSupport existing whenever AllowMultiParent is set, which
			// ApplyLayoutCore arranges before the first placer is created.
			if (AllowMultiParent)
			{
				if (m_multiParentSupport.IsMultiParentRoot(localRoot) || m_multiParentSupport.IsMultiParentNode(localRoot))
				{
					return m_multiParentSupport.WrapPlacer(placer);
				}
			}
			return placer;
		}

		[NotNull]
		private ISubtreePlacer ObtainForGroupHierarchy([NotNull] Node localRoot, [NotNull] ISubtreePlacer placer)
		{
			if (m_groupHierarchy != null && m_groupNodesAtRoot != null && m_groupNodesAtRoot[localRoot] != null)
			{
				YList<Node> groupNodes = m_groupNodesAtRoot[localRoot];
				ISubtreePlacer resultLayouter = null;
				// iterate n times, depending on the number of group nodes
				foreach (Node groupNode in groupNodes)
				{
					// Without a padding provider the padding is empty. With one, the mapped value
					// may be null.
					InsetsD? groupNodePaddingDP = m_groupNodePaddingDataProvider == null ? (InsetsD?)InsetsD.Empty : m_groupNodePaddingDataProvider[groupNode];
					var innerNodes = m_groupHierarchy.GetDescendants(groupNode).ToYList();

					// The first group wraps the base placer and each later group wraps the
					// previous wrapper. Because the list follows the inner-first order of
					// CollectNotLastLayerGroupNodes, outer groups end up outermost.
					if (resultLayouter == null)
					{
						resultLayouter = new NestedSubtreePlacer(placer, groupNode, innerNodes,
							m_nodeTreeInfo, m_calculatedRoots,
							m_occupiedRootFlagMapper, groupNodePaddingDP,
							ConsiderLabels(), ConsiderEdgeLabelsInSubtrees(), m_multiParentSupport, m_originalNodes);
					}
					else
					{
						resultLayouter = new NestedSubtreePlacer(resultLayouter, groupNode,
							innerNodes, m_nodeTreeInfo,
							m_calculatedRoots, m_occupiedRootFlagMapper,
							groupNodePaddingDP, ConsiderLabels(), ConsiderEdgeLabelsInSubtrees(), m_multiParentSupport, m_originalNodes);
					}
				}
				return resultLayouter;
			}
			return placer;
		}

		/// <summary>
		///   Takes the given node and creates a <see cref="SubtreeShape"/> instance for it. This instance is used in the <see cref="ISubtreePlacer"/> routines
		///   while the layout is calculated.
		/// </summary>
		/// <param name="node">node to build shape for</param>
		/// <returns>a new subtree shape that contains the node and, if configured, its labels and margins.</returns>
	    [NotNull]
		internal SubtreeShape CreateDefaultSubtreeShape([NotNull] Node node)
		{
            // Node labels are padded in only when they are considered, and margins only when the
            // graph has node margins.
            var subtreeShape = new SubtreeShape(node, node.Layout);
			if (ConsiderLabels() || m_nodeMargins)
			{
				SubtreeShapePadding nodeLabelPadding = new SubtreeShapePadding(node, node.Graph);
				if (ConsiderLabels())
					nodeLabelPadding.PadNodeLabels(subtreeShape, GetNodeLabelProxies());
				if (m_nodeMargins)
					nodeLabelPadding.PadNodeMargins(subtreeShape, m_nodeMarginProvider);
			}
			return subtreeShape;
		}

		/// <summary>
		///   Modifies the shape of the given node.
		/// </summary>
		/// <param name="node">the node whose shape gets modified</param>
		/// <param name="subtreeShape">
		///   the unmodified shape that can be changed by this method and must be returned afterwards.
		/// </param>
		/// <returns>the modified shape that must not be null.</returns>
		[NotNull]
		protected internal virtual SubtreeShape ModifyNodeShape([NotNull] Node node, [NotNull] SubtreeShape subtreeShape)
		{
			// Returns the shape unchanged. An override receives every single-node shape created
			// through m_nodeTreeInfoMapper.
			return subtreeShape;
		}

		/// <summary>
		///   Creates an array of all nodes in the graph sorted in post order, i.e., a node is preceded
		///   by all nodes in its subtree.
		/// </summary>
		/// <returns>
		///   the array of nodes in postorder and ends with the given root.
		/// </returns>
		[NotNull]
		private Node[] CreatePostOrderNodes(LayoutGraph graph, [NotNull] Node root)
		{
			// Peels leaves: each popped node decrements its parent's count of remaining children,
			// and a parent whose count reaches 0 is pushed. For example, with root r, children a
			// and b, and c below a, the start list [b, c] yields c, a, b, r.
			IList<Node> leafs = new List<Node>(graph.Nodes.Count);
			int[] outDeg = new int[graph.Nodes.Count];
			Node[] allNodes = graph.Collect_All_Nodes();
			for (int i = 0; i < allNodes.Length; i++)
			{
				int outDegree = allNodes[i].OutDegree;
				outDeg[i] = outDegree;
				if (outDegree == 0)
				{
					leafs.Add(allNodes[i]);
				}
			}
			int cur = 0;
			while (leafs.Count > 0)
			{
				var leaf = leafs[leafs.Count - 1];
				leafs.RemoveAt(leafs.Count - 1);
				if (leaf != root)
				{
					var parent = leaf.FirstInEdge.Source;
					// outDeg is filled by array position but read through Node.Index, so the two
					// must agree.
					if (--outDeg[parent.Index] == 0)
					{
						leafs.Add(parent);
					}
				}
				allNodes[cur++] = leaf;
			}
			// Nodes never reached, such as those outside the root's tree, leave cur short and
			// raise this exception.
			if (cur != graph.Nodes.Count)
				throw new Exception("Not all nodes found!");
			return allNodes;
		}

		/// <summary>
		///   Collects all edges that go against the tree direction and hides them for the layout.
		/// </summary>
		/// <param name="graph">the graph to work on</param>
		/// <param name="considerMultipleParents">whether nodes with multiple parents are considered</param>
		/// <param name="hierarchyToUse">hierarchy that should be taken into account</param>
		/// <returns>all edges that have to be reversed</returns>
		[NotNull]
		internal static YList<Edge> GetReverseableEdges(LayoutGraph graph, bool considerMultipleParents,
			LayoutGraphGrouping hierarchyToUse = null)
		{
			// With multi-parent handling, pseudo roots are identified while some nodes are hidden.
			// dataMap records, per node, the root it belongs to.
			IMapper<Node, Node> dataMap = null;
			LayoutGraphHider hider = null;
			if (considerMultipleParents)
			{
				hider = new LayoutGraphHider(graph);
				dataMap = Mappers.CreateMapper<Node, Node>();
				MultiParentSupport.IdentifyPseudoRoots(graph, hider, dataMap, hierarchyToUse);
			}

			// retrieve root of tree
			Node root = TreeRootHelpers.FindSelectedRoot(graph, SelectedRootDataKey);
			if (root == null)
				root = W3.TreeAlgorithms.GetRoot(graph);

			// The edges that point against the direction from the root form the base list.
			YList<Edge> reverseableEdges = TreeUtil.GetEdgesAgainstDirection(graph, root);

			if (considerMultipleParents)
			{
				// Nodes are numbered in breadth-first order from the root. After unhiding, each
				// node mapped to a pseudo root takes that root's number.
				IMapper<Node, int> breadthFirstPosInNodes = Mappers.CreateMapper<Node, int>();
				int idx = 0;
				foreach (var node in BfsLayerer.OXn1(graph, new[] { root }).SelectMany(layer => layer))
				{
					breadthFirstPosInNodes[node] = idx++;
				}

				hider.UnhideAll();

				foreach (var node in graph.Nodes)
				{
					Node root_for_node = dataMap[node];
					if (root_for_node != null && root_for_node != node)
						breadthFirstPosInNodes[node] = breadthFirstPosInNodes[root_for_node];
				}

				foreach (var edge in graph.Edges)
				{
					// An edge from a higher number to a lower one runs upward and is also
					// reversed. For example, with r=0, a=1 and b=2, the edge b→a qualifies.
					if (breadthFirstPosInNodes[edge.Source] > breadthFirstPosInNodes[edge.Target])
					{
						reverseableEdges.Add(edge);
						GraphUtil.HideEdge(graph, edge);
					}
				}
			}

			// All collected edges are hidden through GraphUtil.HideEdge before the list is
			// returned.
			foreach (var cur in reverseableEdges)
			{
				GraphUtil.HideEdge(graph, cur);
			}
			return reverseableEdges;
		}

		/// <summary>
		///   Reverses the given edges and updates the corresponding edge bends provider accordingly.
		/// </summary>
		/// <param name="graph">the graph to work on</param>
		/// <param name="reversedEdges">the list of reversed edges to work on.</param>
		private void ReverseEdges([NotNull] LayoutGraph graph, [NotNull] YList<Edge> reversedEdges)
		{
			if (reversedEdges.Count == 0)
				return;

			RemoveEdgeBendsDataProvider removeBends = RemoveEdgeBendsDataProvider.GetInstance(graph);
			for (ListCell<Edge> pLE = reversedEdges.FirstCell; pLE != null; pLE = pLE.Next)
			{
				var edge = pLE.Info;
				// The ids are read before reversing. Each one is then written to the opposite end
				// wrapped in HashableHolder, so a flipped id does not equal an id that was set on
				// that end directly. For example, source group "a" becomes target group
				// holder("a").
				var sourceGId = m_sourceGroupIdDataMap[edge];
				var targetGId = m_targetGroupIdDataMap[edge];
				graph.ReverseEdge(edge);
				// copy previous values to the other end for which the group Ids will
				// be the other way round
				if (sourceGId != null && m_targetGroupIdDataMap != null)
					m_targetGroupIdDataMap[edge] = new HashableHolder(sourceGId);
				if (targetGId != null && m_sourceGroupIdDataMap != null)
					m_sourceGroupIdDataMap[edge] = new HashableHolder(targetGId);
				// Each reversed edge is registered with the bends provider added at the start of
				// ApplyLayoutCore.
				removeBends.AddEdge(edge);
			}
		}

		/// <summary>
		///   Returns the default subtree placer that is used if no subtree placer is given by the data provider.
		/// </summary>
		/// <exception cref="ArgumentException">
		///   if the value is <c>null</c>.
		/// </exception>
		[NotNull]
		public ISubtreePlacer DefaultSubtreePlacer
		{
			get
			{
				return m_defaultSubtreePlacer;
			}
			set
			{
				// The default must not be null, because placer and assigner lookups fall back to
				// it without further checks.
				if (value == null) {
					throw new ArgumentException("Default Subtree Placer must not be null");
				}
				m_defaultSubtreePlacer = value;
			}
		}

		/// <summary>
		///   Returns the default port assigner that is used if no port assigner is given by the data provider.
		/// </summary>
		/// <exception cref="ArgumentException">
		///   if the value is <c>null</c>.
		/// </exception>
		[NotNull]
		public ITreeLayoutPortAssigner DefaultPortAssigner
		{
			get
			{
				return m_defaultPortAssigner;
			}
			set
			{
				if (value == null) {
					throw new ArgumentException("Default Port Assignment must not be null");
				}
				m_defaultPortAssigner = value;
			}
		}

		/// <summary>
		///   Determines how node labels are handled during the layout of subtrees.
		///   The default is <see cref="NodeLabelPlacement.Consider" />.
		/// </summary>
		public NodeLabelPlacement NodeLabelPlacement
		{
			get
			{
				return m_nodeLabelPlacement;
			}
			set
			{
				m_nodeLabelPlacement = value;
				// The label proxy stage is reconfigured on every change, so the stages match the
				// new setting before the next run.
				ConfigureLabelProxyStage();
			}
		}

		/// <summary>
		///   Determines how edge labels are handled during the layout of subtrees.
		///   The default is <see cref="EdgeLabelPlacement.Integrated" />.
		/// </summary>
		public EdgeLabelPlacement EdgeLabelPlacement
		{
			get
			{
				return m_edgeLabelPlacement;
			}
			set
			{
				m_edgeLabelPlacement = value;
				ConfigureLabelProxyStage();
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal bool ConsiderLabels()
		{
			return NodeLabelPlacement == NodeLabelPlacement.Consider;
		}

		/// <summary>
		///   Configures the label stage according to the current label placement settings.
		/// </summary>
		private void ConfigureLabelProxyStage()
		{
			// Passes whether edge labels are integrated and whether node labels are considered, so
			// proxies exist only for the labels the core uses.
			LabelProxyStage.Configure(LayoutStages.Get<LabelProxyStage>(), ConsiderEdgeLabelsInSubtrees(), ConsiderLabels());
		}

	    [System.Runtime.CompilerServices.SpecialName]
		internal bool ConsiderEdgeLabelsInSubtrees()
		{
			return EdgeLabelPlacement == EdgeLabelPlacement.Integrated;
		}

		/// <summary>
		///   Checks whether the given node has at least one outgoing edge that is marked as critical.
		/// </summary>
		internal static bool HasCriticalOutEdge(Node node, LayoutGraph graph)
		{
			// Without critical edge data, no node has a critical out-edge.
			IMapper<Edge, double> criticalEdges = graph.Context.GetItemData<double>(CriticalEdgeDataKey);
			if (criticalEdges == null)
			{
				return false;
			}
			foreach (Edge edge in node.OutEdges)
			{
				if (criticalEdges[edge] > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		///   Returns the outgoing edge of the given node with the highest critical priority or <code>null</code> if none exists.
		/// </summary>
		internal static Edge GetCriticalOutEdge(Node node, LayoutGraph graph)
		{
			IMapper<Edge, double> criticalEdges = graph.Context.GetItemData<double>(CriticalEdgeDataKey);
			if (criticalEdges == null)
			{
				return null;
			}
			// Keeps the first edge with the highest positive value. For example, values 0, 2, 2, 1
			// select the second edge.
			Edge critical = null;
			foreach (Edge edge in node.OutEdges)
			{
				if (criticalEdges[edge] > 0)
				{
					if (critical == null || criticalEdges[edge] > criticalEdges[critical])
					{
						critical = edge;
					}
				}
			}
			return critical;
		}

	    /// <summary>
	    ///   Determines whether multi-parent edges should be treated separately.
	    ///   The default is <code>false</code>.
	    /// </summary>
	    public bool AllowMultiParent
		{
			get
			{
				return m_allowMultiParent;
			}
			set
			{
				// The flag is copied to the tree reduction stage when one is present, so that
				// stage and the core agree on multi-parent handling.
				var trs = LayoutStages.Get<TreeReductionStage>();
				if (trs != null) {
					trs.AllowMultiParent = value;
				}
				m_allowMultiParent = value;
			}
		}

		/// <summary>
		///   Group layout that keeps the content of the groups and leaves the inter-edges untouched.
		/// </summary>
		private sealed class ContentFixingGroupLayout : RecursiveGroupLayout
		{
			/// <summary>
			/// Lays out the group contents with FixContentLayout, so the tree placement stays where
			/// it is and only group bounds are computed.
			/// </summary>
			public ContentFixingGroupLayout(ILayoutAlgorithm coreLayout) : base(coreLayout, null)
			{
			}

			/// <summary>
			/// Left empty, so edges between groups keep the routes the tree layout gave them.
			/// </summary>
			protected override void RouteInterEdges(LayoutGraph graph, IEnumerable<Edge> interEdges)
			{
			}
		}

		/// <summary>
		///   Calculates group bounds that include the label proxies of nodes and edges.
		/// </summary>
		private sealed class TreeGroupBoundsCalculator : GroupBoundsCalculator
		{
			private readonly TreeLayout m_treeLayout;

			public TreeGroupBoundsCalculator(TreeLayout treeLayout)
			{
				m_treeLayout = treeLayout;
			}

			public override RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
			{
				// Starts from the bounds of all nodes and edges in the group's content, then adds
				// the label proxies, the padding and the minimum size.
				var bounds = new MutableRectangle(graph.GetBounds(graph.Nodes, graph.Edges, false, false, true));
				if (m_treeLayout.ConsiderLabels())
				{
					IMapper<Node, LabelProxy[]> nodeLabels = graph.Context.GetItemData<LabelProxy[]>(LabelProxyStage.NodeLabelProxiesDataKey);
					if (nodeLabels != null)
					{
						foreach (Node node in graph.Nodes)
						{
							LabelProxy[] proxies = nodeLabels[node];
							if (proxies != null)
							{
								for (int i = 0; i < proxies.Length; i++)
								{
									LabelProxy proxy = proxies[i];
									if (proxy.Box.Width > 0 && proxy.Box.Height > 0)
									{
										// Group node proxies are still relative to the node
										// center, so they are made absolute here; other nodes were
										// handled by TranslateNodeLabelProxies.
										if (m_treeLayout.m_groupHierarchy.IsGroupNode(node))
										{
											NodeLayout layout = node.Layout;
											proxy.SetLocation(proxy.GetX() + layout.X + layout.Width * 0.5, proxy.GetY() + layout.Y + layout.Height * 0.5);
										}
										RectangleExtensions.Add(bounds, proxy.GetX(), proxy.GetY());
										RectangleExtensions.Add(bounds, proxy.GetX() + proxy.Width, proxy.GetY() + proxy.Height);
									}
								}
							}
						}
					}
				}
				if (m_treeLayout.ConsiderEdgeLabelsInSubtrees())
				{
					IMapper<Edge, LabelProxy[]> edgeLabels = graph.Context.GetItemData<LabelProxy[]>(LabelProxyStage.EdgeLabelProxiesDataKey);
					if (edgeLabels != null)
					{
						// Edge label proxies are in oriented coordinates. Each case maps the label
						// center back into layout coordinates for the current orientation and
						// mirroring. For example, unmirrored left-to-right maps (cx, cy) to (-cy,
						// cx).
						bool mirrored = IsMirrored(graph);
						LayoutOrientation orientation = GetOrientation(graph);
						foreach (Edge edge in graph.Edges)
						{
							LabelProxy[] proxies = edgeLabels[edge];
							if (proxies != null)
							{
								for (int i = 0; i < proxies.Length; i++)
								{
									LabelProxy proxy = proxies[i];
									if (proxy.Box.Width > 0 && proxy.Box.Height > 0)
									{
										double hw = proxy.Width * 0.5;
										double hh = proxy.Height * 0.5;
										double cx = proxy.GetX() + hw;
										double cy = proxy.GetY() + hh;
										if (mirrored)
										{
											switch (orientation)
											{
												case LayoutOrientation.TopToBottom:
													RectangleExtensions.Add(bounds, -cx - hw, cy - hh);
													RectangleExtensions.Add(bounds, -cx + hw, cy + hh);
													break;
												case LayoutOrientation.BottomToTop:
													RectangleExtensions.Add(bounds, cx - hw, -cy - hh);
													RectangleExtensions.Add(bounds, cx + hw, -cy + hh);
													break;
												case LayoutOrientation.LeftToRight:
													RectangleExtensions.Add(bounds, cy - hh, cx - hw);
													RectangleExtensions.Add(bounds, cy + hh, cx + hw);
													break;
												case LayoutOrientation.RightToLeft:
													RectangleExtensions.Add(bounds, -cy - hh, -cx - hw);
													RectangleExtensions.Add(bounds, -cy + hh, -cx + hw);
													break;
											}
										}
										else
										{
											switch (orientation)
											{
												case LayoutOrientation.TopToBottom:
													RectangleExtensions.Add(bounds, cx - hw, cy - hh);
													RectangleExtensions.Add(bounds, cx + hw, cy + hh);
													break;
												case LayoutOrientation.BottomToTop:
													RectangleExtensions.Add(bounds, -cx - hw, -cy - hh);
													RectangleExtensions.Add(bounds, -cx + hw, -cy + hh);
													break;
												case LayoutOrientation.LeftToRight:
													RectangleExtensions.Add(bounds, -cy - hh, cx - hw);
													RectangleExtensions.Add(bounds, -cy + hh, cx + hw);
													break;
												case LayoutOrientation.RightToLeft:
													RectangleExtensions.Add(bounds, cy - hh, -cx - hw);
													RectangleExtensions.Add(bounds, cy + hh, -cx + hw);
													break;
											}
										}
									}
								}
							}
						}
					}
				}

				// The minimum size grows the bounds evenly on both sides. For example, a width of
				// 40 with a minimum of 60 moves x left by 10.
				RectD result = AddPadding(graph, groupNode, bounds.ToRectD());
				IMapper<Node, SizeD?> minimumSizes = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey);
				if (minimumSizes != null)
				{
					SizeD? minimumSize = minimumSizes[groupNode];
					if (minimumSize.HasValue)
					{
						double minWidth = minimumSize.Value.Width;
						double minHeight = minimumSize.Value.Height;
						double x = result.X;
						double y = result.Y;
						double width = result.Width;
						double height = result.Height;
						if (width < minWidth)
						{
							double delta = 0.5 * (minWidth - width);
							x -= delta;
							width = minWidth;
						}
						if (height < minHeight)
						{
							double delta = 0.5 * (minHeight - height);
							y -= delta;
							height = minHeight;
						}
						if (width != result.Width || height != result.Height)
						{
							result = new RectD(x, y, width, height);
						}
					}
				}
				return result;
			}

			internal LayoutOrientation GetOrientation(LayoutGraph graph)
			{
				// Falls back to top-to-bottom when no orientation stage is registered.
				return graph.Context.GetData<OrientationStage>(TreeLayout.OrientationStageDataKey)?.Orientation ?? LayoutOrientation.TopToBottom;
			}

			internal bool IsMirrored(LayoutGraph graph)
			{
				OrientationStage orientationStage = graph.Context.GetData<OrientationStage>(TreeLayout.OrientationStageDataKey);
				return orientationStage != null && orientationStage.IsMirrored(orientationStage.Orientation);
			}
		}

		/// <summary>
		///   The shape of a subtree described by four border lines.
		/// </summary>
		public sealed class SubtreeShape
		{
			/// <summary>
			/// The node's own box merged with its children's core boxes. It is separate from the
			/// border lines, which also include connectors and labels.
			/// </summary>
			private readonly CoreBox m_coreBox;
			private readonly ExtendedBox m_extendedBox;
			/// <summary>
			/// Indices 0 to 3 hold the top, right, bottom and left lines, as the constructor sets
			/// them. Top and bottom run along x with y values; right and left run along y with x
			/// values.
			/// </summary>
			private BorderLine[] m_borderLines;
			/// <summary>
			/// The offset a parent applied to this shape, as explained in LayoutTree.
			/// </summary>
			internal double DX;
			internal double DY;
			internal double originX;
			internal double originY;
			/// <summary>
			/// Connector bend points stored relative to the origin, so they follow every Move.
			/// </summary>
			private IList<PointD> m_targetPoints;
			private double m_connectorX;
			private double m_connectorY;
			private readonly Node m_root;
			private readonly NodeLayout m_nodeLayout;

			internal SubtreeShape(Node rootNode, NodeLayout nl)
			{
				// For a node at (10,20) with size 30x40, the top line spans x 10..40 at y 20, the
				// bottom line lies at y 60, the right line spans y 20..60 at x 40, and the left
				// line lies at x 10.
				m_borderLines = new BorderLine[4];
				m_root = rootNode;
				m_nodeLayout = nl;
				originX = nl.X;
				originY = nl.Y;
				double width = nl.Width;
				// A zero or negative width becomes 1, centered on the old position. For example, a
				// zero-width node at x 10 spans 9.5..10.5.
				if (width <= 0)
				{
					width = 1;
					originX -= 0.5;
				}
				double height = nl.Height;
				if (height <= 0)
				{
					height = 1;
					originY -= 0.5;
				}
				m_borderLines[0] = new BorderLine(0, width, 0);
				m_borderLines[0].AddPositionOffset(originX);
				m_borderLines[0].AddValueOffset(originY);
				m_borderLines[2] = new BorderLine(0, width, 0);
				m_borderLines[2].AddPositionOffset(originX);
				m_borderLines[2].AddValueOffset(originY + height);
				m_borderLines[1] = new BorderLine(0, height, 0);
				m_borderLines[1].AddPositionOffset(originY);
				m_borderLines[1].AddValueOffset(originX + width);
				m_borderLines[3] = new BorderLine(0, height, 0);
				m_borderLines[3].AddPositionOffset(originY);
				m_borderLines[3].AddValueOffset(originX);
				// The connector sits at the target port of the incoming edge, measured from the
				// origin. A root without an incoming edge uses the origin itself.
				if (rootNode.InDegree > 0)
				{
					PointD portOffset = rootNode.FirstInEdge.TargetPortOffset;
					m_connectorX = portOffset.X + width * 0.5;
					m_connectorY = portOffset.Y + height * 0.5;
				}
				else
				{
					m_connectorX = 0;
					m_connectorY = 0;
				}
				ConnectorDirection = SubtreeConnectorDirection.Up;
				m_coreBox = new CoreBox(nl);
				m_extendedBox = new ExtendedBox(nl);
			}

			[NotNull]
			public RectD CoreBounds
			{
				get { return new RectD(m_nodeLayout.X, m_nodeLayout.Y, m_nodeLayout.Width, m_nodeLayout.Height); }
			}

			[NotNull]
			public RectD Bounds
			{
				get
				{
					// Built from the extremes of all four border lines, so it covers connectors
					// and labels as well as the node.
					double minX = MinX;
					double minY = MinY;
					return new RectD(minX, minY, MaxX - minX, MaxY - minY);
				}
			}

			internal CoreBox GetCoreBox()
			{
				return m_coreBox;
			}

			internal ExtendedBox GetExtendedBox()
			{
				return m_extendedBox;
			}

			public double ConnectorX
			{
				get
				{
					// The last target point, when there is one, is where the parent edge attaches.
					if (m_targetPoints == null)
					{
						return m_connectorX + originX;
					}
					return m_targetPoints[m_targetPoints.Count - 1].X + originX;
				}
			}

			public double ConnectorY
			{
				get
				{
					if (m_targetPoints == null)
					{
						return m_connectorY + originY;
					}
					return m_targetPoints[m_targetPoints.Count - 1].Y + originY;
				}
			}

			public void UpdateConnectorShape()
			{
				// Adds the path from the connector through all target points to the border lines,
				// so the connector takes up space.
				if (m_targetPoints != null)
				{
					double x = m_connectorX + originX;
					double y = m_connectorY + originY;
					for (int i = 0; i < m_targetPoints.Count; i++)
					{
						PointD point = m_targetPoints[i];
						AddLineSegment(x, y, point.X + originX, point.Y + originY);
						x = point.X + originX;
						y = point.Y + originY;
					}
				}
			}

			public void AddTargetPoint(double x, double y)
			{
				if (m_targetPoints == null)
				{
					m_targetPoints = new List<PointD>(8);
				}
				// Stored relative to the current origin.
				m_targetPoints.Add(new PointD(x - originX, y - originY));
			}

			public void AddEdgeSegments([NotNull] LayoutGraph graph, [NotNull] Edge edge)
			{
				// Adds the edge's full route, from source port through every bend to the target
				// port.
				PointD source = edge.SourcePortLocation;
				double x = source.X;
				double y = source.Y;
				foreach (Bend bend in edge.Bends)
				{
					AddLineSegment(x, y, bend.X, bend.Y);
					x = bend.X;
					y = bend.Y;
				}
				PointD target = edge.TargetPortLocation;
				AddLineSegment(x, y, target.X, target.Y);
			}

			internal bool Marked { get; set; }

			public void AppendTargetPoints([NotNull] Edge edge)
			{
				if (m_targetPoints != null)
				{
					// Converts each target point to absolute coordinates while walking from last
					// to first.
					for (int i = m_targetPoints.Count - 1; i >= 0; i--)
					{
						PointD point = m_targetPoints[i];
						double y = point.Y + originY;
						edge.InsertBend(point.X + originX, y, null, RelativePosition.After);
					}
				}
			}

			public SubtreeConnectorDirection ConnectorDirection { get; private set; }

			public void AddLineSegment(double x1, double y1, double x2, double y2)
			{
				double minX = x1 < x2 ? x1 : x2;
				double maxX = x1 < x2 ? x2 : x1;
				double yAtMinX = x1 < x2 ? y1 : y2;
				double yAtMaxX = x1 < x2 ? y2 : y1;
				double minY = y1 < y2 ? y1 : y2;
				double maxY = y1 < y2 ? y2 : y1;
				double xAtMinY = y1 < y2 ? x1 : x2;
				double xAtMaxY = y1 < y2 ? x2 : x1;
				// Segments spanning more than 1 in both axes are merged as sloped lines. Segments
				// that are nearly horizontal or nearly vertical set ranges, widened by 0.5 on the
				// thin axis. For example, (0,0)-(10,0.5) sets the top line over x 0..10 at y 0 and
				// the right line over y -0.5..1.0 at x 10.
				if (Math.Abs(x1 - x2) > 1)
				{
					if (Math.Abs(y1 - y2) > 1)
					{
						m_borderLines[0].MergeWithMin(new BorderLine(minX, maxX, yAtMinX, yAtMaxX));
						m_borderLines[1].MergeWithMax(new BorderLine(minY, maxY, xAtMinY, xAtMaxY));
						m_borderLines[2].MergeWithMax(new BorderLine(minX, maxX, yAtMinX, yAtMaxX));
						m_borderLines[3].MergeWithMin(new BorderLine(minY, maxY, xAtMinY, xAtMaxY));
						return;
					}
					m_borderLines[0].SetMinValue(minX, maxX, minY);
					m_borderLines[1].SetMaxValue(minY - 0.5, maxY + 0.5, maxX);
					m_borderLines[2].SetMaxValue(minX, maxX, maxY);
					m_borderLines[3].SetMinValue(minY - 0.5, maxY + 0.5, minX);
					return;
				}
				if (Math.Abs(y1 - y2) > 1)
				{
					m_borderLines[0].SetMinValue(minX - 0.5, maxX + 0.5, minY);
					m_borderLines[1].SetMaxValue(minY, maxY, maxX);
					m_borderLines[2].SetMaxValue(minX - 0.5, maxX + 0.5, maxY);
					m_borderLines[3].SetMinValue(minY, maxY, minX);
					return;
				}
				m_borderLines[0].SetMinValue(minX - 0.5, maxX + 0.5, minY);
				m_borderLines[1].SetMaxValue(minY - 0.5, maxY + 0.5, maxX);
				m_borderLines[2].SetMaxValue(minX - 0.5, maxX + 0.5, maxY);
				m_borderLines[3].SetMinValue(minY - 0.5, maxY + 0.5, minX);
			}

			public void AddBoundsToShape(RectD bounds)
			{
				BorderLine top = GetBorderLine(Side.Top);
				BorderLine right = GetBorderLine(Side.Right);
				BorderLine bottom = GetBorderLine(Side.Bottom);
				BorderLine left = GetBorderLine(Side.Left);
				// Width and height are raised to at least 0.01, so a degenerate rectangle still
				// enters all four lines.
				double width = Math.Max(bounds.Width, 0.01);
				double height = Math.Max(bounds.Height, 0.01);
				if (width > 0)
				{
					top.SetMinValue(bounds.X, bounds.X + width, bounds.Y);
					bottom.SetMaxValue(bounds.X, bounds.X + width, bounds.Y + height);
				}
				if (height > 0)
				{
					right.SetMaxValue(bounds.Y, bounds.Y + height, bounds.X + width);
					left.SetMinValue(bounds.Y, bounds.Y + height, bounds.X);
				}
			}

			internal void AddOrientedRectangle(OrientedRectangle rectangle)
			{
				if (IsAxisParallel(rectangle))
				{
					RectD bounds = rectangle.Bounds;
					AddBoundsToShape(bounds);
					return;
				}
				PointD[] corners = RectangleGeometry.GetCorners(rectangle);
				for (int i = 0; i < corners.Length; i++)
				{
					PointD p1 = corners[i];
					PointD p2 = corners[(i + 1) % corners.Length];
					AddLineSegment(p1.X, p1.Y, p2.X, p2.Y);
				}
			}

			private static bool IsAxisParallel(OrientedRectangle rectangle)
			{
				// A rectangle is axis-parallel when either component of its up vector is near 0.
				// Such a rectangle is added as plain bounds; otherwise its four edges are added as
				// segments.
				return Math.Abs(rectangle.UpX) < 0.0001 || Math.Abs(rectangle.UpY) < 0.0001;
			}

			public void MergeWith([NotNull] SubtreeShape other)
			{
				// The top and left lines keep the minimum and the right and bottom lines the
				// maximum, so the merged shape covers both subtrees.
				m_borderLines[0].MergeWithMin(other.m_borderLines[0]);
				m_borderLines[1].MergeWithMax(other.m_borderLines[1]);
				m_borderLines[2].MergeWithMax(other.m_borderLines[2]);
				m_borderLines[3].MergeWithMin(other.m_borderLines[3]);
				m_coreBox.MergeWith(other.GetCoreBox());
			}

			public double MinX
			{
				// The leftmost x is the smallest of the start positions of top and bottom and the
				// value of the left line. MinY, MaxX and MaxY follow the same pattern.
				get { return Math.Min(m_borderLines[0].MinPosition, Math.Min(m_borderLines[2].MinPosition, m_borderLines[3].MinValue)); }
			}

			public double MinY
			{
				get { return Math.Min(m_borderLines[0].MinValue, Math.Min(m_borderLines[1].MinPosition, m_borderLines[3].MinPosition)); }
			}

			public double MaxX
			{
				get { return Math.Max(m_borderLines[0].MaxPosition, Math.Max(m_borderLines[2].MaxPosition, m_borderLines[1].MaxValue)); }
			}

			public double MaxY
			{
				get { return Math.Max(m_borderLines[1].MaxPosition, Math.Max(m_borderLines[2].MaxValue, m_borderLines[3].MaxPosition)); }
			}

			[NotNull]
			public BorderLine GetBorderLine(Side side)
			{
				return m_borderLines[(int)side];
			}

			public void Move(double dx, double dy)
			{
				// Top and bottom move their positions by dx and values by dy; right and left do
				// the reverse. The node layout moves too.
				m_borderLines[0].AddPositionOffset(dx);
				m_borderLines[0].AddValueOffset(dy);
				m_borderLines[1].AddPositionOffset(dy);
				m_borderLines[1].AddValueOffset(dx);
				m_borderLines[2].AddPositionOffset(dx);
				m_borderLines[2].AddValueOffset(dy);
				m_borderLines[3].AddPositionOffset(dy);
				m_borderLines[3].AddValueOffset(dx);
				originX += dx;
				originY += dy;
				m_coreBox.Move(dx, dy);
				m_extendedBox.Move(dx, dy);
				m_nodeLayout.SetLocation(m_nodeLayout.X + dx, m_nodeLayout.Y + dy);
			}

			public double OriginX
			{
				get { return originX; }
			}

			public double OriginY
			{
				get { return originY; }
			}

			[NotNull]
			internal SubtreeShape CreateTransformedCopy([NotNull] MatrixMath.Matrix matrix)
			{
				// The copy starts from an empty layout. CopyTransformed then overwrites its size,
				// origin, boxes, connector and lines.
				SubtreeShape copy = new SubtreeShape(m_root, new NodeLayout(0, 0, 0, 0));
				copy.ConnectorDirection = ConnectorDirection;
				CopyTransformed(copy, matrix);
				return copy;
			}

			[NotNull]
			public SubtreeShape CreateCopy(SubtreeTransform transform = SubtreeTransform.None)
			{
				SubtreeShape copy = new SubtreeShape(m_root, new NodeLayout(0, 0, 0, 0));
				copy.ConnectorDirection = ConnectorDirection;
				CopyTransformed(copy, MatrixMath.Matrix.FromTransform(transform));
				return copy;
			}

			internal void CopyTransformed([NotNull] SubtreeShape toShape, [NotNull] MatrixMath.Matrix modificationMatrix)
			{
				// Size, origin, boxes, connector and target points are multiplied by the matrix.
				// Each border line is copied with flips that depend on the matrix.
				MatrixMath.Vector size = MatrixMath.Vector.Create(m_nodeLayout.Width, m_nodeLayout.Height).Multiply(modificationMatrix);
				toShape.m_nodeLayout.SetSize(size.Get(0), size.Get(1));
				MatrixMath.Vector origin = MatrixMath.Vector.Create(originX, originY).Multiply(modificationMatrix);
				toShape.originX = origin.Get(0);
				toShape.originY = origin.Get(1);
				toShape.m_nodeLayout.SetLocation(origin.Get(0), origin.Get(1));
				toShape.GetCoreBox().SetTransformed(modificationMatrix, GetCoreBox());
				toShape.GetExtendedBox().SetTransformed(modificationMatrix, GetExtendedBox());
				MatrixMath.Vector connector = MatrixMath.Vector.Create(m_connectorX, m_connectorY).Multiply(modificationMatrix);
				toShape.m_connectorX = connector.Get(0);
				toShape.m_connectorY = connector.Get(1);
				BorderLine[] borderLines = new BorderLine[4];
				for (int i = 0; i < m_borderLines.Length; i++)
				{
					BorderLine line = m_borderLines[i];
					MatrixMath.Matrix transposed = modificationMatrix.Transposed();
					BorderLine copy;
					// A line's position and value axes are reversed when the matching row of the
					// transposed matrix sums to less than 0. Top and bottom use the rows in the
					// opposite order from right and left.
					if (i == 0 || i == 2)
					{
						MatrixMath.Vector row0 = transposed.GetRow(0);
						MatrixMath.Vector row1 = transposed.GetRow(1);
						copy = line.CreateCopy(row1.Sum() < 0, row0.Sum() < 0);
					}
					else
					{
						MatrixMath.Vector row0 = transposed.GetRow(0);
						MatrixMath.Vector row1 = transposed.GetRow(1);
						copy = line.CreateCopy(row0.Sum() < 0, row1.Sum() < 0);
					}
					// The side index is turned into a direction, transformed and turned back into
					// an index, so each line is stored under the side it faces after the
					// transform.
					int targetIndex = MatrixMath.Vector.FromDirection((ParentConnectorDirection)i).Multiply(modificationMatrix).ToSideIndex();
					borderLines[targetIndex] = copy;
				}
				toShape.m_borderLines = borderLines;
				if (m_targetPoints != null)
				{
					IList<PointD> targetPoints = new List<PointD>();
					foreach (PointD point in m_targetPoints)
					{
						MatrixMath.Vector transformed = MatrixMath.Vector.FromPoint(point).Multiply(modificationMatrix);
						targetPoints.Add(new PointD(transformed.Get(0), transformed.Get(1)));
					}
					toShape.m_targetPoints = targetPoints;
				}
			}

			internal Node GetRoot()
			{
				return m_root;
			}

			public override string ToString()
			{
				IList<BorderLine> borderLines = m_borderLines == null ? null : new List<BorderLine>(m_borderLines);
				string borderLinesText = borderLines == null ? null : borderLines.ToString();
				return "SubtreeShape{x=" + originX.ToString() + ", y=" + originY.ToString() + ", dx=" + DX.ToString() +
					", dy=" + DY.ToString() + ", borderLines=" + borderLinesText + "}";
			}

			internal sealed class CoreBox
			{
				private double m_minX;
				private double m_maxX;
				private double m_minY;
				private double m_maxY;

				internal CoreBox(NodeLayout layout) : this(layout.X, layout.X + layout.Width, layout.Y, layout.Y + layout.Height)
				{
				}

				internal CoreBox(double minX, double maxX, double minY, double maxY)
				{
					m_minX = minX;
					m_maxX = maxX;
					m_minY = minY;
					m_maxY = maxY;
				}

				internal double MinX { get { return m_minX; } }

				internal double MaxX { get { return m_maxX; } }

				internal double MinY { get { return m_minY; } }

				internal double MaxY { get { return m_maxY; } }

				internal double CenterX { get { return (m_minX + m_maxX) * 0.5; } }

				internal double CenterY { get { return (m_minY + m_maxY) * 0.5; } }

				public double Width
				{
					get { return m_maxX - m_minX; }
				}

				public double Height
				{
					get { return m_maxY - m_minY; }
				}

				internal void SetTransformed(MatrixMath.Matrix matrix, CoreBox source)
				{
					// The corners are transformed, then minima and maxima are taken again. For
					// example, mirroring x turns the range 0..10 into -10..0.
					MatrixMath.Vector min = MatrixMath.Vector.Create(source.m_minX, source.m_minY).Multiply(matrix);
					double x1 = min.Get(0);
					double y1 = min.Get(1);
					MatrixMath.Vector max = MatrixMath.Vector.Create(source.m_maxX, source.m_maxY).Multiply(matrix);
					double x2 = max.Get(0);
					double y2 = max.Get(1);
					m_minX = Math.Min(x1, x2);
					m_minY = Math.Min(y1, y2);
					m_maxX = Math.Max(x1, x2);
					m_maxY = Math.Max(y1, y2);
				}

				internal void Move(double dx, double dy)
				{
					m_minX += dx;
					m_maxX += dx;
					m_minY += dy;
					m_maxY += dy;
				}

				internal void MergeWith(CoreBox other)
				{
					Merge(other.MinX, other.MaxX, other.MinY, other.MaxY);
				}

				internal void Merge(double minX, double maxX, double minY, double maxY)
				{
					m_minX = Math.Min(m_minX, minX);
					m_maxX = Math.Max(m_maxX, maxX);
					m_minY = Math.Min(m_minY, minY);
					m_maxY = Math.Max(m_maxY, maxY);
				}
			}

			internal sealed class ExtendedBox
			{
				/// <summary>
				/// Same arithmetic as CoreBox, but with public setters and Set, so placers can
				/// replace its extent directly.
				/// </summary>
				internal ExtendedBox(NodeLayout layout) : this(layout.X, layout.X + layout.Width, layout.Y, layout.Y + layout.Height)
				{
				}

				internal ExtendedBox(double minX, double maxX, double minY, double maxY)
				{
					MinX = minX;
					MaxX = maxX;
					MinY = minY;
					MaxY = maxY;
				}

				public double MinX { get; private set; }

				public double MinY { get; private set; }

				public double MaxX { get; private set; }

				public double MaxY { get; private set; }

				internal double CenterX { get { return (MinX + MaxX) * 0.5; } }

				internal double CenterY { get { return (MinY + MaxY) * 0.5; } }

				public void Set(double minX, double maxX, double minY, double maxY)
				{
					MinX = minX;
					MaxX = maxX;
					MinY = minY;
					MaxY = maxY;
				}

				public void Move(double dx, double dy)
				{
					MinX = MinX + dx;
					MaxX = MaxX + dx;
					MinY = MinY + dy;
					MaxY = MaxY + dy;
				}

				public void SetTransformed(MatrixMath.Matrix matrix, ExtendedBox source)
				{
					MatrixMath.Vector min = MatrixMath.Vector.Create(source.MinX, source.MinY).Multiply(matrix);
					double x1 = min.Get(0);
					double y1 = min.Get(1);
					MatrixMath.Vector max = MatrixMath.Vector.Create(source.MaxX, source.MaxY).Multiply(matrix);
					double x2 = max.Get(0);
					double y2 = max.Get(1);
					MinX = Math.Min(x1, x2);
					MinY = Math.Min(y1, y2);
					MaxX = Math.Max(x1, x2);
					MaxY = Math.Max(y1, y2);
				}

				public double Width
				{
					get { return MaxX - MinX; }
				}

				public double Height
				{
					get { return MaxY - MinY; }
				}

				public void Merge(double minX, double maxX, double minY, double maxY)
				{
					MinX = Math.Min(MinX, minX);
					MaxX = Math.Max(MaxX, maxX);
					MinY = Math.Min(MinY, minY);
					MaxY = Math.Max(MaxY, maxY);
				}
			}

			/// <summary>Set when a placer gives the connection to the parent its own target points.</summary>
			internal bool HasCustomParentConnectorCoords { get; private set; }

			internal void SetCustomParentConnectorCoords(bool value) => HasCustomParentConnectorCoords = value;

			/// <summary>Whether the connection to the parent is the plain root edge, without target points of its own.</summary>
			internal bool IsRootEdgeSubtree() => m_targetPoints == null || m_targetPoints.Count == 0;
		}

		/// <summary>
		///   Wraps a group id so that it is treated as a distinct id after an edge was reversed.
		/// </summary>
		private class HashableHolder
		{
			private readonly object m_value;

			public HashableHolder(object value)
			{
				m_value = value;
			}

			public override bool Equals(object obj)
			{
				// Equal only to another holder whose wrapped value is equal, or when both wrapped
				// values are null. A raw id never equals a holder.
				if (this == obj)
				{
					return true;
				}
				if (obj == null || GetType() != obj.GetType())
				{
					return false;
				}
				HashableHolder other = (HashableHolder)obj;
				if (m_value != null ? !m_value.Equals(other.m_value) : other.m_value != null)
				{
					return false;
				}
				return true;
			}

			public override int GetHashCode()
			{
				// Matches Equals: a null wrapped value hashes to 0, and other values use their own
				// hash.
				if (m_value == null)
				{
					return 0;
				}
				return m_value.GetHashCode();
			}
		}

		/// <summary>
		/// The tree's root and depths, computed once per layout by the first bus-style level
		/// aligned placer that needs them.
		/// </summary>
		internal W3.LevelAlignedSubtreePlacerImpl.SubtreeDepthInfo cBn;
	}
}
