using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Graphing;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zaldaNia.Layout.Graph;
using zalrora.Helpers.CircuitLines;

/// <summary>The working-database side of drawing, erasing and rerouting wire paths.</summary>
internal static partial class SelectionHelpers
{
    /// <summary>Registers each picked wire with the layout by its two devices, so the reroute can find it.</summary>
    internal static void PrepareReroute(Dictionary<EdgeKey, Edge> edges, GraphDataProviderHelper helper)
    {
        foreach (Edge edge in edges.Values)
        {
            if (!helper.FindEdgesBetween(edge.Source, edge.Target).Contains(edge))
                helper.IndexEdge(edge);
        }
    }

    /// <summary>Each wire's label (its override, else its label) handed to the layout, keyed by edge; hidden labels are left out.</summary>
    internal static void SetupSegmentLabelsDataProvider(Dictionary<EdgeKey, Edge> edges, GraphDataProviderHelper helper)
    {
        var map = helper.GetEdgeDataPrimary();
        foreach (var entry in edges.Where(e => e.Key.ShowLabel && !string.IsNullOrEmpty(e.Key.Label)))
            map[entry.Value] = entry.Key.Label;
    }

    /// <summary>
    /// The drawn wires of a circuit in the current drawing: its path segments that are not virtual,
    /// by handle with their live entity, with their segment ids and how many there are.
    /// </summary>
    internal static (Dictionary<string, ObjectId> Entities, HashSet<Guid> SegmentIds, int Count) GetCircuitEntitiesToErase(Guid circuitId, HashSet<Guid> modelIds)
    {
        List<SegmentTable> segments;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
            segments = DrawnSegments(workingDb, new[] { circuitId });
        var entities = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        foreach (SegmentTable segment in segments)
        {
            ObjectId id = ProjectScopes.ResolveHandle(segment.EntityHandle);
            if (!id.IsNull)
                entities[segment.EntityHandle] = id;
        }
        return (entities, segments.Select(s => s.SegmentId).ToHashSet(), segments.Count);
    }

    /// <summary>
    /// After a circuit's wires were erased from the drawing: its path rows on those segments go,
    /// and the segments are marked erased.
    /// </summary>
    internal static void RemoveCircuitDrawingMarkers(WorkingDbModel workingDb, Guid circuitId, HashSet<Guid> segmentIds)
    {
        if (segmentIds == null || segmentIds.Count == 0)
            return;
        workingDb.PreviousSegmentsTables.RemoveRange(workingDb.PreviousSegmentsTables
            .Where(p => p.CircuitId == circuitId && p.IsVirtual != true && segmentIds.Contains(p.SegmentId)).ToList());
        foreach (SegmentTable segment in workingDb.SegmentTables.Where(s => segmentIds.Contains(s.SegmentId)).ToList())
            segment.IsErased = true;
        workingDb.SaveChanges();
    }

    /// <summary>The drawn (not virtual) path rows of the circuits on live segments of the current drawing.</summary>
    internal static List<PreviousSegmentsTable> MarkCircuitById(WorkingDbModel workingDb, Guid[] circuitIds)
    {
        HashSet<Guid> segmentIds = DrawnSegments(workingDb, circuitIds).Select(s => s.SegmentId).ToHashSet();
        return workingDb.PreviousSegmentsTables
            .Where(p => p.CircuitId != null && circuitIds.Contains(p.CircuitId.Value) && p.IsVirtual != true).ToList()
            .Where(p => segmentIds.Contains(p.SegmentId)).ToList();
    }

