using System;
using W3;

namespace zaldaNia.Geometry
{
  /// <summary>Tolerances for comparing coordinates.</summary>
  internal static class Constants
  {
    /// <summary>The distance below which two coordinates count as equal.</summary>
    internal const double Epsilon = 1e-8;

    /// <summary>Whether the value is zero within <see cref="Epsilon"/>.</summary>
    internal static bool EqualsEps(double value) => Math.Abs(value) <= Epsilon;
  }

  /// <summary>Small helpers on numbers and points.</summary>
  internal static class GeometryHelpers
  {
    /// <summary>Whether the number is neither infinite nor NaN.</summary>
    internal static bool IsFinite(this double value) => double.IsFinite(value);

    /// <summary>The point with both coordinates rounded to whole numbers.</summary>
    internal static PointD KXwl(this PointD point) => new PointD(Math.Round(point.X), Math.Round(point.Y));

    /// <summary>The point moved by the given distances.</summary>
    internal static PointD CXw3(this PointD point, double dx, double dy) => new PointD(point.X + dx, point.Y + dy);
  }
}

namespace W3
{
  using zaldaNia.Geometry;

  /// <summary>Oriented rectangles from anchors and up vectors.</summary>
  internal static class RectangleOps
  {
    /// <summary>The oriented rectangle with the given anchor, size and up vector.</summary>
    internal static OrientedRectangle Create(double anchorX, double anchorY, double width, double height, double upX, double upY)
    {
      return new OrientedRectangle(anchorX, anchorY, width, height, upX, upY);
    }

    /// <summary>The x coordinate of the rectangle's center.</summary>
    internal static double CenterX(IRectangle r) => r.X + r.Width / 2;

    /// <summary>The y coordinate of the rectangle's center.</summary>
    internal static double CenterY(IRectangle r) => r.Y + r.Height / 2;

    /// <summary>The right border of the rectangle.</summary>
    internal static double MaxX(IRectangle r) => r.X + r.Width;

    /// <summary>The bottom border of the rectangle.</summary>
    internal static double MaxY(IRectangle r) => r.Y + r.Height;

    /// <summary>Whether the point lies in the rectangle, borders included.</summary>
    internal static bool Contains(IRectangle r, IPoint p) => Contains(r.X, r.Y, r.Width, r.Height, p.X, p.Y);

    /// <summary>Whether the point (x, y) lies in the rectangle, borders included.</summary>
    internal static bool Contains(IRectangle r, double x, double y) => Contains(r.X, r.Y, r.Width, r.Height, x, y);

