// Missing from the first commit; written from its callers.
namespace W3
{
  /// <summary>How the multi-layer placer core (<see cref="MultiLayerPlacerCore"/>) spreads the children over layers.</summary>
  internal enum LayerSpreadMode
  {
    /// <summary>All children in one layer, side by side.</summary>
    BVw,

    /// <summary>One child per layer, one below the other.</summary>
    MVJ,

    /// <summary>The children stacked in rows of about the square root of their count.</summary>
    LVT
  }
}
