/*
 * Groups the layout graph's nodes into segments along one axis and records the spacing rules
 * between those segments in a separate structure graph, which has one structure node per segment.
 * Dimension 0 chains nodes joined by Down edges and takes its constraints from Right and Left
 * edges. Dimension 1 chains nodes joined by Right edges and takes its constraints from Down and Up
 * edges. The constructor builds the segments first and then the distance edges and paired
 * constraints, because both of those look up segments through the node map. A compaction strategy
 * reads minimum distances and weights off the structure edges, and r26y releases the node map once
 * a caller is done.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal sealed  class AxisSegments
	{
		private readonly int dimension;
		private readonly OrthogonalRepresentation layoutData;
		/// <summary>
		/// Minimum gap per structure edge, already widened in f261 by the extents of the two
		/// segments.
		/// </summary>
		private IMapper<Edge, double> minimumDistances;
		/// <summary>
		/// Per structure edge, the largest weight of any layout edge merged into it, or 0 when no
		/// weighted layout edge contributed.
		/// </summary>
		private IMapper<Edge, int> edgeWeights;
		/// <summary>
		/// Maps each structure-graph node to the segment it stands for.
		/// </summary>
		private IMapper<Node, AxisSegment> segmentOfStructureNode;
		/// <summary>
		/// Keyed by structure node. Both segments of a pair map to the same SegmentPairConstraint,
		/// and a later pair overwrites an earlier one.
		/// </summary>
		private IMapper<Node, SegmentPairConstraint> pairedConstraints;
		/// <summary>
		/// Maps each layout-graph node to the segment that contains it. It is allocated on the
		/// layout graph, which is why r26y disposes it there.
		/// </summary>
		private IMapper<Node, AxisSegment> segmentOfNode;
		private YList<AxisSegment> segments;
		/// <summary>
		/// Segments stored at the index their P2Bc() reports.
		/// </summary>
		private AxisSegment[] segmentsById;
		private int segmentCount;
		private LayoutGraph structureGraph;

		public AxisSegments(int dimension, OrthogonalRepresentation layoutData)
		{
			this.dimension = dimension;
			this.layoutData = layoutData;
			CreateSegments(dimension, layoutData);
			s26X();
		}

		/// <summary>
		/// Rebuilds the distance edges and then the paired-constraint map; each call allocates a
		/// new paired map.
		/// </summary>
		public void s26X()
		{
			CreateDistanceConstraints(dimension, layoutData);
			CreatePairedConstraints(dimension, layoutData);
		}

		/// <summary>
		/// Rebuilds only the distance edges and leaves the paired constraints as they were.
		/// </summary>
		public void Q265()
		{
			CreateDistanceConstraints(dimension, layoutData);
		}

		/// <summary>
		/// Releases the per-graph map and the structure graph. After this, W26N and GetSegments can no
		/// longer be used.
		/// </summary>
		public void r26y()
		{
			layoutData.GetGraph().DisposeDataMap<AxisSegment>(segmentOfNode);
			SetStructureGraph(null);
			segments = null;
			segmentsById = null;
		}

		internal IEnumerable<AxisSegment> GetSegments()
		{
			return segments;
		}

		public int f26o()
		{
			return segmentCount;
		}

		private void SetSegmentCount(int value)
		{
			segmentCount = value;
		}

		public AxisSegment W26N(Node node)
		{
			return segmentOfNode[node];
		}

		public AxisSegment N26L(Edge edge)
		{
			return W26N(edge.Source);
		}

		public ICursor<Edge> n26m()
		{
			return e26i().Create_Edge_Cursor();
		}

		public double D26A(Edge edge)
		{
			return minimumDistances[edge];
		}

		/// <summary>
		/// When the two structure nodes have no direct edge, this returns int.MaxValue as a double,
		/// standing for no direct constraint.
		/// </summary>
		public double l26E(Node source, Node target)
		{
			Edge edge = source.GetEdgeTo(target);
			if (edge == null)
			{
				return 2147483647.0;
			}
			return minimumDistances[edge];
		}

		public int c263(AxisSegment first, AxisSegment second)
		{
			throw new Exception("getMinDist not permitted in nonmatrix mode");
		}

		public AxisSegment GetSegment(Node node)
		{
			return segmentOfStructureNode[node];
		}

		/// <summary>
		/// Adds or tightens a minimum distance from first's structure node to second's, adding
		/// first.i2CR() and second.u2C1() to the gap. Example: distance 10 with i2CR() 3 and u2C1()
		/// 2 gives 15. An existing edge at 12 rises to 15 and one at 20 stays at 20, so repeated
		/// calls keep the largest requirement. New edges start with weight 0.
		/// </summary>
		public Edge f261(AxisSegment first, AxisSegment second, int distance)
		{
			// Both segments must belong to this axis.
			if (first.Q2BI() != dimension || second.Q2BI() != dimension)
			{
				throw new Exception("Invalid call to set min-dist !");
			}
			Node source = first.h2Bf();
			Node target = second.h2Bf();
			distance += first.i2CR() + second.u2C1();
			Edge edge = source.GetEdgeTo(target);
			if (edge == null)
			{
				edge = e26i().CreateEdge(source, target);
				minimumDistances[edge] = distance;
				M26u(edge, 0);
			}
			else
			{
				if (minimumDistances[edge] < distance)
				{
					minimumDistances[edge] = distance;
				}
			}
			return edge;
		}

		public SegmentPairConstraint H26l(AxisSegment segment)
		{
			Node node = segment.h2Bf();
			return pairedConstraints[node];
		}

		public void M26u(Edge edge, int weight)
		{
			edgeWeights[edge] = weight;
		}

		public int h26R(Edge edge)
		{
			return edgeWeights[edge];
		}

		public void q26e(AxisSegment first, AxisSegment second)
		{
			throw new Exception("separate in non-matrix mode");
		}

		/// <summary>
		/// A chain starts at any node without an outgoing backward edge and follows outgoing
		/// forward edges. Nodes that do have a backward edge are assigned when their chain's start
		/// is walked. Each segment gets a fresh structure node, takes the running count as its id,
		/// and keeps the largest first to fourth values of the edges along its chain.
		/// </summary>
		private void CreateSegments(int dimension, OrthogonalRepresentation data)
		{
			LayoutGraph graph = data.GetGraph();
			OrthogonalDirection forward;
			OrthogonalDirection backward;
			short orientation;
			switch (dimension)
			{
				case 0:
					forward = OrthogonalDirection.Down;
					backward = OrthogonalDirection.Up;
					orientation = 0;
					break;
				case 1:
					forward = OrthogonalDirection.Right;
					backward = OrthogonalDirection.Left;
					orientation = 1;
					break;
				// Any other dimension leaves every map unallocated.
				default:
					return;
			}
			SetStructureGraph(LayoutGraph.CreateStructureGraph());
			// Gives the structure graph the same abort controller as the layout graph.
			e26i().Context.LayoutAbortController = graph.Context.LayoutAbortController;
			segmentOfStructureNode = e26i().CreateNodeDataMap<AxisSegment>();
			segmentOfNode = graph.CreateNodeDataMap<AxisSegment>();
			segments = new YList<AxisSegment>();
			SetSegmentCount(0);
			foreach (Node start in graph.Nodes)
			{
				Node node = start;
				Edge edge = FindChainEdge(node, backward, data);
				if (edge == null)
				{
					Node structureNode = e26i().CreateNode();
					AxisSegment segment = new AxisSegment(structureNode, f26o(), orientation);
					segments.Add(segment);
					SetSegmentCount(f26o() + 1);
					segmentOfStructureNode[structureNode] = segment;
					segmentOfNode[node] = segment;
					segment.a2B9(node);
					edge = FindChainEdge(node, forward, data);
					while (edge != null)
					{
						node = edge.Target;
						segment.a2B9(node);
						segmentOfNode[node] = segment;
						segment.u2Cl(Math.Max(data.GetFirstValue(edge), segment.u2C1()));
						segment.g2Ce(Math.Max(data.GetSecondValue(edge), segment.i2CR()));
						segment.X2C8(Math.Max(segment.T2Cx(), data.GetThirdValue(edge)));
						segment.l2Cr(Math.Max(segment.H2CO(), data.GetFourthValue(edge)));
						edge = FindChainEdge(node, forward, data);
					}
				}
			}
			// The lookup table is filled only after all segments exist, because the count is known
			// only then.
			segmentsById = new AxisSegment[f26o()];
			IForwardIterator<AxisSegment> cursor = segments.hRY();
			while (cursor.HasNext)
			{
				AxisSegment entry = cursor.Next();
				segmentsById[entry.P2Bc()] = entry;
			}
			minimumDistances = e26i().CreateEdgeDataMap<double>();
			edgeWeights = e26i().CreateEdgeDataMap<int>();
		}

		private void CreateDistanceConstraints(int dimension, OrthogonalRepresentation data)
		{
			LayoutGraph graph = data.GetGraph();
			OrthogonalDirection forward;
			OrthogonalDirection backward;
			// Clears earlier structure edges so that each call rebuilds the constraints instead of
			// adding to them.
			foreach (Edge structureEdge in e26i().Edges)
			{
				e26i().Remove(structureEdge);
			}
			// These directions are perpendicular to the chain directions used in CreateSegments.
			switch (dimension)
			{
				case 0:
					forward = OrthogonalDirection.Right;
					backward = OrthogonalDirection.Left;
					break;
				case 1:
					forward = OrthogonalDirection.Down;
					backward = OrthogonalDirection.Up;
					break;
				default:
					return;
			}
			foreach (Edge edge in graph.Edges)
			{
				// Only edges accepted by i2fk become constraints. An edge pointing backward is
				// flipped, so first always precedes second in the forward direction.
				if (data.i2fk(edge))
				{
					AxisSegment first = null;
					AxisSegment second = null;
					if (data.GetFirstDirection(edge).IsSameAs(forward))
					{
						first = W26N(edge.Source);
						second = W26N(edge.Target);
					}
					if (data.GetFirstDirection(edge).IsSameAs(backward))
					{
						first = W26N(edge.Target);
						second = W26N(edge.Source);
					}
					if (first != null && second != null)
					{
						Edge constraintEdge = f261(first, second, data.GetFirstValue(edge));
						// The structure edge keeps the highest weight among the layout edges
						// merged into it.
						int weight = (int)data.GetWeight(edge);
						if (h26R(constraintEdge) < weight)
						{
							M26u(constraintEdge, weight);
						}
					}
				}
			}
			foreach (CompactionConstraint constraint in data.Items())
			{
				// Kind 2 constraints are left to CreatePairedConstraints; every other kind adds a
				// plain distance edge with no weight.
				if (constraint.GetKind() != 2)
				{
					AxisSegment first = null;
					AxisSegment second = null;
					if (constraint.GetDirection().IsSameAs(forward))
					{
						first = W26N(constraint.O2kN());
						second = W26N(constraint.V2km());
					}
					if (constraint.GetDirection().IsSameAs(backward))
					{
						first = W26N(constraint.V2km());
						second = W26N(constraint.O2kN());
					}
					if (first != null && second != null)
					{
						f261(first, second, constraint.Distance);
					}
				}
			}
		}

		private void CreatePairedConstraints(int dimension, OrthogonalRepresentation data)
		{
			pairedConstraints = e26i().CreateNodeDataMap<SegmentPairConstraint>();
			OrthogonalDirection forward;
			OrthogonalDirection backward;
			switch (dimension)
			{
				case 0:
					forward = OrthogonalDirection.Right;
					backward = OrthogonalDirection.Left;
					break;
				case 1:
					forward = OrthogonalDirection.Down;
					backward = OrthogonalDirection.Up;
					break;
				default:
					return;
			}
			foreach (CompactionConstraint constraint in data.Items())
			{
				// Kind 1 constraints only add distance edges. Every other kind becomes a pair
				// here, so a kind that is neither 1 nor 2 yields both a distance edge and a pair.
				if (constraint.GetKind() != 1)
				{
					AxisSegment first = null;
					AxisSegment second = null;
					if (constraint.GetDirection().IsSameAs(forward))
					{
						first = W26N(constraint.O2kN());
						second = W26N(constraint.V2km());
					}
					if (constraint.GetDirection().IsSameAs(backward))
					{
						first = W26N(constraint.V2km());
						second = W26N(constraint.O2kN());
					}
					if (first != null && second != null)
					{
						SegmentPairConstraint pair = new SegmentPairConstraint(first, second, constraint.Distance);
						// Both segments share one pair object; MinCostFlowCompactor adds the
						// pair's edge only from the first segment's side.
						pairedConstraints[first.h2Bf()] = pair;
						pairedConstraints[second.h2Bf()] = pair;
					}
				}
			}
		}

		/// <summary>
		/// Returns the first outgoing edge whose first direction matches, or null; incoming edges
		/// are not considered.
		/// </summary>
		private Edge FindChainEdge(Node node, OrthogonalDirection direction, OrthogonalRepresentation data)
		{
			foreach (Edge edge in node.OutEdges)
			{
				if (data.GetFirstDirection(edge).IsSameAs(direction))
				{
					return edge;
				}
			}
			return null;
		}

		public LayoutGraph e26i()
		{
			return structureGraph;
		}

		private void SetStructureGraph(LayoutGraph graph)
		{
			structureGraph = graph;
		}
	}
}
