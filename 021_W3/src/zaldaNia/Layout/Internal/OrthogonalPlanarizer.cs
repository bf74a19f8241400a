using System;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Internal
{
	/// <summary>
	/// Creates and handles a planarization.
	/// </summary>
	class OrthogonalPlanarizer : IPlanarizer
	{
		protected PlanarizationContext context;
		protected LayoutGraph graph;  // input graph

		protected bool planarized;  // indicates planarization state
		// embedding internal objects
		protected PlanarEmbeddingAlgorithm embedder;

		/// <summary>
		/// indicates whether or not embeddings restarts for finding the embedding with the smallest crossing number  
		/// </summary>
		private bool useRestarts;
		/// <summary>
		/// indicates the number of how many times the embedding restarts for finding the embedding with the smallest crossing number  
		/// </summary>
		private int maximalRestartIterations = 50;

		// the first edge at the first node with incident edges (may be null)
		protected Edge firstEdge;
		// planarization result
		protected YList<Edge> replacementEdges;

		// refreshed by createPlanarization
		protected Node firstNode;
		protected Node lastNode;
		protected Node firstConnectedNode;

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public OrthogonalPlanarizer()
		{
			firstEdge = null;
			firstConnectedNode = null;
			firstNode = null;
			lastNode = null;
			planarized = false;
			embedder = new PlanarEmbeddingAlgorithm();
		}

		/// <summary>
		/// Specifies the number of how many times the embedding restarts for finding the embedding with the smallest crossing number.
		/// </summary>
		/// <value>Integer value indicating how many iterations are performed. The default is 50.</value>
		/// <remarks>The actual number of iterations performed maybe be smaller. 
		/// The method stops as soon as a planar embedding was found.</remarks>
		/// <seealso cref="UseRestarts"/>
		public int MaximalRestartIterations
		{
			get { return maximalRestartIterations; }
			set { maximalRestartIterations = value; }
		}

		/// <summary>
		/// Indicates whether or not to restart the embedding for minimizing the final crossing number.
		/// </summary>
		/// <value>True if the minimal crossing number but runtime is intended, false otherwise.</value>
		/// <seealso cref="MaximalRestartIterations"/>
		public bool UseRestarts
		{
			get { return useRestarts; }
			set { useRestarts = value; }
		}

		/// <summary>
		/// Gets the edges inserted during the planarization.
		/// </summary>
		/// <value>The inserted edges represented by <see cref="YList{Edge}"/>.</value>
		public YList<Edge> ReplacementEdges
		{
			get
			{
				if (planarized)
				{
					return replacementEdges;
				}
				throw new Exception("Invalid Execution Order: call 'createPlanarization' first!");
			}
		}


		/// <summary>
		/// Gets the first node of the cyclic ordering.
		/// </summary>
		/// <value>A <see cref="Node"/> instance.</value>
		public virtual Node FirstNode
		{
			get
			{
				if (planarized)
				{
					return firstNode;
				}
				throw new Exception("Invalid Execution Order: call 'assignUpward' first!");
			}
		}

		/// <summary>
		/// Gets the last node of the cyclic ordering.
		/// </summary>
		/// <value>A <see cref="Node"/> instance.</value>
		public virtual Node LastNode
		{
			get
			{
				if (planarized)
				{
					return lastNode;
				}
				throw new Exception("Invalid Execution Order: call 'assignUpward' first!");
			}
		}

		/// <summary>
		/// Creates a planarization of the graph of the specified context.
		/// </summary>
		/// <remarks>
		/// <para>The graph structure is changed according to the planarization.</para>
		/// </remarks>
		/// <param name="context">The context holding the graph to be planarized.</param>
		/// <seealso cref="UseRestarts"/>
		/// <seealso cref="MaximalRestartIterations"/>
		public virtual void Planarize(PlanarizationContext context)
		{
			this.context = context;
			firstEdge = null;

			// get graph
			graph = context.GetGraph();

			// get trivial cases
			if (graph.Nodes.Count == 0 || graph.Edges.Count == 0)
			{
				// With no nodes or no edges there is nothing to embed; an empty result still marks
				// the state as planarized so ReplacementEdges can be read.
				replacementEdges = new YList<Edge>();
				planarized = true;
				return;
			}

			// prepare the embedding algorithm
			embedder.Initialize(graph);
			embedder.SetUseRestarts(UseRestarts);

			// Indexed by Node.Index; entries hold 1-based positions in the cyclic ordering, filled
			// by createPlanarization.
			int[] nodeIndices = new int[graph.Nodes.Count];

			// create mapping from edge to index (used as general index in this instance)
			IMapper<Edge, int> edgeMap = Mappers.FromDelegate<Edge, int>(getEdgeIndex, null);

			// actual planarization
			PlanarSubgraph spqrTree = new PlanarSubgraph(graph, edgeMap);
			// The ordering must exist before the components are embedded, because embedding reads
			// the positions in nodeIndices.
			YList<Node> blockCutVertices = createPlanarization(nodeIndices, spqrTree);
			spqrTree.EmbedTriconnectedComponents(blockCutVertices, nodeIndices);

			// store the inserted edges as the result
			replacementEdges = spqrTree.ReplacingEdges;

			// create nodes mappings for faster access later
			IMapper<Node, Edge> nodesReversed = graph.CreateNodeDataMap<Edge>();
			IMapper<Node, Edge> nodesOriginal = graph.CreateNodeDataMap<Edge>();
			// Must run before assignUpward, which reads both maps; they are disposed right after
			// it.
			createNodesMapping(nodesReversed, nodesOriginal, blockCutVertices);

			YList<Edge> leftEdges = new YList<Edge>(spqrTree.LeftEdges);
			YList<Edge> rightEdges = new YList<Edge>(spqrTree.RightEdges);

			// sort the edges around each node
			assignUpward(leftEdges, rightEdges, nodesReversed, nodesOriginal, nodeIndices);

			// dispose the mappings
			graph.DisposeDataMap(nodesReversed);
			graph.DisposeDataMap(nodesOriginal);

			context.StoreLayoutOrientedShapeDescriptor();

			// assignUpward sets firstEdge only when firstConnectedNode has ordered edges;
			// otherwise the first graph edge is used. The trivial case returned earlier, so at
			// least one edge exists here.
			if (firstEdge == null)
			{
				firstEdge = graph.Edges.First;
			}
			// set main path
			context.SetMainPath(context.GetOrthogonalRepresentationContainedInEdge(firstEdge));

			// set state of the planarization
			planarized = true;
		}

		/// <summary>
		/// Computes the cyclic ordering of the nodes and stores the position of each node in the specified index array.
		/// </summary>
		/// <param name="nodeIndices">Receives the position of each node in the cyclic ordering, indexed by <see cref="Node.Index"/>.</param>
		/// <param name="spqrTree">The subgraph used to embed the triconnected components.</param>
		/// <returns>The cyclic ordering of the nodes.</returns>
		protected YList<Node> createPlanarization(int[] nodeIndices, PlanarSubgraph spqrTree)
		{
			YList<Node> blockCutVertices = new YList<Node>();
			YList<Node> cyclicOrderOfBlockCutVertices = null;

			// Each round embeds anew and keeps the ordering with the fewest inserted edges. The
			// loop stops early once a round needs none.
			if (UseRestarts && MaximalRestartIterations > 0)
			{
				// Starts at the maximum so the first round always becomes the best so far.
				int crossingNumber = Int32.MaxValue;
				for (int i = 0; i < MaximalRestartIterations && crossingNumber > 0; ++i)
				{
					embedder.ComputePlanarEmbedding(blockCutVertices);
					int cur = 1;
					foreach (Node n in blockCutVertices)
					{
						nodeIndices[n.Index] = cur++;
					}

					spqrTree.EmbedTriconnectedComponents(blockCutVertices, nodeIndices);
					replacementEdges = spqrTree.ReplacingEdges;
					// Strictly greater, so on a tie the earlier ordering is kept.
					if (crossingNumber > replacementEdges.Count)
					{
						crossingNumber = replacementEdges.Count;
						// The best ordering is copied because blockCutVertices is filled again by
						// the next round.
						cyclicOrderOfBlockCutVertices = new YList<Node>();

						foreach (Node node in blockCutVertices)
						{
							cyclicOrderOfBlockCutVertices.AddLast(node);
						}
					}

					// Puts the replaced edges back into the graph so the next round starts from
					// the same graph.
					foreach (Edge edge in replacementEdges)
					{
						graph.Reinsert(edge);
					}
				}
				// This is null only if no round ran, which the MaximalRestartIterations > 0 guard
				// rules out.
				blockCutVertices = cyclicOrderOfBlockCutVertices;
			}
			else
			{
				embedder.ComputePlanarEmbedding(blockCutVertices);
				cyclicOrderOfBlockCutVertices = blockCutVertices;
			}

			// Rewrites the positions for the kept ordering, since the last round may not be the
			// best one. Positions start at 1, so the first node gets 1.
			int cnt = 1;
			foreach (Node node in cyclicOrderOfBlockCutVertices)
			{
				nodeIndices[node.Index] = cnt++;
			}

			// determine the smallest node in the cyclic ordering (= lowest node index) 
			// as well as the biggest node in the cyclic ordering (= highest node index)

			//node with index 1
			ICursor<Node> cursor = blockCutVertices.GetCursor();
			cursor.ToFirst();
			firstNode = cursor.Current;

			// node with the greatest index
			cursor.ToLast();
			lastNode = cursor.Current;

			//determine the first node in the cyclic ordering that has incident edges
			cursor = blockCutVertices.GetCursor();
			// Nodes without edges are skipped. If every node has degree 0, firstConnectedNode
			// keeps its previous value.
			while (cursor.Ok)
			{
				Node n = cursor.Current;
				if (n.Degree != 0)
				{
					firstConnectedNode = n;
					break;
				}
				cursor.Next();
			}

			return blockCutVertices;
		}

		/// <summary>
		/// Stores for each node the edges to its neighbours in the cyclic ordering.
		/// </summary>
		/// <remarks>Remember that the cyclic Ordering is a list in this case.</remarks>
		/// <param name="nextLeftEdges">stores for each node the edge to its predecessor in the cyclic ordering</param>
		/// <param name="nextRightEdges">stores for each node the edge to its successor in the cyclic ordering</param>
		/// <param name="cyclicOrdering">the cyclic ordering produced by the planarization algorithm</param>
		protected void createNodesMapping(IMapper<Node, Edge> nextLeftEdges, IMapper<Node, Edge> nextRightEdges, YList<Node> cyclicOrdering)
		{
			foreach (Node n in cyclicOrdering)
			{
				// Every node starts with null, so a node without a neighbour edge to its
				// predecessor or successor reads null later.
				nextLeftEdges[n] = null;
				nextRightEdges[n] = null;
			}

			// store the edges to the cyclic predecessor and successor
			foreach (Node n in cyclicOrdering)
			{
				ListCell<Node> mrmData = cyclicOrdering.FindCell(n);
				foreach (Edge edge in n.Edges)
				{
					// The first node has no predecessor and the last has no successor, so the list
					// is not treated as a cycle here. If several edges lead to the same neighbour,
					// the last one wins.
					if (n != cyclicOrdering.First && edge.Opposite(n) == mrmData.Previous.Info)
					{
						nextLeftEdges[n] = edge;
					}
					else if (n != cyclicOrdering.Last && edge.Opposite(n) == mrmData.Next.Info)
					{
						nextRightEdges[n] = edge;
					}
				}
			}
		}

		/// <summary>
		/// Assigns to each node an upward sorting of its adjacent edges.
		/// </summary>
		/// <param name="replacedEdges">the edges sorted in on the left side</param>
		/// <param name="replacingEdges">the edges sorted in on the right side</param>
		/// <param name="nodesReversed">stores for each node the edge to its predecessor in the cyclic ordering</param>
		/// <param name="nodesOriginal">stores for each node the edge to its successor in the cyclic ordering</param>
		/// <param name="nodeIndices">the position of each node in the cyclic ordering</param>
		protected virtual void assignUpward(YList<Edge> replacedEdges, YList<Edge> replacingEdges, IMapper<Node, Edge> nodesReversed, IMapper<Node, Edge> nodesOriginal,
			int[] nodeIndices)
		{
			IMapper<Node, YList<Edge>> leftEdges = graph.CreateNodeDataMap<YList<Edge>>();
			IMapper<Node, YList<Edge>> rightEdges = graph.CreateNodeDataMap<YList<Edge>>();
			createLeftAndRightEdgesPerNode(replacedEdges, leftEdges);
			createLeftAndRightEdgesPerNode(replacingEdges, rightEdges);
			// Must run before the per-node loop, because the loop may call GetReverseEdge for
			// edges that PrepareEdge has set up.
			doPlanarDrawing();

			foreach (Node node in graph.Nodes)
			{
				YList<Edge> actEdges = new YList<Edge>();

				// first the left ones
				YList<Edge> leftEs = leftEdges[node];
				if (leftEs != null)
				{
					sortLeftEdges(nodeIndices, leftEs, node);
				}

				YList<Edge> rightEs = rightEdges[node];
				if (rightEs != null)
				{
					sortRightEdges(nodeIndices, rightEs, node);
				}

				// now the other edges
				Edge recentEdge = nodesReversed[node];
				if (recentEdge != null)
				{
					if (recentEdge.Source == node)
					{
						actEdges.Add(recentEdge);
					}
					else
					{
						actEdges.Add(context.GetReverseEdge(recentEdge));
					}
				}

				if (leftEs != null)
				{
					foreach (Edge edge in leftEs)
					{
						recentEdge = edge;

						if (recentEdge.Source == node)
						{
							actEdges.Add(recentEdge);
						}
						else
						{
							actEdges.Add(context.GetReverseEdge(recentEdge));
						}

						if (node == firstConnectedNode && firstEdge == null)
						{
							// Records the first outgoing edge at the first connected node, only
							// while none is set yet.
							firstEdge = actEdges.Last;
						}
					}
				}

				recentEdge = nodesOriginal[node];
				if (recentEdge != null)
				{
					if (recentEdge.Source == node)
					{
						actEdges.Add(recentEdge);
					}
					else
					{
						actEdges.Add(context.GetReverseEdge(recentEdge));
					}
					if (node == firstConnectedNode && firstEdge == null)
					{
						firstEdge = actEdges.Last;
					}
				}

				if (rightEs != null)
				{
					foreach (Edge edge in rightEs)
					{
						recentEdge = edge;
						if (recentEdge.Source == node)
						{
							actEdges.Add(recentEdge);
						}
						else
						{
							actEdges.Add(context.GetReverseEdge(recentEdge));
						}

						if (node == firstConnectedNode && firstEdge == null)
						{
							firstEdge = actEdges.Last;
						}
					}
				}
				// sort the newly discovered adjacent edges
				node.SortOutEdges(delegate(Edge e1, Edge e2)
				{
					// An edge missing from actEdges gets IndexOf -1 and so sorts before all listed
					// edges.
					Int32 roA = actEdges.IndexOf(e1);
					Int32 roB = actEdges.IndexOf(e2);
					return (roA.CompareTo(roB));
				});
			}

			graph.DisposeDataMap(leftEdges);
			graph.DisposeDataMap(rightEdges);
		}

		protected void createLeftAndRightEdgesPerNode(YList<Edge> edges,
		                                              IMapper<Node, YList<Edge>> leftOrRightEdges)
		{
			// Each edge is added to the lists of both of its end nodes; a self-loop is added twice
			// to the same list.
			foreach (Edge edge in edges)
			{
				Node src = edge.Source;
				Node tgt = edge.Target;

				if (leftOrRightEdges[src] == null)
				{
					var edgesOfSource = new YList<Edge>();
					edgesOfSource.Add(edge);
					leftOrRightEdges[src] = edgesOfSource;
				}
				else
				{
					leftOrRightEdges[src].Add(edge);
				}
				if (leftOrRightEdges[tgt] == null)
				{
					var edgesOfTarget = new YList<Edge>();
					edgesOfTarget.Add(edge);
					leftOrRightEdges[tgt] = edgesOfTarget;
				}
				else
				{
					leftOrRightEdges[tgt].Add(edge);
				}
			}
		}

		protected virtual void doPlanarDrawing()
		{
			// Copied to an array because PrepareEdge may change the edge set while it is being
			// iterated.
			foreach (Edge edge in graph.Edges.ToArray())
			{
				context.PrepareEdge(edge);
			}
		}

		/// <summary>
		/// Sorts the right edges incident to the specified node according to the specified node indices.
		/// </summary>
		/// <param name="nodeIndices">The position of each node in the cyclic ordering.</param>
		/// <param name="rightEdges">The edges to sort.</param>
		/// <param name="node">The node to sort the edges for.</param>
		protected void sortRightEdges(int[] nodeIndices, YList<Edge> rightEdges, Node node)
		{
			rightEdges.Sort(delegate(Edge e1, Edge e2)
			{
				var nodeIndex = nodeIndices[node.Index];
				var leftIndex = nodeIndices[e1.Opposite(node).Index];
				var rightIndex = nodeIndices[e2.Opposite(node).Index];
				// If both neighbours lie on the same side of the node, they are sorted by
				// ascending position; otherwise by descending position. For example, with the node
				// at 5, neighbours at 7 and 9 give the order 7, 9, while neighbours at 3 and 7
				// give 7, 3.
				if ((leftIndex > nodeIndex && rightIndex > nodeIndex) || (leftIndex < nodeIndex && rightIndex < nodeIndex))
				{
					return (leftIndex.CompareTo(rightIndex));
				}
				else
				{
					return (-leftIndex.CompareTo(rightIndex));
				}
			});
		}

		/// <summary>
		/// Sorts the left edges incident to the specified node according to the specified node indices.
		/// </summary>
		/// <param name="nodeIndices">The position of each node in the cyclic ordering.</param>
		/// <param name="leftEdges">The edges to sort.</param>
		/// <param name="node">The node to sort the edges for.</param>
		protected void sortLeftEdges(int[] nodeIndices, YList<Edge> leftEdges, Node node)
		{
			leftEdges.Sort(delegate(Edge e1, Edge e2)
			{
				var nodeIndex = nodeIndices[node.Index];
				var leftIndex = nodeIndices[e1.Opposite(node).Index];
				var rightIndex = nodeIndices[e2.Opposite(node).Index];
				// This is the mirror of sortRightEdges: same side sorts descending, opposite sides
				// sort ascending.
				if ((leftIndex > nodeIndex && rightIndex > nodeIndex) || (leftIndex < nodeIndex && rightIndex < nodeIndex))
				{
					return (-leftIndex.CompareTo(rightIndex));
				}
				else
				{
					return (leftIndex.CompareTo(rightIndex));
				}
			});
		}

		private int getEdgeIndex(Edge edge)
		{
			return context.GetEdgeIndex(edge);
		}
	}
}
