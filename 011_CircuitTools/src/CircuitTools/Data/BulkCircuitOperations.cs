/*
 * Adds and removes CircuitDevice rows that tie drawing entities to circuits, in bulk, through one
 * shared WorkingDbModel context. The connect, branch and insert-before paths share one flow for
 * each selected entity. Each looks up the entity to get its DeviceId and skips it when it is the
 * circuit's origin. It then builds a set of device types the entity already uses, whether saved or
 * still pending in the change tracker, and asks ConnectCandidateResolver for candidates. One
 * candidate is picked from a per-key queue of caller choices, or else the first one, and the new
 * row is added. Each method calls SaveChanges once at the end, only when its count is above zero,
 * and then raises the control-update event. The disconnect paths remove rows but leave those whose
 * MasterSequence is -1, and every method returns how many rows it inserted or removed.
 */
using jalnenex.workingdb;
using SytaRa.Circuits;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace CircuitTools.Data;

/// <summary>
/// Bulk circuit connect/disconnect for a series of selected devices (e.g. context menu).
/// Inserts into CircuitDevice; does not modify hosts.
/// </summary>
public static class BulkCircuitOperations
{
    /// <summary>Bulk connect: inserts devices into CircuitDevice; appends after the highest MasterSequence (+1, increasing). Does not change host TextString.</summary>
    public static int BulkCircuitConnect(
        WorkingDbModel context,
        List<(Guid CircuitId, string EntityHandle, Guid DrawingId)> devices,
        IReadOnlyDictionary<ConnectionKey, IReadOnlyList<Guid>>? chosenDeviceTypes = null)
    {
        // A null or empty selection returns 0 before any query, so nothing is saved and no event
        // is raised.
        if (devices == null || !devices.Any())
            return 0;

        int inserted = 0;
        var circuitsToSort = new HashSet<Guid>();
        var deviceTypeQueues = BuildDeviceTypeQueues(chosenDeviceTypes);
        // The next sequence is the highest MasterSequence in the whole CircuitDevices table plus
        // one, not per circuit. If the highest is 41, the new rows get 42, 43 and so on. The
        // nullable cast makes Max return null on an empty table, so the first row then gets 1.
        int nextSequence = (context.CircuitDevices.Max(cd => (int?)cd.MasterSequence) ?? 0) + 1;

        // Ordering by CircuitId groups the inserts per circuit, so each circuit's new rows get
        // consecutive sequence numbers. OrderBy is stable, so tuples in the same circuit keep
        // their list order.
        foreach (var (circuitId, entityHandle, drawingId) in devices.OrderBy(d => d.CircuitId))
        {
            var entity = context.EntitiesTables.AsNoTracking().FirstOrDefault(e =>
                e.DrawingId == drawingId && e.EntityHandle == entityHandle);
            if (entity == null)
            {
                Log.Warning("BulkCircuitConnect: entity not found for EntityHandle {EntityHandle}, DrawingId {DrawingId}, skip", drawingId, entityHandle);
                continue;
            }

            var deviceId = entity.DeviceId;
            // Only the circuit's origin row is checked here, so the entity is skipped only when it
            // is that circuit's origin.
            var existing = context.CircuitDevices.AsNoTracking()
                .FirstOrDefault(cd => cd.CircuitId == circuitId && cd.IsOrigin);
            if (existing != null && existing.DrawingId == drawingId && existing.EntityHandle == entityHandle)
            {
                Log.Debug("BulkCircuitConnect: entity already connected in this circuit, skip");
                continue;
            }

            // The set holds DeviceTypeIds this entity already has in saved rows and in rows added
            // earlier in this loop. A second tuple for the same entity therefore is steered away
            // from the type just given to the first.
            var excludeTypeIds = GetExcludedDeviceTypeIdsFromTracker(context, drawingId, entityHandle);
            var candidates = ConnectCandidateResolver.ResolveCandidates(context, circuitId, drawingId, entityHandle, deviceId, excludeTypeIds);
            if (candidates.Count == 0)
            {
                Log.Debug("BulkCircuitConnect: no candidates for DeviceId {DeviceId}, CircuitId {CircuitId}, skip", deviceId, circuitId);
                continue;
            }

            // A null result means the caller's queue for this key is empty or held a type that is
            // not among the candidates, and the tuple is skipped.
            var chosen = TryDequeueFromQueue(candidates, deviceTypeQueues, circuitId, drawingId, entityHandle, "BulkCircuitConnect");
            if (chosen == null)
                continue;

            var newCircuitDevice = new CircuitDevice
            {
                CircuitDeviceId = Guid.NewGuid(),
                CircuitId = circuitId,
                DeviceId = deviceId,
                DrawingId = drawingId,
                EntityHandle = entityHandle,
                DeviceTypeId = chosen.DeviceTypeId,
                LimitId = chosen.LimitId,
                TypeId = chosen.TypeId,
                MasterSequence = nextSequence,
                Sequence = 0,
                IsEol = false,
                IsOrigin = false,
                OverideAddress = false,
                OverrideLength = false
            };
            // Add only tracks the row and nothing is written until SaveChanges. The Added entry is
            // what GetExcludedDeviceTypeIdsFromTracker picks up for later tuples of the same
            // entity.
            context.CircuitDevices.Add(newCircuitDevice);
            inserted++;
            circuitsToSort.Add(circuitId);
            nextSequence++;
            // The circuit's LockAddresses value here only decides whether a debug message is
            // written and changes nothing.
            var circuitForLock = context.Circuits.AsNoTracking().FirstOrDefault(c => c.CircuitId == circuitId);
            if (circuitForLock?.LockAddresses == true)
                Log.Debug("BulkCircuitConnect: Circuit address will be recalculated later due to AutoUpdateDrawing (device inserted, LockAddresses=true)");
        }

        if (inserted > 0)
        {
            // A single SaveChanges commits all inserts of the call together.
            context.SaveChanges();
            Log.Information("BulkCircuitConnect: inserted {Count} CircuitDevices", inserted);
        }

        if (inserted > 0) zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        // Labels are refreshed only for the distinct circuits that actually got a row, collected
        // in circuitsToSort.
        if (inserted > 0) LayoutCache.RefreshLabelCommandsShared(circuitsToSort.ToList(), null, null);
        return inserted;
    }

