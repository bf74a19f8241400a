using System.Collections.Generic;
using System.Linq;
using BelveTix.Reports.Device.Models;
using BelveTix.Reports.Models;

namespace BelveTix.Reports;

/// <summary>
/// Decides which configured report columns a matrix print shows.
/// <list type="bullet">
/// <item>Sheet-link columns are always excluded: they carry a plan-series link and have no
/// device data behind them.</item>
/// <item>Empty columns (every emitted row value blank) disappear when empty-column removal
/// is requested, so a configured column with no data does not leave a blank gap in the
/// printed line.</item>
/// </list>
/// </summary>
public static class PrintableReportColumns
{
    /// <summary>
    /// Whether <paramref name="column"/> is a sheet link rather than device data: its query
    /// column names a sheet, or it is the fixed "Hoja del plano" column.
    /// </summary>
    public static bool IsDataSheetLink(ReportColumn column) =>
        column.QueryColumnName.Contains("Sheet", StringComparison.OrdinalIgnoreCase)
        || string.Equals(column.ColumnName?.Trim(), "Hoja del plano", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The columns to print: the configured columns with the sheet-link columns removed,
    /// then, when <paramref name="removeEmpty"/> is set, minus every column whose emitted
    /// rows are all blank. When only plan columns would remain, the full list without
    /// sheet links is returned, so all-empty data can never print an empty table.
    /// </summary>
    public static List<ReportColumn> For(
        IEnumerable<ReportColumn> columns,
        IReadOnlyCollection<DeviceReportRow> rows,
        bool removeEmpty)
    {
        // Sheet-link columns are dropped first, before any emptiness check, so they never print
        // even when they hold values.
        List<ReportColumn> printable = columns.Where(c => !IsDataSheetLink(c)).ToList();
        // With no rows every column would count as empty, so removal is skipped and the configured
        // columns stay.
        if (!removeEmpty || rows.Count == 0)
            return printable;

        List<ReportColumn> withData = printable
            .Where(c => rows.Any(r => (r.GetColumnValue(c.ColumnName)?.ToString() ?? string.Empty) != string.Empty))
            .ToList();

        // If every surviving column is a "Plano" column, the data is treated as empty and the full
        // sheet-link-free list is printed instead, so the table keeps its data columns.
        return withData.Any(c => !IsPlanColumn(c)) ? withData : printable;

        static bool IsPlanColumn(ReportColumn c) =>
            c.ColumnName.StartsWith("Plano", StringComparison.OrdinalIgnoreCase);
    }
}
