/*
 * Names the styles a summary grid cell can request; None leaves default styling.
 */
namespace BelveTix.Reports.Models.SummaryGrid;

public enum SummaryCellStyle
{
    None,
    Input,
    Output,
    Good,
    Bad
}
