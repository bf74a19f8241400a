using System;
using zaldaNia.Annotations;

namespace zaldaNia.Geometry
{
    #region PointD

    /// <summary>
    /// Mutable implementation of <see cref="IPoint"/>.
    /// </summary>
    public sealed class MutablePoint : IMutablePoint, ICloneable, IEquatable<MutablePoint>
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public MutablePoint() : this(0, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance based on the given <seealso cref="IPoint"/>.
        /// </summary>
        /// <param name="point">The <seealso cref="IPoint"/> to copy.</param>
        public MutablePoint([NotNull] IPoint point) : this(point.X, point.Y)
        {
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="x">The horizontal position.</param>
        /// <param name="y">The vertical position.</param>
        public MutablePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        #region IMutablePoint Members

        /// <summary>
        /// Gets or sets the x-coordinate of this point.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the y-coordinate of this point.
        /// </summary>
        public double Y { get; set; }

        object ICloneable.Clone()
        {
            // A shallow copy is a full copy here because the only state is two doubles.
            return MemberwiseClone();
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        /// <returns>An object with the same data.</returns>
        [NotNull]
        public MutablePoint Clone()
        {
            return (MutablePoint) MemberwiseClone();
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("{0} [X: {1}, Y: {2}]", nameof(MutablePoint), X, Y);
        }

        #endregion


        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        public bool Equals(MutablePoint other)
        {
            // Exact floating-point comparison, with no tolerance.
            return other != null && X == other.X && Y == other.Y;
        }
        /// <summary>
        /// Determines whether the specified <see cref="Object"/> is equal to this instance.
        /// </summary>
        /// <param name="other">The object to compare with the current object. </param>
        /// <returns>
        /// true if the specified <see cref="Object"/> is equal to this instance; otherwise, false.
        /// </returns>
        public override bool Equals(object other)
        {
            return Equals(other as MutablePoint);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // Because the hash depends on the mutable X and Y, changing a point held as a key in a
            // hash set or dictionary loses it.
            return HashCode.Combine(X, Y);
        }

        /// <summary>
        /// Implicit cast from <see cref="PointD"/>.
        /// </summary>
        /// <param name="point">The <seealso cref="PointD"/> to cast.</param>
        /// <returns>A new <seealso cref="MutablePoint"/> instance with the same properties.</returns>
        [NotNull]
        public static implicit operator MutablePoint(PointD point)
        {
            // Implicit, because every PointD can be represented; the reverse conversion below is
            // explicit.
            return new MutablePoint(point.X, point.Y);
        }

        /// <summary>
        /// Explicit cast to <see cref="PointD"/>.
        /// </summary>
        /// <param name="p">The <seealso cref="MutablePoint"/> to cast.</param>
        /// <returns>A new <seealso cref="PointD"/> instance with the same properties.</returns>
        public static explicit operator PointD([NotNull] MutablePoint p)
        {
            return new PointD(p.X, p.Y);
        }
    }

    #endregion
}
