/*
 * Computes betweenness centrality with Brandes' algorithm. Each public method takes every node in
 * turn as source s and runs a shortest-path search from it: breadth-first by hop count in the
 * unweighted variants, and a priority queue keyed by weighted distance in the weighted ones. The
 * search records for each reached node its number of shortest paths (sigma) and its predecessors,
 * then walks the visit order backwards to push dependencies toward s and add them to the caller's
 * mapper. Results are added to whatever the mapper already holds. In undirected mode incoming
 * edges are followed too, so every ordered pair is counted and totals are not halved. The weighted
 * variants share the three private helpers at the end.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Analysis
{
    /// <summary>
    /// Stateless: every working map is a local of the calling method, so separate calls share
    /// nothing but the EPS constant.
    /// </summary>
    internal static class BetweennessCentrality
    {
        /// <summary>
        /// Used by getWeight as the threshold below which a weight is replaced by 1, and by
        /// WeightedNodeBetweenness as the tolerance within which two distances count as equal. The
        /// weighted edge variants use their own local tolerance of 0.01 for ties instead.
        /// </summary>
        private const double EPS = 0.0001;

        /// <summary>
        ///   <p>Calculates betweenness centrality measures for the nodes of a given graph using Brandes' algorithm.</p>
        /// </summary>
        /// <param name="graph">The graph for which the measures will be calculated.</param>
        /// <param name="nodeMeasures">The <see cref="zaldaNia.Utils.IMapper">map</see> where to store the calculated node measures.</param>
        /// <param name="directedMode">If set to true calculation will be performed on a directed basis.</param>
        internal static void NodeBetweenness(LayoutGraph graph, IMapper<Node, double> nodeMeasures, bool directedMode)
        {
            // With no edges, no node can lie between two others, so the method returns at once and
            // nodeMeasures keeps its prior values.
            if(graph.Edges.Count == 0)
            {
                return;
            }
            int numOfVertices = graph.Nodes.Count;

            // Working maps, each built over a new array of numOfVertices entries. They are built
            // once and reset per source in Step 1 rather than rebuilt.
            IMapper<Node, double> dependency = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Hop distance from the current source; -1 marks a node not reached yet, which the
            // first-visit test relies on.
            IMapper<Node, int> distances = W3.ArrayMappers.CreateNodeMapper<int>(new int[numOfVertices]);
            // Holds the nodes directly before each node on its shortest paths from s. A node
            // reached by k shortest-path edges gets k entries, duplicates included.
            IMapper<Node, List<object>> preds = W3.ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numOfVertices]);
            // Count of shortest paths from s, kept as a double so that a huge count becomes
            // positive infinity instead of wrapping, which the overflow checks detect.
            IMapper<Node, double> sigma = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);

            // The final measure of a node is the sum of its dependencies over all these sources.
            foreach (Node s in graph.Nodes)
            {
                // Step 1: Initialize the data-structures
                List<Node> S = new List<Node>();
                // Full reset per source. Without it, predecessors and counts from the previous
                // source would leak into this one.
                foreach (Node v in graph.Nodes)
                {
                    preds[v] = new List<object>();
                    dependency[v] = 0;
                    if (v != s)
                    {
                        sigma[v] = 0;
                        distances[v] = -1;
                    }
                    else
                    {
                        sigma[v] = 1;
                        distances[v] = 0;
                    }
                }

                // Step 2: Find all shortest paths
                RingQueue<Node> Q = new RingQueue<Node>(numOfVertices);
                // Q is sized for every node. A node is passed to agx only when its distance is
                // first set, so no node goes in twice.
                Q.agx(s);

                // Nodes come out in order of non-decreasing distance. S keeps that order so Step 3
                // can process the farthest nodes first.
                while (!Q.Empty)
                {
                    Node v = Q.BgR();

                    // S ends up holding only nodes reachable from s. Unreached nodes keep distance
                    // -1 and empty predecessor lists, and gain nothing from this source.
                    S.Add(v);

                    // Out-edges only; the in-edge pass below adds the reverse direction in
                    // undirected mode.
                    for (Edge e = v.FirstOutEdge; e != null; e = e.Next)
                    {
                        Node tgt = e.Target;
                        // Crawling Graph:: Neighbors
                        // first time visited?
                        if (distances[tgt] < 0)
                        {
                            // First discovery of tgt, so its shortest distance is one hop beyond
                            // v. This test must run before the next one, which then also counts
                            // the edge just used.
                            Q.agx(tgt);
                            distances[tgt] = distances[v] + 1;
                        }
                        // Shortest path to v used to acces w ?
                        if (distances[tgt] == distances[v] + 1)
                        {
                            // Every shortest path to v extends to tgt by this edge, so sigma[v] is
                            // added. If the sum exceeds double.MaxValue it becomes positive
                            // infinity, which compares greater, so the method throws before
                            // storing it.
                            if (sigma[tgt] + sigma[v] > double.MaxValue)
                            {
                                throw new System.ArithmeticException(
                                    "Number of Paths between " + s + " and " + tgt + " overflows double");
                            }
                            // Example: with edges s-a, s-c, a-b and c-b, b is reached from a and
                            // from c, giving sigma[b] = 1 + 1 = 2 and preds[b] = [a, c].
                            sigma[tgt] = sigma[tgt] + sigma[v];
                            List<object> l = preds[tgt];
                            l.Add(v);
                            preds[tgt] = l;
                        }
                    }

                    // Undirected mode treats each incoming edge as usable backwards, reaching its
                    // source from v under the same distance and counting rules.
                    if (!directedMode)
                    {
                        for (Edge e = v.FirstInEdge; e != null; e = e.NextLinked)
                        {
                            Node src = e.Source;
                            // Crawling Graph:: Neighbors
                            // first time visited?
                            if (distances[src] < 0)
                            {
                                // A source node seen for the first time gets distance one hop
                                // beyond v, as in the out-edge pass.
                                Q.agx(src);
                                distances[src] = distances[v] + 1;
                            }
                            // Shortest path to v used to acces w ?
                            if (distances[src] == distances[v] + 1)
                            {
                                // Same overflow guard as for out-edges; the message names s and
                                // the neighbour whose path count would become infinite.
                                if (sigma[src] + sigma[v] > double.MaxValue)
                                {
                                    throw new System.ArithmeticException(
                                        "Number of Paths between " + s + " and " + src + " overflows double");
                                }
                                // Adds the paths through v to src and records v as one predecessor
                                // of src.
                                sigma[src] = sigma[src] + sigma[v];
                                List<object> l = preds[src];
                                l.Add(v);
                                preds[src] = l;
                            }
                        }
                    }
                } // while(!Q.Empty)

                // Step 3: Accumulation
                while (S.Count != 0)
                {
                    // Holds each sum so it can be checked for infinity before being stored.
                    double d;
                    // Takes the farthest remaining node. Every node that has w as a predecessor
                    // lies farther out and has already pushed its share into dependency[w], so
                    // that value is final here.
                    Node w = CollectionOps.RemoveLast(S);
                    IList<object> l = preds[w];
                    // Walks the predecessor list from its end; order does not change the sums.
                    for (int p = l.Count; p != 0; p--)
                    {
                        Node v = (Node) l[p - 1];
                        // A share sigma[v]/sigma[w] of the shortest paths to w pass through v,
                        // each adding 1 for w itself plus w's own dependency. Example above: for w
                        // = b, dependency[a] = 1 * (1 + 0) / 2 = 0.5; then for w = a,
                        // dependency[s] = 1 * 1.5 / 1 = 1.5.
                        d = dependency[v] + (sigma[v] * (1 + dependency[w]) / sigma[w]);
                        // Only positive infinity is caught; the message names the node whose value
                        // overflowed.
                        if (d == double.PositiveInfinity)
                        {
                            throw new System.ArithmeticException("Centrality index of " + v + " too high");
                        }
                        dependency[v] = d;
                    }
                    // The source is not between any pair of its own paths, so its dependency, the
                    // total over all targets, is not credited to it.
                    if (w != s)
                    {
                        // Adds onto the caller's value. In the example a, c and b gain 0.5, 0.5
                        // and 0 from source s.
                        d = nodeMeasures[w] + dependency[w];
                        if (d == double.PositiveInfinity)
                        {
                            throw new System.ArithmeticException("Centrality index of " + w + " too high");
                        }
                        nodeMeasures[w] = d;
                    }
                }
            }

            // After every source has run, the four working maps are passed to
            // graph.DisposeDataMap.
            graph.DisposeDataMap(dependency);
            graph.DisposeDataMap(sigma);
            graph.DisposeDataMap(preds);
            graph.DisposeDataMap(distances);
        }

        /// <summary>
        ///   <p>Calculates betweenness centrality measures for the nodes of a given graph using Brandes' algorithm.</p>
        /// </summary>
        /// <param name="graph">The graph for which the measures will be calculated.</param>
        /// <param name="nodeMeasures">The <see cref="zaldaNia.Utils.IMapper">map</see> where to store the calculated node measures.</param>
        /// <param name="edgeWeight">The <see cref="zaldaNia.Utils.IMapper">map</see> that contains edge weights.</param>
        /// <param name="directedMode">If set to true calculation will be performed on a directed basis.</param>
        internal static void WeightedNodeBetweenness(LayoutGraph graph, IMapper<Node, double> nodeMeasures, IMapper<Edge, double> edgeWeight, bool directedMode)
        {
            // No edges means no node lies between two others, so nodeMeasures is left unchanged.
            if(graph.Edges.Count == 0)
            {
                return;
            }
            int numOfVertices = graph.Nodes.Count;

            // Per-node working maps over new arrays of numOfVertices entries, reused across
            // sources and reset in Step 1.
            IMapper<Node, double> dependency = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Predecessor nodes on shortest weighted paths, one entry for each edge that reaches
            // the node at that distance.
            IMapper<Node, List<object>> preds = W3.ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numOfVertices]);
            // Tentative distance while a node waits in the heap, and its final distance once
            // removed. double.MaxValue means not reached yet.
            IMapper<Node, double> distances = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Shortest-path counts, computed when a node leaves the heap.
            IMapper<Node, double> sigma = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Marks settled nodes. Settled nodes are never relaxed again, and s is marked first so
            // no path leads back into it.
            IMapper<Node, bool> _visited = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[numOfVertices]);

            // Step 0: Prepare priority queue
            NodePriorityQueue heap = new NodePriorityQueue(graph);

            // One Dijkstra-style search per source; results add up over all sources.
            foreach (Node s in graph.Nodes)
            {
                // Step 1: Initialize the data-structures
                IList<Node> S = new List<Node>();
                // Resets every node, which drops the previous source's distances, counts and
                // predecessor lists.
                foreach (Node v in graph.Nodes)
                {
                    preds[v] = new List<object>();
                    dependency[v] = 0;
                    sigma[v] = 0;
                    distances[v] = double.MaxValue;
                    _visited[v] = false;
                }
                // The source has distance 0 and one trivial path to itself.
                distances[s] = 0;
                sigma[s] = 1;
                _visited[s] = true;

                // One heap serves all sources and is emptied before each search.
                heap.Clear();

                // Seeds the heap with s's neighbours directly, using each edge weight as the
                // tentative distance. s itself never enters the heap; it is put first in S further
                // down.
                for (Edge e = s.FirstOutEdge; e != null; e = e.Next)
                {
                    // Crawling Graph:: Neighbors  
                    Node target = e.Target;
                    // getWeight turns weights below EPS, including zero and negatives, into 1, so
                    // every edge counts as positive.
                    double edgeW = getWeight(edgeWeight, e);
                    // Stops on an infinite or NaN weight before it can enter the distances.
                    checkFinitenessOrThrow(edgeW, target);
                    // With parallel edges the lightest one sets the distance, and s is added once
                    // more as a predecessor for each edge of that weight.
                    if (Math.Abs(edgeW - distances[target]) < EPS)
                    {
                        // A parallel edge of equal weight, within EPS, adds s once more. Two edges
                        // of weight 2 from s to t give preds[t] = [s, s] and later sigma[t] = 2.
                        preds[target].Add(s);
                    }
                    else if (edgeW < distances[target])
                    {
                        // A strictly lighter edge sets a new tentative distance and replaces the
                        // predecessor list. An earlier heavier edge therefore leaves no trace.
                        distances[target] = edgeW;
                        updateHeap(heap, target, edgeW);
                        preds[target].Clear();
                        preds[target].Add(s);
                    }
                }
                // Undirected mode also seeds through incoming edges of s, with the same tie and
                // improvement rules.
                if (!directedMode)
                {
                    for (Edge e = s.FirstInEdge; e != null; e = e.NextLinked)
                    {
                        // Crawling Graph:: Neighbors  
                        Node source = e.Source;
                        double edgeW = getWeight(edgeWeight, e);
                        checkFinitenessOrThrow(edgeW, source);
                        // Tie within EPS: s is added once more as a predecessor of the source
                        // node.
                        if (Math.Abs(edgeW - distances[source]) < EPS)
                        {
                            preds[source].Add(s);
                        }
                        else if (edgeW < distances[source])
                        {
                            // A lighter incoming edge lowers the tentative distance and restarts
                            // the predecessor list with s.
                            distances[source] = edgeW;
                            updateHeap(heap, source, edgeW);
                            preds[source].Clear();
                            preds[source].Add(s);
                        }
                    }
                }
                // s is the nearest node, so it goes first in S and comes out last in the
                // accumulation.
                S.Add(s);

                // Runs until every node reachable from s has been settled.
                while (!heap.Empty)
                {
                    // Since every weight is positive after getWeight, the minimum tentative
                    // distance can no longer improve, so v is settled here.
                    Node v = heap.RemoveMin();
                    double dist_v = distances[v];
                    S.Add(v);
                    _visited[v] = true;
                    IList<object> l = preds[v];
                    // Sums sigma over v's predecessors. They are s or nodes removed from the heap
                    // earlier, so their counts are already final. Duplicate entries count once
                    // each.
                    for (int p = l.Count; p != 0; p--)
                    {
                        sigma[v] = sigma[v] + sigma[(Node) l[p - 1]];
                    }
                    // Throws if the path count became infinite.
                    checkFinitenessOrThrow(sigma[v], v);
                    for (Edge e = v.FirstOutEdge; e != null; e = e.Next)
                    {
                        Node tgt = e.Target;
                        // Only unsettled neighbours can still improve; settled ones already have
                        // their final distance.
                        if (!_visited[tgt])
                        {
                            double distance = distances[tgt];
                            // Length of the path to tgt that runs through v and then this edge.
                            double altDistance = dist_v + getWeight(edgeWeight, e);
                            checkFinitenessOrThrow(altDistance, v);
                            // Within EPS counts as equal: v becomes another predecessor and the
                            // stored distance stays. For example 3.00005 ties with 3.0, and 3.0 is
                            // kept.
                            if (Math.Abs(altDistance - distance) < EPS)
                            {
                                preds[tgt].Add(v);
                            }
                            else if (altDistance < distance)
                            {
                                // A strictly shorter path moves tgt up in the heap and makes v its
                                // only predecessor so far.
                                distances[tgt] = altDistance;
                                updateHeap(heap, tgt, altDistance);
                                IList<object> msgs = preds[tgt];
                                msgs.Clear();
                                msgs.Add(v);                                
                            }
                        }
                    }
                    // The undirected pass relaxes through incoming edges under the same rules.
                    if (!directedMode)
                    {
                        for (Edge e = v.FirstInEdge; e != null; e = e.NextLinked)
                        {
                            Node src = e.Source;
                            if (!_visited[src])
                            {
                                double distance = distances[src];
                                // Path length through v and this incoming edge, checked for
                                // overflow before it is compared.
                                double altDistance = dist_v + getWeight(edgeWeight, e);
                                checkFinitenessOrThrow(altDistance, v);
                                // Tie within EPS: v becomes another predecessor of src.
                                if (Math.Abs(altDistance - distance) < EPS)
                                {
                                    preds[src].Add(v);
                                }
                                else if (altDistance < distance)
                                {
                                    // Strictly shorter: src gets the new distance and a fresh
                                    // predecessor list holding v.
                                    distances[src] = altDistance;
                                    updateHeap(heap, src, altDistance);
                                    IList<object> msgs = preds[src];
                                    msgs.Clear();
                                    msgs.Add(v);
                                }
                            }
                        }
                    }
                }
                // Step 3: Accumulation
                while (!W3.CollectionUtil.IsEmpty(S))
                {
                    // Holds each new sum so it can be checked before being stored.
                    double d;
                    // Takes the farthest remaining settled node first, so its dependency is
                    // complete before it is pushed to its predecessors.
                    Node w = W3.CollectionUtil.TakeAt(S, S.Count - 1);
                    IList<object> l = preds[w];
                    for (int p = l.Count; p != 0; p--)
                    {
                        Node v = (Node) l[p - 1];
                        // Same Brandes recurrence as the unweighted version. A predecessor listed
                        // twice, through parallel edges, receives the share twice.
                        d = dependency[v] + (sigma[v] * (1 + dependency[w]) / sigma[w]);
                        checkFinitenessOrThrow(d, v);
                        dependency[v] = d;
                    }
                    // The source gets no credit for its own paths.
                    if (w != s)
                    {
                        // Adds w's total dependency from this source onto the caller's value.
                        d = nodeMeasures[w] + dependency[w];
                        checkFinitenessOrThrow(d, w);
                        nodeMeasures[w] = d;
                    }
                }
            }
        }

        /// <summary>
        ///   <p>Calculates the betweenness centrality measures for the edges of a given graph using Brandes' algorithm.</p>
        /// </summary>
        /// <param name="graph">The graph for which the measures will be calculated.</param>
        /// <param name="edgeMeasures">The <see cref="zaldaNia.Utils.IMapper">map</see> where to store the calculated edge measures.</param>
        /// <param name="directedMode">If set to true calculation will be performed on a directed basis.</param>
        internal static void EdgeBetweenness(LayoutGraph graph, IMapper<Edge, double> edgeMeasures, bool directedMode)
        {
            // Returns at once on an edgeless graph, leaving edgeMeasures unchanged.
            if(graph.Edges.Count == 0)
            {
                return;
            }
            int numOfVertices = graph.Nodes.Count;

            // Per-node working maps reused across sources; the edge map below is sized by the edge
            // count.
            IMapper<Node, double> dependency = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            IMapper<Node, int> distances = W3.ArrayMappers.CreateNodeMapper<int>(new int[numOfVertices]);
            IMapper<Node, List<object>> preds = W3.ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numOfVertices]);
            // contrib holds the latest share computed for each edge, which is then added to
            // edgeMeasures.
            IMapper<Edge, double> contrib = W3.ArrayMappers.CreateEdgeMapper<double>(new double[graph.Edges.Count]);
            IMapper<Node, double> sigma = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);

            // Each source adds the shares of its shortest paths to the edges they use.
            foreach (Node s in graph.Nodes)
            {
                // Step 1: Initialize the data-structures
                List<Node> S = new List<Node>();
                // Clears every edge's share before this source.
                foreach (Edge e in graph.Edges)
                {
                    contrib[e] = 0;
                }
                foreach (Node v in graph.Nodes)
                {
                    // Resets per source, as in NodeBetweenness; -1 again marks nodes not yet
                    // reached.
                    preds[v] = new List<object>();
                    dependency[v] = 0;
                    if (v != s)
                    {
                        distances[v] = -1;
                        sigma[v] = 0;
                    }
                    else
                    {
                        distances[v] = 0;
                        sigma[v] = 1;
                    }
                }

                // Step 2: Find all shortest paths
                RingQueue<Node> Q = new RingQueue<Node>(numOfVertices);
                // The source starts the breadth-first search.
                Q.agx(s);

                // As before, nodes leave in non-decreasing distance and S keeps that order.
                while (!Q.Empty)
                {
                    Node v = Q.BgR();

                    S.Add(v);

                    for (Edge e = v.FirstOutEdge; e != null; e = e.Next)
                    {
                        Node tgt = e.Target;
                        // Crawling Graph:: Neighbors
                        // first time visited?
                        if (distances[tgt] < 0)
                        {
                            Q.agx(tgt);
                            // tgt is discovered one hop beyond v.
                            distances[tgt] = distances[v] + 1;
                        }
                        // Shortest path to v used to acces w ?
                        if (distances[tgt] == distances[v] + 1)
                        {
                            // Guards the path-count sum against overflow to infinity.
                            if (sigma[tgt] + sigma[v] > double.MaxValue)
                            {
                                throw new System.ArithmeticException(
                                    "Number of Paths between " + s + " and " + tgt + " overflows double");
                            }
                            sigma[tgt] = sigma[tgt] + sigma[v];
                            List<object> l = preds[tgt];
                            // Unlike NodeBetweenness, the predecessor entry is the edge itself.
                            // This lets the accumulation credit that edge and find the node behind
                            // it.
                            l.Add(e);
                            preds[tgt] = l;
                        }
                    }

                    // Undirected mode walks incoming edges backwards as well.
                    if (!directedMode)
                    {
                        for (Edge e = v.FirstInEdge; e != null; e = e.NextLinked)
                        {
                            Node src = e.Source;
                            // Crawling Graph:: Neighbors
                            // first time visited?
                            if (distances[src] < 0)
                            {
                                Q.agx(src);
                                // src is discovered one hop beyond v through an incoming edge.
                                distances[src] = distances[v] + 1;
                            }
                            // Shortest path to v used to acces w ?
                            if (distances[src] == distances[v] + 1)
                            {
                                // Same overflow guard for the backward direction.
                                if (sigma[src] + sigma[v] > double.MaxValue)
                                {
                                    throw new System.ArithmeticException(
                                        "Number of Paths between " + s + " and " + src + " overflows double");
                                }
                                sigma[src] = sigma[src] + sigma[v];
                                List<object> l = preds[src];
                                // The incoming edge is stored, and Opposite recovers v from it in
                                // Step 3 whichever way the edge points.
                                l.Add(e);
                                preds[src] = l;
                            }
                        }
                    }
                } // while(!Q.Empty)

                // Step 3: Accumulation
                while (S.Count != 0)
                {
                    // Takes the farthest node first, so dependency[w] already holds everything
                    // from nodes beyond it.
                    Node w = CollectionOps.RemoveLast(S);
                    IList<object> l = preds[w];
                    for (int p = l.Count - 1; p >= 0; p--)
                    {
                        Edge e = (Edge) l[p];
                        // The endpoint of e that is not w, which is its predecessor.
                        Node v = e.Opposite(w);
                        // Brandes' recurrence for nodes; it feeds shares to edges nearer the
                        // source.
                        dependency[v] = dependency[v] + (sigma[v] / sigma[w]) * (dependency[w] + 1);
                        // Share of the edge: the fraction of paths to w that use it, times w plus
                        // everything beyond w. Example s-a, s-c, a-b, c-b: edge a-b gets 1/2 * (0
                        // + 1) = 0.5, and edge s-a gets 1/1 * (0.5 + 1) = 1.5.
                        contrib[e] = (sigma[v] / sigma[w]) * (dependency[w] + 1);
                        // Adds onto the caller's value for e.
                        edgeMeasures[e] = edgeMeasures[e] + contrib[e];
                    }
                }
            }
        }

        /// <summary>
        ///   <p>Calculates the betweenness centrality measures for the edges of a given graph using Brandes' algorithm.</p>
        /// </summary>
        /// <param name="graph">The graph for which the measures will be calculated.</param>
        /// <param name="edgeMeasures">The <see cref="zaldaNia.Utils.IMapper">map</see> where to store the calculated edge measures.</param>
        /// <param name="edgeWeight">The <see cref="zaldaNia.Utils.IMapper">map</see> that contains edge weights.</param>
        /// <param name="directedMode">If set to true calculation will be performed on a directed basis.</param>
        internal static void WeightedEdgeBetweenness(LayoutGraph graph, IMapper<Edge, double> edgeMeasures, IMapper<Edge, double> edgeWeight, bool directedMode)
        {
            // Returns at once on an edgeless graph, leaving edgeMeasures unchanged.
            if(graph.Edges.Count == 0)
            {
                return;
            }
            int numOfVertices = graph.Nodes.Count;

            // Tie tolerance for this method, wider than EPS. Here 3.005 and 3.0 count as the same
            // distance.
            double EPSILON = 0.01;
            // Working maps over new arrays, reused across sources and reset in Step 1.
            IMapper<Node, double> dependency = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            IMapper<Node, List<object>> preds = W3.ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numOfVertices]);
            IMapper<Node, double> delta = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Final distance, written when a node leaves the heap. Relaxation adds edge weights to
            // this value.
            IMapper<Node, double> distances = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Tentative distance used as the heap key; double.MaxValue means none yet.
            IMapper<Node, double> nodeWeights = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            IMapper<Node, double> sigma = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Marks settled nodes, including s, which are never relaxed again.
            IMapper<Node, bool> _visited = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[numOfVertices]);
            // Latest share of each edge from the current source.
            IMapper<Edge, double> contribution = W3.ArrayMappers.CreateEdgeMapper<double>(new double[graph.Edges.Count]);

            // Step 0: Prepare priority queue
            NodePriorityQueue heap = new NodePriorityQueue(graph);

            // One Dijkstra-style search per source, adding edge shares over all sources.
            foreach (Node s in graph.Nodes)
            {
                // Step 1: Initialize the data-structures
                List<Node> S = new List<Node>();
                // Clears every edge's share before this source.
                foreach (Edge e in graph.Edges)
                {
                    contribution[e] = 0;
                }

                // Resets the per-source state of every node; the source gets distance 0, one path
                // and the settled mark.
                foreach (Node v in graph.Nodes)
                {
                    preds[v] = new List<object>();
                    delta[v] = 0;
                    dependency[v] = 0;
                    if (v != s)
                    {
                        _visited[v] = false;
                        sigma[v] = 0;
                        distances[v] = double.MaxValue;
                        nodeWeights[v] = double.MaxValue;
                    }
                    else
                    {
                        sigma[v] = 1;
                        distances[v] = 0;
                        _visited[v] = true;
                    }
                }

                // Empties the shared heap before seeding it for this source.
                heap.Clear();
                // Seeds s's neighbours with their edge weights, as in WeightedNodeBetweenness, but
                // the predecessor entries here are edges.
                for (Edge e = s.FirstOutEdge; e != null; e = e.Next)
                {
                    Node target = e.Target;
                    // Throws on an infinite raw weight before it can become a distance.
                    if (double.IsPositiveInfinity(edgeWeight[e]))
                    {
                        throw new System.ArithmeticException(
                            "Edge weight between " + s + " and " + target + " overflows double");
                    }
                    // As in the weighted node version, the lightest seeding edge sets the tentative
                    // distance, and each edge of that weight adds one more predecessor edge.
                    double edgeW = getWeight(edgeWeight, e);
                    // Ties within EPSILON add the edge as one more predecessor.
                    if (Math.Abs(edgeW - nodeWeights[target]) < EPSILON)
                    {
                        preds[target].Add(e);
                    }
                    else if (edgeW < nodeWeights[target])
                    {
                        // Applies a lighter edge: lower the key or insert the node, then make this
                        // edge its only predecessor.
                        nodeWeights[target] = edgeW;
                        if (!heap.Contains(target))
                        {
                            heap.Add(target, nodeWeights[target]);
                        }
                        else
                        {
                            heap.DecreasePriority(target, nodeWeights[target]);
                        }
                        preds[target].Clear();
                        preds[target].Add(e);
                    }
                }
                // Undirected mode also seeds through incoming edges of s.
                if (!directedMode)
                {
                    for (Edge e = s.FirstInEdge; e != null; e = e.NextLinked)
                    {
                        Node source = e.Source;
                        double edgeW = getWeight(edgeWeight, e);
                        // A tie within EPSILON adds the incoming edge as another predecessor of
                        // source.
                        if (Math.Abs(edgeW - nodeWeights[source]) < EPSILON)
                        {
                            preds[source].Add(e);
                        }
                        else if (edgeW < nodeWeights[source])
                        {
                            // A lighter incoming edge sets the tentative distance and puts or
                            // moves source in the heap.
                            nodeWeights[source] = edgeW;
                            if (!heap.Contains(source))
                            {
                                heap.Add(source, nodeWeights[source]);
                            }
                            else
                            {
                                heap.DecreasePriority(source, nodeWeights[source]);
                            }
                            preds[source].Clear();
                            preds[source].Add(e);
                        }
                    }
                }
                // s goes first in S so it is processed last in the accumulation.
                S.Add(s);
                while (!heap.Empty)
                {
                    // Removes the nearest unsettled node; its tentative distance is final from
                    // here on.
                    Node v = heap.RemoveMin();
                    S.Add(v);

                    // Copies the settled distance so later relaxations build on it.
                    distances[v] = nodeWeights[v];
                    _visited[v] = true;

                    IList<object> l = preds[v];
                    for (int p = l.Count - 1; p >= 0; p--)
                    {
                        // Sums the path counts of the far endpoints of v's predecessor edges,
                        // which are all settled already.
                        sigma[v] = sigma[v] + sigma[((Edge) l[p]).Opposite(v)];
                    }

                    // Throws if the path count became infinite.
                    if (sigma[v] == double.PositiveInfinity)
                    {
                        throw new System.ArithmeticException(
                            "Number of Paths between " + s + " and " + v + " overflows double");
                    }
                    for (Edge e = v.FirstOutEdge; e != null; e = e.Next)
                    {
                        Node tgt = e.Target;
                        // Only unsettled neighbours can still improve.
                        if (!_visited[tgt])
                        {
                            // alt is the path through v; dist is tgt's current tentative distance.
                            double alt = distances[v] + getWeight(edgeWeight, e);
                            double dist = nodeWeights[tgt];
                            // Throws if the path length overflowed to infinity.
                            if (alt == double.PositiveInfinity)
                            {
                                throw new System.ArithmeticException("Distance between " + s + " and " + v + " overflows double");
                            }
                            // Tie within EPSILON: e becomes another predecessor edge and the
                            // tentative distance stays.
                            if (Math.Abs(alt - dist) < EPSILON)
                            {
                                List<object> lst = preds[tgt];
                                lst.Add(e);
                                preds[tgt] = lst;
                            }
                            else if (alt < dist)
                            {
                                // Strictly shorter: update the key and restart the predecessor
                                // list with e.
                                nodeWeights[tgt] = alt;
                                if (!heap.Contains(tgt))
                                {
                                    heap.Add(tgt, nodeWeights[tgt]);
                                }
                                else
                                {
                                    heap.DecreasePriority(tgt, nodeWeights[tgt]);
                                }
                                List<object> lst = preds[tgt];
                                lst.Clear();
                                lst.Add(e);
                                preds[tgt] = lst;
                            }
                        }
                    }
                    // The undirected pass relaxes through incoming edges the same way.
                    if (!directedMode)
                    {                        
                        for (Edge e = v.FirstInEdge; e != null; e = e.NextLinked)
                        {
                            Node src = e.Source;
                            if (!_visited[src])
                            {
                                // Path length to src through v and this incoming edge.
                                double alt = distances[v] + getWeight(edgeWeight, e);
                                double dist = nodeWeights[src];

                                if (alt == double.PositiveInfinity)
                                {
                                    throw new System.ArithmeticException("Distance between " + s + " and " + v + " overflows double");
                                }
                                // Tie within EPSILON: the incoming edge becomes another
                                // predecessor of src.
                                if (Math.Abs(alt - dist) < EPSILON)
                                {
                                    List<object> lst = preds[src];
                                    lst.Add(e);
                                    preds[src] = lst;
                                }
                                else if (alt < dist)
                                {
                                    // Strictly shorter: src gets a new key and a fresh predecessor
                                    // list holding e.
                                    nodeWeights[src] = alt;
                                    if (!heap.Contains(src))
                                    {
                                        heap.Add(src, nodeWeights[src]);
                                    }
                                    else
                                    {
                                        heap.DecreasePriority(src, nodeWeights[src]);
                                    }
                                    List<object> lst = preds[src];
                                    lst.Clear();
                                    lst.Add(e);
                                    preds[src] = lst;
                                }
                            }
                        }
                    }
                    
                } // while(!heap.Empty)

                // Step 3: Accumulation
                for (int i = S.Count - 1; i >= 0; i--)
                {
                    // Walks S from its end without removing entries, so the farthest nodes come
                    // first.
                    Node w = S[i];
                    IList<object> l = preds[w];
                    for (int p = l.Count - 1; p >= 0; p--)
                    {
                        Edge e = (Edge) l[p];
                        Node v = e.Opposite(w);
                        // Brandes' node recurrence, which passes dependency on toward the source.
                        dependency[v] = dependency[v] + (sigma[v] / sigma[w]) * (dependency[w] + 1);
                        // Share of e, the same product added to dependency[v] just above.
                        contribution[e] = (sigma[v] / sigma[w]) * (dependency[w] + 1);
                        // Adds the share onto the caller's value for e.
                        edgeMeasures[e] = edgeMeasures[e] + contribution[e];
                    }
                }
            }
        }

        /// <summary>
        ///   <p>Calculates betweenness centrality measures for the nodes and edges of a given graph using Brandes'
        ///   algorithm.</p>
        /// </summary>
        /// <param name="graph">The graph for which the measures will be calculated.</param>
        /// <param name="nodeEdgeMeasures">The <see cref="zaldaNia.Utils.IMapper">map</see> where to store the calculated edge
        ///   measures.</param>
        /// <param name="directedMode">If set to true calculation will be performed on a directed basis.</param>
        internal static void NodeEdgeBetweenness(LayoutGraph graph, IMapper<LayoutGraphItem, double> nodeEdgeMeasures, bool directedMode)
        {
            // Returns at once on an edgeless graph, leaving nodeEdgeMeasures unchanged.
            if(graph.Edges.Count == 0)
            {
                return;
            }
            int numOfVertices = graph.Nodes.Count;
            // Temporaries that hold each sum so it can be checked before being stored.
            double tempResultNodes, tempResultEdges;

            IMapper<Node, double> dependency = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Hop distance, with -1 for nodes not reached yet.
            IMapper<Node, int> distances = W3.ArrayMappers.CreateNodeMapper<int>(new int[numOfVertices]);
            IMapper<Node, List<object>> preds = W3.ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numOfVertices]);
            // delta is a second running sum with the same recurrence as dependency. It feeds the
            // edge shares, while dependency feeds the node measures.
            IMapper<Node, double> delta = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Latest share of each edge from the current source.
            IMapper<Edge, double> contrib = W3.ArrayMappers.CreateEdgeMapper<double>(new double[graph.Edges.Count]);
            IMapper<Node, double> sigma = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);

            // One breadth-first search per source. Node and edge results add up in the same
            // mapper.
            foreach (Node s in graph.Nodes)
            {
                // Step 1: Initialize the data-structures
                List<Node> S = new List<Node>();
                // Clears every edge's share before this source.
                foreach (Edge e in graph.Edges)
                {
                    contrib[e] = 0;
                }
                // Resets per source; the source gets distance 0 and one path.
                foreach (Node v in graph.Nodes)
                {
                    preds[v] = new List<object>();
                    delta[v] = 0;
                    dependency[v] = 0;
                    if (v != s)
                    {
                        distances[v] = -1;
                        sigma[v] = 0;
                    }
                    else
                    {
                        distances[v] = 0;
                        sigma[v] = 1;
                    }
                }

                // Step 2: Find all shortest paths
                RingQueue<Node> Q = new RingQueue<Node>(numOfVertices);
                // The source starts the breadth-first search.
                Q.agx(s);

                while (!Q.Empty)
                {
                    Node v = Q.BgR();

                    S.Add(v);

                    for (Edge e = v.FirstOutEdge; e != null; e = e.Next)
                    {
                        Node tgt = e.Target;
                        // Crawling Graph:: Neighbors
                        // first time visited?
                        if (distances[tgt] < 0)
                        {
                            Q.agx(tgt);
                            // tgt is discovered one hop beyond v.
                            distances[tgt] = distances[v] + 1;
                        }
                        // Shortest path to v used to acces w ?
                        if (distances[tgt] == distances[v] + 1)
                        {
                            // Guards the path-count sum against overflow to infinity.
                            if (sigma[tgt] + sigma[v] > double.MaxValue)
                            {
                                throw new System.ArithmeticException(
                                    "Number of Paths between " + s + " and " + tgt + " overflows double");
                            }
                            sigma[tgt] = sigma[tgt] + sigma[v];
                            List<object> l = preds[tgt];
                            // The edge is stored so that Step 3 can credit both it and its far
                            // endpoint.
                            l.Add(e);
                            preds[tgt] = l;
                        }
                    }

                    // Undirected mode also walks incoming edges backwards.
                    if (!directedMode)
                    {
                        for (Edge e = v.FirstInEdge; e != null; e = e.NextLinked)
                        {
                            Node src = e.Source;
                            // Crawling Graph:: Neighbors
                            // first time visited?
                            if (distances[src] < 0)
                            {
                                Q.agx(src);
                                // src is discovered one hop beyond v through an incoming edge.
                                distances[src] = distances[v] + 1;
                            }
                            // Shortest path to v used to acces w ?
                            if (distances[src] == distances[v] + 1)
                            {
                                if (sigma[src] + sigma[v] > double.MaxValue)
                                {
                                    throw new System.ArithmeticException(
                                        "Number of Paths between " + s + " and " + src + " overflows double");
                                }
                                sigma[src] = sigma[src] + sigma[v];
                                List<object> l = preds[src];
                                // Opposite later recovers v from this incoming edge.
                                l.Add(e);
                                preds[src] = l;
                            }
                        }
                    }
                } // while(!Q.Empty)

                // Step 3: Accumulation
                while (S.Count != 0)
                {
                    // Takes the farthest node first, so dependency and delta for w are complete.
                    Node w = CollectionOps.RemoveLast(S);
                    IList<object> l = preds[w];
                    for (int p = l.Count - 1; p >= 0; p--)
                    {
                        Edge e = (Edge) l[p];
                        Node v = e.Opposite(w);
                        // Node recurrence, checked for infinity before it is stored.
                        tempResultNodes = dependency[v] + (sigma[v] * (1 + dependency[w]) / sigma[w]);
                        if (tempResultNodes == double.PositiveInfinity)
                        {
                            throw new System.ArithmeticException("Centrality index of " + v + " too high");
                        }
                        dependency[v] = tempResultNodes;
                        // Example s-a, s-c, a-b, c-b: for w = b, delta[a] = 1/2 * (0 + 1) = 0.5,
                        // and edge a-b gets 0.5.
                        delta[v] += sigma[v] / sigma[w] * (delta[w] + 1);
                        contrib[e] = sigma[v] / sigma[w] * (delta[w] + 1);
                        // The mapper is keyed by LayoutGraphItem, so the share of edge e is added
                        // under the edge's own key.
                        nodeEdgeMeasures[e] += contrib[e];
                    }
                    // The source gets no node credit for its own paths.
                    if (w != s)
                    {
                        // Adds w's node dependency under w's key in the same mapper.
                        tempResultEdges = nodeEdgeMeasures[w] + dependency[w];
                        if (tempResultEdges == double.PositiveInfinity)
                        {
                            throw new System.ArithmeticException("Centrality index of " + w + " too high");
                        }
                        nodeEdgeMeasures[w] = tempResultEdges;
                    }
                }
            }
        }

        /// <summary>
        ///   <p>Calculates betweenness centrality measures for the nodes and edges of a given graph using Brandes'
        ///   algorithm.</p>
        /// </summary>
        /// <param name="graph">The graph for which the measures will be calculated.</param>
        /// <param name="nodeEdgeMeasures">The <see cref="zaldaNia.Utils.IMapper">map</see> where to store the calculated edge
        ///   measures.</param>
        /// <param name="edgeWeight">The <see cref="zaldaNia.Utils.IMapper">map</see> that contains edge weights.</param>
        /// <param name="directedMode">If set to true calculation will be performed on a directed basis.</param>
        internal static void WeightedNodeEdgeBetweenness(LayoutGraph graph, IMapper<LayoutGraphItem, double> nodeEdgeMeasures, IMapper<Edge, double> edgeWeight, bool directedMode)
        {
            // Returns at once on an edgeless graph, leaving nodeEdgeMeasures unchanged.
            if(graph.Edges.Count == 0)
            {
                return;
            }
            int numOfVertices = graph.Nodes.Count;

            // Tie tolerance, as in WeightedEdgeBetweenness: distances within 0.01 are treated as
            // equal.
            double EPSILON = 0.01;
            // Temporaries reused across every loop below.
            double tempResultNodes, newDist, newAltDistance;
            IMapper<Node, double> dependency = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Settled distance, written when a node leaves the heap.
            IMapper<Node, double> distances = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            IMapper<Node, List<object>> preds = W3.ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numOfVertices]);
            // Second running sum for edge shares, following the same recurrence as dependency.
            IMapper<Node, double> delta = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Tentative distance used as the heap key; double.MaxValue means not reached yet.
            IMapper<Node, double> nodeWeights = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            // Marks settled nodes, which are never relaxed again.
            IMapper<Node, bool> _visited = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[numOfVertices]);
            IMapper<Node, double> sigma = W3.ArrayMappers.CreateNodeMapper<double>(new double[numOfVertices]);
            IMapper<Edge, double> contribution = W3.ArrayMappers.CreateEdgeMapper<double>(new double[graph.Edges.Count]);

            // Step 0: Prepare priority queue
            NodePriorityQueue heap = new NodePriorityQueue(graph);

            // One Dijkstra-style search per source, adding node and edge results over all sources.
            foreach (Node s in graph.Nodes)
            {
                // Step 1: Initialize the data-structures
                List<Node> S = new List<Node>();
                // Clears every edge's share before this source.
                foreach (Edge e in graph.Edges)
                {
                    contribution[e] = 0;
                }

                // Resets per source; the source is settled at distance 0 with one path.
                foreach (Node v in graph.Nodes)
                {
                    preds[v] = new List<object>();
                    delta[v] = 0;
                    dependency[v] = 0;
                    if (v != s)
                    {
                        sigma[v] = 0;
                        distances[v] = double.MaxValue;
                        nodeWeights[v] = double.MaxValue;
                        _visited[v] = false;
                    }
                    else
                    {
                        sigma[v] = 1;
                        distances[v] = 0;
                        _visited[v] = true;
                    }
                }

                // Empties the shared heap before seeding it for this source.
                heap.Clear();
                // Seeds the neighbours of s with their edge weights and records predecessor edges.
                for (Edge e = s.FirstOutEdge; e != null; e = e.Next)
                {
                    Node target = e.Target;

                    // Throws on an infinite raw weight.
                    if (double.IsPositiveInfinity(edgeWeight[e]))
                    {
                        throw new System.ArithmeticException(
                            "Edge weight between " + s + " and " + target + " overflows double");
                    }
                    double edgeW = getWeight(edgeWeight, e);
                    // Ties within EPSILON add the edge as another predecessor.
                    if (Math.Abs(edgeW - nodeWeights[target]) < EPSILON)
                    {
                        preds[target].Add(e);
                    }
                    else if (edgeW < nodeWeights[target])
                    {
                        // A lighter edge sets the tentative distance and becomes the only
                        // predecessor so far.
                        nodeWeights[target] = edgeW;
                        if (!heap.Contains(target))
                        {
                            heap.Add(target, nodeWeights[target]);
                        }
                        else
                        {
                            heap.DecreasePriority(target, nodeWeights[target]);
                        }
                        preds[target].Clear();
                        preds[target].Add(e);
                    }
                }
                // Undirected mode also seeds through incoming edges of s.
                if (!directedMode)
                {
                    for (Edge e = s.FirstInEdge; e != null; e = e.NextLinked)
                    {
                        Node source = e.Source;
                        double edgeW = getWeight(edgeWeight, e);
                        // A tie within EPSILON adds the incoming edge as another predecessor of
                        // source.
                        if (Math.Abs(edgeW - nodeWeights[source]) < EPSILON)
                        {
                            preds[source].Add(e);
                        }
                        else if (edgeW < nodeWeights[source])
                        {
                            // A lighter incoming edge sets the tentative distance and restarts the
                            // predecessor list with it.
                            nodeWeights[source] = edgeW;
                            if (!heap.Contains(source))
                            {
                                heap.Add(source, nodeWeights[source]);
                            }
                            else
                            {
                                heap.DecreasePriority(source, nodeWeights[source]);
                            }
                            preds[source].Clear();
                            preds[source].Add(e);
                        }
                    }
                }
                // s goes first in S so it is processed last in the accumulation.
                S.Add(s);
                while (!heap.Empty)
                {
                    // Removes the nearest unsettled node and fixes its distance.
                    Node v = heap.RemoveMin();
                    S.Add(v);

                    distances[v] = nodeWeights[v];
                    _visited[v] = true;

                    IList<object> l = preds[v];
                    for (int p = l.Count - 1; p >= 0; p--)
                    {
                        // Sums the path counts of the far endpoints of the predecessor edges, all
                        // of which are settled already.
                        sigma[v] = sigma[v] + sigma[((Edge) l[p]).Opposite(v)];
                    }

                    // Throws if the path count became infinite.
                    if (sigma[v] == double.PositiveInfinity)
                    {
                        throw new System.ArithmeticException(
                            "Number of Paths between " + s + " and " + v + " overflows double");
                    }
                    for (Edge e = v.FirstOutEdge; e != null; e = e.Next)
                    {
                        Node tgt = e.Target;
                        // Only unsettled neighbours can still improve.
                        if (!_visited[tgt])
                        {
                            // Path length to tgt through v, checked for overflow below.
                            newAltDistance = distances[v] + getWeight(edgeWeight, e);
                            newDist = nodeWeights[tgt];
                            if (newAltDistance == double.PositiveInfinity)
                            {
                                throw new System.ArithmeticException("Distance between " + s + " and " + v + " overflows double");
                            }
                            // Tie within EPSILON: e becomes another predecessor edge and the
                            // tentative distance stays.
                            if (Math.Abs(newAltDistance - newDist) < EPSILON)
                            {
                                List<object> lst = preds[tgt];
                                lst.Add(e);
                                preds[tgt] = lst;
                            }
                            else if (newAltDistance < newDist)
                            {
                                // Strictly shorter: update the heap and restart the predecessor
                                // list with e.
                                nodeWeights[tgt] = newAltDistance;
                                if (!heap.Contains(tgt))
                                {
                                    heap.Add(tgt, nodeWeights[tgt]);
                                }
                                else
                                {
                                    heap.DecreasePriority(tgt, nodeWeights[tgt]);
                                }
                                List<object> lst = preds[tgt];
                                lst.Clear();
                                lst.Add(e);
                                preds[tgt] = lst;
                            }
                        }
                    }
                    // The undirected pass relaxes through incoming edges under the same rules.
                    if (!directedMode)
                    {
                        for (Edge e = v.FirstInEdge; e != null; e = e.NextLinked)
                        {
                            Node src = e.Source;
                            if (!_visited[src])
                            {
                                // Path length to src through v and this incoming edge.
                                newAltDistance = distances[v] + getWeight(edgeWeight, e);
                                newDist = nodeWeights[src];

                                if (newAltDistance == double.PositiveInfinity)
                                {
                                    throw new System.ArithmeticException("Distance between " + s + " and " + v + " overflows double");
                                }
                                // Tie within EPSILON: the incoming edge becomes another
                                // predecessor of src.
                                if (Math.Abs(newAltDistance - newDist) < EPSILON)
                                {
                                    List<object> lst = preds[src];
                                    lst.Add(e);
                                    preds[src] = lst;
                                }
                                else if (newAltDistance < newDist)
                                {
                                    // Strictly shorter: src gets a new key and a fresh predecessor
                                    // list holding e.
                                    nodeWeights[src] = newAltDistance;
                                    if (!heap.Contains(src))
                                    {
                                        heap.Add(src, nodeWeights[src]);
                                    }
                                    else
                                    {
                                        heap.DecreasePriority(src, nodeWeights[src]);
                                    }
                                    List<object> lst = preds[src];
                                    lst.Clear();
                                    lst.Add(e);
                                    preds[src] = lst;
                                }
                            }
                        }
                    }
                } // while(!heap.Empty)

                // Step 3: Accumulation
                while (S.Count != 0)
                {
                    // Takes the farthest node first, so its sums already include every node beyond
                    // it.
                    Node w = CollectionOps.RemoveLast(S);
                    IList<object> l = preds[w];
                    for (int p = l.Count - 1; p >= 0; p--)
                    {
                        Edge e = (Edge) l[p];
                        Node v = e.Opposite(w);
                        // Node recurrence for the predecessor v, checked for infinity before it is
                        // stored.
                        tempResultNodes = dependency[v] + (sigma[v] * (1 + dependency[w]) / sigma[w]);
                        if (tempResultNodes == double.PositiveInfinity)
                        {
                            throw new System.ArithmeticException("Centrality index of " + v + " too high");
                        }
                        dependency[v] = tempResultNodes;
                        // delta[v] gets the same amount as dependency[v] above. The edge share on
                        // the next line reuses that product.
                        delta[v] += sigma[v] / sigma[w] * (delta[w] + 1);
                        contribution[e] = sigma[v] / sigma[w] * (delta[w] + 1);
                        // Adds the share of e under the edge's key in the shared mapper.
                        nodeEdgeMeasures[e] = nodeEdgeMeasures[e] + contribution[e];
                    }
                    if (w != s)
                    {
                        // Adds w's node dependency under w's key unless w is the source.
                        tempResultNodes = nodeEdgeMeasures[w] + dependency[w];
                        if (tempResultNodes == double.PositiveInfinity)
                        {
                            throw new System.ArithmeticException("Centrality index of " + w + " too high");
                        }
                        nodeEdgeMeasures[w] = tempResultNodes;
                    }
                }
            }
        }

        /// <summary>
        /// Throws on positive infinity or NaN; negative infinity and finite values pass. The
        /// element's string form goes into the message.
        /// </summary>
        private static void checkFinitenessOrThrow(double value, object element)
        {
            if(value == double.PositiveInfinity || double.IsNaN(value))
            {
                throw new System.ArithmeticException("Value of element '" + element + "' is too large.");
            }
        }
        
        /// <summary>
        /// Inserts n with priority newDist if it is not queued yet, or otherwise lowers its
        /// priority. Callers invoke it only after finding a strictly smaller distance.
        /// </summary>
        private static void updateHeap(NodePriorityQueue heap, Node n, double newDist)
        {
            if(heap.Contains(n))
            {
                heap.DecreasePriority(n, newDist);
            }
            else
            {
                heap.Add(n, newDist);
            }
        }
        
        /// <summary>
        /// Returns the mapped weight, but any weight below EPS becomes 1. For example 0, 0.00005
        /// and -3 all give 1, while 2.5 stays 2.5. NaN fails the comparison and is returned
        /// unchanged.
        /// </summary>
        private static double getWeight(IMapper<Edge, double> edgeWeight, Edge edge)
        {
            double weight = edgeWeight[edge];
            if (weight < EPS)
            {
                return 1;
            }
            return weight;
        }
    }
}
