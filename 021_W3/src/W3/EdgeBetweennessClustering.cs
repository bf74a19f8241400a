/*
 * Divides a graph into clusters by repeatedly deleting the edge with the highest betweenness, and
 * keeps the split with the best modularity. Cluster starts from the connected components, computes
 * betweenness per cluster and keeps one best-edge candidate per cluster, indexed by cluster id.
 * Each pass removes the overall best candidate and checks whether that edge's cluster fell apart.
 * It scores any new split against the full original edge set and recomputes betweenness only
 * inside the affected cluster. When the loop stops, every removed edge is reinserted and the best
 * recorded assignment is copied back into clusterIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace W3
{
    internal sealed class EdgeBetweennessClustering
    {
        /// <summary>
        /// Edges touching a node of current degree 1 get betweenness 0, so they rank below any edge
        /// with a positive value; removing such an edge would only cut off a single node.
        /// </summary>
        private static void ResetLeafEdgeBetweenness(System.Collections.Generic.IList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> betweenness)
        {
            foreach (zaldaNia.Layout.Graph.Edge edge in edges)
            {
                if (edge.Source.Degree == 1 || edge.Target.Degree == 1)
                {
                    betweenness[edge] = 0d;
                }
            }
        }
        /// <summary>
        /// Puts back every original edge that Cluster removed, skipping edges that are still
        /// present.
        /// </summary>
        private void ReinsertEdges(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Edge[] edges)
        {
            for (int index = edges.Length - 1; index >= 0; index--)
            {
                if (!graph.Contains(edges[index]))
                {
                    graph.Reinsert(edges[index]);
                }
            }
        }
        private void CopyClusterIds(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> source, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> target)
        {
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                target[node] = source[node];
            }
        }
        /// <summary>
        /// Every edge is an out-edge of exactly one node, its source, so walking the out-edge lists
        /// of the cluster's nodes lists each of their outgoing edges once.
        /// </summary>
        private static System.Collections.Generic.List<zaldaNia.Layout.Graph.Edge> CollectOutEdges(System.Collections.Generic.IList<zaldaNia.Layout.Graph.Node> nodes)
        {
            System.Collections.Generic.List<zaldaNia.Layout.Graph.Edge> edges = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Edge>();
            foreach (zaldaNia.Layout.Graph.Node node in nodes)
            {
                for (zaldaNia.Layout.Graph.Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    edges.Add(edge);
                }
            }
            return edges;
        }
        /// <summary>
        /// Clears the affected cluster's old scores before they are recomputed.
        /// </summary>
        private void ResetBetweenness(System.Collections.Generic.IList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> betweenness)
        {
            foreach (zaldaNia.Layout.Graph.Edge edge in edges)
            {
                betweenness[edge] = 0d;
            }
        }
        /// <summary>
        /// Each list's index equals its cluster id. For a single cluster the ids are not read, and
        /// all nodes go into list 0.
        /// </summary>
        private System.Collections.Generic.IList<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> GroupNodesByCluster(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount)
        {
            System.Collections.Generic.IList<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> clusters = new System.Collections.Generic.List<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>>();
            for (int index = 0; index < clusterCount; index++)
            {
                clusters.Add(new System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>());
            }
            if (clusterCount == 1)
            {
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                {
                    clusters[0].Add(node);
                }
                return clusters;
            }
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                clusters[clusterIds[node]].Add(node);
            }
            return clusters;
        }
        /// <summary>
        /// Builds a clusterCount×clusterCount matrix of edge counts between clusters. It returns
        /// the trace divided by m, minus the sum of row-sum×column-sum products divided by m².
        /// Directed example: edges a→b in cluster 0, c→d in cluster 1 and b→c from 0 to 1 give
        /// [[1,1],[0,1]], so the result is 2/3 − (2·1 + 1·2)/9 = 2/9.
        /// </summary>
        private double ComputeModularity(zaldaNia.Layout.Graph.Edge[] edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int clusterCount, bool directed)
        {
            double[][] edgeCounts = ArrayOps.NewJaggedArray<double>(clusterCount, clusterCount);
            int edgeCount = edges.Length;
            double trace, productSum;
            if (directed)
            {
                for (int index = edgeCount - 1; index >= 0; index--)
                {
                    int sourceCluster = clusterIds[edges[index].Source];
                    int targetCluster = clusterIds[edges[index].Target];
                    edgeCounts[sourceCluster][targetCluster] = edgeCounts[sourceCluster][targetCluster] + 1d;
                }
            }
            else
            {
                for (int index = edgeCount - 1; index >= 0; index--)
                {
                    int sourceCluster = clusterIds[edges[index].Source];
                    int targetCluster = clusterIds[edges[index].Target];
                    edgeCounts[sourceCluster][targetCluster] = edgeCounts[sourceCluster][targetCluster] + 1d;
                    edgeCounts[targetCluster][sourceCluster] = edgeCounts[targetCluster][sourceCluster] + 1d;
                }
                // Each undirected internal edge was added twice to the same diagonal cell, so
                // halving leaves it counted once; crossing edges stay counted in both off-diagonal
                // cells.
                for (int cluster = clusterCount - 1; cluster >= 0; cluster--)
                {
                    edgeCounts[cluster][cluster] = edgeCounts[cluster][cluster] / 2d;
                }
            }
            trace = 0d;
            productSum = 0d;
            for (int cluster = clusterCount - 1; cluster >= 0; cluster--)
            {
                trace += edgeCounts[cluster][cluster];
                double rowSum = 0d;
                double columnSum = 0d;
                for (int other = clusterCount - 1; other >= 0; other--)
                {
                    rowSum += edgeCounts[cluster][other];
                    columnSum += edgeCounts[other][cluster];
                }
                productSum += rowSum * columnSum;
            }
            // edgeCount is never 0 here, because Cluster returns early on an edgeless graph.
            trace /= edgeCount;
            productSum /= (double)edgeCount * edgeCount;
            return trace - productSum;
        }
        /// <summary>
        /// Checks whether the cluster is still connected after an edge removal by searching from
        /// its first node. Every unreached member moves, as one group, to id nextClusterId. It
        /// leaves the old cluster's list and joins a new list appended to clusters, and the next
        /// free id is returned. If all members are reached, nothing changes and nextClusterId comes
        /// back unchanged.
        /// </summary>
        private int SplitCluster(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.IList<zaldaNia.Layout.Graph.Node> clusterNodes, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, System.Collections.Generic.IList<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> clusters, int nextClusterId)
        {
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> reachable = GraphConnectivity.FindReachableNodes(graph, clusterNodes[0], false, null);
            foreach (zaldaNia.Layout.Graph.Node node in clusterNodes)
            {
                if (!reachable[node])
                {
                    System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> newCluster = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>();
                    System.Collections.Generic.IList<zaldaNia.Layout.Graph.Node> oldCluster = clusters[clusterIds[clusterNodes[0]]];
                    foreach (zaldaNia.Layout.Graph.Node member in clusterNodes)
                    {
                        if (!reachable[member])
                        {
                            clusterIds[member] = nextClusterId;
                            newCluster.Add(member);
                            int position = oldCluster.IndexOf(member);
                            if (position >= 0)
                            {
                                oldCluster.RemoveAt(position);
                            }
                        }
                    }
                    clusters.Add(newCluster);
                    // Only one new cluster is created per call, and every unreached member joins
                    // it.
                    return nextClusterId + 1;
                }
            }
            return nextClusterId;
        }
        /// <summary>
        /// Returns the highest-scoring edge of the list. An empty list yields a candidate with no
        /// edge and value −1, which ranks below any edge scoring above −1 in SelectEdgeToRemove.
        /// </summary>
        private EdgeBetweennessClustering.Candidate FindMaxBetweennessEdge(System.Collections.Generic.IList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> betweenness)
        {
            double maxValue = double.MinValue;
            EdgeBetweennessClustering.Candidate candidate = new EdgeBetweennessClustering.Candidate();
            candidate.Value = -1d;
            foreach (zaldaNia.Layout.Graph.Edge edge in edges)
            {
                if (betweenness[edge] > maxValue)
                {
                    maxValue = betweenness[edge];
                    candidate.Value = betweenness[edge];
                    candidate.Edge = edge;
                }
            }
            return candidate;
        }
        /// <summary>
        /// Refreshes the candidate list for the cluster touched by the last removal, then returns
        /// the edge of the highest-valued candidate. A changedCluster of −1 marks the first call,
        /// when the candidates are already fresh from Cluster's setup.
        /// </summary>
        private zaldaNia.Layout.Graph.Edge SelectEdgeToRemove(System.Collections.Generic.IList<EdgeBetweennessClustering.Candidate> candidates, System.Collections.Generic.IList<zaldaNia.Layout.Graph.Edge> edges, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> betweenness, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, bool clusterSplit, int changedCluster)
        {
            zaldaNia.Layout.Graph.Edge result = null;
            if (changedCluster != -1)
            {
                // With no split, the whole recomputed edge list belongs to changedCluster, so its
                // best edge replaces the stale candidate.
                if (!clusterSplit)
                {
                    double maxValue = double.MinValue;
                    EdgeBetweennessClustering.Candidate candidate = new EdgeBetweennessClustering.Candidate();
                    candidate.Value = -1d;
                    foreach (zaldaNia.Layout.Graph.Edge edge in edges)
                    {
                        if (betweenness[edge] > maxValue)
                        {
                            maxValue = betweenness[edge];
                            candidate.Value = maxValue;
                            candidate.Edge = edge;
                        }
                    }
                    candidates[changedCluster] = candidate;
                }
                else
                {
                    double maxInside = double.MinValue;
                    double maxOther = double.MinValue;
                    EdgeBetweennessClustering.Candidate insideCandidate = new EdgeBetweennessClustering.Candidate();
                    EdgeBetweennessClustering.Candidate otherCandidate = new EdgeBetweennessClustering.Candidate();
                    insideCandidate.Value = -1d;
                    otherCandidate.Value = -1d;
                    // After a split, the edge list still spans both parts, and each edge is
                    // assigned by its source's id: either the kept id or the new one.
                    foreach (zaldaNia.Layout.Graph.Edge edge in edges)
                    {
                        if (clusterIds[edge.Source] == changedCluster)
                        {
                            if (betweenness[edge] > maxInside)
                            {
                                maxInside = betweenness[edge];
                                insideCandidate.Edge = edge;
                                insideCandidate.Value = maxInside;
                            }
                        }
                        else if (betweenness[edge] > maxOther)
                        {
                            maxOther = betweenness[edge];
                            otherCandidate.Edge = edge;
                            otherCandidate.Value = maxOther;
                        }
                    }
                    candidates[changedCluster] = insideCandidate;
                    // Appending works because the new cluster's id equals the current number of
                    // candidates, which keeps each candidate's index equal to its cluster id.
                    candidates.Add(otherCandidate);
                }
            }
            {
                double maxValue = double.MinValue;
                foreach (EdgeBetweennessClustering.Candidate candidate in candidates)
                {
                    // The strict > keeps the first candidate on ties, so the lower cluster id
                    // wins.
                    if (candidate.Value > maxValue)
                    {
                        maxValue = candidate.Value;
                        result = candidate.Edge;
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Returns the cluster count of the best assignment by ComputeModularity and leaves that
        /// assignment in clusterIds. Splits count only when their cluster count lies within
        /// minClusterCount..maxClusterCount; the initial component assignment counts once it
        /// reaches minClusterCount. A non-null edgeCosts selects the cost-aware betweenness
        /// routine.
        /// </summary>
        internal int Cluster(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> clusterIds, int minClusterCount, int maxClusterCount, bool directed, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> edgeCosts)
        {
            // Without edges, the components are the clusters and there is nothing to remove.
            if (graph.Edges.Count == 0)
            {
                return W3.GraphConnectivity.FindConnectedComponents(graph, clusterIds).Length;
            }
            zaldaNia.Layout.Graph.Edge[] originalEdges = graph.Collect_All_Edges();
            int clusterCount = W3.GraphConnectivity.FindConnectedComponents(graph, clusterIds).Length;
            int newClusterCount;
            System.Collections.Generic.IList<System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>> clusters = GroupNodesByCluster(graph, clusterIds, clusterCount);
            System.Collections.Generic.IList<EdgeBetweennessClustering.Candidate> candidates = new System.Collections.Generic.List<EdgeBetweennessClustering.Candidate>();
            double bestModularity = double.MinValue;
            // If no assignment ever qualifies, bestClusterCount stays 0 and the ids copied back at
            // the end come from this freshly created mapper.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> bestClusterIds = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
            int bestClusterCount = 0;
            if (clusterCount >= minClusterCount)
            {
                bestModularity = ComputeModularity(originalEdges, clusterIds, clusterCount, directed);
                CopyClusterIds(graph, clusterIds, bestClusterIds);
                bestClusterCount = clusterCount;
            }
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> betweenness = graph.CreateEdgeDataMap<double>();
            System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> affectedCluster;
            System.Collections.Generic.IList<zaldaNia.Layout.Graph.Edge> clusterEdges = null;
            zaldaNia.Layout.Graph.Edge removedEdge = null;
            int lastClusterId = -1;
            bool clusterSplit = false;
            zaldaNia.Layout.Graph.LayoutAbortController abortController;
            // Builds one candidate per initial cluster in id order, the indexing that
            // SelectEdgeToRemove relies on. Afterwards clusterEdges holds only the last cluster's
            // edges, which the first SelectEdgeToRemove call ignores because lastClusterId is
            // still −1.
            foreach (System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> cluster in clusters)
            {
                clusterEdges = CollectOutEdges(cluster);
                if (edgeCosts == null)
                {
                    EdgeBetweennessAccumulator.GXnE(graph, cluster, clusterEdges, betweenness, directed);
                }
                else
                {
                    EdgeBetweennessAccumulator.oXn3(graph, cluster, clusterEdges, betweenness, directed, edgeCosts);
                }
                ResetLeafEdgeBetweenness(clusterEdges, betweenness);
                candidates.Add(FindMaxBetweennessEdge(clusterEdges, betweenness));
            }
            abortController = graph.Context.LayoutAbortController;
            do
            {
                removedEdge = SelectEdgeToRemove(candidates, clusterEdges, betweenness, clusterIds, clusterSplit, lastClusterId);
                graph.Remove(removedEdge);
                // The removed edge still reports its endpoints, so its source's id identifies the
                // cluster that may have split.
                lastClusterId = clusterIds[removedEdge.Source];
                // This is a copy because SplitCluster removes members from clusters[lastClusterId]
                // while iterating. The copy also keeps the pre-split member set, so betweenness
                // below is recomputed for both parts.
                affectedCluster = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>((System.Collections.Generic.IEnumerable<zaldaNia.Layout.Graph.Node>)clusters[lastClusterId]);
                newClusterCount = SplitCluster(graph, affectedCluster, clusterIds, clusters, clusterCount);
                // A split raises the count by exactly one, and only then is the new assignment
                // scored.
                if (newClusterCount > clusterCount)
                {
                    clusterSplit = true;
                    if (newClusterCount >= minClusterCount && newClusterCount <= maxClusterCount)
                    {
                        // Scoring uses originalEdges, including removed ones, so every assignment
                        // is measured on the same full graph.
                        double modularity = ComputeModularity(originalEdges, clusterIds, newClusterCount, directed);
                        if (modularity > bestModularity)
                        {
                            bestModularity = modularity;
                            bestClusterCount = newClusterCount;
                            CopyClusterIds(graph, clusterIds, bestClusterIds);
                        }
                    }
                    clusterCount = newClusterCount;
                }
                else
                {
                    clusterSplit = false;
                }
                // Only the affected cluster's edges are rescored; the candidates of other clusters
                // are reused as they are.
                clusterEdges = CollectOutEdges(affectedCluster);
                ResetBetweenness(clusterEdges, betweenness);
                if (edgeCosts == null)
                {
                    EdgeBetweennessAccumulator.GXnE(graph, affectedCluster, clusterEdges, betweenness, directed);
                }
                else
                {
                    EdgeBetweennessAccumulator.oXn3(graph, affectedCluster, clusterEdges, betweenness, directed, edgeCosts);
                }
                ResetLeafEdgeBetweenness(clusterEdges, betweenness);
            } while (!abortController.Check() && (newClusterCount < maxClusterCount && graph.Edges.Count != 0));
            // Restores the graph before the result is copied back, so the caller gets its original
            // edges.
            ReinsertEdges(graph, originalEdges);
            CopyClusterIds(graph, bestClusterIds, clusterIds);
            // The edge map was created on the graph, so it is disposed there once the scores are
            // no longer needed.
            graph.DisposeDataMap<double>(betweenness);
            return bestClusterCount;
        }
        /// <summary>
        /// The best edge of one cluster and its betweenness. Edge stays null and Value stays −1
        /// when the cluster, or its side of a split, has no edges.
        /// </summary>
        sealed class Candidate
        {
            internal double Value;
            internal zaldaNia.Layout.Graph.Edge Edge;
        }
    }
}
