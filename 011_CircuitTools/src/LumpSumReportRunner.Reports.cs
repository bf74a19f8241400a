using System;
using System.Collections.Generic;
using System.Threading;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Circuit;
using BelveTix.Reports.Circuit.Models.LumpSum;
using BelveTix.Reports.Interfaces;
using BelveTix.Reports.Models;
using jalnenex.workingdb;
using zalrora.UI;

/// <summary>
/// The lump-sum (voltage drop) reports through the report library, with the options of the
/// project's lump-sum report settings (<see cref="PointToPointReportBuilder.LumpSumOptions"/>).
/// </summary>
internal sealed partial class LumpSumReportRunner
{
    /// <summary>The lump-sum worksheets of the chosen circuits; no circuits means every circuit.</summary>
    internal static List<ReportWorksheet> CreateWorkSheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        var (query, format) = PointToPointReportBuilder.LumpSumOptions(path, saveToFile, circuits);
        return CreateLumpSumLuminaryReportData(db, query, format, null, CancellationToken.None);
    }

    /// <summary>The lump-sum summary worksheet of every circuit.</summary>
    internal static List<ReportWorksheet> CreateSummaryWorkSheets(string path, bool saveToFile)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        // The summary reads only the circuits the context tracks.
        OnProcessingComplete(db);
        var (query, format) = PointToPointReportBuilder.LumpSumOptions(path, saveToFile, null);
        return new List<ReportWorksheet> { CreateLumpSumLuminaryReportSingleData(db, query, format, null, CancellationToken.None) };
    }

    private static LumpSumQueryOptions CreateLumpSumLuminaryQueryOptionsFromCircuits(List<CircuitSelectionClass> circuits) =>
        PointToPointReportBuilder.LumpSumOptions(null, false, circuits).Item1;

    private static LumpSumQueryOptions CreateLumpSumQueryOptions() => CreateLumpSumLuminaryQueryOptionsFromCircuits(null);

    /// <summary>The settings' formatting under the report's name; the lump-sum report has one layout, so isDetailed changes nothing.</summary>
    private static LumpSumFormattingOptions CreateDefaultFormattingOptions(string reportName, bool isDetailed)
    {
        LumpSumFormattingOptions format = PointToPointReportBuilder.LumpSumOptions(null, false, null).Item2;
        format.FileName = reportName;
        return format;
    }

    /// <summary>The circuit data the lump-sum reports read, loaded into the run's context.</summary>
    private static void OnProcessingComplete(WorkingDbModel workingDb) => LumpSumReport.LoadEntities(workingDb);

    private static List<ReportWorksheet> CreateLumpSumLuminaryReportData(WorkingDbModel db, LumpSumQueryOptions query, LumpSumFormattingOptions format, IProgress<ReportProgress> progress, CancellationToken cancellationToken) =>
        ServiceLocator.GetRequiredService<ILumpSumReport>().GenerateLumpSumReports(db, query, format, progress, cancellationToken);

    private static ReportWorksheet CreateLumpSumLuminaryReportSingleData(WorkingDbModel db, LumpSumQueryOptions query, LumpSumFormattingOptions format, IProgress<ReportProgress> progress, CancellationToken cancellationToken) =>
        ServiceLocator.GetRequiredService<ILumpSumSummaryReport>().GenerateLumpSumSummary(db, query, format, progress, cancellationToken);

    /// <summary>The lump-sum export: <see cref="CreateWorkSheets"/>.</summary>
    internal static List<ReportWorksheet> GenerateWFLumpSumReportNewVersion(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        CreateWorkSheets(path, saveToFile, circuits);
}
