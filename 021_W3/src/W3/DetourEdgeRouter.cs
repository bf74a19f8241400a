/*
 * Routes an edge as a detour. The edge leaves the first item outward, runs along one arc to the
 * last item's angle, then approaches that item radially. The path is oriented from the lower to
 * the higher circle before routing, and the points are reversed back afterward so they follow the
 * caller's order. Paths that start at the center, or that have no angular change, get no points.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using PolarPoint = zaldaNia.Layout.Radial.RadialLayout.PolarPoint;

namespace W3;

internal sealed class DetourEdgeRouter : tWZc
{
  public IList<PointD> VNiP(IList<RadialItem> pathNodes, RadialCircle[] circles)
  {
    YList<PointD> points = new YList<PointD>();
    RadialItem first = pathNodes[0];
    // Reads pathNodes[1], so the path needs at least two items.
    RadialItem second = pathNodes[1];
    RadialItem last = pathNodes[pathNodes.Count - 1];
    double firstRadius = circles[first.layerIndex].GetRadius();
    double lastRadius = circles[last.layerIndex].GetRadius();
    bool reversed = false;
    if (last.layerIndex < first.layerIndex)
    {
      ListReverser.Reverse(pathNodes);
      first = pathNodes[0];
      second = pathNodes[1];
      last = pathNodes[pathNodes.Count - 1];
      firstRadius = circles[first.layerIndex].GetRadius();
      lastRadius = circles[last.layerIndex].GetRadius();
      reversed = true;
    }
    if (first.layerIndex > 0)
    {
      double firstAngle = first.placementAngle;
      double lastAngle = last.placementAngle;
      double angleDifference = Math.Abs(firstAngle - lastAngle);
      if (Math.Abs(angleDifference) > 1E-06)
      {
        double secondRadius;
        // When the second node is on the same circle, the arc runs one circle spacing outside,
        // using the gap to the inner circle; this needs first.layerIndex of at least 1, which the check
        // above ensures.
        if (first.layerIndex == second.layerIndex)
        {
          int circleIndex = circles[first.layerIndex].GetIndex();
          double circleDistance = firstRadius - circles[circleIndex - 1].GetRadius();
          secondRadius = firstRadius + circleDistance;
        }
        else
          secondRadius = circles[second.layerIndex].GetRadius();
        double arcRadius = (firstRadius + secondRadius) * 0.5;
        points.Add(PolarPoint.J5cx(arcRadius, firstAngle));
        double angle = firstAngle;
        double arcAngle = Math.Abs(firstAngle - lastAngle);
        // This gives about one step per 70 units of arc length. segmentCount rounds down to a
        // multiple of 3 and subtracts 2. For example, 10 steps give 7 segments and 6 interior
        // points, while 5 steps give 1 segment and no interior points.
        int stepCount = (int) Math.Ceiling(arcAngle * arcRadius / 70.0);
        int segmentCount = stepCount - stepCount % 3 - 2;
        for (int index = 1; index < segmentCount; ++index)
        {
          if (firstAngle < lastAngle)
            angle += arcAngle / segmentCount;
          else
            angle -= arcAngle / segmentCount;
          points.Add(PolarPoint.J5cx(arcRadius, angle));
        }
        points.Add(PolarPoint.J5cx(arcRadius, lastAngle));
        if (!second.Equals(last))
        {
          // The approach starts no farther out than the inner edge of the last item. With
          // lastRadius 300 and an approach radius of 250, the extra points sit at 265 and 285.
          double approachRadius = Math.Min(secondRadius, lastRadius - last.itemWidth * 0.5);
          points.Add(PolarPoint.J5cx(approachRadius, lastAngle));
          points.Add(PolarPoint.J5cx(lastRadius - (lastRadius - approachRadius) * 0.7, lastAngle));
          points.Add(PolarPoint.J5cx(lastRadius - (lastRadius - approachRadius) * 0.3, lastAngle));
        }
      }
    }
    if (reversed)
      points.Reverse();
    return points;
  }
}