    /// <summary>Erases the circuits' drawn wires from the active drawing and removes their path rows.</summary>
    internal static void DeleteVisibleCircuitOverlaysViaDrawingsStatusDb(WorkingDbModel workingDb, Guid[] circuitIds)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        foreach (Guid circuitId in circuitIds)
        {
            var (entities, segmentIds, _) = GetCircuitEntitiesToErase(circuitId, null);
            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in entities.Values)
                    transaction.GetObject(id, OpenMode.ForWrite, true, true).Erase(true);
                transaction.Commit();
            }
            RemoveCircuitDrawingMarkers(workingDb, circuitId, segmentIds);
        }
    }

    /// <summary>
    /// The virtual segments of a drawing that carry one of the circuits: by handle with their live
    /// entity, the rows themselves, and how many there are.
    /// </summary>
    internal static (Dictionary<string, ObjectId> Entities, List<SegmentTable> Segments, int Count) LoadExistingVirtualSegments(Guid drawingId, HashSet<Guid> circuitIds)
    {
        List<SegmentTable> segments;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            List<Guid> carried = workingDb.PreviousSegmentsTables.AsNoTracking()
                .Where(p => p.CircuitId != null && circuitIds.Contains(p.CircuitId.Value)).Select(p => p.SegmentId).Distinct().ToList();
            segments = workingDb.SegmentTables.AsNoTracking()
                .Where(s => s.DrawingId == drawingId && s.IsVirtual == true && s.IsErased != true && carried.Contains(s.SegmentId)).ToList();
        }
        var entities = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        foreach (SegmentTable segment in segments)
        {
            ObjectId id = ProjectScopes.ResolveHandle(segment.EntityHandle);
            if (!id.IsNull)
                entities[segment.EntityHandle] = id;
        }
        return (entities, segments, segments.Count);
    }

    /// <summary>Marks the drawing's virtual segments erased and removes the circuit path rows on them.</summary>
    internal static void ClearVirtualSegments(this WorkingDbModel workingDb, Guid drawingId, List<SegmentTable> segments)
    {
        List<Guid> ids = segments.Where(s => s.DrawingId == drawingId).Select(s => s.SegmentId).ToList();
        if (ids.Count == 0)
            return;
        workingDb.PreviousSegmentsTables.RemoveRange(workingDb.PreviousSegmentsTables.Where(p => ids.Contains(p.SegmentId)).ToList());
        foreach (SegmentTable segment in workingDb.SegmentTables.Where(s => ids.Contains(s.SegmentId)).ToList())
            segment.IsErased = true;
        workingDb.SaveChanges();
    }

    /// <summary>The segments on the paths of the circuits (of all circuits when none are named).</summary>
    internal static List<Guid> LoadCircuitSegmentIds(WorkingDbModel workingDb, IEnumerable<Guid> circuitIds)
    {
        List<Guid> ids = circuitIds?.ToList();
        return workingDb.PreviousSegmentsTables.AsNoTracking()
            .Where(p => p.CircuitId != null && (ids == null || ids.Contains(p.CircuitId.Value)))
            .Select(p => p.SegmentId).Distinct().ToList();
    }

    /// <summary>The device pairs that live, drawn segments of the drawing among segmentIds already wire.</summary>
    internal static HashSet<Leg> LoadConnectedExistingSegments(WorkingDbModel workingDb, Guid drawingId, List<Guid> segmentIds)
        => workingDb.SegmentTables.AsNoTracking()
            .Where(s => s.DrawingId == drawingId && s.IsErased != true && s.IsVirtual != true && segmentIds.Contains(s.SegmentId)).ToList()
            .Where(s => !string.IsNullOrEmpty(s.EntityHandle1) && !string.IsNullOrEmpty(s.EntityHandle2))
            .Select(s => new Leg(s.EntityHandle1, s.EntityHandle2)).ToHashSet();

    private static List<SegmentTable> DrawnSegments(WorkingDbModel workingDb, Guid[] circuitIds)
    {
        Guid drawingId = LayoutCache.CurrentId;
        List<Guid> carried = workingDb.PreviousSegmentsTables.AsNoTracking()
            .Where(p => p.CircuitId != null && circuitIds.Contains(p.CircuitId.Value) && p.IsVirtual != true).Select(p => p.SegmentId).Distinct().ToList();
        return workingDb.SegmentTables.AsNoTracking()
            .Where(s => s.DrawingId == drawingId && s.IsErased != true && carried.Contains(s.SegmentId)).ToList();
    }
}
