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
  /// The adaptive gap between edge points. The plain calculator gives none (0), so the basic node
  /// and edge distances apply.
  /// </summary>
  public partial class EdgeDistances
  {
    internal double MinimumAdjacentEdgeDistance { get; set; }

    internal void Initialize(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void Dispose(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal double GetMinimumDistance(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext, [CanBeNull] Node left, [CanBeNull] Node right) => 0;
  }
}
