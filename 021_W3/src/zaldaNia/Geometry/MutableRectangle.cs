using System;
using zaldaNia.Annotations;

namespace zaldaNia.Geometry
{
    /// <summary>
    /// Mutable implementation of an axis-parallel <see cref="IRectangle"/>.
    /// </summary>
    public sealed class MutableRectangle : IMutableRectangle, ICloneable, IEquatable<MutableRectangle>
    {
        /// <summary>
        /// Both parts are held by reference; the first constructor takes the caller's objects, so
        /// changes made through either side are visible to the other.
        /// </summary>
        private readonly IMutablePoint __location;
        private readonly IMutableSize _size;

        /// <summary>
        /// Initializes a new instance containing the specified values.
        /// </summary>
        /// <param name="location">This rectangle's location.</param>
        /// <param name="size">This rectangle's size.</param>
        public MutableRectangle([NotNull] IMutablePoint location, [NotNull] IMutableSize size)
        {
            __location = location;
            _size = size;
        }

        /// <summary>
        /// Initializes a new instance from the rectangle specified by the given coordinates and extents.
        /// </summary>
        /// <param name="x">The x coordinate of the new rectangle's top left corner.</param>
        /// <param name="y">The y coordinate of the new rectangle's top left corner.</param>
        /// <param name="width">The new rectangle's width.</param>
        /// <param name="height">The new rectangle's height.</param>
        public MutableRectangle(double x, double y, double width, double height)
        {
            // The new location and size are owned by this instance, not shared with the caller.
            __location = new MutablePoint(x, y);
            _size = new MutableSize(width, height);
        }

        /// <summary>
        /// Initializes a new instance from the given coordinates and size of the rectangle.
        /// </summary>
        /// <param name="location">The upper left corner.</param>
        /// <param name="size">Size.</param>
        public MutableRectangle(PointD location, SizeD size)
            : this(location.X, location.Y, size.Width, size.Height)
        {
        }

        /// <summary>
        /// Initializes a new instance at the origin with a width and height of -1.
        /// </summary>
        public MutableRectangle() : this(0, 0, -1, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance from the given coordinates and size of the rectangle.
        /// </summary>
        /// <param name="rectangle">An instance whose values are copied to the new instance.</param>
        public MutableRectangle([NotNull] IRectangle rectangle) : this(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height)
        {
        }

        #region IMutableRectangle Members

        /// <inheritdoc/>
        object ICloneable.Clone()
        {
            // Copies the location and size as well, so the clone shares no state with this
            // instance.
            return new MutableRectangle(new MutablePoint(Location), new MutableSize(Size));
        }

        /// <inheritdoc/>
        [NotNull]
        public MutableRectangle Clone()
        {
            return new MutableRectangle(new MutablePoint(Location), new MutableSize(Size));
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Format("{0} [X: {1}, Y: {2}, Width: {3}, Height: {4}]", nameof(MutableRectangle), X, Y, Width, Height);
        }

        /// <inheritdoc/>
        [NotNull]
        public IPoint Location
        {
            get => __location;
            // Copies the values into the existing point rather than replacing it, so references
            // taken earlier through Location stay in sync.
            set
            {
                __location.X = value.X;
                __location.Y = value.Y;
            }
        }

        /// <inheritdoc/>
        [NotNull]
        public ISize Size
        {
            get => _size;
            // Copies the values into the existing size, in the same way as the Location setter.
            set
            {
                _size.Width = value.Width;
                _size.Height = value.Height;
            }
        }

        /// <inheritdoc/>
        public double Width
        {
            get => _size.Width;
            set => _size.Width = value;
        }

        /// <inheritdoc/>
        public double Height
        {
            get => _size.Height;
            set => _size.Height = value;
        }

        /// <inheritdoc/>
        public double X
        {
            get => __location.X;
            set => __location.X = value;
        }

        /// <inheritdoc/>
        public double Y
        {
            get => __location.Y;
            set => __location.Y = value;
        }
        #endregion

        /// <inheritdoc />
        public override bool Equals(object other)
        {
            return Equals(other as MutableRectangle);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the current mutable values, so it changes whenever the rectangle is changed.
            return HashCode.Combine(X, Y, Width, Height);
        }

        /// <inheritdoc />
        public bool Equals(MutableRectangle other)
        {
            // A MutableRectangle whose width and height are NaN is still equal to itself, through
            // the reference check.
            return ReferenceEquals(this, other) || other != null && X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        }

        /// <summary>
        /// Explicit cast to <see cref="RectD"/>.
        /// </summary>
        /// <param name="rectangle">The <seealso cref="MutableRectangle"/> to cast.</param>
        /// <returns>A new <seealso cref="RectD"/> instance with the same properties.</returns>
        public static explicit operator RectD([NotNull] MutableRectangle rectangle)
        {
            return new RectD(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        /// <summary>
        /// Explicit cast from <see cref="RectD"/>.
        /// </summary>
        /// <param name="rectangle">The <seealso cref="RectD"/> to cast.</param>
        /// <returns>A new <seealso cref="MutableRectangle"/> instance with the same properties.</returns>
        [NotNull]
        public static explicit operator MutableRectangle(RectD rectangle)
        {
            return new MutableRectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        /// <summary>
        /// Creates a new <see cref="RectD"/> instance with a copy of the properties of this instance.
        /// </summary>
        /// <returns>A new <see cref="RectD"/> instance.</returns>
        public RectD ToRectD()
        {
            return new RectD(X, Y, Width, Height);
        }
    }
}
