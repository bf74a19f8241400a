/*
 * Holds two segments and a distance between them; J26B returns the first segment and e264 the
 * second.
 */
namespace W3
{
	internal class SegmentPairConstraint
	{
		protected internal AxisSegment r2BW;
		protected internal AxisSegment u2B2;
		protected double H2Bg;
		public SegmentPairConstraint(AxisSegment first, AxisSegment second, double distance)
		{
			r2BW = first;
			u2B2 = second;
			H2Bg = distance;
		}

		public AxisSegment J26B()
		{
			return r2BW;
		}

		public AxisSegment e264()
		{
			return u2B2;
		}

		public double Distance
		{
			get
			{
				return H2Bg;
			}
		}
	}
}