    /// <summary>Bulk disconnect: for each selected (CircuitId, EntityHandle, DrawingId), remove one CircuitDevice from that circuit; does not change host TextString.</summary>
    public static int BulkCircuitDisconnect(
        WorkingDbModel context,
        List<(Guid CircuitId, string EntityHandle, Guid DrawingId)> devices)
    {
        if (devices == null || !devices.Any())
            return 0;

        int removed = 0;
        // Removed rows stay in the database until SaveChanges, so a repeated tuple would find the
        // same row again. The ids already removed in this call are skipped to reach the next row.
        var removedIds = new HashSet<Guid>();
        foreach (var (circuitId, entityHandle, drawingId) in devices.OrderBy(d => d.CircuitId))
        {
            // The query is tracked so the row can be passed to Remove, and the highest
            // MasterSequence comes first. For example, if a tuple appears twice and the entity has
            // rows 7 and 4, the first pass removes 7 and the second, skipping 7, removes 4.
            // Filtering against removedIds runs in memory after ToList.
            var cd = context.CircuitDevices
                .Where(cd => cd.DrawingId == drawingId && cd.EntityHandle == entityHandle && cd.CircuitId == circuitId)
                .OrderByDescending(cd => cd.MasterSequence)
                .ToList()
                .FirstOrDefault(cd => !removedIds.Contains(cd.CircuitDeviceId));
            if (cd == null)
            {
                Log.Debug("BulkCircuitDisconnect: no CircuitDevice for EntityHandle {EntityHandle} in CircuitId {CircuitId}, skip", entityHandle, circuitId);
                continue;
            }

            // Rows with MasterSequence -1 are left in place without a log entry and are not
            // counted.
            if (cd.MasterSequence == -1)
            {
                continue;
            }

            context.CircuitDevices.Remove(cd);
            removedIds.Add(cd.CircuitDeviceId);
            removed++;
        }

        if (removed > 0)
        {
            context.SaveChanges();
            Log.Information("BulkCircuitDisconnect: removed {Count} CircuitDevices", removed);
        }

        if (removed > 0) zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        return removed;
    }

