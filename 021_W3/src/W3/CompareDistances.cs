/*
 * Scores how much two oriented rectangles, or a rectangle and a line segment, overlap: 0 when they
 * do not meet, 1 for containment or equality. Rectangles whose up vector exactly matches an axis
 * direction are turned into plain boxes through the static tmpRect and handled with box
 * arithmetic. Other rectangle pairs build the intersection polygon from edge crossings and
 * contained corners, sort it by angle and take its shoelace area. Segment scores clip the segment
 * against the rectangle edges in GetSegmentIntersections and blend clipped length with closeness
 * to the centre.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Convenience methods for comparing lines and rects.
	/// </summary>
	internal sealed class CompareDistances
	{
		private CompareDistances()
		{
		}

		/// <summary>
		/// Writes the box covered by rect into tmpRect as corner x/y plus width/height. For up
		/// (0,-1), anchor (10,20), width 4 and height 3, the box is x 10, y 17, 4 by 3. For the two
		/// sideways up vectors, width and height swap. An up vector that matches none of the four
		/// cases leaves tmpRect unchanged, so callers check IsAxisParallel first.
		/// </summary>
		private static void ToAxisParallelRect(IOrientedRectangle rect)
		{
			if (rect.UpX == 0 && rect.UpY == -1)
			{
				tmpRect.x = rect.AnchorX;
				tmpRect.y = rect.AnchorY - rect.Height;
				tmpRect.height = rect.Height;
				tmpRect.width = rect.Width;
			}
			else if (rect.UpX == 0 && rect.UpY == 1)
			{
				tmpRect.x = rect.AnchorX - rect.Width;
				tmpRect.y = rect.AnchorY;
				tmpRect.height = rect.Height;
				tmpRect.width = rect.Width;
			}
			else if (rect.UpX == 1 && rect.UpY == 0)
			{
				tmpRect.x = rect.AnchorX;
				tmpRect.y = rect.AnchorY;
				tmpRect.height = rect.Width;
				tmpRect.width = rect.Height;
			}
			else if (rect.UpX == -1 && rect.UpY == 0)
			{
				tmpRect.x = rect.AnchorX - rect.Height;
				tmpRect.y = rect.AnchorY - rect.Width;
				tmpRect.height = rect.Width;
				tmpRect.width = rect.Height;
			}
		}

		/// <summary>
		/// The comparisons are exact, so an up vector like (0.9999999, 0) counts as rotated and
		/// takes the polygon path.
		/// </summary>
		private static bool IsAxisParallel(IOrientedRectangle rect)
		{
			return (rect.UpX == 0 && rect.UpY == -1) || (rect.UpX == 0 && rect.UpY == 1) || (rect.UpX == -1 && rect.UpY == 0) || (rect.UpX == 1 && rect.UpY == 0);
		}

		/// <summary>
		/// Returns 1 when either rectangle contains the other (tolerance 0.001) or they are equal.
		/// Otherwise it returns the intersection area divided by the smaller rectangle's area, or 0
		/// when they do not meet.
		/// </summary>
		internal static double CompareRects(IOrientedRectangle r1, IOrientedRectangle r2)
		{
			if (IsAxisParallel(r1) && IsAxisParallel(r2))
			{
				// r1's box is copied into locals because converting r2 reuses tmpRect and would
				// overwrite it.
				ToAxisParallelRect(r1);
				double x1 = tmpRect.x;
				double y1 = tmpRect.y;
				double width1 = tmpRect.width;
				double height1 = tmpRect.height;
				ToAxisParallelRect(r2);
				return CompareAxisParallelRects(x1, y1, width1, height1, tmpRect.x, tmpRect.y, tmpRect.width, tmpRect.height);
			}
			if (RectangleGeometry.Contains(r1, r2, 0.001) || RectangleGeometry.Contains(r2, r1, 0.001) || r2.Equals(r1))
			{
				return 1;
			}
			// The result holds the vertices of the convex overlap region, already in angle order,
			// or null when no edges cross and no corner lies inside the other rectangle.
			PointD[] s = GetIntersectionPolygon(r1, r2);
			if (s != null)
			{
				// Shoelace formula over the ordered vertices. For (0,0),(1,0),(1,1),(0,1) the
				// terms are 0, 2, 0 and 0, so the area is 2 * 0.5 = 1. Abs makes the result
				// independent of winding direction.
				double sum = 0;
				for (int i = 0; i < s.Length; i++)
				{
					int im1 = (i + 1) % s.Length;
					sum += (s[i].X + s[im1].X) * (s[im1].Y - s[i].Y);
				}
				sum = System.Math.Abs(sum * 0.5);
				double solution1 = sum / (r1.Width * r1.Height);
				double solution2 = sum / (r2.Width * r2.Height);
				// Taking the larger of the two ratios measures the overlap relative to the smaller
				// rectangle.
				return System.Math.Max(solution1, solution2);
			}
			return 0;
		}

		internal static double CompareRects(IOrientedRectangle r1, RectD r2)
		{
			return CompareRects(r1, new OrientedRectangle(r2));
		}

		/// <summary>
		/// Containment is tested by checking that the other box's top-left and bottom-right corners
		/// lie inside. For (0,0,10,10) and (5,0,10,10) the overlap is 5 by 10 = 50, and both ratios
		/// are 50/100, giving 0.5.
		/// </summary>
		private static double CompareAxisParallelRects(double x, double y, double w, double h, double ox, double oy, double ow, double oh)
		{
			if (RectangleOps.Contains(x, y, w, h, ox, oy) && RectangleOps.Contains(x, y, w, h, ox + ow, oy + oh) ||
				 (RectangleOps.Contains(ox, oy, ow, oh, x, y) && RectangleOps.Contains(ox, oy, ow, oh, x + w, y + h)) ||
				 (x == ox && y == oy && w == ow && h == oh))
			{
				return 1;
			}
			if (Intersects(x, y, w, h, ox, oy, ow, oh))
			{
				double xmax = System.Math.Max(x, ox);
				double ymax = System.Math.Max(y, oy);
				double intersectionWidth = System.Math.Min(x + w, ox + ow) - xmax;
				double intersectionHeight = System.Math.Min(y + h, oy + oh) - ymax;
				double intersection = intersectionWidth * intersectionHeight;
				return System.Math.Max(intersection / (w * h), intersection / (ow * oh));
			}
			return 0;
		}

		/// <summary>
		/// The comparisons are strict, so boxes that share only an edge or a corner do not
		/// intersect and score 0.
		/// </summary>
		private static bool Intersects(double x1, double y1, double w1, double h1, double x2, double y2, double w2, double h2)
		{
			return x1 + w1 > x2 && y1 + h1 > y2 && x1 < x2 + w2 && y1 < y2 + h2;
		}

		private sealed class MutableRect
		{
			internal double x, y;
			internal double width, height;

			public MutableRect(double x, double y, double width, double height)
			{
				this.x = x;
				this.y = y;
				this.width = width;
				this.height = height;
			}
		}

		private static readonly MutableRect tmpRect = new MutableRect(0, 0, 0, 0);

		/// <summary>
		/// Holds four corner x/y pairs in perimeter order. GetCorners or GetBoxCorners fills it
		/// before GetSegmentIntersections reads it.
		/// </summary>
		private static readonly double[] GetIntersectionArea_MyPointCache = new double[8];

		/// <summary>
		/// Collects each crossing between the four edges of one rectangle and the four of the
		/// other; edges run from corner i to corner i+1, wrapping via % 8. It also collects each
		/// corner of one rectangle that lies inside the other. IntersectSegments rejects crossings
		/// at edge endpoints, so corners enter only through the containment loop. Sorting by angle
		/// around the centroid walks the convex region's boundary, which the shoelace sum needs.
		/// </summary>
		private static PointD[] GetIntersectionPolygon(IOrientedRectangle r1, IOrientedRectangle r2)
		{
			AngleComparer cc = new AngleComparer();
			double[] c1 = RectangleGeometry.GetCoordinates(r1);
			double[] c2 = RectangleGeometry.GetCoordinates(r2);
			YList<PointD> il = new YList<PointD>();

			//Intersection points of rect segments
			for (int i1 = 0; i1 < 7; i1 += 2)
			{
				double x1 = c1[i1 + 0];
				double y1 = c1[i1 + 1];
				double x2 = c1[(i1 + 2) % 8];
				double y2 = c1[(i1 + 3) % 8];
				for (int i2 = 0; i2 < 7; i2 += 2)
				{
					double x3 = c2[i2 + 0];
					double y3 = c2[i2 + 1];
					double x4 = c2[(i2 + 2) % 8];
					double y4 = c2[(i2 + 3) % 8];
					PointD? pi = IntersectSegments(x1, y1, x2, y2, x3, y3, x4, y4);
					if (pi != null)
					{
						il.Add(pi.Value);
					}
				}
			}

			//Points of one rect inside the other
			for (int i1 = 0; i1 < 7; i1 += 2)
			{
				if (RectangleGeometry.Contains(r1, c2[i1], c2[i1 + 1], 0.001))
				{
					il.Add(new PointD(c2[i1], c2[i1 + 1]));
				}
				if (RectangleGeometry.Contains(r2, c1[i1], c1[i1 + 1], 0.001))
				{
					il.Add(new PointD(c1[i1], c1[i1 + 1]));
				}
			}

			if (il.Count == 0)
			{
				return null;
			}
			PointD[] points = il.ToArray();
			// Center must be set before sorting, because Compare measures every angle from it.
			cc.Center = GetCentroid(points);
			ArrayOps.StableSort(points, new Comparison<PointD>(cc.Compare));
			return points;
		}

		private sealed class AngleComparer
		{
			public PointD Center;
			public AngleComparer()
			{
			}

			/// <summary>
			/// Orders points by the direction from the point to Center, measured from (0,-1) and
			/// mapped into (0, 2π].
			/// </summary>
			internal int Compare(PointD o1, PointD o2)
			{
				PointD a = o1;
				PointD b = o2;
				double ax = Center.X - a.X;
				double ay = Center.Y - a.Y;
				double bx = Center.X - b.X;
				double by = Center.Y - b.Y;
				// -ay divided by the length is the cosine between (ax, ay) and (0,-1), since their
				// dot product is -ay.
				double C1 = -ay / System.Math.Sqrt(ax * ax + ay * ay);
				double C2 = -by / System.Math.Sqrt(bx * bx + by * by);
				double angle1 = System.Math.Acos(C1);
				double angle2 = System.Math.Acos(C2);
				// The cross product of (0,-1) and (ax, ay) equals ax, and for ax <= 0 the angle is
				// reflected. Thus (1,0) keeps π/2 while (-1,0) becomes 3π/2, and (0,-1) itself
				// gets 2π rather than 0.
				if (!IsPositiveCrossProduct(0, -1, ax, ay))
				{
					angle1 = 2 * System.Math.PI - angle1;
				}
				if (!IsPositiveCrossProduct(0, -1, bx, by))
				{
					angle2 = 2 * System.Math.PI - angle2;
				}
				return IEnumerableExtensions.Compare(angle1, angle2);
			}
		}

		/// <summary>
		/// Returns the plain average of the points, not the area centroid, so duplicate points pull
		/// it toward themselves. An empty array yields NaN coordinates.
		/// </summary>
		private static PointD GetCentroid(PointD[] points)
		{
			double x = 0;
			double y = 0;
			for (int i = 0; i < points.Length; i++)
			{
				x += points[i].X;
				y += points[i].Y;
			}
			return new PointD(x / points.Length, y / points.Length);
		}

		/// <summary>
		/// Z component of the 2D cross product; collinear vectors give 0 and return false.
		/// </summary>
		public static bool IsPositiveCrossProduct(double x1, double y1, double x2, double y2)
		{
			return x1 * y2 - y1 * x2 > 0;
		}

		/// <summary>
		/// Returns 0 if the segment misses the rectangle (tolerance 0.001) and 1 for a zero-size
		/// rectangle. Otherwise the score is three parts closeness of the clipped segment to the
		/// centre and one part clipped length over the diagonal. For a 4 by 3 rectangle crossed
		/// through its centre parallel to the width, that is (3 * 1 + 4/5) / 4 = 0.95.
		/// </summary>
		internal static double CompareRectAndSegment(IOrientedRectangle rect, LineSegment segment)
		{
			if (IsAxisParallel(rect))
			{
				ToAxisParallelRect(rect);
				return CompareBoxAndSegment(tmpRect.x, tmpRect.y, tmpRect.width, tmpRect.height, segment.FirstEndPoint.X, segment.FirstEndPoint.Y, segment.SecondEndPoint.X, segment.SecondEndPoint.Y);
			}
			if (!RectangleOps.IntersectsSegment(rect, segment, 0.001))
			{
				return 0;
			}
			double width = rect.Width;
			double height = rect.Height;
			if (width == 0 && height == 0)
			{
				return 1;
			}
			PointD center = rect.GetCenter();
			// The centre-to-anchor distance is half the diagonal, the farthest any point of the
			// rectangle lies from the centre, and it normalizes the centre distance.
			double diagonalLength = Distance(center, rect.GetAnchor());
			double rectDiagonal = System.Math.Sqrt(width * width + height * height);
			double y34 = segment.FirstEndPoint.Y;
			double x34 = segment.FirstEndPoint.X;
			double x52 = segment.SecondEndPoint.X;
			double y52 = segment.SecondEndPoint.Y;
			GetCorners(rect, GetIntersectionArea_MyPointCache);
			PointD[] intersectionPoints = GetSegmentIntersections(GetIntersectionArea_MyPointCache, x34, y34, x52, y52);
			PointD s, t;
			// With no edge crossings, the segment, already known to meet the rectangle, lies
			// inside it, so the whole segment counts. With one crossing, the first endpoint is
			// kept if inside, otherwise the second.
			if (intersectionPoints == null)
			{
				s = segment.FirstEndPoint;
				t = segment.SecondEndPoint;
			}
			else if (intersectionPoints.Length == 1)
			{
				s = RectangleGeometry.Contains(rect, x34, y34, 0.001) ? segment.FirstEndPoint : segment.SecondEndPoint;
				t = intersectionPoints[0];
			}
			else
			{
				s = intersectionPoints[0];
				t = intersectionPoints[1];
			}
			double lengthRatio = Distance(s, t) / rectDiagonal;
			double centerRatio = 1 - center.DistanceToSegment(s, t) / diagonalLength;
			return (3 * centerRatio + 1 * lengthRatio) / 4.0;
		}

		/// <summary>
		/// Writes the corners in perimeter order: the anchor, the anchor plus up * height, that
		/// point plus the right vector (-uy, ux) * width, and the anchor plus right * width. For up
		/// (0,-1), anchor (0,10), width 4 and height 3, this gives (0,10), (0,7), (4,7), (4,10).
		/// </summary>
		private static void GetCorners(IOrientedRectangle rect, double[] res)
		{
			double ux = rect.UpX;
			double uy = rect.UpY;
			double h = rect.Height;
			double w = rect.Width;
			double ax = rect.AnchorX;
			double ay = rect.AnchorY;
			double x1 = ax + ux * h;
			double y1 = ay + uy * h;
			double x2 = ax + ux * h - uy * w;
			double y2 = ay + uy * h + ux * w;
			double x3 = ax - uy * w;
			double y3 = ay + ux * w;
			res[0] = ax;
			res[1] = ay;
			res[2] = x1;
			res[3] = y1;
			res[4] = x2;
			res[5] = y2;
			res[6] = x3;
			res[7] = y3;
		}

		/// <summary>
		/// Box corners in the same perimeter order, rising in y first, so consecutive pairs are
		/// edges.
		/// </summary>
		private static void GetBoxCorners(double x, double y, double width, double height, double[] res)
		{
			res[0] = x;
			res[1] = y;
			res[2] = x;
			res[3] = y + height;
			res[4] = x + width;
			res[5] = y + height;
			res[6] = x + width;
			res[7] = y;
		}

		/// <summary>
		/// Box form of CompareRectAndSegment with the same 3:1 weighting. Half the diagonal is the
		/// distance from the centre to (x, y).
		/// </summary>
		private static double CompareBoxAndSegment(double x, double y, double width, double height, double x3, double y3, double x4, double y4)
		{
			if (!LineSegment.BoxIntersectsSegment(x, y, x + width, y + height, x3, y3, x4, y4))
			{
				return 0;
			}
			if (height == 0 && width == 0)
			{
				return 1;
			}
			double rectCenterX = x + width * 0.5;
			double rectCenterY = y + height * 0.5;
			double diagonalLength = Distance(new PointD(rectCenterX, rectCenterY), new PointD(x, y));
			double rectDiagonal = System.Math.Sqrt(width * width + height * height);
			double[] points = GetIntersectionArea_MyPointCache;
			GetBoxCorners(x, y, width, height, points);
			PointD[] intersectionPoints = GetSegmentIntersections(points, x3, y3, x4, y4);
			PointD s = new PointD(x3, y3);
			PointD t = new PointD(x4, y4);
			PointD a, b;
			if (intersectionPoints == null)
			{
				a = s;
				b = t;
			}
			else if (intersectionPoints.Length == 1)
			{
				a = RectangleOps.Contains(x, y, width, height, x3, y3) ? s : t;
				b = intersectionPoints[0];
			}
			else
			{
				a = intersectionPoints[0];
				b = intersectionPoints[1];
			}
			double lengthRatio = Distance(a, b) / rectDiagonal;
			double centerRatio = 1 - new PointD(rectCenterX, rectCenterY).DistanceToSegment(a, b) / diagonalLength;
			return (3 * centerRatio + 1 * lengthRatio) / 4.0;
		}

		private static double Distance(PointD a, PointD b)
		{
			PointD sub = a - b;
			return System.Math.Sqrt(sub.X * sub.X + sub.Y * sub.Y);
		}

		/// <summary>
		/// Walks each edge from corner i to the next, wrapping to the first, and collects where the
		/// segment crosses it. Crossings at edge endpoints are rejected by IntersectSegments, so a
		/// segment through a corner is caught by testing it against a 0.02-wide box around that
		/// corner. Collection stops at two points, and the method returns null when none are found.
		/// </summary>
		private static PointD[] GetSegmentIntersections(double[] c1, double x34, double y34, double x52, double y52)
		{
			YList<PointD> il = new YList<PointD>();
			double eps = 0.01;
			for (int i = 0; i < c1.Length; i += 2)
			{
				double x1 = c1[i];
				double y1 = c1[i + 1];
				int j = (i + 2) % c1.Length;
				double x2 = c1[j];
				double y2 = c1[j + 1];
				PointD? pi = IntersectSegments(x1, y1, x2, y2, x34, y34, x52, y52);
				if (pi != null)
				{
					il.Add(pi.Value);
				}
				else if (LineSegment.BoxIntersectsSegment(x1 - eps, y1 - eps, x1 - eps + 2 * eps, y1 - eps + 2 * eps, x34, y34, x52, y52))
				{
					//We are on the corner of the rectangle.
					il.Add(new PointD(x1, y1));
				}

				if (il.Count == 2)
				{
					break;
				}
			}

			if (il.Count == 0)
			{
				return null;
			}
			else
			{
				PointD[] points = new PointD[il.Count];
				int q = 0;
				foreach (PointD p in il)
				{
					points[q++] = p;
				}
				return points;
			}
		}

		/// <summary>
		/// Intersects segment U-V with segment (x1,y1)-(x2,y2) through slope-intercept forms. It
		/// returns null for equal slopes, or for a crossing not strictly inside both x ranges by
		/// 1e-8. For U (0,0), V (2,2) and (0,2)-(2,0), the slopes are 1 and -1 and the intercepts 0
		/// and 2. So x = (2 - 0) / (1 + 1) = 1 and the result is (1,1).
		/// </summary>
		private static PointD? IntersectSegments(double Ux, double Uy, double Vx, double Vy,
					 double x1, double y1, double x2, double y2)
		{
			bool rectVertical = System.Math.Abs(Ux - Vx) < 1.0e-08;
			bool lineVertical = System.Math.Abs(x1 - x2) < 1.0e-08;

			//check and swap coordinates for othogonal lines
			if (lineVertical)
			{
				// Swapping puts the vertical segment in U-V, so the vertical branch handles only
				// one layout.
				double t = Ux;
				Ux = x1;
				x1 = t;
				double ty = Uy;
				Uy = y1;
				y1 = ty;
				double twx = Vx;
				Vx = x2;
				x2 = twx;
				double twy = Vy;
				Vy = y2;
				y2 = twy;
			}

			// If both segments are vertical, x1 and x2 lie within 1e-8 of each other, so no Ux is
			// strictly between them and the result is null.
			if (lineVertical || rectVertical)
			{
				// no general case; rect or segment are vertical

				// check if the vertical line lies strictly within the x range of the other segment
				if (!IsStrictlyBetween(x1, x2, Ux))
				{
					return null;
				}
				// ok here line is vertical and the line intersects with X = Ux + 0
				// now look for Y coordinate
				double a2 = GetSlope(x1, y1, x2, y2);
				if (double.IsInfinity(a2) || double.IsNaN(a2))
				{
					return null;
				}
				// y = a2 * x + b2 ; for vertical line x = 0
				double b2 = GetIntercept(x1, y1, x2, a2);
				if (double.IsInfinity(b2) || double.IsNaN(b2))
				{
					return null;
				}
				// now intercect
				double y = b2 + a2 * Ux;
				// Ok here line intersects OzX with y and then Y is known
				if (!IsInRange(Uy, Vy, y))
				{
					return null;
				}
				return new PointD(Ux, y);
			}

			double a1 = GetSlope(Ux, Uy, Vx, Vy);
			double a3 = GetSlope(x1, y1, x2, y2);
			// Only exactly equal slopes count as parallel.
			if (a1 == a3)
			{
				// both parallels, so no intersect
				return null;
			}

			double b1 = GetIntercept(Ux, Uy, Vx, a1);
			double b3 = GetIntercept(x1, y1, x2, a3);

			// crossing
			double x = (b3 - b1) / (a1 - a3);

			if (IsStrictlyBetween(Ux, Vx, x) && IsStrictlyBetween(x1, x2, x))
			{
				// cross inside lines (if possible)
				double y = x * a1 + b1;

				return new PointD(x, y);
			}
			return null;
		}

		/// <summary>
		/// Tests, regardless of argument order, that c lies inside the interval between a and b
		/// shrunk by 1e-8 at both ends. IsInRange applies the identical rule.
		/// </summary>
		private static bool IsStrictlyBetween(double a, double b, double c)
		{
			return (a < b)
				? (c > a + 1.0e-08 && c < b - 1.0e-08)
				: (c > b + 1.0e-08 && c < a - 1.0e-08);
		}

		private static bool IsInRange(double a, double b, double c)
		{
			return (a < b)
				? (c > a + 1.0e-08 && c < b - 1.0e-08)
				: (c > b + 1.0e-08 && c < a - 1.0e-08);
		}

		/// <summary>
		/// For equal x values it returns double.MaxValue when rising and double.MinValue, the most
		/// negative double, otherwise, instead of dividing by zero.
		/// </summary>
		private static double GetSlope(double x1, double y1, double x2, double y2)
		{
			return (x1 == x2) ? (y1 < y2 ? double.MaxValue : double.MinValue) : (y2 - y1) / (x2 - x1);
		}

		/// <summary>
		/// Returns NaN for a vertical segment, which the vertical branch of IntersectSegments
		/// checks for.
		/// </summary>
		private static double GetIntercept(double x1, double y1, double x2, double a)
		{
			return (x1 == x2) ? double.NaN : y1 - x1 * a;
		}
	}
}
