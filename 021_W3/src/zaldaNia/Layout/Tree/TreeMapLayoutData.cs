using System;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
	/// <summary>
	/// A data class that allows for node-specific configuration of the <see cref="TreeMapLayout"/>.
	/// </summary>
	/// <typeparam name="TNode">the node type in the layout graph</typeparam>
	/// <typeparam name="TEdge">the edge type in the layout graph</typeparam>
	/// <typeparam name="TNodeLabel">the label type in the layout graph</typeparam>
	/// <typeparam name="TEdgeLabel">the label type in the layout graph</typeparam>
	/// <seealso cref="TreeMapLayout"/>
	public sealed class TreeMapLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> :
	        LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
		where TNode : class
		where TEdge : class
		where TNodeLabel : class
		where TEdgeLabel : class
	{
		private ItemMapping<TNode, double> _weightMap;

		/// <summary>
		/// The mapping of weight values to main node items.
		/// </summary>
		[NotNull]
		public ItemMapping<TNode, double> NodeWeights {
			// Created on first read with a default weight of 0. Unless entries are set, leaves end
			// up with weight 0, which the layout rejects.
			get => _weightMap ?? (_weightMap = new ItemMapping<TNode, double>(0));
			set => _weightMap = value;
		}

		private Comparison<TNode> _childNodeComparison;

		/// <summary>
		/// Comparator for main nodes.
		/// </summary>
		/// <remarks>
		/// <seealso cref="TreeMapLayout.TilingStrategy"/>
		/// </remarks>
		[CanBeNull]
		public Comparison<TNode> ChildNodeComparison
		{
			get => _childNodeComparison;
			set => _childNodeComparison = value;
		}

		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
		{
			LoadData(layoutDataGraph, TreeMapLayout.NodeWeightDataKey, _weightMap);
			Comparison<TNode> nodeComparator = ChildNodeComparison;
			// The comparison is only registered when set, so otherwise the layout falls back to
			// ordering by descending subtree weight.
			if (nodeComparator != null)
			{
				LoadNodeLocaltoOrig(layoutDataGraph, TreeMapLayout.ChildNodeComparisonDataKey, nodeComparator);
			}
		}
	}
}
