/*
 * Summary-area building blocks for a circuit sheet: labelled values with a style, left and right
 * pairs of them, cells placed at an explicit row and column, and merge rectangles, the last two
 * both carrying an AbsoluteColumn flag.
 */
using BelveTix.Reports.Models.SummaryGrid;

namespace BelveTix.Reports.Models.CircuitSheet;

public sealed class CircuitSummaryEntry
{
    public string             Label { get; set; } = string.Empty;
    public string             Value { get; set; } = string.Empty;
    public SummaryCellStyle   Style { get; set; } = SummaryCellStyle.None;
}

public sealed class CircuitSummaryMerge
{
    public int FirstRow { get; set; }
    public int FirstColumn { get; set; }
    public int LastRow { get; set; }
    public int LastColumn { get; set; }
    public bool AbsoluteColumn { get; set; }
}

public sealed class CircuitSummaryPair
{
    /// <summary>
    /// Either side may be null, so a row can hold only a left or only a right entry.
    /// </summary>
    public CircuitSummaryEntry? Left  { get; set; }
    public CircuitSummaryEntry? Right { get; set; }
}

public sealed class CircuitSummaryPositionedCell
{
    public int               Row          { get; set; }
    public int               Column       { get; set; }
    public string            Text         { get; set; } = string.Empty;
    public SummaryCellStyle  Style        { get; set; } = SummaryCellStyle.None;
    public bool              Bold         { get; set; }
    public bool              AbsoluteColumn { get; set; }
}
