using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Internal;
using zaldaNia.Layout.Graph;
namespace zaldaNia.Utils {
	/// <summary>
	/// A mapping where keys are item collections of <code>TItem</code>, and the values as described by <typeparamref name="TValue"/>.
	/// </summary>
	public sealed class ItemCollectionMapping<TItem, TValue> where TItem : class where TValue : class {
		private readonly List<Tuple> collection = new List<Tuple>();

		internal ItemCollectionMapping(){}

		/// <summary>
		/// Adds an item collection to the mapping.
		/// </summary>
		/// <returns>The item collection instance accessed by the key returned.</returns>
		[NotNull]
		public ItemCollection<TItem> Add([CanBeNull] TValue collectionValue) {
			// Entries are kept in insertion order, and that order decides which value wins when an
			// item is in several collections.
			var tupleIt = new Tuple(collectionValue);
			collection.Add(tupleIt);
			// The returned collection is empty; the caller fills it in after Add returns.
			return tupleIt.ItemCollectionMapping;
		}

		/// <summary>
		/// Clear the mapping.
		/// </summary>
		public void Clear() {
			collection.Clear();
		}

		internal void BuildMappings<tNode, tEdge, tGraph, tEdgeGroup>([NotNull] IDataAcceptor<tNode, tEdge, tGraph, tEdgeGroup> graph, [NotNull] DataKey<TValue> key) where tNode : class where tEdge : class  where tGraph : class where tEdgeGroup : class{
			// With no entries, no value mapping is registered on the graph at all.
			if (collection.Count == 0) {
				return;
			}

			if (key is NodeDataKey<TValue> nodeDataKey) {
				List<KeyValuePair<TValue, IMapper<tNode, bool>>> list = new List<KeyValuePair<TValue, IMapper<tNode, bool>>>();
				// The list is registered before it is filled; the inverse mapping keeps the same
				// list instance, so the entries added below are visible through it.
				graph.AddValueMapping(nodeDataKey,
					new CollectionInverseMapping<tNode, TValue>(list));
				foreach (Tuple tuple in collection) {
					// Collections that describe nothing produce no mapper and are skipped, and a
					// mapper of another item type fails the cast and is skipped too.
					if ((tuple.ItemCollectionMapping.CreateMapping() as IMapper<tNode, bool>) is IMapper<tNode,bool> mapper) {
						list.Add(new KeyValuePair<TValue, IMapper<tNode, bool>>(tuple.CollectionKey, mapper));
					}
				}
			}

			// A key is checked against both node and edge key types, so one matching the node type
			// fills the node mapping only.
			if (key is EdgeDataKey<TValue> edgeDataKey) {
				List<KeyValuePair<TValue, IMapper<tEdge, bool>>> list = new List<KeyValuePair<TValue, IMapper<tEdge, bool>>>();
				graph.AddValueMapping(edgeDataKey,
					new CollectionInverseMapping<tEdge, TValue>(list));
				foreach (Tuple tuple in collection) {
					if ((tuple.ItemCollectionMapping.CreateMapping() as IMapper<tEdge, bool>) is IMapper<tEdge,bool> mapper) {
						list.Add(new KeyValuePair<TValue, IMapper<tEdge, bool>>(tuple.CollectionKey, mapper));
					}
				}
			}
		}

		/// <summary>
		/// Registers with the layout data graph which value each edge has under the key: the value of
		/// the first collection that holds it (the edge counterpart of the node overload below).
		/// </summary>
		internal void Install<TNode, TNodeLabel, TEdgeLabel>([NotNull] zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TItem, TNodeLabel, TEdgeLabel> graph, [NotNull] EdgeDataKey<TValue> key) {
			if (collection.Count == 0) {
				return;
			}
			graph.AddItemData(key, InverseMapping<TItem>());
		}

		private sealed class Tuple {
			internal readonly ItemCollection<TItem> ItemCollectionMapping;
			internal readonly TValue CollectionKey;

			public Tuple(TValue key) {
				ItemCollectionMapping = new ItemCollection<TItem>();
				CollectionKey = key;
			}
		}

		private sealed class CollectionInverseMapping<tItem, TValue> : IMapper<tItem, TValue>
			where TValue : class {
			private readonly List<KeyValuePair<TValue, IMapper<tItem, bool>>> tuples;

			/// <summary>
			///   Initializes a new instance of the <see cref="CollectionInverseMapping{tItem, TValue}" /> class.
			/// </summary>
			/// <param name="tuples">The value and membership mapper pairs, searched in order.</param>
			public CollectionInverseMapping(List<KeyValuePair<TValue, IMapper<tItem, bool>>> tuples) {
				this.tuples = tuples;
			}

			public TValue this[tItem tItem] {
				get {
					foreach (KeyValuePair<TValue, IMapper<tItem, bool>> tuple in tuples) {
						// The first collection that contains the item gives its value; an item in
						// none maps to null.
						if (tuple.Value[tItem]) {
							return tuple.Key;
						}
					}
					return default;
				}
				// Writes are ignored, so the mapping can only be read.
				set { }
			}
		}

		/// <summary>
		/// Registers with the layout data graph which value each item has under the key: the value
		/// of the first collection that holds it. With no entries nothing is registered.
		/// </summary>
		internal void Install<TEdge, TNodeLabel, TEdgeLabel>([NotNull] zaldaNia.Layout.GraphAdapterImp246Generic<TItem, TEdge, TNodeLabel, TEdgeLabel> graph, [NotNull] NodeDataKey<TValue> key) {
			if (collection.Count == 0) {
				return;
			}
			graph.AddItemData(key, InverseMapping<TItem>());
		}

		/// <summary>
		/// Registers the mapping with the layout data's graph under the key: each node or edge gets
		/// the value of the first collection that contains it.
		/// </summary>
		internal void AddDataTo<TNode, TEdge, TNodeLabel, TEdgeLabel>([NotNull] zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> graph, [NotNull] DataKey<TValue> key) {
			if (collection.Count == 0) {
				return;
			}
			if (key is NodeDataKey<TValue> nodeDataKey) {
				graph.AddItemData(nodeDataKey, InverseMapping<TNode>());
			}
			if (key is EdgeDataKey<TValue> edgeDataKey) {
				graph.AddItemData(edgeDataKey, InverseMapping<TEdge>());
			}
		}

		/// <summary>Each item's value: that of the first collection holding it.</summary>
		private CollectionInverseMapping<T, TValue> InverseMapping<T>() {
			List<KeyValuePair<TValue, IMapper<T, bool>>> list = new List<KeyValuePair<TValue, IMapper<T, bool>>>();
			foreach (Tuple tuple in collection) {
				if (tuple.ItemCollectionMapping.CreateMapping() is IMapper<T, bool> mapper) {
					list.Add(new KeyValuePair<TValue, IMapper<T, bool>>(tuple.CollectionKey, mapper));
				}
			}
			return new CollectionInverseMapping<T, TValue>(list);
		}
	}
}
