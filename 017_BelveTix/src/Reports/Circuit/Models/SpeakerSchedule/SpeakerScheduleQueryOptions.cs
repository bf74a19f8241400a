using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models.SpeakerSchedule;


/// <summary>
/// Options for querying speaker schedule data
/// </summary>
public class SpeakerScheduleQueryOptions
{
    /// <summary>
    /// Whether to include devices from child circuits
    /// </summary>
    public bool IncludeChildCircuits { get; set; }

    /// <summary>
    /// Report column definitions for user-configured output.
    /// </summary>
    public List<ReportColumn> ReportColumns { get; set; } = [];

    /// <summary>
    /// Default report columns.
    /// </summary>
    public static List<ReportColumn> DefaultReportColumns => [];
}
