// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Edge segments of the hierarchical run. The plain support marks no edge as segmented, so
  /// nothing is inserted before or after the port candidate selection and nothing is restored.
  /// </summary>
  internal sealed class EdgeSegmentSupport
  {
    private readonly LayoutGraph graph;

    internal EdgeSegmentSupport(LayoutGraph graph)
    {
      this.graph = graph;
    }

    internal void Prepare()
    {
    }

    internal void Analyze(HierarchicalLayoutContext layoutContext, GroupingSupport groupingSupport, IMapper<Edge, bool> markedSourceEdges, IMapper<Edge, bool> markedTargetEdges)
    {
    }

    internal void InsertBefore(HierarchicalLayoutContext layoutContext)
    {
    }

    internal void InsertAfter(HierarchicalLayoutContext layoutContext)
    {
    }

    internal void Restore()
    {
    }
  }
}
