// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A point in homogeneous coordinates with exact numbers: (b2MF / f2MZ, y2M0 / f2MZ).</summary>
  internal partial class j2MV
  {
    internal j2MV(IExactNumber x, IExactNumber y, IExactNumber w)
    {
      b2MF = x;
      y2M0 = y;
      f2MZ = w;
    }

    internal IExactNumber b2MF { get; }

    internal IExactNumber y2M0 { get; }

    internal IExactNumber f2MZ { get; }

    /// <summary>Two points are equal when they stand for the same place, whatever their scale.</summary>
    public override bool Equals(object obj)
    {
      return obj is j2MV other
        && b2MF.NNif(other.f2MZ).sNiF(other.b2MF.NNif(f2MZ)).MNi0() == 0
        && y2M0.NNif(other.f2MZ).sNiF(other.y2M0.NNif(f2MZ)).MNi0() == 0;
    }

    public override int GetHashCode()
    {
      double w = f2MZ.eNis();
      return System.HashCode.Combine(b2MF.eNis() / w, y2M0.eNis() / w);
    }
  }
}
