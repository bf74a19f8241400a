/*
 * Accumulates edge betweenness by running a shortest-path search from each given source node and
 * then back-propagating path shares onto the edges of those paths. yXnA gathers the out-edges of
 * the given nodes and runs the unweighted search GXnE; oXn3 is the weighted counterpart that uses
 * a priority queue and per-edge weights. Both reset their per-node scratch maps for every source
 * and add each source's edge contributions onto whatever the caller's betweenness mapper already
 * holds. When the undirected flag is false, in-edges are also followed from target to source.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal static class EdgeBetweennessAccumulator
	{
		/// <summary>
		/// Walks each node's out-edge chain, so every edge whose source is in the list appears
		/// once, in node order.
		/// </summary>
		private static List<Edge> CollectOutEdges(IList<Node> nodes)
		{
			List<Edge> result = new List<Edge>();
			foreach (Node node in nodes)
			{
				for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
				{
					result.Add(edge);
				}
			}
			return result;
		}
		/// <summary>
		/// Passes true as the undirected flag, so only out-edges are followed from each source.
		/// </summary>
		public static void yXnA(LayoutGraph graph, IList<Node> nodes, IMapper<Edge, double> betweenness)
		{
			GXnE(graph, nodes, CollectOutEdges(nodes), betweenness, true);
		}
		public static void GXnE(LayoutGraph graph, IList<Node> nodes, IList<Edge> edges, IMapper<Edge, double> betweenness, bool undirected)
		{
			// With no edges there is nothing to credit, and the betweenness mapper is left
			// untouched.
			if (graph.Edges.Count == 0)
			{
				return;
			}
			graph.Call_resetChanges();
			int numNodes = graph.Nodes.Count;
			// Array-backed scratch maps sized to the graph: path counts, hop distances,
			// predecessor edges, per-source edge credit and accumulated dependency per node.
			IMapper<Node, double> numPathsFromSource = ArrayMappers.CreateNodeMapper<double>(new double[numNodes]);
			IMapper<Node, int> distancesFromSource = ArrayMappers.CreateNodeMapper<int>(new int[numNodes]);
			IMapper<Node, List<object>> pred = ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numNodes]);
			IMapper<Edge, double> e = ArrayMappers.CreateEdgeMapper<double>(new double[graph.Edges.Count]);
			IMapper<Node, double> nCrossings = ArrayMappers.CreateNodeMapper<double>(new double[numNodes]);
			LayoutAbortController abortController = graph.Context.LayoutAbortController;
			// Each listed node is a source in turn; per-source state is reset, so sources interact
			// only through the summed betweenness.
			foreach (Node temp_aux in nodes)
			{
				abortController.checkAbortTime();
				Node s = temp_aux;
				// S records nodes in the order they leave the queue, so reading it backwards runs
				// from farthest to nearest.
				List<Node> S = new List<Node>();
				foreach (Edge edge in edges)
				{
					e[edge] = 0;
				}
				foreach (Node node in nodes)
				{
					pred[node] = new List<object>();
					nCrossings[node] = 0;
					if (node != s)
					{
						numPathsFromSource[node] = 0;
						// -1 marks a node not yet reached by this source's search.
						distancesFromSource[node] = -1;
					}
					else
					{
						numPathsFromSource[node] = 1;
						distancesFromSource[node] = 0;
					}
				}
				RingQueue<Node> Q = new RingQueue<Node>(numNodes);
				Q.agx(s);
				while (!Q.Empty)
				{
					Node v = Q.BgR();
					S.Add(v);
					for (Edge edge = v.FirstOutEdge; edge != null; edge = edge.Next)
					{
						Node actNode = edge.Target;
						// First reach sets the hop distance and puts the node in the queue.
						if (distancesFromSource[actNode] < 0)
						{
							Q.agx(actNode);
							distancesFromSource[actNode] = distancesFromSource[v] + 1;
						}
						// An edge from a node exactly one hop nearer lies on a shortest path, so
						// its path count is added and the edge is kept as a predecessor.
						if (distancesFromSource[actNode] == distancesFromSource[v] + 1)
						{
							// Path counts can grow very fast; a sum beyond double range throws
							// ArithmeticException.
							if (numPathsFromSource[actNode] + numPathsFromSource[v] > double.MaxValue)
							{
								throw new ArithmeticException("Number of Paths between " + s + " and " + actNode + " overflows double");
							}
							numPathsFromSource[actNode] = numPathsFromSource[actNode] + numPathsFromSource[v];
							List<object> temp_list = pred[actNode];
							temp_list.Add(edge);
							pred[actNode] = temp_list;
						}
					}
					// With the flag false the same step runs over in-edges, walking each from its
					// target to its source.
					if (!undirected)
					{
						for (Edge edge = v.FirstInEdge; edge != null; edge = edge.NextLinked)
						{
							Node actNode = edge.Source;
							if (distancesFromSource[actNode] < 0)
							{
								Q.agx(actNode);
								distancesFromSource[actNode] = distancesFromSource[v] + 1;
							}
							if (distancesFromSource[actNode] == distancesFromSource[v] + 1)
							{
								if (numPathsFromSource[actNode] + numPathsFromSource[v] > double.MaxValue)
								{
									throw new ArithmeticException("Number of Paths between " + s + " and " + actNode + " overflows double");
								}
								numPathsFromSource[actNode] = numPathsFromSource[actNode] + numPathsFromSource[v];
								List<object> temp_list2 = pred[actNode];
								temp_list2.Add(edge);
								pred[actNode] = temp_list2;
							}
						}
					}
				}
				// Popping S from its end handles farther nodes first, so a node's dependency is
				// complete before it is passed on to its predecessors.
				while (S.Count != 0)
				{
					Node w = CollectionOps.RemoveLast(S);
					List<object> temp_list3 = pred[w];
					for (int i = temp_list3.Count - 1; i >= 0; i--)
					{
						Edge actEdge = (Edge)temp_list3[i];
						Node v = actEdge.Opposite(w);
						// Each predecessor v gets the share sigma(v)/sigma(w) of w's dependency
						// plus one for w itself. For s→a, s→b, a→t, b→t the counts are 1, 1, 1, 2:
						// popping t credits a→t and b→t with 1·(0+1)/2 = 0.5 each, then popping a
						// credits s→a with 1·(0.5+1)/1 = 1.5.
						nCrossings[v] = nCrossings[v] + numPathsFromSource[v] * (nCrossings[w] + 1) / numPathsFromSource[w];
						e[actEdge] = numPathsFromSource[v] * (nCrossings[w] + 1) / numPathsFromSource[w];
						// Added rather than assigned, so the mapper sums over all sources and any
						// starting values stay in the total.
						betweenness[actEdge] = betweenness[actEdge] + e[actEdge];
					}
				}
			}
			graph.DisposeDataMap<double>(numPathsFromSource);
			graph.DisposeDataMap<List<object>>(pred);
			graph.DisposeDataMap<int>(distancesFromSource);
			graph.DisposeDataMap<double>(e);
			graph.DisposeDataMap<double>(nCrossings);
		}
		/// <summary>
		/// Weighted form of GXnE. Distances come from the edge weights through a priority queue
		/// keyed by tentative distance, and distances within EPSILON of each other count as equal,
		/// so near-tied paths are all credited.
		/// </summary>
		internal static void oXn3(LayoutGraph graph, IList<Node> nodes, IList<Edge> edges, IMapper<Edge, double> betweenness, bool undirected, IMapper<Edge, double> weights)
		{
			if (graph.Edges.Count == 0)
			{
				return;
			}
			graph.Call_resetChanges();
			int numNodes = graph.Nodes.Count;
			// Tie tolerance: a new distance within 0.01 of the stored one adds a predecessor
			// instead of replacing the list. For example, stored 5.0 and new 5.005 keep both
			// edges, and the key stays 5.0.
			double EPSILON = 0.01;
			double temp, another;
			IMapper<Node, double> numPathsFromSource = ArrayMappers.CreateNodeMapper<double>(new double[numNodes]);
			// Tentative distance per node, used as the queue key; distance holds the final value
			// fixed when the node leaves the queue, and contained marks settled nodes.
			IMapper<Node, double> neighborOfSDistancePq = ArrayMappers.CreateNodeMapper<double>(new double[numNodes]);
			IMapper<Node, List<object>> pred = ArrayMappers.CreateNodeMapper<List<object>>(new List<object>[numNodes]);
			IMapper<Node, double> distance = ArrayMappers.CreateNodeMapper<double>(new double[numNodes]);
			IMapper<Node, double> lastDistanceFromSource = ArrayMappers.CreateNodeMapper<double>(new double[numNodes]);
			IMapper<Node, bool> contained = ArrayMappers.CreateNodeMapper<bool>(new bool[numNodes]);
			IMapper<Node, double> nCrossings = ArrayMappers.CreateNodeMapper<double>(new double[numNodes]);
			IMapper<Edge, double> e = ArrayMappers.CreateEdgeMapper<double>(new double[graph.Edges.Count]);
			NodePriorityQueue comp = new NodePriorityQueue(graph);
			LayoutAbortController abortController = graph.Context.LayoutAbortController;
			foreach (Node temp_aux in nodes)
			{
				abortController.checkAbortTime();
				Node s = temp_aux;
				List<Node> S = new List<Node>();
				foreach (Edge edge in edges)
				{
					e[edge] = 0;
				}
				foreach (Node node in nodes)
				{
					pred[node] = new List<object>();
					nCrossings[node] = 0;
					lastDistanceFromSource[node] = 0;
					if (node != s)
					{
						numPathsFromSource[node] = 0;
						contained[node] = false;
						distance[node] = double.MaxValue;
						neighborOfSDistancePq[node] = double.MaxValue;
					}
					else
					{
						numPathsFromSource[node] = 1;
						distance[node] = 0;
						// The source is settled up front and never enters the queue, so its count
						// of 1 is the base for all others.
						contained[node] = true;
					}
				}
				comp.Clear();
				// The source's neighbours are seeded straight from the edge weights. If there are
				// parallel edges, the lightest one sets the key, and edges tied with it within the
				// tolerance are all kept.
				for (Edge key0 = s.FirstOutEdge; key0 != null; key0 = key0.Next)
				{
					Node actNode = key0.Target;
					// An infinite weight throws ArithmeticException before any key is set.
					if (weights[key0] == double.PositiveInfinity)
					{
						throw new ArithmeticException("Edge weight between " + s + " and " + actNode + " overflows double");
					}
					if (comp.Contains(actNode) && System.Math.Abs(weights[key0] - neighborOfSDistancePq[actNode]) < EPSILON)
					{
						pred[actNode].Add(key0);
					}
					else if (!comp.Contains(actNode) || weights[key0] < neighborOfSDistancePq[actNode])
					{
						// A strictly lighter edge, or the first edge to this neighbour, sets the
						// key and makes this edge the sole predecessor.
						neighborOfSDistancePq[actNode] = weights[key0];
						if (!comp.Contains(actNode))
						{
							comp.Add(actNode, neighborOfSDistancePq[actNode]);
						}
						else
						{
							comp.DecreasePriority(actNode, neighborOfSDistancePq[actNode]);
						}
						List<object> temp_list = pred[actNode];
						temp_list.Clear();
						temp_list.Add(key0);
						pred[actNode] = temp_list;
					}
				}
				// With the flag false, the source's in-edges seed their source nodes by the same
				// rules.
				if (!undirected)
				{
					for (Edge key0 = s.FirstInEdge; key0 != null; key0 = key0.NextLinked)
					{
						Node actNode = key0.Source;
						if (comp.Contains(actNode) && System.Math.Abs(weights[key0] - neighborOfSDistancePq[actNode]) < EPSILON)
						{
							pred[actNode].Add(key0);
						}
						else if (!comp.Contains(actNode) || weights[key0] < neighborOfSDistancePq[actNode])
						{
							neighborOfSDistancePq[actNode] = weights[key0];
							if (!comp.Contains(actNode))
							{
								comp.Add(actNode, neighborOfSDistancePq[actNode]);
							}
							else
							{
								comp.DecreasePriority(actNode, neighborOfSDistancePq[actNode]);
							}
							List<object> temp_list2 = pred[actNode];
							temp_list2.Clear();
							temp_list2.Add(key0);
							pred[actNode] = temp_list2;
						}
					}
				}
				// S starts with the source and then grows in settling order, which is order of
				// nondecreasing distance.
				S.Add(s);
				while (!comp.Empty)
				{
					Node t = comp.RemoveMin();
					S.Add(t);
					// The removed key becomes the final distance, and contained stops later
					// relaxations from changing it.
					distance[t] = neighborOfSDistancePq[t];
					contained[t] = true;
					List<object> temp_list3 = pred[t];
					// The path count is summed here, not during relaxation, because the
					// predecessor list can still be replaced until the node settles. Every
					// predecessor is already settled at this point.
					for (int i = temp_list3.Count - 1; i >= 0; i--)
					{
						numPathsFromSource[t] = numPathsFromSource[t] + numPathsFromSource[((Edge)temp_list3[i]).Opposite(t)];
					}
					// Infinity here means the path count overflowed, which throws
					// ArithmeticException.
					if (numPathsFromSource[t] == double.PositiveInfinity)
					{
						throw new ArithmeticException("Number of Paths between " + s + " and " + t + " overflows double");
					}
					for (Edge edge0 = t.FirstOutEdge; edge0 != null; edge0 = edge0.Next)
					{
						Node actNode = edge0.Target;
						// Only unsettled nodes are relaxed.
						if (!contained[actNode])
						{
							temp = distance[t] + weights[edge0];
							another = neighborOfSDistancePq[actNode];
							// An infinite sum of distance and weight throws ArithmeticException.
							if (temp == double.PositiveInfinity)
							{
								throw new ArithmeticException("Distance between " + s + " and " + t + " overflows double");
							}
							// Within tolerance this is another shortest path, so the edge joins
							// the predecessor list and the key is kept.
							if (System.Math.Abs(temp - another) < EPSILON)
							{
								List<object> temp_list4 = pred[actNode];
								temp_list4.Add(edge0);
								pred[actNode] = temp_list4;
							}
							else if (temp < another)
							{
								// Strictly shorter: lower the key, add the node to the queue on
								// first reach, and restart its predecessor list with this edge.
								neighborOfSDistancePq[actNode] = temp;
								if (!comp.Contains(actNode))
								{
									comp.Add(actNode, neighborOfSDistancePq[actNode]);
								}
								else
								{
									comp.DecreasePriority(actNode, neighborOfSDistancePq[actNode]);
								}
								List<object> temp_list5 = pred[actNode];
								temp_list5.Clear();
								temp_list5.Add(edge0);
								pred[actNode] = temp_list5;
							}
						}
					}
					// The same relaxation runs over in-edges when the flag is false.
					if (!undirected)
					{
						for (Edge edge0 = t.FirstInEdge; edge0 != null; edge0 = edge0.NextLinked)
						{
							Node actNode = edge0.Source;
							if (!contained[actNode])
							{
								temp = distance[t] + weights[edge0];
								another = neighborOfSDistancePq[actNode];
								if (temp == double.PositiveInfinity)
								{
									throw new ArithmeticException("Distance between " + s + " and " + t + " overflows double");
								}
								if (System.Math.Abs(temp - another) < EPSILON)
								{
									List<object> temp_list6 = pred[actNode];
									temp_list6.Add(edge0);
									pred[actNode] = temp_list6;
								}
								else if (temp < another)
								{
									neighborOfSDistancePq[actNode] = temp;
									if (!comp.Contains(actNode))
									{
										comp.Add(actNode, neighborOfSDistancePq[actNode]);
									}
									else
									{
										comp.DecreasePriority(actNode, neighborOfSDistancePq[actNode]);
									}
									List<object> temp_list7 = pred[actNode];
									temp_list7.Clear();
									temp_list7.Add(edge0);
									pred[actNode] = temp_list7;
								}
							}
						}
					}
				}
				// Back-propagation in reverse settling order, using the same formula as GXnE and
				// adding into betweenness.
				while (S.Count != 0)
				{
					Node w = CollectionOps.RemoveLast(S);
					List<object> temp_list8 = pred[w];
					for (int i = temp_list8.Count - 1; i >= 0; i--)
					{
						Edge actEdge = (Edge)temp_list8[i];
						Node v = actEdge.Opposite(w);
						nCrossings[v] = nCrossings[v] + numPathsFromSource[v] * (nCrossings[w] + 1) / numPathsFromSource[w];
						e[actEdge] = numPathsFromSource[v] * (nCrossings[w] + 1) / numPathsFromSource[w];
						betweenness[actEdge] = betweenness[actEdge] + e[actEdge];
					}
				}
			}
			// Scratch maps are released through the graph once all sources are done.
			graph.DisposeDataMap<double>(numPathsFromSource);
			graph.DisposeDataMap<List<object>>(pred);
			graph.DisposeDataMap<double>(distance);
			graph.DisposeDataMap<bool>(contained);
			graph.DisposeDataMap<double>(e);
			graph.DisposeDataMap<double>(neighborOfSDistancePq);
			graph.DisposeDataMap<double>(nCrossings);
			graph.DisposeDataMap<double>(lastDistanceFromSource);
		}
	}
}
