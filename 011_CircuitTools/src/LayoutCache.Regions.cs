using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.Dialogs;
using jalnenex.workingdb;

/// <summary>
/// The passes the options, drawings, block and label commands run after their dialogs: each hands
/// on to the block, attribute or label pass of the active drawing, and the region pass stores
/// where each device block now lies.
/// </summary>
internal sealed partial class LayoutCache
{
    /// <summary>The device blocks of the active drawing redrawn with their attributes: the attribute pass.</summary>
    internal static void RefreshBlocks(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool fullRebuild)
        => UpdateBlockAttributes(regenerate, null, cacheRolled, progress, null);

    /// <summary>Marks the device rows of the active drawing whose block is gone as missing and erased: <see cref="InsertBlocks"/>.</summary>
    internal static void UpdateBlockConsistencyIssues(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool fullRebuild)
        => InsertBlocks(true, progress, regenerate, false);

    /// <summary>
    /// The region of each device of the active drawing (only those of deviceIds when given): its
    /// insertion point and the extents of its block, read from the drawing into its row. handleMap,
    /// when given, names blocks by handle.
    /// </summary>
    internal static void UpdateAllRegions(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress, ISet<Guid> deviceIds)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        Database database = document.Database;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                foreach (EntitiesTable entity in workingDb.EntitiesTables.Where(e => e.DrawingId == CurrentId).ToList())
                {
                    if (deviceIds != null && !deviceIds.Contains(entity.DeviceId))
                        continue;
                    ObjectId id = ObjectId.Null;
                    if (handleMap == null || entity.EntityHandle == null || !handleMap.TryGetValue(entity.EntityHandle, out id))
                    {
                        if (!long.TryParse(entity.EntityHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
                            || !database.TryGetObjectId(new Handle(value), out id))
                            continue;
                    }
                    if (id.IsNull || id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference)
                        continue;
                    entity.LocX = (decimal)reference.Position.X;
                    entity.LocY = (decimal)reference.Position.Y;
                    Extents3d extents = reference.GeometricExtents;
                    entity.MinX = (decimal)extents.MinPoint.X;
                    entity.MinY = (decimal)extents.MinPoint.Y;
                    entity.MaxX = (decimal)extents.MaxPoint.X;
                    entity.MaxY = (decimal)extents.MaxPoint.Y;
                }
                transaction.Commit();
            }
            workingDb.SaveChanges();
        }
        if (regenerate)
            document.Editor.Regen();
    }

    /// <summary>The region pass when the active drawing is one of the given drawings.</summary>
    internal static void UpdateAllRegions(List<Guid> drawingIds)
    {
        if (drawingIds != null && drawingIds.Contains(CurrentId))
            UpdateAllRegions(false, null, false, null, null);
    }

    /// <summary>The labels of the given circuits and devices: <see cref="RefreshEntityLabels(List{Guid}, List{string}, JalnenexProgressDialog, bool, bool)"/>.</summary>
    internal static void ApplyDeviceLabels(List<Guid> circuitIds, List<string> handles, JalnenexProgressDialog progress, bool regenerate)
        => RefreshEntityLabels(circuitIds, handles, progress, regenerate, false);

    /// <summary>The device labels of the active drawing: <see cref="RefreshLabelsTask(bool, JalnenexProgressDialog, bool, bool)"/>.</summary>
    internal static void ApplyDeviceLabels(bool regenerate, JalnenexProgressDialog progress, bool fullRebuild)
        => RefreshLabelsTask(regenerate, progress, false, fullRebuild);

    /// <summary>The wirepath and segment labels of the active drawing: <see cref="RefreshLabelsTask(bool, Dictionary{string, ObjectId}, bool, JalnenexProgressDialog, ISet{Guid})"/>.</summary>
    internal static void ApplyWirepathLabels(bool regenerate, Dictionary<string, ObjectId> handleMap, bool cacheRolled, JalnenexProgressDialog progress)
        => RefreshLabelsTask(regenerate, handleMap, cacheRolled, progress, null);
}
