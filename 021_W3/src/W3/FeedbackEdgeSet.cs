/*
 * Selects feedback edges, meaning edges marked in a bool map so that the remaining edges form no
 * directed cycle, and offers related cycle queries. FindCycleEdges dispatches to one of two
 * strategies. The greedy one repeatedly removes the node with the cheapest side of weighted in/out
 * edges, using a two-key node heap. The cost one breaks cycles found by a depth-first
 * CycleCollector, then re-adds removed edges where acyclicity allows. FindEdgesOnCycles uses
 * strongly or biconnected components to list edges that lie on some cycle.
 */
using System;
using data = zaldaNia.Layout.Graph;
using algo = zaldaNia.Analysis;
using layout = zaldaNia.Layout.Graph;
using util = zaldaNia.Utils;

namespace W3
{
    static class FeedbackEdgeSet
    {
        ///<summary>
        /// Marks the edges of <var>graph</var> whose reversal breaks the directed cycles of the graph.
        /// The keys in <var>resultCycleEdges</var> will be associated with <c>true</c>
        /// values if the edge belongs to the feedback edge set, and with <c>false</c> otherwise.
        ///</summary>
        ///<remarks>Finding a minimum feedback edge set is NP-hard, so heuristics are used.
        /// If <var>useCycleCosts</var> is set, cycles are broken one after another based on the
        /// edge costs; otherwise a greedy cost-based node ordering is used.
        ///</remarks>
        public static void FindCycleEdges([zaldaNia.Annotations.NotNull] data::LayoutGraph graph, [zaldaNia.Annotations.NotNull] util::IMapper<data::Edge, bool> resultCycleEdges, [zaldaNia.Annotations.NotNull] util::IMapper<data::Edge, double> resultCosts = null, bool useCycleCosts = false)
        {
            // Each strategy initialises every entry of resultCycleEdges itself, apart from the
            // early return in FindCycleEdgesByCosts on an acyclic graph.
            if (useCycleCosts)
            {
                FindCycleEdgesByCosts(graph, resultCycleEdges, resultCosts);
                return;
            }
            FindCycleEdgesGreedy(graph, resultCycleEdges, resultCosts);
        }

