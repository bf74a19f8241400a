/*
 * Keeps a closed polygon as a cleaned, cyclic vertex list with its bounding box fixed at
 * construction, and answers area, overlap, containment, distance, offset and self-intersection
 * queries on it. ContainsStrict chains the box test, DistanceToBoundary and an even-odd crossing
 * count. Offset reads SignedArea for orientation and passes its new vertices back through the
 * constructor, so it can throw the same way.
 */
using System.Diagnostics;

namespace zalrora.Helpers.CircuitLines;

// A closed polygon whose bounding box is cached on construction.

public sealed class Polygon
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly IReadOnlyList<P> _points;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly double _minX;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly double _minY;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly double _maxX;

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private readonly double _maxY;

	public Polygon(IEnumerable<P> points)
	{
		List<P> list = new List<P>();
		foreach (P point in points)
		{
			// A vertex within 1E-09 of the previously kept one is skipped, and the next step drops
			// a last vertex equal to the first. So (0,0),(1,0),(1,1),(0,0) keeps three vertices,
			// while (0,0),(1,0),(0,0) keeps two and throws.
			if (list.Count == 0 || (list[list.Count - 1] - point).Length > 1E-09)
			{
				list.Add(point);
			}
		}
		if (list.Count > 1 && (list[0] - list[list.Count - 1]).Length <= 1E-09)
		{
			list.RemoveAt(list.Count - 1);
		}
		if (list.Count < 3)
		{
			throw new ArgumentException(ar.ys(-2141182899));
		}
		_points = list;
		_minX = list.Min((P p) => p.X);
		_minY = list.Min((P p) => p.Y);
		_maxX = list.Max((P p) => p.X);
		_maxY = list.Max((P p) => p.Y);
	}

	public IReadOnlyList<P> Points => _points;

	public double MinX => _minX;

	public double MinY => _minY;

	public double MaxX => _maxX;

	public double MaxY => _maxY;

	public static Polygon Rect(double minX, double minY, double maxX, double maxY)
	{
		return new Polygon(new P[4]
		{
			new P(minX, minY),
			new P(maxX, minY),
			new P(maxX, maxY),
			new P(minX, maxY)
		});
	}

	public double SignedArea
	{
		get
		{
			double sum = 0.0;
			for (int i = 0; i < Points.Count; i++)
			{
				sum += Points[i].Cross(Points[(i + 1) % Points.Count]);
			}
			return sum / 2.0;
		}
	}

	/// <summary>
	/// Inclusive on every side, so boxes that only touch count as overlapping, e.g. a MaxX of 2
	/// against a query minX of 2.
	/// </summary>
	public bool BoxOverlaps(double minX, double minY, double maxX, double maxY)
	{
		if (MaxX >= minX && MinX <= maxX && MaxY >= minY)
		{
			return MinY <= maxY;
		}
		return false;
	}

	/// <summary>
	/// Points within eps of an edge count as outside. The crossing test divides by b.Y - a.Y only
	/// after the straddle check has passed, so horizontal edges never reach the division.
	/// </summary>
	public bool ContainsStrict(P p, double eps)
	{
		if (p.X < MinX - eps || p.X > MaxX + eps || p.Y < MinY - eps || p.Y > MaxY + eps)
		{
			return false;
		}
		if (DistanceToBoundary(p) <= eps)
		{
			return false;
		}
		bool inside = false;
		int i = 0;
		int j = Points.Count - 1;
		for (; i < Points.Count; j = i, i++)
		{
			P a = Points[i];
			P b = Points[j];
			if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
			{
				inside = !inside;
			}
		}
		return inside;
	}

	public double DistanceToBoundary(P p)
	{
		double distance = double.MaxValue;
		for (int i = 0; i < Points.Count; i++)
		{
			distance = Math.Min(distance, Geom.DistanceToSegment(p, Points[i], Points[(i + 1) % Points.Count]));
		}
		return distance;
	}

	public Polygon Offset(double d)
	{
		if (Math.Abs(d) < 1E-12)
		{
			return this;
		}
		IReadOnlyList<P> points = Points;
		bool counterClockwise = SignedArea > 0.0;
		double distance = Math.Abs(d);
		List<P> list = new List<P>(points.Count + 4);
		for (int i = 0; i < points.Count; i++)
		{
			P start = points[(i - 1 + points.Count) % points.Count];
			P p = points[i];
			P end = points[(i + 1) % points.Count];
			P incoming = (p - start).Normalized();
			P outgoing = (end - p).Normalized();
			// The normal points away from the interior for either orientation, e.g. the
			// counter-clockwise edge (0,0)->(1,0) gives (0,-1), so a positive d grows the polygon.
			P inward = InwardNormal(start, p, counterClockwise);
			P inward2 = InwardNormal(p, end, counterClockwise);
			bool convex = ((!counterClockwise) ? (incoming.Cross(outgoing) < 0.0) : (incoming.Cross(outgoing) > 0.0)) == d > 0.0;
			// The miter shift is (n1+n2)*d/(1+n1·n2); at a right angle n1·n2 is 0 and the shift
			// has length d·√2. A convex corner whose miter would pass 4·|d| gets two bevel
			// vertices instead; any other long miter is clamped to 4·|d|.
			double denominator = 1.0 + inward.Dot(inward2);
			if ((denominator < 1E-06 || (inward + inward2).Length / denominator > 4.0) && convex)
			{
				list.Add(p + inward * d + incoming * distance);
				list.Add(p + inward2 * d - outgoing * distance);
				continue;
			}
			P shift;
			if (denominator < 1E-06)
			{
				shift = inward * d;
			}
			else
			{
				shift = (inward + inward2) * (d / denominator);
				double limit;
				if (shift.Length > (limit = distance * 4.0))
				{
					shift = shift.Normalized() * limit;
				}
			}
			list.Add(p + shift);
		}
		return new Polygon(list);
	}

	public bool IsSimple()
	{
		// Compares each edge with each later non-adjacent edge, also skipping the first and last
		// edges, which share vertex 0; a box test runs before Geom.SegmentsIntersect. A triangle
		// has no such pair and is always reported simple.
		int count = Points.Count;
		for (int i = 0; i < count; i++)
		{
			P a1 = Points[i];
			P a2 = Points[(i + 1) % count];
			for (int j = i + 1; j < count; j++)
			{
				if (j != i + 1 && (i != 0 || j != count - 1))
				{
					P b1 = Points[j];
					P b2 = Points[(j + 1) % count];
					if (!(Math.Max(a1.X, a2.X) < Math.Min(b1.X, b2.X) || Math.Max(b1.X, b2.X) < Math.Min(a1.X, a2.X) || Math.Max(a1.Y, a2.Y) < Math.Min(b1.Y, b2.Y) || Math.Max(b1.Y, b2.Y) < Math.Min(a1.Y, a2.Y)) && Geom.SegmentsIntersect(a1, a2, b1, b2))
					{
						return false;
					}
				}
			}
		}
		return true;
	}

	private static P InwardNormal(P a, P b, bool counterClockwise)
	{
		P direction = (b - a).Normalized();
		return counterClockwise ? new P(direction.Y, 0.0 - direction.X) : new P(0.0 - direction.Y, direction.X);
	}
}
