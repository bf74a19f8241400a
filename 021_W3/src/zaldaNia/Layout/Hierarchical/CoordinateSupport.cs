// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using W3;

  /// <summary>
  /// The steps around the core's coordinate assignment. The coordinate assigner places the nodes
  /// and edges itself; the plain support only keeps the parts of the run it is handed and moves
  /// nothing.
  /// </summary>
  internal sealed class CoordinateSupport : ICoordinateSupport
  {
    private readonly GridComponentSupport componentSupport;
    private readonly GroupingSupport groupingSupport;
    private readonly LayoutGrid layoutGrid;
    private readonly GridSpacingInfo gridSpacing;
    private readonly NodeLayoutManager nodeLayoutManager;
    private readonly IncrementalGroupSupport groupSupport;
    private readonly bool compactLayers;
    private HashMap<object, object> properties;
    private HierarchicalLayout layout;

    internal CoordinateSupport(GridComponentSupport componentSupport, GroupingSupport groupingSupport, LayoutGrid layoutGrid,
      GridSpacingInfo gridSpacing, NodeLayoutManager nodeLayoutManager, IncrementalGroupSupport groupSupport, bool compactLayers)
    {
      this.componentSupport = componentSupport;
      this.groupingSupport = groupingSupport;
      this.layoutGrid = layoutGrid;
      this.gridSpacing = gridSpacing;
      this.nodeLayoutManager = nodeLayoutManager;
      this.groupSupport = groupSupport;
      this.compactLayers = compactLayers;
    }

    internal void Configure(HashMap<object, object> properties, HierarchicalLayout layout)
    {
      this.properties = properties;
      this.layout = layout;
    }

    public void Prepare(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    public void AfterLayerCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    public void AfterSequenceCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    public void Optimize(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    public void ApplyCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    public void FinishCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    public void Cleanup(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }
  }
}
