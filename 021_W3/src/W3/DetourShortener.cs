/*
 * For every face of the orthogonal representation, turns the edges whose angle is not 2 into a
 * cyclic chain of corners. The chain is then shortened wherever a type-1 corner is followed by two
 * type-0 corners: those three corners and the one after them are replaced by a single type-0 turn
 * and that last corner. Each rewrite also calls SegmentPath.KeepAfter on the graph for the fourth
 * corner's axis. kNDd stores the three inputs that R2BJ reads, so it must run first.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary> Shortens chains of segments by replacing detours with a single turn.
	/// </summary>
	internal sealed class DetourShortener : F2By
	{
		private OrthogonalRepresentation layoutGraph;
		private AxisSegments horizontalGraph;
		private AxisSegments verticalGraph;
		public void kNDd(OrthogonalRepresentation graph, AxisSegments horizontal, AxisSegments vertical)
		{
			layoutGraph = graph;
			horizontalGraph = horizontal;
			verticalGraph = vertical;
			R2BJ();
		}
		
		public void R2BJ()
		{
			foreach (Face component in layoutGraph.Faces()) {
				OptimizeChain(CreateChain(component));
			}
		}
		
		/// <summary>
		/// Tries a rewrite at the tail and otherwise rotates the chain by one. It stops after as
		/// many changeless rotations in a row as the chain has corners, which is one full turn.
		/// After a rewrite the counter restarts and the length is read again, because the chain
		/// lost two corners and the new tail may match. An empty chain ends at once.
		/// </summary>
		private void OptimizeChain(YList<Corner> chain)
		{
			int count = chain.Count;
			int unchanged = 0;
			while ((unchanged < count)) {
				if (z2Bn(chain)) {
					unchanged = 0;
					count = chain.Count;
				} else {
					chain.Add(chain.Pop());
					unchanged++;
				}
			}
		}
		
		private YList<Corner> CreateChain(Face component)
		{
			YList<Corner> chain = new YList<Corner>();
			foreach (Edge edge in component.GetEdges()) {
				// Angle 2 adds no corner, and angles 1 and 3 add one corner of type 0 or 1. Angle
				// 4 adds two type-1 corners, the first reversed and turned counter-clockwise. Any
				// other angle adds nothing.
				if ((layoutGraph.GetAngle(edge) == 2)) {
					continue;
				}
				AxisSegments sourceGraph, targetGraph;
				// A vertical first direction takes the start bound from the vertical graph and the
				// target bound from the horizontal graph; every other direction swaps them.
				if (layoutGraph.GetFirstDirection(edge) == OrthogonalDirection.Up || layoutGraph.GetFirstDirection(edge) == OrthogonalDirection.Down) {
					sourceGraph = verticalGraph;
					targetGraph = horizontalGraph;
				} else {
					sourceGraph = horizontalGraph;
					targetGraph = verticalGraph;
				}
				AxisSegment bound = targetGraph.N26L(edge);
				Node source = edge.Source;
				SegmentPath target = new SegmentPath(bound);
				SegmentPath start = new SegmentPath(sourceGraph.W26N(source));
				Corner segment;
				int kind = layoutGraph.GetAngle(edge);
				switch (kind) {
				case 1:
					segment = new Corner(start, target, 0, layoutGraph.GetFirstDirection(edge), 2);
					chain.Add(segment);
					break;
				case 3:
					segment = new Corner(start, target, 1, layoutGraph.GetFirstDirection(edge), 2);
					chain.Add(segment);
					break;
				case 4:
					OrthogonalDirection opposite = layoutGraph.GetFirstDirection(edge).TurnCounterClockwise();
					segment = new Corner(target, start, 1, opposite, 2);
					chain.Add(segment);
					segment = new Corner(start, target, 1, layoutGraph.GetFirstDirection(edge), 2);
					chain.Add(segment);
					break;
				}
			}
			return chain;
		}
		
		public bool z2Bn(YList<Corner> chain)
		{
			if ((chain.Count < 4)) {
				return false;
			}
			ListCell<Corner> lastCell = chain.LastCell;
			Corner last = lastCell.Info;
			ListCell<Corner> secondCell = lastCell.Previous;
			Corner second = secondCell.Info;
			ListCell<Corner> thirdCell = secondCell.Previous;
			Corner third = thirdCell.Info;
			Corner fourth = thirdCell.Previous.Info;
			// Example: a chain whose last four types are 1, 0, 0, 1 ends in 0, 1 afterwards and is
			// two corners shorter. The new corner runs from the fourth corner's first path to the
			// second corner's second path, in the second corner's direction.
			if ((fourth.GetCornerType() == 1 && third.GetCornerType() == 0 && second.GetCornerType() == 0)) {
				chain.PopLast();
				chain.PopLast();
				chain.PopLast();
				chain.PopLast();
				Corner shortcut = new Corner(fourth.GetFirst(), second.GetSecond(), 0, second.GetDirection(), 2);
				chain.Add(shortcut);
				chain.Add(last);
				SegmentPath from = fourth.GetFirst();
				SegmentPath to = last.GetSecond();
				// Left and Up pass the paths as (from, to), while Right and Down pass them as (to,
				// from), each on the graph of its own axis.
				if (fourth.GetDirection().IsSameAs(OrthogonalDirection.Left)) {
					SegmentPath.KeepAfter(horizontalGraph, from, to, 1);
				} else if (fourth.GetDirection().IsSameAs(OrthogonalDirection.Right)) {
					SegmentPath.KeepAfter(horizontalGraph, to, from, 1);
				} else if (fourth.GetDirection().IsSameAs(OrthogonalDirection.Down)) {
					SegmentPath.KeepAfter(verticalGraph, to, from, 1);
				} else if (fourth.GetDirection().IsSameAs(OrthogonalDirection.Up)) {
					SegmentPath.KeepAfter(verticalGraph, from, to, 1);
				}
				return true;
			}
			return false;
		}
	}
}
