using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout;
using zaldaNia.Utils;
using System.Linq;
using zaldaNia.Layout.Hierarchical;

namespace W3
{
	/// <summary>
	/// This split performer splits nodes according to the port alignment ids of their edges.
	/// </summary>
	internal sealed class PortAlignmentSplitter
	{
		readonly LayoutGraph staticGraph;
		readonly NodeSplit[] nodeSplits;
		readonly Edge[] expandedToOriginalEdge;
		readonly Node[] nodeBuffer;
		readonly LayoutGraph expandedGraph;
		int[] orientationIDs;

		PortAlignmentSplitter(LayoutGraph originalGraph, LayoutGraph expandedGraph, NodeSplit[] nodeSplits, Edge[] expandedToOriginalEdge) {
			staticGraph = originalGraph;
			this.expandedGraph = expandedGraph;
			this.nodeSplits = nodeSplits;
			this.expandedToOriginalEdge = expandedToOriginalEdge;
			if (nodeSplits != null) {
				// The array holds source IDs in the first half, indexed by edge index, and target
				// IDs in the second half, at edge index plus edge count. Its size is therefore
				// twice the edge count of the expanded graph.
				OrientationIds = new int[2 * ExpandedGraph.Edges.Count];
				InitializeOrientationIds();
				// The buffer is sized for the largest number of non-default split nodes so that
				// Sort never reallocates.
				int maxSplit = nodeSplits.Max(split => split.NonDefaultNodes.Count());
				nodeBuffer = new Node[maxSplit];
			} else {
				OrientationIds = new int[0];
				nodeBuffer = new Node[0];
			}
		}

		void InitializeOrientationIds() {
			foreach (Node node in staticGraph.Nodes) {
				NodeSplit split = nodeSplits[node.Index];
				// The default node always gets ID 0, and the other split nodes get 1, 2, ... in
				// creation order. Sort later renumbers only the non-default nodes, starting from
				// 1.
				SetOrientationId(split.DefaultNode, 0);
				int sID = 1;
				foreach (Node nt in split.NonDefaultNodes) {
					SetOrientationId(nt, sID++);
				}
			}
		}

		/// <summary>
		/// Returns the graph on which the next layout phases should operate.
		/// </summary>
		public LayoutGraph ExpandedGraph {
			get { return expandedGraph; }
		}

		/// <summary>
		/// Gets the split of the given node.
		/// </summary>
		/// <param name="node">The node to get the split for.</param>
		/// <returns>The node split for that node.</returns>
		public NodeSplit GetSplit(Node node) {
			return nodeSplits[node.Index];
		}

		/// <summary>
		/// Returns the original edge for a given helper edge of the expanded graph.
		/// </summary>
		public Edge GetOriginalEdge(Edge expandedEdge) {
			if (!HasSplits) {
				return expandedEdge;
			}
			// Valid only for edges of the expanded graph, because the array is indexed by edge
			// index in that graph.
			return expandedToOriginalEdge[expandedEdge.Index];
		}

		public bool HasSplits {
			get { return nodeSplits != null; }
		}

		public int[] OrientationIds {
			get { return orientationIDs; }
			set { orientationIDs = value; }
		}

		/// <summary>
		/// Gets the orientation ID for the source of the given edge.
		/// </summary>
		/// <param name="e">The edge to get the ID for.</param>
		/// <returns>The ID for the source of the specified edge.</returns>
		public int GetSourceOrientationId(Edge e) {
			if (!HasSplits) {
				return 0;
			}
			return OrientationIds[e.Index];
		}

		/// <summary>
		/// Gets the orientation ID for the target of the given edge.
		/// </summary>
		/// <param name="e">The edge to get the ID for.</param>
		/// <returns>The ID for the target of the specified edge.</returns>
		public int GetTargetOrientationId(Edge e) {
			if (!HasSplits) {
				return 0;
			}
			// The target ID lives in the second half of the array, offset by the edge count of the
			// expanded graph.
			return OrientationIds[e.Index + ExpandedGraph.Edges.Count];
		}

