using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Router;

/// <summary>
/// An orthogonal interval is composed of two components:
/// <ol>
/// <li>An <em>orthogonal</em> location on the minor axis. E.g., given a vertical
/// interval, this is the x-location of this interval.</li>
/// <li>An axis-parallel range ({@link Interval}) on the major axis. E.g., given a
/// vertical interval, this is the y-range of this interval.</li>
/// </ol>
/// </summary>
[Serializable]
public sealed class OrthogonalInterval {
	/// <summary>
	/// Returns whether this interval is vertical or horizontal.
	/// </summary>
	/// <returns><code>true</code> for vertical intervals, <code>false</code> for horizontal ones.</returns>
	public bool Vertical { get; }

	public double Minimum {
		get {
			return Range.Minimum;
		}
	}

	public double Maximum {
		get {
			return Range.Maximum;
		}
	}

	public double Size {
		get {
			return Range.Maximum - Range.Minimum;
		}
	}

	/// <summary>
	/// Returns the range along the orthogonal axis.
	/// </summary>
	/// <returns>the range along the axis.</returns>
	[NotNull]
	public Interval Range { get; }

	/// <summary>
	/// Return the location of this interval along the axis of movement.
	/// </summary>
	/// <returns>the location of this interval along the axis.</returns>
	public double Location { get; }

	[NotNull]
	public PointD Center {
		get {
			// Range.Center is on the major axis, so it becomes y for a vertical interval and x for
			// a horizontal one.
			var r = Range.Center;
			if (Vertical) {
				return new PointD(Location, r);
			}
			else {
				return new PointD(r, Location);
			}
		}
	}

	/// <summary>
	/// Constructor for given end points.
	/// </summary>
	internal OrthogonalInterval(double p1x, double p1y, double p2x, double p2y) {
		// Equal extents on both axes leave the orientation undecided, so diagonal and zero-length
		// segments are rejected, e.g. (0,0)-(3,3) or (2,2)-(2,2). The comparison is exact, so
		// (0,0)-(3,3.0000001) passes as vertical.
		if (Math.Abs(p1y - p2y) == Math.Abs(p1x - p2x)) {
			throw new InvalidOperationException("Not able to calculate the orientation.");
		}
		// The longer extent picks the axis, so a slightly skewed segment like (0,0)-(0.1,5) counts
		// as vertical. The small offset along the minor axis is dropped.
		Vertical = (Math.Abs(p1x - p2x) < Math.Abs(p1y - p2y));
		Range = Vertical ? new Interval(p1y, p2y) : new Interval(p1x, p2x);
		// Only the first point's minor coordinate is kept as the location; any difference from the
		// second point's coordinate is lost.
		Location = Vertical ? p1x : p1y;
	}

    /// <summary>
    /// Constructor that sets the properties of this interval according to the specified arguments.
    /// </summary>
    /// <param name="from">Where the interval starts.</param>
    /// <param name="to">Where the interval stops.</param>
    /// <param name="location">Where the interval is located orthogonally.</param>
    /// <param name="isVertical">Whether the interval is vertical or not.</param>
    public OrthogonalInterval(double from, double to, double location, bool isVertical) : this(new Interval(from, to), location, isVertical) {
    }

	public OrthogonalInterval([NotNull] Interval range, double location, bool isVertical) {
        // The null check throws ArgumentException, not ArgumentNullException, so callers catching
        // the null-specific type will miss it.
        if (range == null) { throw new ArgumentException("range must not be null");
        }

        Range = range;
		Location = location;
		Vertical = isVertical;
	}

