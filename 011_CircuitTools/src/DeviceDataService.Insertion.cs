using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using zalrora.UI.Events;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Device blocks of the active drawing: a library device inserted as a new project device, and the
/// drawing's device block definitions renamed after the block definitions their devices name.
/// </summary>
internal sealed partial class DeviceDataService
{
    /// <summary>
    /// Asks for a part number and an insertion point, and inserts that device's block there as a
    /// new device of the current drawing, its row written to the working database; with a circuit,
    /// the device joins it.
    /// </summary>
    internal static void DeviceInsertionManager(Guid? circuitId = null)
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        Editor editor = document.Editor;
        PromptResult part = editor.GetString(new PromptStringOptions("\nPart number of the device to insert: ") { AllowSpaces = true });
        if (part.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(part.StringResult))
            return;
        using WorkingDbModel workingDb = BlockExportHelper.CreateContext();
        DeviceTable device = workingDb.DeviceTables.Include(d => d.DefaultBlockDefinition_BlockId).AsEnumerable()
            .FirstOrDefault(d => string.Equals(d.PartNo, part.StringResult.Trim(), StringComparison.OrdinalIgnoreCase));
        if (device == null)
        {
            editor.WriteMessage($"\nNo device with part number '{part.StringResult.Trim()}'.");
            return;
        }
        PromptPointResult point = editor.GetPoint(new PromptPointOptions("\nInsertion point: "));
        if (point.Status != PromptStatus.OK)
            return;
        string handle;
        using (document.LockDocument())
            handle = InsertDevice(workingDb, document.Database, device, point.Value, LayoutCache.CurrentId, circuitId);
        if (handle == null)
        {
            editor.WriteMessage($"\nThe block of '{device.PartNo}' could not be made.");
            return;
        }
        LayoutCache.RefreshEntityLabels(null, new List<string> { handle }, null, false, false);
        EventsHelper.RaiseControlUpdateRequiredEvent();
        editor.WriteMessage($"\n'{device.PartNo}' inserted.");
    }

    /// <summary>
    /// Inserts the device's block at the point in the model space of db, on the device's layer and
    /// carrying its device id, and sends it through the drawing validation as a new block (its
    /// "Entity" validation row, <see cref="LayoutCache.ValidateEntities(WorkingDbModel, List{EntityValidationTable})"/>),
    /// which gives it its entity row, device types and circuits; where that validation can't write
    /// the entity row, it is written here. With a circuit, the device then joins it after its last
    /// device (<see cref="CircuitTools2.AppendDevices"/>). Returns the new reference's handle, or
    /// null when the device has no block.
    /// </summary>
    internal static string InsertDevice(WorkingDbModel workingDb, Database db, DeviceTable device, Point3d point, Guid drawingId, Guid? circuitId = null)
    {
        string handle;
        Extents3d extents;
        using (Transaction transaction = db.TransactionManager.StartTransaction())
        {
            ObjectId blockId = PatternCache.CreateExportDeviceBlockAndLayer(ref db, transaction, ref device, out _, false, null, false, true, db, null);
            if (blockId.IsNull)
                return null;
            var blocks = (BlockTable)transaction.GetObject(db.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var reference = new BlockReference(point, blockId);
            space.AppendEntity(reference);
            transaction.AddNewlyCreatedDBObject(reference, true);
            string layer = CircuitTools.Initialization.Commands.NormalizeSymbolName(device.DefaultLayer);
            if (!string.IsNullOrEmpty(layer) && ((LayerTable)transaction.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(layer))
                reference.Layer = layer;
            var definition = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
            CircuitTools.BlockReferenceSetup.SetDeviceId(ref definition, transaction, ref reference);
            handle = reference.Handle.ToString();
            extents = reference.GeometricExtents;
            transaction.Commit();
        }
        var row = new EntityValidationTable
        {
            DrawingId = drawingId, EntityHandle = handle, DeviceId = device.DeviceId, EntityType = "Entity",
            LocX = (decimal)point.X, LocY = (decimal)point.Y,
            MinX = (decimal)extents.MinPoint.X, MinY = (decimal)extents.MinPoint.Y, MaxX = (decimal)extents.MaxPoint.X, MaxY = (decimal)extents.MaxPoint.Y,
        };
        LayoutCache.ValidateEntities(workingDb, new List<EntityValidationTable> { row });
        if (!workingDb.EntitiesTables.Any(e => e.DrawingId == drawingId && e.EntityHandle == handle))
        {
            workingDb.EntitiesTables.Add(new EntitiesTable
            {
                DrawingId = drawingId, EntityHandle = handle, DeviceId = device.DeviceId,
                LocX = row.LocX.Value, LocY = row.LocY.Value, MinX = row.MinX.Value, MinY = row.MinY.Value, MaxX = row.MaxX.Value, MaxY = row.MaxY.Value,
                IsMissing = false, IsErased = false,
            });
            workingDb.SaveChanges();
        }
        if (circuitId.HasValue)
            CircuitTools2.AppendDevices(workingDb, circuitId.Value, drawingId, new List<string> { handle }, null);
        return handle;
    }

    /// <summary>
    /// Each block definition that the drawing's device blocks use takes the name of the block
    /// definition its device names, when that differs and is free. Returns how many were renamed.
    /// </summary>
    internal static int RenameSchematicsBlocks()
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return 0;
        Dictionary<string, string> blockNameByHandle;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            blockNameByHandle = workingDb.EntitiesTables.AsNoTracking().Include(e => e.DeviceTable).ThenInclude(d => d.DefaultBlockDefinition_BlockId)
                .Where(e => e.DrawingId == LayoutCache.CurrentId).AsEnumerable()
                .Where(e => !string.IsNullOrEmpty(e.DeviceTable?.DefaultBlockDefinition_BlockId?.BlockName))
                .GroupBy(e => e.EntityHandle, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().DeviceTable.DefaultBlockDefinition_BlockId.BlockName, StringComparer.OrdinalIgnoreCase);
        }
        int renamed = 0;
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            var space = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference
                    || !blockNameByHandle.TryGetValue(reference.Handle.ToString(), out string name))
                    continue;
                var definition = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                if (string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase) || blocks.Has(name))
                    continue;
                definition.UpgradeOpen();
                definition.Name = name;
                renamed++;
            }
            transaction.Commit();
        }
        return renamed;
    }
}
