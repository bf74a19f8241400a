using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.Dialogs;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The maintenance passes of the validate, purge and circuit-path commands: the purge of the
/// erased and missing device rows, the circuit paths made from the segments' end devices, and the
/// save steps, which hand on to the block and attribute passes.
/// </summary>
internal sealed partial class LayoutCache
{
    /// <summary>
    /// Applies the purge: every erased or missing device row of the project is deleted with its
    /// circuit memberships, except those of <paramref name="keep"/> (drawing id, entity handle)
    /// and those whose block the restore step brought back into the active drawing.
    /// Returns how many device rows were deleted.
    /// </summary>
    internal static int SaveGeneralMtoMapAndCadTables(IReadOnlyCollection<(Guid LayoutInstanceId, string TableName)> keep)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document != null)
            ValidateEntities(workingDb, LoadValidationTables(workingDb, document.Database, CurrentId));
        return PurgeEntities(workingDb, keep);
    }

    internal static int PurgeEntities(WorkingDbModel workingDb, IReadOnlyCollection<(Guid DrawingId, string EntityHandle)> keep)
    {
        var kept = (keep ?? Array.Empty<(Guid, string)>()).Select(k => (k.DrawingId, (k.EntityHandle ?? string.Empty).ToUpperInvariant())).ToHashSet();
        List<EntitiesTable> purged = workingDb.EntitiesTables.Where(e => e.IsErased == true || e.IsMissing == true).ToList()
            .Where(e => !kept.Contains((e.DrawingId, (e.EntityHandle ?? string.Empty).ToUpperInvariant()))).ToList();
        if (purged.Count == 0)
            return 0;
        var keys = purged.Select(e => (e.DrawingId, (e.EntityHandle ?? string.Empty).ToUpperInvariant())).ToHashSet();
        List<Guid> drawings = keys.Select(k => k.DrawingId).Distinct().ToList();
        workingDb.CircuitDevices.RemoveRange(workingDb.CircuitDevices.Where(c => drawings.Contains(c.DrawingId)).ToList()
            .Where(c => keys.Contains((c.DrawingId, (c.EntityHandle ?? string.Empty).ToUpperInvariant()))));
        workingDb.EntitiesTables.RemoveRange(purged);
        workingDb.SaveChanges();
        return purged.Count;
    }

    /// <summary>The working model's save of the drawing's objects: the block status pass (<see cref="InsertBlocks"/>).</summary>
    internal static void SaveWorkingdbModifiedCADObjects(bool markActive, JalnenexProgressDialog progress, bool regenerate, bool skipLock)
        => InsertBlocks(markActive, progress, regenerate, skipLock);

    /// <summary>The project data written into the drawing: the attribute pass (<see cref="UpdateBlockAttributes(bool, Dictionary{string, ObjectId}, bool, JalnenexProgressDialog, ISet{Guid})"/>).</summary>
    internal static void SystemDataToCurrentDatabaseWithTransaction(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> deviceIds)
        => UpdateBlockAttributes(regenerate, handleMap, cacheRolled, progress, deviceIds);

    /// <summary>The project model's save: the project file (<see cref="CircuitTools.Project.ProjectHelper.SaveProject"/>).</summary>
    internal static bool SaveProjectModel(JalnenexProgressDialog progress) => CircuitTools.Project.ProjectHelper.SaveProject();

    /// <summary>Validates the current drawing's entities of the given device ids (as text): <see cref="ValidateEntities"/> on their rows.</summary>
    internal static void ValidateWorkFlowEntityByLayoutInstanceId(IEnumerable<Guid> drawingIds, List<string> deviceIds, JalnenexProgressDialog progress, bool regenerate, bool skipLock)
    {
        var ids = new HashSet<string>(deviceIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        ValidateEntities(LoadValidationTables(progress).Where(t => t.DeviceId.HasValue && ids.Contains(t.DeviceId.Value.ToString())).ToList(), progress, regenerate);
    }

    /// <summary>The circuit paths of the current drawing made again from its segments: see <see cref="CircuitPathsFromSegments"/>.</summary>
    internal static int UpdateAllCircuitPathsFromEntityLines()
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        return CircuitPathsFromSegments(workingDb, CurrentId);
    }

    /// <summary>
    /// For each circuit of the drawing, the devices in their circuit order; a segment of the
    /// drawing whose two end entities are two consecutive devices carries the circuit to the later
    /// one. The drawn (non-virtual) path rows of the drawing's circuits are replaced by one row per
    /// such segment; rows drawn by hand (virtual) stay. Returns how many rows were written.
    /// </summary>
    internal static int CircuitPathsFromSegments(WorkingDbModel workingDb, Guid drawingId)
    {
        List<SegmentTable> segments = workingDb.SegmentTables.Where(s => s.DrawingId == drawingId && s.IsErased != true).ToList()
            .Where(s => !string.IsNullOrEmpty(s.EntityHandle1) && !string.IsNullOrEmpty(s.EntityHandle2)).ToList();
        List<CircuitDevice> devices = workingDb.CircuitDevices.Where(c => c.DrawingId == drawingId).ToList();
        List<Guid> circuits = devices.Select(c => c.CircuitId).Distinct().ToList();
        List<Guid> segmentIds = segments.Select(s => s.SegmentId).ToList();
        workingDb.PreviousSegmentsTables.RemoveRange(workingDb.PreviousSegmentsTables
            .Where(p => p.IsVirtual != true && p.CircuitId != null && circuits.Contains(p.CircuitId.Value) && segmentIds.Contains(p.SegmentId)).ToList());
        List<PreviousSegmentsTable> rows = PathRows(segments, devices);
        workingDb.PreviousSegmentsTables.AddRange(rows);
        workingDb.SaveChanges();
        return rows.Count;
    }

    /// <summary>The drawn path rows of the segments: one for each circuit on which a segment's two end entities are consecutive devices, carrying it to the later one.</summary>
    internal static List<PreviousSegmentsTable> PathRows(List<SegmentTable> segments, List<CircuitDevice> devices)
    {
        var rows = new List<PreviousSegmentsTable>();
        foreach (var circuit in devices.GroupBy(c => c.CircuitId))
        {
            List<CircuitDevice> ordered = circuit.OrderBy(c => c.MasterSequence).ThenBy(c => c.Sequence).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                string from = ordered[i - 1].EntityHandle, to = ordered[i].EntityHandle;
                foreach (SegmentTable segment in segments.Where(s => Links(s, from, to)))
                    rows.Add(new PreviousSegmentsTable { Id = Guid.NewGuid(), SegmentId = segment.SegmentId, CircuitId = circuit.Key, CircuitDeviceId = ordered[i].CircuitDeviceId, IsVirtual = false });
            }
        }
        return rows;
    }

    private static bool Links(SegmentTable segment, string a, string b) =>
        (string.Equals(segment.EntityHandle1, a, StringComparison.OrdinalIgnoreCase) && string.Equals(segment.EntityHandle2, b, StringComparison.OrdinalIgnoreCase))
        || (string.Equals(segment.EntityHandle1, b, StringComparison.OrdinalIgnoreCase) && string.Equals(segment.EntityHandle2, a, StringComparison.OrdinalIgnoreCase));
}
