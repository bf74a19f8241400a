/*
 * Describes worksheets built cell by cell, or from table data with named and typed columns and
 * string rows. Each item also carries merges, column widths, range and row styles, frozen rows and
 * wrapped columns. The helper methods only append to these lists in call order and check nothing.
 * Cell, NumericCell and FormulaCell return the stored cell itself, so chained WithBold, WithItalic
 * or WithFontSize calls change the entry already in Cells. Two cells at the same row and column
 * are both kept.
 */
using BelveTix.Reports.Models.SummaryGrid;

namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericSheetRenderPayload
{
    public List<GenericSheetItem> Items { get; set; } = new();
}

public sealed class GenericSheetItem
{
    public String WorksheetName { get; set; } = String.Empty;
    public GenericTableData? TableData { get; set; }
    /// <summary>
    /// Defaults to true, as does ApplyStandardTail, so both apply unless a caller turns them off.
    /// </summary>
    public Boolean ApplyPageSetup { get; set; } = true;
    public List<GenericCell> Cells { get; set; } = new();
    public List<GenericMerge> Merges { get; set; } = new();
    public List<GenericColumnWidth> ColumnWidths { get; set; } = new();
    public Boolean AdjustColumnsToContents { get; set; }
    public Boolean ApplyStandardTail { get; set; } = true;
    public List<GenericRangeStyle> RangeStyles { get; set; } = new();
    public List<GenericRowStyle> RowStyles { get; set; } = new();
    public Boolean AdjustRowsToContents { get; set; }
    /// <summary>
    /// Zero is the default value of this count.
    /// </summary>
    public Int32 FreezeRows { get; set; }
    public List<Int32> WrapTextColumns { get; set; } = new();

    /// <summary>
    /// Null text is stored as an empty string, which keeps Text non-null even if a caller passes
    /// null.
    /// </summary>
    public GenericCell Cell(Int32 row, Int32 column, String text, SummaryCellStyle style = SummaryCellStyle.None)
    {
        var cell = new GenericCell { Row = row, Column = column, Text = text ?? String.Empty, Style = style };
        Cells.Add(cell);
        return cell;
    }

    /// <summary>
    /// Only Numeric is set, so Text stays empty and FormulaA1 null; a cell carries a number, a
    /// formula or text depending on which builder made it.
    /// </summary>
    public GenericCell NumericCell(Int32 row, Int32 column, Double value, SummaryCellStyle style = SummaryCellStyle.None)
    {
        var cell = new GenericCell { Row = row, Column = column, Numeric = value, Style = style };
        Cells.Add(cell);
        return cell;
    }

    /// <summary>
    /// The formula is stored as given and is not coalesced, so a null argument leaves FormulaA1
    /// null.
    /// </summary>
    public GenericCell FormulaCell(Int32 row, Int32 column, String formulaA1, SummaryCellStyle style = SummaryCellStyle.None)
    {
        var cell = new GenericCell { Row = row, Column = column, FormulaA1 = formulaA1, Style = style };
        Cells.Add(cell);
        return cell;
    }

    /// <summary>
    /// Bounds are recorded as given; nothing checks that first is at most last or that merges do
    /// not overlap.
    /// </summary>
    public void Merge(Int32 firstRow, Int32 firstColumn, Int32 lastRow, Int32 lastColumn)
    {
        Merges.Add(new GenericMerge
        {
            FirstRow = firstRow,
            FirstColumn = firstColumn,
            LastRow = lastRow,
            LastColumn = lastColumn
        });
    }

    /// <summary>
    /// Each call adds an entry, so calling it twice for one column keeps both widths in the list.
    /// </summary>
    public void ColumnWidth(Int32 column, Double width)
    {
        ColumnWidths.Add(new GenericColumnWidth { Column = column, Width = width });
    }

    /// <summary>
    /// Only fill and lock can be set here, and the entry is not returned. Bold, italic, font size
    /// or border settings have to go on a GenericRangeStyle added to RangeStyles directly. A null
    /// fill or lock stays null, which leaves that property unspecified rather than off.
    /// </summary>
    public void RangeStyle(
        Int32 firstRow,
        Int32 firstColumn,
        Int32 lastRow,
        Int32 lastColumn,
        Int32? fillRgb = null,
        Boolean? locked = null)
    {
        RangeStyles.Add(new GenericRangeStyle
        {
            FirstRow = firstRow,
            FirstColumn = firstColumn,
            LastRow = lastRow,
            LastColumn = lastColumn,
            FillRgb = fillRgb,
            Locked = locked
        });
    }
}

public sealed class GenericCell
{
    public Int32 Row { get; set; }
    public Int32 Column { get; set; }
    public String Text { get; set; } = String.Empty;
    public Double? Numeric { get; set; }
    public String? FormulaA1 { get; set; }
    public SummaryCellStyle Style { get; set; }
    public Boolean Bold { get; set; }
    public Boolean Italic { get; set; }
    public Double? FontSize { get; set; }
    public Boolean RedText { get; set; }
    public Int32? FillRgb { get; set; }
    public Boolean AlignLeft { get; set; }
    public Int32? Indent { get; set; }
    public Int32? FontColorRgb { get; set; }

    /// <summary>
    /// Each With method changes this instance and returns it, so calls can be chained after Cell,
    /// NumericCell or FormulaCell.
    /// </summary>
    public GenericCell WithBold()
    {
        Bold = true;
        return this;
    }

    public GenericCell WithItalic()
    {
        Italic = true;
        return this;
    }

    public GenericCell WithFontSize(Double size)
    {
        FontSize = size;
        return this;
    }
}

public sealed class GenericMerge
{
    public Int32 FirstRow { get; set; }
    public Int32 FirstColumn { get; set; }
    public Int32 LastRow { get; set; }
    public Int32 LastColumn { get; set; }
}

public sealed class GenericColumnWidth
{
    public Int32 Column { get; set; }
    public Double Width { get; set; }
}

public sealed class GenericRowStyle
{
    public Int32 Row { get; set; }
    public Boolean Bold { get; set; }
    public Int32? FillRgb { get; set; }
}

public sealed class GenericRangeStyle
{
    public Int32 FirstRow { get; set; }
    public Int32 FirstColumn { get; set; }
    public Int32 LastRow { get; set; }
    public Int32 LastColumn { get; set; }
    public Int32? FillRgb { get; set; }
    public Boolean? Locked { get; set; }
    public Boolean Bold { get; set; }
    public Boolean Italic { get; set; }
    public Double? FontSize { get; set; }
    public Boolean ThinOutsideBorder { get; set; }
    public String? LeftBorderStyle { get; set; }
    public Int32? LeftBorderRgb { get; set; }
}

public sealed class GenericTableData
{
    public String Name { get; set; } = String.Empty;
    public List<GenericTableColumn> Columns { get; set; } = new();
    public List<List<String>> Rows { get; set; } = new();
}

public sealed class GenericTableColumn
{
    public String Name { get; set; } = String.Empty;
    /// <summary>
    /// Columns default to the type name "string" unless another is assigned.
    /// </summary>
    public String TypeName { get; set; } = "string";
}
