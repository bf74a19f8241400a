using System;
using System.Threading;
using System.Threading.Tasks;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Organic {
	/// <summary>
	/// Provides incremental layout for graph editing scenarios that allows to add new constraints
	/// like the preferred new edge length or a desired new node position at runtime.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Use the <see cref="M:zaldaNia.Layout.Organic.InteractiveOrganicLayout.StartLayout(zaldaNia.Layout.Graph.LayoutGraph)"/> method to start the layout calculation in a
	/// background thread and return immediately, or
	/// <see cref="M:zaldaNia.Layout.Organic.InteractiveOrganicLayout.StartLayoutSingleThreaded(zaldaNia.Layout.Graph.LayoutGraph)"/> to obtain an
	/// <see cref="T:zaldaNia.Layout.Organic.InteractiveOrganicLayout.ISingleThreadContext"/> instance.
	/// </para>
	/// <para>
	/// Use the <seealso cref="T:zaldaNia.Layout.Organic.InteractiveOrganicNodeHandle"/> instances for changing node-specific information,
	/// for example the position, stress or inertia of a node.
	/// </para>
	/// <para>
	/// Use the <seealso cref="T:zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle"/> data instances for changing edge-specific information
	/// at runtime, for example the preferred length of an edge.
	/// </para>
	/// </remarks>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Public API")]
	public sealed class InteractiveOrganicLayout : ILayoutAlgorithm {
		private readonly W3.UgUq organicLayout;
		private readonly OBNOTO.TimeSpanStopCriterion timeSpanStopCriterion;
		private double compactnessFactor;
		private readonly W3.QualityConfigurator multiscaleStopCriterion;
		private ShapeConstraint shapeConstraint = Organic.ShapeConstraint.None;
		private LayoutGraph layoutGraph;

		/// <summary>
		/// Initializes a new <see cref="InteractiveOrganicLayout"/> instance.
		/// </summary>
		public InteractiveOrganicLayout() {
			// Builds the stop criteria before setting CompactnessFactor, because its setter writes
			// into multiscaleStopCriterion.
			organicLayout = new W3.UgUq(false);
			timeSpanStopCriterion = new OBNOTO.TimeSpanStopCriterion();
			organicLayout.mgv8(timeSpanStopCriterion);

			multiscaleStopCriterion = new W3.QualityConfigurator();
			// Sets the default through the property so the threshold tuning below is applied, not
			// just the field.
			CompactnessFactor = 0.4;
			organicLayout.QgTL(multiscaleStopCriterion);

			// Turns off every option in Stages, leaving only the settings made by this class and its
			// callers.
			organicLayout.Stages.DisableAll();
		}

		/// <summary>
		/// Returns or sets the compactness of the computed layout.
		/// The compactness is a value between 0 and 1, where high values will lead to very
		/// compact, but often overlapping placements and low values will favor the minimum
		/// node distance.
		/// </summary>
		public double CompactnessFactor {
			get => compactnessFactor;
			set {
				if (value < 0 || value > 1) {
					throw new ArgumentException("Compactness must lie within [0,1]");
				}
				compactnessFactor = value;
				multiscaleStopCriterion.SetQuality(value);
				// Values in [0.4, 0.5) always reset three criterion settings; values of 0.5 and
				// above only set mgw8 to 0.05 when Rgwx() is 0; below 0.4 only bgwi is applied.
				if (value >= 0.4) {
					if (value < 0.5) {
						multiscaleStopCriterion.SetEffortValue(0.05);
						multiscaleStopCriterion.SetFirstCount(1);
						multiscaleStopCriterion.SetSecondCount(2);
					} else if (multiscaleStopCriterion.GetEffortValue() == 0) {
						multiscaleStopCriterion.SetEffortValue(0.05);
					}
				}
			}
		}

		/// <summary>
		/// Uses the organic layout method synchronously.
		/// </summary>
		/// <remarks>
		/// This method returns when the layout calculation has finished.
		/// </remarks>
		public void ApplyLayout(LayoutGraph graph) {
			// PreProcess records the graph and installs the shape constraint; PostProcess undoes
			// both. Keep this order so the constraint wraps the whole run.
			PreProcess(graph);
			organicLayout.ApplyLayout(graph);
			PostProcess(graph); 
		}

		private void PreProcess(LayoutGraph graph) {
			this.layoutGraph = graph;
			shapeConstraint.WNiG(organicLayout);
			shapeConstraint.PreProcess(organicLayout, graph);
		}

		private void PostProcess(LayoutGraph graph) {
			shapeConstraint.PostProcess(organicLayout, graph);
			this.layoutGraph = null;
		}

		/// <summary>
		/// Uses the organic layout method asynchronously.
		/// </summary>
		/// <remarks>
		/// This starts a new background thread that runs
		/// <see cref="M:zaldaNia.Layout.Organic.InteractiveOrganicLayout.ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph)"/> on the given graph.
		/// </remarks>
		/// <returns>
		/// the newly created thread.  The caller may use this instance
		/// to join this thread or wait for its termination by other means.
		/// </returns>
		[NotNull]
		public Thread StartLayout([NotNull] LayoutGraph graph) {
			// Called on the caller's thread before the worker starts, so the flag is already set
			// when ApplyLayout begins.
			organicLayout.rgnR(true);
			// A background thread does not keep the process alive, so an unfinished layout never
			// blocks shutdown.
			var thread = new Thread(() => ApplyLayout(graph)) {
				IsBackground = true
			};
			thread.Start();
			return thread;
		}

		/// <summary>
		/// Initializes the organic layout algorithm.
		/// </summary>
		/// <remarks>
		/// The returned <see cref="T:zaldaNia.Layout.Organic.InteractiveOrganicLayout.ISingleThreadContext"/> instance may be used to induce a break or
		/// termination of the current algorithm execution.
		/// </remarks>
		/// <param name="graph">the graph to apply the layout to.</param>
		[NotNull]
		public ISingleThreadContext StartLayoutSingleThreaded([NotNull] LayoutGraph graph) {
			// Finishes any earlier single-threaded session before starting a new one. layoutGraph
			// is null on the first call or after a synchronous run, and
			// shapeConstraint.PostProcess then receives null.
			PostProcess(layoutGraph);
			PreProcess(graph);
			// No PostProcess runs here; it is deferred to the next StartLayoutSingleThreaded call,
			// so the shape constraint stays installed while the caller steps the layout.
			return organicLayout.Jgn5(graph);
		}

		/// <summary>
		/// This method can wake up the InteractiveOrganicLayout in case it has stopped after having
		/// fulfilled its abort criteria.
		/// </summary>
		public void WakeUp() {
			organicLayout.AgU0();
		}

		/// <summary>
		/// Returns the time of the last wake up of the organic layouter.
		/// </summary>
		/// <remarks>
		/// <see cref="P:zaldaNia.Layout.Organic.InteractiveOrganicLayout.StopDuration"/>
		/// </remarks>
		public DateTime LastWakeupTime => organicLayout.ygnY();

		/// <summary>
		/// Returns if the organic layouter was stopped.
		/// </summary>
		public bool Stopped => organicLayout.zgnm();

		/// <summary>
		/// Returns if the organic layouter is currently sleeping.
		/// </summary>
		/// <remarks>
		/// This is only useful in respect of the asynchronous <see cref="M:zaldaNia.Layout.Organic.InteractiveOrganicLayout.StartLayout(zaldaNia.Layout.Graph.LayoutGraph)"/> method.
		/// </remarks>
		public bool Sleeping => organicLayout.SgnE();

		/// <summary>
		/// Returns if the organic layouter is currently running.
		/// </summary>
		/// <remarks>
		/// This is only useful in respect of the asynchronous <see cref="M:zaldaNia.Layout.Organic.InteractiveOrganicLayout.StartLayout(zaldaNia.Layout.Graph.LayoutGraph)"/> method.
		/// </remarks>
		public bool Running => organicLayout.Kgv1();

		/// <summary>
		/// Returns or sets the ratio between the primary and secondary threads.
		/// The value must lie within ]0,1].
		/// </summary>
		public double WorkingRatio {
			get => organicLayout.rgny();
			set {
				// Zero is rejected as well as values above 1, even though the message only
				// mentions the upper bound.
				if (value <= 0.0 || value > 1.0) {
					throw new ArgumentException("Working ratio may not be greater than 1.");
				}
				organicLayout.vgnN(value);
			}
		}
		
		/// <summary>
		/// Returns or sets the default preferred length for an edge, which is being used when there
		/// are no other hints available.
		/// </summary>
		public double DefaultPreferredEdgeLength {
			get => organicLayout.LengthParameter;
			set {
				// Zero is allowed; only negative lengths are rejected.
				if (value < 0) {
					throw new ArgumentException("Negative preferred edge length: " + value);
				}
				organicLayout.AgvX(value);
			}
		}

		/// <summary>
		/// Returns or sets the minimum desired distance between two nodes.
		/// </summary>
		public double PreferredNodeDistance {
			get => organicLayout.vgvy();
			set {
				if (value < 0) {
					throw new ArgumentException("Negative preferred node distance: " + value);
				}
				organicLayout.UgvN(value);
			}
		}

		/// <summary>
		/// Returns or sets the maximum amount of time the organic layout should spend
		/// until returning from the computations.
		/// </summary>
		/// <remarks>
		/// The time must be greater than or equal to zero.
		/// </remarks>
		public TimeSpan StopDuration {
			get => timeSpanStopCriterion.ogns();
			set {
				// TimeSpan.Zero is allowed; only negative durations are rejected.
				if (value.Ticks < 0L) {
					throw new ArgumentException("Duration may not be negative.");
				}
				timeSpanStopCriterion.Kgn6(value);
			}
		}

		/// <summary>
		/// Returns or sets the quality versus speed ratio used to determine the stop duration.
		/// A higher value causes more calculation time to be used.
		/// </summary>
		public double QualityTimeRatio {
			get => timeSpanStopCriterion.ngjF();
			set {
				if (value < 0 || value > 1) {
					throw new ArgumentException("Ratio must lie within [0,1]");
				}
				timeSpanStopCriterion.Ygjf(value);
			}
		}

		/// <summary>
		/// Returns or sets the shape constraint to be used during the layout.
		/// </summary>
		/// <seealso cref="P:zaldaNia.Layout.Organic.InteractiveOrganicLayout.NodeHandleDataKey"/>
		[NotNull]
		public ShapeConstraint ShapeConstraint {
			get => shapeConstraint;
			set { 
				// Null is rejected because PreProcess and PostProcess call into the shape
				// constraint unconditionally. Use ShapeConstraint.None to switch it off.
				if (value == null) {
					throw new ArgumentException("Shape constraint must not be null!");
				}
				shapeConstraint = value;
			}
		}

		/// <summary>
		/// Stops the layout and waits for the layout thread to finish its current task.
		/// </summary>
		public void StopAndWait() {
			organicLayout.GgUz();
		}

		/// <summary>
		/// Indicates to the running layouter thread to finish its current layout cycle asap.
		/// </summary>
		/// <returns>
		/// The task returns when the current layout cycle has finished.
		/// </returns>
		[NotNull]
		public Task Stop() {
			return organicLayout.EgU4();
		}

		/// <summary>
		/// Cancels the layout and waits for the layout thread to terminate.
		/// </summary>
		public void CancelAndWait() {
			organicLayout.Ngnd();
		}

		/// <summary>
		/// Indicates to the layouter thread to stop all processing.
		/// </summary>
		/// <returns>
		/// The task returns as soon as the layout has been cancelled.
		/// </returns>
		[NotNull]
		public Task Cancel() {
			return organicLayout.agnW();
		}

		/// <summary>
		/// Key to look up data structures holding instances of <see cref="T:zaldaNia.Layout.Organic.InteractiveOrganicNodeHandle"/>.
		/// </summary>
		[NotNull] public static readonly NodeDataKey<InteractiveOrganicNodeHandle> NodeHandleDataKey = W3.bXdP.IXgl;

		/// <summary>
		/// Key to look up data structures holding instances of <see cref="T:zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle"/>.
		/// </summary>
		[NotNull] public static readonly EdgeDataKey<InteractiveOrganicEdgeHandle> EdgeHandleDataKey = W3.bXdP.OXg1;

		/// <summary>
		/// Provides a control over a <see cref="T:zaldaNia.Layout.Organic.InteractiveOrganicLayout"/> instance that works in a single thread.
		/// </summary>
		/// <remarks>
		/// Instances of this class are
		/// returned by calls to the 
		/// <see cref="M:zaldaNia.Layout.Organic.InteractiveOrganicLayout.StartLayoutSingleThreaded(zaldaNia.Layout.Graph.LayoutGraph)"/>
		/// method.
		/// </remarks>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "UnusedMemberInSuper.Global")]
		public interface ISingleThreadContext {
			/// <summary>
			/// Wakes up a sleeping layouter for a particular time to improve aesthetics.
			/// </summary>
			/// <param name="duration">time to execute the layout</param>
			void ContinueLayout(TimeSpan duration);

			/// <summary>
			/// Stops the layout process.
			/// </summary>
			void StopLayout();
		}
	}
}
