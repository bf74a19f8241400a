using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using zaldaNia.Geometry;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;
using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;

namespace zaldaNia.Layout
{
	/// <summary>
	/// Represents custom data for a <see cref="LayoutGraph"/>'s nodes, edges, and labels,
	/// tailored towards a specified layout algorithm.
	/// </summary>
	/// <remarks>
	/// This class provides a base implementation for layout-specific layout data.
	/// A layout-specific layout data class derives from this class,
	/// adds properties for input data,
	/// maybe adds simplified data factory methods, and performs data source precedence
	/// pre/post-processing if required.
	/// </remarks>
	public sealed class GenericLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
		where TNode : class
		where TEdge : class
		where TNodeLabel : class
		where TEdgeLabel : class
	{
		/// <summary>
		/// Applies this <see cref="GenericLayoutData{TNode, TEdge, TNodeLabel, TEdgeLabel}"/> to a
		/// given <see cref="xGf{TNode,TEdge,TNodeLabel,TEdgeLabel}"/>.
		/// </summary>
		internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
		{
			// Item collections and mappings run first, then the nested data sources, in the order
			// they were added.
			foreach (Action<zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel>> action in dataActions)
			{
				action(layoutDataGraph);
			}
			compositeData.Apply(layoutDataGraph);
		}

		/// <summary>
		/// Deferred registrations, one per AddItemCollection or AddItemMapping call; they run
		/// against the graph only when the data is applied.
		/// </summary>
		private readonly List<Action<zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel>>> dataActions = new List<Action<zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel>>>();

		// data is pushed to the register, no wrapper properties here
		[SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
		private readonly CompositeLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> compositeData = new CompositeLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>();

		/// <summary>
		/// Adds additional data sources.
		/// </summary>
		public void Add([NotNull] params LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>[] data)
		{
			// Each source is applied later through the composite data, after this instance's own
			// collections and mappings.
			foreach (var d in data)
			{
				compositeData.Items.Add(d);
			}
		}

		/// <summary>
		/// Adds an item collection that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item collection as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the collection will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting collection will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemCollection<TNode> AddItemCollection([NotNull] NodeDataKey<bool> dataKey)
		{
			var data = new ItemCollection<TNode>();
			// The collection is captured and read only when the data is applied, so anything added
			// to it before that still counts.
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}

		/// <summary>
		/// Adds an item collection that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item collection as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the collection will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting collection will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemCollection<TNodeLabel> AddItemCollection([NotNull] NodeLabelDataKey<bool> dataKey)
		{
			var data = new ItemCollection<TNodeLabel>();
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}

		/// <summary>
		/// Adds an item collection that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item collection as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the collection will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting collection will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemCollection<TEdgeLabel> AddItemCollection([NotNull] EdgeLabelDataKey<bool> dataKey)
		{
			var data = new ItemCollection<TEdgeLabel>();
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}

		/// <summary>
		/// Adds an item collection that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item collection as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the collection will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting collection will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemCollection<TEdge> AddItemCollection([NotNull] EdgeDataKey<bool> dataKey)
		{
			var data = new ItemCollection<TEdge>();
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}

		/// <summary>
		/// Adds an item mapping that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item mapping as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the mapping will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting mapping will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemMapping<TNode, TValue> AddItemMapping<TValue>([NotNull] NodeDataKey<TValue> dataKey)
		{
			// Unmapped items get default(TValue).
			var data = new ItemMapping<TNode, TValue>(default(TValue));
			data.DefaultValue = dataKey.FallbackValue;
			// As with the collections, the mapping is read at apply time, so later edits to it
			// still take effect.
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}

		/// <summary>
		/// Adds an item mapping that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item mapping as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the mapping will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting mapping will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemMapping<TEdge, TValue> AddItemMapping<TValue>([NotNull] EdgeDataKey<TValue> dataKey)
		{
			var data = new ItemMapping<TEdge, TValue>(default(TValue));
			data.DefaultValue = dataKey.FallbackValue;
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}

		/// <summary>
		/// Adds an item mapping that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item mapping as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the mapping will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting mapping will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemMapping<TNodeLabel, TValue> AddItemMapping<TValue>([NotNull] NodeLabelDataKey<TValue> dataKey)
		{
			var data = new ItemMapping<TNodeLabel, TValue>(default(TValue));
			data.DefaultValue = dataKey.FallbackValue;
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}

		/// <summary>
		/// Adds an item mapping that will be applied to the <see cref="LayoutGraph"/>.
		/// </summary>
		/// <remarks>
		/// This adds an item mapping as program item to the <see cref="LayoutGraph.Context"/> that will be applied to the corresponding data.
		/// Changing the content of the mapping will result in a corresponding change in the <see cref="LayoutGraph.Context"/> and therefore
		/// leave a corresponding trace in the <see cref="LayoutGraph"/> after the layout has been applied.
		/// The resulting mapping will be automatically removed from the <see cref="LayoutGraph.Context"/> afterwards.
		/// </remarks>
		[NotNull]
		public ItemMapping<TEdgeLabel, TValue> AddItemMapping<TValue>([NotNull] EdgeLabelDataKey<TValue> dataKey)
		{
			var data = new ItemMapping<TEdgeLabel, TValue>(default(TValue));
			data.DefaultValue = dataKey.FallbackValue;
			dataActions.Add(adapter => LoadData(adapter, dataKey, data));
			return data;
		}
	}
}
