/*
 * Computes the local clustering coefficient of each node and the average of those values,
 * optionally over only a marked subset of nodes. ComputeAverage first hides unmarked nodes,
 * self-loops and repeated edges, so every later neighbour and edge count sees a simple graph. It
 * then computes each visible node's coefficient, writes it into the caller's map and averages the
 * values. It unhides everything before returning. A node's local value is the number of edges
 * running between its distinct neighbours, divided by the most such edges possible.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace W3
{
    internal sealed class ClusteringCoefficient
    {
        private ClusteringCoefficient()
        {
        }
        public static double ComputeAverage(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> coefficients, bool directed)
        {
            return ComputeAverage(graph, coefficients, directed, null);
        }
        /// <summary>
        /// Only nodes still visible after hiding get an entry in coefficients; hidden nodes keep
        /// whatever value the map already held.
        /// </summary>
        public static double ComputeAverage(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> coefficients, bool directed, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> affectedNodes)
        {
            // The hider records everything hidden below, so UnhideAll restores the graph on both
            // return paths.
            zaldaNia.Layout.Graph.LayoutGraphHider hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
            double sum;
            if (affectedNodes != null)
            {
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                {
                    if (!affectedNodes[node])
                    {
                        hider.Hide(node);
                    }
                }
            }
            // Dropping duplicates leaves at most one edge per neighbour pair when undirected, or
            // one per direction when directed, which keeps the edge count within the maximum used
            // in ComputeLocalCoefficient.
            HideSelfLoopsAndMultiEdges(graph, hider, directed);
            // With an empty graph, or with every node unmarked, this returns 0 instead of dividing
            // by zero.
            if (graph.Nodes.Count == 0)
            {
                hider.UnhideAll();
                return 0d;
            }
            sum = 0d;
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                double coefficient = ComputeLocalCoefficient(node, directed);
                coefficients[node] = coefficient;
                sum += coefficient;
            }
            {
                double average = sum / graph.Nodes.Count;
                hider.UnhideAll();
                return average;
            }
        }
        private static double ComputeLocalCoefficient(zaldaNia.Layout.Graph.Node node, bool directed)
        {
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> neighbors = CollectNeighbors(node);
            int neighborCount = neighbors.Count;
            double coefficient;
            // A node with zero or one distinct neighbour counts as fully clustered, so a leaf gets
            // 1.
            if (neighborCount <= 1)
            {
                coefficient = 1d;
            }
            else
            {
                double edgeCount = CountNeighborEdges(neighbors);
                // Example: 4 neighbours allow at most 4·3 = 12 edges when directed and 6 when
                // undirected, so 3 edges among them give 0.25 or 0.5.
                double maxEdgeCount = directed ? neighborCount * (neighborCount - 1) : neighborCount * (neighborCount - 1) * 0.5;
                coefficient = edgeCount / maxEdgeCount;
            }
            return coefficient;
        }
        internal static void HideSelfLoopsAndMultiEdges(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.LayoutGraphHider hider, bool directed)
        {
            System.Collections.Generic.HashSet<ClusteringCoefficient.NodePair> seenPairs = new System.Collections.Generic.HashSet<ClusteringCoefficient.NodePair>();
            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
            {
                // Self-loops are dropped so that a loop on a neighbour cannot be counted as an
                // edge between neighbours.
                if (edge.SelfLoop)
                {
                    hider.Hide(edge);
                }
                else
                {
                    ClusteringCoefficient.NodePair pair = CreateNodePair(edge, directed);
                    // Add returns false for a pair already seen, so the first edge between two
                    // nodes stays and every later one is hidden.
                    if (!seenPairs.Add(pair))
                    {
                        hider.Hide(edge);
                    }
                }
            }
        }
        private static ClusteringCoefficient.NodePair CreateNodePair(zaldaNia.Layout.Graph.Edge edge, bool directed)
        {
            int sourceIndex = edge.Source.Index;
            int targetIndex = edge.Target.Index;
            if (directed)
            {
                return new ClusteringCoefficient.NodePair(sourceIndex, targetIndex);
            }
            // Undirected pairs put the smaller index first, so edges 3→7 and 7→3 both give the
            // pair (3,7) and the second one is hidden.
            return new ClusteringCoefficient.NodePair(System.Math.Min(sourceIndex, targetIndex), System.Math.Max(sourceIndex, targetIndex));
        }
        private static zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> CollectNeighbors(zaldaNia.Layout.Graph.Node node)
        {
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> neighbors = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
            System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> seen = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>();
            // The set drops any node that Neighbors yields more than once and keeps first-seen
            // order, so neighborCount counts distinct nodes.
            foreach (zaldaNia.Layout.Graph.Node neighbor in node.Neighbors)
            {
                if (seen.Add(neighbor))
                {
                    neighbors.Add(neighbor);
                }
            }
            return neighbors;
        }
        private static double CountNeighborEdges(zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> neighbors)
        {
            int count = 0;
            System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> neighborSet = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>((System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node>)neighbors);
            foreach (zaldaNia.Layout.Graph.Node neighbor in neighbors)
            {
                // Only out-edges are walked, so each remaining edge between two neighbours is
                // counted once, at its source. In directed mode, edges a→b and b→a count
                // separately.
                foreach (zaldaNia.Layout.Graph.Edge edge in neighbor.OutEdges)
                {
                    zaldaNia.Layout.Graph.Node target = edge.Target;
                    if (neighborSet.Contains(target))
                    {
                        count++;
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// A pair of node indices that compares by value, used as a hash-set key to detect repeated
        /// edges. Equality and hash both depend only on First and Second.
        /// </summary>
        class NodePair
        {
            internal readonly int First;
            internal readonly int Second;
            internal NodePair(int first, int second)
            {
                First = first;
                Second = second;
            }
            public override bool Equals(object obj)
            {
                if ((object)this == obj)
                {
                    return true;
                }
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }
                ClusteringCoefficient.NodePair other = (ClusteringCoefficient.NodePair)obj;
                if (First != other.First)
                {
                    return false;
                }
                if (Second != other.Second)
                {
                    return false;
                }
                return true;
            }
            public override int GetHashCode()
            {
                return System.HashCode.Combine<int, int>(First, Second);
            }
        }
    }
}
