using System;

namespace zaldaNia.Layout.Labeling
{
	/// <summary>
	/// An instance of this class encapsulates the costs implied by the labeling algorithm.
	/// </summary>
	public sealed class LabelingCosts
	{
		/// <summary>
		/// Creates an instance with all costs being set to one, except the ambiguous placement cost, which is zero.
		/// </summary>
		public LabelingCosts()
		{
		}

		/// <summary>
		/// Creates an instance for one of the predefined labeling strategies.
		/// </summary>
		/// <param name="optimizationStrategy">
		/// A constant of the LabelingOptimizationStrategy enum that describes the
		/// desired labeling criterion.
		/// </param>
		public LabelingCosts(LabelingOptimizationStrategy optimizationStrategy)
		{
			// Each preset copies its six shared weights field by field rather than sharing the
			// static instance, so callers may later change this object without altering the
			// preset. Only the ambiguous-placement preset also copies AmbiguousPlacementCost, so
			// every other strategy leaves that weight at zero.
			switch (optimizationStrategy) {
				case LabelingOptimizationStrategy.Balanced:
					EdgeOverlapCost = BALANCED.EdgeOverlapCost;
					NodeOverlapCost = BALANCED.NodeOverlapCost;
					LabelOverlapCost = BALANCED.LabelOverlapCost;
					LayoutGridViolationCost = BALANCED.LayoutGridViolationCost;
					PreferredPlacementViolationCost = BALANCED.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = BALANCED.CustomPreferenceViolationCost;
					break;
				case LabelingOptimizationStrategy.NodeOverlaps:
					EdgeOverlapCost = NODEOVERLAPS.EdgeOverlapCost;
					NodeOverlapCost = NODEOVERLAPS.NodeOverlapCost;
					LabelOverlapCost = NODEOVERLAPS.LabelOverlapCost;
					LayoutGridViolationCost = NODEOVERLAPS.LayoutGridViolationCost;
					PreferredPlacementViolationCost = NODEOVERLAPS.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = NODEOVERLAPS.CustomPreferenceViolationCost;
					break;
				case LabelingOptimizationStrategy.EdgeOverlaps:
					EdgeOverlapCost = EDGEOVERLAPS.EdgeOverlapCost;
					NodeOverlapCost = EDGEOVERLAPS.NodeOverlapCost;
					LabelOverlapCost = EDGEOVERLAPS.LabelOverlapCost;
					LayoutGridViolationCost = EDGEOVERLAPS.LayoutGridViolationCost;
					PreferredPlacementViolationCost = EDGEOVERLAPS.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = EDGEOVERLAPS.CustomPreferenceViolationCost;
					break;
				case LabelingOptimizationStrategy.LabelOverlaps:
					EdgeOverlapCost = LABELOVERLAPS.EdgeOverlapCost;
					NodeOverlapCost = LABELOVERLAPS.NodeOverlapCost;
					LabelOverlapCost = LABELOVERLAPS.LabelOverlapCost;
					LayoutGridViolationCost = LABELOVERLAPS.LayoutGridViolationCost;
					PreferredPlacementViolationCost = LABELOVERLAPS.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = LABELOVERLAPS.CustomPreferenceViolationCost;
					break;
				case LabelingOptimizationStrategy.LayoutGridViolations:
					EdgeOverlapCost = LAYOUTGRIDS.EdgeOverlapCost;
					NodeOverlapCost = LAYOUTGRIDS.NodeOverlapCost;
					LabelOverlapCost = LAYOUTGRIDS.LabelOverlapCost;
					LayoutGridViolationCost = LAYOUTGRIDS.LayoutGridViolationCost;
					PreferredPlacementViolationCost = LAYOUTGRIDS.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = LAYOUTGRIDS.CustomPreferenceViolationCost;
					break;
				case LabelingOptimizationStrategy.PreferredPlacementViolations:
					EdgeOverlapCost = PREFERREDPLACEMENT.EdgeOverlapCost;
					NodeOverlapCost = PREFERREDPLACEMENT.NodeOverlapCost;
					LabelOverlapCost = PREFERREDPLACEMENT.LabelOverlapCost;
					LayoutGridViolationCost = PREFERREDPLACEMENT.LayoutGridViolationCost;
					PreferredPlacementViolationCost = PREFERREDPLACEMENT.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = PREFERREDPLACEMENT.CustomPreferenceViolationCost;
					break;
				// This is the only branch that sets AmbiguousPlacementCost, here to one; the other
				// strategies keep the zero default.
				case LabelingOptimizationStrategy.AmbiguousPlacements:
					EdgeOverlapCost = AMBIGUOUSPLACEMENTS.EdgeOverlapCost;
					NodeOverlapCost = AMBIGUOUSPLACEMENTS.NodeOverlapCost;
					LabelOverlapCost = AMBIGUOUSPLACEMENTS.LabelOverlapCost;
					LayoutGridViolationCost = AMBIGUOUSPLACEMENTS.LayoutGridViolationCost;
					PreferredPlacementViolationCost = AMBIGUOUSPLACEMENTS.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = AMBIGUOUSPLACEMENTS.CustomPreferenceViolationCost;
					AmbiguousPlacementCost = AMBIGUOUSPLACEMENTS.AmbiguousPlacementCost;
					break;
				case LabelingOptimizationStrategy.Custom:
					EdgeOverlapCost = CUSTOMPREFERENCE.EdgeOverlapCost;
					NodeOverlapCost = CUSTOMPREFERENCE.NodeOverlapCost;
					LabelOverlapCost = CUSTOMPREFERENCE.LabelOverlapCost;
					LayoutGridViolationCost = CUSTOMPREFERENCE.LayoutGridViolationCost;
					PreferredPlacementViolationCost = CUSTOMPREFERENCE.PreferredPlacementViolationCost;
					CustomPreferenceViolationCost = CUSTOMPREFERENCE.CustomPreferenceViolationCost;
					break;
				default:
					// Any value outside the enum's named constants, such as a cast integer, ends
					// up here.
					throw new ArgumentOutOfRangeException("optimizationStrategy", optimizationStrategy, "Unknown optimization strategy");
			}
		}
		/// <summary>
		/// All weights start at one except the ambiguous-placement weight, which keeps the default
		/// zero of a double field.
		/// </summary>
		private double m_edgeOverlapCost = 1;

