/*
 * Groups nodes into communities by greedy modularity optimization in the Louvain manner.
 * RunClustering hides self-loops and folds parallel edges into one weighted edge.
 * ClusteringState.Run then alternates a local phase, which moves each node to the neighboring
 * community with the best gain, with AggregateGraph, which turns each non-empty community into one
 * node of a new graph. Per-level records keep each level's communities and edge weights, and
 * OriginalNodes carries the covered input nodes upward. Cluster writes ids from those records; a
 * stop duration and the abort controller can cut the search short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

#nullable enable

namespace W3 {
    internal sealed class LouvainModularityClustering {
        /// <summary>
        /// Time budget for Run in milliseconds, compared against the stopwatch that Run stores in
        /// timer.
        /// </summary>
        private double stopDurationMillis;
        private LayoutStopwatch timer;

        internal static readonly NodeDataKey<NodeAggregationInfo> NodeAggregationInfoKey = bXdP.CXdi;

        /// <summary>
        /// A community of the current level. Nodes holds its members in the working graph, and
        /// OriginalNodes holds the input-graph nodes they stand for. InternalWeight and TotalWeight
        /// are the inside weight and the summed member degrees used in the modularity terms.
        /// ConnectionWeight and Visited are scratch fields that GetNeighborCommunities sets for the
        /// node being moved.
        /// </summary>
        internal sealed class Community {
            internal YList<Node> Nodes;
            internal double InternalWeight;
            internal double TotalWeight;
            internal YList<Node> OriginalNodes;
            internal double ConnectionWeight;
            internal bool Visited;

            internal Community() {
                Nodes = new YList<Node>();
                OriginalNodes = new YList<Node>();
                InternalWeight = 0.0;
                ConnectionWeight = 0.0;
            }

            public void Add(Node node) {
                Nodes.Add(node);
            }

            public void Remove(Node node) {
                Nodes.Remove(node);
            }
        }

        /// <summary>
        /// Holds the working graph of the current level and all per-level records. level counts
        /// aggregations, and nodeCommunities, nodeDegrees and selfLoopWeights are indexed by node
        /// index of the working graph and rebuilt whenever Initialize runs on a new graph.
        /// </summary>
        private sealed class ClusteringState {
            private LayoutGraph graph;
            private Community[]? nodeCommunities;
            private double[] edgeWeights;
            private double[] nodeDegrees;
            private double[] selfLoopWeights;
            private double totalEdgeWeight;
            internal readonly List<Community> Communities;
            private int level;
            /// <summary>
            /// Records keyed by level: the edge weights, the community list and a snapshot of the
            /// node-to-community array of each graph in the chain, with level 0 being the input
            /// graph.
            /// </summary>
            private readonly Dictionary<int, double[]> edgeWeightsByLevel;
            private readonly Dictionary<int, IList<Community>?> communitiesByLevel;
            private readonly Dictionary<int, Community?[]?> nodeCommunitiesByLevel;
            /// <summary>
            /// Maps each aggregate node to the previous-level communities whose members were merged
            /// into it; InitializeCommunities reads it to carry OriginalNodes upward.
            /// </summary>
            private readonly Myk<object, IList<Community>?> previousCommunities;

            /// <summary>
            /// Set only by ComputeModularity at the end of Run, so it stays 0 when Run is never
            /// called.
            /// </summary>
            internal double Modularity;
            private readonly LouvainModularityClustering owner;

            internal ClusteringState(LouvainModularityClustering owner, LayoutGraph graph, IMapper<Edge, double> edgeWeight) {
                this.owner = owner;

                this.graph = graph;
                Communities = new List<Community>();
                edgeWeightsByLevel = new Dictionary<int, double[]>();
                communitiesByLevel = new Dictionary<int, IList<Community>?>();
                nodeCommunitiesByLevel = new Dictionary<int, Community?[]?>();
                level = 0;
                previousCommunities = new Myk<object, IList<Community>?>();

                Modularity = 0.0;
                Initialize(edgeWeight);
            }

            /// <summary>
            /// Order matters: degrees need the edge weights, and community weights need both the
            /// edge weights and the singleton communities.
            /// </summary>
            private void Initialize(IMapper<Edge, double> weights) {
                InitializeEdgeWeights(weights);
                InitializeCommunities();
                InitializeCommunityWeights();
            }

            /// <summary>
            /// Sums the weights of all incident edges into the node's degree. A self-loop appears
            /// among both out- and in-edges, so it counts once, from the out side, at full weight,
            /// and half of it goes to selfLoopWeights. For example, a self-loop of 4 plus another
            /// edge of 1 gives degree 5 and self-loop weight 2.
            /// </summary>
            private void ComputeNodeDegree(Node node) {
                double degree = 0.0;
                double selfLoopWeight = 0.0;

                foreach (Edge edge in node.OutEdges) {
                    double weight = edgeWeights[edge.Index];
                    degree += weight;
                    if (edge.SelfLoop) {
                        selfLoopWeight += weight * 0.5;
                    }
                }

                foreach (Edge edge in node.InEdges) {
                    if (!edge.SelfLoop) {
                        double weight = edgeWeights[edge.Index];
                        degree += weight;
                    }
                }

                nodeDegrees[node.Index] = degree;
                selfLoopWeights[node.Index] = selfLoopWeight;
            }

            /// <summary>
            /// Collapses each non-empty community into one node of a fresh structure graph and
            /// re-initializes the state on it, one level up.
            /// </summary>
            private void AggregateGraph() {
                level++;
                // Initialize below overwrites this entry, at the same level, with a copy of the
                // new graph's singleton communities.
                communitiesByLevel[level] = Communities;

                Myk<Node, Node> aggregateNodes = new Myk<Node, Node>();
                LayoutGraph aggregateGraph = LayoutGraph.CreateStructureGraph();
                double[] previousEdgeWeights = edgeWeightsByLevel[level - 1];
                IMapper<Edge, double> aggregateEdgeWeights = aggregateGraph.CreateEdgeDataMap<double>();
                Community?[]? previousNodeCommunities = nodeCommunitiesByLevel[level - 1];
                int count = 0;

                foreach (Community community in Communities) {
                    if (community.Nodes.Count > 0) {
                        count++;
                    }
                }

                // Indexed by aggregate node for now, so each aggregate node maps to the community
                // it replaces; InitializeCommunities rebuilds the array.
                nodeCommunities = new Community[count];
                foreach (Community community in Communities) {
                    if (community.Nodes.Count > 0) {
                        Node aggregateNode = aggregateGraph.CreateNode();
                        nodeCommunities[aggregateNode.Index] = community;
                        List<Community?> merged = new List<Community?>();
                        foreach (Node node in community.Nodes) {
                            if (previousNodeCommunities != null) {
                                // The snapshot taken when this level began gives each member's
                                // starting singleton community, whose OriginalNodes the aggregate
                                // node inherits.
                                merged.Add(previousNodeCommunities[node.Index]);
                            }

                            aggregateNodes[node] = aggregateNode;
                        }

                        previousCommunities[aggregateNode] = merged;
                    }
                }

                foreach (Edge edge in graph.Edges) {
                    Node source = aggregateNodes[edge.Source];
                    Node target = aggregateNodes[edge.Target];
                    // Looking in both directions keeps one aggregate edge per pair of communities,
                    // whatever the orientation of the edges it merges.
                    Edge? aggregateEdge = FindEdge(source, target);
                    if (aggregateEdge == null) {
                        aggregateEdge = aggregateGraph.CreateEdge(source, target);
                    }

                    double weight = previousEdgeWeights[edge.Index];
                    // An edge between two members becomes part of a self-loop and is doubled,
                    // because self-loops count at half in totalEdgeWeight and selfLoopWeights. An
                    // inner edge of 3 becomes a loop of 6, which adds 3 to the total, 6 to the
                    // degree and 3 to the self-loop weight.
                    if (source.Equals(target) && !edge.SelfLoop) {
                        weight *= 2.0;
                    }

                    aggregateEdgeWeights[aggregateEdge] += weight;
                }

                // The aggregate graph becomes the working graph, and all per-node arrays are
                // rebuilt for it.
                graph = aggregateGraph;
                Initialize(aggregateEdgeWeights);
            }

            private Edge? FindEdge(Node source, Node target) {
                Edge? edge = source.GetEdgeTo(target);
                if (edge != null) {
                    return edge;
                } else {
                    return target.GetEdgeTo(source);
                }
            }

            /// <summary>
            /// totalEdgeWeight is the total weight m with self-loops halved, while edgeWeights
            /// keeps their full weight for the degree sums.
            /// </summary>
            private void InitializeEdgeWeights(IMapper<Edge, double> weights) {
                totalEdgeWeight = 0.0;
                edgeWeights = new double[graph.Edges.Count];

                foreach (Edge edge in graph.Edges) {
                    double weight = weights[edge];
                    edgeWeights[edge.Index] = weight;
                    if (edge.SelfLoop) {
                        weight *= 0.5;
                    }

                    totalEdgeWeight += weight;
                }

                edgeWeightsByLevel[level] = edgeWeights;
            }

            /// <summary>
            /// Puts every node of the working graph into its own community and computes its degree.
            /// At level 0 a node covers only itself; above that, it covers the OriginalNodes of all
            /// previous-level communities merged into it.
            /// </summary>
            private void InitializeCommunities() {
                Communities.Clear();
                int nodeCount = graph.Nodes.Count;
                nodeDegrees = new double[nodeCount];
                selfLoopWeights = new double[nodeCount];
                nodeCommunities = new Community[nodeCount];

                foreach (Node node in graph.Nodes) {
                    Community community = new Community();
                    community.Add(node);
                    nodeCommunities[node.Index] = community;
                    Communities.Add(community);

                    if (level == 0) {
                        community.OriginalNodes.Add(node);
                    } else {
                        foreach (Community previous in previousCommunities[node]) {
                            community.OriginalNodes.AddAll(previous.OriginalNodes);
                        }
                    }

                    ComputeNodeDegree(node);
                }

                // Cloned so the snapshot keeps this level's starting assignment while Run keeps
                // changing nodeCommunities.
                nodeCommunitiesByLevel[level] = (Community[])nodeCommunities.Clone();
                communitiesByLevel[level] = new List<Community>(Communities);
            }

            /// <summary>
            /// Sums, over non-empty communities, the internal weight divided by m minus the square
            /// of the total weight divided by 2m. When m is zero nothing is added, so the result
            /// stays 0.
            /// </summary>
            private void ComputeModularity() {
                double modularity = 0.0;
                foreach (Community community in Communities) {
                    if (totalEdgeWeight > 0.0 && community.Nodes.Count > 0) {
                        modularity += community.InternalWeight / totalEdgeWeight - System.Math.Pow(community.TotalWeight / (2.0 * totalEdgeWeight), 2.0);
                    }
                }
                Modularity = modularity;
            }

            /// <summary>
            /// Sweeps the nodes, each time removing a node from its community and reinserting it
            /// into the adjacent community with the highest gain, and repeats until a sweep moves
            /// no node.
            /// </summary>
            internal void Run() {
                owner.timer = new LayoutStopwatch();
                LayoutAbortController abortController = graph.Context.LayoutAbortController;
                bool improved = true;
                while (improved) {
                    improved = false;
                    bool moved = true;

                    while (moved) {
                        moved = false;
                        foreach (Node node in graph.Nodes) {
                            Community current = nodeCommunities[node.Index];
                            // Reset because GetNeighborCommunities touches only communities across
                            // an edge; if no neighbor shares the node's community, RemoveNode must
                            // subtract zero link weight.
                            current.ConnectionWeight = 0.0;

                            Community[] neighbors = GetNeighborCommunities(node);
                            // At this point the community's ConnectionWeight is the node's link
                            // weight to its other members, so InternalWeight is left with the node
                            // taken out.
                            RemoveNode(node, current, current.ConnectionWeight);

                            // best starts at the old community with gain 0, so the node moves only
                            // for a strictly positive gain, and among equal gains the first one
                            // found wins.
                            double bestGain = 0.0;
                            Community best = current;

                            for (int m = 0; m < neighbors.Length; m++) {
                                Community neighbor = neighbors[m];
                                // The array is sized by edge count but filled only with distinct
                                // communities, so the first null ends the list.
                                if (neighbor == null) {
                                    break;
                                }

                                double connection = neighbor.ConnectionWeight;
                                double degree = nodeDegrees[node.Index];

                                double gain;
                                if (neighbor == current) {
                                    // The current community's total weight already has the
                                    // node's own degree taken out.
                                    gain = connection - degree * neighbor.TotalWeight / (totalEdgeWeight * 2.0);
                                } else {
                                    gain = connection - neighbor.TotalWeight * degree / (totalEdgeWeight * 2.0);
                                }

                                if (gain > bestGain) {
                                    bestGain = gain;
                                    best = neighbor;
                                }
                            }

                            // Reinserting with the ConnectionWeight that RemoveNode used restores
                            // the old community's weights when the node stays.
                            double weight = best.ConnectionWeight;
                            InsertNode(node, best, weight);
                            if (best != current) {
                                moved = true;
                            }

                            // The time and abort checks end the sweep after the current node,
                            // which has already been reinserted.
                            if (owner.timer.ElapsedMilliseconds() > owner.stopDurationMillis) {
                                break;
                            }

                            if (abortController.Check()) {
                                break;
                            }
                        }

                        // improved stays set once any sweep of this round has moved a node, and
                        // while it is set the graph is aggregated before the next sweep.
                        improved = moved | improved;
                        if (owner.timer.ElapsedMilliseconds() > owner.stopDurationMillis || abortController.Check()) {
                            break;
                        }

                        if (improved) {
                            AggregateGraph();
                        }
                    }
                }

                ComputeModularity();
            }

            /// <summary>
            /// Collects the distinct communities adjacent to the node, with ConnectionWeight
            /// holding the summed weight of the edges into each. The first pass clears the scratch
            /// fields left from earlier nodes, and the second pass accumulates. For example, edges
            /// of weight 1 and 2 into A and 3 into B give [A, B, null], with A at 3 and B at 3.
            /// </summary>
            private Community[] GetNeighborCommunities(Node node) {
                int count = 0;
                foreach (Edge edge in node.Edges) {
                    if (!edge.SelfLoop) {
                        Community community = nodeCommunities[edge.Opposite(node).Index];
                        community.ConnectionWeight = 0.0;
                        community.Visited = false;
                        count++;
                    }
                }

                int index = 0;
                Community[] neighbors = new Community[count];

                foreach (Edge edge in node.Edges) {
                    if (!edge.SelfLoop) {
                        Community community = nodeCommunities[edge.Opposite(node).Index];
                        community.ConnectionWeight += edgeWeights[edge.Index];
                        if (!community.Visited) {
                            neighbors[index++] = community;
                            community.Visited = true;
                        }
                    }
                }
                return neighbors;
            }

            /// <summary>
            /// Adds the node's degree to TotalWeight and its link weight plus its self-loop share
            /// to InternalWeight; RemoveNode subtracts the same amounts.
            /// </summary>
            private void InsertNode(Node node, Community community, double connectionWeight) {
                nodeCommunities![node.Index] = community;
                community.TotalWeight += nodeDegrees[node.Index];
                community.InternalWeight = community.InternalWeight + connectionWeight + selfLoopWeights[node.Index];
                community.Add(node);
            }

            private void RemoveNode(Node node, Community community, double connectionWeight) {
                community.TotalWeight -= nodeDegrees[node.Index];
                community.InternalWeight = community.InternalWeight - connectionWeight - selfLoopWeights[node.Index];
                nodeCommunities![node.Index] = null;
                community.Remove(node);
            }

            /// <summary>
            /// Runs while every community is a singleton, so source and target coincide only on a
            /// self-loop, which adds its full weight to TotalWeight and half of it to
            /// InternalWeight. Any other edge adds its weight to both endpoints' TotalWeight, which
            /// matches their degrees.
            /// </summary>
            private void InitializeCommunityWeights() {
                foreach (Edge edge in graph.Edges) {
                    double weight = edgeWeights[edge.Index];
                    Community source = nodeCommunities![edge.Source.Index];
                    Community target = nodeCommunities[edge.Target.Index];
                    if (source == target) {
                        source.InternalWeight += weight / 2.0;
                    } else {
                        target.TotalWeight += weight;
                    }
                    source.TotalWeight += weight;
                }
            }

            /// <summary>
            /// Gives consecutive ids to the communities recorded for the level before the current
            /// one, writing each id to all OriginalNodes of its community, and returns the number
            /// of ids used. With no such record, as when no aggregation happened, each node of the
            /// working graph gets its own id.
            /// </summary>
            internal int AssignClusterIds(IMapper<Node, int>? clusterIds) {
                IList<Community>? communities = null;
                communitiesByLevel.TryGetValue(level - 1, out communities);
                int clusterId = 0;
                if (communities != null) {
                    foreach (Community community in communities) {
                        foreach (Node node in community.OriginalNodes) {
                            clusterIds![node] = clusterId;
                        }
                        clusterId++;
                    }
                } else {
                    foreach (Node node in graph.Nodes) {
                        clusterIds![node] = clusterId;
                        clusterId++;
                    }
                }
                return clusterId;
            }

            /// <summary>
            /// Gives each input node a leaf NodeAggregationInfo, then, for levels 1 through
            /// level-1, creates one aggregation per community and links it above the entry each of
            /// its original nodes currently points to. A parent is set only on entries that have
            /// none yet, and current then moves up to the new aggregation.
            /// </summary>
            internal void BuildAggregationHierarchy(LayoutGraph layoutGraph, IMapper<Node, NodeAggregationInfo> result) {
                IMapper<Node, NodeAggregationInfo> current = layoutGraph.CreateNodeDataMap<NodeAggregationInfo>();
                foreach (Node node in layoutGraph.Nodes) {
                    NodeAggregationInfo info = new NodeAggregationInfo(null);
                    result[node] = info;
                    current[node] = info;
                }

                int maxSize = 0;
                for (int i = 1; i < level; i++) {
                    IList<Community>? communities = communitiesByLevel[i];
                    if (communities != null) {
                        foreach (Community community in communities) {
                            maxSize = System.Math.Max(maxSize, community.OriginalNodes.Count);
                            NodeAggregationInfo aggregation = new NodeAggregationInfo(null, true);
                            foreach (Node node in community.OriginalNodes) {
                                NodeAggregationInfo child = current[node];
                                if (child.ParentNodeAggregation == null) {
                                    child.SetParentNodeAggregation(aggregation);
                                }
                                current[node] = aggregation;
                            }
                        }
                    }
                }

                // A common root is added only when no single community already spans all the input
                // nodes.
                if (maxSize < layoutGraph.Nodes.Count) {
                    NodeAggregationInfo root = new NodeAggregationInfo(null, true);
                    foreach (Node node in layoutGraph.Nodes) {
                        NodeAggregationInfo info = current[node];
                        if (info.ParentNodeAggregation == null) {
                            info.SetParentNodeAggregation(root);
                        }
                    }
                }

                layoutGraph.DisposeDataMap<NodeAggregationInfo>(current);
            }
        }

        /// <summary>
        /// Defaulting to the maximum TimeSpan leaves Run without a practical time limit.
        /// </summary>
        public LouvainModularityClustering() {
            stopDurationMillis = TimeSpan.MaxValue.TotalMilliseconds;
        }

        public TimeSpan StopDuration {
            get {
                return TimeSpan.FromMilliseconds(stopDurationMillis);
            }
            // Negative durations are rejected; zero is accepted.
            set {
                if (value.Ticks < 0L) {
                    throw new ArgumentException("Negative stop duration: " + value.ToString());
                } else {
                    stopDurationMillis = value.TotalMilliseconds;
                }
            }
        }

        /// <summary>
        /// Runs a full clustering only to report its modularity; when clusterIds is given, every
        /// node in it is set to -1 and not filled in.
        /// </summary>
        internal double GetModularity(LayoutGraph graph, IMapper<Node, int>? clusterIds, IMapper<Edge, double> edgeWeight) {
            ClusteringState state = RunClustering(graph, edgeWeight, clusterIds);
            return state.Modularity;
        }

        /// <summary>
        /// The aggregation hierarchy is built before the ids are written, and the return value is
        /// the number of ids handed out.
        /// </summary>
        public int Cluster(LayoutGraph graph, IMapper<Node, int> clusterIds, IMapper<Edge, double> edgeWeight, IMapper<Node, NodeAggregationInfo>? aggregationInfo) {
            ClusteringState state = RunClustering(graph, edgeWeight, clusterIds);
            if (aggregationInfo != null) {
                state.BuildAggregationHierarchy(graph, aggregationInfo);
            }
            return state.AssignClusterIds(clusterIds);
        }

        /// <summary>
        /// Buckets the nodes by cluster id. Every id must lie in [0, count), and ids with no node
        /// leave a null slot.
        /// </summary>
        internal static YList<Node> [] GetClusters(LayoutGraph graph, IMapper<Node, int> clusterIds, int count) {
            YList<Node> [] clusters = new YList<Node> [count];
            foreach (Node node in graph.Nodes) {
                int id = clusterIds[node];
                if (clusters[id] == null) {
                    clusters[id] = new YList<Node>();
                }

                clusters[id].Add(node);
            }

            return clusters;
        }

        private ClusteringState RunClustering(LayoutGraph graph, IMapper<Edge, double> edgeWeight, IMapper<Node, int>? clusterIds) {
            LayoutGraphHider hider = new LayoutGraphHider(graph);
            // Self-loops stay hidden for the whole run, and UnhideAll restores them afterwards.
            hider.HideEdges(graph.Edges.Where(edge => edge.SelfLoop));

            ClusteringState state;
            // With no edges left there is nothing to optimize: Run is skipped, Modularity stays 0
            // and each node gets its own cluster.
            if (graph.Edges.Count == 0) {
                state = new ClusteringState(this, graph, edgeWeight);
                AddSingletonCommunities(graph, state);
                hider.UnhideAll();
            } else {
                IMapper<Edge, double> weights = graph.CreateEdgeDataMap<double>();
                // Where the map returns a list for an edge, the weights of the listed parallels
                // are added to that edge and the parallels are hidden, so the state sees one
                // weighted edge per node pair.
                IMapper<Edge, YList<Edge>> parallelEdges = ParallelEdges.GetParallelEdgeMap(graph, true);

                foreach (Edge edge in graph.Edges) {
                    if (parallelEdges != null) {
                        if (parallelEdges[edge] != null) {
                            // Without a mapper, or with a zero weight on this edge, the edge and
                            // each parallel count 1, so three parallel edges weigh 3; otherwise
                            // the edge's own weight plus each parallel's mapped weight is used.
                            weights[edge] = edgeWeight != null && edgeWeight[edge] != 0.0 ? edgeWeight[edge] : 1.0;
                            foreach (Edge parallel in parallelEdges[edge]) {
                                if (edgeWeight != null && edgeWeight[edge] != 0.0) {
                                    double weight = edgeWeight[parallel];
                                    weights[edge] += weight;
                                } else {
                                    weights[edge] += 1.0;
                                }

                                hider.Hide(parallel);
                            }

                            continue;
                        }
                    }
                    // Edges without parallels keep their mapped weight, or 1 without a mapper.
                    weights[edge] = edgeWeight != null ? edgeWeight[edge] : 1.0;
                }

                state = new ClusteringState(this, graph, weights);
                state.Run();
                hider.UnhideAll();
                // Cluster later overwrites these -1 values through AssignClusterIds.
                if (clusterIds != null) {
                    foreach (Node node in graph.Nodes) {
                        clusterIds[node] = -1;
                    }
                }

                // The state copied the weights into its own arrays, so the temporary map can be
                // disposed.
                graph.DisposeDataMap<double>(weights);
            }
            return state;
        }

        /// <summary>
        /// Appends one single-node community per node to the state's community list, for the
        /// edgeless case where Run is skipped.
        /// </summary>
        private static void AddSingletonCommunities(LayoutGraph graph, ClusteringState state) {
            foreach (Node node in graph.Nodes) {
                Community community = new Community();
                community.Add(node);
                state.Communities.Add(community);
            }
        }
    }
}
