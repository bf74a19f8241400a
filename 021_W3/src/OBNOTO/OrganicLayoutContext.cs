/*
 * Holds the per-run state of a force-directed layout: the layouter it serves, the current state
 * and round, a scaling factor, a start time for elapsed-time queries, a random source and two
 * task-list runners. The constructors fix the layouter, the start time and the random source,
 * while state, round and factor change through the internal setters as the run proceeds. XNjg and
 * sNj7 read the distance and length parameters from the layouter on every call, so they always
 * reflect its current settings. FNjy disposes the graph-size runner and clears both runner fields.
 */
using System;
using W3;

namespace OBNOTO
{
	internal class OrganicLayoutContext
	{
		private readonly DateTime startTime;

		private OrganicLayoutState state;

		private readonly ForceDirectedLayoutCore layouter;

		private int round;

		private double factor;

		private ITaskListRunner defaultSource = null;

		private ITaskListRunner graphSizeSource = null;

		private readonly RandomSource random;

		/// <summary>
		/// Leaves every field at its default: no layouter, no start time, no random source and no
		/// runners. XNjg, sNj7 and FNjy therefore need an instance built by one of the other
		/// constructors.
		/// </summary>
		protected OrganicLayoutContext()
		{
		}

		internal virtual ForceDirectedLayoutCore XNiS()
		{
			return layouter;
		}

		public virtual DateTime pNDs()
		{
			return startTime;
		}

		public virtual double kND6()
		{
			return factor;
		}

		internal virtual void tNDB(double value)
		{
			factor = value;
		}

		public virtual OrganicLayoutState aNDC()
		{
			return state;
		}

		internal virtual void XND4(OrganicLayoutState value)
		{
			state = value;
		}

		public virtual int RNDz()
		{
			return round;
		}

		internal virtual void vNjd(int value)
		{
			round = value;
		}

		public virtual RandomSource VNjW()
		{
			return random;
		}

		public virtual TimeSpan XNj2()
		{
			return TimeLimitClock.Elapsed(startTime);
		}

		public virtual double XNjg()
		{
			return layouter.DistanceParameter;
		}

		public virtual double sNj7()
		{
			return layouter.LengthParameter;
		}

		internal virtual ITaskListRunner rNjX()
		{
			return defaultSource;
		}

		internal virtual ITaskListRunner VNj5()
		{
			return graphSizeSource;
		}

		internal virtual void FNjy()
		{
			defaultSource = null;
			// Must be called at most once: a second call dereferences the null source.
			graphSizeSource.Dispose();
			graphSizeSource = null;
		}

		internal OrganicLayoutContext(OrganicLayoutState state, ForceDirectedLayoutCore layouter)
			: this(state, layouter, true, true)
		{
		}

		internal OrganicLayoutContext(OrganicLayoutState state, ForceDirectedLayoutCore layouter, bool deterministic, bool randomizeByLayoutGraphSize)
		{
			this.state = state;
			this.layouter = layouter;
			startTime = TimeLimitClock.Start();
			if (deterministic)
			{
				// The fixed seed makes runs repeatable.
				random = new RandomSource(1337L);
			}
			else
			{
				random = new RandomSource();
			}
			defaultSource = ModificationLogManager.IgnoreLogFactory.CreateLog();
			// When not randomized by graph size, both sources are the same object.
			graphSizeSource = (randomizeByLayoutGraphSize ? ModificationLogManager.GetLogFactory().CreateLog() : defaultSource);
		}
	}
}