		/// <summary>
		/// Sort nodes as specified.
		/// </summary>
		/// <param name="nodesToSort">A list of nodes to sort per node split.</param>
		/// <param name="comparer">The strategy to sort with.</param>
		public void SortAll(IEnumerable<YList<Node>> nodesToSort, Comparison<Node> comparer) {
			if (!HasSplits) {
				return;
			}
			foreach (YList<Node> nodeGroup in nodesToSort) {
				Sort(nodeGroup, comparer);
			}
		}

		/// <summary>
		/// Sort the nodes as specified.
		/// </summary>
		/// <param name="nodesToSort">A list of nodes to sort per node split.</param>
		/// <param name="comparer">The strategy to sort with.</param>
		public void Sort(YList<Node> nodesToSort, Comparison<Node> comparer) {
			if (!HasSplits) {
				return;
			}
			foreach (Node node in nodesToSort) {
				NodeSplit split = nodeSplits[node.Index];
				if (split.HasMultipleNodes) {
					//fill buffer
					int i = 0;
					foreach (Node n in split.NonDefaultNodes) {
						nodeBuffer[i] = n;
						i++;
					}
					//sort with comparator
					ArrayOps.StableSortRange(nodeBuffer, 0, i, comparer);
					//fix orientation ids
					for (int k = 0; k < i; k++) {
						SetOrientationId(nodeBuffer[k], k + 1);
					}
				}
			}
		}

		void SetOrientationId(Node node, int orientationID) {
			foreach (Edge inEdge in node.InEdges) {
				OrientationIds[inEdge.Index + ExpandedGraph.Edges.Count] = orientationID;
			}
			foreach (Edge outEdge in node.OutEdges) {
				OrientationIds[outEdge.Index] = orientationID;
			}
		}

		/// <summary>
		/// Writes the orientation IDs into the HierarchicalLayoutContext.
		/// This is needed to support sorting during LayerSequencing and CrossingMinimization.
		/// </summary>
		/// <param name="layoutContext">The layout context to write to.</param>
		public void WriteOrientationIds(HierarchicalLayoutContext layoutContext) {
			if (!HasSplits) {
				return;
			}
			foreach (Edge original in staticGraph.Edges) {
				HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(original);
				if (edgeContext != null) {
					// The lookup uses indices of the original graph's edges against arrays indexed
					// by the expanded graph. This relies on CopyEdge creating the copies in the
					// same order as the original edges.
					edgeContext.LastSourcePortPosition = GetSourceOrientationId(original);
					edgeContext.LastTargetPortPosition = GetTargetOrientationId(original);
				}
			}
		}

		/// <summary>
		/// Splits the given layout graph.
		/// </summary>
		/// <param name="graph">The graph to split.</param>
		/// <param name="graphContext">The context of the graph.</param>
		/// <returns>The graph on which the layout should be performed.</returns>
		public static PortAlignmentSplitter Split(LayoutGraph graph, HierarchicalLayoutContext graphContext) {
			// Splitting happens only when at least one kind of port alignment data is registered.
			// Otherwise the splitter wraps the input graph with no splits.
			if (graph.Context.GetItemData<object>(LayoutKeys.SourcePortAlignmentIdDataKey) == null &&
			    graph.Context.GetItemData<object>(LayoutKeys.TargetPortAlignmentIdDataKey) == null) {
				//There are no port alignment ids => just return the input
				return CreateUnsplit(graph, graphContext);
			} else {
				//create a new expanded graph with generic ids
				LayoutGraph expandedGraph = new LayoutGraph(false);
				//maps nodes in the staticGraph to their splits
				NodeSplit[] nodeSplits = new NodeSplit[graph.Nodes.Count];
				foreach (Node oldNode in graph.Nodes) {
					nodeSplits[oldNode.Index] = SplitNode(oldNode, expandedGraph, graphContext);
				}
				//create the edges between the splits
				Edge[] expandedToOriginalEdge = new Edge[graph.Edges.Count];
				foreach (Edge edge in graph.Edges) {
					CopyEdge(edge, expandedGraph, graphContext, nodeSplits, expandedToOriginalEdge);
				}
				return new PortAlignmentSplitter(graph, expandedGraph, nodeSplits, expandedToOriginalEdge);
			}
		}

