/*
 * Holds the record that MultiPageLayoutContext keeps for each node: the node's id, the ids of the
 * node it represents or references, its connector and cluster ids, page index, rank and node type.
 * Each constructor fixes the type for one kind of node, and the copy constructor carries a record
 * over to a new layout node. The ids are not resolved here: GetRepresentedNode and
 * GetReferencingNode turn them into nodes through the shared context, so the context's maps must
 * be filled before either is called.
 */
using System;
using zaldaNia.Layout.Graph;
namespace zaldaNia.Layout.Multipage {
    internal sealed class MultiPageNodeInfo {
        internal Node LayoutNode;
        internal object ReferencingNodeId;
        internal object NodeId;
        internal object RepresentedNodeId;
        internal object ConnectorId;
        internal object ClusterId;
        readonly MultiPageNodeType type;
        readonly MultiPageLayoutContext context;
        /// <summary>
        /// -1 is the value until a page is written here; GetPage returns it unchanged, so the
        /// context's GetPage gives -1, not null, for a known node without a page.
        /// </summary>
        internal int PageIndex = -1;
        internal int Rank = Int32.MaxValue;
        internal MultiPageNodeInfo(Node node, object nodeId, object referencingNodeId,
          MultiPageNodeType type, MultiPageLayoutContext context) {
            ReferencingNodeId = null;
            RepresentedNodeId = null;
            ConnectorId = null;
            ClusterId = null;
            LayoutNode = node;
            NodeId = nodeId;
            ReferencingNodeId = referencingNodeId;
            this.type = type;
            this.context = context;
        }
        /// <summary>
        /// Takes both a referencing id and a represented id plus a cluster id, with the type chosen
        /// by the caller.
        /// </summary>
        internal MultiPageNodeInfo(Node node, object nodeId, object referencingNodeId,
    object representedNodeId,
     MultiPageNodeType type, object labelClusterId, MultiPageLayoutContext context) {
            ReferencingNodeId = null;
            RepresentedNodeId = null;
            ConnectorId = null;
            ClusterId = null;
            LayoutNode = node;
            NodeId = nodeId;
            ClusterId = labelClusterId;
            ReferencingNodeId = referencingNodeId;
            RepresentedNodeId = representedNodeId;
            this.type = type;
            this.context = context;
        }
        /// <summary>
        /// The type is always Connector here; ReferencingNodeId and ClusterId stay null.
        /// </summary>
        internal MultiPageNodeInfo(Node node, object nodeId, object connectorId, object representedNodeId,
          MultiPageLayoutContext context) {
            ReferencingNodeId = null;
            RepresentedNodeId = null;
            ConnectorId = null;
            ClusterId = null;
            LayoutNode = node;
            NodeId = nodeId;
            ConnectorId = connectorId;
            RepresentedNodeId = representedNodeId;
            type = MultiPageNodeType.Connector;
            this.context = context;
        }
        internal MultiPageNodeInfo(Node node, object nodeId, bool isGroupNode, object labelClusterId,
          MultiPageLayoutContext context) {
            ReferencingNodeId = null;
            RepresentedNodeId = null;
            ConnectorId = null;
            ClusterId = null;
            LayoutNode = node;
            NodeId = nodeId;
            // An input node represents itself, so GetRepresentedNode resolves through the
            // context's id map back to this same input node.
            RepresentedNodeId = nodeId;
            ClusterId = labelClusterId;
            this.context = context;
            type = isGroupNode ? MultiPageNodeType.Group : MultiPageNodeType.Regular;
        }
        /// <summary>
        /// Fixes the type to Group and leaves the referencing, connector and cluster ids null.
        /// </summary>
        internal MultiPageNodeInfo(Node node, object nodeId, object representedNodeId, MultiPageLayoutContext context) {
            ReferencingNodeId = null;
            RepresentedNodeId = null;
            ConnectorId = null;
            ClusterId = null;
            LayoutNode = node;
            NodeId = nodeId;
            RepresentedNodeId = representedNodeId;
            type = MultiPageNodeType.Group;
            this.context = context;
        }
        /// <summary>
        /// Copies every field of other except LayoutNode, which becomes the given node, so the page
        /// index and rank carry over too.
        /// </summary>
        internal MultiPageNodeInfo(Node node, MultiPageNodeInfo other) {
            ReferencingNodeId = null;
            RepresentedNodeId = null;
            ConnectorId = null;
            ClusterId = null;
            LayoutNode = node;
            NodeId = other.NodeId;
            ClusterId = other.ClusterId;
            type = other.GetNodeType();
            ConnectorId = other.ConnectorId;
            ReferencingNodeId = other.ReferencingNodeId;
            PageIndex = other.PageIndex;
            Rank = other.Rank;
            RepresentedNodeId = other.RepresentedNodeId;
            context = other.context;
        }
        public object LabelClusterId { get { return ClusterId; } }
        /// <summary>
        /// Returns null when RepresentedNodeId is null, because the context's GetNode checks for a
        /// null id before looking it up.
        /// </summary>
        public Node GetRepresentedNode() {
            return context.GetNode(RepresentedNodeId);
        }
        public int GetPage() {
            return PageIndex;
        }
        public MultiPageNodeType GetNodeType() {
            return type;
        }
        public object GetNodeId() {
            return NodeId;
        }
        public Node GetReferencingNode() {
            return context.GetPageNode(ReferencingNodeId);
        }
    }
}
