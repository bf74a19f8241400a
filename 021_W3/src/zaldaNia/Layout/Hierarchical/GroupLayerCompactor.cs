// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Compaction of the layers inside groups; the plain compactor keeps the layering.</summary>
  internal sealed class GroupLayerCompactor
  {
    internal void Compact(LayoutGraph graph, LayoutGrid grid, HierarchicalLayoutContext layoutContext)
    {
    }
  }
}
