// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  public enum SingleLayerSubtreePlacerRootAlignment
  {
    Leading, Trailing, LeadingOnBus, TrailingOnBus, Center, Left, Right, CenterOfPorts, Median, CenterOfChildren
  }
}
