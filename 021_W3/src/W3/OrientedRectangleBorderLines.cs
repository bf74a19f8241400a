/*
 * Converts an oriented rectangle into BorderLine profiles of its top, left, right and bottom
 * sides. Each Create method first checks IsSimple: axis-parallel boxes and boxes with zero width
 * or height get one flat value taken from their bounding RectD. Any other box is reduced by
 * ExtremePoints to its corners with extreme X and Y. The profile is then built as a flat line over
 * the covered range, followed by two SetSloped pieces running between those corners. Slopes come
 * from GetSlope, where double.MaxValue stands for a vertical step, and InvertSlope switches dy/dx
 * to dx/dy for the sides measured along Y.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;

namespace W3
{
	internal sealed class OrientedRectangleBorderLines
	{
		/// <summary>
		/// Private constructor, since the class only offers static members.
		/// </summary>
		private OrientedRectangleBorderLines()
		{
		}

		/// <summary>
		/// Worked case: corners (0,5), (5,0), (10,5), (5,10) give a range from 0 to 10 at y 5. The
		/// first piece runs from x 0 to 5, starting at y 5 with slope -1, and the second from x 5
		/// to 10, starting at y 0 with slope 1.
		/// </summary>
		internal static BorderLine CreateTopBorderLine(OrientedRectangle bounds)
		{
			bool flag = OrientedRectangleBorderLines.IsSimple(bounds);
			BorderLine result;
			if (flag)
			{
				RectD rectD = bounds.Bounds;
				result = new BorderLine(rectD.X, rectD.X + rectD.Width, rectD.Y);
			}
			else
			{
				OrientedRectangleBorderLines.ExtremePoints extremes = new OrientedRectangleBorderLines.ExtremePoints(bounds);
				PointD topLeft = extremes.MinXPoint;
				PointD topRight = extremes.MaxXPoint;
				PointD bottomLeft = extremes.MinYPoint;
				// The flat base uses the larger Y of the min-X and max-X corners. The two
				// SetSloped calls then run from the min-X corner through the min-Y corner to the
				// max-X corner.
				BorderLine borderLine = new BorderLine(topLeft.X, topRight.X, Math.Max(topLeft.Y, topRight.Y));
				borderLine.SetSloped(topLeft.X, bottomLeft.X, topLeft.Y, OrientedRectangleBorderLines.GetSlope(topLeft, bottomLeft));
				borderLine.SetSloped(bottomLeft.X, topRight.X, bottomLeft.Y, OrientedRectangleBorderLines.GetSlope(bottomLeft, topRight));
				result = borderLine;
			}
			return result;
		}

		/// <summary>
		/// Left and right profiles are measured along Y, so the range runs from the min-Y corner to
		/// the max-Y corner and the stored value is an X coordinate.
		/// </summary>
		internal static BorderLine CreateLeftBorderLine(OrientedRectangle bounds)
		{
			bool flag = OrientedRectangleBorderLines.IsSimple(bounds);
			BorderLine result;
			if (flag)
			{
				RectD rectD = bounds.Bounds;
				result = new BorderLine(rectD.Y, rectD.Y + rectD.Height, rectD.X);
			}
			else
			{
				OrientedRectangleBorderLines.ExtremePoints extremes = new OrientedRectangleBorderLines.ExtremePoints(bounds);
				PointD topLeft = extremes.MinXPoint;
				PointD bottomLeft = extremes.MaxYPoint;
				PointD topRight = extremes.MinYPoint;
				BorderLine borderLine = new BorderLine(topRight.Y, bottomLeft.Y, Math.Max(topRight.X, bottomLeft.X));
				// GetSlope yields dy/dx, which is inverted here to dx/dy because this line runs
				// along Y. For example, a step from (0,0) to (2,1) has slope 0.5 and becomes 2.
				borderLine.SetSloped(topRight.Y, topLeft.Y, topRight.X, OrientedRectangleBorderLines.InvertSlope(OrientedRectangleBorderLines.GetSlope(topRight, topLeft)));
				borderLine.SetSloped(topLeft.Y, bottomLeft.Y, topLeft.X, OrientedRectangleBorderLines.InvertSlope(OrientedRectangleBorderLines.GetSlope(topLeft, bottomLeft)));
				result = borderLine;
			}
			return result;
		}

		internal static BorderLine CreateRightBorderLine(OrientedRectangle bounds)
		{
			bool flag = OrientedRectangleBorderLines.IsSimple(bounds);
			BorderLine result;
			if (flag)
			{
				RectD rectD = bounds.Bounds;
				result = new BorderLine(rectD.Y, rectD.Y + rectD.Height, rectD.X + rectD.Width);
			}
			else
			{
				OrientedRectangleBorderLines.ExtremePoints extremes = new OrientedRectangleBorderLines.ExtremePoints(bounds);
				PointD topRight = extremes.MaxXPoint;
				PointD bottomRight = extremes.MaxYPoint;
				PointD bottomLeft = extremes.MinYPoint;
				// The right side takes the smaller X of its end corners as its base, mirroring the
				// left side's larger X.
				BorderLine borderLine = new BorderLine(bottomLeft.Y, bottomRight.Y, Math.Min(bottomLeft.X, bottomRight.X));
				borderLine.SetSloped(bottomLeft.Y, topRight.Y, bottomLeft.X, OrientedRectangleBorderLines.InvertSlope(OrientedRectangleBorderLines.GetSlope(bottomLeft, topRight)));
				borderLine.SetSloped(topRight.Y, bottomRight.Y, topRight.X, OrientedRectangleBorderLines.InvertSlope(OrientedRectangleBorderLines.GetSlope(topRight, bottomRight)));
				result = borderLine;
			}
			return result;
		}

		/// <summary>
		/// Keeps the MaxValue marker consistent, so a flat step (0) becomes vertical (MaxValue) and
		/// the reverse. This way no division by zero occurs.
		/// </summary>
		private static double InvertSlope(double slope)
		{
			bool flag = slope == 0.0;
			double result;
			if (flag)
			{
				result = double.MaxValue;
			}
			else
			{
				bool flag2 = slope == double.MaxValue;
				if (flag2)
				{
					result = 0.0;
				}
				else
				{
					result = 1.0 / slope;
				}
			}
			return result;
		}

		internal static BorderLine CreateBottomBorderLine(OrientedRectangle bounds)
		{
			bool flag = OrientedRectangleBorderLines.IsSimple(bounds);
			BorderLine result;
			if (flag)
			{
				RectD rectD = bounds.Bounds;
				result = new BorderLine(rectD.X, rectD.X + rectD.Width, rectD.Y + rectD.Height);
			}
			else
			{
				OrientedRectangleBorderLines.ExtremePoints extremes = new OrientedRectangleBorderLines.ExtremePoints(bounds);
				PointD topLeft = extremes.MinXPoint;
				PointD topRight = extremes.MaxXPoint;
				PointD bottomRight = extremes.MaxYPoint;
				// Bottom mirrors top: its base is the smaller Y, and its sloped pieces pass
				// through the max-Y corner instead of the min-Y one.
				BorderLine borderLine = new BorderLine(topLeft.X, topRight.X, Math.Min(topLeft.Y, topRight.Y));
				borderLine.SetSloped(topLeft.X, bottomRight.X, topLeft.Y, OrientedRectangleBorderLines.GetSlope(topLeft, bottomRight));
				borderLine.SetSloped(bottomRight.X, topRight.X, bottomRight.Y, OrientedRectangleBorderLines.GetSlope(bottomRight, topRight));
				result = borderLine;
			}
			return result;
		}

		/// <summary>
		/// Zero width or height counts as simple whatever the orientation, so such boxes use the
		/// bounding rectangle instead of corner slopes.
		/// </summary>
		private static bool IsSimple(OrientedRectangle bounds)
		{
			return OrientedRectangleBorderLines.IsAxisParallel(bounds) || bounds.Height == 0.0 || bounds.Width == 0.0;
		}

		/// <summary>
		/// Near-equal Y is tested first, so two almost identical points give 0 rather than
		/// MaxValue. Both checks use the 0.001 tolerance of AreClose.
		/// </summary>
		private static double GetSlope(PointD a, PointD b)
		{
			bool flag = OrientedRectangleBorderLines.AreClose(a.Y, b.Y);
			double result;
			if (flag)
			{
				result = 0.0;
			}
			else
			{
				bool flag2 = OrientedRectangleBorderLines.AreClose(a.X, b.X);
				if (flag2)
				{
					result = double.MaxValue;
				}
				else
				{
					result = (b.Y - a.Y) / (b.X - a.X);
				}
			}
			return result;
		}

		private static bool AreClose(double a, double b)
		{
			return Math.Abs(a - b) < 0.001;
		}

		/// <summary>
		/// True when the up vector lies within 0.001 of (0, ±1) or (±1, 0), which covers all four
		/// quarter-turn orientations.
		/// </summary>
		private static bool IsAxisParallel(OrientedRectangle o)
		{
			double upX = o.UpX;
			double upY = o.UpY;
			return (OrientedRectangleBorderLines.AreClose(upX, 0.0) && (OrientedRectangleBorderLines.AreClose(upY, 1.0) || OrientedRectangleBorderLines.AreClose(upY, -1.0))) || (OrientedRectangleBorderLines.AreClose(upY, 0.0) && (OrientedRectangleBorderLines.AreClose(upX, 1.0) || OrientedRectangleBorderLines.AreClose(upX, -1.0)));
		}

		private sealed class ExtremePoints
		{
			private readonly PointD minYPoint;

			private readonly PointD maxYPoint;

			private readonly PointD minXPoint;

			private readonly PointD maxXPoint;

			/// <summary>
			/// Starts all four extremes at the first corner and scans the rest with strict
			/// comparisons, so on ties the earlier corner wins. A point that raises the max Y
			/// cannot lower the min Y, so the else-if misses no case, and the same holds for X.
			/// </summary>
			internal ExtremePoints(OrientedRectangle obb)
			{
				PointD[] array = RectangleOps.GetCorners(obb);
				this.minYPoint = array[0];
				this.maxYPoint = array[0];
				this.minXPoint = array[0];
				this.maxXPoint = array[0];
				for (int i = 1; i < array.Length; i++)
				{
					PointD pointD = array[i];
					bool flag = pointD.Y > this.maxYPoint.Y;
					if (flag)
					{
						this.maxYPoint = pointD;
					}
					else
					{
						bool flag2 = pointD.Y < this.minYPoint.Y;
						if (flag2)
						{
							this.minYPoint = pointD;
						}
					}
					bool flag3 = pointD.X < this.minXPoint.X;
					if (flag3)
					{
						this.minXPoint = pointD;
					}
					else
					{
						bool flag4 = pointD.X > this.maxXPoint.X;
						if (flag4)
						{
							this.maxXPoint = pointD;
						}
					}
				}
			}

			public PointD MinYPoint
			{
				get
				{
					return this.minYPoint;
				}
			}

			public PointD MaxYPoint
			{
				get
				{
					return this.maxYPoint;
				}
			}

			public PointD MinXPoint
			{
				get
				{
					return this.minXPoint;
				}
			}

			public PointD MaxXPoint
			{
				get
				{
					return this.maxXPoint;
				}
			}
		}
	}
}
