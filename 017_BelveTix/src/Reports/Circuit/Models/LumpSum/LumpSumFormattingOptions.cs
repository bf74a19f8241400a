using System.Collections.Generic;

using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

/// <summary>
/// Display formatting options for the Lump Sum report.
/// These control how the report is exported to Excel/file (column order, precision, etc).
/// No database queries happen during formatting - only in-memory processing of stored data.
/// </summary>
public class LumpSumFormattingOptions : CircuitReportFormattingOptions
{
    /// <summary>
    /// Dynamic list of columns to include in the report (user's selection from design settings)
    /// </summary>
    public List<ReportColumn> ReportColumns { get; set; } = new();

    /// <summary>
    /// Decimal precision for length calculations
    /// </summary>
    public int LengthPrecision { get; set; } = 2;

    /// <summary>
    /// Unit system: 0 = Metric, 1 = Imperial
    /// </summary>
    public int Units { get; set; } = 0;

    /// <summary>
    /// Optional file name (without extension) when saving to file
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// Whether to include circuit totals/summary cards in the report
    /// </summary>
    public bool IncludeCardTotals { get; set; }

    /// <summary>
    /// Percentage to add to wire length for connections (e.g., 10 for 10%)
    /// </summary>
    public decimal WireOveragePercent { get; set; }
}
