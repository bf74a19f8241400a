using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlriMex.Infrastructure.Database;
using BelveTix.Reports.Models;
using System.Threading;
using AlriMex.ReportContract.Protocol;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Models.Grid;
using BelveTix.Reports.OutOfProcess;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Holds no state and is sealed, so it cannot be subclassed.
/// </summary>
internal sealed class ReportHelpers
{
    internal static readonly string[] CableLegendColumns = { "Label", "Model", "Part Number", "Manufacturer", "Conductors", "AWG", "Nominal OD", "Description", "Circuits" };

    /// <summary>
    /// The cable legend of the drawing <paramref name="drawingId"/>: one row per cable of the
    /// circuits that hold devices of the drawing (only the devices of <paramref name="handles"/>
    /// when given), with how many of those circuits use it, rendered by the report writer as a column
    /// grid; with <paramref name="saveToFile"/> it is saved as a workbook at <paramref name="path"/>.
    /// No cable gives no worksheet.
    /// </summary>
    internal static List<ReportWorksheet> ExportLegendToExcel(string path, List<string> handles, Guid drawingId, bool saveToFile)
    {
        using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        return ExportLegendToExcel(db, path, handles, drawingId, saveToFile);
    }

    internal static List<ReportWorksheet> ExportLegendToExcel(WorkingDbModel db, string path, List<string> handles, Guid drawingId, bool saveToFile)
    {
        List<string[]> rows = CableLegendRows(db, handles, drawingId);
        if (rows.Count == 0)
            return new List<ReportWorksheet>();
        var payload = new ColumnGridRenderPayload
        {
            WorksheetName = "Cable Legend",
            Title = "Cable Legend",
            ProjectHeader = zalrora.Runtime.Project.CurrentProjectName,
            Columns = CableLegendColumns.Select(c => new ColumnGridColumn { ColumnName = c, ColumnWidth = 16 }).ToList(),
            Rows = rows.Select(r => CableLegendColumns.Select((c, i) => (c, r[i])).ToDictionary(p => p.c, p => p.Item2)).ToList(),
        };
        var worksheets = new List<ReportWorksheet> { new ReportWorksheet { Type = ReportType.CableLegend, DrawingId = drawingId, GeneratedAt = DateTime.UtcNow, IsAll = handles == null || handles.Count == 0 } };
        ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.ColumnGrid, payload,
            saveToFile ? path : null, new WorkbookSaveOptions(), worksheets, CancellationToken.None);
        return worksheets;
    }

    internal static List<string[]> CableLegendRows(WorkingDbModel db, List<string> handles, Guid drawingId)
    {
        List<Guid> circuitIds = db.CircuitDevices.AsNoTracking().Where(c => c.DrawingId == drawingId).ToList()
            .Where(c => handles == null || handles.Count == 0 || handles.Contains(c.EntityHandle))
            .Select(c => c.CircuitId).Distinct().ToList();
        Dictionary<Guid, int> circuitsPerCable = db.Circuits.AsNoTracking().Where(c => circuitIds.Contains(c.CircuitId) && c.CableId != null).ToList()
            .GroupBy(c => c.CableId.Value).ToDictionary(g => g.Key, g => g.Count());
        List<Guid> cableIds = circuitsPerCable.Keys.ToList();
        return db.Cables.AsNoTracking().Where(c => cableIds.Contains(c.CableId)).ToList()
            .OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Model, StringComparer.OrdinalIgnoreCase)
            .Select(c => new[]
            {
                c.Label ?? string.Empty, c.Model ?? string.Empty, c.PartNumber ?? string.Empty, c.Manufacturer ?? string.Empty,
                c.Conductors?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, c.AWG.ToString(CultureInfo.InvariantCulture),
                c.NominalOD?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, c.Description ?? string.Empty,
                circuitsPerCable[c.CableId].ToString(CultureInfo.InvariantCulture),
            })
            .ToList();
    }


    /// <summary>The in-drawing cable legend: <see cref="ExportLegendToExcel"/>.</summary>
    internal static List<ReportWorksheet> CableLegendReport(string path, List<string> handles, Guid drawingId, bool saveToFile)
        => ExportLegendToExcel(path, handles, drawingId, saveToFile);
}