		/// <summary>
		/// Gets or sets weight for edge-label overlaps.
		/// </summary>
		/// <remarks>
		/// The value has to lie in interval [0,1].
		/// </remarks>
		public double EdgeOverlapCost {
			get { return m_edgeOverlapCost;}
			set { 
				// The range check rejects NaN only by accident of comparison: NaN fails both tests
				// and is stored, so the [0,1] rule is not fully enforced for it.
				if (value < 0 || value > 1)
					throw new ArgumentException("Value does not lie in interval [0,1]");
				m_edgeOverlapCost = value;
			}

		}
		private double m_nodeOverlapCost = 1;

		/// <summary>
		/// Gets or sets weight for node-label overlaps.
		/// </summary>
		/// <remarks>
		/// The value has to lie in interval [0,1].
		/// </remarks>
		public double NodeOverlapCost {
			get { return m_nodeOverlapCost; }
			set {
				if (value < 0 || value > 1)
					throw new ArgumentException("Value does not lie in interval [0,1]");
				m_nodeOverlapCost = value;
			}			
		}

		private double m_labelOverlapCost = 1;

		/// <summary>
		/// Gets or sets weight for label-label overlaps.
		/// </summary>
		/// <remarks>
		/// The value has to lie in interval [0,1].
		/// </remarks>
		public double LabelOverlapCost {
			get { return m_labelOverlapCost; }
			set {
				if (value < 0 || value > 1)
					throw new ArgumentException("Value does not lie in interval [0,1]");
				m_labelOverlapCost = value;
			}
			
		}

		private double m_layoutGridViolationCost = 1;

