namespace zaldaNia.Layout.Router;

using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;

/// <summary>
/// Represents an interval of real values containing all values between (inclusive) its minimum and maximum bound.
/// </summary>
[Serializable]
public sealed class Interval
{
  /// <summary>
  /// The constructor orders its two arguments, so minimum is never greater than maximum.
  /// </summary>
  private readonly double minimum;  // inclusive lower bound
  private readonly double maximum;  // inclusive upper bound

  /// <summary>
  /// Creates an interval based on two values.
  /// </summary>
  /// <param name="bound1">either bound of the interval</param>
  /// <param name="bound2">other bound of the interval</param>
  public Interval(double bound1, double bound2)
  {
    minimum = Math.Min(bound1, bound2);
    maximum = Math.Max(bound1, bound2);
  }

  /// <summary>
  /// Gets the inclusive lower end of the interval.
  /// </summary>
  public double Minimum
  {
    get { return minimum; }
  }

  /// <summary>
  /// Gets the inclusive upper end of the interval.
  /// </summary>
  public double Maximum
  {
    get { return maximum; }
  }

  /// <summary>
  /// Gets the central point of the interval.
  /// </summary>
  public double Center
  {
    // For example, [2, 6] has centre 4.
    get { return 0.5 * (Minimum + Maximum); }
  }

  /// <summary>
  /// Checks whether the given value is element of the interval.
  /// </summary>
  /// <param name="value">The value to check for containment.</param>
  public bool Contains(double value)
  {
    // Both ends are included, so [2, 6] contains 2 and 6.
    return value >= Minimum && value <= Maximum;
  }

  /// <summary>
  /// Gets the size of the interval, which is defined as <code>Maximum - Minimum</code>.
  /// </summary>
  public double Size
  {
    // Never negative, because the constructor orders the bounds; a single-point interval has size
    // 0.
    get { return Maximum - Minimum; }
  }
  
  /// <summary>
  /// Tests to see if this interval intersects the given interval.
  /// </summary>
  /// <param name="other">the given interval</param>
  /// <param name="minIntersection">the minimal length of intersection to regard it as having one</param>
  /// <returns><code langword="true"/> if the intervals intersect by at least the length <paramref name="minIntersection"/></returns>
  public bool Intersects([NotNull] Interval other, double minIntersection = 0)
  {
    // With minIntersection 0, intervals that only touch intersect: [0, 2] and [2, 5] do. With
    // minIntersection 1 they do not, because 0 + 1 <= 5 holds but 2 - 1 >= 2 fails.
    return (Minimum + minIntersection <= other.Maximum) && (Maximum - minIntersection >= other.Minimum);
  }

  /// <summary>
  /// Calculates the distance between this interval and a given value.
  /// </summary>
  /// <param name="value">the given value</param>
  /// <returns>The distance is 0 if the value is element of the interval, else the closest distance to its bounds</returns>
  public double DistanceTo(double value)
  {
    // For example, [2, 6] is 1 away from 1 and 3 away from 9.
    if (value < Minimum)
    {
      return Minimum - value;
    }

    if (value > Maximum)
    {
      return value - Maximum;
    }

    return 0;
  }

  /// <summary>
  /// Calculates the distance between this interval and another interval.
  /// </summary>
  /// <param name="other">the interval to which the distance is calculated</param>
  /// <returns>The distance is 0 if the intervals intersect, else the distance between their closest bounds</returns>
  public double DistanceTo([NotNull] Interval other)
  {
    // For example, [0, 2] and [5, 8] are 3 apart; intervals that touch are 0 apart.
    if (Maximum < other.Minimum)
    {
      return other.Minimum - Maximum;
    }

    if (Minimum > other.Maximum)
    {
      // this interval is completely to the right of the other
      return Minimum - other.Maximum;
    }
    // The intervals intersect
    return 0;
  }

  /// <summary>
  /// Returns if and only if this interval is covered by a range of values.
  /// </summary>
  /// <param name="other">the given range</param>
  /// <returns><code langword="true"/> if both bounds of this interval have a distance of at most <paramref name="eps"/> to the given range or if the bounds are inside the given interval</returns>
  public bool CoveredBy([NotNull] Interval other, double eps = 1e-6)
  {
    // The tolerance lets rounding put the bounds up to eps outside and still count as covered:
    // [0.0000005, 10] is covered by [0.000001, 10].
    return (other.Minimum - eps) <= Minimum && (other.Maximum + eps) >= Maximum;
  }
  
  /// <summary>
  /// Returns the closest point within this interval to the given value.
  /// </summary>
  /// <param name="value">the given value</param>
  /// <returns><paramref name="value"/> if value is within this interval</returns>
  public double GetClosest(double value)
  {
    if (value < Minimum)
    {
      return Minimum;
    }
    // Clamps the value, so [2, 6] gives 2 for 0, 6 for 9 and 4 for 4.
    return value > Maximum ? Maximum : value;
  }

