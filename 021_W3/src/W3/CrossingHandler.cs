/*
 * Receives overlapping segment pairs from an overlap sweep, detects edges on one circle whose
 * straight segments truly cross, and scores each crossing edge's chord in shared matrices that the
 * caller reads afterwards. Chords are keyed by the circle indices of an edge's two end nodes,
 * lower index first.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	sealed class CrossingHandler : OverlapSweep.IOverlapHandler
	{
		private readonly double[][] weights;

		private readonly YList<Edge>[][] edgeLists;

		private readonly IMapper<Node, int> indices;

		private bool hasCrossings;

		internal CrossingHandler(double[][] weights, YList<Edge>[][] edgeLists, IMapper<Node, int> indices)
		{
			this.weights = weights;
			this.edgeLists = edgeLists;
			this.indices = indices;
		}

		internal bool HasCrossings()
		{
			return hasCrossings;
		}

		public void OnOverlap(object first, object second)
		{
			EdgeSegment segment = (EdgeSegment)first;
			EdgeSegment segment2 = (EdgeSegment)second;
			Edge edge = segment.GetEdge();
			Edge edge2 = segment2.GetEdge();
			// Edges that share an end node meet there anyway, so such pairs are never counted as
			// crossings.
			if (edge.Source == edge2.Source || edge.Source == edge2.Target || edge.Target == edge2.Target || edge.Target == edge2.Source)
			{
				return;
			}
			PointD pointD = segment.GetSource();
			PointD pointD2 = segment.GetTarget();
			PointD pointD3 = segment2.GetSource();
			PointD pointD4 = segment2.GetTarget();
			if (GeometryUtilities.LinesIntersect(pointD, pointD2, pointD3, pointD4))
			{
				hasCrossings = true;
				RegisterEdge(edge);
				RegisterEdge(edge2);
			}
		}

		private void RegisterEdge(Edge edge)
		{
			int sourceIndex = indices[edge.Source];
			int targetIndex = indices[edge.Target];
			if (sourceIndex < targetIndex)
			{
				AddWeight(edge, sourceIndex, targetIndex);
			}
			else
			{
				AddWeight(edge, targetIndex, sourceIndex);
			}
		}

		private void AddWeight(Edge edge, int lower, int upper)
		{
			// The first registration seeds a small negative penalty based on circular span, and
			// each registration then adds 10. Example: with 8 nodes, chord (1,6) gets min(5,3)/8 =
			// 0.375, so one crossing gives 9.625 and two give 19.625.
			if (weights[lower][upper] == 0.0)
			{
				int innerDistance = upper - lower;
				int outerDistance = weights.Length - (upper - lower);
				double penalty = (double)Math.Min(innerDistance, outerDistance) / (double)weights.Length;
				weights[lower][upper] = 0.0 - penalty;
			}
			weights[lower][upper] += 10.0;
			// Each chord keeps every distinct edge registered for it.
			if (edgeLists[lower][upper] == null)
			{
				edgeLists[lower][upper] = new YList<Edge>(edge);
			}
			else if (!edgeLists[lower][upper].Contains(edge))
			{
				edgeLists[lower][upper].Add(edge);
			}
		}
	}
}
