// Missing from the first commit; written from its callers. One of the four orthogonal directions of
// an orthogonal representation. Callers index arrays and angles with it clockwise from right
// (right 0, down 1, left 2, up 3; the angle is index * pi/2, y pointing down) and write shapes with
// the characters '>', '_', '<' and '^'.
namespace W3
{
  internal sealed partial class y2qw
  {
    private static readonly char[] Characters = { '>', '_', '<', '^' };

    internal static readonly y2qw R2q4 = new y2qw(0);
    internal static readonly y2qw K2qz = new y2qw(1);
    internal static readonly y2qw y2kd = new y2qw(2);
    internal static readonly y2qw H2qC = new y2qw(3);

    private static readonly y2qw[] All = { R2q4, K2qz, y2kd, H2qC };

    private readonly int index;

    private y2qw(int index)
    {
      this.index = index;
    }

    /// <summary>The direction of the given index, wrapped into 0..3 (e.g. -1 is up).</summary>
    internal static y2qw q2qv(int index) => All[((index % 4) + 4) % 4];

    /// <summary>The direction that a shape character stands for.</summary>
    internal static y2qw v2qU(char c)
    {
      int index = System.Array.IndexOf(Characters, c);
      if (index < 0)
      {
        throw new System.ArgumentException("No direction: " + c);
      }
      return All[index];
    }

    internal int X2qa() => index;

    internal int M2qc() => index;

    internal char I2qt() => Characters[index];

    internal bool N2qb(y2qw other) => other != null && other.index == index;

    internal bool Y2qZ() => index % 2 == 0;

    internal bool J2q6() => index % 2 == 1;

    internal y2qw p2q0() => q2qv(index + 2);

    /// <summary>One quarter turn clockwise: a '&gt;' bend.</summary>
    internal y2qw M2qk() => q2qv(index + 1);

    /// <summary>One quarter turn counter-clockwise: a '&lt;' bend.</summary>
    internal y2qw s2qV() => q2qv(index - 1);

    internal y2qw D2qn(int quarterTurns) => q2qv(index + quarterTurns);

    internal y2qw m2qH(int quarterTurns) => q2qv(index - quarterTurns);

    public override string ToString() => I2qt().ToString();
  }
}
