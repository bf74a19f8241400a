/*
 * Computes a minimum-cost flow of a fixed amount from source to sink, where each edge in a
 * shared-capacity group takes that group's capacity. It then repeatedly removes conflicts in which
 * both f2Kh edges of a group carry flow. Solve fills arrays indexed by edge and node and runs
 * ComputeMinCostFlow, which augments along paths found by FindShortestPath using node potentials.
 * For each conflict it blocks one branch by zeroing capacities and solves again. The final flow is
 * written into the caller's map and its cost is returned.
 */
namespace W3
{
	internal class SharedCapacityMinCostFlowSolver : IMinCostFlowSolver
	{
		/// <summary>
		/// Per edge index, the group that edge belongs to; every H2Kv lookup during branch
		/// measuring and blocking goes through it.
		/// </summary>
		protected SharedCapacityEdges[] edgeGroups;
		private zaldaNia.Layout.Graph.LayoutGraph graph;
		private int[] capacities;
		private int[] costValues;
		/// <summary>
		/// Distances of the current search; int.MaxValue marks a node not yet reached.
		/// </summary>
		private int[] distances;
		/// <summary>
		/// Node potentials, reset at the start of each ComputeMinCostFlow run and shifted after
		/// each search.
		/// </summary>
		private int[] potentials;
		private int[] flow;
		private int edgeCount;
		private int nodeCount;
		private BinaryHeap queue;
		private System.Collections.Generic.List<zaldaNia.Layout.Graph.Node> settledNodes;
		/// <summary>
		/// Filled from the predecessor and successor mappers and used to walk chains of
		/// flow-carrying edges backward and forward.
		/// </summary>
		private zaldaNia.Layout.Graph.Edge[] previousEdges;
		private zaldaNia.Layout.Graph.Edge[] nextEdges;
		/// <summary>
		/// Working copy of capacities for one flow run. Only the blocking methods change capacities
		/// itself, so a blocked edge stays blocked in later rounds.
		/// </summary>
		private int[] residualCapacities;
		/// <summary>
		/// Per node, the edge through which the last search reached it, or null.
		/// </summary>
		internal object[] predecessorLinks;
		internal int requiredFlow;
		internal zaldaNia.Layout.Graph.Node sourceNode;
		internal zaldaNia.Layout.Graph.Node sinkNode;
		internal zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> costMap;
		internal ShortestPathHeapEntry[] queueItems;
		private zaldaNia.Layout.Graph.LayoutAbortController abortController;
		public int XNSc(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node source, zaldaNia.Layout.Graph.Node sink, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> costs, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowResult, int flowValue, System.Collections.Generic.List<SharedCapacityEdges> groups, System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>> groupSets, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> successors, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> predecessors)
		{
			// A predecessor link that is not an edge aborts this solver, and the same inputs are
			// handed to SimpleMinCostFlowSolver instead.
			try
			{
				return Solve(graph, source, sink, costs, flowResult, flowValue, groups, groupSets, successors, predecessors);
			}
			catch (SharedCapacityMinCostFlowSolver.UnknownPredecessorException)
			{
				SimpleMinCostFlowSolver fallback = new SimpleMinCostFlowSolver();
				return fallback.XNSc(graph, source, sink, costs, flowResult, flowValue, groups, groupSets, successors, predecessors);
			}
		}
		
