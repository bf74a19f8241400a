/*
 * Decides whether a directed graph reduces to one edge between its single source and sink by
 * contracting nodes that have one incoming and one outgoing edge. It can also record each
 * contraction as Series, Parallel and SingleEdge nodes in a separate decomposition graph. uW25
 * either reduces the whole graph or, through DecomposeGroups, hides everything and reveals one
 * group at a time for Reduce. Reduce indexes nodes topologically, builds u, v and degree arrays
 * with BuildSearchTree, then drains a ready stack and distance buckets. One SPNodePair dictionary
 * spans a run, so AddDecompositionNodes reuses components built for the same endpoint pair.
 */
namespace W3
{
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;
    using System.Collections.Generic;
    using System;

    /// <summary>
    /// Holds no instance state; results flow only through the arguments and the BW2Y data on the
    /// decomposition graph.
    /// </summary>
    internal sealed class FW27
    {
        /// <summary>
        /// Gives a yes/no answer without a decomposition graph, using a new group support object
        /// built for this graph; WWda and TWW2 are invoked on it after the check whether it
        /// succeeded or not.
        /// </summary>
        public static bool HW2X(LayoutGraph graph)
        {
            SeriesParallelGroupSupport decomposition = new SeriesParallelGroupSupport(graph, null);
            bool ok = uW25(graph, null, decomposition);
            decomposition.WWda(graph);
            decomposition.TWW2();
            return ok;
        }

        /// <summary>
        /// Key under which each node of a decomposition graph carries its rWdy record, which holds
        /// a component kind plus two endpoint nodes.
        /// </summary>
        internal static readonly NodeDataKey<rWdy> BW2Y = bXdP.cX7C;

        /// <summary>
        /// When decomposition is null only the answer is computed. Otherwise it is cleared and
        /// given a fresh rWdy mapper before any work, so nodes from an earlier run never remain in
        /// it.
        /// </summary>
        public static bool uW25(LayoutGraph graph, LayoutGraph decomposition, SeriesParallelGroupSupport decompositionStuff)
        {
            bool hasDecomposition = decomposition != null;
            if (hasDecomposition)
            {
                decomposition.Clear();
                decomposition.Context.AddItemData<rWdy>(BW2Y, zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, rWdy>());
            }

            // Maps an ordered (s, t) pair to the latest decomposition node covering it; shared by
            // every Reduce call of this run.
            IDictionary<SPNodePair, Node> nodePairsThatHaveBeenAdded = new Myk<SPNodePair, Node>();
            // Without a group support object, or when GraphPathHelpers.IsFlat reports the graph as
            // flat, the whole graph is reduced in one pass.
            if (decompositionStuff == null || GraphPathHelpers.IsFlat(graph))
            {
                return Reduce(graph, decomposition, nodePairsThatHaveBeenAdded, hasDecomposition);
            }
            else
            {
                return DecomposeGroups(graph, decomposition, hasDecomposition, nodePairsThatHaveBeenAdded, decompositionStuff);
            }
        }

        private static bool DecomposeGroups(LayoutGraph graph, LayoutGraph decomposition, bool hasDecomposition, IDictionary<SPNodePair, Node> nodePairsThatHaveBeenAdded, SeriesParallelGroupSupport decompositionStuff)
        {
            LayoutGraphGrouping iGraphGrouping = decompositionStuff.xWW5();
            oXNU stuff = decompositionStuff.hWWN();
            // Groups are processed in the order GetGroupsBottomUp returns them, with the root
            // appended so it comes after every group.
            YList<Node> list = SeriesParallelGroupSupport.GetGroupsBottomUp(iGraphGrouping);
            list.Add(iGraphGrouping.Root);

            decompositionStuff.yWdt(graph, iGraphGrouping, stuff, list);
            LayoutGraphHider hiderStuff = new LayoutGraphHider(graph);
            // Everything starts hidden, so each Reduce call sees only the nodes the loop unhides
            // for the current group.
            hiderStuff.HideAll();

            foreach (Node grnode in list)
            {
                YList<Node> nodesToKeepAwake = decompositionStuff.QWdn(grnode, iGraphGrouping);
                hiderStuff.UnhideNodes(nodesToKeepAwake, true);

                // cWdU may return null, in which case only the QWdn nodes are revealed.
                YList<Node> nodesToHideEdgesOf = decompositionStuff.cWdU(grnode);
                if (nodesToHideEdgesOf != null)
                {
                    hiderStuff.UnhideNodes(nodesToHideEdgesOf, true);
                    if (nodesToHideEdgesOf.Count == 2)
                    {
                        //if we only keep two nodes awake for the embeddings and they're both connected
                        //we should hide that edge, so we can continue the embedding
                        hiderStuff.Hide(nodesToHideEdgesOf.First.GetEdgeTo(nodesToHideEdgesOf.Last));
                    }
                }

                // An empty visible graph counts as success, because Reduce fails whenever there is
                // no unique node without incoming edges, which includes the zero-node case.
                if (!graph.IsEmpty && !Reduce(graph, decomposition, nodePairsThatHaveBeenAdded, hasDecomposition))
                {
                    // Restores the full graph before reporting failure, so the caller does not get
                    // it back partly hidden.
                    hiderStuff.UnhideAll();

                    if (hasDecomposition)
                    {
                        decomposition.Clear();
                    }
                    return false;
                }

                // Hiding the same nodes again returns to the all-hidden state before the next
                // group is revealed.
                hiderStuff.HideNodes(nodesToKeepAwake);
                if (nodesToHideEdgesOf != null)
                {
                    hiderStuff.HideNodes(nodesToHideEdgesOf);
                }
            }

            hiderStuff.UnhideAll();
            return true;
        }