        internal static void FindCycleEdgesGreedy([zaldaNia.Annotations.NotNull] data::LayoutGraph graph, [zaldaNia.Annotations.NotNull] util::IMapper<data::Edge, bool> cycleEdges, [zaldaNia.Annotations.NotNull] util::IMapper<data::Edge, double> costDP = null)
        {
            // Without a cost map, every edge weighs 1.0, so the heuristic just counts edges.
            if (costDP == null)
            {
                costDP = util::Mappers.FromConstant<data::Edge, double>(1.0);
            }
            foreach (data::Edge edge in graph.Edges)
            {
                cycleEdges[edge] = false;
            }
            // All arrays are indexed by Index, so node and edge Index values must lie below the
            // node and edge counts.
            bool[] handled = new bool[graph.Edges.Count];
            double[] outCosts = new double[graph.Nodes.Count];
            double[] inCosts = new double[graph.Nodes.Count];
            double[] inDeltas = new double[graph.Nodes.Count];
            double[] outDeltas = new double[graph.Nodes.Count];
            NodeTwoKeyQueue heap = new NodeTwoKeyQueue(graph);
            // Per-node sums of outgoing and incoming edge costs, excluding self-loops so that a
            // loop does not count on both sides.
            foreach (data::Node node in graph.Nodes)
            {
                double sum = 0.0;
                for (data::Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    if (edge.Target != node)
                    {
                        sum += costDP[edge];
                    }
                }
                outCosts[node.Index] = sum;
                sum = 0.0;
                for (data::Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    if (edge.Source != node)
                    {
                        sum += costDP[edge];
                    }
                }
                inCosts[node.Index] = sum;
            }
            // Self-loops are marked and handled up front, so the removal loop never touches them.
            // For other edges, the code records how much the far node's cheaper side would drop
            // without this edge. Example: edge s→t costs 1, t has in 2 and out 5, so min(1, 5) −
            // min(2, 5) = −1 is added to outDeltas[s].
            foreach (data::Edge edge in graph.Edges)
            {
                if (edge.Source == edge.Target)
                {
                    handled[edge.Index] = true;
                    cycleEdges[edge] = true;
                }
                else
                {
                    int source = edge.Source.Index;
                    int target = edge.Target.Index;
                    double targetCostWithout = Math.Min(inCosts[target] - costDP[edge], outCosts[target]);
                    double targetCost = Math.Min(inCosts[target], outCosts[target]);
                    double targetDelta = targetCostWithout - targetCost;
                    outDeltas[source] += targetDelta;
                    double sourceCostWithout = Math.Min(outCosts[source] - costDP[edge], inCosts[source]);
                    double sourceCost = Math.Min(inCosts[source], outCosts[source]);
                    double sourceDelta = sourceCostWithout - sourceCost;
                    inDeltas[target] += sourceDelta;
                }
            }
            // The key is the node's cheaper side. Ties on cost go to the side with the smaller
            // delta, and that delta becomes the secondary key.
            foreach (data::Node node in graph.Nodes)
            {
                int index = node.Index;
                double priority;
                double tieBreaker;
                if (inCosts[index] < outCosts[index] || (inCosts[index] == outCosts[index] && inDeltas[index] < outDeltas[index]))
                {
                    priority = inCosts[index];
                    tieBreaker = inDeltas[index];
                }
                else
                {
                    priority = outCosts[index];
                    tieBreaker = outDeltas[index];
                }
                heap.Add(node, priority, tieBreaker);
            }
            // Each removed node handles all its still-unhandled edges. So a neighbour whose
            // priority changes has not been removed yet and is still in the heap.
            while (!heap.Empty)
            {
                data::Node node = heap.RemoveMin();
                int index = node.Index;
                double nodeCost = Math.Min(inCosts[index], outCosts[index]);
                // Same side rule as the priorities. Example: out 1, in 3, so the unhandled
                // out-edges (total cost 1) are marked and the in-edges are kept.
                if (outCosts[index] < inCosts[index] || outCosts[index] == inCosts[index] && outDeltas[index] <= inDeltas[index])
                {
                    for (data::Edge edge = node.firstOutEdge; edge != null; edge = edge.next)
                    {
                        if (!handled[edge.Index])
                        {
                            data::Node target = edge.Target;
                            int targetIndex = target.Index;
                            inCosts[targetIndex] -= costDP[edge];
                            // The removed node's cost change without this edge, recomputed with
                            // current sums, is withdrawn from the target's in-delta together with
                            // the edge's cost.
                            double delta = Math.Min(inCosts[index], outCosts[index] - costDP[edge]) - nodeCost;
                            inDeltas[targetIndex] -= delta;
                            double priority;
                            double tieBreaker;
                            if (inCosts[targetIndex] < outCosts[targetIndex] || (inCosts[targetIndex] == outCosts[targetIndex] && inDeltas[targetIndex] < outDeltas[targetIndex]))
                            {
                                priority = inCosts[targetIndex];
                                tieBreaker = inDeltas[targetIndex];
                            }
                            else
                            {
                                priority = outCosts[targetIndex];
                                tieBreaker = outDeltas[targetIndex];
                            }
                            heap.ChangePriority(target, priority, tieBreaker);
                            cycleEdges[edge] = true;
                            handled[edge.Index] = true;
                        }
                    }
                    // In-edges of a node removed on its out side are kept. They are only handled,
                    // and their sources' sums and keys are updated.
                    for (data::Edge edge = node.firstInEdge; edge != null; edge = edge.nextLinked)
                    {
                        if (!handled[edge.Index])
                        {
                            data::Node source = edge.Source;
                            int sourceIndex = source.Index;
                            outCosts[sourceIndex] -= costDP[edge];
                            double delta = Math.Min(inCosts[index] - costDP[edge], outCosts[index]) - nodeCost;
                            outDeltas[sourceIndex] -= delta;
                            double priority;
                            double tieBreaker;
                            if (inCosts[sourceIndex] < outCosts[sourceIndex] || (inCosts[sourceIndex] == outCosts[sourceIndex] && inDeltas[sourceIndex] < outDeltas[sourceIndex]))
                            {
                                priority = inCosts[sourceIndex];
                                tieBreaker = inDeltas[sourceIndex];
                            }
                            else
                            {
                                priority = outCosts[sourceIndex];
                                tieBreaker = outDeltas[sourceIndex];
                            }
                            heap.ChangePriority(source, priority, tieBreaker);
                            handled[edge.Index] = true;
                        }
                    }
                    continue;
                }
                // Mirror case: the in side is cheaper or wins the tie, so in-edges are marked and
                // out-edges are only handled.
                for (data::Edge edge = node.firstInEdge; edge != null; edge = edge.nextLinked)
                {
                    if (!handled[edge.Index])
                    {
                        data::Node source = edge.Source;
                        int sourceIndex = source.Index;
                        outCosts[sourceIndex] -= costDP[edge];
                        double delta = Math.Min(inCosts[index] - costDP[edge], outCosts[index]) - nodeCost;
                        outDeltas[sourceIndex] -= delta;
                        double priority;
                        double tieBreaker;
                        if (inCosts[sourceIndex] < outCosts[sourceIndex] || (inCosts[sourceIndex] == outCosts[sourceIndex] && inDeltas[sourceIndex] < outDeltas[sourceIndex]))
                        {
                            priority = inCosts[sourceIndex];
                            tieBreaker = inDeltas[sourceIndex];
                        }
                        else
                        {
                            priority = outCosts[sourceIndex];
                            tieBreaker = outDeltas[sourceIndex];
                        }
                        heap.ChangePriority(source, priority, tieBreaker);
                        cycleEdges[edge] = true;
                        handled[edge.Index] = true;
                    }
                }
                for (data::Edge edge = node.firstOutEdge; edge != null; edge = edge.next)
                {
                    if (!handled[edge.Index])
                    {
                        data::Node target = edge.Target;
                        int targetIndex = target.Index;
                        inCosts[targetIndex] -= costDP[edge];
                        double delta = Math.Min(inCosts[index], outCosts[index] - costDP[edge]) - nodeCost;
                        inDeltas[targetIndex] -= delta;
                        double priority;
                        double tieBreaker;
                        if (inCosts[targetIndex] < outCosts[targetIndex] || (inCosts[targetIndex] == outCosts[targetIndex] && inDeltas[targetIndex] < outDeltas[targetIndex]))
                        {
                            priority = inCosts[targetIndex];
                            tieBreaker = inDeltas[targetIndex];
                        }
                        else
                        {
                            priority = outCosts[targetIndex];
                            tieBreaker = outDeltas[targetIndex];
                        }
                        heap.ChangePriority(target, priority, tieBreaker);
                        handled[edge.Index] = true;
                    }
                }
            }
        }


