/*
 * Names each report kind with an explicit integer, so a value keeps its meaning even if members
 * are reordered. None is zero, the default of an unset field.
 */
namespace BelveTix.Reports.Models
{
    public enum ReportType
    {
        /// <summary>
        /// Zero is the value of a new or unassigned ReportType, so it reads as no report chosen.
        /// </summary>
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
        TerminalAdapterSchedule = 16,
        SegmentLabelSchedule = 17,
        OriginLoadingSchedule = 18,
        /// <summary>
        /// BatteryCalcs is a separate value from BatteryCalc at 5, so code handling one does not
        /// match the other.
        /// </summary>
        BatteryCalcs = 19,
        DecibelRegisterSummary = 20,
        LegendPartsSchedule = 21,
        CableLegend = 22,
        WayPanelSchedule = 23,
        CausesAndEffectSchedule = 24,
        PanelDbLoss = 25,
        SegmentSchedule = 26,
        ConduitSchedule = 27,
    }
}
