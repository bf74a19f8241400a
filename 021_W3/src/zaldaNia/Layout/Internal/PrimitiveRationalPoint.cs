using System;
using zaldaNia.Annotations;
using W3;

namespace zaldaNia.Layout.Internal
{
  class PrimitiveRationalPoint
  {
    private readonly INumber x;
    private readonly INumber y;
    private readonly INumber w;

    private readonly double xValue;
    private readonly double yValue;

    private readonly double wValue;

    /// <summary>
    /// This point will always have a positive homogeneous coordinate.
    /// </summary>
    /// <param name="_x">The integer that serves as the x coordinate.</param>
    /// <param name="_y">The integer that serves as the y coordinate.</param>
    /// <param name="_w">The integer that serves as to share the denominator</param>
    public PrimitiveRationalPoint([NotNull] INumber _x, [NotNull] INumber _y, [NotNull] INumber _w)
    {
      // Normalizes so that w is always positive; the comparers and Orientation rely on this to
      // read signs without flipping. A zero w is negated and so stays zero.
      if (_w.Sign() > 0)
      {
        x = _x;
        y = _y;
        w = _w;
      }
      else
      {
        x = _x.Negate();
        y = _y.Negate();
        w = _w.Negate();
      }
      // The double values are cached once and feed the fast floating-point filters.
      xValue = X.ToDouble();
      yValue = Y.ToDouble();
      wValue = W.ToDouble();
    }

    [NotNull]
    public INumber X
    {
      get { return x; }
    }

    [NotNull]
    public INumber Y
    {
      get { return y; }
    }

    [NotNull]
    public INumber W
    {
      get { return w; }
    }

    /// <summary>
    /// Gets the decimal value of the rational horizontal coordinate.
    /// </summary>
    public double XValue
    {
      get { return xValue; }
    }

    /// <summary>
    /// Gets the decimal value of the rational vertical coordinate.
    /// </summary>
    public double YValue
    {
      get { return yValue; }
    }

    /// <summary>
    /// Gets the decimal value of the rational homogeneous coordinate.
    /// </summary>
    /// <value>A <see cref="double"/> value.</value>
    public double WValue
    {
      get { return wValue; }
    }

    public sealed override bool Equals([CanBeNull] object o)
    {
      if (o == this)
        return true;
      if (!(o is PrimitiveRationalPoint))
        return false;
      PrimitiveRationalPoint p = (PrimitiveRationalPoint) o;
      // Compares x/w and y/w by cross-multiplying, so (1,2,1) and (2,4,2) are equal.
      int cmpX = X.Multiply(p.W).CompareTo(p.X.Multiply(W));
      int cmpY = Y.Multiply(p.W).CompareTo(p.Y.Multiply(W));
      return cmpX == 0 && cmpY == 0;
    }

    public override int GetHashCode()
    {
      // The hash uses only the signs of x and y, which w > 0 keeps the same for equal points
      // however their components are scaled; points with a zero w all compare equal.
      if (W.Sign() == 0)
        return 0;
      int result = X.Sign();
      result = 31*result + Y.Sign();
      return result;
    }

    [NotNull]
    public override string ToString()
    {
      return "X: " + X + " Y: " + Y + " W: " + W;
    }
  }
}
