using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using W3;

namespace zaldaNia.Layout.Internal
{
	/// <summary>
	/// Provides robust geometric predicates and comparers for points with rational coordinates.
	/// </summary>
	internal class RationalGeometry : IRationalGeometry
	{
		/// <summary>
		/// 2^-52 is the spacing of doubles near 1. The error bounds below are scaled from it.
		/// </summary>
		private static readonly double EPSILON = Math.Pow(0.5, 52);

		[NotNull]
		private static readonly IComparer<PrimitiveRationalPoint> cmpXYs = new PointXYComparer();
		[NotNull]
		private static readonly IComparer<PrimitiveRationalPoint> cmpXs = new PointXComparer();
		[NotNull]
		private static readonly IComparer<PrimitiveRationalPoint> cmpYs = new PointYComparer();
		[NotNull]
		private static readonly IComparer<RationalSegment> cmpSlopes = new SegmentSlopeComparer();
		private static readonly RationalGeometry instance = new RationalGeometry();

		/// <summary>
		/// Gets the shared instance.
		/// </summary>
		[NotNull]
		public static RationalGeometry Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Returns true if and only if the specified point is located within the specified polygon.
		/// </summary>
		public bool insidePolygon([NotNull] PrimitiveRationalPoint[] points, [NotNull] PrimitiveRationalPoint point)
		{
			RationalPolygon orientation = new RationalPolygon(points, true, this);
			return orientation.WindingNumber(point) > 0;
		}

		/// <summary>
		/// Returns the decimal value of the horizontal coordinate of the specified point.
		/// </summary>
		public double GetX([NotNull] PrimitiveRationalPoint p)
		{
			return (p.XValue / p.WValue);
		}

		/// <summary>
		/// Returns the decimal value of the vertical coordinate of the specified point.
		/// </summary>
		public double GetY([NotNull] PrimitiveRationalPoint p)
		{
			return (p.YValue / p.WValue);
		}

		/// <summary>
		/// The comparer that sorts segments by their slopes.
		/// </summary>
		[NotNull]
		public IComparer<RationalSegment> SlopeComparer
		{
			get { return cmpSlopes; }
		}

		/// <summary>
		/// The comparer that sorts points by their x coordinates and then by their y coordinates.
		/// </summary>
		[NotNull]
		public IComparer<PrimitiveRationalPoint> XYComparer
		{
			get { return cmpXYs; }
		}

		/// <summary>
		/// The comparer that sorts points by their x coordinates.
		/// </summary>
		[NotNull]
		public IComparer<PrimitiveRationalPoint> XComparer
		{
			get { return cmpXs; }
		}

		/// <summary>
		/// The comparer that sorts points by their y coordinates.
		/// </summary>
		[NotNull]
		public IComparer<PrimitiveRationalPoint> YComparer
		{
			get { return cmpYs; }
		}

		/// <summary>
		/// Determines robustly on which side of the line through <paramref name="a"/> and <paramref name="b"/>
		/// the point <paramref name="p"/> is located.
		/// </summary>
		/// <remarks>
		/// A floating point evaluation decides if its error bound allows it; otherwise exact rational arithmetic is used.
		/// </remarks>
		public int Orientation([NotNull] PrimitiveRationalPoint a, [NotNull] PrimitiveRationalPoint b, [NotNull] PrimitiveRationalPoint p)
		{
			double ax = a.XValue;
			double ay = a.YValue;
			double aw = a.WValue;
			double bx = b.XValue;
			double by = b.YValue;
			double bw = b.WValue;
			double px = p.XValue;
			double py = p.YValue;
			double pw = p.WValue;

			double ayBw = ay * bw;
			double byAw = by * aw;
			double axPw = ax * pw;
			double pxAw = px * aw;
			double axBw = ax * bw;
			double bxAw = bx * aw;
			double ayPw = ay * pw;
			double pyAw = py * aw;

			// The cross product of (b-a) and (p-a) with denominators cleared by multiplying; since
			// every w is positive, its sign gives the side of the line.
			double det = (axBw - bxAw) * (ayPw - pyAw) - (ayBw - byAw) * (axPw - pxAw);

			ayBw = Math.Abs(ayBw);
			byAw = Math.Abs(byAw);
			axPw = Math.Abs(axPw);
			pxAw = Math.Abs(pxAw);
			axBw = Math.Abs(axBw);
			bxAw = Math.Abs(bxAw);
			ayPw = Math.Abs(ayPw);
			pyAw = Math.Abs(pyAw);
			// A bound on the rounding error of det. When |det| exceeds it, the sign from the
			// double computation is correct.
			double err = 40 * ((ayBw + byAw) * (axPw + pxAw) + (axBw + bxAw) * (ayPw + pyAw)) * EPSILON;

			if (det > err) return 1;
			if (det < -err) return -1;
			// When the bound is below 1, det cannot be a nonzero integer product, so 0 is
			// returned; this assumes integer coordinates.
			if (err < 1d) return 0;

			// Otherwise the magnitudes are too large to decide in doubles, so exact arithmetic
			// decides.
			return ExactOrientation(a, b, p);
		}

