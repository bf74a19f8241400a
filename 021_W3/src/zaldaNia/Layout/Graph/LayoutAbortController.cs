namespace zaldaNia.Layout.Graph
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	
	/// <summary>
	/// A helper class which allows to abort running layouts externally.
	/// </summary>
	public sealed class LayoutAbortController
	{
		/// <summary>
		/// Global flag which holds the information whether the algorithm has been asked to clean up
		/// and return a valid result.
		/// </summary>
		private volatile bool stopped;
		
		/// <summary>
		/// Global flag which holds the information whether the algorithm has been asked to abort its work. 
		/// </summary>
		/// <remarks>Implies <see cref="stopped"/>.</remarks>
		private volatile bool canceled;
		
		/// <summary>
		/// A timer which is used for tracking the elapsed time of the algorithms.
		/// </summary>
		private readonly Stopwatch steadyTimer;
		
		/// <summary>
		/// Enables tracking of elapsed time for runtime limiting.
		/// </summary>
		/// <remarks>
		/// Note that timing usually has a certain overhead. You should only enable timing if you need it.
		/// </remarks>
		internal bool timing = true;
		
		// The maximal duration for the algorithm call until stopping.
		private TimeSpan stopDuration = TimeSpan.MaxValue;

		// The list of deadlines for stopping.
		private List<TimeSpan> stopAtoms = new List<TimeSpan>();

		// The maximal duration for the algorithm call until the computation is canceled.
		private TimeSpan cancelDuration = TimeSpan.MaxValue;

		private readonly object mutex = new object();

		/// <summary>
		/// With timing switched off, Check, checkStopped and the time queries report neither
		/// stopping nor cancelling until something turns timing on again.
		/// </summary>
		internal static LayoutAbortController getTimingIrrelevantInstance()
		{
			return new LayoutAbortController { timing = false };
		}

		/// <summary>The controller that a graph context has until a caller sets another one.</summary>
		private static readonly LayoutAbortController DefaultInstance = getTimingIrrelevantInstance();

		internal static LayoutAbortController GetDefault() => DefaultInstance;

		internal bool IsDefault() => ReferenceEquals(this, DefaultInstance);
		
		/// <summary>
		/// Initializes a new instance of the <see cref="T:zaldaNia.Layout.Graph.LayoutAbortController"/> class.
		/// </summary>
		public LayoutAbortController()
		{
			steadyTimer = new Stopwatch();
			steadyTimer.Start();
		}
		
		/// <summary>
		/// Call this method to signal that the layout should be stopped as soon as possible.
		/// </summary>
		/// <remarks>
		/// Enables the property <see cref="P:zaldaNia.Layout.Graph.LayoutAbortController.StopRequested"/>.
		/// </remarks>
		public void Stop()
		{
			// Turning timing on is needed because Check ignores the stop flag while timing is off.
			enableTiming();
			if (!stopped)
			{
				stopped = true;
			}
		}
		
		/// <summary>
		/// Indicates that the algorithm has been requested to return a valid partial result as soon as possible.
		/// </summary>
		public bool StopRequested
		{
			get
			{
				return stopped;
			}
		}
		
		/// <summary>
		/// Retrieves the time to stop. This may return <c>TimeSpan.MaxValue</c>
		/// if no stop time has been configured or timing is disabled.
		/// </summary>
		/// <returns>
		/// The remaining time span after which the underlying algorithm will stop.
		/// </returns>
		/// <see cref="M:zaldaNia.Layout.Graph.LayoutAbortController.TimeToCancel"/>
		public TimeSpan TimeToStop()
		{
			if (!timing || stopDuration == TimeSpan.MaxValue)
			{
				return TimeSpan.MaxValue;
			}

			// This can turn negative once the deadline has passed. For example, a 5 s duration
			// after 7 s elapsed gives -2 s.
			return stopDuration - steadyTimer.Elapsed;
		}
		
		/// <summary>
		/// This property is used to set a <see cref="T:System.TimeSpan"/> after which
		/// the layout should stop as soon as possible.
		/// </summary>
		/// <remarks>
		/// There is a certain parallelism between this <c>Stop()</c> functionality and the
		/// <see cref="M:zaldaNia.Layout.Graph.LayoutAbortController.Cancel"/> method. In systems with hard real-time constraints, it is advisable to use only
		/// the <c>Cancel()</c> method, since here additional timing control makes only little sense.
		/// </remarks>
		/// <seealso cref="P:zaldaNia.Layout.Graph.LayoutAbortController.StopDuration"/>
		public TimeSpan StopDuration
		{
			get
			{
				if (!timing)
				{
					return TimeSpan.MaxValue;
				}

				return stopDuration;
			}
			set
			{
				// make sure that this object has timing enabled
				enableTiming();
				// Zero is allowed, and it makes the next Check report a stop. Negative durations
				// are rejected.
				if (value.Ticks < 0)
				{
					throw new ArgumentException("Duration should be non-negative: " + value);
				}
				
				stopDuration = value;
				// the first atom collected is the set timeout
				stopAtoms = new List<TimeSpan> { value };
			}
		}
		
		/// <summary>
		/// Call this method to signal that the layout should be aborted immediately. A running algorithm
		/// throws an <see cref="T:zaldaNia.Layout.Graph.AlgorithmAbortedException"/>.
		/// </summary>
		/// <see cref="P:zaldaNia.Layout.Graph.LayoutAbortController.CancelDuration"/>
		public void Cancel()
		{
			enableTiming();
			
			lock (mutex)
			{
				if (!canceled)
				{
					// Cancel always implies stop, so a caller that only tests StopRequested still
					// ends its work.
					canceled = true;
					
					stopped = true;
				}
			}
		}
		
		/// <summary>
		/// Indicates that the algorithm must be aborted as soon as possible. If this property is set
		/// on the instance being queried by a running algorithm, the algorithm will stop immediately
		/// and throw an <see cref="T:zaldaNia.Layout.Graph.AlgorithmAbortedException"/>.
		/// </summary>
		/// <remarks>
		/// In contrast to <see cref="P:zaldaNia.Layout.Graph.LayoutAbortController.StopRequested"/>, the layout result may be invalid.
		/// </remarks>
		public bool CancelRequested
		{
			get
			{
				return canceled;
			}
		}

		/// <summary>
		/// Retrieves the time to cancel. This may return <c>TimeSpan.MaxValue</c>
		/// if no cancel time has been configured or timing is disabled.
		/// </summary>
		/// <returns>
		/// The remaining time span after which the underlying algorithm will be aborted.
		/// </returns>
		/// <see cref="P:zaldaNia.Layout.Graph.LayoutAbortController.CancelDuration"/>
		/// <see cref="M:zaldaNia.Layout.Graph.LayoutAbortController.TimeToStop"/>
		public TimeSpan TimeToCancel()
		{
			if (!timing || cancelDuration == TimeSpan.MaxValue)
			{
				return TimeSpan.MaxValue;
			}

			return cancelDuration - steadyTimer.Elapsed;
		}

		/// <summary>
		/// This property is used to specify a particular <see cref="T:System.TimeSpan"/> after
		/// which the layout calculation is aborted.
		/// </summary>
		public TimeSpan CancelDuration
		{
			get
			{
				if (!timing)
				{
					return TimeSpan.MaxValue;
				}
				
				return cancelDuration;
			}
			set
			{
				// make sure that this object has timing enabled
				enableTiming();
				if (value.Ticks < 0)
				{
					throw new ArgumentException("Duration should be non-negative: " + value);
				}
				
				cancelDuration = value;
			}
		}


		/// <summary>
		/// Checks whether the computation should be stopped. 
		/// </summary>
		/// <returns>
		/// <c>true</c> if a <see cref="M:zaldaNia.Layout.Graph.LayoutAbortController.Stop"/> was requested or the next stop deadline has passed; <c>false</c> otherwise.
		/// </returns>
		/// <remarks>
		/// In addition to <see cref="P:zaldaNia.Layout.Graph.LayoutAbortController.StopRequested"/>, this method also 
		/// checks whether the stop or cancel deadline has passed.
		/// </remarks>
		/// <exception cref="T:zaldaNia.Layout.Graph.AlgorithmAbortedException">
		/// Thrown if <see cref="M:zaldaNia.Layout.Graph.LayoutAbortController.Cancel"/> was requested or the <see cref="P:zaldaNia.Layout.Graph.LayoutAbortController.CancelDuration"/> has passed.
		/// </exception>
		/// <seealso cref="P:zaldaNia.Layout.Graph.LayoutAbortController.StopRequested"/>
		public bool Check()
		{
			if (!timing)
			{
				return false;
			}

			bool needsStop, needsCancel;
			// Both flags are read together under the lock, so a concurrent Cancel is never seen
			// with stop set and cancel not yet set.
			lock (mutex)
			{
				needsStop = stopped;
				needsCancel = canceled;
			}
			if (!needsStop) // check whether additional triggers apply: time(out)
			{
				TimeSpan stopDeadline = nextStopTime();
				TimeSpan cancelDeadline = cancelDuration;

				// The stopwatch is only read when at least one deadline exists.
				if (!(stopDeadline == TimeSpan.MaxValue && cancelDeadline == TimeSpan.MaxValue))
				{
					// emit trigger
					TimeSpan elapsed = steadyTimer.Elapsed;
					// Deadlines are measured from construction or from the last Reset, not from
					// the start of the layout call.
					needsCancel = elapsed > cancelDeadline;
					needsStop = needsCancel || (elapsed > stopDeadline);
				}
				// else: no timing
			}

			if (!needsStop)
			{
				return false;
			}
			if (needsCancel)
			{
				// This call throws, so a cancelled run never returns true.
				throwAbortException();
			}
			return true;
		}
		
		/// <summary>
		/// Checks the abort conditions.
		/// </summary>
		/// <exception cref="T:zaldaNia.Layout.Graph.AlgorithmAbortedException">
		/// Thrown if cancel conditions are met.
		/// </exception>
		internal void checkAbortTime()
		{
			if (!timing)
			{
				return;
			}

			bool needsCancel;
			lock (mutex)
			{
				needsCancel = canceled;
			}
			if (!needsCancel) // check whether additional triggers apply: time(out)
			{
				TimeSpan cancelDeadline = cancelDuration;

				if (cancelDeadline != TimeSpan.MaxValue) // else: no timing
				{
					// emit trigger
					TimeSpan elapsed = steadyTimer.Elapsed;
					needsCancel = elapsed > cancelDeadline;
				}
			}

			if (needsCancel)
			{
				throwAbortException();
			}
		}

		internal bool checkStopped()
		{
			if (!timing)
			{
				return false;
			}

			bool needsStop, needsCancel;
			lock (mutex)
			{
				needsStop = stopped;
				needsCancel = canceled;
			}

			if (!needsStop)
			{
				return false;
			}

			if (needsCancel)
			{
				throwAbortException();
			}

			return true;
		}

		private void throwAbortException()
		{
			TimeIsUp = true;
			throw new AlgorithmAbortedException();
		}
		
		private bool timeIsUp;

		internal bool TimeIsUp { get { return timeIsUp; } private set { timeIsUp = value; } }

		/// <summary>
		/// Resets the internal state of this timer to enable reusing it for another run of an algorithm.
		/// </summary>
		public void Reset()
		{
			if (!timing)
			{
				return;
			}

			lock (mutex)
			{
				// The timer is restarted together with the flags, so that earlier deadlines count
				// from this point.
				steadyTimer.Reset();
				steadyTimer.Start();
				canceled = false;
				stopped = false;
				TimeIsUp = false;
			}
		}
		
		/// <summary>
		/// Signal that another time span should be watched.
		/// </summary>
		/// <remarks>
		/// This method is intended to be used by algorithm implementations which might get
		/// nested within other algorithms.
		/// </remarks>
		internal Action registerStopTime(TimeSpan timeToStop)
		{
			enableTiming();
			TimeSpan limit;
			try
			{
				// Turns the relative limit into an absolute deadline on this timer. If the sum
				// overflows, the deadline becomes unlimited.
				limit = timeToStop.Add(steadyTimer.Elapsed);
			}
			catch (OverflowException)
			{
				limit = TimeSpan.MaxValue;
			}
			// A nested deadline can never outlast an enclosing one. The smaller of the current
			// deadline and the new limit is recorded.
			stopAtoms.Add(nextStopTime() < limit ? nextStopTime() : limit);
			return () => nextStopAtom();
		}

		internal TimeSpan maxElapsedStopTime()
		{
			return W3.CollectionOps.RemoveLast<TimeSpan>(stopAtoms);
		}

		internal TimeSpan timeToStopTime()
		{
			if (!timing)
			{
				return TimeSpan.MaxValue;
			}

			TimeSpan deadline = nextStopTime();
			if (deadline == TimeSpan.MaxValue)
			{
				return TimeSpan.MaxValue;
			}

			return deadline - steadyTimer.Elapsed;
		}

		internal long timeBudgetLeftMillies()
		{
			if (!timing)
			{
				return long.MaxValue;
			}

			TimeSpan timeToStop = timeToStopTime();
			// MaxValue is passed through as long.MaxValue, because it stands for "no deadline".
			// Casting its milliseconds would give a meaningless number.
			return timeToStop == TimeSpan.MaxValue ? long.MaxValue : (long)timeToStop.TotalMilliseconds;
		}

		internal TimeSpan nextStopTime()
		{
			if (!timing)
			{
				return TimeSpan.MaxValue;
			}

			if (!W3.CollectionOps.IsNullOrEmpty<TimeSpan>(stopAtoms))
			{
				return W3.SequenceEnds.Last<TimeSpan>(stopAtoms);
			}

			return TimeSpan.MaxValue;
		}

		private void enableTiming()
		{
			if (!timing)
			{
				// When timing has been off, the timer is restarted so that deadlines count from
				// the moment timing is turned on.
				steadyTimer.Reset();
				steadyTimer.Start();
			}
			timing = true;
		}

		/// <summary>
		/// Action returned by <see cref="registerStopTime"/>.
		/// </summary>
		private void nextStopAtom()
		{
			maxElapsedStopTime();
		}
	}
}
