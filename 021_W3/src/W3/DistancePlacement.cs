using System;
using System.Runtime.CompilerServices;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using static zaldaNia.Geometry.GeometryUtilities;

namespace W3
{
    /// <summary>
    ///   Defines the placement of a label relative to a segment of an edge.
    /// </summary>
    /// <remarks>
    ///   The placement consists of the reference segment, the distance to the segment, the position along the segment
    ///   and an optional rotation that is interpreted relative to the segment.
    /// </remarks>
    internal class DistancePlacement
    {
        /// <summary>
        ///   Gets the distance between the label and the reference segment.
        /// </summary>
        internal double Distance => distance;

        /// <summary>
        ///   Distance between the label and the reference segment.
        /// </summary>
        private readonly double distance;

        /// <summary>
        ///   Relative reference point within the label.
        /// </summary>
        private readonly PointD position;
        /// <summary>
        ///   Normally <c>false</c>, <c>true</c> if <see cref="angle" /> and <see cref="ratio" /> are relative to the segment.
        /// </summary>
        private readonly bool isRotationSet;
        /// <summary>
        ///   First component of the label's rotation.
        /// </summary>
        private readonly double angle;
        /// <summary>
        ///   Second component of the label's rotation.
        /// </summary>
        private readonly double ratio;

        /// <summary>
        ///   Index of the reference segment; negative values count from the end of the path.
        /// </summary>
        private readonly int segment;

        /// <summary>
        ///   Position of the label along the reference segment.
        /// </summary>
        private double distanceToCenter;

        /// <summary>
        ///   The relative reference point within the label that is used by default.
        /// </summary>
        internal static readonly PointD PositionDefault = new PointD(0.5, 0.5);

        /// <summary>
        ///   Gets the relative reference point within the label.
        /// </summary>
        internal PointD Position => position;

        /// <summary>
        ///   Gets whether the rotation is relative to the reference segment.
        /// </summary>
        internal bool IsRotationSet => isRotationSet;

        /// <summary>
        ///   Gets the first component of the rotation.
        /// </summary>
        internal double Angle => angle;

        /// <summary>
        ///   Gets the second component of the rotation.
        /// </summary>
        internal double Ratio => ratio;

        /// <summary>
        ///   Gets the index of the reference segment.
        /// </summary>
        public int Segment => segment;

        /// <summary>
        ///   Gets the position of the label along the reference segment.
        /// </summary>
        public double DistanceToCenter
        {
            get => distanceToCenter;
            protected internal set => distanceToCenter = value;
        }

        #region Static methods

        #region Distance Placement Method

        /// <summary>
        ///   Creates a new instance initialized with the given parameters.
        /// </summary>
        /// <param name="segmentIndex"><see cref="Segment">The segment</see></param>
        /// <param name="distance"><see cref="Distance">The Distance</see></param>
        /// <param name="distanceToCenter"><see cref="DistanceToCenter">Relative center distance</see></param>
        /// <param name="position"><see cref="Position">Relative position</see></param>
        /// <param name="angle"><see cref="Angle">Relative angle</see></param>
        /// <param name="ratio"><see cref="Ratio">Ratio</see></param>
        /// <param name="rotationSet"><see cref="IsRotationSet">true if angle and ratio are relative to the segment</see></param>
        internal DistancePlacement(int segmentIndex, double distance, double distanceToCenter, PointD? position = null,
            double angle = 0, double ratio = -1, bool rotationSet = false)
        {
            // The position is stored through the DistanceToCenter setter. A subclass can replace
            // that setter, so this assignment and the field do not always match.
            this.distance = distance;
            this.position = position ?? PositionDefault;
            this.angle = angle;
            this.ratio = ratio;
            this.isRotationSet = rotationSet;
            DistanceToCenter = distanceToCenter;
            this.segment = segmentIndex;
        }

