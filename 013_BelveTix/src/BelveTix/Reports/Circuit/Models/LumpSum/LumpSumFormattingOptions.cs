/*
 * Adds lump-sum settings to the shared formatting options: file name, card totals, length
 * precision defaulting to 2, units, wire overage percent and report columns.
 */
using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.LumpSum;

public class LumpSumFormattingOptions : CircuitReportFormattingOptions
{
    public string? FileName { get; set; }

    public bool IncludeCardTotals { get; set; }

    public int LengthPrecision { get; set; } = 2;

    public int Units { get; set; }

    public decimal WireOveragePercent { get; set; }

    public List<BelveTix.Reports.Models.ReportColumn> ReportColumns { get; set; } = new();
}
