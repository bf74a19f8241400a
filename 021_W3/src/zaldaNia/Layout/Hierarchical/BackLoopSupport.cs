// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Back-loop routing preparation; the plain support routes back loops like other edges.</summary>
  internal static class BackLoopSupport
  {
    internal static void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext, HierarchicalLayoutEdgeDescriptor defaultEdgeDescriptor)
    {
    }
  }
}
