using System;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Labeling
{
	using GenericLabelingData = zaldaNia.Layout.Labeling.GenericLabelingData<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.NodeLabel, zaldaNia.Layout.Graph.EdgeLabel>;
	using Node = zaldaNia.Layout.Graph.Node;
	using Edge = zaldaNia.Layout.Graph.Edge;
	using NodeLabel = zaldaNia.Layout.Graph.NodeLabel;
	using EdgeLabel = zaldaNia.Layout.Graph.EdgeLabel;
		
	/// <summary>
	/// This class provides the data for the
	/// <see cref="GenericLabeling"/>
	/// layout algorithm.
	/// </summary>
	/// <seealso cref="EdgeLabelCandidates" />
	/// <seealso cref="NodeLabelCandidates" />
	/// <seealso cref="EdgeLabelingCosts" />
	/// <seealso cref="NodeLabelingCosts" />
	/// <seealso cref="GenericLabeling.ModifyCandidates" />
	/// <seealso cref="GenericLabeling.ModifyWeights" />
	/// <seealso cref="NodeLabelCandidateProcessors" />
	/// <seealso cref="EdgeLabelCandidateProcessors" />
	public sealed class GenericLabelingData<TNode,TEdge,TNodeLabel,TEdgeLabel> : LayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel> where TNode:class where TEdge:class where TNodeLabel:class where TEdgeLabel:class
	{
		/// <summary>
		/// Writes into the same place-labels keys that GenericLabeling reads, so a scope set here
		/// takes precedence over FillEmptyScope.
		/// </summary>
		private readonly LabelScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel> scope = new LabelScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel>(LayoutKeys.PlaceNodeLabelsDataKey, LayoutKeys.PlaceEdgeLabelsDataKey);

		private ItemMapping<TEdgeLabel, LabelingCosts> edgeLabelingCosts;
		private ItemMapping<TNodeLabel, LabelingCosts> nodeLabelingCosts;
		private ItemMapping<TEdgeLabel, EdgeLabelCandidates> edgeLabelCandidates;
		private ItemMapping<TNodeLabel, NodeLabelCandidates> nodeLabelCandidates;
		private ItemMapping<TEdgeLabel, GenericLabeling.EdgeLabelCandidateProcessor> edgeLabelCandidateProcessors;
		private ItemMapping<TNodeLabel, GenericLabeling.NodeLabelCandidateProcessor> nodeLabelCandidateProcessors;

		private ItemMapping<TEdge, Object> sourceGroupIds;
		private ItemMapping<TEdge, Object> targetGroupIds;
		private ItemMapping<TNode, InsetsD?> nodeMargins;
		private ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> edgeLabelPreferredPlacements;

		private readonly IMapper<TNodeLabel, LabelCandidate> nodeLabelCandidatesResult = new DictionaryMapper<TNodeLabel, LabelCandidate>(null);
		private readonly IMapper<TEdgeLabel, LabelCandidate> edgeLabelCandidatesResult = new DictionaryMapper<TEdgeLabel, LabelCandidate>(null);

		/// <returns>the scope of labels</returns>
		[NotNull]
		public LabelScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel> Scope
		{
			get
			{
				return scope;
			}
		}

		/// <summary>
		/// Provides access to the mapping of edge labels to edge labeling costs
		/// </summary>
		/// <returns>a mapper that has been set previously via
		/// <see cref="EdgeLabelingCosts"/>.
		/// By default returns an empty mapper that returns null for all labels.
		/// </returns>
		[NotNull]
		public ItemMapping<TEdgeLabel, LabelingCosts> EdgeLabelingCosts
		{
			get
			{
				// The getter creates an empty mapping on first access and stores it, so the same
				// instance is returned afterwards unless replaced.
				return edgeLabelingCosts ?? (edgeLabelingCosts = new ItemMapping<TEdgeLabel, LabelingCosts>(null));
			}
			set
			{
				// Null may be assigned; the next get then creates a new empty mapping.
				edgeLabelingCosts = value;
			}
		}


		/// <summary>
		/// Provides access to the mapping of node labels to node labeling costs
		/// </summary>
		/// <returns>a mapper that has been set previously via
		/// <see cref="NodeLabelingCosts"/>.
		/// By default returns an empty mapper that returns null for all labels.
		/// </returns>
		[NotNull]
		public ItemMapping<TNodeLabel, LabelingCosts> NodeLabelingCosts
		{
			get
			{
				// Same lazy creation as for the edge label costs.
				return nodeLabelingCosts ?? (nodeLabelingCosts = new ItemMapping<TNodeLabel, LabelingCosts>(null));
			}
			set
			{
				nodeLabelingCosts = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of edge labels to edge label candidates.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="EdgeLabelCandidates"/>.</returns>
		/// <seealso cref="EdgeLabelCandidateProcessors"/>
		[NotNull]
		public ItemMapping<TEdgeLabel, EdgeLabelCandidates> EdgeLabelCandidates
		{
			get
			{
				// Created lazily on first read, so setting entries through the getter works
				// without assigning first.
				return edgeLabelCandidates ?? (edgeLabelCandidates = new ItemMapping<TEdgeLabel, EdgeLabelCandidates>(null));
			}
			set
			{
				edgeLabelCandidates = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of node labels to node label candidates.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="NodeLabelCandidates"/>.</returns>
		/// <seealso cref="NodeLabelCandidateProcessors"/>
		[NotNull]
		public ItemMapping<TNodeLabel, NodeLabelCandidates> NodeLabelCandidates
		{
			get
			{
				return nodeLabelCandidates ?? (nodeLabelCandidates = new ItemMapping<TNodeLabel, NodeLabelCandidates>(null));
			}
			set
			{
				nodeLabelCandidates = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of edge labels to edge label candidate processors.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="EdgeLabelCandidateProcessors"/>.
		/// By default returns an empty mapper that returns null
		/// for all labels.</returns>
		[NotNull]
		public ItemMapping<TEdgeLabel, GenericLabeling.EdgeLabelCandidateProcessor> EdgeLabelCandidateProcessors
		{
			get
			{
				// Processors are optional; an empty mapping yields null for every label.
				return edgeLabelCandidateProcessors ?? (edgeLabelCandidateProcessors = new ItemMapping<TEdgeLabel, GenericLabeling.EdgeLabelCandidateProcessor>(null));
			}
			set
			{
				edgeLabelCandidateProcessors = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of node labels to node label candidate processors.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="NodeLabelCandidateProcessors"/>.
		/// By default returns an empty mapper that returns null
		/// for all labels.</returns>
		[NotNull]
		public ItemMapping<TNodeLabel, GenericLabeling.NodeLabelCandidateProcessor> NodeLabelCandidateProcessors
		{
			get
			{
				return nodeLabelCandidateProcessors ?? (nodeLabelCandidateProcessors = new ItemMapping<TNodeLabel, GenericLabeling.NodeLabelCandidateProcessor>(null));
			}
			set
			{
				nodeLabelCandidateProcessors = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of edges to source group nodes.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="GenericLabelingData.SourceGroupIds"/>.
		/// By default returns an empty mapper that returns null
		/// for all edges.</returns>
		/// <seealso cref="TargetGroupIds"/>
		[NotNull]
		public ItemMapping<TEdge, Object> SourceGroupIds
		{
			get
			{
				// Lazily created; the field itself stays null until the getter or setter runs.
				return sourceGroupIds ?? (sourceGroupIds = new ItemMapping<TEdge, Object>(null));
			}
			set
			{
				sourceGroupIds = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of edges to target group nodes.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="GenericLabelingData.TargetGroupIds"/>.
		/// By default returns an empty mapper that returns null
		/// for all edges.</returns>
		/// <seealso cref="SourceGroupIds"/>
		[NotNull]
		public ItemMapping<TEdge, Object> TargetGroupIds
		{
			get
			{
				return targetGroupIds ?? (targetGroupIds = new ItemMapping<TEdge, Object>(null));
			}
			set
			{
				targetGroupIds = value;
			}
		}


		/// <summary>
		/// Provides access to the mapping of nodes to node margins.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="NodeMargins"/>.</returns>
		[NotNull]
		public ItemMapping<TNode, InsetsD?> NodeMargins
		{
			get
			{
				// Nullable values let single nodes go without a margin.
				return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(null));
			}
			set
			{
				nodeMargins = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of edge labels to edge label preferred placements.
		/// </summary>
		/// <returns>the mapping previously set via <see cref="GenericLabelingData{TNode,TEdge,TNodeLabel,TEdgeLabel}.EdgeLabelPreferredPlacements"/>.
		/// By default returns an empty mapper that returns null
		/// for all edge labels.</returns>
		[NotNull]
		public ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements
		{
			get
			{
				// Lazily created like the other mappings.
				return edgeLabelPreferredPlacements ?? (edgeLabelPreferredPlacements = new ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>(null));
			}
			set
			{
				edgeLabelPreferredPlacements = value;
			}
		}

		/// <summary>
		/// Provides access to the mapping of node labels to their selected candidate after the algorithm runs.
		/// </summary>
		/// <returns>the mapping with the result.</returns>
		[NotNull]
		public IMapper<TNodeLabel, LabelCandidate> NodeLabelCandidatesResult
		{
			get
			{
				// One mapper instance lives for the whole data object and is cleared on every
				// apply, so results from an earlier run do not remain.
				return nodeLabelCandidatesResult;
			}
		}

		/// <summary>
		/// Provides access to the mapping of edge labels to their selected candidate after the algorithm runs.
		/// </summary>
		/// <returns>the mapping with the result.</returns>
		[NotNull]
		public IMapper<TEdgeLabel, LabelCandidate> EdgeLabelCandidatesResult
		{
			get
			{
				return edgeLabelCandidatesResult;
			}
		}

		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
		{
			// The scope is registered first, so the place-labels keys are written before the other
			// mappings.
			Scope.BackConvert(layoutDataGraph);
			
			// The fields are passed as they are, so mappings never read or assigned are still null
			// here.
			LoadData(layoutDataGraph, LayoutKeys.SourceEdgeGroupIdDataKey, sourceGroupIds);
			LoadData(layoutDataGraph, LayoutKeys.TargetEdgeGroupIdDataKey, targetGroupIds);

			LoadData(layoutDataGraph, GenericLabeling.EdgeLabelCandidatesDataKey, edgeLabelCandidates);
			LoadData(layoutDataGraph, GenericLabeling.NodeLabelCandidatesDataKey, nodeLabelCandidates);

			LoadData(layoutDataGraph, GenericLabeling.EdgeLabelingCostsDataKey, edgeLabelingCosts);
			LoadData(layoutDataGraph, GenericLabeling.NodeLabelingCostsDataKey, nodeLabelingCosts);

			LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);

			LoadData(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, edgeLabelPreferredPlacements);

			LoadData(layoutDataGraph, GenericLabeling.NodeLabelCandidateProcessorDataKey, nodeLabelCandidateProcessors);
			LoadData(layoutDataGraph, GenericLabeling.EdgeLabelCandidateProcessorDataKey, edgeLabelCandidateProcessors);

			((DictionaryMapper<TNodeLabel, LabelCandidate>) NodeLabelCandidatesResult).Clear();
			// The result mapper is emptied before being registered, so after a run it holds only
			// candidates chosen in that run.
			LoadData(layoutDataGraph, GenericLabeling.NodeLabelCandidateResultDataKey, NodeLabelCandidatesResult);

			((DictionaryMapper<TEdgeLabel, LabelCandidate>) EdgeLabelCandidatesResult).Clear();
			LoadData(layoutDataGraph, GenericLabeling.EdgeLabelCandidateResultDataKey, EdgeLabelCandidatesResult);
		}
	}
}
