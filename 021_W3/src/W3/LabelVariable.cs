/*
 * Models a node or edge label as one variable in a labeling optimization, holding its candidate
 * placements, an id, a solved flag and its cost weights. SetCandidates stores the list and
 * registers this variable as owner of each candidate. SelectCandidate copies a candidate's layout
 * onto the label, and SelectOriginalPlacement applies the first candidate or, when there are none,
 * a layout from a shared static fallback placer at the label's current size. Costs attached to the
 * label take precedence over those passed in, and the weight profile built from them is cached on
 * first request unless one was set earlier.
 */
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3
{
    class NodeLabelVariable : LabelVariable
    {
        internal NodeLabel Label;

        public NodeLabelVariable(int id, NodeLabel label, LabelingCosts costs)
            : base(id, costs)
        {
            // Tags this variable as a node label; edge variables store 1.
            m_generalLabelType = 0;
            Label = label;
        }

        public zaldaNia.Layout.Graph.Node Node {
            get { return Label.Owner; }
        }

        public override void SelectOriginalPlacement() {
            // SetCandidates must have run first, because the candidate list is unset until then
            // and reading Count would fail.
            if (GetCandidates().Count == 0) {
                this.Label.Layout = FallbackStrategy.GetLayout(Label.Owner, (ISize)Label.Layout.GetSize());
            } else {
                // Candidates are taken in list order, so the first one stands for the original
                // placement.
                this.SelectCandidate(Enumerable.First<LabelCandidate>(GetCandidates()));
            }
        }

        private static NodeLabelFallbackPlacer FallbackStrategy {
            get { return FALLBACK_STRATEGY; }
        }

        public override void SelectCandidate(LabelCandidate candidate) {
            this.Label.Layout = candidate.Layout;
        }

        public override string ToString()
        {
            return Label.ToString();
        }

        internal override LabelingCosts GetCosts()
        {
            // Costs attached to the label under the node key override the ones given to the
            // constructor.
            return Label.GetData<zaldaNia.Layout.Labeling.LabelingCosts>(GenericLabeling.NodeLabelingCostsDataKey) ?? labelingCosts;
        }

        /// <summary>
        /// One placer instance is shared by all node label variables.
        /// </summary>
        private static readonly NodeLabelFallbackPlacer FALLBACK_STRATEGY = new NodeLabelFallbackPlacer();

    }

    abstract class LabelVariable
    {
        /// <summary>
        /// Stays null until SetCandidates assigns it.
        /// </summary>
        protected YList<LabelCandidate> Candidates;

        protected int m_generalLabelType;
        protected readonly LabelingCosts labelingCosts;
        private readonly int m_id;
        private bool m_isSolved;

        public abstract void SelectOriginalPlacement();

        public abstract void SelectCandidate(LabelCandidate candidate);

        internal abstract LabelingCosts GetCosts();

        /// <summary>
        /// Starts as an index created from null and keeps it until
        /// SetHasExplicitlyConnectedPartnerIndex replaces it.
        /// </summary>
        private AllocationIndex ExplicitlyConnectedIndex = AllocationIndex.Create(null);

        protected LabelVariable(int id, LabelingCosts labelingCosts)
        {
            this.m_id = id;
            setSolved(false);
            this.labelingCosts = labelingCosts;
        }

        public int getId()
        {
            return m_id;
        }

        public YList<LabelCandidate> GetCandidates()
        {
            return Candidates;
        }

        public bool IsSolved()
        {
            return m_isSolved;
        }

        public void setSolved(bool solved)
        {
            this.m_isSolved = solved;
        }

        internal void SetCandidates(YList<LabelCandidate> candidates)
        {
            this.Candidates = candidates;
            // Each candidate is pointed back at this variable, so a candidate can reach its label
            // when chosen.
            foreach (LabelCandidate candidate in GetCandidates())
            {
                candidate.SetOwner(this);
            }
        }

        internal AllocationIndex GetHasExplicitlyConnectedPartnerIndex()
        {
            return ExplicitlyConnectedIndex;
        }

        internal void SetHasExplicitlyConnectedPartnerIndex(AllocationIndex hasExplicitlyConnectedPartnerIndex)
        {
            this.ExplicitlyConnectedIndex = hasExplicitlyConnectedPartnerIndex;
        }

        /// <summary>
        /// Cache for HgZI; stays null until HgZI builds it or MgZZ assigns it.
        /// </summary>
        private zaldaNia.Layout.Internal.LabelingCostProfile costProfile;

        /// <summary>The weights a candidate's profit is scored with; until they are set, those of
        /// the variable's costs.</summary>
        internal zaldaNia.Layout.Internal.LabelingCostProfile HgZI()
        {
            // GetCosts is consulted only when no profile is cached yet; after that, the cached
            // profile is returned.
            return costProfile ??= zaldaNia.Layout.Internal.LabelingCostProfile.Create(GetCosts());
        }

        internal void MgZZ(zaldaNia.Layout.Internal.LabelingCostProfile profile)
        {
            // Assigning null makes the next HgZI call rebuild the profile from GetCosts.
            costProfile = profile;
        }
    }

    class EdgeLabelVariable : LabelVariable
    {

        internal readonly EdgeLabel label;

        public EdgeLabelVariable(int id, EdgeLabel label, LabelingCosts costs) : base(id, costs)
        {
            // Tags this variable as an edge label; node variables store 0.
            m_generalLabelType = 1;
            this.label = label;
        }

        public zaldaNia.Layout.Graph.Edge Edge {
            get { return label.Owner; }
        }

        public EdgeLabelPreferredPlacement PreferredPlacement {
            get { return label.PreferredPlacement; }
        }

        public override void SelectOriginalPlacement() {
            if (GetCandidates().Count == 0) {
                this.label.Layout = FallbackStrategy.GetLayout(label.Owner, (ISize)label.Layout.GetSize());
            } else {
                // Same rule as for node labels: the first candidate in the list, or the fallback
                // placer when the list is empty.
                this.SelectCandidate(GetCandidates().First);
            }
        }

        private static EdgeLabelFallbackPlacer FallbackStrategy {
            get { return FALLBACK_STRATEGY; }
        }

        public override void SelectCandidate(LabelCandidate candidate) {
            this.label.Layout = candidate.Layout;
        }

        public override string ToString()
        {
            return label.ToString();
        }

        internal override LabelingCosts GetCosts()
        {
            // Costs attached to the label under the edge key override the ones given to the
            // constructor.
            return label.GetData<LabelingCosts>(GenericLabeling.EdgeLabelingCostsDataKey) ?? labelingCosts;
        }

        private static readonly EdgeLabelFallbackPlacer FALLBACK_STRATEGY = new EdgeLabelFallbackPlacer();

    }
}
