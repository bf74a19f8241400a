/*
 * Records how generated multi-page elements relate to the elements they stand for, and builds
 * those elements. MultiPageEdgeInfo and MultiPageNodeInfo hold the ids that link a generated edge
 * or node back to elements known to a MultiPageLayoutContext. MultiPageElementFactory creates
 * connector, proxy and proxy-reference nodes and their edges through that context. Each node
 * method creates a node and sizes it from GetDefaultNodeSize; for connectors and proxies it also
 * copies the page node's labels, grows the node to fit them and centres each label. Edge methods
 * choose their direction from the original element, so the replacement keeps its orientation.
 */
using System;



using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Multipage;
using  zaldaNia.Layout;

namespace W3
{
    /// <summary>
    /// Ties a generated edge to its id, its kind and, for connectors, the id of the edge it
    /// represents; that id is resolved through the stored context.
    /// </summary>
    internal sealed class MultiPageEdgeInfo
    {
        internal zaldaNia.Layout.Graph.Edge edge;
        internal MultiPageEdgeType edgeType;
        /// <summary>
        /// Stays null for infos made with an explicit edge type; only the connector constructor and
        /// the copy constructor fill it.
        /// </summary>
        internal object representedEdgeId;
        private readonly MultiPageLayoutContext context;
        private readonly object id;

        internal MultiPageEdgeInfo(zaldaNia.Layout.Graph.Edge edge, object id, MultiPageEdgeType edgeType,
            MultiPageLayoutContext context)
        {
            representedEdgeId = null;
            this.edge = edge;
            this.id = id;
            this.edgeType = edgeType;
            this.context = context;
        }

        /// <summary>
        /// Fixes the type to Connector, since only connector edges carry a represented edge id.
        /// </summary>
        internal MultiPageEdgeInfo(zaldaNia.Layout.Graph.Edge edge,
            object id, object representedEdgeId, MultiPageLayoutContext context)
        {
            this.edge = edge;
            this.id = id;
            this.representedEdgeId = representedEdgeId;
            this.context = context;
            edgeType = MultiPageEdgeType.Connector;
        }

        /// <summary>
        /// Attaches a new edge while reusing the other info's id, type, context and represented id,
        /// so both infos refer to the same logical element.
        /// </summary>
        internal MultiPageEdgeInfo(zaldaNia.Layout.Graph.Edge edge, MultiPageEdgeInfo other)
        {
            this.edge = edge;
            id = other.GetId();
            edgeType = other.edgeType;
            context = other.context;
            representedEdgeId = other.representedEdgeId;
        }

        public object GetId()
        {
            return id;
        }

        /// <summary>
        /// Resolved through the context on every call, so the result follows the context's current
        /// id-to-edge mapping rather than a cached edge.
        /// </summary>
        public zaldaNia.Layout.Graph.Edge GetRepresentedEdge()
        {
            return context.GetEdge(representedEdgeId);
        }

        public MultiPageEdgeType GetEdgeType()
        {
            return edgeType;
        }
    }

    /// <summary>
    /// Carries only an id; the copy constructor gives the new info the same id as the original.
    /// </summary>
    internal sealed class MultiPageNodeInfo
    {
        private readonly object id;

        internal MultiPageNodeInfo(object id)
        {
            this.id = id;
        }

        internal MultiPageNodeInfo(MultiPageNodeInfo other)
        {
            id = other.GetId();
        }

        internal object GetId()
        {
            return id;
        }
    }
}

namespace zaldaNia.Layout.Multipage
{
#pragma warning disable 1591
    /// <summary>
    /// Creates the special elements of a multi-page layout:
    /// connectors, proxies and proxy references together with their edges.
    /// </summary>
    public class MultiPageElementFactory
    {
        /// <summary>
        /// All three special node types start at 40 by 30; any other type falls back to 30 by 30 in
        /// GetDefaultNodeSize.
        /// </summary>
        private static readonly SizeD ConnectorNodeSize = new SizeD(40d, 30d);
        private static readonly SizeD ProxyReferenceNodeSize = new SizeD(40d, 30d);
        private static readonly SizeD ProxyNodeSize = new SizeD(40d, 30d);

