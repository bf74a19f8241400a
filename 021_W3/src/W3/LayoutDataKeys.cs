/*
 * Gathers typed key objects in one internal static class; the keys attach values to nodes, edges,
 * node labels and edge labels, and ValueDataKey fields hold single values. Nearly every node, edge
 * and label key is built from a dotted name string plus a second argument that fits its value
 * type, such as null, false, 0, 0d or an enum member; ValueDataKey fields take the name alone. The
 * generic argument of each key fixes its value type at compile time, so code that writes and code
 * that reads through the same field agree on what is stored. The class creates each key once, in
 * declaration order, and no field can be reassigned.
 */
namespace W3
{
    using System.Collections.Generic;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Grid;
    using zaldaNia.Layout.Hierarchical;
    using zaldaNia.Layout.Labeling;
    using zaldaNia.Layout.Organic;
    using zaldaNia.Layout.Orthogonal;
    using zaldaNia.Layout.Radial;
    using zaldaNia.Layout.Router;
    using zaldaNia.Layout.SeriesParallel;
    using zaldaNia.Layout.Tabular;
    using zaldaNia.Layout.Tree;
    using zaldaNia.Geometry;
    using zaldaNia.Analysis;
    using zaldaNia.Utils;

    /// <summary>
    /// A static class, so no instance of it can exist and every caller shares the same key objects.
    /// Each field has an initializer, and C# runs these in the order they are declared when the
    /// type is first initialized. If any key constructor throws, the failure surfaces as a
    /// TypeInitializationException and every key in the class becomes unusable, not only the
    /// failing one. Readonly stops a field from being reassigned, but it does not make the key
    /// object behind it immutable.
    /// </summary>
    internal static class LayoutDataKeys
    {
        /// <summary>
        /// This name string begins with DirectedOrthogonalLayout rather than the zaldaNia prefix
        /// that most keys here share. The string is the only identifying data passed to the
        /// constructor, so keep it exactly as it is when moving or renaming the field.
        /// </summary>
        internal static readonly EdgeDataKey<bool> DirectedOrthogonalDirectedEdgeDataKey = new EdgeDataKey<bool>("DirectedOrthogonalLayout.DirectedEdgeDataKey", false);
        /// <summary>
        /// This field and LouvainAggregationInfoDataKey both carry a NodeAggregationInfo per node
        /// with null as the second argument. Their name strings differ (GenericAggregation against
        /// LouvainModularity), so they are two separate keys, and a value stored under one is not
        /// reached through the other.
        /// </summary>
        internal static readonly NodeDataKey<NodeAggregationInfo> GenericAggregationInfoResultDataKey = new NodeDataKey<NodeAggregationInfo>("zaldaNia.Algorithms.GenericAggregation.AggregationInfoResultDataKey", null);
        /// <summary>
        /// Compare NodeAggregationTopLevelNodesDataKey further down: it has the same bool type and
        /// the same TopLevelNodesDataKey ending, but it sits under LayoutGraphNodeAggregation. The
        /// prefix is the only thing that tells these two flags apart.
        /// </summary>
        internal static readonly NodeDataKey<bool> GenericAggregationTopLevelNodesDataKey = new NodeDataKey<bool>("zaldaNia.Algorithms.GenericAggregation.TopLevelNodesDataKey", false);
        /// <summary>
        /// The value type is InsetsD? rather than InsetsD, so the null second argument stays
        /// distinct from any real padding. A node with no entry can be told apart from one whose
        /// padding is all zeros, which a non-nullable key could not do.
        /// </summary>
        internal static readonly NodeDataKey<InsetsD?> GroupNodePaddingDataKey = new NodeDataKey<InsetsD?>("zaldaNia.Algorithms.GroupingKeys.GroupNodePaddingDataKey", null);
        /// <summary>
        /// This key follows the nullable pattern of the padding key above. A SizeD? of null is
        /// different from a size of 0 by 0, so a caller can tell "no minimum given" apart from
        /// "minimum of zero".
        /// </summary>
        internal static readonly NodeDataKey<SizeD?> MinimumGroupNodeSizeDataKey = new NodeDataKey<SizeD?>("zaldaNia.Algorithms.GroupingKeys.MinimumGroupNodeSizeDataKey", null);
        internal static readonly NodeDataKey<NodeAggregationInfo> LouvainAggregationInfoDataKey = new NodeDataKey<NodeAggregationInfo>("zaldaNia.Algorithms.LouvainModularity.AggregationInfoDataKey", null);
        /// <summary>
        /// EdgeDirectednessDataKey appears under four prefixes in this class: PageRank here, then
        /// Substructures, ConstraintFactory and LayoutKeys. Each is a double? with null as the
        /// second argument. Because the strings differ, these are four separate keys, and setting a
        /// value under one sets none of the others.
        /// </summary>
        internal static readonly EdgeDataKey<double?> PageRankEdgeDirectednessDataKey = new EdgeDataKey<double?>("zaldaNia.Algorithms.PageRank.EdgeDirectednessDataKey", null);
        /// <summary>
        /// Unlike the directedness key just above, the weight uses a plain double with 0d as the
        /// second argument. Through the type alone, an edge weight of 0 cannot be told apart from
        /// an edge that has no weight stored.
        /// </summary>
        internal static readonly EdgeDataKey<double> PageRankEdgeWeightDataKey = new EdgeDataKey<double>("zaldaNia.Algorithms.PageRank.EdgeWeightDataKey", 0d);
        /// <summary>
        /// The initial rank and the node weight are separate per-node doubles, both with 0d.
        /// Together with the two edge keys above, they make up the four PageRank keys.
        /// </summary>
        internal static readonly NodeDataKey<double> PageRankInitialPageRankDataKey = new NodeDataKey<double>("zaldaNia.Algorithms.PageRank.InitialPageRankDataKey", 0d);
        internal static readonly NodeDataKey<double> PageRankNodeWeightDataKey = new NodeDataKey<double>("zaldaNia.Algorithms.PageRank.NodeWeightDataKey", 0d);
        /// <summary>
        /// The dotted name runs through SmartAggregationAlgorithmConfigurations and
        /// PriorityBasedAlgorithm before it reaches the key name, while the field name keeps only
        /// the last part. Match other code against the full string, not the field name.
        /// </summary>
        internal static readonly NodeDataKey<bool> PriorityNodesDataKey = new NodeDataKey<bool>("zaldaNia.Algorithms.SmartAggregationAlgorithmConfigurations.PriorityBasedAlgorithm.PriorityNodesDataKey", false);
        /// <summary>
        /// Note the plural IgnoreNodesDataKey under SubstructureAggregationAlgorithm here against
        /// the singular IgnoreNodeDataKey under Substructures two fields below. The two strings
        /// differ in more than their prefix, so one cannot stand in for the other.
        /// </summary>
        internal static readonly NodeDataKey<bool> SubstructureAggregationIgnoreNodesDataKey = new NodeDataKey<bool>("zaldaNia.Algorithms.SubstructureAggregationAlgorithm.IgnoreNodesDataKey", false);
        internal static readonly EdgeDataKey<double?> SubstructuresEdgeDirectednessDataKey = new EdgeDataKey<double?>("zaldaNia.Algorithms.Substructures.EdgeDirectednessDataKey", null);
        internal static readonly NodeDataKey<bool> SubstructuresIgnoreNodeDataKey = new NodeDataKey<bool>("zaldaNia.Algorithms.Substructures.IgnoreNodeDataKey", false);
        /// <summary>
        /// NodeTypeDataKey is declared twice as NodeDataKey&lt;object&gt;: here under Substructures
        /// and again under LayoutKeys. With object as the value type, any instance can serve as a
        /// type marker, and nothing in the key's type limits how two markers are compared.
        /// </summary>
        internal static readonly NodeDataKey<object> SubstructuresNodeTypeDataKey = new NodeDataKey<object>("zaldaNia.Algorithms.Substructures.NodeTypeDataKey", null);
        /// <summary>
        /// The four Intersections keys use the four per-item key types in turn: EdgeLabelDataKey,
        /// EdgeDataKey, NodeLabelDataKey and NodeDataKey. Each is a bool with false as the second
        /// argument. They share one prefix, so keep them in step if that prefix is ever changed.
        /// </summary>
        internal static readonly EdgeLabelDataKey<bool> IntersectionsAffectedEdgeLabelsDataKey = new EdgeLabelDataKey<bool>("zaldaNia.Analysis.Intersections.AffectedEdgeLabelsDataKey", false);
        internal static readonly EdgeDataKey<bool> IntersectionsAffectedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Analysis.Intersections.AffectedEdgesDataKey", false);
        internal static readonly NodeLabelDataKey<bool> IntersectionsAffectedNodeLabelsDataKey = new NodeLabelDataKey<bool>("zaldaNia.Analysis.Intersections.AffectedNodeLabelsDataKey", false);
        internal static readonly NodeDataKey<bool> IntersectionsAffectedNodesDataKey = new NodeDataKey<bool>("zaldaNia.Analysis.Intersections.AffectedNodesDataKey", false);
        /// <summary>
        /// The LayoutGraphNodeAggregation family has an edge weight, a node weight and a top-level
        /// flag. Both weights are plain doubles with 0d, so a zero weight and an unset weight look
        /// the same through their types.
        /// </summary>
        internal static readonly EdgeDataKey<double> NodeAggregationEdgeWeightDataKey = new EdgeDataKey<double>("zaldaNia.Analysis.LayoutGraphNodeAggregation.EdgeWeightDataKey", 0d);
        internal static readonly NodeDataKey<double> NodeAggregationNodeWeightDataKey = new NodeDataKey<double>("zaldaNia.Analysis.LayoutGraphNodeAggregation.NodeWeightDataKey", 0d);
        internal static readonly NodeDataKey<bool> NodeAggregationTopLevelNodesDataKey = new NodeDataKey<bool>("zaldaNia.Analysis.LayoutGraphNodeAggregation.TopLevelNodesDataKey", false);
        /// <summary>
        /// The name string ends in EdgeDirections without the DataKey suffix used by most keys
        /// here, while the field name follows the longer pattern. Treat the string as fixed text.
        /// </summary>
        internal static readonly EdgeDataKey<bool> AlignmentEdgeRouterEdgeDirectionsDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.AlignmentEdgeRouter.EdgeDirections", false);
        /// <summary>
        /// The horizontal and vertical assignment indexes are plain ints with 0 as the second
        /// argument, so a stored 0 looks the same as an unset entry through the type. By contrast,
        /// CircularCircleIdResultDataKey and the HierarchicalLayout index results use int? with
        /// null, which keeps those two cases apart.
        /// </summary>
        internal static readonly NodeDataKey<int> AlignmentHorizontalAssignmentIndexResultDataKey = new NodeDataKey<int>("zaldaNia.Layout.AlignmentStage.HorizontalAssignmentIndexResultDataKey", 0);
        /// <summary>
        /// The snap offset is stored as an IPoint reference with null as the second argument, so a
        /// node can hold no offset at all rather than a zero point.
        /// </summary>
        internal static readonly NodeDataKey<IPoint> AlignmentSnapOffsetDataKey = new NodeDataKey<IPoint>("zaldaNia.Layout.AlignmentStage.SnapOffsetDataKey", null);
        internal static readonly NodeDataKey<int> AlignmentVerticalAssignmentIndexResultDataKey = new NodeDataKey<int>("zaldaNia.Layout.AlignmentStage.VerticalAssignmentIndexResultDataKey", 0);
        /// <summary>
        /// The BendSubstitutionStage flag is one of several AffectedEdgesDataKey strings in this
        /// class; the others sit under ReverseEdgesStage, HideCollinearBendsStage and
        /// ParallelEdgeRouter. The prefix is what makes each one a separate key.
        /// </summary>
        internal static readonly EdgeDataKey<bool> BendSubstitutionAffectedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.BendSubstitutionStage.AffectedEdgesDataKey", false);
        /// <summary>
        /// A ValueDataKey takes no second argument. EdgeBundling is carried under three such keys:
        /// this one for the Circular BundleLayout, one for RadialBundleLayout and one for
        /// TreeBundleLayout. Each key holds a single EdgeBundling rather than one per item.
        /// </summary>
        internal static readonly ValueDataKey<EdgeBundling> CircularBundleEdgeBundlingDataKey = new ValueDataKey<EdgeBundling>("zaldaNia.Layout.Circular.BundleLayout.EdgeBundlingDataKey");
        /// <summary>
        /// The circle id is an int? with null, so a node with no circle result differs from a node
        /// placed on circle 0.
        /// </summary>
        internal static readonly NodeDataKey<int?> CircularCircleIdResultDataKey = new NodeDataKey<int?>("zaldaNia.Layout.Circular.CircularLayout.CircleIdResultDataKey", null);
        internal static readonly EdgeDataKey<bool> CircularExteriorEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Circular.CircularLayout.ExteriorEdgesDataKey", false);
        /// <summary>
        /// System.Comparison&lt;Node&gt; returns a negative, zero or positive int for a pair of
        /// nodes. Held under a ValueDataKey, it gives one ordering rule for all nodes. The per-node
        /// Comparison keys further down let each node carry its own rule instead.
        /// </summary>
        internal static readonly ValueDataKey<System.Comparison<Node>> CircularNodeComparisonDataKey = new ValueDataKey<System.Comparison<Node>>("zaldaNia.Layout.Circular.CircularLayout.NodeComparisonDataKey");
        internal static readonly NodeDataKey<object> CircularPartitionDataKey = new NodeDataKey<object>("zaldaNia.Layout.Circular.CircularLayout.PartitionDataKey", null);
        /// <summary>
        /// The type YList&lt;Node&gt; and the ending PeripheralSequenceDataKey appear again under
        /// OrganicCycleLayout. The CompactDiskSubLayouter prefix here keeps the two keys apart.
        /// </summary>
        internal static readonly ValueDataKey<YList<Node>> CompactDiskPeripheralSequenceDataKey = new ValueDataKey<YList<Node>>("zaldaNia.Layout.Circular.CompactDiskSubLayouter.PeripheralSequenceDataKey");
        /// <summary>
        /// The element type OffsetEdgePath is nested in SubtreeCompactor, while the name string
        /// names Circular.TreeCompactor. The string and the value type are independent of each
        /// other, so changing one does not require changing the other.
        /// </summary>
        internal static readonly EdgeDataKey<YList<SubtreeCompactor.OffsetEdgePath>> TreeCompactorEdgeToMultiEdgesDataKey = new EdgeDataKey<YList<SubtreeCompactor.OffsetEdgePath>>("zaldaNia.Layout.Circular.TreeCompactor.EdgeToMultiEdgesDataKey", null);
        /// <summary>
        /// The node shape is stored as a plain int with 0 as the second argument. Nothing in this
        /// declaration gives the int values any meaning.
        /// </summary>
        internal static readonly NodeDataKey<int> TreeCompactorNodeShapeDataKey = new NodeDataKey<int>("zaldaNia.Layout.Circular.TreeCompactor.NodeShapeDataKey", 0);
        internal static readonly NodeDataKey<YList<object>> TreeCompactorNodeToLabelBoxesDataKey = new NodeDataKey<YList<object>>("zaldaNia.Layout.Circular.TreeCompactor.NodeToLabelBoxesDataKey", null);
        /// <summary>
        /// The ComponentLayout family has an affected flag, a component id and a per-node layout
        /// algorithm. The id is typed System.IComparable rather than object, so every stored id
        /// must implement IComparable and can be compared with CompareTo. The ClearArea, FillArea
        /// and Partial component-id keys take plain object.
        /// </summary>
        internal static readonly NodeDataKey<bool> ComponentLayoutAffectedComponentsDataKey = new NodeDataKey<bool>("zaldaNia.Layout.ComponentLayout.AffectedComponentsDataKey", false);
        internal static readonly NodeDataKey<System.IComparable> ComponentLayoutComponentIdDataKey = new NodeDataKey<System.IComparable>("zaldaNia.Layout.ComponentLayout.ComponentIdDataKey", null);
        /// <summary>
        /// This key has the same value type as RecursiveGroupNodeLayoutDataKey, ILayoutAlgorithm
        /// per node, but a different name string, so the two are separate keys.
        /// </summary>
        internal static readonly NodeDataKey<ILayoutAlgorithm> ComponentLayoutComponentLayoutDataKey = new NodeDataKey<ILayoutAlgorithm>("zaldaNia.Layout.ComponentLayout.ComponentLayoutDataKey", null);
        internal static readonly EdgeDataKey<double?> ConstraintFactoryEdgeDirectednessDataKey = new EdgeDataKey<double?>("zaldaNia.Layout.Constraints.ConstraintFactory.EdgeDirectednessDataKey", null);
        internal static readonly NodeDataKey<double> NodeConstraintResolverNodeWeightDataKey = new NodeDataKey<double>("zaldaNia.Layout.Constraints.NodeConstraintResolver.NodeWeightDataKey", 0d);
        /// <summary>
        /// Two similar stages are keyed apart here: NodeExchange uses FixedPointDataKey and
        /// NodeExchangeStage uses FixedNodesDataKey. Both are per-node bools with false.
        /// </summary>
        internal static readonly NodeDataKey<bool> NodeExchangeFixedPointDataKey = new NodeDataKey<bool>("zaldaNia.Layout.CrossingOptimization.NodeExchange.FixedPointDataKey", false);
        internal static readonly NodeDataKey<bool> NodeExchangeStageFixedNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.CrossingOptimization.NodeExchangeStage.FixedNodesDataKey", false);
        /// <summary>
        /// The grouped-node value is typed object, so any instance can mark a node's group. The key
        /// does not say how two such markers are compared.
        /// </summary>
        internal static readonly NodeDataKey<object> NodeExchangeStageGroupedNodeDataKey = new NodeDataKey<object>("zaldaNia.Layout.CrossingOptimization.NodeExchangeStage.GroupedNodeDataKey", null);
        /// <summary>
        /// Minimum edge lengths appear three times with different types: this double under
        /// NodeExchangeStage, the Organic MinimumEdgeLengthDataKey double, and the Polyliner
        /// MinEdgeLengthDataKey, which is an int. Values moved between them would need conversion.
        /// </summary>
        internal static readonly EdgeDataKey<double> NodeExchangeStageMinimumEdgeLengthDataKey = new EdgeDataKey<double>("zaldaNia.Layout.CrossingOptimization.NodeExchangeStage.MinimumEdgeLengthDataKey", 0d);
        internal static readonly EdgeDataKey<bool> CurveFittingDefaultAffectedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.CurveFittingLayoutStage.DefaultAffectedEdgesDataKey", false);
        /// <summary>
        /// The bundle descriptor is per edge and uses null as the second argument. This sits beside
        /// the single EdgeBundling values that the ValueDataKey bundle keys hold.
        /// </summary>
        internal static readonly EdgeDataKey<EdgeBundleDescriptor> EdgeBundleDescriptorDataKey = new EdgeDataKey<EdgeBundleDescriptor>("zaldaNia.Layout.EdgeBundling.EdgeBundleDescriptorDataKey", null);
        /// <summary>
        /// This is the first of three ValueDataKey&lt;OrientationStage&gt; fields; the others are
        /// PartitionOrientationDataKey and the GenericTreeTool
        /// PreferredPlacementOrientationDataKey. Each holds one OrientationStage instance.
        /// </summary>
        internal static readonly ValueDataKey<OrientationStage> EdgeLabelPreferredPlacementOrientationDataKey = new ValueDataKey<OrientationStage>("zaldaNia.Layout.EdgeLabelOrientationSupport.PreferredPlacementOrientationDataKey");
        internal static readonly EdgeLabelDataKey<EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacementDataKey = new EdgeLabelDataKey<EdgeLabelPreferredPlacement>("zaldaNia.Layout.EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey", null);
        /// <summary>
        /// The source and target port candidates are a pair of
        /// EdgeDataKey&lt;EdgePortCandidates&gt;, with null for edges that have none. The per-node
        /// NodePortCandidatesDataKey is declared separately, further down.
        /// </summary>
        internal static readonly EdgeDataKey<EdgePortCandidates> SourcePortCandidatesDataKey = new EdgeDataKey<EdgePortCandidates>("zaldaNia.Layout.EdgePortCandidates.SourcePortCandidatesDataKey", null);
        internal static readonly EdgeDataKey<EdgePortCandidates> TargetPortCandidatesDataKey = new EdgeDataKey<EdgePortCandidates>("zaldaNia.Layout.EdgePortCandidates.TargetPortCandidatesDataKey", null);
        /// <summary>
        /// The four anchoring-policy keys cover edge labels, edges, node labels and nodes in turn.
        /// Each passes LayoutAnchoringPolicy.None as its second argument rather than null, because
        /// the value type is an enum.
        /// </summary>
        internal static readonly EdgeLabelDataKey<LayoutAnchoringPolicy> EdgeLabelAnchoringPolicyDataKey = new EdgeLabelDataKey<LayoutAnchoringPolicy>("zaldaNia.Layout.LayoutAnchoringStage.EdgeLabelAnchoringPolicyDataKey", LayoutAnchoringPolicy.None);
        internal static readonly EdgeDataKey<LayoutAnchoringPolicy> EdgeAnchoringPolicyDataKey = new EdgeDataKey<LayoutAnchoringPolicy>("zaldaNia.Layout.LayoutAnchoringStage.EdgeAnchoringPolicyDataKey", LayoutAnchoringPolicy.None);
        internal static readonly NodeLabelDataKey<LayoutAnchoringPolicy> NodeLabelAnchoringPolicyDataKey = new NodeLabelDataKey<LayoutAnchoringPolicy>("zaldaNia.Layout.LayoutAnchoringStage.NodeLabelAnchoringPolicyDataKey", LayoutAnchoringPolicy.None);
        internal static readonly NodeDataKey<LayoutAnchoringPolicy> NodeAnchoringPolicyDataKey = new NodeDataKey<LayoutAnchoringPolicy>("zaldaNia.Layout.LayoutAnchoringStage.NodeAnchoringPolicyDataKey", LayoutAnchoringPolicy.None);
        /// <summary>
        /// The given edge path is an IEnumerable&lt;PointD&gt;, which may be evaluated lazily, so
        /// each enumeration of a stored path can run its source again. The node location and size
        /// beside it are IPoint and ISize references with null.
        /// </summary>
        internal static readonly EdgeDataKey<IEnumerable<PointD>> GivenCoordinatesEdgePathDataKey = new EdgeDataKey<IEnumerable<PointD>>("zaldaNia.Layout.GivenCoordinatesLayout.EdgePathDataKey", null);
        internal static readonly NodeDataKey<IPoint> GivenCoordinatesNodeLocationDataKey = new NodeDataKey<IPoint>("zaldaNia.Layout.GivenCoordinatesLayout.NodeLocationDataKey", null);
        internal static readonly NodeDataKey<ISize> GivenCoordinatesNodeSizeDataKey = new NodeDataKey<ISize>("zaldaNia.Layout.GivenCoordinatesLayout.NodeSizeDataKey", null);
        /// <summary>
        /// The GenericLayoutGridStage inter-edge and split-edge flags are separate per-edge bools.
        /// The cell descriptor key that follows stores a LayoutGrid.CellDescriptor per node under
        /// the LayoutGrid prefix.
        /// </summary>
        internal static readonly EdgeDataKey<bool> LayoutGridInterEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Grid.GenericLayoutGridStage.InterEdgesDataKey", false);
        internal static readonly EdgeDataKey<bool> LayoutGridSplitEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Grid.GenericLayoutGridStage.SplitEdgesDataKey", false);
        internal static readonly NodeDataKey<LayoutGrid.CellDescriptor> LayoutGridCellDescriptorDataKey = new NodeDataKey<LayoutGrid.CellDescriptor>("zaldaNia.Layout.Grid.LayoutGrid.LayoutGridCellDescriptorDataKey", null);
        internal static readonly NodeDataKey<bool> FixedGroupNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Grouping.FixGroupLayoutStage.FixedGroupNodesDataKey", false);
        /// <summary>
        /// The RadialGroupLayout family has a single child-node ordering for the whole graph,
        /// per-node flags for collapsed subtree roots and a per-node overlap ratio. The ratio is a
        /// plain double with 0d.
        /// </summary>
        internal static readonly ValueDataKey<System.Comparison<Node>> RadialGroupChildNodeComparisonDataKey = new ValueDataKey<System.Comparison<Node>>("zaldaNia.Layout.Grouping.RadialGroupLayout.ChildNodeComparisonDataKey");
        internal static readonly NodeDataKey<bool> RadialGroupCollapsedSubtreeRootsDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Grouping.RadialGroupLayout.CollapsedSubtreeRootsDataKey", false);
        internal static readonly NodeDataKey<double> RadialGroupParentOverlapRatioDataKey = new NodeDataKey<double>("zaldaNia.Layout.Grouping.RadialGroupLayout.ParentOverlapRatioDataKey", 0d);
        /// <summary>
        /// Graph-wide helper holding a DefaultingHashMap of Node and LayoutGrid. The key has no default.
        /// </summary>
        internal static readonly ValueDataKey<DefaultingHashMap<Node, LayoutGrid>> RecursiveGroupGridHelperKey = new ValueDataKey<DefaultingHashMap<Node, LayoutGrid>>("zaldaNia.Layout.Grouping.RecursiveGroupLayout.GroupGridHelperKey");
        /// <summary>
        /// The RecursiveGroupLayout family stores a layout algorithm per group node and a source
        /// and target split id per edge. It also has a grid helper map and GridMapperDataKey. That
        /// mapper's type is written fully qualified because zaldaNia.Layout.Grouping is not among
        /// this file's using directives.
        /// </summary>
        internal static readonly NodeDataKey<ILayoutAlgorithm> RecursiveGroupNodeLayoutDataKey = new NodeDataKey<ILayoutAlgorithm>("zaldaNia.Layout.Grouping.RecursiveGroupLayout.GroupNodeLayoutDataKey", null);
        internal static readonly EdgeDataKey<object> RecursiveGroupSourceSplitIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Grouping.RecursiveGroupLayout.SourceSplitIdDataKey", null);
        internal static readonly EdgeDataKey<object> RecursiveGroupTargetSplitIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Grouping.RecursiveGroupLayout.TargetSplitIdDataKey", null);
        /// <summary>
        /// GroupingSupport is held under two ValueDataKey names: AspectRatioComponentLayerer here
        /// and HierarchicalLayoutCore further down. ComponentGroupingInfoKey, at the end of the
        /// class, shares this AspectRatioComponentLayerer prefix but ends in Key rather than
        /// DataKey.
        /// </summary>
        internal static readonly ValueDataKey<GroupingSupport> AspectRatioGroupingSupportDataKey = new ValueDataKey<GroupingSupport>("zaldaNia.Layout.Hierarchical.AspectRatioComponentLayerer.GroupingSupportDataKey");
        /// <summary>
        /// The source and target group-id keys are a pair of object-typed edge keys. Any object can
        /// serve as an id, and the key type does not constrain how ids are matched.
        /// </summary>
        internal static readonly EdgeDataKey<object> AutoEdgeGroupTestSourceGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Hierarchical.AutoEdgeGroupConstraintHandler.TestSourceGroupIdDataKey", null);
        internal static readonly EdgeDataKey<object> AutoEdgeGroupTestTargetGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Hierarchical.AutoEdgeGroupConstraintHandler.TestTargetGroupIdDataKey", null);
        /// <summary>
        /// The field is spelled Bfs, but the string keeps BFSLayerer in capitals. Match the string
        /// exactly.
        /// </summary>
        internal static readonly NodeDataKey<bool> BfsLayererCoreNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Hierarchical.BFSLayerer.CoreNodesDataKey", false);
        /// <summary>
        /// The BorderBasedDDC family has four per-node doubles, left and right border plus left and
        /// right minimum distance, each with 0d. A border at 0 and an unset border look the same
        /// through these types.
        /// </summary>
        internal static readonly NodeDataKey<double> BorderBasedLeftBorderDataKey = new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.BorderBasedDDC.LeftBorderDataKey", 0d);
        internal static readonly NodeDataKey<double> BorderBasedLeftMinDistanceDataKey = new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.BorderBasedDDC.LeftMinDistanceDataKey", 0d);
        internal static readonly NodeDataKey<double> BorderBasedRightBorderDataKey = new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.BorderBasedDDC.RightBorderDataKey", 0d);
        internal static readonly NodeDataKey<double> BorderBasedRightMinDistanceDataKey = new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.BorderBasedDDC.RightMinDistanceDataKey", 0d);
        /// <summary>
        /// The ConstraintIncrementalLayerer keys hold an extra edge weight as a double and an
        /// EdgeDataKey&lt;Edge&gt;. The second maps one edge to another edge, with null where no
        /// such edge is stored.
        /// </summary>
        internal static readonly EdgeDataKey<double> ConstraintLayererAdditionalEdgeWeightDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.ConstraintIncrementalLayerer.AdditionalEdgeWeightDataKey", 0d);
        internal static readonly EdgeDataKey<Edge> ConstraintLayererOriginalEdgesDataKey = new EdgeDataKey<Edge>("zaldaNia.Layout.Hierarchical.ConstraintIncrementalLayerer.OriginalEdgesDataKey", null);
        /// <summary>
        /// A NodeDataKey&lt;Node&gt; holds exactly one other node per node, or null. A node can
        /// therefore name at most one node to align with.
        /// </summary>
        internal static readonly NodeDataKey<Node> CoordinateAssignerNodeToAlignWithDataKey = new NodeDataKey<Node>("zaldaNia.Layout.Hierarchical.CoordinateAssigner.NodeToAlignWithDataKey", null);
        internal static readonly NodeDataKey<CoordinateAssigner.uyro> CoordinateAssignerNodeLayerInfoDataKey = new NodeDataKey<CoordinateAssigner.uyro>("zaldaNia.Layout.Hierarchical.CoordinateAssigner.NodeLayerInfoDataKey", null);
        /// <summary>
        /// Both port-alignment position strings end in PortAlignmentPosition without the DataKey
        /// suffix. The values are ints with 0, so a stored position of 0 matches the unset case.
        /// </summary>
        internal static readonly EdgeDataKey<int> LayerSequencerSourcePortAlignmentPositionDataKey = new EdgeDataKey<int>("zaldaNia.Layout.Hierarchical.DefaultLayerSequencer.SourcePortAlignmentPosition", 0);
        internal static readonly EdgeDataKey<int> LayerSequencerTargetPortAlignmentPositionDataKey = new EdgeDataKey<int>("zaldaNia.Layout.Hierarchical.DefaultLayerSequencer.TargetPortAlignmentPosition", 0);
        /// <summary>
        /// The field and string say EdgeLabelingSupport, but the value type is
        /// HierarchicalEdgeLabelHandler. A single instance is held under the ValueDataKey.
        /// </summary>
        internal static readonly ValueDataKey<HierarchicalEdgeLabelHandler> EdgeLabelingSupportInstanceDataKey = new ValueDataKey<HierarchicalEdgeLabelHandler>("zaldaNia.Layout.Hierarchical.EdgeLabelingSupport.InstanceDataKey");
        /// <summary>
        /// The field name reads NodeToLabelMap while the string reads Node2LabelMap. The per-node
        /// value is a List&lt;EQJ&gt;; EQJ also appears as the element type of the
        /// LabelLayoutTranslator arrays and in LabelManagerEdgeLabelRefDataKey.
        /// </summary>
        internal static readonly NodeDataKey<List<EQJ>> EdgeLabelingSupportNodeToLabelMapDataKey = new NodeDataKey<List<EQJ>>("zaldaNia.Layout.Hierarchical.EdgeLabelingSupport.Node2LabelMapDataKey", null);
        internal static readonly NodeDataKey<int> GivenLayersLayerIndexDataKey = new NodeDataKey<int>("zaldaNia.Layout.Hierarchical.GivenLayersAssigner.LayerIndexDataKey", 0);
        /// <summary>
        /// The layers are exposed as IReadOnlyList, so code reading through this key gets no Add or
        /// Remove through that interface.
        /// </summary>
        internal static readonly ValueDataKey<IReadOnlyList<HierarchicalLayoutLayer>> SequenceConstraintLayersDataKey = new ValueDataKey<IReadOnlyList<HierarchicalLayoutLayer>>("zaldaNia.Layout.Hierarchical.GraphBasedSequenceConstraintSupport.LayersDataKey");
        /// <summary>
        /// The GridComponentDescriptor prefix holds a per-node bool and an int root offset with 0.
        /// GridComponentSupport holds a single BusBundleHandler and a per-node Node.
        /// </summary>
        internal static readonly NodeDataKey<bool> GridComponentPlaceBeforeBusDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Hierarchical.GridComponentDescriptor.PlaceBeforeBusDataKey", false);
        internal static readonly NodeDataKey<int> GridComponentRootOffsetDataKey = new NodeDataKey<int>("zaldaNia.Layout.Hierarchical.GridComponentDescriptor.RootOffsetDataKey", 0);
        internal static readonly ValueDataKey<BusBundleHandler> GridComponentSupportInstanceDataKey = new ValueDataKey<BusBundleHandler>("zaldaNia.Layout.Hierarchical.GridComponentSupport.InstanceDataKey");
        /// <summary>
        /// The string carries a Ytf prefix on the key name that the field drops.
        /// SubcomponentIntegratedSubcomponentsDataKey, NodeSubsetCalculatorAcceptorDataKey,
        /// OrganicBoundsBrokenGroupsDataKey and AutoScopeInfoDataKey do the same.
        /// </summary>
        internal static readonly NodeDataKey<Node> GridComponentBusStructureSupportDataKey = new NodeDataKey<Node>("zaldaNia.Layout.Hierarchical.GridComponentSupport.YtfBusStructureSupportDataKey", null);
        /// <summary>
        /// The alternative edge path is an IEnumerable&lt;PointD&gt; per edge, and the alternative
        /// group bounds are an IRectangle per node, both with null. As with the given-coordinates
        /// path, the stored sequence may be lazy.
        /// </summary>
        internal static readonly EdgeDataKey<IEnumerable<PointD>> HierarchicalAlternativeEdgePathDataKey = new EdgeDataKey<IEnumerable<PointD>>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.AlternativeEdgePathDataKey", null);
        internal static readonly NodeDataKey<IRectangle> HierarchicalAlternativeGroupBoundsDataKey = new NodeDataKey<IRectangle>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.AlternativeGroupBoundsDataKey", null);
        /// <summary>
        /// The critical edge priority and the crossing cost are plain doubles with 0d.
        /// TreeCriticalEdgeDataKey, further down, is a different double key with a similar name
        /// under TreeLayout.
        /// </summary>
        internal static readonly EdgeDataKey<double> HierarchicalCriticalEdgePriorityDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.CriticalEdgePriorityDataKey", 0d);
        internal static readonly EdgeDataKey<double> HierarchicalEdgeCrossingCostDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.EdgeCrossingCostDataKey", 0d);
        /// <summary>
        /// The incremental hints use enum types, so the second argument is IncrementalEdgeHint.None
        /// here and IncrementalNodeHint.None on the node key, rather than null.
        /// </summary>
        internal static readonly EdgeDataKey<IncrementalEdgeHint> HierarchicalIncrementalEdgeHintsDataKey = new EdgeDataKey<IncrementalEdgeHint>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.IncrementalEdgeHintsDataKey", IncrementalEdgeHint.None);
        /// <summary>
        /// OrderingConstraintElement is the value type of three HierarchicalLayout keys: edge
        /// sequence constraints, layer constraints and node sequence constraints. The first is per
        /// edge and the other two are per node.
        /// </summary>
        internal static readonly EdgeDataKey<OrderingConstraintElement> HierarchicalEdgeSequenceConstraintsDataKey = new EdgeDataKey<OrderingConstraintElement>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.EdgeSequenceConstraintsDataKey", null);
        internal static readonly EdgeDataKey<double> HierarchicalEdgeThicknessDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.EdgeThicknessDataKey", 0d);
        internal static readonly NodeDataKey<bool> HierarchicalFolderNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.FolderNodesDataKey", false);
        internal static readonly EdgeDataKey<GridComponentDescriptor> HierarchicalGridComponentDescriptorDataKey = new EdgeDataKey<GridComponentDescriptor>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.GridComponentDescriptorDataKey", null);
        internal static readonly NodeDataKey<double> HierarchicalGroupBorderCrossingCostDataKey = new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.GroupBorderCrossingCostDataKey", 0d);
        internal static readonly NodeDataKey<OrderingConstraintElement> HierarchicalLayerConstraintsDataKey = new NodeDataKey<OrderingConstraintElement>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.LayerConstraintsDataKey", null);
        /// <summary>
        /// The layer and sequence index results are int? with null, so a node without a result is
        /// told apart from one at index 0.
        /// </summary>
        internal static readonly NodeDataKey<int?> HierarchicalLayerIndexResultDataKey = new NodeDataKey<int?>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.LayerIndexResultDataKey", null);
        internal static readonly NodeDataKey<IncrementalNodeHint> HierarchicalIncrementalNodeHintsDataKey = new NodeDataKey<IncrementalNodeHint>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.IncrementalNodeHintsDataKey", IncrementalNodeHint.None);
        internal static readonly NodeDataKey<OrderingConstraintElement> HierarchicalNodeSequenceConstraintsDataKey = new NodeDataKey<OrderingConstraintElement>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.NodeSequenceConstraintsDataKey", null);
        internal static readonly NodeDataKey<int?> HierarchicalSequenceIndexResultDataKey = new NodeDataKey<int?>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.SequenceIndexResultDataKey", null);
        internal static readonly NodeDataKey<SubcomponentDescriptor> HierarchicalSubcomponentDescriptorDataKey = new NodeDataKey<SubcomponentDescriptor>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.SubcomponentDescriptorDataKey", null);
        /// <summary>
        /// This is a per-node Comparison&lt;Node&gt;, unlike the graph-wide Comparison&lt;Node&gt;
        /// ValueDataKeys. Each group node can carry its own ordering for its children, or null.
        /// </summary>
        internal static readonly NodeDataKey<System.Comparison<Node>> HierarchicalTabularGroupChildComparisonDataKey = new NodeDataKey<System.Comparison<Node>>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.TabularGroupChildComparisonDataKey", null);
        internal static readonly NodeDataKey<bool> HierarchicalTabularGroupsDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.TabularGroupsDataKey", false);
        internal static readonly NodeDataKey<bool> HierarchicalUniformPortAssignmentGroupsDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.UniformPortAssignmentGroupsDataKey", false);
        /// <summary>
        /// The HierarchicalLayoutCore family mixes per-item descriptors with single values such as
        /// constraint support, grid support, grouping support, a minimum border line distance and a
        /// node port size.
        /// </summary>
        internal static readonly NodeDataKey<LayoutGrid.Column> CoreColumnDescriptorDataKey = new NodeDataKey<LayoutGrid.Column>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.ColumnDescriptorDataKey", null);
        internal static readonly ValueDataKey<IHierarchicalConstraintSupport> CoreConstraintSupportDataKey = new ValueDataKey<IHierarchicalConstraintSupport>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.ConstraintSupportDataKey");
        /// <summary>
        /// This key and EdgeDescriptor near the end of the class share the value type
        /// HierarchicalLayoutEdgeDescriptor. Their strings differ in HierarchicalLayoutCore versus
        /// HierarchicalLayout, so choosing the wrong field reads a different key with no compile
        /// error.
        /// </summary>
        internal static readonly EdgeDataKey<HierarchicalLayoutEdgeDescriptor> CoreEdgeDescriptorDataKey = new EdgeDataKey<HierarchicalLayoutEdgeDescriptor>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.EdgeDescriptorDataKey", null);
        internal static readonly ValueDataKey<GridPortSupport> CoreGridSupportDataKey = new ValueDataKey<GridPortSupport>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.GridSupportDataKey");
        internal static readonly ValueDataKey<GroupingSupport> CoreGroupingSupportDataKey = new ValueDataKey<GroupingSupport>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.GroupingSupportDataKey");
        internal static readonly EdgeDataKey<bool> CoreIgnoreHorizontalCollinearBendsDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.IgnoreHorizontalCollinearBendsDataKey", false);
        internal static readonly NodeDataKey<bool> CoreIncrementalNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.IncrementalNodesDataKey", false);
        /// <summary>
        /// A ValueDataKey&lt;double&gt; with no second argument; unlike the per-item double keys,
        /// no 0d is passed here. MinimumDistance, near the end of the class, is another
        /// ValueDataKey&lt;double&gt; under the same HierarchicalLayoutCore prefix.
        /// </summary>
        internal static readonly ValueDataKey<double> CoreMinBorderLineDistDataKey = new ValueDataKey<double>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.MinBorderLineDistDataKey");
        /// <summary>
        /// This key is paired with NodeDescriptor further down in the same way as the edge
        /// descriptor key: same value type, different prefix in the string.
        /// </summary>
        internal static readonly NodeDataKey<HierarchicalLayoutNodeDescriptor> CoreNodeDescriptorDataKey = new NodeDataKey<HierarchicalLayoutNodeDescriptor>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.NodeDescriptorDataKey", null);
        internal static readonly ValueDataKey<SizeD> CoreNodePortSizeDataKey = new ValueDataKey<SizeD>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.NodePortSizeDataKey");
        /// <summary>
        /// The source and target master edges are EdgeDataKey&lt;Edge&gt; values that map an edge
        /// to one other edge, or to null.
        /// </summary>
        internal static readonly EdgeDataKey<Edge> SourcePortGroupMasterEdgeDataKey = new EdgeDataKey<Edge>("zaldaNia.Layout.Hierarchical.PortGroupHelper.SourcePortGroupMasterEdgeDataKey", null);
        internal static readonly EdgeDataKey<Edge> TargetPortGroupMasterEdgeDataKey = new EdgeDataKey<Edge>("zaldaNia.Layout.Hierarchical.PortGroupHelper.TargetPortGroupMasterEdgeDataKey", null);
        /// <summary>
        /// A single RecursiveEdgeSupport instance is held here. The per-edge RecursiveEdges bool
        /// under HierarchicalLayoutCore is a separate key.
        /// </summary>
        internal static readonly ValueDataKey<RecursiveEdgeSupport> RecursiveEdgeSupportInstanceDataKey = new ValueDataKey<RecursiveEdgeSupport>("zaldaNia.Layout.Hierarchical.RecursiveEdgeSupport.InstanceDataKey");
        /// <summary>
        /// The SelfLoopCalculator family has seven keys, and all but MinimumNodeDistanceDataKey are
        /// per edge. The distances, lengths and thickness are plain doubles with 0d, and the
        /// octilinear flag is a bool with false.
        /// </summary>
        internal static readonly EdgeDataKey<double> SelfLoopMinimumEdgeDistanceDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.SelfLoopCalculator.MinimumEdgeDistanceDataKey", 0d);
        internal static readonly EdgeDataKey<double> SelfLoopMinimumFirstSegmentLengthDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.SelfLoopCalculator.MinimumFirstSegmentLengthDataKey", 0d);
        internal static readonly EdgeDataKey<double> SelfLoopMinimumLastSegmentLengthDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.SelfLoopCalculator.MinimumLastSegmentLengthDataKey", 0d);
        internal static readonly NodeDataKey<double> SelfLoopMinimumNodeDistanceDataKey = new NodeDataKey<double>("zaldaNia.Layout.Hierarchical.SelfLoopCalculator.MinimumNodeDistanceDataKey", 0d);
        internal static readonly EdgeDataKey<double> SelfLoopMinimumOctilinearSegmentLengthDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.SelfLoopCalculator.MinimumOctilinearSegmentLengthDataKey", 0d);
        internal static readonly EdgeDataKey<bool> SelfLoopOctilinearEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Hierarchical.SelfLoopCalculator.OctilinearEdgesDataKey", false);
        internal static readonly EdgeDataKey<double> SelfLoopThicknessDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Hierarchical.SelfLoopCalculator.ThicknessDataKey", 0d);
        /// <summary>
        /// The selected source and target port candidates hold one LayoutPortCandidate per edge, or
        /// null.
        /// </summary>
        internal static readonly EdgeDataKey<LayoutPortCandidate> SelectedSourcePortCandidateDataKey = new EdgeDataKey<LayoutPortCandidate>("zaldaNia.Layout.Hierarchical.SimplePortCandidateTransformer.SelectedSourcePortCandidateDataKey", null);
        internal static readonly EdgeDataKey<LayoutPortCandidate> SelectedTargetPortCandidateDataKey = new EdgeDataKey<LayoutPortCandidate>("zaldaNia.Layout.Hierarchical.SimplePortCandidateTransformer.SelectedTargetPortCandidateDataKey", null);
        /// <summary>
        /// Each node can carry an int array of group layers, with null where none is stored.
        /// Nothing in the key fixes the array's length.
        /// </summary>
        internal static readonly NodeDataKey<int[]> SubcomponentGroupLayersDataKey = new NodeDataKey<int[]>("zaldaNia.Layout.Hierarchical.SubcomponentStage.GroupLayersDataKey", null);
        /// <summary>
        /// The value is an array of the nested type SubcomponentStage.Jyqe, held once under a
        /// ValueDataKey.
        /// </summary>
        internal static readonly ValueDataKey<SubcomponentStage.Jyqe[]> SubcomponentIntegratedComponentsInfoDataKey = new ValueDataKey<SubcomponentStage.Jyqe[]>("zaldaNia.Layout.Hierarchical.SubcomponentStage.IntegratedComponentsInfoDataKey");
        internal static readonly NodeDataKey<SubcomponentProxyData> SubcomponentComponentDataDataKey = new NodeDataKey<SubcomponentProxyData>("zaldaNia.Layout.Hierarchical.SubcomponentStage.SubcomponentComponentDataDataKey", null);
        internal static readonly NodeDataKey<Node> SubcomponentIntegratedSubcomponentsDataKey = new NodeDataKey<Node>("zaldaNia.Layout.Hierarchical.SubcomponentStage.YtfIntegratedSubcomponentsDataKey", null);
        /// <summary>
        /// i7fV, held once under the TabularGroupSupport instance key.
        /// </summary>
        internal static readonly ValueDataKey<i7fV> TabularGroupSupportInstanceDataKey = new ValueDataKey<i7fV>("zaldaNia.Layout.Hierarchical.TabularGroupSupport.InstanceDataKey");
        internal static readonly EdgeDataKey<bool> UndirectedLayererSameLayerCandidateDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Hierarchical.UndirectedLayerer.SameLayerCandidateDataKey", false);
        /// <summary>
        /// The source and target intersection calculators are RGF references per edge, with null as
        /// the second argument.
        /// </summary>
        internal static readonly EdgeDataKey<RGF> SourceIntersectionCalculatorDataKey = new EdgeDataKey<RGF>("zaldaNia.Layout.IntersectionCalculatorKeys.SourceIntersectionCalculatorDataKey", null);
        internal static readonly EdgeDataKey<RGF> TargetIntersectionCalculatorDataKey = new EdgeDataKey<RGF>("zaldaNia.Layout.IntersectionCalculatorKeys.TargetIntersectionCalculatorDataKey", null);
        /// <summary>
        /// The Labeling family mirrors itself across the two label kinds. Edge labels and node
        /// labels each get a candidate processor, a chosen candidate result, a candidate set and
        /// labeling costs, all with null.
        /// </summary>
        internal static readonly EdgeLabelDataKey<GenericLabeling.EdgeLabelCandidateProcessor> LabelingEdgeLabelCandidateProcessorDataKey = new EdgeLabelDataKey<GenericLabeling.EdgeLabelCandidateProcessor>("zaldaNia.Layout.Labeling.Labeling.EdgeLabelCandidateProcessorDataKey", null);
        internal static readonly EdgeLabelDataKey<LabelCandidate> LabelingEdgeLabelCandidateResultDataKey = new EdgeLabelDataKey<LabelCandidate>("zaldaNia.Layout.Labeling.Labeling.EdgeLabelCandidateResultDataKey", null);
        internal static readonly EdgeLabelDataKey<EdgeLabelCandidates> LabelingEdgeLabelCandidatesDataKey = new EdgeLabelDataKey<EdgeLabelCandidates>("zaldaNia.Layout.Labeling.Labeling.EdgeLabelCandidatesDataKey", null);
        internal static readonly EdgeLabelDataKey<LabelingCosts> LabelingEdgeLabelingCostsDataKey = new EdgeLabelDataKey<LabelingCosts>("zaldaNia.Layout.Labeling.Labeling.EdgeLabelingCostsDataKey", null);
        internal static readonly NodeLabelDataKey<GenericLabeling.NodeLabelCandidateProcessor> LabelingNodeLabelCandidateProcessorDataKey = new NodeLabelDataKey<GenericLabeling.NodeLabelCandidateProcessor>("zaldaNia.Layout.Labeling.Labeling.NodeLabelCandidateProcessorDataKey", null);
        internal static readonly NodeLabelDataKey<LabelCandidate> LabelingNodeLabelCandidateResultDataKey = new NodeLabelDataKey<LabelCandidate>("zaldaNia.Layout.Labeling.Labeling.NodeLabelCandidateResultDataKey", null);
        internal static readonly NodeLabelDataKey<NodeLabelCandidates> LabelingNodeLabelCandidatesDataKey = new NodeLabelDataKey<NodeLabelCandidates>("zaldaNia.Layout.Labeling.Labeling.NodeLabelCandidatesDataKey", null);
        internal static readonly NodeLabelDataKey<LabelingCosts> LabelingNodeLabelingCostsDataKey = new NodeLabelDataKey<LabelingCosts>("zaldaNia.Layout.Labeling.Labeling.NodeLabelingCostsDataKey", null);
        /// <summary>
        /// The LabelLayoutTranslator keys split by item kind. The EQJ arrays are keyed by edge and
        /// by node, while the two ignore flags are keyed by the labels themselves.
        /// </summary>
        internal static readonly EdgeDataKey<EQJ[]> TranslatorEdgeLabelLayoutDataKey = new EdgeDataKey<EQJ[]>("zaldaNia.Layout.LabelLayoutTranslator.EdgeLabelLayoutDataKey", null);
        internal static readonly EdgeLabelDataKey<bool> TranslatorIgnoredEdgeLabelsDataKey = new EdgeLabelDataKey<bool>("zaldaNia.Layout.LabelLayoutTranslator.IgnoredEdgeLabelsDataKey", false);
        internal static readonly NodeLabelDataKey<bool> TranslatorIgnoredNodeLabelsDataKey = new NodeLabelDataKey<bool>("zaldaNia.Layout.LabelLayoutTranslator.IgnoredNodeLabelsDataKey", false);
        internal static readonly NodeDataKey<EQJ[]> TranslatorNodeLabelLayoutDataKey = new NodeDataKey<EQJ[]>("zaldaNia.Layout.LabelLayoutTranslator.NodeLabelLayoutDataKey", null);
        /// <summary>
        /// LayoutKeys is the widest family: directedness, node type, label and routing flags, six
        /// group and alignment ids, and NodeMarginDataKey, which is declared after the MultiPage
        /// keys.
        /// </summary>
        internal static readonly EdgeDataKey<double?> EdgeDirectednessDataKey = new EdgeDataKey<double?>("zaldaNia.Layout.LayoutKeys.EdgeDirectednessDataKey", null);
        internal static readonly NodeDataKey<object> NodeTypeDataKey = new NodeDataKey<object>("zaldaNia.Layout.LayoutKeys.NodeTypeDataKey", null);
        internal static readonly EdgeLabelDataKey<bool> PlaceEdgeLabelsDataKey = new EdgeLabelDataKey<bool>("zaldaNia.Layout.LayoutKeys.PlaceEdgeLabelsDataKey", false);
        internal static readonly NodeLabelDataKey<bool> PlaceNodeLabelsDataKey = new NodeLabelDataKey<bool>("zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey", false);
        internal static readonly EdgeDataKey<bool> RouteEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.LayoutKeys.RouteEdgesDataKey", false);
        /// <summary>
        /// The six id keys form source and target pairs for edge groups, port alignment and port
        /// groups. Each is typed object with null, so any object can serve as an id.
        /// </summary>
        internal static readonly EdgeDataKey<object> SourceEdgeGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.LayoutKeys.SourceEdgeGroupIdDataKey", null);
        internal static readonly EdgeDataKey<object> SourcePortAlignmentIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.LayoutKeys.SourcePortAlignmentIdDataKey", null);
        internal static readonly EdgeDataKey<object> SourcePortGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.LayoutKeys.SourcePortGroupIdDataKey", null);
        internal static readonly EdgeDataKey<object> TargetEdgeGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.LayoutKeys.TargetEdgeGroupIdDataKey", null);
        internal static readonly EdgeDataKey<object> TargetPortAlignmentIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.LayoutKeys.TargetPortAlignmentIdDataKey", null);
        internal static readonly EdgeDataKey<object> TargetPortGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.LayoutKeys.TargetPortGroupIdDataKey", null);
        /// <summary>
        /// The MultiPageLayout ids cover edge bundles, edges, edge labels, node clusters, nodes and
        /// node labels. Each is typed object with null.
        /// </summary>
        internal static readonly EdgeDataKey<object> MultiPageEdgeBundleIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Multipage.MultiPageLayout.EdgeBundleIdDataKey", null);
        internal static readonly EdgeDataKey<object> MultiPageEdgeIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Multipage.MultiPageLayout.EdgeIdDataKey", null);
        internal static readonly EdgeLabelDataKey<object> MultiPageEdgeLabelIdDataKey = new EdgeLabelDataKey<object>("zaldaNia.Layout.Multipage.MultiPageLayout.EdgeLabelIdDataKey", null);
        internal static readonly NodeDataKey<object> MultiPageNodeClusterIdDataKey = new NodeDataKey<object>("zaldaNia.Layout.Multipage.MultiPageLayout.NodeClusterIdDataKey", null);
        internal static readonly NodeDataKey<object> MultiPageNodeIdDataKey = new NodeDataKey<object>("zaldaNia.Layout.Multipage.MultiPageLayout.NodeIdDataKey", null);
        internal static readonly NodeLabelDataKey<object> MultiPageNodeLabelIdDataKey = new NodeLabelDataKey<object>("zaldaNia.Layout.Multipage.MultiPageLayout.NodeLabelIdDataKey", null);
        /// <summary>
        /// Its string sits under LayoutKeys even though the field follows the MultiPage keys; in a
        /// static class, declaration order only affects the order of initialization. The
        /// NodeSplitter margin and padding keys use the same InsetsD? type but are per edge.
        /// </summary>
        internal static readonly NodeDataKey<InsetsD?> NodeMarginDataKey = new NodeDataKey<InsetsD?>("zaldaNia.Layout.LayoutKeys.NodeMarginDataKey", null);
        /// <summary>
        /// One NodePortCandidates per node, with null as the second argument, paired in purpose
        /// with the per-edge source and target port candidate keys.
        /// </summary>
        internal static readonly NodeDataKey<NodePortCandidates> NodePortCandidatesDataKey = new NodeDataKey<NodePortCandidates>("zaldaNia.Layout.NodePortCandidates.NodePortCandidatesDataKey", null);
        /// <summary>
        /// A single HashSet&lt;Node&gt; for the whole graph. Adding a node already present leaves
        /// the set unchanged, and membership follows the equality of Node.
        /// </summary>
        internal static readonly ValueDataKey<HashSet<Node>> OrganicConstraintShapeNodeDataKey = new ValueDataKey<HashSet<Node>>("zaldaNia.Layout.Organic.ConstraintFactory.ShapeNodeDataKey");
        internal static readonly NodeDataKey<bool> DegreeOneNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.DegreeOneOptimizerStage.DegreeOneNodeDataKey", false);
        internal static readonly NodeDataKey<bool> EnforceOverlapRemovalScopeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.EnforceOverlapRemovalStage.ScopeDataKey", false);
        /// <summary>
        /// This key matches CompactDiskPeripheralSequenceDataKey in type and key ending. The
        /// OrganicCycleLayout prefix keeps the two apart.
        /// </summary>
        internal static readonly ValueDataKey<YList<Node>> OrganicCyclePeripheralSequenceDataKey = new ValueDataKey<YList<Node>>("zaldaNia.Layout.Organic.Generic.OrganicCycleLayout.PeripheralSequenceDataKey");
        /// <summary>
        /// The InteractiveOrganicLayout handles are stored per edge and per node as typed
        /// references, with null where no handle is stored.
        /// </summary>
        internal static readonly EdgeDataKey<InteractiveOrganicEdgeHandle> InteractiveOrganicEdgeHandleDataKey = new EdgeDataKey<InteractiveOrganicEdgeHandle>("zaldaNia.Layout.Organic.InteractiveOrganicLayout.EdgeHandleDataKey", null);
        internal static readonly NodeDataKey<InteractiveOrganicNodeHandle> InteractiveOrganicNodeHandleDataKey = new NodeDataKey<InteractiveOrganicNodeHandle>("zaldaNia.Layout.Organic.InteractiveOrganicLayout.NodeHandleDataKey", null);
        internal static readonly NodeDataKey<bool> NodeSubsetCalculatorAcceptorDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.NodeSubsetHelper.YtfNodeSubsetCalculatorAcceptorDataKey", false);
        internal static readonly NodeDataKey<bool> OrganicBoundsBrokenGroupsDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.OrganicBounds.YtfBrokenGroupsDataKey", false);
        /// <summary>
        /// The OrganicLayout family runs from cluster flags through the z-coordinate result. Its
        /// doubles use 0d, its enums use named members, and its ids use object.
        /// </summary>
        internal static readonly NodeDataKey<bool> OrganicClusterGroupNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.OrganicLayout.ClusterGroupNodeDataKey", false);
        internal static readonly NodeDataKey<object> OrganicClusterIdDataKey = new NodeDataKey<object>("zaldaNia.Layout.Organic.OrganicLayout.ClusterIdDataKey", null);
        /// <summary>
        /// A ValueDataKey&lt;bool&gt; holds one flag for the whole graph, not one per node. No
        /// second argument is given.
        /// </summary>
        internal static readonly ValueDataKey<bool> OrganicConstraintFrameworkTestDataKey = new ValueDataKey<bool>("zaldaNia.Layout.Organic.OrganicLayout.ConstraintFrameworkTestDataKey");
        /// <summary>
        /// The edge orientation is a double? with null under three prefixes: OrganicLayout,
        /// OrthogonalLayout and PartialLayout. These are three separate keys.
        /// </summary>
        internal static readonly EdgeDataKey<double?> OrganicEdgeOrientationDataKey = new EdgeDataKey<double?>("zaldaNia.Layout.Organic.OrganicLayout.EdgeOrientationDataKey", null);
        internal static readonly NodeDataKey<bool> OrganicFixedGroupNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.OrganicLayout.FixedGroupNodeDataKey", false);
        /// <summary>
        /// The handling policy and OrganicScopeDataKey pass enum members as their second arguments:
        /// GroupNodeHandlingPolicy.Free here and OrganicScope.Fixed there.
        /// </summary>
        internal static readonly NodeDataKey<GroupNodeHandlingPolicy> OrganicGroupNodeHandlingPolicyDataKey = new NodeDataKey<GroupNodeHandlingPolicy>("zaldaNia.Layout.Organic.OrganicLayout.GroupNodeHandlingPolicyDataKey", GroupNodeHandlingPolicy.Free);
        internal static readonly EdgeDataKey<double> OrganicMinimumEdgeLengthDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Organic.OrganicLayout.MinimumEdgeLengthDataKey", 0d);
        internal static readonly NodeDataKey<double> OrganicNodeInertiaDataKey = new NodeDataKey<double>("zaldaNia.Layout.Organic.OrganicLayout.NodeInertiaDataKey", 0d);
        internal static readonly NodeDataKey<double> OrganicNodeStressDataKey = new NodeDataKey<double>("zaldaNia.Layout.Organic.OrganicLayout.NodeStressDataKey", 0d);
        internal static readonly NodeDataKey<ConstraintNode> OrganicConstraintDataKey = new NodeDataKey<ConstraintNode>("zaldaNia.Layout.Organic.OrganicLayout.OrganicConstraintDataKey", null);
        internal static readonly NodeDataKey<bool> OrganicOverlappingNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.OrganicLayout.OverlappingNodesDataKey", false);
        /// <summary>
        /// The preferred edge length is a double? with null, while MinimumEdgeLengthDataKey above
        /// is a plain double with 0d. A preferred length can be told apart from "not set", but a
        /// minimum of 0 cannot.
        /// </summary>
        internal static readonly EdgeDataKey<double?> OrganicPreferredEdgeLengthDataKey = new EdgeDataKey<double?>("zaldaNia.Layout.Organic.OrganicLayout.PreferredEdgeLengthDataKey", null);
        internal static readonly NodeDataKey<OrganicScope> OrganicScopeDataKey = new NodeDataKey<OrganicScope>("zaldaNia.Layout.Organic.OrganicLayout.ScopeDataKey", OrganicScope.Fixed);
        /// <summary>
        /// The substructure source and target group ids are object-typed edge keys, like the
        /// LayoutKeys edge-group ids but under the OrganicLayout prefix.
        /// </summary>
        internal static readonly EdgeDataKey<object> OrganicSubstructureSourceGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Organic.OrganicLayout.SubstructureSourceGroupIdDataKey", null);
        internal static readonly EdgeDataKey<object> OrganicSubstructureTargetGroupIdDataKey = new EdgeDataKey<object>("zaldaNia.Layout.Organic.OrganicLayout.SubstructureTargetGroupIdDataKey", null);
        internal static readonly NodeDataKey<double> OrganicZCoordinateResultDataKey = new NodeDataKey<double>("zaldaNia.Layout.Organic.OrganicLayout.ZCoordinateResultDataKey", 0d);
        /// <summary>
        /// Overlap removal is keyed under three prefixes: OrganicRemoveOverlapsStage for circular
        /// nodes, RemoveOverlapsStage for fixed nodes and a minimum distance, and
        /// EnforceOverlapRemovalStage for scope. They do not share values.
        /// </summary>
        internal static readonly NodeDataKey<bool> OrganicRemoveOverlapsCircularNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.OrganicRemoveOverlapsStage.CircularNodeDataKey", false);
        internal static readonly NodeDataKey<bool> RemoveOverlapsFixedNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.RemoveOverlapsStage.FixedNodeDataKey", false);
        internal static readonly NodeDataKey<double> RemoveOverlapsMinimumDistanceDataKey = new NodeDataKey<double>("zaldaNia.Layout.Organic.RemoveOverlapsStage.MinimumDistanceDataKey", 0d);
        /// <summary>
        /// One lgP9 instance is held under the SubsetHelper key.
        /// </summary>
        internal static readonly ValueDataKey<lgP9> SubsetHelperDataKey = new ValueDataKey<lgP9>("zaldaNia.Layout.Organic.SubsetHelper.SubsetHelperDataKey");
        /// <summary>
        /// This is the only bool? key in the class, so each node can hold true, false or null. A
        /// movable flag can therefore be left undecided.
        /// </summary>
        internal static readonly NodeDataKey<bool?> FilterManagerMovableElementsDataKey = new NodeDataKey<bool?>("zaldaNia.Layout.Organic.Substructure.FilterManager.MovableElementsDataKey", null);
        /// <summary>
        /// Swimlane ids are plain ints with 0 under two layouters, RadialStarLayouter and
        /// RectangularLayouter. A stored 0 looks the same as no id.
        /// </summary>
        internal static readonly NodeDataKey<int> RadialStarSwimlaneIdDataKey = new NodeDataKey<int>("zaldaNia.Layout.Organic.Substructure.RadialStarLayouter.SwimlaneIdDataKey", 0);
        internal static readonly NodeDataKey<bool> RadialTreeSubstructureTreeRootDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Organic.Substructure.RadialTreeSubstructure.TreeRootDataKey", false);
        internal static readonly NodeDataKey<int> RectangularSwimlaneIdDataKey = new NodeDataKey<int>("zaldaNia.Layout.Organic.Substructure.RectangularLayouter.SwimlaneIdDataKey", 0);
        internal static readonly ValueDataKey<OrientationStage> PartitionOrientationDataKey = new ValueDataKey<OrientationStage>("zaldaNia.Layout.OrientationStage.PartitionOrientationDataKey");
        /// <summary>
        /// NodeSplitter keys are per edge even though their values describe nodes. The border info
        /// is one Node per edge, and the margin and padding are InsetsD? with null.
        /// </summary>
        internal static readonly EdgeDataKey<Node> NodeSplitterBorderInfoDataKey = new EdgeDataKey<Node>("zaldaNia.Layout.Orthogonal.Cluster.NodeSplitter.BorderInfoDataKey", null);
        internal static readonly EdgeDataKey<InsetsD?> NodeSplitterMarginDataKey = new EdgeDataKey<InsetsD?>("zaldaNia.Layout.Orthogonal.Cluster.NodeSplitter.MarginDataKey", null);
        internal static readonly EdgeDataKey<InsetsD?> NodeSplitterPaddingDataKey = new EdgeDataKey<InsetsD?>("zaldaNia.Layout.Orthogonal.Cluster.NodeSplitter.PaddingDataKey", null);
        /// <summary>
        /// A per-edge bool test under AbstractTreeTool. GenericTreeTool keeps its orientation as a
        /// single value in the key that follows.
        /// </summary>
        internal static readonly EdgeDataKey<bool> TreeToolTreeEdgesTestDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Orthogonal.General.AbstractTreeTool.TreeEdgesTestDataKey", false);
        internal static readonly ValueDataKey<OrientationStage> TreeToolPreferredPlacementOrientationDataKey = new ValueDataKey<OrientationStage>("zaldaNia.Layout.Orthogonal.General.GenericTreeTool.PreferredPlacementOrientationDataKey");
        /// <summary>
        /// One EQJ per node, with null as the second argument, stored under the LabelManager
        /// prefix.
        /// </summary>
        internal static readonly NodeDataKey<EQJ> LabelManagerEdgeLabelRefDataKey = new NodeDataKey<EQJ>("zaldaNia.Layout.Orthogonal.General.LabelManager.EdgeLabelRefDataKey", null);
        /// <summary>
        /// Graph-wide mapper from Face to bool.
        /// </summary>
        internal static readonly ValueDataKey<IMapper<Face, bool>> NodeSplitterCompanionNodeFacesDataKey = new ValueDataKey<IMapper<Face, bool>>("zaldaNia.Layout.Orthogonal.General.NodeSplitterCompanion.NodeFacesDataKey");
        /// <summary>
        /// The Kandinsky keys hold a per-edge group-border flag, a per-node int border with 0 and a
        /// per-node SideDistances nested in MinDistAroundNodes.
        /// </summary>
        internal static readonly EdgeDataKey<bool> FlipTransformationGroupBorderDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Orthogonal.Kandinsky.FlipTransformationHelper.GroupBorderDataKey", false);
        internal static readonly NodeDataKey<int> KanCompactorBorderDataKey = new NodeDataKey<int>("zaldaNia.Layout.Orthogonal.Kandinsky.KanCompactor.BorderDataKey", 0);
        internal static readonly NodeDataKey<MinDistAroundNodes.SideDistances> MinDistAroundNodesMinDistDataKey = new NodeDataKey<MinDistAroundNodes.SideDistances>("zaldaNia.Layout.Orthogonal.Kandinsky.MinDistAroundNodes.MinDistDataKey", null);
        /// <summary>
        /// The source and target groups are p2Sz references per edge, with null as the second
        /// argument.
        /// </summary>
        internal static readonly EdgeDataKey<p2Sz> MixedSourceGroupDataKey = new EdgeDataKey<p2Sz>("zaldaNia.Layout.Orthogonal.Mixed.Group.SourceGroupDataKey", null);
        internal static readonly EdgeDataKey<p2Sz> MixedTargetGroupDataKey = new EdgeDataKey<p2Sz>("zaldaNia.Layout.Orthogonal.Mixed.Group.TargetGroupDataKey", null);
        /// <summary>
        /// The value type ContourEdges is nested in SymmetrySyncStep, while the string names
        /// GroupingManager.DummyNodeGroupDataKey. The type and the name come from different places.
        /// </summary>
        internal static readonly NodeDataKey<SymmetrySyncStep.ContourEdges> GroupingManagerDummyNodeGroupDataKey = new NodeDataKey<SymmetrySyncStep.ContourEdges>("zaldaNia.Layout.Orthogonal.Mixed.GroupingManager.DummyNodeGroupDataKey", null);
        internal static readonly EdgeDataKey<bool> UpwardKandinskyFixedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Orthogonal.Mixed.UpwardKandinskyLayouter.FixedEdgesDataKey", false);
        /// <summary>
        /// The OrthogonalLayout keys hold costs, a descriptor, an orientation and incremental
        /// flags. Note the singular IncrementalEdgeDataKey against the plural
        /// IncrementalNodesDataKey in the strings.
        /// </summary>
        internal static readonly EdgeDataKey<double> OrthogonalEdgeBendCostDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Orthogonal.OrthogonalLayout.EdgeBendCostDataKey", 0d);
        internal static readonly EdgeDataKey<double> OrthogonalEdgeCrossingCostDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Orthogonal.OrthogonalLayout.EdgeCrossingCostDataKey", 0d);
        internal static readonly EdgeDataKey<OrthogonalLayoutEdgeDescriptor> OrthogonalEdgeDescriptorDataKey = new EdgeDataKey<OrthogonalLayoutEdgeDescriptor>("zaldaNia.Layout.Orthogonal.OrthogonalLayout.EdgeDescriptorDataKey", null);
        internal static readonly EdgeDataKey<double?> OrthogonalEdgeOrientationDataKey = new EdgeDataKey<double?>("zaldaNia.Layout.Orthogonal.OrthogonalLayout.EdgeOrientationDataKey", null);
        internal static readonly EdgeDataKey<bool> OrthogonalIncrementalEdgeDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Orthogonal.OrthogonalLayout.IncrementalEdgeDataKey", false);
        internal static readonly NodeDataKey<bool> OrthogonalIncrementalNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Orthogonal.OrthogonalLayout.IncrementalNodesDataKey", false);
        /// <summary>
        /// Graph-wide mapper from Face to an int array, paired with the per-node nullable size
        /// below.
        /// </summary>
        internal static readonly ValueDataKey<IMapper<Face, int[]>> FixedSizeNodeSplitterFaceSizeDataKey = new ValueDataKey<IMapper<Face, int[]>>("zaldaNia.Layout.Orthogonal.Ring.FixedSizeNodeSplitter.FaceSizeDataKey");
        /// <summary>
        /// The node size here is a SizeD? with null, so a node with no size entry differs from one
        /// sized 0 by 0.
        /// </summary>
        internal static readonly NodeDataKey<SizeD?> FixedSizeNodeSplitterNodeSizeDataKey = new NodeDataKey<SizeD?>("zaldaNia.Layout.Orthogonal.Ring.FixedSizeNodeSplitter.NodeSizeDataKey", null);
        /// <summary>
        /// The ClearAreaLayout keys mark area group nodes, area nodes and expanded nodes, and store
        /// component ids as object.
        /// </summary>
        internal static readonly NodeDataKey<bool> ClearAreaAreaGroupNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Partial.ClearAreaLayout.AreaGroupNodeDataKey", false);
        internal static readonly NodeDataKey<bool> ClearAreaAreaNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Partial.ClearAreaLayout.AreaNodesDataKey", false);
        internal static readonly NodeDataKey<object> ClearAreaComponentIdDataKey = new NodeDataKey<object>("zaldaNia.Layout.Partial.ClearAreaLayout.ComponentIdDataKey", null);
        internal static readonly NodeDataKey<bool> ClearAreaExpandedNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Partial.ClearAreaLayout.ExpandedNodeDataKey", false);
        /// <summary>
        /// A single RectD under a ValueDataKey holds exactly one rectangle, so it can record
        /// original bounds for only one expanded node at a time. The original edge paths beside it
        /// are stored per edge.
        /// </summary>
        internal static readonly ValueDataKey<RectD> ClearAreaExpandedNodeOriginalBoundsDataKey = new ValueDataKey<RectD>("zaldaNia.Layout.Partial.ClearAreaLayout.ExpandedNodeOriginalBoundsDataKey");
        internal static readonly EdgeDataKey<IEnumerable<PointD>> ClearAreaExpandedNodeOriginalEdgePathDataKey = new EdgeDataKey<IEnumerable<PointD>>("zaldaNia.Layout.Partial.ClearAreaLayout.ExpandedNodeOriginalEdgePathDataKey", null);
        /// <summary>
        /// FillAreaLayout and PartialLayout each keep their own object-typed component id, separate
        /// from the ClearArea and ComponentLayout ids.
        /// </summary>
        internal static readonly NodeDataKey<object> FillAreaComponentIdDataKey = new NodeDataKey<object>("zaldaNia.Layout.Partial.FillAreaLayout.ComponentIdDataKey", null);
        internal static readonly NodeDataKey<bool> FillAreaFixedNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Partial.FillAreaLayout.FixedNodeDataKey", false);
        internal static readonly NodeDataKey<object> PartialComponentIdDataKey = new NodeDataKey<object>("zaldaNia.Layout.Partial.PartialLayout.ComponentIdDataKey", null);
        internal static readonly EdgeDataKey<double?> PartialEdgeOrientationDataKey = new EdgeDataKey<double?>("zaldaNia.Layout.Partial.PartialLayout.EdgeOrientationDataKey", null);
        /// <summary>
        /// The PartialLayout scope is split into a per-edge and a per-node bool, both with false,
        /// so edges and nodes are marked independently.
        /// </summary>
        internal static readonly EdgeDataKey<bool> PartialEdgeScopeDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Partial.PartialLayout.EdgeScopeDataKey", false);
        internal static readonly NodeDataKey<bool> PartialNodeScopeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Partial.PartialLayout.NodeScopeDataKey", false);
        /// <summary>
        /// PlaceNodesAtBarycenterStage pairs a per-node affected flag with a per-node ISize, which
        /// is null where none is stored.
        /// </summary>
        internal static readonly NodeDataKey<bool> BarycenterAffectedNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.PlaceNodesAtBarycenterStage.AffectedNodesDataKey", false);
        internal static readonly NodeDataKey<ISize> BarycenterAffectedNodesSizeDataKey = new NodeDataKey<ISize>("zaldaNia.Layout.PlaceNodesAtBarycenterStage.AffectedNodesSizeDataKey", null);
        /// <summary>
        /// The string ends in Key rather than DataKey. One PortCandidateSupport instance is held
        /// here.
        /// </summary>
        internal static readonly ValueDataKey<PortCandidateSupport> PortCandidateSupportKey = new ValueDataKey<PortCandidateSupport>("zaldaNia.Layout.PortCandidateSupport.PortCandidateSupportKey");
        internal static readonly ValueDataKey<EdgeBundling> RadialBundleEdgeBundlingDataKey = new ValueDataKey<EdgeBundling>("zaldaNia.Layout.Radial.RadialBundleLayout.EdgeBundlingDataKey");
        internal static readonly NodeDataKey<bool> RadialCenterNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Radial.RadialLayout.CenterNodesDataKey", false);
        /// <summary>
        /// The radial layer id is a plain int with 0, unlike the int? circle id, so layer 0 and an
        /// unset layer look the same.
        /// </summary>
        internal static readonly NodeDataKey<int> RadialLayerIdDataKey = new NodeDataKey<int>("zaldaNia.Layout.Radial.RadialLayout.LayerIdDataKey", 0);
        internal static readonly NodeDataKey<RadialLayout.NodePlacementResult> RadialNodePlacementResultDataKey = new NodeDataKey<RadialLayout.NodePlacementResult>("zaldaNia.Layout.Radial.RadialLayout.NodePlacementResultDataKey", null);
        internal static readonly NodeDataKey<System.Comparison<Edge>> RadialOutEdgeComparisonDataKey = new NodeDataKey<System.Comparison<Edge>>("zaldaNia.Layout.Radial.RadialLayout.OutEdgeComparisonDataKey", null);
        /// <summary>
        /// A NodeDataKey&lt;Node&gt; holds one Node per node, so each node can record at most one
        /// parent here.
        /// </summary>
        internal static readonly NodeDataKey<Node> RadialParentsDataKey = new NodeDataKey<Node>("zaldaNia.Layout.Radial.RadialLayout.ParentsDataKey", null);
        internal static readonly EdgeDataKey<bool> ReverseEdgesAffectedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.ReverseEdgesStage.AffectedEdgesDataKey", false);
        /// <summary>
        /// Each edge can carry an object array, with null as the second argument. Nothing in the
        /// key fixes the array's length or the types of its elements.
        /// </summary>
        internal static readonly EdgeDataKey<object[]> AutoScopeInfoDataKey = new EdgeDataKey<object[]>("zaldaNia.Layout.Router.AutoScopeSupport.YtfAutoScopeInfoDataKey", null);
        internal static readonly EdgeDataKey<CurveRoutingEdgeDescriptor> CurveRoutingEdgeDescriptorDataKey = new EdgeDataKey<CurveRoutingEdgeDescriptor>("zaldaNia.Layout.Router.CurveRoutingStage.EdgeDescriptorDataKey", null);
        internal static readonly EdgeLabelDataKey<bool> IgnoreEdgeLabelsDataKey = new EdgeLabelDataKey<bool>("zaldaNia.Layout.Router.EdgeLabelPartitionExtension.IgnoreEdgeLabelsDataKey", false);
        internal static readonly EdgeDataKey<BusDescriptor> EdgeRouterBusDescriptorDataKey = new EdgeDataKey<BusDescriptor>("zaldaNia.Layout.Router.EdgeRouter.BusDescriptorDataKey", null);
        internal static readonly EdgeDataKey<EdgeRouterEdgeDescriptor> EdgeRouterEdgeDescriptorDataKey = new EdgeDataKey<EdgeRouterEdgeDescriptor>("zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey", null);
        /// <summary>
        /// The per-label crossing cost factors are doubles with 0d for edge labels and node labels.
        /// The PartitionCell keys further down hold lists of such factors as single values.
        /// </summary>
        internal static readonly EdgeLabelDataKey<double> EdgeRouterEdgeLabelCrossingCostFactorDataKey = new EdgeLabelDataKey<double>("zaldaNia.Layout.Router.EdgeRouter.EdgeLabelCrossingCostFactorDataKey", 0d);
        internal static readonly ValueDataKey<System.Comparison<Edge>> EdgeRouterEdgeProcessingComparisonDataKey = new ValueDataKey<System.Comparison<Edge>>("zaldaNia.Layout.Router.EdgeRouter.EdgeProcessingComparisonDataKey");
        internal static readonly NodeLabelDataKey<double> EdgeRouterNodeLabelCrossingCostFactorDataKey = new NodeLabelDataKey<double>("zaldaNia.Layout.Router.EdgeRouter.NodeLabelCrossingCostFactorDataKey", 0d);
        /// <summary>
        /// A single IMapper from object to List&lt;oW3Z.j5oE&gt; is held here rather than one value
        /// per edge.
        /// </summary>
        internal static readonly ValueDataKey<IMapper<object, List<oW3Z.j5oE>>> EdgeRouterRegisteredEdgeInfoDataKey = new ValueDataKey<IMapper<object, List<oW3Z.j5oE>>>("zaldaNia.Layout.Router.EdgeRouter.RegisteredEdgeInfoDataKey");
        /// <summary>
        /// The scope enum passes EdgeRouterScope.Ignore as its second argument.
        /// </summary>
        internal static readonly EdgeDataKey<EdgeRouterScope> EdgeRouterScopeDataKey = new EdgeDataKey<EdgeRouterScope>("zaldaNia.Layout.Router.EdgeRouter.ScopeDataKey", EdgeRouterScope.Ignore);
        internal static readonly EdgeDataKey<bool> HideCollinearBendsAffectedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.HideCollinearBendsStage.AffectedEdgesDataKey", false);
        internal static readonly EdgeDataKey<bool> HandledInternallyTestDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.IntegratedLabelingPostprocessing.HandledInternallyTestDataKey", false);
        /// <summary>
        /// ParallelEdgeRouter has three per-edge bools: affected, leading and routed result. The
        /// result flag carries the ResultDataKey ending in its string.
        /// </summary>
        internal static readonly EdgeDataKey<bool> ParallelEdgeRouterAffectedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.ParallelEdgeRouter.AffectedEdgesDataKey", false);
        internal static readonly EdgeDataKey<bool> ParallelEdgeRouterLeadingEdgeDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.ParallelEdgeRouter.LeadingEdgeDataKey", false);
        internal static readonly EdgeDataKey<bool> RoutedParallelEdgesResultDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.ParallelEdgeRouter.RoutedParallelEdgesResultDataKey", false);
        /// <summary>
        /// The PartitionCell keys are single values. Six of them end in Key rather than DataKey,
        /// and LayoutGridCellDataKey, holding SWw4.a5jK, keeps the DataKey ending.
        /// </summary>
        internal static readonly ValueDataKey<IList<double>> PartitionCellEdgeLabelCrossingCostFactorsKey = new ValueDataKey<IList<double>>("zaldaNia.Layout.Router.PartitionCell.EdgeLabelCrossingCostFactorsKey");
        internal static readonly ValueDataKey<IList<object>> PartitionCellEdgeLabelLayoutsKey = new ValueDataKey<IList<object>>("zaldaNia.Layout.Router.PartitionCell.EdgeLabelLayoutsKey");
        internal static readonly ValueDataKey<IList<double>> PartitionCellNodeLabelCrossingCostFactorsKey = new ValueDataKey<IList<double>>("zaldaNia.Layout.Router.PartitionCell.NodeLabelCrossingCostFactorsKey");
        internal static readonly ValueDataKey<IList<NodeLabel>> PartitionCellNodeLabelLayoutsKey = new ValueDataKey<IList<NodeLabel>>("zaldaNia.Layout.Router.PartitionCell.NodeLabelLayoutsKey");
        internal static readonly ValueDataKey<IList<Node>> PartitionCellNodesInNodeToEdgeDistanceKey = new ValueDataKey<IList<Node>>("zaldaNia.Layout.Router.PartitionCell.NodesInNodeToEdgeDistanceKey");
        internal static readonly ValueDataKey<IList<Node>> PartitionCellNodesKey = new ValueDataKey<IList<Node>>("zaldaNia.Layout.Router.PartitionCell.NodesKey");
        internal static readonly ValueDataKey<SWw4.a5jK> PartitionCellLayoutGridCellDataKey = new ValueDataKey<SWw4.a5jK>("zaldaNia.Layout.Router.PartitionCell.LayoutGridCellDataKey");
        /// <summary>
        /// A debugger edge id is an int? per edge, and the visited neighbors are one List of Edge
        /// and int pairs for the whole graph.
        /// </summary>
        internal static readonly EdgeDataKey<int?> PathSearchDebuggerEdgeIdDataKey = new EdgeDataKey<int?>("zaldaNia.Layout.Router.PathSearch.DebuggerEdgeIdDataKey", null);
        internal static readonly ValueDataKey<List<System.Tuple<Edge, int>>> PathSearchVisitedNeighborsDataKey = new ValueDataKey<List<System.Tuple<Edge, int>>>("zaldaNia.Layout.Router.PathSearch.VisitedNeighborsDataKey");
        /// <summary>
        /// The Polyliner weight and minimum length are ints with 0, unlike the double edge weights
        /// elsewhere in this class.
        /// </summary>
        internal static readonly EdgeDataKey<int> PolylinerEdgeWeightDataKey = new EdgeDataKey<int>("zaldaNia.Layout.Router.Polyliner.EdgeWeightDataKey", 0);
        internal static readonly EdgeDataKey<int> PolylinerMinEdgeLengthDataKey = new EdgeDataKey<int>("zaldaNia.Layout.Router.Polyliner.MinEdgeLengthDataKey", 0);
        /// <summary>
        /// SelfCrossingRemovalStage reuses the EdgeRouterEdgeDescriptor type under its own
        /// LayoutDescriptorDataKey, which is a separate key from EdgeRouterEdgeDescriptorDataKey.
        /// </summary>
        internal static readonly EdgeDataKey<bool> SelfCrossingRemovalIgnoredEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.SelfCrossingRemovalStage.IgnoredEdgesDataKey", false);
        internal static readonly EdgeDataKey<EdgeRouterEdgeDescriptor> SelfCrossingRemovalLayoutDescriptorDataKey = new EdgeDataKey<EdgeRouterEdgeDescriptor>("zaldaNia.Layout.Router.SelfCrossingRemovalStage.LayoutDescriptorDataKey", null);
        /// <summary>
        /// SelfLoopRouter keeps two per-edge bools, one to keep an existing self-loop layout and
        /// one for scope.
        /// </summary>
        internal static readonly EdgeDataKey<bool> KeepSelfLoopLayoutDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.SelfLoopRouter.KeepSelfLoopLayoutDataKey", false);
        internal static readonly EdgeDataKey<bool> SelfLoopScopeDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Router.SelfLoopRouter.SelfLoopScopeDataKey", false);
        /// <summary>
        /// rWdy per node, under the SeriesParallelGraph prefix, with null as the second argument.
        /// </summary>
        internal static readonly NodeDataKey<rWdy> SeriesParallelDecompositionNodesDataKey = new NodeDataKey<rWdy>("zaldaNia.Layout.SeriesParallel.SeriesParallelGraph.DecompositionNodesDataKey", null);
        /// <summary>
        /// The SeriesParallelLayout family holds per-edge descriptors, per-node out-edge orderings
        /// and per-node port assigners, all with null.
        /// </summary>
        internal static readonly EdgeDataKey<SeriesParallelLayoutEdgeDescriptor> SeriesParallelEdgeDescriptorDataKey = new EdgeDataKey<SeriesParallelLayoutEdgeDescriptor>("zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.EdgeDescriptorDataKey", null);
        internal static readonly NodeDataKey<System.Comparison<Edge>> SeriesParallelOutEdgeComparisonDataKey = new NodeDataKey<System.Comparison<Edge>>("zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.OutEdgeComparisonDataKey", null);
        internal static readonly NodeDataKey<ISeriesParallelLayoutPortAssigner> SeriesParallelPortAssignerDataKey = new NodeDataKey<ISeriesParallelLayoutPortAssigner>("zaldaNia.Layout.SeriesParallel.SeriesParallelLayout.PortAssignerDataKey", null);
        /// <summary>
        /// The SubgraphLayoutStage keys cover all four item kinds with bools, so edge labels,
        /// edges, node labels and nodes are each marked separately.
        /// </summary>
        internal static readonly EdgeLabelDataKey<bool> SubgraphEdgeLabelsDataKey = new EdgeLabelDataKey<bool>("zaldaNia.Layout.SubgraphLayoutStage.SubgraphEdgeLabelsDataKey", false);
        internal static readonly EdgeDataKey<bool> SubgraphEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.SubgraphLayoutStage.SubgraphEdgesDataKey", false);
        internal static readonly NodeLabelDataKey<bool> SubgraphNodeLabelsDataKey = new NodeLabelDataKey<bool>("zaldaNia.Layout.SubgraphLayoutStage.SubgraphNodeLabelsDataKey", false);
        internal static readonly NodeDataKey<bool> SubgraphNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.SubgraphLayoutStage.SubgraphNodesDataKey", false);
        /// <summary>
        /// The Tabular keys hold one node ordering for the whole graph, a per-node descriptor and a
        /// per-node cell result. The cell result has the same LayoutGrid.CellDescriptor type as
        /// LayoutGridCellDescriptorDataKey but a different string.
        /// </summary>
        internal static readonly ValueDataKey<System.Comparison<Node>> TabularFreeNodeComparisonDataKey = new ValueDataKey<System.Comparison<Node>>("zaldaNia.Layout.Tabular.TabularLayout.FreeNodeComparisonDataKey");
        internal static readonly NodeDataKey<TabularLayoutNodeDescriptor> TabularNodeDescriptorDataKey = new NodeDataKey<TabularLayoutNodeDescriptor>("zaldaNia.Layout.Tabular.TabularLayout.NodeDescriptorDataKey", null);
        internal static readonly NodeDataKey<LayoutGrid.CellDescriptor> TabularLayoutGridCellDescriptorResultDataKey = new NodeDataKey<LayoutGrid.CellDescriptor>("zaldaNia.Layout.Tabular.TabularLayout.LayoutGridCellDescriptorResultDataKey", null);
        /// <summary>
        /// The TemporaryGroupNodeInsertionStage keys hold a per-node inserted flag and a per-node
        /// TemporaryGroupDescriptor.
        /// </summary>
        internal static readonly NodeDataKey<bool> InsertedGroupNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.TemporaryGroupNodeInsertionStage.InsertedGroupNodeDataKey", false);
        internal static readonly NodeDataKey<TemporaryGroupDescriptor> TemporaryGroupDescriptorDataKey = new NodeDataKey<TemporaryGroupDescriptor>("zaldaNia.Layout.TemporaryGroupNodeInsertionStage.TemporaryGroupDescriptorDataKey", null);
        internal static readonly NodeDataKey<bool> AssistantNodeDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Tree.AssistantSubtreePlacer.AssistantNodeDataKey", false);
        /// <summary>
        /// One TreeLayout instance is held under the CompactSubtreePlacer key, and strategy
        /// mementos are stored per node as object.
        /// </summary>
        internal static readonly ValueDataKey<TreeLayout> CompactSubtreeLayouterInstanceDataKey = new ValueDataKey<TreeLayout>("zaldaNia.Layout.Tree.CompactSubtreePlacer.LayouterInstanceDataKey");
        internal static readonly NodeDataKey<object> CompactSubtreeStrategyMementoDataKey = new NodeDataKey<object>("zaldaNia.Layout.Tree.CompactSubtreePlacer.StrategyMementoDataKey", null);
        /// <summary>
        /// The alternative layer index and the multi-layer index are separate per-node ints with 0.
        /// </summary>
        internal static readonly NodeDataKey<int> MultiLayerAlternativeLayerIndexDataKey = new NodeDataKey<int>("zaldaNia.Layout.Tree.MultiLayerSubtreePlacer.AlternativeLayerIndexDataKey", 0);
        internal static readonly NodeDataKey<int> MultiLayerIndexDataKey = new NodeDataKey<int>("zaldaNia.Layout.Tree.MultiLayerSubtreePlacer.MultiLayerIndexDataKey", 0);
        /// <summary>
        /// The field mentions a distance-to-parent map, but the value type is a single AlignedLayer
        /// per node.
        /// </summary>
        internal static readonly NodeDataKey<LevelAlignedSubtreePlacerImpl.AlignedLayer> LevelAlignedDistanceToParentMapDataKey = new NodeDataKey<LevelAlignedSubtreePlacerImpl.AlignedLayer>("zaldaNia.Layout.Tree.LevelAlignedSubtreePlacerImpl.DistanceToParentMapDataKey", null);
        internal static readonly NodeDataKey<bool> LeftRightDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Tree.LeftRightSubtreePlacer.LeftRightDataKey", false);
        /// <summary>
        /// The RadialTreeLayout keys mirror several TreeLayout keys, such as out-edge ordering and
        /// selected root, under their own prefix, so values set for one layout are not seen by the
        /// other.
        /// </summary>
        internal static readonly NodeDataKey<bool> RadialTreeInterleavedNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Tree.RadialTreeLayout.InterleavedNodesDataKey", false);
        internal static readonly NodeDataKey<System.Comparison<Edge>> RadialTreeOutEdgeComparisonDataKey = new NodeDataKey<System.Comparison<Edge>>("zaldaNia.Layout.Tree.RadialTreeLayout.OutEdgeComparisonDataKey", null);
        internal static readonly EdgeDataKey<bool> RadialTreeReversedEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Tree.RadialTreeLayout.ReversedEdgesDataKey", false);
        internal static readonly NodeDataKey<bool> RadialTreeSelectedRootDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Tree.RadialTreeLayout.SelectedRootDataKey", false);
        internal static readonly NodeDataKey<bool> SingleSplitPrimaryNodesDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Tree.SingleSplitSubtreePlacer.PrimaryNodesDataKey", false);
        internal static readonly ValueDataKey<EdgeBundling> TreeBundleEdgeBundlingDataKey = new ValueDataKey<EdgeBundling>("zaldaNia.Layout.Tree.TreeBundleLayout.EdgeBundlingDataKey");
        /// <summary>
        /// The critical edge value is a plain double with 0d under TreeLayout, separate from the
        /// HierarchicalLayout critical edge priority.
        /// </summary>
        internal static readonly EdgeDataKey<double> TreeCriticalEdgeDataKey = new EdgeDataKey<double>("zaldaNia.Layout.Tree.TreeLayout.CriticalEdgeDataKey", 0d);
        /// <summary>
        /// TreeLayout stores a MultiParentDescriptor, an ISubtreePlacer, an out-edge ordering and
        /// an ITreeLayoutPortAssigner per node, each with null, plus a selected-root flag.
        /// </summary>
        internal static readonly NodeDataKey<MultiParentDescriptor> TreeMultiParentDescriptorDataKey = new NodeDataKey<MultiParentDescriptor>("zaldaNia.Layout.Tree.TreeLayout.MultiParentDescriptorDataKey", null);
        internal static readonly NodeDataKey<ISubtreePlacer> TreeSubtreePlacerDataKey = new NodeDataKey<ISubtreePlacer>("zaldaNia.Layout.Tree.TreeLayout.SubtreePlacerDataKey", null);
        internal static readonly NodeDataKey<System.Comparison<Edge>> TreeOutEdgeComparisonDataKey = new NodeDataKey<System.Comparison<Edge>>("zaldaNia.Layout.Tree.TreeLayout.OutEdgeComparisonDataKey", null);
        internal static readonly NodeDataKey<ITreeLayoutPortAssigner> TreePortAssignerDataKey = new NodeDataKey<ITreeLayoutPortAssigner>("zaldaNia.Layout.Tree.TreeLayout.PortAssignerDataKey", null);
        internal static readonly NodeDataKey<bool> TreeSelectedRootDataKey = new NodeDataKey<bool>("zaldaNia.Layout.Tree.TreeLayout.SelectedRootDataKey", false);
        /// <summary>
        /// TreeMapLayout keeps one child-node ordering for the whole graph and a per-node weight as
        /// a double with 0d.
        /// </summary>
        internal static readonly ValueDataKey<System.Comparison<Node>> TreeMapChildNodeComparisonDataKey = new ValueDataKey<System.Comparison<Node>>("zaldaNia.Layout.Tree.TreeMapLayout.ChildNodeComparisonDataKey");
        internal static readonly NodeDataKey<double> TreeMapNodeWeightDataKey = new NodeDataKey<double>("zaldaNia.Layout.Tree.TreeMapLayout.NodeWeightDataKey", 0d);
        /// <summary>
        /// The input and result non-tree-edge flags share the bool type and differ only by the
        /// Result ending in the string.
        /// </summary>
        internal static readonly EdgeDataKey<bool> TreeReductionNonTreeEdgesDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Tree.TreeReductionStage.NonTreeEdgesDataKey", false);
        internal static readonly EdgeDataKey<bool> TreeReductionNonTreeEdgesResultDataKey = new EdgeDataKey<bool>("zaldaNia.Layout.Tree.TreeReductionStage.NonTreeEdgesResultDataKey", false);
        /// <summary>
        /// These two strings start with YTF.Core.Helpers rather than zaldaNia. Each edge or node
        /// can carry an IList&lt;string&gt;, or null.
        /// </summary>
        internal static readonly EdgeDataKey<IList<string>> EdgeInfoDataKey = new EdgeDataKey<IList<string>>("YTF.Core.Helpers.NodeEdgeInfoSupport.EdgeInfoDataKey", null);
        internal static readonly NodeDataKey<IList<string>> NodeInfoDataKey = new NodeDataKey<IList<string>>("YTF.Core.Helpers.NodeEdgeInfoSupport.NodeInfoDataKey", null);
        // Keys of the hierarchical layout and its core, the recursive group layout and the node enlarger.
        internal static readonly ValueDataKey<zaldaNia.Layout.Grouping.Mapper<Node, LayoutGrid>> GridMapperDataKey = new ValueDataKey<zaldaNia.Layout.Grouping.Mapper<Node, LayoutGrid>>("zaldaNia.Layout.Grouping.RecursiveGroupLayout.GridMapperDataKey");
        /// <summary>
        /// These short field names map to HierarchicalLayout strings, while
        /// CoreEdgeDescriptorDataKey and CoreNodeDescriptorDataKey map to HierarchicalLayoutCore
        /// strings of the same value types.
        /// </summary>
        internal static readonly EdgeDataKey<HierarchicalLayoutEdgeDescriptor> EdgeDescriptor = new EdgeDataKey<HierarchicalLayoutEdgeDescriptor>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.EdgeDescriptorDataKey", null);
        internal static readonly NodeDataKey<HierarchicalLayoutNodeDescriptor> NodeDescriptor = new NodeDataKey<HierarchicalLayoutNodeDescriptor>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.NodeDescriptorDataKey", null);
        /// <summary>
        /// LayoutItemInfo is stored under three keys: nodes, auxiliary nodes and edges. Each key is
        /// separate, so a node can hold both a NodeInfo and an AuxiliaryNodeInfo entry.
        /// </summary>
        internal static readonly NodeDataKey<LayoutItemInfo> NodeInfo = new NodeDataKey<LayoutItemInfo>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.NodeInfoDataKey", null);
        internal static readonly NodeDataKey<LayoutItemInfo> AuxiliaryNodeInfo = new NodeDataKey<LayoutItemInfo>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.AuxiliaryNodeInfoDataKey", null);
        internal static readonly EdgeDataKey<LayoutItemInfo> EdgeInfo = new EdgeDataKey<LayoutItemInfo>("zaldaNia.Layout.Hierarchical.HierarchicalLayout.EdgeInfoDataKey", null);
        /// <summary>
        /// Unlike the other NodeDataKey fields here, this one passes only a name, so it uses a
        /// constructor overload without a second argument. Its string begins with W3, the same as
        /// this file's namespace, rather than zaldaNia.
        /// </summary>
        internal static readonly NodeDataKey<NodeEnlarger.EnlargedNode> EnlargedNodeKey = new NodeDataKey<NodeEnlarger.EnlargedNode>("W3.NodeEnlarger.NodeInfoKey");
        /// <summary>
        /// GroupSize is a single SizeD, beside the HierarchicalLayoutCore NodePortSizeDataKey,
        /// which holds another single SizeD.
        /// </summary>
        internal static readonly ValueDataKey<SizeD> GroupSize = new ValueDataKey<SizeD>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.GroupSizeDataKey");
        /// <summary>
        /// One GridSpacingInfo is held for the whole graph, under the HierarchicalLayoutCore
        /// prefix.
        /// </summary>
        internal static readonly ValueDataKey<GridSpacingInfo> GridSpacing = new ValueDataKey<GridSpacingInfo>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.GridSpacingDataKey");
        /// <summary>
        /// A per-edge bool under HierarchicalLayoutCore, separate from the single
        /// RecursiveEdgeSupport instance key.
        /// </summary>
        internal static readonly EdgeDataKey<bool> RecursiveEdges = new EdgeDataKey<bool>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.RecursiveEdgesDataKey", false);
        /// <summary>
        /// A second ValueDataKey&lt;double&gt; under HierarchicalLayoutCore, next to
        /// MinBorderLineDistDataKey. Neither key passes a numeric second argument.
        /// </summary>
        internal static readonly ValueDataKey<double> MinimumDistance = new ValueDataKey<double>("zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.MinimumDistanceDataKey");

        /// <summary>
        /// The string shares the AspectRatioComponentLayerer prefix with
        /// AspectRatioGroupingSupportDataKey but ends in Key rather than DataKey. It holds one
        /// ComponentGroupingInfo.
        /// </summary>
        internal static readonly ValueDataKey<ComponentGroupingInfo> ComponentGroupingInfoKey = new ValueDataKey<ComponentGroupingInfo>("zaldaNia.Layout.Hierarchical.AspectRatioComponentLayerer.ComponentGroupingInfoKey");
    }
}
