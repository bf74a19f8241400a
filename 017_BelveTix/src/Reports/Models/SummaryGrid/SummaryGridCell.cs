/*
 * One summary cell: text plus a style defaulting to None.
 */
namespace BelveTix.Reports.Models.SummaryGrid;

public sealed class SummaryGridCell
{
    public string Text { get; set; } = string.Empty;
    public SummaryCellStyle Style { get; set; } = SummaryCellStyle.None;
}
