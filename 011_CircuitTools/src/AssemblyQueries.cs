using System;
using System.Collections.Generic;
using BelveTix.Reports.Models;

/// <summary>
/// The previous report versions' entry points. This code base holds one BOM report and one legend
/// report, so they hand on to them.
/// </summary>
internal static class AssemblyQueries
{
    internal static List<ReportWorksheet> GenerateBomReport(string path, List<string> handles, Guid drawingId, bool saveToFile) =>
        ReportBuilderService.GenerateAndWriteBomReport(path, handles, drawingId, saveToFile);

    internal static List<ReportWorksheet> ExportLegendToExcel(string path, List<string> handles, Guid drawingId, bool saveToFile) =>
        DeviceReportBuilder.GenerateLegendReport(path, handles, drawingId, saveToFile);

    /// <summary>The in-drawing BOM report of the previous version: <see cref="GenerateBomReport"/>.</summary>
    internal static List<ReportWorksheet> GenerateReport(string path, List<string> handles, Guid drawingId, bool saveToFile) =>
        GenerateBomReport(path, handles, drawingId, saveToFile);

    /// <summary>The in-drawing legend of the previous version: <see cref="ExportLegendToExcel"/>, not saved to a file.</summary>
    internal static List<ReportWorksheet> textLegendReport(string path, List<string> handles, Guid drawingId, bool includeLegendFileExtensionData) =>
        ExportLegendToExcel(path, handles, drawingId, includeLegendFileExtensionData);
}
