namespace W3
{

	/// <summary>
	/// Structure that holds the data of a potential physical-like spring aligning 2 nodes.
	/// </summary>
	internal sealed class ogAK
	{
		// ideal length
		public double L { get; private set; }
		public double K { get; private set; }
		// spring constant
		public double k { get; private set; }
		private gglc source;
		private gglc target;

		internal ogAK(gglc source, gglc target)
		{
			Source = source;
			Target = target;
		}

		internal void replaceSource(gglc source)
		{
			Source = source;
		}

		internal void replaceTarget(gglc source)
		{
			Target = source;
		}

		public gglc Source
		{
			get => source;

			private set => source = value;

		}

		public gglc Target
		{
			get => target;

			private set => target = value;

		}

		public void computeIdealLength()
		{
			double d = distance();
			// When both ends satisfy pguP, the current distance is kept as the ideal length.
			if (Source.pguP() && Target.pguP())
			{
				L = d;
			}
			else if (gglc.mgls(Source, Target))
			{
				// The stretch factor lies between 1 and 1.5. The ideal length is then at least d +
				// 2, so for d = 10 and a factor of 1.5 it is 16.
				double ell = System.Math.Min(ell_sim(Source, Target), 1.5);
				L = System.Math.Max(d * ell + 1, d + 2);
			}
			else
			{
				L = d;
			}
			// define reciprocal for faster computation of k_i,j in energy method
			k = 1 / (L * L);
		}

		private static double ell_sim(gglc source, gglc target)
		{
			double xDist = source.pguM() - target.pguM();
			// When the centres share a coordinate, the maximum factor of 1.5 is used instead of
			// dividing by zero.
			double xELL = xDist == 0 ? 1.5 : (source.Width + target.Width) / 2 / System.Math.Abs(xDist);
			double yDist = source.Ygul() - target.Ygul();
			double yELL = yDist == 0 ? 1.5 : (source.Height + target.Height) / 2 / System.Math.Abs(yDist);
			return System.Math.Max(1, System.Math.Min(xELL, yELL));
		}

		public double distance()
		{
			double a = Source.pguM() - Target.pguM();
			double b = Source.Ygul() - Target.Ygul();
			return System.Math.Sqrt(a * a + b * b);
		}

		public double calculateEnergy()
		{
			double d = distance() - L;
			K = k * d * d;
			return K;
		}

		public gglc getOpposite(gglc item)
		{
			// Returns Source for any item other than the Source instance itself, including an item
			// that is on neither end.
			if (!ReferenceEquals(Source, item))
			{
				return Source;
			}
			return Target;
		}
	}
}