        /// <summary>
        ///   Creates a new instance for the given edge that will be rotated along the edge.
        /// </summary>
        public static DistancePlacement Create(Edge edge, int segment, double distance,
            double distanceToCenter, PointD? position = null, double angle = 0, double ratio = -1,
            bool rotationSet = false)
        {
            // When rotationSet is true, angle and ratio are read relative to the reference
            // segment. They are turned into an absolute rotation here using the segment's current
            // direction.
            if (rotationSet)
            {
                // GetSegment always assigns both points with a value, so reading .Value below does
                // not throw.
                GetSegment(segment < 0 ? Math.Max(0, edge.PathPoints.Count + segment - 1) : segment, edge, out var source, out var target);
                MutableVector2D rotation = GetSegmentRotation(source.Value.X, source.Value.Y, target.Value.X, target.Value.Y, angle, ratio);
                return new DistancePlacement(segment, distance, distanceToCenter, position, rotation.GetX(), rotation.GetY(), true);
            }

            // Without rotationSet, angle and ratio are stored unchanged and later used as an
            // absolute rotation.
            return new DistancePlacement(segment, distance, distanceToCenter, position, angle, ratio);
        }

        /// <summary>
        ///   Creates a new instance for the given edge where the label is rotated based on the orientation of the edge at the edge
        ///   label's layout.
        /// </summary>
        internal static DistancePlacement FromEdgeLabelLayout(Edge edge, IOrientedRectangle edgeLabelLayout)
        {
            return FromEdge(edge, PositionDefault, edgeLabelLayout);
        }

        /// <summary>
        ///   Gets the rotation for the label (angle and ratio) when it is rotated along the given segment.
        /// </summary>
        internal MutableVector2D GetRotation(PointD? sourcePoint, PointD? targetPoint)
        {
            // A rotation that is not relative to the segment does not depend on the segment
            // points.
            if (!isRotationSet)
            {
                return new MutableVector2D(angle, ratio);
            }

            // If a point is missing, or the points are closer than 0.001, the segment has no
            // usable direction. The stored values are returned unchanged.
            if (!sourcePoint.HasValue || !targetPoint.HasValue || PointD.Distance(sourcePoint.Value, targetPoint.Value) < 0.001)
            {
                return new MutableVector2D(angle, ratio);
            }

            // AngleOf returns a value in [0, 2π), so this lies in (0, 2π]. For example, a segment
            // pointing along +x gives AngleOf(0, 1) = 0, so the result is 2π.
            double cwAngleOfSegmentUp = Math.PI * 2 - AngleOf(targetPoint.Value.Y - sourcePoint.Value.Y, targetPoint.Value.X - sourcePoint.Value.X);
            // The stored rotation vector is negated before its angle is taken. The negated sine
            // and cosine returned below make up for this negation.
            double ccwAngleOfUserAngle = AngleOf(-angle, -ratio);

            double totalAngle = cwAngleOfSegmentUp + ccwAngleOfUserAngle;
            return new MutableVector2D(SinOfAngle(totalAngle), CosOfAngle(totalAngle));
        }

        /// <summary>
        ///   Returns the angle between the x axis and the line through the origin that's specified by x and y.
        /// </summary>
        /// <param name="y">The y to use.</param>
        /// <param name="x">The x to use.</param>
        /// <returns>Returns a double between 0 and (2*&#x3C0;) .</returns>
        private static double AngleOf(double y, double x)
        {
            // Math.Atan2 returns a value in (-π, π]. Negative results are shifted by 2π so the
            // range becomes [0, 2π). For example, Atan2(-1, 0) = -π/2 becomes 3π/2.
            double angle = Math.Atan2(y, x);
            if (angle >= 0)
            {
                return angle;
            }

            return angle + Math.PI * 2;
        }

        /// <summary>
        ///   Gets the rotation for the label including angle and ratio when it is positioned along a segment
        /// </summary>
        private static MutableVector2D GetSegmentRotation(double sourceX, double sourceY, double targetX, double targetY, double angle, double ratio)
        {
            // A segment shorter than 0.001 on both axes has no direction, so the given values are
            // returned unchanged.
            if (Math.Abs(sourceX - targetX) < 0.001 && Math.Abs(sourceY - targetY) < 0.001)
            {
                return new MutableVector2D(angle, ratio);
            }

            double cwAngleOfSegmentUp = Math.PI * 2 - AngleOf(targetY - sourceY, targetX - sourceX);
            double ccwAngleOfUserAngle = AngleOf(-angle, -ratio);

            double totalAngle = ccwAngleOfUserAngle - cwAngleOfSegmentUp;
            return new MutableVector2D(SinOfAngle(totalAngle), CosOfAngle(totalAngle));
        }

