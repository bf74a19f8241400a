using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Orthogonal 
{
	/// <summary>
	/// A class containing the data for well-tailored orthogonal layouts and provides a fast data provider access.
	/// </summary>
	/// <typeparam name="TNode">the type of the nodes </typeparam>
	/// <typeparam name="TEdge">the type of the edges</typeparam>
	/// <typeparam name="TNodeLabel">the type of a node label</typeparam>
	/// <typeparam name="TEdgeLabel">the type of an edge label</typeparam>
	/// <seealso cref="OrthogonalLayout"/>
	/// <seealso cref="OrthogonalLayoutEdgeDescriptor"/>
	public sealed class OrthogonalLayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel> : LayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel>
		where TNode : class 
		where TEdge : class 
		where TNodeLabel : class 
		where TEdgeLabel : class 
	{
		private ItemMapping<TEdge,OrthogonalLayoutEdgeDescriptor> edgeDescriptorsField;

		/// <summary>
		/// Gets or sets the mapping of edges to their algorihtm-specific settings.
		/// </summary>
		/// <seealso cref="OrthogonalLayoutEdgeDescriptor"/>
		[NotNull]
		public ItemMapping<TEdge,OrthogonalLayoutEdgeDescriptor> EdgeDescriptors 
		{
			// Created lazily with a null default, so reading the property never returns null;
			// until it is read or assigned, ApplyTo registers nothing for this key.
			get { return edgeDescriptorsField ?? (edgeDescriptorsField = new ItemMapping<TEdge,OrthogonalLayoutEdgeDescriptor>(null)); }
			set { edgeDescriptorsField = value; }
		}

		private ItemMapping<TEdge,double> edgeOrientationField;

		/// <summary>
		/// Gets or sets (preferred) edge orientations as specific (possibly relative) angles. 
		/// 0 means horizontal, 90 means vertical orientation.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdge,double> EdgeOrientation
		{
			// An unmapped edge gets orientation 0, which the summary above defines as horizontal.
			get { return edgeOrientationField ?? (edgeOrientationField = new ItemMapping<TEdge,double>(0.0)); }
			set { edgeOrientationField = value; }
		}

		private ItemMapping<TEdge,double> edgeDirectednessField;

		/// <summary>
		/// Gets or sets the mapping of edges to their directedness (the weighting for (undirected) edges that point from the 
		/// source towards the target).
		/// </summary>
		[NotNull]
		public ItemMapping<TEdge,double> EdgeDirectedness
		{
			// Unmapped edges get directedness 0; ApplyTo widens the stored doubles to nullable
			// before registering them.
			get { return edgeDirectednessField ?? (edgeDirectednessField = new ItemMapping<TEdge,double>(0.0)); }
			set { edgeDirectednessField = value; }
		}

		private ItemMapping<TEdge,double> edgeCrossingCostsField;

		/// <summary>
		/// Gets or sets the mapping of edges to their custom edge crossing costs.
		/// </summary>
		/// <remarks>
		/// A value of <c>0</c> means that the edge has no crossing costs assigned to it. Values
		/// greater than <c>0</c> can be used to effect variable importance of edges. 
		/// 
		/// If this data provider is <c>null</c> at the time of the layout calculation, 
		/// the algorithm will assume crossing costs of <c>1</c> for all edges.
		/// </remarks>
		[NotNull]
		public ItemMapping<TEdge,double> EdgeCrossingCosts 
		{
			get
			{
				if (edgeCrossingCostsField == null)
				{
					// Unlike the other mappings, the fallback here is set to 1 rather than left at
					// the constructor default of 0, so an edge with no entry counts as one
					// crossing.
					edgeCrossingCostsField = new ItemMapping<TEdge,double>(0.0);
					edgeCrossingCostsField.DefaultValue = 1;
				}
				return edgeCrossingCostsField;
			}
			// A mapping assigned from outside is passed through Given with 1, so crossing costs
			// default to 1 whether the mapping came from the getter or the setter.
			set { edgeCrossingCostsField = LayoutExtensions.WithDefault(value, 1); }
		}

		private ItemMapping<TEdge,double> edgeBendCostsField;

		/// <summary>
		/// Gets or sets the mapping of edges to their custom edge bend costs.
		/// </summary>
		/// <remarks>
		/// A value of <c>0</c> means that the edge has no custom costs assigned to it. Values
		/// greater than <c>0</c> can be used to effect variable importance of edges. 
		/// 
		/// If this data provider is <c>null</c> at the time of the layout calculation, 
		/// the algorithm will assume bend costs of <c>1</c> for all edges.
		/// </remarks>
		[NotNull]
		public ItemMapping<TEdge,double> EdgeBendCosts 
		{
			get
			{
				if (edgeBendCostsField == null)
				{
					// The fallback is 1, not 0, so an edge the mapping does not cover still costs
					// one unit per bend.
					edgeBendCostsField = new ItemMapping<TEdge,double>(0.0);
					edgeBendCostsField.DefaultValue = 1;
				}
				return edgeBendCostsField;
			}
			// Assigned mappings are given the same fallback of 1 through Given as the lazily
			// created one.
			set { edgeBendCostsField = LayoutExtensions.WithDefault(value, 1); }
		}

		private ItemMapping<TEdge,object> sourceGroupIdsField;

		/// <summary>
		/// Gets or sets the mapping of edges to the identifiers that denote their source edge group membership.
		/// </summary>
		/// <remarks>
		/// <para>
		/// If an edge is indicated as member of a group, it means that the edge
		/// shall start from the group instead of from its original source. 
		/// The edge group shall serve as common source point for all group members.
		/// </para>
		/// <para>
		/// Generally, edges in the same group shall not cross each other if this is avoidable.
		/// </para>
		/// </remarks>
		[NotNull]
		public ItemMapping<TEdge,object> SourceGroupIds
		{
			// A null group id, the default, leaves the edge out of every source group.
			get { return sourceGroupIdsField ?? (sourceGroupIdsField = new ItemMapping<TEdge,object>(null)); }
			set { sourceGroupIdsField = value; }
		}

		private ItemMapping<TEdge,object> targetGroupIdsField;

		/// <summary>
		/// Gets or sets the mapping of edges to the identifiers that denote their target edge group membership.
		/// </summary>
		/// <remarks>
		/// <para>
		/// If an edge is indicated as member of a group, it means that the edge
		/// shall end at the group instead of at its original target. 
		/// The edge group shall serve as common target point for all group members.
		/// </para>
		/// <para>
		/// Generally, edges in the same group shall not cross each other if this is avoidable.
		/// </para>
		/// </remarks>
		[NotNull]
		public ItemMapping<TEdge,object> TargetGroupIds
		{
			// A null group id, the default, leaves the edge out of every target group.
			get { return targetGroupIdsField ?? (targetGroupIdsField = new ItemMapping<TEdge,object>(null)); }
			set { targetGroupIdsField = value; }
		}

		private ItemMapping<TNode,object> nodeTypesField;

		/// <summary>
		/// Gets or sets the mapping of nodes to nodetypes. 
		/// Some nodetypes allow changing the reference point of a node.
		/// Please refer to <see cref="zaldaNia.Layout.LayoutKeys.NodeCenterDataKey"/>.
		/// </summary>
		/// <seealso cref="zaldaNia.Layout.LayoutKeys.NodeCenterDataKey"/>
		[NotNull]
		public ItemMapping<TNode,object> NodeTypes
		{
			get { return nodeTypesField ?? (nodeTypesField = new ItemMapping<TNode,object>(null)); }
			set { nodeTypesField = value; }
		}

		private ItemMapping<TNode,InsetsD?> nodeMarginsField;

		/// <summary>
		/// Gets or sets the mapping of nodes to their margins. 
		/// </summary>
		[NotNull]
		public ItemMapping<TNode,InsetsD?> NodeMargins
		{
			// The default is null rather than a zero InsetsD, so an unmapped node reads as having
			// no margin entry.
			get { return nodeMarginsField ?? (nodeMarginsField = new ItemMapping<TNode,InsetsD?>(null)); }
			set { nodeMarginsField = value; }
		}

		private ItemMapping<TEdgeLabel,EdgeLabelPreferredPlacement> edgeLabelPreferredPlacementsField;

		/// <summary>
		/// Gets or sets a mapping of edge labels to their preferred placement.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdgeLabel,EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements
		{
			get { return edgeLabelPreferredPlacementsField ?? (edgeLabelPreferredPlacementsField = new ItemMapping<TEdgeLabel,EdgeLabelPreferredPlacement>(null)); }
			set { edgeLabelPreferredPlacementsField = value; }
		}

		private BasicPortData<TNode,TEdge,TNodeLabel,TEdgeLabel> portsField;

		/// <summary>
		/// Gets or sets simple node port data.
		/// </summary>
		[NotNull]
		public BasicPortData<TNode,TEdge,TNodeLabel,TEdgeLabel> Ports
		{
			get { return portsField ?? (portsField = new BasicPortData<TNode,TEdge,TNodeLabel,TEdgeLabel>()); }
			set { portsField = value; }
		}

		/// <summary>
		/// Initializes the graph annotations based on the values in this instance.
		/// </summary>
		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutDataGraph) 
		{
			// Each mapping is passed as its backing field, not through its property, so a property
			// that was never read or set adds no key to the graph.
			LoadData(layoutDataGraph, OrthogonalLayout.EdgeDescriptorDataKey, edgeDescriptorsField);
			LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMarginsField);
			LoadData(layoutDataGraph, LayoutKeys.NodeTypeDataKey, nodeTypesField);
			// The conversion lambda only widens double to double?, because the key expects
			// nullable values.
			LoadData<double, double?>(layoutDataGraph, OrthogonalLayout.EdgeOrientationDataKey, edgeOrientationField, orientation => orientation);
			LoadData<double, double?>(layoutDataGraph, LayoutKeys.EdgeDirectednessDataKey, edgeDirectednessField, dir => dir);
			LoadData(layoutDataGraph, OrthogonalLayout.EdgeCrossingCostDataKey, edgeCrossingCostsField);
			LoadData(layoutDataGraph, OrthogonalLayout.EdgeBendCostDataKey, edgeBendCostsField);
			LoadData(layoutDataGraph, LayoutKeys.SourceEdgeGroupIdDataKey, sourceGroupIdsField);
			LoadData(layoutDataGraph, LayoutKeys.TargetEdgeGroupIdDataKey, targetGroupIdsField);
			// placement
			LoadData(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, edgeLabelPreferredPlacementsField);
			// ports
			if (portsField != null) 
			{
				Ports.Apply(layoutDataGraph);
			}
		}
	}
}
