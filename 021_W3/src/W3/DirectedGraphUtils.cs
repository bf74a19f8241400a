using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	///<summary>
	///Offers services working with directed graph relations.
	///</summary>
	///<remarks>
	///<P>
	///Directed graph semantics do not specify a certain order of the nodes in. For instance, a certain set of nodes which is connected with directed edges does not have a single beginning or a single point that is reachable from all other nodes.
	///</P>
	///<P>
	///Nonetheless, it is often advantageous to impose an order into directed graphs--for instance, in layout graphs. Imposing a topological order onto a directed acyclic graph makes working with that graph easier in many cases.
	///</P>
	///</remarks>
	internal static class DirectedGraphUtils
	{
		///<summary>
		///Adds transitive edges to ensure reachability of the nodes.
		///</summary>
		///<remarks>
		///<P>
		///The resulting layout graph will preserve its content, which means that the existing nodes and edges will remain associated with the input nodes.
		///</P>
		///<P>
		///A node will be connected with another by a new edge if that node has been reachable via the original graph structure. Hence the ensurance of the reachability of all nodes in the resulting directed graph.
		///</P>
		///<P>
		///The newly introduced edges are appended to the original edges. All out edges are sorted by increasing position in the topological order.
		///</P>
		///</remarks>
		///<param name="graph">
		///The directed acyclic graph for which to provide nodes with reachability.
		///</param>
		///<param name="addedEdges">
		///Can be optionally used to collect edges that were added for reachability.<br/>
		///The provided collection will be filled.
		///</param>
		public static void EnsureReachability([NotNull]LayoutGraph graph, [CanBeNull]ICollection<Edge> addedEdges = null)
		{
			// This throws ArgumentException for a cyclic graph, before anything is changed.
			int[] nodeIndexToTopo=ComputeSortedOutEdges(graph);
			YList<Node> topo=TopologicalSorting.SortByOrder(graph,nodeIndexToTopo);
			YList<YList<Node>> chains=new YList<YList<Node>>();
			PartitionIntoChains(topo,chains);
			YList<Node>[] chainsArr=chains.ToArray();
			// A fresh topological list is passed here, because the partition step has emptied the
			// first list.
			int[][] firstReachable=ComputeFirstReachable(chainsArr,TopologicalSorting.SortByOrder(graph,nodeIndexToTopo),nodeIndexToTopo);
			foreach(Node v in graph.Nodes)
			{
				int v_id=nodeIndexToTopo[v.Index];
				for (int i = 0; i < chainsArr.Length; i++)
				{
					foreach(Node u in chainsArr[i])
					{
						// Node u in chain i is reachable from v exactly when its topological
						// position is at least the first reachable position of chain i from v. A
						// chain is a path, so reaching one of its nodes also reaches every later
						// node in that chain. Existing edges and self loops are skipped.
						if (firstReachable[i][v_id] <= nodeIndexToTopo[u.Index] && !ReferenceEquals(v, u) && v.GetEdgeTo(u) == null)
						{
							// Appending with RelativePosition.After leaves the existing edge order
							// in place. The new edges are not re-sorted.
							Edge newEdge = graph.CreateEdge(v, u, null, RelativePosition.After, null, RelativePosition.After);
							if (addedEdges != null)
							{
								addedEdges.Add(newEdge);
							}
						}
					}
				}
			}
		}

		///<summary>
		///Removes transitive edges from a directed acyclic graph.
		///</summary>
		///<remarks>
		///<P>
		///This method computes the transitive edges of a given directed acyclic graph. If no collection is provided, these edges are removed, so that the resulting graph will have the same reachability relation as the input graph. If a collection is provided, the transitive edges are only added to it and stay in the graph.
		///</P>
		///<P>
		///The provided nodes will keep their association to the input nodes.
		///</P>
		///</remarks>
		public static void RemoveTransitiveEdges([NotNull]LayoutGraph graph, [CanBeNull]ICollection<Edge> transitiveEdges = null)
		{
			int[] nodeIndexToTopo=ComputeSortedOutEdges(graph);
			Node[] topo=TopologicalSorting.SortByOrder(graph,nodeIndexToTopo).ToArray();
			int size=nodeIndexToTopo.Length;
			bool[][] isReachable=ArrayOps.NewJaggedArray<bool>(size,size);
			bool[] visited=new bool[size];
			bool[] markedTransitiveEdges;
			if (transitiveEdges != null)
			{
				markedTransitiveEdges = new bool[graph.Edges.Count];
			}
			else
			{
				markedTransitiveEdges = null;
			}
			{
				Node headNode, targetNode;
				
				// for all nodes u of G in reverse topological order do
				for (int i = size - 1; i > -1; i--)
				{
					// reset all reachability properties
					for(int j = 0; j < size; j++)
					{
						isReachable[i][j] = false;
					}
					isReachable[i][i]=true;
					visited[i]=true;
					// head of current node, by definition, in topological pos i
					headNode = topo[i];
					// for all nodes v with (u, v) in E do
					for(Edge e=headNode.FirstOutEdge; e!=null; e=e.Next)
					{
						// look at all adjacent nodes
						targetNode=e.Target;
						int j = nodeIndexToTopo[targetNode.Index];
						if (!visited[j])
						{
							// target node not yet known as reachable:
							// everything reachable from it is reachable from the current node
							for (int k = j; k < size; k++)
							{
								// The visited flag keeps a node reached through several targets
								// from being copied again, so each row position is set at most
								// once per i.
								if (isReachable[j][k] && !visited[k])
								{
									visited[k] = true;
									isReachable[i][k] = true;
								}
							}
						}
						// Only positions strictly between i and j can lie on a longer path from i
						// to j, because a path in a DAG strictly increases the topological
						// position.
						for (int k = i + 1; k < j; k++)
						{
							if (isReachable[i][k] && isReachable[k][j])
							{
								if (transitiveEdges != null)
								{
									// The shorter of the two adjacency lists is scanned, either
									// the target's in edges or the head's out edges. Parallel
									// edges from head to target are all caught.
									if (targetNode.InDegree < headNode.OutDegree)
									{
										for(Edge inEdge=targetNode.FirstInEdge; inEdge!=null; inEdge=inEdge.NextLinked)
										{
											// An edge is recorded only once even if several
											// intermediate positions k prove it transitive.
											if (ReferenceEquals(inEdge.Source, headNode) && !(markedTransitiveEdges[inEdge.Index]))
											{
												markedTransitiveEdges[inEdge.Index] = true;
												transitiveEdges.Add(inEdge);
											}
										}
									}
									else
									{
										for(Edge outEdge=headNode.FirstOutEdge; outEdge!=null; outEdge=outEdge.Next)
										{
											if (ReferenceEquals(outEdge.Target, targetNode) && !(markedTransitiveEdges[outEdge.Index]))
											{
												markedTransitiveEdges[outEdge.Index] = true;
												transitiveEdges.Add(outEdge);
											}
										}
									}
								}
								else
								{
									// k is an intermediate node which connects nodes i and j
									// connection already in place: edge (i, j)
									// => remove edge (i, j)
									if (targetNode.InDegree < headNode.OutDegree)
									{
										for(Edge inEdge = targetNode.FirstInEdge; inEdge!=null; inEdge=inEdge.NextLinked)
										{
											if (ReferenceEquals(inEdge.Source, headNode))
											{
												// Removing from the in list while iterating is
												// tolerated here only because the next link is read
												// after the removal. Every parallel copy of the edge
												// is removed.
												graph.Remove(inEdge);
											}
										}
									}
									else
									{
										for(Edge outEdge=headNode.FirstOutEdge; outEdge!=null; outEdge=outEdge.Next)
										{
											if (ReferenceEquals(outEdge.Target, targetNode))
											{
												graph.Remove(outEdge);
											}
										}
									}
								}
							}
						}
					}
					// The visited flags are reset only for the positions reached from i, so
					// clearing costs the size of that row rather than a full pass over the array.
					for (int j = i; j < size; j++)
					{
						if (isReachable[i][j])
						{
							visited[j] = false;
						}
					}
				}
			}
		}
		///<summary>
		///Tries to connect each visible <see cref="Node">Node</see> to its first visible predecessors or successors in visit order.
		///</summary>
		///<remarks>
		///<P>
		///Each visible node of the graph will be connected with the first visible predecessors or successors that is reachable in minimal visit order of nodes. Search for (transitive) connectors will stop, when a visible node has been encountered.
		///</P>
		///</remarks>
		///<returns>
		///The collection of edges that were added.
		///</returns>
		[NotNull]
		public static IEnumerable<Edge> GetDanglingTransitiveEdges([NotNull]LayoutGraph graph, [NotNull]IMapper<Node, bool> visibleNode, bool addOutEdges)
		{
			List<Node> visibleNodes=new List<Node>();
			foreach(Node v in graph.Nodes)
			{
				if (visibleNode[v])
				{
					visibleNodes.Add(v);
				}
			}
			YList<Edge> addedEdges=new YList<Edge>();
			foreach(Node v in visibleNodes)
			{
				if (addOutEdges)
				{
					// Both directions are searched, so each visible node gains edges from its
					// nearest visible ancestors and to its nearest visible descendants. A pair can
					// therefore be added twice, once from each end.
					foreach (Node u in ComputeClosestVisibleNeighborsDfs(v, visibleNode, new InNeighborsEnumerable()))
					{
						addedEdges.Add(graph.CreateEdge(u, v, null, RelativePosition.After, null, RelativePosition.After));
					}
					foreach (Node u in ComputeClosestVisibleNeighborsDfs(v, visibleNode, new OutNeighborsEnumerable()))
					{
						addedEdges.Add(graph.CreateEdge(v, u, null, RelativePosition.After, null, RelativePosition.After));
					}
				}
				else
				{
					// In the undirected case each pair of nodes is found from both ends, so two
					// opposite edges can be created.
					foreach (Node u in ComputeClosestVisibleNeighborsDfs(v, visibleNode, new UndirectedNeighborsEnumerable()))
					{
						addedEdges.Add(graph.CreateEdge(v, u, null, RelativePosition.After, null, RelativePosition.After));
					}
				}
			}
			return addedEdges;
		}
		private static YList<Node> ComputeClosestVisibleNeighborsDfs(Node root, IMapper<Node, bool> visibleNode, Neighbors neighbors)
		{
			HashSet<Node> visited=new HashSet<Node>();
			visited.Add(root);
			YList<Node> result=new YList<Node>();
			YList<Node> stack=new YList<Node>();
			// Direct neighbours are marked as visited up front. A visible direct neighbour is
			// never reported, since it is already adjacent, and the search never passes through a
			// visible node.
			foreach(Node u in neighbors.GetNeighbors(root))
			{
				visited.Add(u);
				if (!visibleNode[u])
				{
					stack.Add(u);
				}
			}
			while (stack.tRP != 0)
			{
				// The search goes depth first and stops at visible nodes, which are collected but
				// not expanded. The HashSet means each node is reported at most once per root.
				Node current=stack.Pop();
				foreach(Node u in neighbors.GetNeighbors(current))
				{
					if (visited.Add(u))
					{
						if (visibleNode[u])
						{
							result.Add(u);
						}
						else
						{
							stack.Add(u);
						}
					}
				}
			}
			return result;
		}

		// partitions the nodes in the list into chains
		// where each chain consists of nodes connected with edges in forward reachability direction
		// the nodes are removed from the sorted list 'topo'
		private static void PartitionIntoChains(YList<Node> topo, YList<YList<Node>> chains)
		{
			// as long as we have nodes to process
			while (topo.tRP != 0)
			{
				// create a new chain
				YList<Node> chain = new YList<Node>();
				// Each chain is built greedily. Starting from the first remaining node in
				// topological order, the pass keeps taking the next node that has a direct edge
				// from the current chain end. For example, with edges a→b, b→d and a topological
				// order a, b, c, d, the first chain is a, b, d and the second chain is c.
				Node v = topo.First;
				topo.Remove(v);
				chain.Add(v);
				Node u;
				ListCell<Node> nCell=topo.FirstCell;
				ListCell<Node> next;
				for (; nCell != null; nCell = next)
				{
					next = nCell.Next;
					u = nCell.Info;
					// is there an edge from v to u?
					if (v.GetEdgeTo(u) != null)
					{
						// remove u from visit order
						topo.RemoveCell(nCell);
						chain.Add(u);
						v = u;
					}
				}
				chains.Add(chain);
			}
		}

		// computes for each chain r and topological position v the smallest topological position
		// of a node in chain r that is reachable from v
		private static int[][] ComputeFirstReachable(YList<Node>[] chains, YList<Node> topo, int[] topo2Indices)
		{
			int[] topoChain=new int[topo2Indices.Length];
			int[][] firstReachable;
			ICursor<Node> nCursor;
			for (int r=0; r < chains.Length; r++)
			{
				foreach(Node n in chains[r])
				{
					topoChain[topo2Indices[n.Index]] = r;
				}
			}
			firstReachable=ArrayOps.NewJaggedArray<int>(chains.Length,topoChain.Length);
			for (int i = 0; i < chains.Length; i++)
			{
				for (int j = 0; j < topoChain.Length; j++)
				{
					// int.MaxValue marks that no node of that chain is reachable. This value never
					// passes the <= test in EnsureReachability.
					firstReachable[i][j] = int.MaxValue;
				}
			}
			// The list is walked from last to first, so every successor's row is complete before
			// its predecessors read it.
			nCursor=topo.GetCursor();
			nCursor.ToLast();
			while (nCursor.Ok)
			{
				int t=topo2Indices[nCursor.Current.Index];
				{
					foreach(Edge e in nCursor.Current.OutEdges)
					{
						int topoU=topo2Indices[e.Target.Index];
						// The reachability row of the target is merged only when the target is the
						// earliest reachable node of its own chain. A later target's row is
						// already covered by an earlier node on that chain, which reaches it.
						if (topoU <= firstReachable[topoChain[topoU]][topoU])
						{
							for (int r = 0; r < chains.Length; r++)
							{
								firstReachable[r][t] = Math.Min(firstReachable[r][t], firstReachable[r][topoU]);
							}
						}
					}
				}

				// The node's own position is set last, after its successors have been merged, so
				// the node counts as reachable from itself within its chain.
				firstReachable[topoChain[t]][t] = t;
				nCursor.Previous();
			}
			return firstReachable;
		}
		// computes a topological order, sorts the out edges of all nodes accordingly,
		// and returns an array that assigns nodes to their topological positions
		private static int[] ComputeSortedOutEdges(LayoutGraph graph)
		{
			// the return value, maps a node to its position in the topological order
			int[] map=new int[graph.Nodes.Count];
			bool acyclic=W3.TopologicalSorting.IsAcyclic(graph,map);
			if (!acyclic)
			{
				throw new ArgumentException("Graph must be acyclic for this operation");
			}
			DirectedGraphUtils.TargetOrderComparer comparator=new DirectedGraphUtils.TargetOrderComparer();
			comparator.NodeToTopo = W3.ArrayMappers.CreateNodeMapper<int>(map);
			// Sorting the out edges by target position lets the transitive edge scan see the
			// nearer targets first.
			graph.SortEdges(null, comparator.Compare);
			return map;
		}
		internal interface Neighbors
		{
			ILinkedItemEnumerable<Node> GetNeighbors(Node n);
		}

		internal sealed class UndirectedNeighborsEnumerable : Neighbors
		{
			public ILinkedItemEnumerable<Node> GetNeighbors(Node n)
			{
				return n.Neighbors;
			}
		}

		internal sealed class InNeighborsEnumerable : Neighbors
		{
			public ILinkedItemEnumerable<Node> GetNeighbors(Node n)
			{
				return n.Predecessors;
			}
		}

		internal sealed class OutNeighborsEnumerable : Neighbors
		{
			public ILinkedItemEnumerable<Node> GetNeighbors(Node n)
			{
				return n.Successors;
			}
		}

		private sealed class TargetOrderComparer
		{
			public IMapper<Node, int> NodeToTopo;
			internal int Compare(Edge edge1, Edge edge2)
			{
				return W3.IEnumerableExtensions.Compare(NodeToTopo[edge1.Target], NodeToTopo[edge2.Target]);
			}
		}
	}
}
