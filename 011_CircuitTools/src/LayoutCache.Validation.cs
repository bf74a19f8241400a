using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Models;
using jalnenex.Dialogs;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

internal sealed partial class LayoutCache
{
    /// <summary>
    /// The validation rows of the current drawing's modified entities: for each working-database
    /// entity row of the drawing, what the active drawing shows of it (an erased row when its handle
    /// names no live entity; else its block's position and extents), given only where that
    /// disagrees with the stored row; and the drawing's objects the working database doesn't hold
    /// yet: an "Entity" row for each device block and a "Route" row for each path with a segment
    /// record, with its ends; for a copy (its record names another handle or drawing), each row
    /// carries the block or path it was copied from.
    /// </summary>
    internal static List<EntityValidationTable> LoadValidationTables(JalnenexProgressDialog progress)
    {
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return new List<EntityValidationTable>();
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        return LoadValidationTables(workingDb, document.Database, CurrentId);
    }

    internal static List<EntityValidationTable> LoadValidationTables(WorkingDbModel workingDb, Database database, Guid drawingId)
    {
        var modified = new List<EntityValidationTable>();
        using Transaction transaction = database.TransactionManager.StartTransaction();
        foreach (EntitiesTable entity in workingDb.EntitiesTables.AsNoTracking().Where(e => e.DrawingId == drawingId).ToList())
        {
            var row = new EntityValidationTable { DrawingId = drawingId, EntityHandle = entity.EntityHandle, DeviceId = entity.DeviceId, EntityType = "Entity", IsErased = true };
            if (long.TryParse(entity.EntityHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
                && database.TryGetObjectId(new Handle(value), out ObjectId id) && !id.IsNull && !id.IsErased)
            {
                row.IsErased = false;
                if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference block)
                {
                    Extents3d extents = block.Bounds ?? new Extents3d(block.Position, block.Position);
                    (row.LocX, row.LocY) = ((decimal)block.Position.X, (decimal)block.Position.Y);
                    (row.MinX, row.MinY, row.MaxX, row.MaxY) = ((decimal)extents.MinPoint.X, (decimal)extents.MinPoint.Y, (decimal)extents.MaxPoint.X, (decimal)extents.MaxPoint.Y);
                }
            }
            bool moved = row.LocX.HasValue && new[] { (entity.LocX, row.LocX), (entity.LocY, row.LocY), (entity.MinX, row.MinX), (entity.MinY, row.MinY), (entity.MaxX, row.MaxX), (entity.MaxY, row.MaxY) }
                .Any(p => Math.Abs(p.Item1 - p.Item2.Value) > 0.0001m);
            if (moved || row.IsErased != (entity.IsErased == true || entity.IsMissing == true))
                modified.Add(row);
        }
        var entityHandles = workingDb.EntitiesTables.Where(e => e.DrawingId == drawingId).Select(e => e.EntityHandle).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var segmentHandles = workingDb.SegmentTables.Where(s => s.DrawingId == drawingId).Select(s => s.EntityHandle).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead))
        {
            DBObject item = transaction.GetObject(id, OpenMode.ForRead);
            string handle = item.Handle.ToString();
            if (item is BlockReference block && !entityHandles.Contains(handle) && PatternCache.TryGetDeviceId(PatternCache.ReadDeviceData(block, transaction), out Guid deviceId))
            {
                Extents3d extents = block.Bounds ?? new Extents3d(block.Position, block.Position);
                var info = XRecordHelper.GetXRecordSetting<XRecordEntityInfo>(block, database, transaction, FireCAD_SettingsConfiguration.ShowCoverageXRecordName);
                bool copied = info?.OriginalHandle != null && (info.OriginalHandle != handle || info.OriginalDrawingId != drawingId);
                modified.Add(new EntityValidationTable
                {
                    DrawingId = drawingId, EntityHandle = handle, DeviceId = deviceId, EntityType = "Entity",
                    LocX = (decimal)block.Position.X, LocY = (decimal)block.Position.Y,
                    MinX = (decimal)extents.MinPoint.X, MinY = (decimal)extents.MinPoint.Y, MaxX = (decimal)extents.MaxPoint.X, MaxY = (decimal)extents.MaxPoint.Y,
                    OriginalEntityHandle = copied ? info.OriginalHandle : null, OriginalDrawingId = copied ? info.OriginalDrawingId : null,
                });
            }
            else if (item is Curve path && !segmentHandles.Contains(handle)
                && XRecordHelper.GetXRecordSetting<XRecordSegmentInfo>(path, database, transaction, amtsdata.GlobalConstants.XREC_SEGMENTS) is XRecordSegmentInfo record)
            {
                bool copied = record.OriginalHandle != null && record.OriginalHandle != handle;
                modified.Add(new EntityValidationTable
                {
                    DrawingId = drawingId, EntityHandle = handle, EntityType = "Route", IsVirtual = false,
                    EntityHandle1 = record.EntityHandle1, EntityHandle2 = record.EntityHandle2, DrawingId1 = drawingId, DrawingId2 = drawingId,
                    Length = (decimal)path.GetDistanceAtParameter(path.EndParam),
                    StartPointX = (decimal)path.StartPoint.X, StartPointY = (decimal)path.StartPoint.Y, EndPointX = (decimal)path.EndPoint.X, EndPointY = (decimal)path.EndPoint.Y,
                    OriginalEntityHandle = copied ? record.OriginalHandle : null, OriginalDrawingId = copied ? record.OriginalDrawingId : null,
                });
            }
        }
        transaction.Commit();
        return modified;
    }

    /// <summary>
    /// Writes the validation rows into the working database's entity rows: an erased row marks its
    /// entity erased and missing, a live one clears both marks and stores the position and extents
    /// the drawing shows. The rows then replace their drawings' validation rows, and the working
    /// database's drawing validation (<see cref="WorkingDbModel.ValidateDrawing"/>) runs on each
    /// drawing: it adds the new and copied entities and paths with what they take from their
    /// originals, and removes the rows it has read.
    /// </summary>
    internal static void ValidateEntities(List<EntityValidationTable> validationTables, JalnenexProgressDialog progress, bool unusedFlag)
    {
        if (validationTables == null || validationTables.Count == 0)
            return;
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        ValidateEntities(workingDb, validationTables);
    }

    internal static int ValidateEntities(WorkingDbModel workingDb, List<EntityValidationTable> validationTables)
    {
        var rows = new Dictionary<(Guid, string), EntityValidationTable>();
        foreach (EntityValidationTable row in validationTables)
            rows[(row.DrawingId, row.EntityHandle)] = row;
        List<Guid> drawings = rows.Keys.Select(k => k.Item1).Distinct().ToList();
        foreach (EntitiesTable entity in workingDb.EntitiesTables.Where(e => drawings.Contains(e.DrawingId)).ToList())
        {
            if (!rows.TryGetValue((entity.DrawingId, entity.EntityHandle), out EntityValidationTable row))
                continue;
            entity.IsErased = entity.IsMissing = row.IsErased;
            if (row.LocX.HasValue)
                (entity.LocX, entity.LocY, entity.MinX, entity.MinY, entity.MaxX, entity.MaxY) = (row.LocX.Value, row.LocY ?? 0m, row.MinX ?? 0m, row.MinY ?? 0m, row.MaxX ?? 0m, row.MaxY ?? 0m);
        }
        workingDb.EntityValidationTables.RemoveRange(workingDb.EntityValidationTables.Where(v => drawings.Contains(v.DrawingId) && (v.EntityType == "Entity" || v.EntityType == "Route")).ToList());
        int saved = workingDb.SaveChanges();
        workingDb.EntityValidationTables.AddRange(rows.Values);
        workingDb.SaveChanges();
        foreach (Guid drawingId in drawings)
            workingDb.ValidateDrawing(drawingId);
        return saved;
    }
}
