using System.Collections.Generic;
using BelveTix.Reports.Models;
using zalrora.UI;

/// <summary>
/// The previous battery report version's entry point. This code base holds one battery report, so
/// it hands on to it.
/// </summary>
internal static class ReportHelpers2
{
    internal static List<ReportWorksheet> GenerateBatteryReportV0_10_3_4(string path, bool saveToFile, List<OriginSelectionClass> panels) =>
        BatteryCalcReportRunner.GenerateBatteryReport(path, saveToFile, panels);


    /// <summary>The in-drawing battery report of the previous version: <see cref="GenerateBatteryReportV0_10_3_4"/>.</summary>
    internal static List<ReportWorksheet> BatteryCalcs(string path, bool saveToFile, List<OriginSelectionClass> panelIds) =>
        GenerateBatteryReportV0_10_3_4(path, saveToFile, panelIds);
}