		protected int Solve(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node source, zaldaNia.Layout.Graph.Node sink, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> costs, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> flowResult, int flowValue, System.Collections.Generic.List<SharedCapacityEdges> groups, System.Collections.Generic.List<System.Collections.Generic.List<SharedCapacityEdges>> groupSets, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> successors, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Graph.Edge> predecessors)
		{
			requiredFlow = flowValue;
			sourceNode = source;
			sinkNode = sink;
			edgeCount = graph.Edges.Count;
			nodeCount = graph.Nodes.Count;
			this.graph = graph;
			capacities = new int[edgeCount];
			costValues = new int[edgeCount];
			distances = new int[nodeCount];
			potentials = new int[nodeCount];
			flow = new int[edgeCount];
			predecessorLinks = new object[nodeCount];
			residualCapacities = new int[edgeCount];
			previousEdges = new zaldaNia.Layout.Graph.Edge[edgeCount];
			nextEdges = new zaldaNia.Layout.Graph.Edge[edgeCount];
			costMap = costs;
			edgeGroups = new SharedCapacityEdges[edgeCount];
			settledNodes = new System.Collections.Generic.List<zaldaNia.Layout.Graph.Node>(graph.Nodes.Count);
			queue = new BinaryHeap(nodeCount);
			abortController = this.graph.Context.LayoutAbortController;
			int totalCost, conflicts;
			// Edges listed in no group keep capacity 0 from the fresh array, so no flow can use
			// them.
			for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
			{
				SharedCapacityEdges group = groups[groupIndex];
				foreach (zaldaNia.Layout.Graph.Edge edge in group.d2KK())
				{
					int edgeIndex = edge.Index;
					edgeGroups[edge.Index] = group;
					capacities[edgeIndex] = group.J2KU();
					if (capacities[edgeIndex] < 0)
					{
						throw new System.ArgumentException("found negative capacity");
					}
				}
			}
			foreach (zaldaNia.Layout.Graph.Edge edge in this.graph.Edges)
			{
				previousEdges[edge.Index] = predecessors[edge];
				nextEdges[edge.Index] = successors[edge];
			}
			// One entry per node, reused by every search instead of being created anew.
			queueItems = new ShortestPathHeapEntry[nodeCount];
			foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
			{
				queueItems[node.Index] = new ShortestPathHeapEntry(node, node.Index);
			}
			// Each round recomputes the flow from scratch on the current capacities. The loop ends
			// only after a round finds no group whose two f2Kh edges both carry flow 1.
			do
			{
				totalCost = ComputeMinCostFlow();
				conflicts = 0;
				for (int setIndex = 0; setIndex < groupSets.Count; setIndex++)
				{
					System.Collections.Generic.List<SharedCapacityEdges> groupSet = groupSets[setIndex];
					bool resolved = false;
					int firstLengthSum = 0;
					int secondLengthSum = 0;
					for (int groupIndex = 0; groupIndex < groupSet.Count; groupIndex++)
					{
						SharedCapacityEdges group = groupSet[groupIndex];
						// For a conflict, a branch's length is the cost of the H2Kv edges along
						// the chain that follows the f2Kh edge while flow is 1, plus the first
						// edge after that chain.
						if (flow[group.f2Kh[0].Index] == 1 && flow[group.f2Kh[1].Index] == 1)
						{
							conflicts++;
							zaldaNia.Layout.Graph.Edge edge = nextEdges[group.f2Kh[0].Index];
							int firstLength = 0;
							while (flow[edge.Index] == 1)
							{
								firstLength += costs[edgeGroups[edge.Index].H2Kv(edge)];
								edge = nextEdges[edge.Index];
							}
							firstLength += costs[edgeGroups[edge.Index].H2Kv(edge)];
							int secondLength = 0;
							edge = nextEdges[group.f2Kh[1].Index];
							while (flow[edge.Index] == 1)
							{
								secondLength += costs[edgeGroups[edge.Index].H2Kv(edge)];
								edge = nextEdges[edge.Index];
							}
							secondLength += costs[edgeGroups[edge.Index].H2Kv(edge)];
							// A branch longer than 400 decides the group on its own, and the
							// longer branch is blocked. Example: lengths 500 and 120 block the
							// first branch; on a tie the second branch is blocked.
							if (secondLength > 400 || firstLength > 400)
							{
								if (secondLength < firstLength)
								{
									BlockFirstBranch(group);
								}
								else
								{
									BlockSecondBranch(group);
								}
								resolved = true;
							}
							secondLengthSum += secondLength;
							firstLengthSum += firstLength;
						}
					}
					// If no conflict in this set passed 400, the set is decided as a whole. The
					// summed lengths pick the same branch for every conflicting group: a first sum
					// of 90 and a second sum of 150 block the second branch in each group.
					if (!resolved)
					{
						for (int groupIndex = 0; groupIndex < groupSet.Count; groupIndex++)
						{
							SharedCapacityEdges group = groupSet[groupIndex];
							if (flow[group.f2Kh[0].Index] == 1 && flow[group.f2Kh[1].Index] == 1)
							{
								if (secondLengthSum < firstLengthSum)
								{
									BlockFirstBranch(group);
								}
								else
								{
									BlockSecondBranch(group);
								}
							}
						}
					}
				}
			}
			while (conflicts > 0);
			// Only the last round's flow is reported, together with its cost.
			foreach (zaldaNia.Layout.Graph.Edge edge in this.graph.Edges)
			{
				int edgeIndex = edge.Index;
				flowResult[edge] = flow[edgeIndex];
			}
			return totalCost;
		}
		
