/*
 * Locates a table by its header row, last row, and first and last columns.
 */
namespace AlriMex.ReportContract.Sheets;

public sealed class ReportTableRange
{
    public int HeaderRow { get; set; }
    public int FirstColumn { get; set; }
    public int LastColumn { get; set; }
    public int LastRow { get; set; }
}
