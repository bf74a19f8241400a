// Missing from the first commit; written from its callers (OrthogonalGroupGridLayout, StubEdgeLabelHandler, the WW21 router): the
// default edge label placement keeper, with the base adjustment of EdgeLabelPlacementAdjuster.
namespace W3
{
  internal class DefaultEdgeLabelPlacementAdjuster : EdgeLabelPlacementAdjuster
  {
  }
}
