using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using CircuitTools.Data;
using jalnenex.workingdb;
using zalrora.Runtime;
using zalrora.UI.Events;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Address overrides: a picked device shows the address typed (the circuit device's override
/// address, which its labels show instead of the sequenced one) until the override is removed.
/// </summary>
internal static partial class CircuitTools2
{
    /// <summary>The picked device gets the address typed in the current circuit (else in each circuit it is on).</summary>
    internal static void EditOverrideAddress()
    {
        List<string> handles = PickDeviceHandles();
        if (handles.Count == 0)
            return;
        PromptResult result = CoreApplication.DocumentManager.MdiActiveDocument.Editor.GetString(new PromptStringOptions("\nOverride address: "));
        if (result.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(result.StringResult))
            return;
        ApplyOverride(handles, result.StringResult.Trim());
    }

    /// <summary>The picked device's address overrides are removed.</summary>
    internal static void RemoveOverrideAddress()
    {
        List<string> handles = PickDeviceHandles();
        if (handles.Count > 0)
            ApplyOverride(handles, null);
    }

    private static void ApplyOverride(List<string> handles, string address)
    {
        List<Guid> circuitIds;
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
        {
            circuitIds = OverrideAddresses(db, LayoutCache.CurrentId, handles, StaticRuntimeVars.CurrentCircuitId, address);
            foreach (Guid circuitId in circuitIds)
                CacheInvalidationHelper.InvalidateCacheAfterCircuitUpdate(db, circuitId);
        }
        LayoutCache.RefreshLabelCommandsShared(circuitIds, handles, null);
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }

    /// <summary>
    /// The circuit devices of the given entities (of <paramref name="circuitId"/> only, unless it
    /// is empty) get <paramref name="address"/> as their override address, or lose it when it is
    /// null. Returns the circuits changed.
    /// </summary>
    internal static List<Guid> OverrideAddresses(WorkingDbModel db, Guid drawingId, List<string> handles, Guid circuitId, string address)
    {
        List<CircuitDevice> devices = db.CircuitDevices
            .Where(cd => cd.DrawingId == drawingId && handles.Contains(cd.EntityHandle) && (circuitId == Guid.Empty || cd.CircuitId == circuitId))
            .ToList();
        foreach (CircuitDevice device in devices)
        {
            device.OverideAddress = address != null;
            device.Address = address;
        }
        db.SaveChanges();
        return devices.Select(d => d.CircuitId).Distinct().ToList();
    }

    private static List<string> PickDeviceHandles()
    {
        ProjectScopes.SelectEntities(out List<LayoutCache.BlockInfo> blocks, null, true, true, false);
        return (blocks ?? new List<LayoutCache.BlockInfo>()).Select(b => b.ObjectId.Handle.ToString()).ToList();
    }
}
