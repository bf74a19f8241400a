using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Multipage {
    /// <summary>
    /// Provides access to context information about the multi-page layout for the given <see cref="MultiPageLayout.Result"/>.
    /// </summary>
    /// <seealso cref="MultiPageLayout.Result.Context" />
    public sealed class MultiPageLayoutContext {
        /// <summary>
        /// Maps every node of the input graph to its info record; page, rank and type are read from
        /// here by the public getters.
        /// </summary>
        readonly IMapper<Node, MultiPageNodeInfo> nodeInfos;
        readonly IMapper<Edge, W3.MultiPageEdgeInfo> edgeInfos;
        readonly W3.Myk<NodeLabel, MultiPageNodeLabelInfo> nodeLabelInfos;
        readonly W3.Myk<EdgeLabel, W3.MultiPageEdgeLabelInfo> edgeLabelInfos;
        readonly W3.Myk<object, Node> nodesById;
        readonly W3.Myk<object, NodeLabel> nodeLabelsById;
        readonly DictionaryMapper<object, Node> pageNodesById;
        readonly DictionaryMapper<object, Edge> pageEdgesById;
        readonly W3.Myk<object, Edge> edgesById;
        readonly W3.Myk<object, EdgeLabel> edgeLabelsById;
        readonly DictionaryMapper<object, object> representedIds;
        private LayoutGraph resultGraph;
        /// <summary>
        /// Builds the lookup tables for the input graph before any page graph exists; ResultGraph
        /// must be set before CreateNode or CreateEdge is called.
        /// </summary>
        internal MultiPageLayoutContext(LayoutGraph graph) {
            representedIds = new DictionaryMapper<object, object>();
            nodeInfos = zaldaNia.Utils.Mappers.CreateMapper<Node, MultiPageNodeInfo>();
            nodeLabelInfos = new W3.Myk<NodeLabel, MultiPageNodeLabelInfo>();
            nodesById = new W3.Myk<object, Node>();
            nodeLabelsById = new W3.Myk<object, NodeLabel>();
            pageNodesById = new DictionaryMapper<object, Node>();
            pageEdgesById = new DictionaryMapper<object, Edge>();
            // Node and label id data are indexed without a null check, so they must be registered
            // on the graph; the cluster ids may be absent.
            var nodeIds = graph.Context.GetItemData<object>(MultiPageLayout.NodeIdDataKey);
            var labelIds = graph.Context.GetItemData<object>(MultiPageLayout.NodeLabelIdDataKey);
            var clusterIds = graph.Context.GetItemData<object>(MultiPageLayout.NodeClusterIdDataKey);
            foreach (var node in graph.Nodes) {
                var nodeId = nodeIds[node];
                // A later node with the same id replaces the earlier one in this table, so ids are
                // expected to be unique per node.
                nodesById[nodeId] = node;
                // Without cluster id data every node gets a null cluster id.
                var labelsClusterId = clusterIds == null ? null : clusterIds[node];
                // Input nodes represent themselves, and their type is Group or Regular depending
                // on the graph.
                SetNodeInfo(node, new MultiPageNodeInfo(node, nodeId, graph.IsGroupNode(node), labelsClusterId, this));
                foreach (var label in node.Labels) {
                    var labelId = labelIds[label];
                    nodeLabelsById[labelId] = label;
                    SetNodeLabelInfo(label, new MultiPageNodeLabelInfo(labelId));
                }
            }
            // Edge tables are filled only after all nodes are known, using the same id rules as
            // the nodes.
            edgeInfos = zaldaNia.Utils.Mappers.CreateMapper<Edge, W3.MultiPageEdgeInfo>();
            edgeLabelInfos = new W3.Myk<EdgeLabel, W3.MultiPageEdgeLabelInfo>();
            edgesById = new W3.Myk<object, Edge>();
            edgeLabelsById = new W3.Myk<object, EdgeLabel>();
            var edgeIds = graph.Context.GetItemData<object>(MultiPageLayout.EdgeIdDataKey);
            var edgeLabelIds = graph.Context.GetItemData<object>(MultiPageLayout.EdgeLabelIdDataKey);
            foreach (var edge in graph.Edges) {
                var edgeId = edgeIds[edge];
                edgesById[edgeId] = edge;
                // Every input edge starts out as a Regular edge that carries its own id.
                SetEdgeInfo(edge, new W3.MultiPageEdgeInfo(edge, edgeId, MultiPageEdgeType.Regular, this));
                foreach (var label in edge.Labels) {
                    var labelId = edgeLabelIds[label];
                    edgeLabelsById[labelId] = label;
                    SetEdgeLabelInfo(label, new W3.MultiPageEdgeLabelInfo(labelId));
                }
            }
        }
        /// <summary>
        /// Creates an edge in the page graph and, when an id is given, records which item it stands
        /// for.
        /// </summary>
        internal Edge CreateEdge(Node source, Node target, object representedId) {
            var edge = resultGraph.CreateEdge(source, target);
            if (representedId != null) {
                SetRepresentedId(edge, representedId);
            }
            return edge;
        }
        /// <summary>
        /// Creates a node in the page graph; a null id leaves the node without a represented item.
        /// </summary>
        internal Node CreateNode(object representedId) {
            var node = resultGraph.CreateNode();
            if (representedId != null) {
                SetRepresentedId(node, representedId);
            }
            return node;
        }
        /// <summary>
        /// If the id is not itself an input node but was recorded as standing for another id, the
        /// record is replaced by that deeper id. For example, with B recorded for A and A not an
        /// input node, the new node ends up recorded for B.
        /// </summary>
        internal void SetRepresentedId(Node node, object representedId) {
            representedIds[node] = representedId;
            // Recursion stops once the id names an input node or has no further record; a cycle of
            // records would not end.
            if (GetNode(representedId) == null && GetRepresentedId(representedId) != null) {
                SetRepresentedId(node, GetRepresentedId(representedId));
            }
        }
        /// <summary>
        /// Same resolution as for nodes, checked against the input edge table.
        /// </summary>
        internal void SetRepresentedId(Edge edge, object representedId) {
            representedIds[edge] = representedId;
            if (GetEdge(representedId) == null && GetRepresentedId(representedId) != null) {
                SetRepresentedId(edge, GetRepresentedId(representedId));
            }
        }
        /// <summary>
        /// Ids and page-graph items share this table, so a node or edge can also be passed as the
        /// key.
        /// </summary>
        internal object GetRepresentedId(object id) {
            return representedIds[id];
        }
        internal LayoutGraph ResultGraph {
            get { return resultGraph; }
            set { resultGraph = value; }
        }
        /// <summary>
        /// Registers the page-graph node that GetPageNode and GetReferencingNode return for this
        /// id.
        /// </summary>
        internal void SetPageNode(Node node, object nodeId) {
            pageNodesById[nodeId] = node;
        }
        internal void SetPageEdge(Edge edge, object edgeId) {
            pageEdgesById[edgeId] = edge;
        }
        /// <summary>
        /// Gets the node in the layout graph that was created for the given node id.
        /// </summary>
        /// <param name="nodeId">The id of the node.</param>
        public Node GetPageNode(object nodeId) {
            return pageNodesById[nodeId];
        }
        /// <summary>
        /// Gets the edge in the layout graph that was created for the given edge id.
        /// </summary>
        /// <param name="edgeId">The id of the edge.</param>
        public Edge GetPageEdge(object edgeId) {
            return pageEdgesById[edgeId];
        }
        /// <summary>
        ///   Gets the node for a given node id.
        /// </summary>
        internal Node GetNode(object id) {
            // A null id yields null instead of a table lookup.
            return id == null ? null : nodesById[id];
        }
        /// <summary>
        ///   Gets the edge for a given edge id.
        /// </summary>
        internal Edge GetEdge(object id) {
            return id == null ? null : edgesById[id];
        }
        /// <summary>
        ///   Gets the node label for a given label id. 
        /// </summary>
        internal NodeLabel GetNodeLabel(object id) {
            return id == null ? null : nodeLabelsById[id];
        }
        /// <summary>
        ///   Gets the edge label for a given label id. 
        /// </summary>
        internal EdgeLabel GetEdgeLabel(object id) {
            return id == null ? null : edgeLabelsById[id];
        }
        [CanBeNull]
        internal W3.MultiPageEdgeLabelInfo GetEdgeLabelInfo([NotNull] EdgeLabel edgeLabel) {
            // Null-checks on the info tables let the getters return null instead of failing.
            return edgeLabelInfos == null ? null : edgeLabelInfos[edgeLabel];
        }
        [CanBeNull]
        internal MultiPageNodeLabelInfo GetNodeLabelInfo([NotNull] NodeLabel nodeLabel) {
            return nodeLabelInfos == null ? null : nodeLabelInfos[nodeLabel];
        }
        internal void SetNodeLabelInfo(NodeLabel label, MultiPageNodeLabelInfo info) {
            if (nodeLabelInfos != null) {
                nodeLabelInfos[label] = info;
            }
        }
        internal void SetEdgeLabelInfo(EdgeLabel label, W3.MultiPageEdgeLabelInfo info) {
            if (edgeLabelInfos != null) {
                edgeLabelInfos[label] = info;
            }
        }
        internal void SetEdgeInfo(Edge edge, W3.MultiPageEdgeInfo info) {
            if (edgeInfos != null) {
                edgeInfos[edge] = info;
            }
        }
        internal void SetNodeInfo(Node node, MultiPageNodeInfo info) {
            if (nodeInfos != null) {
                nodeInfos[node] = info;
            }
        }
        [CanBeNull]
        internal MultiPageNodeInfo GetNodeInfo([NotNull] Node node) {
            return nodeInfos == null ? null : nodeInfos[node];
        }
        [CanBeNull]
        internal W3.MultiPageEdgeInfo GetEdgeInfo([NotNull] Edge edge) {
            return edgeInfos == null ? null : edgeInfos[edge];
        }
        /// <summary>
        ///   Gets the id of the original edge in the input graph for a given edge.
        /// </summary>
        /// <param name="edge">An edge of the layout graph of the <see cref="MultiPageLayout.Result"/>.</param>
        /// <returns>The id of the corresponding edge in the input graph or <code>null</code>.</returns>
        /// <remarks>
        ///   <para>
        ///     This method can be used to find the id of the original edge in the input graph of the algorithm that
        ///     corresponds to a given edge in the output of <see cref="MultiPageLayout"/>.
        ///   </para>
        /// </remarks>
        [CanBeNull]
        public object GetEdgeId([NotNull] Edge edge) {
            var info = GetEdgeInfo(edge);
            // Returns null for edges that have no info record.
            return info == null ? null : info.GetId();
        }
        /// <summary>
        ///   Gets the type of the edge.
        /// </summary>
        /// <param name="edge">An edge of the layout graph of the <see cref="MultiPageLayout.Result"/>.</param>
        /// <returns>The <see cref="MultiPageEdgeType"/>.</returns>
        [CanBeNull]
        public MultiPageEdgeType? GetEdgeType([NotNull] Edge edge) {
            var info = GetEdgeInfo(edge);
            // Null means the edge has no info record, not that it has a default type.
            return info == null ? (MultiPageEdgeType?)null : info.GetEdgeType();
        }
        /// <summary>
        ///   Gets the represented item for a given edge, which might be the page edge of an inter-page link.
        /// </summary>
        /// <param name="edge">An edge of the layout graph of the <see cref="MultiPageLayout.Result"/>.</param>
        /// <returns>The edge in the input graph or <c>null</c> if the edge is not related to an original item.</returns>
        /// <remarks>
        ///   <para>
        ///     This method can be used to find the represented edge in the input graph of the algorithm that
        ///     corresponds to a given edge in the output of <see cref="MultiPageLayout"/>.
        ///   </para>
        /// </remarks>        
        [CanBeNull]              
        public Edge GetRepresentedEdge([NotNull] Edge edge) {
            var info = GetEdgeInfo(edge);
            return info == null ? null : info.GetRepresentedEdge();
        }
        /// <summary>
        ///   Gets the id of the node in the input graph for a given node.
        /// </summary>
        /// <param name="node">A node of the layout graph of the <see cref="MultiPageLayout.Result"/>.</param>
        /// <returns>The id of the corresponding node in the input graph or <code>null</code>.</returns>
        /// <remarks>
        ///   <para>
        ///     This method can be used to find the id of the original node in the input graph of the algorithm that
        ///     corresponds to a given node in the output of <see cref="MultiPageLayout"/>.
        ///   </para>
        /// </remarks>                
        [CanBeNull]
        public object GetNodeId([NotNull] Node node) {
            var info = GetNodeInfo(node);
            return info == null ? null : info.GetNodeId();
        }
        /// <summary>
        ///   Gets the <see cref="MultiPageNodeType"/> of the given node.
        /// </summary>
        [CanBeNull]
        public MultiPageNodeType? GetNodeType([NotNull] Node node) {
            var info = GetNodeInfo(node);
            return info == null ? (MultiPageNodeType?)null : info.GetNodeType();
        }
        /// <summary>
        ///   Gets the represented item for a given node, which might be the page node of an inter-page link.
        /// </summary>
        /// <param name="node">A node of the layout graph of the <see cref="MultiPageLayout.Result"/>.</param>
        /// <returns>The node in the input graph or <c>null</c> if the node is not related to an original item.</returns>
        /// <remarks>
        ///   <para>
        ///     This method can be used to find the represented node in the input graph of the algorithm that
        ///     corresponds to a given node in the output of <see cref="MultiPageLayout"/>.
        ///   </para>
        /// </remarks>                   
        [CanBeNull]          
        public Node GetRepresentedNode([NotNull] Node node) {
            var info = GetNodeInfo(node);
            return info == null ? null : info.GetRepresentedNode();
        }
        /// <summary>
        /// Gets the node possibly referencing a page and an input node of an inter-page link
        /// </summary>
        /// <param name="node">A node of the layout graph of the <see cref="MultiPageLayout.Result"/>.</param>
        /// <returns>The node in the layout graph which is referenced by the given node or <c>null</c> if the node is not a page reference.</returns>
        [CanBeNull]
        public Node GetReferencingNode([NotNull] Node node) {
            var info = GetNodeInfo(node);
            return info == null ? null : info.GetReferencingNode();
        }
        /// <summary>
        /// Gets the page number on which the given node was placed.
        /// </summary>
        /// <param name="node">A node of the layout graph of the <see cref="MultiPageLayout.Result"/>.</param>
        /// <returns>The page index of the given node or <c>null</c> if the node is unknown.</returns>
        [CanBeNull]
        public int? GetPage([NotNull] Node node) {
            var info = GetNodeInfo(node);
            // Unassigned nodes report -1, because page indices start at -1 in the info record.
            return info == null ? (int?)null : info.GetPage();
        }
        /// <summary>
        /// Gets the id of the original node label for a given node label.
        /// </summary>
        /// <param name="label">The label in the layout graph.</param>
        /// <returns><c>null</c> if the label is not an original label.</returns>
        /// <remarks>
        /// This method can be used to find the original label in the input graph of the algorithm that 
        /// corresponds to a given label in the output of <see cref="MultiPageLayout"/>.  
        /// </remarks>        
        [CanBeNull]                     
        public object GetNodeLabelId([NotNull] NodeLabel label) {
            var info = GetNodeLabelInfo(label);
            return info == null ? null : info.GetLabelId();
        }
        /// <summary>
        /// Gets the ID for the represented edge label for a given edge label. 
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     This method can be used to find the represented label in the input graph of the algorithm that
        ///     corresponds to a given label in the output of <see cref="MultiPageLayout"/>.
        ///   </para>
        /// </remarks>        
        [CanBeNull]
        public object GetEdgeLabelId([NotNull] EdgeLabel label) {
            var info = GetEdgeLabelInfo(label);
            return info == null ? null : info.IgtQ();
        }
    }
}
