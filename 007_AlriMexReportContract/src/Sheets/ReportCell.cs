/*
 * Describes one sheet cell: its position, raw and formatted text, optional numeric, date and
 * formula values, font and fill styling, alignment and merge.
 */
namespace AlriMex.ReportContract.Sheets;

public sealed class ReportCell
{
    public int RowNumber { get; set; }
    public int ColumnNumber { get; set; }
    public string RawValue { get; set; } = string.Empty;
    public string FormattedValue { get; set; } = string.Empty;
    public double? NumericValue { get; set; }
    /// <summary>
    /// The date travels as a string, not as a DateTime.
    /// </summary>
    public string? DateTimeValue { get; set; }
    public bool HasFormula { get; set; }
    public string? FormulaA1 { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public ReportColor? FontColor { get; set; }
    public bool HasSolidFill { get; set; }
    public ReportColor? FillColor { get; set; }
    public CellHorizontalAlignment HorizontalAlignment { get; set; }
    /// <summary>
    /// Defaults to Bottom, while horizontal alignment defaults to Left as that enum's first member.
    /// </summary>
    public CellVerticalAlignment VerticalAlignment { get; set; } = CellVerticalAlignment.Bottom;
    public MergeSpan? Merge { get; set; }
}
