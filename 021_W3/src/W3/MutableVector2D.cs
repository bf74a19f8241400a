using System;
using zaldaNia.Geometry;

namespace W3
{
  /// <summary>
  /// A two-dimensional vector that can be normalized and scaled in place; made from two points it
  /// points from the second to the first.
  /// </summary>
  internal sealed class MutableVector2D
  {
    private double x;
    private double y;

    internal MutableVector2D(double x, double y)
    {
      this.x = x;
      this.y = y;
    }

    internal MutableVector2D(PointD to, PointD from) : this(to.X - from.X, to.Y - from.Y)
    {
    }

    /// <summary>The x component.</summary>
    internal double GetX() => x;

    /// <summary>The y component.</summary>
    internal double GetY() => y;

    /// <summary>The length of the vector.</summary>
    internal double Length() => Math.Sqrt(x * x + y * y);

    /// <summary>Scales the vector to length 1; a zero vector stays zero.</summary>
    internal void Normalize()
    {
      double length = Length();
      if (length > 0)
      {
        x /= length;
        y /= length;
      }
    }

    /// <summary>Multiplies the vector by the factor.</summary>
    internal void Scale(double factor)
    {
      x *= factor;
      y *= factor;
    }

    /// <summary>A copy of the vector turned by the angle (radians).</summary>
    internal MutableVector2D Rotated(double angle)
    {
      double cos = Math.Cos(angle), sin = Math.Sin(angle);
      return new MutableVector2D(x * cos - y * sin, x * sin + y * cos);
    }

    /// <summary>The vector turned by a right angle, with length 1.</summary>
    internal static MutableVector2D UnitNormal(MutableVector2D v)
    {
      var normal = new MutableVector2D(-v.y, v.x);
      normal.Normalize();
      return normal;
    }

    /// <summary>The point moved by the vector.</summary>
    internal static PointD MovePoint(IPoint point, MutableVector2D v) => new PointD(point.X + v.x, point.Y + v.y);

    /// <summary>The angle in [0, 2π) by which the second vector turns to the first.</summary>
    internal static double AngleBetween(MutableVector2D v1, MutableVector2D v2)
    {
      double angle = Math.Atan2(v1.y, v1.x) - Math.Atan2(v2.y, v2.x);
      while (angle < 0)
      {
        angle += 2 * Math.PI;
      }
      while (angle >= 2 * Math.PI)
      {
        angle -= 2 * Math.PI;
      }
      return angle;
    }

    public override string ToString() => "(" + x + ", " + y + ")";

    /// <summary>A copy of the vector.</summary>
    internal MutableVector2D(MutableVector2D other) : this(other.x, other.y)
    {
    }

    /// <summary>The vector from the origin to the point.</summary>
    internal MutableVector2D(PointD point) : this(point.X, point.Y)
    {
    }

    /// <summary>The vector from (fromX, fromY) to (toX, toY), as the two-point constructor.</summary>
    internal MutableVector2D(double toX, double toY, double fromX, double fromY) : this(toX - fromX, toY - fromY)
    {
    }

    /// <summary>The scalar product of the two vectors.</summary>
    internal static double DotProduct(MutableVector2D v1, MutableVector2D v2) => v1.x * v2.x + v1.y * v2.y;
  }
}
