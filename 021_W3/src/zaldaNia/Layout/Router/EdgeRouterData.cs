using System;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Router
{
	/// <summary>
	/// Implementation of <see cref="T:zaldaNia.Layout.LayoutData" /> that is specialized for <see cref="T:zaldaNia.Layout.Router.EdgeRouter" />.
	/// </summary>
	/// <remarks>
	/// It can contain data providers for the properties of <see cref="T:zaldaNia.Layout.Router.EdgeRouter" /> that can be configured on a per-scope and per-edge basis.
	/// </remarks>
	/// <seealso cref="T:zaldaNia.Layout.Router.EdgeRouter" />
	/// <typeparam name="TNode">The node type of the associated graph.</typeparam>
	/// <typeparam name="TEdge">The edge type of the associated graph.</typeparam>
	/// <typeparam name="TNodeLabel">The node label type of the associated graph.</typeparam>
	/// <typeparam name="TEdgeLabel">The edge label type of the associated graph.</typeparam>
	public sealed class EdgeRouterData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
	{
		private EdgeRouterScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel> scope;

		private ItemMapping<TEdge, EdgeRouterEdgeDescriptor> edgeDescriptors;

		private ItemMapping<TNodeLabel, double> nodeLabelCrossingCostFactors;

		private ItemMapping<TEdgeLabel, double> edgeLabelCrossingCostFactors;

		private ItemMapping<TNode, InsetsD?> nodeMargins;

		private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> ports;

		private ItemMapping<TEdge, object> sourceGroupIds;

		private ItemMapping<TEdge, object> targetGroupIds;

		private ItemCollectionMapping<TEdge, BusDescriptor> buses;

		private LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutGridData;

		private ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> edgeLabelPreferredPlacements;

		private Comparison<TEdge> edgeProcessingComparison;

		/// <summary>
		/// Gets the per-scope data.
		/// </summary>
		[NotNull]
		public EdgeRouterScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel> Scope
		{
			get
			{
				// This is created lazily on first read. The property therefore never returns null,
				// and repeated reads return the same instance.
				return scope ?? (scope = new EdgeRouterScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
			}
		}

		/// <summary>
		/// Gets or sets a per-edge data provider for custom settings.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdge, EdgeRouterEdgeDescriptor> EdgeDescriptors
		{
			get
			{
				// The fallback value for edges with no mapping is null, so the router has to cope
				// with edges that have no descriptor.
				return edgeDescriptors ?? (edgeDescriptors = new ItemMapping<TEdge, EdgeRouterEdgeDescriptor>(null));
			}
			set
			{
				edgeDescriptors = value;
			}
		}

		/// <summary>
		/// Gets or sets the per-node-label factors for the <see cref="P:zaldaNia.Layout.Router.EdgeRouterCosts.NodeLabelCrossingCost" />.
		/// </summary>
		[NotNull]
		public ItemMapping<TNodeLabel, double> NodeLabelCrossingCostFactors
		{
			get
			{
				// A newly created mapping uses 0.0 as its default factor, so labels that are not
				// mapped get a factor of zero.
				return nodeLabelCrossingCostFactors ?? (nodeLabelCrossingCostFactors = new ItemMapping<TNodeLabel, double>(0.0));
			}
			set
			{
				nodeLabelCrossingCostFactors = value;
			}
		}

		/// <summary>
		/// Gets or sets the per-edge-label factors for the <see cref="P:zaldaNia.Layout.Router.EdgeRouterCosts.EdgeLabelCrossingCost" />.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdgeLabel, double> EdgeLabelCrossingCostFactors
		{
			get
			{
				return edgeLabelCrossingCostFactors ?? (edgeLabelCrossingCostFactors = new ItemMapping<TEdgeLabel, double>(0.0));
			}
			set
			{
				edgeLabelCrossingCostFactors = value;
			}
		}

		/// <summary>
		/// Gets or sets the per-node margins.
		/// </summary>
		[NotNull]
		public ItemMapping<TNode, InsetsD?> NodeMargins
		{
			get
			{
				// The default is a null margin, not zero insets, so "no margin given" can be told
				// apart from an explicit zero margin.
				return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>((InsetsD?)null));
			}
			set
			{
				nodeMargins = value;
			}
		}

		/// <summary>
		/// Gets or sets the port constraints and candidates of the router.
		/// </summary>
		/// <value>The port constraints and candidate data.</value>
		[NotNull]
		public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
		{
			get
			{
				return ports ?? (ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
			}
			set
			{
				ports = value;
			}
		}

		/// <summary>
		/// Gets or sets the per-edge-source group identifier.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdge, object> SourceGroupIds
		{
			get
			{
				return sourceGroupIds ?? (sourceGroupIds = new ItemMapping<TEdge, object>(null));
			}
			set
			{
				sourceGroupIds = value;
			}
		}

		/// <summary>
		/// Gets or sets the per-edge-target group identifier.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdge, object> TargetGroupIds
		{
			get
			{
				return targetGroupIds ?? (targetGroupIds = new ItemMapping<TEdge, object>(null));
			}
			set
			{
				targetGroupIds = value;
			}
		}

		/// <summary>
		/// Gets or sets the per-edge bus descriptors.
		/// </summary>
		[NotNull]
		public ItemCollectionMapping<TEdge, BusDescriptor> Buses
		{
			get
			{
				return buses ?? (buses = new ItemCollectionMapping<TEdge, BusDescriptor>());
			}
			set
			{
				buses = value;
			}
		}

		/// <summary>
		/// Gets or sets the data configuration of the layout grid.
		/// </summary>
		[NotNull]
		public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
		{
			get
			{
				return layoutGridData ?? (layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
			}
			set
			{
				layoutGridData = value;
			}
		}

		/// <summary>
		/// Gets or sets the preferred placements for edge labels.
		/// </summary>
		[NotNull]
		public ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements
		{
			get
			{
				return edgeLabelPreferredPlacements ?? (edgeLabelPreferredPlacements = new ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>(null));
			}
			set
			{
				edgeLabelPreferredPlacements = value;
			}
		}

		/// <summary>
		/// Gets or sets a comparison that gives the order in which edges are processed.
		/// </summary>
		[CanBeNull]
		public Comparison<TEdge> EdgeProcessingComparison
		{
			get
			{
				return edgeProcessingComparison;
			}
			set
			{
				edgeProcessingComparison = value;
			}
		}

		/// <summary>
		/// The backing fields are passed here, not the properties. Mappings that were never read or
		/// set stay null, and no lazy instance is created just to register data.
		/// </summary>
		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
		{
			LoadData(layoutDataGraph, EdgeRouter.EdgeDescriptorDataKey, edgeDescriptors);
			LoadData(layoutDataGraph, EdgeRouter.NodeLabelCrossingCostFactorDataKey, nodeLabelCrossingCostFactors);
			LoadData(layoutDataGraph, EdgeRouter.EdgeLabelCrossingCostFactorDataKey, edgeLabelCrossingCostFactors);
			LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
			LoadData(layoutDataGraph, LayoutKeys.SourceEdgeGroupIdDataKey, sourceGroupIds);
			LoadData(layoutDataGraph, LayoutKeys.TargetEdgeGroupIdDataKey, targetGroupIds);
			LoadData(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, edgeLabelPreferredPlacements);
			// The sub-data objects are forwarded only if they were created. Null means nothing is
			// registered for them.
			buses?.Install(layoutDataGraph, EdgeRouter.BusDescriptorDataKey);
			scope?.Apply(layoutDataGraph);
			ports?.Apply(layoutDataGraph);
			layoutGridData?.Apply(layoutDataGraph);
			Comparison<TEdge> comparison = EdgeProcessingComparison;
			// A null comparison registers nothing, so the router keeps its own processing order.
			if (comparison != null)
			{
				LoadEdgeLocaltoOrig(layoutDataGraph, EdgeRouter.EdgeOrderDataKey, comparison);
			}
		}
	}
}
