/*
 * Geometry helpers for axis-parallel rectangles (RectD, IRectangle), oriented rectangles given by
 * an anchor, a size and an up vector, points, and line segments. Distance queries first test for
 * overlap or containment and return 0. Otherwise they take the minimum of point-to-segment
 * distances over edges and endpoints. Oriented rectangles that are axis-aligned are converted to
 * RectD bounds so that the rectangle-gap formulas apply. Oriented containment rotates the query
 * point into the rectangle's own frame and then reuses the half-open axis-parallel test. Union and
 * Intersection build their results from the extreme edge coordinates of both inputs.
 */
using zaldaNia.Annotations;
using zaldaNia.Geometry;


namespace W3
{
  internal static class RectangleGeometry
  {
    /// <summary>
    /// The locals named width and height are passed to RectD in swapped order, so the result's
    /// width comes from the local height. Example: up (0,-1), anchor (10,20), Width 4, Height 3
    /// gives RectD(10,17,4,3), which matches the corners produced by GetCoordinates. Any up vector
    /// other than the four unit axis directions yields null.
    /// </summary>
    private static RectD? GetAxisParallelBounds(IOrientedRectangle thisRect)
    {
      double x, y, width, height;
      if (thisRect.UpX == 0 && thisRect.UpY == -1)
      {
        x = thisRect.AnchorX;
        y = thisRect.AnchorY - thisRect.Height;
        width = thisRect.Height;
        height = thisRect.Width;
      }
      else if (thisRect.UpX == 0 && thisRect.UpY == 1)
      {
        x = thisRect.AnchorX  - thisRect.Width;
        y = thisRect.AnchorY;
        width = thisRect.Height;
        height = thisRect.Width;
      }
      else if (thisRect.UpX == 1 && thisRect.UpY == 0)
      {
        x = thisRect.AnchorX;
        y = thisRect.AnchorY;
        width = thisRect.Width;
        height = thisRect.Height;
      }
      else if (thisRect.UpX == -1 && thisRect.UpY == 0)
      {
        x = thisRect.AnchorX - thisRect.Height;
        y = thisRect.AnchorY - thisRect.Width;
        width = thisRect.Width;
        height = thisRect.Height;
      }
      else
      {
        return null;
      }
      return new RectD(x, y, height, width);
    }
    internal static double GetDistance(RectD thisRect, IOrientedRectangle other)
    {
      // bounds.Value throws when GetAxisParallelBounds returns null, so this path needs
      // IsAxisAligned to accept only the four unit up vectors handled there.
      if (OrientedRectangleExtensions.IsAxisAligned(other))
      {
        var bounds = GetAxisParallelBounds(other);
        return GetEuclideanDistance(thisRect, bounds.Value);
      }
      // The 0.001 tolerance makes a near touch count as overlap, giving 0.
      if (thisRect.Intersects(other, 0.001))
      {
        return 0.0;
      }
      var otherCorners = GetCorners(other);
      var topLeft = thisRect.GetTopLeft();
      var bottomRight = thisRect.GetBottomRight();
      var minDist = double.MaxValue;
      // Each edge of the oriented rectangle, taken in corner order with wraparound, is compared
      // with the left, right, top and bottom edges of thisRect; because the shapes do not
      // intersect, the minimum endpoint-to-segment distance is the gap.
      for (var i = 0; i < otherCorners.Length; i++)
      {
        var p0 = otherCorners[i];
        var p1 = otherCorners[(i + 1) % otherCorners.Length];
        minDist =  System.Math.Min(minDist, GetSegmentDistance(p0, p1, topLeft, new PointD(thisRect.X, bottomRight.Y)));
        minDist = System.Math.Min(minDist, GetSegmentDistance(p0, p1, new PointD(bottomRight.X, thisRect.Y), bottomRight));
        minDist =  System.Math.Min(minDist, GetSegmentDistance(p0, p1, topLeft, new PointD(bottomRight.X, thisRect.Y)));
        minDist =  System.Math.Min(minDist, GetSegmentDistance(p0, p1, new PointD(thisRect.X, bottomRight.Y), bottomRight));
      }
      return minDist;
    }

