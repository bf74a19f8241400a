using System;
using System.Collections.Generic;
using BelveTix.Reports.Models;

/// <summary>
/// The previous report versions' entry points. This code base holds one BOM report, so they hand
/// on to it.
/// </summary>
internal static class AssemblyQueries
{
    internal static List<ReportWorksheet> GenerateBomReport(string path, List<string> handles, Guid drawingId, bool saveToFile) =>
        ReportBuilderService.GenerateAndWriteBomReport(path, handles, drawingId, saveToFile);
}
