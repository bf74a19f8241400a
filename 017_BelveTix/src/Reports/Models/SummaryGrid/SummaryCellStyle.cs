/*
 * Names the styles a summary grid cell can take; None, zero, is the default.
 */
namespace BelveTix.Reports.Models.SummaryGrid
{
    public enum SummaryCellStyle
    {
        None = 0,
        Input = 1,
        Output = 2,
        Good = 3,
        Bad = 4,
    }
}
