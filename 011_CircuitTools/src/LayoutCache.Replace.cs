using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.Dialogs;
using jalnenex.workingdb;

/// <summary>
/// The passes the path, spline, attribute and device-replace commands run after their drawing
/// work, under the names those commands call them by.
/// </summary>
internal sealed partial class LayoutCache
{
    /// <summary>The new paths and their end devices: the pass atpoly runs on its objects (<see cref="ResetConduitBlockReferences"/>).</summary>
    internal static void ManageObjectIds(List<ObjectId> items) => ResetConduitBlockReferences(items, false, false);

    /// <summary>The attribute pass over every device block of the active drawing (<see cref="UpdateBlockAttributes(bool, Dictionary{string, ObjectId}, bool, JalnenexProgressDialog, ISet{Guid})"/>).</summary>
    internal static void UpdateExistingBestFitBlockReferences(bool regenerate, JalnenexProgressDialog progress, bool cacheRolled, bool unusedFlag)
        => UpdateBlockAttributes(regenerate, null, cacheRolled, progress, null);

    /// <summary>The blocks that replaced devices: the pass for newly placed blocks (<see cref="ProcessEntities"/>).</summary>
    internal static void UpdateDeviceTypes(List<ObjectId> entities, bool skipLock, bool regenerate, JalnenexProgressDialog progress)
        => ProcessEntities(entities, skipLock, regenerate, progress);

    /// <summary>
    /// Drops the device types of quantity 0 on the given handles of the given drawings (the active
    /// one when null), with the circuit rows that use them, and redraws those entities.
    /// </summary>
    internal static void RemoveQty0Devices(List<Guid> drawingIds, List<string> handles, JalnenexProgressDialog progress, bool regenerate, bool skipLock)
    {
        List<Guid> drawings = drawingIds ?? new List<Guid> { CurrentId };
        List<string> named = handles ?? new List<string>();
        if (named.Count == 0)
            return;
        using (WorkingDbModel workingDb = BlockExportHelper.CreateContext())
        {
            List<DeviceType> empty = workingDb.DeviceTypes
                .Where(t => t.ReqdQuantity == 0 && t.DrawingId.HasValue && drawings.Contains(t.DrawingId.Value) && named.Contains(t.EntityHandle))
                .ToList();
            if (empty.Count == 0)
                return;
            List<Guid?> ids = empty.Select(t => (Guid?)t.DeviceTypeId).ToList();
            workingDb.CircuitDevices.RemoveRange(workingDb.CircuitDevices.Where(c => ids.Contains(c.DeviceTypeId)).ToList());
            workingDb.DeviceTypes.RemoveRange(empty);
            workingDb.SaveChanges();
        }
        RegenerateEntities(drawingIds, named, null, regenerate, skipLock);
    }
}
