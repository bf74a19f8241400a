#region Using directives

using System;
using zaldaNia.Annotations;
using W3;

#endregion

namespace zaldaNia.Geometry
{
	/// <summary>
	/// Represents a segment of a straight line in the coordinate plane.
	/// </summary>
	public sealed class LineSegment : IPlaneObject
	{
		private readonly PointD startPoint;
		private readonly PointD endPoint;

		private RectD? bounds;
		private readonly double yIntercept;
		private readonly double slope;

		/// <summary>
		/// Creates a new instance representing a line segment from point <paramref name="p1"/> to <paramref name="p2"/>.
		/// </summary>
		/// <param name="p1">The start point</param>
		/// <param name="p2">The end point</param>
		public LineSegment(PointD p1, PointD p2)
		{
			startPoint = p1;
			endPoint = p2;
			// Equal X coordinates give no finite slope, so a vertical segment stores an extreme
			// value whose sign follows the Y direction, and a NaN intercept.
			if (p2.X == p1.X)
			{
				// A zero-length segment has p1.Y == p2.Y and therefore gets double.MinValue.
				slope = p1.Y < p2.Y ? double.MaxValue : double.MinValue;
				yIntercept = double.NaN;
			}
			else
			{
				// Example: (0,1) to (2,5) gives slope 2 and intercept 1.
				slope = (p2.Y - p1.Y) / (p2.X - p1.X);
				yIntercept = p1.Y - p1.X * Slope;
			}
		}

		internal LineSegment(double x1, double y1, double x2, double y2)
			: this(new PointD(x1, y1), new PointD(x2, y2))
		{
		}
	
		#region Horizontal, vertical and coordinate intervals

		/// <summary>
		/// Determines whether this segment is vertically oriented, i.e. the X coordinates of its
		/// two end points are equal within the given <paramref name="eps"/> tolerance.
		/// </summary>
		public bool IsVertical(double eps = 0.0d)
		{
			return IsVerticalSegment(FirstEndPoint, SecondEndPoint, eps);
		}

	    /// <summary>
	    /// Determines whether the given points form a vertical segment.
	    /// </summary>
	    /// <param name="p1">The first <see cref="PointD"/> to check.</param>
	    /// <param name="p2">The second <see cref="PointD"/> to check.</param>
	    /// <param name="eps">precision</param>
	    /// <returns><code>true</code> iff the points form a vertical line</returns>
		public static bool IsVerticalSegment(PointD p1, PointD p2, double eps = 0.0d)
		{
			return Math.Abs(p1.X - p2.X) <= eps;
		}

		/// <summary>
		/// Determines whether this segment is horizontally oriented, i.e. the Y coordinates of its
		/// two end points are equal within the given <paramref name="eps"/> tolerance.
		/// </summary>
		public bool IsHorizontal(double eps = 0.0d)
		{
			return IsHorizontalSegment(FirstEndPoint, SecondEndPoint, eps);
		}

	    /// <summary>
	    /// Determines whether the given points form a horizontal segment.
	    /// </summary>
	    /// <param name="p1">The first <see cref="PointD"/> to check.</param>
	    /// <param name="p2">The second <see cref="PointD"/> to check.</param>
	    /// <param name="eps">precision</param>
	    /// <returns><code>true</code> iff the points form a horizontal line</returns>
		public static bool IsHorizontalSegment(PointD p1, PointD p2, double eps = 0.0d)
		{
			return Math.Abs(p1.Y - p2.Y) <= eps;
		}

		/// <summary>
		/// Gets the first point of this segment.
		/// </summary>
		/// <value>
		/// The first point of this segment.
		/// </value>
		public PointD FirstEndPoint
		{
			get
			{
				return startPoint;
			}
		}
		
		/// <summary>
		/// Gets the second point of this segment.
		/// </summary>
		/// <value>
		/// The second point of this segment.
		/// </value>
		public PointD SecondEndPoint
		{
			get
			{
				return endPoint;
			}
		}

		/// <summary>
		/// Determines whether the given number is contained in the closed interval <code>[startPoint.y, endPoint.y]</code>,
		/// narrowed by the given <paramref name="eps"/> tolerance
		/// </summary>
		/// <param name="y">the coordinate to test for</param>
		/// <param name="eps">The tolerance - positive values shrink the interval</param>
		/// <returns><code>true</code> iff the above interval contains the given number</returns>
		public bool IsInYInterval(double y, double eps = 0.0d)
		{
			// A positive eps shrinks the interval from both ends, so if 2*eps exceeds the extent
			// the result is always false; a negative eps widens it.
			return startPoint.Y < endPoint.Y ? y >= startPoint.Y + eps && y <= endPoint.Y - eps :
				 y >= endPoint.Y + eps && y <= startPoint.Y - eps;
		}
		
