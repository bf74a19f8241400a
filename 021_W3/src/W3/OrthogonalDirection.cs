// Missing from the first commit; written from its callers. One of the four orthogonal directions of
// an orthogonal representation. Callers index arrays and angles with it clockwise from right
// (right 0, down 1, left 2, up 3; the angle is index * pi/2, y pointing down) and write shapes with
// the characters '>', '_', '<' and '^'.
namespace W3
{
  internal sealed partial class OrthogonalDirection
  {
    private static readonly char[] Characters = { '>', '_', '<', '^' };

    internal static readonly OrthogonalDirection Right = new OrthogonalDirection(0);
    internal static readonly OrthogonalDirection Down = new OrthogonalDirection(1);
    internal static readonly OrthogonalDirection Left = new OrthogonalDirection(2);
    internal static readonly OrthogonalDirection Up = new OrthogonalDirection(3);

    private static readonly OrthogonalDirection[] All = { Right, Down, Left, Up };

    private readonly int index;

    private OrthogonalDirection(int index)
    {
      this.index = index;
    }

    /// <summary>The direction of the given index, wrapped into 0..3 (e.g. -1 is up).</summary>
    internal static OrthogonalDirection FromIndex(int index) => All[((index % 4) + 4) % 4];

    /// <summary>The direction that a shape character stands for.</summary>
    internal static OrthogonalDirection FromCharacter(char c)
    {
      int index = System.Array.IndexOf(Characters, c);
      if (index < 0)
      {
        throw new System.ArgumentException("No direction: " + c);
      }
      return All[index];
    }

    internal int GetIndex() => index;

    internal int M2qc() => index;

    internal char ToCharacter() => Characters[index];

    internal bool IsSameAs(OrthogonalDirection other) => other != null && other.index == index;

    internal bool IsHorizontal() => index % 2 == 0;

    internal bool IsVertical() => index % 2 == 1;

    internal OrthogonalDirection Opposite() => FromIndex(index + 2);

    /// <summary>One quarter turn clockwise: a '&gt;' bend.</summary>
    internal OrthogonalDirection TurnClockwise() => FromIndex(index + 1);

    /// <summary>One quarter turn counter-clockwise: a '&lt;' bend.</summary>
    internal OrthogonalDirection TurnCounterClockwise() => FromIndex(index - 1);

    internal OrthogonalDirection TurnClockwise(int quarterTurns) => FromIndex(index + quarterTurns);

    internal OrthogonalDirection TurnCounterClockwise(int quarterTurns) => FromIndex(index - quarterTurns);

    public override string ToString() => ToCharacter().ToString();
  }
}
