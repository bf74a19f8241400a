/*
 * Computes a score for each edge of a node set, which DivisiveEdgeClustering uses to choose the
 * edge to hide. The default path is shortest-path betweenness over undirected edges. A
 * breadth-first pass from each source records distances, path counts and predecessor edges in
 * NodeInfo records, and a backward pass pushes each node's dependency onto its predecessor edges.
 * Mode QXb2 assigns random values instead, eXbd uses only a sample of sources, and wXbW stops
 * counting paths after maxPathLength hops. ComputeForSubset sets nodeFilter for one call, so only
 * nodes with filter values above 0 take part.
 */
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using System;

namespace W3
{
    internal class EdgeBetweennessCalculator
    {
        private int maxPathLength;
        private IMapper<Node, int> nodeFilter;
        private EdgeClusteringMode mode;
        private bool simplifiedAccumulation;

        internal EdgeBetweennessCalculator()
        {
            SetMode(EdgeClusteringMode.BXKz);
            SetMaxPathLength(10);
            SetSimplifiedAccumulation(false);
        }

        /// <summary>
        /// Gives each edge with both endpoints in nodes a value from a generator with a constant
        /// seed. Each such edge is reached twice, as the target's in-edge and as the source's
        /// out-edge, and keeps whichever draw is written last.
        /// </summary>
        private void AssignRandomValues(LayoutGraph graph, YList<Node> nodes, IMapper<Edge, double> values)
        {
            SeededRandom random = new SeededRandom(1234L);
            IMapper<Node, bool> parent = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[graph.Nodes.Count]);
            foreach (Node node in nodes)
            {
                parent[node] = true;
            }
            foreach (Node node2 in nodes)
            {
                for (Edge edge = node2.FirstInEdge; edge != null; edge = edge.NextLinked)
                {
                    if (parent[edge.Source])
                    {
                        values[edge] = random.NextDouble();
                    }
                }
                for (Edge edge2 = node2.FirstOutEdge; edge2 != null; edge2 = edge2.Next)
                {
                    if (parent[edge2.Target])
                    {
                        values[edge2] = random.NextDouble();
                    }
                }
            }
        }

