namespace W3
{
  /// <summary>
  /// Where an edge label candidate lies relative to the edge segment.
  /// </summary>
  internal enum EdgeLabelSegmentSide
  {
    /// <summary>On the segment, centered.</summary>
    Centered,

    /// <summary>On the left side of the segment.</summary>
    Left,

    /// <summary>On the right side of the segment.</summary>
    Right
  }
}
