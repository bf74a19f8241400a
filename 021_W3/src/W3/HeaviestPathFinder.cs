/*
 * Finds two heavy edge paths through a graph whose nodes come in a given order, then strips the
 * graph down to those paths. I287 first links the first and last node by a connector edge,
 * creating a temporary one if none exists. It sorts each node's edges into lower and upper lists
 * by neighbor position and runs UpdatePaths from the back of the order to the front, so each node
 * extends paths already stored on edges above it. The path on the connector is the first result;
 * its edges are removed and the run repeats for the second. z28y, P28m and j283 read the results.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class HeaviestPathFinder
    {
        private readonly LayoutGraph graph;
        /// <summary>
        /// edgePaths[e] and edgePathWeights[e] hold the best path found that ends in edge e and its
        /// summed weight. UpdatePaths writes them through its paths and weights arguments.
        /// </summary>
        private readonly List<Edge>[] edgePaths;
        private readonly double[] edgePathWeights;
        /// <summary>
        /// Scratch for one UpdatePaths call. For an upper edge of a candidate, it holds the best
        /// path through that edge within the current range. The entry is read back when the edge's
        /// far end scans it as a lower edge.
        /// </summary>
        private readonly List<Edge>[] candidatePaths;
        private readonly double[] candidateWeights;
        /// <summary>
        /// One-based: position p holds the node at order p, and slot 0 stays unused.
        /// </summary>
        private readonly Node[] nodesByOrder;
        /// <summary>
        /// Indexed by node. lowerEdges holds edges to neighbors of equal or lower position, nearest
        /// first; upperEdges holds edges to higher neighbors, nearest first. SortIncidentEdges
        /// rebuilds both.
        /// </summary>
        private readonly List<Edge>[] lowerEdges;
        private readonly List<Edge>[] upperEdges;
        private readonly IMapper<Edge, int> edgeWeights;
        private List<Edge> firstPath;
        private List<Edge> secondPath;
        private readonly YList<Edge> remainingEdges;

        public HeaviestPathFinder(LayoutGraph graph, IMapper<Edge, int> edgeWeights)
        {
            this.graph = graph;
            this.edgeWeights = edgeWeights;
            int nodeCount = graph.Nodes.Count;
            // The extra slot leaves room for one edge more than the graph had at construction,
            // such as the connector that I287 may create.
            edgePaths = new List<Edge>[graph.Edges.Count + 1];
            edgePathWeights = new double[graph.Edges.Count + 1];
            candidatePaths = new List<Edge>[graph.Edges.Count + 1];
            candidateWeights = new double[graph.Edges.Count + 1];
            for (int index = 0; index <= graph.Edges.Count; index++) {
                edgePaths[index] = new List<Edge>(nodeCount);
                candidatePaths[index] = new List<Edge>(nodeCount);
            }
            upperEdges = new List<Edge>[nodeCount];
            lowerEdges = new List<Edge>[nodeCount];
            for (int index = 0; index < graph.Nodes.Count; index++) {
                upperEdges[index] = new List<Edge>(nodeCount);
                lowerEdges[index] = new List<Edge>(nodeCount);
            }
            remainingEdges = new YList<Edge>();
            nodesByOrder = new Node[graph.Nodes.Count + 1];
        }

        public List<Edge> z28y()
        {
            return firstPath;
        }

        private void SetFirstPath(List<Edge> path)
        {
            firstPath = path;
        }

        public List<Edge> P28m()
        {
            return secondPath;
        }

        private void SetSecondPath(List<Edge> path)
        {
            secondPath = path;
        }

        public YList<Edge> j283()
        {
            return remainingEdges;
        }

        /// <summary>
        /// order must give each node's one-based position in nodes, because UpdatePaths reads
        /// nodesByOrder at those positions. Afterwards the graph holds only the edges of the two
        /// paths; every other edge has been removed and listed in j283.
        /// </summary>
        public void I287(YList<Node> nodes, int[] order)
        {
            int count = nodes.Count;
            YList<Edge> removed = new YList<Edge>();
            int position = 0;
            foreach (Node node in nodes) {
                // Pre-increment fills slots 1 to count.
                nodesByOrder[++position] = node;
            }
            j283().Clear();
            Node first = nodes.First;
            Node last = nodes.Last;
            bool temporaryConnector = false;
            // A connector in either direction closes the order; the path stored on it after each
            // pass is that pass's result.
            Edge connector = last.GetEdgeTo(first);
            if (connector == null) {
                connector = first.GetEdgeTo(last);
            }
            if (connector == null) {
                temporaryConnector = true;
                connector = graph.CreateEdge(first, last, null, RelativePosition.After, null, RelativePosition.After);
            }
            for (int index = 0; index < graph.Edges.Count; index++) {
                edgePaths[index].Clear();
                edgePathWeights[index] = 0d;
            }
            LayoutAbortController abortController = graph.Context.LayoutAbortController;
            // Sorting must come before the backward loop, since UpdatePaths relies on both lists
            // being ordered by neighbor position.
            SortIncidentEdges(order);
            // Runs from position count - 1 down to 1, so each node is handled after every node
            // above it, whose stored paths it extends. The last node has no higher neighbor and
            // needs no update.
            for (int index = count - 1; index > 0; index--) {
                abortController.Check();
                Node node = nodesByOrder[index];
                if (!CollectionOps.IsNullOrEmpty(upperEdges[node.Index])) {
                    UpdatePaths(node, nodesByOrder, edgePaths, edgePathWeights, order);
                }
            }
            SetFirstPath(new List<Edge>(edgePaths[connector.Index]));
            // The first path always drops the connector, real or temporary, so the connector stays
            // in the graph for the second pass.
            int connectorPosition = z28y().IndexOf(connector);
            if (connectorPosition >= 0) {
                z28y().RemoveAt(connectorPosition);
            }
            // Taking the first path's edges out makes the second pass find a path over the other
            // edges. They are kept in removed and reinserted at the end.
            for (int index = 0; index < z28y().Count; index++) {
                Edge edge = z28y()[index];
                removed.Add(edge);
                graph.Remove(edge);
            }
            for (int index = 0; index < graph.Edges.Count; index++) {
                edgePaths[index].Clear();
                edgePathWeights[index] = 0d;
            }
            // The incident lists are rebuilt because the removals changed them.
            SortIncidentEdges(order);
            for (int index = count - 1; index > 0; index--) {
                abortController.Check();
                Node node = nodesByOrder[index];
                if (!CollectionOps.IsNullOrEmpty(upperEdges[node.Index])) {
                    UpdatePaths(node, nodesByOrder, edgePaths, edgePathWeights, order);
                }
            }
            SetSecondPath(new List<Edge>(edgePaths[connector.Index]));
            // A real connector stays in the second path and is removed with it, then reinserted. A
            // temporary one is dropped from the path, deleted below and never reinserted.
            if (temporaryConnector) {
                connectorPosition = P28m().IndexOf(connector);
                if (connectorPosition >= 0) {
                    P28m().RemoveAt(connectorPosition);
                }
            }
            for (int index = 0; index < P28m().Count; index++) {
                Edge edge = P28m()[index];
                removed.Add(edge);
                graph.Remove(edge);
            }
            if (temporaryConnector) {
                graph.Remove(connector);
            }
            // Each edge still in the graph belongs to neither path; it is recorded in j283 and
            // taken out, leaving only the reinserted path edges.
            foreach (Edge edge in graph.Edges) {
                j283().Add(edge);
                graph.Remove(edge);
            }
            foreach (Edge edge in removed) {
                graph.Reinsert(edge);
            }
        }

        /// <summary>
        /// Computes paths for edges that run from node to neighbors between node's position
        /// (lowerBound) and the position of its highest upper neighbor (upperBound). Candidates are
        /// visited in ascending order. bestPath and bestWeight carry the heaviest path seen so far,
        /// picked from candidate paths on lower edges inside the range. An edge back to node closes
        /// the current best into paths and weights for that edge.
        /// </summary>
        private void UpdatePaths(Node node, Node[] orderedNodes, List<Edge>[] paths, double[] weights, int[] order)
        {
            int nodeIndex = node.Index;
            List<Edge> upper = upperEdges[nodeIndex];
            Edge lastEdge = upper[upper.Count - 1];
            int upperBound = order[lastEdge.Opposite(node).Index];
            int lowerBound = order[nodeIndex];
            List<Edge> bestPath = new List<Edge>();
            double bestWeight = 0.0;
            YList<Node> candidates = new YList<Node>();
            foreach (Edge edge in graph.Edges) {
                int edgeIndex = edge.Index;
                candidatePaths[edgeIndex].Clear();
                candidateWeights[edgeIndex] = 0d;
            }
            // Candidates are the in-range neighbors of in-range nodes, each taken once. A node in
            // range with no in-range neighbor is left out.
            HashSet<Node> seen = new HashSet<Node>();
            for (int position = lowerBound; position <= upperBound; position++) {
                Node current = orderedNodes[position];
                foreach (Edge incident in current.Edges) {
                    Node neighbor = incident.Opposite(current);
                    int neighborOrder = order[neighbor.Index];
                    if (neighborOrder <= upperBound && neighborOrder >= lowerBound && seen.Add(neighbor)) {
                        candidates.Add(neighbor);
                    }
                }
            }
            candidates.Sort(delegate(Node n1, Node n2) {
                int firstOrder = order[n1.Index];
                int secondOrder = order[n2.Index];
                return IEnumerableExtensions.Compare(firstOrder, secondOrder);
            });
            // Example with a, b, c at 1, 2, 3 and weights a-b 1, b-c 5, a-c 2. Handling b first
            // stores [b-c] with weight 5. For a, candidate b stores [a-b] weight 1 and offers
            // [a-b, b-c] weight 6 on b-c. Candidate c picks that path over 1 and appends a-c,
            // giving [a-b, b-c, a-c] with weight 8.
            foreach (Node candidate in candidates) {
                List<Edge> localPath = null;
                double localWeight = 0.0;
                List<Edge> lower = lowerEdges[candidate.Index];
                int lowerIndex = 0;
                // Lower edges come nearest first, so the scan stops at the first edge reaching
                // down to lowerBound or below. Only a strictly higher candidate weight replaces
                // the local best, so a weight of 0 never sets localPath.
                while (lowerIndex < lower.Count) {
                    Edge lowerEdge = lower[lowerIndex];
                    if (order[lowerEdge.Opposite(candidate).Index] <= lowerBound) {
                        break;
                    }
                    int lowerEdgeIndex = lowerEdge.Index;
                    if (localWeight < candidateWeights[lowerEdgeIndex]) {
                        localPath = candidatePaths[lowerEdgeIndex];
                        localWeight = candidateWeights[lowerEdgeIndex];
                    }
                    ++lowerIndex;
                }
                if (localWeight > bestWeight) {
                    bestPath = localPath;
                    bestWeight = localWeight;
                }
                // The edge right after the scan leads back to node when its far end sits exactly
                // at lowerBound. It is appended to bestPath and its weight is added to bestWeight,
                // and both changes carry over to later candidates.
                if (lowerIndex < lower.Count) {
                    Edge connecting = lower[lowerIndex];
                    if (order[connecting.Opposite(candidate).Index] == lowerBound) {
                        int connectingIndex = connecting.Index;
                        bestPath.Add(connecting);
                        List<Edge> path = paths[connectingIndex];
                        path.Clear();
                        CollectionOps.AddAll(path, bestPath);
                        bestWeight += edgeWeights[connecting];
                        weights[connectingIndex] = bestWeight;
                    }
                }
                List<Edge> candidateUpper = upperEdges[candidate.Index];
                for (int upperIndex = 0; upperIndex < candidateUpper.Count; ++upperIndex) {
                    Edge upperEdge = candidateUpper[upperIndex];
                    if (order[upperEdge.Opposite(candidate).Index] > upperBound) {
                        break;
                    }
                    // The first candidate, the lowest in order, offers no upper-edge paths. For
                    // each later candidate, each in-range upper edge gets bestPath followed by the
                    // path already stored on that edge.
                    if (candidate != candidates.First) {
                        int upperEdgeIndex = upperEdge.Index;
                        List<Edge> tail = paths[upperEdgeIndex];
                        List<Edge> combined = new List<Edge>(bestPath.Count + tail.Count);
                        CollectionOps.AddAll(combined, bestPath);
                        CollectionOps.AddAll(combined, tail);
                        candidatePaths[upperEdgeIndex] = combined;
                        candidateWeights[upperEdgeIndex] = bestWeight + weights[upperEdgeIndex];
                    }
                }
            }
        }

        /// <summary>
        /// A neighbor of equal position goes to lower, and stable sorts keep edges to the same
        /// neighbor in incident order. A node at 3 with neighbors at 1, 5, 2 and 4 gets lower [2,
        /// 1] and upper [4, 5].
        /// </summary>
        private void SortIncidentEdges(int[] order)
        {
            void SortEdgesOf(Node node)
            {
                int nodeIndex = node.Index;
                List<Edge> lower = lowerEdges[nodeIndex];
                lower.Clear();
                List<Edge> upper = upperEdges[nodeIndex];
                upper.Clear();
                foreach (Edge edge in node.Edges) {
                    int nodeOrder = order[node.Index];
                    int oppositeOrder = order[edge.Opposite(node).Index];
                    if (nodeOrder < oppositeOrder) {
                        upper.Add(edge);
                        continue;
                    }
                    lower.Add(edge);
                }
                ListHelpers.StableSort(lower, delegate(Edge e1, Edge e2) {
                    int firstOrder = order[e1.Opposite(node).Index];
                    int secondOrder = order[e2.Opposite(node).Index];
                    return -IEnumerableExtensions.Compare(firstOrder, secondOrder);
                });
                ListHelpers.StableSort(upper, delegate(Edge e1, Edge e2) {
                    int firstOrder = order[e1.Opposite(node).Index];
                    int secondOrder = order[e2.Opposite(node).Index];
                    return IEnumerableExtensions.Compare(firstOrder, secondOrder);
                });
            }
            foreach (Node current in graph.Nodes) {
                SortEdgesOf(current);
            }
        }
    }
}