		/// <summary>
		/// Gets or sets weight for layout-grid violations.
		/// </summary>
		/// <remarks>
		/// The value has to lie in interval [0,1].
		/// </remarks>
		public double LayoutGridViolationCost {
			get { return m_layoutGridViolationCost; }
			set {
				if (value < 0 || value > 1)
					throw new ArgumentException("Value does not lie in interval [0,1]");
				m_layoutGridViolationCost = value;
			}
			
		}

		private double m_preferredPlacementViolationCost = 1;

		/// <summary>
		/// Gets or sets weight for violations of preferred placement.
		/// </summary>
		/// <remarks>
		/// The value has to lie in interval [0,1].
		/// </remarks>
		public double PreferredPlacementViolationCost {
			get { return m_preferredPlacementViolationCost; }
			set {
				if (value < 0 || value > 1)
					throw new ArgumentException("Value does not lie in interval [0,1]");
				m_preferredPlacementViolationCost = value;
			}
			
		}

		private double m_customPreferenceViolationCost = 1;

		/// <summary>
		/// Gets or sets weight for violations of custom preferences.
		/// </summary>
		/// <remarks>
		/// The value has to lie in interval [0,1].
		/// </remarks>
		public double CustomPreferenceViolationCost {
			get { return m_customPreferenceViolationCost; }
			set {
				if (value < 0 || value > 1)
					throw new ArgumentException("Value does not lie in interval [0,1]");
				m_customPreferenceViolationCost = value;
			}
			
		}

		/// <summary>
		/// Left at zero, so a default instance gives no weight to ambiguity.
		/// </summary>
		private double m_ambiguousPlacementCost;

		/// <summary>
		/// Gets or sets weight for ambiguity of placement.
		/// </summary>
		/// <remarks>
		/// The value has to lie in interval [0,1].
		/// </remarks>
		public double AmbiguousPlacementCost {
			get { return m_ambiguousPlacementCost; }
			set {
				if (value < 0 || value > 1)
					throw new ArgumentException("Value does not lie in interval [0,1]");
				m_ambiguousPlacementCost = value;
			}
			
		}

		/// <summary>
		/// Calculates the sum of all label weights.
		/// </summary>
		internal double GetSumCosts() {
			// The sum ranges from 0 to 7 because each weight lies in [0,1]. The balanced preset
			// gives 3.0, and the ambiguous-placement preset gives 4.0.
			return NodeOverlapCost + LabelOverlapCost + EdgeOverlapCost + LayoutGridViolationCost + PreferredPlacementViolationCost + CustomPreferenceViolationCost + AmbiguousPlacementCost;
		}

		/// <summary>
		/// The preset checks compare all seven weights in equalTo, including the ambiguous-placement
		/// weight.
		/// </summary>
		internal bool IsBalanced() {
			return equalTo(BALANCED);
		}

		internal bool IsCustomPreferenceOnly() {
			// This is true when every weight except the custom-preference one is zero. For
			// example, 0+0+0+0+0+0.7+0 equals 0.7. Exact floating-point equality holds here
			// because adding zeros leaves the value unchanged.
			return GetSumCosts() == CustomPreferenceViolationCost;
		}

		internal bool IsCustom() {
			return equalTo(CUSTOMPREFERENCE);
		}

		internal bool IsNodeOverlapsOnly() {
			return equalTo(NODEOVERLAPS);
		}

		internal bool IsEdgeOverlapsOnly() {
			return equalTo(EDGEOVERLAPS);
		}

		internal bool IsLabelOverlapsOnly() {
			return equalTo(LABELOVERLAPS);
		}

		internal bool IsLayoutGridViolationsOnly() {
			return equalTo(LAYOUTGRIDS);
		}

		internal bool IsPreferredPlacementViolationsOnly() {
			return equalTo(PREFERREDPLACEMENT);
		}

		/// <summary>
		/// Since equalTo also compares the ambiguous weight, this returns true only for instances
		/// whose seven weights match AMBIGUOUSPLACEMENTS, which distinguishes it from IsBalanced.
		/// </summary>
		internal bool IsAmbiguousPlacementsOnly() {
			return equalTo(AMBIGUOUSPLACEMENTS);
		}

