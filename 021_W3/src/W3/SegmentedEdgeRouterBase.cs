/*
 * Builds an edge by walking consecutive polar points of the path, letting a subclass fill each leg
 * through AddSegmentPoints, then removing shallow bends. For each leg it passes whether the radial
 * direction turned at the leg's start and whether it turns at the leg's end. The first and last
 * path points are never added here.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using PolarPoint = zaldaNia.Layout.Radial.RadialLayout.PolarPoint;

namespace W3;

internal abstract class SegmentedEdgeRouterBase : PolarEdgeRouterBase
{
  public override IList<PointD> VNiP(IList<RadialItem> pathNodes, RadialCircle[] circles)
  {
    YList<PolarPoint> polarPoints = this.CreatePolarPoints(pathNodes, circles);
    YList<PointD> points = new YList<PointD>();
    PolarPoint beforePrevious = null;
    PolarPoint previous = null;
    for (ListCell<PolarPoint> cell = polarPoints.FirstCell; cell != null; cell = cell.Next)
    {
      PolarPoint current = cell.Info;
      if (previous != null)
      {
        // The first leg counts as outward; equal radii count as inward.
        bool wasOutward = true;
        if (beforePrevious != null)
          wasOutward = beforePrevious.Radius < previous.Radius;
        bool isOutward = previous.Radius < current.Radius;
        bool directionChangesNext = false;
        ListCell<PolarPoint> nextCell = cell.Next;
        if (nextCell != null)
        {
          PolarPoint next = nextCell.Info;
          bool nextIsOutward = current.Radius < next.Radius;
          directionChangesNext = isOutward != nextIsOutward;
        }
        // With centerAsPoint, legs touching the center get no points. Each later leg first adds
        // its own start point.
        if (!this.centerAsPoint || previous.Radius != 0.0 && current.Radius != 0.0)
        {
          if (beforePrevious != null)
            points.Add(PolarPoint.J5cx(previous.Radius, previous.Angle));
          this.AddSegmentPoints(points, previous, current, wasOutward != isOutward, directionChangesNext);
        }
      }
      beforePrevious = previous;
      previous = current;
    }
    this.RemoveShallowBends(points);
    return points;
  }

  protected abstract void AddSegmentPoints(
    YList<PointD> points,
    PolarPoint source,
    PolarPoint target,
    bool directionChanged,
    bool directionChangesNext);
}
