/*
 * Routes an edge as a straight polyline through the interior polar points of its path, dropping
 * the first and last points and any shallow bends.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using PolarPoint = zaldaNia.Layout.Radial.RadialLayout.PolarPoint;

namespace W3;

internal class PolylineEdgeRouter : PolarEdgeRouterBase
{
  public override IList<PointD> VNiP(IList<RadialItem> pathNodes, RadialCircle[] circles)
  {
    // A path of fewer than three items leaves no interior point.
    if (pathNodes.Count < 3)
      return YList<PointD>.EmptyList;
    YList<PolarPoint> polarPoints = this.CreatePolarPoints(pathNodes, circles);
    if (polarPoints.Count < 3)
      return YList<PointD>.EmptyList;
    YList<PointD> points = new YList<PointD>();
    IForwardIterator<PolarPoint> cursor = polarPoints.hRY();
    // Skips the first point; the loop then stops before the last one.
    cursor.Next();
    for (int index = 0; index < polarPoints.Count - 2; ++index)
    {
      PolarPoint polarPoint = cursor.Next();
      points.Add(PolarPoint.J5cx(polarPoint.Radius, polarPoint.Angle));
    }
    this.RemoveShallowBends(points);
    return points;
  }
}
