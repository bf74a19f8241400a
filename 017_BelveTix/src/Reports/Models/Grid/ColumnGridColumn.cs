/*
 * Gives one column of a plain grid sheet its caption and width.
 */
namespace BelveTix.Reports.Models.Grid;

public sealed class ColumnGridColumn
{
    public string ColumnName { get; set; } = string.Empty;
    public double ColumnWidth { get; set; }
}
