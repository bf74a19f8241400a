/*
 * Keeps one NodeInfo for each node of a layout graph, holding its bounds, minimum distance, fixed
 * flag and eliminated flag. It also keeps a reusable pool of AlignmentSpring constraints between
 * pairs of those NodeInfos. CreateEdgeConstraint fills the pool and ClearEdgeConstraints empties
 * it. CalculateCost adds up spring energies on the NodeInfos, and ApplyPositions writes the
 * centers of movable nodes back to the graph.
 */
using System.Collections.Generic;

namespace W3 {
	internal sealed class OverlapRemovalGraph {
		private readonly NodeInfo[] nodeBuilders;
		private readonly List<AlignmentSpring> edgeConstraints;
		private int edgeConstraintCount;
		private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
		private readonly List<NodeInfo> movableNodeBuilders;
		private readonly zaldaNia.Utils.YList<NodeInfo> allNodeBuilders;
		internal OverlapRemovalGraph(zaldaNia.Layout.Graph.LayoutGraph layoutGraph, double minimumNodeDistance, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> eliminatedNodes) {
			graph = layoutGraph;
			edgeConstraintCount = 0;
			// This is only an initial capacity of four springs per node, and the list grows past
			// it as needed.
			edgeConstraints = new List<AlignmentSpring>(layoutGraph.Nodes.Count * 4);
			// Slots are indexed by node.Index, so node indices must lie in the range 0 to Count-1.
			nodeBuilders = new NodeInfo[layoutGraph.Nodes.Count];
			movableNodeBuilders = new List<NodeInfo>(layoutGraph.Nodes.Count);
			allNodeBuilders = new zaldaNia.Utils.YList<NodeInfo>();
			var fixedNodes = layoutGraph.Context.GetItemData<bool>(zaldaNia.Layout.RemoveOverlapsStage.FixedNodeDataKey);
			var mindistProvider = layoutGraph.Context.GetItemData<double>(zaldaNia.Layout.RemoveOverlapsStage.MinimumDistanceDataKey);
			foreach (zaldaNia.Layout.Graph.Node node in layoutGraph.Nodes) {
				// Missing data providers count as not fixed and not eliminated. A missing
				// MinimumDistanceDataKey provider means every node uses minimumNodeDistance.
				var isFixed = fixedNodes != null && fixedNodes[node];
				var isEliminated = eliminatedNodes != null && eliminatedNodes[node];
				var nodeBuilder = new NodeInfo(node, isFixed, node.Layout.Bounds, mindistProvider != null ? mindistProvider[node] : minimumNodeDistance, isEliminated);
				// Fixed nodes are left out of the movable list, so ApplyPositions never moves
				// them.
				if (!isFixed) {
					GetMovableNodeBuilders().Add(nodeBuilder);
				}
				nodeBuilders[node.Index] = nodeBuilder;
				GetAllNodeBuilders().Add(nodeBuilder);
			}
		}

		public zaldaNia.Layout.Graph.LayoutGraph GetGraph() {
			return graph;
		}

		public zaldaNia.Geometry.PointD GetPosition(zaldaNia.Layout.Graph.Node node) {
			return GetNodeBuilder(node).GetCenter();
		}

		public NodeInfo GetNodeBuilder(zaldaNia.Layout.Graph.Node node) {
			return GetNodeBuilder(node.Index);
		}

		public NodeInfo GetNodeBuilder(int index) {
			return nodeBuilders[index];
		}

		public NodeInfo[] GetNodeBuilders() {
			// Returns a copy of the array, so callers cannot replace slots. The NodeInfo objects
			// themselves are still shared.
			var builders = new NodeInfo[nodeBuilders.Length];
			System.Array.Copy(nodeBuilders, 0, builders, 0, nodeBuilders.Length);
			return builders;
		}

		public double CalculateCost() {
			double summedUpCost = 0;
			for (int i = 0; i < nodeBuilders.Length; i++) {
				// Every node gets ShiftBottomToTop before any IncreaseBottom call in this pass.
				nodeBuilders[i].ShiftBottomToTop();
			}
			// Only the first edgeConstraintCount springs are active. Pooled springs past that
			// count are ignored.
			for (int i = 0; i < edgeConstraintCount; i++) {
				AlignmentSpring edgeConstraint = edgeConstraints[i];

				NodeInfo b1 = edgeConstraint.Source;
				NodeInfo b2 = edgeConstraint.Target;
				
				// A spring adds cost only if at least one endpoint fails RespectsOccupiedRanks.
				// For example, with energies 2 and 3 where only the second spring has such an
				// endpoint, the total is 3.
				if (!b1.RespectsOccupiedRanks() || !b2.RespectsOccupiedRanks()) {
					double cost = edgeConstraint.calculateEnergy();
					b1.IncreaseBottom(cost);
					b2.IncreaseBottom(cost);
					summedUpCost += cost;
				}
			}
			return summedUpCost;
		}

		public AlignmentSpring GetEdgeConstraint(int index) {
			return edgeConstraints[index];
		}

		public int GetNodeCount() {
			return nodeBuilders.Length;
		}

		public int GetEdgeConstraintCount() {
			return edgeConstraintCount;
		}

		public List<NodeInfo> GetMovableNodeBuilders() {
			return movableNodeBuilders;
		}

		public zaldaNia.Utils.YList<NodeInfo> GetAllNodeBuilders() {
			return allNodeBuilders;
		}

		public AlignmentSpring CreateEdgeConstraint(NodeInfo A, NodeInfo B) {
			AlignmentSpring edgeConstraint;
			// Reuses a pooled spring by retargeting it. For example, after clearing five springs,
			// the next five calls reuse them and the sixth call allocates a new one.
			if (edgeConstraintCount < edgeConstraints.Count) {
				edgeConstraint = edgeConstraints[edgeConstraintCount];
				edgeConstraint.replaceSource(A);
				edgeConstraint.replaceTarget(B);
			} else {
				edgeConstraint = new AlignmentSpring(A, B);
				edgeConstraints.Add(edgeConstraint);
			}
			edgeConstraintCount++;

			A.AddEntry(edgeConstraint);
			B.AddEntry(edgeConstraint);

			return edgeConstraint;
		}

		public void ApplyPositions() {
			for (int i = 0; i < GetMovableNodeBuilders().Count; i++) {
				NodeInfo nodeBuilder = GetMovableNodeBuilders()[i];
				nodeBuilder.GetNode().Layout.SetCenter(nodeBuilder.GetCenterX(),nodeBuilder.GetCenterY());
			}
		}

		public void ClearEdgeConstraints() {
			edgeConstraintCount = 0;
			// The count is reset but the springs stay in the list for reuse. Each node's entries
			// are cleared so they do not keep stale springs.
			for (int i = 0; i < nodeBuilders.Length; i++) {
				nodeBuilders[i].ClearEntries();
			}
		}
	}
	
}
