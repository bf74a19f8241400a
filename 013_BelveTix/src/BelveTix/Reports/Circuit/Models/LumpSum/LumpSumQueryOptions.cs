/*
 * Chooses the circuits and columns for a lump-sum query; the class is marked `Serializable`.
 */
using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

[Serializable]
public class LumpSumQueryOptions
{
    /// <summary>
    /// Each read builds a new list, so callers can change it freely. `QueryColumnName` holds the
    /// SQL text and `ColumnName` the header, which matches a `LumpSumDevice` alias; only "Part No"
    /// sorts ascending.
    /// </summary>
    public static List<ReportColumn> DefaultReportColumns =>
    [
        new() { QueryColumnName = "dt.PartNo", ColumnName = "Part No", SortAscending = true },
        new() { QueryColumnName = "dt.Description", ColumnName = "Description" },
        new() { QueryColumnName = "c.CategoryName", ColumnName = "Category" },
        new() { QueryColumnName = "pl.ProductLineName", ColumnName = "Product Line" },
        new() { QueryColumnName = "COUNT(*) AS Quantity", ColumnName = "Quantity" },
    ];

    public List<Guid> SelectedCircuitIds { get; set; } = new();

    public bool IncludeChildCircuits { get; set; }

    public bool IgnoreEmptyCircuits { get; set; }

    public List<BelveTix.Reports.Models.ReportColumn> ReportColumns { get; set; } = new();
}