    /// <summary>Bulk disconnect by CircuitDevice Id: removes the given CircuitDevice rows.</summary>
    public static int BulkCircuitDisconnectByIds(WorkingDbModel context, IEnumerable<Guid> circuitDeviceIds)
    {
        if (circuitDeviceIds == null)
            return 0;
        // Distinct ensures each id is looked up and removed once, so the count matches the rows
        // deleted.
        var idList = circuitDeviceIds.Distinct().ToList();
        if (idList.Count == 0)
            return 0;

        int removed = 0;
        foreach (var id in idList)
        {
            // The lookup is tracked so Remove can mark the row Deleted for the final SaveChanges.
            var cd = context.CircuitDevices.FirstOrDefault(c => c.CircuitDeviceId == id);
            if (cd == null)
            {
                Log.Warning("BulkCircuitDisconnectByIds: CircuitDevice {Id} not found, skip", id);
                continue;
            }

            // A row at MasterSequence -1 is logged as an origin and kept.
            if (cd.MasterSequence == -1)
            {
                Log.Debug("BulkCircuitDisconnectByIds: block is origin (MasterSequence=-1), skip removal", id);
                continue;
            }

            context.CircuitDevices.Remove(cd);
            removed++;
        }

        if (removed > 0)
        {
            context.SaveChanges();
            Log.Information("BulkCircuitDisconnectByIds: removed {Count} CircuitDevices", removed);
        }

        if (removed > 0) zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        return removed;
    }

