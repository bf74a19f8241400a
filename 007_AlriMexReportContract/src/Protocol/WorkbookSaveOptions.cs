/*
 * Holds two flags for saving a workbook; both default to false.
 */
namespace AlriMex.ReportContract.Protocol;

public sealed class WorkbookSaveOptions
{
    public bool ShowFormulas { get; set; }
    public bool AutoCalculate { get; set; }
}
