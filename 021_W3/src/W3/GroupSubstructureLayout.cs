/*
 * Lays out one group substructure whose first node is the group node. jNDn hides that node, lets
 * the wrapped core layout arrange the remaining members, and then resizes and recenters the group
 * node to bounds the calculator computes around them. vNDc and uNDt call the core layout before
 * the base class, and uNDt also hides the group node in the target graph for the core call.
 * groupNode is set only in jNDn, so uNDt depends on jNDn having run first. Supplied node types are
 * published in the graph context only for the duration of jNDn.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Utils;

namespace W3
{
    internal class GroupSubstructureLayout : SubstructureLayoutBase
    {
        private readonly SubstructureLayoutBase coreLayout;
        /// <summary>
        /// Keyed by the nodes that zgS8 returns, not by the nodes of the graph passed to jNDn.
        /// </summary>
        private IMapper<Node, object> nodeTypes;
        /// <summary>
        /// Set in jNDn and read in uNDt; still null if uNDt runs first.
        /// </summary>
        private Node groupNode;
        private readonly IGroupBoundsCalculator boundsCalculator;

        internal GroupSubstructureLayout(SubstructureLayoutBase coreLayout, IGroupBoundsCalculator boundsCalculator)
        {
            this.coreLayout = coreLayout;
            this.boundsCalculator = boundsCalculator;
        }

        internal void SetNodeTypes(IMapper<Node, object> nodeTypes)
        {
            this.nodeTypes = nodeTypes;
        }

        internal override void vNDc(SubstructureBase substructure, LayoutGraph graph)
        {
            this.coreLayout.vNDc(substructure, graph);
            base.vNDc(substructure, graph);
        }

        internal override void uNDt(SubstructureBase substructure, LayoutGraph graph, LayoutGraph targetGraph)
        {
            LayoutGraphHider hider = new LayoutGraphHider(targetGraph);
            // The core layout sees only the members; the hider is unhidden again before the base
            // call, so the base class sees the group node.
            hider.Hide(this.groupNode);
            this.coreLayout.uNDt(substructure, graph, targetGraph);
            hider.UnhideAll();
            base.uNDt(substructure, graph, targetGraph);
        }

        protected internal override void jNDn(LayoutGraph graph)
        {
            if (this.nodeTypes != null)
            {
                // Types are registered before the core layout runs, so the core layout can read
                // them from the context under NodeTypeDataKey.
                this.RegisterNodeTypes(graph);
            }
            LayoutGraphHider hider = new LayoutGraphHider(graph);
            // Relies on the group node being the first node of the graph.
            this.groupNode = graph.Nodes.First;
            hider.Hide(this.groupNode);
            this.coreLayout.jNDn(graph);
            // Runs while the group node is still hidden, so graph.Nodes holds only the members the
            // bounds must enclose.
            RectD bounds = this.boundsCalculator.CalculateBounds(graph, this.groupNode, graph.Nodes.ToYList());
            hider.UnhideAll();
            // Size is set before center, so the final center matches the bounds however SetSize
            // anchors the node.
            this.groupNode.Layout.SetSize(bounds.Width, bounds.Height);
            this.groupNode.Layout.SetCenter(RectangleOps.CenterX(bounds), RectangleOps.CenterY(bounds));
            if (this.nodeTypes != null)
            {
                // Dropping the mapping keeps the types from outliving this layout call.
                this.RemoveNodeTypes(graph);
            }
        }

        private void RegisterNodeTypes(LayoutGraph graph)
        {
            IMapper<Node, object> types = zaldaNia.Utils.Mappers.CreateMapper<Node, object>();
            graph.Context.AddItemData<object>(LayoutKeys.NodeTypeDataKey, types);
            foreach (Node node in graph.Nodes)
            {
                // The type is read from nodeTypes at the node returned by zgS8 for this node, then
                // stored under the node itself.
                Node original = this.zgS8(node);
                types[node] = this.nodeTypes[original];
            }
        }

        private void RemoveNodeTypes(LayoutGraph graph)
        {
            graph.Context.Remove<object>(LayoutKeys.NodeTypeDataKey);
        }
    }
}
