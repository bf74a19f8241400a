// Missing from the first commit; written from its callers (DrawingEmbedder, ExactSegment, ExactPolygon and
// SweepLineArrangement): the exact geometry kernel of the orthogonal drawing, on points with
// exact homogeneous coordinates (ExactPoint). Doubles are put on a grid of 1/1024 units; orientation
// and order tests use exact arithmetic (ExactInteger), so that the sweep line never errs by rounding.
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;

namespace W3
{
  internal sealed class ExactGeometryKernel : IExactGeometryKernel
  {
    /// <summary>The kernel instance.</summary>
    internal static readonly ExactGeometryKernel p2Ma = new ExactGeometryKernel();

    private const long Scale = 1024;

    private ExactGeometryKernel()
    {
      XNSy = Comparer<ExactPoint>.Create((p, q) => CompareX(p, q) != 0 ? CompareX(p, q) : CompareY(p, q));
      YComparer = Comparer<ExactPoint>.Create(CompareY);
      XComparer = Comparer<ExactPoint>.Create(CompareX);
      // Segments run from their smaller to their greater end under XNSy, so a steeper segment
      // has the greater slope and a vertical one the greatest.
      SlopeComparer = Comparer<ExactSegment>.Create((s, t) => s.DeltaSecond.Multiply(t.DeltaFirst).Subtract(t.DeltaSecond.Multiply(s.DeltaFirst)).GetSign());
    }

    /// <summary>The x coordinate.</summary>
    public double pNS7(ExactPoint p) => p.X.ToDouble() / p.W.ToDouble();

    /// <summary>The y coordinate.</summary>
    public double UNSX(ExactPoint p) => p.Y.ToDouble() / p.W.ToDouble();

    public PointD vNSl(ExactPoint p) => new PointD(pNS7(p), UNSX(p));

    public ExactPoint ToExactPoint(double x, double y)
    {
      return new ExactPoint(new ExactInteger((long) Math.Round(x * Scale)), new ExactInteger((long) Math.Round(y * Scale)), new ExactInteger(Scale));
    }

    public ExactPoint ToExactPoint(PointD p) => ToExactPoint(p.X, p.Y);

    /// <summary>Points by x, then by y.</summary>
    public IComparer<ExactPoint> XNSy { get; }

    /// <summary>Points by y alone.</summary>
    public IComparer<ExactPoint> YComparer { get; }

    /// <summary>Points by x alone.</summary>
    public IComparer<ExactPoint> XComparer { get; }

    /// <summary>Segments by slope.</summary>
    public IComparer<ExactSegment> SlopeComparer { get; }

    /// <summary>1 when r lies left of the line from p to q (a left turn), -1 when right, 0 when the three are collinear.</summary>
    public int gNSm(ExactPoint p, ExactPoint q, ExactPoint r)
    {
      IExactNumber a = q.Y.Multiply(r.W).Subtract(r.Y.Multiply(q.W));
      IExactNumber b = q.X.Multiply(r.W).Subtract(r.X.Multiply(q.W));
      IExactNumber c = q.X.Multiply(r.Y).Subtract(r.X.Multiply(q.Y));
      int determinant = p.X.Multiply(a).Subtract(p.Y.Multiply(b).Subtract(p.W.Multiply(c))).GetSign();
      return determinant * p.W.GetSign() * q.W.GetSign() * r.W.GetSign();
    }

    public int gNSm(ExactSegment s, ExactPoint p) => gNSm(s.t2xD, s.L2xw, p);

    /// <summary>Whether p, q, r make a left turn.</summary>
    public bool FNS3(ExactPoint p, ExactPoint q, ExactPoint r) => gNSm(p, q, r) > 0;

    /// <summary>Whether p, q, r make a right turn.</summary>
    public bool MNSY(ExactPoint p, ExactPoint q, ExactPoint r) => gNSm(p, q, r) < 0;

    /// <summary>Whether p, q, r lie on one line.</summary>
    public bool xNS1(ExactPoint p, ExactPoint q, ExactPoint r) => gNSm(p, q, r) == 0;

    public ExactSegment CNSA(ExactPoint sp, ExactPoint tp) => new ExactSegment(sp, tp, this);

    /// <summary>Whether the point lies inside the polygon of the points or on its border.</summary>
    public bool YNSg(ExactPoint[] points, ExactPoint point) => new ExactPolygon(points, false, this).q2xN(point) != 2;

    private static int CompareX(ExactPoint p, ExactPoint q)
    {
      return p.X.Multiply(q.W).Subtract(q.X.Multiply(p.W)).GetSign() * p.W.GetSign() * q.W.GetSign();
    }

    private static int CompareY(ExactPoint p, ExactPoint q)
    {
      return p.Y.Multiply(q.W).Subtract(q.Y.Multiply(p.W)).GetSign() * p.W.GetSign() * q.W.GetSign();
    }
  }
}
