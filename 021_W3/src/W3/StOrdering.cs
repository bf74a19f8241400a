/*
 * Orders the nodes starting from a chosen edge, whose target is numbered 1 and whose source 2. A
 * depth-first search assigns numbers, low points, parent edges and low-point edges. A second pass
 * walks a growing list and, for each unvisited edge, inserts a path of unvisited nodes after the
 * current cell. All per-node and per-edge maps are created anew on each call and disposed before
 * returning.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class StOrdering
	{
		internal LayoutGraph graph;

		internal IMapper<Node, DfsInfo> dfsInfos;

		internal IMapper<Node, bool> visited;

		internal IMapper<Node, Edge> parentEdges;

		internal IMapper<Node, Edge> lowPointEdges;

		internal IMapper<Edge, bool> edgeVisited;

		public StOrdering(LayoutGraph graph)
		{
			this.graph = graph;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public YList<Node> GetOrder()
		{
			// The start edge is the first node's first edge that is not a self-loop.
			Node node = graph.Nodes.First;
			Edge edge = null;
			foreach (Edge edge2 in node.Edges)
			{
				if (!edge2.SelfLoop)
				{
					edge = edge2;
					break;
				}
			}
			return ComputeOrder(edge);
		}

		public YList<Node> ComputeOrder(Edge stEdge)
		{
			YList<Node> yList = new YList<Node>();
			visited = graph.CreateNodeDataMap<bool>();
			dfsInfos = graph.CreateNodeDataMap<DfsInfo>();
			parentEdges = graph.CreateNodeDataMap<Edge>();
			lowPointEdges = graph.CreateNodeDataMap<Edge>();
			edgeVisited = graph.CreateEdgeDataMap<bool>();
			Edge edge = stEdge;
			Node source = edge.Source;
			Node target = edge.Target;
			// Both endpoints record the start edge as parent, so the tree-edge test below treats
			// it like any other parent edge.
			parentEdges[target] = edge;
			parentEdges[source] = edge;
			foreach (Node node in graph.Nodes)
			{
				dfsInfos[node] = new DfsInfo();
			}
			DfsInfo targetInfo = dfsInfos[target];
			// The target takes number 1 up front, so the search from the source never descends
			// into it.
			targetInfo.Number = 1;
			targetInfo.LowPoint = 1;
			Dfs(source, dfsInfos[source], 2);
			visited[source] = true;
			visited[target] = true;
			edgeVisited[edge] = true;
			YList<Node> order = new YList<Node>();
			order.Push(target);
			order.Push(source);
			YList<Node> path = new YList<Node>();
			// Cells inserted after the current cell are reached later in this same loop, so every
			// path added is processed in turn.
			for (ListCell<Node> cell = order.FirstCell; cell != null; cell = cell.Next)
			{
				Node current = cell.Info;
				yList.AddLast(current);
				foreach (Edge edge2 in current.Edges)
				{
					edge = edge2;
					if (!edgeVisited[edge])
					{
						edgeVisited[edge] = true;
						Node node2 = edge.Opposite(current);
						if (current != node2)
						{
							path.Clear();
							// A tree edge to a child follows low-point edges. A back edge to a
							// higher-numbered node follows parent edges instead. Either walk stops
							// at the first visited node.
							if (parentEdges[node2] == edge)
							{
								CollectPath(node2, path, lowPointEdges);
							}
							else
							{
								int number = dfsInfos[node2].Number;
								if (dfsInfos[current].Number < number)
								{
									CollectPath(node2, path, parentEdges);
								}
							}
							for (ListCell<Node> pathCell = path.FirstCell; pathCell != null; pathCell = pathCell.Next)
							{
								order.InsertAfter(pathCell.Info, cell);
							}
						}
					}
				}
			}
			graph.DisposeDataMap(visited);
			graph.DisposeDataMap(dfsInfos);
			graph.DisposeDataMap(parentEdges);
			graph.DisposeDataMap(lowPointEdges);
			graph.DisposeDataMap(edgeVisited);
			return yList;
		}

		/// <summary>
		/// Assigns preorder numbers and returns the next free one. LowPoint becomes the lowest
		/// number reachable from the subtree plus one edge, and lowPointEdges records the edge
		/// leading towards it.
		/// </summary>
		private int Dfs(Node node, DfsInfo info, int number)
		{
			info.Number = number;
			info.LowPoint = number;
			int next = number + 1;
			foreach (Edge edge in node.Edges)
			{
				Node opposite = edge.Opposite(node);
				if (opposite == node)
				{
					continue;
				}
				DfsInfo oppositeInfo = dfsInfos[opposite];
				if (oppositeInfo.Number == 0)
				{
					parentEdges[opposite] = edge;
					next = Dfs(opposite, oppositeInfo, next);
					if (oppositeInfo.LowPoint < info.LowPoint)
					{
						info.LowPoint = oppositeInfo.LowPoint;
						lowPointEdges[node] = edge;
					}
				}
				else if (oppositeInfo.Number < info.LowPoint)
				{
					info.LowPoint = oppositeInfo.Number;
					lowPointEdges[node] = edge;
				}
			}
			return next;
		}

		/// <summary>
		/// Marks each node and edge it walks as visited, so no later path reuses them.
		/// </summary>
		private void CollectPath(Node node, YList<Node> path, IMapper<Node, Edge> nextEdges)
		{
			while (!visited[node])
			{
				Edge edge = nextEdges[node];
				path.Push(node);
				visited[node] = true;
				edgeVisited[edge] = true;
				node = edge.Opposite(node);
			}
		}

		internal sealed class DfsInfo
		{
			/// <summary>
			/// A Number of 0 marks a node not yet reached by the search.
			/// </summary>
			internal int Number;

			internal int LowPoint;
		}
	}
}
