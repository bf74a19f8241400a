using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using EdgePathPoint = zaldaNia.Layout.Graph.EdgePathPoint;
#nullable enable

namespace W3
{
    /// <summary>
    /// Represents a straight segment of a path of an edge between two consecutive path points.
    /// </summary>
    /// <remarks>
    /// This instance provides access to the <see cref="Owner">corresponding edge</see>,
    /// to the <see cref="Start">start</see> and <see cref="End">end</see> point,
    /// and to miscellaneous operations on the segment.
    /// </remarks>
    internal sealed partial class EdgeSegment
    {
        private EdgePathPoint start;
        private readonly EdgePathPoint end;

        /// <summary>
        /// Gets whether this instance represents the last segment.
        /// </summary>
        public bool IsLast => End.IsLast;

        /// <summary>
        /// Gets whether this instance represents the first segment.
        /// </summary>
        public bool IsFirst => Start.IsFirst;

        /// <summary>
        /// Creates a new instance for the given points on an edge.
        /// </summary>
        /// <param name="p1">The start.</param>
        /// <param name="p2">The end.</param>
        public EdgeSegment([NotNull] EdgePathPoint p1, [NotNull] EdgePathPoint p2)
        {
            // start is not readonly because Split moves this segment's start to the new bend.
            Start = p1;
            this.end = p2;
        }


        /// <summary>
        /// Gets the owning edge.
        /// </summary>
        public Edge Owner => Start.Owner;

        /// <summary>
        /// Gets the start point of this segment.
        /// </summary>
        public EdgePathPoint Start
        {
            get => start;
            private set => start = value;
        }

        /// <summary>
        /// Gets the end point of this segment.
        /// </summary>
        public EdgePathPoint End => end;

        /// <summary>
        /// Splits this instance by inserting a new bend at the given coordinates.
        /// </summary>
        /// <remarks>This instance will represent the segment <b>after</b> the newly inserted bend.</remarks>
        /// <param name="xRelative">The x coordinate</param>
        /// <param name="yRelative">The y coordinate</param>
        public Bend Split(double xRelative, double yRelative)
        {
            var rV = Start;
            Bend newBend;
            if (rV.IsFirst)
            {
                // When the segment starts at the source point, the new bend is inserted before the
                // first bend. Otherwise it goes after the start bend.
                newBend = rV.Owner.AddBend(xRelative, yRelative, rV.Owner.Bends.First, RelativePosition.Before);
            }
            else
            {
                newBend = rV.Owner.AddBend(xRelative, yRelative, rV.bend, RelativePosition.After);
            }

            // After the split, this instance covers the part from the new bend to the unchanged
            // end.
            Start = new EdgePathPoint(rV.Owner, newBend);

            return newBend;
        }

        private bool EqualsCore(EdgeSegment other)
        {
            // Segments compare by their end points, so separately created instances for the same
            // span are equal.
            return Equals(Start, other.Start) &&
                   Equals(End, other.End);
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is EdgeSegment other && EqualsCore(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return HashCode.Combine(Start, End);
        }

        /// <summary>
        /// The right-hand side is object, so comparing with any non-segment gives false, and null
        /// == null gives true.
        /// </summary>
        public static bool operator ==(EdgeSegment? a, object? b) => a?.Equals(b) ?? b == null;

        public static bool operator !=(EdgeSegment? a, object? b) => !(a == b);

        /// <summary>
        /// Gets the distance in x coordinates between the start point of the segment
        /// and the end point of the segment.
        /// </summary>
        internal double DeltaX => End.X - Start.X;

        /// <summary>
        /// Gets the distance in y coordinates between the start point of the segment
        /// and the end point of the segment.
        /// </summary>
        internal double DeltaY => End.Y - Start.Y;

        /// <summary>
        /// Tests whether the segment is vertical, i.e. both points have the same x coordinate.
        /// </summary>
        /// <param name="eps">An optional epsilon value to adjust the test accuracy.</param>
        internal bool IsVertical(double eps = 1e-08) => Math.Abs(Start.X - End.X) < eps;

        /// <summary>
        /// Tests whether the segment is horizontal, i.e. both points have the same y coordinate.
        /// </summary>
        /// <param name="eps">An optional epsilon value to adjust the test accuracy.</param>
        internal bool IsHorizontal(double eps = 1e-08) => Math.Abs(Start.Y - End.Y) < eps;

        /// <summary>
        /// Gets the line segment between the start and the end point of this instance.
        /// </summary>
        internal LineSegment Line => new LineSegment(new PointD(Start.X, Start.Y), new PointD(End.X, End.Y));

        /// <summary>
        /// Gets the length of this segment.
        /// </summary>
        internal double GetLength()
        {
            double ln = DeltaX;
            double lh = DeltaY;

            return Math.Sqrt(ln * ln + lh * lh);
        }
    }

}
