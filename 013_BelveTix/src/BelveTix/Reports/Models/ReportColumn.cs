/*
 * Pairs a query column expression with a display name, sort direction, width and optional format
 * string.
 */
namespace BelveTix.Reports.Models;

[Serializable]
public class ReportColumn
{
    public String QueryColumnName { get; set; } = String.Empty;
    public String ColumnName { get; set; } = String.Empty;
    public Boolean SortAscending { get; set; }
    public Double ColumnWidth { get; set; }
    public String? FormatString { get; set; }
}
