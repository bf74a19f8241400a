// Missing from the first commit; written from its callers (P2Rf, ExactSegment, ExactPolygon and
// SweepLineArrangement): the exact geometry kernel of the orthogonal drawing, on points with
// exact homogeneous coordinates (j2MV). Doubles are put on a grid of 1/1024 units; orientation
// and order tests use exact arithmetic (ExactInteger), so that the sweep line never errs by rounding.
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;

namespace W3
{
  internal sealed class o2Mw : H2xZ
  {
    /// <summary>The kernel instance.</summary>
    internal static readonly o2Mw p2Ma = new o2Mw();

    private const long Scale = 1024;

    private o2Mw()
    {
      XNSy = Comparer<j2MV>.Create((p, q) => CompareX(p, q) != 0 ? CompareX(p, q) : CompareY(p, q));
      WNSN = Comparer<j2MV>.Create(CompareY);
      mNSL = Comparer<j2MV>.Create(CompareX);
      // Segments run from their smaller to their greater end under XNSy, so a steeper segment
      // has the greater slope and a vertical one the greatest.
      wNS5 = Comparer<ExactSegment>.Create((s, t) => s.z2xU.NNif(t.F2xT).sNiF(t.z2xU.NNif(s.F2xT)).MNi0());
    }

    /// <summary>The x coordinate.</summary>
    public double pNS7(j2MV p) => p.b2MF.eNis() / p.f2MZ.eNis();

    /// <summary>The y coordinate.</summary>
    public double UNSX(j2MV p) => p.y2M0.eNis() / p.f2MZ.eNis();

    public PointD vNSl(j2MV p) => new PointD(pNS7(p), UNSX(p));

    public j2MV vNSE(double x, double y)
    {
      return new j2MV(new ExactInteger((long) Math.Round(x * Scale)), new ExactInteger((long) Math.Round(y * Scale)), new ExactInteger(Scale));
    }

    public j2MV vNSE(PointD p) => vNSE(p.X, p.Y);

    /// <summary>Points by x, then by y.</summary>
    public IComparer<j2MV> XNSy { get; }

    /// <summary>Points by y alone.</summary>
    public IComparer<j2MV> WNSN { get; }

    /// <summary>Points by x alone.</summary>
    public IComparer<j2MV> mNSL { get; }

    /// <summary>Segments by slope.</summary>
    public IComparer<ExactSegment> wNS5 { get; }

    /// <summary>1 when r lies left of the line from p to q (a left turn), -1 when right, 0 when the three are collinear.</summary>
    public int gNSm(j2MV p, j2MV q, j2MV r)
    {
      IExactNumber a = q.y2M0.NNif(r.f2MZ).sNiF(r.y2M0.NNif(q.f2MZ));
      IExactNumber b = q.b2MF.NNif(r.f2MZ).sNiF(r.b2MF.NNif(q.f2MZ));
      IExactNumber c = q.b2MF.NNif(r.y2M0).sNiF(r.b2MF.NNif(q.y2M0));
      int determinant = p.b2MF.NNif(a).sNiF(p.y2M0.NNif(b).sNiF(p.f2MZ.NNif(c))).MNi0();
      return determinant * p.f2MZ.MNi0() * q.f2MZ.MNi0() * r.f2MZ.MNi0();
    }

    public int gNSm(ExactSegment s, j2MV p) => gNSm(s.t2xD, s.L2xw, p);

    /// <summary>Whether p, q, r make a left turn.</summary>
    public bool FNS3(j2MV p, j2MV q, j2MV r) => gNSm(p, q, r) > 0;

    /// <summary>Whether p, q, r make a right turn.</summary>
    public bool MNSY(j2MV p, j2MV q, j2MV r) => gNSm(p, q, r) < 0;

    /// <summary>Whether p, q, r lie on one line.</summary>
    public bool xNS1(j2MV p, j2MV q, j2MV r) => gNSm(p, q, r) == 0;

    public ExactSegment CNSA(j2MV sp, j2MV tp) => new ExactSegment(sp, tp, this);

    /// <summary>Whether the point lies inside the polygon of the points or on its border.</summary>
    public bool YNSg(j2MV[] points, j2MV point) => new ExactPolygon(points, false, this).q2xN(point) != 2;

    private static int CompareX(j2MV p, j2MV q)
    {
      return p.b2MF.NNif(q.f2MZ).sNiF(q.b2MF.NNif(p.f2MZ)).MNi0() * p.f2MZ.MNi0() * q.f2MZ.MNi0();
    }

    private static int CompareY(j2MV p, j2MV q)
    {
      return p.y2M0.NNif(q.f2MZ).sNiF(q.y2M0.NNif(p.f2MZ)).MNi0() * p.f2MZ.MNi0() * q.f2MZ.MNi0();
    }
  }
}