		/// <summary>
		/// Determines whether the given number is contained in the closed interval <code>[startPoint.x, endPoint.x]</code>,
		/// narrowed by the given <paramref name="eps"/> tolerance
		/// </summary>
		/// <param name="x">the coordinate to test for</param>
		/// <param name="eps">The tolerance - positive values shrink the interval</param>
		/// <returns><code>true</code> iff the above interval contains the given number</returns>
		public bool IsInXInterval(double x, double eps = 0.0d)
		{
			// Same narrowing rule as IsInYInterval, applied to the X extent.
			return startPoint.X < endPoint.X ? x >= startPoint.X + eps && x <= endPoint.X - eps :
				 x >= endPoint.X + eps && x <= startPoint.X - eps;
		}

		#endregion

		#region Math helpers
	
		/// <summary>
		/// Gets the Y-intercept of this segment if it was extended to a line.
		/// </summary>
		/// <remarks>
		/// This is only valid if the segment is not vertical.
		/// </remarks>
		public double YIntercept
		{
			get
			{
				return yIntercept;
			}
		}

		/// <summary>
		/// Gets the slope of this segment if it was extended to a line.
		/// </summary>
		public double Slope
		{
			get
			{
				return slope;
			}
		}

		/// <summary>
		/// Computes the length of this segment.
		/// </summary>
		/// <returns>the length of this segment</returns>
		public double Length()
		{
			return GetPointVector().Length();
		}

		/// <summary>
		/// Returns a new <see cref="RectD"/> that represents the 
		/// axis aligned bounding box of this <see cref="LineSegment"/>.
		/// </summary>
		/// <returns>the bounding box</returns>
		public RectD Bounds
		{
			get
			{
				// The box is computed on first use and cached; this is sound because both end
				// points are readonly.
				if(!bounds.HasValue)
				{
					var x = startPoint.X < endPoint.X ? startPoint.X : endPoint.X;
					var xMax = startPoint.X > endPoint.X ? startPoint.X : endPoint.X;

					var y = startPoint.Y < endPoint.Y ? startPoint.Y : endPoint.Y;
					var yMax = startPoint.Y > endPoint.Y ? startPoint.Y : endPoint.Y;

					// Width and height are never negative, whatever the direction of the segment.
					bounds = new RectD(x, y, xMax - x, yMax - y);
				}
				return bounds.Value;
			}
		}

		/// <summary>
		/// Determines whether the provided <see cref="RectD"/> intersects this segment.
		/// </summary>
		/// <param name="box">The box</param>
		/// <returns>whether the two geometric objects intersect</returns>
		public bool Intersects(RectD box)
		{			
			return BoxIntersectsSegment(box, startPoint.X, startPoint.Y, endPoint.X, endPoint.Y);
		}

		/// <summary>
		/// Determines whether the given <paramref name="point"/> is contained in this segment.
		/// </summary>
		/// <param name="point">the point to test for</param>
		/// <param name="eps">the precision</param>
		/// <returns><code>true</code> iff the point is contained in this segment</returns>
		public bool Contains(PointD point, double eps = 0.0d)
		{
			// Moves to the lower-left corner of a square of side 2*eps centred on the point; the
			// helper below tests that square against the segment.
			var a = point.X - eps;
			var b = point.Y - eps;
			return Contains(a, b, eps);
		}
		#endregion

		#region Helpers
	    /// <summary>
	    /// Whether this segment intersects the given square box.
	    /// </summary>
	    /// <param name="x">The x coordinate of the low left corner of the box</param>
	    /// <param name="y">The y coordinate of the low left corner of the box</param>
	    /// <param name="eps">half of the width and height of the box</param>
	    /// <returns><code>true</code> iff the segment intersects the given box</returns>
		internal bool Contains(double x, double y, double eps)
		{
			// The box spans x..x+2*eps and y..y+2*eps, so eps of 0 reduces it to a single point.
			return BoxIntersectsSegment(x, y, x + 2 * eps, y + 2 * eps, startPoint.X, startPoint.Y, endPoint.X, endPoint.Y);
		}

		/// <summary>
		/// Determines whether the given <paramref name="box"/> intersects the segment between <paramref name="s"/>
		/// and <paramref name="t"/>.
		/// </summary>
		/// <param name="box">the box</param>
		/// <param name="s">the first point</param>
		/// <param name="t">the second point</param>
		/// <returns><code>true</code> iff the segment intersects the box</returns>
		public static bool BoxIntersectsSegment(RectD box, PointD s, PointD t)
		{
			return BoxIntersectsSegment(box, s.X, s.Y, t.X, t.Y);
		}