		/// <summary>
		/// No-op version, meaning the same graph instance is returned.
		/// </summary>
		public static PortAlignmentSplitter CreateUnsplit(LayoutGraph graph, HierarchicalLayoutContext context) {
			return new PortAlignmentSplitter(graph, graph, null, null);
		}

		/// <summary>
		/// Splits the given node and adds ports to the node.
		/// </summary>
		/// <param name="node">The original node to split.</param>
		/// <param name="graph">The expanded graph.</param>
		/// <param name="context">The HierarchicalLayoutContext of the original graph.</param>
		/// <returns>A <see cref="T:W3.PortAlignmentSplitter.NodeSplit" /> describing the split.</returns>
		static NodeSplit SplitNode(Node node, LayoutGraph graph, HierarchicalLayoutContext context) {
			HashSet<object> outIds = new HashSet<object>();
			HashSet<object> inIds = new HashSet<object>();
			List<object> sharedIds = new List<object>();
			NodeSplit split = new NodeSplit(graph.CreateNode(null));

			//find all preferred target alignments of incoming edges
			foreach (Edge currentEdge in node.InEdges) {
				HierarchicalLayoutEdgeContext edgeCtx = context.GetEdgeContext(currentEdge);
				object id = edgeCtx.TargetPortAlignment;
				if (id != null) {
					LayoutPortCandidate cand = edgeCtx.SelectedTargetPortCandidate;
					// An alignment counts only when no port candidate is selected, or when the
					// selected candidate passes neither check. In either case the edge falls back
					// to the default node.
					if (cand == null || !cand.IsOnRightSide && !cand.IsOnLeftSide) {
						outIds.Add(id);
					}
				}
			}
			//find all preferred source alignments of outgoing edges
			foreach (Edge currentEdge in node.OutEdges) {
				HierarchicalLayoutEdgeContext edgeCtx = context.GetEdgeContext(currentEdge);
				object id = edgeCtx.SourcePortAlignment;
				if (id != null) {
					LayoutPortCandidate cand = edgeCtx.SelectedSourcePortCandidate;
					if (cand == null || !cand.IsOnRightSide && !cand.IsOnLeftSide) {
						// An ID gets its own node only if it appears on both incoming and outgoing
						// edges. Adding to the shared list only on the first insertion keeps
						// duplicates out.
						if (inIds.Add(id)) {
							if (outIds.Contains(id)) {
								sharedIds.Add(id);
							}
						}
					}
				}
			}
			//create an additional node for each id
			foreach (object id in sharedIds) {
				Node newNode = graph.CreateNode(null);
				// Extra split nodes are given a fixed small size in place of a real node's bounds.
				newNode.Layout.SetSize(5, 5);
				split.IdToNode.Add(id, newNode);
				split.Nodes.Add(newNode);
			}
			// map remaining, unshared ids to default node
			foreach (object id in outIds) {
				if (!inIds.Contains(id)) {
					// IDs used on only one side share the default node, so GetNode resolves them
					// without adding a split.
					split.IdToNode.Add(id, split.DefaultNode);
				}
			}
			foreach (object id in inIds) {
				if (!outIds.Contains(id)) {
					split.IdToNode.Add(id, split.DefaultNode);
				}
			}
			return split;
		}