        /// <summary>
        ///   Gets the negated sine of the given angle.
        /// </summary>
        private static double SinOfAngle(double angle)
        {
            double sin = Math.Sin(angle);

            // When the sine is exactly zero, positive zero is returned instead of -0.0.
            return sin != 0 ? -sin : 0;
        }

        /// <summary>
        ///   Gets the negated cosine of the given angle
        /// </summary>
        private static double CosOfAngle(double angle)
        {
            double cos = Math.Cos(angle);

            // When the cosine is exactly zero, positive zero is returned instead of -0.0.
            return cos != 0 ? -cos : 0;
        }

        #endregion

        /// <summary>
        /// Creates a DistancePlacement to be used as default.
        /// </summary>
        internal static DistancePlacement CreateDefault() =>
            new DistancePlacement(segmentIndex: 0, /* distance: */ 0, /* distanceToCenter: */ 0.5, position: PositionDefault);

        /// <summary>
        ///   Create a new DistancePlacement instance that places the label at the position of the nearest
        ///   point of the given layout.
        /// </summary>
        /// <param name="layout">The layout of the edge or the label to base the calculation on.</param>
        /// <returns>DistancePlacement instance.</returns>
        internal static DistancePlacement FromLayout(IOrientedRectangle layout)
        {
            // The reference corner is the point at relative position (0.5, 0.5) of the layout.
            PointD corner = RectangleOps.PointAt(layout, PositionDefault.X, PositionDefault.Y);
            // Both segment points are the origin, so CreateForSegment takes its zero-length
            // branch. The corner's absolute coordinates then become the distance and the position.
            return CreateForSegment(0, PointD.Origin, PointD.Origin, PositionDefault, corner, layout);
        }

