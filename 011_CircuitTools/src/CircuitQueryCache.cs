/*
 * Stateless entry points that forward to the report builders. The speaker schedule shares the dB
 * loss worksheets, while point-to-point and lump-sum go to their own builders.
 */
using System.Collections.Generic;
using BelveTix.Reports.Models;
using zalrora.UI;

/// <summary>
/// The previous circuit report versions' entry points. This code base holds one point-to-point,
/// one speaker and one lump-sum report, so they hand on to them.
/// </summary>
internal static class CircuitQueryCache
{
    internal static List<ReportWorksheet> CreatePointToPointWorkSheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        PointToPointReportBuilder.CreateWorkSheets(path, saveToFile, circuits);

    internal static List<ReportWorksheet> CreateDbLossWorkSheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CircuitReportHelpers.CreateWorkSheets(path, saveToFile, circuits);

    internal static List<ReportWorksheet> CreateLumpSumWorkSheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        LumpSumReportRunner.CreateWorkSheets(path, saveToFile, circuits);

    /// <summary>
    /// The speaker schedule produces the same worksheets as the dB loss report.
    /// </summary>
    internal static List<ReportWorksheet> GenerateWFSpeakerSchedule(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CreateDbLossWorkSheets(path, saveToFile, circuits);

    internal static List<ReportWorksheet> GenerateWFPointToPointSchedule(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CreatePointToPointWorkSheets(path, saveToFile, circuits);

    internal static List<ReportWorksheet> GenerateWFLumpSumReport(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CreateLumpSumWorkSheets(path, saveToFile, circuits);
}
