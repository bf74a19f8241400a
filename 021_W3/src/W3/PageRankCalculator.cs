/*
 * Computes PageRank scores for the nodes of a LayoutGraph and writes them to a result mapper.
 * Calculate first prepares the graph: parallel edges are merged and self-loops hidden, then
 * directedness data adds temporary reverse edges or hides originals. It then precomputes
 * normalized per-edge transition weights and a per-node reset distribution. Power iteration runs
 * between two swapped rank arrays until ranks stop changing within Precision, MaximumIterations is
 * reached or the abort controller fires. Afterwards the graph is restored by removing added edges
 * and unhiding the hidden ones.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class PageRankCalculator
    {
        /// <summary>
        /// Optional start ranks read by Calculate; negative values are clamped to 0 and the sum
        /// becomes the starting total rank.
        /// </summary>
        public static readonly NodeDataKey<double> InitialRankDataKey = bXdP.fXdj;
        /// <summary>
        /// Optional node weights that scale both the edge transition weights toward a node and that
        /// node's share of the reset distribution.
        /// </summary>
        public static readonly NodeDataKey<double> NodeWeightDataKey = bXdP.wXdJ;
        /// <summary>
        /// Optional per-edge weights, default 1; parallel edges in the same direction have their
        /// weights summed.
        /// </summary>
        public static readonly EdgeDataKey<double> EdgeWeightDataKey = bXdP.sXdD;
        /// <summary>
        /// Per-edge directedness, null treated as 1: a value of 0 lets the edge be followed both
        /// ways, a negative value only backwards.
        /// </summary>
        public static readonly EdgeDataKey<double?> EdgeDirectednessDataKey = bXdP.vXdS;
        /// <summary>
        /// Share of each node's rank passed along out edges per iteration; the remaining 1 - d is
        /// spread over all nodes via the reset distribution.
        /// </summary>
        private double dampingFactor = 0.85;
        /// <summary>
        /// Relative change threshold used by HasChanged to decide convergence.
        /// </summary>
        private double precision = 1E-3;
        /// <summary>
        /// Not validated; a value of 0 or less skips iteration, so the initial ranks are copied out
        /// unchanged.
        /// </summary>
        private int maximumIterations = 20;
        private PageRankSpreading weightMode = PageRankSpreading.eXtt;

        public double DampingFactor
        {
            get
            {
                return this.dampingFactor;
            }
            set
            {
                if (value < 0.0 || value > 1.0)
                    throw new ArgumentException("Damping factor has to be between 0 and 1. Invalid value: " + value);
                this.dampingFactor = value;
            }
        }

        public int MaximumIterations
        {
            get
            {
                return this.maximumIterations;
            }
            set
            {
                this.maximumIterations = value;
            }
        }

        public PageRankSpreading WeightMode
        {
            get
            {
                return this.weightMode;
            }
            set
            {
                this.weightMode = value;
            }
        }

        public double Precision
        {
            get
            {
                return this.precision;
            }
            set
            {
                if (value < 0.0)
                    throw new ArgumentException("Precision may not be negative: " + value);
                this.precision = value;
            }
        }

        /// <summary>
        /// Returns the total rank after the last iteration, which equals the node count when no
        /// initial ranks are given. An empty graph returns 0 and a single node gets its initial
        /// rank (or 1) without iteration.
        /// </summary>
        public double Calculate(LayoutGraph graph, IMapper<Node, double> result)
        {
            int nodeCount = graph.Nodes.Count;
            IMapper<Node, double> initialRanks = graph.Context.GetItemData<double>(InitialRankDataKey);
            if (nodeCount == 0)
                return 0.0;
            if (nodeCount == 1)
            {
                double rank = initialRanks != null ? initialRanks[graph.Collect_All_Nodes()[0]] : 1.0;
                result[graph.Nodes.First] = rank;
                return rank;
            }
            // Edge weights must be filled by MergeMultiEdges before ApplyEdgeDirectedness, which
            // copies them onto the reverse edges it creates.
            IMapper<Edge, double> edgeWeights = graph.CreateEdgeDataMap<double>();
            LayoutGraphHider layoutGraphHider = this.MergeMultiEdges(graph, edgeWeights);
            YList<Edge> addedEdges = this.ApplyEdgeDirectedness(graph, layoutGraphHider, edgeWeights);
            double[] ranks = new double[nodeCount];
            double[] nextRanks = new double[nodeCount];
            double totalRank = this.InitializeRanks(graph, ranks, initialRanks);
            // Computed after all edge changes so that added reverse edges take part and hidden
            // edges are excluded.
            double[] transitionWeights = this.CalculateTransitionWeights(graph, edgeWeights);
            double[] resetDistribution = this.CalculateResetDistribution(graph);
            LayoutAbortController layoutAbortController = graph.Context.LayoutAbortController;
            for (int index = 0; index < this.MaximumIterations; ++index)
            {
                if (layoutAbortController.Check())
                    break;
                this.Iterate(graph, ranks, nextRanks, totalRank, transitionWeights, resetDistribution);
                // Total rank is recomputed from the new ranks so the next Iterate call distributes
                // the reset share relative to the current total.
                totalRank = 0.0;
                for (int index2 = 0; index2 < ranks.Length; ++index2)
                    totalRank += nextRanks[index2];
                bool changed = this.HasChanged(ranks, nextRanks);
                // Swapping before the break check ensures ranks always holds the newest values
                // when the loop ends.
                double[] swap = ranks;
                ranks = nextRanks;
                nextRanks = swap;
                if (!changed)
                    break;
            }
            this.CopyResults(graph, result, ranks);
            // Added edges are removed before unhiding so the graph returns to its original edge
            // set.
            foreach (Edge edge in addedEdges)
                graph.Remove(edge);
            layoutGraphHider.UnhideAll();
            graph.DisposeDataMap<double>(edgeWeights);
            return totalRank;
        }

        private void CopyResults(LayoutGraph graph, IMapper<Node, double> result, double[] ranks)
        {
            foreach (Node node in graph.Nodes)
                result[node] = ranks[node.Index];
        }

        /// <summary>
        /// For each node, keeps the first out edge to each target with the summed weight of all
        /// parallel edges to it and hides the others along with self-loops. Example: u-&gt;v with
        /// weight 2 and another u-&gt;v with weight 3 leave one u-&gt;v of weight 5. Opposite
        /// directions are not merged, because the map is cleared per source node.
        /// </summary>
        private LayoutGraphHider MergeMultiEdges(LayoutGraph graph, IMapper<Edge, double> mergedWeights)
        {
            IMapper<Edge, double> itemData = graph.Context.GetItemData<double>(EdgeWeightDataKey);
            LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
            YList<Edge> toHide = new YList<Edge>();
            Dictionary<Node, Edge> nodeEdgeMap = new Dictionary<Node, Edge>();
            foreach (Node node in graph.Nodes)
            {
                nodeEdgeMap.Clear();
                foreach (Edge outEdge in node.OutEdges)
                {
                    double num = itemData != null ? itemData[outEdge] : 1.0;
                    Node target = outEdge.Target;
                    if ((object)target == (object)node)
                    {
                        toHide.Add(outEdge);
                    }
                    else
                    {
                        Edge edgeData;
                        if (nodeEdgeMap.ContainsKey(target))
                        {
                            edgeData = nodeEdgeMap[target];
                            mergedWeights[edgeData] = mergedWeights[edgeData] + num;
                            toHide.Add(outEdge);
                        }
                        else
                        {
                            nodeEdgeMap[target] = outEdge;
                            mergedWeights[outEdge] = num;
                        }
                    }
                }
            }
            layoutGraphHider.HideEdges(toHide);
            return layoutGraphHider;
        }

        /// <summary>
        /// Returns the reverse edges it created so Calculate can remove them later. Because
        /// multi-edges are already hidden, GetEdgeTo finds at most one reverse edge.
        /// </summary>
        private YList<Edge> ApplyEdgeDirectedness(
          LayoutGraph graph,
          LayoutGraphHider hider,
          IMapper<Edge, double> edgeWeights)
        {
            YList<Edge> yList = new YList<Edge>();
            IMapper<Edge, double?> itemData = graph.Context.GetItemData<double?>(EdgeDirectednessDataKey);
            if (itemData == null)
                return yList;
            HashSet<Edge> edgeSet = new HashSet<Edge>();
            // Iterates a copy of the edge list because CreateEdge adds edges during the loop; new
            // edges are not visited.
            foreach (Edge edge in LinkedItemEnumerableExtensions.ToYList<Edge>(graph.Edges))
            {
                if (!edgeSet.Contains(edge))
                {
                    double? nullable1 = itemData[edge];
                    double num = nullable1.HasValue ? nullable1.GetValueOrDefault() : 1.0;
                    if (num <= 0.0)
                    {
                        Edge reverseEdge;
                        // With no reverse edge, one is created with the same weight, so value 0
                        // keeps both directions and a negative value, after hiding the original,
                        // only the reverse.
                        if ((reverseEdge = edge.Target.GetEdgeTo(edge.Source)) == null)
                        {
                            Edge edgeData = graph.CreateEdge(edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
                            edgeWeights[edgeData] = edgeWeights[edge];
                            yList.Add(edgeData);
                        }
                        else
                        {
                            // The existing reverse edge is marked so it is not processed again; if
                            // it is also non-positive, both edges stay visible as a two-way pair.
                            edgeSet.Add(reverseEdge);
                            double? nullable2 = itemData[reverseEdge];
                            if (nullable2.HasValue && nullable2.GetValueOrDefault() <= 0.0)
                                continue;
                        }
                        if (num < 0.0)
                            hider.Hide(edge);
                    }
                }
            }
            return yList;
        }

        /// <summary>
        /// Ranks are indexed by node.Index. Without initial ranks every node starts at 1, so the
        /// total equals the node count rather than 1.
        /// </summary>
        private double InitializeRanks(
          LayoutGraph graph,
          double[] ranks,
          IMapper<Node, double> initialRanks)
        {
            if (initialRanks != null)
            {
                double val1 = 0.0;
                foreach (Node node in graph.Nodes)
                {
                    double num = Math.Max(0.0, initialRanks[node]);
                    val1 = val1 + num;
                    ranks[node.Index] = num;
                }
                return val1;
            }
            int count = graph.Nodes.Count;
            double num1 = 1.0;
            ArrayOps.SetAll(ranks, num1);
            return count;
        }

        private double[] CalculateTransitionWeights(LayoutGraph graph, IMapper<Edge, double> edgeWeights)
        {
            // Missing node weights default to 1 for every target.
            IMapper<Node, double> mapper = graph.Context.GetItemData<double>(NodeWeightDataKey) ?? Mappers.FromConstant<Node, double>(1.0);
            double[] produce = new double[graph.Edges.Count];
            IMapper<Node, double> nodeData = graph.CreateNodeDataMap<double>();
            foreach (Node node in graph.Nodes)
            {
                if (node.OutDegree != 0)
                {
                    double val1 = 0.0;
                    foreach (Edge outEdge in node.OutEdges)
                    {
                        Node target = outEdge.Target;
                        // Keying by target is sound only because merging left at most one out edge
                        // per target.
                        double num = edgeWeights[outEdge] * mapper[target];
                        val1 += num;
                        nodeData[target] = num;
                    }
                    // In the cXtq mode each successor's weight is further multiplied by its share
                    // of the successors' total in-degree and total out-degree. Example: successors
                    // with in/out degrees 1/1 and 3/3 give factors 1/16 and 9/16, which normalize
                    // to 0.1 and 0.9. The in-degree sum cannot be 0, since every successor has
                    // this node as a predecessor.
                    if (this.WeightMode == PageRankSpreading.cXtq)
                    {
                        double val2 = 0.0;
                        double val3 = 0.0;
                        foreach (Node successor in node.Successors)
                        {
                            val2 += successor.InDegree;
                            val3 += successor.OutDegree;
                        }
                        val1 = 0.0;
                        foreach (Node successor in node.Successors)
                        {
                            double x = nodeData[successor];
                            double num1 = successor.InDegree / val2;
                            double num2 = val3 > 0.0 ? successor.OutDegree / val3 : 1.0;
                            double num3 = x * num1 * num2;
                            val1 += num3;
                            nodeData[successor] = num3;
                        }
                    }
                    // Weights are divided by their sum so each node's outgoing transition weights
                    // total 1; if the sum is not positive they stay 0, and Iterate treats the node
                    // as dangling.
                    if (val1 > 0.0)
                    {
                        double num = 1.0 / val1;
                        foreach (Edge outEdge in node.OutEdges)
                        {
                            double num1 = nodeData[outEdge.Target] * num;
                            produce[outEdge.Index] = num1;
                        }
                    }
                }
            }
            graph.DisposeDataMap<double>(nodeData);
            return produce;
        }

        /// <summary>
        /// Scales node weights so they sum to the node count. Example: weights 1 and 3 on two nodes
        /// give 0.5 and 1.5. Without weights, or with a non-positive sum, every node gets 1.
        /// </summary>
        private double[] CalculateResetDistribution(LayoutGraph graph)
        {
            double[] produce = new double[graph.Nodes.Count];
            IMapper<Node, double> itemData = graph.Context.GetItemData<double>(NodeWeightDataKey);
            if (itemData != null)
            {
                double val1 = 0.0;
                foreach (Node node in graph.Nodes)
                    val1 += itemData[node];
                if (val1 > 0.0)
                {
                    double num = graph.Nodes.Count / val1;
                    foreach (Node node in graph.Nodes)
                        produce[node.Index] = itemData[node] * num;
                    return produce;
                }
            }
            ArrayOps.SetAll(produce, 1.0);
            return produce;
        }

        /// <summary>
        /// Example: A-&gt;B with transition weight 1, d = 0.85 and ranks [1, 1]. The base share is
        /// 2 * 0.15 / 2 = 0.15, A sends 0.85 to B, and dangling B adds 0.85 / 2 to the shared pool,
        /// making it 0.575. The uniform reset then gives [0.575, 1.425], so the total of 2 is
        /// preserved.
        /// </summary>
        private void Iterate(
          LayoutGraph graph,
          double[] ranks,
          double[] nextRanks,
          double totalRank,
          double[] transitionWeights,
          double[] resetDistribution)
        {
            ArrayOps.SetAll(nextRanks, 0.0);
            int count = graph.Nodes.Count;
            double num1 = totalRank * (1.0 - this.dampingFactor) / count;
            foreach (Node node in graph.Nodes)
            {
                double num2 = ranks[node.Index] * this.dampingFactor;
                double val1 = 0.0;
                for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
                {
                    double num3 = transitionWeights[edge.Index];
                    val1 += num3;
                    double num4 = num3 * num2;
                    nextRanks[edge.Target.Index] += num4;
                }
                // A node whose transition weights sum to 0 spreads its damped rank over all nodes
                // through the reset term instead of losing it.
                if (val1 == 0.0)
                {
                    double num3 = num2 / count;
                    num1 += num3;
                }
            }
            for (int index = 0; index < graph.Nodes.Count; ++index)
                nextRanks[index] += num1 * resetDistribution[index];
        }

        /// <summary>
        /// Reports a change as soon as any node's relative change exceeds precision; for an old
        /// rank of 0 the new value is compared absolutely. Example: precision 1e-3, old 2.0 and new
        /// 2.003 differ by 0.0015, so the ranks count as changed.
        /// </summary>
        private bool HasChanged(double[] oldRanks, double[] newRanks)
        {
            for (int index = 0; index < oldRanks.Length; ++index)
            {
                double num1 = oldRanks[index];
                double num2 = newRanks[index];
                if (num1 == 0.0)
                {
                    if (num2 >= this.precision)
                        return true;
                }
                else if (Math.Abs((num2 - num1) / num1) > this.precision)
                    return true;
            }
            return false;
        }
    }
}
