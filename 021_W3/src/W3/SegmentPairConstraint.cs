namespace W3
{
	/// <summary>
	/// Two segments linked by one pair constraint, along with its distance.
	/// </summary>
	internal class SegmentPairConstraint
	{
		protected internal B2Ba r2BW;
		protected internal B2Ba u2B2;
		protected double H2Bg;
		public SegmentPairConstraint(B2Ba first, B2Ba second, double distance)
		{
			r2BW = first;
			u2B2 = second;
			H2Bg = distance;
		}

		public B2Ba J26B()
		{
			return r2BW;
		}

		public B2Ba e264()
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
