/*
 * Returns edge sets that connect each component of a graph without cycles. MinimumSpanningTree
 * delegates to the Prim variant. The Kruskal variant sorts edges by cost before merging endpoint
 * sets. The plain variant merges the same way but in the graph's own edge order.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal static class SpanningTrees
	{
		[NotNull]
		public static List<Edge> MinimumSpanningTree([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, double> edgeCosts)
		{
			return PrimSpanningTree(graph, edgeCosts);
		}

		[NotNull]
		public static YList<Edge> KruskalSpanningTree([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, double> cost)
		{
			YList<Edge> yList = new YList<Edge>();
			NodeDisjointSets partition = new NodeDisjointSets(graph);
			AddSpanningEdges(LinkedItemEnumerableExtensions.ToYList<Edge>(graph.Edges), cost, partition, yList);
			return yList;
		}

		private static void AddSpanningEdges(YList<Edge> edges, IMapper<Edge, double> costs, NodeDisjointSets partition, YList<Edge> result)
		{
			// Edges sorted by ascending cost; each is kept only when iXca returns false for its
			// endpoints, and tXcK is then applied to them.
			edges.Sort(new Comparison<Edge>((Edge e1, Edge e2) => IEnumerableExtensions.Compare(costs[e1], costs[e2])));
			foreach (Edge item in edges)
			{
				Node node = item.Source;
				Node node2 = item.Target;
				if (!partition.iXca(node, node2))
				{
					result.Add(item);
					partition.tXcK(node, node2);
				}
			}
		}

		[NotNull]
		public static List<Edge> PrimSpanningTree([NotNull] LayoutGraph graph, [NotNull] IMapper<Edge, double> cost)
		{
			List<Edge> list = new List<Edge>();
			NodePriorityQueue queue = new NodePriorityQueue(graph);
			double[] bestCosts = new double[graph.Nodes.Count];
			ArrayOps.SetAll(bestCosts, double.PositiveInfinity);
			Edge[] bestEdges = new Edge[graph.Nodes.Count];
			foreach (Node node in graph.Nodes)
			{
				queue.Add(node, double.PositiveInfinity);
			}
			while (!queue.Empty)
			{
				Node current = queue.RemoveMin();
				int index = current.Index;
				if (bestCosts[index] != double.PositiveInfinity)
				{
					list.Add(bestEdges[index]);
				}
				// Negative infinity marks the node finished, so no later cost is below it.
				bestCosts[index] = double.NegativeInfinity;
				for (Edge edge = current.FirstOutEdge; edge != null; edge = edge.Next)
				{
					Node target = edge.Target;
					int index2 = target.Index;
					double num = cost[edge];
					if (num < bestCosts[index2])
					{
						queue.DecreasePriority(target, num);
						bestCosts[index2] = num;
						bestEdges[index2] = edge;
					}
				}
				for (Edge edge2 = current.FirstInEdge; edge2 != null; edge2 = edge2.NextLinked)
				{
					Node source = edge2.Source;
					int index3 = source.Index;
					double num2 = cost[edge2];
					if (num2 < bestCosts[index3])
					{
						queue.DecreasePriority(source, num2);
						bestCosts[index3] = num2;
						bestEdges[index3] = edge2;
					}
				}
			}
			return list;
		}

		[NotNull]
		public static YList<Edge> SpanningTree([NotNull] LayoutGraph graph)
		{
			YList<Edge> yList = new YList<Edge>();
			NodeDisjointSets partition = new NodeDisjointSets(graph);
			foreach (Edge edge in graph.Edges)
			{
				Node node = edge.Source;
				Node node2 = edge.Target;
				if (!partition.iXca(node, node2))
				{
					yList.Add(edge);
					partition.tXcK(node, node2);
				}
			}
			return yList;
		}
	}
}
