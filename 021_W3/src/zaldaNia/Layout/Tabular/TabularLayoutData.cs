using System;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tabular
{
  /// <summary>
  /// Provides layout data for a <see cref="TabularLayout"/>.
  /// </summary>
  public sealed class TabularLayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel> : LayoutData<TNode,TEdge,TNodeLabel,TEdgeLabel> 
    where TNode : class 
    where TEdge : class
    where TNodeLabel : class
    where TEdgeLabel : class
  {
    /// <summary>
    /// Associates <see cref="TabularLayout"/> specific settings with nodes. 
    /// </summary>
    private ItemMapping<TNode, TabularLayoutNodeDescriptor> nodeDescriptors;
    /// <summary>
    /// If <see cref="TabularLayout.InvokeLayoutGridLayout"/> is <see langword="true"/>, this contains properties that are used to 
    /// compute the final overall grid.
    /// </summary>
    private LayoutGridData<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutGridData;
    /// <summary>
    /// The left, top, right, and bottom minimum distance from a node's bounds to other content in the grid.
    /// </summary>
    private ItemMapping<TNode, InsetsD?> nodeMargins;
    /// <summary>
    /// This mapper contains computed relative sizes and positions for each node within the merged grid computed from the
    /// separate horizontal and vertical grids. It will be filled when the layout runs and provides the computed relative size and
    /// location for every node.
    /// </summary>
    /// <seealso cref="TabularLayout.LayoutGridCellDescriptorResultDataKey"/>
    private readonly IMapper<TNode, LayoutGrid.CellDescriptor> layoutGridCellDescriptorsResult 
      = new DictionaryMapper<TNode, LayoutGrid.CellDescriptor>();

    /// <summary>
    /// A comparison of two nodes that defines their relative order/placement inside a grid cell. <see langword="null" /> means that
    /// the final order of nodes inside a grid cell is not sorted.
    /// </summary>
    private Comparison<TNode> freeNodeCompare;

    /// <summary>
    /// This mapper contains computed relative sizes and positions for each node within the merged grid computed from the
    /// separate horizontal and vertical grids. It will be filled when the layout runs and provides the computed relative size and
    /// location for every node.
    /// </summary>
    /// <seealso cref="TabularLayout.LayoutGridCellDescriptorResultDataKey"/>
    [NotNull]
    public IMapper<TNode, LayoutGrid.CellDescriptor> LayoutGridCellDescriptorsResult 
    {
      get { return layoutGridCellDescriptorsResult; }
    }

    /// <summary>
    /// Gets or sets a mapping that associates <see cref="TabularLayout"/> specific settings with nodes.
    /// </summary>
    /// <value>
    /// The settings for the <see cref="TabularLayout"/> algorithm.
    /// </value>
    /// <seealso cref="TabularLayout.NodeDescriptorDataKey"/>
    [NotNull]
    public ItemMapping<TNode, TabularLayoutNodeDescriptor> NodeDescriptors 
    {
      // Created on first read, so the getter never returns null unless null was set and nothing
      // reads it before AddItemsInto.
      get { return nodeDescriptors ?? (nodeDescriptors = new ItemMapping<TNode, TabularLayoutNodeDescriptor>()); }
      set 
      {
        nodeDescriptors = value;
      }
    }

    /// <summary>
    /// Gets or sets the properties that are used if <see cref="TabularLayout.InvokeLayoutGridLayout"/> is <see langword="true"/>.
    /// </summary>
    /// <value>
    /// The data that will be used to arrive at the final grid that results from
    /// merging all horizontal and vertical grids. The default is <c>new LayoutGridData()</c>.
    /// </value>
    [NotNull]
    public LayoutGridData<TNode,TEdge,TNodeLabel,TEdgeLabel> LayoutGridData 
    {
      get { return layoutGridData ?? (layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>()); }
      set 
      {
        layoutGridData = value;
      }
    }

    /// <summary>
    /// Gets or sets the margin as a mapping for nodes, i. e., the distance from a nodes bounds to other content.
    /// </summary>
    /// <value>
    /// A mapping that with values of <see langword="null"/> will use the global margin property for all nodes. The default is
    /// <c>new ItemMapping()</c>.
    /// </value>
    /// <seealso cref="LayoutKeys.NodeMarginDataKey"/>
    [NotNull]
    public ItemMapping<TNode, InsetsD?> NodeMargins 
    {
      get { return nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>()); }
      set 
      {
        nodeMargins = value;
      }
    }

    /// <summary>
    /// Gets or sets a comparison of two nodes that defines their relative order/placement inside a grid cell.
    /// </summary>
    /// <value>
    /// A <see cref="Comparison{T}"/> of two nodes that is used to arrange the free group nodes occupying the same
    /// grid cell. The default value is <see langword="null" />, meaning that the final order of a grid cell's group
    /// nodes is not determined by this algorithm.
    /// </value>
    [CanBeNull]
    public Comparison<TNode> FreeNodeComparison 
    {
      get { return freeNodeCompare; }
      set
      {
        freeNodeCompare = value;
      }
    }

    #region  implementation

    /// <summary>
    /// Registers the mappings with the layout graph. Mappers that were never read stay null here,
    /// and the comparison is only added when one is set.
    /// </summary>
    internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode,TEdge,TNodeLabel,TEdgeLabel> layoutDataGraph)
    {
      LoadData(layoutDataGraph, TabularLayout.NodeDescriptorDataKey, nodeDescriptors);
      LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
      
      if (layoutGridData != null) {
        layoutGridData.Apply(layoutDataGraph);
      }
      if (FreeNodeComparison != null) {
        LoadNodeLocaltoOrig(layoutDataGraph,TabularLayout.NodeComparisonKey,FreeNodeComparison);
      }
      
      ((DictionaryMapper<TNode, LayoutGrid.CellDescriptor>)layoutGridCellDescriptorsResult).Clear();
      LoadData(layoutDataGraph, TabularLayout.LayoutGridCellDescriptorResultDataKey, LayoutGridCellDescriptorsResult);
    }
    #endregion
  }
}
