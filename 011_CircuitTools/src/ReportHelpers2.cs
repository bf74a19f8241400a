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
}
