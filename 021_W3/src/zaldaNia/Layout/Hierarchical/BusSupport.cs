// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Buses of the hierarchical run. The layering support already turns grid component edges into
  /// buses; the plain support adds no further step.
  /// </summary>
  internal sealed class BusSupport
  {
    internal void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void Apply(LayoutGraph graph, HierarchicalLayoutContext layoutContext, NodeLayoutManager nodeLayoutManager)
    {
    }
  }
}
