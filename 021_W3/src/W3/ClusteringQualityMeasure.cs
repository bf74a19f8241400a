/*
 * Scores an assignment of nodes to clusters, given an array of edges and cluster ids that range
 * from 0 to clusterCount−1. Each measure derives its score from per-edge comparisons of the two
 * endpoints' ids. The static helpers tally cluster sizes and per-cluster edge counts for the
 * measures that need them. The weighted measure adds coverage, performance and modularity with
 * caller-chosen weights. Because the subclasses are private, the factory methods are the only way
 * to obtain each variant.
 */
namespace W3
{
    internal abstract class ClusteringQualityMeasure
    {
        internal abstract double Evaluate(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount);
        internal static ClusteringQualityMeasure CreateDefault()
        {
            // The default weights sum to 1, so the result is a weighted mean of the three scores.
            return new ClusteringQualityMeasure.WeightedMeasure(0.2, 0.4, 0.4);
        }
        internal static ClusteringQualityMeasure CreateWeighted(double coverageWeight, double performanceWeight, double modularityWeight)
        {
            return new ClusteringQualityMeasure.WeightedMeasure(coverageWeight, performanceWeight, modularityWeight);
        }
        internal static ClusteringQualityMeasure CreateCoverage()
        {
            return new ClusteringQualityMeasure.Coverage();
        }
        internal static ClusteringQualityMeasure CreateModularity()
        {
            return new ClusteringQualityMeasure.Modularity();
        }
        internal static ClusteringQualityMeasure CreateInterClusterEdgeCount()
        {
            return new ClusteringQualityMeasure.InterClusterEdgeCount();
        }
        internal static ClusteringQualityMeasure CreateIntraClusterEdgeCount()
        {
            return new ClusteringQualityMeasure.IntraClusterEdgeCount();
        }
        internal static ClusteringQualityMeasure CreatePerformance()
        {
            return new ClusteringQualityMeasure.Performance();
        }
        /// <summary>
        /// Reads the graph's node set rather than the edges, so isolated nodes are counted too; an
        /// id outside 0..clusterCount−1 throws IndexOutOfRangeException.
        /// </summary>
        internal static int[] CountClusterSizes(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
        {
            int[] sizes = new int[clusterCount];
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                sizes[clusterIds[node]]++;
            }
            return sizes;
        }
        /// <summary>
        /// Row 0 holds each cluster's internal edges; row 1 holds, for each cluster, the crossing
        /// edges that touch it. Example: an edge from cluster 0 to cluster 2 adds 1 to counts[1][0]
        /// and 1 to counts[1][2], so a crossing edge is counted once for each side.
        /// </summary>
        internal static double[][] CountClusterEdges(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
        {
            double[][] counts = ArrayOps.NewJaggedArray<double>(2, clusterCount);
            for (int index = 0; index < edges.Length; index++)
            {
                zaldaNia.Layout.Graph.Edge edge = edges[index];
                if (clusterIds[edge.Source] == clusterIds[edge.Target])
                {
                    counts[0][clusterIds[edge.Source]]++;
                }
                else
                {
                    counts[1][clusterIds[edge.Source]]++;
                    counts[1][clusterIds[edge.Target]]++;
                }
            }
            return counts;
        }
        private class WeightedMeasure : ClusteringQualityMeasure
        {
            private readonly double coverageWeight;
            private readonly double performanceWeight;
            private readonly double modularityWeight;
            private readonly ClusteringQualityMeasure.Coverage coverage;
            private readonly ClusteringQualityMeasure.Performance performance;
            private readonly ClusteringQualityMeasure.Modularity modularity;
            internal WeightedMeasure(double coverageWeight, double performanceWeight, double modularityWeight)
            {
                this.coverageWeight = coverageWeight;
                this.performanceWeight = performanceWeight;
                this.modularityWeight = modularityWeight;
                coverage = new ClusteringQualityMeasure.Coverage();
                performance = new ClusteringQualityMeasure.Performance();
                modularity = new ClusteringQualityMeasure.Modularity();
            }
            internal override double Evaluate(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
            {
                // Each part is evaluated on its own, so the edge array is scanned once per
                // measure.
                return coverageWeight * coverage.Evaluate(edges, clusterIds, clusterCount) + performanceWeight * performance.Evaluate(edges, clusterIds, clusterCount) + modularityWeight * modularity.Evaluate(edges, clusterIds, clusterCount);
            }
        }
        private class Coverage : ClusteringQualityMeasure
        {
            internal override double Evaluate(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
            {
                // Coverage is the share of edges that lie inside a cluster; an empty edge array
                // scores 0.
                if (edges.Length == 0)
                {
                    return 0d;
                }
                return ClusteringQualityMeasure.CreateIntraClusterEdgeCount().Evaluate(edges, clusterIds, clusterCount) / edges.Length;
            }
        }
        private class Modularity : ClusteringQualityMeasure
        {
            internal override double Evaluate(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
            {
                if (edges.Length == 0)
                {
                    // With no edges, the fixed value −0.5 is returned instead of dividing by zero.
                    return -0.5;
                }
                double modularity = 0d;
                double[][] counts = ClusteringQualityMeasure.CountClusterEdges(edges, clusterIds, clusterCount);
                for (int cluster = 0; cluster < clusterCount; cluster++)
                {
                    // Sums, over all clusters, the fraction of edges inside the cluster minus the
                    // squared fraction of edge endpoints that the cluster holds.
                    modularity += counts[0][cluster] / edges.Length;
                    // Internal edges contribute two endpoints and crossing edges one, so this is
                    // the cluster's degree sum; squaring and dividing by 4m² gives
                    // (degree/2m)².
                    double degreeSum = 2d * counts[0][cluster] + counts[1][cluster];
                    // Example: two clusters, each with one internal edge, plus one crossing edge
                    // between them, so m = 3. Each cluster adds 1/3 − 9/36 = 1/12, so the result
                    // is 1/6.
                    modularity -= degreeSum * degreeSum / (4d * edges.Length * edges.Length);
                }
                return modularity;
            }
        }
        private class InterClusterEdgeCount : ClusteringQualityMeasure
        {
            /// <summary>
            /// Counts edges whose endpoints have different cluster ids, and returns the count as a
            /// double.
            /// </summary>
            internal override double Evaluate(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
            {
                int count = 0;
                for (int index = 0; index < edges.Length; index++)
                {
                    zaldaNia.Layout.Graph.Edge edge = edges[index];
                    if (clusterIds[edge.Source] != clusterIds[edge.Target])
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        private class IntraClusterEdgeCount : ClusteringQualityMeasure
        {
            /// <summary>
            /// Counts edges with both endpoints in the same cluster; Coverage and Performance build
            /// on this count.
            /// </summary>
            internal override double Evaluate(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
            {
                int count = 0;
                for (int index = 0; index < edges.Length; index++)
                {
                    zaldaNia.Layout.Graph.Edge edge = edges[index];
                    if (clusterIds[edge.Source] == clusterIds[edge.Target])
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        private class Performance : ClusteringQualityMeasure
        {
            internal override double Evaluate(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
            {
                if (edges.Length == 0)
                {
                    return 0d;
                }
                // The node set is taken from the first edge's source graph, so all edges must
                // belong to one graph, and the node count includes nodes without edges.
                zaldaNia.Layout.Graph.LayoutGraph graph = edges[0].Source.Graph;
                double intraEdges = ClusteringQualityMeasure.CreateIntraClusterEdgeCount().Evaluate(edges, clusterIds, clusterCount);
                int[] sizes = ClusteringQualityMeasure.CountClusterSizes(graph, clusterIds, clusterCount);
                int pairSum = 0;
                for (int index = 0; index < sizes.Length; index++)
                {
                    if (sizes[index] > 0)
                    {
                        // A cluster of size s adds s(s−1), which is twice its number of unordered
                        // node pairs.
                        pairSum += sizes[index] * (sizes[index] - 1);
                    }
                }
                // Let i be the intra-cluster edges, P = pairSum/2 and N = n(n−1)/2. Then result =
                // 1 − (P + (m−i) − i)/N = (i + non-adjacent cross-cluster pairs)/N, the share of
                // node pairs the clustering classifies correctly. Example: n = 4, two clusters of
                // 2, 2 inner edges and 1 crossing edge give 1 − (2 + 1 − 2)/6 = 5/6.
                return 1d - 2d / (graph.Nodes.Count * (graph.Nodes.Count - 1)) * ((1d - 2d * intraEdges / edges.Length) * edges.Length + 0.5 * pairSum);
            }
        }
    }
}
