using System;
using System.ComponentModel;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Geometry
{
  /// <summary>
  /// Represents an oriented rectangle.
  /// The rectangle is specified as an anchor point, width and 
  /// height. Furthermore, an up-vector is used to specify
  /// the direction of the height-axis of the rectangle.
  /// </summary>
  /// <remarks>
  /// An oriented rectangle is normally a non-negative sized rectangle around a certain anchor
  /// point and in a certain down-up direction. That is, x- and y-position always mark the
  /// bottom left corner of the rectangle itself and its own coordinate system.
  /// <para>
  /// All <see cref="IOrientedRectangle.UpX"/>/<see cref="IOrientedRectangle.UpY"/>
  /// combinations that are not "normalized", i.e. not unit vectors, as well as 
  /// <see cref="IOrientedRectangle.Width"/>/<see cref="IOrientedRectangle.Height"/>
  /// pairs that are explicitly negative may signal that an arbitrary degenerate rectangle
  /// has to be represented. Such a special case should not be used unless the user has
  /// full control over all implementations of <see cref="IOrientedRectangle"/> API usage.
  /// Please note that this holds especially for implementations of <see cref="IOrientedRectangle"/>
  /// that have been provided by third parties.
  /// </para>
  /// </remarks>
  /// <seealso cref="IOrientedRectangle"/>
  public sealed class OrientedRectangle : IOrientedRectangle, ISize, ICloneable
  {
    /// <summary>
    /// Represents an empty oriented rectangle,
    /// e.g. an oriented rectangle with a width 
    /// and height of <c>-1</c>
    /// </summary>
    [NotNull]
    public static readonly IOrientedRectangle Empty = new OrientedRectangleImpl(0, 0, -1, -1, 0, -1);

    /// <summary>
    /// Holds the anchor instance given to the constructor rather than a copy, so moving this
    /// rectangle also moves that point and other holders of it see the change.
    /// </summary>
    [NotNull]
    private readonly IMutablePoint anchor;

    /// <summary>
    /// Shared with the caller the same way as the anchor, so a width or height set on either side
    /// shows up in both.
    /// </summary>
    [NotNull]
    private readonly IMutableSize size;

      /// <summary>
      /// Creates a new instance from the supplied <see cref="IRectangle"/>.
      /// </summary>
      /// <param name="rectangle">The rectangle to take the geometry from.</param>
      public OrientedRectangle([NotNull] IRectangle rectangle)
      : this(
          rectangle.X,
          rectangle.Y + rectangle.Height,
          rectangle.Width,
          rectangle.Height,
          0, -1)
    {
    }

    /// <summary>
    /// Creates a copy of the supplied <see cref="IOrientedRectangle "/>.
    /// </summary>
    /// <param name="rectangle">The rectangle to copy.</param>
    public OrientedRectangle([NotNull] IOrientedRectangle rectangle)
      : this(
          rectangle.AnchorX,
          rectangle.AnchorY,
          rectangle.Width,
          rectangle.Height,
          rectangle.UpX,
          rectangle.UpY)
    {
    }

    /// <summary>
    /// Defaults to -1 so that an instance built from an anchor and a size alone gets the default up
    /// vector (0,-1), pointing toward smaller y.
    /// </summary>
    private double upY = -1;

    /// <summary>
    /// Creates a new instance that uses the given anchor and size instances.
    /// </summary>
    /// <param name="anchor">The anchor instance.</param>
    /// <param name="size">The size instance.</param>
    public OrientedRectangle([NotNull] IMutablePoint anchor, [NotNull] IMutableSize size)
    {
      // Stored by reference, not copied; the Anchor and Size setters later write into these same
      // instances.
      this.anchor = anchor;
      this.size = size;
    }

    /// <summary>
    /// Creates an empty <c>OrientedRectangle</c>.
    /// </summary>
    public OrientedRectangle()
        : this(0, 0, -1, -1, 0, -1)
    {
    }

    /// <summary>
    /// Initialize a <see cref="OrientedRectangle"/> instance with values
    /// for width, height and anchor coordinates.
    /// </summary>
    /// <param name="width">width value</param>
    /// <param name="height">height value</param>
    /// <param name="anchorX">x-Coordinate</param>
    /// <param name="anchorY">y-Coordinate</param>
    /// <param name="upX">x value of up vector</param>
    /// <param name="upY">y value of up vector</param>
    public OrientedRectangle(double anchorX, double anchorY, double width, double height, double upX = 0, double upY = -1)
      : this(new MutablePoint(anchorX, anchorY), new MutableSize(width, height))
    {
      // The up vector is stored as given and never normalized here; ToOrientedRectangle is the
      // place that normalizes it.
      UpX = upX;
      UpY = upY;
    }


    /// <summary>
    /// Gets if the underlying shape does not contain any points.
    /// </summary>
    /// <remarks>
    /// A <c>IOrientedRectangle</c> is empty if its width or height is less than zero. The width and height of
    /// an instance of <see cref="OrientedRectangle.Empty"/> is <c>-1</c>.
    /// </remarks>
    public bool IsEmpty
    {
      // A negative width or height marks the rectangle as empty, so Empty and the parameterless
      // constructor (both -1 by -1) report true, while zero sizes still count as non-empty.
      get { return size.Width < 0 || size.Height < 0; }
    }

    /// <summary>
    /// The anchor of a oriented rectangle.
    /// </summary>
    /// <remarks>
    /// This is an alias for <c>this.X</c>/<c>this.Y</c>.
    /// </remarks>
    [NotNull]
    public IPoint Anchor
    {
      get
      {
        return anchor;
      }
      set
      {
        // Copies the coordinates into the existing point instead of replacing it, so a point
        // shared through the constructor stays linked to this rectangle.
        anchor.X = value.X;
        anchor.Y = value.Y;
      }
    }

    /// <summary>
    /// Size of a oriented rectangle.
    /// </summary>
    /// <see cref="IOrientedRectangle.Width"/>
    /// <see cref="IOrientedRectangle.Height"/>
    [NotNull]
    public ISize Size
    {
      get
      {
        return size;
      }
      set
      {
        // Copies values into the existing size, for the same reason as the Anchor setter.
        size.Width = value.Width;
        size.Height = value.Height;
      }
    }


    /// <summary>
    /// Size of a oriented rectangle.
    /// </summary>
    public double Width
    {
      get
      {
        return size.Width;
      }
      set
      {
        size.Width = value;
      }
    }

    /// <summary>
    /// Size of a oriented rectangle.
    /// </summary>
    public double Height
    {
      get
      {
        return size.Height;
      }
      set
      {
        size.Height = value;
      }
    }


    /// <summary>
    /// Position of a oriented rectangle.
    /// </summary>
    /// <remarks>
    /// This is an alias for <c>this.Anchor.X</c>.
    /// </remarks>
    public double X
    {
      get
      {
        return anchor.X;
      }
      set
      {
        anchor.X = value;
      }
    }

    /// <summary>
    /// Position of a oriented rectangle.
    /// </summary>
    /// <remarks>
    /// This is an alias for <c>this.Anchor.Y</c>.
    /// </remarks>
    public double Y
    {
      get
      {
        return anchor.Y;
      }
      set
      {
        anchor.Y = value;
      }
    }


    /// <summary>
    /// Position of a oriented rectangle.
    /// </summary>
    /// <remarks>
    /// This is an alias for <c>this.X</c>.
    /// </remarks>
    public double AnchorX
    {
      get
      {
        return anchor.X;
      }
      set
      {
        anchor.X = value;
      }
    }

    /// <summary>
    /// Position of a oriented rectangle.
    /// </summary>
    /// <remarks>
    /// This is an alias for <c>this.Y</c>.
    /// </remarks>
    public double AnchorY
    {
      get
      {
        return anchor.Y;
      }
      set
      {
        anchor.Y = value;
      }
    }

    /// <summary>
    /// Sets the up vector of this rectangle to the given vector.
    /// </summary>
    /// <param name="up">New up vector.</param>
    public void SetUpVector([NotNull] IPoint up)
    {
      SetUpVector(up.X, up.Y);
    }

    /// <summary>
    /// Sets the up vector of this rectangle.
    /// </summary>
    /// <param name="upx">x-Coordinate of up vector.</param>
    /// <param name="upy">y-Coordinate of up vector.</param>
    public void SetUpVector(double upx, double upy)
    {
      UpX = upx;
      UpY = upy;
    }

    private double upX = 0;

    /// <summary>
    /// X-Component of up vector.
    /// </summary>
    public double UpX
    {
      get
      {
        return upX;
      }
      set
      {
        upX = value;
      }
    }

    /// <summary>
    /// Y-Component of up vector.
    /// </summary>
    public double UpY
    {
      get
      {
        return upY;
      }
      set
      {
        upY = value;
      }
    }

    /// <summary>
    /// Gets or sets the rotation angle of the rectangle in radians in counter-clockwise direction.
    /// </summary>
    /// <remarks>
    /// Setting mutates the <see cref="OrientedRectangle.UpX"/>-/<see cref="OrientedRectangle.UpY"/>
    /// values to <c>sin</c>/<c>cos</c> of the wanted rectangle's new angle.
    /// Using <c>0</c> when setting refers to the use of the default up vector <c>(0,-1)</c> which
    /// results in a default rectangle angle of <c>0</c>.
    /// </remarks>
    public double Angle
    {
      get
      {
        // Negating both arguments makes the default up vector (0,-1) give atan2(0,1) = 0. For
        // example, up (1,0) gives -atan2(-1,0) = pi/2.
        return -Math.Atan2(-UpX, -UpY);
      }
      set
      {
        // Inverse of the getter: angle 0 gives up (0,-1) and pi/2 gives (1,0). The result is
        // always a unit vector, whatever the previous up vector was.
        UpX = Math.Sin(value);
        UpY = -Math.Cos(value);
      }
    }

    /// <summary>
    /// Copies the geometry of the given rectangle into this instance.
    /// </summary>
    /// <param name="rectangle">The rectangle to take the geometry from.</param>
    public void SetShape([NotNull] IOrientedRectangle rectangle)
    {
      anchor.X = rectangle.AnchorX;
      anchor.Y = rectangle.AnchorY;
      size.Width = rectangle.Width;
      size.Height = rectangle.Height;
      UpX = rectangle.UpX;
      UpY = rectangle.UpY;
    }


    /// <summary>
    /// Returns an <see cref="IOrientedRectangle"/> implementation with the specified member values.
    /// </summary>
    /// <param name="anchorX"><see cref="IOrientedRectangle.AnchorX"/></param>
    /// <param name="anchorY"><see cref="IOrientedRectangle.AnchorY"/></param>
    /// <param name="width"><see cref="IOrientedRectangle.Width"/></param>
    /// <param name="height"><see cref="IOrientedRectangle.Height"/></param>
    /// <param name="upX"><see cref="IOrientedRectangle.UpX"/></param>
    /// <param name="upY"><see cref="IOrientedRectangle.UpY"/></param>
    /// <returns>an <see cref="IOrientedRectangle"/> implementation with the specified member values</returns>
    [NotNull]
    public static IOrientedRectangle CreateImmutable(double anchorX, double anchorY, double width, double height, double upX, double upY)
    {
      return new OrientedRectangleImpl(anchorX, anchorY, width, height, upX, upY);
    }


    /// <summary>
    /// The bounding box of this oriented rectangle in world coordinates.
    /// </summary>
    /// <remarks>
    /// This bounding box may have a slightly larger area than the actual rectangle.
    /// </remarks>
    [NotNull]
    public RectD Bounds
    {
      get
      {
        // Like GetBounds, a negative width or height yields empty bounds.
        if (Width < 0 || Height < 0)
        {
          return RectD.Empty;
        }
        var w = Width; var h = Height;
        var px = AnchorX; var py = AnchorY;
        var ux = UpX; var uy = UpY;
        // The four corners are the anchor, the anchor plus up times h, that point plus the width
        // axis, and the anchor plus the width axis alone. The width axis is (-uy, ux), which is
        // the up vector turned a quarter.
        var ux_h = px + ux * h; var uy_h = py + uy * h;
        var ux_h_vw = px + ux * h - uy * w; var uy_h_vw = py + uy * h + ux * w;
        var vw = px - uy * w; var vy_w = py + ux * w;

        // Taking the min and max over all four corners keeps the box correct at any rotation. With
        // up (0,-1), anchor (0,10), w=4, h=3 the corners are (0,10), (0,7), (4,7) and (4,10),
        // giving a box at (0,7) of size 4x3.
        var minX = Math.Min(Math.Min(px, ux_h), Math.Min(ux_h_vw, vw));
        var maxX = Math.Max(Math.Max(px, ux_h), Math.Max(ux_h_vw, vw));
        var minY = Math.Min(Math.Min(py, uy_h), Math.Min(uy_h_vw, vy_w));
        var maxY = Math.Max(Math.Max(py, uy_h), Math.Max(uy_h_vw, vy_w));

        return new RectD(minX, minY, maxX - minX, maxY - minY);
      }
    }

    /// <summary>
    /// Gets/sets the center of the rectangle in absolute world coordinates.
    /// </summary>
    public PointD Center
    {
      get
      {
        var thh = Height * 0.5;
        var tww = Width * 0.5;
        // The anchor plus half the height along up plus half the width along (-uy, ux). With
        // anchor (0,10), up (0,-1) and a 4x3 size this gives (2, 8.5).
        var cx = AnchorX + UpX * thh - UpY * tww;
        var cy = AnchorY + UpY * thh + UpX * tww;
        return new PointD(cx, cy);
      }
      set
      {
        SetCenter(value.X, value.Y);
      }
    }

    /// <summary>
    /// Sets the center of the rectangle to the specified point.
    /// </summary>
    /// <param name="center">The new center.</param>
    public void SetCenter([NotNull] IPoint center)
    {
      SetCenter(center.X, center.Y);
    }


    /// <summary>
    /// Sets the center of the rectangle to the specified point.
    /// </summary>
    /// <param name="cx">The new target x-coordinate.</param>
    /// <param name="cy">The new target y-coordinate.</param>
    public void SetCenter(double cx, double cy)
    {
      var halfHeight = Height * 0.5;
      var halfWidth = Width * 0.5;
      // Solves the Center formula for the anchor, so setting a center and then reading it back
      // returns the same point, provided the up vector and size are unchanged in between.
      anchor.X = cx - UpX * halfHeight + UpY * halfWidth;
      anchor.Y = cy - UpY * halfHeight - UpX * halfWidth;
    }

    /// <summary>
    /// Moves the rectangle by the given amounts.
    /// </summary>
    public void MoveBy(double dx, double dy)
    {
      AnchorX += dx;
      AnchorY += dy;
    }

    /// <summary>
    /// Moves the rectangle by the given amount.
    /// </summary>
    public void MoveBy(PointD delta)
    {
      anchor.X += delta.X;
      anchor.Y += delta.Y;
    }

    private static bool Equals(IOrientedRectangle a, IOrientedRectangle b)
    {
      // Compares doubles exactly. NaN equals NaN through double.Equals, so a rectangle holding NaN
      // still equals itself, which keeps it usable as a dictionary key.
      return ReferenceEquals(a, b) ||
              (b != null
               && a.UpX.Equals(b.UpX)
               && a.UpY.Equals(b.UpY)
               && a.Width.Equals(b.Width)
               && a.Height.Equals(b.Height)
               && a.AnchorX.Equals(b.AnchorX)
               && a.AnchorY.Equals(b.AnchorY));
    }

    /// <summary>
    /// Checks equality between instances by comparing their geometrical properties.
    /// </summary>
    /// <param name="other">Instance to check against.</param>
    /// <returns>Truth value.</returns>
    public override bool Equals(object other)
    {
      // Only the two concrete types are accepted, so another IOrientedRectangle implementation
      // with identical values is not equal to this one.
      return (other is OrientedRectangle || other is OrientedRectangleImpl)
             && Equals(this, (IOrientedRectangle)other);
    }


    /// <summary>
    /// Creates a deep clone of this <see cref="OrientedRectangle"/> instance.
    /// </summary>
    /// <returns>Deep clone of this instance.</returns>
    [NotNull]
    public OrientedRectangle Clone()
    {
      // Fresh point and size instances keep the clone from sharing state with this instance or
      // with anchor and size objects passed in at construction.
      return new OrientedRectangle(new MutablePoint(Anchor), new MutableSize(Size)) { UpX = UpX, UpY = UpY };
    }

    object ICloneable.Clone()
    {
      return Clone();
    }

    /// <summary>
    /// Computes a hash code based on the properties involved in calculating equality.
    /// </summary>
    /// <returns>A 32-bit signed integer hash code.</returns>
    public override int GetHashCode()
    {
      // Uses the same six values as Equals and the same formula as the nested immutable type, so
      // a mutable and an immutable rectangle that compare equal also hash alike.
      unchecked
      {
        return ((((UpX.GetHashCode() * 397 ^ UpY.GetHashCode()) * 397 ^ Width.GetHashCode()) * 397 ^ Height.GetHashCode()) * 397 ^ AnchorX.GetHashCode()) * 397 ^ AnchorY.GetHashCode();
      }
    }

    /// <summary>
    /// Returns a textual representation of the geometry of this instance.
    /// </summary>
    public override string ToString()
    {
      return string.Format("{0} [AnchorX: {1}, AnchorY: {2}, Width: {3}, Height: {4}, UpX: {5}, UpY: {6}]", "OrientedRectangle", AnchorX, AnchorY, Width, Height, UpX, UpY);
    }


    /// <summary>
    /// A read-only value holder. Empty and CreateImmutable return instances of it, and it can be
    /// cloned by returning itself because no field can change.
    /// </summary>
    private sealed class OrientedRectangleImpl : IOrientedRectangle, ISize, ICloneable
    {
      private readonly double anchorX;
      private readonly double anchorY;
      private readonly double upX;
      private readonly double upY;
      private readonly double width;
      private readonly double height;

      public OrientedRectangleImpl(double anchorX, double anchorY, double width, double height, double upX, double upY)
      {
          this.anchorX = anchorX;
          this.anchorY = anchorY;
          this.width = width;
          this.height = height;
          this.upX = upX;
          this.upY = upY;
      }

      public double AnchorX => anchorX;

      public double AnchorY => anchorY;

      public double UpX => upX;

      public double UpY => upY;

      public double Width => width;

      public double Height => height;

      public object Clone()
      {
        // Returning the same instance is enough, since all fields are readonly.
        return this;
      }

      public override bool Equals(object a)
      {
        return (a is OrientedRectangle || a is OrientedRectangleImpl) && OrientedRectangle.Equals(this, (IOrientedRectangle)a);
      }

      /// <summary>
      /// Serves as a hash function for a particular type. 
      /// </summary>
      /// <returns>
      /// A hash code for the current <see cref="T:OrientedRectangle"/>.
      /// </returns>
      public override int GetHashCode()
      {
        unchecked
        {
          // unchecked lets the multiply-by-397 and xor chain wrap on overflow instead of throwing.
          int num1 = ((((UpX.GetHashCode() * 397 ^ UpY.GetHashCode()) * 397 ^ Width.GetHashCode()) * 397 ^ Height.GetHashCode()) * 397 ^ AnchorX.GetHashCode()) * 397 ^ AnchorY.GetHashCode();
          return num1;
        }
      }

      public RectD Bounds
      {
        get { return this.GetBounds(); }
      }
    }
  }

  /// <summary>
  /// Instance extensions class.
  /// </summary>
  /// <remarks>
  /// The members of this class mirror most of the functionality of <see cref="OrientedRectangle"/> but also
  /// work on other implementations.
  /// </remarks>
  public static class OrientedRectangleExtensions
  {
    /// <summary>
    /// An immutable copy of the rectangle, so later changes to the original don't move it.
    /// </summary>
    internal static IOrientedRectangle IXwg([NotNull] this IOrientedRectangle rectangle)
    {
      return OrientedRectangle.CreateImmutable(rectangle.AnchorX, rectangle.AnchorY, rectangle.Width, rectangle.Height, rectangle.UpX, rectangle.UpY);
    }

    /// <summary>
    /// Returns a vector having its x and y components set to the values of <see cref="IOrientedRectangle.UpX"/> and <see cref="IOrientedRectangle.UpY"/>.
    /// </summary>
    public static PointD GetUpVector([NotNull] this IOrientedRectangle rectangle)
    {
      return new PointD(rectangle.UpX, rectangle.UpY);
    }

    /// <summary>
    /// Returns a point having its x and y components set to the values of <see cref="IOrientedRectangle.AnchorX"/> 
    /// and <see cref="IOrientedRectangle.AnchorY"/>.
    /// </summary>
    public static PointD GetAnchor([NotNull] this IOrientedRectangle rectangle)
    {
      return new PointD(rectangle.AnchorX, rectangle.AnchorY);
    }

    /// <summary>
    /// Returns a <see cref="SizeD"/> instance having its Width and Height properties 
    /// set to the values of <see cref="IOrientedRectangle.Width"/> and 
    /// <see cref="IOrientedRectangle.Height"/> of the provided <paramref name="rectangle"/>.
    /// </summary>
    public static SizeD GetSize([NotNull] this IOrientedRectangle rectangle)
    {
      return new SizeD(rectangle.Width, rectangle.Height);
    }

    /// <summary>
    /// Returns the center of this <see cref="IOrientedRectangle"/> instance.
    /// </summary>
    public static PointD GetCenter([NotNull] this IOrientedRectangle rectangle)
    {
      var ax = rectangle.AnchorX;
      var ay = rectangle.AnchorY;
      // Empty rectangles report their anchor as the center instead of a point computed from
      // negative sizes. This differs from the Center property, which has no such check.
      if (rectangle.Width < 0 || rectangle.Height < 0)
      {
        return new PointD(ax, ay);
      }
      // An infinite extent has no finite center; NaN is returned on purpose so the result is never
      // mistaken for a real point.
      if (double.IsPositiveInfinity(rectangle.Width) || double.IsPositiveInfinity(rectangle.Height))
      {
        return new PointD(double.NaN, double.NaN);
      }
      var ux = rectangle.UpX;
      var uy = rectangle.UpY;
      var thh = rectangle.Height * 0.5;
      var tww = rectangle.Width * 0.5;
      var cx = ax + ux * thh - uy * tww;
      var cy = ay + uy * thh + ux * tww;
      return new PointD(cx, cy);
    }

    /// <summary>
    /// Gets the rectangle, that is grown by the given padding in left, right top and bottom direction.
    /// </summary>
    [NotNull]
    public static OrientedRectangle GetEnlarged([NotNull] this IOrientedRectangle orientedRectangle, InsetsD padding)
    {
      var result = new OrientedRectangle(orientedRectangle);
      // Moves the anchor left by padding.Left along the width axis and down by padding.Bottom
      // against the up vector. With up (0,-1) and Left=2, Bottom=1, the anchor shifts by (-2,+1).
      result.AnchorX += padding.Left * orientedRectangle.UpY - padding.Bottom * orientedRectangle.UpX;
      result.AnchorY += -padding.Left * orientedRectangle.UpX - padding.Bottom * orientedRectangle.UpY;
      // The growth covers both sides: HorizontalInsets and VerticalInsets are applied here, while
      // the anchor shift above covered only the left and bottom parts.
      result.Width += padding.HorizontalInsets;
      result.Height += padding.VerticalInsets;
      return result;
    }

    /// <summary>
    /// Determines if a point lies or is contained within specified rectangle.
    /// </summary>
    /// <param name="rectangle">The rectangle to test.</param>
    /// <param name="point">The point to test.</param>
    /// <param name="eps">A larger epsilon will make a rectangle bigger by this much</param>
    /// <returns>Whether the rectangle holds the point.</returns>
    public static bool Contains([NotNull] this IOrientedRectangle rectangle, [NotNull] IPoint point, double eps)
    {
      return rectangle.Contains(point.X, point.Y, eps);
    }

    /// <summary>
    /// Determines if the specified point lies or is contained within this rectangle.
    /// </summary>
    /// <param name="rectangle">The rectangle to test.</param>
    /// <param name="x">Abscissa of target.</param>
    /// <param name="y">Ordinate of target.</param>
    /// <param name="eps">A larger epsilon will make a rectangle bigger by this much</param>
    /// <returns>Whether the rectangle holds the point.</returns>
    internal static bool Contains([NotNull] this IOrientedRectangle rectangle, double x, double y, double eps)
    {
      // A NaN coordinate would fail every comparison below, so it is rejected first.
      if (double.IsNaN(x) || double.IsNaN(y))
      {
        return false;
      }
      var ax = rectangle.AnchorX;
      var ay = rectangle.AnchorY;
      var w = rectangle.Width;
      var h = rectangle.Height;
      var ux = rectangle.UpX;
      var uy = rectangle.UpY;
      // The default up vector means the rectangle spans from y = ay - h up to ay, which allows a
      // direct axis-aligned test. This fast path runs before the empty check, so empty handling
      // here is left to RectD.Contains.
      if (ux == 0 && uy == -1)
      {
        // quick containment check for regular rectangle...
        return RectD.Contains(ax, ay - h, w, h, x, y, eps);
      }
      // degenerate rectangle...
      if (w < 0 || h < 0)
      {
        // Only reached for rotated rectangles; there, negative sizes contain nothing.
        return false;
      }
      // enlarge all edges by eps
      var dx = x - ax;
      var dy = y - ay;
      // Cheap early rejection. Every corner lies within w + h of the anchor in each axis when up
      // is a unit vector, so points farther away than that plus eps cannot be inside.
      var d = w + h + eps;
      if (dx < -d || dx > d || dy < -d || dy > d)
      {
        return false;
      }
      // transform target point to rectangle's coordinate system
      x = dx * -uy + dy * ux;
      y = dx * ux + dy * uy;
      // use axis aligned containment check for transformed point...
      return RectD.Contains(0, 0, w, h, x, y, eps);
    }

    /// <summary>
    /// Gets the <see cref="IRectangle"/> instance representing the bounding rectangle for the specified <see cref="IOrientedRectangle"/> instance.
    /// </summary>
    public static RectD GetBounds([NotNull] this IOrientedRectangle rectangle)
    {
      if (rectangle.Width < 0 || rectangle.Height < 0)
      {
        return RectD.Empty;
      }
      var px = rectangle.AnchorX;
      var py = rectangle.AnchorY;
      var ux = rectangle.UpX;
      var uy = rectangle.UpY;
      var w = rectangle.Width;
      var h = rectangle.Height;
      var ux_h = px + ux * h; var uy_h = py + uy * h;
      var ux_h_vw = px + ux * h - uy * w; var uy_h_vw = py + uy * h + ux * w;
      var vw = px - uy * w; var vy_w = py + ux * w;

      var minX = Math.Min(Math.Min(px, ux_h), Math.Min(ux_h_vw, vw));
      var maxX = Math.Max(Math.Max(px, ux_h), Math.Max(ux_h_vw, vw));
      var minY = Math.Min(Math.Min(py, uy_h), Math.Min(uy_h_vw, vy_w));
      var maxY = Math.Max(Math.Max(py, uy_h), Math.Max(uy_h_vw, vy_w));

      return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    internal static bool IsAxisAligned([NotNull] this IOrientedRectangle rect)
    {
      // True for up vectors pointing exactly along one axis in either direction. The exact
      // comparison means a nearly axis-aligned vector such as (1e-17, -1) does not count.
      return (rect.UpX == 0 && (rect.UpY == -1 || rect.UpY == 1)) || (rect.UpY == 0 && (rect.UpX == -1 || rect.UpX == 1));
    }

    /// <summary>
    /// Determines if this rectangle intersects (overlaps) with rectangle <paramref name="rect2"/>.
    /// </summary>
    /// <param name="rect1">The first rectangle</param>
    /// <param name="rect2">The other rectangle to check for intersection.</param>
    /// <param name="eps">A larger epsilon will make both rectangles bigger by this much for the intersection computation</param>
    /// <returns>Whether the rectangle intersects this rect.</returns>
    public static bool Intersects([NotNull] this IOrientedRectangle rect1, [NotNull] IOrientedRectangle rect2, double eps)
    {
      // Corners of rect1 inside rect2 are tested first; after that only rect2's edges against
      // rect1 are checked. Together these cover partial overlap, and also rect2 lying inside
      // rect1, since that case makes rect2's edges cross into rect1.
      if (ContainsAnyCorner(rect1, rect2, eps))
        return true;
      return IntersectsEdges(rect2, rect1, eps);
    }

    private static bool IntersectsEdges(IOrientedRectangle rectangle, IOrientedRectangle other, double eps)
    {
      var px = rectangle.AnchorX;
      var py = rectangle.AnchorY;
      var ux_h = px + rectangle.UpX * rectangle.Height;
      var uy_h = py + rectangle.UpY * rectangle.Height;
      var ux_h_vw = ux_h - rectangle.UpY * rectangle.Width;
      var uy_h_vw = uy_h + rectangle.UpX * rectangle.Width;
      var vw = px - rectangle.UpY * rectangle.Width;
      var vw_y = py + rectangle.UpX * rectangle.Width;
      // Tests the four edges of the first rectangle as line segments against the other rectangle,
      // walking around the corners in order.
      return Intersects(other, px, py, ux_h, uy_h, eps) ||
             Intersects(other, ux_h, uy_h, ux_h_vw, uy_h_vw, eps) ||
             Intersects(other, ux_h_vw, uy_h_vw, vw, vw_y, eps) ||
             Intersects(other, vw, vw_y, px, py, eps);
    }

    private static bool ContainsAnyCorner(IOrientedRectangle rectangle, IOrientedRectangle other, double eps)
    {
      var ax = rectangle.AnchorX;
      var ay = rectangle.AnchorY;
      // Corners are computed lazily so the search stops at the first corner found inside.
      if (other.Contains(ax, ay, eps))
      {
        return true;
      }
      var ux_h = ax + rectangle.UpX * rectangle.Height;
      var uy_h = ay + rectangle.UpY * rectangle.Height;
      if (other.Contains(ux_h, uy_h, eps))
      {
        return true;
      }
      var ux_h_vw = ux_h - rectangle.UpY * rectangle.Width;
      var uy_h_vw = uy_h + rectangle.UpX * rectangle.Width;
      if (other.Contains(ux_h_vw, uy_h_vw, eps))
      {
        return true;
      }
      var vw = ax - rectangle.UpY * rectangle.Width;
      var vw_y = ay + rectangle.UpX * rectangle.Width;
      if (other.Contains(vw, vw_y, eps))
      {
        return true;
      }
      return false;
    }


    /// <summary>
    /// Tells if the given line (px1, py1) -> (px2, py2) intersects this rectangle.
    /// </summary>
    /// <param name="rectangle">this instance</param>
    /// <param name="lineP1">first line point</param>
    /// <param name="lineP2">second line point</param>
    /// <param name="eps">epsilon of line-rectangle touching (see remarks)</param>
    /// <remarks>Additional <c>eps</c> distance between line from <paramref name="lineP1"/>-<paramref name="lineP2"/> and any rectangle edge is considered an intersection - also collinear lines do count.</remarks>
    /// <returns><b>true</b> if there is some intersection, <b>false</b> if not</returns>    
    public static bool Intersects([NotNull] this IOrientedRectangle rectangle, [NotNull] PointD lineP1, [NotNull] PointD lineP2, double eps)
    {
      return Intersects(rectangle, lineP1.X, lineP1.Y, lineP2.X, lineP2.Y, eps);
    }

    private static bool Intersects(IOrientedRectangle rectangle, double px1, double py1, double px2, double py2, double eps)
    {
      var ux = rectangle.UpX;
      var uy = rectangle.UpY;
      var ax = rectangle.AnchorX;
      var ay = rectangle.AnchorY;
      var w = rectangle.Width;
      var h = rectangle.Height;
      if (ux == 0 && uy == -1)
      {
        var minx = ax - eps;
        var miny = ay - h - eps;
        // The eps margin is added on all four sides, so the box grows by 2*eps in each dimension,
        // and is given as min and max coordinates rather than as a size.
        return GeometryUtilities.LineIntersectsRectangle(minx, miny, minx + (w + 2 * eps), miny + (h + 2 * eps), px1, py1, px2, py2);
      }
      if (w < 0 || h < 0)
      {
        return false;
      }
      var x1 = px1; var y1 = py1; var x2 = px2; var y2 = py2;
      // Moves the segment into the rectangle's own frame, the same projection Contains uses, so an
      // axis-aligned test can be used.
      x1 -= ax; y1 -= ay; x2 -= ax; y2 -= ay;
      var rx1 = x1 * -uy + y1 * ux;
      var ry1 = x1 * ux + y1 * uy;
      var rx2 = x2 * -uy + y2 * ux;
      var ry2 = x2 * ux + y2 * uy;
      return GeometryUtilities.LineIntersectsRectangle(-eps, -eps, -eps + (w + 2 * eps), -eps + (h + 2 * eps), rx1, ry1, rx2, ry2);
    }

    /// <summary>
    /// Gets the intersection point of the rectangle border and a line with the specified end points. 
    /// </summary>
    /// <remarks>
    /// Returns a <see cref="PointD"/> object of coordinates of the intersection point closest to the start of the line segment,
    /// if at least one intersection was found. <br/>
    /// Return <c>null</c> otherwise.
    /// </remarks>
    /// <param name="rect">the rectangle instance</param>
    /// <param name="eps">epsilon for double values comparison</param>
    /// <param name="lineP1">the first end point of the line</param>
    /// <param name="lineP2">the second end point of the line</param>
    /// <returns>the intersection <see cref="PointD"/> or <c>null</c></returns>
    public static PointD? IntersectionPoint([NotNull] this IOrientedRectangle rect, PointD lineP1, PointD lineP2, double eps)
    {
      var ux = rect.UpX;
      var uy = rect.UpY;
      var ax = rect.AnchorX;
      var ay = rect.AnchorY;
      var w = rect.Width;
      var h = rect.Height;
      var x1 = lineP1.X; var y1 = lineP1.Y; var x2 = lineP2.X; var y2 = lineP2.Y;
      if (ux == 0 && uy == -1)
      {
        // quick intersection check for regular rectangle...
        return GeometryUtilities.ClipLineToRectangle(new RectD(ax - eps, ay - h - eps, w + 2 * eps, h + 2 * eps), x1, y1, x2, y2);
      }
      // degenerate rectangle...
      if (w < 0 || h < 0)
      {
        return null;
      }
      // transform target line to rectangle's coordinate system
      x1 -= ax; y1 -= ay; x2 -= ax; y2 -= ay;
      var rx1 = x1 * -uy + y1 * ux;
      var ry1 = x1 * ux + y1 * uy;
      var rx2 = x2 * -uy + y2 * ux;
      var ry2 = x2 * ux + y2 * uy;
      // use axis aligned intersection check for transformed line...

      var point = GeometryUtilities.ClipLineToRectangle(new RectD(0 - eps, 0 - eps, w + 2 * eps, h + 2 * eps), rx1, ry1, rx2, ry2);
      if (point != null)
      {
        //transform back
        var rxRes = ax + point.Value.X * -uy + point.Value.Y * ux;
        var ryRes = ay + point.Value.X * ux + point.Value.Y * uy;

        return new PointD(rxRes, ryRes);
      }

      return null;
    }


    /// <summary>
    /// Converts the given <see cref="IOrientedRectangle"/> instance to an <see cref="OrientedRectangle"/>.
    /// </summary>
    [NotNull]
    public static OrientedRectangle ToOrientedRectangle([NotNull] this IOrientedRectangle rect)
    {
      var up = new PointD(rect.UpX, rect.UpY);
      // This is the one conversion that normalizes the up vector, so the copy may differ from the
      // source when the source up vector was not unit length.
      up = up.Normalized;
      return new OrientedRectangle(rect.AnchorX, rect.AnchorY, rect.Width, rect.Height, up.X, up.Y);
    }

    /// <summary>
    /// Converts the given <see cref="OrientedRectangle"/> instance to an <see cref="IOrientedRectangle"/>.
    /// </summary>
    [NotNull]
    public static IOrientedRectangle ToImmutableOrientedRectangle([NotNull] this OrientedRectangle rect)
    {
      return OrientedRectangle.CreateImmutable(rect.AnchorX, rect.AnchorY, rect.Width, rect.Height, rect.UpX, rect.UpY);
    }

    internal static bool IsFinite([NotNull] this IOrientedRectangle rect)
    {
      // Empty rectangles always count as finite, whatever their other values are.
      return rect.IsEmpty() || (rect.UpX.IsFinite() && rect.UpY.IsFinite() && rect.AnchorX.IsFinite() && rect.AnchorY.IsFinite() &&
                                rect.Width.IsFinite() && rect.Height.IsFinite());
    }

    internal static IOrientedRectangle EnsureNonNegativeSizes([NotNull] this IOrientedRectangle rect)
    {
      if (rect.Width >= 0 && rect.Height >= 0)
      {
        return rect;
      }
      // Negative sizes are clamped to zero, turning an empty rectangle into a zero-sized one at
      // the same anchor. The input instance is returned unchanged when no clamping is needed.
      return new OrientedRectangle(rect.AnchorX, rect.AnchorY, Math.Max(0, rect.Width), Math.Max(0, rect.Height), rect.UpX, rect.UpY);
    }

    internal static bool Equals(this IOrientedRectangle a, IOrientedRectangle b, double epsilon)
    {
      // Compares each component with a strict less-than, so an epsilon of 0 never reports
      // equality, not even for identical values.
      return Math.Abs(a.AnchorX - b.AnchorX) < epsilon &&
          Math.Abs(a.AnchorY - b.AnchorY) < epsilon &&
          Math.Abs(a.Width - b.Width) < epsilon &&
          Math.Abs(a.Height - b.Height) < epsilon &&
          Math.Abs(a.UpX - b.UpX) < epsilon &&
          Math.Abs(a.UpY - b.UpY) < epsilon;
    }
  }
}
