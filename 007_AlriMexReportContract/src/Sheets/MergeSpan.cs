/*
 * Marks a block of merged cells by its first and last row and column.
 */
namespace AlriMex.ReportContract.Sheets;

public sealed class MergeSpan
{
    public int FirstRow { get; set; }
    public int FirstColumn { get; set; }
    public int LastRow { get; set; }
    public int LastColumn { get; set; }
}
