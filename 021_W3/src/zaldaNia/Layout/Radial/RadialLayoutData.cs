using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Algorithms;
using zaldaNia.Annotations;


#pragma warning disable 109,1591

namespace zaldaNia.Layout.Radial
{
	/// <summary>
	/// Encapsulates layout data that may be registered for a <see cref="RadialLayout" /> instance.
	/// </summary>
	public sealed class RadialLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
		: LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
		where TNode : class
		where TEdge : class
		where TNodeLabel : class
		where TEdgeLabel : class
	{
		private ItemCollection<TNode> centerNodes;
		private ItemMapping<TNode, InsetsD?> nodeMargins;
		private ItemMapping<TEdge, EdgeBundleDescriptor> edgeBundleDescriptors;
		private ItemMapping<TNode, int> layerIds;
		private ItemMapping<TNode, object> nodeTypes;
		private ChildOrderData<TNode, TEdge> childOrder;
		private ItemCollection<TEdge> nonTreeEdges;
		private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> ports;
		private readonly IMapper<TNode, RadialLayout.NodePlacementResult> nodePlacementResult = new DictionaryMapper<TNode, RadialLayout.NodePlacementResult>(default(RadialLayout.NodePlacementResult));

		///	<summary>
		///	Gets or sets the custom root nodes. This data is registered under <see cref="RadialLayout.CenterNodesDataKey" /> of the layout algorithm instance.
		/// </summary>
		[NotNull]
		public ItemCollection<TNode> CenterNodes { get { return centerNodes ?? (centerNodes = new ItemCollection<TNode>()); } set { centerNodes = value; } }
		
		/// <summary>
		/// Gets the mapping that receives the <see cref="RadialLayout.NodePlacementResult"/> values for all nodes.
		/// This data is registered under <see cref="RadialLayout.NodePlacementResultDataKey"/>.
		/// </summary>
		[NotNull]
		public IMapper<TNode, RadialLayout.NodePlacementResult> NodePlacementsResult {
		get { return nodePlacementResult; }}
		
		/// <summary>
		/// Gets or sets the node margins. This data is registered under <see cref="LayoutKeys.NodeMarginDataKey"/>.
		/// </summary>
		[NotNull]
		public ItemMapping<TNode, InsetsD?> NodeMargins { get { return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(null)); } set { nodeMargins = value; } }
		
		/// <summary>
		/// Gets or sets the edge bundle descriptors. This data is registered under <see cref="EdgeBundling.EdgeBundleDescriptorDataKey"/>.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdge, EdgeBundleDescriptor> EdgeBundleDescriptors { get { return edgeBundleDescriptors ?? (edgeBundleDescriptors = new ItemMapping<TEdge, EdgeBundleDescriptor>(null)); } set { edgeBundleDescriptors = value; } }
		
		///	<summary>
		///	Gets or sets an optional node-to-number mapping that specifies to which layer a node belongs.
		/// </summary>
		///	<remarks>
		/// This data is registered under <see cref="RadialLayout.LayerIdDataKey"/>.
		/// </remarks>
		[NotNull]
		public ItemMapping<TNode, int> LayerIds { get { return layerIds ?? (layerIds = new ItemMapping<TNode, int>(0)); } set { layerIds = value; } }
		
		/// <summary>
		/// Gets or sets the layout data provider that contains the node types.
		/// This data is registered under <see cref="LayoutKeys.NodeTypeDataKey"/> of the layout algorithm instance.
		/// </summary>
		[NotNull]
		public ItemMapping<TNode, object> NodeTypes { get { return nodeTypes ?? (nodeTypes = new ItemMapping<TNode, object>(null)); } set { nodeTypes = value; } }
		
		///	<summary>
		///	Gets or sets the data structure that specifies the cyclical sorting of outgoing edges for each node.
		/// </summary>
		///	<remarks>
		/// This data is registered under <see cref="RadialLayout.OutEdgeComparisonDataKey" />.
		/// </remarks>
		[NotNull]
		public ChildOrderData<TNode, TEdge> ChildOrder { get { return childOrder ?? (childOrder = new ChildOrderData<TNode,TEdge>()); } set { childOrder = value; } }
		
		/// <summary>
		/// Provides or sets a collection of all edges that should <b>not</b> be part of the spanning tree.
		/// This layout data is registered under <see cref="TreeReductionStage.NonTreeEdgesDataKey"/>
		/// </summary>
		[NotNull]
		public ItemCollection<TEdge> NonTreeEdges { get { return nonTreeEdges ?? (nonTreeEdges = new ItemCollection<TEdge>()); } set { nonTreeEdges = value; } }
		
		/// <summary>
		/// Provides or sets preferred placement data for edge ports.
		/// </summary>
		[NotNull]
		public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports { get { return ports ?? (ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); } set { ports = value; } }
		
		/// <summary>
		/// Registers every configured item under its data key for one layout run. Fields still null
		/// are passed through as they stand, so unset data is left for the registration helpers to
		/// handle.
		/// </summary>
		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
		{
			
			// The field is used here, not the property, so reading the data never creates an empty
			// collection as a side effect.
			LoadData(layoutDataGraph, RadialLayout.CenterNodesDataKey, centerNodes);
			((DictionaryMapper<TNode, RadialLayout.NodePlacementResult>) NodePlacementsResult).Clear();
			// The shared result mapper is cleared first, so placements from an earlier run never
			// linger for nodes the current run does not write.
			LoadData<RadialLayout.NodePlacementResult>(layoutDataGraph, RadialLayout.NodePlacementResultDataKey, NodePlacementsResult);
			LoadData<InsetsD?>(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
			LoadData<EdgeBundleDescriptor>(layoutDataGraph, EdgeBundling.EdgeBundleDescriptorDataKey, edgeBundleDescriptors);
			LoadData<int>(layoutDataGraph, RadialLayout.LayerIdDataKey, layerIds);
			LoadData<object>(layoutDataGraph, LayoutKeys.NodeTypeDataKey, nodeTypes);
			// The property is used here, not the field, so a child order object always exists, and
			// its comparison is built from the current graph.
			LoadDataEdgeLocaltoOrig(layoutDataGraph, RadialLayout.OutEdgeComparisonDataKey, ChildOrder.GetOutEdgeComparisons<TNodeLabel, TEdgeLabel>(layoutDataGraph));
			LoadData(layoutDataGraph, TreeReductionStage.NonTreeEdgesDataKey, nonTreeEdges);
			// Port data registers itself only when it was set; the getter would otherwise create
			// an empty instance.
			if (ports != null)
			{
				ports.Apply(layoutDataGraph);
			}
		}
	}
}
