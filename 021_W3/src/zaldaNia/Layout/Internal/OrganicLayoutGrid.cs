/*
 * Fits the nodes of an organic layout into the fixed cells of a layout grid. Init adds zero-size
 * boundary nodes to the graph: one per horizontal grid line and one per vertical grid line.
 * CalculateGridStructure takes the node info array and runs four steps in order. It groups nodes
 * by cell, adds edges that tie degree-zero nodes to other nodes of the same cell, computes grid
 * line coordinates into the boundary nodes' infos, and gives nodes that still need placement a
 * random spot inside their cell. PostProcessing removes the boundary nodes and added edges from
 * the graph. NodeElement and CellElement expose node infos and cell contents to rectangle packing.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Internal
{
  /// <summary>
  /// Assigns nodes to the cells of a layout grid and places the helper nodes that mark the grid lines.
  /// </summary>
  internal sealed class OrganicLayoutGrid
  {
    /// <summary>
    /// Holds columnCount + 1 zero-size nodes whose info X is a vertical grid line; entry j is the
    /// left border of column j and entry j + 1 its right border.
    /// </summary>
    private Node[] ColumnDummyNodes;
    /// <summary>
    /// Holds rowCount + 1 zero-size nodes whose info Y is a horizontal grid line; entry i is the
    /// top border of row i.
    /// </summary>
    private Node[] RowDummyNodes;
    private LayoutGrid layoutGrid;
    private IMapper<Node, LayoutGrid.CellDescriptor> CellDescriptorMapper;
    private readonly LayoutGraph graph;
    internal ItemSet<Node> DummyNodes;
    /// <summary>
    /// Indexed [row][column]; each list holds the infos of non-excluded nodes whose cell descriptor
    /// is not dynamic.
    /// </summary>
    internal W3.FastArrayList<OrganicModel.NodeInfo>[][] EdgesForRowSegment;
    /// <summary>
    /// Indexed by Node.Index and set in CalculateGridStructure; it must also have entries for the
    /// boundary nodes created in Init, since ColumnDummyData and RowDummyData read them.
    /// </summary>
    private OrganicModel.NodeInfo[] NodeData;
    internal int columnCount;
    internal int rowCount;
    /// <summary>
    /// Edges added by CreateSegments; PostProcessing removes them from the graph again.
    /// </summary>
    private readonly YList<Edge> _leggedEdges;
    /// <summary>
    /// Row objects in the order of layoutGrid.GetRows(), so entry i belongs to row index i.
    /// </summary>
    internal LayoutGrid.Row[] ColumnAssignments;
    internal LayoutGrid.Column[] RowAssignments;

    /// <summary>
    /// The constructor leaves the grid, mapper, arrays and boundary nodes unset; Init fills them
    /// before the instance is returned.
    /// </summary>
    internal static OrganicLayoutGrid Create(LayoutGraph graph)
    {
      OrganicLayoutGrid grid = new OrganicLayoutGrid(graph);
      grid.Init();
      return grid;
    }

    private OrganicLayoutGrid(LayoutGraph graph)
    {
      DummyNodes = new ItemSet<Node>();
      _leggedEdges = new YList<Edge>();
      this.graph = graph;
    }

    private void Init()
    {
      layoutGrid = LayoutGridHelper.GetLayoutGrid(graph);
      CellDescriptorMapper = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
      int numberOfColumns = layoutGrid.GetColumns().Count;
      int numberOfRows = layoutGrid.GetRows().Count;
      columnCount = numberOfColumns;
      rowCount = numberOfRows;
      // One more line than cells: three columns need four vertical lines, from the left edge of
      // column 0 to the right edge of column 2.
      ColumnDummyNodes = new Node[numberOfColumns + 1];
      RowDummyNodes = new Node[numberOfRows + 1];
      EdgesForRowSegment = ArrayHelper.CreateJaggedArray<W3.FastArrayList<OrganicModel.NodeInfo>>(numberOfRows, numberOfColumns);
      ColumnAssignments = new LayoutGrid.Row[numberOfRows];
      RowAssignments = new LayoutGrid.Column[numberOfColumns];
      OrganicLayoutContext context = graph.Context.GetData<OrganicLayoutContext>(OrganicLayoutContext.ContextDataKey);
      for (int i = 0; i < numberOfRows + 1; i++)
      {
        Node node = OrganicLayout.CreateDummyNode(graph, context, true, true);
        node.Layout.Size = SizeD.Zero;
        DummyNodes.Add(node);
        RowDummyNodes[i] = node;
      }

      for (int i = 0; i < numberOfColumns + 1; i++)
      {
        Node node = OrganicLayout.CreateDummyNode(graph, context, true, true);
        node.Layout.Size = SizeD.Zero;
        DummyNodes.Add(node);
        ColumnDummyNodes[i] = node;
      }
    }

    /// <summary>
    /// Sums the areas of nodes in each fixed cell, then turns each sum into twice the side of a
    /// square of that area. Two 10 by 10 nodes give 200, then sqrt 200 ≈ 14.14, then 28.28. Nodes
    /// that have children in the grouping get their cell set but add no area. Cells with no nodes
    /// stay 0.
    /// </summary>
    private double[][] CalculateCellSizes(LayoutGraphGrouping grouping)
    {
      double[][] cellSizes = ArrayHelper.CreateJaggedArray<double>(rowCount, columnCount);
      foreach (Node node in graph.Nodes)
      {
        if (NodeData[node.Index].Excluded)
          continue;
        LayoutGrid.CellDescriptor cellDescriptor = CellDescriptorMapper[node];
        if (cellDescriptor != null && !cellDescriptor.IsDynamic)
        {
          OrganicModel.NodeInfo info = NodeData[node.Index];
          info.Cell.Row = cellDescriptor.Row.Index;
          info.Cell.Column = cellDescriptor.Column.Index;
          if (null == grouping || !grouping.HasChildren(info.Node))
          {
            cellSizes[info.Cell.Row][info.Cell.Column] += info.Width * info.Height;
          }
        }
      }

      for (int i = 0; i < rowCount; i++)
      {
        for (int j = 0; j < columnCount; j++)
        {
          cellSizes[i][j] = Math.Sqrt(cellSizes[i][j]) * 2.0;
        }
      }

      return cellSizes;
    }

    /// <summary>
    /// The steps depend on their order: CreateSegments reads the buckets filled by
    /// AssignNodesToCells, and UpdateSegmentCoordinates reads the line positions written by
    /// CalculateGridLines. The cell lists are recreated on each call, so earlier contents are
    /// dropped.
    /// </summary>
    internal void CalculateGridStructure(OrganicModel.NodeInfo[] nodeData, RandomGenerator random, LayoutGraphGrouping grouping)
    {
      NodeData = nodeData;
      for (int i = 0; i < rowCount; i++)
      {
        for (int j = 0; j < columnCount; j++)
        {
          EdgesForRowSegment[i][j] = new W3.FastArrayList<OrganicModel.NodeInfo>();
        }
      }

      int rowIndex = 0;
      foreach (LayoutGrid.Row row in layoutGrid.GetRows())
      {
        ColumnAssignments[rowIndex] = row;
        rowIndex++;
      }

      int columnIndex = 0;
      foreach (LayoutGrid.Column column in layoutGrid.GetColumns())
      {
        RowAssignments[columnIndex] = column;
        columnIndex++;
      }

      AssignNodesToCells();
      CreateSegments();
      CalculateGridLines(grouping);
      UpdateSegmentCoordinates(random);
    }

    /// <summary>
    /// Each row height is the largest value, over its cells, of the larger of the cell size and the
    /// row's minimum height plus top and bottom padding. Column widths are computed the same way.
    /// </summary>
    private void CalculateGridLines(LayoutGraphGrouping grouping)
    {
      double[][] cellSizes = CalculateCellSizes(grouping);
      double[] rowHeights = new double[rowCount];
      double[] columnWidths = new double[columnCount];
      for (int i = 0; i < rowCount; i++)
      {
        LayoutGrid.Row row = ColumnAssignments[i];
        double rowMinimum = row.MinimumHeight + row.TopPadding + row.BottomPadding;
        for (int j = 0; j < columnCount; j++)
        {
          LayoutGrid.Column column = RowAssignments[j];
          double width = Math.Max(cellSizes[i][j], column.MinimumWidth + column.LeftPadding + column.RightPadding);
          double height = Math.Max(cellSizes[i][j], rowMinimum);
          rowHeights[i] = Math.Max(height, rowHeights[i]);
          columnWidths[j] = Math.Max(width, columnWidths[j]);
        }
      }

      // Each line starts at the previous line plus that row's height and is pulled up to the top
      // of this row's placed nodes. It is never put above the bottom of any placed node in earlier
      // rows. Example: heights [50, 30], row 0 nodes span 10 to 40, row 1 nodes span 100 to 120.
      // The lines come out at 10, then 60, then max(90, 120) = 120.
      double y = double.MaxValue;
      double maxExtent = double.MinValue;
      for (int k = 0; k < rowCount + 1; k++)
      {
        OrganicModel.NodeInfo info = RowDummyData(k);
        info.Cell.Row = k;
        if (k > 0)
        {
          y += rowHeights[k - 1];
        }

        double[] rowExtent = null;
        if (k < rowCount)
        {
          rowExtent = GetExtent(k, row: true);
          y = Math.Min(rowExtent[0], y);
        }

        y = Math.Max(y, maxExtent);
        // Only reached when the first row has no placed nodes; the top line then starts at 0.
        if (y == double.MaxValue)
        {
          y = 0.0;
        }

        info.Y = y;
        if (null != rowExtent && rowExtent[1] > maxExtent)
        {
          maxExtent = rowExtent[1];
        }
      }

      double x = double.MaxValue;
      maxExtent = double.MinValue;
      for (int l = 0; l < columnCount + 1; l++)
      {
        OrganicModel.NodeInfo info = ColumnDummyData(l);
        info.Cell.Column = l;
        if (l > 0)
        {
          x += columnWidths[l - 1];
        }

        double[] columnExtent = null;
        if (l < columnCount)
        {
          columnExtent = GetExtent(l, row: false);
          x = Math.Min(columnExtent[0], x);
        }

        x = Math.Max(x, maxExtent);
        if (x == double.MaxValue)
        {
          x = 0.0;
        }

        info.X = x;
        if (null != columnExtent && columnExtent[1] > maxExtent)
        {
          maxExtent = columnExtent[1];
        }
      }
    }

    /// <summary>
    /// Returns {min, max} of the vertical span (row) or horizontal span (column) of nodes that do
    /// not need placement. With no such node it returns {double.MaxValue, double.MinValue}, which
    /// leaves the callers' Min and Max unchanged.
    /// </summary>
    private double[] GetExtent(int index, bool row)
    {
      double min = double.MaxValue;
      double max = double.MinValue;
      if (row)
      {
        for (int i = 0; i < EdgesForRowSegment[index].Length; i++)
        {
          W3.FastArrayList<OrganicModel.NodeInfo> cellNodes = EdgesForRowSegment[index][i];
          for (int j = 0; j < cellNodes.Size(); j++)
          {
            OrganicModel.NodeInfo info = cellNodes.Get(j);
            if (!info.Cell.NeedsPlacement)
            {
              min = Math.Min(min, info.Y - info.Height * 0.5);
              max = Math.Max(max, info.Y + info.Height * 0.5);
            }
          }
        }
      }
      else
      {
        for (int k = 0; k < EdgesForRowSegment.Length; k++)
        {
          W3.FastArrayList<OrganicModel.NodeInfo> cellNodes = EdgesForRowSegment[k][index];
          for (int l = 0; l < cellNodes.Size(); l++)
          {
            OrganicModel.NodeInfo info = cellNodes.Get(l);
            if (!info.Cell.NeedsPlacement)
            {
              min = Math.Min(min, info.X - info.Width * 0.5);
              max = Math.Max(max, info.X + info.Width * 0.5);
            }
          }
        }
      }

      return new double[2] { min, max };
    }

    /// <summary>
    /// Nodes without a descriptor or with a dynamic one get no bucket. The descriptor's row and
    /// column indexes are used directly as array indexes.
    /// </summary>
    private void AssignNodesToCells()
    {
      foreach (Node node in graph.Nodes)
      {
        if (NodeData[node.Index].Excluded)
          continue;
        LayoutGrid.CellDescriptor cellDescriptor = CellDescriptorMapper[node];
        if (cellDescriptor != null && !cellDescriptor.IsDynamic)
        {
          OrganicModel.NodeInfo info = NodeData[node.Index];
          info.Cell.Row = cellDescriptor.Row.Index;
          info.Cell.Column = cellDescriptor.Column.Index;
          EdgesForRowSegment[info.Cell.Row][info.Cell.Column].Add(info);
        }
      }
    }

    private void UpdateSegmentCoordinates(RandomGenerator random)
    {
      for (int i = 0; i < rowCount; i++)
      {
        OrganicModel.NodeInfo next = RowDummyData(i);
        OrganicModel.NodeInfo sc = RowDummyData(i + 1);
        for (int j = 0; j < columnCount; j++)
        {
          LayoutGrid.Row row = ColumnAssignments[i];
          LayoutGrid.Column column = RowAssignments[j];
          OrganicModel.NodeInfo columnInfo = ColumnDummyData(j);
          double width = ColumnDummyData(j + 1).X - columnInfo.X - column.RightPadding;
          double height = sc.Y - next.Y - row.BottomPadding;
          W3.FastArrayList<OrganicModel.NodeInfo> cellNodes = EdgesForRowSegment[i][j];
          for (int k = 0; k < cellNodes.Size(); k++)
          {
            OrganicModel.NodeInfo info = cellNodes.Get(k);
            if (info.Cell.NeedsPlacement)
            {
              info.X = columnInfo.X + column.LeftPadding + random.NextInt(Math.Max(1, (int)width + 1));
              info.Y = next.Y + row.TopPadding + random.NextInt(Math.Max(1, (int)height + 1));
            }
          }
        }
      }
    }

    /// <summary>
    /// Splits each cell's nodes into degree-zero and connected ones before adding edges, so edges
    /// added here do not change the split. Each degree-zero node gets an edge from a connected node
    /// chosen round robin. With 2 connected and 3 degree-zero nodes, the sources are c0, c1, c0.
    /// </summary>
    private void CreateSegments()
    {
      for (int i = 0; i < rowCount; i++)
      {
        for (int j = 0; j < columnCount; j++)
        {
          W3.FastArrayList<OrganicModel.NodeInfo> cellNodes = EdgesForRowSegment[i][j];
          if (cellNodes.IsEmpty())
            continue;
          W3.FastArrayList<Node> isolatedNodes = new W3.FastArrayList<Node>();
          W3.FastArrayList<Node> connectedNodes = new W3.FastArrayList<Node>();
          for (int k = 0; k < cellNodes.Size(); k++)
          {
            OrganicModel.NodeInfo info = cellNodes.Get(k);
            if (info.Node.Degree == 0)
            {
              isolatedNodes.Add(info.Node);
              continue;
            }

            connectedNodes.Add(info.Node);
          }

          // When every node in the cell has degree zero, the first of them becomes the source of
          // every edge added for that cell.
          if (connectedNodes.IsEmpty())
          {
            connectedNodes.Add(isolatedNodes.Get(0));
          }

          for (int l = 0; l < isolatedNodes.Size(); l++)
          {
            Edge item = graph.CreateEdge(connectedNodes.Get(l % connectedNodes.Size()), isolatedNodes.Get(l),
              null, RelativePosition.After, null, RelativePosition.After);
            _leggedEdges.Add(item);
          }
        }
      }
    }

    /// <summary>
    /// Valid only after CalculateGridStructure has set NodeData; index runs from 0 to columnCount.
    /// </summary>
    internal OrganicModel.NodeInfo ColumnDummyData(int index)
    {
      Node node = ColumnDummyNodes[index];
      return NodeData[node.Index];
    }

    internal OrganicModel.NodeInfo RowDummyData(int index)
    {
      Node node = RowDummyNodes[index];
      return NodeData[node.Index];
    }

    /// <summary>
    /// Removes the nodes and edges this class added to the graph, leaving only the original ones.
    /// </summary>
    internal void PostProcessing()
    {
      for (int i = 0; i < RowDummyNodes.Length; i++)
      {
        graph.Remove(RowDummyNodes[i]);
      }

      for (int j = 0; j < ColumnDummyNodes.Length; j++)
      {
        graph.Remove(ColumnDummyNodes[j]);
      }

      foreach (Edge leggedEdge in _leggedEdges)
      {
        graph.Remove(leggedEdge);
      }
    }

    /// <summary>
    /// Exposes a node info to rectangle packing. Bounds are derived from the center-based X and Y.
    /// SetBounds moves the center to the center of the given rectangle and ignores its size.
    /// </summary>
    internal class NodeElement : RectanglePacking.Element
    {
      private readonly OrganicModel.NodeInfo info;

      internal NodeElement(int id, OrganicModel.NodeInfo info) : base(id)
      {
        this.info = info;
      }

      public override object UserObject
      {
        get { return info; }
      }

      public override RectD GetBounds()
      {
        return new RectD(info.X - info.Width / 2.0, info.Y - info.Height / 2.0, info.Width, info.Height);
      }

      public override void SetBounds(RectD bounds)
      {
        info.X = bounds.X + bounds.Width / 2.0;
        info.Y = bounds.Y + bounds.Height / 2.0;
      }

      public override double GetLeftInset()
      {
        return 0.0;
      }

      public override double GetTopInset()
      {
        return 0.0;
      }

      public override double GetRightInset()
      {
        return 0.0;
      }

      public override double GetBottomInset()
      {
        return 0.0;
      }
    }

    /// <summary>
    /// Exposes one cell's nodes to rectangle packing as a single rectangle. UserObject returns the
    /// whole info array, not only this cell's nodes.
    /// </summary>
    internal class CellElement : RectanglePacking.Cell
    {
      private readonly W3.FastArrayList<OrganicModel.NodeInfo> nodes;
      private readonly OrganicModel.CenterSum center;
      private readonly LayoutGraphGrouping grouping;
      private readonly OrganicModel.NodeInfo[] nodeInfos;

      internal CellElement(int row, int column, OrganicModel.CenterSum center, LayoutGraphGrouping grouping,
        OrganicModel.NodeInfo[] nodeInfos) : base(row, column)
      {
        nodes = new W3.FastArrayList<OrganicModel.NodeInfo>();
        this.center = center;
        this.grouping = grouping;
        this.nodeInfos = nodeInfos;
      }

      public override object UserObject
      {
        get { return nodeInfos; }
      }

      public override bool Empty
      {
        get { return nodes.IsEmpty(); }
      }

      internal void AddNode(OrganicModel.NodeInfo info)
      {
        nodes.Add(info);
      }

      public override RectD GetBounds()
      {
        return CalculateBounds(nodes);
      }

      /// <summary>
      /// Shifts every node by the offset from the nodes' current bounding-box center to the center
      /// of the new bounds. Descendants of group nodes are moved too, though they are not in the
      /// list themselves. The shared center sums grow by the offset once per moved node. Example:
      /// box center (10, 10), target center (30, 10): dx = 20, each X + 20, SumX + 20 per node.
      /// </summary>
      public override void SetBounds(RectD bounds)
      {
        base.SetBounds(bounds);
        RectD current = CalculateBounds(nodes);
        double centerX = current.X + current.Width / 2.0;
        double centerY = current.Y + current.Height / 2.0;
        double dx = bounds.X + bounds.Width / 2.0 - centerX;
        double dy = bounds.Y + bounds.Height / 2.0 - centerY;
        center.SumX += dx * nodes.Size();
        center.SumY += dy * nodes.Size();
        for (int i = 0; i < nodes.Size(); i++)
        {
          OrganicModel.NodeInfo info = nodes.Get(i);
          info.X += dx;
          info.Y += dy;
          if (grouping != null && grouping.IsGroupNode(info.Node))
          {
            foreach (Node descendant in grouping.GetDescendants(info.Node))
            {
              nodeInfos[descendant.Index].X += dx;
              nodeInfos[descendant.Index].Y += dy;
              center.SumX += dx;
              center.SumY += dy;
            }
          }
        }
      }

      public override double GetLeftInset()
      {
        return 0.0;
      }

      public override double GetTopInset()
      {
        return 0.0;
      }

      public override double GetRightInset()
      {
        return 0.0;
      }

      public override double GetBottomInset()
      {
        return 0.0;
      }

      /// <summary>
      /// Bounding box of the infos' center-based rectangles. On an empty list X and Y stay
      /// double.MaxValue and the width and height are negative.
      /// </summary>
      private RectD CalculateBounds(W3.FastArrayList<OrganicModel.NodeInfo> infos)
      {
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;
        for (int i = 0; i < infos.Size(); i++)
        {
          OrganicModel.NodeInfo info = infos.Get(i);
          minX = Math.Min(info.X - info.Width / 2.0, minX);
          maxX = Math.Max(info.X + info.Width / 2.0, maxX);
          minY = Math.Min(info.Y - info.Height / 2.0, minY);
          maxY = Math.Max(info.Y + info.Height / 2.0, maxY);
        }

        double width = maxX - minX;
        double height = maxY - minY;
        return new RectD(minX, minY, width, height);
      }
    }
  }
}
