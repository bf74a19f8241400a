using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Internal;
using W3;

namespace zaldaNia.Layout.Labeling
{
	/// <summary>
	/// Stores a collection of <see cref="LabelCandidate">LabelCandidates</see> for node labels.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A group of several candidates can be assigned a common cost factor, i.e. all candidates of a group together have a
	/// discount or a penalty compared to the candidates of other groups.
	/// </para>
	/// </remarks>
	public class NodeLabelCandidates
	{
		/// <summary>
		/// A group that always yields exactly one candidate, the given box with the given cost,
		/// whatever label is passed in.
		/// </summary>
		private class FixedCandidate : NodeLabelCandidates
		{
			private readonly IOrientedRectangle candidate;
			private readonly double cost;

			internal FixedCandidate(IOrientedRectangle candidate, double cost)
			{
				this.candidate = candidate;
				this.cost = cost;
			}

			public override IEnumerable<LabelCandidate> BuildCandidates(NodeLabel label)
			{
				var labelCandidate = new LabelCandidate(candidate, cost);
				return new List<LabelCandidate> { labelCandidate };
			}
		}
		
		/// <summary>
		/// The groups in the order they were added; BuildCandidates returns their candidates in
		/// this same order.
		/// </summary>
		private readonly List<NodeLabelCandidates> subsets = new List<NodeLabelCandidates>();

		/// <summary>
		/// Initializes a new instance of this type.
		/// </summary>
		public NodeLabelCandidates()
		{
		}

		/// <summary>
		/// Creates the label candidates of all groups in this collection.
		/// </summary>
		/// <param name="label">The label for which the candidates are created.</param>
		/// <returns>An enumeration of all the candidates.</returns>
		[NotNull]
		public virtual IEnumerable<LabelCandidate> BuildCandidates([NotNull]NodeLabel label)
		{
			// Groups are expanded when this is called, so each label gets its own candidates. With
			// no groups added the result is an empty list, never null.
			return subsets.SelectMany(subset => subset.BuildCandidates(label)).ToList();
		}

		/// <summary>
		/// Adds a group 
		/// of <see cref="LabelCandidate">label placement candidates</see> at discrete positions along the boundary of a node
		/// defined through <see cref="DiscreteNodeLabelPositions"/>.
		/// </summary>
		/// <param name="labelPositions">The discrete positions to consider for the label.</param>
		/// <param name="distance">The distance of a label to node.</param>
		/// <param name="weight">The cost for placing the label at this position versus the cost of other groups.</param>
		[NotNull]
		public NodeLabelCandidates AddDiscreteCandidates(DiscreteNodeLabelPositions labelPositions, double distance = 40, double weight = 1)
		{
			// Weight is set on the group and not on each candidate, so all positions of this group
			// share one cost factor.
			subsets.Add(new DiscretePositionNodeLabelCandidates(labelPositions, distance) { Weight = weight });
			return this;
		}

		/// <summary>
		/// Adds a group 
		/// of <see cref="LabelCandidate">label placement candidates</see> at any position around the node.
		/// </summary>
		/// <param name="weight">The cost for placing the label at this position versus the cost of other groups.</param>
		[NotNull]
		public NodeLabelCandidates AddFreeCandidates(double weight = 1)
		{
			var candidates = new NodeLabelCandidatesProvider();
			candidates.igf7(weight);
			subsets.Add(candidates);
			return this;
		}

		/// <summary>
		/// Places a <see cref="LabelCandidate">LabelCandidate</see> at a fixed position.
		/// </summary>
		/// <param name="box">
		/// The box describing the position to place the candidate at.
		/// </param>
		/// <param name="weight">The cost for placing the label at this position.</param>
		[NotNull]
		public NodeLabelCandidates AddFixedCandidate([NotNull]IOrientedRectangle box, double weight = 1.0d)
		{
			// The box is stored as given and reused for every label, so the label's own size has
			// no effect on it.
			subsets.Add(new FixedCandidate(box, weight));
			return this;
		}
	}
}
