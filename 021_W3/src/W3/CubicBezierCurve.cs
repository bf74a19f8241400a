// Missing from the first commit; written from its callers: a cubic Bezier curve given by four
// control points, as the curved-edge router builds, samples and tests it against obstacles.
namespace W3
{
  using System;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class CubicBezierCurve
  {
    /// <summary>The number of straight pieces a curve is sampled into.</summary>
    private const int Steps = 20;

    private readonly PointD[] controlPoints;
    private bool straight;

    internal CubicBezierCurve(PointD[] controlPoints)
    {
      this.controlPoints = (PointD[])controlPoints.Clone();
    }

    internal CubicBezierCurve(PointD p0, PointD p1, PointD p2, PointD p3) : this(new[] { p0, p1, p2, p3 })
    {
    }

    /// <summary>The control point at the index (0 is the start, 3 the end).</summary>
    internal PointD GxE(int index)
    {
      return controlPoints[index];
    }

    /// <summary>Whether the curve was made as a straight line.</summary>
    internal bool QxY()
    {
      return straight;
    }

    internal void fx1(bool value)
    {
      straight = value;
    }

    /// <summary>The point of the curve at the parameter t in [0, 1].</summary>
    private PointD PointAt(double t)
    {
      double u = 1 - t;
      double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
      return new PointD(
        a * controlPoints[0].X + b * controlPoints[1].X + c * controlPoints[2].X + d * controlPoints[3].X,
        a * controlPoints[0].Y + b * controlPoints[1].Y + c * controlPoints[2].Y + d * controlPoints[3].Y);
    }

    /// <summary>Adds the inner sample points of the curve (its ends left out) to the list.</summary>
    internal void nxG(YList<PointD> points)
    {
      for (int i = 1; i < Steps; i++)
      {
        points.Add(PointAt((double)i / Steps));
      }
    }

    /// <summary>The curve as a polyline: the start, the inner samples unless it is straight, and the end.</summary>
    internal PointD[] ToPolyline()
    {
      var points = new YList<PointD>();
      points.Add(controlPoints[0]);
      if (!straight)
      {
        nxG(points);
      }
      points.Add(controlPoints[3]);
      return points.ToArray();
    }

    /// <summary>The bounds of the control points, which hold the whole curve.</summary>
    internal RectD Cxu()
    {
      return new RectD(controlPoints[0], controlPoints[1]) + new RectD(controlPoints[2], controlPoints[3]);
    }

    /// <summary>Whether the curve comes closer than the margin to the segment from p0 to p1.</summary>
    internal bool hxM(PointD p0, PointD p1, double margin)
    {
      PointD[] points = ToPolyline();
      for (int i = 0; i + 1 < points.Length; i++)
      {
        if (SegmentDistance(points[i], points[i + 1], p0, p1) < margin)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>Whether the curve comes closer than the margin to the other curve.</summary>
    internal bool zxx(CubicBezierCurve other, double margin)
    {
      PointD[] points = other.ToPolyline();
      for (int i = 0; i + 1 < points.Length; i++)
      {
        if (hxM(points[i], points[i + 1], margin))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>Whether the curve crosses the rectangle enlarged by the margin.</summary>
    internal bool Bxr(RectD rectangle, double margin)
    {
      RectD box = rectangle.GetEnlarged(margin);
      PointD[] points = ToPolyline();
      for (int i = 0; i + 1 < points.Length; i++)
      {
        if (LineSegment.BoxIntersectsSegment(box, points[i], points[i + 1]))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>Whether the curve crosses the oriented rectangle, with the margin as tolerance.</summary>
    internal bool Mxo(OrientedRectangle rectangle, double margin)
    {
      PointD[] points = ToPolyline();
      for (int i = 0; i + 1 < points.Length; i++)
      {
        if (rectangle.Intersects(points[i], points[i + 1], margin))
        {
          return true;
        }
      }
      return false;
    }

    private static double SegmentDistance(PointD a0, PointD a1, PointD b0, PointD b1)
    {
      if (LineSegment.GetIntersection(new LineSegment(a0, a1), new LineSegment(b0, b1)) != null)
      {
        return 0;
      }
      return Math.Min(
        Math.Min(a0.DistanceToSegment(b0, b1), a1.DistanceToSegment(b0, b1)),
        Math.Min(b0.DistanceToSegment(a0, a1), b1.DistanceToSegment(a0, a1)));
    }

    /// <summary>The point of the curve at the parameter t in [0, 1].</summary>
    internal PointD GetPoint(double t) => PointAt(t);
  }
}
