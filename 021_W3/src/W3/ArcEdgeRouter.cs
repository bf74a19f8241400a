/*
 * Fills one leg of an edge between two polar points with points whose radius and angle change in
 * equal steps, bending the edge around the center.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using PolarPoint = zaldaNia.Layout.Radial.RadialLayout.PolarPoint;

namespace W3;

internal class ArcEdgeRouter : SegmentedEdgeRouterBase
{
  protected override void AddSegmentPoints(
    YList<PointD> points,
    PolarPoint source,
    PolarPoint target,
    bool directionChanged,
    bool directionChangesNext)
  {
    bool direction = source.V5c1(target);
    double radiusDelta = target.Radius - source.Radius;
    double angleDelta = PolarPoint.AngleDifference(source.Angle, target.Angle, direction);
    if (Math.Abs(angleDelta) < 0.0001)
      return;
    // Length is the radial change plus the arc at the mean radius. For example, radius 100 to 200
    // over 0.5 rad gives 100 + 150 × 0.5 = 175, so an ArcSegmentLength of 25 gives 7 points.
    double length = Math.Abs(radiusDelta) + (source.Radius + radiusDelta / 2.0) * Math.Abs(angleDelta);
    int segmentCount = (int) Math.Floor(length / this.ArcSegmentLength);
    int pointCount = Math.Max(1, segmentCount);
    // The steps divide by pointCount + 1 so that neither the source point nor the target point is
    // emitted.
    double radiusStep = radiusDelta / (pointCount + 1);
    double angleStep = angleDelta / (pointCount + 1);
    double radius = source.Radius;
    double angle = source.Angle;
    for (int index = 0; index < pointCount; ++index)
    {
      double nextRadius = radius + radiusStep;
      double nextAngle = angle + angleStep;
      points.Add(PolarPoint.J5cx(nextRadius, nextAngle));
      radius = nextRadius;
      angle = nextAngle;
    }
  }
}
