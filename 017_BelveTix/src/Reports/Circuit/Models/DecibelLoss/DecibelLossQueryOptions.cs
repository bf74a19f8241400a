/*
 * Query options for the decibel loss report: whether to include child circuits and which report
 * columns to use.
 */
using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.DecibelLoss
{
    public class DecibelLossQueryOptions
    {
        public bool IncludeChildCircuits { get; set; }
        public List<ReportColumn> ReportColumns { get; set; } = new();

        /// <summary>
        /// Each read returns a new empty list, so callers never share or alter one default
        /// instance.
        /// </summary>
        public static List<ReportColumn> DefaultReportColumns => new() { };
    }
}
