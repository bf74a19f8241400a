/*
 * Builds the conduit fill schedule for one drawing. It reads the project cache, keeps the
 * drawing's live conduit segments and computes each segment's wire fill. From the fills it makes
 * one column per distinct cable and one row per segment, then hands the payload to the report
 * writer. A schedule with no rows returns early, before anything is rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using AlriMex.Infrastructure.Database;
using AlriMex.ReportContract.Protocol;
using BelveTix.DependencyInjection;
using BelveTix.Reports;
using BelveTix.Reports.Models;
using BelveTix.Reports.Models.ConduitFill;
using BelveTix.Reports.OutOfProcess;
using jalnenex.projectdb;
using jalnenex.workingdb;

/// <summary>
/// The conduit fill schedule: one row per conduit segment of a drawing with the cables that run
/// through it (the wire fill the segment labels show), rendered by the report writer.
/// </summary>
internal static class CableFillQueries
{
    /// <summary>
    /// The schedule of the drawing <paramref name="drawingId"/> (only the segments of
    /// <paramref name="handles"/> when given); with <paramref name="saveToFile"/> the report writer
    /// saves it to <paramref name="path"/>, else the worksheet comes back with its rendered sheet.
    /// No conduit segment gives no worksheet.
    /// </summary>
    internal static List<ReportWorksheet> GenerateConduitFillScheduleReport(string path, List<string> handles, Guid drawingId, bool saveToFile)
    {
        // The default working database is opened, and the project cache is taken from it.
        using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
        ProjectCache cache = ReportCacheHelper.GetOrCreateReportCache(db);
        ConduitFillRenderPayload payload = BuildPayload(cache, handles, drawingId);
        // With no matching segment the report writer is never called.
        if (payload.Rows.Count == 0)
            return new List<ReportWorksheet>();
        payload.ProjectHeader = zalrora.Runtime.Project.CurrentProjectName;
        var worksheets = new List<ReportWorksheet>
        {
            new ReportWorksheet { DrawingId = drawingId, GeneratedAt = DateTime.UtcNow, IsAll = handles == null || handles.Count == 0 }
        };
        // A null path tells the writer not to save. The worksheet list is passed in so the writer
        // can fill it.
        ReportWriterDispatch.Render(ServiceLocator.GetRequiredService<IReportWriterClient>(), ReportRenderKind.ConduitFill, payload,
            saveToFile ? path : null, new WorkbookSaveOptions(), worksheets, CancellationToken.None);
        return worksheets;
    }

    /// <summary>The schedule's rows and cable columns from the project cache.</summary>
    internal static ConduitFillRenderPayload BuildPayload(ProjectCache cache, List<string> handles, Guid drawingId)
    {
        var calculator = new WireFillCalculator(cache);
        // A segment is kept when it lies on the drawing, has a conduit, is not flagged erased or
        // missing (null counts as not), and is in handles when handles are given. Membership in
        // handles is checked case-sensitively, while rows are ordered by handle ignoring case.
        List<SegmentTable> segments = cache.Segments.GetAll()
            .Select(e => e.Entity)
            .Where(s => s.DrawingId == drawingId && s.ConduitId.HasValue && s.IsErased != true && s.IsMissing != true
                        && (handles == null || handles.Count == 0 || handles.Contains(s.EntityHandle)))
            .OrderBy(s => s.EntityHandle, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each segment's fill is computed once, and its cable quantity text is parsed alongside
        // it.
        var fills = segments.Select(s =>
        {
            WireFillResult fill = calculator.CalculateWireFill(s.SegmentId);
            return (Segment: s, Fill: fill, Cables: CableQuantities(fill.CableIdQty));
        }).ToList();
        // The union of cable ids across all segments, sorted by Guid, fixes the column order.
        // Every row's CableQuantities follows this same order.
        List<Guid> cableIds = fills.SelectMany(f => f.Cables.Keys).Distinct().OrderBy(id => id).ToList();
        var payload = new ConduitFillRenderPayload();
        foreach (Guid cableId in cableIds)
        {
            Cable cable = cache.Cables.Get(cableId)?.Entity;
            // A cable missing from the cache, or one with no nominal OD, gets diameter 0 and an
            // area of "0.0000". For example, an OD of 0.5 gives π·0.25/4 ≈ 0.19635, written as
            // "0.1963".
            double diameter = (double)(cable?.NominalOD ?? 0m);
            payload.Cables.Add(new ConduitFillCableColumn
            {
                Model = cable?.Model ?? string.Empty,
                Label = cable?.Label ?? string.Empty,
                NominalOutsideDiameter = cable?.NominalOD,
                CrossSectionArea = (Math.PI * diameter * diameter / 4.0).ToString("0.0000", CultureInfo.InvariantCulture),
            });
        }
        foreach (var (segment, fill, cables) in fills)
        {
            // Without a cached conduit, the row is labelled with the segment handle and the
            // conduit columns stay empty.
            ConduitTable conduit = cache.Conduits.Get(segment.ConduitId.Value)?.Entity;
            payload.Rows.Add(new ConduitFillRow
            {
                ConduitLabel = conduit?.Name ?? segment.EntityHandle,
                CableQuantities = cableIds.Select(id => cables.TryGetValue(id, out int qty) ? qty.ToString(CultureInfo.InvariantCulture) : string.Empty).ToList(),
                RequiredCableArea = fill.RequiredCableArea.ToString("0.0000", CultureInfo.InvariantCulture),
                ConductorQuantity = fill.ConductorCount.ToString("0", CultureInfo.InvariantCulture),
                ConduitSizeName = conduit?.Size ?? string.Empty,
                ConduitInnerDiameter = conduit?.InnerDiameterIn?.ToString("0.000", CultureInfo.InvariantCulture) ?? string.Empty,
                ConduitCrossSectionArea = conduit?.DynTotalArea?.ToString("0.0000", CultureInfo.InvariantCulture) ?? string.Empty,
                FillPercentage = fill.ConduitFillPercentage.ToString("0.00", CultureInfo.InvariantCulture) + "%",
            });
        }
        return payload;
    }

    /// <summary>The cable quantities of the wire fill's "qty_cableId_" pieces.</summary>
    private static Dictionary<Guid, int> CableQuantities(string cableIdQty)
    {
        var result = new Dictionary<Guid, int>();
        // The text is read as alternating quantity and cable id pieces, with empty pieces from
        // doubled or trailing underscores removed. For example, "3_A_2_A_", where A is a cable
        // Guid, gives A: 5. A trailing odd piece is ignored, and any pair that fails to parse is
        // skipped.
        string[] parts = (cableIdQty ?? string.Empty).Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int qty) && Guid.TryParse(parts[i + 1], out Guid id))
                result[id] = result.TryGetValue(id, out int had) ? had + qty : qty;
        }
        return result;
    }
}
