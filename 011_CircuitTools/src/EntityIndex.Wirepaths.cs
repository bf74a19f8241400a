using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

internal static partial class EntityIndex
{
    /// <summary>The picked wire segments of the current drawing by handle (pick-first set first); null when the pick is cancelled.</summary>
    internal static Dictionary<string, ObjectId> SelectSegmentEntities(Document document)
    {
        var result = ProjectScopes.CollectPolylines(false, out Dictionary<string, ObjectId> segments, "Select wire segments", true, false, false);
        return result == null || result.Status != PromptStatus.OK ? null : segments;
    }

    /// <summary>Asks for a label and sets it as the override of the segments named; an empty answer or a cancel changes nothing.</summary>
    internal static void OverrideSegmentLabelForEntitiesWithKeys(Document document, ICollection<string> keys)
    {
        if (keys == null || keys.Count == 0)
            return;
        PromptResult answer = document.Editor.GetString(new PromptStringOptions("\nSegment label: ") { AllowSpaces = true });
        if (answer.Status != PromptStatus.OK || string.IsNullOrEmpty(answer.StringResult))
            return;
        SetLabelOverride(document, keys, answer.StringResult);
    }

    /// <summary>The segments named go back to their own labels; nothing happens when none are named.</summary>
    internal static void ClearSegmentLabelOverridesForEntitiesWithKeys(Document document, ICollection<string> keys)
    {
        if (keys == null || keys.Count == 0)
            return;
        SetLabelOverride(document, keys, null);
    }

    /// <summary>
    /// The circuit pairs drawn by hand on the segments named (virtual path rows) become drawn paths
    /// of their circuits, and their labels are redrawn.
    /// </summary>
    internal static void ConvertCircuitPairsForEntitiesWithKeys(Document document, ICollection<string> keys)
    {
        if (keys == null || keys.Count == 0)
            return;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            Guid drawingId = LayoutCache.CurrentId;
            List<Guid> segmentIds = workingDb.SegmentTables.Where(s => s.DrawingId == drawingId && keys.Contains(s.EntityHandle)).Select(s => s.SegmentId).ToList();
            foreach (PreviousSegmentsTable pair in workingDb.PreviousSegmentsTables.Where(p => segmentIds.Contains(p.SegmentId) && p.IsVirtual == true).ToList())
                pair.IsVirtual = false;
            if (!workingDb.ChangeTracker.HasChanges())
                return;
            workingDb.SaveChanges();
        }
        LayoutCache.RegenerateEntities(null, keys, null, false, false);
    }

    /// <summary>The devices (device ids) of a circuit in the current drawing; null when it has none there.</summary>
    internal static HashSet<Guid> GetCircuitModelIds(Guid circuitId)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        return GetCircuitModelIds(workingDb, LayoutCache.CurrentId, circuitId);
    }

    internal static HashSet<Guid> GetCircuitModelIds(WorkingDbModel workingDb, Guid drawingId, Guid circuitId)
    {
        HashSet<Guid> ids = workingDb.CircuitDevices.AsNoTracking()
            .Where(cd => cd.CircuitId == circuitId && cd.DrawingId == drawingId && !cd.IsDeleted).Select(cd => cd.DeviceId).ToHashSet();
        return ids.Count == 0 ? null : ids;
    }

    /// <summary>
    /// The circuits of a drawing that may be redrawn now: those with devices there, less those
    /// with a locked segment on their path. Null when none is left.
    /// </summary>
    internal static HashSet<Guid> TryAcquireCircuitLocks(Guid drawingId)
    {
        lock (lock_obj)
        {
            using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
            HashSet<Guid> circuits = workingDb.CircuitDevices.AsNoTracking().Where(cd => cd.DrawingId == drawingId && !cd.IsDeleted).Select(cd => cd.CircuitId).ToHashSet();
            List<Guid> locked = workingDb.PreviousSegmentsTables.AsNoTracking()
                .Where(p => p.CircuitId != null && p.SegmentTable.IsLocked == true).Select(p => p.CircuitId.Value).ToList();
            circuits.ExceptWith(locked);
            return circuits.Count == 0 ? null : circuits;
        }
    }

    private static void SetLabelOverride(Document document, ICollection<string> keys, string label)
    {
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
            SetLabelOverride(workingDb, LayoutCache.CurrentId, keys, label);
        LayoutCache.RegenerateEntities(null, keys, null, false, false);
    }

    /// <summary>The label override (null clears it) of the drawing's segments named by handle.</summary>
    internal static void SetLabelOverride(WorkingDbModel workingDb, Guid drawingId, ICollection<string> keys, string label)
    {
        foreach (SegmentTable segment in workingDb.SegmentTables.Where(s => s.DrawingId == drawingId && keys.Contains(s.EntityHandle)).ToList())
            segment.LabelOverride = label;
        workingDb.SaveChanges();
    }
}