    /// <summary>Bulk insert before a given circuit device: new devices take the referenced device's MasterSequence and the following ones, later devices are shifted up; all selected devices must be in the referenced device's circuit.</summary>
    public static int BulkCircuitInsertBefore(
        WorkingDbModel context,
        List<(Guid CircuitId, string EntityHandle, Guid DrawingId)> devices,
        Guid circuitDeviceIdToInsertBefore,
        IReadOnlyDictionary<ConnectionKey, IReadOnlyList<Guid>>? chosenDeviceTypes = null)
    {
        if (devices == null || !devices.Any())
            return 0;

        var deviceTypeQueues = BuildDeviceTypeQueues(chosenDeviceTypes);
        // The reference row is read untracked, since only its sequence, circuit and branch values
        // are used.
        var resolvedDevice = context.CircuitDevices.AsNoTracking()
            .FirstOrDefault(cd => cd.CircuitDeviceId == circuitDeviceIdToInsertBefore);
        if (resolvedDevice == null)
        {
            Log.Warning("BulkCircuitInsertBefore: CircuitDevice {Id} not found", circuitDeviceIdToInsertBefore);
            return 0;
        }

        var uniqueCircuitIds = devices.Select(d => d.CircuitId).Distinct().ToList();
        // Mixed circuits throw ArgumentException before any row is changed. Because the selection
        // is non-empty, exactly one circuit id remains after this check.
        if (uniqueCircuitIds.Count > 1)
        {
            throw new ArgumentException(
                $"All selected devices must be in the same circuit; found {uniqueCircuitIds.Count} different circuits: {string.Join(", ", uniqueCircuitIds)}.",
                nameof(devices));
        }

        // The target circuit comes from the referenced device, and the selection must match it or
        // the next check throws.
        var circuitId = resolvedDevice.CircuitId;
        if (uniqueCircuitIds.Count == 1 && uniqueCircuitIds[0] != circuitId)
        {
            throw new ArgumentException(
                $"Selected devices circuit ({uniqueCircuitIds[0]}) does not match referenced device's circuit ({circuitId}).",
                nameof(devices));
        }

        // referencedSequence is the slot for the next new row and moves up by one after each
        // insert. The branch values are copied onto every new row.
        var referencedSequence = resolvedDevice.MasterSequence;
        var referencedBranchCircuitDeviceId = resolvedDevice.BranchCircuitDeviceId;
        var referencedBranchNo = resolvedDevice.BranchNo;
        var referencedBranchNoLocked = resolvedDevice.BranchNoLocked;
        int inserted = 0;
        var circuitsToSort = new HashSet<Guid>();
        // These tracked rows, without the origin and EOL rows, are the only ones whose
        // MasterSequence is shifted. Edits to them are saved by the final SaveChanges.
        var circuitDevicesInCircuit = context.CircuitDevices
            .Where(cd => cd.CircuitId == circuitId && !cd.IsOrigin && !cd.IsEol)
            .ToList();
        var orderedDevices = devices.OrderBy(d => d.CircuitId);
        foreach (var (circuitIdFromList, entityHandle, drawingId) in orderedDevices)
        {
            var entity = context.EntitiesTables.AsNoTracking().FirstOrDefault(e =>
                e.DrawingId == drawingId && e.EntityHandle == entityHandle);
            if (entity == null)
            {
                Log.Warning("BulkCircuitInsertBefore: entity not found for EntityHandle {EntityHandle}, DrawingId {DrawingId}, skip", drawingId, entityHandle);
                continue;
            }

            var deviceId = entity.DeviceId;
            var existing = context.CircuitDevices.AsNoTracking()
                .FirstOrDefault(cd => cd.CircuitId == circuitId && cd.IsOrigin);
            if (existing != null && existing.DrawingId == drawingId && existing.EntityHandle == entityHandle)
            {
                Log.Debug("BulkCircuitInsertBefore: entity already connected in this circuit, skip");
                continue;
            }

            // Every listed row at or past the insertion slot moves up one to free it. With the
            // reference at 5 and rows 5, 6, 7, the first insert shifts them to 6, 7, 8 and takes
            // 5. The second shifts them to 7, 8, 9 and takes 6, so the new rows keep selection
            // order before the referenced device.
            foreach (var cd in circuitDevicesInCircuit.Where(x => x.MasterSequence >= referencedSequence))
            {
                cd.MasterSequence += 1;
            }

            var excludeTypeIds = GetExcludedDeviceTypeIdsFromTracker(context, drawingId, entityHandle);
            var candidates = ConnectCandidateResolver.ResolveCandidates(context, circuitId, drawingId, entityHandle, deviceId, excludeTypeIds);
            if (candidates.Count == 0)
            {
                Log.Debug("BulkCircuitInsertBefore: no candidates for DeviceId {DeviceId}, CircuitId {CircuitId}, skip", deviceId, circuitId);
                continue;
            }

            var chosen = TryDequeueFromQueue(candidates, deviceTypeQueues, circuitId, drawingId, entityHandle, "BulkCircuitInsertBefore");
            if (chosen == null)
                continue;

            // The new row takes the referenced device's BranchCircuitDeviceId, BranchNo and
            // BranchNoLocked, so it sits on the same branch as the device it precedes.
            var newCircuitDevice = new CircuitDevice
            {
                CircuitDeviceId = Guid.NewGuid(),
                CircuitId = circuitId,
                DeviceId = deviceId,
                DrawingId = drawingId,
                EntityHandle = entityHandle,
                DeviceTypeId = chosen.DeviceTypeId,
                LimitId = chosen.LimitId,
                TypeId = chosen.TypeId,
                MasterSequence = referencedSequence,
                Sequence = 0,
                IsEol = false,
                IsOrigin = false,
                OverideAddress = false,
                OverrideLength = false,
                BranchCircuitDeviceId = referencedBranchCircuitDeviceId,
                BranchNo = referencedBranchNo,
                BranchNoLocked = referencedBranchNoLocked
            };
            context.CircuitDevices.Add(newCircuitDevice);
            inserted++;
            circuitsToSort.Add(circuitId);
            // The new row joins the in-memory list, so it is covered by any later shift test in
            // this call.
            circuitDevicesInCircuit.Add(newCircuitDevice);
            // Moving the slot up makes the next selected device land right after this one.
            referencedSequence++;
            var circuitForLock = context.Circuits.AsNoTracking().FirstOrDefault(c => c.CircuitId == circuitId);
            if (circuitForLock?.LockAddresses == true)
                Log.Debug("BulkCircuitInsertBefore: Circuit address will be recalculated later due to AutoUpdateDrawing (device inserted, LockAddresses=true)");
        }

        if (inserted > 0)
        {
            context.SaveChanges();
            Log.Information("BulkCircuitInsertBefore: inserted {Count} CircuitDevices", inserted);
        }

        if (inserted > 0) zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        if (inserted > 0) LayoutCache.RefreshLabelCommandsShared(circuitsToSort.ToList(), null, null);
        return inserted;
    }

