/*
 * Generates candidate boxes for an edge label that slides along the edge's segments, either
 * centered on the path (Center mode) or offset to one side by Distance (Side mode).
 * CreateCandidates walks the visible path segment by segment. For each segment it places boxes at
 * both ends, at evenly spaced steps between them and, in Side mode, the same again on the opposite
 * side. Each box is wrapped in a SliderCandidate that records its segment index, position ratio
 * and side. GetRectangle turns those parameters back into a box against the edge's computed path
 * points, and kNjG uses it to recompute every candidate before choosing one. Boxes near an end
 * node go through PlaceAtNode and GetAnchorForSide; all others go through PlaceAtPoint, and every
 * path reads the same settings fields.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

#pragma warning disable EXTEXP1002
namespace W3
{
  /// <summary>
  /// This strategy represents the <see cref="P:zaldaNia.Layout.Labeling.EdgeLabelModelParameter.SliderMode" /> that labels
  /// are supposed to be placed on their edge.
  /// </summary>
  /// <seealso cref="F:zaldaNia.Layout.Labeling.EdgeLabelSliderMode.Center" />
  /// <seealso cref="F:zaldaNia.Layout.Labeling.EdgeLabelSliderMode.Side" />
  internal class SliderLabelCandidates : EdgeLabelCandidates, IEdgeLabelBoxCandidates
  {
    /// <summary>
    /// Reference axis for the angles taken in this class; it is only passed to AngleBetween here,
    /// never scaled or moved.
    /// </summary>
    private static readonly MutableVector2D UnitX = new MutableVector2D(1.0, 0.0);

    /// <summary>
    /// Segment 0, ratio 0, same side: the start of the first segment. Used for the degenerate-path
    /// candidate, by jNjQ and when GetRectangle receives null parameters.
    /// </summary>
    private static readonly SliderLabelCandidates.CandidateParameters DefaultParameters = new SliderLabelCandidates.CandidateParameters(0, 0.0, false);
    /// <summary>
    /// Fixed at construction; PlaceAtPoint and GetAnchorForSide compare it with Center to decide
    /// between putting the box on the path and offsetting it by Distance.
    /// </summary>
    private readonly EdgeLabelSliderMode sliderMode;
    /// <summary>
    /// When true, each box returned by GetRectangle goes through LayoutGeometry.TurnUpright;
    /// CreateCandidates does not apply it to the boxes it builds.
    /// </summary>
    private bool autoFlip;
    /// <summary>
    /// Radians subtracted from the segment angle when rotating, or used alone for the fixed angle
    /// otherwise; boxes receive the negated result in both GetRectangle and CreateCandidates.
    /// </summary>
    private double angleOffset;
    /// <summary>
    /// True: the side follows the direction of travel along the segment. False: PlaceAtPoint and
    /// GetAnchorForSide pick the side from the absolute angle of the normal or the segment instead.
    /// </summary>
    private bool sideRelativeToEdge = true;
    /// <summary>
    /// Gap kept between box and segment line in Side mode. Opposite-side boxes are requested by
    /// negating it, so a value of 0 becomes -0.0, which IsBackward still recognises as the other
    /// side.
    /// </summary>
    private double distance = 5.0;
    /// <summary>
    /// Weight passed to every SliderCandidate created in this class.
    /// </summary>
    private double candidateWeight = 1.0;
    /// <summary>
    /// When true, each box's angle follows its segment; when false, every box gets the fixed angle
    /// derived from angleOffset.
    /// </summary>
    private bool rotateWithSegment = true;

    /// <summary>
    /// Initializes the instance with the provided <paramref name="sliderMode" />.
    /// </summary>
    /// <param name="sliderMode">
    /// Either <see cref="F:zaldaNia.Layout.Labeling.EdgeLabelSliderMode.Center" />, or <see cref="F:zaldaNia.Layout.Labeling.EdgeLabelSliderMode.Side" />.
    /// </param>
    public SliderLabelCandidates(EdgeLabelSliderMode sliderMode)
    {
      this.sliderMode = sliderMode;
    }

    /// <summary>
    /// Returns either <see cref="F:zaldaNia.Layout.Labeling.EdgeLabelSliderMode.Center" />, or <see cref="F:zaldaNia.Layout.Labeling.EdgeLabelSliderMode.Side" />.
    /// </summary>
    public EdgeLabelSliderMode GetSliderMode()
    {
      return this.sliderMode;
    }

    /// <summary>
    /// If <see langword="true" />, the side of a label is chosen relative to the direction of the edge segment;
    /// otherwise it is chosen from the angle of the segment. The default value is <see langword="true" />.
    /// </summary>
    public bool IsSideRelativeToEdge()
    {
      return this.sideRelativeToEdge;
    }

    public void SetSideRelativeToEdge(bool sliderModeSide)
    {
      this.sideRelativeToEdge = sliderModeSide;
    }

    /// <summary>
    /// A positive amount used to shift the label on its side of the edge if
    /// <see cref="P:zaldaNia.Layout.Labeling.EdgeLabelCandidates.SliderMode" /> is <see cref="F:zaldaNia.Layout.Labeling.EdgeLabelSliderMode.Side" />.
    /// The default value is 5.
    /// </summary>
    public double Distance
    {
      get
      {
        return this.distance;
      }
      set
      {
        this.distance = value;
      }
    }

    public double GetCandidateWeight()
    {
      return this.candidateWeight;
    }

    public void SetCandidateWeight(double candidateWeightValue)
    {
      this.candidateWeight = candidateWeightValue;
    }

    public bool IsRotatingWithSegment()
    {
      return this.rotateWithSegment;
    }

    public void SetRotatingWithSegment(bool value)
    {
      this.rotateWithSegment = value;
    }

    public bool IsAutoFlip()
    {
      return this.autoFlip;
    }

    public void SetAutoFlip(bool value)
    {
      this.autoFlip = value;
    }

    public double GetAngleOffset()
    {
      return this.angleOffset;
    }

    public void SetAngleOffset(double spiralAngle)
    {
      this.angleOffset = spiralAngle;
    }

    /// <summary>
    /// Gets a <see cref="T:zaldaNia.Geometry.OrientedRectangle" /> for the label with the given size and which is
    /// associated with the <paramref name="edge" />. The algorithm selects the
    /// candidate that is closest to the center of the given <paramref name="labelBounds" />
    /// rectangle.
    /// </summary>
    /// <param name="edge">
    /// The edge associated with the label.
    /// </param>
    /// <param name="labelBounds">
    /// The bounds of the label for which a position should be determined.
    /// </param>
    public OrientedRectangle kNjG(Edge edge, IOrientedRectangle labelBounds)
    {
      // Label bounds rejected by LayoutGeometry.IsInvalidLabelBox cause an ArgumentException instead of a candidate search.
      if (LayoutGeometry.IsInvalidLabelBox(labelBounds))
        throw new global::System.ArgumentException("Invalid label bounds: " + labelBounds);
      // The candidates are built on the visible path, but only their parameters are used below;
      // their boxes are discarded.
      List<LabelCandidate> highQualityCandidates = this.CreateCandidates((ISize) labelBounds.GetSize(), edge);
      if (highQualityCandidates.Count == 0)
        return this.jNjQ(edge, (ISize) labelBounds.GetSize());
      ArrayList<OrientedRectangle> rectangles = new ArrayList<OrientedRectangle>();
      // Every candidate CreateCandidates adds is a SliderCandidate, so this cast holds for each
      // element. GetRectangle re-derives each box from its segment index, ratio and side against
      // edge.CalculatePathPoints().
      foreach (SliderLabelCandidates.SliderCandidate candidate in highQualityCandidates)
        rectangles.Append(this.GetRectangle(edge, (ISize) labelBounds.GetSize(), candidate.GetParameters()));
      // The recomputed boxes and the center of labelBounds go to LabelRectangleHelpers.gQP, and
      // its result is returned unchanged.
      return W3.LabelRectangleHelpers.gQP(rectangles, labelBounds.GetCenter());
    }

    /// <summary>
    /// Gets a <see cref="T:zaldaNia.Geometry.OrientedRectangle" /> for the label with the given <paramref name="size" /> and which is associated with
    /// the <paramref name="edge" />. The label is placed at the default position at the start of the first edge segment.
    /// </summary>
    /// <param name="edge">
    /// The edge associated with the label.
    /// </param>
    /// <param name="size">
    /// The size of the label for which a position should be determined.
    /// </param>
    public OrientedRectangle jNjQ(Edge edge, ISize size)
    {
      // GetRectangle would also fall back to DefaultParameters for null, so this yields the box at
      // the start of the first segment.
      return this.GetRectangle(edge, size, SliderLabelCandidates.DefaultParameters);
    }

    /// <param name="labelLayout">The geometry of the edge label.</param>
    public override IEnumerable<LabelCandidate> BuildCandidates(EdgeLabel labelLayout)
    {
      // Uses the label's current box size and its owning edge; each call builds a new list through
      // CreateCandidates.
      return this.CreateCandidates((ISize) labelLayout.Layout.GetSize(), labelLayout.Owner);
    }

    /// <summary>
    /// Rebuilds one box from candidate parameters. It places a box at the start and one at the end
    /// of the chosen segment with the same side offset, then sets the anchor to their
    /// ratio-weighted mix. Segment indices refer to edge.CalculatePathPoints(), not the visible
    /// path CreateCandidates uses.
    /// </summary>
    private OrientedRectangle GetRectangle(Edge edge, ISize labelSize, SliderLabelCandidates.CandidateParameters candidateParameters)
    {
      zaldaNia.Layout.Graph.NodeLayout layout1 = edge.Source.Layout;
      zaldaNia.Layout.Graph.NodeLayout layout2 = edge.Target.Layout;
      // Null parameters are treated as DefaultParameters.
      SliderLabelCandidates.CandidateParameters parameters = candidateParameters ?? SliderLabelCandidates.DefaultParameters;
      int segmentIndex = parameters.GetSegmentIndex();
      double ratio = parameters.GetRatio();
      bool oppositeSide = parameters.IsOppositeSide();
      // Box of the label size; its position and angle are set below.
      OrientedRectangle result = new OrientedRectangle(0.0, 0.0, labelSize.Width, labelSize.Height, 0.0, -1.0);
      // Fixed angle used when rotateWithSegment is false; it equals the negation of 2π minus
      // angleOffset, the same angle CreateCandidates gives in that case.
      result.Angle = this.GetAngleOffset() - (global::System.Math.PI * 2.0);
      PointD[] allBends = edge.CalculatePathPoints();
      // Degenerate path: fewer than two points, or exactly two points closer than 0.0001, leaves
      // no usable segment.
      if (allBends.Length < 2 || allBends.Length == 2 && PointD.Distance(allBends[0], allBends[allBends.Length - 1]) < 0.0001)
      {
        if (allBends.Length < 2)
        {
          RectD rectD = result.Bounds;
          // With no points the box is centered half its bounds width and height past the source
          // node layout's X and Y, so its bounds start at that corner.
          result.SetCenter(layout1.X + rectD.Width * 0.5, layout1.Y + rectD.Height * 0.5);
        }
        else
        {
          // Two coincident points: the box is centered on that point.
          PointD pointD = allBends[0];
          result.SetCenter(pointD.X, pointD.Y);
        }
        // Auto flip is applied before each of this method's returns.
        if (this.IsAutoFlip())
          LayoutGeometry.TurnUpright(result);
        return result;
      }
      int num1;
      // Negative indices count back from the path end and positive ones from the start, both
      // clamped into 0 .. length-2. With 5 points, -1 maps to 3 and -2 to 2, while 7 is clamped to
      // 3.
      if (segmentIndex < 0)
        num1 = global::System.Math.Max(0, allBends.Length - 1 + segmentIndex);
      else
        num1 = global::System.Math.Min(allBends.Length - 2, segmentIndex);
      int index1 = num1;
      // A null segment is handled like a path with no points.
      LineSegment targetSegment1 = GraphPathHelpers.GetSegmentAt(allBends, index1);
      if (targetSegment1 == null)
      {
        RectD rectD = result.Bounds;
        result.SetCenter(layout1.X + rectD.Width * 0.5, layout1.Y + rectD.Height * 0.5);
        if (this.IsAutoFlip())
          LayoutGeometry.TurnUpright(result);
        return result;
      }
      PointD firstEndPoint = targetSegment1.FirstEndPoint;
      PointD secondEndPoint = targetSegment1.SecondEndPoint;
      // A zero-length segment is replaced by one 1E-06 long, pointing from the target port toward
      // the source port, or along +X when the ports coincide, so the angle and normal below stay
      // defined.
      if (targetSegment1.Length() == 0.0)
      {
        double num2 = edge.SourcePortLocation.X - edge.TargetPortLocation.X;
        double num3 = edge.SourcePortLocation.Y - edge.TargetPortLocation.Y;
        if (num2 == 0.0 && num3 == 0.0)
        {
          secondEndPoint = new PointD(firstEndPoint.X + 1E-06, firstEndPoint.Y);
        }
        else
        {
          double num4 = global::System.Math.Sqrt(num2 * num2 + num3 * num3);
          secondEndPoint = new PointD(firstEndPoint.X + 1E-06 * num2 / num4, firstEndPoint.Y + 1E-06 * num3 / num4);
        }
        targetSegment1 = new LineSegment(firstEndPoint, secondEndPoint);
      }
      // The segment angle against UnitX, minus angleOffset, is normalised into 0..2π and negated.
      if (this.IsRotatingWithSegment())
        result.Angle = -SliderLabelCandidates.NormalizeAngle(MutableVector2D.AngleBetween(targetSegment1.GetPointVector(), SliderLabelCandidates.UnitX) - this.GetAngleOffset());
      double num5 = 0.0;
      // Center mode keeps the offset at 0; Side mode uses Distance, negated for the opposite side.
      // With Distance 0 the negation is -0.0, which IsBackward still treats as the opposite side.
      if (this.GetSliderMode() != EdgeLabelSliderMode.Center)
        num5 = oppositeSide ? -this.Distance : this.Distance;
      // Start box: on segment 0, with its first point within 5 of the source node, the box is
      // fitted beside the node; otherwise it is offset from the segment's first point.
      OrientedRectangle selectedCandidate1 = new OrientedRectangle((IOrientedRectangle) result);
      if (index1 == 0 && SliderLabelCandidates.IsNearNode(layout1, firstEndPoint, 5.0))
        this.PlaceAtSourceNode(selectedCandidate1, targetSegment1, layout1, num5);
      else
        this.PlaceAtPoint(selectedCandidate1, targetSegment1, firstEndPoint, num5);
      // End box mirrors the start: on the last segment (index at least length-2), with its second
      // point within 5 of the target node, it is fitted beside that node.
      OrientedRectangle selectedCandidate2 = new OrientedRectangle((IOrientedRectangle) result);
      if (index1 >= allBends.Length - 2 && SliderLabelCandidates.IsNearNode(layout2, secondEndPoint, 5.0))
        this.PlaceAtTargetNode(selectedCandidate2, targetSegment1, layout2, num5);
      else
        this.PlaceAtPoint(selectedCandidate2, targetSegment1, secondEndPoint, num5);
      // Linear mix of the two anchors: ratio 0 gives the start box, 1 the end box; ratio 0.25 with
      // anchor X 0 at the start and 40 at the end gives X 10.
      PointD center = new PointD(selectedCandidate1.AnchorX * (1.0 - ratio) + selectedCandidate2.AnchorX * ratio, selectedCandidate1.AnchorY * (1.0 - ratio) + selectedCandidate2.AnchorY * ratio);
      result.Anchor = (IPoint) center;
      if (this.IsAutoFlip())
        LayoutGeometry.TurnUpright(result);
      return result;
    }

    /// <summary>
    /// Adds 2π once when negative, then subtracts 2π while above 2π, so inputs from -2π upward end
    /// in 0..2π. For example, -π/2 becomes 3π/2, and exactly 2π is left unchanged.
    /// </summary>
    private static double NormalizeAngle(double candidateAngle)
    {
      if (candidateAngle < 0.0)
        candidateAngle += global::System.Math.PI * 2.0;
      while (candidateAngle > global::System.Math.PI * 2.0)
        candidateAngle -= global::System.Math.PI * 2.0;
      return candidateAngle;
    }

    /// <summary>
    /// Calculates the <paramref name="space" /> orientedrectangle for the edge label such that the edge label anchor is at
    /// point <paramref name="extreme" />.
    /// </summary>
    private void PlaceAtPoint(OrientedRectangle space, LineSegment labelEdge, PointD extreme, double distance)
    {
      // Center mode ignores the distance and segment direction and centers the box on the point.
      if (this.GetSliderMode() == EdgeLabelSliderMode.Center)
      {
        space.SetCenter(extreme.X, extreme.Y);
      }
      else
      {
        // Side mode starts from the unit normal of the segment and flips it toward the requested
        // side.
        MutableVector2D direction = MutableVector2D.UnitNormal(labelEdge.GetPointVector());
        if (this.IsSideRelativeToEdge())
        {
          // Edge-relative: a negative or -0.0 distance flips the normal.
          if (SliderLabelCandidates.IsBackward(distance))
            direction = new MutableVector2D(-direction.GetX(), -direction.GetY());
        }
        else
        {
          // Absolute: the normal's angle against UnitX decides, with 2π folded to 0. The normal is
          // flipped when a forward distance meets an angle below π or a backward one meets π or
          // more, so the side depends on the normal's direction in the plane rather than on the
          // direction of travel.
          double x = MutableVector2D.AngleBetween(SliderLabelCandidates.UnitX, direction);
          if (x == global::System.Math.PI * 2.0)
            x = 0.0;
          if (x >= global::System.Math.PI && SliderLabelCandidates.IsBackward(distance) || x < global::System.Math.PI && SliderLabelCandidates.IsForward(distance))
            direction = new MutableVector2D(-direction.GetX(), -direction.GetY());
        }
        // Moving |distance| + width + height along the normal puts every corner on the chosen side
        // beyond the gap, because no corner is more than half a diagonal, at most
        // (width+height)/2, from the center.
        direction.Scale(global::System.Math.Abs(distance) + space.Width + space.Height);
        PointD labelanchor = MutableVector2D.MovePoint((IPoint) extreme, direction);
        space.SetCenter(labelanchor.X, labelanchor.Y);
        // The corner nearest the infinite line through the segment is measured, and the box is
        // pulled back by the excess so that corner ends exactly |distance| from the line. Example:
        // a 20 by 10 box aligned with a horizontal segment, distance 5: the center moves 35, the
        // nearest corner is at 30, the pull-back is 25, and the center ends 10 away with the
        // corner at 5.
        PointD[] labelCornersCurrent = RectangleOps.GetCorners(space);
        double val1_1 = double.MaxValue;
        for (int i = 0; i < labelCornersCurrent.Length; ++i)
          val1_1 = global::System.Math.Min(val1_1, SliderLabelCandidates.GetDistanceToLine(labelEdge, labelCornersCurrent[i]));
        MutableVector2D offset = new MutableVector2D(-direction.GetX(), -direction.GetY());
        offset.Normalize();
        offset.Scale(val1_1 - global::System.Math.Abs(distance));
        labelanchor = MutableVector2D.MovePoint((IPoint) labelanchor, offset);
        space.SetCenter(labelanchor.X, labelanchor.Y);
      }
    }

    /// <summary>
    /// Shifts the anchor point of the provided rectangle such that
    /// the bottom left corner of the rectangle lies on first the line and the
    /// node bounds are crossed. The rectangle is then shifted the specified distance.
    /// </summary>
    /// <param name="space">The space.</param>
    /// <param name="labelEdge">The line which is supposed to cross the node.</param>
    /// <param name="targetLayout">The geometry of the node which is supposed to be crossed
    /// by the line segment.</param>
    /// <param name="distance">The distance.</param>
    private void PlaceAtTargetNode(OrientedRectangle space, LineSegment labelEdge, zaldaNia.Layout.Graph.NodeLayout targetLayout, double distance)
    {
      // The endpoints are swapped so PlaceAtNode's first point is the one at the target node.
      this.PlaceAtNode(space, labelEdge.SecondEndPoint, labelEdge.FirstEndPoint, targetLayout, false, distance);
    }

    /// <summary>
    /// Shifts the anchor point of the provided rectangle such that
    /// the bottom left corner of the rectangle lies on first the line and the
    /// node bounds are crossed. The rectangle is then shifted the specified distance.
    /// </summary>
    /// <param name="space">The space.</param>
    /// <param name="labelEdge">The line which is supposed to cross the node.</param>
    /// <param name="sourcelayout">The geometry of the node which is supposed to be crossed
    /// by the line segment.</param>
    /// <param name="distance">The distance.</param>
    private void PlaceAtSourceNode(OrientedRectangle space, LineSegment labelEdge, zaldaNia.Layout.Graph.NodeLayout sourcelayout, double distance)
    {
      // Source end: the segment's first point is already at the source node.
      this.PlaceAtNode(space, labelEdge.FirstEndPoint, labelEdge.SecondEndPoint, sourcelayout, true, distance);
    }

    /// <summary>
    /// Shifts the anchor point of the provided rectangle such that
    /// the anchor point of the rectangle lies on first line and in addiation
    /// the lowest corner of the rectangle lies outside the node bounds.
    /// The rectangle is then shifted the specified distance.
    /// </summary>
    /// <param name="space">The space.</param>
    /// <param name="p1">The first endpoint of the line which is supposed to cross the node.</param>
    /// <param name="p2">The second endpoint of the line which is supposed to cross the node.</param>
    /// <param name="layout">The geometry of the node which is supposed to be crossed
    /// by the line segment.</param>
    /// <param name="useSourceNode">if set to <see langword="true" /> the line segment starts at the line's source node, and goes
    /// to the taret node otherwise.</param>
    /// <param name="distance">The distance.</param>
    private void PlaceAtNode(OrientedRectangle space, PointD p1, PointD p2, zaldaNia.Layout.Graph.NodeLayout layout, bool useSourceNode, double distance)
    {
      RectD targetBounds = new RectD(layout.X, layout.Y, layout.Width, layout.Height);
      LineSegment line = new LineSegment(p1, p2);
      // GetSide maps the segment's angle to one of four sides in 90° sectors; the box is first
      // fitted beside the node on that side.
      Side lastSide = SliderLabelCandidates.GetSide(line);
      IPoint old1 = this.GetAnchorForSide(lastSide, line, space, layout, useSourceNode, distance);
      space.Anchor = old1;
      // dst1 is the gap between the node bounds and the placed box; a gap from 2.5 to 6 is
      // accepted without retry.
      double dst1 = RectangleOps.DistanceToOriented(targetBounds, space);
      RectD rect1 = space.Bounds;
      bool retry;
      // A retry is considered only for diagonal segments (both coordinate differences above
      // 0.0001) with an unaccepted gap, and only when p2 lies outside the node's extent on the
      // side's axis by more than 5 plus half the box size.
      if (global::System.Math.Abs(p1.X - p2.X) > 0.0001 && global::System.Math.Abs(p1.Y - p2.Y) > 0.0001 && (dst1 < 2.5 || dst1 > 6.0))
      {
        if (lastSide == Side.Top || lastSide == Side.Bottom)
          retry = p2.X < targetBounds.X - 5.0 - rect1.Width * 0.5 || p2.X > targetBounds.X + targetBounds.Width + 5.0 + rect1.Width * 0.5;
        else if (lastSide == Side.Left || lastSide == Side.Right)
          retry = p2.Y < targetBounds.Y - 5.0 - rect1.Height * 0.5 || p2.Y > targetBounds.Y + targetBounds.Height + 5.0 + rect1.Height * 0.5;
        else
          retry = false;
      }
      else
        retry = false;
      if (!retry)
        return;
      // The neighbouring side from GetAlternativeSide is tried. The first anchor is restored if
      // the new gap is under 2.5, or if it is larger than a first gap that was already over 2.5.
      Side newSide = SliderLabelCandidates.GetAlternativeSide(line);
      IPoint old2 = this.GetAnchorForSide(newSide, line, space, layout, useSourceNode, distance);
      space.Anchor = old2;
      double num2 = RectangleOps.DistanceToOriented(targetBounds, space);
      if (num2 < 2.5 || num2 > dst1 && dst1 > 2.5)
        space.Anchor = old1;
    }

    /// <summary>
    /// Computes an anchor for a box beside the node on the given side. The box starts 5 plus half
    /// its size outside that node side, clamped toward p2's coordinate. It then moves across the
    /// axis until a reference point touches the segment's line, and in Side mode moves further to
    /// open a perpendicular gap of |distance|. The box is copied first, so space is not modified
    /// here.
    /// </summary>
    private IPoint GetAnchorForSide(Side side, LineSegment line, OrientedRectangle space, zaldaNia.Layout.Graph.NodeLayout sourcelayout, bool forceForward, double distance)
    {
      bool flag1 = this.GetSliderMode() == EdgeLabelSliderMode.Center;
      OrientedRectangle rectangle = new OrientedRectangle((IOrientedRectangle) space);
      PointD firstEndPoint = line.FirstEndPoint;
      PointD secondEndPoint = line.SecondEndPoint;
      // Segment angle against UnitX, used for the Top and Bottom choices when the side is not
      // chosen relative to the edge.
      double num1 = MutableVector2D.AngleBetween(line.GetPointVector(), SliderLabelCandidates.UnitX);
      RectD bounds = rectangle.Bounds;
      if (side == Side.Top)
      {
        // flag2 chooses whether the box starts left of the segment's smaller X (true) or right of
        // its larger X, and it sets the sign of the later shift.
        bool flag2;
        if (this.IsSideRelativeToEdge())
          flag2 = forceForward && SliderLabelCandidates.IsBackward(distance) || !forceForward && SliderLabelCandidates.IsForward(distance);
        else
          flag2 = SliderLabelCandidates.IsForward(distance) && num1 <= 1.5707963267948966 || SliderLabelCandidates.IsBackward(distance) && num1 > 1.5707963267948966;
        // Y starts 5 plus half the box height before the node's Y and is raised to p2's Y when
        // smaller.
        double y = sourcelayout.Y - 5.0 - bounds.Height * 0.5;
        if (y < secondEndPoint.Y)
          y = secondEndPoint.Y;
        double x = flag2 ? global::System.Math.Min(firstEndPoint.X, secondEndPoint.X) - bounds.Width : global::System.Math.Max(firstEndPoint.X, secondEndPoint.X) + bounds.Width;
        rectangle.SetCenter(x, y);
        // Reference point: the box center in Center mode, otherwise the box corner nearest the
        // segment's line. The box moves horizontally until that point lies on the line, found by
        // intersecting the line with a horizontal through the point.
        PointD labelcenter = flag1 ? rectangle.Center : SliderLabelCandidates.GetClosestPoint(RectangleOps.GetCorners(rectangle), line);
        double x1 = SliderLabelCandidates.GetAxisIntersection(line, labelcenter, 1.0, 0.0).Value.X;
        rectangle.MoveBy(x1 - labelcenter.X, 0.0);
        if (!flag1)
        {
          // GetShiftDistance turns |distance| into the horizontal shift that yields that
          // perpendicular gap; here it is negated when flag2 is set.
          double num2 = SliderLabelCandidates.GetShiftDistance(line, new MutableVector2D(1.0, 0.0), global::System.Math.Abs(distance));
          if (flag2)
            num2 = -num2;
          rectangle.MoveBy(num2, 0.0);
        }
      }
      else if (side == Side.Bottom)
      {
        // Mirror of Top from the node's far Y edge: y is lowered to p2's Y when larger, the angle
        // threshold is 3π/2, and the shift is negated when flag2 is not set.
        bool flag2;
        if (this.IsSideRelativeToEdge())
          flag2 = forceForward && SliderLabelCandidates.IsForward(distance) || !forceForward && SliderLabelCandidates.IsBackward(distance);
        else
          flag2 = SliderLabelCandidates.IsForward(distance) && num1 <= 4.71238898038469 || SliderLabelCandidates.IsBackward(distance) && num1 > 4.71238898038469;
        double y = sourcelayout.Y + sourcelayout.Height + 5.0 + bounds.Height * 0.5;
        if (y > secondEndPoint.Y)
          y = secondEndPoint.Y;
        double x = flag2 ? global::System.Math.Min(firstEndPoint.X, secondEndPoint.X) - bounds.Width : global::System.Math.Max(firstEndPoint.X, secondEndPoint.X) + bounds.Width;
        rectangle.SetCenter(x, y);
        PointD labelCenter = flag1 ? rectangle.Center : SliderLabelCandidates.GetClosestPoint(RectangleOps.GetCorners(rectangle), line);
        double x1 = SliderLabelCandidates.GetAxisIntersection(line, labelCenter, 1.0, 0.0).Value.X;
        rectangle.MoveBy(x1 - labelCenter.X, 0.0);
        if (!flag1)
        {
          double num2 = SliderLabelCandidates.GetShiftDistance(line, new MutableVector2D(1.0, 0.0), global::System.Math.Abs(distance));
          if (!flag2)
            num2 = -num2;
          rectangle.MoveBy(num2, 0.0);
        }
      }
      else if (side == Side.Left)
      {
        // Vertical counterpart: x starts 5 plus half the box width before the node's X and is
        // raised to p2's X when smaller. flag2 puts the box past the segment's larger Y or before
        // its smaller Y, and in absolute mode only the distance sign sets it.
        bool flag2;
        if (this.IsSideRelativeToEdge())
          flag2 = forceForward && SliderLabelCandidates.IsBackward(distance) || !forceForward && SliderLabelCandidates.IsForward(distance);
        else
          flag2 = SliderLabelCandidates.IsBackward(distance);
        double x = sourcelayout.X - 5.0 - bounds.Width * 0.5;
        if (x < secondEndPoint.X)
          x = secondEndPoint.X;
        double y = flag2 ? global::System.Math.Max(firstEndPoint.Y, secondEndPoint.Y) + bounds.Height : global::System.Math.Min(firstEndPoint.Y, secondEndPoint.Y) - bounds.Height;
        rectangle.SetCenter(x, y);
        PointD labelcenter = flag1 ? rectangle.Center : SliderLabelCandidates.GetClosestPoint(RectangleOps.GetCorners(rectangle), line);
        double y1 = SliderLabelCandidates.GetAxisIntersection(line, labelcenter, 0.0, 1.0).Value.Y;
        rectangle.MoveBy(0.0, y1 - labelcenter.Y);
        if (!flag1)
        {
          double num2 = SliderLabelCandidates.GetShiftDistance(line, new MutableVector2D(0.0, 1.0), global::System.Math.Abs(distance));
          if (flag2)
            num2 = -num2;
          rectangle.MoveBy(0.0, num2);
        }
      }
      else if (side == Side.Right)
      {
        // As for Left, from the node's far X edge, with x lowered to p2's X when larger and the
        // shift negated when flag2 is not set.
        bool flag2;
        if (this.IsSideRelativeToEdge())
          flag2 = forceForward && SliderLabelCandidates.IsForward(distance) || !forceForward && SliderLabelCandidates.IsBackward(distance);
        else
          flag2 = SliderLabelCandidates.IsBackward(distance);
        double x = sourcelayout.X + sourcelayout.Width + 5.0 + bounds.Width * 0.5;
        if (x > secondEndPoint.X)
          x = secondEndPoint.X;
        double y = flag2 ? global::System.Math.Max(firstEndPoint.Y, secondEndPoint.Y) + bounds.Height : global::System.Math.Min(firstEndPoint.Y, secondEndPoint.Y) - bounds.Height;
        rectangle.SetCenter(x, y);
        PointD labelCenter = flag1 ? rectangle.Center : SliderLabelCandidates.GetClosestPoint(RectangleOps.GetCorners(rectangle), line);
        double y1 = SliderLabelCandidates.GetAxisIntersection(line, labelCenter, 0.0, 1.0).Value.Y;
        rectangle.MoveBy(0.0, y1 - labelCenter.Y);
        if (!flag1)
        {
          double num2 = SliderLabelCandidates.GetShiftDistance(line, new MutableVector2D(0.0, 1.0), global::System.Math.Abs(distance));
          if (!flag2)
            num2 = -num2;
          rectangle.MoveBy(0.0, num2);
        }
      }
      // If the box ended nearer p2 than p1, the node fit is dropped and PlaceAtPoint puts the box
      // at the segment midpoint. For target-end calls the segment is reversed back to its original
      // direction, so the normal's side matches placements made on the unswapped segment.
      if (PointD.Distance(rectangle.Center, firstEndPoint) > PointD.Distance(rectangle.Center, secondEndPoint))
      {
        PointD midPoint = new PointD((firstEndPoint.X + secondEndPoint.X) / 2.0, (firstEndPoint.Y + secondEndPoint.Y) / 2.0);
        if (forceForward)
          this.PlaceAtPoint(rectangle, line, midPoint, distance);
        else
          this.PlaceAtPoint(rectangle, new LineSegment(line.SecondEndPoint, line.FirstEndPoint), midPoint, distance);
      }
      // Only the anchor is returned; PlaceAtNode assigns it to space, which keeps its own size and
      // angle.
      return rectangle.Anchor;
    }

    /// <summary>
    /// Returns whether the specified value indicates shifting the label in the sense of forwards edge direction. 
    /// </summary>
    private static bool IsForward(double distance)
    {
      // Positive values and +0.0 count as forward; +0.0 is told apart from -0.0 because 1 / +0.0
      // is positive infinity. Center mode's 0.0 therefore reads as forward.
      bool flag = distance == 0.0 && double.IsPositiveInfinity(1.0 / distance);
      return distance > 0.0 || flag;
    }

    /// <summary>
    /// Returns whether the specified value indicates shifting the label in the sense opposite to edge direction. 
    /// </summary>
    private static bool IsBackward(double distance)
    {
      // Negative values and -0.0 count as backward, so negating a zero Distance still switches
      // side; NaN is neither forward nor backward.
      bool flag = distance == 0.0 && double.IsNegativeInfinity(1.0 / distance);
      return distance < 0.0 || flag;
    }

    /// <summary>
    /// Converts a perpendicular gap into a shift along the given axis. Angles above π/2 are
    /// replaced by π minus the angle, and the gap is divided by the sine. A segment at 30° to the
    /// axis with distance 5 gives a shift of 10, and a segment exactly perpendicular to the axis
    /// returns the distance unchanged.
    /// </summary>
    private static double GetShiftDistance(LineSegment labelEdge, MutableVector2D unitTargetVector, double distance)
    {
      double num = MutableVector2D.AngleBetween(labelEdge.GetPointVector(), unitTargetVector);
      if (num == 1.5707963267948966)
        return distance;
      if (num > 1.5707963267948966)
        num = global::System.Math.PI - num;
      return distance / global::System.Math.Sin(num);
    }

    /// <summary>
    /// Returns the point in <paramref name="allPoints" /> with the least distance to the given segment.
    /// </summary>
    private static PointD GetClosestPoint(PointD[] allPoints, LineSegment labelEdge)
    {
      return allPoints[SliderLabelCandidates.GetClosestPointIndex(allPoints, labelEdge)];
    }

    /// <summary>
    /// Returns the index in <paramref name="allPoints" /> of the point with the least distance to the given
    /// segment.
    /// </summary>
    private static int GetClosestPointIndex(PointD[] allPoints, LineSegment labelEdge)
    {
      // Returns -1 for an empty array; on ties the earliest index wins, since only a strictly
      // smaller distance replaces the current one.
      double minDist = double.MaxValue;
      int index = -1;
      for (int i = 0; i < allPoints.Length; ++i)
      {
        double dist = SliderLabelCandidates.GetDistanceToLine(labelEdge, allPoints[i]);
        if (dist < minDist)
        {
          index = i;
          minDist = dist;
        }
      }
      return index;
    }

    /// <summary>Returns the minimum distance from a to the labelEdge.</summary>
    private static double GetDistanceToLine(LineSegment labelEdge, PointD pa)
    {
      // Distance to the infinite line through the segment, not to the segment itself: the squared
      // offset length minus the squared projection length, clamped at 0 against rounding. Point
      // (3,4) against (0,0)-(10,0): projection squared 900/100 = 9, 25 - 9 = 16, result 4.
      PointD firstEndPoint = labelEdge.FirstEndPoint;
      PointD secondEndPoint = labelEdge.SecondEndPoint;
      double X1 = secondEndPoint.X - firstEndPoint.X;
      double num1 = secondEndPoint.Y - firstEndPoint.Y;
      double X2 = pa.X - firstEndPoint.X;
      double num2 = pa.Y - firstEndPoint.Y;
      double num3 = X2 * X1 + num2 * num1;
      double num4 = num3 * num3 / (X1 * X1 + num1 * num1);
      double d = X2 * X2 + num2 * num2 - num4;
      if (d < 0.0)
        d = 0.0;
      return global::System.Math.Sqrt(d);
    }

    /// <summary>
    /// Intersects the line through a parallel to line1 with the line through b perpendicular to
    /// line1. The distance from b to the result is the offset between a and b measured across
    /// line1.
    /// </summary>
    private static PointD? GetPerpendicularIntersection(
      PointD a,
      LineSegment line1,
      PointD b)
    {
      PointD firstEndPoint = line1.FirstEndPoint;
      PointD pointD = line1.SecondEndPoint - firstEndPoint;
      double x = -pointD.Y;
      double y = pointD.X;
      return GeometryUtilities.GetLineLineIntersection(a, a + pointD, b, b + new PointD(x, y));
    }

    /// <summary>
    /// Intersects the line through the first point parallel to line1 with the line through the
    /// second point parallel to line2; the caller falls back when there is no intersection.
    /// </summary>
    private static PointD? GetParallelIntersection(
      IPoint nodeCenter,
      LineSegment line1,
      IPoint nodeCenter2,
      LineSegment line2)
    {
      PointD pointD1 = nodeCenter.ToPointD();
      PointD pointD2 = nodeCenter2.ToPointD();
      PointD secondEndPoint1 = line1.SecondEndPoint;
      PointD firstEndPoint1 = line1.FirstEndPoint;
      PointD pointD3 = secondEndPoint1 - firstEndPoint1;
      PointD secondEndPoint2 = line2.SecondEndPoint;
      PointD firstEndPoint2 = line2.FirstEndPoint;
      PointD pointD4 = secondEndPoint2 - firstEndPoint2;
      return GeometryUtilities.GetLineLineIntersection(pointD1, pointD1 + pointD3, pointD2, pointD2 + pointD4);
    }

    /// <summary>
    /// Calculates the intersection of the specified line with the line through <paramref name="rectcenter" />
    /// in the direction given by <paramref name="targetX" /> and <paramref name="targetY" />.
    /// </summary>
    /// <returns>The coordinates of the intersection.</returns>
    private static PointD? GetAxisIntersection(LineSegment line, PointD rectcenter, double targetX, double targetY)
    {
      // Callers pass (1,0) or (0,1) as the direction, so the point is moved horizontally or
      // vertically onto the segment's line.
      PointD endPoint = line.SecondEndPoint;
      PointD firstEndPoint = line.FirstEndPoint;
      return GeometryUtilities.GetLineLineIntersection(endPoint, firstEndPoint, rectcenter, rectcenter + new PointD(targetX, targetY));
    }

    private static bool IsNearNode(zaldaNia.Layout.Graph.NodeLayout nodeLayout, PointD point, double tolerance)
    {
      // Strict test: the point lies inside the node bounds grown by tolerance on every side;
      // points exactly on the grown border do not count.
      return nodeLayout.X - tolerance < point.X && nodeLayout.X + nodeLayout.Width + tolerance > point.X && nodeLayout.Y - tolerance < point.Y && nodeLayout.Y + nodeLayout.Height + tolerance > point.Y;
    }

    private static Side GetSide(LineSegment line)
    {
      // Sectors of the segment angle against UnitX: [π/4, 3π/4) Top, [3π/4, 5π/4) Left, [5π/4,
      // 7π/4) Bottom, everything else Right.
      double num = MutableVector2D.AngleBetween(line.GetPointVector(), SliderLabelCandidates.UnitX);
      if (num >= 0.7853981633974483 && num < 2.356194490192345)
        return Side.Top;
      return num >= 2.356194490192345 && num < 3.9269908169872414 ? Side.Left : (num >= 3.9269908169872414 && num < 5.497787143782138 ? Side.Bottom : Side.Right);
    }

    private static Side GetAlternativeSide(LineSegment labelEdge)
    {
      // Returns the side next to GetSide's result, chosen by the half of the sector the angle lies
      // in. The Top sector gives Right up to π/2 and Left beyond; Left gives Top up to π, else
      // Bottom; Bottom gives Left up to 3π/2, else Right. The Right sector gives Top for angles
      // such as 0.3 and Bottom for angles such as 6.0.
      double num = MutableVector2D.AngleBetween(labelEdge.GetPointVector(), SliderLabelCandidates.UnitX);
      if (num >= 0.7853981633974483 && num < 2.356194490192345)
        return num <= 1.5707963267948966 ? Side.Right : Side.Left;
      if (num >= 2.356194490192345 && num < 3.9269908169872414)
        return num <= 3.141592653589793 ? Side.Top : Side.Bottom;
      if (num >= 3.9269908169872414 && num < 5.497787143782138)
        return num <= 4.71238898038469 ? Side.Left : Side.Right;
      return num <= 3.141592653589793 ? Side.Top : Side.Bottom;
    }

    /// <summary>
    /// Builds the full candidate list for one label size on the visible path. Each segment gets a
    /// start box (ratio 0), an end box (ratio 1) and intermediate boxes; in Side mode a second set
    /// on the opposite side follows. A degenerate path yields exactly one candidate.
    /// </summary>
    private List<LabelCandidate> CreateCandidates(ISize optimalSize, Edge edge)
    {
      List<LabelCandidate> highQualityCandidates = new List<LabelCandidate>();
      zaldaNia.Layout.Graph.NodeLayout layout1 = edge.Source.Layout;
      zaldaNia.Layout.Graph.NodeLayout layout2 = edge.Target.Layout;
      // Candidates are made from this augmented point list, so segment indices refer to it rather
      // than to edge.CalculatePathPoints(), which GetRectangle uses.
      PointD[] fromPointsAugmented = LayoutGeometry.GetVisiblePath(edge.auxData.CreateSnapshot(), layout1, layout2, 0.0);
      // Fewer than two points, or two points within 0.0001, give a single box with
      // DefaultParameters. With no points it is centered at the source layout's X plus half the
      // width and Y minus half the height; otherwise it is centered on the first point.
      if (fromPointsAugmented.Length < 2 || fromPointsAugmented.Length == 2 && PointD.Distance(fromPointsAugmented[0], fromPointsAugmented[1]) < 0.0001)
      {
        OrientedRectangle space = new OrientedRectangle(0.0, 0.0, optimalSize.Width, optimalSize.Height, 0.0, -1.0);
        if (fromPointsAugmented.Length < 2)
          space.SetCenter(layout1.X + space.Width * 0.5, layout1.Y - space.Height * 0.5);
        else
          space.SetCenter(fromPointsAugmented[0].X, fromPointsAugmented[0].Y);
        highQualityCandidates.Add((LabelCandidate) new SliderLabelCandidates.SliderCandidate(space, SliderLabelCandidates.DefaultParameters, this.GetCandidateWeight()));
        return highQualityCandidates;
      }
      for (int i = 0; i < fromPointsAugmented.Length - 1; ++i)
      {
        PointD firstEndPoint = fromPointsAugmented[i];
        PointD secondEndPoint = fromPointsAugmented[i + 1];
        // Coincident consecutive points get a second point 0.0001 away, pointing from the target
        // port toward the source port, or along +X when the ports coincide.
        if (firstEndPoint.Equals(secondEndPoint))
        {
          PointD sourcePortLocation = edge.SourcePortLocation;
          double x1 = sourcePortLocation.X;
          PointD targetPortLocation = edge.TargetPortLocation;
          double num1 = x1 - targetPortLocation.X;
          sourcePortLocation = edge.SourcePortLocation;
          double y1 = sourcePortLocation.Y;
          targetPortLocation = edge.TargetPortLocation;
          double num2 = y1 - targetPortLocation.Y;
          if (num1 == 0.0 && num2 == 0.0)
          {
            secondEndPoint = new PointD(firstEndPoint.X + 1.0 / 10000.0, firstEndPoint.Y);
          }
          else
          {
            double num3 = global::System.Math.Sqrt(num1 * num1 + num2 * num2);
            secondEndPoint = new PointD(firstEndPoint.X + 0.0001 * num1 / num3, firstEndPoint.Y + 0.0001 * num2 / num3);
          }
        }
        LineSegment targetSegment = new LineSegment(firstEndPoint, secondEndPoint);
        // Without rotation the angle is 2π minus angleOffset; with rotation it is the segment's
        // normalised angle minus angleOffset. Boxes receive its negation.
        double num4 = global::System.Math.PI * 2.0 - this.GetAngleOffset();
        if (this.IsRotatingWithSegment())
          num4 = SliderLabelCandidates.NormalizeAngle(MutableVector2D.AngleBetween(targetSegment.GetPointVector(), SliderLabelCandidates.UnitX) - this.GetAngleOffset());
        // Segments in the first half keep index i; later ones become negative counts from the end
        // (i + 1 - length). With 5 points, (5-2)/2 = 1, so segments 0..3 become 0, 1, -2, -1, and
        // GetRectangle maps negatives back from the end of its own path.
        int num5 = i > (fromPointsAugmented.Length - 2) / 2 ? i + 1 - fromPointsAugmented.Length : i;
        // Center mode passes 0.0, which IsForward treats as forward.
        double num6 = this.GetSliderMode() != EdgeLabelSliderMode.Center ? this.Distance : 0.0;
        OrientedRectangle rectangle11 = new OrientedRectangle(0.0, 0.0, optimalSize.Width, optimalSize.Height, 0.0, -1.0);
        rectangle11.Angle = -num4;
        // Same near-node rule as in GetRectangle: the first segment, with its first point within 5
        // of the source node.
        if (i == 0 && SliderLabelCandidates.IsNearNode(layout1, firstEndPoint, 5.0))
          this.PlaceAtSourceNode(rectangle11, targetSegment, layout1, num6);
        else
          this.PlaceAtPoint(rectangle11, targetSegment, firstEndPoint, num6);
        // Ratio 0 on the same side, so GetRectangle can rebuild a box at the start of this
        // segment.
        SliderLabelCandidates.CandidateParameters parameters1 = new SliderLabelCandidates.CandidateParameters(num5, 0.0, false);
        highQualityCandidates.Add((LabelCandidate) new SliderLabelCandidates.SliderCandidate(rectangle11, parameters1, this.GetCandidateWeight()));
        OrientedRectangle rectangle12 = new OrientedRectangle(0.0, 0.0, optimalSize.Width, optimalSize.Height, 0.0, -1.0);
        rectangle12.Angle = -num4;
        if (i == fromPointsAugmented.Length - 2 && SliderLabelCandidates.IsNearNode(layout2, secondEndPoint, 5.0))
          this.PlaceAtTargetNode(rectangle12, targetSegment, layout2, num6);
        else
          this.PlaceAtPoint(rectangle12, targetSegment, secondEndPoint, num6);
        // Ratio 1: the end of this segment.
        SliderLabelCandidates.CandidateParameters parameters2 = new SliderLabelCandidates.CandidateParameters(num5, 1.0, false);
        highQualityCandidates.Add((LabelCandidate) new SliderLabelCandidates.SliderCandidate(rectangle12, parameters2, this.GetCandidateWeight()));
        // Fills the run between this side's start and end boxes.
        this.AddIntermediateCandidates(highQualityCandidates, optimalSize, rectangle11, rectangle12, targetSegment, num5, false);
        // Only Side mode adds the mirrored set, built with -Distance and oppositeSide set to true.
        if (this.GetSliderMode() == EdgeLabelSliderMode.Side)
        {
          OrientedRectangle rectangle21 = new OrientedRectangle(0.0, 0.0, optimalSize.Width, optimalSize.Height, 0.0, -1.0);
          rectangle21.Angle = -num4;
          if (i == 0 && SliderLabelCandidates.IsNearNode(layout1, firstEndPoint, 5.0))
            this.PlaceAtSourceNode(rectangle21, targetSegment, layout1, -this.Distance);
          else
            this.PlaceAtPoint(rectangle21, targetSegment, firstEndPoint, -this.Distance);
          SliderLabelCandidates.CandidateParameters parameters3 = new SliderLabelCandidates.CandidateParameters(num5, 0.0, true);
          highQualityCandidates.Add((LabelCandidate) new SliderLabelCandidates.SliderCandidate(rectangle21, parameters3, this.GetCandidateWeight()));
          OrientedRectangle rectangle22 = new OrientedRectangle(0.0, 0.0, optimalSize.Width, optimalSize.Height, 0.0, -1.0);
          rectangle22.Angle = -num4;
          if (i == fromPointsAugmented.Length - 2 && SliderLabelCandidates.IsNearNode(layout2, secondEndPoint, 5.0))
            this.PlaceAtTargetNode(rectangle22, targetSegment, layout2, -this.Distance);
          else
            this.PlaceAtPoint(rectangle22, targetSegment, secondEndPoint, -this.Distance);
          SliderLabelCandidates.CandidateParameters parameters4 = new SliderLabelCandidates.CandidateParameters(num5, 1.0, true);
          highQualityCandidates.Add((LabelCandidate) new SliderLabelCandidates.SliderCandidate(rectangle22, parameters4, this.GetCandidateWeight()));
          this.AddIntermediateCandidates(highQualityCandidates, optimalSize, rectangle21, rectangle22, targetSegment, num5, true);
        }
      }
      return highQualityCandidates;
    }

    /// <summary>
    /// Spreads extra boxes between the start and end boxes of one segment side. It measures the
    /// corner offset between the two boxes along both box edges at the corner nearest the segment.
    /// It picks the direction that fits more box lengths, rounds the count up to odd, and steps the
    /// anchor along the segment so neighbouring boxes are spaced equally.
    /// </summary>
    private void AddIntermediateCandidates(
      List<LabelCandidate> candidatesOut,
      ISize optimalSize,
      OrientedRectangle currentSpacePosSource,
      OrientedRectangle currentSpacePosTarget,
      LineSegment labelEdge,
      int currentSegmentIndex,
      bool oppositeSide)
    {
      // A zero-width or zero-height box adds nothing; both edge lengths are divisors below.
      if (optimalSize.Height == 0.0 || optimalSize.Width == 0.0)
        return;
      PointD[] pointDArray1 = RectangleOps.GetCorners(currentSpacePosSource);
      // The corner nearest the segment line and the two box edges that meet there, wrapping around
      // the four corners (index 0's previous corner is 3, index 3's next is 0).
      int num1 = SliderLabelCandidates.GetClosestPointIndex(pointDArray1, labelEdge);
      PointD secondEndPoint = num1 > 0 ? pointDArray1[num1 - 1] : pointDArray1[3];
      LineSegment line1 = new LineSegment(pointDArray1[num1], secondEndPoint);
      PointD endPoint1 = num1 < 3 ? pointDArray1[num1 + 1] : pointDArray1[0];
      LineSegment line2 = new LineSegment(pointDArray1[num1], endPoint1);
      PointD[] pointDArray2 = RectangleOps.GetCorners(currentSpacePosTarget);
      // num2 is the offset from the source corner to the matching target corner measured across
      // line1, along line2's direction. num3 is how many line2 lengths fit in it, minus one,
      // rounded down.
      System.Nullable<PointD> pointD1 = SliderLabelCandidates.GetPerpendicularIntersection(pointDArray2[num1], line1, pointDArray1[num1]);
      PointD pointD2 = pointD1.Value;
      double num2 = PointD.Distance(pointDArray1[num1], pointD2);
      int num3 = (int) global::System.Math.Floor((num2 - line2.Length()) / line2.Length());
      // The same with the edges exchanged: num4 is measured along line1's direction and num5
      // counts line1 lengths.
      pointD1 = SliderLabelCandidates.GetPerpendicularIntersection(pointDArray2[num1], line2, pointDArray1[num1]);
      PointD pointD3 = pointD1.Value;
      double num4 = PointD.Distance(pointDArray1[num1], pointD3);
      int num5 = (int) global::System.Math.Floor((num4 - line1.Length()) / line1.Length());
      // The direction with the larger count wins, with ties going to line1's test. line4 is the
      // edge lying along the winning direction and line3 is the other edge.
      bool useFirstLine = num3 >= num5;
      double num7 = useFirstLine ? num2 : num4;
      LineSegment line3 = useFirstLine ? line1 : line2;
      LineSegment line4 = useFirstLine ? line2 : line1;
      int num8 = useFirstLine ? num3 : num5;
      // An even positive count becomes odd, so with equal spacing one box falls on the middle of
      // the run.
      if (num8 > 0 && num8 % 2 == 0)
        ++num8;
      // Gap between neighbouring boxes: the total offset minus (count+1) box lengths, shared over
      // count+1 gaps; it can be negative, making the boxes overlap. Example: box length 20, offset
      // 100: count floor(80/20) = 4 becomes 5, gap (100 - 120)/6 ≈ -3.33, so each step covers
      // about 16.67.
      double distance = (num7 - (num8 + 1) * line4.Length()) / (num8 + 1);
      MutableVector2D step = labelEdge.GetPointVector();
      step.Normalize();
      MutableVector2D offset = line4.GetPointVector();
      offset.Normalize();
      offset.Scale(distance + line4.Length());
      // A point one step (box length plus gap) along line4 from the source anchor is carried along
      // line3's direction onto the line through the anchor parallel to the segment. Its distance
      // from the anchor is the step length along the segment; if the lines are parallel, the
      // uncarried point is used.
      PointD pointD4 = MutableVector2D.MovePoint(currentSpacePosSource.Anchor, offset);
      System.Nullable<PointD> pointD5 = SliderLabelCandidates.GetParallelIntersection((IPoint) pointD4, line3, currentSpacePosSource.Anchor, labelEdge);
      if (!pointD5.HasValue)
        pointD5 = new System.Nullable<PointD>(pointD4);
      step.Scale(PointD.Distance(currentSpacePosSource.Anchor, pointD5.Value));
      IPoint anchor = currentSpacePosSource.Anchor;
      // Distance between the two end anchors, used to turn each step position into a ratio for the
      // parameters.
      double num9 = PointD.Distance(currentSpacePosSource.Anchor, currentSpacePosTarget.Anchor);
      // count boxes at 1, 2, ... steps from the source anchor. In the example above, with end
      // anchors 100 apart along the segment, the ratios run from 1/6 to 5/6, and the third is 0.5.
      if (num8 > 0)
      {
        for (int index = 0; index < num8; ++index)
        {
          OrientedRectangle candidate = new OrientedRectangle((IOrientedRectangle) currentSpacePosSource);
          PointD pointD6 = MutableVector2D.MovePoint(anchor, step);
          double num10 = PointD.Distance(currentSpacePosSource.Anchor, (IPoint) pointD6);
          candidate.Anchor = (IPoint) pointD6;
          SliderLabelCandidates.CandidateParameters parameters = new SliderLabelCandidates.CandidateParameters(currentSegmentIndex, num10 / num9, oppositeSide);
          candidatesOut.Add((LabelCandidate) new SliderLabelCandidates.SliderCandidate(candidate, parameters, this.GetCandidateWeight()));
          anchor = (IPoint) pointD6;
        }
      }
      else
      {
        // With no positive count, a single box is centered midway between the two end boxes, with
        // ratio 0.5.
        OrientedRectangle candidate = new OrientedRectangle((IOrientedRectangle) currentSpacePosSource);
        PointD midPoint = PointD.MidPoint(currentSpacePosTarget.Center, currentSpacePosSource.Center);
        candidate.Center = midPoint;
        SliderLabelCandidates.CandidateParameters parameters = new SliderLabelCandidates.CandidateParameters(currentSegmentIndex, 0.5, oppositeSide);
        candidatesOut.Add((LabelCandidate) new SliderLabelCandidates.SliderCandidate(candidate, parameters, this.GetCandidateWeight()));
      }
    }

    /// <summary>
    /// Immutable position description that GetRectangle replays: segment index (negative values
    /// count from the path end), ratio from the segment's start box (0) to its end box (1), and
    /// whether the box lies on the side reached with negated Distance.
    /// </summary>
    internal sealed class CandidateParameters
    {
      private readonly int segmentIndex;
      private readonly double distanceRatio;
      private readonly bool oppositeSide;

      public CandidateParameters(int segmentIndex, double distanceRatio, bool oppositeSide)
      {
        this.segmentIndex = segmentIndex;
        this.distanceRatio = distanceRatio;
        this.oppositeSide = oppositeSide;
      }

      public int GetSegmentIndex()
      {
        return this.segmentIndex;
      }

      public double GetRatio()
      {
        return this.distanceRatio;
      }

      public bool IsOppositeSide()
      {
        return this.oppositeSide;
      }
    }

    /// <summary>
    /// Label candidate that keeps the CandidateParameters it was built from; kNjG reads them back
    /// to recompute its box.
    /// </summary>
    internal sealed class SliderCandidate : LabelCandidate
    {
      private readonly SliderLabelCandidates.CandidateParameters parameters;

      internal SliderLabelCandidates.CandidateParameters GetParameters()
      {
        return this.parameters;
      }

      public SliderCandidate(OrientedRectangle space, SliderLabelCandidates.CandidateParameters candidateParameters, double candidateWeightValue)
        : base((IOrientedRectangle) space, candidateWeightValue)
      {
        this.parameters = candidateParameters;
      }
    }
  }
}
