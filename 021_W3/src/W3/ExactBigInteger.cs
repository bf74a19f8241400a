// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>An integer of any size, the big form of ExactInteger.</summary>
  internal partial class ExactBigInteger
  {
    private readonly System.Numerics.BigInteger value;

    private ExactBigInteger(System.Numerics.BigInteger value)
    {
      this.value = value;
    }

    /// <summary>The number for a long value.</summary>
    internal static ExactBigInteger P2ru(long value) => new ExactBigInteger(value);

    /// <summary>Whether the number fits in a long.</summary>
    internal bool B2rq() => value >= long.MinValue && value <= long.MaxValue;

    /// <summary>The number as a long; it must fit (see B2rq).</summary>
    internal long K2rJ() => (long)value;

    /// <summary>-1, 0 or 1 by the number's sign.</summary>
    internal int t2rS() => value.Sign;

    internal ExactBigInteger r2rR(ExactBigInteger other) => new ExactBigInteger(value + other.value);

    internal ExactBigInteger m2re(ExactBigInteger other) => new ExactBigInteger(value - other.value);

    internal ExactBigInteger U2r8(ExactBigInteger other) => new ExactBigInteger(value * other.value);

    internal ExactBigInteger y2rG() => new ExactBigInteger(-value);

    internal int E2ra(ExactBigInteger other) => value.CompareTo(other.value);

    /// <summary>The number as a double; too large a number gives an infinity.</summary>
    internal double K2rD() => (double)value;

    public override bool Equals(object obj) => obj is ExactBigInteger other && value == other.value;

    public override int GetHashCode() => value.GetHashCode();

    /// <summary>Hexadecimal with a leading minus sign, as ExactInteger writes its long form.</summary>
    public override string ToString()
    {
      // BigInteger's "x" format may lead with a 0 that only marks the sign.
      string digits = System.Numerics.BigInteger.Abs(value).ToString("x").TrimStart('0');
      return (value.Sign < 0 ? "-" : "") + (digits.Length > 0 ? digits : "0");
    }
  }
}
