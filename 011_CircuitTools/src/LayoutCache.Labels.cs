using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AlriMex.EntityCache.Core;
using AlriMex.Infrastructure.Database;
using jalnenex.Dialogs;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The label passes. Device and segment labels are computed from the entity cache when the host
/// draws an entity (the Dyn values), so a pass drops the cached labels that may be stale and opens
/// the active drawing's labelled entities again, which makes the host redraw them.
/// </summary>
internal sealed partial class LayoutCache
{
    private static ProjectCache CurrentProjectCache() =>
        SytaRa.DependencyInjection.ServiceLocator.GetService<ICacheProvider>() as ProjectCache;

    /// <summary>
    /// Device labels of the active drawing. cacheRolled tells that the caller has just dropped the
    /// cached labels; otherwise they are dropped here. fullRebuild also drops the cached circuit
    /// data the labels are made from.
    /// </summary>
    internal static void RefreshLabelsTask(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool fullRebuild)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        RefreshDeviceLabels(workingDb, regenerate, cacheRolled, fullRebuild);
    }

    /// <summary>
    /// The full refresh's labels and wire fill (ATREFRESH): the device-label pass, then the cached
    /// wire fill results are dropped (unless cacheRolled) and the segment-label pass redraws every
    /// wire of the active drawing with them.
    /// </summary>
    internal static void ReGenerateWireFillForAllWires(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool fullRebuild)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        ReGenerateWireFillForAllWires(workingDb, regenerate, cacheRolled, fullRebuild);
    }

    internal static void ReGenerateWireFillForAllWires(WorkingDbModel workingDb, bool regenerate, bool cacheRolled, bool fullRebuild)
    {
        RefreshDeviceLabels(workingDb, regenerate, cacheRolled, fullRebuild);
        if (!cacheRolled)
            CurrentProjectCache()?.WireFillCalc?.InvalidateAll();
        RefreshSegmentLabels(workingDb, regenerate, null, cacheRolled, null);
    }

    private static void RefreshDeviceLabels(WorkingDbModel workingDb, bool regenerate, bool cacheRolled, bool fullRebuild)
    {
        if (!cacheRolled)
        {
            ProjectCache cache = CurrentProjectCache();
            cache?.DeviceLabels?.InvalidateAll();
            cache?.DeviceAddressLabels?.InvalidateAll();
            if (fullRebuild)
            {
                cache?.CircuitDeviceData.InvalidateAll();
                cache?.CircuitSummary.InvalidateAll();
            }
        }
        List<string> handles = workingDb.EntitiesTables.AsNoTracking()
            .Where(e => e.DrawingId == CurrentId && e.IsErased != true && e.IsMissing != true)
            .Select(e => e.EntityHandle)
            .ToList();
        RegenerateEntities(null, handles, null, regenerate, false);
    }

    /// <summary>
    /// Segment labels of the active drawing: handleMap, when given, names the segment entities by
    /// handle; segmentIds, when given, limits the pass to those segments.
    /// </summary>
    internal static void RefreshLabelsTask(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> segmentIds)
    {
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        RefreshSegmentLabels(workingDb, regenerate, handleMap, cacheRolled, segmentIds);
    }

    private static void RefreshSegmentLabels(WorkingDbModel workingDb, bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, ISet<Guid> segmentIds)
    {
        if (!cacheRolled)
        {
            ProjectCache cache = CurrentProjectCache();
            cache?.SegmentLabels?.InvalidateAll();
            cache?.WirePathLabels?.InvalidateAll();
        }
        List<SegmentTable> segments = workingDb.SegmentTables.AsNoTracking()
            .Where(s => s.DrawingId == CurrentId && s.IsErased != true && s.IsMissing != true)
            .ToList();
        IEnumerable<SegmentTable> selected = segmentIds == null ? segments : segments.Where(s => segmentIds.Contains(s.SegmentId));
        List<ObjectId> ids = new List<ObjectId>();
        List<string> handles = new List<string>();
        foreach (SegmentTable segment in selected)
        {
            if (handleMap != null && segment.EntityHandle != null && handleMap.TryGetValue(segment.EntityHandle, out ObjectId id))
                ids.Add(id);
            else
                handles.Add(segment.EntityHandle);
        }
        RegenerateEntities(null, handles, ids, regenerate, false);
    }

    /// <summary>The device labels of the given circuits, and of the entities named by handle, in the active drawing.</summary>
    internal static void RefreshLabelCommandsShared(List<Guid> circuitIds, IEnumerable<string> handles, JalnenexProgressDialog progress)
    {
        List<string> circuitHandles;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            circuitHandles = workingDb.CircuitDevices.AsNoTracking()
                .Where(cd => cd.DrawingId == CurrentId && circuitIds.Contains(cd.CircuitId))
                .Select(cd => cd.EntityHandle)
                .ToList();
        }
        CurrentProjectCache()?.DeviceLabels?.InvalidateAll();
        RegenerateEntities(null, circuitHandles.Concat(handles ?? Enumerable.Empty<string>()).Distinct(), null, false, false);
    }

    /// <summary>
    /// After drawings were removed from the project: the connection labels of the active drawing,
    /// when it is one of the remaining drawings, may name devices that are gone.
    /// </summary>
    internal static void CheckConnectionLabelsAcrossAllDrawings(List<Guid> drawingIds)
    {
        if (drawingIds == null || !drawingIds.Contains(CurrentId))
            return;
        RefreshLabelsTask(true, null, false, false);
    }

    /// <summary>The conduit blocks given by id are opened again so they show their cleared conduit ids.</summary>
    internal static void ResetConduitBlockReferences(List<ObjectId> items, bool regenerate, bool skipLock)
    {
        CurrentProjectCache()?.ConduitIdGen?.InvalidateAll();
        RegenerateEntities(null, null, items, regenerate, skipLock);
    }

    /// <summary>
    /// The attribute pass of the device blocks named by handle and of the devices on the given
    /// circuits: their cached labels are dropped and the blocks opened again, so the host redraws
    /// their attributes.
    /// </summary>
    internal static void UpdateBlockAttributes(List<Guid> circuitIds, List<string> handles, JalnenexProgressDialog progress, bool regenerate, bool skipLock)
    {
        List<string> all = new List<string>(handles ?? new List<string>());
        if (circuitIds != null && circuitIds.Count > 0)
        {
            using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
            {
                all.AddRange(workingDb.CircuitDevices.AsNoTracking()
                    .Where(cd => cd.DrawingId == CurrentId && circuitIds.Contains(cd.CircuitId))
                    .Select(cd => cd.EntityHandle)
                    .ToList());
            }
        }
        CurrentProjectCache()?.DeviceLabels?.InvalidateAll();
        RegenerateEntities(null, all.Distinct(), null, regenerate, skipLock);
    }

    /// <summary>
    /// The attribute pass of every device block of the active drawing, or of the devices in
    /// deviceIds; handleMap, when given, names blocks by handle. cacheRolled tells that the caller
    /// has just dropped the cached labels.
    /// </summary>
    internal static void UpdateBlockAttributes(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> deviceIds)
    {
        if (!cacheRolled)
            CurrentProjectCache()?.DeviceLabels?.InvalidateAll();
        List<EntitiesTable> entities;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            entities = workingDb.EntitiesTables.AsNoTracking()
                .Where(e => e.DrawingId == CurrentId && e.IsErased != true && e.IsMissing != true)
                .ToList();
        }
        List<ObjectId> ids = new List<ObjectId>();
        List<string> handles = new List<string>();
        foreach (EntitiesTable entity in entities.Where(e => deviceIds == null || deviceIds.Contains(e.DeviceId)))
        {
            if (handleMap != null && entity.EntityHandle != null && handleMap.TryGetValue(entity.EntityHandle, out ObjectId id))
                ids.Add(id);
            else
                handles.Add(entity.EntityHandle);
        }
        RegenerateEntities(null, handles, ids, regenerate, false);
    }

    /// <summary>The device tags and descriptions onto the device blocks: the attribute pass.</summary>
    internal static void SyncDevTagAndDevExplanation(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> deviceIds)
        => UpdateBlockAttributes(regenerate, handleMap, cacheRolled, progress, deviceIds);

    /// <summary>The device-label pass after imported device data: <see cref="RefreshLabelsTask(bool, JalnenexProgressDialog, bool, bool)"/>.</summary>
    internal static void RunSpreadsheetReport(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool fullRebuild)
        => RefreshLabelsTask(regenerate, progress, cacheRolled, fullRebuild);

    /// <summary>The segment-label pass after imported device data: <see cref="RefreshLabelsTask(bool, Dictionary{string, ObjectId}, bool, JalnenexProgressDialog, ISet{Guid})"/>.</summary>
    internal static void RunSpreadsheetReport(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> segmentIds)
        => RefreshLabelsTask(regenerate, handleMap, cacheRolled, progress, segmentIds);

    /// <summary>The device-label pass after the synced data: <see cref="RefreshLabelsTask(bool, JalnenexProgressDialog, bool, bool)"/>.</summary>
    internal static void SyncFromSource(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool fullRebuild)
        => RefreshLabelsTask(regenerate, progress, cacheRolled, fullRebuild);

    /// <summary>The segment-label pass after the synced data: <see cref="RefreshLabelsTask(bool, Dictionary{string, ObjectId}, bool, JalnenexProgressDialog, ISet{Guid})"/>.</summary>
    internal static void SyncFromSource(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> segmentIds)
        => RefreshLabelsTask(regenerate, handleMap, cacheRolled, progress, segmentIds);

    /// <summary>The device-label pass after edited entity properties: <see cref="RefreshLabelsTask(bool, JalnenexProgressDialog, bool, bool)"/>.</summary>
    internal static void RefreshEntityLabels(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool fullRebuild)
        => RefreshLabelsTask(regenerate, progress, cacheRolled, fullRebuild);

    /// <summary>The labels of the given circuits and entities: <see cref="RefreshLabelCommandsShared"/>.</summary>
    internal static void RefreshEntityLabels(List<Guid> circuitIds, List<string> handles, JalnenexProgressDialog progress, bool regenerate, bool skipLock)
        => RefreshLabelCommandsShared(circuitIds ?? new List<Guid>(), handles, progress);

    /// <summary>The segment-label pass after edited entity properties: <see cref="RefreshLabelsTask(bool, Dictionary{string, ObjectId}, bool, JalnenexProgressDialog, ISet{Guid})"/>.</summary>
    internal static void RefreshEntityTitleBlocks(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> segmentIds)
        => RefreshLabelsTask(regenerate, handleMap, cacheRolled, progress, segmentIds);
}
