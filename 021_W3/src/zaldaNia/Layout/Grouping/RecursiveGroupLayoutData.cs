namespace zaldaNia.Layout.Grouping
{

  using zaldaNia.Annotations;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Utils;

  using W3;
  using zaldaNia.Geometry;

  /// <summary>
  /// Specifies custom data for the <see cref="RecursiveGroupLayout"/>.
  /// </summary>
  /// <seealso cref="RecursiveGroupLayout"/>
  public sealed class RecursiveGroupLayoutData<TNode, TEdge,
    TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
    where TNode : class
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    ItemMapping<TNode, ILayoutAlgorithm> mGroupNodeLayouts = null;
    ItemMapping<TNode, InsetsD?> mNodeMargins = null;
    ItemMapping<TEdge, object> mSourceSplitIds = null;
    ItemMapping<TEdge, object> mTargetSplitIds = null;
    BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> mPorts = null;
    LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> mGridData;

    /// <summary>
    /// Maps nodes to the layout they use for their intra-group layout calculations.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, ILayoutAlgorithm> GroupNodeLayouts
    {
      // The mapping is created on first read, so callers can fill it without assigning one first.
      get { return mGroupNodeLayouts ?? (mGroupNodeLayouts = new ItemMapping<TNode, ILayoutAlgorithm>()); }
      set { mGroupNodeLayouts = value; }
    }

    /// <summary>
    /// Maps nodes to their margins.
    /// </summary>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins
    {
      get { return mNodeMargins ?? (mNodeMargins = new ItemMapping<TNode, InsetsD?>()); }
      set { mNodeMargins = value; }
    }

    /// <summary>
    /// Maps edges to the split id at their source.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, object> SourceSplitIds
    {
      // Edges with the same source id leave a group through one shared port position at each group
      // level.
      get { return mSourceSplitIds ?? (mSourceSplitIds = new ItemMapping<TEdge, object>()); }
      set { mSourceSplitIds = value; }
    }

    /// <summary>
    /// Maps edges to the split id at their target.
    /// </summary>
    [NotNull]
    public ItemMapping<TEdge, object> TargetSplitIds
    {
      // Edges with the same target id enter a group through one shared port position at each group
      // level.
      get { return mTargetSplitIds ?? (mTargetSplitIds = new ItemMapping<TEdge, object>()); }
      set { mTargetSplitIds = value; }
    }

    /// <summary>
    /// Gets or sets port data for this layout stage.
    /// </summary>
    [NotNull]
    public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports
    {
      get { return mPorts ?? (mPorts = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { mPorts = value; }
    }

    /// <summary>
    /// Gets or sets the layout grid data.
    /// </summary>
    [NotNull]
    public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData
    {
      get { return mGridData ?? (mGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set { mGridData = value; }
    }

    /// <summary>
    /// Writes only the mappings that were actually used. The lazy getters create a mapping, so
    /// reading a property before layout is enough to register it.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph, RecursiveGroupLayout.GroupNodeLayoutDataKey, mGroupNodeLayouts);
      LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, mNodeMargins);
      // Split ids go through a different registration than node settings because they are keyed by
      // edge and hold arbitrary objects.
      LoadData(layoutDataGraph, RecursiveGroupLayout.SourceSplitIdDataKey, mSourceSplitIds);
      LoadData(layoutDataGraph, RecursiveGroupLayout.TargetSplitIdDataKey, mTargetSplitIds);
      // The grid and port data are passed on only if they were ever accessed or set.
      mGridData?.Apply(layoutDataGraph);
      mPorts?.Apply(layoutDataGraph);
    }
  }
}
