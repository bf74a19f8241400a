using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using W3;
namespace W3 {
    /// <summary>
    /// Represents a pair of ints used as row range constraint.
    /// </summary>
    internal sealed class RowRange
    {
        /// <summary>
        /// Both bounds are inclusive row indices.
        /// </summary>
        private readonly int lastRow;
        private readonly int firstRow;
        internal RowRange(int first, int last)
        {
            this.firstRow = first;
            this.lastRow = last;
        }
        public int LastRow
        {
            get { return this.lastRow; }
        }
        public int FirstRow
        {
            get { return this.firstRow; }
        }
        /// <summary>
        /// Returns the inclusive range of grid rows the node may occupy.
        /// </summary>
        public static RowRange Create(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            LayoutGrid grid = GraphPathHelpers.GetLayoutGrid(graph);
            // Without a layout grid, the node is restricted to row 0.
            if (grid == null)
            {
                return new RowRange(0, 0);
            }
            LayoutGrid.CellDescriptor descriptor = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey)?[node];
            // Nodes with no descriptor, a dynamic descriptor, or the condition tested by IsEmpty on
            // the cells may use every row, from 0 to the row count minus 1.
            if (descriptor == null || descriptor.IsDynamic || CollectionUtil.IsEmpty<LayoutGrid.Cell>(descriptor.Cells))
            {
                return new RowRange(0, grid.GetRows().Count - 1);
            }
            // The sentinels are replaced by the first cell. The result is the lowest and highest
            // row index among the node's cells, for example rows {3,1,2} give 1..3.
            int first = int.MaxValue;
            int last = int.MinValue;
            foreach (LayoutGrid.Cell cell in descriptor.Cells)
            {
                int i = cell.Row.Index;
                first = System.Math.Min(first, i);
                last = System.Math.Max(last, i);
            }
            return new RowRange(first, last);
        }
    }
}
namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// A layer assigner that handles simple undirected graphs that are not connected
    /// by assigning layers to each connected component separately.
    /// If any node in any connected component was pre-assigned to layer, no layer assignment is performed.
    /// </summary>
    public class MultiComponentLayerAssigner : ILayerAssigner
    {
        private ILayerAssigner singleComponentLayerAssigner;
        private System.Comparison<zaldaNia.Utils.YList<Node>> componentComparison;
        private LayerMergingPolicy mergingPolicy = LayerMergingPolicy.AddRightTopAligned;

        /// <summary>
        /// Constructs a default instance.
        /// </summary>
        public MultiComponentLayerAssigner([zaldaNia.Annotations.NotNull] ILayerAssigner singleComponentLayerAssigner)
        {
            // A null delegate is rejected with ArgumentException, not ArgumentNullException, both
            // here and in the setter.
            if (singleComponentLayerAssigner == null)
            {
                throw new System.ArgumentException("Single component layerer must not be null");
            }
            this.singleComponentLayerAssigner = singleComponentLayerAssigner;
        }

        /// <inheritdoc/>
        public void AssignLayers(zaldaNia.Layout.Graph.LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            ILayerAssigner singleComponentLayerAssigner = this.SingleComponentLayerAssigner;
            zaldaNia.Utils.IMapper<Node, int> mapper = graph.CreateNodeDataMap<int>();
            try
            {
                // The mapper receives each node's component index, and the returned length is the
                // component count.
                int num = W3.GraphConnectivity.FindConnectedComponents(graph, mapper).Length;
                // With a single component, the whole graph is passed straight to the delegate,
                // with no filtering and no merging.
                if (num == 1)
                {
                    singleComponentLayerAssigner.AssignLayers(graph, layoutContext);
                }
                else
                {
                    zaldaNia.Utils.YList<Node>[] nodes = new zaldaNia.Utils.YList<Node>[num];
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        nodes[i] = new zaldaNia.Utils.YList<Node>();
                    }
                    {
                        foreach (Node item in graph.Nodes)
                            nodes[mapper[item]].Add(item);
                    }
                    Sort(nodes, mapper);
                    W3.PartitionNodeHider<int> componentFilter = new W3.PartitionNodeHider<int>(graph, mapper);
                    for (int j = 0; j < num; j++)
                    {
                        // The component index is read from a node, not from j, because Sort may
                        // have reordered the lists.
                        int index = mapper[nodes[j].First];
                        componentFilter.GXNM(index);
                        // Each component is layered into a fresh, empty layer list and then merged
                        // into the shared context. Merging follows the sorted order, so earlier
                        // components decide the layers that later ones align to.
                        HierarchicalLayoutContext layoutContext2 = new HierarchicalLayoutContext(layoutContext, new zaldaNia.Utils.YList<HierarchicalLayoutLayer>());
                        singleComponentLayerAssigner.AssignLayers(graph, layoutContext2);
                        Merge(graph, layoutContext2, layoutContext);
                    }
                    componentFilter.YXNP();
                }
            }
            finally
            {
                // The node map is released even when layering throws.
                graph.DisposeDataMap(mapper);
            }
        }

        /// <summary>
        /// Callback method to provide a custom sorting criterion of the nodes over the components.
        /// This default implementation does not reorder the components.
        /// </summary>
        /// <param name="nodeLists">The array of node lists where each list contains the nodes of
        /// one component. The array or the lists may be modified to provide a different
        /// component order for the layout algorithm.</param>
        /// <param name="componentIndexProvider">The mapping from nodes to component index</param>
        protected virtual void Sort([zaldaNia.Annotations.NotNull] zaldaNia.Utils.YList<Node>[] nodeLists, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<Node, int> componentIndexProvider)
        {
            System.Comparison<zaldaNia.Utils.YList<Node>> componentComparison = this.ComponentComparison;
            // A null comparison leaves the components in the order of their component index.
            if (componentComparison != null)
            {
                W3.ArrayOps.StableSort(nodeLists, componentComparison);
            }
        }
        
        /// <summary>
        /// Gets or sets the layerer instance to delegate to.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        public ILayerAssigner SingleComponentLayerAssigner
        {
            get
            {
                return singleComponentLayerAssigner;
            }
            set
            {
                if (value == null)
                {
                    throw new System.ArgumentException("SingleComponentLayerer must not be null");
                }
                singleComponentLayerAssigner = value;
            }
        }

        /// <summary>
        /// Gets or sets a custom sort criterion of the nodes over the components,
        /// that is used by the multi component layerer.
        /// </summary>
        [zaldaNia.Annotations.CanBeNull]
        public System.Comparison<zaldaNia.Utils.YList<Node>> ComponentComparison
        {
            get
            {
                return componentComparison;
            }
            set
            {
                componentComparison = value;
            }
        }

        /// <summary>
        /// The policy to merge the layers of multiple independent component layerings.
        /// </summary>
        public LayerMergingPolicy MergingPolicy
        {
            get
            {
                return mergingPolicy;
            }
            set
            {
                mergingPolicy = value;
            }
        }

        /// <summary>
        /// Merge the layering in the source layers context into the target layers context according to this instances <see cref="MergingPolicy"/>.
        /// </summary>
        /// <param name="graph">The graph to layout</param>
        /// <param name="sourceLayersContext">The layoutContext containing the layered component</param>
        /// <param name="targetLayersContext">The layoutContext to merge into</param>
        protected virtual void Merge(
            [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph,
            [zaldaNia.Annotations.NotNull] HierarchicalLayoutContext sourceLayersContext,
            [zaldaNia.Annotations.NotNull] HierarchicalLayoutContext targetLayersContext)
        {
            MergeLayers(sourceLayersContext, targetLayersContext, this.MergingPolicy);
        }

        internal static void MergeLayers(HierarchicalLayoutContext source, HierarchicalLayoutContext target, LayerMergingPolicy policy)
        {
            System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> sourceLayers = source.Layers;
            System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> targetLayers = target.Layers;
            switch (policy)
            {
                case LayerMergingPolicy.AddAbove:
                    // The offset equals minus the source layer count, so every source layer goes
                    // into a newly inserted layer above the existing ones.
                    CopyLayers(source, target, -sourceLayers.Count, true);
                    break;
                case LayerMergingPolicy.AddRightTopAligned:
                    CopyLayers(source, target, 0, true);
                    break;
                case LayerMergingPolicy.AddLeftTopAligned:
                    CopyLayers(source, target, 0, false);
                    break;
                case LayerMergingPolicy.AddRightBottomAligned:
                    // This is negative when the source has more layers than the target, and the
                    // extra layers are then inserted above.
                    CopyLayers(source, target, targetLayers.Count - sourceLayers.Count, true);
                    break;
                case LayerMergingPolicy.AddLeftBottomAligned:
                    CopyLayers(source, target, targetLayers.Count - sourceLayers.Count, false);
                    break;
                case LayerMergingPolicy.AddRightCenterAligned:
                    // Integer division truncates toward zero. A target of 5 and a source of 2 give
                    // offset 1. A target of 2 and a source of 5 give -3/2 = -1, so one layer is
                    // added above.
                    CopyLayers(source, target, (targetLayers.Count - sourceLayers.Count) / 2, true);
                    break;
                case LayerMergingPolicy.AddLeftCenterAligned:
                    CopyLayers(source, target, (targetLayers.Count - sourceLayers.Count) / 2, false);
                    break;
                case LayerMergingPolicy.AddBelow:
                // Unknown policy values fall back to appending below the current layers.
                default:
                    CopyLayers(source, target, targetLayers.Count, true);
                    break;
            }
        }

        /// <summary>
        /// Shifts each source layer by offset before placing it. A negative offset first inserts
        /// that many new layers at the top, raising offset to zero, so source layer i then lands at
        /// target index i plus what remains of offset.
        /// </summary>
        private static void CopyLayers(HierarchicalLayoutContext source, HierarchicalLayoutContext target, int offset, bool append)
        {
            int num = 0;
            System.Collections.Generic.IReadOnlyList<HierarchicalLayoutLayer> sourceLayers = source.Layers;
            // Each pass inserts at index 0, above the layers inserted before it. This loop runs
            // only when the source has more layers than the space the policy leaves, as with
            // AddAbove, or a bottom or center policy whose source is taller than the target.
            while (offset < 0)
            {
                target.InsertLayer(sourceLayers[num].Type, 0);
                num++;
                offset++;
            }
            for (int i = 0; i < sourceLayers.Count; i++)
            {
                HierarchicalLayoutLayer sourceLayer = sourceLayers[i];
                int num2 = i + offset;
                // Grows the target at the bottom, using the source layer's type, until index num2
                // exists. Layers past the old target end therefore hold only this component's
                // nodes.
                while (target.Layers.Count <= num2)
                {
                    target.InsertLayer(sourceLayer.Type, target.Layers.Count);
                }
                HierarchicalLayoutLayer targetLayer = target.Layers[num2];
                if (append)
                {
                    for (zaldaNia.Utils.ListCell<Node> firstCell = sourceLayer.Nodes.FirstCell; firstCell != null; firstCell = firstCell.Next)
                    {
                        Node info = firstCell.Info;
                        targetLayer.Add(info);
                    }
                    continue;
                }
                // The prepend branch appends each node and then moves the new last cell to the
                // front. Walking the source backwards keeps source order. For target [a,b] and
                // source [x,y]: y gives [y,a,b], then x gives [x,y,a,b].
                zaldaNia.Utils.YList<Node> nodes = targetLayer.Nodes;
                for (zaldaNia.Utils.ListCell<Node> listCell = sourceLayer.Nodes.LastCell; listCell != null; listCell = listCell.Previous)
                {
                    targetLayer.Add(listCell.Info);
                    zaldaNia.Utils.ListCell<Node> listCell2 = nodes.LastCell;
                    nodes.RemoveCell(listCell2);
                    nodes.AddFirstCell(listCell2);
                }
            }
        }
    }
}