		/// <summary>
		/// Generates edges between the splits of the two referenced nodes.
		/// </summary>
		/// <param name="edge">The edge of the original graph to duplicate.</param>
		/// <param name="graph">The expanded graph.</param>
		/// <param name="context">The HierarchicalLayoutContext of the original graph.</param>
		/// <param name="nodeSplits">A mapping of nodes in the original graph to their splits.</param>
		/// <param name="expandedToOriginalEdge">A mapping of edges in the expanded graph to the original edges.</param>
		static void CopyEdge(Edge edge, LayoutGraph graph, HierarchicalLayoutContext context, NodeSplit[] nodeSplits,
		                 Edge[] expandedToOriginalEdge) {
			//find splits
			HierarchicalLayoutEdgeContext edgeCtx = context.GetEdgeContext(edge);
			object sourceID = edgeCtx.SourcePortAlignment;
			LayoutPortCandidate sourceCandidate = edgeCtx.SelectedSourcePortCandidate;
			NodeSplit ss = nodeSplits[edge.Source.Index];
			// This must use the same candidate test as SplitNode. A non-null ID whose candidate
			// passes that test was never mapped, so the lookup would find no entry.
			Node ds = sourceCandidate == null || sourceCandidate.IsOnRightSide || sourceCandidate.IsOnLeftSide ? ss.DefaultNode : ss.GetNode(sourceID);
			object targetID = edgeCtx.TargetPortAlignment;
			LayoutPortCandidate targetCandidate = edgeCtx.SelectedTargetPortCandidate;
			NodeSplit st = nodeSplits[edge.Target.Index];
			Node dt = targetCandidate == null || targetCandidate.IsOnRightSide || targetCandidate.IsOnLeftSide ? st.DefaultNode : st.GetNode(targetID);
			//add copy to expanded
			Edge copy = graph.CreateEdge(ds, dt, null, RelativePosition.After, null, RelativePosition.After);
			// Works only because the expanded graph gets exactly one edge per original edge, in
			// order, so copy indices run from 0 to the original edge count minus 1.
			expandedToOriginalEdge[copy.Index] = edge;
		}

		/// <summary>
		/// Representation of a split node.
		/// A split node allows the splitting of a node into several nodes.
		/// A node is split according to multiple port alignments in order to allow connecting
		/// edges with differing alignments at one side.
		/// E.g. a task-node with multiple inputs to which connect tasks on the left side, and
		/// multiple outputs to which connect tasks on the right side, allows for a distinction
		/// between edges at one side.
		/// </summary>
		internal sealed class NodeSplit
		{
			readonly List<Node> originalNode = new List<Node>();
			readonly Dictionary<object, Node> ID2node = new Dictionary<object, Node>();

			/// <summary>
			/// Creates a new SplitNode with the given initial node.
			/// </summary>
			/// <param name="node">The new to initialize this split with.</param>
			internal NodeSplit(Node node) {
				Nodes.Add(node);
			}

			/// <summary>
			/// The node that is by default used for each edge.
			/// </summary>
			internal Node DefaultNode {
				// The first node in the list, added by the constructor, is always the default.
				// Later nodes are appended after it.
				get { return SequenceEnds.FirstOrDefault(Nodes); }
			}

			/// <summary>
			/// Splits of this SplitNode.
			/// </summary>
			internal List<Node> Nodes {
				get { return originalNode; }
			}

			/// <summary>
			/// All splits of this SplitNode which are not the default node.
			/// </summary>
			internal IEnumerable<Node> NonDefaultNodes {
				get { return Nodes.Skip(1); }
			}

			/// <summary>
			/// Whether there are at least two splits for this node.
			/// </summary>
			internal bool HasMultipleNodes {
				get { return Nodes.Count > 1; }
			}

			/// <summary>
			/// the alignment IDs
			/// </summary>
			internal Dictionary<object, Node> IdToNode {
				get { return ID2node; }
			}

			/// <summary>
			/// A node that corresponds to a given ID.
			/// If the ID is null, the default is returned.
			/// </summary>
			internal Node GetNode(object id) {
				if (id == null) {
					return DefaultNode;
				}
				// The dictionary lookup throws for an ID that was never mapped when the node was
				// split.
				return IdToNode[id];
			}

			/// <summary>
			/// Gets the source split for the given edge.
			/// </summary>
			/// <param name="e">The original edge to get the split for.</param>
			/// <param name="context">The layout context.</param>
			/// <returns>The split for the original edge.</returns>
			internal Node GetSourceNode(Edge e, HierarchicalLayoutContext context) {
				object id = context.GetEdgeContext(e).SourcePortAlignment;
				return GetNode(id);
			}

			/// <summary>
			/// Find split for edge at given orientation at target node.
			/// </summary>
			/// <param name="e">The original edge to get the split for.</param>
			/// <param name="context">The layout context.</param>
			/// <returns>The split for the original edge.</returns>
			internal Node GetTargetNode(Edge e, HierarchicalLayoutContext context) {
				object id = context.GetEdgeContext(e).TargetPortAlignment;
				return GetNode(id);
			}
		}
	}
}
