using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Router.Polyline;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
  /// <summary>
  /// Layout specific data for convenient configuration of <see cref="TreeLayout"/>.
  /// </summary>
  /// <seealso cref="ILayoutConfigurator.CreateLayoutData{TNode,TEdge,TNodeLabel,TEdgeLabel}()"/>
  /// <seealso cref="ILayoutConfigurator.CreateLayoutData()"/>
  public sealed class TreeLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// Fields stay null until a getter is first read, so the registration step can tell mappings
    /// the caller never touched from ones that were opened.
    /// </summary>
    private ItemMapping<TNode, ISubtreePlacer> mSubtreePlacers;
    private ItemMapping<TNode, ITreeLayoutPortAssigner> mPortAssigners;
    private ChildOrderData<TNode, TEdge> mChildOrder;
    private ItemMapping<TNode, InsetsD?> mNodeMargins;
    private ItemMapping<TNode, object> mNodeTypes;
    private ItemCollection<TNode> mAssistantNodes;
    private ItemCollection<TNode> mSingleSplitSubtreePlacerPrimaryNodes;
    private ItemCollection<TNode> mLeftRightSubtreePlacerLeftNodes;
    private ItemMapping<TNode, int> mMultiLayerSubtreePlacerLayerIndices;
    private ItemMapping<TNode, MultiParentDescriptor> mMultiParentDescriptors;
    private ItemCollection<TNode> mTreeRoot;
    private ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> mEdgeLabelPreferredPlacements;
    /// <summary>
    /// Unlike the other settings this one has no lazy default; it is null unless assigned and is
    /// passed on as it is.
    /// </summary>
    private IMapper<TNode, object> mCompactSubtreePlacerStrategyMementos;
    private ItemMapping<TEdge, double> mCriticalEdgePriorities;
    private ItemCollection<TEdge> mNonTreeEdges;
    private ItemMapping<TEdge, EdgeBundleDescriptor> mEdgeBundleDescriptors;
    private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> mPortData;

    /// <summary>
    /// <see cref="ISubtreePlacer"/> instances which replace the <see cref="DefaultSubtreePlacer"/> instance
    /// of selected nodes. This mapping is empty by default.
    /// </summary>
    /// <seealso cref="TreeLayout.SubtreePlacerDataKey"/>
    [NotNull]
    public ItemMapping<TNode, ISubtreePlacer> SubtreePlacers
    {
      // The first read creates an empty mapping with a null default and stores it, so later reads
      // return the same instance and additions made through it are kept.
      get { return mSubtreePlacers ?? (mSubtreePlacers = new ItemMapping<TNode, ISubtreePlacer>(null)); }
      set { mSubtreePlacers = value; }
    }

    /// <summary>
    /// An <see cref="ITreeLayoutPortAssigner"/> which replaces the one specified by the layout
    /// instance. This mapping is empty by default. 
    /// </summary>
    /// <seealso cref="TreeLayoutPortAssigner"/>
    /// <seealso cref="TreeLayout.PortAssignerDataKey"/>
    [NotNull]
    public ItemMapping<TNode, ITreeLayoutPortAssigner> PortAssigners
    {
      get { return mPortAssigners ?? (mPortAssigners = new ItemMapping<TNode, ITreeLayoutPortAssigner>(null)); }
      set { mPortAssigners = value; }
    }

    /// <summary>
    /// Configuration data for the order of children of all parent nodes in the layout graph. 
    /// 
    /// See <see cref="ChildOrderData{TNode,TEdge}"/> for a detailed explanation of the supported modes.
    /// 
    /// By default, the <b>order</b> mode is enabled.
    /// </summary>
    /// <seealso cref="TreeLayout.OutEdgeComparisonDataKey"/>
    [NotNull]
    public ChildOrderData<TNode, TEdge> ChildOrder
    {
      // Reading this getter always creates the order data, and the registration step reads it
      // through the property, so child order data is always passed on.
      get { return mChildOrder ?? (mChildOrder = new ChildOrderData<TNode, TEdge>()); }
      set { mChildOrder = value; }
    }

    /// <summary>
    /// Organizes separate identifiers for nodes with different geometric bounds.
    /// <p>
    /// This specification is used by subtree placer implementations to arrange
    /// nodes with equal identifiers. 
    /// </p>
    /// <p>
    /// A <see langword="null"/> identifier is used to arrange nodes that rarely interfere with other nodes, e.g. small
    /// decorations. Thus, nodes which have a <see langword="null"/> identifier are arranged as compactly as possible. 
    /// </p>
    /// <p>
    /// If a node has no identifier, it will be arranged with all other nodes without a defined identifier.
    /// </p>
    /// </summary>
    /// <seealso cref="LayoutKeys.NodeTypeDataKey"/>
    [NotNull]
    public ItemMapping<TNode, object> NodeTypes
    {
      get
      {
        // Same lazy creation as the other getters, written out in full; a null identifier is also
        // the mapping default, which groups unmapped nodes with the ones mapped to null.
        if (mNodeTypes == null)
        {
          mNodeTypes = new ItemMapping<TNode, object>(null);
        }
        return mNodeTypes;
      }
      set { mNodeTypes = value; }
    }

    /// <summary>
    /// A mapping from node to margins. The margins apply to all sides. They are added to the node's bounds whenever
    /// overlap checking is done or whenever sufficient distance between two nodes is asserted.
    /// </summary>
    /// <seealso cref="LayoutKeys.NodeMarginDataKey"/>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      // Nullable insets let a node be left without margins; the mapping default is null rather
      // than zero insets.
      get { return mNodeMargins ?? (mNodeMargins = new ItemMapping<TNode, InsetsD?>(null)); }
      set { mNodeMargins = value; }
    }


    /// <summary>
    /// Identifies assistant nodes if Assistant Nodes placing style should be used for subtree placement.
    /// </summary>
    /// <seealso cref="AssistantSubtreePlacer.AssistantNodeDataKey"/>
    [NotNull]
    public ItemCollection<TNode> AssistantNodes
    {
      get { return mAssistantNodes ?? (mAssistantNodes = new ItemCollection<TNode>()); }
      set { mAssistantNodes = value; }
    }

    /// <summary>
    /// Identifies primary nodes if <see cref="SingleSplitSubtreePlacer"/> should be used for subtree placement.
    /// </summary>
    /// <seealso cref="SingleSplitSubtreePlacer.PrimaryNodesDataKey"/>
    [NotNull]
    public ItemCollection<TNode> SingleSplitSubtreePlacerPrimaryNodes
    {
      get
      {
        // Creates an empty collection on first read; assigning null brings the lazy default back
        // on the next read.
        return mSingleSplitSubtreePlacerPrimaryNodes ?? (mSingleSplitSubtreePlacerPrimaryNodes = new ItemCollection<TNode>());
      }
      set { mSingleSplitSubtreePlacerPrimaryNodes = value; }
    }

    /// <summary>
    /// Identifies which successors should be placed on the left side of the subtree of a given node if 
    /// <see cref="LeftRightSubtreePlacer"/> should be used for subtree placement.
    /// </summary>
    /// <seealso cref="LeftRightSubtreePlacer.LeftRightDataKey"/>
    [NotNull]
    public ItemCollection<TNode> LeftRightSubtreePlacerLeftNodes
    {
      get { return mLeftRightSubtreePlacerLeftNodes ?? (mLeftRightSubtreePlacerLeftNodes = new ItemCollection<TNode>()); }
      set { mLeftRightSubtreePlacerLeftNodes = value; }
    }

    /// <summary>
    /// Identifies the layer to which a node should be assigned if the <see cref="MultiLayerSubtreePlacer"/> should be 
    /// used for subtree placement. Layer indices have to be between 0 and layers - 1 (inclusive) where layers
    /// is the total number of layers used for the layout. 
    /// </summary>
    /// <seealso cref="MultiLayerSubtreePlacer.LayerIndexDataKey"/>
    [NotNull]
    public ItemMapping<TNode, int> MultiLayerSubtreePlacerLayerIndices
    {
      // The default layer index is 0, so nodes without an entry go to the first layer, which is a
      // valid index for any layer count of at least one.
      get { return mMultiLayerSubtreePlacerLayerIndices ?? (mMultiLayerSubtreePlacerLayerIndices = new ItemMapping<TNode, int>(0)); }
      set { mMultiLayerSubtreePlacerLayerIndices = value; }
    }

    /// <summary>
    /// Identifies nodes with multiple parents and provides additional configuration data for these nodes.
    /// </summary>
    /// <seealso cref="TreeLayout.MultiParentDescriptorDataKey"/>
    [NotNull]
    public ItemMapping<TNode, MultiParentDescriptor> MultiParentDescriptors
    {
      get { return mMultiParentDescriptors ?? (mMultiParentDescriptors = new ItemMapping<TNode, MultiParentDescriptor>(null)); }
      set { mMultiParentDescriptors = value; }
    }

    /// <summary>
    /// Roots of additional hierarchies that should be integrated in the tree layout.
    /// This mapping is empty by default.
    /// <p>
    /// To preserve the outline of an existing graph structure or to arrange bidirectional trees, 
    /// it is usually better to omit this specification.
    /// </p>
    /// </summary>
    /// <seealso cref="TreeLayout.SelectedRootDataKey"/>
    [NotNull]
    public ItemCollection<TNode> TreeRoot
    {
      get { return mTreeRoot ?? (mTreeRoot = new ItemCollection<TNode>()); }
      set { mTreeRoot = value; }
    }

    /// <summary>
    /// A mapping from edge label to preferred placement algorithm.
    /// <p>
    /// For non-default placement algorithms, be sure to
    /// activate <see cref="TreeLayoutDefaults.EdgeLabelPlacementEnabled">edge label placement explicitly</see>.
    /// </p> 
    /// </summary>
    /// <seealso cref="EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey" />
    [NotNull]
    public ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements
    {
      get
      {
        return mEdgeLabelPreferredPlacements ?? (mEdgeLabelPreferredPlacements = new ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>(null));
      }
      set { mEdgeLabelPreferredPlacements = value; }
    }

    /// <summary>
    /// Provides previously obtained compaction information for the <see cref="CompactSubtreePlacer"/> instance.
    /// </summary>
    /// <remarks>
    /// This mapping does not apply to nodes that are replaced by a different <see cref="ISubtreePlacer"/> instance,
    /// in some other area than a <see cref="CompositeSubtreePlacer"/>. 
    /// </remarks>
    /// <seealso cref="ISubtreePlacer.GetStrategyMemento"/>
    /// <seealso cref="CompactSubtreePlacer.StrategyMementoDataKey"/>
    [CanBeNull]
    public IMapper<TNode, object> CompactSubtreePlacerStrategyMementos
    {
      get { return mCompactSubtreePlacerStrategyMementos; }
      set { mCompactSubtreePlacerStrategyMementos = value; }
    }

    /// <summary>
    /// Identifies and prioritizes the critical edges for the tree layout.
    /// By default, critical edges have priority 0.
    /// </summary>
    /// <remarks>
    /// Critical edges are edges which should get a direct, straight-line connection between their
    /// end points, which usually results in low edge bends. 
    /// Several circumstances can make it impossible to ensure this property, but for every edge
    /// which is not critical it is guaranteed that neither end point has a non-minimal distance from
    /// its parent due to its own width or port constraints.
    /// 
    /// Use this data to indicate whether an edge is critical. For switching between critical and noncritical,
    /// values can be in {0, 1} and for more fine-grained levels of criticality, arbitrary values (with
    /// increasing criticality from left to right) can be used. Sometimes it is important to make
    /// certain edges critical for a specific graph in order to create nodes with space for ports,
    /// etc., so that an edge has a straight path.
    /// </remarks>
    /// <seealso cref="TreeLayout.CriticalEdgeDataKey"/>
    [NotNull]
    public ItemMapping<TEdge, double> CriticalEdgePriorities
    {
      // Edges without an entry get priority 0, which counts as not critical; larger values rank
      // above smaller ones.
      get { return mCriticalEdgePriorities ?? (mCriticalEdgePriorities = new ItemMapping<TEdge, double>(0)); }
      set { mCriticalEdgePriorities = value; }
    }

    /// <summary>
    /// For performance reasons, only identifies the subset of non-tree edges of
    /// the layout graph.
    /// </summary>
    /// <remarks>Only used if <see cref="TreeLayout.AllowNonTreeEdges"/> is enabled.</remarks>
    /// <seealso cref="TreeReductionStage.NonTreeEdgesDataKey"/>
    [NotNull]
    public ItemCollection<TEdge> NonTreeEdges
    {
      get { return mNonTreeEdges ?? (mNonTreeEdges = new ItemCollection<TEdge>()); }
      set { mNonTreeEdges = value; }
    }

    /// <summary>
    /// A mapping of edges to bundling information.
    /// </summary>
    /// <seealso cref="EdgeBundling.EdgeBundleDescriptorDataKey"/>
    [NotNull]
    public ItemMapping<TEdge, EdgeBundleDescriptor> EdgeBundleDescriptors
    {
      get { return mEdgeBundleDescriptors ?? (mEdgeBundleDescriptors = new ItemMapping<TEdge, EdgeBundleDescriptor>(null)); }
      set { mEdgeBundleDescriptors = value; }
    }

    /// <summary>
    /// Contains information about source and target ports.
    /// </summary>
    /// <seealso cref="AbstractHierarchicalLayoutAdapter{TNode,TEdge,TNodeLabel,TEdgeLabel}.SourcePortCandidateDataKey"/>
    /// <seealso cref="AbstractHierarchicalLayoutAdapter{TNode,TEdge,TNodeLabel,TEdgeLabel}.TargetPortCandidateDataKey"/>
    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
    {
      get { return mPortData ?? (mPortData = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { mPortData = value; }
    }

    /// <summary>
    /// Copies every configured setting onto the layout graph under its data key. It reads the
    /// backing fields directly, so a setting whose getter was never called is passed as null
    /// instead of as an empty mapping.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<ISubtreePlacer>(layoutDataGraph, TreeLayout.SubtreePlacerDataKey, mSubtreePlacers);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData<ITreeLayoutPortAssigner>(layoutDataGraph, TreeLayout.PortAssignerDataKey, mPortAssigners);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, TreeLayout.SelectedRootDataKey, mTreeRoot);
      // This is the one entry built through the property; the order data is first turned into a
      // comparison for the given graph.
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadDataEdgeLocaltoOrig(layoutDataGraph, TreeLayout.OutEdgeComparisonDataKey, ChildOrder.GetOutEdgeComparisons<TNodeLabel, TEdgeLabel>(layoutDataGraph));
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, mNodeMargins);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, LayoutKeys.NodeTypeDataKey, mNodeTypes);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, AssistantSubtreePlacer.AssistantNodeDataKey, mAssistantNodes);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, SingleSplitSubtreePlacer.PrimaryNodesDataKey, mSingleSplitSubtreePlacerPrimaryNodes);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, LeftRightSubtreePlacer.LeftRightDataKey, mLeftRightSubtreePlacerLeftNodes);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, MultiLayerSubtreePlacer.LayerIndexDataKey, mMultiLayerSubtreePlacerLayerIndices);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, mEdgeLabelPreferredPlacements);
      // Read through the property, which has no lazy default, so it may pass null.
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, CompactSubtreePlacer.StrategyMementoDataKey, CompactSubtreePlacerStrategyMementos);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, TreeLayout.CriticalEdgeDataKey, mCriticalEdgePriorities);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, TreeReductionStage.NonTreeEdgesDataKey, mNonTreeEdges);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, EdgeBundling.EdgeBundleDescriptorDataKey, mEdgeBundleDescriptors);
      LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>.LoadData(layoutDataGraph, TreeLayout.MultiParentDescriptorDataKey, mMultiParentDescriptors);
      // Port data is forwarded only when it was created or assigned.
      mPortData?.Apply(layoutDataGraph);
    }
  }
}
