using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlriMex.EntityCache.Core;
using CircuitTools.Data;
using jalnenex.workingdb;
using zalrora.UI.Events;

/// <summary>
/// The device-insertion and address jobs of the current circuit: a device inserted joins it, its
/// devices' addresses are locked or unlocked as they stand, and its devices are numbered again
/// without gaps.
/// </summary>
internal static partial class CircuitTools2
{
    /// <summary>A device inserted as atinsert inserts it, joining the current circuit after its last device.</summary>
    internal static void CircuitInsertionManager() => WithCurrentCircuit((doc, circuitId) => DeviceDataService.DeviceInsertionManager(circuitId));

    /// <summary>
    /// Every device of the circuit keeps the address it has now: its device locks are replaced by
    /// one per device that has an address (the address the sequencer gives it, else the stored one),
    /// under the type the sequencer numbers it by (none counts as the empty type).
    /// </summary>
    internal static void LockAllAddressesOfCircuit(Guid circuitId)
    {
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
            LockAddresses(db, circuitId, SytaRa.DependencyInjection.ServiceLocator.GetService<ICacheProvider>() as ProjectCache);
        RefreshCircuit(circuitId);
    }

    /// <summary>The job of <see cref="LockAllAddressesOfCircuit"/> on the given database and entity cache.</summary>
    internal static void LockAddresses(WorkingDbModel db, Guid circuitId, ProjectCache cache)
    {
        RemoveLocks(db, circuitId);
        foreach (CircuitDevice device in db.CircuitDevices.Where(cd => cd.CircuitId == circuitId && !cd.IsOrigin && !cd.IsDeleted).ToList())
        {
            int? address = cache?.AddressSequencer?.GetDeviceAddress(device.CircuitDeviceId)?.Address;
            if (address == null && int.TryParse(device.Address, NumberStyles.Integer, CultureInfo.InvariantCulture, out int stored))
                address = stored;
            if (address == null)
                continue;
            db.LockedAddresses.Add(new LockedAddress { Guid = Guid.NewGuid(), CircuitId = circuitId, CircuitDeviceId = device.CircuitDeviceId, Address = address.Value, TypeId = device.TypeId.GetValueOrDefault() });
        }
        db.SaveChanges();
        CacheInvalidationHelper.InvalidateCacheAfterLockedAddressChanges(db, new List<Guid> { circuitId });
    }

    /// <summary>The circuit's device locks are removed, so the sequencer numbers its devices freely around its reserved ranges.</summary>
    internal static void UnLockAllAddressesOfCircuit(Guid circuitId)
    {
        using (WorkingDbModel db = BlockExportHelper.CreateContext())
            UnlockAddresses(db, circuitId);
        RefreshCircuit(circuitId);
    }

    /// <summary>The job of <see cref="UnLockAllAddressesOfCircuit"/> on the given database.</summary>
    internal static void UnlockAddresses(WorkingDbModel db, Guid circuitId)
    {
        RemoveLocks(db, circuitId);
        db.SaveChanges();
        CacheInvalidationHelper.InvalidateCacheAfterLockedAddressChanges(db, new List<Guid> { circuitId });
    }

    /// <summary>
    /// The circuit's device locks go; its reserved address ranges (rows with no circuit device,
    /// from the addresses dialog) stay.
    /// </summary>
    private static void RemoveLocks(WorkingDbModel db, Guid circuitId) =>
        db.LockedAddresses.RemoveRange(db.LockedAddresses.Where(a => a.CircuitId == circuitId && a.CircuitDeviceId != null).ToList());

    /// <summary>
    /// The devices of the current circuit numbered again in their order, from 1 without gaps: the
    /// master sequence over the whole circuit, the sequence within each branch.
    /// </summary>
    internal static void CircuitResequencer() => WithCurrentCircuit((doc, circuitId) =>
    {
        using WorkingDbModel db = BlockExportHelper.CreateContext();
        doc.Editor.WriteMessage($"\n{Resequence(db, circuitId)} device(s) numbered again.");
    });

    /// <summary>The job of <see cref="CircuitResequencer"/> on the given database; gives how many devices it numbered.</summary>
    internal static int Resequence(WorkingDbModel db, Guid circuitId)
    {
        List<CircuitDevice> order = db.CircuitDevices.Where(cd => cd.CircuitId == circuitId && !cd.IsOrigin && cd.MasterSequence != -1)
            .OrderBy(cd => cd.MasterSequence).ToList();
        for (int i = 0; i < order.Count; i++)
            order[i].MasterSequence = i + 1;
        foreach (var branch in order.GroupBy(cd => (cd.BranchCircuitDeviceId, cd.BranchNo)))
        {
            int sequence = 0;
            foreach (CircuitDevice cd in branch)
                cd.Sequence = ++sequence;
        }
        db.SaveChanges();
        return order.Count;
    }

    private static void RefreshCircuit(Guid circuitId)
    {
        LayoutCache.RefreshLabelCommandsShared(new List<Guid> { circuitId }, null, null);
        EventsHelper.RaiseControlUpdateRequiredEvent();
    }
}
