// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// The group distances of a graph. No run registers one, so <see cref="Get"/> finds none and
  /// the calculator adds no group distance.
  /// </summary>
  public partial class GroupNodeHandler
  {
    [CanBeNull]
    internal static GroupNodeHandler Get(LayoutGraph graph) => null;

    internal double GetGroupDistance(LayoutGraph graph, HierarchicalLayoutContext layoutContext, [CanBeNull] Node group1, [CanBeNull] Node group2) => 0;
  }
}
