namespace zaldaNia.Layout.Labeling
{
  /// <summary>Which labels the labeling places.</summary>
  public enum LabelingScope
  {
    All,
    NodeLabels,
    EdgeLabels
  }

  /// <summary>Which quality criterion the labeling weighs most.</summary>
  public enum LabelingOptimizationStrategy
  {
    Balanced,
    NodeOverlaps,
    LabelOverlaps,
    EdgeOverlaps,
    PreferredPlacementViolations,
    LayoutGridViolations,
    AmbiguousPlacements,
    Custom
  }
}
