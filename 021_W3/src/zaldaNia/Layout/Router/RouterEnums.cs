namespace zaldaNia.Layout.Router
{
  /// <summary>How a routed edge passes through a cell of the partition.</summary>
  public enum RoutingType
  {
    None,
    /// <summary>The edge crosses the cell in a straight line.</summary>
    Straight,
    /// <summary>The edge turns inside the cell.</summary>
    Bending,
    /// <summary>The edge goes straight and turns inside the cell.</summary>
    StraightBending,
    /// <summary>The edge turns back inside the cell.</summary>
    UTurn,
    /// <summary>The edge ends inside the cell.</summary>
    End
  }

  /// <summary>Which edges the edge router routes, and how much of them.</summary>
  public enum EdgeRouterScope
  {
    /// <summary>The edge is kept as it is.</summary>
    Ignore,
    /// <summary>The whole path is routed.</summary>
    Path,
    /// <summary>The path is routed only where it is needed.</summary>
    PathAsNeeded,
    /// <summary>Only the segments that need it are routed.</summary>
    SegmentsAsNeeded
  }

  /// <summary>The directions in which an edge's path may only advance, never turn back.</summary>
  [System.Flags]
  public enum MonotonicPathRestrictions
  {
    None = 0,
    Horizontal = 1,
    Vertical = 2,
    Both = Horizontal | Vertical
  }
}
