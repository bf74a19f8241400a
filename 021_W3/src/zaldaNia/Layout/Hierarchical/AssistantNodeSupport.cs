// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Assistant nodes of the hierarchical run. The plain support treats assistant nodes like all
  /// other nodes.
  /// </summary>
  internal sealed class AssistantNodeSupport
  {
    private readonly LayerEdgeReverser edgeReverser;
    private readonly GroupingSupport groupingSupport;
    private readonly HierarchicalLayoutContext layoutContext;
    private readonly LayoutGraph graph;

    internal AssistantNodeSupport(LayerEdgeReverser edgeReverser, GroupingSupport groupingSupport, HierarchicalLayoutContext layoutContext, LayoutGraph graph)
    {
      this.edgeReverser = edgeReverser;
      this.groupingSupport = groupingSupport;
      this.layoutContext = layoutContext;
      this.graph = graph;
    }

    internal void Prepare(LayoutGraph graph, IMapper<Node, IncrementalNodeHint> nodeHints)
    {
    }

    internal void AfterLayering(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void AfterSequencing(LayoutGraph graph, HierarchicalLayoutContext layoutContext, GridComponentSupport componentSupport)
    {
    }

    internal void Finish(LayoutGraph graph)
    {
    }
  }
}