  /// <summary>
  /// Returns if and only if this interval lies completely to the left or top of the given interval.
  /// </summary>
  public bool IsLessThan([NotNull] Interval other)
  {
    // Strict comparison, so intervals that touch are neither less nor greater than each other.
    return Maximum < other.Minimum;
  }

  /// <summary>
  /// Returns if and only if this interval lies completely to the right or below of the given interval.
  /// </summary>
  public bool IsGreaterThan([NotNull] Interval other)
  {
    return Minimum > other.Maximum;
  }

  /// <inheritdoc/>
  public override string ToString()
  {
    return "[" + Minimum + ", " + Maximum + "]";
  }

  /// <summary>
  /// Compares this Interval to another Interval taking numerical imprecision into account.
  /// </summary>
  public bool HasSameRange([NotNull] Interval other, double eps = 1e-6)
  {
    // Unlike Equals, this allows each bound to differ by less than eps.
    return Math.Abs(Minimum - other.Minimum) < eps && Math.Abs(Maximum - other.Maximum) < eps;
  }

  /// <summary>
  /// Calculates the intersection of two intervals.
  /// </summary>
  /// <param name="i1">first operand</param>
  /// <param name="i2">second operand</param>
  /// <returns>An interval, if and only if <paramref name="i1"/> and <paramref name="i2"/> intersect</returns>
  [CanBeNull]
  public static Interval CalculateIntersection([NotNull] Interval i1, [NotNull] Interval i2)
  {
    if (!i1.Intersects(i2))
    {
      return null;
    }
    // Non-null only when the intervals intersect: [0, 4] and [2, 6] give [2, 4], and touching
    // intervals give a single point.
    return new Interval(Math.Max(i1.Minimum, i2.Minimum), Math.Min(i1.Maximum, i2.Maximum));
  }

  /// <summary>
  /// Calculates the union of two intervals.
  /// </summary>
  /// <param name="i1">first operand</param>
  /// <param name="i2">second operand</param>
  /// <returns>an interval that represents the union of two given intervals</returns>
  [NotNull]
  public static Interval CalculateUnion([NotNull] Interval i1, [NotNull] Interval i2)
  {
    // Includes any gap: [0, 1] and [3, 4] give [0, 4].
    return new Interval(Math.Min(i1.Minimum, i2.Minimum), Math.Max(i1.Maximum, i2.Maximum));
  }

  /// <summary>
  /// Computes the union of a given interval and a value. The resulting interval represents the union of the range of the values represented
  /// by the given interval and a single double value.
  /// </summary>
  /// <param name="interval">The coordinate range</param>
  /// <param name="value">The double value to combine with the range</param>
  /// <returns>The smallest coordinate range that increases the given range at most to include the given value</returns>
  [NotNull]
  public static Interval CalculateUnion([NotNull] Interval interval, double value)
  {
    return new Interval(Math.Min(interval.Minimum, value), Math.Max(interval.Maximum, value));
  }

  /// <summary>
  /// Computes the bridge of two intervals.
  /// </summary>
  /// <returns><code langword="null"/> if the intervals overlap, the bridge else</returns>
  [CanBeNull]
  public static Interval CalculateBridge([NotNull] Interval i1, [NotNull] Interval i2)
  {
    // For separate intervals the gap is spanned: [0, 2] and [5, 8] give [2, 5].
    double min = Math.Min(i1.Maximum, i2.Maximum);
    double max = Math.Max(i1.Minimum, i2.Minimum);
    // Overlapping intervals have no gap and give null; touching ones give a single point of size
    // 0.
    if (min > max)
    {
      return null;
    }
    return new Interval(min, max);
  }

  /// <summary>
  /// Computes the spanning rectangle of two intervals.
  /// </summary>
  [NotNull]
  public static RectD CalculateSpanningRectangle([NotNull] Interval horizontal, [NotNull] Interval vertical)
  {
    // Uses the interval sizes as width and height, so [1, 4] with [2, 7] gives a 3 by 5 rectangle
    // at (1, 2).
    return new RectD(horizontal.Minimum, vertical.Minimum, horizontal.Size, vertical.Size);
  }

  /// <inheritdoc/>
  public override bool Equals(object other)
  {
    if (this == other)
    {
      return true;
    }

    if (other is null || GetType() != other.GetType())
    {
      return false;
    }

    var that = (Interval)other;

    // Bounds are compared through ArrayOps.Compare rather than with the == operator.
    if (Compare(that.Maximum, Maximum) != 0)
    {
      return false;
    }

    return Compare(that.Minimum, Minimum) == 0;
  }

  /// <inheritdoc/>
  public override int GetHashCode()
  {
    return HashCode.Combine(Minimum, Maximum);
  }

  private static int Compare(double a, double b)
  {
    return W3.ArrayOps.Compare(a, b);
  }
}
