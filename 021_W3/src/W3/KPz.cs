using zaldaNia.Layout;

namespace W3
{
  /// <summary>
  /// Helpers for the four directions: axis tests, the opposite direction and quarter turns.
  /// </summary>
  internal static class KPz
  {
    /// <summary>Whether the direction runs horizontally (left or right).</summary>
    internal static bool YOg(Direction direction)
    {
      return direction == Direction.Left || direction == Direction.Right;
    }

    /// <summary>Whether the direction runs vertically (up or down).</summary>
    internal static bool wO7(Direction direction)
    {
      return direction == Direction.Up || direction == Direction.Down;
    }

    /// <summary>The opposite direction.</summary>
    internal static Direction MO2(Direction direction)
    {
      return Turn(direction, 2);
    }

    /// <summary>
    /// The next direction in the order up, right, down, left (down becomes left), as the
    /// right-to-left layout orientation turns a top-to-bottom flow.
    /// </summary>
    internal static Direction lOd(Direction direction)
    {
      return Turn(direction, 1);
    }

    /// <summary>
    /// The previous direction in the order up, right, down, left (down becomes right), as the
    /// left-to-right layout orientation turns a top-to-bottom flow.
    /// </summary>
    internal static Direction BOW(Direction direction)
    {
      return Turn(direction, 3);
    }

    private static Direction Turn(Direction direction, int steps)
    {
      return (Direction) (((int) direction + steps) % 4);
    }
  }
}
