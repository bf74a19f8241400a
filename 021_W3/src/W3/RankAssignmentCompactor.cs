/*
 * Places the bounds of each axis graph by rank assignment. Edge lengths come from D26A, truncated
 * to int, and weights from h26R; starting ranks are the current coordinates.
 * RankAssignment.AssignRanks then runs, and its results are written back through SetCoordinate.
 * Unless r2Cc(true) was called, TopologicalOrderCompactor sets those starting coordinates first;
 * SweepLineCompactor passes true after inserting its own constraints.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary> Assigns the coordinates of the bounds by a rank assignment on the
	/// constraint graph.
	/// </summary>
	internal sealed class RankAssignmentCompactor : ICompactionStrategy
	{
		private bool skipInitialCompaction;
		
		public RankAssignmentCompactor() : base()
		{
		}
		
		[System.Runtime.CompilerServices.SpecialName]
		public void r2Cc(bool skip)
		{
			skipInitialCompaction = skip;
		}
		
		public void vNiU(OrthogonalRepresentation layoutGraph, AxisSegments horizontalGraph, AxisSegments verticalGraph)
		{
			A2C9(horizontalGraph);
			A2C9(verticalGraph);
		}
		
		public void A2C9(AxisSegments graph)
		{
			LayoutGraph layoutGraph = graph.e26i();
			IMapper<Edge, int> edgeWeights = layoutGraph.CreateEdgeDataMap<int>();
			IMapper<Edge, int> edgeLengths = layoutGraph.CreateEdgeDataMap<int>();
			IMapper<Node, int> ranks = layoutGraph.CreateNodeDataMap<int>();
			IMapper<Node, YList<Edge>> edgeLists = layoutGraph.CreateNodeDataMap<YList<Edge>>();
			foreach (Node node in layoutGraph.Nodes) {
				edgeLists[node] = new YList<Edge>();
			}
			foreach (Edge edge in layoutGraph.Edges) {
				edgeLengths[edge] = (int) graph.D26A(edge);
				edgeWeights[edge] = graph.h26R(edge);
			}
			if ((!skipInitialCompaction)) {
				TopologicalOrderCompactor compaction = new TopologicalOrderCompactor();
				compaction.T2Ch(graph);
			}
			foreach (Node node in layoutGraph.Nodes) {
				ranks[node] = graph.GetSegment(node).GetCoordinate();
			}
			foreach (Node node in layoutGraph.Nodes) {
				AxisSegment bound = graph.GetSegment(node);
				SegmentPairConstraint constraint = graph.H26l(bound);
				// Only the r2BW side of a constraint sets the weight of its edge to the u2B2 node
				// to 20000, so that edge outweighs the others in the weighted length AssignRanks
				// minimises.
				if (constraint != null && constraint.r2BW == bound) {
					Edge edge = node.GetEdgeTo(constraint.u2B2.h2Bf());
					edgeWeights[edge] = 20000;
				}
			}
			// ranks serves as both input and output; the loop below reads it back.
			RankAssignment.AssignRanks(layoutGraph, ranks, edgeWeights, edgeLengths, default(TimeSpan?), null, null, false);
			foreach (Node node in layoutGraph.Nodes) {
				graph.GetSegment(node).SetCoordinate(ranks[node]);
			}
			layoutGraph.DisposeDataMap<int>(ranks);
			layoutGraph.DisposeDataMap<YList<Edge>>(edgeLists);
			layoutGraph.DisposeDataMap<int>(edgeWeights);
			layoutGraph.DisposeDataMap<int>(edgeLengths);
		}
	}
}
