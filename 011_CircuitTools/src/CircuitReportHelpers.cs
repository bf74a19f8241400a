/*
 * Reports the result of clearing a circuit's locked addresses as a JSON string, and keeps a
 * process-wide visibility lookup that the overrules consult for each object.
 * ClearLockedAddressesAsync has two modes. In the first it deletes the circuit's locked-address
 * rows under a document lock, then refreshes the dependent caches and labels. In cache mode it
 * leaves the database alone and only reports the count for review. After a real clear it lists the
 * circuit's devices through BuildDeviceList.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

internal sealed partial class CircuitReportHelpers
{
}

internal static class EntityVisibilityCache
{
    /// <summary>
    /// Keyed by object id; an entry counts as tracked only when its value is true, so a false entry
    /// behaves like a missing one.
    /// </summary>
    private static readonly ConcurrentDictionary<ObjectId, bool> VisibilityById = new ConcurrentDictionary<ObjectId, bool>();
    private static readonly ConcurrentDictionary<ObjectId, byte> PendingIds = new ConcurrentDictionary<ObjectId, byte>();

    /// <summary>Whether the overrules draw over this object: a database object the cache holds as visible.</summary>
    internal static bool IsTracked(Autodesk.AutoCAD.Runtime.RXObject subject)
        => subject is DBObject dbObject && VisibilityById.TryGetValue(dbObject.ObjectId, out bool visible) && visible;

    /// <summary>The connection-status overrule's name for <see cref="IsTracked"/>.</summary>
    internal static bool tem(Autodesk.AutoCAD.Runtime.RXObject subject) => IsTracked(subject);
}

internal static partial class CircuitLabelExporter
{
    /// <summary>
    /// Null members are left out of the output, so cache-mode replies carry no devices key and real
    /// clears carry no reviewOnly key.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class LabelCache : Dictionary<(Guid, string), string>
    {
    }

    private static async Task<string> ClearLockedAddressesAsync(List<LockedAddress> lockedAddresses, Circuit circuit, bool useCache, Document document, WorkingDbModel model, ProjectCache projectCache, IDeviceAddressLabelGenerator labelGenerator, List<CircuitDevice> devices, LabelCache labelCache, Guid circuitId)
    {
        // An empty list returns a plain-text message rather than JSON, and nothing is deleted or
        // refreshed.
        if (lockedAddresses.Count == 0)
        {
            return "Circuit '" + circuit.DisplayName + "' has no locked addresses.";
        }
        if (!useCache)
        {
            // Waits for the document to be idle before taking the lock; the deletion then runs as
            // a single bulk delete against the database.
            await DocumentSync.WaitForIdleAsync();
            using (document?.LockDocument())
            {
                Guid id = circuit.CircuitId;
                _ = (from a in model.LockedAddresses
                     where a.CircuitId == id
                     select a).ExecuteDelete();
                // Invalidation and the label refresh follow the delete so that cached data and
                // drawn labels stop reflecting the removed locks.
                CircuitTools.Data.CacheInvalidationHelper.InvalidateCacheAfterLockedAddressChanges(model, new List<Guid> { id });
                LayoutCache.RefreshLabelCommandsShared(new List<Guid> { id }, null, null);
            }
        }
        string displayName = circuit.DisplayName;
        bool? success = (useCache ? new bool?(true) : null);
        int count = lockedAddresses.Count;
        // An empty locked list is passed because the rows were just deleted, so every device row
        // reports locked as false.
        List<object> deviceRows = (useCache ? null : BuildDeviceList(projectCache, labelGenerator, devices, labelCache, new List<LockedAddress>(), circuitId));
        string message = ((!useCache) ? "Locked addresses cleared. You can now run 'Add Circuit Devices'." : $"Cleared {lockedAddresses.Count} locked address(es). Review mode enabled.");
        return JsonSerializer.Serialize(new
        {
            circuit = displayName,
            reviewOnly = success,
            cleared = count,
            devices = deviceRows,
            message = message
        }, JsonOptions);
    }

    /// <summary>One row per device of the circuit: its handle, its address label and whether its address is locked.</summary>
    private static List<object> BuildDeviceList(ProjectCache projectCache, IDeviceAddressLabelGenerator labelGenerator, List<CircuitDevice> devices, LabelCache labelCache, List<LockedAddress> lockedAddresses, Guid circuitId)
    {
        // Devices of other circuits are filtered out; each address label is generated from the
        // device's id.
        return devices.Where(d => d.CircuitId == circuitId).Select(d => (object)new
        {
            handle = d.EntityHandle,
            address = labelGenerator.GenerateDeviceAddressLabel(d.CircuitDeviceId),
            locked = lockedAddresses.Any(a => a.CircuitDeviceId == d.CircuitDeviceId)
        }).ToList();
    }
}
