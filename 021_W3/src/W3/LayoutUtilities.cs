using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Utility methods for finding parallel edges in a graph.
    /// </summary>
    internal static class ParallelEdges
    {
        /// <summary>
        /// Retrieves the parallel edges in a graph for a single node or all nodes of the graph as needed.
        /// <returns>Array of YLists containing the edges with some parallel opposite.</returns>
        /// <param name="graph">The graph.</param> 
        /// <param name="directed">if true, only edges with the same direction are considered parallel</param>
        /// <param name="node">the node for which parallel edges are returned, or null for all nodes</param>
        [NotNull]
        public static YList<Edge>[] FindParallelEdges([NotNull] LayoutGraph graph, bool directed, [CanBeNull] Node node = null)
        {
            IMapper<Edge, YList<Edge>> parallelEdges = CollectParallelEdges(graph, node, directed, false);
            return ToEdgeListArray(graph, parallelEdges);
        }

        internal static IMapper<Edge, YList<Edge>> GetParallelEdgeMap(LayoutGraph graph, bool directed)
        {
            // With representatives extracted, the key of each bundle is an edge that is no longer
            // in its list.
            return CollectParallelEdges(graph, null, directed, true);
        }


        /// <summary>
        /// Returns null, not an empty map, when no bundle exists; callers must handle null.
        /// </summary>
        private static IMapper<Edge, YList<Edge>> CollectParallelEdges(LayoutGraph graph, Node singleNode, bool directed, bool extractRepresentative)
        {
            IMapper<Node, YList<Edge>> map = graph.CreateNodeDataMap<YList<Edge>>();
            IMapper<Edge, YList<Edge>> dataMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<Edge>>();
            bool result = false;

            var nodes = singleNode != null ? new YList<Node> { singleNode } : (ILinkedItemEnumerable<Node>)graph.Nodes;
            foreach (Node node in nodes)
            {
                // Undirected case: in-edges are added to out-edges without self-loops, because a
                // self-loop already appears among the out-edges and would otherwise be counted
                // twice.
                YList<Edge> outEdgesAtNode = directed ? node.OutEdges.ToYList() : GetEdgesWithoutInSelfLoops(node);
                result |= CollectAtNode(node, outEdgesAtNode, extractRepresentative, map, dataMap);
                // With a single node, its in-edges must be checked too, since no other node's pass
                // will report them. For all nodes, each directed bundle is found from its source.
                if (singleNode != null && directed) { result |= CollectAtNode(node, node.InEdges.ToYList(), extractRepresentative, map, dataMap); }
            }
            graph.DisposeDataMap(map);

            // Null tells callers that no parallel edges were found at all.
            return result ? dataMap : null;
        }

        /// <summary>
        /// Groups the edges at node by their opposite node and stores each group of two or more
        /// under a key edge in bundles. Returns true if at least one such group was found.
        /// </summary>
        private static bool CollectAtNode(Node node, YList<Edge> yList, bool extractRepresentative, IMapper<Node, YList<Edge>> edgesByOpposite, IMapper<Edge, YList<Edge>> bundles)
        {
            bool result = false;
            YList<Node> list = new YList<Node>();
            foreach (Edge edge in yList)
            {
                Node n = edge.Opposite(node);
                // Each opposite node is recorded only once, so the second loop visits each group
                // exactly once.
                if (edgesByOpposite[n] == null)
                {
                    edgesByOpposite[n] = new YList<Edge>(new[] { edge });
                    list.Add(n);
                }
                else
                {
                    edgesByOpposite[n].Add(edge);
                }
            }
            foreach (Node n in list)
            {
                YList<Edge> yList3 = edgesByOpposite[n];
                // A single edge to an opposite node is not a bundle and is left out.
                if (yList3 != null && yList3.Count > 1)
                {
                    Edge first = extractRepresentative ? RemoveRepresentative(yList3) : yList3.First;
                    bundles[first] = yList3;
                    result = true;
                }
                // Resets the slot so the node map is empty again before the next node is
                // processed; the same map is shared across all nodes.
                edgesByOpposite[n] = null;
            }
            return result;
        }

        /// <summary>
        /// Removes one edge from the bundle and returns it; the remaining list stays mapped under
        /// it. The bundle holds at least two edges here, so at least one stays in the list.
        /// </summary>
        private static Edge RemoveRepresentative(YList<Edge> yList)
        {
            Edge first = yList.First;
            int num = 0;
            ListCell<Edge> listCell = null;
            // Counts edges that leave the representative's source; whichever orientation is in the
            // strict majority decides which cell is removed.
            for (ListCell<Edge> listCell2 = yList.FirstCell; listCell2 != null; listCell2 = listCell2.Next)
            {
                if (listCell2.Info.Source == first.Source)
                {
                    num++;
                }
                else if (listCell == null)
                {
                    listCell = listCell2;
                }
            }
            // More edges point the other way than the first edge's way: the first
            // opposite-direction edge is removed as representative. On a tie the first edge is
            // taken, so the representative always has the most common orientation or the first
            // edge's one.
            if (yList.Count - num > num)
            {
                return yList.RemoveCell(listCell);
            }
            return yList.Pop();
        }

        private static YList<Edge> GetEdgesWithoutInSelfLoops(Node v)
        {
            YList<Edge> yList = v.OutEdges.ToYList();
            foreach (Edge edge in v.InEdges)
            {
                if (!edge.SelfLoop) { yList.Add(edge); }
            }
            return yList;
        }

        private static YList<Edge>[] ToEdgeListArray(LayoutGraph graph, IMapper<Edge, YList<Edge>> parallelEdges)
        {
            // No bundles gives an empty array, never null.
            if (parallelEdges == null) { return new YList<Edge>[0]; }
            YList<YList<Edge>> yList = new YList<YList<Edge>>();
            HashSet<Edge> hashSet = new HashSet<Edge>();
            foreach (Edge edge in graph.Edges)
            {
                // Edges already seen in an earlier bundle are skipped, so each bundle appears once
                // even though it is reached through its key edge.
                if (!hashSet.Add(edge)) { continue; }
                YList<Edge> yList2 = parallelEdges[edge];
                if (yList2 == null) { continue; }
                // Marks all members of the bundle as seen.
                W3.CollectionUtil.AddAll(hashSet, yList2);
                yList.Add(yList2);
            }
            return yList.ToArray();
        }
    }

    /// <summary>
    /// Network flow algorithms on layout graphs.
    /// </summary>
    internal static class FlowAlgorithms
    {
        /// <summary>
        /// Calculates a minimum-cost flow that respects the given lower and upper capacity bounds,
        /// costs and node supplies. If <paramref name="lCapDP"/> is <code>null</code>, lower
        /// capacity bounds default to zero.
        /// </summary>
        internal static int MinCostFlowWithLowerBounds([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> lCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> uCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> cost0DP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> supplyDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> dualsNM)
        {
            CapacityScalingMinCostFlow a = new CapacityScalingMinCostFlow();
            return a.eX9a(graph, lCapDP, uCapDP, cost0DP, supplyDP, flowEM, dualsNM);
        }

        /// <summary>
        /// Calculates a minimum-cost flow using the given upper capacity bounds, costs and
        /// node supplies. All lower capacity bounds are zero.
        /// The <paramref name="supplyDP"/> map gives the supply (positive) or demand (negative)
        /// of each node. The resulting flow of each edge is stored in <paramref name="flowEM"/>,
        /// and, if <paramref name="dualsNM"/> is not <code>null</code>, the dual values of
        /// the nodes are stored there.
        /// </summary>
        internal static int MinCostFlow([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> uCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> cost0DP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> supplyDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> dualsNM)
        {
            // A fresh edge map gives zero for each edge, so every lower bound is zero.
            IMapper<Edge, int> lb = graph.CreateEdgeDataMap<int>();
            int result = MinCostFlowWithLowerBounds(graph, lb, uCapDP, cost0DP, supplyDP, flowEM, dualsNM);
            // The temporary lower-bound map is released after the call has used it.
            graph.DisposeDataMap(lb);
            return result;
        }


        /// <summary>
        /// Calculates a minimum-cost flow from the source node <paramref name="s"/> to the
        /// sink node <paramref name="t"/> using the given upper capacity bounds and costs.
        /// The resulting flow of each edge is stored in <paramref name="flowEM"/>.
        /// </summary>
        internal static int MinCostSourceSinkFlow([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node s, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node t, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> uCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> cost0DP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM, [zaldaNia.Annotations.CanBeNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> dualsNM)
        {
            CapacityScalingMinCostFlow a = new CapacityScalingMinCostFlow();
            return a.WX9c(graph, s, t, uCapDP, cost0DP, flowEM, dualsNM);
        }

        /// <summary>
        /// Calculates a maximum flow from <paramref name="source"/> to <paramref name="sink"/>.
        /// Parameter <code>eCapDP</code> must contain the capacities of the edges.
        /// The resulting flow of each edge is stored in <paramref name="flowEM"/>.
        /// </summary>
        internal static int MaxFlow([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node sink, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> eCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM)
        {
            PushRelabelMaxFlow a = new PushRelabelMaxFlow();
            return a.KX9L(graph, source, sink, eCapDP, flowEM);
        }


        /// <summary>
        /// Computes a maximum flow and marks in sourceCutNM the nodes on the source side of a
        /// minimum cut. Nodes not reached keep the value already in the map.
        /// </summary>
        internal static int MaxFlowMinCut([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node source, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.Node sink, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> eCapDP, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowEM, [zaldaNia.Annotations.NotNull] zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> sourceCutNM)
        {
            int result = MaxFlow(graph, source, sink, eCapDP, flowEM);
            // Must run after MaxFlow, because the cut is read from the final flow.
            MarkSourceCut(source, eCapDP, flowEM, sourceCutNM);
            return result;
        }

        /// <summary>
        /// Recursively marks every node reachable from the source in the residual graph: forward
        /// along edges with spare capacity, backward along edges that carry flow. The marked nodes
        /// form the source side of a minimum cut. Recursion depth can reach the number of nodes.
        /// </summary>
        private static void MarkSourceCut(zaldaNia.Layout.Graph.Node node, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> capacities, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flow, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> sourceCut)
        {
            sourceCut[node] = true;
            for (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
            {
                // Example: capacity 5 and flow 5 leaves no residual, so the target is not reached
                // through this edge.
                if (!sourceCut[edge.Target] && capacities[edge] - flow[edge] > 0)
                {
                    MarkSourceCut(edge.Target, capacities, flow, sourceCut);
                }
            }
            for (zaldaNia.Layout.Graph.Edge edge2 = node.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
            {
                if (!sourceCut[edge2.Source] && flow[edge2] > 0)
                {
                    MarkSourceCut(edge2.Source, capacities, flow, sourceCut);
                }
            }
        }


    }

    /// <summary>
    /// Topological ordering of directed graphs.
    /// </summary>
    internal static class TopologicalSorting
    {
        /// <summary>
        /// Tests whether the given graph is acyclic,
        /// and if it is, computes a topological indexing of the nodes.
        /// </summary>
        /// <param name="graph">the directed graph to work on.</param>
        /// <param name="order">the node indexing that is computed by the algorithm.</param>
        /// <returns>
        /// <code>true</code>, if the graph is acyclic, 
        /// <code>false</code> otherwise.
        /// </returns>
        internal static bool IsAcyclic([NotNull] LayoutGraph graph, [NotNull] int[] order)
        {
            int[] indeg = new int[graph.Nodes.Count];
            RingQueue<Node> s = new RingQueue<Node>(graph.Nodes.Count);
            return ComputeTopologicalOrder(graph, order, indeg, s);
        }

        /// <summary>
        /// Computes a sort of the nodes in a graph in topological order.
        /// Requires the given graph to be acyclic. Throws an exception otherwise.
        /// </summary>
        /// <param name="graph">The graph whose nodes will be sorted accordingly.</param>
        /// <returns>A list containing the graph's nodes, sorted in topological order.</returns>
        [NotNull]
        internal static YList<Node> SortTopologically([NotNull] LayoutGraph graph)
        {
            int[] order = new int[graph.Nodes.Count];
            if (!IsAcyclic(graph, order))
                throw new ArgumentException("Graph is not acyclic");
            return SortByOrder(graph, order);
        }

        /// <summary>
        /// Calculates and assigns to each node of an acyclic graph
        /// its topological order. 
        /// </summary>
        /// <param name="graph">the acyclic graph to work on.</param>
        /// <param name="order">out parameter, the topological order of the nodes. must not be null.</param>
        internal static void AssignTopologicalOrder([NotNull] LayoutGraph graph, [NotNull] int[] order)
        {
            new DfsOrdering().IndexNodes(graph, order);
        }

        /// <summary>
        /// Retrieves a sequence of nodes of an acyclic graph in topological order.  
        /// </summary>
        /// <param name="graph">the acyclic input graph.</param>
        /// <returns>a YList containing all the graph's nodes</returns>
        [NotNull]
        internal static YList<Node> GetTopologicalOrder([NotNull] LayoutGraph graph)
        {
            return new DfsOrdering().GetSortedNodes(graph);
        }

        /// <summary>
        /// Determines a topological node ordering for a directed (weakly) acyclic graph.
        /// </summary>
        /// <param name="graph">The (weakly) acyclic graph to work on.</param>
        /// <param name="stEdge">An edge that should point from source to target in the computed node ordering.</param>
        /// <returns>Returns a node sequence sorted in topological order.</returns>
        internal static YList<Node> GetStOrder([NotNull] LayoutGraph graph, [CanBeNull] Edge stEdge = null)
        {
            if (stEdge != null)
            {
                TopologicalOrderer a = new TopologicalOrderer(graph);
                return a.rXpd(stEdge);
            }
            TopologicalOrderer b = new TopologicalOrderer(graph);
            return b.eXpg();
        }


        /// <summary>
        /// Sorts the nodes of the given graph according to an integer array
        /// of node indices. The graph structure must not be changed while the
        /// result of this method is being used.
        /// </summary>
        /// <param name="graph">the graph whose nodes are sorted.</param>
        /// <param name="order">the node ordering.</param>
        /// <returns>a list of the graph's nodes, sorted in topological order.</returns>
        [NotNull]
        internal static YList<Node> SortByOrder([NotNull] LayoutGraph graph, [NotNull] int[] order)
        {
            Node[] nodes = new Node[graph.Nodes.Count];

            // order must hold a permutation of 0 to Count - 1; a repeated or -1 value throws or
            // leaves a null slot.
            foreach (Node node in graph.Nodes)
                nodes[order[node.Index]] = node;

            return new YList<Node>(nodes);
        }

        /// <summary>
        /// Transfers the node numbering contained in the array <paramref name="order"/>
        /// into the map <paramref name="result"/>.
        /// </summary>
        /// <param name="graph">the graph providing the nodes to apply the ordering to.</param>
        /// <param name="order">array holding the numbering in the order of the graph's nodes.</param>
        /// <param name="result">map that will receive the mapping from nodes to ordering</param>
        internal static void CopyOrderToMap([NotNull] LayoutGraph graph, [NotNull] int[] order, [NotNull] IMapper<Node, int> result)
        {
            // Goes by enumeration position, not node.Index, so order must follow the order of
            // graph.Nodes.
            var m = 0;
            foreach (Node node in graph.Nodes)
                result[node] = order[m++];
        }


        /// <summary>
        /// Retrieves the node order stored in a given ordered list for each
        /// node and stores the calculated numbering in a map.
        /// </summary>
        /// <param name="order">the ordered list of nodes. must not be <code>null</code>.</param>
        /// <param name="result">the map to store the number for each node to. must not be <code>null</code>.</param>
        internal static void StoreListOrder([NotNull] YList<Node> order, [NotNull] IMapper<Node, int> result)
        {
            // Numbers start at 0 in list order.
            var m = 0;
            foreach (Node node in order)
                result[node] = m++;
        }

        /// <summary>
        /// Computes a node order by repeatedly removing nodes without incoming edges.
        /// Returns whether all nodes could be ordered, i.e. whether the graph is acyclic.
        /// </summary>
        /// <param name="a">the graph to be sorted in topological order.</param>
        /// <param name="b">receives the assigned order of each node by node index.</param>
        /// <param name="c">working array for the remaining in-degrees.</param>
        /// <param name="d">working stack of nodes.</param>
        private static bool ComputeTopologicalOrder(zaldaNia.Layout.Graph.LayoutGraph a, int[] b, int[] c, RingQueue<zaldaNia.Layout.Graph.Node> d)
        {
            // Clears the working stack so an instance reused across calls starts empty.
            d.YgP();
            var j = 0;
            int i, k;
            foreach (Node node in a.Nodes)
            {
                i = node.Index;
                c[i] = k = node.InDegree;
                if (k == 0)
                    d.agx(node);
                // -1 stays for every node on a cycle or only reachable through one.
                b[i] = -1;
            }

            while (!d.Empty)
            {
                Node v = d.BgR();
                int nindex = v.Index;
                b[nindex] = j++;
                for (Edge e = v.FirstOutEdge; e != null; e = e.Next)
                {
                    int index = e.Target.Index;
                    // A node is pushed only once all its predecessors are ordered, so its index is
                    // larger than theirs.
                    if (--c[index] == 0)
                        d.agx(e.Target);
                }
            }


            // Fewer ordered nodes than graph nodes means at least one cycle kept some in-degrees
            // above zero.
            return j == a.Nodes.Count;
        }

        /// <summary>
        /// Local class that encapsulates all function needed for the topological ordering algorithm.
        /// </summary>
        private sealed class DfsOrdering
        {
            private int nextIndex;

            /// <summary>
            /// Assigns to each node of the graph <code>a</code> its position in the
            /// topological ordering, stored in <code>b</code> by node index.
            /// </summary>
            /// <param name="a">the graph to index the nodes of.</param>
            /// <param name="b">receives the position of each node.</param>
            internal void IndexNodes(zaldaNia.Layout.Graph.LayoutGraph a, int[] b)
            {
                // initialize
                for (int i = a.Nodes.Count - 1; i >= 0; i--)
                    b[i] = -1;

                // The DFS stack holds one edge per depth level, so a path has at most Count
                // levels.
                Edge[] stack = new Edge[a.Nodes.Count];
                nextIndex = 0;

                // try to find root node
                foreach (Node node in a.Nodes)
                {
                    // Starting from a root first only changes which nodes are numbered first;
                    // remaining nodes are handled by the second loop.
                    if (node.InDegree == 0)
                    {
                        // found a root
                        VisitForIndex(node, stack, b);
                        break;
                    }
                }
                // process remaining unhandled nodes
                foreach (Node node in a.Nodes)
                {
                    if (b[node.Index] == -1)
                        VisitForIndex(node, stack, b);
                }
            }

            /// <summary>
            /// Returns a list of the nodes of the graph <code>a</code> which are sorted
            /// in topological order.
            /// </summary>
            /// <param name="a">the graph to gather the nodes from.</param>
            /// <returns>the sorted list of nodes of the graph <code>a</code>.</returns>
            internal YList<Node> GetSortedNodes(zaldaNia.Layout.Graph.LayoutGraph a)
            {
                var result = new YList<Node>();

                // Nodes are added when finished, so every node comes after all its successors: the
                // list runs in reverse of edge direction.
                sbyte[] visited = new sbyte[a.Nodes.Count];      // marks nodes (0=untouched, -1=on current path, -2=finished) 
                Edge[] stack = new Edge[a.Nodes.Count];    // DFS stack

                // try to find root node
                foreach (Node node in a.Nodes)
                {
                    if (node.InDegree == 0)
                    {
                        // found a root
                        VisitForList(node, stack, visited, result);
                        break;
                    }
                }

                // process remaining unhandled nodes
                foreach (Node node in a.Nodes)
                {
                    if (visited[node.Index] == 0)
                        VisitForList(node, stack, visited, result);
                }
                return result;
            }


            private void VisitForIndex(zaldaNia.Layout.Graph.Node a, Edge[] b, int[] c)
            {
                if (a.OutDegree == 0)
                {
                    c[a.Index] = nextIndex++;
                    return;
                }
                
                int stackpos = 0;
                // -2 marks a node as being on the current path or finished; indices are assigned
                // in post-order, so a node gets a lower number than the nodes it was entered from.
                c[a.Index] = -2;
                b[stackpos] = a.FirstOutEdge;
                while (stackpos >= 0)
                {
                    Edge stackelem = b[stackpos];
                    Node node = stackelem.Target;
                    int nindex = node.Index;
                    // Targets that are already numbered or marked -2 are not entered again; the
                    // DFS does not detect cycles here, so the graph must be acyclic.
                    if (c[nindex] == -1)
                    {
                        // unvisited => discover
                        if (node.OutDegree == 0)
                            c[nindex] = nextIndex++;
                        else
                        {
                            c[nindex] = -2;
                            b[++stackpos] = node.FirstOutEdge;
                        }
                    }
                    else
                    {
                        // visited => finish
                        Edge nextinadjlist = stackelem.Next;
                        if (nextinadjlist == null)
                        {
                            // All out-edges of the source have been handled, so the source is
                            // finished and gets the next number.
                            c[stackelem.Source.Index] = nextIndex++;
                            --stackpos;
                        }
                        else
                            b[stackpos] = nextinadjlist;
                    }
                }
            }

            private void VisitForList(Node a, Edge[] b, sbyte[] c, YList<Node> d)
            {
                if (a.OutDegree == 0)
                {
                    c[a.Index] = -2;
                    d.Add(a);
                    return;
                }
                
                int stackpos = 0;
                c[a.Index] = -1;
                b[stackpos] = a.FirstOutEdge;
                while (stackpos >= 0)
                {
                    Edge stackelem = b[stackpos];
                    Node node = stackelem.Target;
                    int nindex = node.Index;
                    // Only untouched nodes are entered; a target already on the current path (-1)
                    // is skipped, so a cycle does not stop the search.
                    if (c[nindex] == 0)
                    {
                        // unvisited => discover
                        if (node.OutDegree == 0)
                        {
                            c[nindex] = -2;
                            d.Add(node);
                        }
                        else
                        {
                            c[nindex] = -1;
                            b[++stackpos] = node.FirstOutEdge;
                        }
                    }
                    else
                    {
                        // visited => finish
                        Edge nextinadjlist = stackelem.Next;
                        if (nextinadjlist == null)
                        {
                            // Post-order: the source is appended only after every target of its
                            // out-edges.
                            c[stackelem.Source.Index] = -2;
                            d.Add(stackelem.Source);
                            --stackpos;
                        }
                        else
                            b[stackpos] = nextinadjlist;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps its work arrays between calls and reuses them, so repeated tests on graphs of
        /// similar size allocate nothing.
        /// </summary>
        internal sealed class AcyclicityTester
        {
            private int[] order = new int[0];
            private int[] inDegrees = new int[0];
            private RingQueue<Node> stack = new RingQueue<Node>(0);

            public bool IsAcyclic(LayoutGraph graph)
            {
                int i = order.Length;
                if (i < graph.Nodes.Count)
                {
                    // Grows by at least 20%: with 100 slots and a graph of 110 nodes, 120 slots
                    // are allocated.
                    int n = Math.Max((int)(1.2 * i), graph.Nodes.Count);

                    order = new int[n];
                    inDegrees = new int[n];

                    stack = new RingQueue<Node>(n);
                }
                return ComputeTopologicalOrder(graph, order, inDegrees, stack);
            }
        }
    }

    /// <summary>
    /// Union-find structure over the nodes of a graph.
    /// </summary>
    internal sealed class NodeUnionFind
    {
        internal DisjointSets.DisjointSetElement[] nodeElements;
        internal DisjointSets unionFind;

        public NodeUnionFind(LayoutGraph graph)
        {
            nodeElements = new DisjointSets.DisjointSetElement[graph.Nodes.Count];
            unionFind = new DisjointSets();
            foreach (Node node in graph.Nodes)
            {
                // Each node gets its own one-element set; elements are stored by node index, so
                // the graph must not gain or renumber nodes afterwards.
                nodeElements[node.Index] = unionFind.MakeSet(node);
            }
        }

        public void Union(Node node1, Node node2)
        {
            unionFind.Union(GetElement(node1), GetElement(node2));
        }

        public Node Find(Node node)
        {
            return ToNode(unionFind.Find(GetElement(node)));
        }

        public bool InSameSet(Node node1, Node node2)
        {
            // Two nodes are in the same set when their representatives are the same node.
            return Find(node1) == Find(node2);
        }

        private DisjointSets.DisjointSetElement GetElement(Node node)
        {
            return nodeElements[node.Index];
        }

        private Node ToNode(DisjointSets.DisjointSetElement DisjointSetElement)
        {
            // A missing element gives a null node.
            if (DisjointSetElement != null)
                return (Node)unionFind.GetValue(DisjointSetElement);
            return null;
        }
    }
}