		/// <summary>
		/// Determines with exact rational arithmetic on which side of the line through <paramref name="a"/> and <paramref name="b"/>
		/// the point <paramref name="p"/> is located.
		/// </summary>
		protected int ExactOrientation([NotNull] PrimitiveRationalPoint a, [NotNull] PrimitiveRationalPoint b, [NotNull] PrimitiveRationalPoint p)
		{
			INumber ax = a.X;
			INumber ay = a.Y;
			INumber aw = a.W;
			INumber bx = b.X;
			INumber by = b.Y;
			INumber bw = b.W;
			INumber px = p.X;
			INumber py = p.Y;
			INumber pw = p.W;

			INumber dx = bx.Multiply(aw).Subtract(ax.Multiply(bw));
			INumber dy = by.Multiply(aw).Subtract(ay.Multiply(bw));
			return dy.Multiply(ax.Multiply(pw).Subtract(px.Multiply(aw)))
				.CompareTo(dx.Multiply(ay.Multiply(pw).Subtract(py.Multiply(aw))));
		}

		/// <summary>
		/// Creates a segment between the specified points.
		/// </summary>
		[NotNull]
		public RationalSegment CreateSegment([NotNull] PrimitiveRationalPoint sp, [NotNull] PrimitiveRationalPoint tp)
		{
			return new RationalSegment(sp, tp, this);
		}

		/// <summary>
		/// Creates a rational point for the specified point.
		/// </summary>
		[NotNull]
		public PrimitiveRationalPoint CreatePoint([NotNull] PointD p)
		{
			return CreatePoint(p.X, p.Y);
		}

		/// <summary>
		/// Creates a rational point for the specified coordinates, keeping two decimal places.
		/// </summary>
		[NotNull]
		public PrimitiveRationalPoint CreatePoint(double x, double y)
		{
			// Truncates to hundredths, so 1.239 becomes 123/100, reduced to 123/100. Values beyond
			// long range divided by 100 overflow the cast.
			long[] fracX = reduce(toFraction(x, 100));
			long[] fracY = reduce(toFraction(y, 100));
			// Divides by the common part of the denominators so that W can be shared. For example,
			// with x = 0.5 (1/2) and y = 0.25 (1/4), the gcd is 2 and the point becomes (1*2, 1*1,
			// 1*4) = (2, 1, 4), that is (0.5, 0.25).
			long divisor = gcd(fracX[1], fracY[1]);
			INumber nomX = CreateNumber(fracX[0]);
			INumber denomX = CreateNumber(fracX[1] / divisor);
			INumber nomY = CreateNumber(fracY[0]);
			INumber denomY = CreateNumber(fracY[1] / divisor);
			return new PrimitiveRationalPoint(nomX.Multiply(denomY), nomY.Multiply(denomX), denomX.Multiply(CreateNumber(fracY[1])));
		}

		[NotNull]
		private static INumber CreateNumber(long value)
		{
			return new LongNumber(value);
		}

		/// <summary>
		/// Determines robustly on which side of the specified segment the specified point is located.
		/// </summary>
		public int Orientation([NotNull] RationalSegment s, [NotNull] PrimitiveRationalPoint p)
		{
			return Orientation(s.Source, s.Target, p);
		}

		/// <summary>
		/// Determines robustly whether the specified point is located right of the given line.
		/// </summary>
		public bool IsRightOf([NotNull] PrimitiveRationalPoint p, [NotNull] PrimitiveRationalPoint q, [NotNull] PrimitiveRationalPoint r)
		{
			return Orientation(p, q, r) < 0;
		}

		/// <summary>
		/// Determines robustly whether the specified point is located left of the given line.
		/// </summary>
		public bool IsLeftOf([NotNull] PrimitiveRationalPoint p, [NotNull] PrimitiveRationalPoint q, [NotNull] PrimitiveRationalPoint r)
		{
			return Orientation(p, q, r) > 0;
		}

		/// <summary>
		/// Determines robustly whether the specified point is collinear to the given line.
		/// </summary>
		public bool IsCollinear([NotNull] PrimitiveRationalPoint p, [NotNull] PrimitiveRationalPoint q, [NotNull] PrimitiveRationalPoint r)
		{
			return Orientation(p, q, r) == 0;
		}

		/// <summary>
		/// Returns the decimal value of the coordinates of the specified point as a <see cref="PointD"/> instance.
		/// </summary>
		[NotNull]
		public PointD ToPointD([NotNull] PrimitiveRationalPoint p)
		{
			return new PointD(GetX(p), GetY(p));
		}

		/// <summary>
		/// Reduces a fraction represented in {long[] {nominator, denominator}} to its lowest terms.
		/// </summary>
		[NotNull]
		internal static long[] reduce([NotNull] long[] frac)
		{
			// A zero fraction gives gcd(0, d) = d, so 0/d reduces to 0/1. The divisor is taken as
			// positive so that the sign of the denominator is kept.
			long divisor = Math.Abs(gcd(frac[0], frac[1]));
			frac[0] /= divisor;
			frac[1] /= divisor;
			return frac;
		}

