using System;
using System.ComponentModel;
using System.Reflection;
using zaldaNia.Annotations;
using zaldaNia.Support;

namespace zaldaNia.Geometry
{
  /// <summary>
  /// A 2D size in double precision.
  /// </summary>
  [Obfuscation(Exclude = true, StripAfterObfuscation = false, ApplyToMembers = false)]
  [GraphML.GraphML(Name = "SizeD")]
  [TypeConverter(typeof(SizeDConverter))]
  public readonly struct SizeD :
    ISize,
    IEquatable<SizeD>
  {
    /// <summary>
    /// Represents an empty size.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    [GraphML.GraphML(Name = "Empty")]
    public static readonly SizeD Empty = new SizeD(-1, -1);

    /// <summary>
    /// Unlike Empty, a zero size is not empty, since its sides are not negative.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    [GraphML.GraphML(Name = "Zero")]
    public static readonly SizeD Zero = new SizeD(0, 0);

    /// <summary>
    /// Represents an infinitely large size.
    /// </summary>
    /// <remarks>
    /// This sizes initial values are <see cref="F:System.Double.PositiveInfinity" />.
    /// </remarks>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    [GraphML.GraphML(Name = "Infinite")]
    public static readonly SizeD Infinite = new SizeD(double.PositiveInfinity, double.PositiveInfinity);

    /// <summary>
    /// Negative width or height marks a size as empty; infinite components are allowed and are not
    /// empty.
    /// </summary>
    private readonly double _width;
    private readonly double _height;

    /// <summary>
    /// Initializes a new instance of <see cref="SizeD"/>.
    /// </summary>
    /// <param name="width">The width.</param>
    /// <param name="height">The height.</param>
    public SizeD(double width, double height)
    {
      _width = width;
      _height = height;
    }

    /// <summary>
    /// Gets the width of this size.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public double Width => _width;

    /// <summary>
    /// Gets the height of this size.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public double Height => _height;

    /// <summary>
    /// Returns the area of the size's dimensions.
    /// </summary>
    /// <returns>
    /// A double that is greater than or equal to zero or <see cref="double.PositiveInfinity"/> if the size is infinite.
    /// </returns>
    public double Area => !IsEmpty() ? Width * Height : 0;

    /// <summary>
    /// Determines whether this size is not empty and Width and Height are finite.
    /// </summary>
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    public bool IsFinite() => !IsEmpty() && Width.IsFinite() && Height.IsFinite();

    /// <summary>
    /// Returns whether this size is the empty size <see cref="Empty"/>.
    /// </summary>
    /// <returns>
    /// Returns <see langword="true"/> if and only if <code>Width &lt; 0 || Height &lt; 0</code>.
    /// </returns>
    public bool IsEmpty() => Width < 0 || Height < 0;

    /// <summary>
    /// Determines whether this size is empty or has only finite values.
    /// </summary>
    /// <returns>
    /// A value of <see langword="true"/> if this size is empty or <c>Width</c> and <c>Height</c> are finite.
    /// </returns>
    internal bool IsWellDefined() => IsEmpty() || Width.IsFinite() && Height.IsFinite();

    /// <summary>
    /// Compares two instances for equality.
    /// </summary>
    public static bool operator ==(SizeD size1, SizeD size2)
      => size1.Width == size2.Width && size1.Height == size2.Height;

    /// <summary>
    /// Returns a <see cref="SizeD"/> representing this instance multiplied by a factor.
    /// </summary>
    public static SizeD operator *(SizeD size, double factor) => new SizeD(size.Width * factor, size.Height * factor);

    /// <summary>
    /// Returns a <see cref="SizeD"/> representing this instance multiplied by a factor.
    /// </summary>
    public static SizeD operator *(double factor, SizeD size) => new SizeD(size.Width * factor, size.Height * factor);

    /// <summary>
    /// Returns a <see cref="SizeD"/> representing this instance divided by a factor.
    /// </summary>
    public static SizeD operator /(SizeD size, double factor) => new SizeD(size.Width / factor, size.Height / factor);

    /// <summary>
    /// Compares two instances for inequality.
    /// </summary>
    public static bool operator !=(SizeD p1, SizeD p2)
      => !(p1 == p2);

    #region MutableSize conversion

    /// <summary>
    /// Provides a mutable size instance with the same layout as this instance.
    /// </summary>
    [NotNull]
    public MutableSize ToMutableSize() => new MutableSize(Width, Height);

    #endregion

    /// <summary>
    /// Gets a string representation for this instance.
    /// </summary>
    /// <returns>A <see cref="string"/> that represents this instance.</returns>
    public override string ToString()
    {
      return $"{nameof(SizeD)} [Width: {Width}, Height: {Height}]";
    }

    /// <inheritdoc />
    public bool Equals(SizeD other)
    {
      return other.Width == Width && other.Height == Height;
    }

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <returns>
    /// true if the specified object  is equal to the current object; otherwise, false.
    /// </returns>
    /// <param name="other">The object to compare with the current object. </param>
    /// <filterpriority>2</filterpriority>
    public override bool Equals(object other)
    {
      if (other == null)
      {
        return false;
      }
      return other.GetType() == typeof(SizeD) && Equals((SizeD)other);
    }

    /// <summary>
    /// Serves as a hash function for a particular type. 
    /// </summary>
    /// <returns>
    /// A hash code for the current Object.
    /// </returns>
    public override int GetHashCode()
    {
      // Consistent with Equals: equal components hash the same; NaN values never compare equal
      // anyway.
      return HashCode.Combine(Width, Height);
    }

    /// <summary>
    /// Returns a size instance representing the maximum width and maximum height of the
    /// given sizes.
    /// </summary>
    public static SizeD Max(SizeD size1, SizeD size2)
      => new SizeD(Math.Max(size1.Width, size2.Width), Math.Max(size1.Height, size2.Height));

    /// <summary>
    /// Returns a size instance representing the minimum width and minimum height of the
    /// given sizes.
    /// </summary>
    public static SizeD Min(SizeD size1, SizeD size2)
      => new SizeD(Math.Min(size1.Width, size2.Width), Math.Min(size1.Height, size2.Height));

    /// <summary>
    /// Returns a <see cref="SizeD"/> representing the specified <paramref name="size"/> multiplied by a <paramref name="factor"/>.
    /// </summary>
    public static SizeD Multiply(SizeD size, double factor) => size * factor;

    /// <summary>
    /// Returns a <see cref="SizeD"/> representing the specified <paramref name="size"/> divided by a <paramref name="factor"/>.
    /// </summary>
    public static SizeD Divide(SizeD size, double factor) => size / factor;
  }
}
