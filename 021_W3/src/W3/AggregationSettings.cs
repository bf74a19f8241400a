/*
 * Carries the options for one node-aggregation run over a layout graph, together with its time
 * budget. The budget starts when the settings object is created. GetRemainingTime subtracts the
 * time elapsed since then from the maximum duration, and it reports zero once the graph context's
 * abort controller fires. HasTimeLeft is true only while that result is positive. Copy duplicates
 * every option and the budget, so work handed a copy draws on the same clock.
 */
using System;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace W3
{
	internal sealed class AggregationSettings
	{
		private NodeAggregationPolicy aggregationPolicy;

		private int minimumChildCount;

		private int maximumChildCount;

		private NodeTypePolicy nodeTypePolicy;

		private bool ignoreRoots;

		private bool alternativeMode;

		private DateTime startTime;

		private readonly LayoutGraph graph;

		private LayoutAbortController abortController;

		/// <summary>
		/// TimeSpan.MaxValue means no time limit.
		/// </summary>
		private TimeSpan maximumDuration = TimeSpan.MaxValue;

		/// <summary>
		/// The clock starts here, not at the first query. The abort controller is read once from
		/// graph.Context, so graph must not be null.
		/// </summary>
		public AggregationSettings(LayoutGraph graph)
		{
			this.startTime = TimeLimitClock.Start();
			this.abortController = graph.Context.LayoutAbortController;
			this.graph = graph;
		}

		internal LayoutGraph GetGraph()
		{
			return this.graph;
		}

		internal bool HasTimeLeft()
		{
			return GetRemainingTime() > TimeSpan.Zero;
		}

		/// <summary>
		/// Returns zero as soon as the abort controller fires, even without a time limit. Otherwise
		/// returns what is left of the maximum duration, never less than zero.
		/// </summary>
		internal TimeSpan GetRemainingTime()
		{
			if (this.abortController != null && this.abortController.Check())
			{
				return TimeSpan.Zero;
			}
			if (this.maximumDuration == TimeSpan.MaxValue)
			{
				return TimeSpan.MaxValue;
			}
			// Example: a maximum of 2 s with 0.5 s elapsed leaves 1.5 s. With 3 s elapsed the
			// difference is -1 s, and zero is returned instead.
			TimeSpan timeSpan = this.maximumDuration - TimeLimitClock.Elapsed(this.startTime);
			if (!(TimeSpan.Zero > timeSpan))
			{
				return timeSpan;
			}
			return TimeSpan.Zero;
		}

		internal NodeAggregationPolicy GetAggregationPolicy()
		{
			return this.aggregationPolicy;
		}

		internal void SetAggregationPolicy(NodeAggregationPolicy value)
		{
			this.aggregationPolicy = value;
		}

		internal bool GetAlternativeMode()
		{
			return this.alternativeMode;
		}

		internal void SetAlternativeMode(bool value)
		{
			this.alternativeMode = value;
		}

		internal int GetMinimumChildCount()
		{
			return this.minimumChildCount;
		}

		internal void SetMinimumChildCount(int value)
		{
			this.minimumChildCount = value;
		}

		internal int GetMaximumChildCount()
		{
			return this.maximumChildCount;
		}

		internal void SetMaximumChildCount(int value)
		{
			this.maximumChildCount = value;
		}

		internal NodeTypePolicy GetNodeTypePolicy()
		{
			return this.nodeTypePolicy;
		}

		internal void SetNodeTypePolicy(NodeTypePolicy value)
		{
			this.nodeTypePolicy = value;
		}

		internal bool GetIgnoreRoots()
		{
			return this.ignoreRoots;
		}

		internal void SetIgnoreRoots(bool value)
		{
			this.ignoreRoots = value;
		}

		internal TimeSpan GetMaximumDuration()
		{
			return this.maximumDuration;
		}

		internal void SetMaximumDuration(TimeSpan value)
		{
			this.maximumDuration = value;
		}

		/// <summary>
		/// The start time is copied too, so a copy shares the original's time budget and does not
		/// restart it.
		/// </summary>
		internal AggregationSettings Copy()
		{
			// The constructor runs first and starts a fresh clock. The object initializer then
			// overwrites startTime and abortController with this instance's values.
			return new AggregationSettings(this.graph)
			{
				startTime = this.startTime,
				maximumDuration = this.maximumDuration,
				abortController = this.abortController,
				aggregationPolicy = this.aggregationPolicy,
				minimumChildCount = this.minimumChildCount,
				maximumChildCount = this.maximumChildCount,
				nodeTypePolicy = this.nodeTypePolicy,
				ignoreRoots = this.ignoreRoots,
				alternativeMode = this.alternativeMode
			};
		}
	}
}