		/// <summary>
		/// Returns the greatest common divisor of the specified values.
		/// </summary>
		internal static long gcd(long a, long b)
		{
			long x = a;
			long y = b;
			// The Euclidean algorithm; gcd(a, 0) returns a.
			while (y != 0)
			{
				long h = x;
				x = y;
				y = h % y;
			}
			return x;
		}

		[NotNull]
		private static long[] toFraction(double x, int scale)
		{
			return new long[]
      {
        (long)(x * scale),
        scale
      };
		}

		internal sealed class PointXComparer : IComparer<PrimitiveRationalPoint>
		{
			public int Compare(PrimitiveRationalPoint a, PrimitiveRationalPoint b)
			{
				if (a == null || b == null)
				{
					return ComparisonUtil.CompareNulls(a, b);
				}

				double x0 = a.XValue*b.WValue;
				double x1 = b.XValue*a.WValue;

				double diffX = x0 - x1;
				x0 = Math.Abs(x0);
				x1 = Math.Abs(x1);
				// The same filter as in Orientation: decide in doubles when outside the bound,
				// return equal when the bound is below 1, and otherwise compare exactly.
				double errX = 4*(x0 + x1)*RationalGeometry.EPSILON;

				if (diffX > errX) return 1;
				if (diffX < -errX) return -1;
				if (errX < 1d) return 0;

				INumber denomA = a.X.Multiply(b.W);
				INumber denomB = b.X.Multiply(a.W);
				return denomA.CompareTo(denomB);
			}
		}

		internal sealed class PointYComparer : IComparer<PrimitiveRationalPoint>
		{
			public int Compare(PrimitiveRationalPoint a, PrimitiveRationalPoint b)
			{
				if (a == null || b == null)
				{
					return ComparisonUtil.CompareNulls(a, b);
				}

				double y0 = a.YValue * b.WValue;
				double y1 = b.YValue * a.WValue;

				double diffY = y0 - y1;
				y0 = Math.Abs(y0);
				y1 = Math.Abs(y1);
				double errY = 4 * (y0 + y1) * RationalGeometry.EPSILON;
				if (diffY > errY) return 1;
				if (diffY < -errY) return -1;
				if (errY < 1d) return 0;

				INumber denomA = a.Y.Multiply(b.W);
				INumber denomB = b.Y.Multiply(a.W);
				return denomA.CompareTo(denomB);
			}
		}

		internal sealed class PointXYComparer : IComparer<PrimitiveRationalPoint>
		{
			public int Compare(PrimitiveRationalPoint a, PrimitiveRationalPoint b)
			{
				if (a == null || b == null)
				{
					return ComparisonUtil.CompareNulls(a, b);
				}

				double x0 = a.XValue * b.WValue;
				double x1 = b.XValue * a.WValue;

				double diffX = x0 - x1;
				x0 = Math.Abs(x0);
				x1 = Math.Abs(x1);
				double errX = 4 * (x0 + x1) * RationalGeometry.EPSILON;
				if (diffX > errX) return 1;
				if (diffX < -errX) return -1;

				// Falls through to the y test only when the x values are treated as equal. If the
				// x bound is 1 or more, the exact comparison below is used instead.
				if (errX < 1d)
				{
					// the x coordinates are equal, so the y coordinates decide
					double y0 = a.YValue * b.WValue;
					double y1 = b.YValue * a.WValue;

					double diffY = y0 - y1;
					y0 = Math.Abs(y0);
					y1 = Math.Abs(y1);
					double errY = 4 * (y0 + y1) * RationalGeometry.EPSILON;
					if (diffY > errY) return 1;
					if (diffY < -errY) return -1;
					if (errY < 1d) return 0;
				}

				int cmpX = a.X.Multiply(b.W).CompareTo(b.X.Multiply(a.W));
				if (cmpX != 0)
				{
					return cmpX;
				}
				return a.Y.Multiply(b.W).CompareTo(b.Y.Multiply(a.W));
			}
		}

		internal sealed class SegmentSlopeComparer : IComparer<RationalSegment>
		{
			public int Compare(RationalSegment ls1, RationalSegment ls2)
			{
				if (ls1 == null || ls2 == null)
				{
					return ComparisonUtil.CompareNulls(ls1, ls2);
				}

				INumber nom0 = ls1.SlopeNumerator;
				INumber nom1 = ls2.SlopeNumerator;
				INumber denom0 = ls1.SlopeDenominator;
				INumber denom1 = ls2.SlopeDenominator;

				// A zero denominator is named horizontal here. Such segments sort after all
				// others, and two of them count as equal.
				bool horizontal0 = denom0.Signum() == 0;
				bool horizontal1 = denom1.Signum() == 0;
				if (horizontal1 || horizontal0)
				{
					if (horizontal1 && horizontal0)
					{
						return 0;
					}
					if (horizontal1)
					{
						return -1;
					}
					return 1;
				}

				int cmp = nom0.Multiply(denom1).CompareTo(nom1.Multiply(denom0));
				// Cross-multiplying by denominators with different signs flips the inequality, so
				// the result is negated.
				if (denom0.Signum() * denom1.Signum() < 0)
				{
					return -cmp;
				}
				return cmp;
			}
		}
	}
}
