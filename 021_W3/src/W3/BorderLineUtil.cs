using System;
using System.Collections.Generic;
using zaldaNia.Layout.Radial;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Algorithms;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace W3
{
	/// <summary>
	/// Static helpers that model shapes as four border lines, in the fixed order top, right,
	/// bottom, left, and test them for overlap.
	/// </summary>
	internal sealed class BorderLineUtil
	{

		private BorderLineUtil()
		{
			// no instantiation
		}

		/// <summary>
		/// Check whether the segment might intersect the border line by calculating intersections with the
		/// surrounding rectangles.
		/// </summary>
		internal static bool SegmentIntersects(LineSegment segment, BorderLine[] bl)
		{
			// do not validate projection lines that have no length
			if (segment.Length() <= 0.001)
			{
				// Segments of length 0.001 or less never count as intersecting.
				return false;
			}

			return Overlaps(GetSegmentBorderLines(segment), bl);
		}

		internal static bool RectangleIntersects(IOrientedRectangle rect, BorderLine[] bl)
		{
			return Overlaps(GetOrientedBorderLines(rect), bl);
		}

		internal static bool PointIntersects(PointD p, BorderLine[] bl)
		{
			// A point is tested as a 0.2 by 0.2 square centred on it, so that the overlap test has
			// a nonzero area.
			return Overlaps(GetRectangleBorderLines(new RectD(p.X - 0.1, p.Y - 0.1, 0.2, 0.2)), bl);
		}

		internal static void MergeBlockers(BorderLine allowed, IList<Blocker> blockers, Direction dir)
		{
			foreach (Blocker b in blockers)
			{
				b.Restrict(allowed, dir);
			}
		}


		/// <summary>
		/// Graph blockers use infinite border lines, we need at least one delimiting border line
		/// thus this method
		/// </summary>
		/// <param name="box"></param>
		/// <param name="dir"></param>
		/// <returns></returns>
		internal static BorderLine CreateBoxBorderLine(RectD box, Direction dir)
		{
			// The line starts infinite toward the travel direction. Only the span covered by the
			// box is then capped at the box's far side in that direction.
			BorderLine borderLine = new BorderLine(double.MinValue, double.MaxValue, (IsPositiveDirection(dir)
				? double.MinValue
				: double.MaxValue));

			if (Direction.Right.Equals(dir))
			{
				borderLine.SetMaxValue(box.Y, box.Y + box.Height, box.X + box.Width);
			}
			else if (Direction.Left.Equals(dir))
			{
				borderLine.SetMinValue(box.Y, box.Y + box.Height, box.X);
			}
			else if (Direction.Down.Equals(dir))
			{
				borderLine.SetMaxValue(box.X, box.X + box.Width, box.Y + box.Height);
			}
			else if (Direction.Up.Equals(dir))
			{
				borderLine.SetMinValue(box.X, box.X + box.Width, box.Y);
			}
			return borderLine;
		}


		/// <summary>
		/// Calculate stepped border line so that boxes may be passed without
		/// introducing additional bends.
		/// </summary>
		/// <param name="boxes"></param>
		/// <param name="dir"></param>
		/// <param name="ignoreBoxes">whether we want boxes to be ignored</param>
		/// <returns></returns>
		internal static BorderLine CreateSteppedBorderLine(IList<Blocker> boxes, Direction dir, bool ignoreBoxes)
		{
			double value = 0;
			if (ignoreBoxes)
			{
				// When boxes are ignored, the line starts at the extreme end opposite the travel
				// direction. Otherwise it starts at the nearest box edge facing the travel
				// direction.
				value = IsPositiveDirection(dir) ? double.MinValue : double.MaxValue;
			}
			else
			{
				double min = IsPositiveDirection(dir) ? double.MaxValue : double.MinValue;
				foreach (Blocker bounds in boxes)
				{
					RectD box = bounds.Bounds;
					if (Direction.Right.Equals(dir))
					{
						min = Math.Min(min, box.X);
					}
					else if (Direction.Left.Equals(dir))
					{
						min = Math.Max(min, box.X + box.Width);
					}
					else if (Direction.Down.Equals(dir))
					{
						min = Math.Min(min, box.Y);
					}
					else if (Direction.Up.Equals(dir))
					{
						min = Math.Max(min, box.Y + box.Height);
					}
				}
				value = min;
			}

			BorderLine borderLine = new BorderLine(double.MinValue, double.MaxValue, value);
			// Each blocker then lowers or raises the line only where it actually covers the line's
			// range.
			MergeBlockers(borderLine, boxes, dir);
			return borderLine;
		}

		private static bool IsPositiveDirection(Direction dir)
		{
			return Direction.Right.Equals(dir) || Direction.Down.Equals(dir);
		}


		/// <summary>
		/// Checks whether the areas enclosed by both sets of border lines overlap.
		/// </summary>
		private static bool Overlaps(BorderLine[] part1, BorderLine[] part2)
		{
			BorderLine up1, right1, down1, left1;
			up1 = part1[0];
			right1 = part1[1];
			down1 = part1[2];
			left1 = part1[3];
			BorderLine up2, right2, down2, left2;
			up2 = part2[0];
			right2 = part2[1];
			down2 = part2[2];
			left2 = part2[3];

			// Both shapes must overlap on both axes, which takes four strict checks. Touching
			// borders, at distance 0, do not count as overlap.
			bool ret = down1.GetDistanceTo(up2) < 0
				&& down2.GetDistanceTo(up1) < 0
				&& right1.GetDistanceTo(left2) < 0
				&& right2.GetDistanceTo(left1) < 0;
			return ret;
		}

		internal static BorderLine[] GetSegmentBorderLines(LineSegment segment)
		{
			MutableVector2D rot = segment.GetPointVector().Rotated(-Math.PI/2); // -90deg
			// The segment is turned into a rectangle 0.001 thick, rotated to follow the segment,
			// so it can reuse the rectangle logic.
			return GetOrientedBorderLines(RectangleOps.CreateAlongDirection(segment.FirstEndPoint, new SizeD(segment.Length(), 0.001), rot));
		}

		internal static BorderLine[] GetOrientedBorderLines(IOrientedRectangle rect)
		{
			// The shape is grown by 0.1 on every side, so shapes that exactly touch still register
			// as overlapping.
			rect = GrowOrientedBounds(rect, 0.1);
			if (IsAxisAlignedOrDegenerate(rect))
			{
				return GetRectangleBorderLines(rect.GetBounds());
			}
			RectangleCorners corners = new RectangleCorners(rect);
			//create 4 border lines in the order top, right, bottom, left
			BorderLine border0, border1, border2, border3;
			border0 = CreateSlopedTopBorder(corners);
			border2 = CreateSlopedBottomBorder(corners);
			border3 = CreateSlopedLeftBorder(corners);
			border1 = CreateSlopedRightBorder(corners);
			return new BorderLine[] {border0, border1, border2, border3};
		}


		internal static BorderLine[] GetRectangleBorderLines(RectD rect)
		{
			BorderLine up, right, down, left;
			up = CreateTopBorder(rect);
			down = CreateBottomBorder(rect);
			left = CreateLeftBorder(rect);
			right = CreateRightBorder(rect);
			return new BorderLine[] {up, right, down, left};
		}

		private static BorderLine CreateTopBorder(RectD box)
		{
			return new BorderLine(box.X, box.X + box.Width, box.Y);
		}

		/// <summary>
		/// The border line must consider slopes when creating a bounding box by using
		/// the boundaries of the each sloped line segment at its start and end x-values.
		/// The adjacent slopes are used at the corners.
		/// </summary>
		private static BorderLine CreateSlopedTopBorder(RectangleCorners corners)
		{
			// For a rotated rectangle, the top border runs from the leftmost corner through the
			// topmost corner to the rightmost corner.
			PointD topLeft = corners.GetLeft();
			PointD topRight = corners.GetRight();

			double topBorderY = Math.Max(topLeft.Y, topRight.Y);
			PointD topCenter = corners.GetTop();
			BorderLine upperBorder = new BorderLine(topLeft.X, topRight.X, topBorderY);

			upperBorder.SetSloped(topLeft.X, topCenter.X, topLeft.Y, GetSlope(topLeft, topCenter));
			upperBorder.SetSloped(topCenter.X, topRight.X, topCenter.Y, GetSlope(topCenter, topRight));
			return upperBorder;
		}


		private static BorderLine CreateLeftBorder(RectD box)
		{
			return new BorderLine(box.Y, box.Y + box.Height, box.X);
		}

		/// <summary>
		/// The border line must consider slopes when creating a bounding box by using 
		/// the boundaries of the each  sloped line segment at its start and end x-values. 
		/// The adjacent slopes are used at the corners.
		/// </summary>
		private static BorderLine CreateSlopedLeftBorder(RectangleCorners corners)
		{
			PointD topLeft = corners.GetLeft();
			PointD bottomLeft = corners.GetBottom();
			// The left border is built piecewise over y, from the top corner through the leftmost
			// corner to the bottom corner, using inverted slopes dx/dy.
			PointD leftCenter = corners.GetTop();

			double leftBorderX = Math.Max(leftCenter.X, bottomLeft.X);
			BorderLine left = new BorderLine(leftCenter.Y, bottomLeft.Y, leftBorderX);
			left.SetSloped(leftCenter.Y, topLeft.Y, leftCenter.X, InvertSlope(GetSlope(leftCenter, topLeft)));
			left.SetSloped(topLeft.Y, bottomLeft.Y, topLeft.X, InvertSlope(GetSlope(topLeft, bottomLeft)));
			return left;
		}

		private static BorderLine CreateRightBorder(RectD box)
		{
			return new BorderLine(box.Y, box.Y + box.Height, box.X + box.Width);
		}

		/// <summary>
		/// The border line must consider slopes when creating a bounding box by using 
		/// the boundaries of the each  sloped line segment at its start and end x-values. 
		/// The adjacent slopes are used at the corners.
		/// </summary>
		private static BorderLine CreateSlopedRightBorder(RectangleCorners corners)
		{
			PointD topRight = corners.GetRight();
			PointD bottomRight = corners.GetBottom();
			PointD rightCenter = corners.GetTop();

			double rightBorderX = Math.Min(rightCenter.X, bottomRight.X);
			BorderLine right = new BorderLine(rightCenter.Y, bottomRight.Y, rightBorderX);
			right.SetSloped(rightCenter.Y, topRight.Y, rightCenter.X, InvertSlope(GetSlope(rightCenter, topRight)));
			right.SetSloped(topRight.Y, bottomRight.Y, topRight.X, InvertSlope(GetSlope(topRight, bottomRight)));
			return right;
		}

		/// <summary>
		/// Invert function for <see cref="GetSlope(PointD,PointD)"/>.
		/// </summary>
		/// <returns></returns>
		private static double InvertSlope(double y)
		{
			// Zero and double.MaxValue act as horizontal and vertical markers, so they swap with
			// each other instead of being divided.
			if (y == 0)
			{
				return double.MaxValue;
			}
			if (y == double.MaxValue)
			{
				return 0;
			}
			return 1.0/y;
		}

		private static BorderLine CreateBottomBorder(RectD box)
		{
			return new BorderLine(box.X, box.X + box.Width, box.Y + box.Height);
		}

		/// <summary>
		/// The border line must consider slopes when creating a bounding box by using 
		/// the boundaries of the each  sloped line segment at its start and end x-values. 
		/// The adjacent slopes are used at the corners.
		/// </summary>
		private static BorderLine CreateSlopedBottomBorder(RectangleCorners corners)
		{
			PointD topLeft = corners.GetLeft();
			PointD topRight = corners.GetRight();
			PointD bottomCenter = corners.GetBottom();

			double bottomBorderY = Math.Min(topLeft.Y, topRight.Y);
			BorderLine lower = new BorderLine(topLeft.X, topRight.X, bottomBorderY);
			lower.SetSloped(topLeft.X, bottomCenter.X, topLeft.Y, GetSlope(topLeft, bottomCenter));
			lower.SetSloped(bottomCenter.X, topRight.X, bottomCenter.Y, GetSlope(bottomCenter, topRight));
			return lower;
		}

		private static bool IsAxisAlignedOrDegenerate(IOrientedRectangle bounds)
		{
			// axis-aligned rectangle?
			if (IsAxisAligned(bounds))
			{
				return true;
			}
			// zero or line?
			return bounds.Height == 0 || bounds.Width == 0;
		}

		/// <summary>
		/// Increases the size of the bounds by the given border on each side, keeping the center.
		/// </summary>
		private static IOrientedRectangle GrowOrientedBounds(IOrientedRectangle bounds, double border)
		{
			if (border == 0)
			{
				return bounds;
			}
			return new OrientedRectangle( bounds )
			{
				Size = new SizeD(bounds.Width + 2 * border, bounds.Height + 2 * border),
				Center = bounds.GetCenter()
			};
		}

		/// <summary>
		/// Calculate the slope of the line segment linking both points.
		/// </summary>
		/// <returns></returns>
		private static double GetSlope(PointD p0, PointD p)
		{
			// Horizontal is checked first, so two nearly equal points return 0. Vertical returns
			// double.MaxValue instead of dividing by zero.
			if (AreEqual(p0.Y, p.Y))
			{
				return 0;
			}
			if (AreEqual(p0.X, p.X))
			{
				return double.MaxValue;
			}
			return (p.Y - p0.Y)/(p.X - p0.X);
		}

		/// <summary>
		/// Helper method for all the double comparisons in this class.
		/// </summary>
		/// <param name="d1">first value</param>
		/// <param name="d2">second value</param>
		/// <returns>true if the values are equal within a certain tolerance, false otherwise</returns>
		private static bool AreEqual(double d1, double d2)
		{
			// Uses an absolute tolerance of 0.001, matching the other epsilons in this class.
			return Math.Abs(d1 - d2) < 1e-3;
		}

		/// <summary>
		/// Checks whether the bounds are an axis-aligned rectangle.
		/// </summary>
		private static bool IsAxisAligned(IOrientedRectangle bounds)
		{
			double x = bounds.UpX;
			double y = bounds.UpY;
			// The shape counts as axis aligned when its up vector points within 0.001 of one of
			// the four axis directions.
			return (AreEqual(x, 0) && (AreEqual(y, 1) || AreEqual(y, -1))) || (AreEqual(y, 0) && (AreEqual(x, 1) || AreEqual(x, -1)));
		}
		

		/// <summary>
		/// A blocker that restricts border lines; also a factory for its implementations.
		/// </summary>
		internal abstract class Blocker : IPlaneObject
		{
			private BorderLine[] borderLines;

			internal abstract BorderLine[] CreateBorderLines();

			public abstract RectD Bounds { get; }

			/// <summary>
			/// Limit the border line to this blocker - if it would block the path.
			/// </summary>
			/// <returns></returns>
			internal void Restrict(BorderLine borderLine, Direction dir)
			{
				// The border lines are built lazily, once, and reused by every later Restrict
				// call.
				if (borderLines == null)
				{
					borderLines = CreateBorderLines();
				}

				// Up and Left merge toward smaller values, and Right and Down toward larger ones.
				// Any other direction throws an exception.
				if (Direction.Up.Equals(dir))
				{
					borderLine.MergeWithMin(borderLines[0]);
				}
				else if (Direction.Right.Equals(dir))
				{
					borderLine.MergeWithMax(borderLines[1]);
				}
				else if (Direction.Down.Equals(dir))
				{
					borderLine.MergeWithMax(borderLines[2]);
				}
				else if (Direction.Left.Equals(dir))
				{
					borderLine.MergeWithMin(borderLines[3]);
				}
				else
				{
					throw new InvalidOperationException();
				}
			}

			/// <summary>
			/// Creates a blocker for an axis-parallel rectangle.
			/// </summary>
			internal static Blocker FromRectangle(RectD rectangle)
			{
				return new RectangleBlocker(rectangle);
			}

			/// <summary>
			/// Creates a blocker from an (maybe) rotated bounding box.
			/// </summary>
			internal static Blocker FromOrientedRectangle(IOrientedRectangle bounds)
			{
				return new OrientedRectangleBlocker(bounds);
			}

			/// <summary>
			/// Creates a blocker from a line segment.
			/// </summary>
			internal static Blocker FromSegment(LineSegment aseg)
			{
				return new SegmentBlocker(aseg);
			}

			/// <summary>
			/// Creates a blocker from two points.
			/// </summary>
			internal static Blocker FromPoints(PointD P0, PointD P)
			{
				return new SegmentBlocker(new LineSegment(P0, P));
			}
		}

		/// <summary>
		/// Bounding box blocker / one created from an axis-parallel <see cref="RectD"/> 
		/// </summary>
		private class RectangleBlocker : Blocker
		{
			private readonly RectD rectangle;

			internal RectangleBlocker(RectD rectangle)
			{
				this.rectangle = rectangle;
			}

			internal override BorderLine[] CreateBorderLines()
			{
				return BorderLineUtil.GetRectangleBorderLines(rectangle);
			}

			public override RectD Bounds
			{
				get { return rectangle; }
			}
		}


		/// <summary>
		/// Bounding box blocker / one created from a <see cref="IOrientedRectangle"/>
		/// </summary>
		private class OrientedRectangleBlocker : Blocker
		{
			private readonly IOrientedRectangle bounds;

			internal OrientedRectangleBlocker(IOrientedRectangle bounds)
			{
				this.bounds = bounds;
			}

			internal override BorderLine[] CreateBorderLines()
			{
				return BorderLineUtil.GetOrientedBorderLines(bounds);
			}

			public override RectD Bounds
			{
				get { return bounds.GetBounds(); }
			}
		}

		private class SegmentBlocker : Blocker
		{
			private readonly LineSegment segment;

			internal SegmentBlocker(LineSegment aseg)
			{
				segment = aseg;
			}

			internal override BorderLine[] CreateBorderLines()
			{
				return BorderLineUtil.GetSegmentBorderLines(segment);
			}

			public override RectD Bounds
			{
				get { return segment.Bounds; }
			}
		}

		/// <summary>
		/// Extreme corners of a rectangle that may be rotated at some angle.
		/// </summary>
		private sealed class RectangleCorners
		{
			private readonly PointD top;
			private readonly PointD bottom;
			private readonly PointD left;
			private readonly PointD right;

			internal RectangleCorners(IOrientedRectangle bounds)
			{
				// oriented bounds -> points
				PointD[] origPoints = RectangleOps.GetCorners(bounds);
				top = origPoints[0];
				bottom = origPoints[0];
				left = origPoints[0];
				right = origPoints[0];
				for (int i = 1; i < origPoints.Length; ++i)
				{
					PointD p = origPoints[i];
					// The else branches mean a point is checked against top only if it is not a
					// new bottom, and the same holds for left and right. Ties keep the earlier
					// corner.
					if (p.Y > bottom.Y)
						bottom = p;
					else if (p.Y < top.Y)
						top = p;
					if (p.X < left.X)
						left = p;
					else if (p.X > right.X)
						right = p;
				}
			}

			/// <summary>
			/// gets the corner with the smallest y-coordinate
			/// </summary>
			internal PointD GetTop()
			{
				return top;
			}

			/// <summary>
			/// gets the corner with the largest y-coordinate
			/// </summary>
			internal PointD GetBottom()
			{
				return bottom;
			}

			/// <summary>
			/// gets the left corner
			/// </summary>
			internal PointD GetLeft()
			{
				return left;
			}

			/// <summary>
			/// gets the right corner
			/// </summary>
			internal PointD GetRight()
			{
				return right;
			}
		}
	}
}
