/*
 * Splits a node's children into groups by source port group id, then places the groups with one
 * placer and each group's children with another. Placement calls go to clusterPlacer. Before
 * placement, Processor puts a small group node between the root and each group of edges, and gives
 * that node childPlacer and a centred port assigner. This way clusterPlacer arranges the group
 * nodes and childPlacer arranges the children inside each group. PostProcess moves the edges back
 * to the root, routes them through the group node's position and removes the group nodes.
 */
namespace zaldaNia.Layout.Tree
{
    public class MultiSplitSubtreePlacer : ISubtreePlacer
    {
        private readonly ISubtreePlacer clusterPlacer;

        private readonly ISubtreePlacer childPlacer;

        public MultiSplitSubtreePlacer([zaldaNia.Annotations.NotNull] ISubtreePlacer clusterPlacer, [zaldaNia.Annotations.NotNull] ISubtreePlacer childPlacer)
        {
            if (clusterPlacer == null) {
                throw new System.ArgumentNullException("clusterPlacer");
            }

            if (childPlacer == null) {
                throw new System.ArgumentNullException("childPlacer");
            }

            // Group nodes are given childPlacer, so it may not be of this type again.
            if (childPlacer is MultiSplitSubtreePlacer) {
                throw new System.ArgumentException("The childPlacer must not be an instance of MultiSplitSubtreePlacer itself. This would yield to an infinite loop.");
            }

            this.clusterPlacer = clusterPlacer;
            this.childPlacer = childPlacer;
        }

        public void DetermineChildConnectors([zaldaNia.Annotations.NotNull]zaldaNia.Layout.Graph.Node localRoot, [zaldaNia.Annotations.NotNull]zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, ParentConnectorDirection> connectorMap)
        {
            // During layout the root's direct successors are the group nodes, so clusterPlacer
            // decides their connector directions.
            clusterPlacer.DetermineChildConnectors(localRoot, connectorMap);
        }

        [zaldaNia.Annotations.NotNull]
        public TreeLayout.SubtreeShape PlaceSubtree([zaldaNia.Annotations.NotNull]zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, TreeLayout.SubtreeShape> nodeShapeProvider, [zaldaNia.Annotations.NotNull]zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [zaldaNia.Annotations.NotNull]zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull]zaldaNia.Layout.Graph.Node localRoot, ParentConnectorDirection parentConnectorDirection)
        {
            return clusterPlacer.PlaceSubtree(nodeShapeProvider, subtreeShapeProvider, graph, localRoot, parentConnectorDirection);
        }

