namespace W3
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Collections;
    using zaldaNia.Layout;
    using zaldaNia.Geometry;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    /// <summary>An enumerator for 'edge stripes' between source and target node.</summary>
    /// <remarks>
    /// Each 'edge stripe' is an acyclic, directed, simple path from source to target.
    /// Enumerator returns the stripes in ascending order of their total length.
    /// </remarks>
    internal sealed class EdgeStripeEnumerator
    {
        /// <summary>
        /// Returns the edges of <paramref name="edges"/> from index <paramref name="start"/> (inclusive)
        /// to index <paramref name="end"/> (exclusive), or an empty list if the range is not valid.
        /// </summary>
        private static List<Edge> SubList(List<Edge> edges, int start, int end)
        {
            // Any range outside 0..Count, or with start >= end, gives an empty list rather than
            // throwing; end == Count is allowed, so SubList(e, 0, e.Count) copies the whole list.
            int count = edges.Count;
            if (start >= end)
            {
                return new List<Edge>();
            }
            if (start < 0 || end < 0)
            {
                return new List<Edge>();
            }
            if (start >= count || end > count)
            {
                return new List<Edge>();
            }
            return edges.GetRange(start, end - start);
        }

        /// <summary>
        /// Paths are yielded lazily, shortest first; a numEltons of 0 is treated as 1 by the
        /// enumerator.
        /// </summary>
        public IEnumerable<IList<Edge>> oXfC(LayoutGraph g, IMapper<Edge, double> edgeLengths, Node sourceNode, Node targetNode, int numEltons)
        {
            return new KShortestPaths.DelegateEnumerable<YList<Edge>>(
                delegate
                {
                    return new PathEnumerator(g, edgeLengths, sourceNode, targetNode, numEltons);
                });
        }

        /// <summary>
        /// Helper class for getting paths.
        /// Works on a copy of the graph in which each edge that has parallel edges
        /// is split by a dummy node, so that any two nodes are connected by at most one edge.
        /// The edges added to the dummy nodes have length 0 and no original edge.
        /// </summary>
        private sealed class GraphCopy
        {
            /// <summary>
            /// Duplicated graph, we will preprocess it.
            /// </summary>
            private readonly LayoutGraph copyGraph;

            /// <summary>
            /// Edge mapper giving the length of the edges.
            /// For dummy edges we will have 0.
            /// </summary>
            private readonly IMapper<Edge, double> copyEdgeLengths;

            /// <summary>
            /// The original graph.
            /// </summary>
            private readonly LayoutGraph originalGraph;

            /// <summary>
            /// Maps the edges of the duplicated graph to the original edges.
            /// </summary>
            private readonly IMapper<Edge, Edge> copyToOriginal;

            /// <summary>
            /// Edge mapper giving the length of the original edges.
            /// </summary>
            private readonly IMapper<Edge, double> originalEdgeLengths;

            /// <summary>
            /// Contains all edges that have parallel edges; each of them gets a dummy node.
            /// </summary>
            private readonly YList<Edge> parallelEdges;

            /// <summary>
            /// Set if an edge was already considered in the creation of the dummy nodes.
            /// </summary>
            private readonly bool[] handledEdges;

            [System.Runtime.CompilerServices.SpecialName]
            public LayoutGraph GetGraph() { return this.copyGraph; }
            [System.Runtime.CompilerServices.SpecialName]
            public IMapper<Edge, double> GetEdgeLengths() { return this.copyEdgeLengths; }

            /// <summary>
            /// Constructor, duplicates the graph and initializes fields.
            /// </summary>
            internal GraphCopy(LayoutGraph g, IMapper<Edge, double> edgeLengths)
            {
                originalGraph = g;
                // The copy must keep the original node indices, because GetCopiedNode maps nodes
                // by index.
                copyGraph = LayoutGraph.CreateCopy(g, null, null, false);
                copyToOriginal = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
                originalEdgeLengths = edgeLengths;
                copyEdgeLengths = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
                parallelEdges = new YList<Edge>();
                // This is sized before the dummy nodes are added, so it covers only the copied
                // edges; CollectParallelEdges must run before InsertDummyNodes.
                handledEdges = new bool[this.GetGraph().Edges.Count];
                Initialize();
            }

            /// <summary>
            /// Copies the graph data and creates dummy nodes.
            /// </summary>
            private void Initialize()
            {
                // The order is required: the length and original mappings must exist before edges
                // are split, and parallel edges must be collected before new edges change the
                // adjacency.
                CopyEdgeData();
                CollectParallelEdges();
                InsertDummyNodes();
            }

            /// <summary>
            /// Creates the mapping from duplicated to original edges
            /// and the mapping of edge lengths.
            /// </summary>
            private void CopyEdgeData()
            {
                // This relies on the copy listing its edges in the same order as the original
                // graph, so that the n-th copied edge maps to the n-th original edge.
                IEnumerator<Edge> enumerator = this.originalGraph.Edges.GetEnumerator();
                foreach (Edge duplicateEdge in this.GetGraph().Edges)
                {
                    enumerator.MoveNext();
                    Edge originalEdge = enumerator.Current;
                    this.copyToOriginal[duplicateEdge] = originalEdge;
                    this.GetEdgeLengths()[duplicateEdge] = this.originalEdgeLengths[originalEdge];
                }
                // The enumerator is only disposed on a normal exit; an exception in the loop skips
                // this.
                enumerator.Dispose();
            }

            /// <summary>
            /// Collects all edges that share their source and target with another edge.
            /// </summary>
            private void CollectParallelEdges()
            {
                foreach (Edge edge in this.GetGraph().Edges)
                {
                    // Edges already seen in a group are skipped, so each group of parallel edges
                    // is added to the list only once.
                    if (!this.handledEdges[edge.Index])
                    {
                        YList<Edge> tmpEdges = GetEdgesBetween(edge.Source, edge.Target);
                        // A group of two or more splits every edge in it, not just the extra ones;
                        // for example, two edges a->b become a->d1->b and a->d2->b.
                        if (tmpEdges.Count != 1)
                        {
                            foreach (Edge duplicateEdge in tmpEdges)
                            {
                                parallelEdges.Add(duplicateEdge);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Gets the out-edges of the first node that end at the second node
            /// and marks them as handled.
            /// </summary>
            private YList<Edge> GetEdgesBetween(Node node1, Node node2)
            {
                YList<Edge> tmpEdges = new YList<Edge>();
                foreach (Edge edge in node1.OutEdges)
                {
                    if (edge.Target.Equals(node2))
                    {
                        tmpEdges.Add(edge);
                        this.handledEdges[edge.Index] = true;
                    }
                }
                return tmpEdges;
            }

            /// <summary>
            /// Add dummy nodes to new edges, setting length to 0.
            /// </summary>
            private void InsertDummyNodes()
            {
                foreach (Edge edge in parallelEdges)
                {
                    Node s1 = edge.Source;
                    Node s2 = this.GetGraph().CreateNode(null, default(RectD?));
                    Node t = edge.Target;
                    // The existing edge object is redirected to the dummy node, so it keeps its
                    // original mapping and length on the first segment.
                    this.GetGraph().ChangeEdge(edge, s1, s2, null, RelativePosition.After, null, RelativePosition.After);
                    Edge duplicateEdgePostDummy = this.GetGraph().CreateEdge(s2, t, null, RelativePosition.After, null, RelativePosition.After);
                    // The new second segment has no original edge and length 0, so the total path
                    // length is unchanged, and ToOriginalEdges drops it.
                    this.copyToOriginal[duplicateEdgePostDummy] = null;
                    this.GetEdgeLengths()[duplicateEdgePostDummy] = 0;
                }
            }

            /// <summary>
            /// Gets the original edge of a duplicated edge, or <c>null</c> for an edge added at a dummy node.
            /// </summary>
            internal Edge GetOriginalEdge(Edge n)
            {
                return copyToOriginal[n];
            }

            /// <summary>
            /// Gets the node of the duplicated graph that corresponds to the given original node.
            /// </summary>
            internal Node GetCopiedNode(Node n)
            {
                // Nodes are looked up by index; this is valid only while copy and original share
                // node indices.
                return this.GetGraph().Collect_All_Nodes()[n.Index];
            }
        }

        internal sealed class PathEnumerator : IEnumerator<YList<Edge>>
        {
            private readonly GraphCopy graphCopy;
            private readonly IMapper<Edge, double> copiedEdgeLengths;
            private readonly Node copiedSource;
            private readonly Node copiedTarget;
            private readonly int maxPaths;
            /// The current path in the original graph.
            private YList<Edge> current;
            /// Set until the first path has been computed.
            private bool first = true;
            private int foundPaths;
            /// Keeps the paths found.
            private readonly List<Edge>[] paths;
            /// Candidate paths ordered by their length.
            private readonly Heap candidates;
            private readonly RestrictableDijkstra shortestPaths;
            private readonly PathPrefixTree prefixTree;

            internal PathEnumerator(LayoutGraph g, IMapper<Edge, double> edgeLengths,
                          Node source, Node target, int numEltons)
            {
                graphCopy = new GraphCopy(g, edgeLengths);
                LayoutGraph copy = graphCopy.GetGraph();
                copiedEdgeLengths = graphCopy.GetEdgeLengths();
                copiedSource = graphCopy.GetCopiedNode(source);
                copiedTarget = graphCopy.GetCopiedNode(target);
                // The paths array holds at most maxPaths entries, and ComputeNextPath stops once
                // that many have been found.
                maxPaths = numEltons == 0 ? 1 : numEltons;
                foundPaths = 0;
                paths = new List<Edge>[maxPaths];
                Current = null;
                candidates = new Heap();
                prefixTree = new PathPrefixTree(copiedSource);
                shortestPaths = new RestrictableDijkstra(copy);
            }

            public bool MoveNext()
            {
                if (first)
                {
                    first = false;
                    ComputeFirstPath();
                }
                else
                {
                    ComputeNextPath();
                }
                // A null Current is the only signal that enumeration has ended.
                return Current != null;
            }

            public void Reset()
            {
                first = true;
                Current = null;
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public YList<Edge> Current { 
                get{ return current; }
                private set { current = value; }
            }

            /// <summary>Copies the edges from duplicate to original.</summary>
            private YList<Edge> ToOriginalEdges(List<Edge> dupEdges)
            {
                if (dupEdges == null)
                {
                    return null;
                }
                YList<Edge> stripeEdges = new YList<Edge>();
                foreach (Edge duplicateEdge in dupEdges)
                {
                    Edge edge = graphCopy.GetOriginalEdge(duplicateEdge);
                    // Dummy segments map to null and are skipped, so each returned path contains
                    // only original edges.
                    if (edge != null)
                    {
                        stripeEdges.Add(edge);
                    }
                }
                return stripeEdges;
            }

            /// <summary>
            /// Computes the shortest path from the source to the target node.
            /// </summary>
            internal void ComputeFirstPath()
            {
                // The counter is raised even when no path exists; in that case Current stays null,
                // so ComputeNextPath ends the enumeration at once.
                foundPaths++;
                // source is target
                if (copiedSource == copiedTarget)
                {
                    // When the source is the target, the single result is the empty path; the next
                    // call finds no edges to deviate from and no candidates, so enumeration ends.
                    paths[0] = new List<Edge>();
                    Current = new YList<Edge>();
                } else
                {
                    paths[0] = shortestPaths.FindPath(copiedSource, copiedTarget, copiedEdgeLengths);
                    if (paths[0].Count == 0) // no path found
                    {
                        return;
                    }
                    Current = ToOriginalEdges(paths[0]);
                    // The first path is registered in the tree, so a later candidate that repeats
                    // it is rejected.
                    prefixTree.Insert(paths[0], copiedEdgeLengths);
                }
            }

            /// <summary>
            /// Computes a new path between the source and target node.
            /// </summary>
            internal void ComputeNextPath()
            {
                if (Current == null || foundPaths >= maxPaths)
                {
                    Current = null;
                    return;
                }
                Current = null;
                // Each new path is found by deviating from the most recently accepted path (Yen's
                // method), one spur node at a time.
                List<Edge> prevPath = paths[foundPaths - 1];
                for (int i = 0; i <= prevPath.Count - 1; i++)
                {
                    /*
                     * The root path consists of the first i edges of the previous path and ends at node u.
                     * The edges leaving u on the paths that share this root are forbidden, as are the nodes
                     * of the root path. The new candidate is the root path plus a shortest path from u to the target.
                     */
                    Node u = prevPath[i].Source;
                    List<Edge> rootNodes = SubList(prevPath, 0, i);
                    List<Edge> spt;
                    // With i == 0 every root is empty, so the first edge of every found path is
                    // forbidden.
                    for (int j = 0; j < foundPaths; j++)
                    {
                        List<Edge> prevEdges = paths[j];
                        List<Edge> subPath = SubList(prevEdges, 0, i);
                        // Check if the path deviates from prevPaths in node i
                        if (rootNodes.SequenceEqual(subPath))
                        {
                            // Forbidding only lasts for the next FindPath call, so both edges and
                            // nodes must be forbidden again before each spur search.
                            shortestPaths.ForbidEdge(prevEdges[i]);
                        }
                    }
                    foreach (Edge edge in rootNodes)
                    {
                        // Only the sources of the root edges are forbidden, which excludes u
                        // itself; this keeps the spliced path free of loops.
                        shortestPaths.ForbidNode(edge.Source);
                    }
                    spt = shortestPaths.FindPath(u, copiedTarget, copiedEdgeLengths);
                    // path found
                    if (spt.Count > 0)
                    {
                        rootNodes.AddRange(spt);
                        // Insert returns false for a path already found or already queued, so no
                        // candidate enters the queue twice.
                        if (prefixTree.Insert(rootNodes, copiedEdgeLengths))
                        {
                            double length = prefixTree.LastLength();
                            candidates.Insert(length, rootNodes);
                        }
                    }
                }
                // no more paths
                if (candidates.Empty)
                {
                    return;
                }
                // The next result is taken from the candidate queue, which is ordered by length,
                // not from the spur searches of this round alone.
                paths[foundPaths] = (List<Edge>)candidates.ExtractMin().GetValue();
                Current = ToOriginalEdges(paths[foundPaths]);
                foundPaths++;
            }

            /// <summary>
            /// Releases the current path.
            /// </summary>
            public void Dispose()
            {
                Current = null;
            }
        }

        /// <summary>
        /// An implementation of the Dijkstra shortest path algorithm that allows forbidding
        /// nodes and edges for the next search.
        /// </summary>
        public sealed class RestrictableDijkstra
        {
            /// <summary>
            /// visitIndex is a stamp: arrays are never cleared, and any entry older than the
            /// current stamp counts as unset.
            /// </summary>
            private int visitIndex;
            private readonly double[] distances;
            private readonly Edge[] incomingEdges;
            private readonly int[] reachedIndex;
            private readonly Heap.HeapItem[] heapItems;
            private readonly int[] forbiddenNodes;
            private readonly int[] forbiddenEdges;

            /**
            * Constructor.
            *
            * <param name="graph">The graph on which we operate</param>
            */
            public RestrictableDijkstra(LayoutGraph graph)
            {
                visitIndex = 0;

                int numNodes = graph.Nodes.Count;
                int numEdges = graph.Edges.Count;

                distances = new double[numNodes];
                incomingEdges = new Edge[numNodes];
                reachedIndex = new int[numNodes];
                heapItems = new Heap.HeapItem[numNodes];
                forbiddenNodes = new int[numNodes];
                forbiddenEdges = new int[numEdges];
            }

            /// <summary>
            /// Computes a shortest path from the start node to the end node.
            /// </summary>
            /// <returns>The edges of the path, or an empty list if there is no path.</returns>
            internal List<Edge> FindPath(Node startNode, Node endNode, IMapper<Edge, double> edgeLengths)
            {
                RunDijkstra(startNode, endNode, edgeLengths);
                return ReconstructPath(startNode, endNode);
            }


            /// Single source shortest path implementation of the Dijkstra shortest path algorithm
            private void RunDijkstra(Node startNode, Node endNode, IMapper<Edge, double> edgeLengths)
            {
                /* increase the visit counter by one (allows efficient 're-initialization' ) */
                visitIndex++;
                
                Heap queue = new Heap();
                distances[startNode.Index] = 0;
                // The end node is reset so that a stale distance from an earlier run cannot look
                // like a path; ReconstructPath tests for MaxValue.
                distances[endNode.Index] = double.MaxValue;

                heapItems[0] = queue.Insert(0, startNode);
                
                Node currentNode;
                int currentNodeIndex;
                
                int targetNodeIndex;

                int edgeIndex;
                
                double distance;

                while (!queue.Empty)
                {
                    currentNode = (Node)queue.ExtractMin().GetValue();
                    currentNodeIndex = currentNode.Index;
                    if (currentNodeIndex == endNode.Index)
                    {
                        // The search stops as soon as the end node is dequeued; at that point its
                        // distance is final if edge lengths are non-negative.
                        return;
                    }
                    foreach (Edge edge in currentNode.OutEdges)
                    {
                        Node targetNode = edge.Target;
                        targetNodeIndex = targetNode.Index;
                        edgeIndex = edge.Index;
                        /* 
                         * If the edge or the target node was forbidden
                         * for this search, skip the edge.
                         */
                        if (forbiddenEdges[edgeIndex] >= visitIndex || forbiddenNodes[targetNodeIndex] >= visitIndex)
                        {
                            continue;
                        }
                        // get the edge length
                        distance = edgeLengths[edge];
                
                        // An entry stamped by an older visit is treated as unreached, so no reset
                        // of distances is needed between runs.
                        if (reachedIndex[targetNodeIndex] < visitIndex)
                        {
                            // target node was not yet visited
                            // ==> add it as new candidate
                
                            distances[targetNodeIndex] = distances[currentNodeIndex] + distance;
                            heapItems[targetNodeIndex] = queue.Insert(distances[targetNodeIndex], targetNode);
                            reachedIndex[targetNodeIndex] = visitIndex;
                            incomingEdges[targetNodeIndex] = edge;
                        } else if (reachedIndex[targetNodeIndex] == visitIndex && distances[currentNodeIndex]
                                                                     + edgeLengths[edge] < distances[targetNodeIndex])
                        {
                            /*
                             * Target node was already reached via another path with length
                             * that is greater than the new path.
                             * in that case replace the shortest distance with new one and adjust the priority queue
                             */
                
                            distances[targetNodeIndex] = distances[currentNodeIndex] + distance;
                            queue.DecreaseKey(heapItems[targetNodeIndex], distances[targetNodeIndex]);
                            incomingEdges[targetNodeIndex] = edge;
                        }
                    }
                }
            }

            /// Reconstruct the path between the nodes startNode and endNode
            private List<Edge> ReconstructPath(Node startNode, Node endNode)
            {
                if (distances[endNode.Index] == double.MaxValue)
                {
                    // no path found
                    return new List<Edge>();
                }
                /*
                 * reconstruct the path by descending from the node backwards until the startNode is reached.
                 * For each node we can simply lookup the incoming edge that was taken on the way to it
                 * and add it to the selected path.
                 */
                YList<Edge> selectedEdgesStack = new YList<Edge>();
                Node currentNode = endNode;
                int currentNodeIndex = startNode.Index;
                // The walk follows incomingEdges back from the end node; it ends only because
                // every reached node was given an edge from a node reached earlier.
                while (currentNode.Index != currentNodeIndex)
                {
                    Edge edgeUsed = incomingEdges[currentNode.Index];
                    // Edges are prepended, so the list runs from the start node to the end node.
                    selectedEdgesStack.AddFirst(edgeUsed);
                    currentNode = edgeUsed.Source;
                }
                List<Edge> res = new List<Edge>();
                foreach (Edge edge in selectedEdgesStack)
                {
                    res.Add(edge);
                }
                return res;
            }

            /// Forbids the usage of a node for the next search.
            internal void ForbidNode(Node node)
            {
                // The mark takes effect only for the next RunDijkstra, which raises visitIndex to
                // this value.
                forbiddenNodes[node.Index] = visitIndex + 1;
            }

            /// Forbids the usage of an edge for the next search.
            internal void ForbidEdge(Edge edge)
            {
                forbiddenEdges[edge.Index] = visitIndex + 1;
            }
        }

        /// <summary>
        /// Helper class for computing the lengths of a path.
        /// </summary>
        internal sealed class PathPrefixTree
        {
            private readonly TreeNode root;
            /// <summary>
            /// This is MaxValue until the first Insert, and Insert always resets it.
            /// </summary>
            private double lastLength = double.MaxValue;

            internal PathPrefixTree(Node sourceNode)
            {
                this.root = new TreeNode(sourceNode.Index, 0);
            }

            /// <summary>Gives the last computed length.</summary>
            internal double LastLength()
            {
                return lastLength;
            }

            /// <summary>
            /// Checks whether the new path is already contained in the tree of computed
            /// paths; if not, it inserts the new path into the tree.
            /// </summary>
            /// <remarks>
            /// The length of the path is stored and can be queried with <see cref="LastLength"/>.
            /// </remarks>
            /// <param name="path">A shortest path in the duplicated graph.</param>
            /// <param name="edgeLengths">The length of the edges.</param>
            /// <returns>True if a new path was found, false otherwise.</returns>
            internal bool Insert(List<Edge> path, IMapper<Edge, double> edgeLengths)
            {
                // Children are matched by target node index, so paths are compared node by node
                // from the source.
                lastLength = 0;
                TreeNode currentNode = root;
                bool newPathFound = false;
                foreach (Edge edge in path)
                {
                    // Once the path leaves the existing tree, every remaining edge becomes a new
                    // branch; lastLength then accumulates, for example 2 + 3 = 5 over two new
                    // edges of lengths 2 and 3.
                    if (!newPathFound)
                    {
                        newPathFound = true;
                        foreach (TreeNode childNode in currentNode.GetChildren())
                        {
                            if (childNode.GetNodeIndex() == edge.Target.Index)
                            {
                                newPathFound = false;
                                // Along a shared prefix, the stored prefix length is reused
                                // instead of being summed again.
                                lastLength = childNode.GetLength();
                                currentNode = childNode;
                                break;
                            }
                        }
                    }
                    if (newPathFound)
                    {
                        lastLength = currentNode.GetLength() + edgeLengths[edge];
                        TreeNode child = new TreeNode(edge.Target.Index, lastLength);
                        currentNode.GetChildren().Add(child);
                        currentNode = child;
                    }
                }
                // The result is false when the whole path was already in the tree, including when
                // the path is empty.
                return newPathFound;
            }
            
            /// <summary>
            /// A node of the path prefix tree.
            /// </summary>
            private sealed class TreeNode
            {
                private readonly int nodeIndex;
                
                private readonly double length;
                
                private readonly YList<TreeNode> children;
                
                [System.Runtime.CompilerServices.SpecialName]
                internal int GetNodeIndex() { return this.nodeIndex; }
                [System.Runtime.CompilerServices.SpecialName]
                internal double GetLength() { return this.length; }
                [System.Runtime.CompilerServices.SpecialName]
                internal YList<TreeNode> GetChildren() { return this.children; }

                internal TreeNode(int nodeIndex, double length)
                {
                    this.nodeIndex = nodeIndex;
                    this.length = length;
                    children = new YList<TreeNode>();
                }
            }
        }
    }
}