    /// <summary>
    /// Once the segment misses the rectangle, the nearest point lies at a segment endpoint or a
    /// rectangle corner. The corners are measured against the segment, and the endpoints against the rectangle.
    /// </summary>
    internal static double GetDistance(IOrientedRectangle thisRect, LineSegment line)
    {
      if (IntersectsSegment(thisRect, line, 0.0))
      {
        return 0.0;
      }
      // GetCorners always returns four points, so indices 0 to 3 cover every corner.
      var corners = GetCorners(thisRect);
      return System.Math.Min(System.Math.Min(System.Math.Min(System.Math.Min(GetDistance(line, corners[0]), GetDistance(line, corners[1])), GetDistance(line, corners[2])), GetDistance(line, corners[3])),
        System.Math.Min(GetDistance(thisRect, line.FirstEndPoint), GetDistance(thisRect, line.SecondEndPoint)));
    }
    /// <summary>
    /// For two segments that do not cross, the closest pair of points always includes an endpoint,
    /// so four endpoint-to-segment distances suffice; callers must rule out crossing first, because
    /// crossing segments do not give 0 here.
    /// </summary>
    private static double GetSegmentDistance(PointD start, PointD end, PointD start2, PointD end2)
    {
      var dist0 = start2.DistanceToSegment(start, end);
      var dist1 = end2.DistanceToSegment(start, end);
      var dist2 = start.DistanceToSegment(start2, end2);
      var dist3 = end.DistanceToSegment(start2, end2);
      return System.Math.Min(System.Math.Min(System.Math.Min(dist0, dist1), dist2), dist3);
    }
    internal static double GetDistance(LineSegment a, LineSegment b)
    {
      // Crossing segments are 0 apart under a 1e-8 tolerance; otherwise the endpoint-based minimum
      // applies, as in GetSegmentDistance.
      if (LineSegment.GetIntersection(a, b, 1e-8).HasValue)
      {
        return 0.0;
      }
      return System.Math.Min(System.Math.Min(System.Math.Min(GetDistance(a, b.FirstEndPoint), GetDistance(a, b.SecondEndPoint)), GetDistance(b, a.FirstEndPoint)), GetDistance(b, a.SecondEndPoint));
    }
    internal static double GetDistance(IOrientedRectangle orientedRectangle, PointD p)
    {
      // Axis-aligned rectangles reuse the RectD point distance; other rectangles give 0 when the
      // point lies within 0.001 of the inside, and otherwise the distance to the nearest of the
      // four edges.
      if (OrientedRectangleExtensions.IsAxisAligned(orientedRectangle))
      {
        var bounds = GetAxisParallelBounds(orientedRectangle);
        return GetDistance(bounds.Value, p);
      }
      if (Contains(orientedRectangle, p, 0.001))
      {
        return 0.0;
      }
      var corners = GetCorners(orientedRectangle);
      var minDist = double.MaxValue;
      for (var i = 0; i < corners.Length; i++)
      {
        var p0 = corners[i];
        var p1 = corners[(i + 1) % corners.Length];
        minDist = System.Math.Min(minDist, p.DistanceToSegment(p0, p1));
      }
      return minDist;
    }
    /// <summary>
    /// A point inside the half-open rectangle gives 0; otherwise it is measured against the left,
    /// right, top and bottom edges. Example: rect (0,0,10,10) and point (13,14) are nearest at
    /// corner (10,10), a distance of 5.
    /// </summary>
    internal static double GetDistance(RectD thisRect, PointD p)
    {
      if (Contains(thisRect, p))
      {
        return 0.0;
      }
      var minDist = double.MaxValue;
      var topLeft = thisRect.GetTopLeft();
      var bottomLeft = new PointD(thisRect.X, thisRect.Y + thisRect.Height);
      minDist = System.Math.Min(minDist, p.DistanceToSegment(topLeft, bottomLeft));
      minDist = System.Math.Min(minDist, p.DistanceToSegment(new PointD(thisRect.X + thisRect.Width, thisRect.Y),
        new PointD(thisRect.X + thisRect.Width, thisRect.Y + thisRect.Height)));
      var topRight = new PointD(thisRect.X + thisRect.Width, thisRect.Y);
      minDist = System.Math.Min(minDist, p.DistanceToSegment(topLeft, topRight));
      minDist = System.Math.Min(minDist,
        p.DistanceToSegment(new PointD(thisRect.X, thisRect.Y + thisRect.Height),
          new PointD(thisRect.X + thisRect.Width, thisRect.Y + thisRect.Height)));
      return minDist;
    }
    internal static double GetDistance(LineSegment line, PointD p)
    {
      return p.DistanceToSegment(line.FirstEndPoint, line.SecondEndPoint);
    }

