using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    ///   Encapsulates the data providers used by the <see cref="HierarchicalLayout" /> algorithm.
    /// </summary>
    /// <typeparam name="TNode"></typeparam>
    /// <typeparam name="TEdge"></typeparam>
    /// <typeparam name="TNodeEdge"></typeparam>
    /// <typeparam name="TNodeLabel"></typeparam>
    /// <typeparam name="TEdgeLabel"></typeparam>
    public sealed class HierarchicalLayoutData<TNode, TEdge, TNodeEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
        where TNode : class, TNodeEdge
        where TEdge : class, TNodeEdge
        where TNodeEdge : class
        where TNodeLabel : class
        where TEdgeLabel : class
    {
        /// <summary>
        ///   Sets/Gets edge paths.
        /// </summary>
        /// <remarks>
        ///   The edge path has to be valid for the final layout.
        ///   The geometry of an edge path is a list of points that describe
        ///   the edge from its source node to its target node.
        /// </remarks>
        /// <seealso cref="HierarchicalLayout.AlternativeEdgePathDataKey" />
        /// <example>
        /// <para> The following code snippet gives an edge a path from its source node to its target node:
        /// </para>
        /// <code>
        ///   IPoint sourcePoint = new PointD(0, 10);
        ///   IPoint bendPoint = new PointD(10, 10);
        ///   IPoint targetPoint = new PointD(10, 0);
        ///   List&lt;IPoint&gt; samplePath = new List&lt;IPoint&gt;();
        ///   samplePath.Add(sourcePoint);
        ///   samplePath.Add(bendPoint);
        ///   samplePath.Add(targetPoint);
        ///   graphData.AlternativeEdgePaths[sampleEdge] = samplePath;
        /// </code>
        /// </example>
        [NotNull]
        public ItemMapping<TEdge, IEnumerable<IPoint>> AlternativeEdgePaths
        {
            // A property getter creates an empty mapping on first read. Only then will AddDataTo
            // register it, because AddDataTo looks at the backing field. Assigning null resets the
            // field, and the next read creates a new empty mapping.
            get { return _alternativeEdgePaths ?? (_alternativeEdgePaths = new ItemMapping<TEdge, IEnumerable<IPoint>>(null)); }
            set { _alternativeEdgePaths = value; }
        }

        private ItemMapping<TEdge, IEnumerable<IPoint>> _alternativeEdgePaths;
        /// <summary>
        ///   Sets/Gets group bounds for group nodes.
        /// </summary>
        /// <remarks>
        ///   The group bounds have to be valid for the final layout.
        /// </remarks>
        /// <seealso cref="HierarchicalLayout.AlternativeGroupBoundsDataKey" />
        /// <example>
        /// <para> The following code snippet gives a group node the given bounds:
        /// </para>
        /// <code>
        ///   PointD location = new PointD(0, 10);
        ///   SizeD size = new SizeD(100, 250);
        ///   RectD bounds = new RectD(location, size);
        ///   groupData.AlternativeGroupBounds[someGroup] = bounds;
        /// </code>
        /// </example>
        [NotNull]
        public ItemMapping<TNode, IRectangle> AlternativeGroupBounds
        {
            get { return _alternativeGroupBounds ?? (_alternativeGroupBounds = new ItemMapping<TNode, IRectangle>(null)); }
            set { _alternativeGroupBounds = value; }
        }

        private ItemMapping<TNode, IRectangle> _alternativeGroupBounds;
        /// <summary>
        ///   Sets/Gets the priorities of critical edges.
        /// </summary>
        /// <seealso cref="HierarchicalLayout.CriticalEdgePriorityDataKey" />
        [NotNull]
        public ItemMapping<TEdge, double> CriticalEdgePriorities
        {
            // Edges without a priority read 0. In the combined crossing cost this gives a lower
            // bound of 1.
            get { return _criticalEdgePriorities ?? (_criticalEdgePriorities = new ItemMapping<TEdge, double>(0)); }
            set { _criticalEdgePriorities = value; }
        }
        private ItemMapping<TEdge, double> _criticalEdgePriorities;

        /// <summary>
        ///   Whether the critical edge priorities are taken into account as edge crossing costs.
        /// </summary>
        public bool ReduceCriticalEdgeCrossings { get; set; }

        /// <summary>
        ///   Sets/Gets the folder nodes.
        /// </summary>
        /// <seealso cref="HierarchicalLayout.FolderNodesDataKey" />
        [NotNull]
        public ItemCollection<TNode> FolderNodes
        {
            get { return _folderNodes ?? (_folderNodes = new ItemCollection<TNode>()); }
            set { _folderNodes = value; }
        }
        private ItemCollection<TNode> _folderNodes;

        /// <summary>
        ///   Maps edges to <see cref="HierarchicalLayoutEdgeDescriptor" />.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, HierarchicalLayoutEdgeDescriptor> EdgeDescriptors
        {
            get { return _edgeDescriptors ?? (_edgeDescriptors = new ItemMapping<TEdge, HierarchicalLayoutEdgeDescriptor>(null)); }
            set { _edgeDescriptors = value; }
        }
        private ItemMapping<TEdge, HierarchicalLayoutEdgeDescriptor> _edgeDescriptors;

        /// <summary>
        ///   Maps nodes to <see cref="HierarchicalLayoutNodeDescriptor" />.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, HierarchicalLayoutNodeDescriptor> NodeDescriptors
        {
            get { return _nodeDescriptors ?? (_nodeDescriptors = new ItemMapping<TNode, HierarchicalLayoutNodeDescriptor>(null)); }
            set { _nodeDescriptors = value; }
        }
        private ItemMapping<TNode, HierarchicalLayoutNodeDescriptor> _nodeDescriptors;

        /// <summary>
        ///   Maps nodes to their margins as <see cref="InsetsD" />.
        /// </summary>
        /// <seealso cref="LayoutKeys.NodeMarginDataKey" />
        [NotNull]
        public ItemMapping<TNode, InsetsD?> NodeMargins
        {
            get { return _nodeMargins ?? (_nodeMargins = new ItemMapping<TNode, InsetsD?>(null)); }
            set { _nodeMargins = value; }
        }
        private ItemMapping<TNode, InsetsD?> _nodeMargins;

        /// <summary>
        ///   Maps nodes to their node types.
        /// </summary>
        /// <seealso cref="LayoutKeys.NodeTypeDataKey" />
        [NotNull]
        public ItemMapping<TNode, object> NodeTypes
        {
            get { return _nodeTypes ?? (_nodeTypes = new ItemMapping<TNode, object>(null)); }
            set { _nodeTypes = value; }
        }
        private ItemMapping<TNode, object> _nodeTypes;

        /// <summary>
        ///   Maps nodes to sub components.
        /// </summary>
        [NotNull]
        public ItemCollectionMapping<TNode, SubcomponentDescriptor> Subcomponents
        {
            get { return _subcomponents ?? (_subcomponents = new ItemCollectionMapping<TNode, SubcomponentDescriptor>()); }
            set { _subcomponents = value; }
        }
        private ItemCollectionMapping<TNode, SubcomponentDescriptor> _subcomponents;

        /// <summary>
        /// Collection of properties of edge endpoints.
        /// </summary>
        [NotNull]
        public PortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
        {
            get { return _ports ?? (_ports = new PortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
            set { _ports = value; }
        }
        private PortData<TNode, TEdge, TNodeLabel, TEdgeLabel> _ports;

        /// <summary>
        /// Gets or sets the mapping that assigns an edge its source group node, if any.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, object> SourceGroupIds
        {
            get { return _sourceGroupIds ?? (_sourceGroupIds = new ItemMapping<TEdge, object>(null)); }
            set { _sourceGroupIds = value; }
        }
        private ItemMapping<TEdge, object> _sourceGroupIds;

        /// <summary>
        /// Gets or sets the mapping that assigns an edge its target group node, if any.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, object> TargetGroupIds
        {
            get { return _targetGroupIds ?? (_targetGroupIds = new ItemMapping<TEdge, object>(null)); }
            set { _targetGroupIds = value; }
        }
        private ItemMapping<TEdge, object> _targetGroupIds;

        /// <summary>
        ///   Collection mapping edges to grid components.
        /// </summary>
        [NotNull]
        public ItemCollectionMapping<TEdge, GridComponentDescriptor> GridComponents
        {
            get { return _gridComponents ?? (_gridComponents = new ItemCollectionMapping<TEdge, GridComponentDescriptor>()); }
            set { _gridComponents = value; }
        }
        private ItemCollectionMapping<TEdge, GridComponentDescriptor> _gridComponents;
        /// <summary>
        ///   Collection mapping nodes to their root offsets.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, int> GridComponentRootOffsets
        {
            // Nodes without an entry read offset 0.
            get { return _gridComponentRootOffsets ?? (_gridComponentRootOffsets = new ItemMapping<TNode, int>(0)); }
            set { _gridComponentRootOffsets = value; }
        }
        private ItemMapping<TNode, int> _gridComponentRootOffsets;
        /// <summary>
        ///   Collection of nodes that have to be placed directly before the bus but inside of a layer.
        /// </summary>
        [NotNull]
        public ItemCollection<TNode> NodesBeforeBus
        {
            get { return _nodesBeforeBus ?? (_nodesBeforeBus = new ItemCollection<TNode>()); }
            set { _nodesBeforeBus = value; }
        }
        private ItemCollection<TNode> _nodesBeforeBus;
        /// <summary>
        ///   Layer constraint data for this HierarchicalLayout instance.
        /// </summary>
        [NotNull]
        public LayerConstraintData<TNode> LayerConstraints
        {
            get { return _layerConstraints ?? (_layerConstraints = new LayerConstraintData<TNode>()); }
            set { _layerConstraints = value; }
        }
        private LayerConstraintData<TNode> _layerConstraints;
        /// <summary>
        ///   Sequence constraint data for this HierarchicalLayout instance.
        /// </summary>
        [NotNull]
        public SequenceConstraintData<TNode, TEdge, TNodeEdge> SequenceConstraints
        {
            get { return _sequenceConstraints ?? (_sequenceConstraints = new SequenceConstraintData<TNode, TEdge, TNodeEdge>()); }
            set { _sequenceConstraints = value; }
        }
        private SequenceConstraintData<TNode, TEdge, TNodeEdge> _sequenceConstraints;
        /// <summary>
        ///   Collection of nodes to be laid out preferably incrementally.
        /// </summary>
        [NotNull]
        public ItemCollection<TNode> IncrementalNodes
        {
            get { return _incrementalNodes ?? (_incrementalNodes = new ItemCollection<TNode>()); }
            set { _incrementalNodes = value; }
        }
        private ItemCollection<TNode> _incrementalNodes;

        /// <summary>
        ///   Collection of edges to be laid out preferably incrementally.
        /// </summary>
        [NotNull]
        public ItemCollection<TEdge> IncrementalEdges
        {
            get { return _incrementalEdges ?? (_incrementalEdges = new ItemCollection<TEdge>()); }
            set { _incrementalEdges = value; }
        }
        private ItemCollection<TEdge> _incrementalEdges;

        /// <summary>
        /// Readonly and without a setter, so callers always read from the one dictionary that
        /// AddDataTo clears and registers.
        /// </summary>
        private readonly IMapper<TNode, int?> layerIndicesResultMapper = new DictionaryMapper<TNode, int?>(null);

        /// <summary>
        ///   Gets an <see cref="IMapper&lt;TNode, Nullable&lt;Int32&gt;&gt;">IMapper&lt;TNode, Nullable&lt;int&gt;&gt;</see> instance to store the final layer indices of the nodes
        /// </summary>
        [NotNull]
        public IMapper<TNode, int?> LayerIndicesResult
        {
            get { return layerIndicesResultMapper; }
        }

        /// <summary>
        /// Same as the layer index mapper: one dictionary, kept for the lifetime of this object.
        /// </summary>
        private readonly IMapper<TNode, int?> sequenceIndicesResultMapper = new DictionaryMapper<TNode, int?>(null);

        /// <summary>
        ///   Gets an <see cref="IMapper&lt;TNode, Nullable&lt;Int32&gt;&gt;">IMapper&lt;TNode, Nullable&lt;int&gt;&gt;</see> instance to store the final sequence indices of the nodes
        /// </summary>
        [NotNull]
        public IMapper<TNode, int?> SequenceIndicesResult
        {
            get { return sequenceIndicesResultMapper; }
        }
        /// <summary>
        ///   Gets or sets the <see cref="LayoutGridData{TNode,TEdge,TNodeLabel,TEdgeLabel}" />
        ///   to be used by the final orthogonal edge router layout stage.
        /// </summary>
        [NotNull]
        public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
        {
            get { return _layoutGridData ?? (_layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
            set { _layoutGridData = value; }
        }
        private LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> _layoutGridData;
        /// <summary>
        ///   Gets or sets a mapping defining the core nodes to be used by the <see cref="BfsLayerAssigner" />.
        /// </summary>
        [NotNull]
        public ItemCollection<TNode> BfsLayerAssignerCoreNodes
        {
            get { return _bfsLayerAssignerCoreNodes ?? (_bfsLayerAssignerCoreNodes = new ItemCollection<TNode>()); }
            set { _bfsLayerAssignerCoreNodes = value; }
        }
        private ItemCollection<TNode> _bfsLayerAssignerCoreNodes;

      /// <summary>
      ///   Gets or sets a mapping defining the indices of the layers nodes have to be placed in, if the
      ///   <see cref="GivenLayersAssigner" /> is used.
      /// </summary>
      [NotNull]
      public ItemMapping<TNode, int> GivenLayersIndices
      {
        // Nodes without an entry read layer index 0.
        get { return _givenLayerIndices ?? (_givenLayerIndices = new ItemMapping<TNode, int>(0)); }
        set { _givenLayerIndices = value; }
      }

      private ItemMapping<TNode, int> _givenLayerIndices;

        /// <summary>
        /// Returns a <see cref="IMapper{TKey,TValue}"/> instance which maps edges to their
        /// directedness value.
        /// </summary>
        /// <seealso cref="LayoutKeys.EdgeDirectednessDataKey"/>
        [NotNull]
        public ItemMapping<TEdge, double> EdgeDirectedness
        {
          get {
            if (_directedness == null)
            {
                var mapping = new ItemMapping<TEdge, double>(0);
                // The constructor value 0 is replaced by a default of 1, so edges without an entry
                // count as directed. The setter wraps assigned mappings the same way, so a default
                // of 1 also holds for mappings supplied by callers.
                mapping.DefaultValue = 1;
                _directedness = mapping;
            }
            return _directedness; }
          // Wrapping keeps the default of 1 even when the caller's mapping was built with another
          // fallback.
          set { _directedness = LayoutExtensions.WithDefault(value, 1); }
        }
        private ItemMapping<TEdge, double> _directedness;

        /// <summary>
        /// Returns a <see cref="IMapper{TKey,TValue}"/> instance which maps edges to their
        /// thickness.
        /// </summary>
        /// <remarks>
        /// The thickness of an edge determines how thick the drawn edge will be and how many edges can pass a certain
        /// point. The exact semantic used depends on the underlying implementation. The default value is 0.0.
        /// </remarks>
        /// <seealso cref="HierarchicalLayout.EdgeThicknessDataKey"/>
        [NotNull]
        public ItemMapping<TEdge, double> EdgeThickness
        {
            get { return _edgeThickness ?? (_edgeThickness = new ItemMapping<TEdge, double>(0)); }
            set { _edgeThickness = value; }
        }
        private ItemMapping<TEdge, double> _edgeThickness;

        /// <summary>
        ///   Sets/Gets the crossing costs of edges.
        /// </summary>
        /// <remarks>
        /// Gets a <see cref="IMapper{TKey,TValue}" /> which contains the edge crossing costs of the edge.
        /// 
        /// An edge crossing cost factor can be used to express that an edge should be crossed less/more often
        /// than other edges. The higher the crossing costs of an edge, the fewer edges will try to cross it.
        /// 
        /// The default value for edge crossing costs is 1.0.
        /// </remarks>
        /// <seealso cref="HierarchicalLayout.EdgeCrossingCostDataKey" />
        [NotNull]
        public ItemMapping<TEdge, double> EdgeCrossingCosts
        {
            get
            {
                if (_edgeCrossingCosts == null)
                {
                    var mapping = new ItemMapping<TEdge, double>(0);
                    // The default of 1 matches the documented crossing cost. The setter applies it
                    // to assigned mappings as well.
                    mapping.DefaultValue = 1;
                    _edgeCrossingCosts = mapping;
                }
                return _edgeCrossingCosts;
            }
            set { _edgeCrossingCosts = LayoutExtensions.WithDefault(value, 1); }
        }
        private ItemMapping<TEdge, double> _edgeCrossingCosts;

        /// <summary>
        ///   Sets/Gets the cost factor to route an edge through the bend switching area of a group node.
        /// </summary>
        /// <seealso cref="HierarchicalLayout.GroupBorderCrossingCostDataKey" />
        [NotNull]
        public ItemMapping<TNode, double> GroupBorderCrossingCosts
        {
            get
            {
                if (_groupBorderCrossingCosts == null)
                {
                    var mapping = new ItemMapping<TNode, double>(0);
                    // Group border crossing costs fall back to 5 for group nodes without an entry.
                    // This holds both for the lazily created mapping and for assigned ones.
                    mapping.DefaultValue = 5;
                    _groupBorderCrossingCosts = mapping;
                }
                return _groupBorderCrossingCosts;
            }
            // The literal matches the getter's default of 5, so both paths give the same fallback.
            set { _groupBorderCrossingCosts = LayoutExtensions.WithDefault(value, 5.0); }
        }
        private ItemMapping<TNode, double> _groupBorderCrossingCosts;

        /// <summary>
        /// Gets a <see cref="IMapper{TKey,TValue}" /> that specifies which label candidate is to be
        /// used for an edge label.
        /// </summary>
        [NotNull]
        public ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements
        {
            get { return _edgeLabelPreferredPlacements ?? (_edgeLabelPreferredPlacements = new ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>(null)); }
            set { _edgeLabelPreferredPlacements = value; }
        }
        private ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> _edgeLabelPreferredPlacements;
        /// <summary>
        ///   Gets or sets which nodes are to receive their port coordinates in a centered uniformly distributed order on node sides.
        /// </summary>
        [NotNull]
        public ItemCollection<TNode> UniformPortAssignmentGroups
        {
            get { return _uniformPortAssignmentGroups ?? (_uniformPortAssignmentGroups = new ItemCollection<TNode>()); }
            set { _uniformPortAssignmentGroups = value; }
        }
        private ItemCollection<TNode> _uniformPortAssignmentGroups;
        /// <summary>
        ///   Gets or sets which nodes are to receive a tabular layout.
        /// </summary>
        [NotNull]
        public ItemCollection<TNode> TabularGroups
        {
            get { return _tabularGroups ?? (_tabularGroups = new ItemCollection<TNode>()); }
            set { _tabularGroups = value; }
        }
        private ItemCollection<TNode> _tabularGroups;
        /// <summary>
        /// Gets or sets the mapping that provides the comparators defining the order of children of a given tabular/banded group node.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, Comparison<TNode>> TabularGroupChildComparisons
        {
            get { return _tabularGroupChildComparisons ?? (_tabularGroupChildComparisons = new ItemMapping<TNode, Comparison<TNode>>(null)); }
            set { _tabularGroupChildComparisons = value; }
        }
        private ItemMapping<TNode, Comparison<TNode>> _tabularGroupChildComparisons;

        /// <summary>
        /// Copies every configured option into the layout graph under its data key, skipping those
        /// that were never touched. It also prepares the two result mappers. The entries
        /// NodesBeforeBus and GridComponentRootOffsets are read through their properties, so they
        /// are always registered, as empty or zero mappings if nothing was set.
        /// </summary>
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
        {
            // Caller points are converted to PointD paths before the algorithm sees them.
            LoadData<IEnumerable<IPoint>, IEnumerable<PointD>>(layoutDataGraph, HierarchicalLayout.AlternativeEdgePathDataKey, _alternativeEdgePaths, edgePath => edgePath.Select(point => point.ToPointD()));
            // Bounds are passed on as RectD values.
            LoadData<IRectangle, IRectangle>(layoutDataGraph, HierarchicalLayout.AlternativeGroupBoundsDataKey, _alternativeGroupBounds, bounds => bounds.ToRectD());
            LoadData(layoutDataGraph, HierarchicalLayout.FolderNodesDataKey, _folderNodes);
            LoadData(layoutDataGraph, HierarchicalLayout.CriticalEdgePriorityDataKey, _criticalEdgePriorities);
            LoadData(layoutDataGraph, HierarchicalLayout.GroupBorderCrossingCostDataKey, _groupBorderCrossingCosts);

            var edgeDescriptorsMapper = _edgeDescriptors;
            var nodeDescriptorsMapper = _nodeDescriptors;
            var nodeMarginsMapper = _nodeMargins;
            var nodeTypesMapper = _nodeTypes;
            var sourceGroupIdsMapper = _sourceGroupIds;
            var targetGroupIdsMapper = _targetGroupIds;

            LoadData(layoutDataGraph, HierarchicalLayout.EdgeDescriptorDataKey, edgeDescriptorsMapper);
            LoadData(layoutDataGraph, HierarchicalLayout.NodeDescriptorDataKey, nodeDescriptorsMapper);
            LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMarginsMapper);
            LoadData(layoutDataGraph, LayoutKeys.NodeTypeDataKey, nodeTypesMapper);
            LoadData(layoutDataGraph, LayoutKeys.SourceEdgeGroupIdDataKey, sourceGroupIdsMapper);
            LoadData(layoutDataGraph, LayoutKeys.TargetEdgeGroupIdDataKey, targetGroupIdsMapper);

            // Port data is forwarded only if the Ports property was read or set.
            if (_ports != null)
            {
                _ports.Apply(layoutDataGraph);
            }
            // When critical edges should cross less, the crossing cost handed to the algorithm is
            // built per edge as the larger of (priority + 1) and the edge's own crossing cost. For
            // example, priority 2 with cost 1 gives 3, and priority 0 with cost 4 gives 4. An edge
            // with no priority (0) therefore gets at least 1. This path runs only when priorities
            // were actually set or read; otherwise the plain crossing costs below are used.
            if (ReduceCriticalEdgeCrossings && _criticalEdgePriorities != null)
            {
                ItemMapping<TEdge, double> consideringCriticalEdgesCrossingCosts = new ItemMapping<TEdge, double>(0);
                consideringCriticalEdgesCrossingCosts.Mapper =
                  new DictionaryMapper<TEdge, double>(0);
                IMapper<TEdge, double> prioritiesMap = _criticalEdgePriorities.CreateMapping();
                // With no crossing cost mapping, every edge counts as cost 1.0, the documented
                // default.
                IMapper<TEdge, double> edgeCrossingMap = _edgeCrossingCosts?.CreateMapping();
                // Only edges present in the layout graph at this call get an entry. Any other edge
                // reads the dictionary default of 0.
                foreach (TEdge edge in layoutDataGraph.Edges)
                {
                    double priority = prioritiesMap[edge];
                    double crossingCost = edgeCrossingMap?[edge] ?? 1.0;
                    consideringCriticalEdgesCrossingCosts.Mapper[edge] =
                        Math.Max(priority + 1, crossingCost);
                }
                // This replaces the registration of EdgeCrossingCosts, so the two paths never both
                // register this key.
                LoadData(layoutDataGraph, HierarchicalLayout.EdgeCrossingCostDataKey, consideringCriticalEdgesCrossingCosts);
            }
            else
            {
                // add the mappings only to the data provider if we really get some crossing cost information
                LoadData(layoutDataGraph, HierarchicalLayout.EdgeCrossingCostDataKey, _edgeCrossingCosts);
            }

            // Layer constraints are forwarded only if the LayerConstraints property was read or
            // set.
            if (_layerConstraints != null)
            {
                _layerConstraints.ApplyTo(layoutDataGraph);
            }

            // Sequence constraints are forwarded under the same rule.
            if (_sequenceConstraints != null)
            {
                _sequenceConstraints.Apply(layoutDataGraph);
            }
            if (_incrementalNodes != null)
            {
                // A node in the collection gets LayerIncrementally and every other node gets None.
                // The delegate is evaluated when the algorithm looks a node up.
                IMapper<TNode, bool> incrementalNodesMapper = _incrementalNodes.CreateMapping();
                IMapper<TNode, IncrementalNodeHint> incrementalNodeHintMapper =
                    Mappers.FromDelegate<TNode, IncrementalNodeHint>(
                        node => incrementalNodesMapper[node] ? IncrementalNodeHint.LayerIncrementally : IncrementalNodeHint.None, null);
                LoadData(layoutDataGraph, HierarchicalLayout.IncrementalNodeHintsDataKey, incrementalNodeHintMapper);
            }
            if (_incrementalEdges != null)
            {
                // An edge in the collection gets SequenceIncrementally and every other edge gets
                // None.
                IMapper<TEdge, bool> incrementalEdgesMapper = _incrementalEdges.CreateMapping();
                IMapper<TEdge, IncrementalEdgeHint> incrementalEdgeHintMapper =
                    Mappers.FromDelegate<TEdge, IncrementalEdgeHint>(
                        edge => incrementalEdgesMapper[edge] ? IncrementalEdgeHint.SequenceIncrementally : IncrementalEdgeHint.None, null);
                LoadData(layoutDataGraph, HierarchicalLayout.IncrementalEdgeHintsDataKey, incrementalEdgeHintMapper);
            }
            if (_subcomponents != null)
            {
                _subcomponents.AddDataTo(layoutDataGraph, HierarchicalLayout.SubcomponentDescriptorDataKey);
            }
            if (_gridComponents != null)
            {
                _gridComponents.AddDataTo(layoutDataGraph, HierarchicalLayout.GridComponentDescriptorDataKey);
            }
            // Read through the property rather than the field, so this key is registered even when
            // no node was added.
            LoadData(layoutDataGraph, GridComponentDescriptor.PlaceBeforeBusDataKey, NodesBeforeBus);
            // Also read through the property. Nodes without an entry get a root offset of 0.
            LoadData(layoutDataGraph, GridComponentDescriptor.RootOffsetDataKey, GridComponentRootOffsets);
            ((DictionaryMapper<TNode, int?>) layerIndicesResultMapper).Clear();
            LoadData(layoutDataGraph, HierarchicalLayout.LayerIndexResultDataKey, LayerIndicesResult);
            ((DictionaryMapper<TNode, int?>) sequenceIndicesResultMapper).Clear();
            LoadData(layoutDataGraph, HierarchicalLayout.SequenceIndexResultDataKey, SequenceIndicesResult);
            // Grid data is forwarded only if the LayoutGridData property was read or set.
            if (_layoutGridData != null)
            {
                _layoutGridData.Apply(layoutDataGraph);
            }
            LoadData(layoutDataGraph, BfsLayerAssigner.CoreNodesDataKey, _bfsLayerAssignerCoreNodes);
            LoadData(layoutDataGraph, GivenLayersAssigner.LayerIndexDataKey, _givenLayerIndices);
            // Directedness values are widened to nullable doubles. The identity lambda only
            // changes the type.
            LoadData<double, double?>(layoutDataGraph, LayoutKeys.EdgeDirectednessDataKey, _directedness, dir => dir);
            LoadData(layoutDataGraph, HierarchicalLayout.EdgeThicknessDataKey, _edgeThickness);
            LoadData(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, _edgeLabelPreferredPlacements);
            LoadData(layoutDataGraph, HierarchicalLayout.UniformPortAssignmentGroupsDataKey, _uniformPortAssignmentGroups);
            LoadData(layoutDataGraph, HierarchicalLayout.TabularGroupsDataKey, _tabularGroups);
            LoadDataNodeLocaltoOrig(layoutDataGraph, HierarchicalLayout.TabularGroupChildComparisonDataKey, _tabularGroupChildComparisons);
        }
    }
}
