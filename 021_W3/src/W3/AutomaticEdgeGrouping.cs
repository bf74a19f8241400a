/*
 * Assigns automatic edge groups at node ports in a hierarchical layout, so that several edges
 * leaving or entering a node can share one port. It counts each node's groupable out-edges and
 * in-edges, splits them into forward and backward by layer index, and keeps the counts in four
 * NodeBucketQueue instances. A greedy loop then repeatedly picks the side with the larger count
 * and gives that node's groupable edges one shared id. It also adjusts the queue entry at the
 * other end of each grouped edge. Finally, the source-side (first) and target-side (second) ids
 * are handed to the item factory for each non-excluded edge and copied into optional graph data.
 */
namespace W3 {
    using System;
    using System.Runtime.CompilerServices;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;
    using zaldaNia.Utils;
    using zaldaNia.Annotations;
    internal sealed class AutomaticEdgeGrouping {
        /// <summary>
        /// Optional edge data. When it is registered on the graph context, AssignGroups writes each
        /// edge's source-side group id into it, or null for an edge that was not grouped.
        /// </summary>
        [NotNull]
        internal static readonly EdgeDataKey<object> FirstGroupDataKey = bXdP.vXWw;
        /// <summary>
        /// Optional edge data that receives each edge's target-side group id, or null, in the same
        /// way.
        /// </summary>
        [NotNull]
        internal static readonly EdgeDataKey<object> SecondGroupDataKey = bXdP.JXWJ;

        /// <summary>
        /// Returns false when no port group id data is registered. An edge with an explicit group
        /// id at that end is left out of automatic grouping.
        /// </summary>
        private static bool HasPortGroupId(Edge edge, IMapper<Edge, object> portGroupIds) {
            return ((portGroupIds != null) && (portGroupIds[edge] != null));
        }
        
