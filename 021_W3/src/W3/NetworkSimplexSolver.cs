/*
 * Computes integer ranks for the nodes of a layout graph with the network simplex method: each
 * edge must span at least its minimum length, and the weighted total of spans is lowered by
 * swapping edges in a spanning tree of tight edges. Solve prepares ranks, a tree and cut values in
 * Initialize. It then repeatedly takes a tree edge with negative cut value from FindLeavingEdge
 * and the least-slack crossing edge from FindEnteringEdge, and swaps them in Exchange, which
 * updates cut values along the cycle and renumbers the affected subtree. Tree queries rely on
 * post-order numbers low and lim. When the weights sum past int range, cut values gain separate
 * high words.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	/// <summary>
	/// All working state lives in fields that Initialize reallocates on each Solve, and the helper
	/// methods read and write those fields directly instead of passing data.
	/// </summary>
	internal sealed class NetworkSimplexSolver
	{
		/// <summary>
		/// A two-word number worth High times 2^32 plus Low, with Low read as unsigned by Add,
		/// Subtract and Negate; used for cut values once weights can overflow int.
		/// </summary>
		private sealed class LongValue
		{
			internal int High;

			internal int Low;
		}

		/// <summary>
		/// Intrusive link for an EdgeList. Every edge gets two entries, one in childEntries and one
		/// in treeEntries, so it can sit in a node's child list and in treeEdges at the same time.
		/// </summary>
		internal sealed class EdgeEntry
		{
			internal NetworkSimplexSolver.EdgeEntry Next;

			internal NetworkSimplexSolver.EdgeEntry Previous;

			internal readonly int EdgeIndex;

			/// <summary>
			/// Index of the tree endpoint that hangs below this edge; set when the entry is placed
			/// in its parent's child list.
			/// </summary>
			internal int ChildNode;

			internal readonly Edge GraphEdge;

			internal EdgeEntry(int index, Edge edge)
			{
				EdgeIndex = index;
				GraphEdge = edge;
			}
		}

		internal sealed class EdgeList
		{
			public NetworkSimplexSolver.EdgeEntry First;

			public NetworkSimplexSolver.EdgeEntry Last;

			/// <summary>
			/// Resets the entry's links first, so an entry removed earlier from any list can be
			/// appended again.
			/// </summary>
			public void Append(NetworkSimplexSolver.EdgeEntry entry)
			{
				entry.Previous = null;
				entry.Next = null;
				if (Last == null)
				{
					First = (Last = entry);
					return;
				}
				Last.Next = entry;
				entry.Previous = Last;
				Last = entry;
			}

			/// <summary>
			/// The entry must currently be in this list; its own Next and Previous are not cleared.
			/// </summary>
			public void Remove(NetworkSimplexSolver.EdgeEntry entry)
			{
				if (entry != First)
				{
					entry.Previous.Next = entry.Next;
				}
				else
				{
					First = entry.Next;
				}
				if (entry != Last)
				{
					entry.Next.Previous = entry.Previous;
					return;
				}
				Last = entry.Previous;
			}

			public void Clear()
			{
				First = (Last = null);
			}
		}

		/// <summary>
		/// FindLeavingEdge does an exhaustive pass over the tree edges once per this many calls; in
		/// between it may stop early.
		/// </summary>
		private static readonly int FullScanInterval = 100;

		/// <summary>
		/// After a search, the early-stop threshold becomes this fraction of the best cut value
		/// found, e.g. -50 gives -35.
		/// </summary>
		private static readonly double ThresholdFactor = 0.7;

		/// <summary>
		/// Scales the abort-check interval in Solve inversely with the node count.
		/// </summary>
		private static readonly float NodeScale = 30000f;

		private LayoutGraph graph;

		private int[] weights;

		private int[] minLengths;

		private int[] ranks;

		private Node rootNode;

		/// <summary>
		/// Post-order number of each node in the current tree; a node's subtree holds exactly the
		/// nodes whose lim lies in [low, lim].
		/// </summary>
		private int[] lim;

		/// <summary>
		/// Smallest lim in each node's subtree, taken from the counter when RelabelSubtree first
		/// enters the node.
		/// </summary>
		private int[] low;

		/// <summary>
		/// Tree edge joining each node to its parent; unset for rootNode.
		/// </summary>
		private Edge[] parentEdges;

		private int[] depths;

		private NetworkSimplexSolver.EdgeList[] childLists;

		private NetworkSimplexSolver.EdgeEntry scanStart;

		private bool[] inTree;

		private NetworkSimplexSolver.EdgeList treeEdges;

		/// <summary>
		/// Cut value of each tree edge, or its low word when cutValuesHigh is used. A negative
		/// value marks an edge whose swap can improve the ranking.
		/// </summary>
		private int[] cutValues;

		/// <summary>
		/// High words of the cut values; null unless the weight total overflows int, in which case
		/// every cut-value update takes the two-word path.
		/// </summary>
		private int[] cutValuesHigh;

		private int nodeCount;

		private int edgeCount;

		/// <summary>
		/// Per-edge flag filled by CollectPath and Exchange: true when the edge points against the
		/// direction the current cycle is walked.
		/// </summary>
		private bool[] directions;

		/// <summary>
		/// Visit counter per node. RelabelSubtree treats even as not yet entered and odd as
		/// entered, and bumps it twice per node so it is even again between calls.
		/// </summary>
		private int[] visits;

		private int[] stack;

		private int[] rankShifts;

		private Edge[] edges;

		private int[] sources;

		private int[] targets;

		private List<Edge> cycle;

		/// <summary>
		/// Scratch list for the to-side half of the path in CollectPath, appended in reverse at the
		/// end.
		/// </summary>
		private List<Edge> cycleTail;

		private NetworkSimplexSolver.EdgeEntry[] childEntries;

		private NetworkSimplexSolver.EdgeEntry[] treeEntries;

		/// <summary>
		/// Per node, the indices of its out-edges followed by its in-edges.
		/// </summary>
		private int[][] incidentEdges;

		private NetworkSimplexSolver.LongValue scratch;

		/// <summary>
		/// Calls left until FindLeavingEdge's next full scan.
		/// </summary>
		private int scanCountdown;

		private NetworkSimplexSolver.LongValue threshold;

		/// <summary>
		/// Uses unit defaults: no starting tree, first node as root, and starting ranks computed
		/// from a topological order instead of read from b.
		/// </summary>
		public int Solve(LayoutGraph a, IMapper<Node, int> b, IMapper<Edge, int> c, IMapper<Edge, int> d)
		{
			return Solve(a, b, c, d, null, null, false);
		}

		/// <summary>
		/// Writes each node's rank into b and returns the number of layers used. When e is true, b
		/// is also read for the starting ranks; c and d give weights and minimum lengths, 1 each
		/// when null; tree, if given, marks the starting spanning tree.
		/// </summary>
		public int Solve(LayoutGraph a, IMapper<Node, int> b, IMapper<Edge, int> c, IMapper<Edge, int> d, IMapper<Edge, bool> tree, Node root, bool e)
		{
			// An empty graph leaves b untouched and uses no layers; a single node gets rank 0 and
			// one layer.
			if (a.Nodes.Count < 1)
			{
				return 0;
			}
			if (a.Nodes.Count == 1)
			{
				b[a.Nodes.First] = 0;
				return 1;
			}
			NetworkSimplexSolver.Trace(TimeLimitClock.CurrentMilliseconds());
			LayoutAbortController layoutAbortController = a.Context.LayoutAbortController;
			graph = a;
			Initialize(b, c, d, e, root, tree);
			TimeSpan timeSpan = a.Context.LayoutAbortController.timeToStopTime();
			int checkInterval;
			// Iterations between full abort checks: effectively never without a deadline, every
			// iteration when 100 ms or less remain, otherwise 1 + min(10000, 3,000,000 /
			// nodeCount), e.g. 3001 for 1000 nodes and 10001 for 100 nodes.
			if (timeSpan == TimeSpan.MaxValue)
			{
				checkInterval = 2147483647;
			}
			else if (timeSpan.TotalMilliseconds <= 100.0)
			{
				checkInterval = 1;
			}
			else
			{
				checkInterval = 1 + Math.Min(10000, (int)(100f * NetworkSimplexSolver.NodeScale / nodeCount));
			}
			int countdown = 0;
			while (true)
			{
				// The first pass runs the full Check; later Check runs each time the countdown
				// runs out, and the cheaper checkStopped covers the passes in between. Either one
				// returning true ends the loop with the ranks reached so far.
				if (countdown-- < 1)
				{
					if (layoutAbortController.Check())
					{
						break;
					}
					countdown = checkInterval;
				}
				else if (layoutAbortController.checkStopped())
				{
					break;
				}
				Edge leaving = FindLeavingEdge();
				// Null means no tree edge has a negative cut value, so the ranking cannot improve
				// further.
				if (leaving == null)
				{
					break;
				}
				Edge entering = FindEnteringEdge(leaving);
				Exchange(leaving, entering);
			}
			// Ranks are shifted to start at zero before they are copied to b.
			int result = Normalize();
			foreach (Node current in a.Nodes)
			{
				b[current] = ranks[current.Index];
			}
			return result;
		}

		/// <summary>
		/// Order matters: ranks must exist before BuildFeasibleTree, tree flags before LinkTree,
		/// and the parent and child data plus stack, visits, rankShifts, sources and targets before
		/// ComputeCutValues numbers the tree.
		/// </summary>
		private void Initialize(IMapper<Node, int> initialRanks, IMapper<Edge, int> edgeWeights, IMapper<Edge, int> edgeMinLengths, bool useInitialRanks, Node _root, IMapper<Edge, bool> tree)
		{
			nodeCount = graph.Nodes.Count;
			edgeCount = graph.Edges.Count;
			weights = new int[edgeCount];
			if (edgeWeights != null)
			{
				ICursor<Edge> weightCursor = graph.Create_Edge_Cursor();
				while (weightCursor.Ok)
				{
					Edge current = weightCursor.Current;
					weights[current.Index] = edgeWeights[current];
					weightCursor.Next();
				}
			}
			else
			{
				for (int i = 0; i < weights.Length; i++)
				{
					weights[i] = 1;
				}
			}
			minLengths = new int[edgeCount];
			if (edgeMinLengths != null)
			{
				ICursor<Edge> lengthCursor = graph.Create_Edge_Cursor();
				while (lengthCursor.Ok)
				{
					Edge current2 = lengthCursor.Current;
					minLengths[current2.Index] = edgeMinLengths[current2];
					lengthCursor.Next();
				}
			}
			else
			{
				for (int i = 0; i < weights.Length; i++)
				{
					minLengths[i] = 1;
				}
			}
			ranks = new int[nodeCount];
			// With useInitialRanks the given ranks are taken as they are; otherwise they come from
			// a longest-path pass over a topological order.
			if (useInitialRanks)
			{
				ICursor<Node> rankCursor = graph.Create_Node_Cursor();
				while (rankCursor.Ok)
				{
					Node current3 = rankCursor.Current;
					ranks[current3.Index] = initialRanks[current3];
					rankCursor.Next();
				}
			}
			else
			{
				ComputeInitialRanks();
			}
			lim = new int[nodeCount];
			low = new int[nodeCount];
			depths = new int[nodeCount];
			parentEdges = new Edge[nodeCount];
			cutValues = new int[edgeCount];
			// Two-word cut values are needed only when the running weight total overflows.
			cutValuesHigh = (WeightsOverflow() ? new int[edgeCount] : null);
			treeEdges = new NetworkSimplexSolver.EdgeList();
			if (_root == null)
			{
				// Without an explicit root, the first node of a fresh node cursor is used.
				rootNode = graph.Create_Node_Cursor().Current;
			}
			else
			{
				rootNode = _root;
			}
			childEntries = new NetworkSimplexSolver.EdgeEntry[edgeCount];
			treeEntries = new NetworkSimplexSolver.EdgeEntry[edgeCount];
			foreach (Edge e in graph.Edges)
			{
				int index = e.Index;
				childEntries[index] = new NetworkSimplexSolver.EdgeEntry(index, e);
				treeEntries[index] = new NetworkSimplexSolver.EdgeEntry(index, e);
			}
			childLists = new NetworkSimplexSolver.EdgeList[nodeCount];
			for (int j = 0; j < childLists.Length; j++)
			{
				childLists[j] = new NetworkSimplexSolver.EdgeList();
			}
			inTree = new bool[edgeCount];
			// A supplied tree is taken as its flags give it; otherwise a tree of tight edges is
			// grown from the root.
			if (tree != null)
			{
				ICursor<Edge> treeCursor = graph.Create_Edge_Cursor();
				while (treeCursor.Ok)
				{
					Edge current4 = treeCursor.Current;
					if (tree[current4])
					{
						inTree[current4.Index] = true;
					}
					treeCursor.Next();
				}
			}
			else
			{
				BuildFeasibleTree();
			}
			LinkTree();
			// The first leaving-edge scan starts at the first tree edge in discovery order.
			scanStart = treeEdges.First;
			directions = new bool[edgeCount];
			visits = new int[nodeCount];
			rankShifts = new int[nodeCount];
			sources = new int[edgeCount];
			targets = new int[edgeCount];
			// sources, targets and the edges[best] lookup in FindEnteringEdge index by edge Index,
			// so position k here must hold the edge whose Index is k.
			edges = graph.Collect_All_Edges();
			for (int k = 0; k < edgeCount; k++)
			{
				Edge edge = edges[k];
				sources[k] = edge.Source.Index;
				targets[k] = edge.Target.Index;
			}
			cycle = new List<Edge>(nodeCount);
			cycleTail = new List<Edge>(nodeCount);
			// Sized for FindEnteringEdge, which pushes an edge and a node per tree step;
			// RelabelSubtree needs one slot per node.
			stack = new int[2 * nodeCount];
			incidentEdges = new int[nodeCount][];
			ICursor<Node> nodeCursor = graph.Create_Node_Cursor();
			while (nodeCursor.Ok)
			{
				Node current5 = nodeCursor.Current;
				int nodeIndex = current5.Index;
				incidentEdges[nodeIndex] = new int[current5.Degree];
				int position = 0;
				for (Edge edge = current5.FirstOutEdge; edge != null; edge = edge.Next)
				{
					incidentEdges[nodeIndex][position] = edge.Index;
					position++;
				}
				for (Edge edge = current5.FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					incidentEdges[nodeIndex][position] = edge.Index;
					position++;
				}
				nodeCursor.Next();
			}
			scratch = new NetworkSimplexSolver.LongValue();
			threshold = new NetworkSimplexSolver.LongValue();
			scanCountdown = 0;
			// Cut values are computed only when the abort controller has not yet signalled a stop.
			if (!graph.Context.LayoutAbortController.Check())
			{
				ComputeCutValues();
			}
		}

		/// <summary>
		/// Reports whether adding the weights in order ever drives the int sum negative, e.g. two
		/// weights of 2^30 reach 2^31, which wraps negative. A negative weight also makes it true.
		/// </summary>
		private bool WeightsOverflow()
		{
			int sum = 0;
			for (int i = 0; i < weights.Length; i++)
			{
				int weight = weights[i];
				sum += weight;
				if (sum < 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Ranks start at 0; visiting nodes in topological order, each target is raised to at least
		/// its source's rank plus the edge's minimum length. For a→b (length 1), b→c (length 2) and
		/// a→c (length 1), c ends at max(1+2, 0+1) = 3.
		/// </summary>
		private void ComputeInitialRanks()
		{
			foreach (Node node in W3.TopologicalSorting.SortTopologically(graph))
			{
				int rank = ranks[node.Index];
				foreach (Edge edge in node.OutEdges)
				{
					if (rank + minLengths[edge.Index] > ranks[edge.Target.Index])
					{
						ranks[edge.Target.Index] = rank + minLengths[edge.Index];
					}
				}
			}
		}

		/// <summary>
		/// After the TightTreeCompactor call on ranks and minLengths, grows inTree by a depth-first
		/// walk from rootNode that crosses, in either direction, only edges with zero slack (target
		/// rank minus source rank equals minimum length) into unvisited nodes.
		/// </summary>
		private void BuildFeasibleTree()
		{
			TightTreeCompactor feasibleRanking = new TightTreeCompactor();
			feasibleRanking.mXpk(graph, ranks, minLengths);
			List<Node> path = new List<Node>();
			path.Add(rootNode);
			bool[] visited = new bool[nodeCount];
			// Each node keeps its own edge cursor, so when the walk returns to a node it resumes
			// after the last edge tried instead of starting over.
			ICursor<Edge>[] cursors = new ICursor<Edge>[nodeCount];
			ICursor<Node> nodeCursor = graph.Create_Node_Cursor();
			while (nodeCursor.Ok)
			{
				Node current = nodeCursor.Current;
				cursors[current.Index] = current.GetEdgeCursor();
				nodeCursor.Next();
			}
			while (!CollectionOps.IsNullOrEmpty<Node>(path))
			{
				Node node = path[path.Count - 1];
				visited[node.Index] = true;
				ICursor<Edge> edgeCursor = cursors[node.Index];
				while (edgeCursor.Ok)
				{
					Edge edge = edgeCursor.Current;
					Node opposite = edge.Opposite(node);
					if (!visited[opposite.Index] && ranks[edge.Target.Index] - ranks[edge.Source.Index] - minLengths[edge.Index] == 0)
					{
						inTree[edge.Index] = true;
						path.Add(opposite);
						break;
					}
					edgeCursor.Next();
				}
				// If no edge was taken the node is finished and popped; otherwise the new node on
				// top is processed next.
				if (path[path.Count - 1] == node)
				{
					path.RemoveAt(path.Count - 1);
				}
			}
		}

		/// <summary>
		/// Walks the inTree edges depth-first from rootNode to set parentEdges, fill each node's
		/// child list, and add each reached tree edge to treeEdges in discovery order. Nodes not
		/// reached by tree edges get no parent.
		/// </summary>
		private void LinkTree()
		{
			List<Node> path = new List<Node>();
			path.Add(rootNode);
			bool[] visited = new bool[nodeCount];
			ICursor<Edge>[] cursors = new ICursor<Edge>[nodeCount];
			ICursor<Node> nodeCursor = graph.Create_Node_Cursor();
			while (nodeCursor.Ok)
			{
				Node current = nodeCursor.Current;
				cursors[current.Index] = (cursors[current.Index] = current.GetEdgeCursor());
				nodeCursor.Next();
			}
			while (!CollectionOps.IsNullOrEmpty<Node>(path))
			{
				Node node = path[path.Count - 1];
				visited[node.Index] = true;
				ICursor<Edge> edgeCursor = cursors[node.Index];
				while (edgeCursor.Ok)
				{
					Edge edge = edgeCursor.Current;
					Node opposite = edge.Opposite(node);
					if (!visited[opposite.Index] && inTree[edge.Index])
					{
						NetworkSimplexSolver.EdgeEntry entry = childEntries[edge.Index];
						entry.ChildNode = opposite.Index;
						childLists[node.Index].Append(entry);
						parentEdges[opposite.Index] = edge;
						treeEdges.Append(treeEntries[edge.Index]);
						path.Add(opposite);
						break;
					}
					edgeCursor.Next();
				}
				if (path[path.Count - 1] == node)
				{
					path.RemoveAt(path.Count - 1);
				}
			}
		}

		/// <summary>
		/// Numbers the tree from low 1 and depth 0; with no reattached node every shift is 0, so
		/// ranks keep their values. The queue key count minus depth gives deeper nodes smaller
		/// keys; ComputeCutValue reads the cut values of a node's child edges, so those must be
		/// known before the node's own.
		/// </summary>
		private void ComputeCutValues()
		{
			Relabel(rootNode, null, 1, 0);
			int count = graph.Nodes.Count;
			BucketNodePriorityQueue queue = new BucketNodePriorityQueue(graph, count + 1);
			foreach (Node current in graph.Nodes)
			{
				queue.Add(current, count - depths[current.Index]);
			}
			while (!queue.Empty)
			{
				ComputeCutValue(queue.yNre());
			}
			queue.Dispose();
		}

		/// <summary>
		/// Sets the cut value of node's parent edge: its weight, plus each non-tree edge's weight
		/// signed by its direction against the parent edge, plus each child edge's term from its
		/// cut value and weight. Example: leaf v with parent edge u→v of weight 2 and non-tree edge
		/// v→w of weight 3 gets 2 − 3 = −1, since v→w leaves v where u→v enters it.
		/// </summary>
		private void ComputeCutValue(Node node)
		{
			if (node == rootNode)
			{
				return;
			}
			Edge parent = parentEdges[node.Index];
			int value = weights[parent.Index];
			int valueHigh = 0;
			Edge edge;
			if (cutValuesHigh == null)
			{
				foreach (var current in node.Edges)
				{
					edge = current;
					int index = edge.Index;
					if (inTree[index])
					{
						if (edge != parent)
						{
							if (IsOpposed(edge, parent))
							{
								value += cutValues[index] - weights[index];
							}
							else
							{
								value += weights[index] - cutValues[index];
							}
						}
					}
					else if (IsOpposed(parent, edge))
					{
						value -= weights[index];
					}
					else
					{
						value += weights[index];
					}
				}
			}
			else
			{
				// Same sums as above, carried through Add and Subtract so totals beyond int range
				// keep their high word.
				NetworkSimplexSolver.LongValue result = new NetworkSimplexSolver.LongValue();
				foreach (var current2 in node.Edges)
				{
					edge = current2;
					int index2 = edge.Index;
					if (inTree[index2])
					{
						if (edge != parent)
						{
							if (IsOpposed(edge, parent))
							{
								Subtract(cutValuesHigh[index2], cutValues[index2], 0, weights[index2], result);
								Add(valueHigh, value, result.High, result.Low, result);
							}
							else
							{
								Subtract(0, weights[index2], cutValuesHigh[index2], cutValues[index2], result);
								Add(valueHigh, value, result.High, result.Low, result);
							}
							valueHigh = result.High;
							value = result.Low;
						}
					}
					else
					{
						if (IsOpposed(edge, parent))
						{
							Subtract(valueHigh, value, 0, weights[index2], result);
						}
						else
						{
							Add(valueHigh, value, 0, weights[index2], result);
						}
						valueHigh = result.High;
						value = result.Low;
					}
				}
			}
			cutValues[parent.Index] = value;
			if (cutValuesHigh != null)
			{
				cutValuesHigh[parent.Index] = valueHigh;
			}
		}

		/// <summary>
		/// True when one edge starts where the other ends; for two edges meeting at a node, one
		/// enters it and the other leaves it. The test is symmetric in its arguments.
		/// </summary>
		private bool IsOpposed(Edge first, Edge second)
		{
			return first.Source == second.Target || first.Target == second.Source;
		}

		private void Relabel(Node start, Node reattached, int lowValue, int depth)
		{
			RelabelSubtree(start, reattached, lowValue, depth);
		}

		/// <summary>
		/// Iterative depth-first walk over child lists. Entering a node records low and depth and
		/// applies its rank shift; leaving it sets lim to the counter and advances it, so a leaf
		/// gets low = lim and each subtree fills one contiguous lim range. A node stays on the
		/// stack while its children are processed above it, and the visit parity tells the two
		/// passes apart.
		/// </summary>
		private void RelabelSubtree(Node start, Node reattached, int lowValue, int depth)
		{
			int top = 0;
			int reattachedIndex = (reattached == null) ? -1 : reattached.Index;
			int startIndex = start.Index;
			int[] nodeStack = stack;
			nodeStack[0] = startIndex;
			int[] shifts = rankShifts;
			shifts[startIndex] = 0;
			int[] lengths = minLengths;
			NetworkSimplexSolver.EdgeList[] children = childLists;
			int[] rankArray = ranks;
			Edge[] parents = parentEdges;
			int[] visitArray = visits;
			int[] lowArray = low;
			int[] depthArray = depths;
			int[] limArray = lim;
			int[] sourceArray = sources;
			int[] targetArray = targets;
			int counter = lowValue;
			while (top >= 0)
			{
				int current = nodeStack[top];
				if (visitArray[current] % 2 == 0)
				{
					int shift = shifts[current];
					visitArray[current]++;
					lowArray[current] = counter;
					depthArray[current] = depth;
					// The reattached node's shift makes its parent edge tight and passes to every
					// node below it; other nodes inherit 0. Example: parent edge a→b of length 1,
					// ranks a=2 and b=5, b reattached: shift 1+2−5 = −2, so b becomes 3 and its
					// subtree moves down by 2.
					if (current == reattachedIndex)
					{
						int edgeIndex = parents[reattachedIndex].Index;
						int source = sourceArray[edgeIndex];
						int target = targetArray[edgeIndex];
						shift = ((source == reattachedIndex) ? (-lengths[edgeIndex] - rankArray[source] + rankArray[target]) : (lengths[edgeIndex] + rankArray[source] - rankArray[target]));
					}
					rankArray[current] += shift;
					depth++;
					for (NetworkSimplexSolver.EdgeEntry entry = children[current].First; entry != null; entry = entry.Next)
					{
						int child = entry.ChildNode;
						shifts[child] = shift;
						nodeStack[++top] = child;
					}
				}
				else
				{
					visitArray[current]++;
					limArray[current] = counter++;
					top--;
					depth--;
				}
			}
		}

		/// <summary>
		/// True when node stays on rootNode's side once the tree edge is removed, meaning node is
		/// outside the subtree below the edge.
		/// </summary>
		private bool IsInHeadComponent(Edge edge, Node node)
		{
			return !Separates(edge, node, rootNode);
		}

		private bool Separates(Edge edge, Node first, Node second)
		{
			int targetIndex = edge.Target.Index;
			int sourceIndex = edge.Source.Index;
			return SeparatesIndices(targetIndex, sourceIndex, first.Index, second.Index);
		}

		/// <summary>
		/// Of the edge's ends, the one with the smaller lim is the child, and its [low, lim] range
		/// is the subtree cut off by removing the edge. Returns true when exactly one of the two
		/// nodes has its lim inside that range.
		/// </summary>
		private bool SeparatesIndices(int target, int source, int first, int second)
		{
			int subtreeLim;
			int subtreeLow;
			if (lim[target] > lim[source])
			{
				subtreeLim = lim[source];
				subtreeLow = low[source];
			}
			else
			{
				subtreeLim = lim[target];
				subtreeLow = low[target];
			}
			int firstLim = lim[first];
			int secondLim = lim[second];
			return (subtreeLow > firstLim || subtreeLow > secondLim || subtreeLim < firstLim || subtreeLim < secondLim) && ((subtreeLow <= firstLim && subtreeLim >= firstLim) || (subtreeLow <= secondLim && subtreeLim >= secondLim));
		}

		/// <summary>
		/// Appends to path the tree edges from `from` to `to` through their lowest common ancestor,
		/// which it returns. The deeper end climbs until depths match, then both climb together;
		/// to-side edges are gathered in cycleTail and appended reversed, so path runs in walk
		/// order, and reversed[e] marks edges pointing against that walk.
		/// </summary>
		private Node CollectPath(Node from, Node to, List<Edge> path, bool[] reversed)
		{
			int fromIndex = from.Index;
			int toIndex = to.Index;
			cycleTail.Clear();
			while (depths[fromIndex] < depths[toIndex])
			{
				Edge edge = parentEdges[toIndex];
				cycleTail.Add(edge);
				reversed[edge.Index] = (edge.Target != to);
				to = edge.Opposite(to);
				toIndex = to.Index;
			}
			while (depths[fromIndex] > depths[toIndex])
			{
				Edge edge2 = parentEdges[fromIndex];
				path.Add(edge2);
				reversed[edge2.Index] = (edge2.Source != from);
				from = edge2.Opposite(from);
				fromIndex = from.Index;
			}
			while (from != to)
			{
				Edge edge3 = parentEdges[fromIndex];
				path.Add(edge3);
				reversed[edge3.Index] = (edge3.Source != from);
				from = edge3.Opposite(from);
				fromIndex = from.Index;
				Edge edge4 = parentEdges[toIndex];
				cycleTail.Add(edge4);
				reversed[edge4.Index] = (edge4.Target != to);
				to = edge4.Opposite(to);
				toIndex = to.Index;
			}
			for (int i = cycleTail.Count - 1; i >= 0; i--)
			{
				path.Add(cycleTail[i]);
			}
			return from;
		}

		/// <summary>
		/// Scans tree edges circularly from scanStart for the most negative cut value, checking up
		/// to nodeCount entries. A full scan checks them all; otherwise it stops once the best
		/// falls below threshold. Example: a previous best of −50 set the threshold to −35, so the
		/// first edge found at −40 ends the scan. The next scan starts after the edge returned.
		/// </summary>
		private Edge FindLeavingEdge()
		{
			bool fullScan = false;
			if (scanCountdown == 0)
			{
				scanCountdown = NetworkSimplexSolver.FullScanInterval;
				fullScan = true;
			}
			scanCountdown--;
			NetworkSimplexSolver.LongValue best = scratch;
			best.High = 0;
			best.Low = 0;
			Edge result = null;
			int[] lowValues = cutValues;
			int[] highValues = cutValuesHigh;
			bool singleWord = highValues == null;
			NetworkSimplexSolver.EdgeEntry entry = scanStart;
			NetworkSimplexSolver.EdgeEntry found = null;
			int count = 0;
			while (count++ < nodeCount)
			{
				if (entry == null)
				{
					entry = treeEdges.First;
				}
				int index = entry.EdgeIndex;
				bool improved = false;
				if (singleWord)
				{
					if (lowValues[index] < best.Low)
					{
						best.Low = lowValues[index];
						improved = true;
					}
				}
				else
				{
					int lowValue = lowValues[index];
					int highValue = highValues[index];
					// In two-word mode only values with a negative high word qualify, compared by
					// high word first and then low word.
					if (highValue < 0 && (highValue < best.High || (highValue <= best.High && lowValue < best.Low)))
					{
						best.High = highValue;
						best.Low = lowValue;
						improved = true;
					}
				}
				if (improved)
				{
					result = entry.GraphEdge;
					found = entry;
					if (!fullScan && NetworkSimplexSolver.Compare(best, threshold, !singleWord) < 0)
					{
						break;
					}
				}
				entry = entry.Next;
			}
			if (result != null)
			{
				if (singleWord)
				{
					// In two-word mode only the threshold's high word is scaled.
					threshold.Low = (int)(best.Low * NetworkSimplexSolver.ThresholdFactor);
				}
				else
				{
					threshold.High = (int)(best.High * NetworkSimplexSolver.ThresholdFactor);
				}
				scanStart = found.Next;
			}
			else
			{
				scanStart = entry;
			}
			return result;
		}

		/// <summary>
		/// Among non-tree edges that cross the cut made by removing leaving and point from
		/// leaving's target side to its source side, returns the one with least slack; a slack of
		/// zero ends the search at once.
		/// </summary>
		private Edge FindEnteringEdge(Edge leaving)
		{
			int best = -1;
			int bestSlack = 2147483647;
			int sourceIndex = leaving.Source.Index;
			int targetIndex = leaving.Target.Index;
			int[] limArray = lim;
			int[] lowArray = low;
			int targetLim = limArray[targetIndex];
			int sourceLim = limArray[sourceIndex];
			int[] rankArray = ranks;
			int[] lengths = minLengths;
			int[][] incident = incidentEdges;
			int[] sourceArray = sources;
			int[] targetArray = targets;
			bool[] treeFlags = inTree;
			int rangeHigh;
			int rangeLow;
			int start;
			// lim − low is subtree size minus one and totalSize is node count minus one, so the
			// side sizes below are exact node counts. For 10 nodes with leaving's target heading a
			// 3-node subtree: targetSideSize 3, sourceSideSize 9 − 2 = 7.
			int sourceSubtreeSize = sourceLim - lowArray[sourceIndex];
			int targetSubtreeSize = targetLim - lowArray[targetIndex];
			int sourceSideSize;
			int targetSideSize;
			int rootIndex = rootNode.Index;
			int totalSize = limArray[rootIndex] - lowArray[rootIndex];
			if (sourceLim > targetLim)
			{
				sourceSideSize = totalSize - targetSubtreeSize;
				targetSideSize = targetSubtreeSize + 1;
				rangeHigh = targetLim;
				rangeLow = lowArray[targetIndex];
			}
			else
			{
				sourceSideSize = sourceSubtreeSize + 1;
				targetSideSize = totalSize - sourceSubtreeSize;
				rangeHigh = sourceLim;
				rangeLow = lowArray[sourceIndex];
			}
			// Every crossing edge has an end on each side, so searching the smaller side alone
			// finds them all.
			start = ((sourceSideSize > targetSideSize) ? targetIndex : sourceIndex);
			int leavingIndex = leaving.Index;
			int[] searchStack = stack;
			// Stack entries are pairs, the edge used to reach a node and then the node; −1 marks
			// the start. Skipping that edge and the leaving edge keeps the walk on one side of the
			// tree.
			searchStack[0] = -1;
			searchStack[1] = start;
			int top = 1;
			while (top >= 0)
			{
				int node = searchStack[top--];
				int fromEdge = searchStack[top--];
				for (int i = incident[node].Length - 1; i >= 0; i--)
				{
					int edgeIndex = incident[node][i];
					if (edgeIndex != fromEdge && edgeIndex != leavingIndex)
					{
						if (treeFlags[edgeIndex])
						{
							searchStack[++top] = edgeIndex;
							int source = sourceArray[edgeIndex];
							if (source != node)
							{
								searchStack[++top] = source;
							}
							else
							{
								searchStack[++top] = targetArray[edgeIndex];
							}
						}
						else
						{
							int source = sourceArray[edgeIndex];
							int target = targetArray[edgeIndex];
							int edgeTargetLim = limArray[target];
							int edgeSourceLim = limArray[source];
							// When leaving's target is the child end, accepts edges with source
							// inside the subtree range and target outside; otherwise edges with
							// target inside and source outside.
							if (rangeLow > edgeTargetLim || rangeHigh < edgeTargetLim || ((rangeLow > edgeSourceLim || rangeHigh < edgeSourceLim) && (rangeLow > targetLim || rangeHigh < targetLim)))
							{
								if ((rangeLow <= edgeTargetLim && rangeHigh >= edgeTargetLim) || (rangeLow <= edgeSourceLim && rangeHigh >= edgeSourceLim && rangeLow <= targetLim && rangeHigh >= targetLim))
								{
									int slack = rankArray[target] - rankArray[source] - lengths[edgeIndex];
									if (slack < bestSlack)
									{
										bestSlack = slack;
										best = edgeIndex;
										if (bestSlack == 0)
										{
											top = -1;
											break;
										}
									}
								}
							}
						}
					}
				}
			}
			return edges[best];
		}

		/// <summary>
		/// The cycle is entering plus the tree path between its ends, walked from the end below
		/// leaving, off rootNode's side; directions[entering] records whether entering points
		/// against that walk. Cut values on the cycle move by leaving's cut value delta: down where
		/// an edge points the same way as leaving, up otherwise.
		/// </summary>
		private void Exchange(Edge leaving, Edge entering)
		{
			int leavingIndex = leaving.Index;
			int enteringIndex = entering.Index;
			cycle.Clear();
			Node node;
			Node top;
			if (IsInHeadComponent(leaving, entering.Target))
			{
				node = entering.Source;
				directions[enteringIndex] = true;
				top = CollectPath(node, entering.Target, cycle, directions);
			}
			else
			{
				node = entering.Target;
				directions[enteringIndex] = false;
				top = CollectPath(node, entering.Source, cycle, directions);
			}
			// While rerouting, each node from the start up to leaving's lower end takes the
			// previous cycle edge as parent, and the next edge's child entry moves from the far
			// end's list to this node's list. Reaching leaving only removes its entry and ends the
			// reversal; later cycle edges only get cut-value updates.
			Edge previous = entering;
			bool rerouting = true;
			int delta = cutValues[leavingIndex];
			int deltaHigh = (cutValuesHigh == null) ? 0 : cutValuesHigh[leavingIndex];
			bool leavingDirection = directions[leavingIndex];
			int nodeIndex = node.Index;
			NetworkSimplexSolver.LongValue value = scratch;
			value.High = 0;
			value.Low = 0;
			if (cutValuesHigh == null)
			{
				for (int i = 0; i < cycle.Count; i++)
				{
					Edge edge = cycle[i];
					int edgeIndex = edge.Index;
					if (directions[edgeIndex] == leavingDirection)
					{
						cutValues[edgeIndex] -= delta;
					}
					else
					{
						cutValues[edgeIndex] += delta;
					}
					if (rerouting)
					{
						parentEdges[nodeIndex] = previous;
						int previousIndex = nodeIndex;
						node = edge.Opposite(node);
						nodeIndex = node.Index;
						NetworkSimplexSolver.EdgeEntry entry = childEntries[edgeIndex];
						childLists[nodeIndex].Remove(entry);
						if (edge != leaving)
						{
							childLists[previousIndex].Append(entry);
							entry.ChildNode = nodeIndex;
							previous = edge;
						}
						else
						{
							rerouting = false;
						}
					}
				}
			}
			else
			{
				for (int i2 = 0; i2 < cycle.Count; i2++)
				{
					Edge edge2 = cycle[i2];
					int edgeIndex2 = edge2.Index;
					if (directions[edgeIndex2] == leavingDirection)
					{
						Subtract(cutValuesHigh[edgeIndex2], cutValues[edgeIndex2], deltaHigh, delta, value);
					}
					else
					{
						Add(cutValuesHigh[edgeIndex2], cutValues[edgeIndex2], deltaHigh, delta, value);
					}
					cutValuesHigh[edgeIndex2] = value.High;
					cutValues[edgeIndex2] = value.Low;
					if (rerouting)
					{
						parentEdges[nodeIndex] = previous;
						int previousIndex2 = nodeIndex;
						node = edge2.Opposite(node);
						nodeIndex = node.Index;
						NetworkSimplexSolver.EdgeEntry entry2 = childEntries[edgeIndex2];
						childLists[nodeIndex].Remove(entry2);
						if (edge2 != leaving)
						{
							childLists[previousIndex2].Append(entry2);
							entry2.ChildNode = nodeIndex;
							previous = edge2;
						}
						else
						{
							rerouting = false;
						}
					}
				}
			}
			if (cutValuesHigh == null)
			{
				// Entering's new cut value is −delta when it points the same way as leaving in the
				// cycle and delta otherwise.
				cutValues[enteringIndex] = ((directions[leavingIndex] == directions[enteringIndex]) ? (-delta) : delta);
			}
			else if (directions[leavingIndex] == directions[enteringIndex])
			{
				Negate(deltaHigh, delta, value);
				cutValuesHigh[enteringIndex] = value.High;
				cutValues[enteringIndex] = value.Low;
			}
			else
			{
				cutValuesHigh[enteringIndex] = deltaHigh;
				cutValues[enteringIndex] = delta;
			}
			inTree[leavingIndex] = false;
			inTree[enteringIndex] = true;
			treeEdges.Remove(treeEntries[leavingIndex]);
			treeEdges.Append(treeEntries[enteringIndex]);
			int topIndex = top.Index;
			NetworkSimplexSolver.EdgeEntry enteringEntry = childEntries[enteringIndex];
			// Entering's child entry goes under its end on rootNode's side. Relabel starts at the
			// common ancestor top with its old low and depth: the nodes under top are unchanged,
			// so the renumbering keeps the same lim range, leaves other numbers valid, and shifts
			// the reattached end's subtree so entering becomes tight.
			if (IsInHeadComponent(leaving, entering.Source))
			{
				enteringEntry.ChildNode = entering.Target.Index;
				childLists[entering.Source.Index].Append(enteringEntry);
				Relabel(top, entering.Target, low[topIndex], depths[topIndex]);
			}
			else
			{
				enteringEntry.ChildNode = entering.Source.Index;
				childLists[entering.Target.Index].Append(enteringEntry);
				Relabel(top, entering.Source, low[topIndex], depths[topIndex]);
			}
		}

		/// <summary>
		/// Shifts all ranks so the smallest is 0 and returns the layer count, max + 1. Example:
		/// ranks {3, 5, 4} become {0, 2, 1} and 3 is returned.
		/// </summary>
		private int Normalize()
		{
			int min = 2147483647;
			int max = -2147483647;
			int i = 0;
			while (i < ranks.Length)
			{
				int rank = ranks[i];
				if (rank < min)
				{
					min = rank;
				}
				if (rank > max)
				{
					max = rank;
				}
				i++;
			}
			if (min != 0)
			{
				for (int j = 0; j < ranks.Length; j++)
				{
					ranks[j] -= min;
				}
				max -= min;
			}
			return max + 1;
		}

		private static void Trace(long timestamp)
		{
		}

		/// <summary>
		/// The carry is the top bit of (a &amp; b) | ((a | b) &amp; ~sum), the unsigned carry out
		/// of the low words. Example: (0, −1) + (0, 1) gives low 0 with carry 1, so (1, 0), which
		/// is 2^32.
		/// </summary>
		private static void Add(int firstHigh, int firstLow, int secondHigh, int secondLow, NetworkSimplexSolver.LongValue result)
		{
			int sum = firstLow + secondLow;
			int carry = (int)((uint)((firstLow & secondLow) | ((firstLow | secondLow) & ~sum)) >> 31);
			int high = firstHigh + secondHigh + carry;
			result.High = high;
			result.Low = sum;
		}

		/// <summary>
		/// Borrows from the high word when the low words underflow as unsigned. Example: (1, 0) −
		/// (0, 1) gives low −1 with borrow 1, so (0, −1), which is 2^32 − 1.
		/// </summary>
		private static void Subtract(int firstHigh, int firstLow, int secondHigh, int secondLow, NetworkSimplexSolver.LongValue result)
		{
			int difference = firstLow - secondLow;
			int borrow = (int)((uint)((~firstLow & secondLow) | (~(firstLow ^ secondLow) & difference)) >> 31);
			int high = firstHigh - secondHigh - borrow;
			result.High = high;
			result.Low = difference;
		}

		/// <summary>
		/// Two's complement of the two-word value: the low word is negated and the high word
		/// inverted, plus 1 only when the low word was 0. Example: (2, 0) gives (−2, 0); (0, 5)
		/// gives (−1, −5).
		/// </summary>
		private static void Negate(int high, int lowWord, NetworkSimplexSolver.LongValue result)
		{
			int negated = ~lowWord + 1;
			int carry = (int)((uint)(~lowWord & ~negated) >> 31);
			int negatedHigh = ~high + carry;
			result.High = negatedHigh;
			result.Low = negated;
		}

		/// <summary>
		/// Orders two values by Low alone, or by High then Low when useHigh is set; both words are
		/// compared as signed ints.
		/// </summary>
		private static int Compare(NetworkSimplexSolver.LongValue first, NetworkSimplexSolver.LongValue second, bool useHigh)
		{
			if (!useHigh)
			{
				if (first.Low < second.Low)
				{
					return -1;
				}
				if (first.Low > second.Low)
				{
					return 1;
				}
				return 0;
			}
			else
			{
				if (first.High < second.High)
				{
					return -1;
				}
				if (first.High > second.High)
				{
					return 1;
				}
				if (first.Low < second.Low)
				{
					return -1;
				}
				if (first.Low > second.Low)
				{
					return 1;
				}
				return 0;
			}
		}
	}
}
