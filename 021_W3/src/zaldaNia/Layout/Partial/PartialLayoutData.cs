using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Partial
{
  /// <summary>
  /// Provides and attaches additional data to control <see cref="PartialLayout"/> and its routing algorithms.
  /// </summary>
  public sealed class PartialLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class
  {
    [CanBeNull]
    private PartialLayoutScopeData<TNode, TEdge> _scope;
    [CanBeNull]
    private ItemMapping<TEdge, double> _orientation;
    [CanBeNull]
    private ItemMapping<TNode, object> _componentIds;
    [CanBeNull]
    private ItemMapping<TNode, InsetsD?> _nodeMargins;
    [CanBeNull]
    private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> _ports;
    [CanBeNull]
    private LayoutGridData<TNode, TEdge, TNodeLabel,TEdgeLabel> _layoutGridData;

    /// <summary>
    /// Gets a <see cref="PartialLayoutScopeData{TNode,TEdge}"/> instance that can be used to specify which nodes and edges
    /// will be laid out and routed by <see cref="PartialLayout"/>.
    /// </summary>
    [NotNull]
    public PartialLayoutScopeData<TNode, TEdge> Scope => _scope ?? (_scope = new PartialLayoutScopeData<TNode, TEdge>(PartialLayout.NodeScopeDataKey, PartialLayout.EdgeScopeDataKey));

    /// <summary>
    /// Gets/sets the edge orientation, i.e. whether each edge is primarily vertical
    /// (any value other than <code>0</code>) or horizontal (<code>0</code>).
    /// This information is used when routing edges with <see cref="PartialLayout"/>.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, double> EdgeOrientation
    {
      // Unset edges default to 0, which the documentation treats as horizontal.
      get => _orientation ?? (_orientation = new ItemMapping<TEdge, double>(0));
      set => _orientation = value;
    }

    /// <summary>
    /// Gets/sets a mapping between nodes and their component identifiers.
    /// This information is used when routing edges with <see cref="PartialLayout"/>
    /// to avoid nodes from being connected to edges from other components.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, object> ComponentIds
    {
      // A null default means nodes without an entry share no component identifier.
      get => _componentIds ?? (_componentIds = new ItemMapping<TNode, object>(null));
      set => _componentIds = value;
    }

    /// <summary>
    /// Gets/sets a mapping between nodes and their (additional) margins.
    /// <para>
    /// The margin of a node specifies a minimum distance of the port to the node's boundaries.
    /// </para>
    /// </summary>
    /// <remarks>
    /// If null, all margins are zero.
    /// </remarks>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      get => _nodeMargins ?? (_nodeMargins = new ItemMapping<TNode, InsetsD?>(null));
      set => _nodeMargins = value;
    }

    /// <summary>
    /// Gets a <see cref="BasicPortData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/> instance that specifies port candidates for source, target, and additional edge ports.
    /// </summary>
    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
    {
      get => _ports ?? (_ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
      set => _ports = value;
    }

    /// <summary>
    /// Gets/sets a <see cref="LayoutGridData{TNode,TEdge,TNodeLabel,TEdgeLabel}"/> instance used to configure a grid-like layout of nodes and edges within <see cref="PartialLayout"/>.
    /// </summary>
    [NotNull]
    public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
    {
      get => _layoutGridData ?? (_layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
      set => _layoutGridData = value;
    }

    /// <summary>
    /// Only mappings that were actually created are attached; untouched lazy properties register no
    /// data with the graph.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      // orientation
      LoadData<double, double?>(layoutDataGraph, PartialLayout.EdgeOrientationDataKey, _orientation, orientation => (double?) orientation);

      LoadData<object>(layoutDataGraph, PartialLayout.ComponentIdDataKey, _componentIds);
      LoadData<InsetsD?>(layoutDataGraph, LayoutKeys.NodeMarginDataKey, _nodeMargins);

      _layoutGridData?.Apply(layoutDataGraph);

      // scope
      _scope?.Attach(layoutDataGraph);


      // ports
      _ports?.Apply(layoutDataGraph);
    }
  }

}
