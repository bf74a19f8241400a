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
  /// The extra gap for edges at group borders; the plain calculator adds none (0).
  /// </summary>
  public partial class GroupEdgeDistances
  {
    private bool includeGroupEdgeDistances;

    internal void Initialize(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void IncludeGroupEdgeDistances(bool include) => includeGroupEdgeDistances = include;

    internal void Dispose(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal double GetMinimumDistance(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext, [CanBeNull] Node left, [CanBeNull] Node right) => 0;
  }
}
