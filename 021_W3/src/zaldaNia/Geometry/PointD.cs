namespace zaldaNia.Geometry
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using zaldaNia.Annotations;
    using zaldaNia.GraphML;

    /// <summary>
    ///   This structure encapsulates the x-and y-values of a point of the graph-space.
    /// </summary>
    /// <seealso cref="RectD" />
    /// <seealso cref="SizeD" />
    [TypeConverter(typeof(PointDConverter))]
    [GraphML(Name = "PointD")]
    [Obfuscation(StripAfterObfuscation = false, Exclude = true, ApplyToMembers = false)]
    public readonly struct PointD : IPoint, IEquatable<PointD>, IComparable
    {
        /// <summary>
        /// Stores the coordinates as given, with no range or NaN check. NaN, infinite and negative
        /// values are all kept, so callers that need finite values must check them.
        /// </summary>
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        public double X { get; }

        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        public double Y { get; }

        /// <summary>
        /// Shared value for (0, 0). The converter returns this same value for the text "Origin", so
        /// any rename must be made in both places.
        /// </summary>
        [GraphML(Name = "Origin")]
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)] 
        public static readonly PointD Origin = new PointD(0, 0);
    #region Operators
        /// <summary>
        /// Gets the length of this PointD if it is treated as vector from the point (0,0)
        /// to this position.
        /// </summary>
        /// <returns>length of the vector geometry.</returns>
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)] 
        public double VectorLength => Math.Sqrt(X * X + Y * Y);

        /// <summary>
        /// Gets the squared length of this PointD if it is treated as vector from the point (0,0)
        /// to this position.
        /// </summary>
        /// <returns>squared length of the vector geometry.</returns>
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        public double SquaredVectorLength => X * X + Y * Y;

        /// <summary>
        /// Calculates the vector resulting from the addition of the two input
        /// vectors.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="p1">first summand</param>
        /// <param name="p2">second summand</param>
        /// <returns>the sum of the both vectors</returns>
        public static PointD operator +(PointD p1, PointD p2)
        {
            // Addition, subtraction and the scalar operators are done one component at a time. For
            // example, (1, 2) + (3, 4) gives (4, 6).
            return new PointD(p1.X + p2.X, p1.Y + p2.Y);
        }

        /// <summary>
        /// Calculates the vector resulting from the subtraction of the two input
        /// vectors.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="p1">the minuend</param>
        /// <param name="p2">the subtrahend</param>
        /// <returns>the difference of the input vectors</returns>
        public static PointD operator -(PointD p1, PointD p2)
        {
            return new PointD(p1.X - p2.X, p1.Y - p2.Y);
        }

        /// <summary>
        /// Negates the given vector.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="p1">the movement vector</param>
        /// <returns>the negated vector</returns>
        public static PointD operator -(PointD p1)
        {
            return new PointD(-p1.X, -p1.Y);
        }

        /// <summary>
        /// Returns the input vector.
        /// </summary>                  
        public static PointD operator +(PointD p1)
        {
            return p1;
        }

        /// <summary>
        /// Tests if the given PointDs have the same coordinates.
        /// </summary>
        /// <param name="p1">first PointD to test</param>
        /// <param name="p2">second PointD to test</param>
        /// <returns><see langword="true" /> if the PointDs are equal; <see langword="false" /> otherwise.</returns>
        public static bool operator ==(PointD p1, PointD p2)
        {
            // Plain floating-point comparison with no tolerance. A point with a NaN coordinate is
            // never equal to itself here, and 0.0 is equal to -0.0. Use EqualsEps when values come
            // from arithmetic.
            return p1.X == p2.X && p1.Y == p2.Y;
        }

        /// <summary>
        /// Tests if the given PointDs are unequal
        /// </summary>
        /// <param name="p1">first PointD to test</param>
        /// <param name="p2">second PointD to test</param>
        /// <returns><see langword="false" /> if the PointDs are equal; <see langword="true" /> otherwise.</returns>
        public static bool operator !=(PointD p1, PointD p2)
        {
            return !(p1 == p2);
        }

        /// <summary>
        /// Scalar multiplication of the input vector with a factor.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate space
        /// translation relative to the given zero point.
        /// </note>
        /// <param name="point">The vector to multiply.</param>
        /// <param name="factor">scalar operation of a vector</param>
        /// <returns>the result vector</returns>
        public static PointD operator *(PointD point, double factor)
        {
            return new PointD(point.X * factor, point.Y * factor);
        }

        /// <summary>
        /// Divides the input vector by a factor.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate
        /// space translation relative to the given zero point.
        /// </note>
        /// <param name="point">The vector to divide.</param>
        /// <param name="factor">the divisor</param>
        /// <returns>the result vector</returns>
        public static PointD operator /(PointD point, double factor)
        {
            // A factor of zero gives infinite or NaN components rather than an exception, so
            // callers must avoid dividing by zero themselves.
            return new PointD(point.X / factor, point.Y / factor);
        }

        /// <summary>
        /// Scalar multiplication of a vector with a factor.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate space
        /// translation relative to the given zero point.
        /// </note>
        /// <param name="factor">the factor</param>
        /// <param name="point">The vector to multiply.</param>
        /// <returns>the result vector</returns>
        public static PointD operator *(double factor, PointD point)
        {
            return new PointD(point.X * factor, point.Y * factor);
        }


        /// <summary>
        ///   Creates a <see cref="MutablePoint" /> instance with the same coordinates as this one.
        /// </summary>
        /// <returns>A new instance representing the same point position.</returns>
        [NotNull]
        public MutablePoint ToMutablePoint()
        {
            return new MutablePoint(X, Y);
        }
    #endregion
    #region Methods

        /// <summary>
        /// Returns a PointD of unit length, that has the same direction as this vector.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate space
        /// translation relative to the given zero point.
        /// </note>
        /// <returns>
        /// The normalized vector
        /// </returns>
        [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        public PointD Normalized
        {
            get
            {
                // The length is positive unless the vector is (0, 0).
                double fLen = VectorLength;
                if (fLen > 0)
                {
                    return new PointD(X / fLen, Y / fLen);
                }
                // A zero-length vector has no direction, so (1, 0) is returned instead of NaN.
                // Callers therefore always get a unit vector. A NaN input fails the length test
                // above and also ends here.
                return new PointD(1, 0);
            }
        }

        /// <summary>
        /// Calculates the scalar product of this vector with another vector.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="other">the other vector.</param>
        /// <returns>the result of the scalar product.</returns>
        public double ScalarProduct(PointD other)
        {
            return X * other.X + Y * other.Y;
        }

        /// <summary>
        /// Calculates the scalar product of the two argument vectors.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="point1">the first vector.</param>
        /// <param name="point2">the second vector.</param>
        /// <returns>the result of the scalar product.</returns>
        public static double ScalarProduct(PointD point1, PointD point2)
        {
            return point1.X * point2.X + point1.Y * point2.Y;
        }

        /// <summary>
        /// Checks if this PointD entity hits another PointD entity within the given hit test radius.
        /// </summary>
        /// <param name="other">the other PointD</param>
        /// <param name="hitTestRadius">the maximal distance between the points</param>
        /// <returns>"true" if the distance between this point and the other is smaller than the hit test radius.</returns>
        public bool Hits(PointD other, double hitTestRadius)
        {
            // First rejects on each axis difference alone, then accepts cheaply on the Manhattan
            // distance, and only then compares squared distances. No square root is ever taken.
            double y = other.Y;
            double dx = Math.Abs(X - other.X);
            if (hitTestRadius < dx)
            {
                return false;
            }
            double dy = Math.Abs(Y - y);
            if (hitTestRadius < dy)
            {
                return false;
            }
            // The sum of |dx| and |dy| is never less than the Euclidean distance. So if the sum is
            // within the radius, the point is surely hit. For example, with dx = 1, dy = 1 and
            // radius 2, the sum 2 is within 2, so the result is true.
            if (dx + dy <= hitTestRadius)
            {
                return true;
            }
            // Compares squared values to avoid a square root. For example, dx = 3 and dy = 4 give
            // 25, which a radius of 5 (25) accepts.
            return dx * dx + dy * dy <= hitTestRadius * hitTestRadius;
        }

        /// <summary>
        /// Calculates the Euclidean distance from this point to another point.
        /// </summary>
        /// <param name="other">The other point.</param>
        /// <returns>The distance between this point and the given point.</returns>
        public double DistanceTo(PointD other)
        {
            double dx = other.X - X, dy = other.Y - Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Calculates the Euclidean distance from this point to a given point specified by its
        /// coordinates.
        /// </summary>
        /// <param name="x">The x-coordinate of the other point.</param>
        /// <param name="y">The y-coordinate of the other point.</param>
        /// <returns>The distance between this point and the given point.</returns>
        public double DistanceTo(double x, double y)
        {
        // Reuses the parameters as the difference from this point to the given coordinates.
        x -= X;
        y -= Y;
        return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Calculates the Euclidean distance from this point to a rectangle.
        /// If this point is within the <paramref name="rect"/>, the result will be 0.
        /// Otherwise, the result will be the shortest distance from this point to any point
        /// within <paramref name="rect"/>.
        /// </summary>
        /// <param name="rect">The rectangle to measure the distance to.</param>
        /// <returns>The shortest distance between this point and any point within <paramref name="rect"/>.</returns>
        public double DistanceTo(RectD rect)
        {
            // The distance is computed by the rectangle's own DistanceTo method.
            return rect.DistanceTo(this);
        }

        /// <summary>
        /// Calculates the Euclidean distance from this point to another point.
        /// </summary>
        /// <param name="other">The other point to measure the size of the line connecting the points.</param>
        /// <returns>The length of the line between this point and <paramref name="other"/>.</returns>
        public double DistanceTo(IPoint other)
        {
            double dx = other.X - X, dy = other.Y - Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Calculates the Euclidean distance between two points.
        /// </summary>
        /// <param name="p1">The first point to measure the size of the line connecting the points.</param>
        /// <param name="p2">The second point to measure the size of the line connecting the points.</param>
        /// <returns>The distance between the two points.</returns>
        public static double Distance([NotNull] IPoint p1, [NotNull] IPoint p2)
        {
            double dx = p1.X - p2.X, dy =p1.Y - p2.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Calculates the Euclidean distance between two points specified by their coordinates.
        /// </summary>
        /// <param name="x1">The x-coordinate of the first point.</param>
        /// <param name="y1">The y-coordinate of the first point.</param>
        /// <param name="x2">The x-coordinate of the second point.</param>
        /// <param name="y2">The y-coordinate of the second point.</param>
        /// <returns>The distance between the two points.</returns>
        public static double Distance(double x1, double y1, double x2, double y2)
        {
        x1 -= x2;
        y1 -= y2;
        return Math.Sqrt(x1 * x1 + y1 * y1);
        }

        /// <summary>
        /// Calculates the point in the middle between <paramref name="p1"/> and <paramref name="p2"/>.
        /// </summary>
        /// <param name="p1">The first point.</param>
        /// <param name="p2">The second point.</param>
        /// <returns>The middle point.</returns>
        [NotNull]
        public static PointD MidPoint([NotNull] PointD p1, [NotNull] PointD p2)
        {
            // Averages each coordinate. For example, (0, 0) and (4, 2) give (2, 1).
            return new PointD((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
        }

        [NotNull]
        internal PointD GetTranslated(double dx, double dy)
        {
            return new PointD(X + dx, Y + dy);
        }

        /// <summary>
        /// Calculates the point with swapped coordinates.
        /// </summary>
        /// <param name="p">The source point.</param>
        /// <returns>The <paramref name="p"/> with swapped coordinates.</returns>
        [NotNull]
        public static PointD Swap([NotNull] PointD p)
        {
            return new PointD(p.Y, p.X);
        }

        /// <summary>
        /// Compares two Points for ordering.
        /// </summary>
        /// <param name="o">another object of type PointD</param>
        /// <returns>1, if this point is greater than p. 0, if this point is identical to p.
        /// -1, if this point is smaller than p.
        /// </returns>
        public int CompareTo(object o)
        {
            // A null object sorts after every point. Any object that is not a PointD throws an
            // InvalidCastException at the cast below.
            if(o == null) return 1;
            PointD other = (PointD) o;
            // Orders by X first and uses Y only when the X values are equal. For example, (1, 9)
            // comes before (2, 0).
            if (X < other.X)
            {
                return -1;
            }
            if (X > other.X)
            {
                return +1;
            }
            if (Y < other.Y)
            {
                return -1;
            }
            if (Y > other.Y)
            {
                return +1;
            }
            return 0;
        }

        /// <summary>
        /// Determines the projection of the given point onto the line segment defined by
        /// <paramref name="start"/> and <paramref name="end"/>.
        /// </summary>
        /// <param name="start">The start point.</param>
        /// <param name="end">The end point.</param>
        /// <returns>The projection or either <paramref name="start"/> or <paramref name="end"/> if the projection lies outside
        /// the segment and is closer to that end.</returns>
        public PointD GetProjectionOnSegment(PointD start, PointD end)
        {
            // Works in the parametric form start + r * (end - start). A value of r from 0 to 1
            // lies on the segment.
            double evx = end.X - start.X, evy = end.Y - start.Y;
            double kle2 = evx * evx + evy * evy;

            // The segment has zero length, so there is no direction to project onto and start is
            // returned.
            if (kle2 <= 0)
            {
                return start;
            }

            double dx = X - start.X;
            double dy = Y - start.Y;

            // r is the position of the projection along the segment. For example, start (0, 0),
            // end (10, 0) and point (4, 3) give r = 40 / 100 = 0.4, so the result is (4, 0).
            double r1 = (dx * evx + dy * evy) / kle2;

            if (r1 < 0)
            {
                return start;
            }

            // A value of r above 1 lies beyond end, so the result is clamped to end.
            return r1 <= 1 ? new PointD(start.X + r1 * evx, start.Y + r1 * evy) : end;
        }

        /// <summary>
        /// Determines the projection of the given point onto the ray defined by
        /// <paramref name="rayStart"/> and <paramref name="direction"/> pointing in the
        /// direction of that vector.
        /// </summary>
        /// <param name="rayStart">The start point of the ray.</param>
        /// <param name="direction">The direction of the ray.</param>
        /// <returns>The projection onto the ray or the <paramref name="rayStart"/> if the projection lies behind
        /// the start point.</returns>
        public PointD GetProjectionOnRay(PointD rayStart, PointD direction)
        {
            double dirx = direction.X, diry = direction.Y;
            // The length of the direction does not matter, because the projection divides by its
            // square.
            double kle2 = dirx * dirx + diry * diry;

            if (kle2 <= 0)
            {
                return rayStart;
            }

            double dx = X - rayStart.X;
            double dy = Y - rayStart.Y;

            double r1 = (dx * dirx + dy * diry) / kle2;

            // Written as a negated test so that a NaN value of r also returns rayStart. An r of
            // exactly 0 also returns rayStart.
            if (!(r1 > 0))
            {
                return rayStart;
            }
            return new PointD(rayStart.X + r1 * dirx, rayStart.Y + r1 * diry);
        }

        /// <summary>
        /// Determines whether this vector is considered to be either to the top or bottom, i.e.
        /// its absolute <see cref="Y"/> coordinate is larger than its absolute <see cref="X"/> coordinate.
        /// </summary>
        public bool IsVerticalVector
        {
            // A vector with equal absolute components, such as (1, 1) or (0, 0), is neither
            // vertical nor horizontal.
            get { return Math.Abs(Y) > Math.Abs(X); }
        }

        /// <summary>
        /// Determines whether this vector is considered to be either to the left or right, i.e.
        /// its absolute <see cref="Y"/> coordinate is smaller than its absolute <see cref="X"/> coordinate.
        /// </summary>
        public bool IsHorizontalVector
        {
            get { return Math.Abs(X) > Math.Abs(Y); }
        }

        /// <summary>
        /// Determines the projection of the given point onto the line defined by
        /// <paramref name="anchor"/> and <paramref name="direction"/>.
        /// </summary>
        /// <param name="anchor">The start point of the line.</param>
        /// <param name="direction">The direction of the line.</param>
        /// <returns>The projection onto the line.</returns>
        public PointD GetProjectionOnLine(PointD anchor, PointD direction)
        {
            double dx = X - anchor.X;
            double dy = Y - anchor.Y;

            double dirx = direction.X;
            double diry = direction.Y;

            double kle2 = dirx * dirx + diry * diry;

            // Unlike the segment and ray projections, r is not clamped here. The result can lie
            // anywhere on the infinite line.
            if (kle2 > 0)
            {
                double r = (dx * dirx + dy * diry) / kle2;
                return new PointD(anchor.X + r * dirx, anchor.Y + r * diry);
            }
            return anchor;
        }

        /// <summary>
        /// Measures the distance to the infinite line through start and end, using Pythagoras on
        /// the squared projection length. A zero-length segment divides 0 by 0 here and gives NaN.
        /// </summary>
        internal double DistanceToLineSegment2(PointD start, PointD end)
        {
            double ex2 = end.X - start.X, ey2 = end.Y - start.Y;
            double pex1 = X - start.X, pey1 = Y - start.Y;
            double sp = pex1 * ex2 + pey1 * ey2;
            double skal = sp * sp / (ex2 * ex2 + ey2 * ey2);
            double dsq = pex1 * pex1 + pey1 * pey1 - skal;
            // Rounding can make the squared distance slightly negative, so it is clamped to 0
            // before the square root.
            return dsq < 0 ? 0 : Math.Sqrt(dsq);
        }

        /// <summary>
        /// Determines the distance from this point to the line segment defined by
        /// <paramref name="start"/> and <paramref name="end"/>.
        /// </summary>
        /// <param name="start">The start point of the line segment.</param>
        /// <param name="end">The end point of the line segment.</param>
        /// <returns>The distance to the line segment.</returns>
        public double DistanceToSegment(PointD start, PointD end)
        {
            double ex2 = end.X - start.X;
            double ey2 = end.Y - start.Y;

            double prod = ex2 * ex2 + ey2 * ey2;

            // A zero-length segment reduces to the distance from start.
            if (prod <= 0)
            {
                return DistanceTo(start.X, start.Y);
            }
            double pex1 = X - start.X;
            double pey1 = Y - start.Y;

            double pa = pex1 * ex2 + pey1 * ey2;
            // kofs is the projection parameter along the segment. A value of 0 or less is closest
            // to start, and 1 or more is closest to end.
            double kofs = pa / prod;

            if (kofs <= 0)
            {
                return DistanceTo(start.X, start.Y);
            }
            // Written as a negated test so that a NaN value of kofs falls back to the distance
            // from end.
            if (!(kofs < 1))
            {
                return DistanceTo(end.X, end.Y);
            }
            // The squared distance to the line, found by Pythagoras. For example, start (0, 0),
            // end (10, 0) and point (4, 3) give pa = 40 and a result of sqrt(25 - 16) = 3.
            return Math.Sqrt(Math.Max(0, (pex1 * pex1 + pey1 * pey1 - pa * pa / prod)));
        }

        /// <summary>
        /// Returns a new coordinate point that is moved into the given rectangle.
        /// </summary>
        /// <param name="rectangle">The rectangle.</param>
        /// <returns>A new point that lies withing the given rectangle or `this` if the rectangle is empty.</returns>
        public PointD GetConstrained(RectD rectangle)
        {
            // An empty rectangle has no interior to move into, so the point is returned unchanged.
            if (rectangle.IsEmpty())
            {
                return this;
            }
            double x1 = X;
            double y1 = Y;
            // Each axis is clamped on its own, so a point outside a corner moves onto that corner.
            if (x1 < rectangle.X)
            {
                x1 = rectangle.X;
            }
            else if (x1 > rectangle.GetMaxX())
            {
                x1 = rectangle.GetMaxX();
            }
            if (y1 < rectangle.Y)
            {
                y1 = rectangle.Y;
            }
            else if (y1 > rectangle.GetMaxY())
            {
                y1 = rectangle.GetMaxY();
            }
            return new PointD(x1, y1);
        }

        /// <summary>
        ///   Returns a string that contains the coordinates of this point and the name of the class.
        /// </summary>
        /// <returns>a string that contains information about this point</returns>
        public override string ToString()
        {
            return string.Format("{0} [X: {1}, Y: {2}]", nameof(PointD), X, Y);
        }

        /// <summary>
        /// Returns if the current point is equal to another point.
        /// </summary>
        /// <param name="other">The other point to compare.</param>
        /// <returns>true if both points have the same x and y coordinates, otherwise false.</returns>
        public bool Equals(PointD other)
        {
            return other.X == X && other.Y == Y;
        }

        /// <summary>
        /// Returns if the current point is equal to another object.
        /// </summary>
        /// <param name="other">The other object to compare.</param>
        /// <returns>true either the point is of the same type and has the same coordinates, otherwise false.</returns>
        public override bool Equals(object other)
        {
            // Only a boxed PointD can be equal. An IPoint of another type with the same
            // coordinates is not equal.
            if (other == null)
            {
                return false;
            }
            if (other.GetType() != typeof(PointD))
            {
                return false;
            }
            return Equals((PointD)other);
        }

        /// <summary>
        /// Computes the hash code of this point.
        /// </summary>
        /// <returns>The hash code of this point.</returns>
        public override int GetHashCode()
        {
            // Consistent with Equals for ordinary values. Because -0.0 equals 0.0, the two may
            // still hash differently when used as keys.
            return HashCode.Combine(X, Y);
        }

        /// <summary>
        /// Returns if the current point is nearly equal to another point under a given epsilon.
        /// </summary>
        /// <param name="other">the other point to compare</param>
        /// <param name="eps">the epsilon</param>
        /// <returns>true either the other points distance is less than the given epsilon</returns>
        public bool EqualsEps(PointD other, double eps)
        {
            // Each axis is compared on its own, so the allowed region is a square with half-width
            // eps, not a circle.
            if (eps < 0)
            {
                throw new ArgumentException("Epsilon must not be negative.");
            }
            return Math.Abs(other.X - X) <= eps &&
                   Math.Abs(other.Y - Y) <= eps;
        }

        internal bool AreCoordinatesEqual()
        {
            return Constants.EqualsEps(X) && Constants.EqualsEps(Y);
        }

        internal PointD GetRounded()
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return new PointD(Math.Round(X), Math.Round(Y));
        }

        /// <summary>
        /// Calculates the vector resulting from the addition of the two input
        /// vectors.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="point1">first summand</param>
        /// <param name="point2">second summand</param>
        /// <returns>the sum of the both vectors</returns>
        public static PointD Add(PointD point1, PointD point2)
        {
            return point1 + point2;
        }

        /// <summary>
        /// Calculates the vector resulting from the subtraction of the second input
        /// vector from the first input vector.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="point1">the minuend</param>
        /// <param name="point2">the subtrahend</param>
        /// <returns>the difference of the input vectors</returns>
        public static PointD Subtract(PointD point1, PointD point2)
        {
            return point1 - point2;
        }

        /// <summary>
        /// Negates the given vector.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="point">the movement vector</param>
        /// <returns>the input vector with opposite sign</returns>
        public static PointD Negate(PointD point)
        {
            return -point;
        }

        /// <summary>
        /// Scalar multiplication of the input vector with a factor.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate space
        /// translation relative to the given zero point.
        /// </note>
        /// <param name="point">the input vector</param>
        /// <param name="factor">the scalar</param>
        /// <returns>the scalar product vector</returns>
        public static PointD Multiply(PointD point, double factor)
        {
            return point * factor;
        }

        /// <summary>
        /// Divides the input vector by a factor.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector here if they are considered as coordinate
        /// space translation relative to the given zero point.
        /// </note>
        /// <param name="point">the input vector</param>
        /// <param name="factor">the denominator of the division</param>
        /// <returns>the quotient vector</returns>
        public static PointD Divide(PointD point, double factor)
        {
            return point / factor;
        }

        /// <summary>
        /// Linear interpolation of two vectors.
        /// </summary>
        /// <note>
        /// PointDs are treated as vector if they are considered as coordinate space
        /// translation relative to the coordinate system origin.
        /// </note>
        /// <param name="point1">the vector at t=0</param>
        /// <param name="point2">the vector at t=1</param>
        /// <param name="t">the interpolation parameter t</param>
        /// <returns>the result vector</returns>
        public static PointD Interpolate(PointD point1, PointD point2, double t)
        {
            // A value of t outside the range 0 to 1 extrapolates. For example, t = 2 with points
            // (0, 0) and (1, 1) gives (2, 2).
            return (1 - t) * point1 + t * point2;
        }

        #region OTHERS

        /// <summary>
        /// Tests if the line segment defined by the parameters <paramref name="start"/> and
        /// <paramref name="end"/> hits this point with a certain tolerance.
        /// </summary>
        /// <param name="start">The start of the line segment.</param>
        /// <param name="end">The end of the line segment.</param>
        /// <param name="radius">The distance within which this point is considered to hit the line segment.</param>
        /// <returns>
        /// <see langword="true" /> if the line segment hits this point in the tolerance provided by
        /// <paramref name="radius" />; <see langword="false" /> otherwise
        /// </returns>
        public bool HitsLineSegment(PointD start, PointD end, double radius)
        {
            // A point with a NaN coordinate never hits anything.
            if (double.IsNaN(X) || double.IsNaN(Y))
            {
                return false;
            }

            return HitsLineSegment(start.X, start.Y, end.X, end.Y, X, Y, radius);
        }

        /// <summary>
        /// Tests if the polyline defined by the parameter <paramref name="points"/>  hits this point
        /// with a certain tolerance.
        /// </summary>
        /// <param name="points">The points that define the polyline.</param>
        /// <param name="radius">The distance within which this point is considered to hit the polyline.</param>
        /// <returns>
        /// <see langword="true" /> if the polyline hits this point in the tolerance provided by
        /// <paramref name="radius" />; <see langword="false" /> otherwise
        /// </returns>
        public bool HitsPolyline([NotNull] IEnumerable<IPoint> points, double radius)
        {
            if (double.IsNaN(X) || double.IsNaN(Y))
            {
                return false;
            }

            // A polyline needs at least two points. With zero or one point, no segment is tested
            // and the result is false. The enumerator is not disposed.
            var enumerator = points.GetEnumerator();
            if (enumerator.MoveNext())
            {
                var first = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    var second = enumerator.Current;
                    if (HitsLineSegment(first.X, first.Y, second.X, second.Y, X, Y, radius))
                    {
                        return true;
                    }
                    // Each segment begins where the last one ended, so consecutive points form the
                    // polyline.
                    first = second;
                }
            }
            return false;
        }

        /// <summary>
        /// Calculates a more precise hit test for a line and a given coordinate.
        /// </summary>
        /// <param name="p1x">The start x</param>
        /// <param name="p1y">The start y</param>
        /// <param name="p2x">The end x</param>
        /// <param name="p2y">The end y</param>
        /// <param name="px">The x position of the point to test</param>
        /// <param name="py">The y position of the point to test</param>
        /// <param name="rad">The distance within which the point is considered to hit the line.</param>
        /// <returns>true if the point lies within the given distance of the line segment.</returns>
        internal static bool HitsLineSegment(double p1x, double p1y, double p2x, double p2y, double px, double py, double rad)
        {
            if (double.IsNaN(px) || double.IsNaN(py))
            {
                return false;
            }

            //check if the rectangle bounds hit the line
            if (p1x <= p2x)
            {
                // First a cheap rejection against the segment's bounding box, widened by the
                // radius on each side.
                if (px + rad < p1x || px - rad > p2x)
                {
                    return false;
                }
            }
            else
            {
                if (px + rad < p2x || px - rad > p1x)
                {
                    return false;
                }
            }
            if (p1y <= p2y)
            {
                if (py + rad < p1y || py - rad > p2y)
                {
                    return false;
                }
            }
            else
            {
                if (py + rad < p2y || py - rad > p1y)
                {
                    return false;
                }
            }

            double ox = px - p1x;
            double oy = py - p1y;
            double diagx = p2x - p1x;
            double diagy = p2y - p1y;

            // compare the point with the line along the line's dominant axis
            if (Math.Abs(diagx) > Math.Abs(diagy))
            {
                // Measures how far the point lies from the line along the minor axis. Dividing by
                // the dominant component avoids dividing by zero, unless both components are 0, in
                // which case 0 / 0 gives NaN and every comparison below fails.
                double lineOffset = diagy * ox / diagx;
                double deviation = Math.Abs(oy - lineOffset);
                // The deviation is measured along an axis, not perpendicular to the line. For a
                // line near 45 degrees it can be up to about 1.41 times the true distance, so only
                // values above twice the radius are rejected early.
                if (deviation > rad + rad)
                {
                    return false;
                }
                // A deviation below the radius means the true distance is also below it. The hit
                // only counts while the point lies within the segment's range on that axis.
                if (deviation < rad && px >= Math.Min(p1x, p2x) && px <= Math.Max(p1x, p2x))
                {
                    return true;
                }
            }
            else
            {
                double lineOffset = diagx * oy / diagy;
                double deviation = Math.Abs(ox - lineOffset);
                if (deviation > rad + rad)
                {
                    return false;
                }
                if (deviation < rad && py >= Math.Min(p1y, p2y) && py <= Math.Max(p1y, p2y))
                {
                    return true;
                }
            }

            // Next test: Distance from either end would be less than radius, no need to calculate more
            double rad2 = rad * rad;
            double startDist2 = ox * ox + oy * oy;
            // A point within the radius of either endpoint is a hit. This also covers a
            // zero-length segment.
            if (startDist2 <= rad2)
            {
                return true;
            }
            double ex = px - p2x;
            double ey = py - p2y;
            if (ex * ex + ey * ey <= rad2)
            {
                return true;
            }

            // Closest point on line
            double abstand2 = diagx * diagx + diagy * diagy;
            // A degenerate segment has already been tested against its endpoint above.
            if (abstand2 == 0)
            {
                return false;
            }
            double sp = ox * diagx + oy * diagy;
            double s = sp / abstand2;
            // A projection that falls outside the segment is left to the endpoint tests, which
            // have already failed.
            if (s < 0 || s > 1)
            {
                return false;
            }
            // startDist2 - s * sp is the squared perpendicular distance to the line, because s *
            // sp equals sp * sp / abstand2.
            return (startDist2 - s * sp <= rad2);            
        }
        #endregion
    #endregion
    }
}
