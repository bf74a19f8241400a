using System;

namespace zaldaNia.Layout.Labeling
{
  /// <summary>What a label candidate overlaps.</summary>
  [Flags]
  internal enum LabelCandidateHit
  {
    None = 0,
    Node = 1,
    Edge = 2,
    Owner = 4,
    LayoutGridLine = 8,
    OwnEdgeGroup = 16
  }

  /// <summary>Implementation details that a label candidate may carry.</summary>
  internal interface ILabelCandidateDescriptor
  {
  }

  /// <summary>Where slider candidates lie: on the edge's path, or beside it on both sides.</summary>
  public enum EdgeLabelSliderMode
  {
    Center,
    Side
  }

  /// <summary>
  /// The positions of edge label candidates: near the source, in the middle or near the target,
  /// each on the path (center), on its head side or on its tail side.
  /// </summary>
  [Flags]
  public enum DiscreteEdgeLabelPositions
  {
    None = 0,
    SourceHead = 1,
    Head = 2,
    TargetHead = 4,
    SourceTail = 8,
    Tail = 16,
    TargetTail = 32,
    SourceCenter = 64,
    Center = 128,
    TargetCenter = 256,
    /// <summary>The six positions beside the path.</summary>
    SixPos = SourceHead | Head | TargetHead | SourceTail | Tail | TargetTail,
    /// <summary>The three positions on the path.</summary>
    ThreeCenter = SourceCenter | Center | TargetCenter
  }

  /// <summary>The positions of node label candidates, outside or inside the node.</summary>
  [Flags]
  public enum DiscreteNodeLabelPositions
  {
    None = 0,
    TopLeft = 1,
    Top = 2,
    TopRight = 4,
    Right = 8,
    BottomRight = 16,
    Bottom = 32,
    BottomLeft = 64,
    Left = 128,
    TopLeftInside = 256,
    TopInside = 512,
    TopRightInside = 1024,
    RightInside = 2048,
    BottomRightInside = 4096,
    BottomInside = 8192,
    BottomLeftInside = 16384,
    LeftInside = 32768,
    Center = 65536,
    /// <summary>All positions inside the node, the center included.</summary>
    Inside = TopLeftInside | TopInside | TopRightInside | RightInside | BottomRightInside | BottomInside | BottomLeftInside | LeftInside | Center,
    /// <summary>All positions outside the node.</summary>
    Outside = TopLeft | Top | TopRight | Right | BottomRight | Bottom | BottomLeft | Left
  }
}
