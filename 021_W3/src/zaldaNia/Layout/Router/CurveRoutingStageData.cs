/*
 * Holds the per-item settings for the curve routing stage, and in Apply registers each of them on
 * the layout graph under its data key. Each property creates its mapping or data object the first
 * time it is read. This means that reading a property from outside is enough to make it exist.
 * Apply forwards the scope and the grid data only when they exist, while the edge descriptors,
 * node margins, label placements and both group-id mappings are passed to LoadData in every case.
 */
namespace zaldaNia.Layout.Router
{
  using zaldaNia.Annotations;
  using zaldaNia.Layout;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Geometry;
  using W3;

  public sealed class CurveRoutingStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    private EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> scope;

    private ItemMapping<TEdge, CurveRoutingEdgeDescriptor> edgeDescriptors;

    private LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutGridData;

    private ItemMapping<TNode, InsetsD?> nodeMargins;

    private ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> edgeLabelPreferredPlacements;

    private ItemMapping<TEdge, object> sourceGroupIds;
    
    private ItemMapping<TEdge, object> targetGroupIds;

    [NotNull]
    public EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> Scope
    {
      get
      {
        // Scope has no setter, so this getter is the only place it is created. It binds the
        // route-edges key with two factories, one returning true and one returning false.
        return scope ?? (scope = new EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool>(LayoutKeys.RouteEdgesDataKey, () => true, () => false));
      }
    }

    [NotNull]
    public ItemMapping<TEdge, CurveRoutingEdgeDescriptor> EdgeDescriptors
    {
      get
      {
        // Assigning null through the setter does not make the property return null. The next read
        // builds a fresh mapping constructed with a null argument.
        return edgeDescriptors ?? (edgeDescriptors = new ItemMapping<TEdge, CurveRoutingEdgeDescriptor>(null));
      }
			set
      {
        edgeDescriptors = value;
      }
    }
    
    [NotNull]
    public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
    {
      get
      {
        return layoutGridData ?? (layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
      }
			set
      {
        layoutGridData = value;
      }
    }
    
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      get
      {
        // A node without its own entry falls back to the mapping's constructor argument, which
        // here is a null InsetsD? rather than a concrete margin.
        return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(default(InsetsD?)));
      }
			set
      {
        nodeMargins = value;
      }
    }
    
    [NotNull]
    public ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements
    {
      get
      {
        // Like the other mappings, this one is created only on first read or by assignment, so a
        // caller must read or set it before it holds entries.
        return edgeLabelPreferredPlacements ?? (edgeLabelPreferredPlacements = new ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>(null));
      }
			set
      {
        edgeLabelPreferredPlacements = value;
      }
    }

    /// <summary>
    /// Gets or sets the per-edge mapping for <see cref="LayoutKeys.SourceEdgeGroupIdDataKey"/>.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, object> SourceGroupIds
    {
      get
      {
        return this.sourceGroupIds ?? (this.sourceGroupIds = new ItemMapping<TEdge, object>(null));
      }
			set
      {
        this.sourceGroupIds = value;
      }
    }

    /// <summary>
    /// Gets or sets the per-edge mapping for <see cref="LayoutKeys.TargetEdgeGroupIdDataKey"/>.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, object> TargetGroupIds
    {
      get
      {
        return this.targetGroupIds ?? (this.targetGroupIds = new ItemMapping<TEdge, object>(null));
      }
			set
      {
        this.targetGroupIds = value;
      }
    }
    
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      // Because of these null checks, a scope that was never read adds nothing to the graph. Grid
      // data that was never read or set also adds nothing.
      if (scope != null)
      {
        scope.Apply(layoutDataGraph);
      }
      // The descriptor mapping is handed over even if it was never created, so how null is handled
      // is left to LoadData.
      LoadData<CurveRoutingEdgeDescriptor>(layoutDataGraph, CurveRoutingStage.EdgeDescriptorDataKey, edgeDescriptors);
      if (layoutGridData != null)
      {
        layoutGridData.Apply(layoutDataGraph);
      }
      LoadData<InsetsD?>(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
      LoadData<EdgeLabelPreferredPlacement>(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, edgeLabelPreferredPlacements);

      // Source and target group ids are loaded under separate keys, so each end of an edge carries
      // its own group entry.
      LoadData<object>(layoutDataGraph, LayoutKeys.SourceEdgeGroupIdDataKey, sourceGroupIds);
      LoadData<object>(layoutDataGraph, LayoutKeys.TargetEdgeGroupIdDataKey, targetGroupIds);
    }
  }
}
