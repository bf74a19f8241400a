/*
 * Takes the base class's adjusted edge-label placement and pins it to the source end when the
 * source is allowed, otherwise to the target end.
 */
using zaldaNia.Layout;

#nullable disable
namespace W3 {
  internal class AlongEdgePlacementAdjuster : EdgeLabelPlacementAdjuster {
    protected override EdgeLabelPreferredPlacement gNoN(
      EdgeLabelPreferredPlacement original)
    {
      EdgeLabelPreferredPlacement preferredPlacement = base.gNoN(original);
      // Source wins when both ends are allowed; if neither is, the base result is returned
      // unchanged.
      if (preferredPlacement.AllowsSource())
        preferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
      else if (preferredPlacement.AllowsTarget())
        preferredPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
      return preferredPlacement;
    }
  }
}