    /// <summary>Whether the segment meets the oriented rectangle grown by eps on every side.</summary>
    internal static bool IntersectsSegment(IOrientedRectangle r, LineSegment segment, double eps)
    {
      PointD a = segment.FirstEndPoint, b = segment.SecondEndPoint;
      if (ContainsGrown(r, a, eps) || ContainsGrown(r, b, eps))
      {
        return true;
      }
      PointD[] corners = GetCorners(r);
      for (int i = 0; i < 4; i++)
      {
        if (GeometryUtilities.LinesIntersect(a, b, corners[i], corners[(i + 1) % 4]))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>Gives the rectangle the up vector, keeping its center.</summary>
    internal static void SetUpVector(OrientedRectangle r, double upX, double upY)
    {
      PointD center = r.GetCenter();
      r.SetUpVector(upX, upY);
      r.SetCenter(center.X, center.Y);
    }

    /// <summary>Whether the point (px, py) lies in the rectangle (x, y, w, h), borders included.</summary>
    internal static bool Contains(double x, double y, double w, double h, double px, double py)
    {
      return px >= x && py >= y && px <= x + w && py <= y + h;
    }

    /// <summary>Whether the two rectangles overlap with some area; touching borders do not count.</summary>
    internal static bool Overlaps(RectD a, RectD b)
    {
      return a.X < b.GetMaxX() && b.X < a.GetMaxX() && a.Y < b.GetMaxY() && b.Y < a.GetMaxY();
    }

    /// <summary>Whether the two rectangles overlap or touch.</summary>
    internal static bool OverlapsOrTouches(RectD a, RectD b)
    {
      return a.X <= b.GetMaxX() && b.X <= a.GetMaxX() && a.Y <= b.GetMaxY() && b.Y <= a.GetMaxY();
    }

    /// <summary>The distance from the oriented rectangle to the point; 0 when the point lies in it.</summary>
    internal static double DistanceToPoint(IOrientedRectangle r, PointD p)
    {
      if (ContainsGrown(r, p, 0))
      {
        return 0;
      }
      PointD[] corners = GetCorners(r);
      double best = double.PositiveInfinity;
      for (int i = 0; i < 4; i++)
      {
        best = Math.Min(best, PointSegmentDistance(p, corners[i], corners[(i + 1) % 4]));
      }
      return best;
    }

    /// <summary>
    /// A box of the given size anchored at the point whose text runs along the direction: its up
    /// vector is the direction turned a right angle counterclockwise on the screen.
    /// </summary>
    internal static OrientedRectangle CreateAlongDirection(PointD anchor, SizeD size, MutableVector2D direction)
    {
      double length = direction.Length();
      double dx = length > 0 ? direction.GetX() / length : 1, dy = length > 0 ? direction.GetY() / length : 0;
      return new OrientedRectangle(anchor.X, anchor.Y, size.Width, size.Height, dy, -dx);
    }

    /// <summary>The four corners: the anchor, then the corners along the up side and the far corner.</summary>
    internal static PointD[] GetCorners(IOrientedRectangle r)
    {
      // The anchor is the lower-left corner; "up" leads to the upper-left one, and the width runs
      // along the up vector turned clockwise.
      double rightX = -r.UpY, rightY = r.UpX;
      var anchor = new PointD(r.AnchorX, r.AnchorY);
      var upperLeft = new PointD(r.AnchorX + r.UpX * r.Height, r.AnchorY + r.UpY * r.Height);
      var upperRight = new PointD(upperLeft.X + rightX * r.Width, upperLeft.Y + rightY * r.Width);
      var lowerRight = new PointD(r.AnchorX + rightX * r.Width, r.AnchorY + rightY * r.Width);
      return new[] { anchor, upperLeft, upperRight, lowerRight };
    }

    /// <summary>Whether the point lies in the oriented rectangle, grown by eps on every side.</summary>
    internal static bool ContainsGrown(IOrientedRectangle r, IPoint p, double eps)
    {
      // In the rectangle's own axes the point must lie within [0, width] and [0, height].
      double rightX = -r.UpY, rightY = r.UpX;
      double dx = p.X - r.AnchorX, dy = p.Y - r.AnchorY;
      double along = dx * rightX + dy * rightY;
      double up = dx * r.UpX + dy * r.UpY;
      return along >= -eps && along <= r.Width + eps && up >= -eps && up <= r.Height + eps;
    }

    /// <summary>The distance between the rectangle and the oriented rectangle; 0 when they meet.</summary>
    internal static double DistanceToOriented(RectD rect, IOrientedRectangle r)
    {
      PointD[] corners = GetCorners(r);
      foreach (PointD corner in corners)
      {
        if (rect.Contains(corner))
        {
          return 0;
        }
      }
      var rectCorners = new[] { new PointD(rect.X, rect.Y), new PointD(rect.GetMaxX(), rect.Y), new PointD(rect.GetMaxX(), rect.GetMaxY()), new PointD(rect.X, rect.GetMaxY()) };
      foreach (PointD corner in rectCorners)
      {
        if (ContainsGrown(r, corner, 0))
        {
          return 0;
        }
      }
      double best = double.PositiveInfinity;
      for (int i = 0; i < 4; i++)
      {
        PointD a1 = corners[i], a2 = corners[(i + 1) % 4];
        for (int j = 0; j < 4; j++)
        {
          PointD b1 = rectCorners[j], b2 = rectCorners[(j + 1) % 4];
          best = Math.Min(best, SegmentDistance(a1, a2, b1, b2));
        }
      }
      return best;
    }

    private static double SegmentDistance(PointD a1, PointD a2, PointD b1, PointD b2)
    {
      if (GeometryUtilities.LinesIntersect(a1, a2, b1, b2))
      {
        return 0;
      }
      return Math.Min(Math.Min(PointSegmentDistance(a1, b1, b2), PointSegmentDistance(a2, b1, b2)),
          Math.Min(PointSegmentDistance(b1, a1, a2), PointSegmentDistance(b2, a1, a2)));
    }

    private static double PointSegmentDistance(PointD p, PointD s1, PointD s2)
    {
      double dx = s2.X - s1.X, dy = s2.Y - s1.Y;
      double lengthSquared = dx * dx + dy * dy;
      double t = lengthSquared > 0 ? Math.Max(0, Math.Min(1, ((p.X - s1.X) * dx + (p.Y - s1.Y) * dy) / lengthSquared)) : 0;
      return PointD.Distance(p, new PointD(s1.X + t * dx, s1.Y + t * dy));
    }

    /// <summary>The point where the line through the first point along the first direction meets
    /// the line through the second point along the second direction; null for parallel lines.</summary>
    internal static PointD? LineIntersection(PointD first, MutableVector2D firstDirection, PointD second, MutableVector2D secondDirection)
    {
      double dx1 = firstDirection.GetX(), dy1 = firstDirection.GetY();
      double dx2 = secondDirection.GetX(), dy2 = secondDirection.GetY();
      double denominator = dx1 * dy2 - dy1 * dx2;
      if (Math.Abs(denominator) < Constants.Epsilon)
      {
        return null;
      }
      double t = ((second.X - first.X) * dy2 - (second.Y - first.Y) * dx2) / denominator;
      return new PointD(first.X + t * dx1, first.Y + t * dy1);
    }

    /// <summary>A copy of the oriented rectangle moved by the given amounts.</summary>
    internal static OrientedRectangle Translated(IOrientedRectangle rectangle, double dx, double dy)
    {
      var moved = new OrientedRectangle(rectangle);
      moved.MoveBy(dx, dy);
      return moved;
    }

    /// <summary>Sets the result to the union of the two rectangles (an empty one adds nothing).</summary>
    internal static void SetToUnion(IRectangle first, IRectangle second, MutableRectangle result)
    {
      RectD union = new RectD(first.X, first.Y, first.Width, first.Height) + new RectD(second.X, second.Y, second.Width, second.Height);
      result.X = union.X;
      result.Y = union.Y;
      result.Width = union.Width;
      result.Height = union.Height;
    }

    /// <summary>
    /// The point at the relative position (rx, ry) of the oriented rectangle: rx runs along the
    /// width, ry from the top (0) to the anchor's side (1); (0.5, 0.5) is the center.
    /// </summary>
    internal static PointD PointAt(IOrientedRectangle r, double rx, double ry)
    {
      double ux = r.UpX, uy = r.UpY;
      double w = r.Width * rx, h = r.Height * (1 - ry);
      return new PointD(r.AnchorX + ux * h - uy * w, r.AnchorY + uy * h + ux * w);
    }

    /// <summary>The shortest distance between the two rectangles; 0 when they overlap or touch.</summary>
    internal static double DistanceBetween(RectD a, RectD b)
    {
      double dx = Math.Max(0, Math.Max(a.X - b.GetMaxX(), b.X - a.GetMaxX()));
      double dy = Math.Max(0, Math.Max(a.Y - b.GetMaxY(), b.Y - a.GetMaxY()));
      return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>The shortest distance between the oriented rectangle and the segment; 0 when they meet.</summary>
    internal static double DistanceToSegment(IOrientedRectangle r, LineSegment segment)
    {
      if (IntersectsSegment(r, segment, 0))
      {
        return 0;
      }
      PointD[] corners = GetCorners(r);
      double best = double.PositiveInfinity;
      for (int i = 0; i < 4; i++)
      {
        best = Math.Min(best, SegmentDistance(corners[i], corners[(i + 1) % 4], segment.FirstEndPoint, segment.SecondEndPoint));
      }
      return best;
    }
  }
}
