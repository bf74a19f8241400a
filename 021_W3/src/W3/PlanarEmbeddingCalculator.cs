/*
 * Computes a planar embedding of the graph held in a PlanarizationInfo, which eNin must set before
 * oNiB runs. Self-loops and parallel edges are taken out, and a planarizer removes edges and
 * embeds the rest. EdgeInsertionRunner then inserts the removed edges back within the time left,
 * and an optional second pass reinserts original edges. The largest face then becomes the outer
 * face, and Dispose restores the original edges.
 */
namespace W3
{
	using System;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;

	internal class PlanarEmbeddingCalculator : g2x0, k2hL
	{
		private PlanarizationInfo planarInformation;

		private DateTime startTime;

		private long timeout = long.MaxValue;

		private LayoutAbortController abortController;

		private bool secondPassEnabled;

		private bool wrapInserter;

		private bool additionalStepEnabled;

		private int secondPassParameter = -1;

		private int inserterParameter = 30;

		private bool inserterFlag;

		public void eNin(PlanarizationInfo value)
		{
			planarInformation = value;
		}

		/// <summary>
		/// The timeout.
		/// </summary>
		public long z2Ru()
		{
			return timeout;
		}

		public void RNi6(long value)
		{
			timeout = value;
		}

		public bool k2RR()
		{
			return secondPassEnabled;
		}

		public void r2RM(bool value)
		{
			secondPassEnabled = value;
		}

		public bool H2R8()
		{
			return wrapInserter;
		}

		public void r2RP(bool value)
		{
			wrapInserter = value;
		}

		public bool f2Rr()
		{
			return additionalStepEnabled;
		}

		public void y2Ro(bool value)
		{
			additionalStepEnabled = value;
		}

		public int c2RQ()
		{
			return secondPassParameter;
		}

		public void L2Ri(int value)
		{
			secondPassParameter = value;
		}

		public bool e2RD()
		{
			return inserterFlag;
		}

		public void l2Rj(bool value)
		{
			inserterFlag = value;
		}

		public int n2RJ()
		{
			return inserterParameter;
		}

		public void B2RT(int value)
		{
			inserterParameter = value;
		}

		public void oNiB()
		{
			startTime = TimeLimitClock.Start();
			if (planarInformation == null)
			{
				// Without a PlanarizationInfo there is no graph to read the abort controller or
				// edges from.
				throw new Exception("Forgot to set PlanarInformation!");
			}
			abortController = planarInformation.GetGraph().Context.LayoutAbortController;
			abortController.Check();
			SelfLoopReinserter helper = new SelfLoopReinserter(planarInformation);
			helper.RemoveSelfLoops();
			// Snapshot taken before parallel edges are removed, so the second pass gets all edges
			// except the self-loops removed just above.
			YList<Edge> originalEdges = LinkedItemEnumerableExtensions.ToYList<Edge>(planarInformation.GetGraph().Edges);
			ParallelEdgeRemover graphHelper = new ParallelEdgeRemover();
			graphHelper.g2xC(planarInformation.GetGraph());
			IEdgeRemovalPlanarizer inserter = null;
			// When the run is aborted or the time is already used up, an unconfigured two-page
			// book planarizer is used instead of one built from the inserter settings.
			if (!c2R1(planarInformation.GetGraph()))
			{
				inserter = new BookPlanarizerAdapter(new TwoPageBookPlanarizer());
			}
			else if (H2R8())
			{
				inserter = new ComponentWisePlanarizer(u2Rl(K2Ot.t2Oq));
			}
			else
			{
				inserter = u2Rl(K2Ot.t2Oq);
			}
			inserter.cNit(planarInformation);
			if (f2Rr())
			{
				new d2i8().oNiB(planarInformation);
			}
			abortController.Check();
			EdgeInsertionRunner optimizer = new EdgeInsertionRunner(planarInformation);
			YList<Edge> remainingEdges = inserter.vNiq();
			helper.ReinsertSelfLoops();
			graphHelper.a2x4(planarInformation, remainingEdges);
			graphHelper.r2xz();
			// Computed once; e.g. a timeout of 1000 ms with 300 ms elapsed gives 700 ms, the value
			// passed to SetMaximalDuration.
			long remainingTime = z2Ru() - TimeLimitClock.ElapsedMilliseconds(startTime);
			optimizer.InsertEdges(remainingEdges);
			optimizer.SetMaximalDuration(remainingTime);
			if (k2RR() && c2R1(planarInformation.GetGraph()))
			{
				optimizer.Reinsert(c2RQ(), originalEdges);
				optimizer.SetMaximalDuration(remainingTime);
			}
			abortController.Check();
			Face largestFace = null;
			// Picks the face with the most edges; on a tie the earlier face stays.
			foreach (Face face in planarInformation.GetFaces())
			{
				if (largestFace == null)
				{
					largestFace = face;
				}
				else if (largestFace.GetEdges().Count < face.GetEdges().Count)
				{
					largestFace = face;
				}
			}
			planarInformation.SetOuterFace(largestFace);
			planarInformation.NormalizeFaces();
		}

		private bool c2R1(LayoutGraph graph)
		{
			if (abortController.Check())
			{
				return false;
			}
			// Graphs under 20 edges, or runs with no timeout, continue regardless of elapsed time.
			if (graph.Edges.Count < 20 || z2Ru() == long.MaxValue)
			{
				return true;
			}
			return z2Ru() > TimeLimitClock.ElapsedMilliseconds(startTime);
		}

		public void Dispose()
		{
			// Original edges are restored before the info object is disposed.
			planarInformation.RestoreOriginalEdges();
			planarInformation.Dispose();
		}

		protected IEdgeRemovalPlanarizer u2Rl(K2Ot type)
		{
			switch (type)
			{
			case K2Ot.t2Oq:
			{
				TwoPageBookPlanarizer settings = new TwoPageBookPlanarizer();
				settings.d2MA(e2RD());
				settings.k2MY(n2RJ());
				return new BookPlanarizerAdapter(settings);
			}
			case K2Ot.n2Ok:
				return new DfsEdgeRemovalPlanarizer();
			// Any other K2Ot value yields null.
			default:
				return null;
			}
		}
	}
}
