// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A point in homogeneous coordinates with exact numbers: (X / W, Y / W).</summary>
  internal partial class ExactPoint
  {
    internal ExactPoint(IExactNumber x, IExactNumber y, IExactNumber w)
    {
      X = x;
      Y = y;
      W = w;
    }

    internal IExactNumber X { get; }

    internal IExactNumber Y { get; }

    internal IExactNumber W { get; }

    /// <summary>Two points are equal when they stand for the same place, whatever their scale.</summary>
    public override bool Equals(object obj)
    {
      return obj is ExactPoint other
        && X.Multiply(other.W).Subtract(other.X.Multiply(W)).GetSign() == 0
        && Y.Multiply(other.W).Subtract(other.Y.Multiply(W)).GetSign() == 0;
    }

    public override int GetHashCode()
    {
      double w = W.ToDouble();
      return System.HashCode.Combine(X.ToDouble() / w, Y.ToDouble() / w);
    }
  }
}
