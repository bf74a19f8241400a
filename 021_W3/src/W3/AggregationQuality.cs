/*
 * Scores how well an aggregation tree fits a graph, on three measures that a weighted average then
 * combines. Compute first decides whether edges count as directed. It then hides self-loops and
 * repeated edges, and builds an AggregationTree over what remains. The degree, connectivity and
 * weight-distance scores are all read from that tree. Only then does Compute call cXUq on the tree
 * and unhide the edges, so the graph gets its hidden edges back before Compute returns.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class AggregationQuality
	{
		private readonly double degreeScore;

		private readonly double connectivityScore;

		private readonly double weightDistanceScore;

		private readonly double totalScore;

		private AggregationQuality(double degreeScore, double connectivityScore, double weightDistanceScore)
		{
			this.degreeScore = degreeScore;
			this.connectivityScore = connectivityScore;
			this.weightDistanceScore = weightDistanceScore;
			// Weights 1, 2 and 4 sum to 7, so weight distance counts most; e.g. scores 1, 0.5 and
			// 0.25 give (1 + 1 + 1) / 7 ≈ 0.43.
			this.totalScore = (1.0 * degreeScore + 2.0 * connectivityScore + 4.0 * weightDistanceScore) / 7.0;
		}

		internal double GetTotalScore()
		{
			return this.totalScore;
		}

		internal double GetDegreeScore()
		{
			return this.degreeScore;
		}

		internal double GetConnectivityScore()
		{
			return this.connectivityScore;
		}

		internal double GetWeightDistanceScore()
		{
			return this.weightDistanceScore;
		}

		internal static AggregationQuality Compute(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> aggregationInfos, AggregationSettings settings)
		{
			// An empty graph yields null rather than a score, so callers must check for it.
			if (graph.Nodes.Count == 0)
			{
				return null;
			}
			LayoutGraphHider layoutGraphHider = new LayoutGraphHider(graph);
			// Direction is decided before any edge is hidden; the same flag drives both the
			// duplicate test and the connectivity formula.
			bool directed = HasUniformDirection(graph);
			HideSelfLoopsAndMultiEdges(graph, layoutGraphHider, directed);
			AggregationTree aggregation = new AggregationTree(graph, aggregationInfos);
			double degree = ComputeDegreeScore(graph, settings, aggregation);
			double connectivity = ComputeConnectivityScore(graph, aggregation, directed);
			double weightDistance = ComputeWeightDistanceScore(graph.Context.GetItemData<double>(LayoutDataKeys.NodeAggregationNodeWeightDataKey), aggregation);
			aggregation.cXUq();
			layoutGraphHider.UnhideAll();
			return new AggregationQuality(degree, connectivity, weightDistance);
		}

		private static double ComputeDegreeScore(LayoutGraph graph, AggregationSettings settings, AggregationTree aggregation)
		{
			// When the limits cannot exclude any child count, nothing is measured and the score is
			// perfect.
			if (settings.GetMinimumChildCount() <= 1 && settings.GetMaximumChildCount() >= graph.Nodes.Count)
			{
				return 1.0;
			}
			double penalty = 0.0;
			LayoutGraph aggregatedGraph = aggregation.DXUK();
			bool ignoreRoots = settings.GetIgnoreRoots();
			foreach (Node item in aggregatedGraph.Nodes)
			{
				// The result clamps to 0 from 1000 upwards, so further nodes cannot change it.
				if (penalty >= 1000.0)
				{
					break;
				}
				int outDegree = item.OutDegree;
				// Leaves are skipped, and so are nodes without incoming edges when roots are
				// ignored.
				if (outDegree != 0 && (!ignoreRoots || item.InDegree != 0))
				{
					// The extra -1 tolerates one child too few or too many; e.g. minimum 4 and 1
					// child gives missing 2 and penalty 4, so score 0.996.
					int missing = settings.GetMinimumChildCount() - outDegree - 1;
					if (missing > 0)
					{
						penalty += (double)(missing * missing);
					}
					int excess = outDegree - settings.GetMaximumChildCount() - 1;
					if (excess > 0)
					{
						penalty += (double)(excess * excess);
					}
				}
			}
			if (penalty == 0.0)
			{
				return 1.0;
			}
			if (penalty >= 1000.0)
			{
				return 0.0;
			}
			return (1000.0 - penalty) / 1000.0;
		}

		/// <summary>
		/// True only if the directedness data exists and every edge has a nonzero value of one
		/// sign. A null value reads as 0, so it gives false, as do mixed signs. With the data
		/// present but no edges, the result is true.
		/// </summary>
		private static bool HasUniformDirection(LayoutGraph graph)
		{
			IMapper<Edge, double?> itemData = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
			if (itemData == null)
			{
				return false;
			}
			bool forward = false;
			bool backward = false;
			foreach (Edge edge in graph.Edges)
			{
				double valueOrDefault = itemData[edge].GetValueOrDefault();
				if (valueOrDefault == 0.0)
				{
					return false;
				}
				if (valueOrDefault > 0.0)
				{
					forward = true;
					if (backward)
					{
						return false;
					}
				}
				else
				{
					backward = true;
					if (forward)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A self-loop is always hidden. Any later edge whose key matches an earlier one is hidden
		/// too, so only the first of each parallel group stays.
		/// </summary>
		private static void HideSelfLoopsAndMultiEdges(LayoutGraph graph, LayoutGraphHider graphHider, bool directed)
		{
			HashSet<EdgeKey> hashSet = new HashSet<EdgeKey>();
			foreach (Edge edge in graph.Edges)
			{
				if (edge.SelfLoop)
				{
					graphHider.Hide(edge);
					continue;
				}
				EdgeKey item = CreateEdgeKey(edge, directed);
				if (!hashSet.Add(item))
				{
					graphHider.Hide(edge);
				}
			}
		}

		private static EdgeKey CreateEdgeKey(Edge edge, bool directed)
		{
			int index = edge.Source.Index;
			int index2 = edge.Target.Index;
			if (directed)
			{
				return new EdgeKey(index, index2);
			}
			// Undirected keys order the indices, so A→B and B→A collapse to one key.
			return new EdgeKey(Math.Min(index, index2), Math.Max(index, index2));
		}

		private static double ComputeWeightDistanceScore(IMapper<Node, double> nodeWeights, AggregationTree aggregation)
		{
			LayoutGraph aggregatedGraph = aggregation.DXUK();
			// With no weights or no aggregated edges there is nothing to measure, and the score is
			// 1.
			if (nodeWeights == null || aggregatedGraph.Edges.Count == 0)
			{
				return 1.0;
			}
			// Breadth-first layers from the nodes given by nXUH, ignoring direction; a node's
			// layer index is its distance.
			YList<Node>[] layers = BfsLayerer.OXn1(aggregatedGraph, new YList<Node>(aggregation.nXUH()), null, TraversalDirection.Undirected, 0);
			double weightSum = 0.0;
			double weightedDistanceSum = 0.0;
			for (int i = 1; i < layers.Length; i++)
			{
				foreach (Node item in layers[i])
				{
					// Only aggregated nodes that jXUv maps to a graph node carry weight; layer 0
					// is skipped.
					Node node = aggregation.jXUv(item);
					if (node != null)
					{
						double weight = nodeWeights[node];
						if (weight < 0.0)
						{
							throw new InvalidOperationException();
						}
						weightedDistanceSum += weight * (double)i;
						weightSum += weight;
					}
				}
			}
			// The score is total weight over distance-weighted weight; e.g. weight 2 at depth 1
			// and 2 at depth 3 gives 4 / (2 + 6) = 0.5. All weight at depth 1 gives 1.
			if (weightedDistanceSum != 0.0)
			{
				return weightSum / weightedDistanceSum;
			}
			return 1.0;
		}

		private static double ComputeConnectivityScore(LayoutGraph graph, AggregationTree aggregation, bool directed)
		{
			LayoutGraph layoutGraph = aggregation.DXUK();
			IMapper<Node, int> mapper = layoutGraph.CreateNodeDataMap<int>();
			HashSet<NodePair> hashSet = new HashSet<NodePair>();
			foreach (Edge edge in graph.Edges)
			{
				// Each graph edge is lifted into the aggregated graph via bXUU. Its zXUa info is
				// counted at node bNND only when iNNJ and uNNU are both non-null and that pair is
				// new. Pairs are ordered only in directed mode.
				Node item = aggregation.bXUU(edge.Source);
				Node item2 = aggregation.bXUU(edge.Target);
				AggregationTree.CommonAncestorInfo pair = aggregation.zXUa(item, item2);
				Node first = pair.iNNJ();
				Node second = pair.uNNU();
				if (first != null && second != null && hashSet.Add(NodePair.Create(first, second, directed)))
				{
					int count = mapper[pair.bNND()];
					mapper[pair.bNND()] = count + 1;
				}
			}
			double sum = 0.0;
			foreach (Node node in layoutGraph.Nodes)
			{
				sum += ComputeNodeConnectivity(node, directed, mapper);
			}
			double average = sum / (double)layoutGraph.Nodes.Count;
			layoutGraph.DisposeDataMap(mapper);
			// The average is capped at 1.
			return Math.Min(1.0, average);
		}

		private static double ComputeNodeConnectivity(Node node, bool directed, IMapper<Node, int> connectionCounts)
		{
			int outDegree = node.OutDegree;
			double result;
			// Zero or one child counts as fully connected.
			if (outDegree <= 1)
			{
				result = 1.0;
			}
			else
			{
				// Possible pairs among k children: k(k-1) directed, half that undirected; e.g. 4
				// children undirected gives 6, so 3 counted pairs score 0.5.
				double possible = (directed ? ((double)(outDegree * (outDegree - 1))) : ((double)(outDegree * (outDegree - 1)) * 0.5));
				result = (double)connectionCounts[node] / possible;
			}
			return result;
		}

		/// <summary>
		/// Value key over source and target indices, for the duplicate-edge set.
		/// </summary>
		private class EdgeKey
		{
			internal readonly int first;

			internal readonly int second;

			internal EdgeKey(int first, int second)
			{
				this.first = first;
				this.second = second;
			}

			public override bool Equals(object obj)
			{
				if (this == obj)
				{
					return true;
				}
				if (obj == null || GetType() != obj.GetType())
				{
					return false;
				}
				EdgeKey other = (EdgeKey)obj;
				if (this.first != other.first)
				{
					return false;
				}
				if (this.second != other.second)
				{
					return false;
				}
				return true;
			}

			public override int GetHashCode()
			{
				return HashCode.Combine(this.first, this.second);
			}
		}

		private class NodePair
		{
			private readonly int first;

			private readonly int second;

			private NodePair(int first, int second)
			{
				this.first = first;
				this.second = second;
			}

			/// <summary>
			/// Unless directed, the smaller index goes first, so both orders give equal pairs.
			/// </summary>
			internal static NodePair Create(Node node1, Node node2, bool directed)
			{
				int index = node1.Index;
				int index2 = node2.Index;
				if (directed || index < index2)
				{
					return new NodePair(index, index2);
				}
				return new NodePair(index2, index);
			}

			public override bool Equals(object obj)
			{
				if (this == obj)
				{
					return true;
				}
				if (obj == null || GetType() != obj.GetType())
				{
					return false;
				}
				NodePair other = (NodePair)obj;
				if (this.first != other.first)
				{
					return false;
				}
				if (this.second != other.second)
				{
					return false;
				}
				return true;
			}

			public override int GetHashCode()
			{
				return HashCode.Combine(this.first, this.second);
			}
		}
	}
}
