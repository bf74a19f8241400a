/*
 * Produces a node order by peeling nodes one at a time from a degree-keyed bucket queue, recording
 * for each the edges among its neighbors and adding artificial edges when fewer than degree minus
 * one exist. After the peeling, the recorded edges are removed, the longest tree path of what
 * remains gives the starting sequence, and InsertRemainingNodes weaves the other nodes in next to
 * a placed neighbor. GetNodeSequence wraps this: unless the flags say the graph already is
 * connected or biconnected, it adds edges to make it so and removes them afterwards. currentGraph
 * carries the graph between these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// A subgraph decomposition that orders the nodes according to an ear decomposition
	/// using an incremental construction.
	/// One incrementally adds a node and up to degree-1 many edges
	/// to the current structure. The resulting list
	/// of nodes is an order according to this incremental construction.
	/// </summary>
	internal sealed class EarDecomposition : INodeSequencer
	{
		/// <summary>
		/// Edges added for connectivity are popped off the graph once ComputeOrder returns, while
		/// ComputeOrder itself removes the artificial edges it creates.
		/// </summary>
		public IEnumerable<Node> GetNodeSequence(LayoutGraph graph)
		{
			currentGraph = graph;
			YList<Edge> addedEdges = new YList<Edge>();
			if (!zXGK())
			{
				addedEdges = GraphConnectivity.MakeConnected(graph);
			}
			if (!RXG9())
			{
				addedEdges.Splice(GraphConnectivity.MakeBiconnected(graph));
			}
			YList<Node> result = ComputeOrder();
			while (addedEdges.tRP != 0)
			{
				graph.Remove(addedEdges.Pop());
			}
			return result;
		}


		[SpecialName]
		public bool zXGK()
		{
			return assumeConnected;
		}


		/// <summary>
		/// Dropping the connected assumption also drops the biconnected one, and vXGc does the
		/// reverse, so biconnected always implies connected.
		/// </summary>
		[SpecialName]
		public void aXGb(bool value)
		{
			assumeConnected = value;
			if (!assumeConnected)
			{
				assumeBiconnected = false;
			}
		}


		[SpecialName]
		public bool RXG9()
		{
			return assumeBiconnected;
		}


		[SpecialName]
		public void vXGc(bool value)
		{
			assumeBiconnected = value;
			if (assumeBiconnected)
			{
				assumeConnected = true;
			}
		}


		/// <summary>
		/// With fewer than three nodes there is nothing to peel, so the nodes are returned in graph
		/// order.
		/// </summary>
		internal YList<Node> ComputeOrder()
		{
			if (currentGraph.Nodes.Count < 3)
			{
				return currentGraph.Nodes.ToYList<Node>();
			}
			IMapper<Node, int> marks = currentGraph.CreateNodeDataMap<int>();
			IMapper<Node, bool> covered = currentGraph.CreateNodeDataMap<bool>();
			IMapper<Edge, bool> artificialEdges = currentGraph.CreateEdgeDataMap<bool>();
			IMapper<Node, int> degrees = Mappers.FromDelegate<Node, int>(delegate(Node o)
			{
				return o.Degree;
			}, null);
			NodeBucketQueue queue = new NodeBucketQueue(currentGraph, degrees, 0, GetMaxDegree(currentGraph));
			int remaining = currentGraph.Nodes.Count;
			YList<Edge> allEarEdges = new YList<Edge>();
			YList<Edge> earEdges = new YList<Edge>();
			LayoutGraphHider layoutGraphHider = new LayoutGraphHider(currentGraph);
			for (; remaining > 3; remaining--)
			{
				Node node = queue.PopFirst();
				// Using remaining as the mark gives each round a unique stamp: remaining drops by
				// one per round, so marks left from earlier rounds never match and the maps need
				// no clearing.
				int mark = remaining;
				foreach (Node neighbor in node.Neighbors)
				{
					marks[neighbor] = mark;
					covered[neighbor] = false;
				}
				foreach (Node neighbor in node.Neighbors)
				{
					foreach (Edge edge in neighbor.OutEdges)
					{
						// Only out edges are scanned, so each edge between two neighbors is
						// collected once, from its source.
						if (marks[edge.Target] == remaining)
						{
							earEdges.Add(edge);
							covered[edge.Source] = true;
							covered[edge.Target] = true;
						}
					}
				}
				// A node of degree d needs d - 1 ear edges. For degree 4 with only one edge among
				// the neighbors, uncovered neighbors are first paired up, so two uncovered
				// neighbors get one artificial edge between them.
				if (earEdges.Count < node.Degree - 1)
				{
					Node unpaired = null;
					foreach (Node neighbor in node.Neighbors)
					{
						if (marks[neighbor] == remaining && !covered[neighbor])
						{
							if (unpaired == null)
							{
								unpaired = neighbor;
							}
							else
							{
								Edge pairEdge = currentGraph.CreateEdge(unpaired, neighbor, null, RelativePosition.After, null, RelativePosition.After);
								artificialEdges[pairEdge] = true;
								earEdges.Add(pairEdge);
								unpaired = null;
							}
						}
					}
					// A leftover neighbor without a partner is joined to the first other neighbor
					// it is not yet adjacent to.
					if (unpaired != null)
					{
						foreach (Node neighbor in node.Neighbors)
						{
							if ((object)neighbor != (object)unpaired && neighbor.GetConnectingEdge(unpaired) == null)
							{
								Edge singleEdge = currentGraph.CreateEdge(unpaired, neighbor, null, RelativePosition.After, null, RelativePosition.After);
								artificialEdges[singleEdge] = true;
								earEdges.Add(singleEdge);
								break;
							}
						}
					}
					// If the count is still short, the neighbor of least degree is joined to other
					// neighbors until the count reaches d - 1 or no neighbor is left to join.
					if (earEdges.Count < node.Degree - 1)
					{
						int minDegree = int.MaxValue;
						Node minDegreeNode = null;
						foreach (Node neighbor in node.Neighbors)
						{
							if (neighbor.Degree < minDegree)
							{
								minDegreeNode = neighbor;
								minDegree = neighbor.Degree;
							}
						}
						foreach (Node neighbor in node.Neighbors)
						{
							if (minDegreeNode.GetConnectingEdge(neighbor) == null && (object)minDegreeNode != (object)neighbor)
							{
								Edge fillEdge = currentGraph.CreateEdge(minDegreeNode, neighbor, null, RelativePosition.After, null, RelativePosition.After);
								artificialEdges[fillEdge] = true;
								earEdges.Add(fillEdge);
								if (earEdges.Count >= node.Degree - 1)
								{
									break;
								}
							}
						}
					}
				}
				// Hiding the node lowers each neighbor's degree by one, while each artificial edge
				// raises both of its ends. The queue is updated before the hide so it holds the
				// degrees that the next round will see.
				foreach (Node neighbor in node.Neighbors)
				{
					queue.Decrement(neighbor);
				}
				foreach (Edge earEdge in earEdges)
				{
					if (artificialEdges[earEdge])
					{
						queue.Increment(earEdge.Source);
						queue.Increment(earEdge.Target);
					}
				}
				allEarEdges.Splice(earEdges);
				layoutGraphHider.Hide(node);
			}
			layoutGraphHider.UnhideAll();
			queue.Dispose();
			foreach (Edge edge in allEarEdges)
			{
				// Ear edges still in the graph are removed so that the path search below runs
				// without them.
				if (edge.Graph != null)
				{
					if (artificialEdges[edge])
					{
						currentGraph.Remove(edge);
					}
					else
					{
						currentGraph.Remove(edge);
					}
				}
			}
			YList<Edge> cycle = GraphPathSearch.LongestTreePath(currentGraph);
			YList<Node> order = new YList<Node>();
			// The start is the end of the first path edge that the second edge does not touch: for
			// edges a->b then b->c, a comes first. This step needs a path of at least two edges.
			Edge firstEdge = cycle[0];
			Edge secondEdge = cycle[1];
			Node current = null;
			if ((object)firstEdge.Source == (object)secondEdge.Source || (object)firstEdge.Source == (object)secondEdge.Target)
			{
				current = firstEdge.Target;
			}
			else
			{
				current = firstEdge.Source;
			}
			order.Add(current);
			// The longest tree path is open, so walking its edges from the start end adds each of
			// its nodes once; InsertRemainingNodes places the nodes off the path.
			foreach (Edge cycleEdge in cycle)
			{
				current = cycleEdge.Opposite(current);
				order.Add(current);
			}
			// Only the graph's own ear edges are restored; the artificial ones stay removed.
			foreach (Edge edge in allEarEdges)
			{
				if (!artificialEdges[edge] && edge.Graph == null)
				{
					currentGraph.Reinsert(edge);
				}
			}
			currentGraph.DisposeDataMap<bool>(covered);
			currentGraph.DisposeDataMap<bool>(artificialEdges);
			currentGraph.DisposeDataMap<int>(marks);
			InsertRemainingNodes(order);
			return order;
		}


		/// <summary>
		/// Runs only when the path missed some nodes. A node has an entry in cells exactly when it
		/// already sits in order.
		/// </summary>
		internal void InsertRemainingNodes(YList<Node> order)
		{
			if (order.Count < currentGraph.Nodes.Count)
			{
				IMapper<Node, ListCell<Node>> cells = currentGraph.CreateNodeDataMap<ListCell<Node>>();
				for (ListCell<Node> listCell = order.FirstCell; listCell != null; listCell = listCell.Next)
				{
					Node node = listCell.Info;
					cells[node] = listCell;
				}
				// Placed-neighbor counts are read live through cells, and the last argument admits
				// only unplaced nodes to the queue.
				IMapper<Node, int> placedNeighborCounts = Mappers.FromDelegate<Node, int>(delegate(Node node)
				{
					return node.Neighbors.Count(neighbor => cells[neighbor] != null);
				}, null);
				NodeBucketQueue queue = new NodeBucketQueue(currentGraph, placedNeighborCounts, 0, order.Count, Mappers.FromDelegate<Node, bool>(delegate(Node node)
				{
					return cells[node] == null;
				}, null));
				while (!queue.Empty)
				{
					Node next = queue.PopLast();
					foreach (Node neighbor in next.Neighbors)
					{
						if (cells[neighbor] != null)
						{
							ListCell<Node> neighborCell = cells[neighbor];
							// The popped node goes right after its first placed neighbor, unless
							// it is adjacent to the node in the cell uRy returns for that
							// neighbor's cell; in that case it goes before the neighbor.
							Node following = order.uRy(neighborCell).Info;
							ListCell<Node> insertedCell = null;
							insertedCell = ((next.GetConnectingEdge(following) == null) ? order.InsertAfter(next, neighborCell) : order.InsertBefore(next, neighborCell));
							cells[next] = insertedCell;
							break;
						}
					}
					// Once next is placed, each unplaced neighbor has one more placed neighbor, so
					// its count is raised.
					foreach (Node neighbor in next.Neighbors)
					{
						if (cells[neighbor] == null)
						{
							queue.Increment(neighbor);
						}
					}
				}
				currentGraph.DisposeDataMap<ListCell<Node>>(cells);
				queue.Dispose();
			}
		}


		/// <summary>
		/// Returns 0 for a graph with no nodes.
		/// </summary>
		internal int GetMaxDegree(LayoutGraph graph)
		{
			int maxDegree = 0;
			foreach (Node node in graph.Nodes)
			{
				maxDegree = Math.Max(maxDegree, node.Degree);
			}
			return maxDegree;
		}


		public EarDecomposition()
		{
		}


		private LayoutGraph currentGraph;


		private bool assumeBiconnected;


		private bool assumeConnected;
	}
}
