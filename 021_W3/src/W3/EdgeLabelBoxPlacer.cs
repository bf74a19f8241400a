/*
 * Computes where an edge label box should sit along an edge's visible path, given the label size,
 * the edge and its two end nodes, and one of the discrete label positions. GetLabelBox picks a
 * path segment (the middle one, the first one or the last one), optionally turns the box to follow
 * that segment, then delegates placement. PlaceBesideSegment pushes the box off the segment line
 * by a fixed gap. PlaceAtSource and PlaceAtTarget go through PlaceAtNode and CalculateAnchor to
 * tuck the box beside the node where the edge leaves it. All placement routines mutate the passed
 * OrientedRectangle, so the order of SetCenter, Anchor and MoveBy calls determines the final box.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace W3
{

  /// <summary>
  /// Holds a fixed placement configuration set once in a constructor; GetLabelBox can be called
  /// repeatedly with different edges and positions.
  /// </summary>
  internal sealed class EdgeLabelBoxPlacer
  {

    /// <summary>
    /// When true, Head and Tail choose the side of the edge from the segment's own direction; when
    /// false, from the absolute direction of the segment normal.
    /// </summary>
    private readonly bool sideRelativeToEdgeFlow;
    /// <summary>
    /// When true, the box angle is measured against the chosen segment's direction instead of being
    /// used as an absolute angle.
    /// </summary>
    private readonly bool angleRelativeToEdgeFlow;
    private readonly bool adjustOrientation;
    /// <summary>
    /// Angle in radians; every path through GetLabelBox reads it.
    /// </summary>
    private readonly double angle;
    /// <summary>
    /// Gap kept between the label box and the edge line, or the extra horizontal or vertical offset
    /// applied next to a node.
    /// </summary>
    private readonly double distance;

    /// <summary>
    /// Unit x axis shared by all instances as the reference for segment angles.
    /// </summary>
    private static readonly MutableVector2D XAxis = new MutableVector2D(1.0, 0.0);

    public bool SideRelativeToEdgeFlow
    {
      get
      {
        return sideRelativeToEdgeFlow;
      }
    }

    public bool AngleRelativeToEdgeFlow
    {
      get
      {
        return angleRelativeToEdgeFlow;
      }
    }

    public bool AdjustOrientation
    {
      get
      {
        return adjustOrientation;
      }
    }

    public double Angle
    {
      get
      {
        return angle;
      }
    }

    public double Distance
    {

      get
      {
        return distance;
      }
    }

    internal EdgeLabelBoxPlacer(bool sideRelativeToEdgeFlow, bool angleRelativeToEdgeFlow, bool adjustOrientation, double angle, double distance)
    {
      this.sideRelativeToEdgeFlow = sideRelativeToEdgeFlow;
      this.angleRelativeToEdgeFlow = angleRelativeToEdgeFlow;
      this.adjustOrientation = adjustOrientation;
      this.angle = angle;
      this.distance = distance;
    }

    /// <summary>
    /// Derives the angle from a direction vector by reversing it: directionX 0, directionY 1 gives
    /// Atan2(-1, -0) = -π/2, normalized to 3π/2; orientation adjustment is always off here.
    /// </summary>
    internal EdgeLabelBoxPlacer(bool sideRelativeToEdgeFlow, bool angleRelativeToEdgeFlow, double directionY, double directionX, double distance)
    {
      this.sideRelativeToEdgeFlow = sideRelativeToEdgeFlow;
      this.angleRelativeToEdgeFlow = angleRelativeToEdgeFlow;
      adjustOrientation = false;
      angle = NormalizeAngle(Math.Atan2(-directionY, -directionX));
      this.distance = distance;
    }

    /// <summary>
    /// Returns a new box for the label; sourceLayout and targetLayout supply both the fallback
    /// positions and the node bounds used for near-node placement.
    /// </summary>
    [NotNull]
    internal OrientedRectangle GetLabelBox([NotNull] ISize labelSize, [NotNull] EdgeAuxData edgeLayout, [NotNull] NodeLayout sourceLayout, [NotNull] NodeLayout targetLayout, DiscreteEdgeLabelPositions position)
    {
      OrientedRectangle labelBox;
      PointD[] path;
      int middleSegment;
      double length;
      double halfLength;
      int segmentIndex;
      PointD start;
      PointD end;
      LineSegment segment;
      double dx;
      double dy;
      double norm;
      double relativeAngle;
      // The box starts at the origin with the label's size; each branch below sets its final
      // position.
      labelBox = new OrientedRectangle(0.0, 0.0, labelSize.Width, labelSize.Height, 0.0, -1.0);
      // The absolute orientation, kept unless AngleRelativeToEdgeFlow overwrites it further down.
      labelBox.Angle = Angle - 6.283185307179586;
      path = LayoutGeometry.GetVisiblePath(edgeLayout.CreateSnapshot(), sourceLayout, targetLayout, 0.0);
      // With fewer than two path points there is no segment, so the box's bounds are set to start
      // at the source node's X and end at its Y, lying on the smaller-y side of it.
      if (path.Length < 2)
      {
        RectD bounds = labelBox.Bounds;
        labelBox.SetCenter(sourceLayout.X + bounds.Width * 0.5, sourceLayout.Y - bounds.Height * 0.5);
        if (AdjustOrientation)
        {
          LayoutGeometry.TurnUpright(labelBox);
        }
        return labelBox;
      }
      // A two-point path of near-zero length gives no usable direction, so the box is centred on
      // that single point.
      if (path.Length == 2 && PointD.Distance(path[0], path[1]) < 0.0001)
      {
        labelBox.SetCenter(path[0].X, path[0].Y);
        if (AdjustOrientation)
        {
          LayoutGeometry.TurnUpright(labelBox);
        }
        return labelBox;
      }
      // middleSegment stays 0 when every segment has zero length, because the strict comparison
      // below never succeeds.
      middleSegment = 0;
      length = 0.0;
      for (int i = 0; i < path.Length - 1; i++)
      {
        length += PointD.Distance(path[i], path[i + 1]);
      }
      halfLength = length / 2.0;
      length = 0.0;
      // Finds the first segment whose cumulative length passes half the total: lengths 10, 30, 20
      // give total 60 and half 30, cumulative 10 then 40, so index 1.
      for (int i = 0; i < path.Length - 1; i++)
      {
        length += PointD.Distance(path[i], path[i + 1]);
        if (length > halfLength)
        {
          middleSegment = i;
          break;
        }
      }
      // Head, Center and Tail use the middle segment, Target positions the last one, and Source
      // positions keep index 0, the first segment.
      segmentIndex = 0;
      if (position == DiscreteEdgeLabelPositions.Head || position == DiscreteEdgeLabelPositions.Center || position == DiscreteEdgeLabelPositions.Tail)
      {
        segmentIndex = middleSegment;
      }
      else if (position == DiscreteEdgeLabelPositions.TargetHead || position == DiscreteEdgeLabelPositions.TargetCenter || position == DiscreteEdgeLabelPositions.TargetTail)
      {
        segmentIndex = path.Length - 2;
      }
      start = path[segmentIndex];
      end = path[segmentIndex + 1];
      // Equal endpoints would give a zero vector for angles and normals, so end is nudged by
      // 0.0001 along the source-minus-target centre vector (port offsets included), or along +x
      // when that vector is also zero.
      if (start.Equals(end))
      {
        dx = sourceLayout.X + sourceLayout.Width * 0.5 + edgeLayout.sourcePortOffset.X - (targetLayout.X + targetLayout.Width * 0.5 + edgeLayout.targetPortOffset.X);
        dy = sourceLayout.Y + sourceLayout.Height * 0.5 + edgeLayout.sourcePortOffset.Y - (targetLayout.Y + targetLayout.Height * 0.5 + edgeLayout.targetPortOffset.Y);
        if (dx == 0.0 && dy == 0.0)
        {
          end = new PointD(start.X + 0.0001, start.Y);
        }
        else
        {
          norm = Math.Sqrt(dx * dx + dy * dy);
          end = new PointD(start.X + 0.0001 * dx / norm, start.Y + 0.0001 * dy / norm);
        }
      }
      // Replaces the absolute angle: the segment's angle against the x axis minus Angle,
      // normalized and negated.
      if (AngleRelativeToEdgeFlow)
      {
        relativeAngle = MutableVector2D.AngleBetween(new MutableVector2D(end, start), new MutableVector2D(1.0, 0.0)) - Angle;
        labelBox.Angle = 0.0 - NormalizeAngle(relativeAngle);
      }
      segment = new LineSegment(start, end);
      if (position == DiscreteEdgeLabelPositions.SourceHead || position == DiscreteEdgeLabelPositions.SourceCenter || position == DiscreteEdgeLabelPositions.SourceTail)
      {
        // Node-relative placement only applies when the segment endpoint lies within 5 units of
        // the node's bounds; otherwise the label goes beside the segment at that endpoint.
        if (IsNear(sourceLayout, start, 5.0))
        {
          PlaceAtSource(labelBox, segment, sourceLayout, position, segmentIndex == middleSegment);
        }
        else
        {
          PlaceBesideSegment(labelBox, segment, start, position);
        }
      }
      else if (position == DiscreteEdgeLabelPositions.TargetHead || position == DiscreteEdgeLabelPositions.TargetCenter || position == DiscreteEdgeLabelPositions.TargetTail)
      {
        if (IsNear(targetLayout, end, 5.0))
        {
          PlaceAtTarget(labelBox, segment, targetLayout, position, segmentIndex == middleSegment);
        }
        else
        {
          PlaceBesideSegment(labelBox, segment, end, position);
        }
      }
      else
      {
        // Head, Center and Tail are placed beside the midpoint of the middle segment.
        PointD middle = new PointD((start.X + end.X) / 2.0, (start.Y + end.Y) / 2.0);
        PlaceBesideSegment(labelBox, segment, middle, position);
      }
      // Upright turning comes last so it applies to the box as finally positioned.
      if (AdjustOrientation)
      {
        LayoutGeometry.TurnUpright(labelBox);
      }
      return labelBox;
    }

    /// <summary>
    /// True when the point lies strictly inside the node's bounds expanded by tolerance on every
    /// side; a point exactly on the expanded border is not near.
    /// </summary>
    private static bool IsNear(NodeLayout nodeLayout, PointD point, double tolerance)
    {
      return nodeLayout.X - tolerance < point.X && nodeLayout.X + nodeLayout.Width + tolerance > point.X && nodeLayout.Y - tolerance < point.Y && nodeLayout.Y + nodeLayout.Height + tolerance > point.Y;
    }

    /// <summary>
    /// Adds one full turn to a negative angle and subtracts full turns while above 2π, so -π/2
    /// becomes 3π/2 and exactly 2π is returned unchanged.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
      if (angle < 0.0)
      {
        angle += 6.283185307179586;
      }
      while (angle > 6.283185307179586)
      {
        angle -= 6.283185307179586;
      }
      return angle;
    }

    /// <summary>
    /// Maps the segment angle to four 90-degree sectors centred on the axes: [π/4, 3π/4) is Top,
    /// [3π/4, 5π/4) Left, [5π/4, 7π/4) Bottom, everything else Right; π/2 gives Top.
    /// </summary>
    private static Side GetSide(LineSegment segment)
    {
      double num = MutableVector2D.AngleBetween(segment.GetPointVector(), XAxis);
      Side result;
      if (num >= 0.7853981633974483 && num < 2.356194490192345)
      {
        result = Side.Top;
      }
      else if (num >= 2.356194490192345 && num < 3.9269908169872414)
      {
        result = Side.Left;
      }
      else if (num >= 3.9269908169872414 && num < 5.497787143782138)
      {
        result = Side.Bottom;
      }
      else
      {
        result = Side.Right;
      }
      return result;
    }

    /// <summary>
    /// Returns the neighbouring side in the half of the sector the angle falls in: in the Top
    /// sector π/2 or less gives Right, more gives Left; in the Right sector 0.3 gives Top and 6.0
    /// gives Bottom.
    /// </summary>
    private static Side GetAlternativeSide(LineSegment segment)
    {
      double num = MutableVector2D.AngleBetween(segment.GetPointVector(), XAxis);
      Side result;
      if (num >= 0.7853981633974483 && num < 2.356194490192345)
      {
        if (num <= 1.5707963267948966)
        {
          result = Side.Right;
        }
        else
        {
          result = Side.Left;
        }
      }
      else if (num >= 2.356194490192345 && num < 3.9269908169872414)
      {
        if (num <= 3.141592653589793)
        {
          result = Side.Top;
        }
        else
        {
          result = Side.Bottom;
        }
      }
      else if (num >= 3.9269908169872414 && num < 5.497787143782138)
      {
        if (num <= 4.71238898038469)
        {
          result = Side.Left;
        }
        else
        {
          result = Side.Right;
        }
      }
      else if (num <= 3.141592653589793)
      {
        result = Side.Top;
      }
      else
      {
        result = Side.Bottom;
      }
      return result;
    }

    /// <summary>
    /// Center positions sit on the point itself; Head and Tail are moved along the segment normal
    /// until the nearest corner is exactly Distance from the segment's infinite line.
    /// </summary>
    private void PlaceBesideSegment(OrientedRectangle labelBox, LineSegment segment, PointD point, DiscreteEdgeLabelPositions position)
    {
      if (position == DiscreteEdgeLabelPositions.Center || position == DiscreteEdgeLabelPositions.TargetCenter || position == DiscreteEdgeLabelPositions.SourceCenter)
      {
        labelBox.SetCenter(point.X, point.Y);
        return;
      }
      MutableVector2D direction = MutableVector2D.UnitNormal(segment.GetPointVector());
      // In flow-relative mode the unit normal is used as-is for Head and reversed for Tail.
      if (SideRelativeToEdgeFlow)
      {
        if (position == DiscreteEdgeLabelPositions.Tail || position == DiscreteEdgeLabelPositions.SourceTail || position == DiscreteEdgeLabelPositions.TargetTail)
        {
          direction = new MutableVector2D(0.0 - direction.GetX(), 0.0 - direction.GetY());
        }
      }
      else
      {
        // In absolute mode, Head ends up with a normal whose angle from the x axis is π or more
        // and Tail with one below π, so the same position keeps the same side whichever way the
        // segment runs.
        double num = MutableVector2D.AngleBetween(XAxis, direction);
        if ((num >= 3.141592653589793 && (position == DiscreteEdgeLabelPositions.Tail || position == DiscreteEdgeLabelPositions.SourceTail || position == DiscreteEdgeLabelPositions.TargetTail)) || (num < 3.141592653589793 && (position == DiscreteEdgeLabelPositions.Head || position == DiscreteEdgeLabelPositions.SourceHead || position == DiscreteEdgeLabelPositions.TargetHead)))
        {
          direction = new MutableVector2D(0.0 - direction.GetX(), 0.0 - direction.GetY());
        }
      }
      // Distance plus width plus height exceeds half the box diagonal, so after this move no
      // corner can reach the line.
      direction.Scale(Distance + labelBox.Width + labelBox.Height);
      PointD pointD = MutableVector2D.MovePoint(point, direction);
      labelBox.SetCenter(pointD.X, pointD.Y);
      // The smallest corner-to-line distance measures how far the box is clear of the line in its
      // current orientation.
      PointD[] array = RectangleOps.GetCorners(labelBox);
      double num2 = double.MaxValue;
      for (int i = 0; i < array.Length; i++)
      {
        num2 = Math.Min(num2, DistanceToLine(segment, array[i]));
      }
      // Pulls the box back toward the line by the surplus: width 20, height 10, Distance 5 next to
      // a horizontal line moves out 35, closest corner at 30, back by 25, leaving centre 10 and
      // corner 5 from the line.
      MutableVector2D back = new MutableVector2D(0.0 - direction.GetX(), 0.0 - direction.GetY());
      back.Normalize();
      back.Scale(num2 - Distance);
      pointD = MutableVector2D.MovePoint(pointD, back);
      labelBox.SetCenter(pointD.X, pointD.Y);
    }

    private void PlaceAtTarget(OrientedRectangle labelBox, LineSegment segment, NodeLayout nodeLayout, DiscreteEdgeLabelPositions position, bool isMiddleSegment)
    {
      // The target end is the segment's second endpoint, so it is passed as the node point and the
      // segment is reversed to point away from the node.
      PlaceAtNode(labelBox, segment.SecondEndPoint, segment.FirstEndPoint, nodeLayout, position, false, isMiddleSegment);
    }

    private void PlaceAtSource(OrientedRectangle labelBox, LineSegment segment, NodeLayout nodeLayout, DiscreteEdgeLabelPositions position, bool isMiddleSegment)
    {
      PlaceAtNode(labelBox, segment.FirstEndPoint, segment.SecondEndPoint, nodeLayout, position, true, isMiddleSegment);
    }

    /// <summary>
    /// Places the box via the side the segment leaves the node toward, then tries the neighbouring
    /// side when the first result is too close (under 2.5) or too far (over 6) from the node.
    /// </summary>
    private void PlaceAtNode(OrientedRectangle labelBox, PointD nodePoint, PointD otherPoint, NodeLayout nodeLayout, DiscreteEdgeLabelPositions position, bool atSource, bool isMiddleSegment)
    {
      RectD nodeBounds = new RectD(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height);
      LineSegment segment = new LineSegment(nodePoint, otherPoint);
      Side side = GetSide(segment);
      // CalculateAnchor works on a copy, so labelBox only changes when its Anchor is assigned.
      IPoint anchor = CalculateAnchor(side, segment, labelBox, nodeLayout, position, atSource, isMiddleSegment);
      labelBox.Anchor = anchor;
      double nodeDistance = RectangleOps.DistanceToOriented(nodeBounds, labelBox);
      RectD bounds = labelBox.Bounds;
      bool tryAlternative = false;
      // The alternative is considered only for segments that are neither horizontal nor vertical,
      // and only when the far endpoint lies beyond the node's extent plus 5 and half the box in
      // the axis along that side.
      if (Math.Abs(nodePoint.X - otherPoint.X) > 0.0001 && Math.Abs(nodePoint.Y - otherPoint.Y) > 0.0001 && (nodeDistance < 2.5 || nodeDistance > 6.0))
      {
        if (side == Side.Top || side == Side.Bottom)
        {
          tryAlternative = otherPoint.X < nodeBounds.X - 5.0 - bounds.Width * 0.5 || otherPoint.X > nodeBounds.X + nodeBounds.Width + 5.0 + bounds.Width * 0.5;
        }
        else if (side == Side.Left || side == Side.Right)
        {
          tryAlternative = otherPoint.Y < nodeBounds.Y - 5.0 - bounds.Height * 0.5 || otherPoint.Y > nodeBounds.Y + nodeBounds.Height + 5.0 + bounds.Height * 0.5;
        }
      }
      if (tryAlternative)
      {
        Side alternativeSide = GetAlternativeSide(segment);
        IPoint alternativeAnchor = CalculateAnchor(alternativeSide, segment, labelBox, nodeLayout, position, atSource, isMiddleSegment);
        labelBox.Anchor = alternativeAnchor;
        double alternativeDistance = RectangleOps.DistanceToOriented(nodeBounds, labelBox);
        // Reverts when the alternative is too close, or farther than an original that already kept
        // at least 2.5; an original under 2.5 is replaced by any alternative of 2.5 or more.
        if (alternativeDistance < 2.5 || (alternativeDistance > nodeDistance && nodeDistance > 2.5))
        {
          labelBox.Anchor = anchor;
        }
      }
    }

    /// <summary>
    /// Builds a box beside the node on the given side, slides it along one axis until its reference
    /// point touches the segment line, then offsets it by Distance; the anchor of that candidate is
    /// returned.
    /// </summary>
    private IPoint CalculateAnchor(Side side, LineSegment segment, OrientedRectangle labelBox, NodeLayout nodeLayout, DiscreteEdgeLabelPositions position, bool atSource, bool isMiddleSegment)
    {
      // first is the node-side endpoint and second the far endpoint, as arranged by PlaceAtNode.
      OrientedRectangle candidate = new OrientedRectangle(labelBox);
      PointD first = segment.FirstEndPoint;
      PointD second = segment.SecondEndPoint;
      double segmentAngle = MutableVector2D.AngleBetween(segment.GetPointVector(), XAxis);
      RectD bounds = candidate.Bounds;
      if (side == Side.Top)
      {
        bool toLeft;
        if (SideRelativeToEdgeFlow)
        {
          // Only the Head position of the end being placed goes to the left.
          toLeft = (atSource && position == DiscreteEdgeLabelPositions.SourceHead) || (!atSource && position == DiscreteEdgeLabelPositions.TargetHead);
        }
        else
        {
          toLeft = ((position == DiscreteEdgeLabelPositions.SourceHead || position == DiscreteEdgeLabelPositions.TargetHead) && segmentAngle <= 1.5707963267948966) || ((position == DiscreteEdgeLabelPositions.SourceTail || position == DiscreteEdgeLabelPositions.TargetTail) && segmentAngle > 1.5707963267948966);
        }
        // The box is centred 5 units above the node's top edge plus half its height, but not at a
        // smaller y than the far endpoint.
        double y = nodeLayout.Y - 5.0 - bounds.Height * 0.5;
        if (y < second.Y)
        {
          y = second.Y;
        }
        // Starting a full box width beyond the segment's x range keeps the box off the line before
        // it is slid back.
        double x = toLeft ? Math.Min(first.X, second.X) - bounds.Width : Math.Max(first.X, second.X) + bounds.Width;
        candidate.SetCenter(x, y);
        PointD reference;
        if (position == DiscreteEdgeLabelPositions.SourceCenter || position == DiscreteEdgeLabelPositions.TargetCenter)
        {
          reference = candidate.Center;
        }
        else
        {
          // Head and Tail touch the line with their nearest corner, Center positions with their
          // centre.
          reference = GetClosestCorner(RectangleOps.GetCorners(candidate), segment);
        }
        // The scan line is horizontal; Top comes from a segment steeper than 45 degrees or, for
        // the alternative side, one that is not horizontal, so the two lines are not parallel
        // here.
        PointD intersection = IntersectWithLine(segment, reference, 1.0, 0.0).Value;
        candidate.MoveBy(intersection.X - reference.X, 0.0);
        // The Distance offset keeps the gap on the side the box came from: left for toLeft, right
        // otherwise.
        if (position != DiscreteEdgeLabelPositions.SourceCenter && position != DiscreteEdgeLabelPositions.TargetCenter)
        {
          double offset = toLeft ? (0.0 - Distance) : Distance;
          candidate.MoveBy(offset, 0.0);
        }
      }
      else if (side == Side.Bottom)
      {
        bool toLeft;
        if (SideRelativeToEdgeFlow)
        {
          toLeft = (atSource && position == DiscreteEdgeLabelPositions.SourceTail) || (!atSource && position == DiscreteEdgeLabelPositions.TargetTail);
        }
        else
        {
          toLeft = ((position == DiscreteEdgeLabelPositions.SourceTail || position == DiscreteEdgeLabelPositions.TargetTail) && segmentAngle > 4.71238898038469) || ((position == DiscreteEdgeLabelPositions.SourceHead || position == DiscreteEdgeLabelPositions.TargetHead) && segmentAngle <= 4.71238898038469);
        }
        double y = nodeLayout.Y + nodeLayout.Height + 5.0 + bounds.Height * 0.5;
        if (y > second.Y)
        {
          y = second.Y;
        }
        double x = toLeft ? Math.Min(first.X, second.X) - bounds.Width : Math.Max(first.X, second.X) + bounds.Width;
        candidate.SetCenter(x, y);
        PointD reference;
        if (position == DiscreteEdgeLabelPositions.SourceCenter || position == DiscreteEdgeLabelPositions.TargetCenter)
        {
          reference = candidate.Center;
        }
        else
        {
          reference = GetClosestCorner(RectangleOps.GetCorners(candidate), segment);
        }
        PointD intersection = IntersectWithLine(segment, reference, 1.0, 0.0).Value;
        candidate.MoveBy(intersection.X - reference.X, 0.0);
        if (position != DiscreteEdgeLabelPositions.SourceCenter && position != DiscreteEdgeLabelPositions.TargetCenter)
        {
          double offset = toLeft ? (0.0 - Distance) : Distance;
          candidate.MoveBy(offset, 0.0);
        }
      }
      else if (side == Side.Left)
      {
        // The Left and Right sides scan vertically instead, choosing above or below the segment's
        // y range.
        bool below;
        if (SideRelativeToEdgeFlow)
        {
          below = (atSource && position == DiscreteEdgeLabelPositions.SourceHead) || (!atSource && position == DiscreteEdgeLabelPositions.TargetHead);
        }
        else
        {
          below = position == DiscreteEdgeLabelPositions.SourceTail || position == DiscreteEdgeLabelPositions.TargetTail;
        }
        // Centre x sits 5 units left of the node plus half the box width, but not at a smaller x
        // than the far endpoint.
        double x = nodeLayout.X - 5.0 - bounds.Width * 0.5;
        if (x < second.X)
        {
          x = second.X;
        }
        double y = below ? Math.Max(first.Y, second.Y) + bounds.Height : Math.Min(first.Y, second.Y) - bounds.Height;
        candidate.SetCenter(x, y);
        PointD reference;
        if (position == DiscreteEdgeLabelPositions.SourceCenter || position == DiscreteEdgeLabelPositions.TargetCenter)
        {
          reference = candidate.Center;
        }
        else
        {
          reference = GetClosestCorner(RectangleOps.GetCorners(candidate), segment);
        }
        PointD intersection = IntersectWithLine(segment, reference, 0.0, 1.0).Value;
        candidate.MoveBy(0.0, intersection.Y - reference.Y);
        if (position != DiscreteEdgeLabelPositions.SourceCenter && position != DiscreteEdgeLabelPositions.TargetCenter)
        {
          double offset = below ? Distance : (0.0 - Distance);
          candidate.MoveBy(0.0, offset);
        }
      }
      else if (side == Side.Right)
      {
        bool below;
        if (SideRelativeToEdgeFlow)
        {
          below = (atSource && position == DiscreteEdgeLabelPositions.SourceTail) || (!atSource && position == DiscreteEdgeLabelPositions.TargetTail);
        }
        else
        {
          below = position == DiscreteEdgeLabelPositions.SourceTail || position == DiscreteEdgeLabelPositions.TargetTail;
        }
        // Mirror of the Left case, limited so x does not exceed the far endpoint's x.
        double x = nodeLayout.X + nodeLayout.Width + 5.0 + bounds.Width * 0.5;
        if (x > second.X)
        {
          x = second.X;
        }
        double y = below ? Math.Max(first.Y, second.Y) + bounds.Height : Math.Min(first.Y, second.Y) - bounds.Height;
        candidate.SetCenter(x, y);
        PointD reference;
        if (position == DiscreteEdgeLabelPositions.SourceCenter || position == DiscreteEdgeLabelPositions.TargetCenter)
        {
          reference = candidate.Center;
        }
        else
        {
          reference = GetClosestCorner(RectangleOps.GetCorners(candidate), segment);
        }
        PointD intersection = IntersectWithLine(segment, reference, 0.0, 1.0).Value;
        candidate.MoveBy(0.0, intersection.Y - reference.Y);
        if (position != DiscreteEdgeLabelPositions.SourceCenter && position != DiscreteEdgeLabelPositions.TargetCenter)
        {
          double offset = below ? Distance : (0.0 - Distance);
          candidate.MoveBy(0.0, offset);
        }
      }
      // If the candidate has drifted nearer the far endpoint than the node on the middle segment,
      // it is placed beside that segment's midpoint instead.
      if (isMiddleSegment && PointD.Distance(candidate.Center, first) > PointD.Distance(candidate.Center, second))
      {
        DiscreteEdgeLabelPositions middlePosition = DiscreteEdgeLabelPositions.Center;
        // The mapping uses the numeric order of DiscreteEdgeLabelPositions values: up to
        // TargetHead maps to Head, up to TargetTail to Tail, anything later to Center.
        if (position <= DiscreteEdgeLabelPositions.TargetHead)
        {
          middlePosition = DiscreteEdgeLabelPositions.Head;
        }
        else if (position <= DiscreteEdgeLabelPositions.TargetTail)
        {
          middlePosition = DiscreteEdgeLabelPositions.Tail;
        }
        PointD middle = new PointD((first.X + second.X) / 2.0, (first.Y + second.Y) / 2.0);
        PlaceBesideSegment(candidate, segment, middle, middlePosition);
      }
      return candidate.Anchor;
    }

    /// <summary>
    /// Expects a non-empty array; on equal distances the earliest corner wins because the
    /// comparison is strict.
    /// </summary>
    private static PointD GetClosestCorner(PointD[] corners, LineSegment segment)
    {
      double num = DistanceToLine(segment, corners[0]);
      PointD result = corners[0];
      for (int i = 1; i < corners.Length; i++)
      {
        double num2 = DistanceToLine(segment, corners[i]);
        if (num2 < num)
        {
          result = corners[i];
          num = num2;
        }
      }
      return result;
    }

    /// <summary>
    /// Perpendicular distance to the infinite line through the segment: from (0,0)-(10,0) to (3,4),
    /// dot 30, squared projection 900/100 = 9, 25 - 9 = 16, result 4; the endpoints must differ.
    /// </summary>
    private static double DistanceToLine(LineSegment segment, PointD point)
    {
      PointD firstEndPoint = segment.FirstEndPoint;
      PointD secondEndPoint = segment.SecondEndPoint;
      double num = secondEndPoint.X - firstEndPoint.X;
      double num2 = secondEndPoint.Y - firstEndPoint.Y;
      double num3 = point.X - firstEndPoint.X;
      double num4 = point.Y - firstEndPoint.Y;
      double num5 = num3 * num + num4 * num2;
      double num6 = num5 * num5 / (num * num + num2 * num2);
      double num7 = num3 * num3 + num4 * num4 - num6;
      // Rounding can make the difference slightly negative, which would give NaN from Math.Sqrt.
      if (num7 < 0.0)
      {
        num7 = 0.0;
      }
      return Math.Sqrt(num7);
    }

    /// <summary>
    /// Intersects the infinite line through the segment with the line through point along the given
    /// direction.
    /// </summary>
    private static Nullable<PointD> IntersectWithLine(LineSegment segment, PointD point, double directionX, double directionY)
    {
      PointD secondEndPoint = segment.SecondEndPoint;
      PointD firstEndPoint = segment.FirstEndPoint;
      return GeometryUtilities.GetLineLineIntersection(secondEndPoint, firstEndPoint, point, point + new PointD(directionX, directionY));
    }
  }

}