        /// <summary>
        /// Adds 5 on every side, so label content needs 10 more width and 10 more height than its
        /// own bounds.
        /// </summary>
        private static readonly InsetsD LabelInsets = new InsetsD(5d, 5d, 5d, 5d);

        //Constructors:
        /// <summary> The default constructor for MultiPageElementFactory. </summary>
        public MultiPageElementFactory()
        {
        }

        //Overrideables:
        /// <summary> Creates the edge of the provided connector node. </summary>
        public virtual Edge CreateConnectorEdge(MultiPageLayoutContext context, Node connector, Node opposite,
            Object origEdgeId, bool atTarget)
        {
            // atTarget puts the opposite node at the target end (connector to opposite); otherwise
            // opposite points to the connector.
            Edge result = atTarget ?
                context.CreateEdge(connector, opposite, origEdgeId) :
                context.CreateEdge(opposite, connector, origEdgeId);
            // Receives the original edge, looked up by origEdgeId, together with the newly created
            // edge.
            MultiPageLayout.YgtI(
                context.GetEdge(origEdgeId), result, context);
            return result;
        }

        /// <summary> Creates connector nodes. </summary>
        public virtual Node CreateConnectorNode(MultiPageLayoutContext context,
            YList<object> edgeIds, object representedNodeId)
        {
            // Created with a null id, unlike a proxy node, which is created under the original
            // node's id.
            Node graphNode = context.CreateNode(null);
            SizeD size = GetDefaultNodeSize(context, representedNodeId, MultiPageNodeType.Connector);
            graphNode.Layout.SetSize(size.Width, size.Height);
            // Takes its labels from the page node of representedNodeId and may grow beyond the
            // default size to fit them.
            CopyNodeLabels(context.GetPageNode(representedNodeId), graphNode, context, true);
            return graphNode;
        }

        /// <summary> Creates proxy reference nodes. </summary>
        public virtual Node CreateProxyReferenceNode(MultiPageLayoutContext context, object referringProxyId)
        {
            // Gets only the default size; no labels are copied onto a proxy reference.
            Node graphNode = context.CreateNode(null);
            SizeD size = GetDefaultNodeSize(context, referringProxyId, MultiPageNodeType.ProxyReference);
            graphNode.Layout.SetSize(size.Width, size.Height);
            return graphNode;
        }

        /// <summary> Creates proxy nodes. </summary>
        public virtual Node CreateProxyNode(MultiPageLayoutContext context, object origNodeId)
        {
            Node graphNode = context.CreateNode(origNodeId);
            SizeD size = GetDefaultNodeSize(context, origNodeId, MultiPageNodeType.Proxy);
            graphNode.Layout.SetSize(size.Width, size.Height);
            CopyNodeLabels(context.GetPageNode(origNodeId), graphNode, context, true);
            return graphNode;
        }

        /// <summary>
        /// Creates the proxy reference edge of the provided proxy reference node.
        /// </summary>
        public virtual Edge CreateProxyReferenceEdge(MultiPageLayoutContext context,
            Node proxyReference, Node opposite, Object referencingCopyId)
        {
            // The edge direction depends on the referencing page node. If it has outgoing edges,
            // the edge runs from opposite to the proxy reference; otherwise it runs from the proxy
            // reference to opposite.
            Node pageNode = context.GetPageNode(referencingCopyId);
            if (pageNode == null)
            {
                pageNode = context.GetPageNode(referencingCopyId);
            }

            if (pageNode.OutDegree > 0)
            {
                return context.CreateEdge(opposite, proxyReference, null);
            }

            return context.CreateEdge(proxyReference, opposite, null);
        }

