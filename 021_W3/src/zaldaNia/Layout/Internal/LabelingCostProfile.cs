/*
 * Turns the penalty settings for label placement into thirteen cost weights, one per property.
 * Create tests the settings against a chain of predicates and, on the first match, copies one
 * fixed row of the Profiles table through ApplyProfile. If no predicate matches, it blends the
 * table rows instead: Combine weights them by six of the user's penalty values, and each result is
 * divided by the value of GetSumCosts. Both paths read the table through the CostIndex and
 * ProfileIndex enums, so the table layout and the enums must agree.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Labeling;

namespace zaldaNia.Layout.Internal
{
	/// <summary>
	/// A collection of constants to configure label placement.
	/// </summary>
	/// <remarks>
	/// This class specifies several profiles for the cost of label placement.
	/// The costs specify how much different violations of ideal element positions,
	/// overlaps or preferences are weighted.
	/// </remarks>
	internal sealed class LabelingCostProfile
	{
		/// <summary>
		/// Rows follow the ProfileIndex order and columns follow the CostIndex order, thirteen per
		/// row. Adding or moving a column means changing every row and the CostIndex enum together.
		/// </summary>
		private static readonly double[][] Profiles = new double[][]{     new double[]{5, 1, 1, 8, 3, 5, 2, 5, 3, 1, 1, 1, 1},     new double[]{5, 1, 1, 1, 1, 1, 1, 5, 3, 1, 1, 1, 1},     new double[]{1, 1, 1, 8, 3, 1, 1, 5, 1, 1, 1, 1, 1},     new double[]{1, 5, 1, 1, 1, 1, 0, 5, 1, 1, 1, 1, 1},     new double[]{1, 1, 1, 1, 1, 15, 1, 5, 1, 1, 1, 1, 1},     new double[]{1, 1, 1, 1, 1, 1, 2, 5, 1, 1, 8, 3, 15},     new double[]{0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0},     new double[]{1, 1, 1, 1, 1, 1, 1, 5, 1, 15, 1, 1, 1}};

		/// <summary>
		/// The constructor is private, so instances come only from Create.
		/// </summary>
		private LabelingCostProfile()
		{
		}

		/// <summary>
		/// A null argument gets the Default row. The predicates are tested in order and the first
		/// match wins. For example, settings that are balanced use the Default row even if a later
		/// predicate would also hold.
		/// </summary>
		internal static LabelingCostProfile Create(LabelingCosts labelingPenalties = null)
		{
			var costs = new LabelingCostProfile();
			if (labelingPenalties == null || labelingPenalties.IsBalanced())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.Default]);
			}
			else if (labelingPenalties.IsNodeOverlapsOnly())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.NodeOverlap]);
			}
			else if (labelingPenalties.IsLabelOverlapsOnly())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.LabelOverlap]);
			}
			else if (labelingPenalties.IsEdgeOverlapsOnly())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.EdgeOverlap]);
			}
			else if (labelingPenalties.IsPreferredPlacementViolationsOnly())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.PreferredPlacement]);
			}
			else if (labelingPenalties.IsLayoutGridViolationsOnly())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.LayoutGrid]);
			}
			else if (labelingPenalties.IsCustom())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.CustomPreference]);
			}
			else if (labelingPenalties.IsAmbiguousPlacementsOnly())
			{
				ApplyProfile(costs, Profiles[(int) ProfileIndex.AmbiguousPlacement]);
			}
			else
			{
				// Every blended cost below is a Combine result divided by this value.
				double totalCosts = labelingPenalties.GetSumCosts();
				// Worked example for column 0 with NodeOverlapCost 2 and EdgeOverlapCost 1, all
				// other values 0: Combine gives 2×5 (NodeOverlap row) + 1×1 (EdgeOverlap row) =
				// 11, which is then divided by totalCosts. A user value of exactly 0 forces this
				// cost to 0, even if other rows would add to it.
				costs.NodeOverlap = labelingPenalties.NodeOverlapCost == 0 ? 0 : Combine(labelingPenalties, (int) CostIndex.NodeOverlap) / totalCosts;
				costs.EdgeOverlap = labelingPenalties.EdgeOverlapCost == 0 ? 0 : Combine(labelingPenalties, (int) CostIndex.EdgeOverlap) / totalCosts;
				costs.LabelOverlap = labelingPenalties.LabelOverlapCost == 0 ? 0 : Combine(labelingPenalties, (int) CostIndex.LabelOverlap) / totalCosts;
				// LabelProportion, LabelGravity, ShapeCover and Reserved have no zero guard, so
				// they always take the blended value.
				costs.LabelProportion = Combine(labelingPenalties, (int) CostIndex.LabelProportion) / totalCosts;
				costs.LabelGravity = Combine(labelingPenalties, (int) CostIndex.LabelGravity) / totalCosts;
				costs.PreferredPlacement = labelingPenalties.PreferredPlacementViolationCost == 0 ? 0 : Combine(labelingPenalties, (int) CostIndex.PreferredPlacement) / totalCosts;
				costs.ShapeCover = Combine(labelingPenalties, (int) CostIndex.ShapeCover) / totalCosts;
				// The guard tests CustomPreferenceViolationCost, which is not one of the factors
				// in Combine. Column 7 holds 5 in every row that Combine reads, so the numerator
				// is 5 times the sum of those six user values.
				costs.CustomPreference = labelingPenalties.CustomPreferenceViolationCost == 0 ? 0 : Combine(labelingPenalties, (int) CostIndex.CustomPreference) / totalCosts;
				costs.Reserved = Combine(labelingPenalties, (int) CostIndex.Reserved) / totalCosts;
				costs.AmbiguousPlacement = labelingPenalties.AmbiguousPlacementCost == 0 ? 0 : Combine(labelingPenalties, (int) CostIndex.AmbiguousPlacement) / totalCosts;
				// The three grid-related costs are set only when the layout-grid weight is nonzero.
				// Otherwise they stay at the type's default of 0.
				if (labelingPenalties.LayoutGridViolationCost != 0)
				{
					costs.DirectionViolation = Combine(labelingPenalties, (int) CostIndex.DirectionViolation) / totalCosts;
					costs.LayoutGridViolation = Combine(labelingPenalties, (int) CostIndex.LayoutGridViolation) / totalCosts;
					costs.SemanticViolation = Combine(labelingPenalties, (int) CostIndex.SemanticViolation) / totalCosts;
				}
			}
			return costs;
		}

		/// <summary>
		/// Weighted sum of one column over the six single-focus rows. Each row's entry is scaled by
		/// the matching user penalty value. The Default and CustomPreference rows never enter this
		/// sum.
		/// </summary>
		private static double Combine(LabelingCosts labelingPenalties, int index)
		{
			return labelingPenalties.NodeOverlapCost * Profiles[(int) ProfileIndex.NodeOverlap][index] + labelingPenalties.EdgeOverlapCost * Profiles[(int) ProfileIndex.EdgeOverlap][index] + labelingPenalties.LabelOverlapCost * Profiles[(int) ProfileIndex.LabelOverlap][index] + labelingPenalties.PreferredPlacementViolationCost * Profiles[(int) ProfileIndex.PreferredPlacement][index] + labelingPenalties.LayoutGridViolationCost * Profiles[(int) ProfileIndex.LayoutGrid][index] + labelingPenalties.AmbiguousPlacementCost * Profiles[(int) ProfileIndex.AmbiguousPlacement][index];
		}

		/// <summary>
		/// Copies a table row into the properties as is, with no normalization. The result
		/// therefore differs in scale from the blended path in Create.
		/// </summary>
		private static void ApplyProfile(LabelingCostProfile costs, double[] profile)
		{
			costs.NodeOverlap = profile[(int) CostIndex.NodeOverlap];
			costs.EdgeOverlap = profile[(int) CostIndex.EdgeOverlap];
			costs.LabelOverlap = profile[(int) CostIndex.LabelOverlap];
			costs.LabelProportion = profile[(int) CostIndex.LabelProportion];
			costs.LabelGravity = profile[(int) CostIndex.LabelGravity];
			costs.PreferredPlacement = profile[(int) CostIndex.PreferredPlacement];
			costs.ShapeCover = profile[(int) CostIndex.ShapeCover];
			costs.CustomPreference = profile[(int) CostIndex.CustomPreference];
			costs.Reserved = profile[(int) CostIndex.Reserved];
			costs.AmbiguousPlacement = profile[(int) CostIndex.AmbiguousPlacement];
			costs.LayoutGridViolation = profile[(int) CostIndex.LayoutGridViolation];
			costs.DirectionViolation = profile[(int) CostIndex.DirectionViolation];
			costs.SemanticViolation = profile[(int) CostIndex.SemanticViolation];
		}

		public double NodeOverlap { get; set; }

		public double EdgeOverlap { get; set; }

		public double LabelOverlap { get; set; }

		public double LabelProportion { get; set; }

		public double LabelGravity { get; set; }

		public double PreferredPlacement { get; set; }

		public double ShapeCover { get; set; }

		public double CustomPreference { get; set; }

		public double Reserved { get; set; }

		public double AmbiguousPlacement { get; set; }

		public double LayoutGridViolation { get; set; }

		public double DirectionViolation { get; set; }

		public double SemanticViolation { get; set; }

		/// <summary>
		/// The column indices of the individual costs within a profile.
		/// </summary>
		private enum CostIndex
		{
			/// <summary>
			/// Each value is a column position in every Profiles row; changing a number changes
			/// which entry every lookup reads.
			/// </summary>
			NodeOverlap = 0,
			EdgeOverlap = 1,
			LabelOverlap = 2,
			LabelProportion = 3,
			LabelGravity = 4,
			PreferredPlacement = 5,
			ShapeCover = 6,
			CustomPreference = 7,
			Reserved = 8,
			AmbiguousPlacement = 9,
			LayoutGridViolation = 10,
			DirectionViolation = 11,
			SemanticViolation = 12,
		}

		/// <summary>
		/// The row indices of the predefined profiles.
		/// </summary>
		private enum ProfileIndex
		{
			/// <summary>
			/// Each value is a row position in Profiles. Combine looks up six of these rows by
			/// name, so the row order here must match the table.
			/// </summary>
			Default = 0,
			NodeOverlap = 1,
			LabelOverlap = 2,
			EdgeOverlap = 3,
			PreferredPlacement = 4,
			LayoutGrid = 5,
			CustomPreference = 6,
			AmbiguousPlacement = 7,
		}
	}
}
