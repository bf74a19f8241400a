/*
 * Options for a decibel-loss query; `DefaultReportColumns` returns a new, empty list on every
 * read.
 */
using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.DecibelLoss;

public class DecibelLossQueryOptions
{
    public bool IncludeChildCircuits { get; set; }

    public static List<ReportColumn> DefaultReportColumns => new()
    {
    };

    public List<ReportColumn> ReportColumns { get; set; } = new();
}