        private static bool Reduce(LayoutGraph graph, LayoutGraph decomposition, IDictionary<SPNodePair, Node> nodePairsThatHaveBeenAdded, bool hasDecomposition)
        {
            int noOfNodes = graph.Nodes.Count;
            int[] nodeIndex = new int[noOfNodes];
            // Cyclic input fails immediately; otherwise nodeIndex holds a topological order that
            // becomes the index for all arrays below and for the distance vu minus uu.
            if (!W3.TopologicalSorting.IsAcyclic(graph, nodeIndex))
            {
                return false;
            }

            IMapper<Node, int> nodeIndexMapper = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            W3.TopologicalSorting.CopyOrderToMap(graph, nodeIndex, nodeIndexMapper);

            //u and v are the Indegree/Outdegree nodes of the current spqr-node, or the single neighbour if we have two of it
            //u...source v..target
            Node stv = oW2A(graph);
            // Indexed by topological index: uu[i] is node i's current u (the node it hangs from),
            // vu[i] its current v, and yu[i] a counter that starts at the node's degree and drops
            // by one at each endpoint of a parallel merge.
            Node[] uu = new Node[noOfNodes];
            Node[] vu = new Node[noOfNodes];
            int[] yu = new int[noOfNodes];

            // Reduction is attempted only with exactly one node without incoming edges and a
            // search tree that BuildSearchTree accepts.
            if (stv != null && BuildSearchTree(stv, uu, vu, yu, nodeIndexMapper))
            {
                // MBVSTest is a stack of nodes ready to contract now; va ensures a node is pushed
                // onto it at most once.
                YList<object> MBVSTest = new YList<object>();
                HashSet<Node> va = new HashSet<Node>();
                //Al = all outdegree and indegree 1 nodes that have a chancel to be reduced
                YList<object>[] Al = new YList<object>[noOfNodes];

                // Seeds the work. A node with in- and out-degree one is ready at once if it is the
                // recorded u of its target; if instead its target is its v, it is bucketed in Al
                // by the index distance between its v and u.
                foreach (Edge edge in graph.Edges)
                {
                    Node source = edge.Source;
                    Node target = edge.Target;
                    int iIndex = IndexOf(nodeIndexMapper, source);
                    if (source.InDegree == 1 && source.OutDegree == 1)
                    {
                        if (source == uu[IndexOf(nodeIndexMapper, target)])
                        {
                            if (va.Add(source))
                            {
                                MBVSTest.Push(source);
                            }
                        }
                        else if (vu[iIndex] == target)
                        {
                            // For example, with u at index 0 and v at index 2 the node goes into
                            // Al[2]. The distance is positive and below noOfNodes because u
                            // precedes and v follows the node in topological order.
                            int diff = IndexOf(nodeIndexMapper, vu[iIndex]) - IndexOf(nodeIndexMapper, uu[iIndex]);
                            if (Al[diff] == null)
                            {
                                Al[diff] = new YList<object>();
                            }
                            Al[diff].Push(source);
                        }
                    }
                }

                // Counts nodes not yet contracted. Each successful contraction lowers it by one,
                // and success requires exactly two left (source and sink).
                int noOfSPQRNodes = noOfNodes;
                int lengthOfSPQRNode = 0;
                // Runs until the ready stack is empty and the bucket cursor has passed every
                // distance.
                while (MBVSTest.tRP != 0 || lengthOfSPQRNode < noOfNodes)
                {
                    Node node = null;
                    // With nothing ready, buckets are scanned from the current distance upward;
                    // the cursor only moves forward, past each bucket once it is empty.
                    if (MBVSTest.tRP == 0)
                    {
                        while (node == null && lengthOfSPQRNode < noOfNodes)
                        {
                            if (Al[lengthOfSPQRNode] != null && Al[lengthOfSPQRNode].tRP != 0)
                            {
                                while (Al[lengthOfSPQRNode].tRP != 0)
                                {
                                    Node tmpNode = (Node)Al[lengthOfSPQRNode].Pop();
                                    // Entries are dropped unless the node still belongs to a graph
                                    // and its current v-minus-u distance still equals this bucket,
                                    // since contractions change u and v after a node is bucketed.
                                    if (tmpNode.Graph != null && (IndexOf(nodeIndexMapper, vu[IndexOf(nodeIndexMapper, tmpNode)]) - IndexOf(nodeIndexMapper, uu[IndexOf(nodeIndexMapper, tmpNode)])) == lengthOfSPQRNode)
                                    {
                                        node = tmpNode;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                lengthOfSPQRNode++;
                            }
                        }
                    }
                    else
                    {
                        node = (Node)MBVSTest.Pop();
                    }

                    if (node != null)
                    {
                        int index = IndexOf(nodeIndexMapper, node);
                        Node tempsource = uu[index];
                        Node temptarget = vu[index];
                        int sourceIndex = IndexOf(nodeIndexMapper, tempsource);
                        int targetIndex = IndexOf(nodeIndexMapper, temptarget);

                        // True when node's u and v are already joined around it: u is the recorded
                        // u of v, or v is the recorded v of u.
                        bool sourceAndTargetAreBothConnected = tempsource == uu[targetIndex] || temptarget == vu[sourceIndex];

                        // Series contraction where node is the u of its v, so v now hangs directly
                        // from node's u. For s→a→t with indices 0, 1, 2, uu[t] becomes s and the
                        // count drops from 3 to 2.
                        if (!sourceAndTargetAreBothConnected && node == uu[targetIndex]) //in part
                        {
                            uu[targetIndex] = tempsource;
                            noOfSPQRNodes--;

                            if (hasDecomposition)
                            {
                                AddDecompositionNodes(decomposition, node, tempsource, temptarget, false, nodePairsThatHaveBeenAdded);
                            }
                        }
                        else if (!sourceAndTargetAreBothConnected && node != uu[targetIndex]) //out part
                        {
                            // A contraction on the out side is allowed only if u is the recorded u
                            // of its own v; then u's v skips over node to node's v.
                            if (tempsource == uu[IndexOf(nodeIndexMapper, vu[sourceIndex])])
                            {
                                vu[sourceIndex] = temptarget;
                                noOfSPQRNodes--;

                                if (hasDecomposition)
                                {
                                    AddDecompositionNodes(decomposition, node, tempsource, temptarget, false, nodePairsThatHaveBeenAdded);
                                }
                            }
                            else
                            {
                                // Any other out-side shape ends the reduction with failure.
                                if (hasDecomposition)
                                {
                                    decomposition.Clear();
                                }
                                return false;
                            }
                        }
                        else if (sourceAndTargetAreBothConnected && node != uu[targetIndex]) //end part
                        {
                            // Parallel merge: node's path duplicates an existing u–v connection,
                            // so both endpoints lose one unit of their counter and the contraction
                            // is recorded with insertSubNodeInEdge set.
                            yu[sourceIndex]--;
                            yu[targetIndex]--;
                            noOfSPQRNodes--;

                            if (hasDecomposition)
                            {
                                AddDecompositionNodes(decomposition, node, tempsource, temptarget, true, nodePairsThatHaveBeenAdded);
                            }
                        }
                        else if (sourceAndTargetAreBothConnected && node == uu[targetIndex]) //in and out part
                        {
                            // node being the u of its v while u and v are also joined otherwise is
                            // rejected.
                            if (hasDecomposition)
                            {
                                decomposition.Clear();
                            }
                            return false;
                        }

                        // Keeps u's v pointing past the contracted node.
                        if (vu[sourceIndex] == node)
                        {
                            vu[sourceIndex] = temptarget;
                        }

                        // An endpoint whose counter fell to 2 and that has both u and v becomes a
                        // new candidate. It is ready at once if it is its v's u; otherwise it is
                        // bucketed by distance as in seeding.
                        if (yu[sourceIndex] == 2 && uu[sourceIndex] != null && vu[sourceIndex] != null)
                        {
                            if (tempsource == uu[IndexOf(nodeIndexMapper, vu[sourceIndex])])
                            {
                                if (va.Add(tempsource))
                                {
                                    MBVSTest.Push(tempsource);
                                }
                            }
                            else
                            {
                                int diff = IndexOf(nodeIndexMapper, vu[sourceIndex]) - IndexOf(nodeIndexMapper, uu[sourceIndex]);
                                if (Al[diff] == null)
                                {
                                    Al[diff] = new YList<object>();
                                }
                                Al[diff].Push(tempsource);
                            }
                        }

                        if (yu[targetIndex] == 2 && uu[targetIndex] != null && vu[targetIndex] != null)
                        {
                            if (temptarget == uu[IndexOf(nodeIndexMapper, vu[targetIndex])])
                            {
                                if (va.Add(temptarget))
                                {
                                    MBVSTest.Push(temptarget);
                                }
                            }
                            else
                            {
                                int diff = IndexOf(nodeIndexMapper, vu[targetIndex]) - IndexOf(nodeIndexMapper, uu[targetIndex]);
                                if (Al[diff] == null)
                                {
                                    Al[diff] = new YList<object>();
                                }
                                Al[diff].Push(temptarget);
                            }
                        }
                    }
                }

                // Example: for s→a→t plus s→t at indices 0, 1, 2, a lands in Al[2]. The parallel
                // merge leaves a count of 2 and uu[2] = s, so the result is true.
                return IsReduced(noOfSPQRNodes, stv, uu);
            }

            // Reached when there is no unique source or the search tree was rejected.
            if (hasDecomposition)
            {
                decomposition.Clear();
            }
            return false;
        }

        /// <summary>
        /// Walks from stv over successors, giving each newly reached node its u (the node it was
        /// first reached from) and each visited node its v, initially its first successor by index.
        /// A later successor replaces v only while the current v hangs from cur; otherwise false is
        /// returned. yu is filled with plain degrees along the way.
        /// </summary>
        private static bool BuildSearchTree(Node stv, Node[] uArray, Node[] vArray, int[] yu, IMapper<Node, int> nodeIndexMapper)
        {
            YList<Node> mySearchList = new YList<Node>();
            mySearchList.Add(stv);
            while (mySearchList.tRP != 0)
            {
                Node cur = mySearchList.Pop();
                int curIndex = IndexOf(nodeIndexMapper, cur);
                yu[curIndex] = cur.Degree;
                // Out-edges are sorted in place by target index, so successors are seen in
                // topological order; this reorders the edges of the graph itself.
                cur.SortOutEdges((edge1, edge2) => W3.IEnumerableExtensions.Compare(nodeIndexMapper[edge1.Target], nodeIndexMapper[edge2.Target]));

                foreach (Node target in cur.Successors)
                {
                    int targetIndex = IndexOf(nodeIndexMapper, target);
                    yu[targetIndex] = target.Degree;
                    if (uArray[targetIndex] == null)
                    {
                        uArray[targetIndex] = cur;
                        mySearchList.Add(target);
                        if (vArray[curIndex] == null)
                        {
                            vArray[curIndex] = target;
                        }
                    }
                    else if (vArray[curIndex] == null)
                    {
                        vArray[curIndex] = target;
                    }
                    else if (cur == uArray[IndexOf(nodeIndexMapper, vArray[curIndex])])
                    {
                        vArray[curIndex] = target;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Topological index of a node as stored by CopyOrderToMap.
        /// </summary>
        private static int IndexOf(IMapper<Node, int> nodeIndexMapper, Node source)
        {
            return nodeIndexMapper[source];
        }

        /// <summary>
        /// Returns the single node without incoming edges, or null when there is none or more than
        /// one; the scan stops at the second one.
        /// </summary>
        public static Node oW2A(LayoutGraph graph)
        {
            Node ok = null;
            foreach (Node node in graph.Nodes)
            {
                if (node.InDegree == 0)
                {
                    if (ok == null)
                    {
                        ok = node;
                    }
                    else
                    {
                        ok = null;
                        break;
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// Success means only source and sink remain and the node in the last array slot has the
        /// source as its u.
        /// </summary>
        private static bool IsReduced(int remainingNodes, Node target, Node[] sources)
        {
            return remainingNodes == 2 && sources[sources.Length - 1].Equals(target);
        }

        /// <summary>
        /// Records contracting iNode1 between s and t as a new Series node. Its children are
        /// SingleEdge nodes for s→iNode1 and iNode1→t, or the components already stored for those
        /// pairs. With insertSubNodeInEdge set, the series is also joined in parallel to whatever
        /// covered (s, t) before.
        /// </summary>
        private static void AddDecompositionNodes(LayoutGraph decomposition, Node iNode1, Node s, Node t, bool insertSubNodeInEdge, IDictionary<SPNodePair, Node> nodePairsThatHaveBeenAdded)
        {
            IMapper<Node, rWdy> nodeInfos = decomposition.Context.GetItemData<rWdy>(BW2Y);

            SPNodePair pair0 = new SPNodePair(s, t);
            Node node2;
            // node2 is the earlier component for (s, t): the stored entry, a new SingleEdge node
            // when a direct edge s→t exists, or null.
            if (nodePairsThatHaveBeenAdded.ContainsKey(pair0))
            {
                node2 = nodePairsThatHaveBeenAdded[pair0];
            }
            else if (s.GetEdgeTo(t) != null)
            {
                node2 = decomposition.CreateNode(null, null);
                nodeInfos[node2] = new rWdy(SeriesParallelNodeKind.SingleEdge, s, t);
            }
            else
            {
                node2 = null;
            }

            Node subNode = decomposition.CreateNode(null, null);
            nodeInfos[subNode] = new rWdy(SeriesParallelNodeKind.Series, s, t);
            // Replaces the entry, so a later contraction with these endpoints builds on this
            // Series node.
            nodePairsThatHaveBeenAdded[pair0] = subNode;

            SPNodePair pair1 = new SPNodePair(s, iNode1);
            Node iNode21;
            if (!nodePairsThatHaveBeenAdded.ContainsKey(pair1))
            {
                iNode21 = decomposition.CreateNode(null, null);
                nodeInfos[iNode21] = new rWdy(SeriesParallelNodeKind.SingleEdge, s, iNode1);
            }
            else
            {
                iNode21 = nodePairsThatHaveBeenAdded[pair1];
            }


            SPNodePair pair2 = new SPNodePair(iNode1, t);
            Node iNode22;
            if (!nodePairsThatHaveBeenAdded.ContainsKey(pair2))
            {
                iNode22 = decomposition.CreateNode(null, null);
                nodeInfos[iNode22] = new rWdy(SeriesParallelNodeKind.SingleEdge, iNode1, t);
            }
            else
            {
                iNode22 = nodePairsThatHaveBeenAdded[pair2];
            }

            decomposition.CreateEdge(subNode, iNode21, null, RelativePosition.After, null, RelativePosition.After);
            decomposition.CreateEdge(subNode, iNode22, null, RelativePosition.After, null, RelativePosition.After);

            if (insertSubNodeInEdge)
            {
                // pair0 was stored just above, so the branch is decided by node2's kind: a
                // non-Parallel node2 gets a new Parallel parent shared with the series.
                if (!nodePairsThatHaveBeenAdded.ContainsKey(pair0) || nodeInfos[node2].GetComponent() != SeriesParallelNodeKind.Parallel)
                {
                    Node node1 = decomposition.CreateNode(null, null);
                    nodeInfos[node1] = new rWdy(SeriesParallelNodeKind.Parallel, s, t);
                    nodePairsThatHaveBeenAdded[pair0] = node1;
                    decomposition.CreateEdge(node1, subNode, null, RelativePosition.After, null, RelativePosition.After);
                    decomposition.CreateEdge(node1, node2, null, RelativePosition.After, null, RelativePosition.After);
                }
                else
                {
                    // node1 here is the Series node stored above. The entry goes back to the
                    // existing Parallel node2, which gains the series as one more child.
                    Node node1 = nodePairsThatHaveBeenAdded[pair0];
                    nodePairsThatHaveBeenAdded[pair0] = node2;
                    decomposition.CreateEdge(node2, node1, null, RelativePosition.After, null, RelativePosition.After);
                }
            }
        }

        /// <summary>
        /// Ordered pair of nodes used as a dictionary key: (a, b) and (b, a) differ. Equality
        /// compares both members with Equals and treats two nulls as equal.
        /// </summary>
        private class SPNodePair
        {
            private readonly Node first;
            private readonly Node second;

            public SPNodePair(Node first, Node second)
            {
                this.first = first;
                this.second = second;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }
                SPNodePair other = (SPNodePair)obj;
                if (first != null ? !first.Equals(other.first) : other.first != null)
                {
                    return false;
                }
                if (second != null ? !second.Equals(other.second) : other.second != null)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Combines both members in order, consistent with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCode.Combine(first, second);
            }
        }
    }
}
