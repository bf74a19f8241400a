// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Incremental handling of groups in a run; the plain support keeps the given parents and changes nothing.</summary>
  public partial class IncrementalGroupSupport
  {
    private readonly LayoutGraph graph;
    private IMapper<Node, IncrementalNodeHint> nodeHints;
    private IMapper<Edge, IncrementalEdgeHint> edgeHints;
    private LayerAssignerHintsHelper layerHintsHelper;
    private GroupingSupport groupingSupport;

    internal IncrementalGroupSupport(LayoutGraph graph) => this.graph = graph;

    internal void Initialize(LayoutGraph graph)
    {
    }

    internal void SetHints(IMapper<Node, IncrementalNodeHint> nodeHints, IMapper<Edge, IncrementalEdgeHint> edgeHints, LayerAssignerHintsHelper layerHintsHelper)
    {
      this.nodeHints = nodeHints;
      this.edgeHints = edgeHints;
      this.layerHintsHelper = layerHintsHelper;
    }

    internal void SetGroupingSupport(GroupingSupport support) => groupingSupport = support;

    /// <summary>Parents that replace the graph parents while layering; none in the plain support.</summary>
    [CanBeNull]
    internal IMapper<Node, Node> CreateParentOverrides(bool recursiveGroupLayering) => null;

    internal void BeforeLayering()
    {
    }

    internal void RegisterSelfLoops(IEnumerable<Edge> selfLoops, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void AfterLayering(HierarchicalLayoutContext layoutContext)
    {
    }

    internal void BeforeSequencing(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void AfterSequencing(HierarchicalLayoutContext layoutContext)
    {
    }

    internal void AfterPortSelection(HierarchicalLayoutContext layoutContext)
    {
    }

    internal void BeforePortAssignment()
    {
    }

    internal void AfterLayout(HierarchicalLayoutContext layoutContext)
    {
    }

    internal void Dispose()
    {
      groupingSupport = null;
      layerHintsHelper = null;
    }
  }
}