    public static bool IntersectsSegment([NotNull] IOrientedRectangle rect, [NotNull] LineSegment line, double epsilon)
    {
      return OrientedRectangleExtensions.Intersects(rect, line.FirstEndPoint, line.SecondEndPoint, epsilon);
    }

    /// <summary>
    /// With up (0,-1), GetCoordinates places the rectangle over AnchorX..AnchorX+Width and
    /// AnchorY-Height..AnchorY, which lets Contains skip the rotation.
    /// </summary>
    private static bool HasDefaultOrientation(IOrientedRectangle rect)
    {
      return rect.UpX == 0 && rect.UpY == -1;
    }

    public static double GetMaxX(IRectangle rect)
    {
      return rect.X + rect.Width;
    }

    public static double GetMaxY(IRectangle rect)
    {
      return rect.Y + rect.Height;
    }

    public static double GetCenterX(IRectangle rect)
    {
      return (rect.X + GetMaxX(rect)) * 0.5;
    }

    public static double GetCenterY(IRectangle rect)
    {
      return (rect.Y + GetMaxY(rect)) * 0.5;
    }

    /// <summary>
    /// The test is half-open: the left and top edges are inside, the right and bottom edges are
    /// not, and a rectangle with zero or negative size contains nothing. Example: (0,0,10,5)
    /// contains (0,0) but not (10,0).
    /// </summary>
    internal static bool ContainsPoint([NotNull] this IRectangle r, double x, double y)
    {
      var rx = r.X;
      var ry = r.Y;
      var width = r.Width;
      var height = r.Height;
      return width > 0 && height > 0 && rx <= x && x < rx + width && ry <= y && y < ry + height;
    }

    internal static bool ContainsRectangle([NotNull] this IRectangle r1, IRectangle other)
    {
      return ContainsRectangle(r1, other.X, other.Y, other.Width, other.Height);
    }

    /// <summary>
    /// Unlike ContainsPoint, the edges are inclusive, so a non-empty rectangle contains itself; an
    /// empty rectangle on either side gives false.
    /// </summary>
    internal static bool ContainsRectangle([NotNull] this IRectangle r, double x, double y, double width, double height)
    {
      var rx = r.X;
      var ry = r.Y;
      var rWidth = r.Width;
      var rHeight = r.Height;
      return rWidth > 0 && rHeight > 0 && width > 0 && height > 0
             && rx <= x && x + width <= rx + rWidth
             && ry <= y && y + height <= ry + rHeight;
    }

    internal static bool IntersectsRectangle([NotNull] this IRectangle r, [NotNull] IRectangle rect)
    {
      return IntersectsRectangle(r, rect.X, rect.Y, rect.Width, rect.Height);
    }

    /// <summary>
    /// The inequalities are strict, so rectangles that only share an edge do not intersect; an
    /// empty rectangle on either side never intersects.
    /// </summary>
    internal static bool IntersectsRectangle([NotNull] this IRectangle r, double x, double y, double width, double height)
    {
      var rx = r.X;
      var ry = r.Y;
      var rWidth = r.Width;
      var rHeight = r.Height;
      return rWidth > 0 && rHeight > 0 && width > 0 && height > 0
             && rx < x + width && x < rx + rWidth
             && ry < y + height && y < ry + rHeight;
    }

    internal static bool RectanglesIntersect([NotNull] RectD r1, [NotNull] RectD r2)
    {
      return RectanglesIntersect(r1.X, r1.Y, r1.Width, r1.Height, r2.X, r2.Y, r2.Width, r2.Height);
    }

    /// <summary>
    /// Unlike IntersectsRectangle, there are no size checks; rectangles that only touch at an edge
    /// still do not intersect.
    /// </summary>
    internal static bool RectanglesIntersect(double x1, double y1, double width1, double height1, double x2, double y2, double width2, double height2)
    {
      return x1 + width1 > x2 && y1 + height1 > y2 && x1 < x2 + width2 && y1 < y2 + height2;
    }