        public virtual ISubtreePlacerProcessor CreateProcessor([zaldaNia.Annotations.NotNull]TreeLayout treeLayout, [zaldaNia.Annotations.NotNull]zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull]zaldaNia.Layout.Graph.Node currentRoot)
        {
            // Each call makes a new Processor bound to this graph and currentRoot.
            return new Processor(this, graph, currentRoot);
        }

        private sealed class Processor : ISubtreePlacerProcessor
        {
            private readonly zaldaNia.Layout.Graph.LayoutGraph graph;

            private readonly zaldaNia.Layout.Graph.Node root;

            private readonly MultiSplitSubtreePlacer placer;

            public Processor(MultiSplitSubtreePlacer placer, zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node root)
            {
                this.placer = placer;
                this.graph = graph;
                this.root = root;
            }

            public void PreProcess(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, ISubtreePlacer> subtreePlacers, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, ITreeLayoutPortAssigner> portAssigners, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Comparison<zaldaNia.Layout.Graph.Edge>> outEdgeComparers)
            {
                // A root without children is left alone.
                if (root.OutDegree > 0) {
                    zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, object> portGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
                    // Edges come back ordered so that the edges of one group sit next to each
                    // other; a new group starts at each change of id.
                    zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> sortedEdges = TreeLayoutPortAssigner.OrderInPortGroups(root, portGroupIds);
                    object lastGroupId = null;
                    zaldaNia.Layout.Graph.Node groupNode = null;
                    W3.PortCandidateSupport candidates = W3.PortCandidateSupport.nUV(graph);
                    foreach (zaldaNia.Layout.Graph.Edge edge in sortedEdges) {
                        object groupId = TreeLayoutPortAssigner.GetPortGroupId(edge, portGroupIds);
                        // A null id never matches, so every edge without a group id gets a group
                        // node of its own.
                        if (groupId == null || !groupId.Equals(lastGroupId)) {
                            lastGroupId = groupId;
                            // A 1 by 1 placeholder. Its edge from the root takes the source port
                            // offset and port candidate of the group's first edge, so the group
                            // attaches where that edge did.
                            groupNode = graph.CreateNode(1.0, 1.0);
                            zaldaNia.Layout.Graph.Edge groupEdge = graph.CreateEdge(root, groupNode, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                            groupEdge.SourcePortOffset = edge.SourcePortOffset;
                            zaldaNia.Layout.LayoutPortCandidate candidate = candidates.IUZ(edge, true);
                            candidates.wUI(groupEdge, true, candidate);
                            subtreePlacers[groupNode] = placer.childPlacer;
                            portAssigners[groupNode] = new zaldaNia.Layout.Tree.TreeLayoutPortAssigner(zaldaNia.Layout.PortAssignmentMode.Center, 0.5);
                        }

                        // Moves the original edge to start at the group node, after the node's
                        // current last out-edge, so the order within a group is kept.
                        graph.ChangeEdge(edge, groupNode, edge.Target, groupNode.LastOutEdge, zaldaNia.Layout.RelativePosition.After, edge.NextLinked, zaldaNia.Layout.RelativePosition.Before);
                        // The port location is reset and the candidate cleared, so the moved edge
                        // keeps nothing of its old source port.
                        edge.SourcePortLocation = zaldaNia.Geometry.PointD.Origin;
                        candidates.wUI(edge, true, null);
                    }
                }
            }

            /// <summary>
            /// Undoes PreProcess. Every current successor of the root is treated as a group node
            /// with one incoming group edge.
            /// </summary>
            public void PostProcess()
            {
                // The successors are copied to a list first, because the loop removes group nodes.
                foreach (zaldaNia.Layout.Graph.Node groupNode in zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Node>(root.Successors)) {
                    zaldaNia.Layout.Graph.Edge groupEdge = groupNode.FirstInEdge;
                    zaldaNia.Geometry.PointD sourceOffset = groupEdge.SourcePortOffset;
                    zaldaNia.Geometry.PointD center = groupNode.Layout.Center;
                    zaldaNia.Layout.Graph.Edge next = groupNode.FirstOutEdge;
                    // next is read before ChangeEdge moves the edge off the group node's
                    // out-edges.
                    while (next != null) {
                        zaldaNia.Layout.Graph.Edge edge = next;
                        next = next.Next;
                        // Each edge goes back to the root in group order and takes the group
                        // edge's source port offset.
                        graph.ChangeEdge(edge, root, edge.Target, root.LastOutEdge, zaldaNia.Layout.RelativePosition.After, edge.NextLinked, zaldaNia.Layout.RelativePosition.Before);
                        edge.SourcePortOffset = sourceOffset;
                        // The group node's centre, where the group edge met the child edges,
                        // becomes the first bend.
                        W3.GraphPathHelpers.AddFirstBend(edge, center.X, center.Y);
                        // Each bend goes before the others, so the branch point comes first and
                        // the group edge's bends, walked in reverse, end up in root-to-node order.
                        foreach (zaldaNia.Layout.Graph.Bend bend in System.Linq.Enumerable.Reverse<zaldaNia.Layout.Graph.Bend>(groupEdge.Bends)) {
                            W3.GraphPathHelpers.AddFirstBend(edge, bend.X, bend.Y);
                        }
                    }

                    // Removed only after all of its edges have been moved back to the root.
                    graph.Remove(groupNode);
                }
            }
        }
    }
}
