using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Utility class providing certain clustering algorithms.
    /// </summary>
    internal static class ClusteringAlgorithms
    {
        /// <summary>
        /// Groups the nodes of the given graph into clusters on a working copy of the graph,
        /// optionally taking the given edge costs into account.
        /// </summary>
        /// <param name="graph">the input graph</param>
        /// <param name="resultClusters">the mapping that is used to store the cluster index for each node</param>
        /// <param name="directed">whether the edges are considered to be directed</param>
        /// <param name="minGroupCount">the minimum number of clusters</param>
        /// <param name="maxGroupCount">the maximum number of clusters</param>
        /// <param name="edgeCosts">OPTIONAL the costs of the edges</param>
        /// <returns>the number of clusters</returns>
        /// <exception cref="ArgumentException">if the group counts are not valid</exception>
        public static int EdgeBetweennessClustering([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> resultClusters, bool directed, int minGroupCount, int maxGroupCount, [CanBeNull] IMapper<Edge, double> edgeCosts)
        {
            // An empty graph returns 0 before the count checks run, so invalid group counts on an
            // empty graph never raise an exception.
            if (graph.IsEmpty)
            {
                return 0;
            }
            if (minGroupCount > maxGroupCount)
            {
                throw new ArgumentException("minGroupCount (" + minGroupCount + ") must not be greater than maxGroupCount (" + maxGroupCount + ")");
            }
            if (minGroupCount > graph.Nodes.Count)
            {
                throw new ArgumentException("minGroupCount (" + minGroupCount + ") must not be greater than graph.N() (" + graph.Nodes.Count + ")");
            }
            if (maxGroupCount <= 0)
            {
                throw new ArgumentException("maxGroupCount (" + maxGroupCount + ") must be greater than 0");
            }

            // The algorithm runs on a copy so that the caller's graph stays unchanged. Only the
            // cluster ids are written back at the end.
            StructureGraphCopy copier = new StructureGraphCopy(graph);
            LayoutGraph workingGraph = copier.GetGraph();
            // The copy shares the caller's abort controller, so cancelling the layout also stops
            // the clustering.
            workingGraph.Context.LayoutAbortController = graph.Context.LayoutAbortController;

            // copy the edge costs to the working graph
            IMapper<Edge, double> workingCosts = null;
            // Without edge costs, null is passed on and the algorithm works without costs.
            if (edgeCosts != null)
            {
                workingCosts = workingGraph.CreateEdgeDataMap<double>();
                copier.CopyDataFromOriginal<Edge, double>(workingGraph.Edges, edgeCosts, workingCosts);
            }

            IMapper<Node, int> clusterIds = workingGraph.CreateNodeDataMap<int>();
            // The working ids start from the caller's current values, so existing entries in
            // resultClusters act as initial cluster ids.
            copier.CopyDataFromOriginal<Node, int>(workingGraph.Nodes, resultClusters, clusterIds);

            EdgeBetweennessClustering algorithm = new EdgeBetweennessClustering();
            int result = algorithm.Cluster(workingGraph, clusterIds, minGroupCount, maxGroupCount, directed, workingCosts);

            // copy the mapping back to the original graph
            copier.CopyDataFromCopy<Node, int>(graph.Nodes, clusterIds, resultClusters);
            return result;
        }

        /// <summary>
        /// Groups the nodes of the given graph into clusters on a working copy of the graph
        /// that contains no self-loops.
        /// </summary>
        /// <param name="graph">the input graph</param>
        /// <param name="resultClusters">the mapping that is used to store the cluster index for each node</param>
        /// <param name="threshold">a value between 0 and 1; other values are replaced by 0.5</param>
        /// <param name="minGroupCount">the minimum number of clusters</param>
        /// <param name="maxGroupCount">the maximum number of clusters</param>
        /// <param name="separateInitialClusters">
        /// whether edges between nodes with different initial cluster indices are ignored
        /// </param>
        /// <returns>the number of clusters</returns>
        /// <exception cref="ArgumentException">if the group counts are not valid</exception>
        public static int ThresholdClustering([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> resultClusters, double threshold, int minGroupCount, int maxGroupCount, bool separateInitialClusters)
        {
            // An empty graph returns 0 before the count checks run, so invalid group counts on an
            // empty graph never raise an exception.
            if (graph.IsEmpty)
            {
                return 0;
            }
            if (minGroupCount > maxGroupCount)
            {
                throw new ArgumentException("minGroupCount (" + minGroupCount + ") must not be greater than maxGroupCount (" + maxGroupCount + ")");
            }
            if (minGroupCount > graph.Nodes.Count)
            {
                throw new ArgumentException("minGroupCount (" + minGroupCount + ") must not be greater than graph.N() (" + graph.Nodes.Count + ")");
            }
            if (maxGroupCount <= 0)
            {
                throw new ArgumentException("maxGroupCount (" + maxGroupCount + ") must be greater than 0");
            }

            StructureGraphCopy copier = new StructureGraphCopy(graph);
            LayoutGraph workingGraph = copier.GetGraph();
            workingGraph.Context.LayoutAbortController = graph.Context.LayoutAbortController;

            IMapper<Node, int> clusterIds = workingGraph.CreateNodeDataMap<int>();
            // The initial ids must be copied before the edge filter below, because that filter
            // compares them.
            copier.CopyDataFromOriginal<Node, int>(workingGraph.Nodes, resultClusters, clusterIds);

            LayoutGraphHider hider = new LayoutGraphHider(workingGraph);
            // Self-loops are hidden only on the working copy. They join a node to itself, so they
            // cannot link two clusters.
            hider.HideEdges(from edge in workingGraph.Edges where edge.SelfLoop select edge);
            hider.HideMultiEdges();
            // Edges whose end nodes start in different clusters are hidden, so those clusters can
            // never be joined through them.
            if (separateInitialClusters)
            {
                foreach (Edge edge in workingGraph.Edges)
                {
                    if (clusterIds[edge.Source] != clusterIds[edge.Target])
                    {
                        hider.Hide(edge);
                    }
                }
            }

            DivisiveEdgeClustering algorithm = new DivisiveEdgeClustering();
            // A threshold outside [0, 1] falls back to 0.5. For example, 1.2 or -0.1 both become
            // 0.5.
            algorithm.ConfigureForRatio(threshold < 0d || threshold > 1d ? 0.5 : threshold);
            algorithm.SetMinClusterCount(minGroupCount);
            algorithm.SetMaxClusterCount(maxGroupCount);
            int result = algorithm.Cluster(workingGraph, clusterIds);

            // copy the mapping back to the original graph
            copier.CopyDataFromCopy<Node, int>(graph.Nodes, clusterIds, resultClusters);
            return result;
        }

        /// <summary>
        /// Computes clusters that correspond to the biconnected components of the given graph.
        /// </summary>
        /// <remarks>
        /// Nodes that belong to no biconnected component with more than one edge get a cluster of their own.
        /// </remarks>
        /// <param name="graph">the input graph</param>
        /// <param name="resultClusters">
        /// the mapping that is used to store the cluster index for each graph node
        /// </param>
        /// <returns>the number of found clusters</returns>
        public static int BiconnectedComponentClustering([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> resultClusters)
        {
            // When this check passes, the whole graph is handled in one pass. Otherwise each
            // connected component is handled on its own below.
            if (GraphConnectivity.IsConnected(graph))
            {
                return AssignBiconnectedComponents(graph, resultClusters);
            }
            StructureGraphCopy copier = new StructureGraphCopy(graph);
            LayoutGraph workingGraph = copier.GetGraph();

            IMapper<Node, int> nodeComponentsMapper = workingGraph.CreateNodeDataMap<int>();
            IMapper<Node, int> connectedComponentsMapper = workingGraph.CreateNodeDataMap<int>();
            // Each node gets the index of its connected component. The partition below then
            // exposes one component at a time.
            int componentCount = W3.GraphConnectivity.FindConnectedComponents(workingGraph, connectedComponentsMapper).Length;
            PartitionNodeHider<int> partition = new PartitionNodeHider<int>(workingGraph, connectedComponentsMapper);
            partition.SXN8();
            int result = 0;
            int currentComp = 0;
            // handle each connected component separately
            for (int j = 0; j < componentCount; j++)
            {
                // Only component j is visible at this point, so the call below numbers its
                // clusters from 0.
                partition.GXNM(j);
                int returnComp = AssignBiconnectedComponents(workingGraph, nodeComponentsMapper);
                // A component without any biconnected component still counts as one cluster. An
                // isolated node is an example.
                if (returnComp == 0)
                {
                    returnComp = 1;
                }
                result = result + returnComp;
                foreach (Node node in workingGraph.Nodes)
                {
                    // This shifts the local ids past the clusters of earlier components, keeping
                    // ids unique across the graph. For example, if component 0 yields 3 clusters,
                    // the ids of component 1 start at 3.
                    nodeComponentsMapper[node] += currentComp;
                }
                currentComp = result;
            }
            // The partition must be restored before the ids are copied back, so that every node of
            // the working graph is visible again.
            partition.YXNP();
            copier.CopyDataFromCopy<Node, int>(graph.Nodes, nodeComponentsMapper, resultClusters);
            return result;
        }

        /// <returns>
        /// the number of components found
        /// </returns>
        private static int AssignBiconnectedComponents(LayoutGraph graph,
                               IMapper<Node, int> resultClusters)
        {
            IMapper<Node, object> component = W3.ArrayMappers.CreateNodeMapper<object>(new object[graph.Nodes.Count]);
            IMapper<Node, bool> visitMap = W3.ArrayMappers.CreateNodeMapper<bool>(new bool[graph.Nodes.Count]);
            IMapper<Edge, int> edgeState = W3.ArrayMappers.CreateEdgeMapper<int>(new int[graph.Edges.Count]);

            // The edge state map receives the component index of each edge. It is used next to
            // group the edges per component.
            int componentsCount = W3.GraphConnectivity.FindBiconnectedComponents(
                      graph, edgeState, visitMap).Length;

            // Without any component, no node is written and the caller sees 0 clusters.
            if (componentsCount < 1)
            {
                return 0;
            }

            // mark the end nodes of the edges of each component as belonging to the same component,
            // larger components are handled last
            YList<Edge>[] componentEdgeLists = W3.GraphConnectivity.GroupEdgesByComponent(graph, edgeState, componentsCount);
            // Lists are sorted by size, smallest first. A node shared by several components is
            // overwritten by each of them, so it ends up in the largest one.
            ArrayOps.StableSort<YList<Edge>>(componentEdgeLists, (list1, list2) => list1.Count - list2.Count);

            foreach (YList<Edge> list in componentEdgeLists)
            {
                // Components with a single edge are skipped. Their end nodes keep a cluster of
                // their own unless a larger component claims them.
                if (list.Count > 1)
                {
                    foreach (Edge edge in list)
                    {
                        // The first edge of the list identifies the whole component. Any object
                        // common to all its edges would serve.
                        object componentRootNodeId = list.First;
                        component[edge.Source] = componentRootNodeId;
                        component[edge.Target] = componentRootNodeId;
                    }
                }
            }

            // nodes belonging to same component have the same component
            IDictionary<object, int?> result = new Myk<object, int?>();
            int componentIndex = 0;
            foreach (Node node in graph.Nodes)
            {
                object componentRootNodeId = component[node];
                // Nodes without a component always get a fresh id. For nodes with a component, an
                // unseen component yields null here and is given the next id below.
                int? id = componentRootNodeId == null
                    ? (int?)componentIndex++
                    : result[componentRootNodeId];

                if (id == null)
                {
                    id = componentIndex++;
                    result[componentRootNodeId] = id;
                }

                resultClusters[node] = id.Value;
            }

            // Ids are dense from 0, so the running counter equals the number of clusters.
            return componentIndex;
        }

        /// <summary>
        /// Computes clusters by propagating labels through the graph.
        /// </summary>
        /// <param name="graph">the input graph</param>
        /// <param name="finalLabel">the mapping that is used to store the resulting label for each node</param>
        /// <param name="initialLabel">OPTIONAL the initial labels of the nodes</param>
        /// <param name="nodeWeight">OPTIONAL the node weights</param>
        /// <param name="edgeWeight">OPTIONAL the edge weights</param>
        /// <param name="edgeDirectedness">OPTIONAL the directedness of the edges</param>
        /// <returns>the number of found clusters</returns>
        public static int LabelPropagation([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> finalLabel, [CanBeNull] IMapper<Node, int> initialLabel = null, [CanBeNull] IMapper<Node, double> nodeWeight = null, [CanBeNull] IMapper<Edge, double> edgeWeight = null, [CanBeNull] IMapper<Edge, double?> edgeDirectedness = null)
        {
            return LabelPropagationClustering.Cluster(graph, initialLabel, nodeWeight, edgeWeight, edgeDirectedness, finalLabel, 100);
        }

        /// <summary>
        /// Detects the communities of the given graph and stores their indices.
        /// </summary>
        /// <param name="graph">the input graph</param>
        /// <param name="communityIndex">the mapping that is used to store the community index for each node</param>
        /// <param name="edgeWeights">OPTIONAL the edge weights</param>
        /// <returns>the number of found communities</returns>
        public static int DetectCommunities([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> communityIndex, [CanBeNull] IMapper<Edge, double> edgeWeights = null)
        {
            return new LouvainModularityClustering().Cluster(graph, communityIndex, edgeWeights, null);
        }

        /// <summary>
        /// Calculates the modularity value of the given node partition.
        /// </summary>
        /// <remarks>
        /// The result is a measure of the quality, i.e., the tightness of the clustering.
        /// A higher value indicates a better clustering. Self-loops are not considered.
        /// </remarks>
        /// <param name="graph">the input graph</param>
        /// <param name="communityIndex">the mapping that holds the cluster indices for each node</param>
        /// <param name="edgeWeight">OPTIONAL the edge weights</param>
        /// <returns>the modularity value calculated for the given node partition</returns>
        public static double GetModularity([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> communityIndex, [CanBeNull] IMapper<Edge, double> edgeWeight = null)
        {
            // Only the community index map is checked. A null edge weight map is allowed and means
            // weight 1 for every edge.
            if (communityIndex == null)
            {
                throw new ArgumentException("No valid data provider for the community indices is given.");
            }

            // An empty graph has modularity 0.
            if (graph.Nodes.Count == 0)
            {
                return 0;
            }

            IMapper<Edge, double> edgeWeightMapper;
            if (edgeWeight == null)
            {
                // With no weights given, every edge weighs 1, so node strength equals node degree
                // (not counting self-loops).
                edgeWeightMapper = Mappers.FromConstant<Edge, double>(1);
            }
            else
            {
                edgeWeightMapper = edgeWeight;
            }

            // Self-loops are hidden for the whole computation and shown again at the end. Any exit
            // in between would leave them hidden on the caller's graph.
            LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
            layoutGraphHider.HideEdges(from edge in graph.Edges where edge.SelfLoop select edge);

            IDictionary<int, YList<Node>> communities = new Myk<int, YList<Node>>();

            IMapper<Node, double> nodeStrengthMap = zaldaNia.Utils.Mappers.CreateMapper<Node, double>();

            IMapper<Node, int> tmpNodeClusterIds = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();

            // Indices are renumbered to 0..k-1 so that the loops below can run over a dense range
            // 0..max-1.
            MapCommunityIndices(graph, communityIndex, tmpNodeClusterIds);
            int max = int.MinValue;

            // first compute weights and node strength
            foreach (var node in graph.Nodes)
            {
                int commIdx = tmpNodeClusterIds[node];
                max = Math.Max(max, commIdx);

                // A lookup of a missing key yields null here, and that null signals a new
                // community.
                if (communities[commIdx] == null)
                {
                    communities[commIdx] = new YList<Node>();
                }
                communities[commIdx].Add(node);

                double sum = 0;
                // Each non-loop edge adds its weight to both end nodes, so the strengths sum to
                // twice the total edge weight.
                foreach (var edge in node.Edges)
                {
                    double weight = edgeWeightMapper[edge];
                    sum += weight;
                }
                nodeStrengthMap[node] = sum;
            }
            // After this increment, max is the community count, because the indices are dense.
            max++;

            Dictionary<int?, double> sin = new Dictionary<int?, double>();

            Dictionary<int?, double> stot = new Dictionary<int?, double>();

            // then find all the internal and external links
            for (int cl = 0; cl < max; cl++)
            {
                int finalCl = cl;
                sin[finalCl] = 0;
                stot[finalCl] = 0;
                foreach (var node in communities[finalCl])
                {
                    // stot is the total sum of nodes' strength
                    AddOrUpdateSum(stot, finalCl, nodeStrengthMap[node]);
                }
            }

            double totalWeight = 0;
            foreach (var edge in graph.Edges)
            {
                double weight = edgeWeightMapper[edge];
                int s = tmpNodeClusterIds[edge.Source];
                int t = tmpNodeClusterIds[edge.Target];
                // Only edges inside one community add to sin. Each such edge counts once.
                if (s == t)
                {
                    AddOrUpdateSum(sin, s, weight);
                }
                totalWeight += weight;
            }

            //compare the actual total value with the probable theoretical value
            double index = 0;
            YList<Node>[] communityLists = LouvainModularityClustering.GetClusters(graph, tmpNodeClusterIds, max);
            for (int ccIndex = 0; ccIndex < communityLists.Length; ccIndex++)
            {
                int cl = ccIndex;
                YList<Node> nodes = communities[cl];
                // With no edges, the total weight is 0, so every term is skipped and the result is
                // 0.
                if (totalWeight > 0 && nodes.Count > 0)
                {
                    double k1 = sin[cl];
                    double k2 = stot[cl];

                    // Each community adds (internal weight / m) - (strength / 2m)^2, where m is
                    // the total weight. For example, a graph with one edge and both nodes in one
                    // community gives 1/1 - (2/2)^2 = 0.
                    index += k1 / totalWeight - Math.Pow(k2 / (2 * totalWeight), 2);
                }
            }

            // This restores the self-loops hidden above.
            layoutGraphHider.UnhideAll();

            return index;
        }

        /// <summary>
        /// Helper function to add a double value to a dictionary entry.
        /// </summary>
        private static void AddOrUpdateSum(Dictionary<int?, double> dictionaryToUpdate, int indexToUpdate, double valueToAdd)
        {
            // A missing key starts from the given value instead of from a stored total.
            if (dictionaryToUpdate.TryGetValue(indexToUpdate, out double current))
            {
                dictionaryToUpdate[indexToUpdate] = current + valueToAdd;
            }
            else
            {
                dictionaryToUpdate[indexToUpdate] = valueToAdd;
            }
        }

        /// <summary>
        /// Helper to maintain normalized community indices.
        /// </summary>
        private static void MapCommunityIndices(LayoutGraph graph, IMapper<Node, int> clusterIndices, IMapper<Node, int> communityIndices)
        {
            // Indices are assigned in order of first appearance. For example, the ids 7, 3, 7, 9
            // become 0, 1, 0, 2.
            int communityCount = 0;
            if (graph.Nodes.Count != 0)
            {
                Dictionary<int, int> indexMap = new Dictionary<int, int>();
                foreach (Node node in graph.Nodes)
                {
                    int oldCommunityIndex = clusterIndices[node];
                    if (!indexMap.ContainsKey(oldCommunityIndex))
                    {
                        indexMap[oldCommunityIndex] = communityCount;
                        communityCount++;
                    }
                    communityIndices[node] = indexMap[oldCommunityIndex];
                }
            }
        }

        /// <summary>
        /// Computes a hierarchical clustering based on the given distance values.
        /// </summary>
        /// <param name="graph">the input graph</param>
        /// <param name="distances">the distance function</param>
        /// <param name="linkage">the linkage strategy to be used</param>
        /// <returns>
        /// the dendrogram which represents the performed hierarchical clustering as a binary tree
        /// </returns>
        public static HierarchicalClusteringDendrogram HierarchicalClustering([NotNull] LayoutGraph graph, [NotNull] Func<Node, Node, double> distances, HierarchicalClusteringLinkage linkage)
        {
            return HierarchicalClusterer.ComputeDendrogram(graph, new DistanceFunctionWrapper(distances), linkage);
        }

        /// <summary>
        /// Computes a hierarchical clustering based on the given distance values and assigns cluster identifiers to
        /// the given graph's nodes.
        /// </summary>
        /// <remarks>
        /// The hierarchical clustering is cut at the given distance level, i.e., all subtrees whose
        /// dissimilarity value is greater than the distance level are split up.
        /// Negative distance levels are treated as 0.
        /// </remarks>
        /// <param name="graph">the graph to be clustered</param>
        /// <param name="resultClusters">
        /// the mapping that is used to store cluster identifiers for the input nodes
        /// </param>
        /// <param name="distances">the distance function used for clustering</param>
        /// <param name="linkage">the linkage method used for clustering</param>
        /// <param name="distance">the distance level to cut the hierarchical clustering to</param>
        /// <returns>the number of clusters that have been created</returns>
        public static int HierarchicalClustering([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> resultClusters, [NotNull] Func<Node, Node, double> distances, HierarchicalClusteringLinkage linkage, double distance)
        {
            return HierarchicalClusterer.ClusterByDistance(graph, resultClusters, new DistanceFunctionWrapper(distances), distance, linkage);
        }

        /// <summary>
        /// Computes a hierarchical clustering based on the given distance values and assigns cluster identifiers to
        /// the given graph's nodes.
        /// </summary>
        /// <remarks>
        /// The requested number of clusters must be greater than zero and smaller than or equal to the
        /// number of nodes in the graph.
        /// </remarks>
        /// <param name="graph">the input graph</param>
        /// <param name="numberOfClusters">the number of clusters to join the nodes into</param>
        /// <param name="resultClusters">
        /// the mapping that is used to store cluster identifiers for the input nodes
        /// </param>
        /// <param name="distances">the distance function</param>
        /// <param name="linkage">the linkage strategy to be used</param>
        /// <returns>the number of clusters that have been created</returns>
        /// <exception cref="ArgumentException">
        /// if the requested number of clusters isn't valid
        /// </exception>
        public static int HierarchicalClustering([NotNull] LayoutGraph graph, int numberOfClusters, [NotNull] IMapper<Node, int> resultClusters, [NotNull] Func<Node, Node, double> distances, HierarchicalClusteringLinkage linkage)
        {
            return HierarchicalClusterer.ClusterByCount(graph, numberOfClusters, resultClusters, new DistanceFunctionWrapper(distances), linkage);
        }

        /// <summary>
        /// Performs the k-means clustering algorithm.
        /// The algorithm minimizes the total distance between centroids. The distances are calculated
        /// according to the given distance metric and the given node positions.
        /// </summary>
        /// <remarks>
        /// If the number of clusters is greater than the number of nodes, half the number of nodes,
        /// but at least two, is used instead.
        /// </remarks>
        /// <seealso cref="KMeansDistanceMetric.Euclidean"/>
        /// <seealso cref="KMeansDistanceMetric.Manhattan"/>
        /// <seealso cref="KMeansDistanceMetric.Chebychev"/>
        /// <param name="graph">the graph to be clustered</param>
        /// <param name="clusterIDs">the cluster ID mapping to be filled up by the clustering algorithm</param>
        /// <param name="nodePositions">the node positions, will be used for the distance calculation</param>
        /// <param name="distanceMetric">the distance metric</param>
        /// <param name="clusterCount">the number of clusters</param>
        /// <param name="maxIterations">the maximum number of iterations (default=100)</param>
        /// <param name="centroids">the optional initial centroids of the clusters</param>
        /// <returns>the actual number of found clusters.</returns>
        public static int KMeansClustering([NotNull] LayoutGraph graph,
            [NotNull] IMapper<Node, int> clusterIDs, [NotNull] IMapper<Node, PointD> nodePositions,
            KMeansDistanceMetric distanceMetric, int clusterCount, int maxIterations = 100,
            [CanBeNull] PointD?[] centroids = null)
        {
            // An all-null array makes the clusterer pick random start centroids.
            if (centroids == null)
            {
                centroids = new PointD?[clusterCount];
            }

            KMeansClusterer clusterer = new KMeansClusterer(graph, clusterIDs, nodePositions, distanceMetric, clusterCount, maxIterations, centroids);
            return clusterer.Run();
        }

        /// <summary>
        /// Computes a coefficient for each node and returns their aggregated value.
        /// </summary>
        /// <param name="graph">the input graph</param>
        /// <param name="resultCoefficients">the mapping that is used to store the coefficient for each node</param>
        /// <param name="selfLoopRemoval">the flag that is passed on to the computation</param>
        /// <returns>the aggregated coefficient</returns>
        public static double ComputeCoefficients([NotNull] LayoutGraph graph,
            [NotNull] IMapper<Node, double> resultCoefficients, bool selfLoopRemoval)
        {
            return ClusteringCoefficient.ComputeAverage(graph, resultCoefficients, selfLoopRemoval, null);
        }

        /// <summary>
        /// Calculates the distance between two points according to the given metric.
        /// </summary>
        /// <remarks>
        /// For the euclidean metric the squared distance is returned.
        /// </remarks>
        internal static double Distance(PointD p1, PointD p2, KMeansDistanceMetric distanceMetric)
        {
            // Euclidean distance is squared here. It ranks points the same as the true distance
            // and avoids a square root, so callers may only compare these values.
            switch (distanceMetric)
            {
                case KMeansDistanceMetric.Euclidean:
                    return Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2);
                case KMeansDistanceMetric.Manhattan:
                    return Math.Abs(p1.X - p2.X) + Math.Abs(p1.Y - p2.Y);
                case KMeansDistanceMetric.Chebychev:
                    return Math.Max(Math.Abs(p1.X - p2.X), Math.Abs(p1.Y - p2.Y));
                default:
                    throw new ArgumentException("Unsupported distance metric: " + distanceMetric);
            }
        }

        private sealed class KMeansClusterer
        {
            private readonly LayoutGraph graph;
            private readonly IMapper<Node, int> clusterIds;
            private readonly IMapper<Node, PointD> nodePositions;
            private readonly KMeansDistanceMetric distanceMetric;
            private readonly int clusterCount;
            private readonly int maxIterations;
            private PointD?[] centroids;

            public KMeansClusterer(LayoutGraph graph, IMapper<Node, int> clusterIds, IMapper<Node, PointD> nodePositions, KMeansDistanceMetric distanceMetric, int clusterCount, int maxIterations, PointD?[] centroids)
            {
                this.graph = graph;
                this.clusterIds = clusterIds;
                this.nodePositions = nodePositions;
                this.distanceMetric = distanceMetric;
                // A count above the node count falls back to half the nodes, but at least 2. For
                // example, 10 nodes with 20 requested give 5, and 2 nodes with 5 requested give 2.
                if (clusterCount > graph.Nodes.Count)
                {
                    this.clusterCount = graph.Nodes.Count <= 2 ? 2 : graph.Nodes.Count / 2;
                }
                else
                {
                    this.clusterCount = clusterCount;
                }
                this.maxIterations = maxIterations;
                this.centroids = centroids;
            }

            /// <summary>
            /// Nodes are first assigned to the initial centroids. Then centroids and assignments
            /// alternate until no node moves or the iteration limit is reached.
            /// </summary>
            public int Run()
            {
                List<List<Node>> clusters = new List<List<Node>>();
                InitializeClusters(clusters);
                InitializeCentroids();
                AssignNodes(clusters);
                bool changed = true;
                for (int iteration = 0; changed && iteration < maxIterations; iteration++)
                {
                    for (int i = 0; i < clusters.Count; i++)
                    {
                        List<Node> cluster = clusters[i];
                        centroids[i] = ComputeCentroid(cluster);
                    }
                    // Lists must be emptied before reassignment, because AssignNodes only appends.
                    ClearClusters(clusters);
                    changed = AssignNodes(clusters);
                }
                // Clusters that end up with no node are dropped, so the written ids run from 0
                // without gaps. The return value may therefore be below the requested count.
                RemoveEmptyClusters(clusters);
                for (int clusterIndex = 0; clusterIndex < clusters.Count; clusterIndex++)
                {
                    List<Node> cluster = clusters[clusterIndex];
                    for (int i = 0; i < cluster.Count; i++)
                    {
                        Node node = cluster[i];
                        clusterIds[node] = clusterIndex;
                    }
                }
                return clusters.Count;
            }

            private void ClearClusters(List<List<Node>> clusters)
            {
                foreach (List<Node> cluster in clusters)
                {
                    cluster.Clear();
                }
            }

            private void InitializeClusters(List<List<Node>> clusters)
            {
                for (int i = 0; i < clusterCount; i++)
                {
                    clusters.Add(new List<Node>());
                }
                foreach (Node node in graph.Nodes)
                {
                    // Every id starts at 0, so the first assignment reports a change for each node
                    // whose nearest centroid is not the first.
                    clusterIds[node] = 0;
                }
            }

            /// <summary>
            /// Uses the given centroids if there is one for each cluster, otherwise picks the
            /// positions of random nodes.
            /// </summary>
            private void InitializeCentroids()
            {
                int definedCount = 0;
                for (int i = 0; i < centroids.Length; i++)
                {
                    if (centroids[i].HasValue)
                    {
                        definedCount++;
                    }
                }
                // The given centroids are used only when the number of defined entries equals the
                // cluster count. Otherwise all of them are replaced.
                if (definedCount != clusterCount)
                {
                    centroids = new PointD?[clusterCount];
                    Node[] nodes = graph.Collect_All_Nodes();
                    // The fixed seed makes the start centroids, and therefore the result, repeat
                    // for the same graph. Two picks may hit the same node, which can leave
                    // clusters empty.
                    SeededRandom random = new SeededRandom(42L);
                    for (int i = 0; i < clusterCount; i++)
                    {
                        centroids[i] = nodePositions[nodes[random.PNoX(nodes.Length)]];
                    }
                }
            }

            private PointD ComputeCentroid(List<Node> cluster)
            {
                double sumX = 0;
                double sumY = 0;
                int count = cluster.Count;
                for (int i = 0; i < count; i++)
                {
                    Node node = cluster[i];
                    sumX += nodePositions[node].X;
                    sumY += nodePositions[node].Y;
                }
                // An empty cluster gets the origin as its centroid. The division below would
                // otherwise be by zero.
                if (count == 0)
                {
                    return new PointD(0, 0);
                }
                return new PointD(sumX / count, sumY / count);
            }

            /// <summary>
            /// Assigns each node to the cluster with the nearest centroid.
            /// </summary>
            /// <returns>whether the cluster of any node has changed</returns>
            private bool AssignNodes(List<List<Node>> clusters)
            {
                bool changed = false;
                foreach (Node node in graph.Nodes)
                {
                    PointD position = nodePositions[node];
                    // Every centroid must hold a value here, which InitializeCentroids ensures.
                    double minDistance = Distance(position, centroids[0].Value, distanceMetric);
                    int nearest = 0;
                    for (int i = 1; i < centroids.Length; i++)
                    {
                        double distance = Distance(position, centroids[i].Value, distanceMetric);
                        // With >=, a tie goes to the later centroid.
                        if (minDistance >= distance)
                        {
                            minDistance = distance;
                            nearest = i;
                        }
                    }
                    clusters[nearest].Add(node);
                    // Only a change of id counts. Being re-added to the same list does not.
                    if (nearest != clusterIds[node])
                    {
                        clusterIds[node] = nearest;
                        changed = true;
                    }
                }
                return changed;
            }

            private static void RemoveEmptyClusters(List<List<Node>> clusters)
            {
                clusters.RemoveAll(cluster => CollectionOps.IsNullOrEmpty<Node>(cluster));
            }
        }

        private sealed class HierarchicalClusterer
        {
            internal static int ClusterByCount(LayoutGraph graph, int numberOfClusters, IMapper<Node, int> resultClusters, DistanceFunctionWrapper distances, HierarchicalClusteringLinkage linkage)
            {
                HierarchicalClusteringDendrogram dendrogram = ComputeDendrogram(graph, distances, linkage);
                // The dendrogram is built before this check, so an invalid count is reported only
                // after the full distance matrix has been computed.
                if (numberOfClusters <= 0 || numberOfClusters > graph.Nodes.Count)
                {
                    throw new ArgumentException("Maximum number of clusters must be greater than zero and smaller thanor equal to the number of nodes in the given graph.");
                }
                // A null dendrogram means the graph was empty.
                if (dendrogram == null)
                {
                    return 0;
                }
                if (numberOfClusters == 1)
                {
                    foreach (Node node in dendrogram.GetNodes())
                    {
                        Node originalNode = dendrogram.GetOriginalNode(node);
                        if (originalNode != null)
                        {
                            resultClusters[originalNode] = 0;
                        }
                    }
                    return 1;
                }
                int clusterCount = 1;
                // Subtrees are cut one at a time until at least the requested number of clusters
                // exists. A single cut can overshoot the request, and the actual count is
                // returned.
                while (clusterCount < numberOfClusters)
                {
                    dendrogram.Remove(dendrogram.GetLastNode());
                    YList<Node>[] clusters = dendrogram.GetNodesPartition();
                    clusterCount = clusters.Length;
                    // Ids are written only once the target is reached, so the intermediate cuts
                    // leave the caller's map untouched.
                    if (clusterCount >= numberOfClusters)
                    {
                        for (int i = 0; i < clusterCount; i++)
                        {
                            foreach (Node node in clusters[i])
                            {
                                Node originalNode = dendrogram.GetOriginalNode(node);
                                if (originalNode != null)
                                {
                                    resultClusters[originalNode] = i;
                                }
                            }
                        }
                    }
                }
                return clusterCount;
            }

            internal static int ClusterByDistance(LayoutGraph graph, IMapper<Node, int> resultClusters, DistanceFunctionWrapper distances, double distanceLevel, HierarchicalClusteringLinkage linkage)
            {
                HierarchicalClusteringDendrogram dendrogram = ComputeDendrogram(graph, distances, linkage);
                if (dendrogram == null)
                {
                    return 0;
                }
                // A negative level is treated as 0, which splits every subtree with a positive
                // dissimilarity.
                if (distanceLevel < 0)
                {
                    distanceLevel = 0;
                }
                foreach (Node node in dendrogram.GetNodes())
                {
                    // Every subtree whose dissimilarity exceeds the level is cut. The remaining
                    // subtrees become the clusters.
                    if (dendrogram.GetDissimilarityValue(node) > distanceLevel)
                    {
                        dendrogram.Remove(node);
                    }
                }
                YList<Node>[] clusters = dendrogram.GetNodesPartition();
                for (int i = 0; i < clusters.Length; i++)
                {
                    foreach (Node node in clusters[i])
                    {
                        if (dendrogram.GetOriginalNode(node) != null)
                        {
                            resultClusters[dendrogram.GetOriginalNode(node)] = i;
                        }
                    }
                }
                return clusters.Length;
            }

            /// <summary>
            /// Computes the hierarchical clustering of a given graph.
            /// </summary>
            /// <param name="graph">The input graph.</param>
            /// <param name="distances"> A wrapper class for the distance function.</param>
            /// <param name="linkage">The linkage strategy.</param>
            /// <returns>
            /// The dendrogram for representing the performed hierarchical clustering using a
            /// binary tree.
            /// </returns>
            internal static HierarchicalClusteringDendrogram ComputeDendrogram(LayoutGraph graph, DistanceFunctionWrapper distances, HierarchicalClusteringLinkage linkage)
            {
                if (graph.IsEmpty)
                {
                    return null;
                }

                int nodeCount = graph.Nodes.Count;

                // The matrix is n by n and the distance function is called n squared times,
                // including each node with itself.
                double[][] dists = ArrayOps.NewJaggedArray<double>(nodeCount, nodeCount);

                // compute distance matrix
                int counter = 0;
                foreach (Node v in graph.Nodes)
                {
                    int localCounter = 0;
                    foreach (Node post in graph.Nodes)
                    {
                        double distance = distances.GetDistance(v, post);
                        // Negative distances are clamped to 0.
                        distance = distance >= 0 ? distance : 0;
                        dists[counter][localCounter] = distance;
                        localCounter++;
                    }
                    counter++;
                }
                double[] dendrogramHeights = new double[graph.Nodes.Count];

                // pairwise distances
                double[][] distanceMatrixCopy = Clone2Dim(dists);

                // for fast lookup of node clusters
                Dictionary<int, Cluster> clusterMap = new Dictionary<int, Cluster>();
                // the resulting cluster tree
                HierarchicalClusteringDendrogram tree = new HierarchicalClusteringDendrogram();
                // needed for fast lookup of cluster occurence during recursion
                var stepClusters = new Dictionary<int, List<Cluster>>();
                // for fast lookup of representative nodes
                var clusterTreeChildren = new Dictionary<Cluster, Node>();

                int maxIndex = 0;
                // The node order here must match the order of graph.Nodes above, because row i of
                // the matrix belongs to nodes[i].
                Node[] nodes = graph.Collect_All_Nodes();

                List<Cluster> initialClusters = new List<Cluster>();
                // Initially each node represents a single cluster.
                for (int i = 0; i < distanceMatrixCopy.Length; i++)
                {
                    YList<Node> descendants = new YList<Node>();
                    Node n = nodes[i];
                    descendants.Add(n);

                    var currentCluster = new Cluster(descendants, 0);
                    currentCluster.step = maxIndex;
                    initialClusters.Add(currentCluster);

                    clusterMap[i] = currentCluster;
                    Node part = tree.CreateNode();
                    tree.SetLevel(part, i);
                    tree.SetDissimilarityValue(part, dendrogramHeights[i]);
                    tree.SetOriginalNode(part, n);

                    YList<Node>[] originalNodes = new YList<Node>[1] { new YList<Node>(n) };
                    tree.SetClusterNodes(part, originalNodes);
                    clusterTreeChildren[currentCluster] = part;
                }

                stepClusters[maxIndex] = initialClusters;

                // Slot 0 is the height of the leaves. Each merge n then fills slot n + 1.
                dendrogramHeights[0] = 0.0;
                // for the most similar cluster pair search.
                int[] most = GetTheMostCohesive(distanceMatrixCopy, linkage);

                // There are n - 1 merges, which leave a single cluster holding every node.
                for (int n = 0; n < distanceMatrixCopy.Length - 1; n++)
                {
                    maxIndex++;
                    MutablePoint idx = new MutablePoint();
                    // Because only the lower triangle is searched, lin is always greater than col.
                    double mindist = FindMinimumDistance(distanceMatrixCopy, idx);
                    if (linkage == HierarchicalClusteringLinkage.Average)
                    {
                        // The average linkage row stores a sum divided by the pair count, and the
                        // halving here is applied on top of that.
                        mindist /= 2.0;
                    }
                    dendrogramHeights[maxIndex] = mindist;
                    int lin = (int)idx.X;
                    int col = (int)idx.Y;

                    // Get two most simular clusters and merge them into a new cluster.
                    Cluster t1 = clusterMap[lin];
                    Cluster t2 = clusterMap[col];

                    List<Cluster> oldStepClusters = stepClusters[maxIndex - 1];

                    List<Cluster> updatedStepClusters = new List<Cluster>();

                    // Copy all other clusters to updatedStepClusters.
                    for (int j = 0; j < oldStepClusters.Count; j++)
                    {
                        Cluster cl = oldStepClusters[j];
                        if (!cl.Equals(t1) && !cl.Equals(t2))
                        {
                            updatedStepClusters.Add(cl);
                        }
                    }
                    // The merge goes into a copy, so t1's node list, which the tree node below
                    // still uses as a descendant list, stays unchanged.
                    Cluster mergetwoclusters = t1.Copy();
                    mergetwoclusters.Merge(t2);
                    updatedStepClusters.Add(mergetwoclusters);

                    int kk = maxIndex;
                    stepClusters[kk] = updatedStepClusters;
                    // The merged cluster lives on under index col, and row and column lin are
                    // retired below.
                    clusterMap[col] = mergetwoclusters;

                    Node oldCluster1 = clusterTreeChildren[t1];
                    Node oldCluster2 = clusterTreeChildren[t2];
                    Node newCluster = tree.CreateNode();
                    tree.SetDissimilarityValue(newCluster, mindist);
                    tree.SetLevel(newCluster, maxIndex);
                    tree.CreateEdge(newCluster, oldCluster1);
                    tree.CreateEdge(newCluster, oldCluster2);

                    YList<Node>[] desc = new YList<Node>[2];
                    desc[0] = t1.nodes;
                    desc[1] = t2.nodes;
                    clusterTreeChildren[mergetwoclusters] = newCluster;

                    tree.SetClusterNodes(newCluster, desc);

                    // Update distance matrix (create new row and column for the new cluster, remove information of old cluster.)
                    for (int i = 0; i < distanceMatrixCopy.Length; i++)
                    {
                        YList<Node> pp = clusterMap[i].nodes;
                        YList<Node> q2 = t2.nodes;
                        YList<Node> pp1 = t1.nodes;

                        double calc;
                        if (linkage == HierarchicalClusteringLinkage.Average)
                        {
                            // Average linkage sums over the original pairwise distances. The
                            // working matrix already holds averaged and retired values.
                            calc = ComputeLinkageDistance(dists, pp, q2, pp1, linkage);
                        }
                        else
                        {
                            calc = ComputeLinkageDistance(distanceMatrixCopy, pp, q2, pp1, linkage);
                        }

                        // Retired rows hold infinity and are left untouched, so they never become
                        // merge candidates again.
                        if (distanceMatrixCopy[i][col] != double.PositiveInfinity)
                        {
                            if (linkage == HierarchicalClusteringLinkage.Average)
                            {
                                // The sum is divided by the number of node pairs. For example,
                                // clusters of 2 and 1 + 2 nodes give 2 * 3 = 6 pairs.
                                distanceMatrixCopy[i][col] = calc / (pp.Count * (pp1.Count + q2.Count));
                            }
                            else
                            {
                                distanceMatrixCopy[i][col] = calc;
                            }

                            distanceMatrixCopy[col][i] = distanceMatrixCopy[i][col];
                        }
                    }

                    // The new cluster's diagonal is set to infinity so that it is never chosen as
                    // its own closest pair.
                    distanceMatrixCopy[col][col] = double.PositiveInfinity;
                    for (int i = 0; i < distanceMatrixCopy.Length; i++)
                    {
                        // Row and column lin are retired, because their cluster now lives under
                        // col.
                        distanceMatrixCopy[lin][i] =
                            distanceMatrixCopy[i][lin] = double.PositiveInfinity;
                    }

                    // Update the nearest neighbours according to the linkage type
                    for (int i = 0; i < distanceMatrixCopy.Length; i++)
                    {
                        // Entries that pointed at the retired index are moved to the merged
                        // cluster.
                        if (most[i] == lin)
                        {
                            most[i] = col;
                        }
                        int best = most[col];
                        if (linkage == HierarchicalClusteringLinkage.Complete)
                        {
                            // Nearest neigbour in complete linkage is the node with maximal distance.
                            if (distanceMatrixCopy[col][i] > distanceMatrixCopy[col][best])
                            {
                                most[col] = i;
                            }
                        }
                        else if (linkage == HierarchicalClusteringLinkage.Single ||
                                 linkage == HierarchicalClusteringLinkage.Average)
                        {
                            // Nearest neigbour in single and average linkage is the node with minimal distance.
                            if (distanceMatrixCopy[col][i] < distanceMatrixCopy[col][best])
                            {
                                most[col] = i;
                            }
                        }
                    }
                }
                // The last node created is the final merge, which holds every leaf.
                tree.SetRoot(tree.GetNodes()[tree.NodeCount - 1]);
                return tree;
            }

            private static double[][] Clone2Dim(double[][] array)
            {
                double[][] result = new double[array.Length][];
                for (int i = 0; i < array.Length; i++)
                {
                    result[i] = new double[array[i].Length];
                    for (int j = 0; j < array[i].Length; j++)
                    {
                        result[i][j] = array[i][j];
                    }
                }
                return result;
            }

            private static double ComputeLinkageDistance(double[][] distanceMatrix, YList<Node> a, YList<Node> b, YList<Node> c, HierarchicalClusteringLinkage linkage)
            {
                double result;
                if (linkage == HierarchicalClusteringLinkage.Single)
                {
                    // The starting values are neutral for each rule: the largest double for a
                    // minimum, and the smallest positive double for a maximum, since distances are
                    // never negative.
                    result = double.MaxValue;
                }
                else if (linkage == HierarchicalClusteringLinkage.Complete)
                {
                    result = double.Epsilon;
                }
                else //average
                {
                    result = 0.0;
                }

                double h = AccumulateDistance(distanceMatrix, a, b, linkage, result);
                double i = AccumulateDistance(distanceMatrix, a, c, linkage, result);

                if (linkage == HierarchicalClusteringLinkage.Single)
                {
                    result = Math.Min(h, i);
                }
                else if (linkage == HierarchicalClusteringLinkage.Complete)
                {
                    result = Math.Max(h, i);
                }
                else //average
                {
                    // Average linkage returns the plain sum here. The caller divides it by the
                    // pair count.
                    result = h + i;
                }
                return result;
            }

            private static double AccumulateDistance(double[][] distanceMatrix, YList<Node> a, YList<Node> b, HierarchicalClusteringLinkage linkage, double result)
            {
                foreach (Node k in a)
                {
                    foreach (Node l in b)
                    {
                        double dist = distanceMatrix[k.Index][l.Index];
                        if (linkage == HierarchicalClusteringLinkage.Single)
                        {
                            result = Math.Min(dist, result);
                        }
                        else if (linkage == HierarchicalClusteringLinkage.Complete)
                        {
                            // Retired entries at infinity are ignored, so they cannot win the
                            // maximum.
                            result = distanceMatrix[k.Index][l.Index] !=
                                       double.PositiveInfinity
                                ? Math.Max(dist, result)
                                : result;
                        }
                        else
                        {
                            // Average linkage sums up all distances between the clusters and divides it by the product of the two cluster sizes -> is performed later.
                            result += dist;
                        }
                    }
                }
                return result;
            }

            private static int[] GetTheMostCohesive(double[][] d, HierarchicalClusteringLinkage linkage)
            {
                int[] most = new int[d.Length];
                for (int i = 0; i < d.Length; i++)
                {
                    int best = 0;
                    for (int j = 0; j < d[i].Length; j++)
                    {
                        if (linkage == HierarchicalClusteringLinkage.Complete)
                        {
                            if (d[i][j] > d[i][best])
                            {
                                best = j;
                            }
                        }
                        else if (linkage == HierarchicalClusteringLinkage.Single ||
                                 linkage == HierarchicalClusteringLinkage.Average)
                        {
                            if (d[i][j] < d[i][best])
                            {
                                best = j;
                            }
                        }
                    }
                    most[i] = best;
                }
                return most;
            }

            private static double FindMinimumDistance(double[][] distances, MutablePoint result)
            {
                // Only distances below this start value can be chosen. If none is lower, the
                // result keeps its default location.
                double minDistance = 2147483647;
                for (int row = 0; row < distances.Length; row++)
                {
                    for (int column = 0; column <= row; column++)
                    {
                        // Only the lower triangle is scanned, because the matrix is symmetric. The
                        // diagonal is skipped.
                        if (row != column && distances[row][column] < minDistance)
                        {
                            minDistance = distances[row][column];
                            result.SetLocation(row, column);
                        }
                    }
                }
                return minDistance;
            }
        }

        private sealed class Cluster
        {
            internal readonly YList<Node> nodes;
            internal int step;

            private Cluster()
            {
                nodes = new YList<Node>();
                step = 0;
            }

            internal Cluster(YList<Node> descendants, int step)
            {
                nodes = descendants;
                this.step = step;
            }

            /// <summary>
            /// This returns a new list with the same nodes and step, so a later Merge on the copy
            /// leaves this cluster's list unchanged.
            /// </summary>
            internal Cluster Copy()
            {
                Cluster copy = new Cluster();
                copy.step = step;
                foreach (Node node in Descendants)
                {
                    copy.AddNode(node);
                }
                return copy;
            }

            public YList<Node> Descendants
            {
                get { return nodes; }
            }

            /// <summary>
            /// Nodes are appended without a duplicate check. The two merged clusters are always
            /// disjoint here.
            /// </summary>
            internal void Merge(Cluster cluster)
            {
                foreach (Node node in cluster.nodes)
                {
                    nodes.Add(node);
                }
            }

            private void AddNode(Node node)
            {
                nodes.Add(node);
            }
        }

        internal sealed class DistanceFunctionWrapper
        {
            private readonly Func<Node, Node, double> distances;

            public DistanceFunctionWrapper([NotNull] Func<Node, Node, double> distances)
            {
                this.distances = distances;
            }

            public double GetDistance(Node v1, Node v2)
            {
                return distances(v1, v2);
            }
        }
    }
}
