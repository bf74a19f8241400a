using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Internal;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic
{
  /// <summary>
  /// Specifies the layout data that is used by <see cref="OrganicLayout"/>.
  /// </summary>
  /// <remarks>
  /// Instances of this class provide customization options for the 
  /// <see cref="OrganicLayout"/> algorithm.
  /// </remarks>
  public sealed class OrganicLayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> 
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// The same mapper instance lives for the whole object; AddToLayoutGraph clears it before each
    /// run instead of replacing it, so callers may keep a reference to it across runs.
    /// </summary>
    private readonly IMapper<TNode, double> zCoordinatesResult = new DictionaryMapper<TNode, double>(0.0);
    private OrganicScopeData<TNode>? scope;
    private ItemMapping<TEdge, double?>? preferredEdgeLengths;
    private ItemMapping<TEdge, double>? minimumEdgeLengths;
    private OrganicConstraintData<TNode>? constraints;
    private ItemMapping<TEdge, double>? edgeOrientation;
    private ItemMapping<TNode, double>? minimumNodeDistances;
    private ItemCollection<TNode>? overlappingNodes;
    private ItemMapping<TNode, InsetsD?>? nodeMargins;
    private ItemMapping<TNode, object?>? nodeTypes;
    private LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>? layoutGridData;
    private ItemMapping<TEdge, double>? edgeDirectedness;
    private ItemMapping<TEdge, object?>? substructureSourceGroupIds;
    private ItemMapping<TEdge, object?>? substructureTargetGroupIds;
    private ItemMapping<TNode, double>? nodeInertia;
    private ItemMapping<TNode, double>? nodeStress;
    private ItemMapping<TNode, object?>? clusterIds;
    private ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>? edgeLabelPreferredPlacements;
    private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>? ports;

    /// <summary>
    /// Gets the scope data that specifies which nodes are arranged by the layout.
    /// </summary>
    [NotNull]
    public OrganicScopeData<TNode> Scope => this.scope ?? (this.scope = new OrganicScopeData<TNode>());

    /// <summary>
    /// Gets or sets a mapper that specifies an edge-specific preferred length.
    /// </summary>
    /// <seealso cref="OrganicLayout.PreferredEdgeLengthDataKey"/>
    /// <seealso cref="MinimumEdgeLengths"/>
    [NotNull]
    public ItemMapping<TEdge, double?> PreferredEdgeLengths
    {
      // Created lazily with a null default, so an edge without a mapped value passes no preferred
      // length of its own.
      get { return preferredEdgeLengths ?? (preferredEdgeLengths = new ItemMapping<TEdge, double?>(null)); }
      set { preferredEdgeLengths = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies an edge-specific minimum length.
    /// </summary>
    /// <seealso cref="OrganicLayout.MinimumEdgeLengthDataKey"/>
    /// <seealso cref="PreferredEdgeLengths"/>
    [NotNull]
    public ItemMapping<TEdge, double> MinimumEdgeLengths
    {
      // Created lazily; edges without a mapped value get a minimum length of 0.0.
      get { return minimumEdgeLengths ?? (minimumEdgeLengths = new ItemMapping<TEdge, double>(0.0)); }
      set { minimumEdgeLengths = value; }
    }

    /// <summary>
    /// Gets or sets an instance of <see cref="OrganicConstraintData{TNode}"/> that can be used to
    /// specify constraints for certain parts of the graph.
    /// </summary>
    [NotNull]
    public OrganicConstraintData<TNode> Constraints
    {
      get
      {
        // Created on first access only; until then AddToLayoutGraph skips the constraints entirely
        // because of the null-conditional call.
        return constraints ?? (constraints = new OrganicConstraintData<TNode>());
      }
      set { constraints = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies an edge-specific orientation.
    /// </summary>
    /// <seealso cref="OrganicLayout.EdgeOrientationDataKey"/>
    [NotNull]
    public ItemMapping<TEdge, double> EdgeOrientation
    {
      // Edges without a mapped orientation get 0.0 here; the value is widened to double? when it
      // is registered with the layout graph.
      get { return edgeOrientation ?? (edgeOrientation = new ItemMapping<TEdge, double>(0.0)); }
      set { edgeOrientation = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies a node-specific minimum distance to all other nodes.
    /// </summary>
    /// <seealso cref="RemoveOverlapsStage.MinimumDistanceDataKey"/>
    [NotNull]
    public ItemMapping<TNode, double> MinimumNodeDistances
    {
      // Nodes without a mapped value get a minimum distance of 0.0.
      get { return minimumNodeDistances ?? (minimumNodeDistances = new ItemMapping<TNode, double>(0.0)); }
      set { minimumNodeDistances = value; }
    }

    /// <summary>
    /// Gets or sets the set of nodes that may overlap other nodes.
    /// </summary>
    /// <seealso cref="OrganicLayout.OverlappingNodesDataKey"/>
    [NotNull]
    public ItemCollection<TNode> OverlappingNodes
    {
      // An empty collection is created on first access; before that no overlapping-nodes data is
      // registered.
      get { return overlappingNodes ?? (overlappingNodes = new ItemCollection<TNode>()); }
      set { overlappingNodes = value; }
    }

    /// <summary>
    /// Gets or sets a data mapper containing the node margins of the graph.
    /// </summary>
    /// <seealso cref="LayoutKeys.NodeMarginDataKey"/>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      // A null default leaves the margin of unmapped nodes unset rather than zero.
      get { return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(null)); }
      set { nodeMargins = value; }
    }

    /// <summary>
    /// Gets or sets a data mapper containing the node types for the nodes of the graph.
    /// </summary>
    /// <seealso cref="LayoutKeys.NodeTypeDataKey"/>
    [NotNull]
    public ItemMapping<TNode, object?> NodeTypes
    {
      get { return nodeTypes ?? (nodeTypes = new ItemMapping<TNode, object?>(null)); }
      set { nodeTypes = value; }
    }

    /// <summary>
    /// Gets or sets the layout grid data that can be used to control
    /// details of the layout grid based layout.
    /// </summary>
    [NotNull]
    public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
    {
      // Created lazily; only a grid data object that has been read or assigned is added to the
      // layout graph.
      get { return layoutGridData ?? (layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { layoutGridData = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies an edge-specific directedness.
    /// </summary>
    /// <seealso cref="LayoutKeys.EdgeDirectednessDataKey"/>
    [NotNull]
    public ItemMapping<TEdge, double> EdgeDirectedness
    {
      // Unmapped edges get a directedness of 0.0; it is widened to double? when registered.
      get { return edgeDirectedness ?? (edgeDirectedness = new ItemMapping<TEdge, double>(0.0)); }
      set { edgeDirectedness = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies an edge-specific 
    /// source substructure group id for the layout.
    /// </summary>
    /// <seealso cref="OrganicLayout.SubstructureSourceGroupIdDataKey"/>
    [NotNull]
    public ItemMapping<TEdge, object?> SubstructureSourceGroupIds
    {
      get { return substructureSourceGroupIds ?? (substructureSourceGroupIds = new ItemMapping<TEdge, object?>(null)); }
      set { substructureSourceGroupIds = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies an edge-specific 
    /// target substructure group id for the layout.
    /// </summary>
    /// <seealso cref="OrganicLayout.SubstructureTargetGroupIdDataKey"/>
    [NotNull]
    public ItemMapping<TEdge, object?> SubstructureTargetGroupIds
    {
      get { return substructureTargetGroupIds ?? (substructureTargetGroupIds = new ItemMapping<TEdge, object?>(null)); }
      set { substructureTargetGroupIds = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies a node-specific 
    /// inertia.
    /// </summary>
    /// <seealso cref="OrganicLayout.NodeInertiaDataKey"/>
    [NotNull]
    public ItemMapping<TNode, double> NodeInertia
    {
      // Unmapped nodes get an inertia of 0.0.
      get { return nodeInertia ?? (nodeInertia = new ItemMapping<TNode, double>(0.0)); }
      set { nodeInertia = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies a node-specific 
    /// stress.
    /// </summary>
    /// <remarks>
    /// Nodes without a mapped value use a stress of 1.0.
    /// </remarks>
    /// <seealso cref="OrganicLayout.NodeStressDataKey"/>
    [NotNull]
    public ItemMapping<TNode, double> NodeStress
    {
      get
      {
        if (nodeStress == null)
        {
          // The constructor value is 0.0, but the default set below overrides it so that unmapped nodes
          // get the documented stress of 1.0.
          var mapping = new ItemMapping<TNode, double>(0.0);
          mapping.DefaultValue = 1.0;
          nodeStress = mapping;
        }
        return nodeStress;
      }
      // An assigned mapping is also forced to default to 1.0, so a caller's own default never
      // reaches the layout.
      set { value.DefaultValue = 1.0; nodeStress = value; }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies a node-specific 
    /// cluster id for the layout.
    /// </summary>
    /// <seealso cref="OrganicLayout.ClusterIdDataKey"/>
    [NotNull]
    public ItemMapping<TNode, object?> ClusterIds
    {
      get { return clusterIds ?? (clusterIds = new ItemMapping<TNode, object?>(null)); }
      set { clusterIds = value; }
    }

    /// <summary>
    /// Gets a mapper that contains the per-node <b>z-coordinates</b> of the layout result.
    /// </summary>
    /// <remarks>
    /// The mapper is cleared before each run of the layout algorithm.
    /// The mapper instance returned by this property is constant.
    /// </remarks>
    /// <seealso cref="OrganicLayout.ZCoordinateResultDataKey"/>
    [NotNull]
    public IMapper<TNode, double> ZCoordinatesResult
    {
      get
      {
        return zCoordinatesResult;
      }
    }

    /// <summary>
    /// Gets or sets a mapper that specifies the preferred placement
    /// for certain edge labels.
    /// </summary>
    /// <seealso cref="EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey"/>
    [NotNull]
    public ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement> EdgeLabelPreferredPlacements
    {
      get
      {
        // Created lazily with a null default, so unmapped edge labels carry no preferred
        // placement.
        return edgeLabelPreferredPlacements ?? (edgeLabelPreferredPlacements =
            new ItemMapping<TEdgeLabel, EdgeLabelPreferredPlacement>(null));
      }
      set { edgeLabelPreferredPlacements = value; }
    }

    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
    {
      // Ports are registered only after this property has been read or assigned.
      get { return this.ports ?? (this.ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { this.ports = value; }
    }

    /// <summary>
    /// Fields are passed rather than properties so that data the caller never touched stays
    /// unregistered instead of being created on demand.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph, OrganicLayout.PreferredEdgeLengthDataKey, preferredEdgeLengths);
      LoadData(layoutDataGraph, OrganicLayout.MinimumEdgeLengthDataKey, minimumEdgeLengths);
      // The orientation mapping is registered as double? values, which is the type the layout
      // graph expects under this key.
      LoadData(layoutDataGraph, OrganicLayout.EdgeOrientationDataKey,
        edgeOrientation, orientation => (double?) orientation);
      LoadData(layoutDataGraph, RemoveOverlapsStage.MinimumDistanceDataKey, minimumNodeDistances);
      LoadData(layoutDataGraph, OrganicLayout.OverlappingNodesDataKey, overlappingNodes);

      LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
      LoadData(layoutDataGraph, LayoutKeys.NodeTypeDataKey, nodeTypes);

      LoadData(layoutDataGraph, OrganicLayout.NodeInertiaDataKey, nodeInertia);
      LoadData(layoutDataGraph, OrganicLayout.NodeStressDataKey, nodeStress);
      LoadData(layoutDataGraph, OrganicLayout.ClusterIdDataKey, clusterIds);
      
      LoadData(layoutDataGraph, LayoutKeys.EdgeDirectednessDataKey,
        edgeDirectedness, dir => (double?) dir);
      LoadData(layoutDataGraph, OrganicLayout.SubstructureSourceGroupIdDataKey, substructureSourceGroupIds);
      LoadData(layoutDataGraph, OrganicLayout.SubstructureTargetGroupIdDataKey, substructureTargetGroupIds);

      ((DictionaryMapper<TNode, double>) ZCoordinatesResult).Clear();
      // The result mapper is cleared first so z-coordinates from an earlier run never mix with
      // this run's output.
      LoadData(layoutDataGraph, OrganicLayout.ZCoordinateResultDataKey, ZCoordinatesResult);
      
      // Each sub-data object adds its own keys, and only if it was ever created.
      layoutGridData?.Apply(layoutDataGraph);
      constraints?.FreezeConstraints(layoutDataGraph);
      scope?.Apply(layoutDataGraph);

      LoadData(layoutDataGraph, EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey,
        edgeLabelPreferredPlacements);
      ports?.Apply(layoutDataGraph);
    }
  }
}
