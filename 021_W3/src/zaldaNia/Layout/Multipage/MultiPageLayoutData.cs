using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Multipage {
    /// <summary>
    /// The generic data provider for <see cref="MultiPageLayout"/>.
    /// </summary>
    /// <typeparam name="TNode">The node type.</typeparam>
    /// <typeparam name="TEdge">The edge type.</typeparam>
    /// <typeparam name="TNodeLabel">The node label type.</typeparam>
    /// <typeparam name="TEdgeLabel">The edge label type.</typeparam>
    public sealed class MultiPageLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
        where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class {
        /// <summary>
        /// Both mappings stay null until first read, so an unused mapping is passed on as null.
        /// </summary>
        private ItemMapping<TNode, object> nodeClusterIds;
        private ItemMapping<TEdge, object> multiEdgeConnectorIds;
        /// <summary>
        /// Gets or sets the data that indicates whether two nodes are related to
        /// the same cluster node.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, object> NodeClusterIds {
            get { return nodeClusterIds ?? (nodeClusterIds = new ItemMapping<TNode, object>()); }
            set { nodeClusterIds = value; }
        }
        /// <summary>
        /// Gets or sets the data that associates edges with connectors. 
        /// </summary>
        [NotNull]
        public ItemMapping<TEdge, object> MultiEdgeConnectorIds {
            get { return multiEdgeConnectorIds ?? (multiEdgeConnectorIds = new ItemMapping<TEdge, object>()); }
            set { multiEdgeConnectorIds = value; }
        }
        /// <summary>
        /// Each item serves as its own id, so the ids read back from the context are the original
        /// objects.
        /// </summary>
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph) {
            LoadData<object>(layoutDataGraph, MultiPageLayout.NodeIdDataKey,
                Mappers.FromDelegate<TNode, object>(node => node));
            LoadData<object>(layoutDataGraph, MultiPageLayout.EdgeIdDataKey,
                Mappers.FromDelegate<TEdge, object>(edge => edge));
            LoadData<object>(layoutDataGraph, MultiPageLayout.NodeLabelIdDataKey,
                Mappers.FromDelegate<TNodeLabel, object>(label => label));
            LoadData<object>(layoutDataGraph, MultiPageLayout.EdgeLabelIdDataKey,
                Mappers.FromDelegate<TEdgeLabel, object>(label => label));
            // A cluster mapping that was never read is passed on as null, which the context treats
            // as no clusters.
            LoadData<object>(layoutDataGraph, MultiPageLayout.NodeClusterIdDataKey,
                nodeClusterIds);
            LoadData<object>(layoutDataGraph, MultiPageLayout.MultiEdgeConnectorIdDataKey,
                multiEdgeConnectorIds);
        }
        /// <summary>
        /// Gets the original item that was represented by the node in the layout graph.
        /// </summary>
        /// <remarks>
        /// <para>This allows a more typed interaction with the layout graph after
        /// the invocation of the algorithm. For example, instead of using <see cref="MultiPageLayoutContext.GetNodeId"/>
        /// via <see cref="MultiPageLayout.Result.Context"/> it is possible to obtain the original objects directly.
        /// </para>
        /// </remarks>
        /// <param name="layoutNode">The node.</param>
        /// <param name="result">The result.</param>
        [CanBeNull]
        public TNode GetOriginalItem([NotNull] Node layoutNode, [NotNull] MultiPageLayout.Result result) {
            // The cast yields null when the id is not a TNode, for example for helper nodes with
            // no original item.
            return result.Context.GetNodeId(layoutNode) as TNode;
        }
        /// <summary>
        /// Gets the original item that was represented by the edge in the layout graph.
        /// </summary>
        /// <remarks>
        /// <para>This allows a more typed interaction with the layout graph after
        /// the invocation of the algorithm. For example, instead of using <see cref="MultiPageLayoutContext.GetEdgeId"/>
        /// via <see cref="MultiPageLayout.Result.Context"/> it is possible to obtain the original objects directly.
        /// </para>
        /// </remarks>
        /// <param name="layoutEdge">The edge.</param>
        /// <param name="result">The result.</param>
        [CanBeNull]
        public TEdge GetOriginalItem([NotNull] Edge layoutEdge, [NotNull] MultiPageLayout.Result result) {
            // Yields null when the edge id is missing or is not a TEdge.
            return result.Context.GetEdgeId(layoutEdge) as TEdge;
        }
        /// <summary>
        /// Gets the original item that was represented by the node label in the layout graph.
        /// </summary>
        /// <remarks>
        /// <para>This allows a more typed interaction with the layout graph after
        /// the invocation of the algorithm. For example, instead of using <see cref="MultiPageLayoutContext.GetNodeLabelId"/>
        /// via <see cref="MultiPageLayout.Result.Context"/> it is possible to obtain the original objects directly.
        /// </para>
        /// </remarks>
        /// <param name="layoutLabel">The node label.</param>
        /// <param name="result">The result.</param>
        [CanBeNull]
        public TNodeLabel GetOriginalItem([NotNull] NodeLabel layoutLabel, [NotNull] MultiPageLayout.Result result) {
            // Yields null for labels that have no info record or whose id is not a TNodeLabel.
            return result.Context.GetNodeLabelId(layoutLabel) as TNodeLabel;
        }
        /// <summary>
        /// Gets the original item that was represented by the edge label in the layout graph.
        /// </summary>
        /// <remarks>
        /// <para>This allows a more typed interaction with the layout graph after
        /// the invocation of the algorithm. For example, instead of using <see cref="MultiPageLayoutContext.GetEdgeLabelId"/>
        /// via <see cref="MultiPageLayout.Result.Context"/> it is possible to obtain the original objects directly.
        /// </para>
        /// </remarks>
        /// <param name="layoutLabel">The edge label.</param>
        /// <param name="result">The result.</param>
        [CanBeNull]
        public TEdgeLabel GetOriginalItem([NotNull] EdgeLabel layoutLabel, [NotNull] MultiPageLayout.Result result) {
            // Yields null for labels that have no info record or whose id is not a TEdgeLabel.
            return result.Context.GetEdgeLabelId(layoutLabel) as TEdgeLabel;
        }
    }
}
