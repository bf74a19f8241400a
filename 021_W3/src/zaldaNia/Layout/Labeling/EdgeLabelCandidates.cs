/*
 * Gathers several candidate generators for one edge label and merges their output. Each Add method
 * creates a subset (slider, discrete, free or fixed), passes its arguments on to it and appends it
 * to subsets. Each then returns this, so calls can be chained. BuildCandidates concatenates the
 * candidates of every subset into a new list in insertion order.
 */
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Labeling
{
	public class EdgeLabelCandidates
	{
		public EdgeLabelCandidates()
		{
		}

		/// <summary>
		/// The list is built at call time, so subsets added later do not change a returned result,
		/// and with no subsets it is empty. The query's select step returns each element unchanged.
		/// </summary>
		[NotNull]
		public virtual IEnumerable<LabelCandidate> BuildCandidates([NotNull] EdgeLabel label)
		{
			return (from subset in this.subsets.SelectMany((EdgeLabelCandidates subset) => subset.BuildCandidates(label))
			select subset).ToList<LabelCandidate>();
		}

		[NotNull]
		public EdgeLabelCandidates AddSliderCandidates(EdgeLabelSliderMode mode, double angle = 0.0, double distance = 5.0, bool distanceRelativeToEdge = true, bool autoRotation = true, double weight = 1.0)
		{
			SliderLabelCandidates item = new SliderLabelCandidates(mode);
			item.SetAngleOffset(angle);
			item.Distance = distance;
			item.SetSideRelativeToEdge(distanceRelativeToEdge);
			item.SetRotatingWithSegment(autoRotation);
			item.SetCandidateWeight(weight);
			this.subsets.Add(item);
			return this;
		}

		[NotNull]
		public EdgeLabelCandidates AddDiscreteCandidates(DiscreteEdgeLabelPositions labelPositions, double angle = 0.0, double distance = 2.0, bool positionRelativeToEdge = false, bool autoRotation = true, double weight = 1.0)
		{
			DiscreteEdgeLabelCandidates item = new DiscreteEdgeLabelCandidates(labelPositions);
			item.igVK(angle);
			item.Distance = distance;
			item.kgVG(positionRelativeToEdge);
			item.rgVS(autoRotation);
			item.CgVw(weight);
			this.subsets.Add(item);
			return this;
		}

		[NotNull]
		public EdgeLabelCandidates AddFreeCandidates(double weight = 1.0)
		{
			EdgeLabelCandidatesProvider item = new EdgeLabelCandidatesProvider();
			item.lgFC(weight);
			this.subsets.Add(item);
			return this;
		}

		[NotNull]
		public EdgeLabelCandidates AddFixedCandidate([NotNull] IOrientedRectangle box, double weight = 1.0)
		{
			this.subsets.Add(new EdgeLabelCandidates.FixedCandidate(box, weight));
			return this;
		}

		/// <summary>
		/// Holds subsets in the order their Add methods were called, which sets the order of the
		/// merged candidates.
		/// </summary>
		private readonly List<EdgeLabelCandidates> subsets = new List<EdgeLabelCandidates>();

		/// <summary>
		/// Ignores the label and always yields the single given box with its weight.
		/// </summary>
		private class FixedCandidate : EdgeLabelCandidates
		{
			internal FixedCandidate(IOrientedRectangle bounds, double wght)
			{
				this.box = bounds;
				this.weight = wght;
			}

			public override IEnumerable<LabelCandidate> BuildCandidates(EdgeLabel label)
			{
				LabelCandidate item = new LabelCandidate(this.box, this.weight);
				return new List<LabelCandidate>
				{
					item
				};
			}

			private readonly IOrientedRectangle box;

			private readonly double weight;
		}
	}
}
