using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal static class RankAssignment
	{
		/// <returns>The newly computed ranking. The minimal rank is always 0.</returns>
		internal static int AssignRanks([NotNull] LayoutGraph graph,
			[NotNull] IMapper<Node, int> layer,
            [CanBeNull] IMapper<Edge, int> w,
            [CanBeNull] IMapper<Edge, int> minLength,
            [CanBeNull] TimeSpan? stopDuration = null,
            [CanBeNull] IMapper<Edge, bool> tree = null,
			[CanBeNull] Node root = null,
			bool incoming = false
			)
		{
			var solver = new NetworkSimplexSolver();
			var la = graph.Context.LayoutAbortController;
			Action callOnceAfterLayout = null;
			if (stopDuration != null && stopDuration.Value != TimeSpan.MaxValue)
			{
				// The returned action is called once the solver has finished, so the time limit
				// only covers this ranking step.
				callOnceAfterLayout = la.registerStopTime(stopDuration.Value);
			}
			var result = solver.Solve(graph, layer, w, minLength, tree, root, incoming);
			// This is not inside a finally block, so if the solver throws, this action is never
			// called.
			if (callOnceAfterLayout != null)
			{
				callOnceAfterLayout();
			}
			return result;
		}

        /// <summary>
        /// Transforms the coffman-graham sequence to an explicit ranking.
        /// </summary>
        /// <param name="graph">The graph.</param>
        /// <param name="rank">Receives the rank of each node.</param>
        /// <param name="minLength">The minimal distance for each edge.</param>
        /// <param name="stopDuration">The maximal time to use.</param>
        /// <returns>The newly computed ranking. The minimal rank is always 0.</returns>
        internal static int IXtV([NotNull] LayoutGraph graph, [NotNull] int[] rank, [NotNull] int[] minLength, TimeSpan? stopDuration = null)
        {
            var cg = new TightTreeCompactor();
            var la = graph.Context.LayoutAbortController;
            Action callOnceAfterLayout = null;
            if (stopDuration != null && stopDuration.Value != TimeSpan.MaxValue)
            {
                callOnceAfterLayout = la.registerStopTime(stopDuration.Value);
            }
            // The rank array is filled with one entry per node, and the return value is what the
            // summary documents.
            var result = cg.mXpk(graph, rank, minLength);
            if (callOnceAfterLayout != null)
            {
                callOnceAfterLayout();
            }
            return result;
        }
	}
}