	/// <summary>
	/// Returns whether this interval crosses with the given interval,
	/// i.e., whether the specified interval is in the same
	/// range as this.location of this interval and vice versa.
	/// </summary>
	/// <param name="other">the {@link OrthogonalInterval} to check for
	/// a cross with
	/// </param>
	/// <returns>true if the intervals cross, false if they are parallel</returns>
	public bool Crosses([NotNull] OrthogonalInterval other) {
		// Crossing needs one vertical and one horizontal interval. Parallel intervals throw here
		// rather than return false, despite what the return doc says.
		if (Vertical == other.Vertical) {
			throw new ArgumentException("orthogonal intervals have same orientation");
		}
		// Both tests must hold: the other interval's location falls in this range, and this
		// location falls in the other range.
		return Range.Contains(other.Location) && other.Range.Contains(Location);
	}

	/// <summary>
	/// Returns the distance between the specified orthogonal interval and this interval.
	/// </summary>
	/// <param name="other">the {@link OrthogonalInterval} to determine the distance to.
	/// The intervals need to have the same orientation, i.e. both need to be
	/// {@link OrthogonalInterval#isVertical() vertical} or {@link OrthogonalInterval#isHorizontal() horizontal}.</param>
	/// <returns>the distance, if the two intervals overlap, then the distance is zero.</returns>
	public double DistanceTo([NotNull] OrthogonalInterval other) {
		if (Vertical != other.Vertical) {
			throw new ArgumentException("orthogonal intervals have different orientation");
		}
		return Range.DistanceTo(other.Range);
	}

	/// <summary>
	/// Returns the manhattan distance between the specified orthogonal interval and this interval.
	/// </summary>
	/// <param name="other">the {@link OrthogonalInterval} to determine the distance to.</param>
	/// <returns>the manhattan distance between the two intervals.</returns>
	public double ManhattanDistanceTo([NotNull] OrthogonalInterval other) {
		if (Vertical != other.Vertical) {
			// For crossing orientations, each interval's range is measured to the other's fixed
			// location. A vertical x=5, y 0..10 and a horizontal y=12, x 7..9 give 2 + 2 = 4.
			return Range.DistanceTo(other.Location) + other.Range.DistanceTo(Location);
		}
		else {
			// For parallel intervals, the gap along the major axis is added to the offset between
			// locations. The two intervals y 0..10 at x=0 and y 13..15 at x=4 give 3 + 4 = 7.
			return Range.DistanceTo(other.Range) + Math.Abs(Location - other.Location);
		}
	}

	internal double LocationDistanceTo(OrthogonalInterval other) {
		if (Vertical != other.Vertical) {
			throw new ArgumentException("orthogonal intervals have different orientation");
		}
		return Math.Abs(Location - other.Location);
	}

	/// <summary>
	/// Returns whether this interval intersects the specified orthogonal interval.
	/// The intervals need to have the same orientation, i.e. both need to be
	/// {@link OrthogonalInterval#isVertical() vertical} or
	/// {@link OrthogonalInterval#isHorizontal() horizontal}.
	/// </summary>
	/// <param name="other">the {@link OrthogonalInterval} to check if it intersects with this instance.</param>
	/// <param name="minIntersection">the minimum intersection passed on to the range comparison</param>
	/// <returns>true iff this interval and the given interval intersect</returns>
	public bool Intersects([NotNull] OrthogonalInterval other, double minIntersection = 0.0) {
		if (Vertical != other.Vertical) {
			throw new ArgumentException("orthogonal intervals have different orientation");
		}

		return Range.Intersects(other.Range, minIntersection);
	}

	/// <summary>
	/// Returns <code>true</code> iff this interval is completely <em>covered</em> by the given interval.
	/// The intervals need to have the same orientation, i.e. both need to be
	/// {@link OrthogonalInterval#isVertical() vertical} or
	/// {@link OrthogonalInterval#isHorizontal() horizontal}.
	/// </summary>
	public bool CoveredBy([NotNull] OrthogonalInterval other) {
		if (Vertical != other.Vertical) {
			throw new ArgumentException("orthogonal intervals have different orientation");
		}

		// The fixed tolerance lets ends that differ by rounding noise still count as covered.
		return Range.CoveredBy(other.Range, 1e-06);
	}

