// Missing from the first commit; written from its callers.
namespace zaldaNia.Layout.Hierarchical
{
  using System;
  using System.Linq;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Grid;

  /// <summary>
  /// The range of grid rows that a node's cell descriptor covers. A node without a fixed cell
  /// covers every row of the graph's grid.
  /// </summary>
  internal sealed class RowColumn
  {
    private readonly int minRow;
    private readonly int maxRow;

    private RowColumn(int minRow, int maxRow)
    {
      this.minRow = minRow;
      this.maxRow = maxRow;
    }

    internal static RowColumn GetRowColumn(Node node, LayoutGraph graph)
    {
      var descriptor = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey)?[node];
      if (descriptor == null || descriptor.IsDynamic)
      {
        var grid = graph.GetLayoutGrid();
        int rowCount = grid != null ? grid.GetRows().Count : 0;
        return new RowColumn(0, Math.Max(0, rowCount - 1));
      }
      return new RowColumn(descriptor.Cells.Min(cell => cell.Row.Index), descriptor.Cells.Max(cell => cell.Row.Index));
    }

    internal int GetMinRow() => minRow;

    internal int GetMaxRow() => maxRow;
  }
}