    /// <summary>Bulk branch: like BulkCircuitConnect but each device gets the BranchCircuitDeviceId and BranchNo given with it.</summary>
    public static int BulkCircuitBranch(
        WorkingDbModel context,
        List<(Guid CircuitId, string EntityHandle, Guid DrawingId, Guid? PrimaryCircuitDeviceId, int? BranchNo)> devices,
        IReadOnlyDictionary<ConnectionKey, IReadOnlyList<Guid>>? chosenDeviceTypes = null)
    {
        if (devices == null || !devices.Any())
            return 0;

        int inserted = 0;
        var circuitsToSort = new HashSet<Guid>();
        var deviceTypeQueues = BuildDeviceTypeQueues(chosenDeviceTypes);
        // As in BulkCircuitConnect, sequence numbers continue from the table-wide maximum plus
        // one.
        int nextSequence = (context.CircuitDevices.Max(cd => (int?)cd.MasterSequence) ?? 0) + 1;

        foreach (var (circuitId, entityHandle, drawingId, primaryCircuitDeviceId, branchNo) in devices.OrderBy(d => d.CircuitId))
        {
            var entity = context.EntitiesTables.AsNoTracking().FirstOrDefault(e =>
                e.DrawingId == drawingId && e.EntityHandle == entityHandle);
            if (entity == null)
            {
                Log.Warning("BulkCircuitBranch: entity not found for EntityHandle {EntityHandle}, DrawingId {DrawingId}, skip", drawingId, entityHandle);
                continue;
            }

            var deviceId = entity.DeviceId;
            var existing = context.CircuitDevices.AsNoTracking()
                .FirstOrDefault(cd => cd.CircuitId == circuitId && cd.IsOrigin);
            if (existing != null && existing.DrawingId == drawingId && existing.EntityHandle == entityHandle)
            {
                Log.Debug("BulkCircuitBranch: entity already connected in this circuit, skip");
                continue;
            }

            var excludeTypeIds = GetExcludedDeviceTypeIdsFromTracker(context, drawingId, entityHandle);
            var candidates = ConnectCandidateResolver.ResolveCandidates(context, circuitId, drawingId, entityHandle, deviceId, excludeTypeIds);
            if (candidates.Count == 0)
            {
                Log.Debug("BulkCircuitBranch: no candidates for DeviceId {DeviceId}, CircuitId {CircuitId}, skip", deviceId, circuitId);
                continue;
            }

            var chosen = TryDequeueFromQueue(candidates, deviceTypeQueues, circuitId, drawingId, entityHandle, "BulkCircuitBranch");
            if (chosen == null)
                continue;

            // BranchNo and BranchCircuitDeviceId come from the tuple as given and may be null.
            var newCircuitDevice = new CircuitDevice
            {
                CircuitDeviceId = Guid.NewGuid(),
                CircuitId = circuitId,
                DeviceId = deviceId,
                DrawingId = drawingId,
                EntityHandle = entityHandle,
                DeviceTypeId = chosen.DeviceTypeId,
                LimitId = chosen.LimitId,
                TypeId = chosen.TypeId,
                MasterSequence = nextSequence,
                Sequence = 0,
                IsEol = false,
                IsOrigin = false,
                OverideAddress = false,
                OverrideLength = false,
                BranchNo = branchNo,
                BranchCircuitDeviceId = primaryCircuitDeviceId
            };
            context.CircuitDevices.Add(newCircuitDevice);
            inserted++;
            circuitsToSort.Add(circuitId);
            nextSequence++;
            var circuitForLock = context.Circuits.AsNoTracking().FirstOrDefault(c => c.CircuitId == circuitId);
            if (circuitForLock?.LockAddresses == true)
                Log.Debug("BulkCircuitBranch: Circuit address will be recalculated later due to AutoUpdateDrawing (device inserted, LockAddresses=true)");
        }

        if (inserted > 0)
        {
            context.SaveChanges();
            Log.Information("BulkCircuitBranch: inserted {Count} CircuitDevices", inserted);
        }

        if (inserted > 0) zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
        if (inserted > 0) LayoutCache.RefreshLabelCommandsShared(circuitsToSort.ToList(), null, null);
        return inserted;
    }

