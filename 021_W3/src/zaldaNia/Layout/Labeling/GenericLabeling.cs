using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using W3;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Node = zaldaNia.Layout.Graph.Node;

namespace zaldaNia.Layout.Labeling
{
	/// <summary>
	/// A layout stage that places node and edge labels by selecting one of the candidate
	/// placements of each label.
	/// </summary>
	public class GenericLabeling : LayoutStageBase
	{
		/// <summary>
		/// All tuning properties of this stage are stored on this one solver, so its settings
		/// persist between layout runs of the same instance.
		/// </summary>
		internal readonly AnnealingLabelingSolver solver = new AnnealingLabelingSolver();

		/// <summary>
		/// Creates a default instance of this class.
		/// </summary>
		public GenericLabeling() : base(null)
		{
		}

		/// <summary>
		/// Indicates whether labels are to be places by the underlying layout algorithm automatically
		/// per default.
		/// </summary>
		/// <remarks>This value being used as per default value for the flag of the <see cref="LayoutKeys.PlaceNodeLabelsDataKey"/> and
		/// <see cref="LayoutKeys.PlaceEdgeLabelsDataKey"/>, respectively, if no such data is
		/// registered at the LayoutGraph and the corresponding labels are part of the
		/// scope (c.f.
		/// <see cref="Scope"/>).</remarks>
		public bool FillEmptyScope { get; set; } = true;


		/// <summary>
		/// Modifies the weights of the candidates for the given labels.
		/// </summary>
		/// <param name="graph">the graph to layout</param>
		/// <param name="nodeLabelToCandidates">provides mapping of the given node labels to
		/// the corresponding label candidates. Do not call clear or remove on the Collections
		/// returned by this mapper.</param>
		/// <param name="edgeLabelToCandidates">provides mapping of the given edge labels to
		/// the corresponding label candidates. Do not call clear or remove on the Collections
		/// returned by this mapper.</param>
		protected internal virtual void ModifyWeights([NotNull] LayoutGraph graph,
			[NotNull] IMapper<NodeLabel, IEnumerable<LabelCandidate>> nodeLabelToCandidates,
			[NotNull] IMapper<EdgeLabel, IEnumerable<LabelCandidate>> edgeLabelToCandidates)
		{
			
		}

		/// <summary>
		/// Modifies the candidates for the given labels.
		/// </summary>
		/// <param name="graph">the graph to layout</param>
		/// <param name="nodeLabelToCandidates">provides mapping of the given node labels to
		/// the corresponding label candidates. Do not call clear or remove on the Collections
		/// returned by this mapper.</param>
		/// <param name="edgeLabelToCandidates">provides mapping of the given edge labels to
		/// the corresponding label candidates. Do not call clear or remove on the Collections
		/// returned by this mapper.</param>
		protected internal virtual void ModifyCandidates([NotNull] LayoutGraph graph,
			[NotNull] IMapper<NodeLabel, IEnumerable<LabelCandidate>> nodeLabelToCandidates,
			[NotNull] IMapper<EdgeLabel, IEnumerable<LabelCandidate>> edgeLabelToCandidates)
		{
			
		}

		/// <summary>
		/// Configures a special cost value for an overlap between two certain label candidates.
		/// </summary>
		/// <remarks>
		/// If two candidates overlap, the labeling cost for that candidate configurations is increased
		/// by the given cost value.
		/// </remarks>
		/// <param name="candidate1">the first candidate</param>
		/// <param name="candidate2">the scond candidate</param>
		/// <param name="value">the additional overlap cost</param>
		public void SetOverlapCost([NotNull] LabelCandidate candidate1, [NotNull] LabelCandidate candidate2,
			double value)
		{
			// Delegates to the solver; the value is added to the cost of a configuration whenever
			// these two candidates are chosen together and overlap.
			solver.ig6g(candidate1, candidate2, value);
		}

		/// <returns>the overlap cost for the two given candidates.</returns>
		/// <seealso cref="SetOverlapCost(zaldaNia.Layout.Labeling.LabelCandidate,zaldaNia.Layout.Labeling.LabelCandidate,double)"/> 
		public double GetOverlapCost([NotNull] LabelCandidate candidate1, [NotNull] LabelCandidate candidate2)
		{
			// Reads back whatever the solver holds for this pair; pairs never configured return
			// the solver's own default.
			return solver.Cg67(candidate1, candidate2);
		}

