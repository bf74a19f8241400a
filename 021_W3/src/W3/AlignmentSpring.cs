/*
 * Holds two node references and derives a target length and an energy term from their current
 * centers. computeIdealLength must run before calculateEnergy, because the energy reads L and the
 * cached reciprocal k that it sets. Overlapping nodes that do not both respect occupied ranks get
 * a stretched L. Otherwise L equals the current center distance.
 */
namespace W3
{

	/// <summary>
	/// Structure that holds the data of a potential physical-like spring aligning 2 nodes.
	/// </summary>
	internal sealed class AlignmentSpring
	{
		// ideal length
		public double L { get; private set; }
		/// <summary>
		/// Last value returned by calculateEnergy, overwritten on each call.
		/// </summary>
		public double K { get; private set; }
		// spring constant
		public double k { get; private set; }
		private NodeInfo source;
		private NodeInfo target;

		internal AlignmentSpring(NodeInfo source, NodeInfo target)
		{
			Source = source;
			Target = target;
		}

		internal void replaceSource(NodeInfo source)
		{
			Source = source;
		}

		internal void replaceTarget(NodeInfo source)
		{
			Target = source;
		}

		public NodeInfo Source
		{
			get => source;

			private set => source = value;

		}

		public NodeInfo Target
		{
			get => target;

			private set => target = value;

		}

		public void computeIdealLength()
		{
			double d = distance();
			if (Source.RespectsOccupiedRanks() && Target.RespectsOccupiedRanks())
			{
				L = d;
			}
			else if (NodeInfo.Intersects(Source, Target))
			{
				double ell = System.Math.Min(ell_sim(Source, Target), 1.5);
				// Example: d = 10 and ell = 1.5 give max(16, 12) = 16, so overlapping pairs always
				// grow by at least 2.
				L = System.Math.Max(d * ell + 1, d + 2);
			}
			else
			{
				L = d;
			}
			// define reciprocal for faster computation of k_i,j in energy method
			k = 1 / (L * L);
		}

		private static double ell_sim(NodeInfo source, NodeInfo target)
		{
			double xDist = source.GetCenterX() - target.GetCenterX();
			// Ratio of half the summed widths to the horizontal center gap. Widths 20 and 20 with
			// a gap of 10 give 2, which is later capped to 1.5; a zero gap gives 1.5 directly.
			double xELL = xDist == 0 ? 1.5 : (source.Width + target.Width) / 2 / System.Math.Abs(xDist);
			double yDist = source.GetCenterY() - target.GetCenterY();
			double yELL = yDist == 0 ? 1.5 : (source.Height + target.Height) / 2 / System.Math.Abs(yDist);
			return System.Math.Max(1, System.Math.Min(xELL, yELL));
		}

		public double distance()
		{
			double a = Source.GetCenterX() - Target.GetCenterX();
			double b = Source.GetCenterY() - Target.GetCenterY();
			return System.Math.Sqrt(a * a + b * b);
		}

		public double calculateEnergy()
		{
			// The energy works out to (distance − L)² / L², so it is zero when the spring sits at
			// its ideal length.
			double d = distance() - L;
			K = k * d * d;
			return K;
		}

		public NodeInfo getOpposite(NodeInfo item)
		{
			// Compares by reference: passing Target returns Source, but any node other than
			// Source, including one on neither end, also returns Source.
			if (!ReferenceEquals(Source, item))
			{
				return Source;
			}
			return Target;
		}
	}
}
