/*
 * Lengthens edges that are shorter than a required minimum by widening grid rows and columns.
 * Expand collects every edge whose port-to-port distance falls short of its value in expanded and
 * assigns each node a grid cell. It then processes those edges from fewest to most spanned cells,
 * adding per-gap amounts to rowShifts and columnShifts; amounts already recorded count toward
 * later edges through GetShiftedVector. ApplyShifts turns the gap amounts into running totals,
 * grows the grid rows and columns, and moves each node by the total of the gaps before its cell.
 * The fields hold per-call state set up inside Expand.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
using zaldaNia.Layout;
using System;

namespace W3
{
  using LayoutGraph = zaldaNia.Layout.Graph.LayoutGraph;
  using Edge = zaldaNia.Layout.Graph.Edge;
  using Node = zaldaNia.Layout.Graph.Node;

  internal sealed class GridEdgeLengthExpander
  {
    /// <summary>
    /// columnShifts[i] is the extra space for the gap between columns i and i + 1; after
    /// AccumulateShifts it holds the total for gaps 0 through i. rowShifts works the same for rows.
    /// </summary>
    private double[] columnShifts;
    private double[] rowShifts;
    private LayoutGraph layoutGraph;

    internal void Expand(LayoutGraph graph, IMapper<Edge, double> expanded)
    {
      LayoutGrid grid = GraphPathHelpers.GetLayoutGrid(graph);
      IMapper<Node, LayoutGrid.CellDescriptor> sourceGridMapping = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
      layoutGraph = graph;
      ArrayList<Edge> changedEdges = GetTooShortEdges(expanded);
      // Returns before building the mapping or the shift arrays, leaving the grid and the nodes
      // untouched, when no edge is too short.
      if (changedEdges.Size() == 0) return;
      IMapper<Node, LayoutGrid.CellDescriptor> gridMapping = CreateGridMapping(grid, sourceGridMapping);
      columnShifts = new double[grid.GetColumns().Count - 1];
      rowShifts = new double[grid.GetRows().Count - 1];
      // Edges spanning fewer cells go first, so the shifts they cause already lengthen edges that
      // span more cells; StableSort keeps graph order among equal distances.
      changedEdges.StableSort(delegate(Edge o1, Edge o2)
        {
          return IEnumerableExtensions.Compare(GetGridDistance(o1, gridMapping), GetGridDistance(o2, gridMapping));
        });
      for (int i = 0; i < changedEdges.Size(); i++)
      {
        ExpandForEdge(changedEdges.Get(i), gridMapping, expanded);
      }
      ApplyShifts(grid, gridMapping);
    }

    private ArrayList<Edge> GetTooShortEdges(IMapper<Edge, double> expanded)
    {
      ArrayList<Edge> changedEdges = new ArrayList<Edge>();
      foreach (Edge edge in layoutGraph.Edges)
      {
        // The 0.001 tolerance keeps edges that already reach their length, apart from rounding,
        // out of the list.
        if ((expanded[edge] > GetLength(edge) + 0.001)) changedEdges.Append(edge);
      }
      return changedEdges;
    }

    /// <summary>
    /// Nodes with a non-dynamic descriptor keep it. All others, including nodes with no descriptor,
    /// get the cell found from their center in the current row and column geometry.
    /// </summary>
    private IMapper<Node, LayoutGrid.CellDescriptor> CreateGridMapping(LayoutGrid grid, IMapper<Node, LayoutGrid.CellDescriptor> sourceGridMapping)
    {
      IMapper<Node, LayoutGrid.CellDescriptor> resultMapping = W3.ArrayMappers.CreateNodeMapper<LayoutGrid.CellDescriptor>(new LayoutGrid.CellDescriptor[layoutGraph.Nodes.Count]);
      YList<LayoutGrid.Row> rows = grid.GetRows();
      YList<LayoutGrid.Column> columns = grid.GetColumns();
      foreach (Node node in layoutGraph.Nodes)
      {
        LayoutGrid.CellDescriptor descriptor = sourceGridMapping[node];
        if ((null != descriptor) && !descriptor.IsDynamic)
        {
          resultMapping[node] = descriptor;
        }
        else
        {
          PointD center = node.Layout.Center;
          int gridRowIndex = -1;
          int gridColumnIndex = -1;
          foreach (LayoutGrid.Row row in rows)
          {
            double position = row.Position;
            double height = row.Height;
            // Because && binds tighter than ||, a row matches when it starts below the center or
            // strictly contains it. Rows are tried in order and the first match wins; a center
            // beyond every row falls to the last row.
            if (center.Y < position || center.Y > position && center.Y < position + height)
            {
              gridRowIndex = row.Index;
              break;
            }
          }
          foreach (LayoutGrid.Column column in columns)
          {
            double position = column.Position;
            double width = column.Width;
            if (center.X < position || center.X > position && center.X < position +
                                                                            width)
            {
              gridColumnIndex = column.Index;
              break;
            }
          }
          if (gridRowIndex == -1) gridRowIndex = rows.Count - 1;
          if (gridColumnIndex == -1) gridColumnIndex = columns.Count - 1;
          resultMapping[node] = grid.CreateCellDescriptor(gridRowIndex, gridColumnIndex);
        }
      }
      return resultMapping;
    }

    /// <summary>
    /// Uses the edge vector with the shifts recorded so far; a scaleCrucial below 1 means the edge
    /// is still short. Edges whose ends share a cell span no gap and are skipped.
    /// </summary>
    private void ExpandForEdge(Edge edge, IMapper<Node, LayoutGrid.CellDescriptor> gridMapping, IMapper<Edge, double> expanded)
    {
      double minL = expanded[edge];
      int sourceColumn = gridMapping[edge.Source].Column.Index;
      int targetColumn = gridMapping[edge.Target].Column.Index;
      int left = Math.Min(sourceColumn, targetColumn);
      int right = Math.Max(sourceColumn, targetColumn);
      int sourceRow = gridMapping[edge.Source].Row.Index;
      int targetRow = gridMapping[edge.Target].Row.Index;
      int top = Math.Min(sourceRow, targetRow);
      int bottom = Math.Max(sourceRow, targetRow);
      MutableVector2D bendIncrement = GetShiftedVector(edge, top, bottom, left, right);
      double scaleCrucial = bendIncrement.Length() / minL;
      if (scaleCrucial < 1)
      {
        if (top == bottom && left == right) return;
        if (top == bottom)
        {
          ExpandStraight(bendIncrement, minL, left, right, true);
          return;
        }
        if (left == right)
        {
          ExpandStraight(bendIncrement, minL, top, bottom, false);
          return;
        }
        // Diagonal case: the vector is scaled to slightly above minL, and the growth on each axis
        // is spread evenly over the spanned gaps. Example: vector (30, 40) with minL 100 gives
        // scale 0.5 and factor 2.001, producing (60.03, 80.04). X grows by 30.03, so over two
        // columns each gap gets 15.015.
        double bx = bendIncrement.GetX();
        double by = bendIncrement.GetY();
        bendIncrement.Scale(1 / scaleCrucial + 0.001);
        double shiftX = Math.Abs(bx - bendIncrement.GetX());
        by = Math.Abs(by - bendIncrement.GetY());
        double fourthVal = shiftX / (right - left);
        {
          for (int i = left; i < right; i++)
          {
            columnShifts[i] += fourthVal;
          }
        }
        double fifthVal = by / (bottom - top);
        for (int i = top; i < bottom; i++)
        {
          rowShifts[i] += fifthVal;
        }
      }
    }

    /// <summary>
    /// Straight case: keeps the cross-axis offset and solves for the along-axis length that makes
    /// the edge exactly minL, then splits the increase over the gaps from left to right (rows when
    /// leftRight is false). Example: minL 50, dY 30 and dX 20 give sqrt(2500 - 900) = 40, an
    /// increase of 20, or 10 per gap over two columns.
    /// </summary>
    private void ExpandStraight(MutableVector2D bendIncrement, double minL, int left, int right, bool leftRight)
    {
      if (leftRight)
      {
        double shiftX = (System.Math.Sqrt(minL * minL - bendIncrement.GetY() * bendIncrement.GetY()) - Math.Abs(bendIncrement.GetX())) / (right -
                                                                                                       left);
        for (int i = left; i < right; i++)
        {
          columnShifts[i] += shiftX;
        }
      }
      else
      {
        double shiftY = (Math.Sqrt(minL * minL - bendIncrement.GetX() * bendIncrement.GetX()) - Math.Abs(bendIncrement.GetY())) / (right - left);
        for (int i = left; i < right; i++)
        {
          rowShifts[i] += shiftY;
        }
      }
    }

    /// <summary>
    /// Adds the pending gap shifts in the edge's own direction, so a target with a smaller X or Y
    /// makes the negative offset larger. This predicts the vector the edge will have after
    /// ApplyShifts.
    /// </summary>
    private MutableVector2D GetShiftedVector(Edge edge, int top, int bottom, int left, int right)
    {
      PointD source = edge.SourcePortLocation;
      PointD target = edge.TargetPortLocation;
      double shiftX = target.X - source.X;
      double shiftY = target.Y - source.Y;
      for (int i = left; i < right; i++)
      {
        shiftX += target.X < source.X ? -columnShifts[i] : columnShifts[i];
      }
      for (int i = top; i < bottom; i++)
      {
        shiftY += target.Y < source.Y ? -rowShifts[i] : rowShifts[i];
      }
      return new MutableVector2D(shiftX, shiftY);
    }

    private int GetGridDistance(Edge edge, IMapper<Node, LayoutGrid.CellDescriptor> gridMapping)
    {
      return GetColumnDistance(edge, gridMapping) + GetRowDistance(edge, gridMapping);
    }

    private int GetColumnDistance(Edge edge, IMapper<Node, LayoutGrid.CellDescriptor> gridMapping)
    {
      LayoutGrid.CellDescriptor targetGridInfo = gridMapping[edge.Target];
      LayoutGrid.CellDescriptor sourceGridInfo = gridMapping[edge.Source];
      return Math.Abs(sourceGridInfo.Column.Index - targetGridInfo.Column.Index);
    }

    private int GetRowDistance(Edge edge, IMapper<Node, LayoutGrid.CellDescriptor> gridMapping)
    {
      LayoutGrid.CellDescriptor targetGridInfo = gridMapping[edge.Target];
      LayoutGrid.CellDescriptor sourceGridInfo = gridMapping[edge.Source];
      return Math.Abs(sourceGridInfo.Row.Index - targetGridInfo.Row.Index);
    }

    private double GetLength(Edge edge)
    {
      return PointD.Distance(edge.SourcePortLocation, edge.TargetPortLocation);
    }

    /// <summary>
    /// After accumulation, each row moves by the running total of the gaps above it and grows by
    /// its own gap. Example: rowShifts of 5 and 3 accumulate to 5 and 8, so row 0 gains 5 in
    /// height, row 1 moves 5 and gains 3, and row 2 moves 8 before the loop stops, since the last
    /// row has no gap after it.
    /// </summary>
    private void ApplyShifts(LayoutGrid grid, IMapper<Node, LayoutGrid.CellDescriptor> gridMapping)
    {
      AccumulateShifts();
      YList<LayoutGrid.Row> cachedRows = grid.GetRows();
      double lastShift = 0;
      foreach (LayoutGrid.Row cachedRow in cachedRows)
      {
        cachedRow.Position += lastShift;
        if (cachedRow.Index == rowShifts.Length) break;
        double currentShift = rowShifts[cachedRow.Index];
        cachedRow.Height += currentShift - lastShift;
        lastShift = currentShift;
      }
      YList<LayoutGrid.Column> cachedColumns = grid.GetColumns();
      lastShift = 0;
      foreach (LayoutGrid.Column cachedColumn in cachedColumns)
      {
        cachedColumn.Position += lastShift;
        if (cachedColumn.Index == columnShifts.Length) break;
        double currentShift = columnShifts[cachedColumn.Index];
        cachedColumn.Width += currentShift - lastShift;
        lastShift = currentShift;
      }
      foreach (Node node in layoutGraph.Nodes)
      {
        MoveNode(node, gridMapping);
      }
    }

    private void AccumulateShifts()
    {
      for (int i = 1; i < rowShifts.Length; i++)
      {
        rowShifts[i] += rowShifts[i - 1];
      }
      for (int i = 1; i < columnShifts.Length; i++)
      {
        columnShifts[i] += columnShifts[i - 1];
      }
    }

    /// <summary>
    /// A node moves by the accumulated shift of the gaps before its cell; a node in row 0 or column
    /// 0 stays put on that axis.
    /// </summary>
    private void MoveNode(Node node, IMapper<Node, LayoutGrid.CellDescriptor> gridMapping)
    {
      LayoutGrid.CellDescriptor descriptor = gridMapping[node];
      int column = descriptor.Column.Index;
      int row = descriptor.Row.Index;
      double currentXShift = column == 0 ? 0 : columnShifts[column - 1];
      double currentYShift = row == 0 ? 0 : rowShifts[row - 1];
      node.Layout.X += currentXShift;
      node.Layout.Y += currentYShift;
    }
  }
}