        /// <summary>
        /// An end is not free when its node has node port candidates, when the edge context has a
        /// selected candidate that is not on all sides, or when the edge context lists any port
        /// candidate. An edge without an edge context counts as free. The source flag chooses which
        /// end is checked.
        /// </summary>
        private static bool IsPortFree(Edge edge, HierarchicalLayoutContext layoutContext, bool source, IMapper<Node, NodePortCandidates> nodePortCandidates) {
            HierarchicalLayoutEdgeContext edgeContext;
            if (source) {
                if ((nodePortCandidates != null) && (nodePortCandidates[edge.Source] != null)) {
                    return false;
                }

                edgeContext = layoutContext.GetEdgeContext(edge);
                if (edgeContext != null) {
                    // check selected and available source port candidates
                    if ((edgeContext.SelectedSourcePortCandidate != null) && !edgeContext.SelectedSourcePortCandidate.IsOnAllSides) {
                        return false;
                    }
                    if ((edgeContext.SourcePortCandidates != null) && !CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(edgeContext.SourcePortCandidates.portCandidates)) {
                        return false;
                    }
                }
                return true;
            }
            if ((nodePortCandidates != null) && (nodePortCandidates[edge.Target] != null)) {
                return false;
            }
            
            {
                var targetEdgeContext = layoutContext.GetEdgeContext(edge);
                if (targetEdgeContext != null) {
                    // check selected and available target port candidates
                    if ((targetEdgeContext.SelectedTargetPortCandidate != null) && !targetEdgeContext.SelectedTargetPortCandidate.IsOnAllSides) {
                        return false;
                    }
                    if ((targetEdgeContext.TargetPortCandidates != null) && !CollectionUtil.IsNullOrEmpty<LayoutPortCandidate>(targetEdgeContext.TargetPortCandidates.portCandidates)) {
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Forward and backward are taken from the current layer order, so the layers must already
        /// be final. No edge gets both groups here: the in-side branches skip edges that already
        /// have a first group, and the out-side branches skip edges that already have a second
        /// group.
        /// </summary>
        internal static void AssignGroups(LayoutGraph a, HierarchicalLayoutContext b) {
            var layers = b.Layers;
            RecursiveEdgeSupport edgeFilter = W3.RecursiveEdgeSupport.GetInstance(a);
            var nodePortCandidates = a.Context.GetItemData(NodePortCandidates.NodePortCandidatesDataKey);

            // Maps every node to the index of its layer; IsBackward compares these indices.
            IMapper<Node, int> layerIds = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            for (int i = 0; i < layers.Count; i++) {
                foreach (Node node in layers[i].Nodes) {
                    layerIds[node] = i;
                }
            }

            // the backward and forward layer assignments for the top-down and the bottom up constraints 
            IMapper<Edge, object> firstGroups = zaldaNia.Utils.Mappers.CreateMapper<Edge, object>();
            IMapper<Edge, object> secondGroups = zaldaNia.Utils.Mappers.CreateMapper<Edge, object>();
            
            // The four queues hold per-node counts for outgoing forward, incoming forward,
            // outgoing backward and incoming backward edges. Each branch below filters on
            // IsBackward, so a group holds edges of only one direction.
            var outForwardQueue = new W3.NodeBucketQueue(a);
            var inForwardQueue = new W3.NodeBucketQueue(a);
            var outBackwardQueue = new W3.NodeBucketQueue(a);
            var inBackwardQueue = new W3.NodeBucketQueue(a);

            // We are using an alternating approach between source and target ports
            var sourcePortGroupIds = a.Context.GetItemData(LayoutKeys.SourcePortGroupIdDataKey);

            var targetPortGroupIds = a.Context.GetItemData(LayoutKeys.TargetPortGroupIdDataKey);

            // initialize queues with out and in degrees of all nodes 
            foreach (Node node in a.Nodes) {
                int outForward = 0;
                int outBackward = 0;
                int inForward = 0;
                int inBackward = 0;

                foreach (Edge edge in node.OutEdges) {
                    // Only edges that could really be grouped at this end are counted. Self-loops,
                    // constrained ports, explicit port group ids and edges excluded by the
                    // recursive edge filter are skipped. The same filter is applied again when
                    // groups are assigned.
                    if (!edge.SelfLoop && IsPortFree(edge, b, true, nodePortCandidates) && !HasPortGroupId(edge, sourcePortGroupIds) && !IsExcluded(edgeFilter, edge)) {
                        if (IsBackward(edge, layerIds)) {
                            outBackward++;
                        }
                        else {
                            outForward++;
                        }
                    }
                }
                // since our queue offers only the highest values, the easiest way to realize a min queue is to store negative degrees
                outForwardQueue.Add(node, -outForward);
                outBackwardQueue.Add(node, -outBackward);

                foreach (Edge edge2 in node.InEdges) {
                    if (!edge2.SelfLoop && IsPortFree(edge2, b, false, nodePortCandidates) && !HasPortGroupId(edge2, targetPortGroupIds) && !IsExcluded(edgeFilter, edge2)) {
                        if (IsBackward(edge2, layerIds)) {
                            inBackward++;
                        }
                        else {
                            inForward++;
                        }
                    }
                }
                inForwardQueue.Add(node, -inForward);
                inBackwardQueue.Add(node, -inBackward);
            }

            // The loop runs while at least one out queue and at least one in queue still hold
            // nodes. Each pass groups the edges of one node on one side.
            while ((!outForwardQueue.Empty || !outBackwardQueue.Empty) && (!inForwardQueue.Empty || !inBackwardQueue.Empty)) {
                int maxIn = 0;
                bool inIsBackward = false;
                int maxOut = 0;
                bool outIsBackward = false;
                // Values from UAj are negated back into degrees. On a tie the backward queue wins
                // because of >=: outForward 3 and outBackward 3 give maxOut 3 with outIsBackward
                // set.
                if (!outForwardQueue.Empty) {
                    maxOut = -outForwardQueue.UAj();
                }
                if (!outBackwardQueue.Empty) {
                    var degree = -outBackwardQueue.UAj();
                    if (degree >= maxOut) {
                        maxOut = degree;
                        outIsBackward = true;
                    }
                }
                if (!inForwardQueue.Empty) {
                    maxIn = -inForwardQueue.UAj();
                }
                if (!inBackwardQueue.Empty) {
                    var degree = -inBackwardQueue.UAj();
                    if (degree >= maxIn) {
                        maxIn = degree;
                        inIsBackward = true;
                    }
                }
                // The loop stops when no candidate has two or more countable edges, since a group
                // of one edge shares nothing.
                if (maxIn <= 1 && maxOut <= 1) {
                    break;
                }
                // The in side is used only when its count is strictly larger. With maxIn 2 and
                // maxOut 3, or with a tie of 3 and 3, the out side is grouped.
                if (maxIn > maxOut) {
                    if (inIsBackward) {
                        Node node2 = inBackwardQueue.yNre();
                        foreach (Edge edge3 in node2.InEdges) {
                            if ((firstGroups[edge3] == null) && (!edge3.SelfLoop && IsPortFree(edge3, b, false, nodePortCandidates)) && (!HasPortGroupId(edge3, targetPortGroupIds) && IsBackward(edge3, layerIds))) {
                                if (!IsExcluded(edgeFilter, edge3)) {
                                    // The id joins the kind with the node index, for example
                                    // "inbackward7" for node 7. Different kinds or different nodes
                                    // therefore give different ids.
                                    object obj = "inbackward" + node2.Index.ToString();
                                    secondGroups[edge3] = obj;
                                    // The value written back by CAi is ANrM's value plus one. This
                                    // moves the source's negated count one step toward zero, for
                                    // example from -3 to -2, because that source now has one fewer
                                    // groupable edge. Sources no longer in the queue are left
                                    // alone.
                                    if (outBackwardQueue.Contains(edge3.Source)) {
                                        outBackwardQueue.CAi(edge3.Source, outBackwardQueue.ANrM(edge3.Source) + 1);
                                    }
                                }
                            }
                        }
                    }
                    else {
                        Node node3 = inForwardQueue.yNre();
                        foreach (Edge edge4 in node3.InEdges) {
                            if ((firstGroups[edge4] == null) && (!edge4.SelfLoop && IsPortFree(edge4, b, false, nodePortCandidates)) && (!HasPortGroupId(edge4, targetPortGroupIds) && !IsBackward(edge4, layerIds))) {
                                if (!IsExcluded(edgeFilter, edge4)) {
                                    object obj = "inforward" + node3.Index.ToString();
                                    secondGroups[edge4] = obj;
                                    if (outForwardQueue.Contains(edge4.Source)) {
                                        outForwardQueue.CAi(edge4.Source, outForwardQueue.ANrM(edge4.Source) + 1);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (outIsBackward) {
                    // Mirrors the in-side branches: outgoing edges without a second group get a
                    // first group, and each target's matching in-queue count drops by one.
                    Node node4 = outBackwardQueue.yNre();
                    foreach (Edge edge5 in node4.OutEdges) {
                        if ((secondGroups[edge5] == null) && (!edge5.SelfLoop && IsPortFree(edge5, b, true, nodePortCandidates)) && (!HasPortGroupId(edge5, sourcePortGroupIds) && IsBackward(edge5, layerIds))) {
                            if (!IsExcluded(edgeFilter, edge5)) {
                                object obj = "outbackward" + node4.Index.ToString();
                                firstGroups[edge5] = obj;
                                if (inBackwardQueue.Contains(edge5.Target)) {
                                    inBackwardQueue.CAi(edge5.Target, inBackwardQueue.ANrM(edge5.Target) + 1);
                                }
                            }
                        }
                    }
                }
                else {
                    Node node5 = outForwardQueue.yNre();
                    foreach (Edge edge6 in node5.OutEdges) {
                        if ((secondGroups[edge6] == null) && (!edge6.SelfLoop && IsPortFree(edge6, b, true, nodePortCandidates)) && (!HasPortGroupId(edge6, sourcePortGroupIds) && !IsBackward(edge6, layerIds))) {
                            if (!IsExcluded(edgeFilter, edge6)) {
                                object obj = "outforward" + node5.Index.ToString();
                                firstGroups[edge6] = obj;
                                if (inForwardQueue.Contains(edge6.Target)) {
                                    inForwardQueue.CAi(edge6.Target, inForwardQueue.ANrM(edge6.Target) + 1);
                                }
                            }
                        }
                    }
                }
            }

            // create the new edge grouped edge contexts 
            foreach (Edge edge7 in a.Edges) {
                if (!IsExcluded(edgeFilter, edge7)) {
                    object firstGroup = firstGroups[edge7];
                    object secondGroup = secondGroups[edge7];
                    b.ItemFactory.CreateGroupedEdgeContext(edge7, firstGroup, secondGroup);
                }
            }

            // update layer information on external items
            if (a.Context.GetItemData(FirstGroupDataKey) != null) {
                IMapper<Edge, object> itemData = a.Context.GetItemData(FirstGroupDataKey);
                foreach (Edge edge8 in a.Edges) {
                    itemData[edge8] = firstGroups[edge8];
                }
            }
            if (a.Context.GetItemData(SecondGroupDataKey) != null) {
                IMapper<Edge, object> itemData2 = a.Context.GetItemData(SecondGroupDataKey);
                foreach (Edge edge9 in a.Edges) {
                    itemData2[edge9] = secondGroups[edge9];
                }
            }
        }
        
        /// <summary>
        /// Without a RecursiveEdgeSupport instance for the graph, no edge is excluded.
        /// </summary>
        private static bool IsExcluded(RecursiveEdgeSupport edgeFilter, Edge edge) {
            if (edgeFilter != null) {
                return edgeFilter.E7Ht(edge);
            }
            return false;
        }

        /// <summary>
        /// An edge is backward only when its source layer is strictly greater than its target
        /// layer. For example, layers 3 to 1 are backward, while 2 to 2 counts as forward.
        /// </summary>
        private static bool IsBackward(Edge edge, IMapper<Node, int> layerIds) {
            return (layerIds[edge.Source] > layerIds[edge.Target]);
        }
    }
}
