/*
 * Holds everything needed to lay out one circuit worksheet: a title, a two-sided summary area with
 * freely placed cells and merges, a device grid of headers, widths and rows, and footnotes.
 * DropColumnIfEmpty keeps headers, widths and row cells in step and recomputes the summary and
 * title column positions from the new header count.
 */
using System.Collections.Generic;
using System.Linq;
using BelveTix.Reports.Models.SummaryGrid;

namespace BelveTix.Reports.Models.CircuitSheet;

public sealed class CircuitSheetItem
{
    public string  Title         { get; set; } = string.Empty;
    public string  WorksheetName { get; set; } = string.Empty;
    public int     SummaryWidth  { get; set; } = 4;

    public string                        LeftSummaryHeader  { get; set; } = string.Empty;
    public string                        RightSummaryHeader { get; set; } = string.Empty;
    public List<CircuitSummaryPair>      SummaryRows  { get; set; } = new();
    public List<CircuitSummaryPositionedCell> SummaryCells { get; set; } = new();
    public List<CircuitSummaryMerge>     SummaryMerges { get; set; } = new();
    public List<string>                  PreGridNotes { get; set; } = new();

    public List<string>          ColumnHeaders { get; set; } = new();
    public List<double>          ColumnWidths  { get; set; } = new();
    public List<CircuitSheetRow> DeviceRows    { get; set; } = new();
    public List<string>          Footnotes     { get; set; } = new();
    public List<string>          ItalicFootnotes { get; set; } = new();

    public string? ProjectHeader { get; set; }
    public bool    AllCaps       { get; set; } = true;

    /// <summary>
    /// Removes a column only when no device row has non-blank text at that index; rows too short to
    /// reach it count as empty. Returns false, changing nothing, for an out-of-range index or any
    /// content.
    /// </summary>
    public bool DropColumnIfEmpty(int index)
    {
        if (index < 0 || index >= ColumnHeaders.Count) return false;
        var anyContent = DeviceRows.Any(r => index < r.Cells.Count && !string.IsNullOrWhiteSpace(r.Cells[index].Text));
        if (anyContent) return false;

        ColumnHeaders.RemoveAt(index);
        if (index < ColumnWidths.Count) ColumnWidths.RemoveAt(index);
        foreach (var row in DeviceRows)
            if (index < row.Cells.Count) row.Cells.RemoveAt(index);

        var count = ColumnHeaders.Count;
        // With six headers left, the summary starts at 3 and the title ends at 2; at four or fewer
        // headers the defaults 2 and 1 apply.
        SummaryStartColumn = count > 4 ? count - 3 : 2;
        TitleEndColumn = count > 4 ? count - 4 : 1;
        return true;
    }

    public int SummaryStartColumn { get; set; } = 2;
    public int TitleEndColumn { get; set; } = 1;

    public int SummaryRowCount { get; set; }
    public int MergeTrailingEmptyLeftRows { get; set; }
    public int? TitleMergeRowCount { get; set; }
    public string? FootnotesHeading { get; set; }
}
