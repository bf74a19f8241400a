/*
 * Computes smallest coordinates by a longest-path sweep in topological order. Each node's bound
 * takes the node's current position, truncated to int (3.7 becomes 3), and every out-edge target
 * is raised to at least that position plus D26A. When a bound is the e264 side of a constraint and
 * its J26B partner lies more than Distance behind, the partner is raised and the sweep jumps to
 * the partner's index. A position above 100000 throws, which ends a sweep that keeps jumping back.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary> Assigns each bound the smallest coordinate that satisfies the
	/// constraints of the graph, processing the nodes in topological order.
	/// </summary>
	internal sealed class TopologicalOrderCompactor : ICompactionStrategy
	{
		public void vNiU(OrthogonalRepresentation layoutGraph, AxisSegments horizontalGraph, AxisSegments verticalGraph)
		{
			T2Ch(horizontalGraph);
			T2Ch(verticalGraph);
		}
		
		public void T2Ch(AxisSegments graph)
		{
			LayoutGraph layoutGraph = graph.e26i();
			IMapper<Node, double> positions = layoutGraph.CreateNodeDataMap<double>();
			int[] order = new int[layoutGraph.Nodes.Count];
			W3.TopologicalSorting.IsAcyclic(layoutGraph, order);
			Node[] sortedNodes = new Node[layoutGraph.Nodes.Count];
			foreach (Node node in layoutGraph.Nodes) {
				positions[node] = 0.0;
				// order maps a node index to the node's place in the sort, so sortedNodes lists
				// the nodes in that order.
				sortedNodes[order[node.Index]] = node;
			}
			int index = 0;
			while ((index < sortedNodes.Length)) {
				Node current = sortedNodes[index];
				double position = positions[current];
				graph.GetSegment(current).SetCoordinate((int) position);
				if ((position > 100000.0)) {
					throw new Exception("Compaction did not terminate ...");
				}
				AxisSegment bound = graph.GetSegment(current);
				SegmentPairConstraint constraint = graph.H26l(bound);
				if ((constraint != null && constraint.e264() == bound)) {
					Node other = constraint.J26B().h2Bf();
					if ((positions[other] < position - constraint.Distance)) {
						positions[other] = position - constraint.Distance;
						index = order[other.Index];
						continue;
					}
				}
				foreach (Edge edge in current.OutEdges) {
					double length = graph.D26A(edge);
					if ((position + length > positions[edge.Target])) {
						positions[edge.Target] = position + length;
					}
				}
				index++;
			}
			layoutGraph.DisposeDataMap<double>(positions);
		}
		
		/// <summary>
		/// Stores one position under the same 100000 limit that T2Ch applies.
		/// </summary>
		public void I2CV(AxisSegments graph, IMapper<Node, double> positions, Node node, double position)
		{
			positions[node] = position;
			if ((position > 100000.0)) {
				throw new Exception("Compaction did not terminate ...");
			}
		}
	}
}