		/// <summary>
		/// This is an exact double comparison. Weights set by the constructor from a preset copy
		/// the same values, so they compare equal, but arithmetically derived weights may not.
		/// </summary>
		private bool equalTo(LabelingCosts cost) {
			return cost.NodeOverlapCost == NodeOverlapCost && cost.EdgeOverlapCost == EdgeOverlapCost && cost.LabelOverlapCost == LabelOverlapCost && cost.LayoutGridViolationCost == LayoutGridViolationCost && cost.PreferredPlacementViolationCost == PreferredPlacementViolationCost && cost.CustomPreferenceViolationCost == CustomPreferenceViolationCost && cost.AmbiguousPlacementCost == AmbiguousPlacementCost;
		}

		/// <summary>
		/// The preset fields are declared after the constructor that reads them. They are
		/// initialized when the type is first used, before any instance constructor body runs, and
		/// each is built with the parameterless constructor, so there is no circular dependency.
		/// </summary>
		private static readonly LabelingCosts BALANCED = new LabelingCosts() {
			EdgeOverlapCost = 0.5,
			NodeOverlapCost = 0.5,
			LabelOverlapCost = 0.5,
			LayoutGridViolationCost = 0.5,
			PreferredPlacementViolationCost = 0.5,
			CustomPreferenceViolationCost = 0.5
		};

		private static readonly LabelingCosts NODEOVERLAPS = new LabelingCosts() {
			EdgeOverlapCost = 0.5,
			NodeOverlapCost = 1,
			LabelOverlapCost = 0.5,
			LayoutGridViolationCost = 0.5,
			PreferredPlacementViolationCost = 0.5,
			CustomPreferenceViolationCost = 0.5
		};

		private static readonly LabelingCosts EDGEOVERLAPS = new LabelingCosts() {
			EdgeOverlapCost = 1,
			NodeOverlapCost = 0.5,
			LabelOverlapCost = 0.5,
			LayoutGridViolationCost = 0.5,
			PreferredPlacementViolationCost = 0.5,
			CustomPreferenceViolationCost = 0.5
		};

		private static readonly LabelingCosts LABELOVERLAPS = new LabelingCosts() {
			EdgeOverlapCost = 0.5,
			NodeOverlapCost = 0.5,
			LabelOverlapCost = 1,
			LayoutGridViolationCost = 0.5,
			PreferredPlacementViolationCost = 0.5,
			CustomPreferenceViolationCost = 0.5
		};

		private static readonly LabelingCosts LAYOUTGRIDS = new LabelingCosts() {
			EdgeOverlapCost = 0.5,
			NodeOverlapCost = 0.5,
			LabelOverlapCost = 0.5,
			LayoutGridViolationCost = 1,
			PreferredPlacementViolationCost = 0.5,
			CustomPreferenceViolationCost = 0.5
		};

		private static readonly LabelingCosts PREFERREDPLACEMENT = new LabelingCosts() {
			EdgeOverlapCost = 0.5,
			NodeOverlapCost = 0.5,
			LabelOverlapCost = 0.5,
			LayoutGridViolationCost = 0.5,
			PreferredPlacementViolationCost = 1,
			CustomPreferenceViolationCost = 0.5
		};

		private static readonly LabelingCosts CUSTOMPREFERENCE = new LabelingCosts() {
			EdgeOverlapCost = 0.5,
			NodeOverlapCost = 0.5,
			LabelOverlapCost = 0.5,
			LayoutGridViolationCost = 0.5,
			PreferredPlacementViolationCost = 0.5,
			CustomPreferenceViolationCost = 1
		};

		/// <summary>
		/// This is the only preset that sets the ambiguous-placement weight. The other presets keep
		/// the default of zero for it.
		/// </summary>
		private static readonly LabelingCosts AMBIGUOUSPLACEMENTS = new LabelingCosts() {
			EdgeOverlapCost = 0.5,
			NodeOverlapCost = 0.5,
			LabelOverlapCost = 0.5,
			LayoutGridViolationCost = 0.5,
			PreferredPlacementViolationCost = 0.5,
			CustomPreferenceViolationCost = 0.5,
			AmbiguousPlacementCost = 1
		};
	}
}
