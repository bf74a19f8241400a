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
using BelveTix.Reports.Circuit.Models.DecibelLoss;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.CircuitSheet;
using BelveTix.Reports.Models.SummaryGrid;
using BelveTix.Reports.OutOfProcess;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zalrora.Settings;
using zalrora.UI;
using ReportColumn = BelveTix.Reports.Models.ReportColumn;

internal sealed class CircuitReportBuilder2
{
    /// <summary>
    /// Takes no arguments and sets no state.
    /// </summary>
    public CircuitReportBuilder2()
    {
    }

    /// <summary>The columns used when the dB loss settings name none (query name, heading).</summary>
    private static readonly (string Query, string Name)[] DefaultDbLossColumns =
    {
        ("dev", "Device"), ("entityhandle", "Handle"), ("partno", "Part No"),
        ("description", "Description"), ("decibels", "Decibels"), ("wireloss", "dB Loss"),
    };

    /// <summary>
    /// The dB loss report of the chosen circuits (every circuit when none), as the dB loss rules read
    /// it back: one worksheet per circuit of 017's dB loss sources, its rows the repository's
    /// aggregated devices, its figures the circuit's calculation data, carrying its fingerprint.
    /// </summary>
    internal static List<ReportWorksheet> GeneratePanelDbLossReportWorksheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        return DbLossWorksheets(db, PointToPointReportBuilder.CircuitIds(circuits), path, saveToFile);
    }

    internal static List<ReportWorksheet> DbLossWorksheets(WorkingDbModel db, List<Guid> circuitIds, string path, bool saveToFile)
    {
        var (repository, fingerprints, query, settings) = DbLossQuery(db);
        var payload = new CircuitSheetRenderPayload();
        var worksheets = new List<ReportWorksheet>();
        foreach (CircuitReportData circuit in repository.GetDecibelLossSources(db, circuitIds).SelectMany(s => s.Circuits))
        {
            List<Guid> ids = query.IncludeChildCircuits ? repository.GetAllCircuitIdsRecursive(db, circuit.CircuitId) : new List<Guid> { circuit.CircuitId };
            List<DecibelLossDevice> devices = repository.GetAggregatedDeviceData(db, ids, query);
            CircuitCalculationData figures = repository.GetCircuitCalculationData(db, circuit.CircuitId);
            payload.Items.Add(CircuitSheet("dB Loss", circuit, settings, query.ReportColumns, devices, (d, c) => d.GetColumnValue(c),
                Pair("Start Voltage", figures.StartVoltage, "End Voltage", figures.MinVoltage),
                Pair("Voltage Drop", figures.TotalVoltageDrop, "dB Loss", DbLoss(figures)),
                Pair("Length", figures.TotalLength, "Current", figures.TotalCircuitCurrent)));
            worksheets.Add(CircuitWorksheet(ReportType.DecibelLoss, circuit, ids, fingerprints.CalculateDecibelLossFingerprint(devices, figures, query), query));
        }
        if (worksheets.Count > 0)
            ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.CircuitSheet, payload,
                saveToFile ? path : null, ReportWriterDispatch.MultiSheetSaveOptions, worksheets, CancellationToken.None);
        return worksheets;
    }

    /// <summary>
    /// The dB loss summary of every circuit of 017's dB loss sources (the chosen circuits are not
    /// used: the summary rule reads it over them all): a row per circuit with its figures, carrying
    /// the summary fingerprint of the circuits' dB loss fingerprints.
    /// </summary>
    internal static List<ReportWorksheet> GeneratePanelDbLossSummaryWorksheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        return DbLossSummaryWorksheets(db, path, saveToFile);
    }

    internal static List<ReportWorksheet> DbLossSummaryWorksheets(WorkingDbModel db, string path, bool saveToFile)
    {
        var (repository, fingerprints, query, settings) = DbLossQuery(db);
        var rows = new List<Dictionary<string, string>>();
        var circuitFingerprints = new List<int>();
        var circuitIds = new List<Guid>();
        foreach (CircuitReportData circuit in repository.GetDecibelLossSources(db, null).SelectMany(s => s.Circuits))
        {
            List<DecibelLossDevice> devices = repository.GetAggregatedDeviceData(db, new List<Guid> { circuit.CircuitId }, query);
            CircuitCalculationData figures = repository.GetCircuitCalculationData(db, circuit.CircuitId);
            circuitFingerprints.Add(fingerprints.CalculateDecibelLossFingerprint(devices, figures, query));
            circuitIds.Add(circuit.CircuitId);
            rows.Add(new Dictionary<string, string>
            {
                ["Circuit"] = circuit.SourceName,
                ["Start Voltage"] = Text(figures.StartVoltage),
                ["End Voltage"] = Text(figures.MinVoltage),
                ["dB Loss"] = Text(DbLoss(figures)),
                ["Devices"] = devices.Count.ToString(CultureInfo.CurrentCulture),
            });
        }
        return CircuitReportHelpers.SummaryWorksheets("dB Loss Summary", rows, settings, ReportType.DecibelLossSummary, circuitIds,
            fingerprints.CalculateDecibelLossSummaryFingerprint(circuitFingerprints), query, path, saveToFile);
    }

    /// <summary>The dB loss export: <see cref="GeneratePanelDbLossReportWorksheets"/>.</summary>
    internal static List<ReportWorksheet> GenerateWFDbLossReport(string path, bool saveToFile, List<CircuitSelectionClass> circuits) =>
        GeneratePanelDbLossReportWorksheets(path, saveToFile, circuits);

    /// <summary>
    /// The repository, the fingerprint service, the query options of the project's dB loss settings
    /// and the settings, with the working database's circuits loaded (017's dB loss sources read the
    /// loaded ones, as the rules load them).
    /// </summary>
    private static (IDecibelLossReportRepository, IDrawingFingerprintService, DecibelLossQueryOptions, ReportSettings) DbLossQuery(WorkingDbModel db)
    {
        db.Circuits.Load();
        ReportSettings settings = SettingsHelper.CurrentProjectSettings.DbLossReportSettings ?? new ReportSettings();
        List<ReportColumn> columns = ReportBuilderService.ReportColumns(settings);
        if (columns.Count == 0)
            columns = DefaultDbLossColumns.Select(c => new ReportColumn { QueryColumnName = c.Query, ColumnName = c.Name, ColumnWidth = 16 }).ToList();
        return (ServiceLocator.GetRequiredService<IDecibelLossReportRepository>(), ServiceLocator.GetRequiredService<IDrawingFingerprintService>(),
            new DecibelLossQueryOptions { IncludeChildCircuits = settings.IncludeChildCircuits, ReportColumns = columns }, settings);
    }

    /// <summary>A circuit's sheet ("title" and the circuit's display name): the summary pairs over a row per device with the columns' values.</summary>
    internal static CircuitSheetItem CircuitSheet<T>(string title, CircuitReportData circuit, ReportSettings settings, List<ReportColumn> columns, List<T> devices, Func<T, string, object> value, params CircuitSummaryPair[] summary) => new CircuitSheetItem
    {
        Title = title + " " + circuit.SourceName,
        WorksheetName = circuit.SourceName,
        ProjectHeader = zalrora.Runtime.Project.CurrentProjectName,
        AllCaps = settings.AllCaps,
        SummaryRows = summary.ToList(),
        ColumnHeaders = columns.Select(c => c.ColumnName).ToList(),
        ColumnWidths = columns.Select(c => (double)c.ColumnWidth).ToList(),
        DeviceRows = devices.Select(d => new CircuitSheetRow { Cells = columns.Select(c => new SummaryGridCell { Text = Text(value(d, c.ColumnName)) }).ToList() }).ToList(),
    };

    /// <summary>A circuit's worksheet of the report type with its fingerprint and query options, where the report's rule reads them.</summary>
    internal static ReportWorksheet CircuitWorksheet(ReportType type, CircuitReportData circuit, List<Guid> circuitIds, int fingerprint, object options) => new ReportWorksheet
    {
        Type = type,
        GeneratedAt = DateTime.UtcNow,
        DrawingId = circuit.DrawingId ?? Guid.Empty,
        EntityHandle = circuit.EntityHandle,
        CircuitId = circuit.CircuitId,
        CircuitIds = circuitIds,
        CircuitName = circuit.CircuitName,
        PanelName = circuit.PanelName,
        NodeName = circuit.NodeName,
        WorksheetHashCode = fingerprint,
        Options = options,
    };

    /// <summary>The circuit's loss from its start to its lowest voltage: |20·log10(end / start)|, 0 when either is not positive.</summary>
    private static double DbLoss(CircuitCalculationData figures) =>
        figures.StartVoltage > 0 && figures.MinVoltage > 0 ? Math.Abs(20 * Math.Log10(figures.MinVoltage / figures.StartVoltage)) : 0;

    internal static CircuitSummaryPair Pair(string left, double leftValue, string right, double rightValue) => new CircuitSummaryPair
    {
        Left = new CircuitSummaryEntry { Label = left, Value = Text(leftValue) },
        Right = new CircuitSummaryEntry { Label = right, Value = Text(rightValue) },
    };

    private static string Text(object value) => value switch
    {
        double d => d.ToString("0.##", CultureInfo.CurrentCulture),
        decimal m => m.ToString("0.##", CultureInfo.CurrentCulture),
        DBNull or null => string.Empty,
        _ => Convert.ToString(value, CultureInfo.CurrentCulture),
    };
}
