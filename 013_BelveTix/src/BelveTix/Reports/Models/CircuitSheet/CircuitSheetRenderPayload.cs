/*
 * Describes one or more circuit worksheets, each with a title, a two-sided summary block, headed
 * device rows and footnotes. Summary content can be given as left/right pairs or as explicitly
 * positioned cells and merges. Device rows reuse SummaryGridCell, so each cell carries text plus a
 * style. DropColumnIfEmpty keeps headers, widths and row cells aligned by index and resets the
 * title and summary column positions from the remaining header count.
 */
using BelveTix.Reports.Models.SummaryGrid;

namespace BelveTix.Reports.Models.CircuitSheet;

public sealed class CircuitSheetRenderPayload
{
    public List<CircuitSheetItem> Items { get; set; } = new();
}

public sealed class CircuitSheetItem
{
    public String WorksheetName { get; set; } = String.Empty;
    public String Title { get; set; } = String.Empty;
    public String LeftSummaryHeader { get; set; } = String.Empty;
    public String RightSummaryHeader { get; set; } = String.Empty;
    public List<CircuitSummaryPair> SummaryRows { get; set; } = new();
    /// <summary>
    /// This default of 2 and the TitleEndColumn default of 1 match what DropColumnIfEmpty assigns
    /// when four or fewer headers remain.
    /// </summary>
    public Int32 SummaryStartColumn { get; set; } = 2;
    public Int32 TitleEndColumn { get; set; } = 1;
    public List<CircuitSummaryPositionedCell> SummaryCells { get; set; } = new();
    public List<CircuitSummaryMerge> SummaryMerges { get; set; } = new();
    public List<String> PreGridNotes { get; set; } = new();
    public String? ProjectHeader { get; set; }
    public List<String> ColumnHeaders { get; set; } = new();
    public List<Double> ColumnWidths { get; set; } = new();
    public Int32 SummaryRowCount { get; set; }
    public Int32 SummaryWidth { get; set; } = 4;
    public List<String> ItalicFootnotes { get; set; } = new();
    public List<CircuitSheetRow> DeviceRows { get; set; } = new();
    public List<String> Footnotes { get; set; } = new();
    public Boolean AllCaps { get; set; } = true;
    public Int32 MergeTrailingEmptyLeftRows { get; set; }
    public Int32? TitleMergeRowCount { get; set; }
    public String? FootnotesHeading { get; set; }

    /// <summary>
    /// Removes the column at index only when no device row has visible text there, returning true
    /// if it did. An index outside ColumnHeaders, or any non-whitespace cell in that column,
    /// returns false and leaves everything unchanged. After a removal, every later column shifts
    /// down one index.
    /// </summary>
    public bool DropColumnIfEmpty(int index)
    {
        if (index < 0 || index >= ColumnHeaders.Count)
            return false;
        // A row with fewer cells than index + 1 counts as empty in this column.
        if (DeviceRows.Any(r => index < r.Cells.Count && !string.IsNullOrWhiteSpace(r.Cells[index].Text)))
            return false;

        ColumnHeaders.RemoveAt(index);
        // ColumnWidths and row cells may be shorter than ColumnHeaders, so each removal is guarded
        // by its own length check.
        if (index < ColumnWidths.Count)
            ColumnWidths.RemoveAt(index);
        foreach (var row in DeviceRows)
        {
            if (index < row.Cells.Count)
                row.Cells.RemoveAt(index);
        }

        var columnCount = ColumnHeaders.Count;
        // With 7 headers left, the summary starts at 4 and the title ends at 3; with 4 or fewer,
        // the values fall back to 2 and 1. In both cases the title ends one column before the
        // summary starts.
        SummaryStartColumn = columnCount > 4 ? columnCount - 3 : 2;
        TitleEndColumn = columnCount > 4 ? columnCount - 4 : 1;
        return true;
    }
}

public sealed class CircuitSummaryPair
{
    /// <summary>
    /// Either side may be null, leaving that half of the summary row without an entry.
    /// </summary>
    public CircuitSummaryEntry? Left { get; set; }
    public CircuitSummaryEntry? Right { get; set; }
}

public sealed class CircuitSummaryEntry
{
    public String Label { get; set; } = String.Empty;
    public String Value { get; set; } = String.Empty;
    public SummaryCellStyle Style { get; set; }
}

public sealed class CircuitSheetRow
{
    public List<SummaryGridCell> Cells { get; set; } = new();
}

public sealed class CircuitSummaryPositionedCell
{
    public Int32 Row { get; set; }
    public Int32 Column { get; set; }
    public String Text { get; set; } = String.Empty;
    public SummaryCellStyle Style { get; set; }
    public Boolean Bold { get; set; }
    public Boolean AbsoluteColumn { get; set; }
}

public sealed class CircuitSummaryMerge
{
    public Int32 FirstRow { get; set; }
    public Int32 FirstColumn { get; set; }
    public Int32 LastRow { get; set; }
    public Int32 LastColumn { get; set; }
    public Boolean AbsoluteColumn { get; set; }
}