    internal static double GetManhattanDistance([NotNull] this RectD thisRect, [NotNull] RectD other)
    {
      return GetRectangleDistance(thisRect.X, thisRect.Y, thisRect.Width, thisRect.Height, other.X, other.Y, other.Width, other.Height, true);
    }

    internal static double GetEuclideanDistance([NotNull] this RectD thisRect, [NotNull] RectD other)
    {
      return GetRectangleDistance(thisRect.X, thisRect.Y, thisRect.Width, thisRect.Height, other.X, other.Y, other.Width, other.Height, false);
    }

    /// <summary>
    /// Per-axis gaps are combined as a sum (Manhattan) or a hypotenuse (Euclidean). Example:
    /// (0,0,2,2) and (5,6,1,1) give dx 3 and dy 4, so the Manhattan distance is 7 and the Euclidean
    /// distance is 5.
    /// </summary>
    public static double GetRectangleDistance(double x1, double y1, double width1, double height1, double x2, double y2, double width2, double height2, bool manhattan)
    {
      if (RectanglesIntersect(x1, y1, width1, height1, x2, y2, width2, height2))
      {
        return 0.0;
      }
      var dy = GetAxisGap(false, x1, y1, width1, height1, x2, y2, width2, height2);
      var dx = GetAxisGap(true, x1, y1, width1, height1, x2, y2, width2, height2);
      if (manhattan)
      {
        return System.Math.Abs(dy) + System.Math.Abs(dx);
      }
      return System.Math.Sqrt(dy * dy + dx * dx);
    }

    /// <summary>
    /// The gap is signed: negative when the second interval lies wholly before the first, positive
    /// when it lies after, and 0 when the intervals overlap or touch. Callers take the absolute
    /// value or square it, so the sign does not matter.
    /// </summary>
    private static double GetAxisGap(bool horizontal, double x1, double y1, double width1, double height1, double x2, double y2, double width2, double height2)
    {
      var min1 = horizontal ? x1 : y1;
      var max1 = horizontal ? x1 + width1 : y1 + height1;
      var min2 = horizontal ? x2 : y2;
      var max2 = horizontal ? x2 + width2 : y2 + height2;
      if (max2 < min1)
      {
        return max2 - min1;
      }
      if (max1 < min2)
      {
        return min2 - max1;
      }
      return 0.0;
    }

    internal static OrientedRectangle CreateOrientedRectangle([NotNull] IPoint anchor, [NotNull] ISize size, [NotNull] MutableVector2D up)
    {
      return CreateOrientedRectangle(anchor.X, anchor.Y, size.Width, size.Height, up.GetX(), up.GetY());
    }

    [NotNull]
    internal static OrientedRectangle CreateOrientedRectangle(double anchorX, double anchorY, double width, double height, double upX, double upY)
    {
      // Starts with up (0,-1) and lets ApplyUpVector set the requested direction.
      var rect = new OrientedRectangle(anchorX, anchorY, width, height, 0, -1);
      ApplyUpVector(rect, upX, upY);
      return rect;
    }

    /// <summary>
    /// Axis-parallel vectors snap to exact unit components by their sign, with no division; others
    /// are scaled to length 1. Example: (3,4) becomes (0.6,0.8) and (0,-7) becomes (0,-1). A zero
    /// vector has no direction and throws.
    /// </summary>
    internal static void ApplyUpVector([NotNull] this OrientedRectangle rect, double upX, double upY)
    {
      if (upX == 0)
      {
        if (upY == 0)
        {
          throw new System.ArgumentException("Invalid up vector: (0,0).");
        }
        rect.UpX = 0;
        rect.UpY = upY > 0 ? 1 : -1;
        return;
      }
      if (upY == 0)
      {
        rect.UpX = upX > 0 ? 1 : -1;
        rect.UpY = 0;
        return;
      }
      var length = System.Math.Sqrt(upX * upX + upY * upY);
      rect.UpX = upX / length;
      rect.UpY = upY / length;
    }

    /// <summary>
    /// Shifts the angle by whole turns into [0, 2π]; exactly 2π is left unchanged. Example: -π/2
    /// becomes 3π/2.
    /// </summary>
    internal static double NormalizeAngle(double angle)
    {
      while (angle < 0)
      {
        angle += 2 * System.Math.PI;
      }
      while (angle > 2 * System.Math.PI)
      {
        angle -= 2 * System.Math.PI;
      }
      return angle;
    }
    