		protected void BlockBothBranches(SharedCapacityEdges group)
		{
			zaldaNia.Layout.Graph.Edge edge = group.f2Kh[0];
			while (flow[edge.Index] == 1)
			{
				capacities[edgeGroups[edge.Index].H2Kv(edge).Index] = 0;
				edge = nextEdges[edge.Index];
			}
			edge = nextEdges[group.f2Kh[1].Index];
			while (flow[edge.Index] == 1)
			{
				capacities[edgeGroups[edge.Index].H2Kv(edge).Index] = 0;
				edge = nextEdges[edge.Index];
			}
		}
		
		/// <summary>
		/// Zeroes the capacity of the H2Kv edge at each step of the chain running forward from
		/// f2Kh[0] while flow is 1. It then does the same backward from that edge's predecessor
		/// while the H2Kv edge carries flow, so the next round cannot route through this branch.
		/// </summary>
		protected void BlockFirstBranch(SharedCapacityEdges group)
		{
			zaldaNia.Layout.Graph.Edge edge = group.f2Kh[0];
			while (flow[edge.Index] == 1)
			{
				capacities[edgeGroups[edge.Index].H2Kv(edge).Index] = 0;
				edge = nextEdges[edge.Index];
			}
			edge = previousEdges[group.f2Kh[0].Index];
			while (flow[edgeGroups[edge.Index].H2Kv(edge).Index] == 1)
			{
				capacities[edgeGroups[edge.Index].H2Kv(edge).Index] = 0;
				edge = previousEdges[edge.Index];
			}
		}
		
		/// <summary>
		/// Same walk as BlockFirstBranch, starting from f2Kh[1].
		/// </summary>
		protected void BlockSecondBranch(SharedCapacityEdges group)
		{
			zaldaNia.Layout.Graph.Edge edge = group.f2Kh[1];
			while (flow[edge.Index] == 1)
			{
				capacities[edgeGroups[edge.Index].H2Kv(edge).Index] = 0;
				edge = nextEdges[edge.Index];
			}
			edge = previousEdges[group.f2Kh[1].Index];
			while (flow[edgeGroups[edge.Index].H2Kv(edge).Index] == 1)
			{
				capacities[edgeGroups[edge.Index].H2Kv(edge).Index] = 0;
				edge = previousEdges[edge.Index];
			}
		}
		
		/// <summary>
		/// Successive shortest paths. Each run starts from zero flow, the current costs and
		/// capacities, and zero potentials, then augments until requiredFlow units are routed. A
		/// requiredFlow of 0 or less routes nothing and costs 0.
		/// </summary>
		protected int ComputeMinCostFlow()
		{
			int remaining = requiredFlow;
			int totalCost;
			foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
			{
				int edgeIndex = edge.Index;
				costValues[edgeIndex] = costMap[edge];
				residualCapacities[edgeIndex] = capacities[edgeIndex];
				flow[edgeIndex] = 0;
			}
			for (int nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++)
			{
				potentials[nodeIndex] = 0;
			}
			while (remaining >= 1)
			{
				FindShortestPath(sourceNode, sinkNode, costValues, residualCapacities, flow, predecessorLinks);
				int capacity;
				// The amount is the smallest of the remaining demand and every step's limit. A
				// forward step is limited by its residual capacity and a backward step by the flow
				// it can cancel. Example: remaining 3 over residuals 2 and 5 sends 2 and leaves 1.
				int augmentation = remaining;
				zaldaNia.Layout.Graph.Node node = sinkNode;
				while ((object)node != (object)sourceNode)
				{
					object link = predecessorLinks[node.Index];
					if (link is zaldaNia.Layout.Graph.Edge)
					{
						zaldaNia.Layout.Graph.Edge edge = (zaldaNia.Layout.Graph.Edge)link;
						int edgeIndex = edge.Index;
						if ((object)node == (object)edge.Target)
						{
							capacity = residualCapacities[edgeIndex];
							node = edge.Source;
						}
						else
						{
							capacity = flow[edgeIndex];
							node = edge.Target;
						}
					}
					else
					{
						// An unreachable sink keeps a null link, which also fails the edge test,
						// so this exception sends XNSc to SimpleMinCostFlowSolver.
						throw new SharedCapacityMinCostFlowSolver.UnknownPredecessorException();
					}
					if (capacity < augmentation)
					{
						augmentation = capacity;
					}
				}
				// Second walk applies the amount: forward steps gain flow and lose residual
				// capacity, and backward steps do the reverse.
				node = sinkNode;
				while ((object)node != (object)sourceNode)
				{
					int nodeIndex = node.Index;
					zaldaNia.Layout.Graph.Edge edge = (zaldaNia.Layout.Graph.Edge)predecessorLinks[nodeIndex];
					int edgeIndex = edge.Index;
					if ((object)node == (object)edge.Target)
					{
						flow[edgeIndex] += augmentation;
						residualCapacities[edgeIndex] -= augmentation;
						node = edge.Source;
					}
					else
					{
						flow[edgeIndex] -= augmentation;
						residualCapacities[edgeIndex] += augmentation;
						node = edge.Target;
					}
				}
				remaining -= augmentation;
			}
			totalCost = 0;
			foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
			{
				int edgeIndex = edge.Index;
				totalCost += flow[edgeIndex] * costValues[edgeIndex];
			}
			return totalCost;
		}
		
