using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary> Shortens chains of segments by replacing detours with a single turn.
	/// </summary>
	internal sealed class c2Bj : F2By
	{
		private OrthogonalRepresentation layoutGraph;
		private J267 horizontalGraph;
		private J267 verticalGraph;
		public void kNDd(OrthogonalRepresentation graph, J267 horizontal, J267 vertical)
		{
			layoutGraph = graph;
			horizontalGraph = horizontal;
			verticalGraph = vertical;
			R2BJ();
		}
		
		public void R2BJ()
		{
			foreach (I2ef component in layoutGraph.V2fg()) {
				OptimizeChain(CreateChain(component));
			}
		}
		
		/// <summary>
		/// Rotates the chain one step each time nothing changes, so every window of four segments
		/// is tested once; any merge restarts the count.
		/// </summary>
		private void OptimizeChain(YList<Q2n4> chain)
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
		
		private YList<Q2n4> CreateChain(I2ef component)
		{
			YList<Q2n4> chain = new YList<Q2n4>();
			foreach (Edge edge in component.A2eI()) {
				// Edges of kind 2 add no segment to the chain.
				if ((layoutGraph.o2fD(edge) == 2)) {
					continue;
				}
				J267 sourceGraph, targetGraph;
				if (layoutGraph.d2ft(edge) == y2qw.H2qC || layoutGraph.d2ft(edge) == y2qw.K2qz) {
					sourceGraph = verticalGraph;
					targetGraph = horizontalGraph;
				} else {
					sourceGraph = horizontalGraph;
					targetGraph = verticalGraph;
				}
				B2Ba bound = targetGraph.N26L(edge);
				Node source = edge.Source;
				r2be target = new r2be(bound);
				r2be start = new r2be(sourceGraph.W26N(source));
				Q2n4 segment;
				int kind = layoutGraph.o2fD(edge);
				switch (kind) {
				case 1:
					segment = new Q2n4(start, target, 0, layoutGraph.d2ft(edge), 2);
					chain.Add(segment);
					break;
				case 3:
					segment = new Q2n4(start, target, 1, layoutGraph.d2ft(edge), 2);
					chain.Add(segment);
					break;
				// Kind 4 adds two segments: the reverse segment first, then the forward one.
				case 4:
					y2qw opposite = layoutGraph.d2ft(edge).s2qV();
					segment = new Q2n4(target, start, 1, opposite, 2);
					chain.Add(segment);
					segment = new Q2n4(start, target, 1, layoutGraph.d2ft(edge), 2);
					chain.Add(segment);
					break;
				}
			}
			return chain;
		}
		
		/// <summary>
		/// When the last four segments match the pattern 1, 0, 0, they are replaced by one shortcut
		/// plus the last segment, and a unit constraint keeps the two ends apart.
		/// </summary>
		public bool z2Bn(YList<Q2n4> chain)
		{
			// At least four segments are needed to form the pattern.
			if ((chain.Count < 4)) {
				return false;
			}
			ListCell<Q2n4> lastCell = chain.LastCell;
			Q2n4 last = lastCell.Info;
			ListCell<Q2n4> secondCell = lastCell.Previous;
			Q2n4 second = secondCell.Info;
			ListCell<Q2n4> thirdCell = secondCell.Previous;
			Q2n4 third = thirdCell.Info;
			Q2n4 fourth = thirdCell.Previous.Info;
			if ((fourth.k2Hg() == 1 && third.k2Hg() == 0 && second.k2Hg() == 0)) {
				chain.PopLast();
				chain.PopLast();
				chain.PopLast();
				chain.PopLast();
				Q2n4 shortcut = new Q2n4(fourth.j2Hm(), second.k2HE(), 0, second.m2HN(), 2);
				chain.Add(shortcut);
				chain.Add(last);
				r2be from = fourth.j2Hm();
				r2be to = last.k2HE();
				if (fourth.m2HN().N2qb(y2qw.y2kd)) {
					r2be.E2bP(horizontalGraph, from, to, 1);
				} else if (fourth.m2HN().N2qb(y2qw.R2q4)) {
					r2be.E2bP(horizontalGraph, to, from, 1);
				} else if (fourth.m2HN().N2qb(y2qw.K2qz)) {
					r2be.E2bP(verticalGraph, to, from, 1);
				} else if (fourth.m2HN().N2qb(y2qw.H2qC)) {
					r2be.E2bP(verticalGraph, from, to, 1);
				}
				return true;
			}
			return false;
		}
	}
}
