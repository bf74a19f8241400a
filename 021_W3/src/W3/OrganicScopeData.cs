using System;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;
namespace W3 {
	// Class preparing the graph for organic layout.
	// It determines which nodes are fixed, and which nodes are candidates for layout.
	internal sealed class OrganicScopeData : IDisposable {
		// Determine which nodes and edges are included in the layout.
		// This is determined by incremental / fixed node layout, and the grouping settings.
		private void Prepare() {
			// The order matters. Membership relies on nodeOrder and groupPolicies, the fixed-group
			// marks rely on groupPolicies, and adjacent-edge inclusion relies on fixedAncestors
			// and includedNodes.
			InitializeScope();
			// fixing group nodes
			InitializeGroupPolicies();
			// node and edge membership
			DetermineMembership();
			MarkNodesInFixedGroups();
			DetermineFixedGroups();
			DetermineAdjacentEdgeInclusion();
		}

		// Creates the data for the given graph and prepares it.
		internal static OrganicScopeData Create(LayoutGraph layoutGraph, double margin) {
			OrganicScopeData data = new OrganicScopeData(layoutGraph, margin);
			data.Prepare();
			return data;
		}

		// allocate map data
		private OrganicScopeData(LayoutGraph layoutGraph, double margin) {
			this.graph = layoutGraph;
			this.margin = margin;
			this.disposeContext = new RestoreTokenCore();
			nodeOrder = layoutGraph.CreateNodeDataMap<int>();
			// Each map is registered for disposal right after it is created, so Dispose frees all
			// of them together.
			this.disposeContext.AddAction(() => graph.DisposeDataMap(nodeOrder));
			includedNodes = layoutGraph.CreateNodeDataMap<bool>();
			this.disposeContext.AddAction(() => graph.DisposeDataMap(includedNodes));
			includedEdges = layoutGraph.CreateEdgeDataMap<bool>();
			this.disposeContext.AddAction(() => graph.DisposeDataMap(includedEdges));
			includeAdjacentEdges = layoutGraph.CreateNodeDataMap<bool>();
			disposeContext.AddAction(() => graph.DisposeDataMap(includeAdjacentEdges));
		}
		// Check if organic layout can run with option normal, or if it has to modify its option.
		private void InitializeScope() {
			IMapper<Node, double>? nodeInertiaData = graph.Context.GetItemData(OrganicLayout.NodeInertiaDataKey);
			IMapper<Node, double>? nodeStressData = graph.Context.GetItemData(OrganicLayout.NodeStressDataKey);
			IMapper<Node, OrganicScope>? scopeData = graph.Context.GetItemData(OrganicLayout.ScopeDataKey);

			DetermineMode(scopeData);
			CheckInertiaAndStress(nodeInertiaData, nodeStressData);
			ComputeNodeOrder(scopeData, nodeInertiaData);
		}
		// determination of the type of consistency among current layout and scope policies
		private void DetermineMode(IMapper<Node, OrganicScope>? scopeData) {
			if (scopeData == null) {
				Mode = ScopeMode.Full;
			} else {
				bool allIncluded = true;
				foreach (Node node in graph.Nodes) {
					// IncludeExtendedNeighborhood or IncludeCloseNodes on any node wins at once.
					// Otherwise a single None makes the mode partial.
					switch (scopeData[node]) {
						case OrganicScope.None:
							allIncluded = false;
							break;
						case OrganicScope.IncludeExtendedNeighborhood:
							Mode = ScopeMode.Neighborhood;
							return;
						case OrganicScope.IncludeCloseNodes:
							Mode = ScopeMode.Neighborhood;
							return;
					}
				}
				Mode = allIncluded ? ScopeMode.Full : ScopeMode.Partial;
			}
		}
		private void CheckInertiaAndStress(IMapper<Node, double>? nodeInertiaData, IMapper<Node, double>? nodeStressData) {
			// This only runs in Full mode. Partial and neighbourhood modes keep UsesInertia false,
			// so inertia is ignored there.
			if (Mode != ScopeMode.Full || (nodeInertiaData == null && nodeStressData == null)) {
				return;
			}
			foreach (Node node in graph.Nodes) {
				// Any positive inertia or any stress below 1.0 turns a full layout into a partial
				// one, so that nodes can be checked one by one.
				if ((nodeInertiaData != null && nodeInertiaData[node] > 0.0) || (nodeStressData != null && nodeStressData[node] < 1.0)) {
					Mode = ScopeMode.Partial;
					UsesInertia = true;
					return;
				}
			}
			UsesInertia = false;
		}
		// compute new node order using graph reference and scope values map.
		private void ComputeNodeOrder(IMapper<Node, OrganicScope>? scopeData, IMapper<Node, double>? nodeInertiaData) {
			switch (Mode) {
				case ScopeMode.Full: {
					return;
				}
				case ScopeMode.Partial: {
					foreach (Node node in graph.Nodes) {
						// Nodes are core (0) or fixed (-1) in this mode. An inertia of exactly 1.0
						// fixes a node, while smaller inertias still let it move.
						bool needsLayout = scopeData == null || scopeData[node] != OrganicScope.None;
						needsLayout = needsLayout && (!UsesInertia || nodeInertiaData?[node] != 1.0);
						nodeOrder[node] = needsLayout ? 0 : -1;
					}
					break;
				}
				case ScopeMode.Neighborhood: {
					// only the nodes up to the given (BFS-)distance together with their edges should be laid out.

					IMapper<Node, int> limitedBfsDistances = Mappers.CreateMapper<Node, int>();
					IMapper<Node, int> limitedBfsDistances2 = Mappers.CreateMapper<Node, int>();
					// bfs from nodes, for which OrganicScope equals IncludeExtendedNeighborhood - the distance is compared with 5
					ComputeLimitedBfsDistances(graph, limitedBfsDistances, Mappers.FromDelegate<Node, bool>(node => scopeData![node] == OrganicScope.IncludeExtendedNeighborhood, null));
					// distances to the nodes, for which OrganicScope equals IncludeCloseNodes - the distance is compared with 5
					ComputeDenseNeighborhoodDistances(graph, limitedBfsDistances2, Mappers.FromDelegate<Node, bool>(node => scopeData![node] == OrganicScope.IncludeCloseNodes, null));
					foreach (Node node in graph.Nodes) {
						if (scopeData == null || scopeData[node] != OrganicScope.None) {
							nodeOrder[node] = 0;
						} else {
							// Extended-neighbourhood distances take precedence over close-node
							// distances when both are set. A positive value makes the node a
							// neighbourhood node (see IsInNeighborhood).
							if (limitedBfsDistances[node] >= 0) {
								nodeOrder[node] = limitedBfsDistances[node];
							} else if (limitedBfsDistances2[node] >= 0) {
								nodeOrder[node] = limitedBfsDistances2[node];
							} else {
								nodeOrder[node] = -1;
							}
						}
					}
					break;
				}
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		/// for all nodes v distances[v] := bfs distance to the closest node u with nodeFilter(u) == true
		private void ComputeLimitedBfsDistances(LayoutGraph graph, IMapper<Node, int> distances, IMapper<Node, bool> nodeFilter) {
			IMapper<Node, int> bfsDistances = Mappers.CreateFastNodeMap(graph.Nodes.Count);
			BfsLayerer.OXn1(graph, graph.Nodes.Where(node => nodeFilter[node]), bfsDistances, TraversalDirection.Undirected, 0);
			foreach (Node node in graph.Nodes) {
				int bfsDistance = bfsDistances[node];
				distances[node] = -1;
				if (nodeFilter[node]) {
					distances[node] = 0;
				} else if (bfsDistance >= 0 && bfsDistance < 5) {
					distances[node] = bfsDistance;
				}
			}
		}
		private void ComputeDenseNeighborhoodDistances(LayoutGraph graph, IMapper<Node, int> distances, IMapper<Node, bool> nodeFilter) {
			IMapper<Node, int> ccIds = graph.CreateNodeDataMap<int>();
			int componentCount = GraphConnectivity.FindConnectedComponents(graph, ccIds).Length;
			PartitionGraphHider<int> hider = new PartitionGraphHider<int>(graph, ccIds);
			for (int component = 0; component < componentCount; component++) {
				// Components are processed one at a time with the others hidden. Queueing,
				// averaging and the quadtree pass then only see nodes of the same component.
				hider.HideAllExcept(component);
				ComputeBfsDistToDenseNborhoodForConnectedComponent(graph, distances, nodeFilter);
			}
			// The whole graph must be visible again before ccIds is disposed and later steps run.
			hider.ReinsertAll();
			graph.DisposeDataMap(ccIds);
		}

		// Computes the bfs distances from dense nodes inside a connected component.
		// The distances are computed maximal to a value of 5. A dense node here means a node that has at least one
		// neighbor that belongs to the selected transitive neighborhood
		private void ComputeBfsDistToDenseNborhoodForConnectedComponent(LayoutGraph graph, IMapper<Node, int> distances, IMapper<Node, bool> nodeFilter) {
			YList<Node> seedNodes = new YList<Node>();
			bool foundPossibleCand = false;
			IMapper<Node, int> numExcludedNeighbors = Mappers.CreateMapper<Node, int>();

			// find all dense nodes
			foreach (Node node in graph.Nodes) {
				if (nodeFilter[node]) {
					distances[node] = 0;
					seedNodes.Add(node);

					int numNeighbors = 0;
					foreach (Node neighbor in node.Neighbors) {
						if (!nodeFilter[neighbor]) {
							numNeighbors++;
						}
					}
					if (numNeighbors > 0) {
						foundPossibleCand = true;
						numExcludedNeighbors[node] = numNeighbors;
					}
				} else {
					distances[node] = -1;
				}
			}

			// With no seeds, or no seed touching an unfiltered node, nothing beyond distance 0 can
			// be found. Non-filtered nodes keep -1.
			if (seedNodes.Count == 0 || !foundPossibleCand) {
				return;
			}

			NodePriorityQueue pq = new NodePriorityQueue(graph);
			IMapper<Node, PointD?> positions = graph.CreateNodeDataMap<PointD?>();
			foreach (Node node in seedNodes) {
				// Original seed centres are saved here and restored after the intersection pass,
				// so the temporary moves never leak into the graph.
				positions[node] = node.Layout.Center;
				// Negative counts make seeds with more non-filtered neighbours come out first.
				pq.Add(node, -numExcludedNeighbors[node]);
			}
			while (!pq.Empty) {
				Node current = pq.RemoveMin();
				// Seeds leave the queue in order of priority, which is minus their count of
				// non-filtered neighbours; the most connected seeds go first. Each seed moves to
				// the mean centre of neighbours that are already placed or not seeds.
				AdjustPositionsWithNeighbors(current, nodeFilter, pq);
				foreach (Node neighbor in current.Neighbors) {
					// Each neighbour still queued gets its priority lowered by one, so it is
					// dequeued sooner once one of its neighbours has been positioned.
					if (pq.Contains(neighbor)) {
						pq.ChangePriority(neighbor, pq.GetPriority(neighbor) - 1);
					}
				}
			}

			double margin = this.margin;
			YList<IPlaneObject> list = new YList<IPlaneObject>();
			foreach (Node node in graph.Nodes) {
				NodeLayout nodeLayout = node.Layout;
				if (nodeFilter[node]) {
					// Only filtered nodes get margin-padded bounds. Intersections therefore find
					// non-filtered nodes within the margin of a filtered node.
					RectD bounds = new RectD(nodeLayout.X - margin, nodeLayout.Y - margin, nodeLayout.Width + 2 * margin, nodeLayout.Height + 2 * margin);
					list.Add(new NodeWrapper(bounds, true, node));
				} else {
					RectD bounds = new RectD(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height);
					list.Add(new NodeWrapper(bounds, false, node));
				}
			}

			RectangleIntersections.FindIntersections(list, new IntersectionVisitor(this, margin, distances));
			foreach (Node node in graph.Nodes) {
				if (positions[node] != null) {
					PointD center = positions[node]!.Value;
					node.Layout.SetCenter(center.X, center.Y);
				}
			}
			graph.DisposeDataMap(positions);
		}
		private static void AdjustPositionsWithNeighbors(Node current, IMapper<Node, bool> nodeFilter, NodePriorityQueue queue) {
			double x = 0.0;
			double y = 0.0;
			int numDenseNeighbors = 0;

			foreach (Node neighbor in current.Neighbors) {
				if (nodeFilter[neighbor] && queue.Contains(neighbor)) {
					// dense neighbor which will be positioned after the current node
					continue;
				}
				PointD center = neighbor.Layout.Center;
				x += center.X;
				y += center.Y;
				numDenseNeighbors++;
			}
			if (numDenseNeighbors > 0) {
				x /= numDenseNeighbors;
				y /= numDenseNeighbors;
				current.Layout.SetCenter(x, y);
			}
		}

		// fill the map of group nodes and their handling policy
		private void InitializeGroupPolicies() {
			IMapper<Node, GroupNodeHandlingPolicy>? mapper = graph.Context.GetItemData(OrganicLayout.GroupNodeHandlingPolicyDataKey);
			if (mapper == null) {
				return;
			}
			groupPolicies = Mappers.CreateMapper<Node, GroupNodeHandlingPolicy>();
			if (LayoutGraphGrouping.IsGrouped(graph)) {
				foreach (Node node in graph.Nodes) {
					if (graph.IsGroupNode(node)) {
						groupPolicies[node] = mapper[node];
					}
				}
			}
		}

		// assign group[node] for each node.
		private void DetermineMembership() {
			if (Mode == ScopeMode.Full && groupPolicies == null) {
				foreach (Node node in graph.Nodes) {
					includedNodes[node] = true;
				}
				foreach (Edge edge in graph.Edges) {
					includedEdges[edge] = true;
				}
			} else {
				// group values: 0 means laid out, -1 means fixed, and k > 0 means inside the
				// fixed-contents ancestor with index k - 1.
				int[] group = new int[graph.Nodes.Count];
				if (Mode != ScopeMode.Full) {
					foreach (Node node in graph.Nodes) {
						group[node.Index] = IsLaidOut(node) ? 0 : -1;
					}
				}
				if (LayoutGraphGrouping.IsGrouped(graph)) {
					// prepare group node info
					bool[] groupNodeIsFixed = new bool[graph.Nodes.Count];
					bool hasFixedContents = false;
					foreach (Node node in graph.Nodes) {
						if (graph.IsGroupNode(node) && groupPolicies?[node] == GroupNodeHandlingPolicy.FixContents) {
							if (!IsLaidOut(node)) {
								groupNodeIsFixed[node.Index] = true;
							}
							hasFixedContents = true;
						}
					}
					if (hasFixedContents) {
						fixedAncestors = Mappers.CreateMapper<Node, Node>();
						foreach (Node node in graph.Nodes) {
							Node? parent = graph.GetParent(node);
							Node? fixedParent = null;
							// This walks up to the root, so fixedParent ends at the outermost
							// FixContents ancestor.
							while (parent != null) {
								if (groupPolicies![parent] == GroupNodeHandlingPolicy.FixContents) {
									fixedParent = parent;
								}
								parent = graph.GetParent(parent);
							}
							if (fixedParent == null) {
								continue;
							}
							fixedAncestors[node] = fixedParent;
							// One fixed descendant, or one with FixBounds, fixes the whole
							// outermost fixed-contents ancestor.
							if (!IsLaidOut(node) || (graph.IsGroupNode(node) && groupPolicies![node] == GroupNodeHandlingPolicy.FixBounds)) {
								groupNodeIsFixed[fixedParent.Index] = true;
							}
							group[node.Index] = fixedParent.Index + 1;
						}
						// A fixed group goes to -1, along with every node whose ancestor group is
						// fixed. Groups left unfixed keep their contents grouped.
						foreach (Node node in graph.Nodes) {
							if (graph.IsGroupNode(node) && groupNodeIsFixed[node.Index]) {
								group[node.Index] = -1;
							} else if (group[node.Index] > 0 && groupNodeIsFixed[group[node.Index] - 1]) {
								group[node.Index] = -1;
							}
						}
					}
				}
				foreach (Edge edge in graph.Edges) {
					int sourceGroup = group[edge.Source.Index];
					int targetGroup = group[edge.Target.Index];
					if (sourceGroup == 0 || targetGroup == 0) {
						// If one end is laid out (0) and the other lies inside a fixed-contents
						// group, the edge is dropped only when the laid-out end is that group
						// itself.
						bool flag = (sourceGroup >= 1 && edge.Target.Index == sourceGroup - 1) || (targetGroup >= 1 && edge.Source.Index == targetGroup - 1);
						includedEdges[edge] = !flag;
					} else if (sourceGroup != targetGroup) {
						// Edges between different groups, or to a fixed node, are included. Edges
						// inside the same group, or between two fixed nodes, are not.
						includedEdges[edge] = true;
					} else {
						includedEdges[edge] = false;
					}
				}
				foreach (Node node in graph.Nodes) {
					includedNodes[node] = group[node.Index] == 0;
					// Fixing by groups can downgrade Full to Partial, just as the scope check
					// does.
					if (Mode == ScopeMode.Full && group[node.Index] != 0) {
						Mode = ScopeMode.Partial;
					}
				}
			}
		}

		private void MarkNodesInFixedGroups() {
			IMapper<Node, bool> mapper = Mappers.CreateMapper<Node, bool>();
			bool hasClosed = false;
			if (groupPolicies != null) {
				foreach (Node node in graph.Nodes) {
					if (IsFixedBoundsGroup(node) || IsFixedContentsGroup(node)) {
						mapper[node] = true;
						hasClosed = true;
					} else {
						mapper[node] = false;
					}
				}
			}
			if (hasClosed) {
				LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
				insideFixedGroup = Mappers.CreateMapper<Node, bool>();
				YList<Node> list = new YList<Node>(grouping.GetChildren(grouping.Root));
				while (list.Count != 0) {
					Node node = list.Pop();
					if (!grouping.IsGroupNode(node)) {
						continue;
					}
					// Descent stops at the first fixed-bounds or fixed-contents group, and all of
					// its descendants are marked at once.
					if (mapper[node]) {
						foreach (Node descendant in grouping.GetDescendants(node)) {
							insideFixedGroup[descendant] = true;
						}
					} else {
						list.AddAll(grouping.GetChildren(node));
					}
				}
			}
		}

		// Determine if there is at least one fixed group node or fixed contents.
		private void DetermineFixedGroups() {
			if (!LayoutGraphGrouping.IsGrouped(graph)) {
				return; // nothing to do
			}
			LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
			foreach (Node node in graph.Nodes) {
				if (grouping.IsGroupNode(node)) {
					if (IsFixedContentsGroup(node)) {
						HasFixedContentsGroups = true;
					}
					if (IsFixedBoundsGroup(node)) {
						HasFixedBoundsGroups = true;
					}
				}
				if (HasFixedBoundsGroups && HasFixedContentsGroups) {
					return; // nothing more to do
				}
			}
		}


		// Sets whether this node will be included in the algorithm and separately whether its edges will be included as well.
		internal void SetIncluded(Node node, bool included, bool edges = true) {
			includedNodes[node] = included;
			includeAdjacentEdges[node] = edges;
			// Including a node that is not yet laid out makes it core, so IsLaidOut agrees with
			// its membership.
			if (included && !IsLaidOut(node)) {
				MarkAsCore(node);
			}
		}

		// declares that node v must be an inner node of the neighborhood
		public void MarkAsCore(Node v) {
			nodeOrder[v] = 0;
		}

		// Determines for each node whether its adjacent edges are included in the layout.
		private void DetermineAdjacentEdgeInclusion() {
			foreach (Node node in graph.Nodes) {
				Node? ancestor = fixedAncestors?[node];
				// Fixed-bounds groups leave out their adjacent edges even when included. Members
				// of a fixed-contents group take their ancestor's inclusion.
				includeAdjacentEdges[node] = (IsIncluded(node) && !IsFixedBoundsGroup(node)) || (ancestor != null && IsIncluded(ancestor));
			}
		}

		// Queries whether the given group node has a policy that fixes it in some way.
		internal bool HasFixingPolicy(Node group) {
			// node data maps always return a non-null value
			return groupPolicies != null && groupPolicies[group] != GroupNodeHandlingPolicy.NoFixing;
		}

		// Queries whether the specified node is inside of a compound node for which the close policy is used.
		internal bool IsInsideFixedGroup(Node node) {
			// node data maps always return a non-null value
			return insideFixedGroup != null && insideFixedGroup[node];
		}

		// Queries whether the given group node is fixed and not resizable at all.
		internal bool IsFixedContentsGroup(Node node) {
			IMapper<Node, GroupNodeHandlingPolicy>? policy = groupPolicies;
			// node data maps always return a non-null value
			return policy != null && policy[node] == GroupNodeHandlingPolicy.FixContents;
		}
		// Queries whether the given group node is fixed but resizable.
		internal bool IsFixedBoundsGroup(Node node) {
			IMapper<Node, GroupNodeHandlingPolicy>? policy = groupPolicies;
			// node data maps always return a non-null value
			return policy != null && policy[node] == GroupNodeHandlingPolicy.FixBounds;
		}

		// Returns whether the given node should be laid out in the current layout run.
		internal bool IsLaidOut(Node node) => IsCore(node) || IsInNeighborhood(node);
		// Returns whether the given node is part of the partial layout section.
		internal bool IsInNeighborhood(Node node) {
			return nodeOrder[node] > 0;
		}

		// Returns whether the given node is a core node.
		internal bool IsCore(Node node) {
			return nodeOrder[node] == 0;
		}
		// Returns the layout group of the given node.
		internal int GetNodeOrder(Node node) {
			return nodeOrder[node];
		}

		// Returns whether node is not fixed and hence should be included int the layout.
		internal bool IsIncluded(Node node) {
			return includedNodes[node];
		}


		// Returns whether the given edge is part of the layout.
		internal bool IsEdgeIncluded(Edge edge) {
			return includedEdges[edge];
		}
		// Returns whether the adjacent edges of the given node will be laid out as well.
		internal bool AreAdjacentEdgesIncluded(Node node) {
			return includeAdjacentEdges[node];
		}

		// sets the data that will be removed by call to restore
		private readonly RestoreTokenCore disposeContext;
		/// <summary>
		/// Neighbourhood distances run from 1 to 5. IsLaidOut is true for every value of 0 or more.
		/// </summary>
		private readonly IMapper<Node, int> nodeOrder; // 0 for core nodes, the distance for neighborhood nodes, -1 for fixed nodes
		private readonly IMapper<Node, bool> includeAdjacentEdges; // adjacent edges of which node will be considered
		// the scope mode of the layout
		internal ScopeMode Mode {
			get {
				return mode;
			}
			private set {
				mode = value;
			}
		}
		// whether all nodes are laid out
		internal bool IsFullLayout => Mode == ScopeMode.Full;

		// whether there is a group node with fixed bounds
		internal bool HasFixedBoundsGroups {
			get {
				return hasFixedBoundsGroups;
			}
			private set {
				hasFixedBoundsGroups = value;
			}
		}
		// whether there is a group node with fixed contents
		internal bool HasFixedContentsGroups {
			get {
				return hasFixedContentsGroups;
			}
			private set {
				hasFixedContentsGroups = value;
			}
		}
		// whether there is any fixed group node
		internal bool HasFixedGroups => HasFixedBoundsGroups || HasFixedContentsGroups;

		// whether inertia or stress values restrict the movement of nodes
		internal bool UsesInertia {
			get {
				return usesInertia;
			}
			set {
				usesInertia = value;
			}
		}


		// the only graph we refer to
		private readonly LayoutGraph graph;
		internal static readonly ValueDataKey<OrganicScopeData> DataKey = InternalKeys.ScopeData;
		private readonly double margin;
		// the handling policy of each group node
		private IMapper<Node, GroupNodeHandlingPolicy>? groupPolicies;
		// the set of nodes that will be included in organic layout.
		private readonly IMapper<Node, bool> includedNodes;
		// the set of edges processed by organic layout.
		private readonly IMapper<Edge, bool> includedEdges;
		// the outermost ancestor with fixed contents of each node.
		private IMapper<Node, Node>? fixedAncestors;
		private ScopeMode mode;
		private bool hasFixedBoundsGroups;
		private bool hasFixedContentsGroups;
		// the map that gives us nodes that are fixed within groups
		private IMapper<Node, bool>? insideFixedGroup;
		private bool usesInertia;
		internal static readonly NodeDataKey<bool> MarkerKey = InternalKeys.NodeMarker;

		// Removes all data that was introduced by the prepare method.
		public void Dispose() {
			disposeContext.Restore();
		}

		private sealed class NodeWrapper : IPlaneObject {
			internal readonly RectD bounds;
			internal readonly bool isDense; // indicates whether the node is a dense node
			internal readonly Node node; // the wrapped node

			internal NodeWrapper(RectD bounds, bool isDense, Node wrappedNode) {
				this.bounds = bounds;
				this.isDense = isDense;
				this.node = wrappedNode;
			}

			public RectD Bounds => bounds;
		}
		private sealed class IntersectionVisitor : RectangleIntersections.IIntersectionHandler {
			private readonly OrganicScopeData parent;
			private readonly double stepLength;
			private readonly IMapper<Node, int> distances;

			internal IntersectionVisitor(OrganicScopeData parentInst, double margin, IMapper<Node, int> distances) {
				parent = parentInst;
				// The margin is split into five steps, so distances from this visitor range from 1
				// to 5.
				stepLength = margin / 5.0;
				this.distances = distances;
			}

			public void HandleIntersection(object? item1, object? item2) {
				NodeWrapper first = (NodeWrapper)item1!;
				NodeWrapper second = (NodeWrapper)item2!;

				// The first test already covers the second, so this returns unless exactly one
				// side is dense; only dense/non-dense pairs yield a distance.
				if ((first.isDense == second.isDense) || (!first.isDense && !second.isDense)) {
					return;
				}

				// The distance is recorded for the non-dense member of the pair, since dense nodes
				// already hold 0.
				Node node = (first.isDense ? second : first).node;
				double distance = GetDistance(first, second);
				// divide by five, because we want to compute the minimal distance from to dense nodes, where the minimal
				// distance should not exceed five.
				double steps = Math.Max(1.0, Math.Ceiling(distance / stepLength));
				// Only pairs within five steps are recorded. Dense bounds are padded by the full
				// margin, so gaps beyond the margin normally do not intersect at all.
				if (!(steps <= 5)) {
					return;
				}
				if (distances[node] == -1) {
					distances[node] = (int)steps;
				} else {
					// A node may intersect several dense nodes; it keeps the smallest step count.
					distances[node] = Math.Min(distances[node], (int)steps);
				}
			}

			private double GetDistance(NodeWrapper first, NodeWrapper second) {
				// Dense wrappers carry margin-padded bounds for the intersection test, so the real
				// node bounds are used for the distance instead.
				RectD p1 = first.isDense ? first.node.Layout.Bounds : first.bounds;
				RectD p2 = second.isDense ? second.node.Layout.Bounds : second.bounds;
				return p1.DistanceTo(p2);
			}
		}
		/// <summary>
		/// Only top-level nodes, meaning children of the root, are checked.
		/// </summary>
		internal bool HasNodeWithExcludedEdges() => Enumerable.Any(graph.GetChildren(null), HasExcludedEdges);

		private bool HasExcludedEdges(Node node) {
			return !AreAdjacentEdgesIncluded(node);
		}

		// Whether the node is moved by this run: it is laid out and not held by a fixed group.
		internal bool qgOm(Node node) => IsLaidOut(node) && !IsInsideFixedGroup(node);

		// The scope mode in the form that the overlap stage (StableNodeRearrangeStage) takes.
		internal RearrangeScope zgO3() => Mode == ScopeMode.Neighborhood ? RearrangeScope.Fg8q : Mode == ScopeMode.Partial ? RearrangeScope.ag8h : RearrangeScope.agf5K;
	}
}
