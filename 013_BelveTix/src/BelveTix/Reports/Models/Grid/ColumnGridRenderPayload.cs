/*
 * Describes a titled single-sheet grid whose columns have a name and width and whose rows are
 * string-to-string dictionaries. Length values default to two decimal places with a ' suffix.
 */
namespace BelveTix.Reports.Models.Grid;

public sealed class ColumnGridRenderPayload
{
    public String WorksheetName { get; set; } = String.Empty;
    public String Title { get; set; } = String.Empty;
    public String? ProjectHeader { get; set; }
    public List<ColumnGridColumn> Columns { get; set; } = new();
    public List<Dictionary<String, String>> Rows { get; set; } = new();
    public Int32 LengthPrecision { get; set; } = 2;
    public String LengthSuffix { get; set; } = "'";
    public Boolean AllCaps { get; set; }
    public Boolean UseShortDescription { get; set; }
}

public sealed class ColumnGridColumn
{
    public String ColumnName { get; set; } = String.Empty;
    public Double ColumnWidth { get; set; }
}
