/*
 * Groups the nodes of a layout graph into a tree of NodeAggregationInfo entries, using one of
 * seven prebuilt strategies: priority-seeded aggregation (priority nodes chosen by k-core or by
 * PageRank), Louvain modularity, label propagation, edge betweenness, hierarchical clustering on
 * node centers, or k-means on node centers. Each public strategy is a chain of wrappers around one
 * inner private algorithm, and every layer exposes IsApplicable and Run through
 * INodeAggregationAlgorithm. The inner algorithms fill the result mapper so that a group entry is
 * created with true and a leaf entry for a real node is created with false, each pointing to its
 * parent. Helpers read edge directedness and the context mode to decide which strategies may run.
 * Data passes between layers through keys on the graph context, which are added before a run and
 * removed after it.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Analysis.Aggregation
{
	internal sealed class NodeAggregationAlgorithms
	{
		internal static readonly INodeAggregationAlgorithm PriorityByCore;
		internal static readonly INodeAggregationAlgorithm PriorityByPageRank;
		internal static readonly INodeAggregationAlgorithm Louvain;
		internal static readonly INodeAggregationAlgorithm LabelPropagation;
		internal static readonly INodeAggregationAlgorithm EdgeBetweenness;
		internal static readonly INodeAggregationAlgorithm Hierarchical;
		internal static readonly INodeAggregationAlgorithm KMeans;

		static NodeAggregationAlgorithms()
		{
			// Each strategy is built once, with GuardedAlgorithm as the outermost layer and
			// CheckedAlgorithm directly inside it. Only the two priority strategies pass true to
			// CheckedAlgorithm. The mode argument of PriorityNodeSelector picks the ranking: 0 for
			// k-core and 1 for PageRank.
			GuardedAlgorithm priorityByCore = new GuardedAlgorithm(new CheckedAlgorithm(new ComponentWiseAlgorithm(new PriorityNodeSelector(new PriorityBasedAlgorithm(), 0)), true));
			PriorityByCore = priorityByCore;
			GuardedAlgorithm priorityByPageRank = new GuardedAlgorithm(new CheckedAlgorithm(new HierarchyFlatteningAlgorithm(new ComponentWiseAlgorithm(new PriorityNodeSelector(new PriorityNodeAlgorithm(new PriorityBasedAlgorithm()), 1))), true));
			PriorityByPageRank = priorityByPageRank;
			GuardedAlgorithm louvain = new GuardedAlgorithm(new CheckedAlgorithm(new ComponentWiseAlgorithm(new SizeLimitedAlgorithm(new PriorityNodeAlgorithm(new LouvainModularityAlgorithm())))));
			Louvain = louvain;
			GuardedAlgorithm labelPropagation = new GuardedAlgorithm(new CheckedAlgorithm(new ComponentWiseAlgorithm(new SizeLimitedAlgorithm(new PriorityNodeAlgorithm(new LabelPropagationAlgorithm())))));
			LabelPropagation = labelPropagation;
			GuardedAlgorithm edgeBetweenness = new GuardedAlgorithm(new CheckedAlgorithm(new ComponentWiseAlgorithm(new SizeLimitedAlgorithm(new PriorityNodeAlgorithm(new EdgeBetweennessAlgorithm())))));
			EdgeBetweenness = edgeBetweenness;
			GuardedAlgorithm hierarchical = new GuardedAlgorithm(new CheckedAlgorithm(new ComponentWiseAlgorithm(new SizeLimitedAlgorithm(new HierarchicalClusteringAlgorithm()))));
			Hierarchical = hierarchical;
			GuardedAlgorithm kMeans = new GuardedAlgorithm(new CheckedAlgorithm(new ComponentWiseAlgorithm(new SizeLimitedAlgorithm(new HierarchyFlatteningAlgorithm(new KMeansClusteringAlgorithm())))));
			KMeans = kMeans;
		}

		/// <summary>
		/// The private constructor stops outside code from creating instances, so the class serves
		/// only as a holder for the static strategies.
		/// </summary>
		private NodeAggregationAlgorithms()
		{
		}

		/// <summary>
		/// A new list is built on every call, so a caller can change it without touching the static
		/// fields. The order, with PageRank first, is different from the order of the field
		/// declarations.
		/// </summary>
		internal static IList<INodeAggregationAlgorithm> GetAllAlgorithms()
		{
			return new List<INodeAggregationAlgorithm>
			{
				PriorityByPageRank,
				Louvain,
				PriorityByCore,
				LabelPropagation,
				EdgeBetweenness,
				Hierarchical,
				KMeans
			};
		}

		/// <summary>
		/// A null mapper counts as undirected. Otherwise the first edge with a non-null, nonzero
		/// value makes the graph directed. For example, values {null, 0.0, 0.5} return false, and
		/// values {null, 0.0} return true.
		/// </summary>
		internal static bool IsUndirected(LayoutGraph graph, IMapper<Edge, double?> directedness)
		{
			if (directedness == null)
			{
				return true;
			}
			using (IEnumerator<Edge> enumerator = graph.Edges.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					double? num = directedness[enumerator.Current];
					if (num != null && num.Value != 0.0)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Mode 0 never uses geometry. Any other mode uses node positions only when the graph's
		/// layout is not degenerate.
		/// </summary>
		internal static bool UsesGeometry(AggregationContext context)
		{
			if (context.GetMode() == 0)
			{
				return false;
			}
			return !context.GetGraph().HasDegenerateLayout();
		}

		/// <summary>
		/// Runs only without top-level nodes and without geometry. The clustering writes straight
		/// into the result mapper.
		/// </summary>
		private class LouvainModularityAlgorithm : INodeAggregationAlgorithm
		{
			public bool IsApplicable(AggregationContext context)
			{
				return !context.UseTopLevelNodes() && !UsesGeometry(context);
			}

			public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
			{
				// Any exception turns into false. The temporary coloring map is disposed only on
				// the path that succeeds.
				try
				{
					IMapper<Node, int> nodeColoring = graph.CreateNodeDataMap<int>();
					IMapper<Edge, double> itemData = graph.Context.GetItemData<double>(LayoutGraphNodeAggregation.EdgeWeightDataKey);
					new W3.LouvainModularityClustering().Cluster(graph, nodeColoring, itemData, result);
					graph.DisposeDataMap(nodeColoring);
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}

			public override string ToString()
			{
				return "LouvainModularityAlgorithm{}";
			}
		}

		private class EdgeBetweennessAlgorithm : INodeAggregationAlgorithm
		{
			public bool IsApplicable(AggregationContext context)
			{
				// Besides the topology-only conditions, the graph must have fewer than 500 edges.
				return !context.UseTopLevelNodes() && !UsesGeometry(context) && context.GetGraph().Edges.Count < 500;
			}

			public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
			{
				try
				{
					IMapper<Node, int> clusterIds = graph.CreateNodeDataMap<int>();
					IMapper<Edge, double?> itemData = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
					// Clustering is directed when any edge has a nonzero directedness value. The
					// returned count sizes the group array, and each node's cluster id is used as
					// an index into it, so the ids are expected to lie in 0..count-1.
					int num = W3.ClusteringAlgorithms.EdgeBetweennessClustering(graph, clusterIds, !IsUndirected(graph, itemData), 0, graph.Nodes.Count, null);
					// Builds a tree two levels deep: one parentless root group, one group per
					// cluster under the root, and a leaf entry for each node under its cluster's
					// group.
					NodeAggregationInfo nodeAggregationInfo = new NodeAggregationInfo(null, true);
					NodeAggregationInfo[] array = new NodeAggregationInfo[num];
					for (int i = 0; i < num; i++)
					{
						array[i] = new NodeAggregationInfo(nodeAggregationInfo, true);
					}
					foreach (Node item in graph.Nodes)
					{
						NodeAggregationInfo nodeAggregationInfo2 = array[clusterIds[item]];
						result[item] = new NodeAggregationInfo(nodeAggregationInfo2, false);
					}
					graph.DisposeDataMap(clusterIds);
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}

			public override string ToString()
			{
				return "EdgeBetweennessAlgorithm{}";
			}
		}

		private class LabelPropagationAlgorithm : INodeAggregationAlgorithm
		{
			/// <summary>
			/// Turns arbitrary cluster ids into dense indexes, numbered in the order each id is
			/// first met. Nodes with id -1 are skipped and get no group. For example, ids 7, 3, 7,
			/// -1 give index 0 = {first, third}, index 1 = {second}, and the fourth node is left
			/// out.
			/// </summary>
			private YList<Node>[] GroupByCluster(LayoutGraph graph, IMapper<Node, int> clusterIds, int clusterCount)
			{
				YList<Node>[] array = new YList<Node>[clusterCount];
				int num = 0;
				Dictionary<int, int> dictionary = new Dictionary<int, int>();
				foreach (Node item in graph.Nodes)
				{
					int key = clusterIds[item];
					if (key != -1)
					{
						if (!dictionary.ContainsKey(key))
						{
							dictionary[key] = num;
							array[num] = new YList<Node>();
							num++;
						}
						array[dictionary[key]].Add(item);
					}
				}
				return array;
			}

			public bool IsApplicable(AggregationContext context)
			{
				LayoutGraph graph = context.GetGraph();
				IMapper<Edge, double?> itemData = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
				// Label propagation is offered only when the graph is undirected by IsUndirected,
				// and only without top-level nodes or geometry.
				return !context.UseTopLevelNodes() && !UsesGeometry(context) && IsUndirected(graph, itemData);
			}

			public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
			{
				try
				{
					IMapper<Node, int> clusterIds = graph.CreateNodeDataMap<int>();
					IMapper<Node, double> itemData = graph.Context.GetItemData<double>(LayoutGraphNodeAggregation.NodeWeightDataKey);
					IMapper<Edge, double> itemData2 = graph.Context.GetItemData<double>(LayoutGraphNodeAggregation.EdgeWeightDataKey);
					// Uses the node weights and edge weights stored on the graph context. The
					// returned count sizes the grouping array.
					int num = W3.ClusteringAlgorithms.LabelPropagation(graph, clusterIds, null, itemData, itemData2, null);
					YList<Node>[] array = GroupByCluster(graph, clusterIds, num);
					// The cluster-id map can be disposed here because the grouped lists hold
					// everything the next steps need.
					graph.DisposeDataMap(clusterIds);
					NodeAggregationInfo root = new NodeAggregationInfo(null, true);
					for (int i = 0; i < array.Length; i++)
					{
						YList<Node> members = array[i];
						NodeAggregationInfo nodeAggregationInfo = new NodeAggregationInfo(root, true);
						foreach (Node item in members)
						{
							result[item] = new NodeAggregationInfo(nodeAggregationInfo, false);
						}
					}
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}

			public override string ToString()
			{
				return "LabelPropagationAlgorithm{}";
			}
		}

		/// <summary>
		/// Chooses the priority nodes, publishes them under both priority keys, runs the wrapped
		/// algorithm, and then removes the keys.
		/// </summary>
		private class PriorityNodeSelector : INodeAggregationAlgorithm
		{
			private readonly INodeAggregationAlgorithm algorithm;

			private readonly sbyte mode;

			internal PriorityNodeSelector(INodeAggregationAlgorithm algorithm, sbyte mode)
			{
				// Only modes 0 (k-core) and 1 (PageRank) are accepted. Any other value throws
				// ArgumentException.
				if (mode != 1 && mode != 0)
				{
					throw new ArgumentException();
				}
				this.algorithm = algorithm;
				this.mode = mode;
			}

			public bool IsApplicable(AggregationContext context)
			{
				// The k-core mode also needs the context to allow core ranking. The wrapped
				// algorithm decides every other condition.
				if (mode == 0 && !context.AllowsCoreRanking())
				{
					return false;
				}
				return algorithm.IsApplicable(context);
			}

			public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
			{
				try
				{
					IMapper<Node, bool> priorityNodes;
					// Top-level nodes supplied by the caller take precedence over both ranking
					// modes, but only when top-level nodes are requested and their data is
					// actually present.
					if (context.UseTopLevelNodes() && graph.Context.GetItemData<bool>(LayoutGraphNodeAggregation.TopLevelNodesDataKey) != null)
					{
						priorityNodes = graph.Context.GetItemData<bool>(LayoutGraphNodeAggregation.TopLevelNodesDataKey);
					}
					else if (mode == 1)
					{
						IMapper<Node, double> ranks = graph.CreateNodeDataMap<double>();
						IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
						IMapper<Edge, double> edgeWeights = graph.Context.GetItemData<double>(LayoutGraphNodeAggregation.EdgeWeightDataKey);
						IMapper<Node, double> nodeWeights = graph.Context.GetItemData<double>(LayoutGraphNodeAggregation.NodeWeightDataKey);
						PageRankComputation.Compute(graph, ranks, null, nodeWeights, edgeWeights, directedness, 0.85, 0.001);
						Node[] nodes = graph.Collect_All_Nodes();
						// Sorts by descending rank. Because the sort is stable, nodes with equal
						// ranks keep their order in the graph, which decides who gets in at the
						// cutoff of five.
						W3.ArrayOps.StableSort(nodes, (first, second) => -W3.IEnumerableExtensions.Compare(ranks[first], ranks[second]));
						graph.DisposeDataMap(ranks);
						// Only the top five nodes are set to true in this mapper, or every node
						// when the graph has fewer than five.
						IMapper<Node, bool> topRanked = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
						for (int i = 0; i < 5 && i < nodes.Length; i++)
						{
							topRanked[nodes[i]] = true;
						}
						priorityNodes = topRanked;
					}
					else
					{
						IMapper<Node, int> coreNumbers = graph.CreateNodeDataMap<int>();
						int maximumCore = KCoreDecomposition.Compute(graph, coreNumbers);
						HashSet<Node> coreNodes = new HashSet<Node>(CollectHighestCoreNodes(graph, coreNumbers, maximumCore));
						// The delegate checks membership in the captured set, so it stays valid
						// after the core-number map is disposed.
						priorityNodes = Mappers.FromDelegate<Node, bool>(node => coreNodes.Contains(node), null);
						graph.DisposeDataMap(coreNumbers);
					}
					// The same mapper is registered under both keys, so either inner layer can
					// find it. Both keys are removed after the run, whether it succeeded or not.
					graph.Context.AddItemData(PriorityNodeAlgorithm.PriorityNodesDataKey, priorityNodes);
					graph.Context.AddItemData(PriorityBasedAlgorithm.PriorityNodesDataKey, priorityNodes);
					bool success = algorithm.Run(graph, result, context);
					graph.Context.Remove(PriorityBasedAlgorithm.PriorityNodesDataKey);
					graph.Context.Remove(PriorityNodeAlgorithm.PriorityNodesDataKey);
					if (!success)
					{
						return false;
					}
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Collects whole core levels, from the highest core downward, until at least five
			/// nodes are gathered. The result can therefore have more than five nodes. For example,
			/// with 2 nodes in core 3 and 4 nodes in core 2, it selects those 6 nodes and stops.
			/// Core 0 is never selected, so a graph with no edges selects nothing.
			/// </summary>
			private static YList<Node> CollectHighestCoreNodes(LayoutGraph graph, IMapper<Node, int> coreNumbers, int maximumCore)
			{
				YList<Node>[] buckets = new YList<Node>[maximumCore + 1];
				foreach (Node node in graph.Nodes)
				{
					int core = coreNumbers[node];
					if (buckets[core] == null)
					{
						buckets[core] = new YList<Node>();
					}
					buckets[core].Add(node);
				}
				YList<Node> selected = new YList<Node>();
				for (int core = maximumCore; core > 0 && selected.Count < 5; core--)
				{
					if (buckets[core] != null)
					{
						selected.Splice(buckets[core]);
					}
				}
				return selected;
			}

			public override string ToString()
			{
				return "PriorityBasedAlgorithm{}";
			}
		}

		/// <summary>
		/// Hands the priority nodes and the result mapper to W3.NodeAggregationCore through context
		/// keys instead of through arguments. The keys are removed again after aggregation.
		/// </summary>
		private class PriorityBasedAlgorithm : INodeAggregationAlgorithm
		{
			internal static readonly NodeDataKey<bool> PriorityNodesDataKey = W3.LayoutDataKeys.PriorityNodesDataKey;

			public bool IsApplicable(AggregationContext context)
			{
				// Unlike the other topology-based strategies, this one does not check for
				// top-level nodes.
				return !UsesGeometry(context);
			}

			public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
			{
				try
				{
					IMapper<Node, bool> itemData = graph.Context.GetItemData<bool>(PriorityNodesDataKey);
					graph.Context.AddItemData(W3.NodeAggregationCore.AggregationNodeDataKey, itemData);
					graph.Context.AddItemData(W3.NodeAggregationCore.AggregationInfoDataKey, result);
					W3.NodeAggregationCore clustering = new W3.NodeAggregationCore();
					// Clusters are built from a maximum-weight spanning forest, not a minimal one.
					clustering.SetMaximumChildCount(context.GetMaximumClusterSize());
					// The maximum cluster size limits the number of children per group, and the
					// minimum cluster size sets the preferred number of neighbors.
					clustering.SetPreferredNeighborCount(context.GetMinimumClusterSize());
					clustering.Aggregate(graph);
					graph.Context.Remove(W3.NodeAggregationCore.AggregationNodeDataKey);
					graph.Context.Remove(W3.NodeAggregationCore.AggregationInfoDataKey);
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}

			public override string ToString()
			{
				return "PriorityBasedAlgorithm{}";
			}
		}

		private class HierarchicalClusteringAlgorithm : INodeAggregationAlgorithm
		{
			public bool IsApplicable(AggregationContext context)
			{
				// Requires that hierarchy is allowed, that there are at most 200 nodes, and that
				// geometry is used. Data for top-level nodes blocks this strategy only when
				// top-level nodes are also requested.
				LayoutGraph graph = context.GetGraph();
				if (!context.AllowsHierarchy())
				{
					return false;
				}
				if (graph.Nodes.Count > 200)
				{
					return false;
				}
				if (!UsesGeometry(context))
				{
					return false;
				}
				IMapper<Node, bool> itemData = graph.Context.GetItemData<bool>(LayoutGraphNodeAggregation.TopLevelNodesDataKey);
				return !context.UseTopLevelNodes() || itemData == null;
			}

			public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
			{
				try
				{
					// A single node gets a parentless leaf entry and skips clustering.
					if (graph.Nodes.Count == 1)
					{
						NodeAggregationInfo single = new NodeAggregationInfo(null, false);
						result[graph.Nodes.First] = single;
						return true;
					}
					// Uses average linkage over the Euclidean distance between node centers.
					HierarchicalClusteringDendrogram hierarchicalClusteringDendrogram = W3.ClusteringAlgorithms.HierarchicalClustering(graph, (first, second) => PointD.Distance(first.Layout.Center, second.Layout.Center), HierarchicalClusteringLinkage.Average);
					IMapper<Node, NodeAggregationInfo> iMapper = zaldaNia.Utils.Mappers.CreateMapper<Node, NodeAggregationInfo>();
					Node root = hierarchicalClusteringDendrogram.Root;
					NodeAggregationInfo nodeAggregationInfo = new NodeAggregationInfo(null, true);
					iMapper[root] = nodeAggregationInfo;
					// Walks the dendrogram from its root, giving each child an entry whose parent
					// is the entry of its dendrogram parent. Inner merge nodes become groups.
					// Dendrogram leaves that map back to an original node become non-group entries
					// and are written into the result.
					YList<Node> yList = new YList<Node>(root);
					while (yList.Count != 0)
					{
						Node node = yList.Pop();
						NodeAggregationInfo nodeAggregationInfo2 = iMapper[node];
						foreach (Node current in hierarchicalClusteringDendrogram.GetChildren(node))
						{
							Node originalNode = hierarchicalClusteringDendrogram.GetOriginalNode(current);
							NodeAggregationInfo nodeAggregationInfo3 = new NodeAggregationInfo(nodeAggregationInfo2, originalNode == null);
							iMapper[current] = nodeAggregationInfo3;
							yList.Add(current);
							if (originalNode != null)
							{
								result[originalNode] = nodeAggregationInfo3;
							}
						}
					}
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}

			public override string ToString()
			{
				return "HierarchicalClusteringAlgorithm{}";
			}
		}

		private class KMeansClusteringAlgorithm : INodeAggregationAlgorithm
		{
			public bool IsApplicable(AggregationContext context)
			{
				return UsesGeometry(context);
			}

			public bool Run(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> result, AggregationContext context)
			{
				try
				{
					// An empty graph succeeds with no entries, and a single node gets a parentless
					// leaf entry.
					if (graph.Nodes.Count == 0)
					{
						return true;
					}
					if (graph.Nodes.Count == 1)
					{
						NodeAggregationInfo single = new NodeAggregationInfo(null, false);
						result[graph.Nodes.First] = single;
						return true;
					}
					IMapper<Node, int> clusterIds = graph.CreateNodeDataMap<int>();
					// The cluster count is capped at 10. For example, a maximum cluster size of 25
					// gives k = 10, and a size of 4 gives k = 4.
					int k = Math.Min(context.GetMaximumClusterSize(), 10);
					IMapper<Node, PointD> centers = Mappers.FromDelegate<Node, PointD>(node => node.Layout.Center, null);
					int clusterCount = W3.ClusteringAlgorithms.KMeansClustering(graph, clusterIds, centers, KMeansDistanceMetric.Euclidean, k, 100, null);
					NodeAggregationInfo root = new NodeAggregationInfo(null, true);
					IMapper<Node, bool> topLevelNodes = graph.Context.GetItemData<bool>(LayoutGraphNodeAggregation.TopLevelNodesDataKey);
					// With top-level nodes, each top node becomes a direct leaf of the root, and
					// every other node joins its nearest top node. If no node is marked, this
					// branch is skipped and plain k-means grouping follows.
					if (context.UseTopLevelNodes() && topLevelNodes != null)
					{
						YList<Node> topNodes = new YList<Node>();
						YList<Node> otherNodes = new YList<Node>();
						foreach (Node node in graph.Nodes)
						{
							if (topLevelNodes[node])
							{
								topNodes.Add(node);
							}
							else
							{
								otherNodes.Add(node);
							}
						}
						if (topNodes.Count != 0)
						{
							foreach (Node topNode in topNodes)
							{
								result[topNode] = new NodeAggregationInfo(root, false);
							}
							if (otherNodes.Count == 0)
							{
								graph.DisposeDataMap(clusterIds);
								return true;
							}
							IMapper<Node, YList<Node>> assignedNodes = graph.CreateNodeDataMap<YList<Node>>();
							foreach (Node node in otherNodes)
							{
								Node nearest = FindNearest(node, topNodes, centers);
								YList<Node> members = assignedNodes[nearest];
								if (members == null)
								{
									members = new YList<Node>();
									assignedNodes[nearest] = members;
								}
								members.Add(node);
							}
							foreach (Node topNode in topNodes)
							{
								YList<Node> members = assignedNodes[topNode];
								if (members == null)
								{
									continue;
								}
								NodeAggregationInfo parent = result[topNode];
								// An assigned set no larger than the maximum cluster size is
								// attached flat under its top node. A larger set is divided by
								// k-means cluster into groups under that top node.
								if (members.Count <= context.GetMaximumClusterSize())
								{
									foreach (Node member in members)
									{
										result[member] = new NodeAggregationInfo(parent, false);
									}
									continue;
								}
								YList<Node>[] groups = SplitByCluster(members, clusterIds, clusterCount);
								for (int i = 0; i < groups.Length; i++)
								{
									NodeAggregationInfo cluster = new NodeAggregationInfo(parent, true);
									foreach (Node member in groups[i])
									{
										result[member] = new NodeAggregationInfo(cluster, false);
									}
								}
							}
							graph.DisposeDataMap(assignedNodes);
							graph.DisposeDataMap(clusterIds);
							return true;
						}
					}
					// Plain k-means grouping: one group per cluster under the root, with each node
					// as a leaf of its cluster's group.
					NodeAggregationInfo[] clusters = new NodeAggregationInfo[clusterCount];
					for (int i = 0; i < clusterCount; i++)
					{
						clusters[i] = new NodeAggregationInfo(root, true);
					}
					foreach (Node node in graph.Nodes)
					{
						NodeAggregationInfo cluster = clusters[clusterIds[node]];
						result[node] = new NodeAggregationInfo(cluster, false);
					}
					graph.DisposeDataMap(clusterIds);
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Returns only the non-empty clusters among the given nodes, in the order each cluster
			/// is first met. The number of groups can therefore be smaller than clusterCount.
			/// </summary>
			private YList<Node>[] SplitByCluster(YList<Node> nodes, IMapper<Node, int> clusterIds, int clusterCount)
			{
				YList<Node>[] buckets = new YList<Node>[clusterCount];
				YList<YList<Node>> groups = new YList<YList<Node>>();
				foreach (Node node in nodes)
				{
					int clusterId = clusterIds[node];
					if (buckets[clusterId] == null)
					{
						buckets[clusterId] = new YList<Node>();
						groups.Add(buckets[clusterId]);
					}
					buckets[clusterId].Add(node);
				}
				return groups.ToArray();
			}

			/// <summary>
			/// Returns the candidate whose center is closest. Because the comparison is strict, a
			/// tie goes to the earlier candidate, and an empty candidate list returns null.
			/// </summary>
			private Node FindNearest(Node node, YList<Node> candidates, IMapper<Node, PointD> centers)
			{
				PointD location = centers[node];
				Node nearest = null;
				double minimumDistance = double.MaxValue;
				foreach (Node candidate in candidates)
				{
					PointD candidateLocation = centers[candidate];
					double distance = PointD.Distance(location, candidateLocation);
					if (distance < minimumDistance)
					{
						nearest = candidate;
						minimumDistance = distance;
					}
				}
				return nearest;
			}

			public override string ToString()
			{
				return "KMeansClusteringAlgorithm{}";
			}
		}
	}
}
