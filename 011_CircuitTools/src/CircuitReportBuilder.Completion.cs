/*
 * Builds a single-sheet project completion workbook and has the report writer save it. Drawings,
 * live devices, circuit device links and per-drawing segment counts are loaded into memory first.
 * Then one row is added per drawing, ordered by path, followed by a bold total row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using AlriMex.Infrastructure.Database;
using AlriMex.ReportContract.Protocol;
using BelveTix.DependencyInjection;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.GenericSheet;
using BelveTix.Reports.OutOfProcess;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The project completion report: per drawing of the project, how many of its devices are placed
/// on a circuit yet.
/// </summary>
internal sealed partial class CircuitReportBuilder
{
    /// <summary>The completion sheet of the project, saved by the report writer to <paramref name="path"/>.</summary>
    internal static void ExportProjectCompletionReport(string path)
    {
        // Uses the default working database; the context is disposed once the report has been
        // saved.
        using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        ExportProjectCompletionReport(db, path);
    }

    internal static void ExportProjectCompletionReport(WorkingDbModel db, string path)
    {
        GenericSheetItem item = ProjectCompletionSheet(db);
        // One sheet, saved to path with the writer's multi-sheet options and marked as covering
        // the whole project.
        ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.GenericSheet,
            new GenericSheetRenderPayload { Items = { item } }, path, ReportWriterDispatch.MultiSheetSaveOptions,
            new List<ReportWorksheet> { new ReportWorksheet { GeneratedAt = DateTime.UtcNow, IsAll = true } }, CancellationToken.None);
    }

    /// <summary>
    /// One row per drawing that is not removed: its devices (erased and missing ones left out), the
    /// devices on a circuit, its wire path segments, and the circuited share of the devices; a
    /// total row closes the table.
    /// </summary>
    internal static GenericSheetItem ProjectCompletionSheet(WorkingDbModel db)
    {
        // IsRemoved null counts as not removed.
        var drawings = db.Drawings.AsNoTracking().Where(d => d.IsRemoved != true).ToList();
        var devices = db.EntitiesTables.AsNoTracking().Where(e => e.IsErased != true && e.IsMissing != true)
            .Select(e => new { e.DrawingId, e.EntityHandle }).ToList();
        // Every CircuitDevices row counts, with no filter. Handles are upper-cased so that a
        // device matches its circuit entry regardless of case.
        var circuited = db.CircuitDevices.AsNoTracking().Select(c => new { c.DrawingId, c.EntityHandle }).ToList()
            .Select(c => (c.DrawingId, Handle: (c.EntityHandle ?? string.Empty).ToUpperInvariant())).ToHashSet();
        // Segment counts are grouped per drawing in the query, so drawings without live segments
        // are absent and count as 0 below.
        var segments = db.SegmentTables.AsNoTracking().Where(s => s.IsErased != true && s.IsMissing != true)
            .GroupBy(s => s.DrawingId).Select(g => new { DrawingId = g.Key, Count = g.Count() }).ToDictionary(x => x.DrawingId, x => x.Count);

        var item = new GenericSheetItem { WorksheetName = "Project Completion", FreezeRows = 1 };
        string[] headers = { "Drawing", "Devices", "Devices on a circuit", "Segments", "Completion" };
        for (int column = 0; column < headers.Length; column++)
            item.Cell(1, column + 1, headers[column]).WithBold();
        int row = 2, totalDevices = 0, totalCircuited = 0, totalSegments = 0;
        foreach (Drawing drawing in drawings.OrderBy(d => d.Path, StringComparer.OrdinalIgnoreCase))
        {
            // The device list is scanned once per drawing.
            var own = devices.Where(d => d.DrawingId == drawing.DrawingId).ToList();
            int onCircuit = own.Count(d => circuited.Contains((d.DrawingId, (d.EntityHandle ?? string.Empty).ToUpperInvariant())));
            int segmentCount = segments.TryGetValue(drawing.DrawingId, out int count) ? count : 0;
            // The row is named by the file name without its extension; a null path gives an empty
            // name.
            AddCompletionRow(item, row++, System.IO.Path.GetFileNameWithoutExtension(drawing.Path ?? string.Empty), own.Count, onCircuit, segmentCount);
            totalDevices += own.Count;
            totalCircuited += onCircuit;
            totalSegments += segmentCount;
        }
        // After the loop, row already points at the first free row, so the total lands directly
        // below the last drawing.
        AddCompletionRow(item, row, "Total", totalDevices, totalCircuited, totalSegments);
        for (int column = 1; column <= headers.Length; column++)
            item.Cells.Where(c => c.Row == row && c.Column == column).ToList().ForEach(c => c.Bold = true);
        item.AdjustColumnsToContents = true;
        return item;
    }

    private static void AddCompletionRow(GenericSheetItem item, int row, string name, int devices, int onCircuit, int segments)
    {
        item.Cell(row, 1, name);
        item.NumericCell(row, 2, devices);
        item.NumericCell(row, 3, onCircuit);
        item.NumericCell(row, 4, segments);
        // A drawing with no devices shows "-". For example, 7 of 8 devices gives "87.5%".
        item.Cell(row, 5, devices == 0 ? "-" : (100.0 * onCircuit / devices).ToString("0.0", CultureInfo.InvariantCulture) + "%");
    }
}