		/// <summary>
		/// Dijkstra-style search from start over the residual graph. Out-edges with residual
		/// capacity are taken forward at their cost, and in-edges carrying flow are taken backward
		/// at minus their cost. Every key is adjusted by the potentials of both ends. The search
		/// stops as soon as target leaves the heap.
		/// </summary>
		private void FindShortestPath(zaldaNia.Layout.Graph.Node start, zaldaNia.Layout.Graph.Node target, int[] costs, int[] forwardCapacities, int[] backwardCapacities, object[] predecessors)
		{
			queue.Clear();
			zaldaNia.Layout.Graph.Node node;
			zaldaNia.Layout.Graph.Edge edge;
			int nodeIndex, neighborIndex, edgeIndex, distance, checkCounter, targetDistance;
			for (int index = 0; index < nodeCount; index++)
			{
				distances[index] = int.MaxValue;
				predecessors[index] = null;
			}
			settledNodes.Clear();
			distances[start.Index] = 0;
			queue.Insert(0, queueItems[start.Index]);
			// The abort controller is consulted once every 50 heap removals.
			checkCounter = 50;
			while (!queue.Empty)
			{
				if (checkCounter-- == 0)
				{
					abortController.Check();
					checkCounter = 50;
				}
				ShortestPathHeapEntry item = queue.Peek();
				queue.Remove(item);
				node = item.Node;
				nodeIndex = item.NodeIndex;
				settledNodes.Add(node);
				if ((object)target == (object)node)
				{
					break;
				}
				int reducedDistance = distances[nodeIndex] + potentials[nodeIndex];
				edge = node.FirstOutEdge;
				for (; edge != null; edge = edge.Next)
				{
					edgeIndex = edge.Index;
					if (forwardCapacities[edgeIndex] >= 1)
					{
						neighborIndex = edge.Target.Index;
						distance = reducedDistance - potentials[neighborIndex] + costs[edgeIndex];
						if (distance < distances[neighborIndex])
						{
							// int.MaxValue means the node was never reached, so it is inserted;
							// otherwise its existing key is lowered.
							if (distances[neighborIndex] == int.MaxValue)
							{
								queue.Insert(distance, queueItems[neighborIndex]);
							}
							else
							{
								queue.UpdateKey(queueItems[neighborIndex], distance);
							}
							distances[neighborIndex] = distance;
							predecessors[neighborIndex] = edge;
						}
					}
				}
				edge = node.FirstInEdge;
				for (; edge != null; edge = edge.NextLinked)
				{
					edgeIndex = edge.Index;
					if (backwardCapacities[edgeIndex] >= 1)
					{
						neighborIndex = edge.Source.Index;
						distance = reducedDistance - potentials[neighborIndex] - costs[edgeIndex];
						if (distance < distances[neighborIndex])
						{
							if (distances[neighborIndex] == int.MaxValue)
							{
								queue.Insert(distance, queueItems[neighborIndex]);
							}
							else
							{
								queue.UpdateKey(queueItems[neighborIndex], distance);
							}
							distances[neighborIndex] = distance;
							predecessors[neighborIndex] = edge;
						}
					}
				}
			}
			targetDistance = distances[target.Index];
			// A zero distance to the target leaves all potentials unchanged.
			if (targetDistance == 0)
			{
				return;
			}
			// Only nodes removed from the heap shift their potential, by their distance minus the
			// target's. For example, distance 3 with target distance 7 lowers the potential by 4;
			// nodes never removed keep theirs.
			for (int index = 0; index < settledNodes.Count; index++)
			{
				neighborIndex = settledNodes[index].Index;
				potentials[neighborIndex] += distances[neighborIndex] - targetDistance;
			}
		}
		
		public SharedCapacityMinCostFlowSolver()
		{
		}
		
		/// <summary>
		/// Raised when a predecessor link is not an edge; XNSc catches it.
		/// </summary>
		[System.Serializable]
		internal sealed class UnknownPredecessorException : System.Exception
		{
			internal UnknownPredecessorException() : base("Unknown predecessor type !")
			{
			}
		}
	}
}
