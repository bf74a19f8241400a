/*
 * Collects a whole free-form worksheet as data: positioned cells, merges, column widths, range and
 * row styles, wrapped columns, an optional table, and flags for fitting and freezing. The helper
 * methods each build one entry and append it to the matching list; the cell helpers also return
 * the new cell so the caller can chain GenericCell styling. Entries are only appended, so call
 * order sets list order and nothing is merged or deduplicated.
 */
using System.Collections.Generic;
using BelveTix.Reports.Models.SummaryGrid;

namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericSheetItem
{
    public string              WorksheetName    { get; set; } = string.Empty;

    /// <summary>Page setup is applied by default. Worksheets that require direct page
    /// control may set this to false and configure the sheet themselves.</summary>
    public bool                ApplyPageSetup    { get; set; } = true;

    public List<GenericCell>        Cells         { get; set; } = new();
    public List<GenericMerge>       Merges        { get; set; } = new();
    public List<GenericColumnWidth> ColumnWidths  { get; set; } = new();
    public bool                     ApplyStandardTail { get; set; } = true;

    public List<GenericRangeStyle>  RangeStyles    { get; set; } = new();
    public List<GenericRowStyle>    RowStyles      { get; set; } = new();
    public List<int>                WrapTextColumns { get; set; } = new();

    public GenericTableData? TableData { get; set; }

    public bool AdjustColumnsToContents { get; set; }
    public bool AdjustRowsToContents    { get; set; }
    public int  FreezeRows              { get; set; }

    public GenericCell Cell(int row, int column, string text, SummaryCellStyle style = SummaryCellStyle.None)
    {
        // A null text is stored as an empty string.
        var cell = new GenericCell { Row = row, Column = column, Text = text ?? string.Empty, Style = style };
        Cells.Add(cell);
        return cell;
    }

    public GenericCell NumericCell(int row, int column, double value, SummaryCellStyle style = SummaryCellStyle.None)
    {
        // Text stays empty; the value goes only into Numeric.
        var cell = new GenericCell { Row = row, Column = column, Numeric = value, Style = style };
        Cells.Add(cell);
        return cell;
    }

    public GenericCell FormulaCell(int row, int column, string formulaA1, SummaryCellStyle style = SummaryCellStyle.None)
    {
        // The formula is stored as given, with Text left empty.
        var cell = new GenericCell { Row = row, Column = column, FormulaA1 = formulaA1, Style = style };
        Cells.Add(cell);
        return cell;
    }

    public void Merge(int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        Merges.Add(new GenericMerge { FirstRow = firstRow, FirstColumn = firstColumn, LastRow = lastRow, LastColumn = lastColumn });
    }

    public void ColumnWidth(int column, double width)
    {
        ColumnWidths.Add(new GenericColumnWidth { Column = column, Width = width });
    }

    /// <summary>
    /// Only fill and lock can be set here; for bold, italics or borders build a GenericRangeStyle
    /// and add it to RangeStyles directly.
    /// </summary>
    public void RangeStyle(int firstRow, int firstColumn, int lastRow, int lastColumn, int? fillRgb = null, bool? locked = null)
    {
        RangeStyles.Add(new GenericRangeStyle
        {
            FirstRow    = firstRow,
            FirstColumn = firstColumn,
            LastRow     = lastRow,
            LastColumn  = lastColumn,
            FillRgb     = fillRgb,
            Locked      = locked,
        });
    }
}