        /// <summary>
        /// Zeroes the values of edges among included nodes, then adds each source's contribution on
        /// top.
        /// </summary>
        private void ComputeBetweenness(LayoutGraph graph, YList<Node> nodes, IMapper<Edge, double> values)
        {
            NodeInfo[] array = new NodeInfo[graph.Nodes.Count];
            InitializeValues(nodes, values, 0.0);
            LayoutAbortController abortController = graph.Context.LayoutAbortController;
            foreach (Node node in SelectSources(nodes))
            {
                abortController.Check();
                Node node2 = node;
                if (IsIncluded(node2))
                {
                    // NodeInfo records are rebuilt for every source, so distances, counts and
                    // dependencies start fresh each time.
                    YList<Node> yList = new YList<Node>();
                    foreach (Node node3 in nodes)
                    {
                        NodeInfo info = new NodeInfo(node3);
                        array[node3.Index] = info;
                    }
                    YList<Node> yList2 = new YList<Node>();
                    yList2.Add(node2);
                    NodeInfo startInfo = array[node2.Index];
                    startInfo.pathCount = 1.0;
                    startInfo.distance = 0;
                    while (yList2.tRP != 0)
                    {
                        Node node4 = yList2.Pop();
                        // yList gathers nodes newest first for the backward pass.
                        yList.AddFirst(node4);
                        NodeInfo currentInfo = array[node4.Index];
                        foreach (Edge edge in node4.Edges)
                        {
                            Node node5 = edge.Opposite(node4);
                            if (IsIncluded(node5))
                            {
                                NodeInfo neighborInfo = array[node5.Index];
                                // distance starts at int.MinValue, so any negative value means the
                                // node is not yet reached.
                                if (neighborInfo.distance < 0)
                                {
                                    neighborInfo.distance = currentInfo.distance + 1;
                                    // In wXbW mode, a node one hop past maxPathLength still gets a
                                    // distance and a path count but is not expanded. Only expanded
                                    // nodes enter yList, so longer paths add nothing; with length
                                    // 2, only paths of one or two edges count.
                                    if (GetMode() != EdgeClusteringMode.wXbW || neighborInfo.distance <= GetMaxPathLength())
                                    {
                                        yList2.Add(neighborInfo.GetNode());
                                    }
                                }
                                // Every neighbor exactly one level deeper inherits this node's
                                // path count, so pathCount ends up as the number of shortest paths
                                // from the source.
                                if (neighborInfo.distance == currentInfo.distance + 1)
                                {
                                    neighborInfo.pathCount += currentInfo.pathCount;
                                    neighborInfo.predecessorEdges.Add(edge);
                                }
                            }
                        }
                    }
                    while (yList.tRP != 0)
                    {
                        Node node6 = yList.Pop();
                        NodeInfo info = array[node6.Index];
                        foreach (Edge edge2 in info.predecessorEdges)
                        {
                            Node node7 = edge2.Opposite(node6);
                            NodeInfo predecessorInfo = array[node7.Index];
                            // Example: node w at distance 2 is reached through v1 and v2, each
                            // with one shortest path, so w has pathCount 2 and dependency 0. The
                            // full rule gives each edge (0+1)*1/2 = 0.5 and adds 0.5 to each
                            // predecessor's dependency. The simplified rule adds 1 to each
                            // predecessor's dependency and 1*1 = 1 to each edge.
                            if (IsSimplifiedAccumulation())
                            {
                                double num = info.dependency + 1.0;
                                predecessorInfo.dependency += num;
                                values[edge2] += num * predecessorInfo.pathCount;
                            }
                            else
                            {
                                // The pathCount guard avoids dividing by zero.
                                double num2 = (info.pathCount > 0.0) ? ((info.dependency + 1.0) * predecessorInfo.pathCount / info.pathCount) : 0.0;
                                predecessorInfo.dependency += num2;
                                values[edge2] += num2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without a filter, every node counts.
        /// </summary>
        protected bool IsIncluded(Node node)
        {
            return nodeFilter == null || nodeFilter[node] > 0;
        }

        /// <summary>
        /// In eXbd mode, returns min(n, round(log2(n)*10)) distinct nodes drawn with a constant
        /// seed; n = 100 gives 66 sources and n = 8 gives 8. The chosen slot is trimmed or refilled
        /// from the end of the list, so the same node is not drawn twice. Other modes use every
        /// node.
        /// </summary>
        protected YList<Node> SelectSources(YList<Node> a)
        {
            if (GetMode() == EdgeClusteringMode.eXbd)
            {
                SeededRandom random = new SeededRandom(1234L);
                YList<Node> yList = new YList<Node>();
                System.Collections.Generic.List<Node> list = new System.Collections.Generic.List<Node>(a);
                int num = Math.Min(a.Count, (int)Math.Round(Math.Log(a.Count) / Math.Log(2.0) * 10.0));
                for (int i = 0; i < num; i++)
                {
                    int num2 = random.PNoX(list.Count);
                    yList.Add(list[num2]);
                    if (num2 == list.Count - 1)
                    {
                        list.RemoveAt(list.Count - 1);
                    }
                    else
                    {
                        list[num2] = CollectionOps.RemoveLast<Node>(list);
                    }
                }
                return yList;
            }
            return a;
        }

        internal void ComputeForGraph(LayoutGraph a, IMapper<Edge, double> values)
        {
            Compute(a, a.Nodes.ToYList(), values);
        }

        /// <summary>
        /// Graphs without edges leave the values untouched, and QXb2 skips the path computation
        /// entirely.
        /// </summary>
        internal void Compute(LayoutGraph a, YList<Node> nodes, IMapper<Edge, double> values)
        {
            if (a.Edges.Count == 0 || nodes.tRP == 0)
            {
                return;
            }
            if (GetMode() == EdgeClusteringMode.QXb2)
            {
                AssignRandomValues(a, nodes, values);
                return;
            }
            ComputeBetweenness(a, nodes, values);
        }

        /// <summary>
        /// The filter is cleared after the call, so later Compute calls see every node again.
        /// </summary>
        internal void ComputeForSubset(LayoutGraph graph, YList<Node> nodes, IMapper<Node, int> filter, IMapper<Edge, double> values)
        {
            if (graph.Edges.Count == 0 || nodes.tRP == 0)
            {
                return;
            }
            nodeFilter = filter;
            Compute(graph, nodes, values);
            nodeFilter = null;
        }

        internal void SetMode(EdgeClusteringMode newMode)
        {
            mode = newMode;
            switch (newMode)
            {
                case EdgeClusteringMode.BXKz:
                    break;
                case EdgeClusteringMode.eXbd:
                    break;
                case EdgeClusteringMode.wXbW:
                    break;
                case EdgeClusteringMode.QXb2:
                    break;
            }
        }

        internal EdgeClusteringMode GetMode()
        {
            return mode;
        }

        internal int GetMaxPathLength()
        {
            return maxPathLength;
        }

        /// <summary>
        /// Lengths below 2 are rejected.
        /// </summary>
        internal void SetMaxPathLength(int length)
        {
            if (length > 1)
            {
                maxPathLength = length;
                return;
            }
            throw new ArgumentException("Maximum path length must be greater than 1.");
        }

        internal bool IsSimplifiedAccumulation()
        {
            return simplifiedAccumulation;
        }

        internal void SetSimplifiedAccumulation(bool simplified)
        {
            simplifiedAccumulation = simplified;
        }

        /// <summary>
        /// Sets doubleA on each edge whose two endpoints are both included, reaching it from both
        /// ends.
        /// </summary>
        protected void InitializeValues(YList<Node> a, IMapper<Edge, double> b, double doubleA)
        {
            foreach (Node node in a)
            {
                if (IsIncluded(node))
                {
                    for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                    {
                        if (IsIncluded(edge.Opposite(node)))
                        {
                            b[edge] = doubleA;
                        }
                    }
                    for (Edge edge2 = node.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
                    {
                        if (IsIncluded(edge2.Opposite(node)))
                        {
                            b[edge2] = doubleA;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-source search state for one node: distance from the source (int.MinValue until
        /// reached), number of shortest paths, accumulated dependency, and the edges through which
        /// it was reached.
        /// </summary>
        private sealed class NodeInfo
        {
            private readonly Node node;

            internal double dependency;

            internal double pathCount;

            internal int distance;

            internal readonly YList<Edge> predecessorEdges;

            internal NodeInfo(Node node)
            {
                this.node = node;
                dependency = 0.0;
                pathCount = 0.0;
                distance = int.MinValue;
                predecessorEdges = new YList<Edge>();
            }

            internal Node GetNode()
            {
                return node;
            }
        }
    }
}
