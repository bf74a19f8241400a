/*
 * Base for polar edge routers. It holds the shared settings, turns a path of radial items into a
 * chain of polar points, and thins bends in a finished PointD list. Each item is placed at its
 * circle's radius and middle angle. Helper points are added where the path stays on one circle,
 * or, with ring offsets, where it leaves or enters a ring at a new angle.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using PolarPoint = zaldaNia.Layout.Radial.RadialLayout.PolarPoint;

namespace W3;

internal abstract class PolarEdgeRouterBase : tWZc
{
  /// <summary>
  /// When true, the center is treated as a single point, so no leave or entry points are made
  /// there.
  /// </summary>
  protected bool centerAsPoint = true;
  private double minimalBendAngle = 5.0;
  private double arcSegmentLength = 25.0;
  /// <summary>
  /// Cached cosine of minimalBendAngle, which is given in degrees; it is recomputed whenever the
  /// angle is set.
  /// </summary>
  private double minimalBendAngleCosine;
  private bool considerRingOffsets;

  public PolarEdgeRouterBase()
  {
    this.minimalBendAngleCosine = Math.Cos(this.minimalBendAngle * Math.PI / 180.0);
  }

  public abstract IList<PointD> VNiP(IList<RadialItem> pathNodes, RadialCircle[] circles);

  public bool ConsiderRingOffsets
  {
    get => this.considerRingOffsets;
    set => this.considerRingOffsets = value;
  }

  public double ArcSegmentLength
  {
    get => this.arcSegmentLength;
    set => this.arcSegmentLength = value;
  }

  public double MinimalBendAngle
  {
    get => this.minimalBendAngle;
    set
    {
      // Zero is accepted; only negative values and values over 90 are rejected.
      if (value < 0.0)
        throw new ArgumentException("Minimal Bend Angle must be positive");
      if (value > 90.0)
        throw new ArgumentException("Minimal Bend Angle must not be bigger the 90");
      this.minimalBendAngle = value;
      this.minimalBendAngleCosine = Math.Cos(this.minimalBendAngle * Math.PI / 180.0);
    }
  }

  protected YList<PolarPoint> CreatePolarPoints(IList<RadialItem> pathNodes, RadialCircle[] circles)
  {
    YList<PolarPoint> points = new YList<PolarPoint>();
    RadialItem previous = null;
    foreach (RadialItem current in pathNodes)
    {
      int circleIndex = current.layerIndex;
      double radius = circles[circleIndex].GetRadius();
      double angle = current.GetMiddleAngle();
      double offset = this.ConsiderRingOffsets ? circles[circleIndex].GetRingOffset() : 0.0;
      if (previous != null)
      {
        // With ring offsets and a change of angle, the path first leaves the previous ring
        // radially, shifted by that ring's offset toward the current circle.
        if (this.ConsiderRingOffsets && (!this.centerAsPoint || previous.layerIndex > 0) && Math.Abs(angle - previous.GetMiddleAngle()) > 0.0001)
        {
          double previousRadius = circles[previous.layerIndex].GetRadius();
          double previousOffset = circles[previous.layerIndex].GetRingOffset();
          double leaveRadius = previous.layerIndex > circleIndex ? previousRadius - previousOffset : previousRadius + previousOffset;
          points.Add(new PolarPoint(leaveRadius, previous.GetMiddleAngle()));
        }
        bool sameCircle = previous.layerIndex == circleIndex;
        if (sameCircle)
        {
          // Two items on one circle get a midpoint in the gap outside that circle. Radius 100 with
          // offset 10 and an outer circle at 200 with offset 10 give (110 + 190) / 2 = 150. The
          // outermost circle instead goes out by half its gap to the inner circle.
          double middleRadius;
          if (circleIndex + 1 < circles.Length)
          {
            double outerOffset = this.ConsiderRingOffsets ? circles[circleIndex + 1].GetRingOffset() : 0.0;
            double outerRadius = circles[circleIndex + 1].GetRadius();
            middleRadius = (radius + offset + outerRadius - outerOffset) / 2.0;
          }
          else
          {
            double innerOffset = this.ConsiderRingOffsets ? circles[circleIndex - 1].GetRingOffset() : 0.0;
            double innerRadius = circles[circleIndex - 1].GetRadius();
            middleRadius = radius + offset + (radius - offset - (innerRadius + innerOffset)) / 2.0;
          }
          double previousAngle = previous.GetMiddleAngle();
          // The midpoint angle is half the angular difference in the direction t5cl picks, passed
          // through m5cM.
          bool direction = PolarPoint.t5cl(previousAngle, angle);
          double halfAngleDelta = PolarPoint.AngleDifference(previousAngle, angle, direction) / 2.0;
          double middleAngle = PolarPoint.m5cM(previousAngle + halfAngleDelta);
          points.Add(new PolarPoint(middleRadius, middleAngle));
        }
        if (this.ConsiderRingOffsets && Math.Abs(angle - previous.GetMiddleAngle()) > 0.0001)
        {
          if (sameCircle)
          {
            points.Add(new PolarPoint(radius + offset, angle));
          }
          else
          {
            bool addEntryPoint = !this.centerAsPoint || previous.layerIndex > 0 && circleIndex > 0;
            if (addEntryPoint)
            {
              double entryRadius = previous.layerIndex < circleIndex ? radius - offset : radius + offset;
              points.Add(new PolarPoint(entryRadius, angle));
            }
          }
        }
      }
      points.Add(new PolarPoint(radius, angle));
      previous = current;
    }
    // Drops the middle point of each run of three points that share an angle, since such a point
    // lies on a straight radial line. A first point at radius 0 has no meaningful angle, so the
    // next point's angle stands in for it.
    if (points.Count > 2)
    {
      ListCell<PolarPoint> firstCell = points.FirstCell;
      double lastKeptAngle = firstCell.Info.Angle;
      double firstRadius = firstCell.Info.Radius;
      ListCell<PolarPoint> candidateCell = firstCell.Next;
      double candidateAngle = candidateCell.Info.Angle;
      if (firstRadius == 0.0)
        lastKeptAngle = candidateAngle;
      for (ListCell<PolarPoint> cell = candidateCell.Next; cell != null; cell = cell.Next)
      {
        double cellAngle = cell.Info.Angle;
        if (Math.Abs(lastKeptAngle - candidateAngle) < 0.0001 && Math.Abs(candidateAngle - cellAngle) < 0.0001)
          points.RemoveCell(candidateCell);
        else
          lastKeptAngle = candidateAngle;
        candidateCell = cell;
        candidateAngle = cellAngle;
      }
    }
    return points;
  }

  /// <summary>
  /// Removes each interior point where the path turns by less than the minimal bend angle. It
  /// compares the vector from the candidate back to the last kept point with the vector from the
  /// next point back to the candidate. The first and last points always stay.
  /// </summary>
  protected void RemoveShallowBends(YList<PointD> points)
  {
    if (points.Count <= 2)
      return;
    ListCell<PointD> firstCell = points.FirstCell;
    PointD lastKept = firstCell.Info;
    ListCell<PointD> candidateCell = firstCell.Next;
    PointD candidate = candidateCell.Info;
    double x = lastKept.X - candidate.X;
    double y = lastKept.Y - candidate.Y;
    for (ListCell<PointD> cell = candidateCell.Next; cell != null; cell = cell.Next)
    {
      PointD point = cell.Info;
      double dx = candidate.X - point.X;
      double dy = candidate.Y - point.Y;
      double cosine = (dx * x + dy * y) / (Math.Sqrt(dx * dx + dy * dy) * Math.Sqrt(x * x + y * y));
      // A cosine near 1 means the path is nearly straight; at 5 degrees the threshold is about
      // 0.996. After a removal, the reference vector runs from the last kept point to the new
      // point. Coincident points give NaN, which fails this test and keeps the candidate.
      if (cosine > this.minimalBendAngleCosine)
      {
        points.RemoveCell(candidateCell);
        x = lastKept.X - point.X;
        y = lastKept.Y - point.Y;
      }
      else
      {
        lastKept = candidate;
        x = dx;
        y = dy;
      }
      candidateCell = cell;
      candidate = point;
    }
  }
}
