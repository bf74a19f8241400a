/*
 * Finds cycles in a layout graph and returns each one as a Substructure made of its nodes and
 * edges. The graph is processed one group at a time, using the groups that PXpw returns. For each
 * group, temporary leaf nodes are attached first, and then nodes are classified by degree. If
 * every node has degree two, the whole graph is walked as one ring. Otherwise, from each node of
 * degree exactly three, the code follows chains of degree-two nodes until it returns to that node.
 * Graph changes (dummy nodes, the hider, the group filter) are undone before the result is
 * returned.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    class CycleSubstructureFinder : SubstructureFinderBase
    {
        [System.Runtime.CompilerServices.SpecialName]
        public int GetMinimumSize()
        {
            return minimumSize;
        }

        /// <summary>
        /// Accepts any value without checking it. The value is read by the early exit and by both
        /// size checks that gate a result.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void SetMinimumSize(int size)
        {
            minimumSize = size;
        }


        /// <summary>
        /// Returns an empty list when the graph is too small. Otherwise it returns at most one ring
        /// per group in the all-degree-two case, and at most one loop per branch node in the other
        /// case. The degrees map, the hider and the group filter are all released before returning,
        /// so the graph is restored for the caller.
        /// </summary>
        internal override System.Collections.Generic.IList<zaldaNia.Analysis.Substructure> iNJd(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            System.Collections.Generic.List<zaldaNia.Analysis.Substructure> result = new System.Collections.Generic.List<zaldaNia.Analysis.Substructure>();
            // With the default minimum of 3, a graph with two nodes or two edges cannot hold a
            // qualifying cycle. It returns here before any map or hider is created, so there is
            // nothing to release.
            if (graph.Nodes.Count < GetMinimumSize() || graph.Edges.Count < GetMinimumSize())
            {
                return result;
            }
            // Filled by HXpD and compared with each node's live Degree further down. It is
            // disposed at the end of the method.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> degrees = graph.CreateNodeDataMap<int>();
            HXpD(graph, degrees);
            zaldaNia.Layout.Graph.LayoutGraphHider hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
            cXpj(graph, hider);
            // Edge direction values read from the graph context. A missing value or 0.0 counts as
            // undirected (see IsUndirected).
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, System.Nullable<double>> edgeDirections = graph.Context.GetItemData<System.Nullable<double>>(SubstructureAnalyzer.CXp9);
            System.Collections.Generic.IList<object> groups = PXpw(graph);
            PartitionNodeHider<object> groupFilter = null;
            // A filter is only built when there are several groups. With one group, the whole
            // visible graph is processed in a single pass.
            if (groups.Count > 1)
            {
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, object> groupIds = graph.Context.GetItemData<object>(SubstructureAnalyzer.pXpt);
                groupFilter = new PartitionNodeHider<object>(graph, groupIds);
            }
            foreach (object group in groups)
            {
                if (groupFilter != null)
                {
                    groupFilter.GXNM(group);
                }
                zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> reversedEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
                // RXpT fills reversedEdges and returns two flags. Index 0 is read as "all edges
                // undirected" and index 1 as "mixed directions".
                bool[] flags = RXpT(graph, edgeDirections, reversedEdges);
                bool allUndirected = flags[0];
                bool hasMixedDirections = flags[1];
                zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> dummyNodes = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
                // A node whose live degree differs from its value in degrees gets one extra leaf
                // edge. For example, a node of degree 2 becomes degree 3. Chain walks then stop at
                // it, and it can act as a branch node.
                foreach (zaldaNia.Layout.Graph.Node node in graph.Collect_All_Nodes())
                {
                    if (node.Degree != degrees[node])
                    {
                        zaldaNia.Layout.Graph.Node dummy = graph.CreateNode(null, null);
                        graph.CreateEdge(node, dummy, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                        dummyNodes.Add(dummy);
                    }
                }
                // Dummy leaves have degree 1, so they are never collected as branch nodes. They
                // also clear allDegreeTwo, which sends any group containing them to the
                // branch-node search.
                zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> branchNodes = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
                bool allDegreeTwo = true;
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                {
                    if (node.Degree != 2)
                    {
                        allDegreeTwo = false;
                    }
                    if (node.Degree == 3)
                    {
                        branchNodes.Add(node);
                    }
                }
                // The ring case needs three things: every node has degree two, there are enough
                // nodes, and directions are not mixed. If the size or direction test fails,
                // control falls to the else branch, where branchNodes is empty.
                if (allDegreeTwo && graph.Nodes.Count >= GetMinimumSize() && !hasMixedDirections)
                {
                    bool isCycle = false;
                    if (!allUndirected)
                    {
                        bool isDirectedCycle = true;
                        // With degree two, having in-degree and out-degree both at least 1 means
                        // exactly one of each, so the edges all point the same way around.
                        foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                        {
                            if (node.InDegree == 0 || node.OutDegree == 0)
                            {
                                isDirectedCycle = false;
                                // Every path through a group calls tXpv with reversedEdges exactly
                                // once: here, at the ring walk below, or after the branch-node
                                // search.
                                tXpv(graph, reversedEdges);
                                break;
                            }
                        }
                        if (isDirectedCycle)
                        {
                            isCycle = true;
                        }
                    }
                    else
                    {
                        isCycle = true;
                    }
                    if (isCycle)
                    {
                        tXpv(graph, reversedEdges);
                        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> cycleNodes = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
                        zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> cycleEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
                        // Worked example on triangle A–B–C. Start at A via AB, so current is B. At
                        // B, edge AB leads back to A, so BC is taken. At C, edge CA leads to A,
                        // which ends the loop. The result is nodes [A, B, C] and edges [AB, BC,
                        // CA].
                        zaldaNia.Layout.Graph.Node first = graph.Nodes.First;
                        zaldaNia.Layout.Graph.Edge firstEdge = first.FirstEdge;
                        cycleNodes.Add(first);
                        cycleEdges.Add(firstEdge);
                        bool firstIsSource = (object)firstEdge.Source == (object)first;
                        zaldaNia.Layout.Graph.Node previous = first;
                        zaldaNia.Layout.Graph.Node current = firstIsSource ? firstEdge.Target : firstEdge.Source;
                        while ((object)current != (object)first)
                        {
                            cycleNodes.Add(current);
                            zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = current.GetEdgeCursor();
                            zaldaNia.Layout.Graph.Edge edge = cursor.Current;
                            // Nodes have degree two here, so skipping the edge back to previous
                            // leaves exactly one way forward.
                            if ((object)edge.Opposite(current) == (object)previous)
                            {
                                cursor.Next();
                                edge = cursor.Current;
                            }
                            cycleEdges.Add(edge);
                            zaldaNia.Layout.Graph.Node next = edge.Opposite(current);
                            previous = current;
                            current = next;
                        }
                        result.Add(new zaldaNia.Analysis.Substructure(cycleNodes, cycleEdges, null));
                    }
                }
                else
                {
                    // Each walk starts at a degree-three node and follows nodes that pass straight
                    // through. It stops at a fork, at a change between directed and undirected
                    // edges, or on returning to the start node.
                    foreach (zaldaNia.Layout.Graph.Node branchNode in branchNodes)
                    {
                        zaldaNia.Layout.Graph.Edge[] edges = branchNode.Edges.ToArray();
                        for (int i = 0; i < edges.Length; i++)
                        {
                            zaldaNia.Layout.Graph.Edge startEdge = edges[i];
                            // A loop through a degree-three node uses two of its three edges. That
                            // means at least one of any two edges lies on it, so a third try is
                            // never needed.
                            if (i == 2)
                            {
                                break;
                            }
                            bool startsAtBranch = (object)startEdge.Source == (object)branchNode;
                            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> pathNodes = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>(branchNode);
                            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> pathEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>(startEdge);
                            bool closed = false;
                            zaldaNia.Layout.Graph.Node previousNode = branchNode;
                            zaldaNia.Layout.Graph.Edge previousEdge = startEdge;
                            zaldaNia.Layout.Graph.Node currentNode = startsAtBranch ? startEdge.Target : startEdge.Source;
                            // The start edge fixes whether this walk is undirected. A walk never
                            // crosses to edges of the other kind.
                            bool undirected = allUndirected || IsUndirected(edgeDirections, startEdge);
                            // In directed mode, a pass-through node must have in-degree 1 and
                            // out-degree 1.
                            while ((undirected && currentNode.Degree == 2) || (!undirected && currentNode.InDegree == 1 && currentNode.OutDegree == 1))
                            {
                                pathNodes.Add(currentNode);
                                zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = currentNode.GetEdgeCursor();
                                zaldaNia.Layout.Graph.Edge edge = cursor.Current;
                                // The returning edge is detected by edge identity rather than by
                                // its far node. The edge not used to arrive is the one that
                                // continues the chain.
                                if ((object)edge == (object)previousEdge)
                                {
                                    cursor.Next();
                                    edge = cursor.Current;
                                }
                                zaldaNia.Layout.Graph.Node nextNode = edge.Opposite(currentNode);
                                // A walk stops when it bounces straight back to the previous node,
                                // when a directed walk meets an undirected edge, or when an
                                // undirected walk meets a directed edge while direction data
                                // exists.
                                if ((object)nextNode == (object)previousNode || (!undirected && IsUndirected(edgeDirections, edge)) || (undirected && edgeDirections != null && !IsUndirected(edgeDirections, edge)))
                                {
                                    break;
                                }
                                pathEdges.Add(edge);
                                // Example: branch B with loop B–x–y–B. Walking from B via Bx
                                // passes x and y, and edge yB leads to B. The result is nodes [B,
                                // x, y] and edges [Bx, xy, yB], which meets the default minimum of
                                // 3.
                                if ((object)nextNode == (object)branchNode)
                                {
                                    closed = true;
                                    break;
                                }
                                previousNode = currentNode;
                                currentNode = nextNode;
                                previousEdge = edge;
                            }
                            if (closed && pathNodes.Count >= GetMinimumSize())
                            {
                                zaldaNia.Analysis.Substructure substructure = new zaldaNia.Analysis.Substructure(pathNodes, pathEdges, null);
                                // QXpJ receives the branch node, the new substructure and a set of
                                // its edges. The break then keeps each branch node to at most one
                                // loop.
                                QXpJ(branchNode, substructure, new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>(pathEdges));
                                result.Add(substructure);
                                break;
                            }
                        }
                    }
                    tXpv(graph, reversedEdges);
                }
                // Dummy leaves are removed before the next group, so each group starts from the
                // graph without them.
                foreach (zaldaNia.Layout.Graph.Node dummy in dummyNodes)
                {
                    graph.Remove(dummy);
                }
            }
            // Cleanup runs after all groups: group filter first, then everything the hider holds,
            // then the degrees map.
            if (groupFilter != null)
            {
                groupFilter.YXNP();
            }
            hider.UnhideAll();
            graph.DisposeDataMap(degrees);
            return result;
        }

        /// <summary>
        /// Returns true when the edge has no direction value or its value is exactly 0.0. Any other
        /// value, including negative ones, counts as directed. A non-null map is required.
        /// </summary>
        private static bool IsUndirected(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, System.Nullable<double>> directions, Edge edge)
        {
            if (directions[edge].HasValue)
            {
                return directions[edge].Value == 0.0;
            }
            return true;
        }

        /// <summary>
        /// Smallest node count a reported cycle may have. Zero-edge and tiny graphs are cut off
        /// earlier by the same value.
        /// </summary>
        private int minimumSize = 3;
    }
}