        /// <summary>
        ///   Calculates an offset that corresponds to how far the label would be from the segment if
        ///   it were aligned normally, not rotated. labelwith and labelHeight are
        ///   used to calculate the overall positioning correctly.
        /// </summary>
        internal PointD GetUnrotatedOffset(double labelwith, double labelHeight)
        {
            // Despite their names, these two values are the x and y components of the rotated
            // reference-point offset.
            double cosAlpha = GetRotatedOffset(labelwith, labelHeight, Angle, Ratio, Position);
            double sinAlpha = GetRotatedOffset(labelwith, labelHeight, Angle, Ratio, Position, false);

            var offset = new PointD(
                (DistanceToCenter > 0 ? DistanceToCenter - 1 : DistanceToCenter) - cosAlpha,
                Distance - sinAlpha);
            return offset;
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Calculates the location of the given label on a simple (two control points) segment
        /// </summary>
        internal PointD GetLocation(Edge edge, double labelWidth, double labelHeight)
        {
            GetReferenceSegment(edge, out PointD? segSource, out PointD? segTarget);
            if (!segSource.HasValue || !segTarget.HasValue)
            {
                throw new InvalidOperationException("Segment start/end cannot be null in continuous edge label position!");
            }
            MutableVector2D rotation = GetRotation(segSource, segTarget);
            return ComputeLocation(segSource.Value.X, segSource.Value.Y, segTarget.Value.X, segTarget.Value.Y, Distance, DistanceToCenter, Position, labelWidth,
                labelHeight, rotation.GetX(), rotation.GetY());
        }

        /// <summary>
        ///   Returns the location of the given label on an edge. Given is the line segment (x1, y1) -&gt; (x2, y2)
        ///   upon which the label should be placed.
        /// </summary>
        private PointD ComputeLocation(
            double x1, double y1,
            double x2, double y2,
            double distance,
            double distanceToCenter,
            PointD relAlpha,
            double labelWidth,
            double labelHeight,
            double cosAlphaDefault,
            double sinAlphaDefault)
        {
            double x = x2 - x1;
            double y = y2 - y1;
            if (x == 0 && y == 0)
            {
                x = 1;
                y = 0;
            }

            double length = Math.Sqrt(x * x + y * y);
            x = x / length;
            y = y / length;

            PointD defaultPos = GetPointOnSegment(x1, y1, x2, y2, distanceToCenter);

            //orthogonal vector to (x,y):
            double nx = -y;
            double ny = x;

            //defaultPos + distance * normalized normal vector - offset vector
            double posX = defaultPos.X + distance * nx - GetRotatedOffset(labelWidth, labelHeight, cosAlphaDefault, sinAlphaDefault, relAlpha);
            double posY = defaultPos.Y + distance * ny -
                          GetRotatedOffset(labelWidth, labelHeight, cosAlphaDefault, sinAlphaDefault, relAlpha, false);

            return new PointD(posX, posY);
        }

        /// <summary>
        ///   Get the location of a point on a line segment with regard to a
        ///   relative position on this segment.
        /// </summary>
        /// <param name="x1">the line segment's start x value</param>
        /// <param name="y1">the line segment's start y value</param>
        /// <param name="x2">the line segment's end x value</param>
        /// <param name="y2">the line segment's end y value</param>
        /// <param name="r">the relative position; values outside (0,1) are absolute distances beyond the segment's ends</param>
        ///   <returns>
        ///   the point on the segment or its extension.
        /// </returns>
        private static PointD GetPointOnSegment(
            double x1,
            double y1,
            double x2,
            double y2,
            double r)
        {
            double x = x2 - x1;
            double y = y2 - y1;
            if (x == 0 && y == 0)
            {
                x = 1;
                y = 0;
            }

            double rx, ry;
            double length = Math.Sqrt(x * x + y * y);
            // For r in [0, 1], r is a fraction of the segment. For r > 1, the point lies r - 1
            // units past the target. For r < 0, it lies |r| units before the source. With the
            // segment (0,0)-(10,0): r = 0.5 gives (5,0), r = 3 gives (12,0), and r = -2 gives
            // (-2,0).
            if (r < 0 || r > 1)
            {
                x = x / length;
                y = y / length;
                if (r > 1)
                {
                    x *= r - 1.0;
                    y *= r - 1.0;
                    rx = x2 + x;
                    ry = y2 + y;
                }
                else
                {
                    x *= r;
                    y *= r;
                    rx = x1 + x;
                    ry = y1 + y;
                }
            }
            else
            {
                rx = x1 + x * r;
                ry = y1 + y * r;
            }

            return new PointD(rx, ry);
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        [NotNull]
        internal DistancePlacement Copy()
        {
            return new DistancePlacement(Segment, Distance, DistanceToCenter, Position, Angle, Ratio, IsRotationSet);
        }

        /// <summary>
        /// Calculates one component of the offset of the relative reference point within a label
        /// of the given size that is rotated by the given values.
        /// </summary>
        /// <param name="width">The width of the label.</param>
        /// <param name="height">The height of the label.</param>
        /// <param name="cosAlpha">The first component of the rotation.</param>
        /// <param name="sinAlpha">The second component of the rotation.</param>
        /// <param name="rel_angle">The relative reference point within the label.</param>
        /// <param name="larger"><c>true</c> to get the x component, <c>false</c> to get the y component.</param>
        internal static double GetRotatedOffset(double width, double height, double cosAlpha, double sinAlpha, PointD rel_angle,
            bool larger = true)
        {
            // The y factor uses 1 - Y, so the vertical part of the reference point is measured
            // from the opposite side of the label from X.
            double w = width * rel_angle.X;
            double h = height * (1 - rel_angle.Y);

            // This is a 2D rotation of (h, w) by the (cosAlpha, sinAlpha) pair. The flag chooses
            // which component is returned.
            if (larger)
            {
                return cosAlpha * h - sinAlpha * w;
            }

            return sinAlpha * h + cosAlpha * w;
        }

        /// <summary>
        ///   Calculates the placement information relative to the segment of the edge that is closest to the label.
        /// </summary>
        /// <param name="edge">The associated edge.</param>
        /// <param name="position">A point (0-1) relative to the label.</param>
        /// <param name="edgeLabelLayout">The layout information of the edge label.</param>
        private static DistancePlacement FromEdge(Edge edge, PointD position, IOrientedRectangle edgeLabelLayout)
        {
            PointD corner = RectangleOps.PointAt(edgeLabelLayout, position.X, position.Y);

            //find closest segment:
            EdgePathPoint[] edgePath = edge.PathPoints.ToArray();

            PointD sourcePoint, targetPoint;
            int segment;

            //no bends case: use source/target
            if (edgePath.Length <= 2)
            {
                // With two or fewer points there is only one candidate segment, or none, so no
                // search is needed.
                if (edgePath.Length == 2)
                {
                    sourcePoint = edgePath[0].Location;
                    targetPoint = edgePath[1].Location;
                    segment = 0;
                }
                else if (edgePath.Length == 1)
                {
                    sourcePoint = targetPoint = edgePath[0].Location;
                    segment = 0;
                }
                else
                {
                    // An empty path falls back to the source node's center, which produces a
                    // zero-length segment.
                    sourcePoint = targetPoint = edge.Source.Layout.Center;
                    segment = 0;
                }
            }
            else
            {
                // Only paths with at least three points get here, so FindClosestSegment always
                // finds a segment.
                segment = FindClosestSegment(corner, edgePath, out sourcePoint, out targetPoint);
            }

            // A last segment is stored as -1 so that it stays bound to the path's end when the
            // number of bends changes (see GetReferenceSegment). Segment 0 is kept as 0 even when
            // it is also the last segment.
            if (segment != 0 && segment == edgePath.Length - 2)
            {
                segment = -1;
            }
            return CreateForSegment(segment, sourcePoint, targetPoint, position, corner, edgeLabelLayout);
        }

        private static int FindClosestSegment(PointD corner, EdgePathPoint[] path, out PointD sourcePoint,
            out PointD targetPoint)
        {
            // Any finite distance is below double.MaxValue, so the first iteration always replaces
            // -1.
            var edgeSegment = -1;

            double cornerDist = double.MaxValue;
            bool straightSegment = true;

            for (var i = 0; i < path.Length - 1; i++)
            {
                EdgePathPoint sourcePath = path[i];
                EdgePathPoint targetPath = path[i + 1];
                PointD projOnSeg = corner.GetProjectionOnSegment(sourcePath.Location, targetPath.Location);
                double dist = projOnSeg.DistanceTo(corner);

                // Only a strictly smaller distance replaces the choice, so on an exact tie the
                // earlier segment wins unless the check below applies.
                if (dist < cornerDist)
                {
                    //If the current segment is closer to the dock, just use it.

                    double a = MutableVector2D.DotProduct(new MutableVector2D(corner, projOnSeg), new MutableVector2D(targetPath.X, targetPath.Y, sourcePath.X, sourcePath.Y));

                    edgeSegment = i;
                    cornerDist = dist;
                    straightSegment = Math.Abs(a) < 0.001;
                }
                else if (!straightSegment)
                {
                    //If the distance to the corner is still the same for the next segment, but the label lies directly at the
                    //line between the two points, take it. This is especially wanted when the label is placed at the position
                    //at which a second edge overlapps this edge.
                    double a = MutableVector2D.DotProduct(new MutableVector2D(corner, projOnSeg), new MutableVector2D(targetPath.X, targetPath.Y, sourcePath.X, sourcePath.Y));

                    // A later segment within 0.1 of the best distance takes over only when the
                    // current choice is not straight and the new segment's value a is under 0.001.
                    if (Math.Abs(dist - cornerDist) < 0.1 && Math.Abs(a) < 0.001)
                    {
                        edgeSegment = i;
                        cornerDist = dist;
                        straightSegment = true;
                    }
                }
            }

            sourcePoint = path[edgeSegment].Location;
            targetPoint = path[edgeSegment + 1].Location;
            return edgeSegment;
        }

        private static DistancePlacement CreateForSegment(int segment, PointD sourcePoint, PointD targetPoint, PointD position, PointD corner, IOrientedRectangle edgeLabelLayout)
        {
            //catch simple case on the fly:
            if (targetPoint.X - sourcePoint.X == 0 && targetPoint.Y - sourcePoint.Y == 0)
            {
                double heightTo = corner.Y - sourcePoint.Y;
                double widthTo = corner.X - sourcePoint.X;
                if (widthTo > 0)
                {
                    // Positive values get +1 so they are read as absolute distances past the
                    // segment end, following GetPointOnSegment's r > 1 rule. For example, an x
                    // difference of 4 becomes 5.
                    widthTo++;
                }

                return new DistancePlacement(segment, heightTo, widthTo, position, edgeLabelLayout.UpX, edgeLabelLayout.UpY);
            }

            // width comes back as a fraction of the segment length, and height as the signed
            // distance from it.
            PointD anchor = ProjectOnSegment(sourcePoint, targetPoint, corner, out double width, out double height);

            //negative scale params are bad...
            if (width < 0)
            {
                // A base point before the source is stored as a negative absolute distance, which
                // matches r < 0. For example, 3 units before the source gives -3.
                width = -PointD.Distance(sourcePoint.X, sourcePoint.Y, anchor.X, anchor.Y);
            }
            else if (width > 1)
            {
                // A base point past the target is stored as its distance plus 1, which matches r >
                // 1. For example, 3 units past the target gives 4.
                width = PointD.Distance(targetPoint.X, targetPoint.Y, anchor.X, anchor.Y);
                width++;
            }

            return new DistancePlacement(segment, height, width, position, edgeLabelLayout.UpX, edgeLabelLayout.UpY);
        }

        /// <summary>
        ///   Calculates the orthogonal base point of the given corner on the segment, the relative distance of the base point
        ///   from the source point (<c>width</c>) and the signed distance of the corner from the base point (<c>height</c>).
        /// </summary>
        internal static PointD ProjectOnSegment(PointD sourcePoint, PointD targetPoint, PointD labelCorner, out double width, out double height)
        {
            PointD orthVec = targetPoint - sourcePoint;

            MutableVector2D cornerVec = new MutableVector2D(labelCorner.X, labelCorner.Y, sourcePoint.X, sourcePoint.Y);
            MutableVector2D segVec = new MutableVector2D(orthVec.X, orthVec.Y);
            // This is the squared segment length. The source and target must differ, otherwise the
            // division below is by zero.
            double partLen2 = segVec.GetX() * segVec.GetX() + segVec.GetY() * segVec.GetY();

            double factor = MutableVector2D.DotProduct(cornerVec, segVec);

            width = factor / partLen2;
            PointD orthCorner = new PointD(sourcePoint.X + segVec.GetX() * width, sourcePoint.Y + segVec.GetY() * width);

            height = PointD.Distance(orthCorner, labelCorner);

            // A distance under 0.001 is snapped to 0. Any other distance is multiplied by the orientation
            // result for these three points.
            height = height < 0.001 ? 0 : height * Orientation(sourcePoint, targetPoint, labelCorner);

            return orthCorner;
        }

        /// <summary>
        ///   Creates a new DistancePlacement with absolute distances that correspond to the current location of a label
        ///   of the given size on the given edge.
        /// </summary>
        internal DistancePlacement ToAbsolute(Edge edge, ISize labelSize)
        {
            GetReferenceSegment(edge, out PointD? segSource, out PointD? segTarget);
            MutableVector2D rot = GetRotation(segSource, segTarget);
            PointD halfSize = GetLabelLocation(edge, labelSize);

            double cosa = GetRotatedOffset(labelSize.Width, labelSize.Height, rot.GetX(), rot.GetY(), Position);
            double sina = GetRotatedOffset(labelSize.Width, labelSize.Height, rot.GetX(), rot.GetY(), Position, false);

            // The label location is converted with the rotated offset components, so the new
            // values are absolute distances from the segment.
            PointD offset =  halfSize.CXw3(cosa, sina);

            // A positive offset gets the same +1 shift as in CreateForSegment, so it is read as an
            // absolute distance past the segment end.
            double newOffset = offset.X > 0 ? offset.X + 1 : offset.X;
            return new DistancePlacement(Segment, offset.Y, newOffset, Position, Angle, Ratio, IsRotationSet);
        }

        /// <summary>
        /// Creates a new instance that relocates this placement to the segment of the given edge that is closest to the label.
        /// </summary>
        /// <param name="edge">The edge the layout is referenced to</param>
        /// <param name="labelSize">The size of the label.</param>
        internal DistancePlacement RelocateToEdge(Edge edge, ISize labelSize)
        {
            PointD offset = GetUnrotatedOffset(labelSize.Width, labelSize.Height);
            // The temporary layout sits at the unrotated offset and has the up vector (0, -1).
            var layout = new OrientedRectangle(offset.X, offset.Y, labelSize.Width, labelSize.Height, 0, -1);

            return FromEdge(edge, Position, layout);
        }

        /// <summary>
        ///   Returns the location of a label of the given size on the given edge.
        /// </summary>
        internal PointD GetLabelLocation(Edge edge, ISize size)
        {
            return GetLocation(edge, size.Width, size.Height);
        }

        /// <summary>
        /// Returns the layout of a label of the given size relative to the reference segment.
        /// </summary>
        /// <param name="width">the width of the label to calculate the layout for.</param>
        /// <param name="height">the height of the label to calculate the layout for.</param>
        /// <returns>
        /// Returns an oriented rectangle at the unrotated offset, rotated by the angle and ratio of this instance.
        /// </returns>
        [NotNull]
        internal OrientedRectangle GetLabelLayout(double width, double height)
        {
            PointD pos = GetUnrotatedOffset(width, height);
            return RectangleOps.Create(pos.X, pos.Y, width, height, Angle, Ratio);
        }

        /// <summary>
        /// Returns the layout of a label of the given size on the given edge.
        /// </summary>
        /// <param name="edge">the edge to calculate the layout for</param>
        /// <param name="size">the size of the label to calculate the layout for.</param>
        /// <returns>
        /// Returns an oriented rectangle at the label's location, rotated along the reference segment.
        /// </returns>
        [NotNull]
        internal OrientedRectangle GetLabelLayout(Edge edge, ISize size)
        {
            GetReferenceSegment(edge, out PointD? segSource, out PointD? segTarget);
            MutableVector2D rot = GetRotation(segSource, segTarget);
            PointD offset = GetLabelLocation(edge, size);
            return RectangleOps.Create(offset.X, offset.Y, size.Width, size.Height, rot.GetX(), rot.GetY());
        }

        /// <summary>
        ///   Helper method to return the source and target points of the segment that fits to <see cref="Segment">the internal
        ///   segment setting</see> on the given edge.
        /// </summary>
        internal void GetReferenceSegment(Edge edge, out PointD? segSource, out PointD? segTarget)
        {
            int typedSegment = Segment;
            // A negative index counts from the end. With 4 path points and Segment -1, the index
            // is 4 - 1 - 1 = 2, which is the last segment. Math.Max stops it from going below 0.
            if (typedSegment < 0)
            {
                //count from end: path length + negative value will give us the absolute segment index!
                typedSegment = Math.Max(0, edge.PathPoints.Count + typedSegment - 1);
            }

            GetSegment(typedSegment, edge, out segSource, out segTarget);
        }
        /// <summary>
        ///   Helper method to return the source and target points of a given segment path of an edge.
        /// </summary>
        internal static void GetSegment(int index, Edge edge, out PointD? source, out PointD? target)
        {
            PointD[] path = GraphPathHelpers.GetPathPoints(edge);
            // Two points closer than 0.001 count as one point, so source and target become the
            // same point.
            if (path.Length < 2 || (path.Length == 2 && PointD.Distance(path[0].X, path[0].Y, path[1].X, path[1].Y) < 0.001))
            {
                // the path is empty or only a single coordinate - use the source point of the edge as fallback
                PointD point = path.Length == 0 ? edge.Source.Layout.Center : new PointD(path[0].X, path[0].Y);
                source = new PointD?(point);
                target = (PointD?)point;
            }
            else
            {
                // An index past the end is clamped to the last segment, so it never throws.
                int segmentIndex = Math.Min(index, path.Length - 2);
                source = new PointD?(new PointD(path[segmentIndex].X, path[segmentIndex].Y));
                target = new PointD?(new PointD(path[segmentIndex + 1].X, path[segmentIndex + 1].Y));
            }
        }

        #endregion
    }
}
