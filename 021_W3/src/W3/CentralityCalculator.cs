/*
 * Computes centrality scores for the nodes or edges of a LayoutGraph and writes them into
 * caller-supplied maps. Each measure picks an unweighted or a weighted path depending on whether
 * an edge cost or weight map is given. Betweenness work goes to
 * zaldaNia.Analysis.BetweennessCentrality, closeness to ClosenessCentrality, and graph centrality
 * to GraphCentrality. Degree centrality is computed here, and so is the rescaling of node or edge
 * maps so that the largest value becomes 1. The PageRank wrapper registers its optional inputs on
 * the graph context only for the length of one calculation.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
    /// <summary>
    /// Provides functionality for calculating centrality values within a graph.
    /// </summary>
    internal static class CentralityCalculator
    {
        public static void xXnP([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> centrality, bool directed, [CanBeNull] IMapper<Edge, double> edgeCosts)
        {
            // Every node's entry is set to 0 before the library call, so no value left from an
            // earlier use of the map survives, whatever the call writes.
            foreach (Node node in graph.Nodes)
            {
                centrality[node] = 0;
            }
            // A null cost map selects the unweighted variant. Otherwise each edge's cost goes to
            // the weighted variant.
            if (edgeCosts == null)
            {
                zaldaNia.Analysis.BetweennessCentrality.NodeBetweenness(graph, centrality, directed);
            }
            else
            {
                zaldaNia.Analysis.BetweennessCentrality.WeightedNodeBetweenness(graph, centrality, edgeCosts, directed);
            }
        }
        /// <summary>
        /// This is the edge counterpart of xXnP. Every edge entry is reset to 0 before the
        /// computation.
        /// </summary>
        public static void mXnO([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, double> centrality, bool directed, [CanBeNull] IMapper<Edge, double> edgeCosts)
        {
            foreach (Edge edge in graph.Edges)
            {
                centrality[edge] = 0;
            }
            if (edgeCosts == null)
            {
                zaldaNia.Analysis.BetweennessCentrality.EdgeBetweenness(graph, centrality, directed);
            }
            else
            {
                zaldaNia.Analysis.BetweennessCentrality.WeightedEdgeBetweenness(graph, centrality, edgeCosts, directed);
            }
        }
        public static IMapper<LayoutGraphItem, double> FXnr([NotNull] LayoutGraph graph, bool directed, [CanBeNull] IMapper<Edge, double> edgeCosts)
        {
            // The mapper's default of 0 means any node or edge the library call does not write
            // reads as 0. Node and edge scores share this one returned map.
            DictionaryMapper<LayoutGraphItem, double> map = new DictionaryMapper<LayoutGraphItem, double>(0);
            if (edgeCosts == null)
            {
                zaldaNia.Analysis.BetweennessCentrality.NodeEdgeBetweenness(graph, map, directed);
            }
            else
            {
                zaldaNia.Analysis.BetweennessCentrality.WeightedNodeEdgeBetweenness(graph, map, edgeCosts, directed);
            }
            return map;
        }
        /// <summary>
        /// Delegates to ClosenessCentrality. The unweighted path uses hop distances, and the
        /// weighted path uses all-pairs distances built from edgeCosts.
        /// </summary>
        public static void jXno([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> closeness, bool directed, [CanBeNull] IMapper<Edge, double> edgeCosts)
        {
            if (edgeCosts == null)
            {
                ClosenessCentrality.PXns(graph, closeness, directed);
            }
            else
            {
                ClosenessCentrality.cXnI(graph, closeness, edgeCosts, directed);
            }
        }
        public static void bXnQ([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> centrality, bool directed, [CanBeNull] IMapper<Edge, double> edgeCosts)
        {
            if (edgeCosts == null)
            {
                GraphCentrality.CalculateUnweighted(graph, centrality, directed);
            }
            else
            {
                GraphCentrality.CalculateWeighted(graph, centrality, edgeCosts, directed);
            }
        }
        /// <summary>
        /// Scores each node by counting its edges. With both flags set, a node with 2 incoming and
        /// 3 outgoing edges scores 5. With only inDegree set it scores 2, and with neither flag set
        /// every node scores 0.
        /// </summary>
        public static void oXnS([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> centrality, bool inDegree, bool outDegree)
        {
            foreach (Node node in graph.Nodes)
            {
                int centr = 0;
                if (inDegree)
                {
                    centr += node.InDegree;
                }
                if (outDegree)
                {
                    centr += node.OutDegree;
                }
                centrality[node] = centr;
            }
        }
        public static void mXnj([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> centrality, bool inDegree, bool outDegree, [CanBeNull] IMapper<Edge, double> edgeWeights)
        {
            if (edgeWeights == null)
            {
                oXnS(graph, centrality, inDegree, outDegree);
            }
            else
            {
                // The weighted form sums edge weights instead of counting edges. Incoming edges
                // weighing 0.5 and 1.5 with inDegree set give 2.0.
                foreach (Node node in graph.Nodes)
                {
                    double centr = 0;
                    if (inDegree)
                    {
                        foreach (Edge edge in node.InEdges)
                        {
                            centr += edgeWeights[edge];
                        }
                    }
                    if (outDegree)
                    {
                        foreach (Edge edge in node.OutEdges)
                        {
                            centr += edgeWeights[edge];
                        }
                    }
                    centrality[node] = centr;
                }
            }
        }
        public static void SXnw([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> map)
        {
            // Starting at double.MinValue lets any real value, negative included, become the
            // maximum. With no nodes, max stays at MinValue.
            double max = double.MinValue;
            foreach (Node node in graph.Nodes)
            {
                if (map[node] > max)
                {
                    max = map[node];
                }
            }
            // Division only happens when the maximum is positive. Values 2, 4 and 8 become 0.25,
            // 0.5 and 1. An all-zero map, an all-negative map, or an empty graph is left
            // unchanged.
            if (max > 0)
            {
                foreach (Node node in graph.Nodes)
                {
                    map[node] /= max;
                }
            }
        }
        /// <summary>
        /// Same rescaling as SXnw, but over edge values.
        /// </summary>
        public static void HXnJ([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, double> map)
        {
            double max = double.MinValue;
            foreach (Edge edge in graph.Edges)
            {
                if (map[edge] > max)
                {
                    max = map[edge];
                }
            }
            if (max > 0)
            {
                foreach (Edge edge in graph.Edges)
                {
                    map[edge] /= max;
                }
            }
        }
        public static bool iXnT([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> centralityMap, double epsilon = 0.001)
        {
            return EigenvectorCentrality.Calculate(graph, centralityMap, epsilon);
        }
        public static double NXnv([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> pageRank, [CanBeNull] IMapper<Node, double> initialPageRank = null, [CanBeNull] IMapper<Node, double> nodeWeight = null, [CanBeNull] IMapper<Edge, double> edgeWeight = null, [CanBeNull] IMapper<Edge, double?> edgeDirectedness = null, double damping = 0.85, double epsilon = 0.001)
        {
            PageRankCalculator pr = new PageRankCalculator();
            // Damping is clamped to [0, 1]: 1.3 becomes 1 and -0.2 becomes 0. A negative epsilon
            // is raised to 0.
            double d = Math.Max(0, Math.Min(1, damping));
            pr.DampingFactor = d;
            pr.Precision = Math.Max(0, epsilon);
            // The calculator reads its optional inputs from the graph context under fixed data
            // keys. Only the maps actually supplied are registered.
            if (nodeWeight != null)
            {
                graph.Context.AddItemData(PageRankCalculator.NodeWeightDataKey, nodeWeight);
            }
            if (edgeWeight != null)
            {
                graph.Context.AddItemData(PageRankCalculator.EdgeWeightDataKey, edgeWeight);
            }
            if (initialPageRank != null)
            {
                graph.Context.AddItemData(PageRankCalculator.InitialRankDataKey, initialPageRank);
            }
            if (edgeDirectedness != null)
            {
                graph.Context.AddItemData(PageRankCalculator.EdgeDirectednessDataKey, edgeDirectedness);
            }
            // The value returned by Calculate is passed back unchanged to the caller.
            double totalChange = pr.Calculate(graph, pageRank);
            // Each key is removed only if it was added above, so the graph context regains its
            // earlier set of keys after the run.
            if (nodeWeight != null)
            {
                graph.Context.Remove<double>(PageRankCalculator.NodeWeightDataKey);
            }
            if (edgeWeight != null)
            {
                graph.Context.Remove<double>(PageRankCalculator.EdgeWeightDataKey);
            }
            if (initialPageRank != null)
            {
                graph.Context.Remove<double>(PageRankCalculator.InitialRankDataKey);
            }
            if (edgeDirectedness != null)
            {
                graph.Context.Remove<double?>(PageRankCalculator.EdgeDirectednessDataKey);
            }
            return totalChange;
        }
    }
}
