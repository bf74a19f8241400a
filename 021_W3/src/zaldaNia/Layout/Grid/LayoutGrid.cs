using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Grid {
  /// <summary>
  /// Specialized grid layout which arranges nodes within predefined cells.
  /// Cells are defined by the intersections of the column and the row area of this grid
  /// which are described by instances of <see cref="Column"/> and <see cref="Row"/>.
  /// </summary>
  public class LayoutGrid {

    private readonly YList<Row> rows;
    private readonly YList<Column> columns;
    private bool optimizeColumnOrder = true;
    private bool optimizeRowOrder = true;
    
    /// <param name="rowCount">the number of rows the grid has from the beginning</param>
    /// <param name="columnCount">the number of columns the grid has from the beginning</param>
    /// <param name="rowPadding">the padding to assign for each row from the beginning</param>
    /// <param name="columnPadding">the padding to assign for each column from the beginning</param>
    /// <param name="minRowSize">the minimum height to assign for each row from the beginning</param>
    /// <param name="minColumnSize">the minimum width to assign for each column from the beginning</param>
    public LayoutGrid(int rowCount = 0,
                      int columnCount = 0,
                      double rowPadding = 0.0, double columnPadding = 0.0,
                      double minRowSize = 0.0, double minColumnSize = 0.0
                      ) {
      // initialize
      rows = new YList<Row>();
      columns = new YList<Column>();
      // insert specified number of rows
      for (int row = 0; row < rowCount; row++) {
        AddRow(rowPadding, minRowSize);
      }
      // insert specified number of columns
      for (int col = 0; col < columnCount; col++) {
        AddColumn(columnPadding, minColumnSize);
      }
    }

    /// <summary>
    /// Indicates if the layout should try to optimize the columns' order according to the optimal edge route.
    /// </summary>
    public bool OptimizeColumnOrder {
      get { return optimizeColumnOrder; }
      set { optimizeColumnOrder = value;  }
    }

    /// <summary>
    /// Indicates if the layout should try to optimize the rows' order according to the optimal edge route.
    /// </summary>
    public bool OptimizeRowOrder {
      get { return optimizeRowOrder; }
      set { optimizeRowOrder = value; }
    }

    /// <summary>
    /// Creates a column span descriptor.
    /// </summary>
    /// <param name="columnIndex">The index of the column to span over.</param>
    /// <returns>A cell descriptor that determines the alignment and the span of a node
    /// over a complete column.</returns>
    /// <see cref="CellDescriptor"/>
    /// <see cref="Column"/>
    [NotNull]
    public CellDescriptor CreateColumnSpanDescriptor(int columnIndex) {
      List<Column> cs = new List<Column>();
      cs.Add(GetColumn(columnIndex));
      // Uses the live row list, so the descriptor covers all rows present at this moment.
      return new CellDescriptor(rows, cs, this);
    }

    /// <summary>
    /// Creates a cell span descriptor.
    /// </summary>
    /// <param name="fromRowIndex">The index of the starting row.</param>
    /// <param name="fromColIndex">The index of the starting column.</param>
    /// <param name="toRowIndex">The index of the ending row, must not be smaller than <paramref name="fromRowIndex"/>.</param>
    /// <param name="toColIndex">The index of the ending column, must not be smaller than <paramref name="fromColIndex"/>.</param>
    /// <returns>A cell descriptor that determines the alignment and the span of a node
    /// over a complete cell area.</returns>
    /// <see cref="CellDescriptor"/>
    /// <see cref="Cell"/>
    /// <see cref="Column"/>
    /// <see cref="Row"/>
    [NotNull]
    public CellDescriptor CreateCellSpanDescriptor(int fromRowIndex, int fromColIndex, int toRowIndex, int toColIndex) {
      List<Column> cs = new List<Column>();
      // If to is smaller than from the loop adds nothing and the descriptor gets no cells.
      for (int col = fromColIndex; col <= toColIndex; col++) {
        // A missing index yields null, which is added to the list unchecked; indices must exist in
        // this grid.
        cs.Add(GetColumn(col));
      }
      List<Row> rs = new List<Row>();
      for (int row = fromRowIndex; row <= toRowIndex; row++) {
        rs.Add(GetRow(row));
      }
      return new CellDescriptor(rs, cs, this);
    }

    /// <summary>
    /// Creates a cell span descriptor.
    /// </summary>
    /// <param name="rowList">The list of rows</param>
    /// <param name="columnList">The list of columns</param>
    /// <returns>A cell descriptor that determines the alignment and the span of a node
    /// over a complete cell area.</returns>
    /// <see cref="CellDescriptor"/>
    /// <see cref="Cell"/>
    /// <see cref="Column"/>
    /// <see cref="Row"/>
    [NotNull]
    public CellDescriptor CreateCellSpanDescriptor([NotNull] IEnumerable<Row> rowList, [NotNull] IEnumerable<Column> columnList) {
      return new CellDescriptor(rowList, columnList, this);
    }

    /// <summary>
    /// Creates a cell span descriptor.
    /// </summary>
    /// <param name="fromRow">The starting row.</param>
    /// <param name="fromCol">The starting column.</param>
    /// <param name="toRow">The ending row, must not be smaller than <paramref name="fromRow"/>.</param>
    /// <param name="toCol">The ending column, must not be smaller than <paramref name="fromCol"/>.</param>
    /// <returns>A cell descriptor that determines the alignment and the span of a node
    /// over a complete cell area.</returns>
    /// <see cref="CellDescriptor"/>
    /// <see cref="Cell"/>
    /// <see cref="Column"/>
    /// <see cref="Row"/>
    [NotNull]
    public CellDescriptor CreateCellSpanDescriptor([NotNull] Row fromRow, [NotNull] Column fromCol, [NotNull] Row toRow, [NotNull] Column toCol) {
      // The row and column objects are reduced to their indices and looked up again in this grid,
      // so objects from another grid resolve to this grid's rows and columns with the same index,
      // or to null.
      return CreateCellSpanDescriptor(fromRow.Index, fromCol.Index, toRow.Index, toCol.Index);
    }

    /// <summary>
    /// Creates a row span descriptor.
    /// </summary>
    /// <param name="rowIndex">The index of the row to span over.</param>
    /// <returns>A cell descriptor that determines the alignment and the span of a node
    /// over a complete row.</returns>
    /// <see cref="CellDescriptor"/>
    /// <see cref="Row"/>
    [NotNull]
    public CellDescriptor CreateRowSpanDescriptor(int rowIndex) {
      // Spans the given row across every column of the grid, using the live column list.
      return new CellDescriptor(new List<Row>(){GetRow(rowIndex)}, columns, this);
    }

    /// <summary>
    /// Creates a dynamic cell descriptor.
    /// </summary>
    /// <remarks>
    /// Dynamic cell descriptors are used to specify properties of a node when the node doesn't relate to a particular cell.
    /// </remarks>
    /// <returns>An empty cell descriptor</returns>
    [NotNull]
    public CellDescriptor CreateDynamicCellDescriptor() {
      return new CellDescriptor(this);
    }

    /// <param name="padding">the initial padding to assign to the corresponding column</param>
    /// <param name="minimumHeight">the minimum height to be assigned to the corresponding row</param>
    /// <returns>a new row descriptor with its <see cref="Row.TopPadding">top padding</see> as well as its <see cref="Row.BottomPadding">bottom padding</see> set to the given <paramref name="padding">padding</paramref> value</returns>
    /// <see cref="Row"/>
    [NotNull]
    public Row AddRow(double padding = 0.0, double minimumHeight = 0.0) {
        // The new index equals the current count, so indices run 0, 1, 2... as long as none were
        // reordered.
        Row row = new Row(rows.Count)
            { TopPadding = padding, BottomPadding = padding, MinimumHeight = minimumHeight };
        rows.Add(row);
        return row;
    }

    /// <param name="topPadding">the initial top padding to assign to the corresponding row</param>
    /// <param name="bottomPadding">the initial bottom padding to assign to the corresponding row</param>
    /// <param name="minimumHeight">the minimum height to be assigned to the corresponding row</param>
    /// <returns>a new row descriptor with its <see cref="Row.TopPadding">top padding</see> as well as its <see cref="Row.BottomPadding">bottom padding</see> set to the given <paramref name="topPadding">padding</paramref> values</returns>
    /// <see cref="Row"/>
    [NotNull]
    public Row AddRow(double topPadding, double bottomPadding, double minimumHeight) {
        Row row = new Row(rows.Count)
          { TopPadding = topPadding, BottomPadding = bottomPadding, MinimumHeight = minimumHeight };
        rows.Add(row);
        return row;
    }
    /// <param name="padding">the initial padding to assign to the corresponding column</param>
    /// <param name="minimumWidth">the minimum width to be assigned to the corresponding column</param>
    /// <returns>a new column descriptor with its <see cref="Column.LeftPadding">left padding</see> as well as its <see cref="Column.RightPadding">right padding</see> set to the given <paramref name="padding">padding</paramref> value</returns>
    /// <see cref="Column"/>
    [NotNull]
    public Column AddColumn(double padding = 0.0, double minimumWidth = 0.0) {
        Column column = new Column(columns.Count)
            { LeftPadding = padding, RightPadding = padding, MinimumWidth = minimumWidth };
        columns.Add(column);
        return column;
    }

    /// <param name="leftPadding">the initial left padding to assign to the corresponding column</param>
    /// <param name="rightPadding">the initial right padding to assign to the corresponding column</param>
    /// <param name="minimumWidth">the minimum width to be assigned to the corresponding column</param>
    /// <returns>a new column descriptor with its <see cref="Column.LeftPadding">left padding</see> as well as its <see cref="Column.RightPadding">right padding</see> set to the given <paramref name="leftPadding">padding</paramref> values</returns>
    /// <see cref="Column"/>
    [NotNull]
    public Column AddColumn(double leftPadding, double rightPadding, double minimumWidth) {
        Column column = new Column(columns.Count)
          { LeftPadding = leftPadding, RightPadding = rightPadding, MinimumWidth = minimumWidth };
        columns.Add(column);
        return column;
    }

    /// <summary>
    /// Tests if the layout would place a node on a layout grid row which doesn't fully
    /// match the row assignment of the CellDescriptor.
    /// </summary>
    /// <param name="graph">the graph to be layouted</param>
    /// <param name="layoutGrid">the layout grid</param>
    /// <returns><code>true</code> if the layout could place a node on a row that doesn't fully
    /// match the row assignment of the cell descriptor, <code>false</code> otherwise.</returns>
    internal static bool SwitchingRowsInColumn(LayoutGraph graph, LayoutGrid layoutGrid) {
      if (layoutGrid != null) {
        LayoutGraphGrouping groupView = LayoutGraphGrouping.CreateReadOnlyView(graph);
        // With zero or one row every node sits in the same row, so the answer is false without
        // looking at nodes.
        if(layoutGrid.rows.Count > 1) {
          // -2 means no node seen yet; it cannot clash with -1, which stands for nodes without a
          // fixed row.
          int lastRow = -2;
          IMapper<Node, CellDescriptor> gridDataMap = graph.Context.GetItemData<CellDescriptor>(LayoutGridCellDescriptorDataKey);
          foreach (Node node in graph.Nodes) {
            if (!groupView.IsGroupNode(node)) {
              CellDescriptor cellDesc = gridDataMap?[node];
              // A spanning descriptor is reduced to its first row here.
              int row = cellDesc != null && !cellDesc.IsDynamic ? cellDesc.Row.Index : -1;
              if (lastRow != -2 && lastRow != row) {
                return true;
              } else {
                lastRow = row;
              }
            }
          }
        }
      }
      return false;
    }

    /// <param name="index">an index which was used to construct a row.</param>
    /// <returns>the row which has the specified index. This method returns <code>null</code> if the specified index does
    /// not correspond to an existing row. </returns>
    /// <see cref="Row"/>
    /// <see cref="Row.Index"/>
    [CanBeNull]
    public Row GetRow(int index) {
      // Lookup is by the Index property, not list position; after reordering, list position and
      // index can differ.
      return rows.FirstOrDefault(row => row.Index == index);
    }

    /// <param name="index">an index which was used to construct a column.</param>
    /// <returns>the column which has the specified index. This method returns <code>null</code> if the specified index
    /// does not correspond to an existing column.</returns>
    /// <see cref="Column"/>
    /// <see cref="Column.Index"/>
    [CanBeNull]
    public Column GetColumn(int index) {
      foreach (Column column in columns) {
        if (column.Index == index) {
          return column;
        }
      }
      return null;
    }

    /// <returns>a read-only list containing the graph's rows</returns>
    [NotNull]
    public IReadOnlyList<Row> Rows { get { return rows; } }

    /// <returns>a list containing the graph's rows</returns>
    [NotNull]
    internal YList<Row> GetRows() {
      return rows;
    }

    /// <returns>a read-only list containing the graph's columns</returns>
    [NotNull]
    public IReadOnlyList<Column> Columns {
      get { return columns; }
    }

    /// <returns>a list containing the graph's columns</returns>
    [NotNull]
    internal YList<Column> GetColumns() {
      return columns;
    }

    /// <param name="row">the descriptor object representing the row of the intersection</param>
    /// <param name="column">the descriptor object representing the column of the intersection</param>
    /// <returns>a cell descriptor representing the intersection of a row-descriptor and a column-descriptor.
    /// </returns>
    /// <see cref="CellDescriptor"/>
    /// <see cref="Column"/> 
    /// <exception cref="ArgumentException">if the specified rowDescriptor or the columnDescriptor is null.</exception>
    [NotNull]
    public CellDescriptor CreateCellDescriptor([NotNull] Row row, [NotNull] Column column) {
      if (row == null) {
        throw new ArgumentException("RowDescriptor is null!");
      }
      if (column == null) {
        throw new ArgumentException("ColumnDescriptor is null!");
      }
      return new CellDescriptor(row, column, this);
    }

    /// <param name="rowIndex">the row index</param>
    /// <param name="columnIndex">the column index</param>
    /// <returns>a cell descriptor that represents the intersection of a row and a column, e.g. rows'
    ///     indices and columns' indices must be used for creation of the descriptor.
    /// </returns>
    /// <see cref="CellDescriptor"/>
    /// <see cref="Column"/>
    /// <exception cref="ArgumentException">if a row or column with the given index does not exist. </exception>
    [NotNull]
    public CellDescriptor CreateCellDescriptor(int rowIndex, int columnIndex) {
      Row row = GetRow(rowIndex);
      Column column = GetColumn(columnIndex);
      if (row == null) {
        throw new ArgumentException("No row with index " + rowIndex);
      }
      if (column == null) {
        throw new ArgumentException("No column with index " + columnIndex);
      }
      return new CellDescriptor(row, column, this);
    }

    /// <summary>
    /// Optimizes the rows according to the optimal edge route
    /// </summary>
    /// <param name="g">path-like graph that is expected to be ordered from top to bottom/bottom to top.</param>
    internal void OptimizeRows([NotNull] LayoutGraph g) {
      if (OptimizeRowOrder) {
        OptimizeRowsColumns(g, true);
      }
    }

    /// <summary>
    /// Optimizes the columns according to the optimal edge route
    /// </summary>
    /// <param name="g">path-like graph that is expected to be ordered from left to right/right to left.</param>
    internal void OptimizeColumns([NotNull] LayoutGraph g) {
      if (OptimizeColumnOrder) {
        OptimizeRowsColumns(g, false);
      }
    }

    /// <summary>
    /// Applies the specified orientation on <see cref="Column.Position"/> and <see cref="Row.Position"/>
    /// </summary>
    /// <param name="orientationStage">the orientation to use</param>
    internal void RevertOrientationTransformation([NotNull] OrientationStage orientationStage) {
      // For left-to-right and right-to-left layouts the axes are swapped, so a column position is
      // fed in as y and a row position as x.
      bool swapDirections = orientationStage.Orientation == LayoutOrientation.LeftToRight ||
                            orientationStage.Orientation == LayoutOrientation.RightToLeft;
      foreach (Column column in GetColumns()) {
        PointD p = orientationStage.ConvertPointToTTB(createColumnPoint(column, swapDirections));
        // Unlike ApplyOrientationTransformation, the result is always read from X for columns and
        // Y for rows, with no swap.
        column.Position = p.X;
      }
      foreach (Row row in GetRows()) {
        PointD p = orientationStage.ConvertPointToTTB(createRowPoint(row, swapDirections));
        row.Position = p.Y;
      }
    }

    /// <summary>
    /// Reverses the specified orientation on <see cref="Column.Position"/> and <see cref="Row.Position"/>
    /// </summary>
    /// <param name="orientationStage">the orientation</param>
    internal void ApplyOrientationTransformation([NotNull] OrientationStage orientationStage) {
      bool swapDirections = orientationStage.Orientation == LayoutOrientation.LeftToRight ||
                            orientationStage.Orientation == LayoutOrientation.RightToLeft;
      foreach (Column column in GetColumns()) {
        PointD p = orientationStage.TransformPointFromTTB(createColumnPoint(column, swapDirections));
        // When axes are swapped the transformed column position comes out on the y axis and must
        // be read from there.
        column.Position = swapDirections ? p.Y : p.X;
      }
      foreach (Row row in GetRows()) {
        PointD p = orientationStage.TransformPointFromTTB(createRowPoint(row, swapDirections));
        row.Position = swapDirections ? p.X : p.Y;
      }
    }

    private PointD createColumnPoint(Column column, bool swapDirections) {
      if (swapDirections) {
        return new PointD(0, column.Position);
      }
      return new PointD(column.Position, 0);
    }

    private PointD createRowPoint(Row row, bool swapDirections) {
      if (swapDirections) {
        return new PointD(row.Position, 0);
      }
      return new PointD(0, row.Position);
    }


    /// <summary>
    /// Optimizes the order of rows or columns so that the total number of both node and edge crossings is decreased.
    /// </summary>
    /// <param name="g">the graph, must be a pathLike graph</param>
    /// <param name="optimizeRows">Indicate if rows should be optimized, or columns</param>
    private void OptimizeRowsColumns(LayoutGraph g, bool optimizeRows) {
      IMapper<Node, CellDescriptor> gridDataMap = g.Context.GetItemData<CellDescriptor>(LayoutGridCellDescriptorDataKey);
      if (gridDataMap != null) {
        IMapper<Node, W3.GridRowColumnOrderer.RowColumnPosition> positionDataMap = g.CreateNodeDataMap<W3.GridRowColumnOrderer.RowColumnPosition>();
        IDictionary<IComparable, W3.GridRowColumnOrderer.RowColumnPosition> dataMap = new Dictionary<IComparable, W3.GridRowColumnOrderer.RowColumnPosition>();
        YList<IComparable> rowsColumns = new YList<IComparable>();
        bool optimize = false;
        foreach (Node node in g.Nodes) {
          CellDescriptor cellDesc = gridDataMap[node];
          if (cellDesc == null || cellDesc.IsDynamic) {
            continue; // skip nodes without a cell assignment
          }
          // All nodes in one row or column share the same data holder, so whatever position the
          // optimizer gives it applies to the whole row or column at once.
          optimizeNode(optimizeRows, cellDesc, dataMap, rowsColumns, positionDataMap, node, out bool optimieIndices);
          // Optimization is needed as soon as any used row or column has IndexFixed false; if all
          // are fixed, indices stay untouched.
          optimize = optimize || optimieIndices;
        }

        if (optimize) {
          if (optimizeRows) {
            // Fixed entries compare equal to each other and greater than any flexible entry, so
            // they collect at the end; flexible entries are ordered by their current index.
            rowsColumns.Sort(delegate(IComparable o1, IComparable o2) {
              Row r1 = (Row)o1;
              Row r2 = (Row)o2;
              if (r1.IndexFixed) {
                if (r2.IndexFixed) {
                  return 0;
                }

                return 1;
              }
              if (r2.IndexFixed) {
                return -1;
              }
              // Comparing against o2 rather than r2 is the same object; Row.CompareTo casts it
              // back.
              return r1.CompareTo(o2);
            });
          } else {
            rowsColumns.Sort(delegate(IComparable o1, IComparable o2) {
              Column r1 = (Column)o1;
              Column r2 = (Column)o2;
              if (r1.IndexFixed) {
                if (r2.IndexFixed) {
                  return 0;
                }

                return 1;
              }
              if (r2.IndexFixed) {
                return -1;
              }
              return r1.CompareTo(o2);
            });
          }

          int counter = 0;
          foreach (IComparable entity in rowsColumns) {
            // Flexible entries sort before fixed ones, so they receive the lowest slots; with rows
            // 3 (flexible), 0 and 1 (fixed), the flexible row gets slot 0 and the fixed rows slots
            // 1 and 2.
            dataMap[entity].r532(counter++);
          }

          W3.GridRowColumnOrderer.Hbh(g, positionDataMap, 5, W3.GridOrderCriterion.wbC);

          // Rows or columns that no node refers to are numbered after all used ones, keeping their
          // relative list order; with 3 used and 2 unused entries these get 3 and 4.
          int maxIndex = rowsColumns.Count;
          if (optimizeRows) {
            foreach (Row row in GetRows()) {
              W3.GridRowColumnOrderer.RowColumnPosition index = dataMap.TryGetValue(row, out W3.GridRowColumnOrderer.RowColumnPosition rowInfo) ? rowInfo : null;
              if (index != null) {
                row.SetIndex(index.o53W());
              } else {
                row.SetIndex(maxIndex++);
              }
            }
          } else {
            foreach (Column column in GetColumns()) {
              W3.GridRowColumnOrderer.RowColumnPosition index = dataMap.TryGetValue(column, out W3.GridRowColumnOrderer.RowColumnPosition columnInfo) ? columnInfo : null;
              if (index != null) {
                column.SetIndex(index.o53W());
              } else {
                column.SetIndex(maxIndex++);
              }
            }
          }
        }

        // The node map is released whether or not an optimization ran.
        g.DisposeDataMap(positionDataMap);
      }
    }

    /// <summary>
    /// Collects information about order optimization for a particular node.
    /// </summary>
    /// <param name="optimizeRows">Indicates if we optimize rows or columns.</param>
    /// <param name="cellDesc">The cell descriptor associated with the node.</param>
    /// <param name="dataMap">Temporary map that associates a cell entity (row or column) with order position data holder.</param>
    /// <param name="rowsColumns">Collected list of all cell entities (rows or columns) associated with specified nodes.</param>
    /// <param name="positionDataMap">Map that associates a node with order position data holder.</param>
    /// <param name="node">The node to optimize.</param>
    /// <param name="optimizeIndices">Indicates if we will need to optimize the ordering.</param>
    private static void optimizeNode(bool optimizeRows, CellDescriptor cellDesc,
                              IDictionary<IComparable, W3.GridRowColumnOrderer.RowColumnPosition> dataMap, IList<IComparable> rowsColumns,
                              IMapper<Node, W3.GridRowColumnOrderer.RowColumnPosition> positionDataMap, Node node, out bool optimizeIndices) {
      optimizeIndices = false;
      if (optimizeRows) {
        Row row = cellDesc.Row;
        // The first node seen for a row creates its holder; later nodes of the same row reuse it.
        if (!dataMap.ContainsKey(row)) {
          rowsColumns.Add(row);
          // The second argument marks whether the optimizer may move this entry; fixed rows are
          // passed as not movable.
          W3.GridRowColumnOrderer.RowColumnPosition info = new W3.GridRowColumnOrderer.RowColumnPosition(0, !row.IndexFixed);
          positionDataMap[node] = info;
          dataMap[row] = info;
        } else {
          W3.GridRowColumnOrderer.RowColumnPosition info = dataMap[row];
          positionDataMap[node] = info;
        }
        // Accumulates across calls only through the caller, which ORs the result, since this out
        // value is reset to false on entry.
        optimizeIndices |= !row.IndexFixed;
      } else {
        Column column = cellDesc.Column;
        if (!dataMap.ContainsKey(column)) {
          rowsColumns.Add(column);
          W3.GridRowColumnOrderer.RowColumnPosition info = new W3.GridRowColumnOrderer.RowColumnPosition(0, !column.IndexFixed);
          positionDataMap[node] = info;
          dataMap[column] = info;
        } else {
          W3.GridRowColumnOrderer.RowColumnPosition info = dataMap[column];
          positionDataMap[node] = info;
        }
        optimizeIndices |= !column.IndexFixed;
      }
    }

    /// <summary>
    /// Test the specified node for bad cell descriptors and emit new descriptors if necessary.
    /// </summary>
    /// <remarks>
    /// It is possible that the specified <code>node</code> has a <see cref="LayoutGridCellDescriptorDataKey"/> that
    /// is not valid for this <see cref="LayoutGrid"/> (i.e. the rows and columns of the specified descriptor are not a subset
    /// of the rows and columns of this grid).
    /// <p>
    /// This helper method checks such a situation and creates a correct temporary descriptor that can be used for the <code>node</code> instead.
    /// </p>
    /// <p>
    /// Nodes whose descriptor belongs to another grid get no descriptor at all.
    /// </p>
    /// </remarks>
    /// <param name="g">The graph to check.</param>
    /// <returns>A temporary restore token that either restrore the graph to the initial state or <code>null</code> if no restore were necessary.</returns>
    internal static RestoreToken HandleBadCellDescriptors([NotNull] LayoutGraph g) {
      IMapper<Node, CellDescriptor> gridDataMap = g.Context.GetItemData<CellDescriptor>(LayoutGridCellDescriptorDataKey);
      if (gridDataMap != null) {

        // first check if descriptors reference more than one grid
        LayoutGrid grid = null;
        var wrongGridNodes = new HashSet<Node>();
        var badCellNodes = new HashSet<Node>();
        var rows = new HashSet<Row>();
        var columns = new HashSet<Column>();
        foreach (Node node in g.Nodes) {
          var desc = gridDataMap[node];
          var nodeGrid = desc?.LayoutGrid;
          if (nodeGrid != null) {
            // The row and column sets are filled once, from the grid of the first node that has a
            // descriptor.
            if (grid == null) {
              // initialize grid cache
              grid = nodeGrid;
              foreach (Row row in grid.rows) {
                rows.Add(row);
              }
              foreach (Column col in grid.columns) {
                columns.Add(col);
              }
            }
            // check grid instance of this node
            if (nodeGrid != grid) {
              wrongGridNodes.Add(node);
            }
            // check if node's cells are valid
            else if(!desc.Cells.All(c => rows.Contains(c.Row) && columns.Contains(c.Column))) {
              badCellNodes.Add(node);
            }
          }
        }

        if (wrongGridNodes.Count > 0 || badCellNodes.Count > 0) {
          // provide temporary dynamic cell descriptor instance
          var dynamicDesc = grid!.CreateDynamicCellDescriptor();
          // The returned token undoes this overlay; while it is active, nodes tied to another grid
          // read null and nodes with foreign cells read the shared dynamic descriptor.
          return g.Context.MapItemData<CellDescriptor>(LayoutGridCellDescriptorDataKey, node => {
            if (wrongGridNodes.Contains(node)) {
              // nodes with wrong grid get no descriptor
              return null;
            } 
            if (badCellNodes.Contains(node)) {
              // use dynamic descriptor for nodes with invalid cell references
              return dynamicDesc;
            }

            // Nodes in neither set keep the descriptor they had before, read from the original map
            // captured here.
            return gridDataMap[node];
          });
        }
      }

      return null;
    }

    /// <summary>
    /// Calculates the bounds of this grid specified by the rows and columns
    /// that are part of this <code>LayoutGrid</code>.
    /// </summary>
    internal RectD GetBounds() {
      // Starting from the extreme values means an empty grid yields a rectangle of width or height
      // MinValue - MaxValue, not zero.
      double topMost = double.MaxValue;
      double bottomMost = double.MinValue;
      foreach (Row row in rows) {
        double pos = row.Position;
        topMost = Math.Min(topMost, pos);
        // The bottom edge is position plus height, so a row at 10 with height 30 ends at 40.
        bottomMost = Math.Max(bottomMost, pos + row.Height);
      }

      double leftMost = double.MaxValue;
      double rightMost = double.MinValue;
      foreach (Column col in columns) {
        double pos = col.Position;
        leftMost = Math.Min(leftMost, pos);
        rightMost = Math.Max(rightMost, pos + col.Width);
      }
      return new RectD(leftMost, topMost, rightMost - leftMost, bottomMost - topMost);
    }

    /// <summary>
    /// Key used to assign cell descriptors with layout data.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<CellDescriptor> LayoutGridCellDescriptorDataKey = W3.bXdP.qXWP;

    /// <summary>
    /// Cell descriptor that is used by <see cref="LayoutGrid.CreateCellSpanDescriptor(Row,Column,Row,Column)"/>,
    /// <see cref="LayoutGrid.CreateCellSpanDescriptor(Int32,Int32,Int32,Int32)"/>,
    /// <see cref="LayoutGrid.CreateCellDescriptor(Row,Column)"/>,
    /// <see cref="LayoutGrid.CreateCellDescriptor(Int32,Int32)"/>, and
    /// <see cref="LayoutGrid.CreateCellSpanDescriptor(IEnumerable{Row}, IEnumerable{Column})"/>
    /// to determine placement of a node in a table.
    /// <p>
    /// The cell descriptor indicates at which position and with which width and height the node should be placed by specifying a potentially spanned area of the
    /// <see cref="Row">rows</see> and <see cref="Column">columns</see> that form a table.
    /// </p>
    /// </summary>
    /// <see cref="Row"/>
    /// <see cref="Column"/>
    /// <see cref="LayoutGrid.CreateCellSpanDescriptor(Row,Column,Row,Column)"/>
    /// <see cref="LayoutGrid.CreateCellSpanDescriptor(Int32,Int32,Int32,Int32)"/>
    /// <see cref="LayoutGrid.CreateCellSpanDescriptor(IEnumerable{Row}, IEnumerable{Column})"/>
    /// <see cref="LayoutGrid.CreateCellDescriptor(Row,Column)"/>
    /// <see cref="LayoutGrid.CreateCellDescriptor(Int32,Int32)"/>
    public sealed class CellDescriptor {

      private readonly List<Cell> cells;

      // true if this descriptor spans over multiple cells
      private readonly bool spanning;
      private readonly bool dynamic;
      private readonly LayoutGrid layoutGrid;

      /// <summary>
      /// A dynamic descriptor has no cells, so Row and Column throw on it; callers check IsDynamic
      /// first.
      /// </summary>
      internal CellDescriptor(LayoutGrid layoutGrid) {
        cells = new List<Cell>();
        dynamic = true;
        this.layoutGrid = layoutGrid;
      }

      internal CellDescriptor(Row row, Column column, LayoutGrid layoutGrid) {
        cells = new List<Cell> { new Cell(row, column) };
        spanning = false;
        this.layoutGrid = layoutGrid;
      }

      /// <summary>
      /// Cells are built column by column for every row, so 2 rows by 3 columns give 6 cells; they
      /// are then sorted by row index, then column index.
      /// </summary>
      internal CellDescriptor(IEnumerable<Row> rows, IEnumerable<Column> columns, LayoutGrid layoutGrid) {
        this.cells = new List<Cell>();
        // Rows are copied to a list because they are enumerated once per column.
        var rowList = rows.ToList();
        foreach (Column col in columns) {
          foreach (Row row in rowList) {
            this.cells.Add(new Cell(row, col));
          }
        }
        W3.ListHelpers.StableSort(cells); //make sure the cells are sorted
        // Marked spanning even when only one row and one column were passed.
        spanning = true;
        this.layoutGrid = layoutGrid;
      }

      /// <returns>the set of cells that are defined by this cell descriptor</returns>
      [NotNull]
      public IEnumerable<Cell> Cells {
        get { return new W3.CastingEnumerable<object, Cell>(this.cells); }
      }

      /// <returns><code>true</code> if this descriptor spans over multiple rows and columns, e.g. if
      /// <see cref="Cell"/> did not represent a single cell which was addressed by this descriptor,
      /// <code>false</code> otherwise</returns>
      public bool IsSpanning { get { return spanning; } }

      /// <returns>the first row which was addressed by this descriptor</returns>
      [NotNull]
      public Row Row { get { return cells[0].row; } }

      /// <returns>the first column which was addressed by this descriptor</returns>
      [NotNull]
      public Column Column { get { return cells[0].column; } }

      /// <returns><code>true</code> if this descriptor object is dynamic, e.g. it has no associated cell, <code>false</code>
      /// otherwise  </returns>
      public bool IsDynamic { get { return dynamic; } }

      /// <returns>the layout grid that uses this cell descriptors</returns>
      [NotNull]
      public LayoutGrid LayoutGrid { get { return layoutGrid; } }

      public override bool Equals(object o) {
        if (this == o) {
          return true;
        }

        if (o == null || GetType() != o.GetType()) {
          return false;
        }

        CellDescriptor that = (CellDescriptor)o;

        // Two descriptors are equal only with the same grid object, the same flags and equal cell
        // sequences.
        if (IsDynamic != that.IsDynamic) {
          return false;
        }
        if (IsSpanning != that.IsSpanning) {
          return false;
        }
        if (LayoutGrid != that.LayoutGrid) {
          return false;
        }
        if (cells != null ? !W3.CollectionUtil.SequenceEquals(cells, that.cells) : that.cells != null) {
          return false;
        }

        return true;
      }

      public override int GetHashCode() {
        // The grid is left out of the hash, which only loosens it; equal descriptors still hash
        // alike.
        return HashCode.Combine(W3.CollectionUtil.o7U(cells), IsSpanning);
      }
    }

    /// <summary>
    /// Represents a row inside the layout grid.
    /// </summary>
    /// <remarks>
    /// A row object can be created by calling <see cref="LayoutGrid.AddRow(Double,Double)"/> at the grid instance.
    /// After a row instance has been created its properties can be customized.
    /// <para>
    /// The <see cref="Row.MinimumHeight"/> can be changed in order to prevent the overall grid height from collapsing.
    /// Specifying a positive amount of vertical <see cref="Row.TopPadding"/> and <see cref="Row.BottomPadding"/> can be used to
    /// ensure that nodes aligned in that row have a minimum distance to node placed in adjacent rows.
    /// Passing a value greater than <code>0.0</code> to <see cref="Row.Tightness"/> can help to achieve a better compression of
    /// the row heights.<br/>
    /// Please note that there is no way to specify the height of the <see cref="Row"/> directly. Instead the height will be derived
    /// from the bounding boxes of the nodes aligned in it.
    /// </para>
    /// </remarks>
    public sealed class Row : IComparable {
      private double minimumHeight;
      private double topPadding;
      private double bottomPadding;
      private double height;
      private double tightness;
      private int index;
      private double position;
      /// <summary>
      /// Rows start fixed, so ordering optimization leaves a row alone until IndexFixed is set to
      /// false.
      /// </summary>
      private bool indexFixed = true;

      internal Row(int index) {
        Index = index;
      }

      /// <returns>the index of this row</returns>
      public int Index { get { return index; } private set { index = value; } }

      internal void SetIndex(int index) {
        this.Index = index;
      }

      public int CompareTo(Object o) {
        // Null sorts before any row.
        if (o == null) {
          return 1;
        }
        int oIdx = ((Row)o).Index;
        if (this.Index < oIdx) {
          return -1;
        } else if (this.Index == oIdx) {
          return 0;
        } else {
          return 1;
        }
      }

      /// <returns>the minimum height of that row. Default value is zero, e.g. no minimum height specified. </returns>
      /// <exception cref="ArgumentException">if the minimum height is negative</exception>
      public double MinimumHeight {
        get { return minimumHeight; }
        set {
          if (value < 0) {
            throw new ArgumentException("The minimum height must not be negative: " + value);
          }
          minimumHeight = value;
        }
      }

      /// <returns>the top padding of this row. Default value is zero. </returns>
      /// <exception cref="ArgumentException">if the given padding is negative </exception>
      public double TopPadding {
        get { return topPadding; }
        set {
          if (value < 0) {
            throw new ArgumentException("Top padding must be non-negative: " + value);
          }
          topPadding = value;
        }
      }

      /// <returns>the bottom padding of this row. Default value is zero. </returns>
      /// <exception cref="ArgumentException">if the given padding is negative </exception>
      public double BottomPadding {
        get { return bottomPadding; }
        set {
          if (value < 0) {
            throw new ArgumentException("Bottom padding must be non-negative: " + value);
          }
          bottomPadding = value;
        }
      }


      /// <returns>the height of this row</returns>
      public double Height {
        get { return height; }
        set {
          if (value < 0) {
            throw new ArgumentException("The height must be non-negative: " + value);
          }
          height = value;
        }
      }

      /// <returns>the y-coordinate of this row inside the layout grid.</returns>
      public double Position {
        get { return position; }
        set { position = value; }
      }

      /// <returns>the tightness of this row. Default value is zero.</returns>
      public double Tightness {
        get { return tightness; }
        set {
          // Only values from 0 to 1 inclusive are accepted.
          if (value < 0 || value > 1) {
            throw new ArgumentException("Tightness value should lie within [0,1] interval: " + value);
          }
          tightness = value;
        }
      }

      /// <returns><code>true</code> if this row is considered for ordering optimization, <code>false</code> otherwise</returns>
      /// <see cref="LayoutGrid.OptimizeRowOrder"/>
      public bool IndexFixed {
        get { return indexFixed; }
        set { indexFixed = value; }
      }
    }

    /// <summary>
    /// Represents a column inside the layout grid.
    /// </summary>
    /// <remarks>
    /// A column object can be created by calling <see cref="LayoutGrid.AddColumn(Double,Double)"/> at the grid instance.
    /// After a column instance has been created its properties can be customized.
    /// <para>
    /// The <see cref="Column.MinimumWidth"/> can be changed in order to prevent the overall grid width from collapsing.
    /// Specifying a positive amount <see cref="Column.LeftPadding"/> and of <see cref="Column.RightPadding"/> can be used to
    /// ensure that nodes aligned in that column have a minimum distance to node placed in adjacent columns.
    /// Passing a value greater than <code>0.0</code> to <see cref="Column.Tightness"/> can help to achieve a better compression of
    /// the column widths.<br/>
    /// Please note that there is no way to specify the width of the <see cref="Column"/> directly. Instead the width will be derived
    /// from the bounding boxes of the nodes aligned in it.
    /// </para>
    /// </remarks>
    public sealed class Column : IComparable {
      private ColumnSpan[] spans;
      private double minimumWidth;
      private double leftPadding;
      private double rightPadding;
      private double width;
      private double tightness;
      private int index;
      private double position;
      private bool indexFixed;

      internal Column(int index) {
        this.Index = index;
        indexFixed = true;
      }

      /// <returns>the index of this column</returns>
      public int Index { get { return index; } private set { index = value; } }

      internal void SetIndex(int index) {
        this.Index = index;
      }

      public int CompareTo(Object o) {
        // Unlike Row, a null argument is not handled here and fails on the member access.
        int oIdx = ((Column)o).Index;
        if (this.Index < oIdx) {
          return -1;
        } else if (this.Index == oIdx) {
          return 0;
        } else {
          return 1;
        }
      }

      /// <returns>the minimum width of this column. Default value is zero, e.g. no minimum width specified. </returns>
      /// <exception cref="ArgumentException">if the minimum width is negative</exception>
      public double MinimumWidth {
        get { return minimumWidth; }
        set {
          if (value < 0) {
            throw new ArgumentException("Minimum width must not be negative: " + value);
          }
          minimumWidth = value;
        }
      }

      /// <returns>the left padding of this column. Default value is zero. </returns>
      /// <exception cref="ArgumentException">if the given padding is negative </exception>
      public double LeftPadding {
        get { return leftPadding; }
        set {
          if (value < 0) {
            throw new ArgumentException("Left padding must be non-negative: " + value);
          }
          leftPadding = value;
        }
      }

      /// <returns>the right padding of this column. Default value is zero. </returns>
      /// <exception cref="ArgumentException">if the given padding is negative </exception>
      public double RightPadding {
        get { return rightPadding; }
        set {
          if (value < 0) {
            throw new ArgumentException("Right padding must be non-negative: " + value);
          }
          rightPadding = value;
        }
      }

      /// <returns>the width of this column</returns>
      public double Width {
        get { return width; }
        set {
          if (value < 0) {
            throw new ArgumentException("The width must be non-negative: " + value);
          }
          width = value;
        }
      }

      /// <returns>the x-coordinate of this column inside the layout grid.</returns>
      public double Position {
        get { return position; }
        set { position = value; }
      }

      /// <returns>the tightness of this column. Default value is zero.</returns>
      public double Tightness {
        get { return tightness; }
        set {
          if (value < 0 || value > 1) {
            throw new ArgumentException("Tightness value must lie within [0,1]: " + value);
          }
          tightness = value;
        }
      }

      /// <returns><code>true</code> if this column is considered for ordering optimization, <code>false</code> otherwise</returns>
      /// <see cref="LayoutGrid.OptimizeColumnOrder"/>
      public bool IndexFixed {
        get { return indexFixed; }
        set { indexFixed = value;  }
      }
      /// <returns> the provider for column spanning</returns>
      internal ColumnSpan[] GetSpans() {
        return spans;
      }

      internal void SetSpans(ColumnSpan[] spans) {
        this.spans = spans;
      }

      /// <summary>
      /// Without a stored span for the row, the column spans only itself, from its index to its
      /// index.
      /// </summary>
      internal ColumnSpan GetSpan(Row row) {
        if (row != null) {
          // A row index beyond the span array, or a null entry, falls back to the single-column
          // span.
          if (spans != null && row.Index < spans.Length) {
            if (spans[row.Index] != null) {
              return spans[row.Index];
            }
          }
        }
        return new ColumnSpan(this.Index, this.Index);
      }

      internal sealed class ColumnSpan {
        private readonly int end;
        private readonly int start;

        internal ColumnSpan(int start, int end) {
          this.start = start;
          this.end = end;
        }

        public int End {
          get { return end; }
        }

        public int Start {
          get { return start; }
        }
      }
    }

    /// <summary>
    /// A cell represents one tile of a grid determined by the intersection relationship of a <see cref="Row"/>
    /// and a <see cref="Column"/> object.
    /// </summary>
    /// <remarks>
    /// Cells aren't used to refer to a single grid inside the table directly. Instead they are used by <see cref="CellDescriptor"/>
    /// to <see cref="LayoutGrid.CreateCellSpanDescriptor(IEnumerable{Row},IEnumerable{Column})">refer</see> to a potentially spanned
    /// area of the matrix that is formed by returning all <see cref="LayoutGrid.CreateCellDescriptor(Int32, Int32)">Cell(s)</see>
    /// that can be defined by iterating through the <see cref="LayoutGrid.GetRows"/> and <see cref="LayoutGrid.GetColumns"/> lists.
    /// </remarks>
    /// <seealso cref="CellDescriptor"/>
    /// <seealso cref="LayoutGrid.CreateCellDescriptor(Int32,Int32)"/>
    /// <seealso cref="LayoutGrid.CreateCellSpanDescriptor(IEnumerable{Row},IEnumerable{Column})"/>
    public sealed class Cell : IComparable {
      internal readonly Row row;
      internal readonly Column column;

      internal Cell(Row row, Column column) {
        this.row = row;
        this.column = column;
      }

      /// <returns>the row of this cell. Specifies a unique row the cell is associated with.</returns>
      [NotNull]
      public Row Row { get { return row; } }

      /// <returns>the column of this cell. Specifies a unique column the cell is associated with.</returns>
      [NotNull]
      public Column Column { get { return column; } }

      public int CompareTo(Object o) {
        if (o == null) {
          return 1;
        }
        Cell that = (Cell)o;
        // Cells order by row index first and by column index only within the same row.
        int diff = W3.IEnumerableExtensions.Compare(this.row.Index, that.row.Index);
        if (diff != 0) {
          return diff;
        }
        return W3.IEnumerableExtensions.Compare(this.column.Index, that.column.Index);
      }

      public override bool Equals(object o) {
        if (this == o) {
          return true;
        }
        if (o == null || GetType() != o.GetType()) {
          return false;
        }

        Cell cell = (Cell)o;

        // Rows and columns do not override Equals, so cells are equal only when they refer to the
        // same row and column objects.
        if (column != null ? !column.Equals(cell.column) : cell.column != null) {
          return false;
        }
        if (row != null ? !row.Equals(cell.row) : cell.row != null) {
          return false;
        }

        return true;
      }

      public override int GetHashCode() {
        return HashCode.Combine(row, column);
      }
    }

    /// <summary>
    /// Tells whether the grid is used: some node of the graph has a cell descriptor of it that
    /// fixes its cell.
    /// </summary>
    internal static bool IsLayoutGridFeatureUsed([NotNull] LayoutGraph graph, [CanBeNull] LayoutGrid grid) {
      var descriptors = graph.Context.GetItemData<CellDescriptor>(LayoutGridCellDescriptorDataKey);
      return grid != null && descriptors != null
             && graph.Nodes.Any(node => descriptors[node] is CellDescriptor descriptor && !descriptor.IsDynamic && descriptor.LayoutGrid == grid);
    }
  }

}