    [NotNull]
    public static OrientedRectangle Translate([NotNull] this IOrientedRectangle rect, double dx, double dy)
    {
      // Builds a new rectangle with the same size and up vector; the source is left as it is.
      return new OrientedRectangle(
        rect.AnchorX + dx,
        rect.AnchorY + dy,
        rect.Width, rect.Height,
        rect.UpX, rect.UpY);
    }

    [NotNull]
    public static PointD[] GetCorners([NotNull] this IOrientedRectangle rect)
    {
      // GetCoordinates yields eight values as x,y pairs, which are packed into four points in the
      // same order.
      var coords = GetCoordinates(rect);
      var corners = new PointD[4];
      for (var i = 0; i < coords.Length - 1; i += 2)
      {
        corners[i / 2] = new PointD(coords[i], coords[i + 1]);
      }
      return corners;
    }
    [NotNull]
    public static double[] GetCoordinates([NotNull] this IOrientedRectangle rect)
    {
      var width = rect.Width;
      var height = rect.Height;

      var anchorX = rect.AnchorX;
      var anchorY = rect.AnchorY;

      var upX = rect.UpX;
      var upY = rect.UpY;

      var x0 = anchorX + upX * height;
      var y0 = anchorY + upY * height;
      var x1 = anchorX + upX * height - upY * width;
      var y1 = anchorY + upY * height + upX * width;
      var x2 = anchorX - upY * width;
      var y2 = anchorY + upX * width;
      return new[] { anchorX, anchorY, x0, y0, x1, y1, x2, y2 };
    }

    public static bool Contains([NotNull]this IOrientedRectangle thisRect, [NotNull]IOrientedRectangle otherRect, double tolerance)
    {
      // A rectangle is convex, so containing all four corners of otherRect means containing all of
      // it.
      var corners = GetCorners(otherRect);
      return Contains(thisRect, corners[0], tolerance)
             && Contains(thisRect, corners[1], tolerance)
             && Contains(thisRect, corners[2], tolerance)
             && Contains(thisRect, corners[3], tolerance);
    }
    public static bool Contains([NotNull] this IOrientedRectangle rect, [NotNull] PointD p, double tolerance)
    {
      return Contains(rect, p.X, p.Y, tolerance);
    }
    public static bool Contains([NotNull] this IOrientedRectangle rect, double x, double y, double tolerance)
    {
      var upX = rect.UpX;
      var upY = rect.UpY;
      if (HasDefaultOrientation(rect))
      {
        // The box is widened by the tolerance on every side before the half-open test.
        return Contains(rect.AnchorX - tolerance, rect.AnchorY - rect.Height - tolerance, rect.Width + 2 * tolerance,
          rect.Height + 2 * tolerance, x, y);
      }
      else
      {
        var anchorX = rect.AnchorX;
        var anchorY = rect.AnchorY;
        var width = rect.Width;
        var height = rect.Height;
        // A negative size contains nothing.
        if (width < 0 || height < 0)
        {
          return false;
        }
        var dx = x - anchorX;
        var dy = y - anchorY;
        // fast check before actually rotating the point back
        var d = width + height + tolerance;
        // No corner lies farther than width+height from the anchor along either axis, so a point
        // beyond that bound plus the tolerance cannot be inside.
        if (dx < -d || dx > d || dy < -d || dy > d)
        {
          return false;
        }
        // Projects the offset onto the width direction (-upY, upX) and the up direction, giving
        // local coordinates in which the rectangle is [0,width)×[0,height). Example: up (1,0),
        // anchor (0,0), point (2,5) gives rx 5 and ry 2.
        var rx = dx * -upY + dy * upX;
        var ry = dx * upX + dy * upY;

        return Contains(0 - tolerance, 0 - tolerance, width + 2 * tolerance, height + 2 * tolerance, rx, ry);
      }
    }

