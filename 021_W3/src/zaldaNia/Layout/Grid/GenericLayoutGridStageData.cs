using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Grid
{
	/// <summary>
	/// Layout data for the <see cref="T:zaldaNia.Layout.Grid.GenericLayoutGridStage" />.
	/// </summary>
	public sealed class GenericLayoutGridStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
	{
		private LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutGridData;

		private ItemCollection<TEdge> splitEdges;

		/// <summary>
		/// Configuration data for the overall layout.
		/// </summary>
		/// <value>
		/// By default, a new empty <see cref="T:zaldaNia.Layout.Grid.LayoutGridData`4" /> instance.
		/// </value>
		[NotNull]
		public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
		{
			get
			{
				// Created lazily on first read; assigning null makes the next read build a fresh
				// empty instance.
				return layoutGridData ?? (layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
			}
			set
			{
				layoutGridData = value;
			}
		}

		/// <summary>
		/// Gets or sets a collection of split edges in the graph.
		/// </summary>
		[NotNull]
		public ItemCollection<TEdge> SplitEdges
		{
			get
			{
				return splitEdges ?? (splitEdges = new ItemCollection<TEdge>());
			}
			set
			{
				splitEdges = value;
			}
		}

		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
		{
			// Reads the field rather than the property, so a grid description that was never
			// touched is skipped instead of being created here just to pass on nothing.
			layoutGridData?.Apply(layoutDataGraph);
			// Passes the raw field, which stays null unless the property was read or set, so an
			// unused edge set is handed on as null.
			LoadData(layoutDataGraph, GenericLayoutGridStage.SplitEdgesDataKey, splitEdges);
		}
	}
}
