// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;
  using W3;

  /// <summary>
  /// The steps around the core's coordinate assignment. The coordinate assigner places the nodes;
  /// once they stand, this support routes the edges between their ports (ApplyCoordinates). The
  /// other steps have nothing to add to the plain layout.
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

    /// <summary>
    /// Routes every edge between its ports in the core's top-to-bottom frame: an edge whose ports
    /// are not above each other gets two bends in the middle of the gap between its end nodes, so it
    /// leaves downwards, runs across and enters from above. Edges whose ends share a layer, and
    /// self-loops (routed by the self-loop router), keep a straight path here.
    /// </summary>
    public void ApplyCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
      foreach (Edge edge in graph.Edges)
      {
        if (edge.SelfLoop)
        {
          continue;
        }
        edge.ClearBends();
        PointD source = edge.SourcePortLocation;
        PointD target = edge.TargetPortLocation;
        double gapTop = edge.Source.Layout.Y + edge.Source.Layout.Height;
        double gapBottom = edge.Target.Layout.Y;
        if (System.Math.Abs(source.X - target.X) < 1e-6 || gapBottom <= gapTop)
        {
          continue;
        }
        double y = (gapTop + gapBottom) / 2;
        graph.AddBend(edge, source.X, y);
        graph.AddBend(edge, target.X, y);
      }
    }

    public void FinishCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }

    public void Cleanup(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
    {
    }
  }
}