    /// <summary>
    /// Collects every DeviceTypeId this entity already holds in any circuit. The database query is
    /// untracked and sees only saved rows.
    /// </summary>
    internal static HashSet<Guid?> GetExcludedDeviceTypeIdsFromTracker(WorkingDbModel context, Guid drawingId, string entityHandle)
    {
        var set = context.CircuitDevices.AsNoTracking()
            .Where(cd => cd.DrawingId == drawingId && cd.EntityHandle == entityHandle)
            .Select(cd => cd.DeviceTypeId)
            .ToHashSet();
        // Rows added but not yet saved exist only in the change tracker, so they are merged in
        // here. Without this step, two tuples for one entity in one call could be given the same
        // device type.
        set.UnionWith(context.ChangeTracker.Entries<CircuitDevice>()
            .Where(t => t.State == EntityState.Added && t.Entity.DrawingId == drawingId && t.Entity.EntityHandle == entityHandle)
            .Select(t => t.Entity.DeviceTypeId));
        return set;
    }

    /// <summary>
    /// A null map returns null, which makes TryDequeueFromQueue fall back to the first candidate.
    /// Each list is copied into a new Queue, so dequeuing does not change the caller's lists.
    /// </summary>
    private static Dictionary<ConnectionKey, Queue<Guid>>? BuildDeviceTypeQueues(
        IReadOnlyDictionary<ConnectionKey, IReadOnlyList<Guid>>? chosenDeviceTypes)
    {
        return chosenDeviceTypes?.ToDictionary(
            kvp => kvp.Key,
            kvp => new Queue<Guid>(kvp.Value));
    }

    /// <summary>
    /// Picks the device type for one (circuit, drawing, handle) key. If queues exist and hold this
    /// key, the next queued type is taken. For example, a key mapped to [A, B] yields A for its
    /// first tuple, B for its second and null for a third. Keys without an entry use the resolver's
    /// first candidate.
    /// </summary>
    private static ConnectCandidate? TryDequeueFromQueue(
        List<ConnectCandidate> candidates,
        Dictionary<ConnectionKey, Queue<Guid>>? deviceTypeQueues,
        Guid circuitId,
        Guid drawingId,
        string entityHandle,
        string operationName)
    {
        if (deviceTypeQueues != null && deviceTypeQueues.TryGetValue(
                new ConnectionKey(circuitId, drawingId, entityHandle), out var queue))
        {
            // An exhausted queue returns null so the tuple is skipped rather than falling back to
            // the first candidate.
            if (queue.Count == 0)
                return null;

            // The id is dequeued before the match, so it is used up even when no candidate has
            // that type.
            var deviceTypeId = queue.Dequeue();
            var chosen = candidates.FirstOrDefault(c => c.DeviceTypeId == deviceTypeId);
            if (chosen != null)
                return chosen;
            Log.Warning("{Op}: chosen DeviceTypeId {Id} not in candidates for device {EntityHandle} in drawing {DrawingId}; skip", operationName, deviceTypeId, entityHandle, circuitId);
            return null;
        }

        // Every caller returns early when the list is empty, so index 0 exists here.
        return candidates[0];
    }
}
