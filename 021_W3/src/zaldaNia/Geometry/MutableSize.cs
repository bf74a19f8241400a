using System;
using zaldaNia.Annotations;

namespace zaldaNia.Geometry
{
    /// <summary>
    /// Mutable implementation of <see cref="ISize"/>.
    /// </summary>
    public sealed class MutableSize : IMutableSize, ICloneable, IEquatable<MutableSize>
    {
        /// <summary>
        /// Initializes a new instance copying the values from the given instance.
        /// </summary>
        /// <param name="size">Dimension values are read from here.</param>
        public MutableSize([NotNull] ISize size) : this(size.Width, size.Height)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MutableSize"/> class with all zero values.
        /// </summary>
        public MutableSize() : this(0, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MutableSize"/> class with the given dimension values.
        /// </summary>
        /// <param name="width">This instance's width.</param> 
        /// <param name="height">This instance's height.</param>
        public MutableSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        public double Height { get; set; }

        object ICloneable.Clone()
        {
            // A shallow copy is enough because the only state is width and height.
            return MemberwiseClone();
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        /// <returns>An object with the same data.</returns>
        [NotNull]
        public MutableSize Clone()
        {
            return (MutableSize) MemberwiseClone();
        }

        /// <summary>
        /// Implicit cast to <see cref="SizeD"/>.
        /// </summary>
        /// <param name="size">The <seealso cref="MutableSize"/> to cast.</param>
        /// <returns>A new <seealso cref="SizeD"/> instance with the same properties.</returns>
        public static implicit operator SizeD([NotNull] MutableSize size)
        {
            // Implicit, because every MutableSize can be represented as a SizeD.
            return new SizeD(size.Width, size.Height);
        }

        /// <summary>
        /// Explicit cast from <see cref="SizeD"/>.
        /// </summary>
        /// <param name="size">The <seealso cref="SizeD"/> to cast.</param>
        /// <returns>A new <seealso cref="MutableSize"/> instance with the same properties.</returns>
        [NotNull]
        public static explicit operator MutableSize(SizeD size)
        {
            return new MutableSize(size.Width, size.Height);
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
        /// </returns>
        public bool Equals(MutableSize other)
        {
            return other != null && Width == other.Width && Height == other.Height;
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
            return Equals(other as MutableSize);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // Depends on mutable values, so the hash code changes whenever the size is changed.
            return HashCode.Combine(Width, Height);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("{0} [Width: {1}, Height: {2}]", nameof(MutableSize), Width, Height);
        }
    }
}
