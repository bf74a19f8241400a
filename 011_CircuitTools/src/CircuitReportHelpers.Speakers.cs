using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using AlriMex.ReportContract.Protocol;
using BelveTix.Data.Interfaces;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Circuit.Models.SpeakerSchedule;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.Grid;
using BelveTix.Reports.OutOfProcess;
using jalnenex.workingdb;
using zalrora.Settings;
using zalrora.UI;
using ReportColumn = BelveTix.Reports.Models.ReportColumn;

/// <summary>
/// The speaker schedule: the speakers of the chosen circuits in wiring order with the columns of
/// the project's dB loss report settings, and its summary (the speaker count of each circuit),
/// each one column grid rendered by the report writer.
/// </summary>
internal sealed partial class CircuitReportHelpers
{
    /// <summary>The columns used when the settings name none (query name, heading).</summary>
    private static readonly (string Query, string Name)[] DefaultColumns = { ("PartNo", "Part No"), ("Description", "Description"), ("Watts", "Watts"), ("Decibels", "Decibels") };

    /// <summary>One worksheet: a row per speaker of the chosen circuits (every circuit when none), under its circuit's name. No speaker gives no worksheet.</summary>
    internal static List<ReportWorksheet> CreateWorkSheets(string path, bool saveToFile, List<CircuitSelectionClass> circuits)
    {
        ReportSettings settings = SettingsHelper.CurrentProjectSettings.DbLossReportSettings ?? new ReportSettings();
        List<ReportColumn> columns = ReportBuilderService.ReportColumns(settings);
        if (columns.Count == 0)
            columns = DefaultColumns.Select(c => new ReportColumn { QueryColumnName = c.Query, ColumnName = c.Name, ColumnWidth = 20 }).ToList();
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        var rows = new List<Dictionary<string, string>>();
        foreach (var (circuit, devices) in Speakers(db, PointToPointReportBuilder.CircuitIds(circuits), settings.IncludeChildCircuits, columns))
            foreach (SpeakerScheduleDevice device in devices)
            {
                var row = new Dictionary<string, string> { ["Circuit"] = circuit.CircuitName };
                foreach (ReportColumn column in columns)
                    row[column.ColumnName] = Convert.ToString(device.GetColumnValue(column.ColumnName), CultureInfo.CurrentCulture) ?? string.Empty;
                rows.Add(row);
            }
        var grid = new List<ColumnGridColumn> { new ColumnGridColumn { ColumnName = "Circuit", ColumnWidth = 20 } };
        grid.AddRange(columns.Select(c => new ColumnGridColumn { ColumnName = c.ColumnName, ColumnWidth = c.ColumnWidth }));
        return Render("Speaker Schedule", grid, rows, settings, path, saveToFile);
    }

    /// <summary>One worksheet: the speaker count of every circuit that has speakers.</summary>
    internal static List<ReportWorksheet> CreateSummaryWorkSheets(string path, bool saveToFile)
    {
        ReportSettings settings = SettingsHelper.CurrentProjectSettings.DbLossReportSettings ?? new ReportSettings();
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        List<Dictionary<string, string>> rows = Speakers(db, new List<Guid>(), settings.IncludeChildCircuits, ReportBuilderService.ReportColumns(settings))
            .Select(s => new Dictionary<string, string> { ["Circuit"] = s.Circuit.CircuitName, ["Speakers"] = s.Devices.Count.ToString(CultureInfo.CurrentCulture) })
            .ToList();
        var grid = new List<ColumnGridColumn> { new ColumnGridColumn { ColumnName = "Circuit", ColumnWidth = 30 }, new ColumnGridColumn { ColumnName = "Speakers", ColumnWidth = 12 } };
        return Render("Speaker Schedule Summary", grid, rows, settings, path, saveToFile);
    }

    /// <summary>The speakers of each circuit (every circuit when no ids are given) that has any, circuits in report order.</summary>
    internal static List<(Circuit Circuit, List<SpeakerScheduleDevice> Devices)> Speakers(WorkingDbModel db, List<Guid> circuitIds, bool includeChildCircuits, List<ReportColumn> columns)
    {
        var repository = ServiceLocator.GetRequiredService<IDecibelLossReportRepository>();
        var query = new SpeakerScheduleQueryOptions { IncludeChildCircuits = includeChildCircuits, ReportColumns = columns };
        return db.Circuits.AsEnumerable()
            .Where(c => circuitIds.Count == 0 || circuitIds.Contains(c.CircuitId))
            .OrderBy(c => c.ReportOrder).ThenBy(c => c.CircuitName)
            .Select(c => (c, repository.GetHierarchicalSpeakerScheduleDevices(db, c.CircuitId, query)))
            .Where(s => s.Item2.Count > 0)
            .ToList();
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
