/*
 * Turns one quality value into two derived settings that fall linearly as quality rises and hands
 * them to bgnh and fgnF. Ygjf stores the value and reapplies both settings at once, and the
 * constructor starts with no time limit and quality 1.
 */
using System;
using W3;

namespace OBNOTO
{
	internal sealed class TimeSpanStopCriterion : Qgnt
	{
		private double quality;

		public double ngjF()
		{
			return quality;
		}

		public void Ygjf(double value)
		{
			quality = value;
			ApplyQuality(value);
		}

		private void ApplyQuality(double value)
		{
			double firstMinimum = 0.02;
			double firstMaximum = 0.5;
			double firstRange = firstMaximum - firstMinimum;
			// Quality 0 yields the maxima 0.5 and 0.2, quality 1 the minima 0.02; 0.5 gives 0.26
			// and 0.11.
			bgnh(firstMaximum - firstRange * value);
			double secondMinimum = 0.02;
			double secondMaximum = 0.2;
			double secondRange = secondMaximum - secondMinimum;
			fgnF(secondMaximum - secondRange * value);
		}

		public TimeSpanStopCriterion()
		{
			// No time limit by default.
			Kgn6(TimeSpan.MaxValue);
			Ygjf(1.0);
		}
	}
}
