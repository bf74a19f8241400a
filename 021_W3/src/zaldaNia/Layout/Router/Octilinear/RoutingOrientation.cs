// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Router.Octilinear
{
  using System;
  using zaldaNia.Geometry;

  /// <summary>
  /// A direction in the plane that points are measured along: Transform turns a point so that
  /// the direction becomes the x-axis (east, the default, leaves points as they are).
  /// </summary>
  public partial class RoutingOrientation
  {
    private double directionX = 1.0;
    private double directionY;

    /// <summary>Points the orientation along the vector (dx, dy).</summary>
    internal void UpdateBy(double dx, double dy)
    {
      double length = Math.Sqrt(dx * dx + dy * dy);
      directionX = dx / length;
      directionY = dy / length;
    }

    /// <summary>Writes the point, turned so that this orientation is the x-axis, to target.</summary>
    internal void Transform(IPoint point, IMutablePoint target)
    {
      double x = point.X;
      double y = point.Y;
      target.SetLocation(x * directionX + y * directionY, y * directionX - x * directionY);
    }
  }
}