        ///<summary>Feedback edge set heuristic based on a node ordering: edges pointing from a
        ///lower to a higher position are marked.
        ///</summary>
        public static void FindCycleEdgesByNodeOrder([zaldaNia.Annotations.NotNull] data::LayoutGraph graph, [zaldaNia.Annotations.NotNull] util::IMapper<data::Edge, bool> resultCycleEdges)
        {
            // An edge is marked when its source gets a smaller order value than its target, as
            // assigned by AssignTopologicalOrder. Every other edge is set to false.
            int[] order = new int[graph.Nodes.Count];
            W3.TopologicalSorting.AssignTopologicalOrder(graph, order);
            foreach (data::Edge edge in graph.Edges)
            {
                resultCycleEdges[edge] = false;
                if (order[edge.Source.Index] < order[edge.Target.Index])
                {
                    resultCycleEdges[edge] = true;
                }
            }
        }

        internal static void FindCycleEdgesByCosts(data::LayoutGraph graph, util::IMapper<data::Edge, bool> cycleEdges, util::IMapper<data::Edge, double> costs)
        {
            FeedbackEdgeSet.CostComparison comparison = new FeedbackEdgeSet.CostComparison();
            comparison.costs = costs;
            // An already acyclic graph returns here before any entry of cycleEdges is written.
            if (TopologicalSorting.IsAcyclic(graph, new int[graph.Nodes.Count]))
            {
                return;
            }
            if (comparison.costs == null)
            {
                comparison.costs = util::Mappers.FromConstant<data::Edge, double>(1.0);
            }
            // Edges removed by this method are hidden through this hider, and UnhideAll restores
            // them all at the end.
            layout::LayoutGraphHider layoutGraphHider = new layout::LayoutGraphHider(graph);
            util::IMapper<data::Edge, double> remainingCosts = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
            foreach (data::Edge edge in graph.Edges)
            {
                remainingCosts[edge] = comparison.costs[edge];
                cycleEdges[edge] = false;
                // Self-loops are marked and hidden at once, so FindCycle never reports them.
                if (edge.SelfLoop)
                {
                    layoutGraphHider.Hide(edge);
                    cycleEdges[edge] = true;
                }
            }
            util::YList<data::Edge> cycle;
            util::YList<data::Edge> removedEdges = new util::YList<data::Edge>();
            // Each pass finds one directed cycle among the visible edges. The loop runs while the
            // result's tRP is nonzero.
            while ((cycle = FindCycle(graph, true)).tRP != 0)
            {
                // Example: remaining costs 2, 1, 3 on a cycle give a minimum of 1, leaving 1, 0,
                // 2. The middle edge is hidden, which breaks this cycle. The others keep their
                // reduced budget for later cycles.
                double minCost = double.MaxValue;
                foreach (data::Edge edge in cycle)
                {
                    double cost = remainingCosts[edge];
                    if (cost < minCost)
                    {
                        minCost = cost;
                    }
                }
                foreach (data::Edge edge in cycle)
                {
                    double remaining = remainingCosts[edge] - minCost;
                    remainingCosts[edge] = remaining;
                    // A tolerance instead of exact zero, so that floating-point leftovers of
                    // subtraction still count as spent.
                    if (remaining < 0.001)
                    {
                        layoutGraphHider.Hide(edge);
                        removedEdges.Add(edge);
                    }
                }
            }
            // Sorted so that edges with higher original cost come first and are the first to be
            // offered back into the graph.
            removedEdges.Sort(new Comparison<data::Edge>(comparison.CompareDescending));
            // Each removed edge is re-added if the graph stays acyclic with it. Otherwise it is
            // hidden again and marked, so no needless reversal survives. Each test runs a full
            // acyclicity check.
            foreach (data::Edge edge in removedEdges)
            {
                layoutGraphHider.Unhide(edge);
                if (!TopologicalSorting.IsAcyclic(graph, new int[graph.Nodes.Count]))
                {
                    layoutGraphHider.Hide(edge);
                    cycleEdges[edge] = true;
                }
            }
            // This also unhides the self-loops hidden earlier. Their marks stay true.
            layoutGraphHider.UnhideAll();
        }