    public static bool Contains(double x, double y, double width, double height, double px, double py)
    {
      // The test is half-open in both axes: points on the far edges at x+width and y+height are
      // outside.
      return px >= x && px - x < width && py >= y && py - y < height;
    }
    public static bool Contains([NotNull] this RectD rect, double x, double y)
    {
      return Contains(rect.X, rect.Y, rect.Width, rect.Height, x, y);
    }
    public static bool Contains([NotNull] this RectD rect, [NotNull] PointD p)
    {
      return Contains(rect, p.X, p.Y);
    }
    public static bool Contains([NotNull] this RectD rect, [NotNull] RectD p)
    {
      // Applies the half-open point test to only two opposite corners, (X,Y) and
      // (X+Width,Y+Height).
      return Contains(rect, p.X, p.Y) && Contains(rect, p.X + p.Width, p.Y + p.Height);
    }
    
    internal static PointD GetPointAt(this IOrientedRectangle rectangle, double dx, double dy)
    {
      // dx and dy are fractions of Width and Height in the rectangle's own frame; (0,0) is the
      // anchor and (1,1) is the corner opposite it in GetCoordinates.
      var width = rectangle.Width * dx;
      var height = rectangle.Height * dy;
      return new PointD(rectangle.AnchorX + rectangle.UpX * height - rectangle.UpY * width, rectangle.AnchorY + rectangle.UpY * height + rectangle.UpX * width);
    }
    [CanBeNull]
    internal static PointD? GetLineIntersection([NotNull] PointD p1, [NotNull] MutableVector2D d1, [NotNull] PointD p2, [NotNull] MutableVector2D d2)
    {
      // Each direction is turned into a second point on its line, so the lines are treated as
      // unbounded; a null result from GeometryUtilities is passed through.
      return GeometryUtilities.GetLineLineIntersection(p1, MutableVector2D.MovePoint(p1, d1), p2, MutableVector2D.MovePoint(p2, d2));
    }
    [NotNull]
    internal static MutableRectangle Union([NotNull] IRectangle r1, [NotNull] IRectangle r2, [CanBeNull] MutableRectangle dest)
    {
      if (dest == null)
      {
        dest = new MutableRectangle(0, 0, 0, 0);
      }
      if (dest != r2)
      {
        RectangleExtensions.SetShape(dest, r1.X, r1.Y, r1.Width, r1.Height);
        if (dest.Width <= 0.0 || dest.Height <= 0.0)
        {
          RectangleExtensions.SetShape(dest, r2.X, r2.Y, r2.Width, r2.Height);
        }
        else
        {
          if (r2.Width > 0.0 && r2.Height > 0.0)
          {
            AddBounds(dest, r2, dest);
          }
        }
      }
      else
      {
        if (dest.Width <= 0.0 || dest.Height <= 0.0)
        {
          RectangleExtensions.SetShape(dest, r1.X, r1.Y, r1.Width, r1.Height);
        }
        else
        {
          if (r1.Width > 0.0 && r1.Height > 0.0)
          {
            AddBounds(dest, r1, dest);
          }
        }
      }
      return dest;
    }
    private static void AddBounds([NotNull] IRectangle src1, [NotNull] IRectangle src2, [NotNull] MutableRectangle dst)
    {
      // All four extremes are read before SetShape, so dst may be one of the sources.
      var minX = System.Math.Min(src1.X, src2.X);
      var minY = System.Math.Min(src1.Y, src2.Y);
      var maxX = System.Math.Max(src1.X + src1.Width, src2.X + src2.Width);
      var maxY = System.Math.Max(src1.Y + src1.Height, src2.Y + src2.Height);
      RectangleExtensions.SetShape(dst, minX, minY, maxX - minX, maxY - minY);
    }
    internal static RectD Intersection(RectD thisRect, RectD r)
    {
      // The overlap uses the larger left and top edges and the smaller right and bottom edges;
      // here miny holds the right edge and maxx the top edge.
      var minx = System.Math.Max(thisRect.X, r.X);
      var miny = System.Math.Min(thisRect.X + thisRect.Width, r.X + r.Width);
      var maxx = System.Math.Max(thisRect.Y, r.Y);
      var maxy = System.Math.Min(thisRect.Y + thisRect.Height, r.Y + r.Height);

      // An overlap without positive width or height gives RectD.Empty, so rectangles that only
      // touch give Empty. Example: (0,0,4,4) and (2,1,5,5) give (2,1,2,3).
      return miny <= minx || maxy <= maxx ? RectD.Empty : new RectD(minx, maxx, miny - minx, maxy - maxx);
    }
  }
}
