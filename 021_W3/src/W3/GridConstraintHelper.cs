/*
 * Models a layout grid as constraint nodes: one Cell per row and column pair, a Separator on each
 * of the RowCount + 1 row boundaries and columnCount + 1 column boundaries, plus port candidate
 * placeholders. Initialize must run first, since it builds the cells and separators through the
 * abstract factory methods. SolveConstraints then feeds the separators, the placeholders and, if
 * asked, the non-empty cells to a ConstraintLayouter, adds minimum sizes and paddings as
 * separation constraints, and solves. UpdateGrid afterwards reads the solved rectangles back and
 * writes Position and Height or Width into the grid rows and columns, stacking rows and columns
 * that have no content at their minimum size.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using System;

namespace W3
{
  /// <summary>
  /// Subclasses supply the concrete cells and separators. The base keeps them both in indexed
  /// arrays, used to build constraints, and in flat lists, which become the solver's node set.
  /// </summary>
  internal abstract class GridConstraintHelper
  {
    private readonly ArrayList<Cell> allCells;
    private readonly ArrayList<Separator> separators;
    /// <summary>
    /// Indexed as cells[row][column]; allocated here but filled only by Initialize.
    /// </summary>
    private readonly Cell[][] cells;
    private readonly LayoutGrid.Row[] gridRows;
    private readonly LayoutGrid.Column[] gridColumns;
    /// <summary>
    /// rowSeparators[i] and rowSeparators[i + 1] bound row i, and columnSeparators works the same
    /// for columns; both arrays are created in Initialize.
    /// </summary>
    protected Separator[] rowSeparators;
    protected Separator[] columnSeparators;

    private readonly int columnCount;

    protected ArrayList<PortCandidatePlaceholder> portCandidates;

    /// <summary>
    /// Handed to vXRT each time SolveConstraints builds a layouter; it stays unset until PathCost
    /// is assigned.
    /// </summary>
    private ConstraintLayouter.IGridCellFilter pathCost;

    private readonly int rowCount;

    public abstract Cell CreateCell(int row, int column);

    public abstract Separator CreateRowSeparator(int i);

    public abstract Separator CreateColumnSeparator(int i);

    internal GridConstraintHelper(LayoutGrid.Row[] rows, LayoutGrid.Column[] columns)
    {
      allCells = new ArrayList<Cell>();
      separators = new ArrayList<Separator>();
      portCandidates = new ArrayList<PortCandidatePlaceholder>();

      gridRows = rows;
      gridColumns = columns;

      rowCount = rows.Length;
      columnCount = columns.Length;

      cells = ArrayOps.NewJaggedArray<Cell>(RowCount, columnCount);
    }

    protected int RowCount
    {
      get { return rowCount; }
    }

    internal int GetColumnCount()
    {
      return columnCount;
    }

    internal Cell GetCell(int row, int column)
    {
      return cells[row][column];
    }

    public ConstraintLayouter.IGridCellFilter PathCost
    {
      set { pathCost = value; }
    }

    /// <summary>
    /// Each call builds a fresh ConstraintLayouter, so constraints never carry over between calls.
    /// Nodes are collected in this order: separators, then port candidates, then, only when
    /// includeCells is true, cells whose Empty is false. Empty cells never reach the solver.
    /// </summary>
    internal void SolveConstraints(bool includeCells)
    {
      ArrayList<IConstraintLayoutNode> vertices = new ArrayList<IConstraintLayoutNode>();

      ListOps.AddAll(vertices, separators);
      ListOps.AddAll(vertices, portCandidates);


      if (includeCells)
      {
        AddNonEmptyCells(vertices, allCells);
      }

      // When nothing was collected, no layouter is created and nothing is solved.
      if (!vertices.IsEmpty())
      {
        ConstraintLayouter layeredLayout = new ConstraintLayouter(vertices);
        layeredLayout.vXRT(pathCost);

        AddSeparatorConstraints(layeredLayout);
        if (includeCells)
        {
          AddCellConstraints(layeredLayout);
        }

        // UpdateGrid later reads the resulting positions back through each node's CNwD.
        layeredLayout.Solve(null);
      }
    }

    private void AddNonEmptyCells(ArrayList<IConstraintLayoutNode> target, ArrayList<Cell> source)
    {
      for (int i = 0; i < source.Size(); i++)
      {
        Cell oq = source.Get(i);
        if (!oq.Empty)
        {
          target.Append(oq);
        }
      }
    }

    internal void Initialize()
    {
      for (int i = 0; i < RowCount; i++)
      {
        for (int j = 0; j < columnCount; j++)
        {
          cells[i][j] = CreateCell(i, j);
          allCells.Append(cells[i][j]);
        }
      }
      rowSeparators = new Separator[RowCount + 1];
      columnSeparators = new Separator[columnCount + 1];

      for (int i = 0; i < RowCount + 1; i++)
      {
        rowSeparators[i] = CreateRowSeparator(i);
        separators.Append(rowSeparators[i]);
      }
      for (int j = 0; j < columnCount + 1; j++)
      {
        columnSeparators[j] = CreateColumnSeparator(j);
        separators.Append(columnSeparators[j]);
      }
    }

    private ArrayList<IConstraintLayoutNode> CreateSingletonList(IConstraintLayoutNode node)
    {
      ArrayList<IConstraintLayoutNode> col = new ArrayList<IConstraintLayoutNode>();
      col.Append(node);
      return col;
    }

    /// <summary>
    /// Keeps a separator between its optional neighbours with a zero gap along the given
    /// orientation: the predecessor comes no later than the separator, and the separator no later
    /// than the successor. A null neighbour adds no constraint.
    /// </summary>
    private void AddNeighborConstraints(ConstraintLayouter instCons, Separator placeHolder, ConstraintOrientation orientation)
    {
      if (placeHolder.predecessor != null)
      {
        instCons.AddSeparationConstraint(CreateSingletonList(placeHolder.predecessor), CreateSingletonList(placeHolder), orientation, 0.0);
      }
      if (placeHolder.successor != null)
      {
        instCons.AddSeparationConstraint(CreateSingletonList(placeHolder), CreateSingletonList(placeHolder.successor), orientation, 0.0);
      }
    }

    /// <summary>
    /// Separators i and i + 1 must be at least gridRows[i].MinimumHeight apart, so three rows give
    /// three vertical constraints over four separators; columns repeat this with MinimumWidth. The
    /// last separator on each axis is never passed to AddNeighborConstraints, because the loops
    /// stop below the count.
    /// </summary>
    private void AddSeparatorConstraints(ConstraintLayouter layeredLayout)
    {
      // add placeholder constraint
      for (int i = 0; i < RowCount; i++)
      {
        Separator ph = rowSeparators[i];
        layeredLayout.AddSeparationConstraint(CreateSingletonList(ph), CreateSingletonList(rowSeparators[i + 1]), ConstraintOrientation.Vertical, gridRows[i].MinimumHeight);
        AddNeighborConstraints(layeredLayout, ph, ConstraintOrientation.Vertical);
      }
      for (int i = 0; i < columnCount; i++)
      {
        Separator ph = columnSeparators[i];

        layeredLayout.AddSeparationConstraint(CreateSingletonList(columnSeparators[i]), CreateSingletonList(columnSeparators[i + 1]), ConstraintOrientation.Horizontal, gridColumns[i].MinimumWidth);
        AddNeighborConstraints(layeredLayout, ph, ConstraintOrientation.Horizontal);
      }
    }

    /// <summary>
    /// The non-empty cells of a row form one group that must sit at least TopPadding below the
    /// row's upper separator and at least BottomPadding above its lower one; columns do the same
    /// with LeftPadding and RightPadding. A row or column with only empty cells adds nothing here,
    /// leaving its separators bound only by the minimum-size constraints.
    /// </summary>
    private void AddCellConstraints(ConstraintLayouter instCons)
    {
      for (int row = 0; row < RowCount; row++)
      {
        ArrayList<IConstraintLayoutNode> firstCol = CreateSingletonList(rowSeparators[row]);
        ArrayList<IConstraintLayoutNode> secondCol = CreateSingletonList(rowSeparators[row + 1]);

        ArrayList<Cell> placeHolders = new ArrayList<Cell>();
        for (int i = 0; i < columnCount; i++)
        {
          Cell oq = (cells[row][i]);
          if (!oq.Empty)
          {
            placeHolders.Append(oq);
          }
        }

        if (!placeHolders.IsEmpty())
        {
          LayoutGrid.Row gridRow = gridRows[row];

          instCons.AddSeparationConstraint(firstCol, placeHolders, ConstraintOrientation.Vertical, gridRow.TopPadding);
          instCons.AddSeparationConstraint(placeHolders, secondCol, ConstraintOrientation.Vertical, gridRow.BottomPadding);
        }
      }


      for (int col = 0; col < columnCount; col++)
      {
        ArrayList<IConstraintLayoutNode> firstRow = CreateSingletonList(columnSeparators[col]);
        ArrayList<IConstraintLayoutNode> secondRow = CreateSingletonList(columnSeparators[col + 1]);

        ArrayList<Cell> placeHolders = new ArrayList<Cell>();
        for (int i = 0; i < RowCount; i++)
        {
          Cell oq = cells[i][col];
          if (!oq.Empty)
          {
            placeHolders.Append(oq);
          }
        }

        if (!placeHolders.IsEmpty())
        {
          LayoutGrid.Column hexagon = gridColumns[col];

          instCons.AddSeparationConstraint(firstRow, placeHolders, ConstraintOrientation.Horizontal, hexagon.LeftPadding);
          instCons.AddSeparationConstraint(placeHolders, secondRow, ConstraintOrientation.Horizontal, hexagon.RightPadding);
        }
      }
    }

    /// <summary>
    /// Returns RowCount when every cell is empty; UpdateRows treats that value as the signal to
    /// stack all rows from zero.
    /// </summary>
    private int GetFirstNonEmptyRow()
    {
      for (int i = 0; i < RowCount; i++)
      {
        for (int j = 0; j < columnCount; j++)
        {
          if (!cells[i][j].Empty)
          {
            return i;
          }
        }
      }
      return RowCount;
    }

    /// <summary>
    /// Scans from the bottom row upward; it also returns RowCount when all cells are empty, which
    /// the i &lt; RowCount guard in UpdateRows tolerates.
    /// </summary>
    private int GetLastNonEmptyRow()
    {
      for (int i = RowCount - 1; i >= 0; i--)
      {
        for (int j = 0; j < columnCount; j++)
        {
          if (!cells[i][j].Empty)
          {
            return i;
          }
        }
      }
      return RowCount;
    }

    /// <summary>
    /// Column counterpart of the row scans, with columnCount as the result when all cells are
    /// empty.
    /// </summary>
    private int GetFirstNonEmptyColumn()
    {
      for (int i = 0; i < columnCount; i++)
      {
        for (int j = 0; j < RowCount; j++)
        {
          if (!cells[j][i].Empty)
          {
            return i;
          }
        }
      }
      return columnCount;
    }

    private int GetLastNonEmptyColumn()
    {
      for (int i = columnCount - 1; i >= 0; i--)
      {
        for (int j = 0; j < RowCount; j++)
        {
          if (!cells[j][i].Empty)
          {
            return i;
          }
        }
      }
      return columnCount;
    }


    /// <summary>
    /// Rows from the first to the last content row take their extent from the solver: the outer
    /// edges of that range come from cell rectangles widened by padding, and the inner boundaries
    /// from separator midpoints. Rows outside the range are then stacked outward, each with height
    /// max(MinimumHeight, TopPadding + BottomPadding).
    /// </summary>
    private void UpdateRows()
    {
      int startRow = GetFirstNonEmptyRow();
      int endRow = GetLastNonEmptyRow();

      for (int i = startRow; i <= endRow && i < RowCount; i++)
      {
        LayoutGrid.Row row = gridRows[i];
        double position = double.MaxValue;
        double end = double.MinValue;
        // Only the first and last content rows scan cell rectangles, and every cell in the row is
        // included. Example: cells spanning Y 100 to 140 with TopPadding 10 and BottomPadding 5
        // give 90 to 145, a height of 55. With MinimumHeight 80, a first row moves its position up
        // to 65, while a last row moves its end down to 170.
        if (i == startRow || i == endRow)
        {
          for (int j = 0; j < columnCount; j++)
          {
            RectD bounds = cells[i][j].CNwD();
            position = System.Math.Min(bounds.Y - row.TopPadding, position);
            end = System.Math.Max(bounds.Y + bounds.Height + row.BottomPadding, end);
          }
          if (end - position < row.MinimumHeight)
          {
            if (i == startRow)
            {
              position = end - row.MinimumHeight;
            }
            else
            {
              end = position + row.MinimumHeight;
            }
          }
        }

        // A row after the first content row starts at the midpoint of its upper separator, and its
        // end is pushed out if fewer than MinimumHeight remain. For interior rows, the MaxValue
        // and MinValue starting values are fully replaced by this step and the next.
        if (i > startRow)
        {
          RectD place = rowSeparators[row.Index].CNwD();
          position = place.Y + place.Height / 2;
          end = System.Math.Max(end, position + row.MinimumHeight);
        }
        // A row before the last content row ends at the midpoint of its lower separator, and its
        // start is pulled back to keep MinimumHeight.
        if (i < endRow)
        {
          RectD place = rowSeparators[row.Index + 1].CNwD();
          end = place.Y + place.Height / 2;
          position = System.Math.Min(position, end - row.MinimumHeight);
        }

        row.Position = position;
        row.Height = end - position;
      }

      // Rows above the first content row are stacked upward from its top. Example: MinimumHeight
      // 20 with paddings 10 and 15 gives a height of 25.
      if (startRow < RowCount)
      {
        double end = gridRows[startRow].Position;
        for (int i = startRow - 1; i >= 0; i--)
        {
          LayoutGrid.Row row = gridRows[i];
          double minDim = System.Math.Max(row.MinimumHeight, row.TopPadding + row.BottomPadding);
          double position = end - minDim;

          row.Position = position;
          row.Height = minDim;

          end = position;
        }
      }
      else
      {
        double position = 0;
        for (int i = 0; i < RowCount; i++)
        {
          LayoutGrid.Row row = gridRows[i];
          double minDim = System.Math.Max(row.MinimumHeight, row.TopPadding + row.BottomPadding);

          row.Position = position;
          row.Height = minDim;

          position += minDim;
        }
      }

      if (endRow < RowCount)
      {
        // Rows below the content are laid downward from the last content row's bottom.
        double position = gridRows[endRow].Position + gridRows[endRow].Height;

        for (int i = endRow + 1; i < RowCount; i++)
        {
          LayoutGrid.Row row = gridRows[i];
          double minDim = System.Math.Max(row.MinimumHeight, row.TopPadding + row.BottomPadding);
          double end = position + minDim;

          row.Position = position;
          row.Height = minDim;

          position = end;
        }
      }
    }

    /// <summary>
    /// Mirrors UpdateRows along X, using LeftPadding, RightPadding and MinimumWidth with the column
    /// separators.
    /// </summary>
    private void UpdateColumns()
    {
      int startCol = GetFirstNonEmptyColumn();
      int endCol = GetLastNonEmptyColumn();

      for (int i = startCol; i <= endCol && i < columnCount; i++)
      {
        LayoutGrid.Column column = gridColumns[i];
        double position = double.MaxValue;
        double end = double.MinValue;
        if (i == startCol || i == endCol)
        {
          for (int j = 0; j < RowCount; j++)
          {
            RectD bounds = cells[j][i].CNwD();
            position = System.Math.Min(bounds.X - column.LeftPadding, position);
            end = System.Math.Max(bounds.X + bounds.Width + column.RightPadding, end);
          }
          if (end - position < column.MinimumWidth)
          {
            if (i == startCol)
            {
              position = end - column.MinimumWidth;
            }
            else
            {
              end = position + column.MinimumWidth;
            }
          }
        }

        if (i > startCol)
        {
          RectD place = columnSeparators[column.Index].CNwD();
          position = place.X + place.Width / 2;
          end = System.Math.Max(end, position + column.MinimumWidth);
        }
        if (i < endCol)
        {
          RectD place = columnSeparators[column.Index + 1].CNwD();
          end = place.X + place.Width / 2;
          position = System.Math.Min(position, end - column.MinimumWidth);
        }

        column.Position = position;
        column.Width = end - position;
      }

      if (startCol < columnCount)
      {
        double end = gridColumns[startCol].Position;
        for (int i = startCol - 1; i >= 0; i--)
        {
          LayoutGrid.Column column = gridColumns[i];
          double minDim = System.Math.Max(column.MinimumWidth, column.LeftPadding + column.RightPadding);
          double position = end - minDim;

          column.Position = position;
          column.Width = minDim;

          end = position;
        }
      }
      else
      {
        double position = 0;
        for (int i = 0; i < columnCount; i++)
        {
          LayoutGrid.Column column = gridColumns[i];
          double minDim = System.Math.Max(column.MinimumWidth, column.LeftPadding + column.RightPadding);

          column.Position = position;
          column.Width = minDim;

          position += minDim;
        }
      }

      if (endCol < columnCount)
      {
        double position = gridColumns[endCol].Position + gridColumns[endCol].Width;

        for (int i = endCol + 1; i < columnCount; i++)
        {
          LayoutGrid.Column column = gridColumns[i];
          double minDim = System.Math.Max(column.MinimumWidth, column.LeftPadding + column.RightPadding);
          double end = position + minDim;

          column.Position = position;
          column.Width = minDim;

          position = end;
        }
      }
    }

    /// <summary>
    /// Meant to follow SolveConstraints so the cell and separator rectangles hold solved values;
    /// rows and columns are updated independently.
    /// </summary>
    internal void UpdateGrid()
    {
      UpdateRows();
      UpdateColumns();
    }

    /// <summary>
    /// Boundary node between two rows or columns. It reports no insets, a zero minimum size, no
    /// parent and no children, and ANwO returns the index given at construction. The predecessor
    /// and successor fields are optional neighbours whose order AddNeighborConstraints enforces.
    /// </summary>
    internal abstract class Separator : IConstraintLayoutNode
    {
      internal int index;

      internal IConstraintLayoutNode predecessor;
      internal IConstraintLayoutNode successor;

      internal Separator(int i)
      {
        index = i;
      }

      public double bNwT()
      {
        return 1;
      }

      /// <summary>
      /// UpdateRows and UpdateColumns take the midpoint of this rectangle as the boundary position.
      /// </summary>
      public virtual RectD CNwD()
      {
        return new RectD();
      }

      public abstract void CNwj(RectD value);

      public abstract double ENwQ();

      public abstract double qNwG();


      public abstract double HNwo();

      public abstract double FNwi();

      public abstract object JNww();

      public InsetsD GetInsets()
      {
        return new InsetsD(0, 0, 0, 0);
      }

      public SizeD GetMinimumSize()
      {
        return SizeD.Zero;
      }

      public IConstraintLayoutNode GetParent()
      {
        return null;
      }

      public ArrayList<IConstraintLayoutNode> GetChildren()
      {
        return new ArrayList<IConstraintLayoutNode>();
      }

      public bool pNwK()
      {
        return false;
      }

      public bool MNwa()
      {
        return false;
      }

      public bool DNw9()
      {
        return false;
      }

      public bool wNwP()
      {
        return false;
      }

      public bool MNw8()
      {
        return true;
      }

      public int ANwO()
      {
        return index;
      }
    }

    /// <summary>
    /// Grid cell node at (row, column). Only cells whose Empty is false take part in solving and in
    /// finding the content range. CNwj stores the rectangle in bounds, which GetBounds returns,
    /// while CNwD is left to subclasses. ANwO returns -1, unlike a separator's index.
    /// </summary>
    internal abstract class Cell : IConstraintLayoutNode
    {
      internal int row;
      internal int column;
      internal RectD bounds;

      internal Cell(int i, int j)
      {
        row = i;
        column = j;
      }

      internal RectD GetBounds()
      {
        return bounds;
      }

      public double bNwT()
      {
        return 1d;
      }

      public abstract RectD CNwD();

      public virtual void CNwj(RectD value)
      {
        bounds = value;
      }

      public abstract double ENwQ();

      public abstract double qNwG();


      public abstract double HNwo();

      public abstract double FNwi();

      public abstract object JNww();

      public InsetsD GetInsets()
      {
        return new InsetsD(0, 0, 0, 0);
      }

      public SizeD GetMinimumSize()
      {
        return SizeD.Zero;
      }

      public IConstraintLayoutNode GetParent()
      {
        return null;
      }

      public ArrayList<IConstraintLayoutNode> GetChildren()
      {
        return new ArrayList<IConstraintLayoutNode>();
      }

      public bool pNwK()
      {
        return false;
      }

      public bool MNwa()
      {
        return false;
      }

      public bool DNw9()
      {
        return false;
      }

      public bool wNwP()
      {
        return false;
      }

      public bool MNw8()
      {
        return true;
      }

      public int ANwO()
      {
        return -1;
      }

      public abstract bool Empty { get; }
    }

    /// <summary>
    /// Wraps a graph node so it joins the solver. Its rectangle always comes from the wrapped node,
    /// and CNwj discards any value written to it.
    /// </summary>
    internal class PortCandidatePlaceholder : GraphNodeLayoutNodeBase
    {
      private readonly RgLJ.OrganicGraphNode source;

      protected internal PortCandidatePlaceholder(RgLJ.OrganicGraphNode grX)
        : base(grX.qXl6(), grX.lXlZ(), grX.wNwP())
      {
        source = grX;
      }

      public override bool PNwR()
      {
        return false;
      }

      public override bool ONwe()
      {
        return false;
      }

      public override RectD CNwD()
      {
        return source.CNwD();
      }

      public override void CNwj(RectD value)
      {
      }
    }
  }
}
