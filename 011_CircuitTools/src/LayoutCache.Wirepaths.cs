using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.Dialogs;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zalrora.Runtime;

internal sealed partial class LayoutCache
{
    /// <summary>The circuits with devices in the open project's drawings.</summary>
    internal static List<jalnenex.workingdb.Circuit> GetCircuits(JalnenexProgressDialog progress)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        List<Guid> drawingIds = GetDrawingIds();
        List<Guid> circuitIds = workingDb.CircuitDevices.AsNoTracking().Where(cd => drawingIds.Contains(cd.DrawingId)).Select(cd => cd.CircuitId).Distinct().ToList();
        return workingDb.Circuits.AsNoTracking().Where(c => circuitIds.Contains(c.CircuitId)).ToList();
    }

    /// <summary>The working circuits are kept in the project file: the project is saved when there are any.</summary>
    internal static void SaveCircuitsToJalnenexProjectDb(List<jalnenex.workingdb.Circuit> circuits, JalnenexProgressDialog progress)
    {
        if (circuits != null && circuits.Count > 0)
            CircuitTools.Project.ProjectHelper.SaveProject();
    }

    /// <summary>The current drawing's entity rows are checked against the drawing: a row whose entity is gone is marked erased, one whose entity is back live again.</summary>
    internal static void FixEntityTables()
    {
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            return;
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        Guid drawingId = CurrentId;
        foreach (EntitiesTable row in workingDb.EntitiesTables.Where(e => e.DrawingId == drawingId).ToList())
        {
            bool live = !ProjectScopes.ResolveHandle(row.EntityHandle).IsNull;
            if ((row.IsErased == true) == live)
                row.IsErased = !live;
        }
        workingDb.SaveChanges();
    }

    /// <summary>The circuit paths of the current drawing made again from its segments (<see cref="CircuitPathsFromSegments"/>); regenerate redraws the drawing after.</summary>
    internal static void SetElementPathsOnAllCircuits(bool regenerate, JalnenexProgressDialog progress, bool unusedFlag1, bool unusedFlag2)
    {
        UpdateAllCircuitPathsFromEntityLines();
        if (regenerate)
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.Regen();
    }

    /// <summary>The current drawing's validation rows checked against the drawing: <see cref="ValidateEntities"/>.</summary>
    internal static void ValidateProjectAsync(JalnenexProgressDialog progress) => ValidateEntities(LoadValidationTables(progress), progress, false);

    /// <summary>The validation rows of the current drawing: <see cref="LoadValidationTables"/>.</summary>
    internal static List<EntityValidationTable> GetEntityValidationTables(JalnenexProgressDialog progress) => LoadValidationTables(progress);

    /// <summary>
    /// Routes and draws the wires of the drawing's circuits (of the circuits named, when any),
    /// then makes their paths again from the segments drawn.
    /// </summary>
    internal static void OptimizeRouteToMultipleCircuits(bool regenerate, IEnumerable<Guid> circuitIds, bool unusedFlag, JalnenexProgressDialog progress)
    {
        List<Guid> circuits = circuitIds?.ToList() ?? new List<Guid> { Guid.Empty };
        foreach (Guid circuitId in circuits)
        {
            if (progress != null && progress.HasUserCancelled)
                break;
            SyncCache.RouteEntities(ProjectScopes.GetCircuitEntities(circuitId, false), circuitId);
        }
        SetElementPathsOnAllCircuits(regenerate, progress, false, false);
    }

    /// <summary>The drawn paths (not virtual rows) of a circuit on the current drawing's segments go.</summary>
    internal static void DeleteRoutes(Guid circuitId)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        Guid drawingId = CurrentId;
        List<Guid> segmentIds = workingDb.SegmentTables.Where(s => s.DrawingId == drawingId).Select(s => s.SegmentId).ToList();
        workingDb.PreviousSegmentsTables.RemoveRange(workingDb.PreviousSegmentsTables
            .Where(p => p.CircuitId == circuitId && p.IsVirtual != true && segmentIds.Contains(p.SegmentId)).ToList());
        workingDb.SaveChanges();
    }

    /// <summary>The circuits with devices in the current drawing.</summary>
    internal static List<Guid> GetCircuitIds()
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        Guid drawingId = CurrentId;
        return workingDb.CircuitDevices.AsNoTracking().Where(cd => cd.DrawingId == drawingId && !cd.IsDeleted).Select(cd => cd.CircuitId).Distinct().ToList();
    }

    /// <summary>The wire label text becomes the label of the segments drawn as these entities, which are then redrawn.</summary>
    internal static void ApplyWireLabel(List<ObjectId> entityIds, string label, Document document)
    {
        List<string> handles = entityIds.Where(id => !id.IsNull).Select(id => id.Handle.ToString()).ToList();
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            Guid drawingId = CurrentId;
            foreach (SegmentTable segment in workingDb.SegmentTables.Where(s => s.DrawingId == drawingId && handles.Contains(s.EntityHandle)).ToList())
                segment.Label = label;
            workingDb.SaveChanges();
        }
        RegenerateEntities(null, null, entityIds, false, false);
    }

    /// <summary>After circuit pairs changed, the labels of the drawing are refreshed: <see cref="RefreshLabelsTask(bool, Dictionary{string, ObjectId}, bool, JalnenexProgressDialog, ISet{Guid})"/>.</summary>
    internal static void RefreshMapFeaturesAndLabelsInTheDocumentBasedOnCircuitPairs(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> segmentIds)
        => RefreshLabelsTask(regenerate, handleMap, cacheRolled, progress, segmentIds);

    /// <summary>
    /// Redraws the segments that the current circuit's virtual path rows (the circuit pairs just
    /// saved) name in the current drawing, then refreshes the labels.
    /// </summary>
    internal static void DrawVirtualCablesFromLastSavedPreviousSegments(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> segmentIds)
    {
        List<string> handles;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            Guid circuitId = StaticRuntimeVars.CurrentCircuitId, drawingId = CurrentId;
            List<Guid> paired = workingDb.PreviousSegmentsTables.AsNoTracking().Where(p => p.CircuitId == circuitId && p.IsVirtual == true).Select(p => p.SegmentId).ToList();
            handles = workingDb.SegmentTables.AsNoTracking().Where(s => s.DrawingId == drawingId && paired.Contains(s.SegmentId)).Select(s => s.EntityHandle).ToList();
        }
        RegenerateEntities(null, handles, null, regenerate, false);
        RefreshLabelsTask(regenerate, handleMap, cacheRolled, progress, segmentIds);
    }
}
