namespace AlriMex.ReportEngine.Core;

/// <summary>
/// Type of report to generate
/// </summary>
public enum ReportType
{
    /// <summary>
    /// Legend is the report built by LegendReportGenerator with LegendReportOptions.
    /// </summary>
    Legend,
    BOM,
    DeviceSchedule,
    PointToPoint,
    LumpSum,
    DbLoss,
    SpeakerSchedule,
    BatteryCalc
}
