using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using zaldaNia.Annotations;
using zaldaNia.Support;

namespace zaldaNia.Geometry
{
  /// <summary>
  /// Represents a 2D rectangle, (i.e. a rectangle that is aligned to the coordinate axes).
  /// </summary>
  [Obfuscation(Exclude = true, StripAfterObfuscation = false, ApplyToMembers = false)]
  [GraphML.GraphML(Name = "RectD")]
  [TypeConverter(typeof(RectDConverter))]
  public readonly struct RectD : IRectangle, ISize,
    IEquatable<RectD>
  {
    /// <summary>
    /// A rectangle counts as empty when its width or height is negative; the default value (all
    /// zero) is a degenerate but non-empty rectangle at the origin.
    /// </summary>
    private readonly double _x;
    private readonly double _y;
    private readonly double _width;
    private readonly double _height;
    
    /// <summary>
    /// Represents a rectangle that is empty.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    [GraphML.GraphML(Name = "Empty")]
    public static readonly RectD Empty = new RectD(0, 0, -1, -1);

    /// <summary>
    /// Represents a rectangle that is infinitely large.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    [GraphML.GraphML(Name = "Infinite")]
    public static readonly RectD Infinite = new RectD(
      double.NegativeInfinity,
      double.NegativeInfinity,
      double.PositiveInfinity,
      double.PositiveInfinity);

    /// <summary>
    /// Gets the x-coordinate of the rectangle origin.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public double X => _x;

    /// <summary>
    /// Gets the y-coordinate of the rectangle origin.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public double Y => _y;

    /// <summary>
    /// Gets the non-negative width of the rectangle.
    /// </summary>
    /// <returns>
    /// A value that is greater than or equal to zero or <see cref="double.PositiveInfinity"/>
    ///  if the width is infinitely large.
    /// </returns>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public double Width => _width;

    /// <summary>
    /// Gets the non-negative height of this rectangle.
    /// </summary>
    /// <returns>
    /// A value that is greater than or equal to zero or <see cref="double.PositiveInfinity"/> 
    /// if the height is infinitely large.
    /// </returns>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public double Height => _height;

    /// <summary>
    /// Gets the center of this rectangle.
    /// </summary>
    /// <returns>
    /// The value of the expression: <code>new PointD(CenterX,CenterY)</code>
    /// </returns>
    public PointD GetCenter() =>
        new PointD(GetCenterX(), GetCenterY());

    /// <summary>
    /// Returns the x-coordinate of the center of this rectangle.
    /// </summary>
    public double GetCenterX()
    {
      var width = Width;
      // if infinite and not empty return infinity
      if (double.IsPositiveInfinity(width))
      {
        // A rectangle spanning from negative to positive infinity has no defined center, so NaN is
        // returned rather than an arbitrary infinity.
        return double.IsNegativeInfinity(X) ? double.NaN : double.PositiveInfinity;
      }
      // Written as !(width > 0) so that negative (empty) and NaN widths both fall back to X
      // instead of shifting the center backwards.
      return !(width > 0) ? X : X + width * 0.5;
    }

    /// <summary>
    /// Returns the y-coordinate of the center of this rectangle.
    /// </summary>
    public double GetCenterY()
    {
      var height = Height;
      // if infinite and not empty return infinity
      if (double.IsPositiveInfinity(height))
      {
        return double.IsNegativeInfinity(Y) ? double.NaN : double.PositiveInfinity;
      }
      // Same as for the x-axis: empty or NaN heights yield Y itself.
      return !(height > 0) ? Y : Y + height * 0.5;
    }

    /// <summary>
    /// Gets the maximum x value of this rectangle.
    /// </summary>
    public double GetMaxX()
    {
      var width = Width;
      // if infinite and not empty return infinity
      if (double.IsPositiveInfinity(width))
      {
        // Checking the width first avoids -inf + +inf, which would give NaN for Infinite.
        return double.PositiveInfinity; // this also accounts for rectangles with X==-infinity!
      }
      // Empty rectangles report their origin as the maximum, so callers never see a max smaller
      // than the min.
      return !(width > 0) ? X : X + width;
    }

    /// <summary>
    /// Gets the maximum y value of this rectangle.
    /// </summary>
    public double GetMaxY()
    {
      var height = Height;
      // if infinite and not empty return infinity
      if (double.IsPositiveInfinity(height))
      {
        return double.PositiveInfinity; // this also accounts for rectangles with Y==-infinity
      }
      return !(height > 0) ? Y : Y + height;
    }

    /// <summary>
    /// Gets the bottom left point of this rectangle.
    /// </summary>
    /// <returns>
    /// The value of the expression: <code>new PointD(X, Bottom)</code>
    /// </returns>
    public PointD GetBottomLeft() => new PointD(X, GetMaxY());

    /// <summary>
    /// Gets the bottom right point of this rectangle.
    /// </summary>
    /// <returns>
    /// The value of the expression: <code>new PointD(Right, Bottom)</code>
    /// </returns>
    public PointD GetBottomRight() => new PointD(GetMaxX(), GetMaxY());

    /// <summary>
    /// Gets the top left point of this rectangle.
    /// </summary>
    /// <returns>
    /// The value of the expression: <code>new PointD(X, Y)</code>
    /// </returns>
    public PointD GetTopLeft() => new PointD(X, Y);

    /// <summary>
    /// Gets the top right point of this rectangle.
    /// </summary>
    /// <returns>
    /// The value of the expression: <code>new PointD(Right, Y)</code>
    /// </returns>
    public PointD GetTopRight() => new PointD(GetMaxX(), Y);

    /// <summary>
    /// Gets the size of this rectangle.
    /// </summary>
    /// <returns>
    /// The value of the expression: <code>new SizeD(Width, Height)</code>
    /// </returns>
    public SizeD GetSize() => new SizeD(Width, Height);

    /// <summary>
    /// Converts a <see cref="RectD"/> into a <see cref="SizeD"/>, respectively
    /// from a <see cref="RectD"/> to a <see cref="SizeD"/>.
    /// </summary>
    public SizeD ToSizeD() => new SizeD(Width, Height);

    /// <summary>
    /// Initializes a new instance to the provided values.
    /// </summary>
    public RectD(double x, double y, double width, double height)
    {
      _x = x;
      _y = y;
      _width = width;
      _height = height;
    }

    /// <summary>
    /// Initializes a new instance with the coordinates of the point p1 as the origin 
    /// and the point p2 as the diagonally opposite corner of the rectangle.
    /// </summary>
    public RectD(PointD p1, PointD p2)
    {
      // The smaller coordinate becomes the origin so that width and height come out non-negative;
      // for (5,1) and (2,4) this gives origin (2,1) and size 3 by 3.
      if (p1.X <= p2.X)
      {
        _x = p1.X;
        _width = p2.X - p1.X;
      }
      else
      {
        _x = p2.X;
        _width = p1.X - p2.X;
      }
      if (p1.Y <= p2.Y)
      {
        _y = p1.Y;
        _height = p2.Y - p1.Y;
      }
      else
      {
        _y = p2.Y;
        _height = p1.Y - p2.Y;
      }
    }

    /// <summary>
    /// Initializes a new instance with the given coordinates as the origin 
    /// and the given size.
    /// </summary>
    public RectD(PointD location, SizeD size)
    {
      _x = location.X;
      _y = location.Y;
      _width = size.Width;
      _height = size.Height;
    }

    /// <summary>
    /// Returns a new rectangle that represents this one translated by <paramref name="delta"/>.
    /// </summary>
    public RectD GetTranslated(PointD delta) => new RectD(X + delta.X, Y + delta.Y, Width, Height);

    #region Geometric operations

    /// <summary>
    /// Returns whether this rectangle contains the given rectangle.
    /// If the <paramref name="eps"/> value is not zero
    /// the rectangle is considered to contain the other rectangle if the coordinates 
    /// of the other rectangle exceed this rectangle by at most the absolute value of <paramref name="eps"/>.
    /// </summary>
    public bool Contains(RectD rectangle, double eps = 0)
    {
      // An empty rectangle neither contains nor is contained, even when both are empty.
      if (IsEmpty() || rectangle.IsEmpty()) return false;
      // A non-zero eps grows this rectangle by eps on every side, so the width grows by 2*eps; a
      // negative eps shrinks it instead.
      return eps != 0
          ? Contains(X - eps, Y - eps, Width + 2 * eps, Height + 2 * eps, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height)
          : Contains(X, Y, Width, Height, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }

    /// <summary>
    /// Returns whether this rectangle contains the given rectangle.
    /// If the <paramref name="eps"/> value is not zero
    /// the rectangle is considered to contain the other rectangle if the coordinates 
    /// of the other rectangle exceed this rectangle by at most the absolute value of <paramref name="eps"/>.
    /// </summary>
    public bool Contains([NotNull] IRectangle rectangle, double eps = 0)
    {
      // Same rules as the RectD overload, kept separate so no IRectangle conversion is needed.
      if (IsEmpty() || rectangle.IsEmpty()) return false;
      return eps != 0
          ? Contains(X - eps, Y - eps, Width + 2 * eps, Height + 2 * eps, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height)
          : Contains(X, Y, Width, Height, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }

    /// <summary>
    /// Returns whether this rectangle contains the given point.
    /// If the <paramref name="eps"/> value is not zero
    /// the point is considered to be contained if it is exceeds the rectangle by at most the absolute value of <paramref name="eps"/>.
    /// </summary>
    public bool Contains([NotNull] IPoint point, double eps = 0)
    {
      // The eps overload grows the rectangle on every side before testing; both paths reject NaN
      // coordinates and empty rectangles.
      return eps != 0 ? Contains(X, Y, Width, Height, point.X, point.Y, eps) : Contains(X, Y, Width, Height, point.X, point.Y);
    }

    /// <summary>
    /// Returns whether this rectangle contains the given point.
    /// If the <paramref name="eps"/> value is not zero
    /// the point is considered to be contained if it is exceeds the rectangle by at most the absolute value of <paramref name="eps"/>.
    /// </summary>
    public bool Contains(PointD point, double eps = 0)
    {
      return eps != 0 ? Contains(X, Y, Width, Height, point.X, point.Y, eps) : Contains(X, Y, Width, Height, point.X, point.Y);
    }

    /// <summary>
    /// Returns whether this rectangle is empty.
    /// </summary>
    /// <returns>
    /// Returns <see langword="true"/> if and only if <code>Width &lt; 0 || Heigth &lt; 0</code>.
    /// </returns>
    public bool IsEmpty() => Width < 0 || Height < 0;

    /// <summary>
    /// Returns whether this rectangle is finite.
    /// </summary>
    /// <returns>
    /// Returns <see langword="true"/> if and only if this rectangle is not empty
    /// and <code>X</code>, <code>Y</code>, <code>Width</code>, and <code>Height</code> are finite.
    /// </returns>
    public bool IsFinite() => HasFiniteSize() && X.IsFinite() && Y.IsFinite();

    /// <summary>
    /// Determines whether this rectangle is not empty and has a finite width and height.
    /// </summary>
    internal bool HasFiniteSize() => !IsEmpty() && Width.IsFinite() && Height.IsFinite();

    /// <summary>
    /// Determines whether this rectangle is empty or has only finite values.
    /// </summary>
    /// <returns>
    /// A value of <see langword="true"/> if this rectangle is empty or <c>X</c>, <c>Y</c>, <c>Width</c>, and <c>Height</c> are finite.
    /// </returns>
    internal bool IsWellDefined() => IsEmpty() || X.IsFinite() && Y.IsFinite() && Width.IsFinite() && Height.IsFinite();

    #endregion

    #region Operators

    /// <summary>
    /// Returns a rectangle that includes the given rectangle and the given point.
    /// </summary>
    public static RectD Add(RectD rectangle, PointD point) => rectangle + point;

    /// <summary>
    /// Returns the union of the given rectangles.
    /// </summary>
    public static RectD Add(RectD firstRectangle, RectD secondRectangle) => firstRectangle + secondRectangle;

    /// <summary>
    /// Returns a new instance representing this rectangle enlarged by the given insets.
    /// </summary>
    public RectD GetEnlarged(InsetsD insets)
    {
      // Empty rectangles stay unchanged so the negative width keeps marking them empty.
      if (Width < 0 || Height < 0)
      {
        return this;
      }
      var newLeft = X - insets.Left;
      var newTop = Y - insets.Top;
      // Maxima come from GetMaxX/GetMaxY so that infinite widths stay infinite instead of turning
      // into NaN through subtraction.
      var newRight = GetMaxX() + insets.Right;
      var newBottom = GetMaxY() + insets.Bottom;
      // Negative insets can shrink the result; if they exceed the size, the result becomes empty.
      return new RectD(newLeft, newTop, newRight - newLeft, newBottom - newTop);
    }

    /// <summary>
    /// Returns a new instance representing this rectangle reduced by the given insets.
    /// </summary>
    public RectD GetReduced(InsetsD insets)
    {
      if (Width < 0 || Height < 0)
      {
        return this;
      }
      var newLeft = X + insets.Left;
      var newTop = Y + insets.Top;
      // Insets larger than the rectangle give a negative size, which makes the result empty.
      var newRight = GetMaxX() - insets.Right;
      var newBottom = GetMaxY() - insets.Bottom;
      return new RectD(newLeft, newTop, newRight - newLeft, newBottom - newTop);
    }

    /// <summary>
    /// Returns a rectangle that includes the given rectangle and the given point.
    /// </summary>
    public static RectD operator +(RectD rectangle, PointD point)
    {
      // Adding a point to an empty rectangle yields a zero-sized rectangle at that point, so
      // bounds can be built by folding points starting from Empty.
      if (rectangle.Width < 0 || rectangle.Height < 0)
      {
        return new RectD(point.X, point.Y, 0, 0);
      }
      var x = Math.Min(rectangle.X, point.X);
      var y = Math.Min(rectangle.Y, point.Y);
      var maxx = Math.Max(rectangle.GetMaxX(), point.X);
      var maxy = Math.Max(rectangle.GetMaxY(), point.Y);
      return new RectD(x, y, maxx - x, maxy - y);
    }

    /// <summary>
    /// Returns a new instance representing this rectangle enlarged by the given insets.
    /// </summary>
    public static RectD operator +(RectD rectangle, InsetsD insets)
    {
      if (rectangle.Width < 0 || rectangle.Height < 0)
      {
        return rectangle;
      }
      var newLeft = rectangle.X - insets.Left;
      var newTop = rectangle.Y - insets.Top;
      var newRight = rectangle.GetMaxX() + insets.Right;
      var newBottom = rectangle.GetMaxY() + insets.Bottom;
      return new RectD(newLeft, newTop, newRight - newLeft, newBottom - newTop);
    }

    /// <summary>
    /// Returns the union of the given rectangles.
    /// </summary>
    public static RectD operator +(RectD firstRectangle, RectD secondRectangle)
    {
      // Empty is the neutral element of the union: Empty + r is r.
      if (firstRectangle.Width < 0 || firstRectangle.Height < 0)
        return secondRectangle;
      if (secondRectangle.Width < 0 || secondRectangle.Height < 0)
        return firstRectangle;

      var x1 = Math.Min(firstRectangle.X, secondRectangle.X);
      var y1 = Math.Min(firstRectangle.Y, secondRectangle.Y);
      // GetMaxX keeps infinite extents infinite; X + Width would give NaN for Infinite.
      var maxx1 = Math.Max(firstRectangle.GetMaxX(), secondRectangle.GetMaxX());
      var maxy1 = Math.Max(firstRectangle.GetMaxY(), secondRectangle.GetMaxY());
      return new RectD(x1, y1, maxx1 - x1, maxy1 - y1);
    }

    /// <summary>
    /// Compares two instances for equality.
    /// </summary>
    public static bool operator ==(RectD firstRectangle, RectD secondRectangle)
      => firstRectangle.X == secondRectangle.X && firstRectangle.Y == secondRectangle.Y &&
          firstRectangle.Width == secondRectangle.Width && firstRectangle.Height == secondRectangle.Height;

    /// <summary>
    /// Compares two instances for inequality.
    /// </summary>
    public static bool operator !=(RectD firstRectangle, RectD secondRectangle)
      => !(firstRectangle == secondRectangle);
    #endregion

    #region MutableRectangle conversion

    /// <summary>
    /// Provides a mutable rectangle instance with the same layout as this instance.
    /// </summary>
    [NotNull]
    public MutableRectangle ToMutableRectangle() => new MutableRectangle(X, Y, Width, Height);

    #endregion

    #region Enlarging and reducing of the rectangle

    /// <summary>
    /// Returns a new instance representing this rectangle enlarged by the given size.
    /// </summary>
    public RectD GetEnlarged(double size)
    {
      // A zero size returns this unchanged; a negative size acts like GetReduced.
      if (Width < 0 || Height < 0 || size == 0)
      {
        return this;
      }
      return new RectD(X - size, Y - size, Width + size * 2, Height + size * 2);
    }

    /// <summary>
    /// Returns a new instance representing this rectangle reduced by the given size.
    /// </summary>
    public RectD GetReduced(double size)
    {
      if (Width < 0 || Height < 0 || size == 0)
      {
        return this;
      }
      // Reducing by more than half the width or height makes the result empty.
      return new RectD(X + size, Y + size, Width - size * 2, Height - size * 2);
    }

    #endregion

    #region Query functions
    /// <summary>
    /// Returns the area of the rectangle.
    /// </summary>
    /// <returns>
    /// A double that is greater than or equal to zero or <see cref="double.PositiveInfinity"/> if the rectangle is infinite.
    /// </returns>
    public double Area => !IsEmpty() ? Width * Height : 0;

    /// <summary>
    /// Determines whether any line segment formed by a piecewise linear path spanning the provided points intersects this RectD.
    /// </summary>
    public bool IntersectsPolyline([NotNull] IEnumerable<IPoint> points)
    {
      if (IsEmpty())
      {
        return false;
      }
      // Consecutive points form the segments; fewer than two points means no segment and gives
      // false.
      var pointEnum = points.GetEnumerator();
      if (pointEnum.MoveNext())
      {
        var start = pointEnum.Current;

        while (pointEnum.MoveNext())
        {
          var end = pointEnum.Current;
          if (IntersectsLine(start.ToPointD(), end.ToPointD()))
          {
            return true;
          }
          start = end;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns true if this rectangle intersects <paramref name="rectangle"/>.
    /// </summary>
    public bool Intersects(RectD rectangle) => Intersects(X, Y, Width, Height, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

    /// <summary>
    /// Returns true if this rectangle intersects with the segment from <paramref name="start"/> to <paramref name="end"/>.
    /// </summary>
    public bool IntersectsLine(PointD start, PointD end) => IntersectsLine(X, Y, Width, Height, start.X, start.Y, end.X, end.Y);

    /// <summary>
    /// Determines whether the segment from
    /// <paramref name="e"/>,<paramref name="g"/> to <paramref name="h"/>,<paramref name="i"/> intersects the rectangle
    /// defined through
    /// [<paramref name="a"/>, <paramref name="b"/>, <paramref name="c"/>, <paramref name="d"/>].
    /// </summary>
    /// <param name="a">lower x coordinate of the rectangle</param>
    /// <param name="b">lower y coordinate of the rectangle</param>
    /// <param name="c">width of the rectangle</param>
    /// <param name="d">height of the rectangle</param>
    /// <param name="e">x coordinate of the start of the segment</param>
    /// <param name="g">y coordinate of the start of the segment</param>
    /// <param name="h">x coordinate of the end of the segment</param>
    /// <param name="i">y coordinate of the end of the segment</param>
    /// <returns>true if the segment intersects the rectangle</returns>
    internal static bool IntersectsLine(double a, double b, double c, double d,
        double e, double g, double h, double i)
    {
      // Zero-width or zero-height rectangles are treated as never crossed by a segment, unlike the
      // point Contains tests.
      if (c <= 0 || d <= 0)
      {
        return false;
      }
      // The right and bottom edges are computed explicitly so that an infinite extent with an
      // infinite origin does not give NaN.
      var ra = double.IsPositiveInfinity(c) ? double.PositiveInfinity : a + c;
      var rb = double.IsPositiveInfinity(d) ? double.PositiveInfinity : b + d;
      return IntersectsSegment(a, b, ra, rb, e, g, h, i);
    }

    /// <summary>
    /// Cohen-Sutherland style clipping. The arguments are edges (left, top, right, bottom), not a
    /// width and height. Flag bits: 1 left, 2 right, 4 above, 8 below.
    /// </summary>
    private static bool IntersectsSegment(double a, double b, double c, double d,
        double e, double g, double h, double i)
    {
      var flags1 = GetClippingFlags(a, b, c, d, e, g);
      if (flags1 == 0)
      {
        // start point in rectangle
        return true;
      }
      var flags2 = GetClippingFlags(a, b, c, d, h, i);
      if (flags2 == 0)
      {
        // endpoint also in rectangle
        return true;
      }
      while (true)
      {
        // Both endpoints beyond the same edge means the segment cannot reach the rectangle.
        if ((flags1 & flags2) != 0)
        {
          break;
        }
        if ((flags1 & 3) != 0)
        {
          // start point lies left or right of the rectangle
          var x = a;
          if ((flags1 & 2) != 0)
          {
            x = c;
          }
          // Moves the start along the segment onto the vertical edge it lies outside of. The flags
          // ensure h != e here, because the endpoints lie on different sides of that edge.
          g = g + (x - e) * (i - g) / (h - e);
          e = x;
        }
        else
        {
          var y = b;
          if ((flags1 & 8) != 0)
          {
            y = d;
          }
          // Same clipping step for the horizontal edges; only reached when the start is inside
          // horizontally.
          e = e + (y - g) * (h - e) / (i - g);
          g = y;
        }
        flags1 = GetClippingFlags(a, b, c, d, e, g);
        if (flags1 != 0)
        {
          continue;
        }
        // The clipped start point lies on the border, so the segment touches the rectangle.
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the intersection of a line segment covered by the ray starting from
    /// <paramref name="inner"/> and pointing towards <paramref name="outer"/> with this RectD.
    /// The segment ends in either <paramref name="inner"/> or is covered
    /// by the rectangle up to a certain point <paramref name="p"/> such that <paramref name="p"/> lies on
    /// the border of this rectangle.
    /// </summary>
    /// <param name="inner">The segment's start point.</param>
    /// <param name="outer">Any point of the same line as <paramref name="inner"/> on the opposite side of this rectangle.</param>
    /// <returns>
    /// A point on the border of this rectangle or <paramref name="inner"/>,
    /// or null if the intersection with <paramref name="outer"/>
    /// or the ray starting in <paramref name="inner"/>
    /// is empty.
    /// </returns>
    public PointD? FindLineIntersection(PointD inner, PointD outer)
    {
      if (IsEmpty())
      {
        return null;
      }
      // Infinite extents cannot be handled by the edge arithmetic below and get a separate solver.
      if (double.IsPositiveInfinity(Width) || double.IsPositiveInfinity(Height))
      {
        return FindInfiniteLineIntersection(inner.X, inner.Y, outer.X, outer.Y);
      }

      var w = Width;
      var left = X;
      var h = Height;
      var top = Y;
      var right = X + Width;
      var bottom = Y + Height;

      // The outer point must lie outside and the inner point inside (borders included); otherwise
      // null is returned.
      if (GetClippingFlags(left, top, right, bottom, outer.X, outer.Y) == 0x0)
      {
        return null; // no intersection
      }
      if (GetClippingFlags(left, top, right, bottom, inner.X, inner.Y) != 0x0)
      {
        return null; // no intersection
      }

      var dx = outer.X - inner.X;
      var dy = outer.Y - inner.Y;
      // Horizontal edges are tried first, choosing bottom or top from the sign of dy. q is the
      // parameter along the edge, with 0 at left and 1 at right.
      if (dx > 0)
      {
        var vx = w;
        var z = -(vx * dy);
        if (z != 0)
        {
          if (dy > 0)
          {
            var q = (dx * (inner.Y - bottom) - dy * (inner.X - left)) / z;
            if (q >= 0 && q <= 1)
            {
              return new PointD(left + vx * q, bottom);
            }
          }
          else
          {
            var q = (dx * (inner.Y - top) - dy * (inner.X - left)) / z;
            if (q >= 0 && q <= 1)
            {
              return new PointD(left + vx * q, top);
            }
          }
        }
        var vy = h;
        z = vy * dx;
        if (z != 0)
        {
          // check right
          var q = (dx * (inner.Y - top) - dy * (inner.X - right)) / z;
          // A hit on a horizontal edge was not found in range, so the ray leaves through the right
          // edge.
          return new PointD(right, top + vy * q);
        }

      }
      else // dx <= 0
      {
        var vx = w;
        var z = -(vx * dy);
        if (z != 0)
        {
          if (dy > 0)
          {
            var q = (dx * (inner.Y - bottom) - dy * (inner.X - left)) / z;
            if (q >= 0 && q <= 1)
            {
              return new PointD(left + vx * q, bottom);
            }
          }
          else
          {
            var q = (dx * (inner.Y - top) - dy * (inner.X - left)) / z;
            if (q >= 0 && q <= 1)
            {
              return new PointD(left + vx * q, top);
            }
          }
        }
        var vy = h;
        z = vy * dx;
        if (z != 0)
        {
          // With dx < 0 the ray leaves through the left edge.
          var q = (dx * (inner.Y - top) - dy * (inner.X - left)) / z;
          return new PointD(left, top + vy * q);
        }
      }
      // dx and dy are both zero, so inner and outer coincide and the inner point is the answer.
      return inner;
    }

    /// <summary>
    /// Tests the finite edges one by one. f &gt;= 0 keeps only hits in the direction from (ox, oy)
    /// toward (tx, ty); the first edge found wins, not the nearest one.
    /// </summary>
    private PointD? FindInfiniteLineIntersection(double ox, double oy, double tx, double ty)
    {
      var x = X;
      var y = Y;
      var w = Width;
      var h = Height;
      var vx = tx - ox;
      var vy = ty - oy;

      // An infinite y has no top edge, and a ray with vy == 0 never crosses a horizontal edge.
      if (!double.IsNegativeInfinity(y) && !double.IsPositiveInfinity(y) && vy != 0)
      {
        // test horizontal "top" line
        var lineY = y;
        var f = (lineY - oy) / vy;
        if (f >= 0)
        {
          var crossX = ox + f * vx;
          // An infinite width ends at +infinity, so the upper bound is skipped to avoid computing
          // x + w.
          if (x <= crossX && (double.IsPositiveInfinity(w) || crossX <= x + w))
          {
            return new PointD(crossX, lineY);
          }
        }
        if (!double.IsPositiveInfinity(h))
        {
          // test horizontal "bottom" line
          lineY = y + h;
          f = (lineY - oy) / vy;
          if (f >= 0)
          {
            var crossX = ox + f * vx;
            if (x <= crossX && (double.IsPositiveInfinity(w) || crossX <= x + w))
            {
              return new PointD(crossX, lineY);
            }
          }
        }
      }
      // Vertical edges follow the same rules, using vx and the x extent.
      if (!double.IsNegativeInfinity(x) && !double.IsPositiveInfinity(x) && vx != 0)
      {
        // test vertical "left" line
        var lineX = x;
        var f = (lineX - ox) / vx;
        if (f >= 0)
        {
          var crossY = oy + f * vy;
          if (y <= crossY && (double.IsPositiveInfinity(h) || crossY <= y + h))
          {
            return new PointD(lineX, crossY);
          }
        }
        if (!double.IsPositiveInfinity(w))
        {
          // test vertical "right" line
          lineX = x + w;
          f = (lineX - ox) / vx;
          if (f >= 0)
          {
            var crossY = oy + f * vy;
            if (y <= crossY && (double.IsPositiveInfinity(h) || crossY <= y + h))
            {
              return new PointD(lineX, crossY);
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Determines whether this rectangle, enlarged by <paramref name="eps"/>, intersects the given oriented rectangle.
    /// </summary>
    public bool Intersects([NotNull] IOrientedRectangle rectangle, double eps = 0)
    {
      // handle empty rectangle
      if (Width < 0 || Height < 0)
      {
        return false;
      }

      var aw = rectangle.Width;
      var ah = rectangle.Height;
      // handle empty oriented rectangle
      if (aw < 0 || ah < 0)
      {
        return false;
      }

      var cx = rectangle.AnchorX;
      var cy = rectangle.AnchorY;
      // handle anchor point case
      if (Contains(X, Y, Width, Height, cx, cy, eps))
      {
        return true;
      }

      // handle simple case
      var ax = rectangle.UpX;
      var ay = rectangle.UpY;
      // Up (0,-1) means the oriented rectangle is axis-aligned, with its anchor at the bottom-left
      // corner, so its top is cy - ah.
      var isUnitTransform = ax == 0 && ay == -1;
      if (isUnitTransform)
      {
        return Intersects(X - eps, Y - eps, Width + eps + eps, Height + eps + eps, cx, cy - ah, aw, ah);
      }

      var isAIPosInf = double.IsPositiveInfinity(aw);
      var isBIPosInf = double.IsPositiveInfinity(ah);

      // project the oriented rectangle onto the x-axis
      var widthOffsetX = -ay * aw;
      var upCornerX = cx + ax * ah;
      // When both sides are infinite, corner arithmetic would give inf - inf = NaN, so the far
      // corner is set to the infinity in the direction of the axis, or to the anchor when the
      // terms cancel.
      var oppositeCornerX = isAIPosInf && isBIPosInf
          ? (ax == ay ? cx : ax - ay > 0 ? double.PositiveInfinity : double.NegativeInfinity)
          : upCornerX + widthOffsetX;
      var widthCornerX = cx + widthOffsetX;
      var minX = X - eps;
      var enlargedWidth = Width + 2 * eps;
      // Rejects the pair if the projections of the four corners miss the enlarged x range.
      if (!OVERLAPS(minX, minX + enlargedWidth, cx, upCornerX, oppositeCornerX, widthCornerX))
      {
        return false;
      }

      // project the oriented rectangle onto the y-axis
      var widthOffsetY = ax * aw;
      var upCornerY = cy + ay * ah;
      var oppositeCornerY = isAIPosInf && isBIPosInf
          ? (ax == -ay ? cy : ay + ax > 0 ? double.PositiveInfinity : double.NegativeInfinity)
          : upCornerY + widthOffsetY;
      var widthCornerY = cy + widthOffsetY;
      var minY = Y - eps;
      var enlargedHeight = Height + 2 * eps;
      if (!OVERLAPS(minY, minY + enlargedHeight, cy, upCornerY, oppositeCornerY, widthCornerY))
      {
        return false;
      }

      // project this rectangle onto the axes of the oriented rectangle
      var isWidthPosInf = double.IsPositiveInfinity(enlargedWidth);
      var isHeightPosInf = double.IsPositiveInfinity(enlargedHeight);
      var dx = minX - cx;
      var dy = minY - cy;

      // Offset of this rectangle's min corner along the oriented width axis (-ay, ax); the other
      // three corners follow by adding the side vectors.
      var minOnRight = dy * ax - dx * ay;
      var rightCorner1 = minOnRight - enlargedWidth * ay;
      var rightCorner2 = isWidthPosInf && isHeightPosInf
          ? (ay - ax < 0 ? double.PositiveInfinity : double.NegativeInfinity)
          : minOnRight - enlargedWidth * ay + enlargedHeight * ax;
      var rightCorner3 = minOnRight + enlargedHeight * ax;
      // The oriented rectangle occupies [0, aw] along its width axis and [-ah, 0] along its up
      // axis.
      if (!OVERLAPS(0, aw, minOnRight, rightCorner1, rightCorner2, rightCorner3))
      {
        return false;
      }

      var minOnUp = -dx * ax - dy * ay;
      var upCorner1 = minOnUp - enlargedWidth * ax;
      var upCorner2 = isWidthPosInf && isHeightPosInf
          ? (ax + ay < 0 ? double.PositiveInfinity : double.NegativeInfinity)
          : minOnUp - enlargedWidth * ax - enlargedHeight * ay;
      var upCorner3 = minOnUp - enlargedHeight * ay;
      if (!OVERLAPS(-ah, 0, minOnUp, upCorner1, upCorner2, upCorner3))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Tests whether the interval [t1, t2] meets the span of the values t3..t6. It relies on t1
    /// &lt;= t2 and needs no min or max over the corners.
    /// </summary>
    private static bool OVERLAPS(double t1, double t2, double t3, double t4, double t5, double t6)
    {
      if (t1 >= t3)
      {
        if (t1 == t3)
          return true;
        if (t1 <= t4)
          return true;
        if (t1 <= t5)
          return true;
        if (t1 <= t6)
          return true;
      }
      else
      {
        if (t2 >= t3)
          return true;
        if (t2 >= t4)
          return true;
        if (t2 >= t5)
          return true;
        if (t2 >= t6)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Computes the closest distance between <paramref name="point"/> and this rectangle.
    /// </summary>
    public double DistanceTo(PointD point)
    {
      // Non-finite or empty rectangles report a distance of 0 rather than infinity or NaN.
      if (!HasFiniteSize() || Contains(point, 0))
      {
        return 0;
      }
      // Clamps the point onto the rectangle to find the closest border point; for a 0,0,10,10
      // rectangle and the point (13,14), this is (10,10), giving a distance of 5.
      var cx = Math.Max(X, Math.Min(point.X, GetMaxX()));
      var cy = Math.Max(Y, Math.Min(point.Y, GetMaxY()));
      var dx = point.X - cx;
      var dy = point.Y - cy;

      return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Computes the closest distance between <paramref name="rect"/> and this rectangle.
    /// </summary>
    public double DistanceTo(RectD rect)
    {
      // Touching or overlapping rectangles are at distance 0, and so are empty or infinite ones.
      if (!HasFiniteSize() || !rect.HasFiniteSize() || Intersects(rect))
      {
        return 0;
      }
      var gapx = GetGap(X, GetMaxX(), rect.X, rect.GetMaxX());
      var gapy = GetGap(Y, GetMaxY(), rect.Y, rect.GetMaxY());
      return Math.Sqrt(gapx * gapx + gapy * gapy);
    }

    /// <summary>
    /// Signed gap along one axis, 0 when the intervals overlap; the sign does not matter because
    /// callers square it.
    /// </summary>
    private static double GetGap(double min1, double max1, double min2, double max2)
    {
      if (max2 < min1)
      {
        return max2 - min1;
      }
      if (max1 < min2)
      {
        return min2 - max1;
      }
      return 0;
    }

    /// <summary>
    /// Gets a string representation for this instance.
    /// </summary>
    /// <returns>A <see cref="System.String">string</see> that represents this instance.</returns>
    public override string ToString()
    {
      return $"{nameof(RectD)} [X: {X}, Y: {Y}, Width: {Width}, Height: {Height}]";
    }

    /// <summary>
    /// Returns a rectangle with the specified <paramref name="center"/> and <paramref name="size"/>.
    /// </summary>
    /// <param name="center">The Desired Center Position</param>
    /// <param name="size">The desired size</param>
    /// <returns>A new RectD.</returns>
    public static RectD FromCenter(PointD center, SizeD size)
    {
      // An empty size keeps the center as the origin instead of shifting it by a negative half.
      var x = center.X - (size.Width > 0 ? size.Width * 0.5 : 0);
      var y = center.Y - (size.Height > 0 ? size.Height * 0.5 : 0);
      return new RectD(x, y, size.Width, size.Height);
    }

    /// <inheritdoc />
    public bool Equals(RectD other)
    {
      return other.X == X && other.Y == Y && other.Width == Width && other.Height == Height;
    }

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <returns>
    /// true if the specified object  is equal to the current object; otherwise, false.
    /// </returns>
    /// <param name="other">The object to compare with the current object. </param>
    /// <filterpriority>2</filterpriority>
    public override bool Equals(object other)
    {
      if (other == null)
      {
        return false;
      }
      // Exact type check: a boxed value of another IRectangle type is never equal, even with the
      // same values.
      return other.GetType() == typeof(RectD) && Equals((RectD)other);
    }

    /// <summary>
    /// Serves as a hash function for a particular type. 
    /// </summary>
    /// <returns>
    /// A hash code for the current Object.
    /// </returns>
    public override int GetHashCode()
    {
      return HashCode.Combine(X, Y, Width, Height);
    }

    /// <summary>
    /// Determines whether the rectangle
    /// [<paramref name="a"/>, <paramref name="b"/>, <paramref name="c"/>, <paramref name="d"/>] contains the rectangle
    /// [<paramref name="e"/>, <paramref name="g"/>, <paramref name="h"/>, <paramref name="i"/>].
    /// </summary>
    /// <param name="a">lower x coordinate of first rectangle</param>
    /// <param name="b">lower y coordinate of first rectangle</param>
    /// <param name="c">width of first rectangle</param>
    /// <param name="d">height of first rectangle</param>
    /// <param name="e">lower x coordinate of second rectangle</param>
    /// <param name="g">lower y coordinate of second rectangle</param>
    /// <param name="h">width of second rectangle</param>
    /// <param name="i">height of second rectangle</param>
    /// <returns>true if the first rectangle contains the second rectangle</returns>
    internal static bool Contains(double a, double b, double c, double d,
        double e, double g, double h, double i)
    {
      // Tests the lower bounds first; infinite widths and heights skip the upper-bound checks so
      // that infinity minus infinity never occurs.
      if (e < a || g < b)
      {
        return false;
      }
      if (!double.IsPositiveInfinity(c))
      {
        var x = e + h;
        // A NaN far edge, for example from -inf + inf, counts as not contained.
        if (double.IsNaN(x) || a + c < x)
        {
          return false;
        }
      }
      if (double.IsPositiveInfinity(d)) return true;

      var y = g + i;
      if (double.IsNaN(y) || b + d < y)
      {
        return false;
      }
      return true;
    }

    internal static bool Contains(double a, double b, double c, double d,
        double e, double g)
    {
      // NaN comparisons are all false, so NaN coordinates must be rejected explicitly, or they
      // would pass the tests below.
      if (c < 0 || d < 0 || double.IsNaN(e) || double.IsNaN(g))
      {
        return false;
      }
      if (e < a || g < b)
      {
        return false;
      }
      // Compares the offset against the width instead of a + c, so an infinite origin with
      // infinite width does not produce NaN.
      if ((!double.IsPositiveInfinity(c) && c < e - a) ||
          (!double.IsPositiveInfinity(d) && d < g - b))
        return false;
      return true;
    }

    /// <summary>
    /// Tests whether a given point is contained within a given rectangle expanded by an interval equal to the absolute value of <paramref name="eps"/>.
    /// </summary>
    /// <param name="a">lower x coordinate of the rectangle</param>
    /// <param name="b">lower y coordinate of the rectangle</param>
    /// <param name="c">width of the rectangle</param>
    /// <param name="d">height of the rectangle</param>
    /// <param name="e">x coordinate of the point</param>
    /// <param name="g">y coordinate of the point</param>
    /// <param name="eps">the eps value for expanding the rectangle</param>
    /// <returns>true if according to the above mentioned criteria the point is contained in the rectangle</returns>
    internal static bool Contains(double a, double b, double c, double d,
        double e, double g, double eps)
    {
      if (c < 0 || d < 0 || double.IsNaN(e) || double.IsNaN(g))
      {
        return false;
      }
      // Grows the rectangle by eps on each side. The emptiness check above uses the size before
      // growing, so a positive eps cannot make an empty rectangle contain a point.
      return Contains(a - eps, b - eps, c + eps + eps, d + eps + eps, e, g);
    }

    /// <summary>
    /// Outcodes: 1 left, 2 right, 4 above (y &lt; top), 8 below. Points on the border get 0.
    /// </summary>
    internal static int GetClippingFlags(double left, double top, double right, double bottom, double x, double y)
    {
      int flags;
      if (x < left)
      {
        flags = 1;
      }
      else
      {
        flags = x > right ? 2 : 0;
      }
      if (y < top)
      {
        flags |= 4;
      }
      else
      {
        flags |= y > bottom ? 8 : 0;
      }
      return flags;
    }

    /// <summary>
    /// Clips this rectangle's min and max corners against the other one. A non-zero AND means both
    /// corners lie beyond the same edge, so the rectangles are separate.
    /// </summary>
    internal static bool Intersects(double a, double b, double c, double d,
        double e, double g, double h, double i)
    {
      if (h < 0 || i < 0 || c < 0 || d < 0)
      {
        return false;
      }
      var ra = double.IsPositiveInfinity(h) ? double.PositiveInfinity : e + h;
      var rb = double.IsPositiveInfinity(i) ? double.PositiveInfinity : g + i;
      var ca = double.IsPositiveInfinity(c) ? double.PositiveInfinity : a + c;
      var cb = double.IsPositiveInfinity(d) ? double.PositiveInfinity : b + d;

      // Edges count as inside, so rectangles that only touch still intersect.
      var flags1 = GetClippingFlags(e, g, ra, rb, a, b);
      if (flags1 == 0)
      {
        // origin of first rectangle lies in second rectangle
        return true;
      }
      var flags2 = GetClippingFlags(e, g, ra, rb, ca, cb);
      return (flags1 & flags2) == 0;
    }
    #endregion
  }
}