        /// <summary>
        /// Runs a depth-first CycleCollector over the whole graph and returns the edges of the
        /// first cycle met. The list is empty when there is none.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        public static util::YList<data::Edge> FindCycle([zaldaNia.Annotations.NotNull] data::LayoutGraph graph, bool directed)
        {
            util::YList<data::Edge> cycle = new util::YList<data::Edge>();
            FeedbackEdgeSet.CycleCollector collector = new FeedbackEdgeSet.CycleCollector(cycle);
            collector.SetDirected(directed);
            collector.Start(graph);
            return cycle;
        }

        ///<summary>Returns the edges that lie within a common component of the graph, together
        ///with all self-loops in the undirected case. Node components are used if
        ///<var>directed</var> is set, edge components otherwise.</summary>
        [zaldaNia.Annotations.NotNull]
        public static util::YList<data::Edge> FindEdgesOnCycles([zaldaNia.Annotations.NotNull] data::LayoutGraph graph, bool directed)
        {
            // Directed mode groups edges by strongly connected component. Undirected mode uses
            // biconnected components.
            if (directed)
            {
                return FindEdgesWithinNodeComponents(graph);
            }
            return FindEdgesWithinEdgeComponents(graph);
        }

        internal static util::YList<data::Edge> FindEdgesWithinNodeComponents(data::LayoutGraph graph)
        {
            util::YList<data::Edge> yList = new util::YList<data::Edge>();
            // Both ends in one strongly connected component means the edge lies on a directed
            // cycle. Self-loops always qualify.
            util::IMapper<data::Node, int> componentLookup = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
            GraphConnectivity.FindStronglyConnectedComponents(graph, componentLookup);
            foreach (data::Edge edge in graph.Edges)
            {
                if (componentLookup[edge.Source] == componentLookup[edge.Target])
                {
                    yList.Add(edge);
                }
            }
            return yList;
        }