		/// <summary>
		/// Determines whether the given <paramref name="box"/> intersects the segment parameterized by (x1, y1) and (x2, y2).
		/// </summary>
		/// <param name="box">the box</param>
		/// <param name="x1">the x coordinate of the start point of the segment</param>
		/// <param name="y1">the y coordinate of the start point of the segment</param>
		/// <param name="x2">the x coordinate of the end point of the segment</param>
		/// <param name="y2">the y coordinate of the end point of the segment</param>
		/// <returns><code>true</code> iff the segment intersects the box</returns>
		public static bool BoxIntersectsSegment(RectD box, double x1, double y1, double x2, double y2)
		{
			return BoxIntersectsSegment(box.X, box.Y, box.X + box.Width, box.Y + box.Height, x1, y1, x2, y2);
		}

		/// <summary>
		/// Determines whether the box given by (boxX1, boxY1) and (boxX2, boxY2) intersects the segment parameterized by (sX1, sY1) and (sX2, sY2).
		/// </summary>
		/// <param name="boxX1">the x coordinate of the low left corner of the box</param>
		/// <param name="boxY1">the y coordinate of the low left corner of the box</param>
		/// <param name="boxX2">the x coordinate of the upper right corner of the box</param>
		/// <param name="boxY2">the Y coordinate of the upper right corner of the box</param>
		/// <param name="sX1">the x coordinate of the start point of the segment</param>
		/// <param name="sY1">the y coordinate of the start point of the segment</param>
		/// <param name="sX2">the x coordinate of the end point of the segment</param>
		/// <param name="sY2">the y coordinate of the end point of the segment</param>
		/// <returns><code>true</code> iff the segment intersects the box</returns>
		public static bool BoxIntersectsSegment(double boxX1, double boxY1, double boxX2, double boxY2, double sX1,
			double sY1, double sX2, double sY2)
		{
			return GeometryUtilities.LineIntersectsRectangle(Math.Min(boxX1, boxX2), Math.Min(boxY1, boxY2), Math.Max(boxX1, boxX2), Math.Max(boxY1, boxY2), sX1, sY1, sX2, sY2);
		}
		#endregion

		#region Calculations

