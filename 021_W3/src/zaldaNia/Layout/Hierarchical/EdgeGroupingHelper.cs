// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Automatic edge grouping; the plain helper forms no extra edge groups.</summary>
  internal static class EdgeGroupingHelper
  {
    internal static void GroupEdges(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }
  }
}