        internal static util::YList<data::Edge> FindEdgesWithinEdgeComponents(data::LayoutGraph graph)
        {
            util::IMapper<data::Edge, int> componentLookup = W3.ArrayMappers.CreateEdgeMapper<int>(new int[graph.Edges.Count]);
            // The array length returned by FindBiconnectedComponents is used as the component
            // count. Sizes count only non-self-loop edges.
            int[] componentSizes = new int[GraphConnectivity.FindBiconnectedComponents(graph, componentLookup, null).Length];
            foreach (data::Edge edge in graph.Edges)
            {
                if (!edge.SelfLoop)
                {
                    componentSizes[componentLookup[edge]]++;
                }
            }
            util::YList<data::Edge> yList = new util::YList<data::Edge>();
            foreach (data::Edge edge in graph.Edges)
            {
                // A component with a single edge is a bridge, so it is dropped. SelfLoop is tested
                // first so that componentSizes is never read for a loop. Example: a triangle with
                // one pendant edge keeps the three triangle edges only.
                if (edge.SelfLoop || componentSizes[componentLookup[edge]] > 1)
                {
                    yList.Add(edge);
                }
            }
            return yList;
        }

        /// <summary>
        /// Traverser that records the edges of the first cycle it encounters.
        /// </summary>
        private sealed class CycleCollector : DfsTraverser
        {
            /// <summary>
            /// Once set, this flag makes both callbacks ignore every later event.
            /// </summary>
            internal bool cycleFound;

            /// <summary>
            /// Holds the tree edges from the current root to the node being processed, until a
            /// cycle is found. Then it holds the result.
            /// </summary>
            private readonly util::YList<data::Edge> path;

            public CycleCollector(util::YList<data::Edge> path)
            {
                this.path = path;
                cycleFound = false;
            }

            /// <summary>
            /// An edge that reaches a node still open on the DFS stack closes a cycle. Tree edges
            /// reach unvisited nodes, whose state is still null at this point, so they never
            /// trigger this.
            /// </summary>
            protected override void EncounterEdge(data::Edge edge, data::Node node, bool treeEdge)
            {
                if (!cycleFound)
                {
                    if (nodeStates[node] == DfsTraverser.StateVisited)
                    {
                        cycleFound = true;
                        Cancel();
                        // count ends at the 1-based position of the last path edge touching node.
                        // Example: path e1 r→a, e2 a→b, e3 b→c with back edge c→a gives count 2,
                        // so one Pop runs before c→a is appended.
                        int count = path.Count;
                        util::ICursor<data::Edge> cursor = path.GetCursor();
                        cursor.ToLast();
                        while (cursor.Ok)
                        {
                            if (cursor.Current.Source == node || cursor.Current.Target == node)
                            {
                                break;
                            }
                            cursor.Previous();
                            count--;
                        }
                        // A self-loop is a cycle by itself, so the path is replaced by that single
                        // edge.
                        if (edge.SelfLoop)
                        {
                            path.Clear();
                        }
                        else
                        {
                            while (--count > 0)
                            {
                                path.Pop();
                            }
                        }
                        path.AddLast(edge);
                        return;
                    }
                    // Only tree edges extend the path. Non-tree edges to finished nodes are
                    // ignored.
                    if (treeEdge)
                    {
                        path.AddLast(edge);
                    }
                }
            }

            /// <summary>
            /// Returning over a tree edge drops the last path edge, so the path always ends at the
            /// current node and is empty when a new root starts.
            /// </summary>
            protected override void LeaveEdge(data::Edge edge, data::Node node)
            {
                if (!cycleFound)
                {
                    path.RemoveCell(path.LastCell);
                }
            }
        }

        private sealed class CostComparison
        {
            public util::IMapper<data::Edge, double> costs;

            public CostComparison()
            {
            }

            /// <summary>
            /// Negated costs put the higher cost first under an ascending comparison, giving a
            /// descending order for the re-add pass.
            /// </summary>
            internal int CompareDescending(data::Edge o1, data::Edge o2)
            {
                return IEnumerableExtensions.Compare(-costs[o1], -costs[o2]);
            }
        }
    }
}
