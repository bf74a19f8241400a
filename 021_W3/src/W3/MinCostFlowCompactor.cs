/*
 * Assigns coordinates to the segments of each axis by solving a min-cost flow on that axis's
 * structure graph and taking the node potentials as coordinates. The horizontal axis is solved
 * before the vertical one, and each is solved independently. Pair constraints become temporary
 * edges that are removed once the potentials are read.
 */
using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal sealed  class MinCostFlowCompactor : ICompactionStrategy
	{
		public void vNiU(OrthogonalRepresentation data, AxisSegments horizontal, AxisSegments vertical)
		{
			P2BX(horizontal);
			P2BX(vertical);
		}

		public void P2BX(AxisSegments segments)
		{
			LayoutGraph graph = segments.e26i();
			int[] supply = new int[graph.Nodes.Count];
			IMapper<Edge, int> lengths = graph.CreateEdgeDataMap<int>();
			YList<Edge> temporaryEdges = new YList<Edge>();
			int totalWeight = 0;
			foreach (Edge edge in graph.Edges)
			{
				// The minimum distance, truncated to int, becomes the edge's cost, and its weight
				// moves supply from its source to its target.
				lengths[edge] = (int)segments.D26A(edge);
				int weight = segments.h26R(edge);
				supply[edge.Source.Index] -= weight;
				supply[edge.Target.Index] += weight;
				totalWeight += weight;
			}
			// Capacity is one more than the total weight. Example: weights 1 and 3 give capacity
			// 5, so a node with two outgoing edges and one incoming edge gains 5 supply.
			int capacity = totalWeight + 1;
			foreach (Node node in graph.Nodes)
			{
				supply[node.Index] += capacity * node.OutDegree - capacity * node.InDegree;
			}
			// This runs after the degree shift, so the temporary pair edges add costs but change
			// no supply.
			foreach (Node node in graph.Nodes)
			{
				AxisSegment segment = segments.GetSegment(node);
				SegmentPairConstraint pair = segments.H26l(segment);
				// Adding the edge only from the pair's J26B segment creates exactly one edge per
				// pair, pointing from e264's node to J26B's node.
				if (pair != null && pair.J26B() == segment)
				{
					Edge pairEdge = graph.CreateEdge(pair.e264().h2Bf(), pair.J26B().h2Bf());
					lengths[pairEdge] = (int)pair.Distance;
					temporaryEdges.Add(pairEdge);
				}
			}
			IMapper<Edge, int> capacities = Mappers.FromConstant<Edge,int>(capacity);
			IMapper<Edge, int> zeros = Mappers.FromConstant<Edge,int>(0);
			IMapper<Node, int> supplies = W3.ArrayMappers.CreateNodeMapper(supply);
			IMapper<Edge, int> flow = graph.CreateEdgeDataMap<int>();
			IMapper<Node, int> potentials = graph.CreateNodeDataMap<int>();
			FlowAlgorithms.MinCostFlowWithLowerBounds(graph, zeros, capacities, lengths, supplies, flow, potentials);
			foreach (Node node in graph.Nodes)
			{
				segments.GetSegment(node).SetCoordinate(potentials[node]);
			}
			foreach (Edge edge in temporaryEdges)
			{
				graph.Remove(edge);
			}
			graph.DisposeDataMap<int>(lengths);
			graph.DisposeDataMap<int>(flow);
			graph.DisposeDataMap<int>(potentials);
		}
	}
}