		/// <summary>
		/// Computes the intersection point of the two given segments.
		/// </summary>
		/// <param name="s1">first segment</param>
		/// <param name="s2">second segment</param>
		/// <returns>the intersection point or <b>null</b> if there is no valid intersection point.</returns>
		[CanBeNull]
		public static PointD? GetIntersection([NotNull] LineSegment s1, [NotNull] LineSegment s2, double eps = 0.0d)
		{
			// Segments no longer than 2*eps count as points and are compared by their first end
			// point only.
			if (s1.Length() <= 2 * eps)
			{
				if (s2.Length() <= 2 * eps)
				{
					// Exact equality is used here, not eps, so two nearly equal degenerate points
					// give null.
					if (s1.FirstEndPoint != s2.FirstEndPoint)
					{
						return null;
					}
					else
					{
						return s1.FirstEndPoint;
					}
				}
				else
				{
					// A point lying within eps of an end point of the other segment is treated as
					// a shared end point rather than an intersection, so the result is null.
					if (s1.FirstEndPoint.DistanceTo(s2.FirstEndPoint) < eps ||
						s1.FirstEndPoint.DistanceTo(s2.SecondEndPoint) < eps)
					{
						return null;
					}
					else if (!s2.Contains(s1.FirstEndPoint, 0))
					{
						return null;
					}
					else
					{
						return s1.FirstEndPoint;
					}
				}
			}
			else if (s2.Length() <= 2 * eps)
			{
				if (s2.FirstEndPoint.DistanceTo(s1.FirstEndPoint) < eps ||
					s2.FirstEndPoint.DistanceTo(s1.SecondEndPoint) < eps)
				{
					return null;
				}
				else if (!s1.Contains(s2.FirstEndPoint, 0))
				{
					return null;
				}
				else
				{
					return s2.FirstEndPoint;
				}
			}
			var p1 = s1.FirstEndPoint;
			var p2x = s1.SecondEndPoint.X - s1.FirstEndPoint.X;
			var p2y = s1.SecondEndPoint.Y - s1.FirstEndPoint.Y;
			var p3 = s2.FirstEndPoint;
			var p4x = s2.SecondEndPoint.X - s2.FirstEndPoint.X;
			var p4y = s2.SecondEndPoint.Y - s2.FirstEndPoint.Y;
			
			// This is the cross product of the two direction vectors; it is zero when the segments
			// are parallel or collinear.
			var denominater = p2x * p4y - p2y * p4x;
			//Test if the segments are parallel or collinear
			if (Math.Abs(denominater) <= eps)
			{
				// With a tolerance, parallel or nearly parallel segments are never reported as
				// intersecting.
				if (eps > 0)
				{
					return null;
				}
				// The cross product of s1's direction with the offset to s2's start is nonzero
				// when the lines are distinct parallels.
				if (Math.Abs((s2.FirstEndPoint.Y - s1.FirstEndPoint.Y) * p2x - (s2.FirstEndPoint.X - s1.FirstEndPoint.X) * p2y) > 0)
				{
					// parallel
					return null;
				}
				// check intervals
				double s1min, s1max;
				double s2min, s2max;
				// Projects onto the axis along which s1 extends more, so that the interval
				// comparison stays meaningful for steep segments.
				if (Math.Abs(p2x) >= Math.Abs(p2y))
				{
					// project onto x axis
					s1min = Math.Min(s1.FirstEndPoint.X, s1.SecondEndPoint.X);
					s1max = Math.Max(s1.FirstEndPoint.X, s1.SecondEndPoint.X);
					s2min = Math.Min(s2.FirstEndPoint.X, s2.SecondEndPoint.X);
					s2max = Math.Max(s2.FirstEndPoint.X, s2.SecondEndPoint.X);
				}
				else
				{
					// project onto y axis
					s1min = Math.Min(s1.FirstEndPoint.Y, s1.SecondEndPoint.Y);
					s1max = Math.Max(s1.FirstEndPoint.Y, s1.SecondEndPoint.Y);
					s2min = Math.Min(s2.FirstEndPoint.Y, s2.SecondEndPoint.Y);
					s2max = Math.Max(s2.FirstEndPoint.Y, s2.SecondEndPoint.Y);
				}
				// Collinear segments yield a point only when they merely touch at one end;
				// overlapping or disjoint segments return null.
				if (s1max == s2min)
				{
					// only the lower endpoint of l2 is the node point
					return (Math.Abs(p2x) >= Math.Abs(p2y) ? s2.FirstEndPoint.X : s2.FirstEndPoint.Y) == s2min ? s2.FirstEndPoint : s2.SecondEndPoint;
				}
				else if (s2max == s1min)
				{
					// only the lower endpoint of l1 is the node point
					return (Math.Abs(p2x) >= Math.Abs(p2y) ? s1.FirstEndPoint.X : s1.FirstEndPoint.Y) == s1min ? s1.FirstEndPoint : s1.SecondEndPoint;
				}
				else
				{
					return null;
				}
			}
			else
			{
				var p13x = p3.X - p1.X;
				var p13y = p3.Y - p1.Y;
				// ta and tb are the parameters along s1 and s2, where 0 is the first end point and
				// 1 the second.
				var ta = (p13x * p4y - p13y * p4x) / denominater;
				var tb = (p13x * p2y - p13y * p2x) / denominater;
				//Test if intersection point outside the segments
				var epsRatioA = eps / s1.Length();
				var epsRatioB = eps / s2.Length();
				if (ta >= epsRatioA && ta <= 1 - epsRatioA && tb >= epsRatioB && tb <= 1 - epsRatioB)
				{
					var i = p1.X + ta * p2x;
					var y = p1.Y + ta * p2y;
					return new PointD(i, y);
				}
			}
			return null;
		}

		#endregion

		[NotNull]
		internal MutableVector2D GetPointVector()
		{
			// The vector runs between the two end points; Length depends only on its magnitude.
			return new MutableVector2D(endPoint, startPoint);
		}

		/// <summary>
		/// Gets the distance between the x-coordinates of both endpoints.
		/// </summary>
		public double DeltaX => endPoint.X - startPoint.X;

		/// <summary>
		/// Gets the distance between the y-coordinates of both endpoints.
		/// </summary>
		public double DeltaY => endPoint.Y - startPoint.Y;

		/// <summary>
		/// Computes the string representation
		/// </summary>
		/// <returns>the string representation</returns>
		[NotNull]
		public override string ToString()
		{
			return "SP: "+startPoint.ToString() + " TP: "+endPoint.ToString();
		}

		/// <summary>The vector from the first to the second end point.</summary>
		internal W3.Vector2D ToVector()
		{
			return new W3.Vector2D(SecondEndPoint, FirstEndPoint);
		}
	}
}
