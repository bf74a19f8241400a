using System;
using zaldaNia.Algorithms;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	///       <para>
	/// An instance of this class computes a minimum cost flow for a given feasible flow network.
	/// </para>
	/// <para>
	/// The capacities and the lower flow bounds of the arcs must not have negative values.
	/// The lower bound <b>l(e)</b> of an arc must fulfill
	/// <b>l(e)</b> &lt;= <b>c(e)</b> for each arc <b>e</b>, but the arcs need not have zero lower bounds.
	/// For the given node supplies
	/// the demands of the consumers must be represented by negative supplies.
	/// </para>
	/// </summary>
	/// <remarks>
	/// <para>
	/// It uses a capacity scaling technique. In each scaling phase the flow is
	/// augmented along shortest paths of the residual network, which is a variation
	/// of the successive shortest path algorithm. The used shortest path
	/// algorithm uses a binary heap as priority queue.
	/// </para>
	/// </remarks>
	internal sealed class SuccessiveShortestPathMinCostFlow
	{
		private LayoutGraph flowGraph;
		private int[] lowerBound;
		private int[] upperBound;
		private int[] edgeCost;
		private int[] nodeSupply;
		private int[] distance;
		private int[] potential;
		private int[] flow;
		private int edgeCount;
		private int nodeCount;
		private int maxCapacity;

		private readonly FlowStatistics statistics;
		private bool debug;

		// heap
		private BinaryHeap heap;
		private HeapElement[] heapElements;
		private int[] processedNodes;
		private int processedCount;

		public SuccessiveShortestPathMinCostFlow()
		{
			statistics = new FlowStatistics();
			debug = false;
		}

		///<summary>
		///Returns the statistics of the last calculation.
		///</summary>
		public string Statistics
		{
			get
			{
				return statistics.ToString();
			}
		}

		/// <summary>
		/// Sets whether or not the calculated flow is checked for negative cost cycles.
		/// </summary>
		public bool DEBUG
		{
			set
			{
				debug = value;
			}

		}

		/// <summary>
		/// Computes a minimum cost flow for the network represented by the given graph with the specified arc
		/// capacities, lower flow bounds, costs and node supplies.
		/// </summary>
		/// <remarks>
		///  It is assumed that a feasible flow for the given problem exists.
		///	 The method does not check the satisfiability of the specified node supplies
		///	 in advance; if no feasible flow is found, an exception is thrown.
		///	 The given graph is restored after the calculation.
		/// </remarks>
		/// <param name="graph">the given graph encoding a flow network</param>
		/// <param name="lData">specifies for each edge its lower flow bound. Can be <code>null</code>.</param>
		/// <param name="uData">specifies for each edge its upper capacity restriction</param>
		/// <param name="wData">specifies for each edge its costs</param>
		/// <param name="bData">specifies for each node its supply</param>
		/// <param name="flowResultData">receives for each edge the calculated minimum cost flow</param>
		/// <param name="height">receives for each node its potential. Can be <code>null</code>.</param>
		/// <returns>the costs of the calculated flow with respect to the given cost function <code>wData</code></returns>
		public int GetMinCost(
			LayoutGraph graph,
			IMapper<Edge, int> lData,
			IMapper<Edge, int> uData,
			IMapper<Edge, int> wData,
			IMapper<Node, int> bData,
			IMapper<Edge, int> flowResultData,
			IMapper<Node, int> height
			)
		{
			statistics.Start();
			Init(graph, lData, uData, wData, bData);

			// determine D, C
			int D = 0; // maximum absolute edge cost
			int C = 0; // maximum capacity
			int tmp;
			Node h;
			foreach (Edge curEdge in flowGraph.Edges)
			{
				Edge e = curEdge;
				int index = e.Index;
				tmp = Math.Abs(edgeCost[index]);
				if (tmp > D) D = tmp;
				if (upperBound[index] > C) C = upperBound[index];
			}

			// D is the longest possible simple path cost, at most nodeCount-1 arcs each costing at
			// most the largest absolute cost, so D = maxCost * nodeCount bounds it. Pseudoedges
			// cost D, which makes any real path cheaper than a detour through the root, so
			// pseudoedges carry flow only when no real path exists.
			if (int.MaxValue / nodeCount < D)
			{
				throw new Exception("Internal error: maxPathCost overflow!");
			}
			D *= nodeCount;

			YList<Edge> deletableEdges = new YList<Edge>();
			// ready to create pseudoedges
			Node root = flowGraph.Nodes.First;
			foreach (Node curNode in flowGraph.Nodes)
			{
				h = curNode;
				if (h != root)
				{
					deletableEdges.Add(flowGraph.CreateEdge(h, root, null, RelativePosition.After, null, RelativePosition.After));
					deletableEdges.Add(flowGraph.CreateEdge(root, h, null, RelativePosition.After, null, RelativePosition.After));
				}
			}
			// The pseudoedges get the highest edge indices, so every array sized from this count
			// covers both real edges and pseudoedges.
			edgeCount = flowGraph.Edges.Count;
			potential = new int[nodeCount];
			flow = new int[edgeCount];

			int[] delta = new int[nodeCount];
			Edge[] incomingArc = new Edge[nodeCount];
			int[] arcCapacity = new int[edgeCount];
			int[] arcCost = new int[edgeCount];
			int[] residual = new int[edgeCount];

			foreach (Node curNode in flowGraph.Nodes)
			{
				h = curNode;
				tmp = nodeSupply[h.Index];
				delta[h.Index] = tmp;
				tmp = Math.Abs(tmp);
				if (tmp > C) C = tmp;
			}

			foreach (Edge curEdge in deletableEdges)
			{
				Edge e = curEdge;
				int k = e.Index;
				// int.MaxValue doubles as the pseudoedge marker tested in the loop below, so a
				// real arc must never get that capacity; Init caps unbounded capacities at
				// maxCapacity for this reason.
				arcCapacity[k] = int.MaxValue;
				arcCost[k] = D;
				residual[k] = int.MaxValue;
			}
			YList<Edge> backEdges = new YList<Edge>(); // keeps reversed edges with negative costs
			foreach (Edge curEdge in flowGraph.Edges)
			{
				Edge e = curEdge;
				int k = e.Index;
				int s = e.Source.Index;
				int t = e.Target.Index;
				if (arcCapacity[k] != int.MaxValue) // e is not a pseudoedge
				{
					arcCapacity[k] = upperBound[k];
					arcCost[k] = edgeCost[k];
					tmp = lowerBound[k];
					if (tmp != 0)
					{
						// A lower bound l is sent up front: the source loses l units of supply,
						// the target gains l, and the arc keeps c - l as free capacity. The final
						// loop adds lowerBound back to the flow.
						delta[s] -= tmp;
						delta[t] += tmp;
						arcCapacity[k] -= tmp;
					}
					residual[k] = arcCapacity[k];
					// A negative-cost arc is replaced by its reverse with cost -w, treated as
					// already saturated; the supply changes match pushing its full capacity. This
					// leaves every arc cost nonnegative, which the Dijkstra search needs.
					if (arcCost[k] < 0)
					{
						// found back edge
						backEdges.Add(e);
						delta[s] -= arcCapacity[k];
						delta[t] += arcCapacity[k];
						arcCost[k] = -arcCost[k];
						GraphPathHelpers.ReverseEdge(flowGraph, e);
					}
				}
			}
			int bitLen = 1;
			// The starting scale is the smallest power of two above C * m / n^2. For example, C =
			// 40, m = 20, n = 4 gives 50, so bitLen becomes 64 and the phases run with C = 64, 32,
			// ..., 1.
			for (C = C * flowGraph.Edges.Count / (nodeCount * nodeCount); C >= bitLen; bitLen <<= 1)
			{
				// number of shortest path computations (Dijkstra) is determined
				// roughly by C
				;
			}

			// The phase with C = 1 is always the last one, and it moves any remaining unit of
			// surplus, so all node imbalances left at the end are below 1.
			for (C = bitLen; C > 0; C = C / 2)
			{
				statistics.Scalings++;
				int w;
				// saturate arcs with negative reduced costs and empty arcs with positive reduced costs
				foreach (Edge curEdge in flowGraph.Edges)
				{
					Edge e = curEdge;
					int k = e.Index;
					int s = e.Source.Index;
					int t = e.Target.Index;
					// Reduced cost under the current potentials. When C halves, arcs whose reduced
					// cost has the wrong sign are set to full or empty, so every residual arc that
					// the search may use has a nonnegative reduced cost.
					tmp = arcCost[k] + potential[s] - potential[t];
					if (residual[k] >= C && tmp < 0)
					{
						delta[t] += residual[k];
						delta[s] -= residual[k];
						flow[k] = arcCapacity[k];
						residual[k] = 0;
					}
					else if (flow[k] >= C && tmp > 0)
					{
						delta[s] += flow[k];
						delta[t] -= flow[k];
						flow[k] = 0;
						residual[k] = arcCapacity[k];
					}
				}
				foreach (Node curNode in flowGraph.Nodes)
				{
					w = curNode.Index;
					// The loop runs while this node still has at least C surplus. A null result
					// means no node with deficit is reachable through arcs of capacity at least C,
					// and the node is left for a smaller scale.
					while (delta[w] >= C)
					{
						// start search starting with node w
						statistics.Augmentations++;
						h = ExtractMin(curNode, C, arcCost, residual, flow, delta, incomingArc);
						if (h == null) break;
						int hi = h.Index;
						// The amount pushed is the smallest of: the surplus of w, each arc's
						// usable capacity along the path, and the deficit of h. Each of these is
						// at least C.
						int dif = delta[w];
						Node curr = h;
						// compute minimum arc capacity in path
						while (curr != curNode)
						{
							Edge i = incomingArc[curr.Index];
							int k = i.Index;
							int capacity;
							if (curr == i.Target)
							{
								// edge is forward edge
								capacity = residual[k];
								curr = i.Source;
							}
							else
							{
								// edge is backward edge
								capacity = flow[k];
								curr = i.Target;
							}
							if (capacity < dif) dif = capacity;
						}
						// adjust difference
						if (dif > -delta[hi])
						{
							// the difference exceeds the deficit of node h
							dif = -delta[hi];
						}
						// augmentation along the path
						curr = h;
						while (curr != curNode)
						{
							Edge i = incomingArc[curr.Index];
							int k = i.Index;
							if (curr == i.Target)
							{
								flow[k] += dif;
								residual[k] -= dif;
								curr = i.Source;
							}
							else
							{
								flow[k] -= dif;
								residual[k] += dif;
								curr = i.Target;
							}
						}
						delta[w] -= dif;
						delta[hi] += dif;
					}
				}
			}

			// adjust the flow of the back edges and restore their direction
			foreach (Edge curEdge in backEdges)
			{
				Edge e = curEdge;
				int k = e.Index;
				// Flow on the reversed arc stands for capacity not used on the original arc, so
				// the real flow is capacity minus it. The arc is turned back before the cost is
				// summed below.
				flow[k] = arcCapacity[k] - flow[k];
				GraphPathHelpers.ReverseEdge(flowGraph, e); // restore back edges
			}
			// check feasibility of solution
			bool feasible = true;

			foreach (Edge curEdge in deletableEdges)
			{
				Edge e = curEdge;
				if (flow[e.Index] != 0) feasible = false;
			}

			// remove pseudoedges
			foreach (Edge curEdge in deletableEdges)
			{
				Edge e = curEdge;
				flowGraph.Remove(e);
			}

			if (!feasible)
			{
				throw new System.Exception("Internal error: no feasible flow found!");
			}

			// calculate the needed cost and store the flow
			int cost = 0;
			foreach (Edge curEdge in flowGraph.Edges)
			{
				Edge e = curEdge;
				int k   = e.Index;
				// The lower bound taken out in the setup loop is added back here. The cost uses
				// the original, possibly negative, costs from edgeCost.
				flow[k] += lowerBound[k];
				cost   += flow[k] * edgeCost[k];
				flowResultData[e] = flow[k];
			}
			int hMIN = int.MaxValue;
			for (int i = 0; i < nodeCount; i++)
			{
				if (potential[i] < hMIN) hMIN = potential[i];
			}
			if (height != null)
			{
				foreach (Node curNode in flowGraph.Nodes)
				{
					Node n = curNode;
					// Potentials are shifted so the smallest height is 0; their differences, which
					// are what matter, stay the same.
					height[n] = potential[n.Index] - hMIN;
				}
			}
			if (debug)
			{
				// check for negative cost cycles in Gf
				int[] visited = new int[nodeCount];
				for (int i = 0; i < nodeCount; i++)
				{
					if (visited[i] == 0 && !CheckNegativeCostCircle(i, visited))
					{
						throw new Exception("Internal error: negative cost cycle found!");
					}
				}
			}
			statistics.Stop();
			return cost;
		}

		/// <summary>
		/// Computes a minimum cost flow for a network without lower flow bounds, see
		/// <see cref="GetMinCost(LayoutGraph, IMapper{Edge, int}, IMapper{Edge, int}, IMapper{Edge, int}, IMapper{Node, int}, IMapper{Edge, int}, IMapper{Node, int})"/>.
		/// </summary>
		/// <param name="graph">the given graph encoding a flow network</param>
		/// <param name="uData">specifies for each edge its upper capacity restriction</param>
		/// <param name="wData">specifies for each edge its costs</param>
		/// <param name="bData">specifies for each node its supply</param>
		/// <param name="flowResultData">receives for each edge the calculated minimum cost flow</param>
		/// <param name="height">receives for each node its potential. Can be <code>null</code>.</param>
		/// <returns>the costs of the calculated flow with respect to the given cost function <code>wData</code></returns>
		public int GetMinCost(
			LayoutGraph graph,
			IMapper<Edge, int> uData,
			IMapper<Edge, int> wData,
			IMapper<Node, int> bData,
			IMapper<Edge, int> flowResultData,
			IMapper<Node, int> height)
		{
			IMapper<Edge, int> lData = graph.CreateEdgeDataMap<int>();
			int ergInt = GetMinCost(graph, lData, uData, wData, bData, flowResultData, height);
			graph.DisposeDataMap(lData);
			return ergInt;
		}

		/// <summary>
		/// Computes a minimum cost flow between the given nodes, see
		/// <see cref="GetMinCost(LayoutGraph, IMapper{Edge, int}, IMapper{Edge, int}, IMapper{Edge, int}, IMapper{Node, int}, IMapper{Edge, int}, IMapper{Node, int})"/>.
		/// </summary>
		/// <param name="graph">the given graph encoding a flow network</param>
		/// <param name="s">the node that is defined to be the source and thus must supply the graph</param>
		/// <param name="t">the node that is defined to be the target and thus must demand the graph's supply</param>
		/// <param name="uData">specifies for each edge its upper capacity restriction</param>
		/// <param name="wData">specifies for each edge its costs</param>
		/// <param name="flowResultData">receives for each edge the calculated minimum cost flow</param>
		/// <param name="height">receives for each node its potential. Can be <code>null</code>.</param>
		/// <returns>the costs of the calculated flow with respect to the given cost function <code>wData</code></returns>
		public int GetMinCost(
			LayoutGraph graph,
			Node s,
			Node t,
			IMapper<Edge, int> uData,
			IMapper<Edge, int> wData,
			IMapper<Edge, int> flowResultData,
			IMapper<Node, int> height)
		{
			int supply = FlowAlgorithms.MaxFlow(graph, s, t, uData, flowResultData);
			IMapper<Node, int> bData = graph.CreateNodeDataMap<int>();
			bData[s] =  supply;
			bData[t] = -supply;
			int ergInt = GetMinCost(graph, uData, wData, bData, flowResultData, height);
			graph.DisposeDataMap(bData);
			return ergInt;
		}

		private void Init(
			LayoutGraph graph,
			IMapper<Edge, int> lData,
			IMapper<Edge, int> uData,
			IMapper<Edge, int> wData,
			IMapper<Node, int> bData)
		{
			flowGraph = graph;
			edgeCount = flowGraph.Edges.Count;
			nodeCount = flowGraph.Nodes.Count;

			lowerBound 		= new int[edgeCount];
			upperBound 		= new int[edgeCount];
			edgeCost 		= new int[edgeCount];
			nodeSupply 		= new int[nodeCount];
			distance 		= new int[nodeCount];

			// heap
			heap = new BinaryHeap(nodeCount);
			heapElements = new HeapElement[nodeCount];
			// end heap
			processedNodes = new int[nodeCount];
			maxCapacity = 1;
			foreach (Node curNode in flowGraph.Nodes)
			{
				Node n = curNode;
				int i = n.Index;
				heapElements[i] = new HeapElement (n, i);
				nodeSupply[i] = bData[n];
				if (nodeSupply[i] > 0) maxCapacity += nodeSupply[i];
			}
			foreach (Edge curEdge in flowGraph.Edges)
			{
				Edge e = curEdge;
				int i = e.Index;
				edgeCost[i] = wData[e];
				if (lData != null) lowerBound[i] = lData[e];
				upperBound[i] = uData[e];
				if (lowerBound[i] < 0 || upperBound[i] < 0)
				{
					throw new ArgumentException("found negative capacity");
				}
				else if (lowerBound[i] > upperBound[i])
				{
					throw new ArgumentException("found lCap > uCap");
				}
				else if (upperBound[i] == Int32.MaxValue)
				{
					// An infinite capacity is replaced by one more than the total positive supply.
					// No arc can ever need more flow than that, and int.MaxValue stays reserved
					// for pseudoedges.
					upperBound[i] = maxCapacity;
					if (lowerBound[i] == Int32.MaxValue) throw new ArgumentException("found infinite lCap");
				}
			}
		}

		//this method implements the search function
		//it essentially is a shortest path algorithm on the arcs
		//having a residual capacity of at least delta,
		//it stops at the first node whose excess is at most -delta,
		//the path is returned by backward pointers in incArcArr
		private Node ExtractMin(Node s, int delta, int[] arcCost, int[] residual, int[] arcFlow, int[] excess, Edge[] incArcArr)
		{
			// maintenance
			int k, ti;
			Edge i;
			int w;
			Node t;

			for (int j = 0; j < nodeCount; j++)
			{
				distance[j] = Int32.MaxValue;
			}
			Node erg = null;
			int si = s.Index;
			distance[si] = 0;
			heap.Clear();
			heap.Insert(0, heapElements[si]);
			processedCount = 0;
			while (!heap.Empty)
			{
				statistics.ExtractMins++;
				HeapElement cElement = heap.Min();
				heap.Remove (cElement);
				t = cElement.GraphNode;
				ti = cElement.NodeIndex;
				processedNodes[processedCount++] = ti;
				// The search stops at the first node removed from the heap that has a deficit of
				// at least delta. Because nodes leave the heap in order of distance, this node is
				// the nearest one with such a deficit.
				if (excess[ti] <= -delta)
				{
					// this is the first node with deficit
					erg = t;
					break;
				}

				w = distance[ti] + potential[ti];
				i = t.FirstOutEdge;

				while (i != null)
				{
					k = i.Index;
					if (residual[k] >= delta)
					{
						// arc i has enough residual capacity
						int u = i.Target.Index;
						int h = w - potential[u] + arcCost[k];
						if (h < distance[u])
						{
							// int.MaxValue marks a node that was never put in the heap during this
							// search, so it must be inserted rather than have its key decreased.
							if (distance[u] == Int32.MaxValue)
							{
								heap.Insert(h, heapElements[u]);
							}
							else
							{
								heap.DecreaseKey(heapElements[u], h);
							}
							distance[u] = h;
							incArcArr[u]  = i;
						}
					}
					i = i.Next;
				}
				// Incoming arcs with at least delta flow are traversed backwards, which cancels
				// flow; their reduced cost is the negative of the forward one.
				i = t.FirstInEdge;

				while (i != null)
				{
					k = i.Index;
					if (arcFlow[k] >= delta)
					{
						// arc i has enough flow to be reduced
						int v = i.Source.Index;
						int h = w - potential[v] - arcCost[k];
						if (h < distance[v])
						{
							if (distance[v] == Int32.MaxValue)
							{
								heap.Insert(h, heapElements[v]);
							}
							else
							{
								heap.DecreaseKey(heapElements[v], h);
							}
							distance[v] = h;
							incArcArr[v] = i;
						}
					}
					i = i.NextLinked;
				}
			}
			// adjust potentials of nodes in processed queue part
			if (erg != null)
			{
				int E = distance[erg.Index];
				// Only nodes removed from the heap get new potentials, each raised by distance -
				// E, where E is the distance of the target. Nodes not yet processed keep theirs,
				// and reduced costs of arcs in the residual network stay nonnegative.
				for (int l = processedCount - 1; l >= 0; l--)
				{
					w = processedNodes[l];
					potential[w] += (distance[w]-E);
				}
			}
			return erg;
		}

		#region circuitSearch
		// searches for negative cost (length) circles starting at node a
		// a must be element of the the graph.
		private bool CheckNegativeCostCircle(int a, int[] visited)
		{
			int cost, i, s, t;

			// all nodes are unreached ...
			for (int curNode = 0; curNode < nodeCount; curNode++)
			{
				distance[curNode] = Int32.MaxValue;
			}
			// ... except the start node
			distance[a] = 0;
			visited[a] = 1;

			// Bellman-Ford over the residual network of the final flow with original costs:
			// nodeCount rounds of relaxation, then one more pass. Any edge that can still be
			// improved in that pass shows a negative cycle reachable from a.
			for (int round = 0; round <= flowGraph.Nodes.Count - 1; round++)
			{
				foreach (Edge curEdge in flowGraph.Edges)
				{
					Edge e = curEdge;
					i = e.Index;
					s = e.Source.Index;
					t = e.Target.Index;

					if (flow[i] < upperBound[i] && distance[s] != Int32.MaxValue)
					{
						// 'forward' edge is in Gf
						cost = distance[s] + edgeCost[i];
						if (distance[t] > cost)
						{
							distance[t] = cost;
							// visited lets the caller skip start nodes already reached from an
							// earlier start.
							visited[t] = 1;
						}
					}
					if (flow[i] > 0 && distance[t] != Int32.MaxValue)
					{
						// 'backward' edge is in Gf
						cost = distance[t] - edgeCost[i];
						if (distance[s] > cost)
						{
							distance[s] = cost;
							visited[s] = 1;
						}
					}
				}
			}
			// search for circle
			foreach (Edge curEdge in flowGraph.Edges)
			{
				Edge e = curEdge;
				i = e.Index;
				s = e.Source.Index;
				t = e.Target.Index;

				if (distance[s] != Int32.MaxValue && flow[i] < upperBound[i] && distance[t] > distance[s] + edgeCost[i]) return false;
				if (distance[t] != Int32.MaxValue && flow[i] > 0 && distance[s] > distance[t] - edgeCost[i]) return false;
			}

			// no circle found
			return true;
		}
		#endregion
		/// <summary>
		/// An entry of the heap representing a node.
		/// </summary>
		internal sealed class HeapElement
		{
			internal int Priority;
			internal Node GraphNode;
			internal int NodeIndex;
			internal int Position;

			internal HeapElement(Node a, int b)
			{
				GraphNode = a;
				NodeIndex = b;
			}
		}

		// binary heap ordered by priority,
		// entry 0 of the array serves as sentinel
		internal sealed class BinaryHeap
		{
			private readonly HeapElement[] elements;

			private int size;

			internal BinaryHeap(int a)
			{
				// Index 0 is a sentinel for MoveUp, and the slot after the last entry is written
				// by MoveDown, so the array needs two extra entries.
				elements = new HeapElement[a + 2];
				size = 0;
			}

			public void Insert(int a, HeapElement b)
			{
				size++;
				b.Priority = a;
				b.Position = size;
				MoveUp(size, b);
			}

			public void Clear()
			{
				for (int i = 1; i <= size; i++)
				{
					elements[i] = null;
				}
				size = 0;
			}

			// up moving
			//invariant: 
			//Q[i] contains undeleted element 
			//Q[i].id == i 

			public void MoveUp(int a, HeapElement b)
			{
				// With the moved element placed in slot 0, the loop stops at the root without a
				// bounds check, because that element's priority is never greater than its own.
				elements[0] = b;
				int n = a/2;
				HeapElement elem = elements[n];
				while (elem.Priority > b.Priority)
				{
					elements[a] = elem;
					elem.Position = a;
					a = n;
					n = n>>1;
					elem = elements[n];
				}
				elements[a] = b;
				b.Position = a;
			}

			// down moving current element i has to be moved to successor
			// least element keep invariants
			public void MoveDown(int a, HeapElement b)
			{
				int n = a<<1;
				// The last element is copied one slot further, so a node whose left child is the
				// last entry can compare against a defined right sibling.
				elements[size+1] = elements[size];
				while (n<=size)
				{
					HeapElement elem = elements[n];
					if (n<size)
					{
						if(elements[n+1].Priority < elem.Priority)
						{
							elem = elements[n = n+1];
						}
					}
					if (b.Priority <= elem.Priority) break;
					elements[a] = elem;
					elem.Position = a;
					a = n;
					n <<= 1;
				}
				elements[a] = b;
				b.Position = a;
			}

			public void Remove(HeapElement a)
			{
				HeapElement tmp = elements[size];
				elements[size] = null;
				--size;
				// The last element fills the hole left by the removed one and then moves up or
				// down depending on how its priority compares with the removed element's.
				if (a != tmp)
				{
					if (tmp.Priority>a.Priority)
					{
						MoveDown (a.Position, tmp);
					} 
					else 
					{
						MoveUp (a.Position, tmp);
					}
				}
			}

			// decreases the priority of the given element,
			// its position in the heap is known, so it is moved up from there
			public void DecreaseKey(HeapElement a, int b)
			{
				a.Priority = b;
				MoveUp (a.Position, a);
			}

			public HeapElement Min()
			{
				return elements[1];
			}

			public bool Empty
			{
				get
				{
					return (size == 0);
				}
			}

			public int Size()
			{
				return (size);
			}
		}

		#region GeneralHelper
		private class FlowStatistics
		{
			private string time;
			private readonly LayoutStopwatch timer;

			internal int Scalings;
			internal int Augmentations;
			internal int ExtractMins;

			internal FlowStatistics()
			{
				timer   = new LayoutStopwatch();
			}

			public void Start()
			{
				Scalings = 0;
				Augmentations = 0;
				ExtractMins = 0;
				time = "0";
				timer.Start();
				timer.Restart();
			}

			public void Stop()
			{
				time = timer.ToString();
			}

			public override string ToString()
			{
				return "\nMinCostFlow-Statistics:\n   Time: " + time +
					"\n   Scalings: " + Scalings +
					"\n   Augmentations : " + Augmentations +
					"\n   ExtractMins: " + ExtractMins;
			}
		}
		#endregion
	}
}
