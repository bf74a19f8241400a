using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using AlriMex.ReportContract.Protocol;
using BelveTix.AutocadDrawing.Interfaces;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Circuit.Models;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.CircuitSheet;
using BelveTix.Reports.Models.Grid;
using BelveTix.Reports.OutOfProcess;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zalrora.Settings;
using zalrora.UI;
using ReportColumn = BelveTix.Reports.Models.ReportColumn;

/// <summary>
/// The speaker schedule, as the speaker schedule rules read it back: a worksheet per circuit of
/// 017's dB loss sources (its speakers in wiring order with the columns of the project's dB loss
/// report settings) and its summary (the speaker count of each circuit), each carrying its
/// fingerprint.
/// </summary>
internal sealed partial class CircuitReportHelpers
{
    /// <summary>The columns used when the settings name none (query name, heading).</summary>
    private static readonly (string Query, string Name)[] DefaultColumns = { ("PartNo", "Part No"), ("Description", "Description"), ("Watts", "Watts"), ("Decibels", "Decibels") };

    /// <summary>One worksheet per chosen circuit (every circuit when none).</summary>
    internal static List<ReportWorksheet> CreateWorkSheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        return SpeakerScheduleWorksheets(db, PointToPointReportBuilder.CircuitIds(circuits), path, saveToFile);
    }

    internal static List<ReportWorksheet> SpeakerScheduleWorksheets(WorkingDbModel db, List<Guid> circuitIds, string path, bool saveToFile)
    {
        var (query, settings, _, schedules) = Speakers(db, circuitIds);
        var payload = new CircuitSheetRenderPayload();
        var worksheets = new List<ReportWorksheet>();
        foreach (var (circuit, devices, figures, fingerprint) in schedules)
        {
            payload.Items.Add(CircuitReportBuilder2.CircuitSheet("Speaker Schedule", circuit, settings, query.ReportColumns, devices, (d, c) => d.GetColumnValue(c),
                CircuitReportBuilder2.Pair("Total Watts", figures.TotalCircuitWatts, "Card Watt Limit", figures.CardWattLimit)));
            worksheets.Add(CircuitReportBuilder2.CircuitWorksheet(ReportType.SpeakerSchedule, circuit, new List<Guid> { circuit.CircuitId }, fingerprint, query));
        }
        if (worksheets.Count > 0)
            ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.CircuitSheet, payload,
                saveToFile ? path : null, ReportWriterDispatch.MultiSheetSaveOptions, worksheets, CancellationToken.None);
        return worksheets;
    }

    /// <summary>One worksheet: the speaker count of every circuit, with the summary fingerprint of the circuits' fingerprints.</summary>
    internal static List<ReportWorksheet> CreateSummaryWorkSheets(string path, bool saveToFile)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        return SpeakerScheduleSummaryWorksheets(db, path, saveToFile);
    }

    internal static List<ReportWorksheet> SpeakerScheduleSummaryWorksheets(WorkingDbModel db, string path, bool saveToFile)
    {
        var (query, settings, fingerprints, schedules) = Speakers(db, null);
        List<Dictionary<string, string>> rows = schedules
            .Select(s => new Dictionary<string, string> { ["Circuit"] = s.Circuit.SourceName, ["Speakers"] = s.Devices.Count.ToString(CultureInfo.CurrentCulture) })
            .ToList();
        return SummaryWorksheets("Speaker Schedule Summary", rows, settings, ReportType.SpeakerScheduleSummary, schedules.Select(s => s.Circuit.CircuitId).ToList(),
            fingerprints.CalculateSpeakerScheduleSummaryFingerprint(schedules.Select(s => s.Fingerprint).ToList()), query, path, saveToFile);
    }

    /// <summary>
    /// The query options of the project's dB loss settings, the settings, the fingerprint service, and
    /// for each circuit of 017's dB loss sources (the working database's circuits loaded, as the rules
    /// load them) its speakers, its figures and its fingerprint, as the speaker schedule rule recomputes them.
    /// </summary>
    private static (SpeakerScheduleQueryOptions, ReportSettings, IDrawingFingerprintService, List<(CircuitReportData Circuit, List<SpeakerScheduleDevice> Devices, CircuitCalculationData Figures, int Fingerprint)>) Speakers(WorkingDbModel db, List<Guid> circuitIds)
    {
        db.Circuits.Load();
        ReportSettings settings = SettingsHelper.CurrentProjectSettings.DbLossReportSettings ?? new ReportSettings();
        List<ReportColumn> columns = ReportBuilderService.ReportColumns(settings);
        if (columns.Count == 0)
            columns = DefaultColumns.Select(c => new ReportColumn { QueryColumnName = c.Query, ColumnName = c.Name, ColumnWidth = 20 }).ToList();
        var query = new SpeakerScheduleQueryOptions { IncludeChildCircuits = settings.IncludeChildCircuits, ReportColumns = columns };
        var repository = ServiceLocator.GetRequiredService<IDecibelLossReportRepository>();
        var fingerprints = ServiceLocator.GetRequiredService<IDrawingFingerprintService>();
        var schedules = repository.GetDecibelLossSources(db, circuitIds).SelectMany(s => s.Circuits).Select(circuit =>
        {
            List<SpeakerScheduleDevice> devices = repository.GetHierarchicalSpeakerScheduleDevices(db, circuit.CircuitId, query);
            CircuitCalculationData figures = repository.GetSpeakerScheduleCalculationData(db, circuit.CircuitId);
            return (circuit, devices, figures, fingerprints.CalculateSpeakerScheduleFingerprint(devices, figures, query));
        }).ToList();
        return (query, settings, fingerprints, schedules);
    }

    /// <summary>
    /// A summary's column grid with a row per circuit ("Circuit" 30 wide, the others 14) as one worksheet of the
    /// report type over the circuits, carrying the summary fingerprint and query options; no rows give none.
    /// </summary>
    internal static List<ReportWorksheet> SummaryWorksheets(string title, List<Dictionary<string, string>> rows, ReportSettings settings, ReportType type, List<Guid> circuitIds, int fingerprint, object options, string path, bool saveToFile)
    {
        List<ColumnGridColumn> columns = rows.Take(1).SelectMany(r => r.Keys).Select(k => new ColumnGridColumn { ColumnName = k, ColumnWidth = k == "Circuit" ? 30 : 14 }).ToList();
        List<ReportWorksheet> worksheets = Render(title, columns, rows, settings, path, saveToFile);
        foreach (ReportWorksheet worksheet in worksheets)
            (worksheet.Type, worksheet.CircuitIds, worksheet.WorksheetHashCode, worksheet.Options) = (type, circuitIds, fingerprint, options);
        return worksheets;
    }

    private static List<ReportWorksheet> Render(string title, List<ColumnGridColumn> columns, List<Dictionary<string, string>> rows, ReportSettings settings, string path, bool saveToFile)
    {
        if (rows.Count == 0)
            return new List<ReportWorksheet>();
        var payload = new ColumnGridRenderPayload
        {
            WorksheetName = title,
            Title = title,
            ProjectHeader = zalrora.Runtime.Project.CurrentProjectName,
            Columns = columns,
            Rows = rows,
            LengthPrecision = SettingsHelper.CurrentProjectSettings.LengthPrecision,
            AllCaps = settings.AllCaps,
            UseShortDescription = settings.UseShortDescription,
        };
        var worksheets = new List<ReportWorksheet> { new ReportWorksheet { GeneratedAt = DateTime.UtcNow, IsAll = true } };
        ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.ColumnGrid, payload,
            saveToFile ? path : null, new WorkbookSaveOptions(), worksheets, CancellationToken.None);
        return worksheets;
    }
}
