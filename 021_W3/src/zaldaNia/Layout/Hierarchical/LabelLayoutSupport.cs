// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Hierarchical
{
  using System.Collections.Generic;
  using zaldaNia.Analysis;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Label handling of a hierarchical run, registered on the graph while the run lasts (Attach,
  /// Detach). The plain support inserts no label layers or label nodes: labels keep their
  /// places relative to their owners.
  /// </summary>
  public partial class LabelLayoutSupport
  {
    /// <summary>
    /// The key is private, so only Attach and Detach add or remove this support in the graph's
    /// context.
    /// </summary>
    private static readonly ValueDataKey<LabelLayoutSupport> LabelLayoutSupportDataKey =
      new ValueDataKey<LabelLayoutSupport>("zaldaNia.Layout.Hierarchical.LabelLayoutSupport");

    /// <summary>
    /// These readonly fields are set once by the constructor, so a support keeps the same graph,
    /// helpers and distances for its whole life.
    /// </summary>
    private readonly LayoutGraph graph;
    private readonly NodeLabelSupport nodeLabelSupport;
    private readonly GridSpacingInfo gridSpacing;
    private readonly NodeLayoutManager nodeLayoutManager;
    private readonly IncrementalGroupSupport groupSupport;
    private readonly double labelToLabelDistance;
    private readonly double labelToElementDistance;
    private readonly bool useLayerCompression;

    /// <summary>
    /// Stores each argument as given, with no checks, and only code in this assembly can create a
    /// support.
    /// </summary>
    internal LabelLayoutSupport(LayoutGraph graph, NodeLabelSupport nodeLabelSupport, GridSpacingInfo gridSpacing, NodeLayoutManager nodeLayoutManager,
      IncrementalGroupSupport groupSupport, double labelToLabelDistance, double labelToElementDistance, bool useLayerCompression)
    {
      this.graph = graph;
      this.nodeLabelSupport = nodeLabelSupport;
      this.gridSpacing = gridSpacing;
      this.nodeLayoutManager = nodeLayoutManager;
      this.groupSupport = groupSupport;
      this.labelToLabelDistance = labelToLabelDistance;
      this.labelToElementDistance = labelToElementDistance;
      this.useLayerCompression = useLayerCompression;
    }

    /// <summary>
    /// Stores support in graph.Context under the private key; pair each Attach with a Detach so the
    /// entry does not outlive the run.
    /// </summary>
    internal static void Attach(LabelLayoutSupport support, LayoutGraph graph) => graph.Context.AddData<LabelLayoutSupport>(LabelLayoutSupportDataKey, support);

    /// <summary>
    /// Removes whatever support is stored under the key in this graph's context.
    /// </summary>
    internal static void Detach(LayoutGraph graph) => graph.Context.Remove<LabelLayoutSupport>(LabelLayoutSupportDataKey);

    /// <summary>The label nodes placed at ports; the plain support makes none.</summary>
    internal static YList<Node> GetPortLabelNodes(LayoutGraph graph) => new YList<Node>();

    /// <summary>
    /// Returns a new empty list on every call, so a caller may change it freely and later pass it
    /// to RemoveLabelLayers, which does nothing with it.
    /// </summary>
    internal YList<HierarchicalLayoutLayer> InsertLabelLayers(LayoutGraph graph, HierarchicalLayoutContext layoutContext, GroupingSupport groupingSupport, BusBundleHandler layeringSupport)
      => new YList<HierarchicalLayoutLayer>();

    /// <summary>
    /// The body is empty, so no edge label moves, whatever port label nodes or aggregation data are
    /// passed.
    /// </summary>
    internal void PlaceEdgeLabelsAtPorts(LayoutGraph graph, HierarchicalLayoutContext layoutContext, YList<Node> portLabelNodes, BusBundleHandler layeringSupport,
      IncrementalGroupSupport groupSupport, IMapper<Node, NodeAggregationInfo> aggregationInfos)
    {
    }

    internal void RemoveLabelLayers(LayoutGraph graph, HierarchicalLayoutContext layoutContext, YList<HierarchicalLayoutLayer> labelLayers)
    {
    }

    /// <summary>
    /// This and the other Apply, Restore, Cleanup and Finish methods have empty bodies, so calling
    /// them in any order leaves the graph unchanged.
    /// </summary>
    internal void ApplyNodeLabels(LayoutGraph graph)
    {
    }

    internal void ApplyEdgeLabels(LayoutGraph graph)
    {
    }

    internal void ApplyPortLabels(LayoutGraph graph)
    {
    }

    internal void RestoreLabelNodes(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void Cleanup(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    internal void Finish(LayoutGraph graph)
    {
    }
  }
}
