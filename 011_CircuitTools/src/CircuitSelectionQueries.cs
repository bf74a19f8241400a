internal sealed class CircuitSelectionQueries
{

    /// <summary>The device schedule of the chosen circuits (every circuit when none).</summary>
    internal static System.Collections.Generic.List<BelveTix.Reports.Models.ReportWorksheet> GenerateDeviceScheduleReportWorksheets(string path, bool saveToFile, System.Collections.Generic.List<zalrora.UI.CircuitSelectionClass> circuits) =>
        CircuitReportHelpers.DeviceScheduleWorkSheets("Device Schedule", path, saveToFile, circuits);

    /// <summary>The device schedule export: <see cref="GenerateDeviceScheduleReportWorksheets"/>.</summary>
    internal static System.Collections.Generic.List<BelveTix.Reports.Models.ReportWorksheet> GenerateWFDeviceSchedule(string path, bool saveToFile, System.Collections.Generic.List<zalrora.UI.CircuitSelectionClass> circuits) =>
        GenerateDeviceScheduleReportWorksheets(path, saveToFile, circuits);
}
