/*
 * Pairs a column number with the width of that column.
 */
namespace AlriMex.ReportContract.Sheets;

public sealed class ReportColumnWidth
{
    public int ColumnNumber { get; set; }
    public double Width { get; set; }
}