	/// <summary>
	/// Returns whether the range of this interval is the same as the range of the other interval.
	/// A tolerance of 1e-6 is used to compare the values.
	/// The intervals need to have the same orientation, i.e. both need to be
	/// {@link OrthogonalInterval#isVertical() vertical} or
	/// {@link OrthogonalInterval#isHorizontal() horizontal}.
	/// </summary>
	/// <param name="other">the interval to compare the range to</param>
	/// <returns><code>true</code> iff this interval range is approximately the same as the other one</returns>
	public bool HasSameRange([NotNull] OrthogonalInterval other) {
		if (Vertical != other.Vertical) {
			throw new ArgumentException("orthogonal intervals have different orientation");
		}

		return Range.HasSameRange(other.Range, 1e-06);
	}

	/// <summary>
	/// Intersects this interval with the given one and returns the result as interval.
	/// </summary>
	/// <returns>This interval's intersection with the given interval as new instance.</returns>
	[CanBeNull]
	public static OrthogonalInterval CalculateIntersection([NotNull] OrthogonalInterval i1, [NotNull] OrthogonalInterval i2) {
		if (i1.Vertical != i2.Vertical) {
			throw new System.ArgumentException("orthogonal intervals have different orientation");
		}
		var u = Interval.CalculateIntersection(i1.Range, i2.Range);
		if (u == null) {
			return null;
		}
		// The result takes i2's location and drops i1's, so with two intervals at different
		// locations the argument order changes the result. A null range intersection is passed on
		// as null.
		return new OrthogonalInterval(u.Minimum, u.Maximum, i2.Location, i2.Vertical);
	}

	/// <summary>
	/// Calculate the union of this interval with the given one and returns the result as interval.
	/// <p>The target must to intersect with this interval or must be located axis-parallel.</p>
	/// @return This interval's union with the given interval as new instance
	/// </summary>
	[NotNull]
	public static OrthogonalInterval CalculateUnion([NotNull] OrthogonalInterval i1, [NotNull] OrthogonalInterval i2) {
		if (i1.Vertical != i2.Vertical) {
			throw new System.ArgumentException("orthogonal intervals have different orientation");
		}

		
		var u = Interval.CalculateUnion(i1.Range, i2.Range);
		
		// As with the intersection, the location comes from i2 only. The union is taken on the
		// ranges alone, so the two locations are never compared.
		return new OrthogonalInterval(u.Minimum, u.Maximum, i2.Location, i2.Vertical);
	}

	public override string ToString() {
		return "OrthogonalInterval{range=" + Range + ", location=" + Location + ", isVertical=" + Vertical + "}";
	}

	/// <summary>
	/// Start and end follow Minimum and Maximum, not the order of the points passed to the
	/// constructor, so "end" is always the larger coordinate.
	/// </summary>
	private double EndY() {
		if (!Vertical) {
			return Location;
		}
		return Maximum;
	}

	private double EndX() {
		if (!Vertical) {
			return Maximum;
		}
		return Location;
	}

	private double StartY() {
		if (!Vertical) {
			return Location;
		}
		return Minimum;
	}

	private double StartX() {
		if (!Vertical) {
			return Minimum;
		}
		return Location;
	}

	internal static bool ContainsAnyEndPoint(RectD rect, OrthogonalInterval interval) {
		var i = interval.StartX();
		var j = interval.StartY();
		var l = interval.EndX();
		var k = interval.EndY();
		
		// True if at least one end point passes the rectangle test. For both end points, use
		// ContainsBothEndPoints.
		return W3.RectangleOps.Contains(rect, i, j) || W3.RectangleOps.Contains(rect, l, k);
	}
	
	internal static bool ContainsBothEndPoints(RectD rect, OrthogonalInterval interval) {
		var  i = interval.StartX();
		var j = interval.StartY();
		var l = interval.EndX();
		var k = interval.EndY();
		return W3.RectangleOps.Contains(rect, i, j) && W3.RectangleOps.Contains(rect, l, k);
	}
}
