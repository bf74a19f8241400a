using System;

namespace zaldaNia.Layout.Tree
{
  /// <summary>The sides of a subtree at which the edge from its parent may connect.</summary>
  [Flags]
  public enum ParentConnectorDirection
  {
    None = 0,
    Up = 1,
    Down = 2,
    Left = 4,
    Right = 8,
    /// <summary>Any of the four sides.</summary>
    Any = Up | Down | Left | Right
  }

  /// <summary>How a subtree is turned and mirrored after it is placed.</summary>
  public enum SubtreeTransform
  {
    None,
    FlipX,
    FlipY,
    Rotate180,
    RotateLeft,
    RotateRight,
    RotateLeftFlipY,
    RotateRightFlipY
  }
}
