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

  /// <summary>
  /// Layering state of a hierarchical run: the settings it is created with, the hints, and the
  /// nodes excluded from layering (nodes the graph no longer contains).
  /// </summary>
  public partial class LayeringSupport
  {
    private readonly LayoutGraph graph;
    private readonly HierarchicalLayoutContext layoutContext;
    private readonly LayerEdgeReverser edgeReverser;
    private readonly bool fromSketch;
    private readonly ILayerAssigner layerAssigner;
    private IMapper<Node, IncrementalNodeHint> nodeHints;
    private IMapper<Edge, IncrementalEdgeHint> edgeHints;
    private GroupingSupport groupingSupport;

    internal LayeringSupport(LayoutGraph graph, HierarchicalLayoutContext layoutContext, LayerEdgeReverser edgeReverser, bool fromSketch, ILayerAssigner layerAssigner)
    {
      this.graph = graph;
      this.layoutContext = layoutContext;
      this.edgeReverser = edgeReverser;
      this.fromSketch = fromSketch;
      this.layerAssigner = layerAssigner;
    }

    internal void Initialize(HierarchicalLayoutContext context, IMapper<Node, IncrementalNodeHint> nodeHints, IMapper<Edge, IncrementalEdgeHint> edgeHints)
    {
      this.nodeHints = nodeHints;
      this.edgeHints = edgeHints;
    }

    internal void SetGroupingSupport(GroupingSupport support) => groupingSupport = support;

    internal bool IsExcluded(Node node) => !graph.Contains(node);

    /// <summary>Hides the nodes excluded from layering; none are, in the plain support.</summary>
    internal void HideExcludedNodes(LayoutGraphHider hider)
    {
    }

    internal void BeforeLayering()
    {
    }

    internal void AfterLayering(HierarchicalLayoutContext context)
    {
    }

    internal void PrepareEdges(HierarchicalLayoutContext context, IMapper<Edge, EdgeLabelInfo[]> edgeLabelInfos, IMapper<Edge, IncrementalEdgeHint> edgeHints)
    {
    }

    internal void PrepareSequencing(HierarchicalLayoutContext context)
    {
    }

    internal void AfterSequencing(HierarchicalLayoutContext context)
    {
    }

    internal void RestoreEdgeData(IMapper<Edge, EdgeLabelInfo[]> edgeLabelInfos)
    {
    }

    internal void Dispose()
    {
      groupingSupport = null;
      nodeHints = null;
      edgeHints = null;
    }
  }
}
