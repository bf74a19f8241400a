/*
 * Computes node locations by compacting an orthogonal representation. It builds horizontal and
 * vertical segments, runs an optional preprocessor, then a compaction solver, then an optional
 * sweep-line improvement, and finally snapshots the coordinates. With random restarts on, five
 * more seeded candidates are built and the one with the lowest cost wins. A time budget checked
 * through CanContinue can swap in a topological fallback solver and skip the improvement stage.
 * The four stage timers add up across all candidates.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal sealed  class SegmentGraphCompactor
	{
		private OrthogonalRepresentation layoutData;
		private F2By preprocessor;
		private ICompactionStrategy solver;
		private readonly LayoutStopwatch timer;
		private DateTime startTime;
		private LayoutAbortController abortController;
		private bool randomRestarts;
		private bool secondaryOption;
		private int constructionTime;
		private int preprocessingTime;
		private int solvingTime;
		private int improvementTime;
		/// <summary>
		/// In milliseconds; long.MaxValue means no limit.
		/// </summary>
		private long maximumDuration = long.MaxValue;
		/// <summary>
		/// The value 3 turns off the sweep-line improvement, so it is off by default.
		/// </summary>
		private int improvementMode = 3;

		public SegmentGraphCompactor()
		{
			timer = new LayoutStopwatch();
		}

		public long C2sl()
		{
			return maximumDuration;
		}

		public void A2su(long value)
		{
			maximumDuration = value;
		}

		public void T2se(OrthogonalRepresentation value)
		{
			layoutData = value;
		}

		public void a2sx(ICompactionStrategy value)
		{
			solver = value;
		}

		public void j2sP(F2By value)
		{
			preprocessor = value;
		}

		public int y2sr()
		{
			return improvementMode;
		}

		public void y2sG(int value)
		{
			improvementMode = value;
		}

		public bool H2si()
		{
			return randomRestarts;
		}

		public void q2sS(bool value)
		{
			randomRestarts = value;
		}

		public bool q2sj()
		{
			return secondaryOption;
		}

		public void j2sJ(bool value)
		{
			secondaryOption = value;
		}

		/// <summary>
		/// T2se and a2sx must be called first, because layoutData and solver are used without
		/// checks.
		/// </summary>
		public void n2sA(IMapper<Node,PointD> locations)
		{
			startTime = TimeLimitClock.Start();
			abortController = layoutData.GetGraph().Context.LayoutAbortController;
			timer.Restart();
			SetConstructionTime(0);
			SetPreprocessingTime(0);
			SetSolvingTime(0);
			SetImprovementTime(0);
			LayoutCandidate best = ComputeCandidate(null);
			// The budget is checked once before the restarts, and each restart checks it again
			// inside ComputeCandidate. The fixed seed 83 makes the restarts repeatable.
			if (H2si() && CanContinue(layoutData.GetGraph()))
			{
				RandomSource random = new RandomSource(83L);
				for (int i = 0; i < 5; i++)
				{
					LayoutCandidate candidate = ComputeCandidate(random);
					// Only a strictly lower cost replaces the current best, so ties keep the
					// earlier candidate.
					if (best.Cost() > candidate.Cost())
					{
						best = candidate;
					}
				}
			}
			foreach (Node node in layoutData.GetGraph().Nodes)
			{
				locations[node] = best.GetLocation(node);
			}
		}

		/// <summary>
		/// An abort request stops everything. Below 20 edges, or with no limit set, the time budget
		/// is ignored. Example: a 1000 ms limit with 1200 ms elapsed returns false.
		/// </summary>
		private bool CanContinue(LayoutGraph graph)
		{
			if (abortController.Check())
			{
				return false;
			}
			if (graph.Edges.Count < 20 || C2sl() == long.MaxValue)
			{
				return true;
			}
			return C2sl() > TimeLimitClock.ElapsedMilliseconds(startTime);
		}

		private LayoutCandidate ComputeCandidate(RandomSource random)
		{
			AxisSegments horizontal = new AxisSegments(0, layoutData);
			AxisSegments vertical = new AxisSegments(1, layoutData);
			SetConstructionTime(t2sv() + (int)timer.ElapsedMilliseconds());
			timer.Restart();
			if (preprocessor != null)
			{
				// Only a b2K4 preprocessor receives the random source.
				if (random != null && preprocessor is b2K4)
				{
					(preprocessor as b2K4).J2bE(random);
				}
				preprocessor.kNDd(layoutData, horizontal, vertical);
				SetPreprocessingTime(g2sH() + (int)timer.ElapsedMilliseconds());
				timer.Restart();
			}
			// When the budget is exhausted, TopologicalOrderCompactor replaces the configured solver so that
			// coordinates still get assigned.
			if (CanContinue(layoutData.GetGraph()))
			{
				solver.vNiU(layoutData, horizontal, vertical);
			}
			else
			{
				new TopologicalOrderCompactor().vNiU(layoutData, horizontal, vertical);
			}
			SetSolvingTime(P2s9() + (int)timer.ElapsedMilliseconds());
			timer.Restart();
			if (y2sr() != 3 && CanContinue(layoutData.GetGraph()))
			{
				SweepLineCompactor improver = new SweepLineCompactor();
				if (C2sl() == long.MaxValue)
				{
					improver.b2Bo(long.MaxValue);
				}
				else
				{
					// For graphs under 20 edges CanContinue ignores the limit, so this remainder
					// can be zero or negative.
					long remaining = C2sl() - TimeLimitClock.ElapsedMilliseconds(startTime);
					improver.b2Bo(remaining);
				}
				improver.e2B8(y2sr());
				improver.vNiU(layoutData, horizontal, vertical);
				SetImprovementTime(S2sq() + (int)timer.ElapsedMilliseconds());
			}
			// The candidate copies the coordinates before r26y releases the node-to-segment maps
			// it reads from.
			LayoutCandidate candidate = new LayoutCandidate(horizontal, vertical, layoutData.GetGraph());
			vertical.r26y();
			horizontal.r26y();
			return candidate;
		}

		public static void m2s1(AxisSegments segments, string name)
		{
		}

		public int t2sv()
		{
			return constructionTime;
		}

		private void SetConstructionTime(int value)
		{
			constructionTime = value;
		}

		public int g2sH()
		{
			return preprocessingTime;
		}

		private void SetPreprocessingTime(int value)
		{
			preprocessingTime = value;
		}

		public int P2s9()
		{
			return solvingTime;
		}

		private void SetSolvingTime(int value)
		{
			solvingTime = value;
		}

		public int S2sq()
		{
			return improvementTime;
		}

		private void SetImprovementTime(int value)
		{
			improvementTime = value;
		}

		private sealed class LayoutCandidate
		{
			private readonly IMapper<Node, PointD> locations;
			private double squaredEdgeLengths;
			private double area;

			internal LayoutCandidate(AxisSegments horizontal, AxisSegments vertical, LayoutGraph graph)
			{
				locations = zaldaNia.Utils.Mappers.CreateMapper<Node, PointD>();
				foreach (Node node in graph.Nodes)
				{
					// x comes from the dimension-0 segments and y from the dimension-1 segments.
					int y = vertical.W26N(node).GetCoordinate();
					int x = horizontal.W26N(node).GetCoordinate();
					locations[node] = new PointD(x, y);
				}
				ComputeSquaredEdgeLengths(graph);
				ComputeArea(graph);
			}

			private void ComputeArea(LayoutGraph graph)
			{
				double minX = double.MaxValue;
				double minY = double.MaxValue;
				double maxX = double.MinValue;
				double maxY = double.MinValue;
				foreach (Node node in graph.Nodes)
				{
					PointD location = locations[node];
					minX = Math.Min(minX, location.X);
					maxX = Math.Max(maxX, location.X);
					minY = Math.Min(minY, location.Y);
					maxY = Math.Max(maxY, location.Y);
				}
				area = (maxX - minX) * (maxY - minY);
			}

			private void ComputeSquaredEdgeLengths(LayoutGraph graph)
			{
				foreach (Edge edge in graph.Edges)
				{
					double length = PointD.Distance(locations[edge.Source], locations[edge.Target]);
					squaredEdgeLengths += length * length;
				}
			}

			/// <summary>
			/// Example: a 10 by 5 bounding box (area 50) and edges of length 3 and 4 give 2*50 + 9
			/// + 16 = 125.
			/// </summary>
			public double Cost()
			{
				return 2d * area + squaredEdgeLengths;
			}

			public PointD GetLocation(Node node)
			{
				return locations[node];
			}
		}
	}
}