        /// <summary>
        /// Creates the proxy edge of the provided proxy node.
        /// </summary>
        public virtual Edge CreateProxyEdge(MultiPageLayoutContext context,
            Node proxyNode, Node opposite, Object replacingEdgeId, Object origNodeId)
        {
            // The page edge is tried first; the context's edge lookup is the fallback when no page
            // edge exists for that id.
            Edge origEdge = context.GetPageEdge(replacingEdgeId);
            if (origEdge == null)
            {
                origEdge = context.GetEdge(replacingEdgeId);
            }

            // Keeps the original orientation. If opposite was the original target, the proxy
            // becomes the source; otherwise the proxy becomes the target.
            Edge result = origEdge.Target == opposite ?
                context.CreateEdge(proxyNode, opposite, replacingEdgeId) :
                context.CreateEdge(opposite, proxyNode, replacingEdgeId);
            MultiPageLayout.YgtI(origEdge, result, context);
            return result;
        }

        protected virtual SizeD GetDefaultNodeSize(
            MultiPageLayoutContext context, object id, MultiPageNodeType type)
        {
            if (type == MultiPageNodeType.Connector)
            {
                return ConnectorNodeSize;
            }
            else if (type == MultiPageNodeType.ProxyReference)
            {
                return ProxyReferenceNodeSize;
            }
            else if (type == MultiPageNodeType.Proxy)
            {
                return ProxyNodeSize;
            }
            // Reached only for node types other than the three handled above.
            return new SizeD(30, 30);
        }

        internal static void CopyNodeLabels(Node sourceNode, Node targetNode,
            MultiPageLayoutContext context, bool resize)
        {
            NodeLabel[] labels = sourceNode.Labels.ToArray();
            // A source without labels leaves the target unchanged, with no resize and no centring.
            if (0 == labels.Length)
            {
                return;
            }

            if (resize)
            {
                double maxLabelWidth = 0.0;
                double maxLabelHeight = 0.0;
                // The widest and tallest labels are measured separately. With a 40 by 30 node and
                // one 60 by 12 label, the width becomes max(40, 60 + 10) = 70 and the height
                // max(30, 12 + 10) = 30.
                for (int i = 0; i < labels.Length; i++)
                {
                    RectD bounds = labels[i].Layout.GetBounds();
                    maxLabelHeight = Math.Max(maxLabelHeight, bounds.Height);
                    maxLabelWidth = Math.Max(maxLabelWidth, bounds.Width);
                }
                SizeD unionSize = new SizeD(targetNode.Layout.Width, targetNode.Layout.Height);
                double height = Math.Max(unionSize.Height, maxLabelHeight + LabelInsets.Bottom + LabelInsets.Top);
                targetNode.Layout.SetSize(
                    Math.Max(unionSize.Width, maxLabelWidth + LabelInsets.Left + LabelInsets.Right),
                    height);
            }
            // Read after resizing, so the centre used below reflects the grown size.
            NodeLayout nl = targetNode.Layout;

            for (int i = 0; i < labels.Length; i++)
            {
                NodeLabel label = CopyNodeLabel(labels[i], targetNode, context);
                OrientedRectangle bounds = new OrientedRectangle(labels[i].Layout);
                // Every label is centred on the node. A node at (0, 0) that is 70 by 30 puts each
                // label centre at (35, 15), so several labels overlap.
                bounds.SetCenter(nl.X + nl.Width * 0.5, nl.Y + nl.Height * 0.5);
                label.Layout = bounds;
            }
        }

        internal static NodeLabel CopyNodeLabel(
            NodeLabel sourceLabel, Node targetNode, MultiPageLayoutContext context)
        {
            NodeLabel result = W3.LabelRectangleHelpers.rQG(targetNode, sourceLabel.Layout, sourceLabel);
            // Label info is carried over only when the context holds one for the source label. The
            // new label gets its own info built from the source's.
            MultiPageNodeLabelInfo labelPlacementModel = context.GetNodeLabelInfo(sourceLabel);
            if (labelPlacementModel != null)
            {
                context.SetNodeLabelInfo(result, new MultiPageNodeLabelInfo(labelPlacementModel));
            }
            return result;
        }
    }
#pragma warning restore 1591
}
