using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Grid
{
  /// <summary>
  /// A layout stage that runs its core layout algorithm separately for the parts of a graph that are placed in a <see cref="LayoutGrid"/>
  /// and arranges the results in the rows and columns of that grid.
  /// <ul>
  /// <li> If no grid is present, a simple delegation to the core layout algorithm is performed.</li>
  /// <li> Group nodes of cells that span multiple rows or columns are hidden and later placed in the bounds of their cells.</li>
  /// <li> The core layout is applied to each part with its own sub grid. The resulting sizes determine
  ///      the widths of the columns and the heights of the rows of the grid.
  /// </li>
  /// <li> The parts are moved to their positions in the grid.</li>
  /// <li> Edges between the parts are routed using the <see cref="InterEdgeRouter"/> property.</li>
  /// </ul>
  /// </summary>
  public class GenericLayoutGridStage : LayoutStageBase
  {
    private readonly StraightLineEdgeRouter defaultInterEdgeRouter = new StraightLineEdgeRouter();

    internal bool ConsiderNodeLabels
    {
      get { return NodeLabelPlacement == BasicNodeLabelPlacement.Consider; }
    }

    internal bool ConsiderEdgeLabels
    {
      get { return EdgeLabelPlacement == BasicEdgeLabelPlacement.Consider; }
    }

    /// <summary>
    /// Specifies whether node labels should be considered by this layout.
    /// </summary>
    public BasicNodeLabelPlacement NodeLabelPlacement
    {
      get { return nodeLabelPlacement; }
      set { nodeLabelPlacement = value; }
    }

    /// <summary>
    /// Specifies whether edge labels should be considered by this layout.
    /// </summary>
    public BasicEdgeLabelPlacement EdgeLabelPlacement
    {
      get { return edgeLabelPlacement; }
      set { edgeLabelPlacement = value; }
    }

    /// <summary>
    /// Gets and sets the layout that is used for inter-edge routing.
    /// If it is <c>null</c>, a straight-line router is used.
    /// </summary>
    [CanBeNull]
    public ILayoutAlgorithm InterEdgeRouter { get; set; }

    /// <summary>
    /// Specifies whether cells that span multiple rows or columns should be treated separately in the layout process.
    /// <para>
    /// Setting value to <c>true</c> hides the groups whose children lie in different cells during the core layout,
    /// and the core layout is computed separately for the nodes of each cell. All edges that connect different cells
    /// or hidden nodes are routed afterwards.
    /// </para>
    /// <para>
    /// When this property is set to <c>false</c>, the core layout is computed for connected components that are joined
    /// if they share rows or columns, and only the edges marked by <see cref="SplitEdgesDataKey"/> are routed afterwards.
    /// </para>
    /// </summary>
    public bool SplitMultiCellComponents { get; set; } = true;


    /// <summary>
    /// Create a new instance of <see cref="GenericLayoutGridStage"/>.
    /// </summary>
    /// <param name="coreLayout">Delegates core layout to the given <paramref name="coreLayout"/>.</param>
    public GenericLayoutGridStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
        : base(coreLayout)
    {
    }

    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      if (CoreLayout == null)
      {
        return;
      }
      LayoutGrid grid = graph.GetLayoutGrid();
      if (grid == null)
      {
        ApplyCoreLayout(graph);
        return;
      }
      // The grid data stays hidden while the parts are laid out, so the core layout never sees the
      // whole grid. It is restored as the very last step, after the original cell descriptors are
      // put back.
      RestoreToken hiddenGridData = LayoutGrid.HandleBadCellDescriptors(graph);
      IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
      YList<Edge> splitEdges = new YList<Edge>();
      if (!SplitMultiCellComponents)
      {
        // do a predefined dynamic edge split
        IMapper<Edge, bool> predefinedEdgeSplit = graph.Context.GetItemData(SplitEdgesDataKey);
        if (predefinedEdgeSplit != null)
        {
          foreach (var edge in graph.Edges)
          {
            if (predefinedEdgeSplit[edge])
            {
              graph.Remove(edge);
              splitEdges.Add(edge);
            }
          }
        }
      }
      // Tokens left by an aborted run belong to that run's graph, so this run starts without them.
      groupingRestore = null;
      structureRestore = null;
      // group nodes of spanning cells are placed by the grid instead of the core layout
      YList<Node> groupNodes = CollectSpanningCells(graph, cellDescriptors);
      var dynamicNodes = new HashSet<Node>(groupNodes);
      // We need to hide dynamic nodes since their neighborhood shall be unspecified by the layout when simulating a nested layout
      // in a cell.
      var nodeHider = new LayoutGraphHider(graph);
      nodeHider.HideNodes(groupNodes);
      var nodeHider2 = new LayoutGraphHider(graph);
      if (SplitMultiCellComponents)
      {
        YList<Node> splitCells = CollectMultiCellGroups(graph, cellDescriptors);
        dynamicNodes.UnionWith(splitCells);
        nodeHider2.HideNodes(splitCells);
      }
      // Maps each node to the representative object of its part. Nodes of the same part share one
      // representative, and PartitionHider uses that to show exactly one part at a time.
      IMapper<Node, object> coreLayoutEquivalence = graph.CreateNodeDataMap<object>();
      object[] coreGraphs = ConfigureContractedGraph(graph, grid, coreLayoutEquivalence);
      var restorer = new PartitionHider<object>(graph, coreLayoutEquivalence);
      double[] columnWidthMaximum = new double[grid.GetColumns().Count];
      // -1 marks a column that no part reached. ConfigureColumnSizes then falls back to the
      // column's MinimumWidth. Any real width is at least 0, so Math.Max replaces the marker as
      // soon as a part covers the column.
      Array.Fill(columnWidthMaximum, -1);
      double[] rowHeightMaximum = new double[grid.GetRows().Count];
      // -1 marks a row that no part reached. ConfigureRowSizes then falls back to the row's
      // MinimumHeight.
      Array.Fill(rowHeightMaximum, -1);

      var newGrid = new SyntheticLayoutGrid[coreGraphs.Length];
      for (int i = 0; i < coreGraphs.Length; i++)
      {
        object coreGraph = coreGraphs[i];
        // From here on graph.Nodes holds only the nodes of this part, so the sub grid and the core
        // layout see just this part.
        restorer.ShowPartition(coreGraph);
        // The sub grid must exist before the core layout runs. For multi-cell parts it registers
        // its own cell descriptors, and for single-cell parts it hides them.
        SyntheticLayoutGrid subGrid = GetSubGrid(graph, cellDescriptors, grid);
        newGrid[i] = subGrid;
        ApplyCoreLayout(graph);
        // A part inside one cell is laid out without a grid, so its cell size is measured
        // afterwards from the resulting bounds.
        if (newGrid[i].RequiresSimulatedLayout())
        {
          CalculateSimulatedLayout(graph, subGrid);
        }
        CollectColumnWidth(columnWidthMaximum, subGrid);
        CollectRowHeight(rowHeightMaximum, subGrid);
        // Pops the context layer pushed for a single-cell part before the next part is shown.
        // Without this the layers would pile up across parts.
        subGrid.ReleaseSimulatedLayout(graph);
      }
      // The final column and row sizes must be known before any part is moved, because the move
      // offsets read the original positions.
      ConfigureColumnSizes(grid, columnWidthMaximum);
      ConfigureRowSizes(grid, rowHeightMaximum);
      for (int i = 0; i < coreGraphs.Length; i++)
      {
        object coreGraph = coreGraphs[i];
        restorer.ShowPartition(coreGraph);
        SyntheticLayoutGrid subGrid = newGrid[i];
        PointD oldBounds = subGrid.GetOriginalBounds();
        PointD newBounds = GetUpdatedBounds(subGrid);
        // Shifts the part so the origin of its sub grid lands on the matching original cell.
        // Example: sub column at x 40 and original column at x 300 give dx = 260.
        W3.LayoutGraphUtil.MoveNodes(graph, graph.Nodes, newBounds.X - oldBounds.X, newBounds.Y - oldBounds.Y);
      }
      // Restore order matters. The parts, the split groups and the grouping all come back before
      // the group layout runs, so group bounds are computed over the complete hierarchy.
      restorer.UnhideAll();
      nodeHider2.UnhideAll();
      if (structureRestore != null)
      {
        structureRestore.Restore();
        structureRestore = null;
      }
      if (groupingRestore != null)
      {
        groupingRestore.Restore();
        groupingRestore = null;
      }

      // FixContentLayout leaves node positions as they are. Only the bounds of dynamic groups are
      // recalculated, and every other group keeps its bounds.
      new RecursiveGroupLayout(RecursiveGroupLayout.FixContentLayout, null) {GroupBoundsCalculator = new DynamicGroupBoundsCalculator(dynamicNodes)}.ApplyLayout(graph);
      // Spanning-cell group nodes come back only now, so the group layout above did not size them.
      // They receive their bounds from the grid cells below.
      nodeHider.UnhideAll();
      // configure node cell
      foreach (var dynamicNode in groupNodes)
      {
        LayoutGrid.CellDescriptor descriptor = cellDescriptors[dynamicNode];
        // The bounds are the union of all rows and columns the descriptor covers.
        RectD bounds = GetBounds(descriptor);
        dynamicNode.Layout.Bounds = bounds;
      }
      if (SplitMultiCellComponents)
      {
        // An edge needs rerouting if it touches a hidden or split group, or if it connects nodes
        // of different parts. Its geometry is stale either way.
        IMapper<Edge, bool> changed = Mappers.FromDelegate<Edge, bool>
            (edge=> dynamicNodes.Contains(edge.Source) || dynamicNodes.Contains(edge.Target) || !coreLayoutEquivalence[edge.Source].Equals(coreLayoutEquivalence[edge.Target]), null);
        RouteInterEdges(graph, changed);
      }
      else
      {
        // re-insert delayed edges
        if (splitEdges.Count > 0)
        {
          IMapper<Edge, bool> splitEdgeLookup = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
          foreach (Edge delayedEdge in splitEdges)
          {
            // Split edges were removed before the core layout, so the core layout never took them
            // into account.
            graph.Reinsert(delayedEdge);
            splitEdgeLookup[delayedEdge] = true;
          }
          RouteInterEdges(graph, splitEdgeLookup);
        }
      }
      graph.DisposeDataMap(coreLayoutEquivalence);
      // GetSubGrid replaced the descriptor data with per-part descriptors, so the original mapper
      // is put back for later stages.
      graph.Context.AddItemData(LayoutGrid.LayoutGridCellDescriptorDataKey, cellDescriptors);
      if (hiddenGridData != null)
      {
        hiddenGridData.Restore();
      }
    }

    /// <summary>
    /// configures the edges of the original graph to be laid out again, based on the given split map as the edge geometry is
    /// preconfigured from grid bounds.
    /// </summary>
    /// <param name="graph">the original graph.</param>
    /// <param name="splittedEdges">the edges that shall be routed.</param>
    private void RouteInterEdges(LayoutGraph graph, IMapper<Edge, bool> splittedEdges)
    {
      // Every edge is written, with true for routed edges and false otherwise, so the key holds no
      // leftover values.
      IMapper<Edge, bool> itemData = graph.Context.GetItemData(InterEdgesDataKey);
      if (itemData != null)
      {
        foreach (var edge in graph.Edges)
        {
          itemData[edge] = splittedEdges[edge];
        }
      }
      // The route-edges binding lasts only for this routing call. Only the edges marked true are
      // rerouted.
      using (graph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, splittedEdges))
      {
        if (InterEdgeRouter == null)
        {
          defaultInterEdgeRouter.ApplyLayout(graph);
        }
        else
        {
          InterEdgeRouter.ApplyLayout(graph);  
        }
      }
      
    }

    private LayoutGraphGrouping groupingRestore;
    private LayoutGraphGrouping structureRestore;

    private YList<Node> CollectMultiCellGroups(LayoutGraph graph, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors)
    {
      var result = new YList<Node>();
      if (graph.IsGrouped())
      {
        var view = LayoutGraphGrouping.CreateReadOnlyView(graph);
        YList<Node> nodes = new YList<Node>();
        // Depth-first walk that collects all group nodes. A group is added before any of its
        // descendants.
        YList<Node> workStack = new YList<Node>(view.GetChildren(view.Root));
        while (workStack.Count > 0)
        {
          Node node = workStack.Pop();
          if (view.IsGroupNode(node))
          {
            nodes.Add(node);
            workStack.AddAll(view.GetChildren(node));
          }
        }
        // After reversing, descendants come before their ancestors. Inner groups are therefore
        // checked first, and once a group mixes cells, its ancestors are already marked covered.
        nodes.Reverse();
        var coveredNodes = new HashSet<Node>();
        foreach (var groupNode in nodes)
        {
          if (!coveredNodes.Contains(groupNode))
          {
            LayoutGrid.CellDescriptor groupDescriptor = cellDescriptors[groupNode];
            foreach (var child in view.GetChildren(groupNode))
            {
              LayoutGrid.CellDescriptor childDescriptor = cellDescriptors[child];
              if (childDescriptor != null && !childDescriptor.IsDynamic)
              {
                // A group without a fixed descriptor of its own takes the first fixed descriptor
                // of its children as the reference cell.
                if (groupDescriptor == null || groupDescriptor.IsDynamic)
                {
                  groupDescriptor = childDescriptor;
                }
                else if (!groupDescriptor.Equals(childDescriptor))
                {
                  result.Add(groupNode);
                  coveredNodes.Add(groupNode);
                  Node parent = view.GetParent(groupNode);
                  while (parent != null)
                  {
                    result.Add(parent);
                    coveredNodes.Add(parent);
                    parent = view.GetParent(parent);
                  }
                  break;
                }
              }
            }
          }
        }
        // children of the collected groups are moved out of them
        structureRestore = LayoutGraphGrouping.ReplaceGrouping(graph,view.IsGroupNode, node =>
        {
          Node parentNode = view.GetParent(node);
          if (!coveredNodes.Contains(parentNode))
          {
            return parentNode;
          }
          return null;
        });
      }
      return result;
    }

    private YList<Node> CollectSpanningCells(LayoutGraph graph, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors)
    {
      var result = new YList<Node>();
      if (graph.IsGrouped())
      {
        IMapper<Node, Node> predefinedGrouping = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
        var view = LayoutGraphGrouping.CreateReadOnlyView(graph);
        foreach (var node in graph.Nodes)
        {
          LayoutGrid.CellDescriptor descriptor1 = cellDescriptors[node];
          if (view.IsGroupNode(node) && descriptor1 != null && !descriptor1.IsDynamic && descriptor1.IsSpanning)
          {
            // group nodes of spanning cells are placed by the grid
            result.Add(node);
          }
          else
          {
            // nodes inside spanning cells are moved to the closest ancestor that is not a spanning cell
            Node parentNode = view.GetParent(node);
            LayoutGrid.CellDescriptor parentDesc = parentNode == null ? null : cellDescriptors[parentNode];
            bool containedParent = false;
            // Climbs past every spanning ancestor. Such ancestors are hidden and placed by the
            // grid, so they cannot contain the node during the core layout.
            while (parentDesc != null && !parentDesc.IsDynamic && parentDesc.IsSpanning)
            {
              parentNode = view.GetParent(parentNode);
              parentDesc = parentNode == null ? null : cellDescriptors[parentNode];
              containedParent = true;
            }
            if (containedParent)
            {
              predefinedGrouping[node] = parentNode;
            }
          }
        }
        // Nodes without a remapped parent keep their original parent.
        groupingRestore = LayoutGraphGrouping.ReplaceGrouping(graph,view.IsGroupNode, n => predefinedGrouping[n] ?? view.GetParent(n));
      }
      return result;
    }

    private static RectD GetBounds(LayoutGrid.CellDescriptor descriptor)
    {
      double minX = double.MaxValue;
      double minY = double.MaxValue;
      double maxX = double.MinValue;
      double maxY = double.MinValue;
      foreach (var cell in descriptor.Cells)
      {
        LayoutGrid.Column column = cell.Column;
        // Example: columns at x 0 with width 100 and at x 100 with width 50 give x 0 and width
        // 150.
        minX = Math.Min(minX, column.Position);
        maxX = Math.Max(maxX, column.Position + column.Width);
        LayoutGrid.Row row = cell.Row;
        minY = Math.Min(minY, row.Position);
        maxY = Math.Max(maxY, row.Position + row.Height);
      }
      return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    // adjust the location to account the node labels bounds.
    private void CalculateSimulatedLayout(LayoutGraph subGraph, SyntheticLayoutGrid subGrid)
    {
      // The last argument includes hidden or extra geometry as defined by GetBounds. Labels are
      // included when their placement is Consider.
      RectD bounds = LayoutGraphUtilities.GetBounds(subGraph, subGraph.Nodes, subGraph.Edges, ConsiderNodeLabels, ConsiderEdgeLabels, true);
      LayoutGrid.Column subColumn = subGrid.GetColumn(0);
      // Example: bounds width 80, left padding 10, right padding 5 and minimum 50 give width 95 at
      // x = bounds.X - 10.
      double width = bounds.Width + subColumn.LeftPadding + subColumn.RightPadding;
      subColumn.Width = Math.Max(width, subColumn.MinimumWidth);
      subColumn.Position = bounds.X - subColumn.LeftPadding;
      LayoutGrid.Row subRow = subGrid.GetRow(0);
      double height = bounds.Height + subRow.TopPadding + subRow.BottomPadding;
      subRow.Height = Math.Max(height, subRow.MinimumHeight);
      subRow.Position = bounds.Y - subRow.TopPadding;
    }

    private static PointD GetUpdatedBounds(SyntheticLayoutGrid subGrid)
    {
      LayoutGrid.Column subColumn = subGrid.GetColumn(0);
      LayoutGrid.Row subRow = subGrid.GetRow(0);
      return new PointD(subGrid.GetOriginalColumn(subColumn).Position, subGrid.GetOriginalRow(subRow).Position);
    }

    private static void ConfigureColumnSizes(LayoutGrid grid, double[] columnWidthMaximum)
    {
      YList<LayoutGrid.Column> columns = grid.GetColumns();
      // Sorted by index so that positions accumulate from left to right.
      columns.Sort((o1, o2) =>
      {
        LayoutGrid.Column subColumn = o1;
        LayoutGrid.Column column = o2;
        return Math.Sign(subColumn.Index - column.Index);
      });
      double x = 0;
      foreach (var column in columns)
      {
        column.Position = x;
        double maximum = columnWidthMaximum[column.Index];
        // Example: widths 100, unreached (minimum 20) and 50 give positions 0, 100 and 120.
        double width = maximum < 0 ? column.MinimumWidth : maximum;
        column.Width = width;
        x += width;
      }
    }

    internal static void CopyRowSettings(LayoutGrid.Row subRow, LayoutGrid.Row row)
    {
      subRow.Height = row.Height;
      subRow.Position = row.Position;
      subRow.MinimumHeight = row.MinimumHeight;
      subRow.BottomPadding = row.BottomPadding;
      subRow.TopPadding = row.TopPadding;
      subRow.IndexFixed = row.IndexFixed;
      subRow.Tightness = row.Tightness;
    }

    internal static void CopyColumnSettings(LayoutGrid.Column subColumn, LayoutGrid.Column column)
    {
      subColumn.Width = column.Width;
      subColumn.Position = column.Position;
      subColumn.MinimumWidth = column.MinimumWidth;
      subColumn.RightPadding = column.RightPadding;
      subColumn.LeftPadding = column.LeftPadding;
      subColumn.IndexFixed = column.IndexFixed;
      subColumn.Tightness = column.Tightness;
    }

    private static void ConfigureRowSizes(LayoutGrid grid, double[] rowHeightMaximum)
    {
      YList<LayoutGrid.Row> rows = grid.GetRows();
      rows.Sort((o1, o2) =>
      {
        LayoutGrid.Row subRow = o1;
        LayoutGrid.Row row = o2;
        return Math.Sign(subRow.Index - row.Index);
      });
      double y = 0;
      foreach (var row in rows)
      {
        row.Position = y;
        double maximum = rowHeightMaximum[row.Index];
        // An unreached row, marked -1, takes its minimum height.
        double height = maximum < 0 ? row.MinimumHeight : maximum;
        row.Height = height;
        y += height;
      }
    }

    private static void CollectColumnWidth(double[] columnWidthMaximum, SyntheticLayoutGrid subGrid)
    {
      foreach (var subColumn in subGrid.GetColumns())
      {
        LayoutGrid.Column column = subGrid.GetOriginalColumn(subColumn);
        // Each column takes the widest width any part needed for it.
        columnWidthMaximum[column.Index] = Math.Max(columnWidthMaximum[column.Index], subColumn.Width);
      }
    }

    private static void CollectRowHeight(double[] rowHeightMaximum, SyntheticLayoutGrid subGrid)
    {
      foreach (var subRow in subGrid.GetRows())
      {
        LayoutGrid.Row row = subGrid.GetOriginalRow(subRow);
        // Each row takes the tallest height any part needed for it.
        rowHeightMaximum[row.Index] = Math.Max(rowHeightMaximum[row.Index], subRow.Height);
      }
    }

    private SyntheticLayoutGrid GetSubGrid(LayoutGraph graph, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors, LayoutGrid grid)
    {
      // The sub grid covers only the rows and columns spanned by this part's nodes.
      TightBounds tightBounds = new TightBounds(graph.Nodes, cellDescriptors);
      SyntheticLayoutGrid subGrid = new SyntheticLayoutGrid(grid, tightBounds);
      if (subGrid.RequiresSimulatedLayout())
      {
        subGrid.ConfigureForSimulatedLayout(graph);
      }
      else
      {
        IMapper<Node, LayoutGrid.CellDescriptor> subCellDescriptors = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayoutGrid.CellDescriptor>();
        foreach (var node in graph.Nodes)
        {
          LayoutGrid.CellDescriptor descriptor = cellDescriptors[node];
          if (descriptor != null && !descriptor.IsDynamic)
          {
            if (descriptor.IsSpanning)
            {
              YList<LayoutGrid.Row> rows = new YList<LayoutGrid.Row>();
              YList<LayoutGrid.Column> columns = new YList<LayoutGrid.Column>();
              foreach (var cell in descriptor.Cells)
              {
                rows.Add(subGrid.GetSubRow(cell.Row));
                columns.Add(subGrid.GetSubColumn(cell.Column));
              }
              // Spanning descriptors are rebuilt with the sub grid rows and columns of every cell.
              subCellDescriptors[node] = new LayoutGrid.CellDescriptor(rows, columns, subGrid);
            }
            else
            {
              LayoutGrid.Row row = subGrid.GetSubRow(descriptor.Row);
              LayoutGrid.Column column = subGrid.GetSubColumn(descriptor.Column);
              subCellDescriptors[node] = new LayoutGrid.CellDescriptor(row, column, subGrid);
            }
          }
        }
        graph.Context.AddItemData(LayoutGrid.LayoutGridCellDescriptorDataKey, subCellDescriptors);
      }
      return subGrid;
    }

    private object[] ConfigureContractedGraph(
      LayoutGraph graph,
      LayoutGrid grid,
      IMapper<Node, object> coreLayoutEquivalence)
    {
      if (SplitMultiCellComponents)
      { 
        return ConfigureContractedGraphSplitted(graph, grid, coreLayoutEquivalence);
      }
      return ConfigureContractedGraphPreserve(graph, grid, coreLayoutEquivalence);
    }

    /// <summary>
    /// This approach assigns all nodes of the same grid cell to one representative node.
    /// </summary>
    /// <param name="graph">The graph under the hood of this stage.</param>
    /// <param name="grid">The grid structure of that graph.</param>
    /// <param name="coreLayoutEquivalence">The mapper which relates nodes to the representative node of their grid position for core layout.</param>
    /// <returns>The representative nodes.</returns>
    private static object[] ConfigureContractedGraphSplitted(
      LayoutGraph graph,
      LayoutGrid grid,
      IMapper<Node, object> coreLayoutEquivalence)
    {
      YList<object> coreGraph = new YList<object>();
      Dictionary<LayoutGrid.CellDescriptor, object> gridLayoutCoreMapper = new Dictionary<LayoutGrid.CellDescriptor, object>();
      IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptorMapper =
        graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
      var view = LayoutGraphGrouping.CreateReadOnlyView(graph);
      foreach (Node node in graph.Nodes)
      {
        LayoutGrid.CellDescriptor descriptor = cellDescriptorMapper[node];
        // Nodes without a fixed cell borrow one from neighbors, siblings or ancestors' children.
        if (descriptor == null || descriptor.IsDynamic)
        {
          descriptor = FindGridDescriptor(node, cellDescriptorMapper, view, grid);
        }
        object lcn;
        // Descriptors are compared as dictionary keys. The first node found in a cell becomes the
        // representative of all nodes in that cell.
        if (!gridLayoutCoreMapper.TryGetValue(descriptor, out lcn))
        {
          lcn = node;
          gridLayoutCoreMapper[descriptor] = lcn;
          coreGraph.Add(lcn);
        }
        coreLayoutEquivalence[node] = lcn;
      }
      return coreGraph.ToArray();
    }

    /// <summary>
    /// Remap the given cell descriptor to the new grid instance.
    /// </summary>
    /// <param name="descriptor">The descriptor to remap.</param>
    /// <param name="newGrid">The grid of the remapped descriptor.</param>
    /// <returns>A single cell descriptor for spanning descriptors, otherwise the given descriptor.</returns>
    private static LayoutGrid.CellDescriptor RemapDescriptor(LayoutGrid.CellDescriptor descriptor, LayoutGrid newGrid)
    {
      if (descriptor.IsSpanning)
      {
        // A spanning descriptor is reduced to a single cell made of its Row and Column.
        return new LayoutGrid.CellDescriptor(descriptor.Row, descriptor.Column, newGrid);
      }
      return descriptor;
    }

    /// <summary>
    /// This approach searches for the descriptors of neighbors, siblings and relatives to find a cell for a node without one.
    /// </summary>
    /// <param name="node">An uncached node to examine</param>
    /// <param name="cellDescriptorMapper">The cached descriptors</param>
    /// <param name="view">A view on the grouping structure</param>
    /// <param name="grid">The restricting grid</param>
    /// <returns>The descriptor found for the node.</returns>
    private static LayoutGrid.CellDescriptor FindGridDescriptor(Node node, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptorMapper, LayoutGraphGrouping view, LayoutGrid grid)
    {
      Node groupNode = view.IsGroupNode(node) ? node : view.GetParent(node);
      ILinkedItemEnumerable<Node> dynamicDescendants = groupNode == null ? new YList<Node>() : view.GetDescendants(groupNode);
      var dynmaicDescendantHashSet = new HashSet<Node>(dynamicDescendants);
      LayoutGrid.CellDescriptor knownLcn = null;
      // prefer a neighbor inside the same group
      foreach (var neighbor in node.Neighbors)
      {
        LayoutGrid.CellDescriptor neighborDescriptor = cellDescriptorMapper[neighbor];
        if (neighborDescriptor != null && !neighborDescriptor.IsDynamic)
        {
          knownLcn = RemapDescriptor(neighborDescriptor, grid);
          // A neighbor outside the group is only remembered. If no neighbor is in the group, the
          // last fixed neighbor is used as the fallback.
          if (dynmaicDescendantHashSet.Contains(neighbor))
          {
            return knownLcn;
          }
        }
      }
      if (groupNode != null)
      {
        // get the first covering cell node from a sibling
        foreach (var sibling in dynamicDescendants)
        {
          LayoutGrid.CellDescriptor descriptor = cellDescriptorMapper[sibling];
          if (descriptor != null && !descriptor.IsDynamic)
          {
              return RemapDescriptor(descriptor, grid);
          }
        }
        // otherwise navigate upwards and examine the children of the ancestors
        for (Node parent = view.GetParent(groupNode); parent != null; parent = view.GetParent(parent))
        {
          foreach (Node sibling in view.GetChildren(parent))
          {
            LayoutGrid.CellDescriptor descriptor = cellDescriptorMapper[sibling];
            if (descriptor != null && !descriptor.IsDynamic)
            {
              return RemapDescriptor(descriptor, grid);
            }
          }
        }
      }
      // The final fallback is the cell at row 0, column 0.
      return knownLcn ?? new LayoutGrid.CellDescriptor(grid.GetRow(0), grid.GetColumn(0),grid);
    }

    /// <summary>
    /// This approach uses the connected components of the graph, including the group relations,
    /// and joins components that share rows or columns of the grid.
    /// </summary>
    /// <param name="graph">The graph under the hood of this stage.</param>
    /// <param name="grid">The grid structure of that graph.</param>
    /// <param name="restorer">The mapper which relates nodes to the representative node of their joined component.</param>
    /// <returns>The representative nodes.</returns>
    private static object[] ConfigureContractedGraphPreserve(LayoutGraph graph, LayoutGrid grid, IMapper<Node, object> restorer)
    {
      YList<Edge> hiders = new YList<Edge>();
      if (graph.IsGrouped())
      {
        LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
        foreach (var node in graph.Nodes)
        {
          Node parent = grouping.GetParent(node);
          if (parent != null)
          {
            // Temporary child-to-parent edges put groups and their contents into one connected
            // component. They are removed right after the components are found.
            hiders.Push(graph.CreateEdge(node, parent, null, RelativePosition.After, null, RelativePosition.After));
          }
        }
      }
      var structureComponents = W3.GraphConnectivity.FindConnectedComponents(graph, null);
      foreach (var dynamicEdge in hiders)
      {
        graph.Remove(dynamicEdge);
      }

      // generate for each component representative node in the output graph
      IList<Cluster> components = CalculateCluster(structureComponents, grid, graph);
      object[] resultingGraph = new object[components.Count];
      int index = 0;
      foreach (Cluster component in components)
      {
        object newRepresentative = component.GetRepresentative();
        resultingGraph[index++] = newRepresentative;
        foreach (var node in component.GetNodes())
        {
          restorer[node] = newRepresentative;
        }
      }
      return resultingGraph;
    }

    private static IList<Cluster> CalculateCluster(YList<Node>[] structureComponents, LayoutGrid grid, LayoutGraph graph)
    {
      IList<Cluster> result = new List<Cluster>();
      // A single component needs no joining.
      if(structureComponents.Length == 1)
      {
        result.Add(new Cluster(structureComponents[0]));
        return result;
      }
      for (int i = 0; i < structureComponents.Length; i++)
      {
        result.Add(new Cluster(structureComponents[i]));
      }

      // join clusters that share rows or columns

      LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
      Node[] columnNode = new Node[grid.GetColumns().Count];
      foreach (var column in grid.GetColumns())
      {
        columnNode[column.Index] = structureGraph.CreateNode();
      }
      Node[] rowNode = new Node[grid.GetRows().Count];
      foreach (var row in grid.GetRows())
      {
        rowNode[row.Index] = structureGraph.CreateNode();
      }

      IMapper<Node, LayoutGrid.CellDescriptor> cellMap =
        graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
      bool changed = true;
      // Joining can widen a cluster's row or column range, which may link it to further clusters.
      // The loop repeats until a pass joins nothing.
      while (changed)
      {
        changed = JoinByClusters(result, cellMap, structureGraph, rowNode, columnNode);
      }
      
      return result;
    }

    private static bool JoinByClusters(IList<Cluster> result, IMapper<Node, LayoutGrid.CellDescriptor> cellMap,
      LayoutGraph structureGraph, Node[] rowNode, Node[] columnNode)
    {
      if (result.Count == 1)
      {
        return false;
      }

      // empty graph
      while (structureGraph.Edges.Count > 0)
      {
        structureGraph.Remove(structureGraph.Edges.First);
      }

      Node[] splitNode = new Node[result.Count];
      IMapper<Node, Cluster> splitNodeMap = structureGraph.CreateNodeDataMap<Cluster>();
      int i = 0;
      foreach (Cluster aggregateRow in result)
      {
        // artificial component representative
        splitNode[i] = structureGraph.CreateNode();
        splitNodeMap[splitNode[i]] = aggregateRow;
        TightBounds clusterSpan = new TightBounds(aggregateRow, cellMap);
        int startRow = clusterSpan.GetStartRow();
        int endRow = clusterSpan.GetEndRow();
        // An edge goes to every row in the range, so clusters sharing any row become connected
        // through that row node.
        for (int j = startRow; j <= endRow; j++)
        {
          structureGraph.CreateEdge(splitNode[i], rowNode[j]);
        }
        int startColumn = clusterSpan.GetStartColumn();
        int endColumn = clusterSpan.GetEndColumn();
        for (int j = startColumn; j <= endColumn; j++)
        {
          structureGraph.CreateEdge(splitNode[i], columnNode[j]);
        }
        i++;
      }

      bool changed = false;
      result.Clear();
      // now join the clusters of each component
      var coreComponents = W3.GraphConnectivity.FindConnectedComponents(structureGraph, null);
      for (int index = 0; index < coreComponents.Length; index++)
      {
        Cluster joinedAggregate = null;
        foreach (var component in coreComponents[index])
        {
          Cluster aggregate = splitNodeMap[component];
          // Row and column nodes map to null and only link clusters.
          if (aggregate != null)
          {
            if (joinedAggregate == null)
            {
              joinedAggregate = aggregate;
              result.Add(joinedAggregate);
            }
            else
            {
              // The first cluster of a component absorbs the nodes of all others.
              joinedAggregate.Join(aggregate.GetNodes());
              changed = true;
            }
          }
        }
      }

      structureGraph.DisposeDataMap(splitNodeMap);
      return changed;
    }

    /// <summary>
    /// Keeps the bounds of all group nodes except the dynamic ones, whose bounds are calculated as usual.
    /// </summary>
    private sealed class DynamicGroupBoundsCalculator : GroupBoundsCalculator
    {
      private readonly HashSet<Node> dynamicNodes;

      public DynamicGroupBoundsCalculator(HashSet<Node> dynamicNodes)
      {
        this.dynamicNodes = dynamicNodes;
      }

      public override RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
      {
        if (dynamicNodes.Contains(groupNode))
        {
          return base.CalculateBounds(graph, groupNode, children);
        }
        // Non-dynamic groups keep their current bounds.
        return groupNode.Layout.Bounds;
      }
    }

    /// <summary>
    /// A grid covering the rows and columns of a part of the original grid, used for the layout of that part.
    /// </summary>
    private sealed class SyntheticLayoutGrid : LayoutGrid
    {
      private readonly Dictionary<IComparable, IComparable> toSubGrid = new Dictionary<IComparable, IComparable>();
      private readonly Dictionary<IComparable, IComparable> toOriginal = new Dictionary<IComparable, IComparable>();

      private IDisposable bindScope;

      /// <summary>
      /// The sub grid has as many rows and columns as the tight bounds span. Their settings are
      /// copied from the original rows and columns, offset by the start indices.
      /// </summary>
      internal SyntheticLayoutGrid(LayoutGrid grid, TightBounds bounds) : base(bounds.GetNumberOfRows(), bounds.GetNumberOfColumns(), 0, 0, 0, 0)
      {
        int startRow = bounds.GetStartRow();
        int startColumn = bounds.GetStartColumn();
        LayoutGrid.Row[] rows = GetRows().ToArray();
        for (int i = 0; i < GetNumberOfRows(); i++)
        {
          LayoutGrid.Row oldRow = grid.GetRow(startRow + i);
          LayoutGrid.Row newRow = rows[i];
          CopyRowSettings(newRow, oldRow);
          toSubGrid[oldRow] = newRow;
          toOriginal[newRow] = oldRow;
        }
        LayoutGrid.Column[] columns = GetColumns().ToArray();
        for (int i = 0; i < GetNumberOfColumns(); i++)
        {
          LayoutGrid.Column oldColumn = grid.GetColumn(startColumn+i);
          LayoutGrid.Column newColumn = columns[i];
          CopyColumnSettings(newColumn, oldColumn);
          toSubGrid[oldColumn] = newColumn;
          toOriginal[newColumn] = oldColumn;
        }
      }

      public bool RequiresSimulatedLayout()
      {
        // A single-cell part is laid out without any grid.
        return GetNumberOfRows() == 1 && GetNumberOfColumns() == 1;
      }

      public LayoutGrid.Row GetSubRow(LayoutGrid.Row row)
      {
        return (LayoutGrid.Row) toSubGrid[row];
      }

      public LayoutGrid.Column GetSubColumn(LayoutGrid.Column column)
      {
        return (LayoutGrid.Column) toSubGrid[column];
      }

      public LayoutGrid.Row GetOriginalRow(LayoutGrid.Row row)
      {
        return (LayoutGrid.Row) toOriginal[row];
      }

      public LayoutGrid.Column GetOriginalColumn(LayoutGrid.Column column)
      {
        return (LayoutGrid.Column) toOriginal[column];
      }

      public PointD GetOriginalBounds()
      {
        LayoutGrid.Column subColumn = GetColumn(0);
        LayoutGrid.Row subRow = GetRow(0);
        return new PointD(subColumn.Position, subRow.Position);
      }

      public int GetNumberOfRows()
      {
        return GetRows().Count;
      }

      public int GetNumberOfColumns()
      {
        return GetColumns().Count;
      }

      public void ConfigureForSimulatedLayout(LayoutGraph graph)
      {
        // Hides the cell descriptors and pushes an empty context layer, so the core layout sees no
        // grid data. ReleaseSimulatedLayout undoes both.
        bindScope = graph.Context.HideItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
        graph.Context.PushLayer(null);
      }

      public void ReleaseSimulatedLayout(LayoutGraph graph)
      {
        if (bindScope != null)
        {
          graph.Context.PopLayer();
          bindScope.Dispose();
        }
      }
    }

    /// <summary>
    /// Utility for node bounds
    /// </summary>
    private sealed class TightBounds
    {
      internal TightBounds(Cluster cluster, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors) : this((ILinkedItemEnumerable<Node>) cluster.GetNodes(), cellDescriptors)
      {
      }

      /// <summary>
      /// Sentinels chosen so that the first cell overwrites them with Math.Min and Math.Max.
      /// </summary>
      private readonly int _startRow = int.MaxValue;
      private readonly int _endRow = -int.MaxValue;

      private readonly int _startColumn = int.MaxValue;
      private readonly int _endColumn = -int.MaxValue;

      internal TightBounds(ILinkedItemEnumerable<Node> nodes, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors)
      {
        foreach (var node in nodes)
        {
          LayoutGrid.CellDescriptor cellDescriptor = cellDescriptors[node];
          if (cellDescriptor != null && !cellDescriptor.IsDynamic)
          {
            foreach (var cell in cellDescriptor.Cells)
            {
              int cellIndex = cell.Row.Index;
              _startRow = Math.Min(GetStartRow(), cellIndex);
              _endRow = Math.Max(GetEndRow(), cellIndex);
              int index = cell.Column.Index;
              _startColumn = Math.Min(GetStartColumn(), index);
              _endColumn = Math.Max(GetEndColumn(), index);
            }
          }
        }
        // No node had a fixed cell, so the bounds default to the single cell at row 0, column 0.
        if (GetStartRow() == int.MaxValue)
        {
          _startRow = 0;
          _endRow = 0;
          _startColumn = 0;
          _endColumn = 0;
        }
      }

      internal int GetNumberOfRows()
      {
        // Example: rows 2 through 4 give 1 + 4 - 2 = 3 rows.
        return 1 + GetEndRow() - GetStartRow();
      }

      internal int GetNumberOfColumns()
      {
        return 1 + GetEndColumn() - GetStartColumn();
      }

      public int GetStartRow()
      {
        return _startRow;
      }

      public int GetEndRow()
      {
        return _endRow;
      }

      public int GetStartColumn()
      {
        return _startColumn;
      }

      public int GetEndColumn()
      {
        return _endColumn;
      }
    }

    /// <summary>
    /// Aggregates a group of nodes that are laid out together, represented by its first node.
    /// </summary>
    private sealed class Cluster
    {
      private readonly object representative;
      private readonly YList<Node> nodes;

      internal Cluster(YList<Node> component)
      {
        // The first node of the component stands for the whole cluster, including nodes joined
        // later.
        representative = component.First;
        nodes = new YList<Node>(component);
      }

      internal void Join(YList<Node> component)
      {
        GetNodes().AddAll(component);
      }

      public object GetRepresentative()
      {
        return representative;
      }

      public YList<Node> GetNodes()
      {
        return nodes;
      }
    }

    /// <summary>
    /// A data key that marks the edges that are removed during the core layout and routed afterwards,
    /// if <see cref="SplitMultiCellComponents"/> is <c>false</c>.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<bool> SplitEdgesDataKey = W3.LayoutDataKeys.LayoutGridSplitEdgesDataKey;
    /// <summary>
    /// A data key that is filled with the information whether an edge is routed as an inter-edge.
    /// </summary>
    [NotNull]
    public static readonly EdgeDataKey<bool> InterEdgesDataKey = W3.LayoutDataKeys.LayoutGridInterEdgesDataKey;

    private BasicNodeLabelPlacement nodeLabelPlacement = BasicNodeLabelPlacement.Consider;
    private BasicEdgeLabelPlacement edgeLabelPlacement = BasicEdgeLabelPlacement.Consider;
  }
}