		/// <summary>
		/// Gets or sets whether the algorithm runs deterministically.
		/// </summary>
		/// <remarks>
		/// The default value is <see langword="true"/>.
		/// </remarks>
		public bool Deterministic {
			// Defaults to true, which makes the solver seed its random generator with a fixed
			// value so repeated runs give the same placement.
			get { return solver.IsDeterministic(); }
			set { solver.SetDeterministic(value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="LabelingCosts"/> instance that assigns costs associated with
		/// insufficiently placed edge labels in combination with a specific <see cref="LabelCandidate"/>.
		/// </summary>
		/// <remarks>
		/// In case a specific edge labeling cost implementation for a concrete edge label is
		/// required it can be specified by <see cref="GenericLabelingData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/>.
		/// </remarks>
		[NotNull]
		public LabelingCosts DefaultEdgeLabelingCosts {
			get {
				return solver.ugId();
			}
			set {
				// Rejected here so the solver never receives a null cost model; this throws
				// ArgumentException, not ArgumentNullException.
				if (value == null) {
					throw new ArgumentException("Default edge labeling costs must not be null.");
				}
				solver.dgIW(value);
			}
		}

		/// <summary>
		/// Gets or sets a <see cref="LabelingCosts"/> instance that calculate costs associated with
		/// insufficiently placed node labels in combination with a specific <see cref="LabelCandidate"/>.
		/// </summary>
		/// <remarks>
		/// In case a specific node labeling cost implementation for a concrete node label is
		/// required it can be specified by <see cref="GenericLabelingData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/>.
		/// </remarks>
		[NotNull]
		public LabelingCosts DefaultNodeLabelingCosts {
			get {
				return solver.AgIg();
			}
			set {
				// Same null guard as for the edge costs, keeping the solver's default node cost
				// model non-null.
				if (value == null) {
					throw new ArgumentException("Default node labeling costs must not be null.");
				}
				solver.agI7(value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating how long the label layout will run. Allows setting a <see cref="TimeSpan"/> value or
		/// <see cref="TimeSpan.MaxValue"/> to set no limit for the running-time.
		/// </summary>
		/// <remarks>By default no limit for the running-time will be performed.</remarks>
		public TimeSpan StopDuration {
			get {
				return solver.GetStopDuration();
			}
			set{
				// Zero is allowed and switches the solver to the greedy selection;
				// TimeSpan.MaxValue means no time limit.
				if (value.Ticks < 0) {
					throw new ArgumentException("Duration may not be negative: " + value);
				}
				solver.SetStopDuration(value);
			}
		}

		/// <summary>
		/// Gets or sets whether the labeling algorithm should automatically take
		/// care of moving node labels of internal nodes.
		/// </summary>
		/// <remarks>
		/// Internal nodes are nodes that represent graphs themselves, such as group or folder nodes.
		/// </remarks>
		public bool MoveInternalNodeLabels {
			get { return solver.GgI5(); }
			set { solver.jgIy(value); }
		}

		/// <summary>
		/// Gets or sets whether label overlaps should be reduced.
		/// </summary>
		/// <remarks>
		/// If called with <see langword="true"/> then the overlapping of labels with each other
		/// or other graph elements is kept as small as possible.
		/// Calling this method with <see langword="false"/> makes the labeling algorithm ignore overlaps.
		/// </remarks>
		public bool ReduceLabelOverlaps {
			get {
				return solver.ugIm();
			}
			set {
				solver.EgIA(value);
			}
		}

		/// <summary>
		/// Gets or sets the quality-time ratio of this algorithm.
		/// </summary>
		/// <remarks>
		/// The value must lie in the interval [0,1].
		/// </remarks>
		/// <seealso cref="GenericLabeling.StopDuration"/>
		public double QualityTimeRatio {
			get {
				return solver.VgIY();
			}
			set {
				// Both ends are inclusive, so 0 and 1 are accepted and anything outside throws
				// before the solver is touched.
				if (value < 0 || value > 1) {
					throw new ArgumentException(
						string.Format("The quality time ratio must lie in the interval [0,1]. Given value {0}.",
							value));
				}
				solver.pgI1(value);
			}
		}
		
		/// <summary>
		/// Indicates whether or not to consider node labels for placement or edge labels, or both.
		/// </summary>
		/// <remarks>
		/// If value is <see cref="LabelingScope.All"/> both node and edge labels are by layouted
		/// by this labeling.
		/// <seealso cref="LabelingScope.NodeLabels">Nodes are layouted considered</seealso>
		/// <seealso cref="LabelingScope.EdgeLabels">Edges are layouted considered</seealso>
		/// <seealso cref="LabelingScope.All">Both nodes and edges are layouted considered</seealso>
		/// </remarks>
		
		public LabelingScope Scope {
			get {
				// Both flags set means All; otherwise the second flag alone decides, so if both
				// were false this reports EdgeLabels.
				if (solver.wgIu() && solver.zgIM()) {
					return LabelingScope.All;
				} else {
					if (!solver.zgIM()) {
						return LabelingScope.NodeLabels;
					} else {
						return LabelingScope.EdgeLabels;
					}
				}
			}
			set {
				// The first solver flag is true for All and EdgeLabels, the second for All and
				// NodeLabels; any undefined enum value throws.
				switch (value) {
					case LabelingScope.All:
						solver.GgIx(true);
						solver.BgIR(true);
						break;
					case LabelingScope.EdgeLabels:
						solver.GgIx(true);
						solver.BgIR(false);
						break;
					case LabelingScope.NodeLabels:
						solver.GgIx(false);
						solver.BgIR(true);
						break;
					default:
						throw new ArgumentOutOfRangeException("value", value, null);
				}
			}
		}

		
		internal bool GetSolverFlag() {
			return solver.qgIJ();
		}
		
		internal void SetSolverFlag(bool value) {
			solver.TgIv(value);
		}

		/// <summary>
		/// Layout the labels of graph using candidate labels and
		/// a GenericLabeler.
		/// </summary>
		/// <param name="graph">the graph to layout.</param>
		protected override void ApplyLayoutImpl(LayoutGraph graph)
		{
			// Runs before the scope is resolved, so this step always executes even when no label
			// ends up being placed.
			ApplyCoreLayout(graph);

			// setup scope
			IMapper<NodeLabel, bool> shouldPlaceNodeLabels = graph.Context.GetItemData<bool>(LayoutKeys.PlaceNodeLabelsDataKey);
			IMapper<EdgeLabel, bool> shouldPlaceEdgeLabels = graph.Context.GetItemData<bool>(LayoutKeys.PlaceEdgeLabelsDataKey);
			// Without registered data the constant FillEmptyScope stands in, but only for label
			// kinds in scope; an out-of-scope kind keeps a null mapper.
			if (shouldPlaceNodeLabels == null && this.Scope != LabelingScope.EdgeLabels) {
				shouldPlaceNodeLabels = Mappers.FromConstant<NodeLabel, bool>(FillEmptyScope);
			}
			if (shouldPlaceEdgeLabels == null && this.Scope != LabelingScope.NodeLabels) {
				shouldPlaceEdgeLabels = Mappers.FromConstant<EdgeLabel, bool>(FillEmptyScope);
			}
			// Returning early skips the solver entirely when no label is marked for placement,
			// leaving all labels untouched.
			if (!AreLabelsToLayout(graph, shouldPlaceNodeLabels, shouldPlaceEdgeLabels)) {
				return;
			}

			// The solver calls back into this stage, so the back-reference must be set before the
			// solve starts.
			solver.Hg6S = this;
			solver.Wg0n(graph, shouldPlaceNodeLabels, shouldPlaceEdgeLabels);
		}

		/// <summary>
		/// Returns whether or not there are any labels to place
		/// </summary>
		/// <param name="graph"></param>
		/// <param name="nodeLabelsMapper"></param>
		/// <param name="edgeLabelsMapper"></param>
		/// <returns>true, if there are any labels to place</returns>
		private bool AreLabelsToLayout(LayoutGraph graph, IMapper<NodeLabel, bool> nodeLabelsMapper, IMapper<EdgeLabel, bool> edgeLabelsMapper) {
			// Each loop runs only for a kind in scope, which is exactly when its mapper was made
			// non-null above, so indexing cannot hit a null mapper.
			if (Scope != LabelingScope.EdgeLabels) {
				foreach (NodeLabel label in graph.NodeLabels) {
					if (nodeLabelsMapper[label]) {
						return true;
					}
				}
			}

			if (Scope != LabelingScope.NodeLabels) {
				foreach (EdgeLabel label in graph.EdgeLabels) {
					if (edgeLabelsMapper[label]) {
						return true;
					}
				}
			}

			// Also reached when the graph has no labels at all.
			return false;
		}
		/// <summary>
		/// Instances of this delegate are used to modify the candidates of an edge label.
		/// Use <see cref="EdgeLabelCandidateProcessorDataKey"/> to register such instances.
		/// </summary>
		/// <param name="candidates">the candidates for the label that may be modified.</param>
		/// <param name="label">the label</param>
		public delegate void EdgeLabelCandidateProcessor([NotNull] IEnumerable<LabelCandidate> candidates,
			[NotNull] EdgeLabel label);

		/// <summary>
		/// Instances of this delegate are used to modify the candidates of a node label.
		/// Use <see cref="NodeLabelCandidateProcessorDataKey"/> to register such instances.
		/// </summary>
		/// <param name="candidates">the candidates for the label that may be modified.</param>
		/// <param name="label">the label</param>
		public delegate void NodeLabelCandidateProcessor([NotNull] IEnumerable<LabelCandidate> candidates,
			[NotNull] NodeLabel label);


		/// <summary>
		/// Data key used to register an <see cref="EdgeLabelCandidateProcessor"/>.
		/// </summary>
		[NotNull]
		public static readonly EdgeLabelDataKey<EdgeLabelCandidateProcessor> EdgeLabelCandidateProcessorDataKey =
			W3.LayoutDataKeys.LabelingEdgeLabelCandidateProcessorDataKey;

		/// <summary>
		/// Data key used to register an <see cref="NodeLabelCandidateProcessor"/>.
		/// </summary>
		[NotNull]
		public static readonly NodeLabelDataKey<NodeLabelCandidateProcessor> NodeLabelCandidateProcessorDataKey =
			W3.LayoutDataKeys.LabelingNodeLabelCandidateProcessorDataKey;

		/// <summary>
		/// Data key to register individual costs for an edge label, i.e. for an <see cref="EdgeLabel"/>.
		/// </summary>
		[NotNull]
		public static readonly EdgeLabelDataKey<LabelingCosts> EdgeLabelingCostsDataKey = bXdP.uX2t;

		/// <summary>
		/// Data key to register individual costs for an node label, i.e. for an <see cref="NodeLabel"/>.
		/// </summary>
		[NotNull]
		public static readonly NodeLabelDataKey<LabelingCosts> NodeLabelingCostsDataKey = bXdP.TX2V;

		/// <summary>
		/// Data key to register individual candidates for an node label, i.e. for an <see cref="NodeLabel"/>.
		/// </summary>
		[NotNull]
		public static readonly NodeLabelDataKey<NodeLabelCandidates> NodeLabelCandidatesDataKey = bXdP.tX2h;

		/// <summary>
		/// Data key to register individual candidates for an edge label, i.e. for an <see cref="EdgeLabel"/>.
		/// </summary>
		[NotNull]
		public static readonly EdgeLabelDataKey<EdgeLabelCandidates> EdgeLabelCandidatesDataKey = bXdP.EX2c;

		/// <summary>
		/// Data key to retrieve the result candidate for an node label, i.e. for an <see cref="NodeLabel"/>.
		/// </summary>
		[NotNull]
		public static readonly NodeLabelDataKey<LabelCandidate> NodeLabelCandidateResultDataKey = bXdP.uX2k;

		/// <summary>
		/// Data key to retrieve the result candidate for an edge label, i.e. for an <see cref="EdgeLabel"/>.
		/// </summary>
		[NotNull]
		public static readonly EdgeLabelDataKey<LabelCandidate> EdgeLabelCandidateResultDataKey = bXdP.kX29;
	}
}
