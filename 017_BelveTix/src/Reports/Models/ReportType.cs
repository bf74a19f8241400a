namespace BelveTix.Reports.Models
{
    /// <summary>
    /// Values are explicit so stored or transmitted numbers keep their meaning; never renumber
    /// existing members, only append.
    /// </summary>
    public enum ReportType
    {
        None = 0,
        DeviceLegend = 1,
        BillOfMaterial = 2,
        DeviceSchedule = 3,
        TitleBlock = 4,
        BatteryCalc = 5,
        LumpSum = 6,
        LumpSumSummary = 7,
        PointToPoint = 8,
        PointToPointSummary = 9,
        DecibelLoss = 10,
        DecibelLossSummary = 11,
        SpeakerSchedule = 12,
        SpeakerScheduleSummary = 13,
        PanelSummary = 14,
        AssistantTable = 15,
    }
}
