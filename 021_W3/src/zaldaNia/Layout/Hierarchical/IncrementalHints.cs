namespace zaldaNia.Layout.Hierarchical
{
  /// <summary>How the hierarchical layout treats a node when it lays out incrementally.</summary>
  public enum IncrementalNodeHint
  {
    /// <summary>The node keeps its place from the sketch.</summary>
    None,
    /// <summary>The node gets a new layer and a new place in it.</summary>
    LayerIncrementally,
    /// <summary>The node keeps its layer and gets a new place in it.</summary>
    SequenceIncrementally,
    /// <summary>The group node is laid out anew with its content.</summary>
    IncrementalGroup,
    /// <summary>The node keeps its sketch coordinates in the sequence.</summary>
    UseExactSequenceCoordinates,
    /// <summary>The node keeps its sketch coordinates.</summary>
    UseExactCoordinates
  }

  /// <summary>How the hierarchical layout treats an edge when it lays out incrementally.</summary>
  public enum IncrementalEdgeHint
  {
    /// <summary>The edge keeps its route from the sketch.</summary>
    None,
    /// <summary>The edge is routed anew.</summary>
    SequenceIncrementally
  }
}
