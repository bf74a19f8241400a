/*
 * Holds the per-run state that the hierarchical layout steps share: mappers from graph nodes and
 * edges to their contexts, and an ordered list of layers. Each layer caches its own index.
 * InsertLayer and RemoveLayer only set the dirty flag when later layers shift, so those cached
 * indices stay stale until PropagateLayerIndices renumbers them. The item factory has to be
 * assigned through the internal setter before it is read, or reading it throws.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Internal;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
	public sealed class HierarchicalLayoutContext
	{
		internal HierarchicalLayoutContext([NotNull] IMapper<Graph.Node, HierarchicalLayoutNodeContext> nodeMap, [NotNull] IMapper<Graph.Edge,HierarchicalLayoutEdgeContext> edgeMap, [CanBeNull] YList<HierarchicalLayoutLayer> layerList = null)
		{
			this.NodeMap = nodeMap;
			this.EdgeMap = edgeMap;
			this.layers = layerList ?? new YList<HierarchicalLayoutLayer>();
		}

		/// <summary>
		/// Shares the node and edge mappers of toCopy. With a null layerList it also uses the same
		/// layer list object, so layer changes show in both contexts. The dirty flag and the item
		/// factory start unset.
		/// </summary>
		internal HierarchicalLayoutContext(HierarchicalLayoutContext toCopy, [CanBeNull] YList<HierarchicalLayoutLayer> layerList) : this(toCopy.NodeMap, toCopy.EdgeMap, layerList ?? toCopy.layers)
		{
		}
		
		
		[NotNull]
		public IReadOnlyList<HierarchicalLayoutLayer> Layers => layers;

		/// <summary>
		/// Returns the <see cref="HierarchicalLayoutNodeContext"/> for the given jalsatro graph node <paramref name="node"/>.
		/// </summary>
		public HierarchicalLayoutNodeContext GetNodeContext([NotNull] Graph.Node node)
		{
			return NodeMap[node];
		}
		
		internal HierarchicalLayoutNodeContext GetNodeContextNotNull([NotNull] Graph.Node node)
		{
			var nodeContext = this.NodeMap[node];
			if (nodeContext == null) {
				throw new InvalidOperationException("Expected node context to exist");
			}
			return nodeContext;
		}

		/// <summary>
		/// Returns the <see cref="HierarchicalLayoutEdgeContext"/> for the given jalsaTro <see cref="Graph.Edge"/> <paramref name="edge"/>.
		/// </summary>
		public HierarchicalLayoutEdgeContext GetEdgeContext([NotNull] Graph.Edge edge)
		{
			return EdgeMap[edge];
		}

		internal HierarchicalLayoutEdgeContext GetEdgeContextNotNull([NotNull] Graph.Edge edge)
		{
			var edgeContext = this.EdgeMap[edge];
			if (edgeContext == null) {
				throw new InvalidOperationException("Expected edge context to exist");
			}
			return edgeContext;
		}

		[NotNull]
		public HierarchicalLayoutLayer InsertLayer(HierarchicalLayoutLayerType type, int position)
		{
			// Inserting before the end shifts the later layers. With 3 layers and position 1, the
			// old layers at 1 and 2 move to 2 and 3 but keep indices 1 and 2 until
			// PropagateLayerIndices runs.
			if (Layers.Count > position) 
			{
				HierarchicalLayoutLayer layer = new HierarchicalLayoutLayer(this, type, position);
				layers.Insert(position, layer);
				dirty = true;
				return layer;

			}
			
			// Appending leaves every existing index correct, so dirty is not set; a position past
			// Count throws.
			if (Layers.Count == position) 
			{
				HierarchicalLayoutLayer layer = new HierarchicalLayoutLayer(this, type, position);
				layers.Add(layer);
				return layer;
			}
			
			throw new IndexOutOfRangeException();
		}

		internal void PropagateLayerIndices()
		{
			if (!dirty) 
			{
				return;
			}
            
			for (int i = 0; i < Layers.Count; i++) 
			{
				Layers[i].index = i;
			}
            
			dirty = false;
		}
        
		public void RemoveLayer(int index)
		{
			// Removing the last layer shifts nothing, so only earlier removals need renumbering.
			// The removed layer gets index -1.
			if (index < layers.Count - 1) 
			{
				dirty = true;
			}
            
			layers.RemoveAt(index).index = -1;
		}
	
		[NotNull]
		public ItemFactory ItemFactory {
			get {
				if (_itemFactory == null) {
					throw new InvalidOperationException("Cannot access uninitialized item factory");
				}
				return _itemFactory;
			}
			internal set {
				_itemFactory = value;
			}
		}

		private ItemFactory _itemFactory;
		private readonly YList<HierarchicalLayoutLayer> layers;
		internal bool dirty;
		
		internal IMapper<Graph.Node, HierarchicalLayoutNodeContext> NodeMap { get; set; }

		internal IMapper<Graph.Edge, HierarchicalLayoutEdgeContext> EdgeMap { get; set; }
	}
}
