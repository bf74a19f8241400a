/*
 * Assigns numeric addresses to the devices of each circuit and keeps the results in an in-memory
 * map from circuit device ID to DeviceAddress. ComputeAllAddresses snapshots the cache into lookup
 * dictionaries, runs ComputeCircuitAddresses for every circuit, then drops the snapshot.
 * GetDeviceAddress computes a single circuit on demand when an entry is absent. For each circuit,
 * devices become planned candidates with a start address, step and quantity. Addresses held by
 * linked passthrough circuits and by locks are reserved, and locked devices are placed before free
 * ones for each limit type. The grouped results then replace the circuit's old entries, and only
 * _addresses is guarded by _lock.
 */
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Diagnostics;

namespace AlriMex.EntityCache.Sequencing;

/// <summary>
/// Persistent address sequencer layered over <see cref="ProjectCache"/>.
/// Computes and caches address assignments per circuit device, producing
/// <see cref="DeviceAddress"/> records that persist across calculation cycles.
///
/// During a full recompute the circuit devices, circuit limits and locked
/// addresses are held in lookup dictionaries.
/// </summary>
public class AddressSequencer
{
    /// <summary>
    /// Source of every circuit, device, limit, locked address and entity read here. The lookup
    /// helpers fall back to it whenever the snapshot dictionaries are null or lack a key.
    /// </summary>
    private readonly ProjectCache _cache;

    /// <summary>Dictionary mapping circuit ID to list of circuit devices. Built once per full recompute.</summary>
    private Dictionary<Guid, List<CachedEntity<CircuitDevice>>>? _cachedCircuitDevices;
    /// <summary>Dictionary mapping circuit ID to list of circuit limits.</summary>
    private Dictionary<Guid, List<CachedEntity<CircuitLimit>>>? _cachedCircuitLimits;
    /// <summary>Dictionary mapping locked address's circuit device ID to the locked address.</summary>
    private Dictionary<Guid, CachedEntity<LockedAddress>>? _cachedLockedAddresses;
    /// <summary>Dictionary for O(1) lookup by (DrawingId, EntityHandle).</summary>
    private Dictionary<(Guid DrawingId, string EntityHandle), CachedEntity<CircuitDevice>>? _cachedCircuitDevicesByHandle;
    /// <summary>Dictionary mapping (drawingId, entityHandle) to matching circuit devices across all circuits.</summary>
    private Dictionary<(Guid DrawingId, string EntityHandle), List<CachedEntity<CircuitDevice>>>? _cachedCircuitDevicesByDrawingAndHandle;

    /// <summary>
    /// Holds all computed addresses, keyed by circuit device ID.
    /// Thread-safe via explicit lock (ConcurrentDictionary not needed for this access pattern).
    /// </summary>
    private readonly Dictionary<Guid, DeviceAddress> _addresses = new();

    /// <summary>
    /// Guards only _addresses. The computation itself runs outside the lock, which is taken briefly
    /// for each read, removal or write of the map.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Constructs a new AddressSequencer bound to the given ProjectCache.
    /// </summary>
    public AddressSequencer(ProjectCache cache, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>
    /// Builds cache dictionaries for efficient lookups during full recompute.
    /// Called once at the start of ComputeAllAddresses.
    /// </summary>
    private void BuildCacheDictionaries()
    {
        // Times the whole build so the summary log line can report how long the snapshot took.
        var sw = Stopwatch.StartNew();

        // Read once so the same device list feeds the grouping by circuit and both drawing/handle
        // dictionaries. The single-device handle dictionary skips blank handles and keeps the
        // first device per pair. The multi-value one keeps every device per pair, blank handles
        // included.
        var allCircuitDevices = _cache.CircuitDevices.GetAll().ToList();
        
        // Group circuit devices by CircuitId
        _cachedCircuitDevices = allCircuitDevices
            .GroupBy(cd => cd.Entity.CircuitId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Limits are grouped by circuit. A circuit with no limits has no key, and its lookups fall
        // back to a cache scan.
        _cachedCircuitLimits = _cache.CircuitLimits.GetAll()
            .GroupBy(cl => cl.Entity.CircuitId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Group locked addresses by circuit device
        var allLockedAddresses = _cache.LockedAddresses.GetAll();
        // Only the first locked address per circuit device is kept. Any further lock under the
        // same ID is not seen through this lookup.
        _cachedLockedAddresses = allLockedAddresses
            .Where(la => la.Entity.CircuitDeviceId.HasValue)
            .GroupBy(la => la.Entity.CircuitDeviceId!.Value)
            .ToDictionary(g => g.Key, g => g.First());
        
        // Build handle dictionary for O(1) lookups
        _cachedCircuitDevicesByHandle = allCircuitDevices
            .Where(cd => !string.IsNullOrWhiteSpace(cd.Entity.EntityHandle))
            .GroupBy(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle!))
            .ToDictionary(g => g.Key, g => g.First());

        // Build multi-value dictionary for drawing+handle lookups (for passthrough)
        _cachedCircuitDevicesByDrawingAndHandle = allCircuitDevices
            .GroupBy(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle!))
            .ToDictionary(g => g.Key, g => g.ToList());

        sw.Stop();
        // The counts are of dictionary keys (circuits, locked circuit device IDs, distinct
        // drawing/handle pairs), not of cached rows.
        Log.Information("Built cache dictionaries for address sequencing in {Ms}ms. Circuit devices: {Count}, Circuit limits: {LimitCount}, Locked: {LockCount}, Handle dict: {HandleCount}, DrawingHandle dict: {DrawingHandleCount}",
            sw.ElapsedMilliseconds, _cachedCircuitDevices.Count, _cachedCircuitLimits.Count,
            _cachedLockedAddresses.Count, _cachedCircuitDevicesByHandle.Count, _cachedCircuitDevicesByDrawingAndHandle.Count);
    }

    /// <summary>
    /// Gets circuit devices - from cache or filters directly.
    /// </summary>
    private List<CachedEntity<CircuitDevice>> GetCircuitDevices(Guid circuitId)
    {
        // The snapshot is used only while ComputeAllAddresses has it built. A circuit absent from
        // the snapshot still falls through to a full scan of the cache. The returned list may be
        // the one held in the snapshot, and every caller here only reads it.
        if (_cachedCircuitDevices != null && _cachedCircuitDevices.TryGetValue(circuitId, out var devices))
            return devices;
        return _cache.CircuitDevices.GetAll().Where(cd => cd.Entity.CircuitId == circuitId).ToList();
    }

    /// <summary>
    /// Gets circuit limits - from cache or filters directly.
    /// </summary>
    private List<CachedEntity<CircuitLimit>> GetCircuitLimits(Guid circuitId)
    {
        // Same snapshot-or-scan rule as GetCircuitDevices, returning limits whose CircuitId
        // matches.
        if (_cachedCircuitLimits != null && _cachedCircuitLimits.TryGetValue(circuitId, out var limits))
            return limits;
        return _cache.CircuitLimits.GetAll().Where(cl => cl.Entity.CircuitId == circuitId).ToList();
    }

    /// <summary>
    /// Gets locked address for a circuit device - from cache or filters directly.
    /// </summary>
    private LockedAddress? GetLockedAddress(Guid circuitId)
    {
        // The argument is compared with CircuitDeviceId, and every caller passes a circuit device
        // ID. On the scan path the first lock row with that ID wins, as in the snapshot.
        if (_cachedLockedAddresses != null && _cachedLockedAddresses.TryGetValue(circuitId, out var la))
            return la?.Entity;
        return _cache.LockedAddresses.GetAll().FirstOrDefault(la => la.Entity.CircuitDeviceId == circuitId)?.Entity;
    }

    /// <summary>
    /// Gets circuit device by drawing and entity handle.
    /// </summary>
    private CircuitDevice? GetCircuitDeviceByHandle(Guid drawingId, string entityHandle)
    {
        // The snapshot keeps the first device per drawing/handle pair, and the scan path also
        // returns the first match in cache order.
        if (_cachedCircuitDevicesByHandle != null && _cachedCircuitDevicesByHandle.TryGetValue((drawingId, entityHandle), out var cd))
            return cd?.Entity;
        return _cache.CircuitDevices.GetAll()
            .FirstOrDefault(c => c.Entity.DrawingId == drawingId && c.Entity.EntityHandle == entityHandle)?.Entity;
    }

    /// <summary>
    /// Gets circuit devices by drawing and entity handle.
    /// </summary>
    private List<CachedEntity<CircuitDevice>> GetCircuitDevicesByDrawingAndHandle(Guid drawingId, string entityHandle)
    {
        // Returns every circuit device on the same drawing entity, in any circuit and deleted or
        // not. The passthrough logic uses this to find the circuits a physical device belongs to.
        // Callers filter out deleted rows and their own circuit themselves.
        if (_cachedCircuitDevicesByDrawingAndHandle != null && _cachedCircuitDevicesByDrawingAndHandle.TryGetValue((drawingId, entityHandle), out var devices))
            return devices;
        return _cache.CircuitDevices.GetAll()
            .Where(c => c.Entity.DrawingId == drawingId && c.Entity.EntityHandle == entityHandle)
            .ToList();
    }

    /// <summary>
    /// Clears cache dictionaries after use.
    /// </summary>
    private void ClearCacheDictionaries()
    {
        // Dropping the snapshot makes every later lookup read the live cache again, so on-demand
        // computes after a full recompute see current data.
        _cachedCircuitDevices = null;
        _cachedCircuitLimits = null;
        _cachedLockedAddresses = null;
        _cachedCircuitDevicesByHandle = null;
        _cachedCircuitDevicesByDrawingAndHandle = null;
    }

    /// <summary>
    /// Retrieves the computed address for a specific circuit device.
    /// </summary>
    /// <param name="circuitDeviceId">Circuit device identifier.</param>
    /// <returns>The device address, or null if not yet computed.</returns>
    public DeviceAddress? GetDeviceAddress(Guid circuitDeviceId)
    {
        // Fast path: an already computed address is returned under the lock without touching the
        // cache.
        lock (_lock)
        {
            if (_addresses.TryGetValue(circuitDeviceId, out var addr))
                return addr;
        }

        // Try to compute this circuit's addresses on-demand
        var circuitDevice = _cache.CircuitDevices.Get(circuitDeviceId);
        // On a miss the whole circuit is computed, not just this device, so later lookups for its
        // siblings hit the map. ComputeCircuitAddresses logs and swallows its own exceptions, so a
        // failure ends here with null.
        if (circuitDevice != null)
        {
            ComputeCircuitAddresses(circuitDevice.Entity.CircuitId);
            // Looked up again because the compute can leave no entry, for example when the
            // device's entity is marked missing or erased and the device was skipped.
            lock (_lock)
            {
                if (_addresses.TryGetValue(circuitDeviceId, out var addr))
                    return addr;
            }
        }
        // Null for IDs unknown to the cache and for devices that received no address.
        return null;
    }

    /// <summary>
    /// Returns all computed addresses for devices belonging to a specific circuit.
    /// </summary>
    /// <param name="circuitId">Circuit identifier.</param>
    /// <returns>Read-only collection of device addresses.</returns>
    public IEnumerable<DeviceAddress> GetCircuitAddresses(Guid circuitId)
    {
        // ToList runs inside the lock, so the caller gets a separate list that later recomputes do
        // not alter.
        lock (_lock)
        {
            return _addresses.Values.Where(a => a.CircuitId == circuitId).ToList();
        }
    }

    /// <summary>
    /// Recomputes all device addresses for every cached circuit.
    /// Called after Calculate and Sync to ensure addresses are up to date.
    /// Builds cache dictionaries first for efficient computation.
    /// </summary>
    public void ComputeAllAddresses()
    {
        // The circuit list is read before the snapshot is built. Every circuit, even one without
        // devices, is then recomputed, so stale entries of emptied circuits get cleared.
        var allCircuits = _cache.Circuits.GetAll().ToList();
        Log.Information("ComputeAllAddresses: starting for {Count} circuits", allCircuits.Count);

        try
        {
            // Built inside the try so the finally always drops the snapshot, even if a build or
            // compute step throws.
            BuildCacheDictionaries();

            int totalDevices = 0;
            int circuitsProcessed = 0;
            int circuitsSkipped = 0;

            foreach (var circuit in allCircuits)
            {
                var circuitId = circuit.Entity.CircuitId;
                // Counted only for the summary log. The count does not decide whether the circuit
                // is computed.
                var deviceCount = GetCircuitDevices(circuitId).Count(cd => !cd.Entity.IsDeleted);
                if (deviceCount > 0)
                {
                    circuitsProcessed++;
                    totalDevices += deviceCount;
                }
                else
                {
                    circuitsSkipped++;
                }
                // Receiving circuits delegate to their source here, so a source circuit can be
                // computed more than once in one pass, each time replacing its earlier result.
                ComputeCircuitAddresses(circuitId);
            }

            Log.Information("ComputeAllAddresses: done — {TotalDevices} devices in {Circuits} circuits, {Skipped} circuits without devices",
                totalDevices, circuitsProcessed, circuitsSkipped);
        }
        finally
        {
            // Restores live-cache lookups for any on-demand compute that follows.
            ClearCacheDictionaries();
        }
    }

    /// <summary>
    /// Computes and persists addresses for all devices in the specified circuit.
    /// Uses the cache-backed circuit device list.
    /// Optionally accepts a dbContext to reload the locked addresses first.
    /// </summary>
    /// <param name="circuitId">Circuit to compute.</param>
    /// <param name="dbContext">Optional database context for reloading locked addresses.</param>
    public void ComputeCircuitAddresses(Guid circuitId, WorkingDbModel? dbContext = null)
    {
        // Any exception inside is logged and swallowed. A circuit that fails before
        // RemoveStaleAddresses keeps its old entries, and one that fails after it has none until
        // the next compute.
        try
        {
            // Reload locked addresses from DB if dbContext is provided (ensures fresh data after Calculate/Sync)
            if (dbContext != null)
                _cache.ReloadLockedAddresses(dbContext);

            // Starts with the circuit's own live devices in MasterSequence order, each marked
            // Origin 0.
            var candidates = new List<PlannedAddress>();
            CollectCandidateData(circuitId, candidates);

            var assignedAddresses = new List<AssignedAddress>();
            // Collects every address that free assignment must avoid: linked passthrough
            // addresses, locked addresses and each address handed out during this run.
            var usedAddresses = new List<AddressTriplet>();
            // Holds the IDs of this circuit's limit types whose LimitType enables passthrough
            // addressing. An empty list turns every passthrough step below into a no-op.
            var passthroughSourceCircuitIds = GetPassthroughLimits(circuitId);
            if (passthroughSourceCircuitIds.Any())
            {
                Log.Information("Circuit {CircuitId}: found {Count} passthrough limit types",
                    circuitId, passthroughSourceCircuitIds.Count);
            }

            // Reserves addresses already held for those limit types by circuits of other assembly
            // configurations that share a drawing entity with this circuit's first plain device.
            CollectPassthroughCandidates(circuitId, passthroughSourceCircuitIds, usedAddresses);

            // A receiving circuit does not number itself. The shared sequence is computed from the
            // source circuit, and this call returns without touching this circuit's own entries.
            var isReceiver = IsReceivingSideCircuit(circuitId, passthroughSourceCircuitIds);
            if (isReceiver)
            {
                var sourceCircuitId = FindSourceCircuitForReceiver(circuitId, passthroughSourceCircuitIds);
                if (sourceCircuitId.HasValue)
                {
                    Log.Information("Circuit {CircuitId} is a passthrough receiving circuit. Delegating to source circuit {SourceId} for unified numbering.",
                        circuitId, sourceCircuitId.Value);
                    // Recursively compute from the source circuit instead
                    // Pass dbContext through so locked addresses are freshly loaded from DB
                    ComputeCircuitAddresses(sourceCircuitId.Value, dbContext);
                }
                else
                {
                    Log.Warning("Circuit {CircuitId} appears to be a receiver but could not find source circuit", circuitId);
                }
                // Returns even when no source was found, so such a circuit keeps whatever
                // addresses it had.
                return;
            }

            // Circuits that pull linked devices in skip these two reservations. Other circuits
            // avoid the addresses that their linked and second-hop circuits hold for the
            // passthrough types.
            if (!IsPassthroughCircuit(circuitId, passthroughSourceCircuitIds))
            {
                CollectPassthroughLimits(circuitId, passthroughSourceCircuitIds, usedAddresses);
                LoadPassthroughAddressesForDependentCircuits(circuitId, passthroughSourceCircuitIds, usedAddresses);
            }

            if (passthroughSourceCircuitIds.Any())
            {
                // Appends devices of linked circuits as Origin 1 candidates filed under this
                // circuit's ID, so they are numbered within this circuit's sequence.
                ComputePassthroughAddresses(circuitId, passthroughSourceCircuitIds, candidates);
            }

            // With no candidates, the circuit's old entries are cleared and nothing new is
            // written.
            if (!candidates.Any())
            {
                ClearCircuitAddresses(circuitId);
                Log.Verbose("ComputeCircuitAddresses: circuit {CircuitId} has no addressing devices", circuitId);
                return;
            }

            // Each limit type is numbered on its own. Types are taken in order of first appearance
            // in the candidate list.
            var uniqueDeviceTypes = candidates.Select(c => c.TypeId).Distinct().ToList();

            // Locks are reserved before any assignment, so free devices skip them even when the
            // locked device is not among the candidates.
            CollectLockedUsedAddresses(circuitId, usedAddresses);

            foreach (var deviceTypeId in uniqueDeviceTypes)
            {
                // For passthrough types, collisions are checked against entries of every circuit
                // in the lists, not only this one.
                var isPassthroughType = passthroughSourceCircuitIds.Contains(deviceTypeId);
                // Locked candidates of the type are placed first, so the dynamic pass that follows
                // sees their addresses as taken.
                AssignLockedAddresses(circuitId, deviceTypeId, candidates, assignedAddresses, usedAddresses, isPassthroughType);
                AssignDynamicAddresses(circuitId, deviceTypeId, candidates, assignedAddresses, usedAddresses, isPassthroughType);
            }

            // Runs after assignment and before persisting. The circuit's entries and those of
            // pulled-in devices are dropped, then rewritten from assignedAddresses.
            RemoveStaleAddresses(circuitId, candidates);

            PersistAddresses(assignedAddresses);

            Log.Debug("ComputeCircuitAddresses: circuit {CircuitId}: {Count} devices planned, {AssignedCount} addresses assigned",
                circuitId, candidates.Count, assignedAddresses.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ComputeCircuitAddresses: failed for circuit {CircuitId}", circuitId);
        }
    }

    /// <summary>
    /// Returns the type's address quantity only when it exceeds 1 and the DeviceTypes entry has
    /// UseSubPointAddressing set; every other case yields 1. For example, quantity 4 with the flag
    /// gives 4, and quantity 4 without it gives 1. Quantity 0 or a negative value also gives 1. A
    /// type ID absent from the cache is warned about when its quantity exceeds 1. partNo and
    /// location only feed the log messages.
    /// </summary>
    private int ApplySubAddressScaling(Guid circuitDeviceId, Guid? deviceTypeId, int addressQuantity, string partNo, string location)
    {
        var deviceType = deviceTypeId.HasValue ? _cache.DeviceTypes.Get(deviceTypeId.Value)?.Entity : null;
        if (deviceTypeId.HasValue && deviceType == null && addressQuantity > 1)
        {
            Log.Warning("ApplySubAddressScaling: {Location} circuit device {CdId} device type {DevType} (partNo={PartNo}, typeQty={TypeQty}) not found in cache; falling back to 1 addr",
                location, circuitDeviceId, deviceTypeId.Value, partNo, addressQuantity);
        }
        var scaled = addressQuantity > 1 && (deviceType?.UseSubPointAddressing ?? false) ? addressQuantity : 1;
        if (scaled == 1 && addressQuantity > 1)
        {
            Log.Debug("ApplySubAddressScaling: {Location} circuit device {CdId} typeQty={TypeQty} but using={Using} partNo={PartNo} — fallback to 1",
                location, circuitDeviceId, addressQuantity, deviceType?.UseSubPointAddressing, partNo);
        }
        return scaled;
    }

    /// <summary>
    /// Delegates to the cache's resolution from the circuit device's DeviceTypeId and the device
    /// found through the entity.
    /// </summary>
    private DeviceTable? ResolveEffectiveDeviceTable(Guid? deviceTypeId, DeviceTable? deviceTable)
    {
        return _cache.ResolveEffectiveDeviceTable(deviceTypeId, deviceTable);
    }

    /// <summary>
    /// Builds one PlannedAddress per live device of the circuit, taking addressing parameters from
    /// the limit type, the matching circuit limit and the resolved device table.
    /// </summary>
    private void CollectCandidateData(Guid circuitId, List<PlannedAddress> candidates)
    {
        var circuitDevices = GetCircuitDevices(circuitId);

        // Ordering by MasterSequence fixes the candidate order and SortKey, which later decide who
        // gets the lower free addresses.
        foreach (var circuitDeviceEntry in circuitDevices.Where(cd => !cd.Entity.IsDeleted).OrderBy(cd => cd.Entity.MasterSequence).ToList())
        {
            var circuitDevice = circuitDeviceEntry.Entity;

            // A device whose entity is not in the cache is still planned. Only entities flagged
            // missing or erased are skipped.
            var entity = _cache.Entities.Get((circuitDevice.DrawingId, circuitDevice.EntityHandle))?.Entity;
            if (entity != null && entity.IsMissing == true)
                continue;
            // Skip erased entities
            if (entity != null && entity.IsErased == true)
                continue;

            var device = entity != null ? _cache.Devices.Get(entity.DeviceId)?.Entity : null;
            var deviceType = ResolveEffectiveDeviceTable(circuitDevice.DeviceTypeId, device);

            // The device is still planned after this warning, using only what its DeviceTypeId
            // resolves to.
            if (entity != null && device == null)
            {
                Log.Warning("CollectCandidateData: circuit device {CdId} references device {DeviceId} not found in cache ({DeviceCount} devices cached)",
                    circuitDevice.CircuitDeviceId, entity.DeviceId, _cache.Devices.GetAll().Count());
            }

            var limitType = circuitDevice.TypeId.HasValue ? _cache.LimitTypes.Get(circuitDevice.TypeId.Value)?.Entity : null;
            var lockedAddress = GetLockedAddress(circuitDevice.CircuitDeviceId);

            // The start comes from the circuit limit of the same type when that limit has an
            // override, otherwise it is 1.
            var baseAddress = GetCircuitOrLimitStartAddress(circuitId, circuitDevice.TypeId);
            var step = 1;
            // An odd-only limit type moves an even start up by one and steps by 2, so start 4
            // gives 5, 7, 9. Even-only moves start 1 to 2, giving 2, 4, 6. With both flags set or
            // neither, the step stays 1.
            if (limitType != null)
            {
                if (limitType.AddressOdd == true && limitType.AddressEven != true)
                {
                    if (baseAddress % 2 == 0) baseAddress++;
                    step = 2;
                }
                else if (limitType.AddressOdd != true && limitType.AddressEven == true)
                {
                    if (baseAddress % 2 != 0) baseAddress++;
                    step = 2;
                }
            }

            // A missing device table counts as one address.
            var addressQuantity = deviceType?.AddressQuantity ?? 1;
            var scaledQty = ApplySubAddressScaling(circuitDevice.CircuitDeviceId, circuitDevice.DeviceTypeId, addressQuantity, deviceType?.PartNo ?? "?", "collect");
            // usingLocal only feeds the log. The candidate below reads the entity flag again
            // directly.
            var usingLocal = entity?.ApplySubAddressing ?? false;
            if (scaledQty > 1)
            {
                Log.Debug("CollectCandidateData: circuitDevice {CdId} using qty {Qty}, usingLocal={UsingLocal}, partNo={PartNo}",
                    circuitDevice.CircuitDeviceId, scaledQty, usingLocal, deviceType?.PartNo ?? "?");
            }

            // Own devices get SortKey equal to their MasterSequence, so pulled-in devices with
            // fractional keys can slot between them. SubAddressStart defaults to 1 when no device
            // table gives one.
            var candidate = new PlannedAddress
            {
                CircuitId = circuitDevice.CircuitId,
                CircuitDeviceId = circuitDevice.CircuitDeviceId,
                DrawingId = circuitDevice.DrawingId,
                EntityHandle = circuitDevice.EntityHandle,
                TypeId = circuitDevice.TypeId.GetValueOrDefault(),
                MasterSequence = circuitDevice.MasterSequence,
                AddressQuantity = scaledQty,
                LockedAddress = lockedAddress?.Address,
                ApplySubAddressing = entity?.ApplySubAddressing ?? false,
                StartAddress = baseAddress,
                Step = step,
                SubAddressStart = deviceType?.PnlSubAddressStart ?? 1,
                SortKey = (decimal)circuitDevice.MasterSequence,
                Origin = 0
            };

            candidates.Add(candidate);
        }
    }

    /// <summary>
    /// Only the first circuit limit with a matching TypeId is consulted. A device without a type
    /// always starts at 1.
    /// </summary>
    private int GetCircuitOrLimitStartAddress(Guid circuitId, Guid? deviceTypeId)
    {
        if (!deviceTypeId.HasValue)
            return 1;

        var circuitLimit = GetCircuitLimits(circuitId).FirstOrDefault(cl => cl.Entity.TypeId == deviceTypeId)?.Entity;
        if (circuitLimit != null)
        {
            if (circuitLimit.AddressStartOverride.HasValue)
                return circuitLimit.AddressStartOverride.Value;
        }

        return 1;
    }

    /// <summary>
    /// Returns a list of passthrough limit type IDs for the given circuit.
    /// Devices with these limit types follow passthrough rules and share
    /// their address sequence with the linked circuits of the same device.
    /// </summary>
    private List<Guid> GetPassthroughLimits(Guid circuitId)
    {
        // A circuit with two limits of the same passthrough type lists it twice. Callers only test
        // emptiness and membership, or log the count.
        var result = new List<Guid>();
        foreach (var cl in GetCircuitLimits(circuitId))
        {
            var limit = cl.Entity;
            if (limit.TypeId.HasValue)
            {
                var av = _cache.LimitTypes.Get(limit.TypeId.Value)?.Entity;
                // A limit type missing from the cache counts as not passthrough.
                if (av?.PassthroughAddressing ?? false)
                    result.Add(limit.TypeId.Value);
            }
        }
        return result;
    }

    /// <summary>
    /// Uses the circuit's first live device that is not marked passthrough. It continues only when
    /// that device's table, resolved for the circuit's assembly configuration, allows cross-type
    /// passthrough.
    /// </summary>
    private void CollectPassthroughCandidates(Guid circuitId, List<Guid> passthroughSourceCircuitIds, List<AddressTriplet> passthroughAddresses)
    {
        if (!passthroughSourceCircuitIds.Any())
            return;

        var currentCircuitDevice = GetCircuitDevices(circuitId)
            .FirstOrDefault(cd => !cd.Entity.IsDeleted && !cd.Entity.IsPassthrough)?.Entity;
        if (currentCircuitDevice == null)
        {
            return;
        }

        var currentEntity = _cache.Entities.Get((currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle))?.Entity;
        var currentDevice = currentEntity != null ? _cache.Devices.Get(currentEntity.DeviceId)?.Entity : null;
        var assemblyConfigId = _cache.Circuits.Get(circuitId)?.Entity?.AssemblyConfigurationId;
        currentDevice = _cache.ResolveEffectiveDeviceTableForAssemblyConfig(assemblyConfigId, currentDevice);
        if (currentDevice == null || currentDevice.PnlAllowCrossTypePassthrough != true)
        {
            return;
        }

        // Linked circuits are those holding a device on the same drawing entity but under a
        // different assembly configuration. Deleted rows are not filtered here.
        var linkedCircuitIds = GetCircuitDevicesByDrawingAndHandle(currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle)
            .Where(cd => _cache.Circuits.Get(cd.Entity.CircuitId)?.Entity?.AssemblyConfigurationId != assemblyConfigId)
            .Select(cd => cd.Entity.CircuitId)
            .Distinct()
            .ToList();

        foreach (var linkedCircuitId in linkedCircuitIds)
        {
            foreach (var typeId in passthroughSourceCircuitIds)
            {
                // The lock is held for each read of _addresses. Linked circuits contribute their
                // last computed results, so their addresses are reserved only if they were
                // computed earlier.
                lock (_lock)
                {
                    foreach (var address in _addresses.Values.Where(a => a.CircuitId == linkedCircuitId && a.TypeId == typeId).ToList())
                    {
                        passthroughAddresses.Add(new AddressTriplet
                        {
                            CircuitId = address.CircuitId,
                            TypeId = address.TypeId,
                            Address = address.Address
                        });
                    }
                }
            }
        }

        if (passthroughAddresses.Any())
        {
            Log.Information("CollectPassthroughCandidates: {Count} passthrough addresses reserved for circuit {CircuitId}",
                passthroughAddresses.Count, circuitId);
        }
    }

    /// <summary>
    /// Judges the circuit by its device with MasterSequence 0. It is a receiver when that device
    /// allows cross-type passthrough, a circuit of another assembly configuration shares its
    /// entity, and that circuit has a limit of one of this circuit's live passthrough types.
    /// Example: own passthrough types {A} and linked limits {A, B} give true, while linked limits
    /// {B} give false.
    /// </summary>
    private bool IsReceivingSideCircuit(Guid circuitId, List<Guid> passthroughSourceCircuitIds)
    {
        if (!passthroughSourceCircuitIds.Any())
            return false;

        var currentCircuitDevice = GetCircuitDevices(circuitId)
            .FirstOrDefault(cd => cd.Entity.MasterSequence == 0)
            ?.Entity;
        if (currentCircuitDevice == null)
            return false;

        var currentEntity = _cache.Entities.Get((currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle))?.Entity;
        var currentDevice = currentEntity != null ? _cache.Devices.Get(currentEntity.DeviceId)?.Entity : null;
        var assemblyConfigId = _cache.Circuits.Get(circuitId)?.Entity?.AssemblyConfigurationId;
        currentDevice = _cache.ResolveEffectiveDeviceTableForAssemblyConfig(assemblyConfigId, currentDevice);
        if (currentDevice?.PnlAllowCrossTypePassthrough != true)
            return false;

        var linkedCircuitIds = GetCircuitDevicesByDrawingAndHandle(currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle)
            .Where(c => _cache.Circuits.Get(c.Entity.CircuitId)?.Entity?.AssemblyConfigurationId != assemblyConfigId)
            .Select(c => c.Entity.CircuitId)
            .Distinct()
            .ToList();
        if (!linkedCircuitIds.Any())
            return false;

        // Counts only types that appear on live devices of this circuit and are also among its
        // passthrough limit types.
        var ownPassthroughTypeIds = GetCircuitDevices(circuitId)
            .Where(cd => !cd.Entity.IsDeleted && cd.Entity.TypeId.HasValue)
            .Select(cd => cd.Entity.TypeId!.Value)
            .Where(t => passthroughSourceCircuitIds.Contains(t))
            .Distinct()
            .ToHashSet();
        if (!ownPassthroughTypeIds.Any())
            return false;

        foreach (var linkedCircuitId in linkedCircuitIds)
        {
            var otherCircuitLimitTypeIds = GetCircuitLimits(linkedCircuitId)
                .Select(cl => cl.Entity.TypeId)
                .Where(t => t.HasValue)
                .Select(t => t!.Value)
                .ToHashSet();

            if (ownPassthroughTypeIds.Any(plt => otherCircuitLimitTypeIds.Contains(plt)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Applies the same tests as IsReceivingSideCircuit. Returns the first linked circuit that
    /// passes, in the order the drawing/handle lookup lists its devices, and null when any test
    /// fails.
    /// </summary>
    private Guid? FindSourceCircuitForReceiver(Guid circuitId, List<Guid> passthroughSourceCircuitIds)
    {
        if (!passthroughSourceCircuitIds.Any())
            return null;

        var currentCircuitDevice = GetCircuitDevices(circuitId)
            .FirstOrDefault(cd => cd.Entity.MasterSequence == 0)
            ?.Entity;
        if (currentCircuitDevice == null)
            return null;

        var currentEntity = _cache.Entities.Get((currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle))?.Entity;
        var currentDevice = currentEntity != null ? _cache.Devices.Get(currentEntity.DeviceId)?.Entity : null;
        var assemblyConfigId = _cache.Circuits.Get(circuitId)?.Entity?.AssemblyConfigurationId;
        currentDevice = _cache.ResolveEffectiveDeviceTableForAssemblyConfig(assemblyConfigId, currentDevice);
        if (currentDevice?.PnlAllowCrossTypePassthrough != true)
            return null;

        var ownPassthroughTypeIds = GetCircuitDevices(circuitId)
            .Where(cd => !cd.Entity.IsDeleted && cd.Entity.TypeId.HasValue)
            .Select(cd => cd.Entity.TypeId!.Value)
            .Where(t => passthroughSourceCircuitIds.Contains(t))
            .Distinct()
            .ToHashSet();
        if (!ownPassthroughTypeIds.Any())
            return null;

        var linkedCircuitIds = GetCircuitDevicesByDrawingAndHandle(currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle)
            .Where(c => _cache.Circuits.Get(c.Entity.CircuitId)?.Entity?.AssemblyConfigurationId != assemblyConfigId)
            .Select(c => c.Entity.CircuitId)
            .Distinct()
            .ToList();

        foreach (var linkedCircuitId in linkedCircuitIds)
        {
            var otherCircuitLimitTypeIds = GetCircuitLimits(linkedCircuitId)
                .Select(cl => cl.Entity.TypeId)
                .Where(t => t.HasValue)
                .Select(t => t!.Value)
                .ToHashSet();
            if (ownPassthroughTypeIds.Any(plt => otherCircuitLimitTypeIds.Contains(plt)))
                return linkedCircuitId;
        }
        return null;
    }

    /// <summary>
    /// Returns the circuit itself together with all circuits that share its
    /// passthrough address sequence (source circuit and receiving circuits).
    /// </summary>
    public List<Guid> GetRelatedPassthroughCircuits(Guid circuitId)
    {
        // The set starts with the circuit itself, so the result is never empty and holds no
        // duplicates.
        var related = new HashSet<Guid> { circuitId };
        var passthroughLimitTypeIds = GetPassthroughLimits(circuitId);
        if (!passthroughLimitTypeIds.Any())
            return related.ToList();

        // If this circuit receives from a source, the group is that source plus every receiver of
        // it. Otherwise this circuit is treated as the source and its own receivers are added.
        var sourceCircuitId = FindSourceCircuitForReceiver(circuitId, passthroughLimitTypeIds);
        if (sourceCircuitId.HasValue)
        {
            related.Add(sourceCircuitId.Value);
            var sourceLimitTypeIds = GetPassthroughLimits(sourceCircuitId.Value);
            foreach (var receivingCircuitId in FindReceivingCircuits(sourceCircuitId.Value, sourceLimitTypeIds))
                related.Add(receivingCircuitId);
        }
        else
        {
            foreach (var receivingCircuitId in FindReceivingCircuits(circuitId, passthroughLimitTypeIds))
                related.Add(receivingCircuitId);
        }
        return related.ToList();
    }

    /// <summary>
    /// A linked circuit counts as receiving when it shares a drawing entity with a live cross-type
    /// passthrough device of this circuit. It must also have a live device whose TypeId is among
    /// all of this circuit's limit types. The assembly configuration is not compared here.
    /// </summary>
    private List<Guid> FindReceivingCircuits(Guid circuitId, List<Guid> passthroughLimitTypeIds)
    {
        var result = new List<Guid>();
        var circuitDevices = GetCircuitDevices(circuitId).Where(cd => !cd.Entity.IsDeleted).ToList();
        var limitTypeIds = GetCircuitLimits(circuitId)
            .Select(cl => cl.Entity.TypeId)
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .ToHashSet();

        foreach (var circuitDeviceEntry in circuitDevices)
        {
            var circuitDevice = circuitDeviceEntry.Entity;
            var entity = _cache.Entities.Get((circuitDevice.DrawingId, circuitDevice.EntityHandle))?.Entity;
            var device = entity != null ? _cache.Devices.Get(entity.DeviceId)?.Entity : null;
            device = _cache.ResolveEffectiveDeviceTable(circuitDevice.DeviceTypeId, device);
            if (device == null || device.PnlAllowCrossTypePassthrough != true)
                continue;

            var linkedCircuitIds = GetCircuitDevicesByDrawingAndHandle(circuitDevice.DrawingId, circuitDevice.EntityHandle)
                .Where(c => c.Entity.CircuitId != circuitDevice.CircuitId && !c.Entity.IsDeleted)
                .Select(c => c.Entity.CircuitId)
                .ToList();
            foreach (var linkedCircuitId in linkedCircuitIds)
            {
                if (GetCircuitDevices(linkedCircuitId)
                    .Where(c => !c.Entity.IsDeleted && c.Entity.TypeId.HasValue)
                    .Any(c => limitTypeIds.Contains(c.Entity.TypeId!.Value)))
                {
                    result.Add(linkedCircuitId);
                }
            }
        }
        // A circuit linked through several devices is listed once.
        return result.Distinct().ToList();
    }

    /// <summary>
    /// Returns true at the first live cross-type passthrough device whose drawing entity is shared
    /// with another circuit that has a live device of one of this circuit's limit types. The linked
    /// rows themselves are not filtered for deletion, but the other circuit's devices are.
    /// </summary>
    private bool IsPassthroughCircuit(Guid circuitId, List<Guid> passthroughSourceCircuitIds)
    {
        if (!passthroughSourceCircuitIds.Any())
            return false;

        var circuitDevices = GetCircuitDevices(circuitId);
        var limitTypeIds = GetCircuitLimits(circuitId)
            .Select(cl => cl.Entity.TypeId)
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .ToHashSet();

        foreach (var circuitDeviceEntry in circuitDevices.Where(cd => !cd.Entity.IsDeleted).ToList())
        {
            var circuitDevice = circuitDeviceEntry.Entity;
            var entity = _cache.Entities.Get((circuitDevice.DrawingId, circuitDevice.EntityHandle))?.Entity;
            var device = entity != null ? _cache.Devices.Get(entity.DeviceId)?.Entity : null;
            device = _cache.ResolveEffectiveDeviceTable(circuitDevice.DeviceTypeId, device);
            if (device == null || device.PnlAllowCrossTypePassthrough != true)
                continue;

            var linkedCircuitIds = GetCircuitDevicesByDrawingAndHandle(circuitDevice.DrawingId, circuitDevice.EntityHandle)
                .Where(c => c.Entity.CircuitId != circuitDevice.CircuitId)
                .Select(c => c.Entity.CircuitId)
                .ToList();
            foreach (var linkedCircuitId in linkedCircuitIds)
            {
                if (GetCircuitDevices(linkedCircuitId)
                    .Where(c => !c.Entity.IsDeleted && c.Entity.TypeId.HasValue)
                    .Any(c => limitTypeIds.Contains(c.Entity.TypeId!.Value)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// For every live cross-type passthrough device, reserves the addresses that other circuits on
    /// the same drawing entity hold for this circuit's passthrough types. A circuit linked through
    /// several devices adds duplicate triplets, which the collision checks treat the same as one.
    /// </summary>
    private void CollectPassthroughLimits(Guid circuitId, List<Guid> passthroughSourceCircuitIds, List<AddressTriplet> usedAddresses)
    {
        foreach (var circuitDeviceEntry in GetCircuitDevices(circuitId).Where(cd => !cd.Entity.IsDeleted).ToList())
        {
            var sourceDevice = circuitDeviceEntry.Entity;
            var entity = _cache.Entities.Get((sourceDevice.DrawingId, sourceDevice.EntityHandle))?.Entity;
            var device = entity != null ? _cache.Devices.Get(entity.DeviceId)?.Entity : null;
            device = _cache.ResolveEffectiveDeviceTable(sourceDevice.DeviceTypeId, device);
            if (device == null || device.PnlAllowCrossTypePassthrough != true)
                continue;

            var targets = GetCircuitDevicesByDrawingAndHandle(sourceDevice.DrawingId, sourceDevice.EntityHandle)
                .Where(c => c.Entity.CircuitId != sourceDevice.CircuitId && !c.Entity.IsDeleted)
                .ToList();
            foreach (var targetEntry in targets)
            {
                var target = targetEntry.Entity;
                foreach (var typeId in passthroughSourceCircuitIds)
                {
                    lock (_lock)
                    {
                        foreach (var address in _addresses.Values.Where(a => a.CircuitId == target.CircuitId && a.TypeId == typeId).ToList())
                        {
                            usedAddresses.Add(new AddressTriplet
                            {
                                CircuitId = address.CircuitId,
                                TypeId = address.TypeId,
                                Address = address.Address
                            });
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Follows links two hops out from the MasterSequence 0 device: first to circuits sharing its
    /// entity, then from their other cross-type passthrough devices to circuits sharing those
    /// entities. Addresses those second-hop circuits hold for this circuit's passthrough types are
    /// reserved. This circuit itself is skipped, so its own old entries do not block renumbering.
    /// </summary>
    private void LoadPassthroughAddressesForDependentCircuits(Guid circuitId, List<Guid> passthroughSourceCircuitIds, List<AddressTriplet> usedAddresses)
    {
        var currentCircuitDevice = GetCircuitDevices(circuitId)
            .FirstOrDefault(cd => cd.Entity.MasterSequence == 0)
            ?.Entity;
        if (currentCircuitDevice == null)
            return;

        var currentEntity = _cache.Entities.Get((currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle))?.Entity;
        var currentDevice = currentEntity != null ? _cache.Devices.Get(currentEntity.DeviceId)?.Entity : null;
        var assemblyConfigId = _cache.Circuits.Get(circuitId)?.Entity?.AssemblyConfigurationId;
        currentDevice = _cache.ResolveEffectiveDeviceTableForAssemblyConfig(assemblyConfigId, currentDevice);
        if (currentDevice == null || currentDevice.PnlAllowCrossTypePassthrough != true)
            return;

        var targetCircuitIds = GetCircuitDevicesByDrawingAndHandle(currentCircuitDevice.DrawingId, currentCircuitDevice.EntityHandle)
            .Where(c => c.Entity.CircuitId != currentCircuitDevice.CircuitId)
            .Select(c => c.Entity.CircuitId)
            .Distinct()
            .ToList();

        foreach (var targetCircuitId in targetCircuitIds)
        {
            // The device shared with this circuit is excluded, so the walk does not lead back
            // through it.
            var otherCircuitDevices = GetCircuitDevices(targetCircuitId)
                .Where(c => !c.Entity.IsDeleted &&
                    (c.Entity.DrawingId != currentCircuitDevice.DrawingId || c.Entity.EntityHandle != currentCircuitDevice.EntityHandle))
                .ToList();

            foreach (var otherCircuitDevice in otherCircuitDevices)
            {
                var linkedDevice = otherCircuitDevice.Entity;
                var otherCircuitMatchingEntity = _cache.Entities.Get((linkedDevice.DrawingId, linkedDevice.EntityHandle))?.Entity;
                var otherCircuitMatchingDevice = otherCircuitMatchingEntity != null ? _cache.Devices.Get(otherCircuitMatchingEntity.DeviceId)?.Entity : null;
                otherCircuitMatchingDevice = _cache.ResolveEffectiveDeviceTable(linkedDevice.DeviceTypeId, otherCircuitMatchingDevice);
                if (otherCircuitMatchingDevice == null || otherCircuitMatchingDevice.PnlAllowCrossTypePassthrough != true)
                    continue;

                var dependentDevices = GetCircuitDevicesByDrawingAndHandle(linkedDevice.DrawingId, linkedDevice.EntityHandle)
                    .Where(c => c.Entity.CircuitId != linkedDevice.CircuitId)
                    .ToList();
                foreach (var dependentEntry in dependentDevices)
                {
                    var dependentDevice = dependentEntry.Entity;
                    if (dependentDevice.CircuitId == circuitId)
                        continue;

                    foreach (var typeId in passthroughSourceCircuitIds)
                    {
                        lock (_lock)
                        {
                            foreach (var address in _addresses.Values.Where(a => a.CircuitId == dependentDevice.CircuitId && a.TypeId == typeId).ToList())
                            {
                                usedAddresses.Add(new AddressTriplet
                                {
                                    CircuitId = address.CircuitId,
                                    TypeId = address.TypeId,
                                    Address = address.Address
                                });
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each own candidate whose device allows cross-type passthrough, finds devices of the same
    /// DeviceTypeId on the same drawing entity in other circuits. The live devices of those
    /// circuits are then pulled in as extra candidates of this circuit.
    /// </summary>
    private void ComputePassthroughAddresses(Guid circuitId, List<Guid> passthroughSourceCircuitIds, List<PlannedAddress> allCandidates)
    {
        // Taken before anything is appended, so pulled-in candidates are not expanded again.
        var ownCandidates = allCandidates.Where(p => p.CircuitId == circuitId).ToList();
        var usedLimitTypeIdSet = new HashSet<Guid>();

        foreach (var planned in ownCandidates)
        {
            var currentEntity = _cache.Entities.Get((planned.DrawingId, planned.EntityHandle))?.Entity;
            var currentDevice = currentEntity != null ? _cache.Devices.Get(currentEntity.DeviceId)?.Entity : null;
            var currentDevType = _cache.CircuitDevices.Get(planned.CircuitDeviceId)?.Entity?.DeviceTypeId;
            currentDevice = _cache.ResolveEffectiveDeviceTable(currentDevType, currentDevice);
            if (currentDevice == null || currentDevice.PnlAllowCrossTypePassthrough != true)
                continue;

            var matchingCircuitDevices = GetCircuitDevicesByDrawingAndHandle(planned.DrawingId, planned.EntityHandle)
                .Where(c => c.Entity.CircuitId != circuitId && c.Entity.DeviceTypeId == currentDevType)
                .ToList();

            if (!matchingCircuitDevices.Any())
                continue;

            foreach (var circuitDevice in matchingCircuitDevices)
            {
                var ced = circuitDevice.Entity;
                var orderedOtherCircuitDevices = GetCircuitDevices(ced.CircuitId)
                    .Where(c => !c.Entity.IsDeleted)
                    .OrderBy(c => c.Entity.MasterSequence)
                    .ToList();
                // sortPrefix is at least 10000 and always exceeds the other circuit's highest
                // MasterSequence plus one. As a result, (sequence + 1) / sortPrefix stays below 1
                // and never reaches the next whole key.
                var sortPrefix = Math.Max(10000m, orderedOtherCircuitDevices.Count == 0 ? 0m : (decimal)orderedOtherCircuitDevices.Max(c => c.Entity.MasterSequence) + 2);

                foreach (var otherCircuitDevice in orderedOtherCircuitDevices)
                {
                    var cd = otherCircuitDevice.Entity;
                    // Each circuit device is pulled in at most once per call, even when it is
                    // reached through several own devices or linked circuits.
                    if (!usedLimitTypeIdSet.Add(cd.CircuitDeviceId))
                        continue;

                    var otherCircuitMatchingEntity = _cache.Entities.Get((cd.DrawingId, cd.EntityHandle))?.Entity;
                    if (otherCircuitMatchingEntity?.IsMissing == true)
                        continue;
                    // Skip if entity is erased
                    if (otherCircuitMatchingEntity?.IsErased == true)
                        continue;

                    // A device is pulled in only when this circuit has a limit for its type and
                    // that limit type enables passthrough addressing.
                    if (!GetCircuitLimits(circuitId).Any(cl => cl.Entity.TypeId == cd.TypeId))
                        continue;

                    // Only pass through if the LIMIT_TYPE has PASSTHROUGH_ADDRESSING enabled
                    var matchingLimitType = cd.TypeId.HasValue ? _cache.LimitTypes.Get(cd.TypeId.Value)?.Entity : null;
                    if (matchingLimitType?.PassthroughAddressing != true)
                        continue;

                    var otherCircuitMatchingDevice = otherCircuitMatchingEntity != null ? _cache.Devices.Get(otherCircuitMatchingEntity.DeviceId)?.Entity : null;
                    var otherCircuitDeviceType = ResolveEffectiveDeviceTable(cd.DeviceTypeId, otherCircuitMatchingDevice);
                    var lockedAddress = GetLockedAddress(cd.CircuitDeviceId);

                    // Start and odd/even step come from this circuit's limits, as for own devices,
                    // because the device is numbered in this circuit's sequence.
                    var startAddress = GetCircuitOrLimitStartAddress(circuitId, cd.TypeId);
                    var localStep = 1;
                    if (matchingLimitType != null)
                    {
                        if (matchingLimitType.AddressOdd == true && matchingLimitType.AddressEven != true)
                        {
                            if (startAddress % 2 == 0) startAddress++;
                            localStep = 2;
                        }
                        else if (matchingLimitType.AddressOdd != true && matchingLimitType.AddressEven == true)
                        {
                            if (startAddress % 2 != 0) startAddress++;
                            localStep = 2;
                        }
                    }

                    // Example: own device at sequence 3, pulled-in device at sequence 0 and prefix
                    // 10000 give 3.0001. That key orders it after own key 3 and before own key 4.
                    var baseSortKeyDecimal = (decimal)planned.MasterSequence + ((decimal)cd.MasterSequence + 1) / sortPrefix;

                    var addressQuantityForTarget = otherCircuitDeviceType?.AddressQuantity ?? 1;
                    // Quantity follows the same scaling rule as for own devices.
                    var targetQty = ApplySubAddressScaling(cd.CircuitDeviceId, cd.DeviceTypeId, addressQuantityForTarget, otherCircuitDeviceType?.PartNo ?? "?", "target");

                    // CircuitId is this circuit, not the device's own circuit, so the persisted
                    // entry is filed under this circuit. Origin 1 lets RemoveStaleAddresses drop
                    // the device's older entry.
                    allCandidates.Add(new PlannedAddress
                    {
                        CircuitId = circuitId,
                        CircuitDeviceId = cd.CircuitDeviceId,
                        DrawingId = cd.DrawingId,
                        EntityHandle = cd.EntityHandle,
                        TypeId = cd.TypeId.GetValueOrDefault(),
                        MasterSequence = cd.MasterSequence,
                        AddressQuantity = targetQty,
                        LockedAddress = lockedAddress?.Address,
                        ApplySubAddressing = otherCircuitMatchingEntity?.ApplySubAddressing ?? false,
                        StartAddress = startAddress,
                        Step = localStep,
                        SubAddressStart = otherCircuitDeviceType?.PnlSubAddressStart ?? 1,
                        SortKey = baseSortKeyDecimal,
                        Origin = 1
                    });
                }
            }
        }

        // Counts every Origin 1 entry in the list.
        var passthroughCount = allCandidates.Count(p => p.Origin == 1);
        if (passthroughCount > 0)
        {
            Log.Information("ComputePassthroughAddresses: {Count} passthrough devices added to circuit {CircuitId}",
                passthroughCount, circuitId);
        }
    }

    /// <summary>
    /// Reserves every locked address recorded for the circuit, matched by CircuitId rather than by
    /// candidate, so locks of skipped devices still block free numbering. A lock row without TypeId
    /// makes the Value access throw. ComputeCircuitAddresses catches and logs that exception.
    /// </summary>
    private void CollectLockedUsedAddresses(Guid circuitId, List<AddressTriplet> usedAddresses)
    {
        var lockedAddressesForCircuit = _cache.LockedAddresses.GetAll()
            .Where(la => la.Entity.CircuitId == circuitId)
            .ToList();

        if (lockedAddressesForCircuit.Any())
        {
            Log.Debug("Reserving {Count} used addresses for circuit {CircuitId}", lockedAddressesForCircuit.Count, circuitId);
        }

        foreach (var lockedAddressEntry in lockedAddressesForCircuit)
        {
            var lockedAddress = lockedAddressEntry.Entity;
            usedAddresses.Add(new AddressTriplet
            {
                CircuitId = lockedAddress.CircuitId,
                TypeId = lockedAddress.TypeId!.Value,
                Address = lockedAddress.Address
            });
            Log.Debug("Reserved used address: Address {Address} for DeviceType {DeviceType} on Circuit {CircuitId}",
                lockedAddress.Address, lockedAddress.TypeId!.Value, lockedAddress.CircuitId);
        }
    }

    /// <summary>
    /// Orders the type's locked candidates by SortKey, breaking ties by CircuitDeviceId, and hands
    /// each its locked value with no collision check.
    /// </summary>
    private void AssignLockedAddresses(
        Guid circuitId,
        Guid deviceTypeId,
        List<PlannedAddress> candidates,
        List<AssignedAddress> assignedAddresses,
        List<AddressTriplet> usedAddresses,
        bool isPassthroughType)
    {
        var lockedCandidates = candidates
            .Where(c => c.TypeId == deviceTypeId && c.LockedAddress.HasValue)
            .OrderBy(c => c.SortKey)
            .ThenBy(c => c.CircuitDeviceId)
            .ToList();
        foreach (var candidate in lockedCandidates)
        {
            AssignPlannedAddress(candidate, assignedAddresses, usedAddresses, circuitId, isPassthroughType, true);
        }
    }

    /// <summary>
    /// Uses the same ordering for unlocked candidates. Each searches upward from its own
    /// StartAddress, so earlier candidates take the lower free slots.
    /// </summary>
    private void AssignDynamicAddresses(
        Guid circuitId,
        Guid deviceTypeId,
        List<PlannedAddress> candidates,
        List<AssignedAddress> assignedAddresses,
        List<AddressTriplet> usedAddresses,
        bool isPassthroughType)
    {
        var dynamicCandidates = candidates
            .Where(c => c.TypeId == deviceTypeId && !c.LockedAddress.HasValue)
            .OrderBy(c => c.SortKey)
            .ThenBy(c => c.CircuitDeviceId)
            .ToList();
        foreach (var candidate in dynamicCandidates)
        {
            AssignPlannedAddress(candidate, assignedAddresses, usedAddresses, circuitId, isPassthroughType, false);
        }
    }

    /// <summary>
    /// Expands one candidate into AssignedAddress rows and records each row as used.
    /// </summary>
    private void AssignPlannedAddress(
        PlannedAddress candidate,
        List<AssignedAddress> assignedAddresses,
        List<AddressTriplet> usedAddresses,
        Guid circuitId,
        bool isPassthroughType,
        bool useLockedAddress)
    {
        var address = useLockedAddress ? candidate.LockedAddress!.Value : candidate.StartAddress;
        var addressCount = candidate.AddressQuantity;
        // With sub-addressing the device takes one address carrying AddressQuantity sub-addresses.
        // Otherwise it takes AddressQuantity addresses without sub-address. Example: quantity 3
        // with sub start 1 and sub-addressing gives address 5 with subs 1, 2, 3. Without
        // sub-addressing, at step 2 from a free 5, it gives 5, 7, 9.
        var subAddressCount = candidate.AddressQuantity;
        if (candidate.ApplySubAddressing)
            addressCount = 1;
        else
            subAddressCount = 1;

        for (var i = 0; i < addressCount; i++)
        {
            var subAddress = candidate.SubAddressStart;
            // Locked addresses are used as given. A locked device with several addresses gets
            // consecutive values by Step, so lock 20 with step 1 and quantity 2 gives 20 and 21.
            if (!useLockedAddress)
            {
                // Each further address is searched from the previous one plus Step, so a
                // multi-address device skips over taken slots.
                address = candidate.ApplySubAddressing
                    ? FindFreeSubPointAddress(address, candidate, assignedAddresses, usedAddresses, circuitId, isPassthroughType)
                    : FindFreeAddress(address, candidate, assignedAddresses, usedAddresses, circuitId, isPassthroughType);
            }

            for (var j = 0; j < subAddressCount; j++)
            {
                assignedAddresses.Add(new AssignedAddress
                {
                    CircuitDeviceId = candidate.CircuitDeviceId,
                    CircuitId = candidate.CircuitId,
                    TypeId = candidate.TypeId,
                    MasterSequence = candidate.MasterSequence,
                    Address = address,
                    SubAddress = candidate.ApplySubAddressing ? subAddress : null
                });
                // Recording each row here lets later candidates' scans of usedAddresses see it.
                usedAddresses.Add(new AddressTriplet
                {
                    CircuitId = candidate.CircuitId,
                    TypeId = candidate.TypeId,
                    Address = address
                });
                subAddress++;
            }

            address += candidate.Step;
        }
    }

    /// <summary>
    /// Steps past addresses that other devices of the same type already hold, then past reserved
    /// ones. The candidate's own rows are ignored in the first scan. The scope is this circuit
    /// only, unless the type is passthrough.
    /// </summary>
    private int FindFreeSubPointAddress(
        int address,
        PlannedAddress candidate,
        List<AssignedAddress> assignedAddresses,
        List<AddressTriplet> usedAddresses,
        Guid circuitId,
        bool isPassthroughType)
    {
        while (assignedAddresses.Any(a => a.Address == address && a.TypeId == candidate.TypeId &&
                   a.CircuitDeviceId != candidate.CircuitDeviceId && (isPassthroughType || a.CircuitId == circuitId)))
            address = address + candidate.Step;

        while (usedAddresses.Any(u => u.Address == address && u.TypeId == candidate.TypeId &&
                   (isPassthroughType || u.CircuitId == circuitId)))
            address = address + candidate.Step;

        return address;
    }

    /// <summary>
    /// Like the sub-point search, except that any assigned row of the same type blocks, including
    /// the candidate's own. Example: start 1, step 1, with 1 and 2 taken, gives 3. Every assigned
    /// row is also in usedAddresses, so the second scan covers both lists.
    /// </summary>
    private int FindFreeAddress(
        int address,
        PlannedAddress candidate,
        List<AssignedAddress> assignedAddresses,
        List<AddressTriplet> usedAddresses,
        Guid circuitId,
        bool isPassthroughType)
    {
        while (assignedAddresses.Any(a => a.Address == address && a.TypeId == candidate.TypeId &&
                   (isPassthroughType || a.CircuitId == circuitId)))
            address = address + candidate.Step;

        while (usedAddresses.Any(u => u.Address == address && u.TypeId == candidate.TypeId &&
                   (isPassthroughType || u.CircuitId == circuitId)))
            address = address + candidate.Step;

        return address;
    }

    /// <summary>
    /// Drops every entry filed under the candidates' circuits, then each pulled-in device's entry,
    /// which may still be filed under its own circuit from an earlier compute. PersistAddresses
    /// then writes the new entries.
    /// </summary>
    private void RemoveStaleAddresses(Guid circuitId, List<PlannedAddress> candidates)
    {
        var circuitIds = candidates.Select(c => c.CircuitId).Distinct().ToList();
        var passthroughDeviceIds = candidates.Where(c => c.Origin == 1).Select(c => c.CircuitDeviceId).ToList();

        lock (_lock)
        {
            foreach (var staleCircuitId in circuitIds)
            {
                foreach (var key in _addresses.Where(kvp => kvp.Value.CircuitId == staleCircuitId).Select(kvp => kvp.Key).ToList())
                {
                    _addresses.Remove(key);
                }
            }

            foreach (var deviceId in passthroughDeviceIds)
            {
                _addresses.Remove(deviceId);
            }
        }
    }

    /// <summary>
    /// Used when a circuit has no candidates, so its old entries do not linger in the map.
    /// </summary>
    private void ClearCircuitAddresses(Guid circuitId)
    {
        lock (_lock)
        {
            var keys = _addresses.Where(kvp => kvp.Value.CircuitId == circuitId).Select(kvp => kvp.Key).ToList();
            foreach (var key in keys)
            {
                _addresses.Remove(key);
            }
            if (keys.Count > 0)
            {
                Log.Debug("ClearCircuitAddresses: removed {Count} addresses for circuit {CircuitId}", keys.Count, circuitId);
            }
        }
    }

    /// <summary>
    /// Collapses each device's rows into one DeviceAddress spanning the lowest to highest address
    /// and sub-address, overwriting any existing entry. Example: rows 5 and 7 give Address 5,
    /// AddressMax 7 and no sub-address. Rows at 12 with subs 1 to 3 give Address 12, AddressMax 12
    /// and sub-addresses 1 to 3.
    /// </summary>
    private void PersistAddresses(List<AssignedAddress> assignedAddresses)
    {
        lock (_lock)
        {
            foreach (var group in assignedAddresses.GroupBy(a => a.CircuitDeviceId))
            {
                var entries = group.ToList();
                // Circuit, type and sequence for the record are taken from the group's first row.
                var first = entries.First();
                if (entries.Count > 1)
                {
                    Log.Information("PersistAddresses: circuit device {CdId} has {Count} address entries: {Addresses}",
                        first.CircuitDeviceId, entries.Count, string.Join(", ", entries.Select(a => a.Address.ToString())));
                }

                var minAddress = entries.Min(a => a.Address);
                var maxAddress = entries.Max(a => a.Address);
                int? subAddress = entries.Any(a => a.SubAddress.HasValue)
                    ? entries.Where(a => a.SubAddress.HasValue).Min(a => a.SubAddress!.Value)
                    : null;
                int? subAddressMax = entries.Any(a => a.SubAddress.HasValue)
                    ? entries.Where(a => a.SubAddress.HasValue).Max(a => a.SubAddress!.Value)
                    : null;

                if (maxAddress < minAddress)
                {
                    Log.Warning("PersistAddresses: circuit device {CdId} has min address {Min} above max address {Max}; using min",
                        first.CircuitDeviceId, minAddress, maxAddress);
                    maxAddress = minAddress;
                }

                var deviceAddress = new DeviceAddress
                {
                    CircuitDeviceId = first.CircuitDeviceId,
                    CircuitId = first.CircuitId,
                    TypeId = first.TypeId,
                    MasterSequence = first.MasterSequence,
                    Address = minAddress,
                    AddressMax = maxAddress,
                    SubAddress = subAddress,
                    SubAddressMax = subAddressMax
                };

                if (minAddress != maxAddress || (subAddress.HasValue && subAddress != subAddressMax))
                {
                    Log.Information("PersistAddresses: circuit device {CdId} addresses {Min}-{Max}, sub-addresses {SubMin}-{SubMax}",
                        first.CircuitDeviceId, minAddress, maxAddress, subAddress, subAddressMax);
                }

                _addresses[first.CircuitDeviceId] = deviceAddress;
            }
        }
    }

    /// <summary>
    /// Clears the address store so that the next access triggers a full recompute.
    /// </summary>
    public void InvalidateAllAddresses()
    {
        // After clearing, GetDeviceAddress recomputes each circuit on demand the first time one of
        // its devices is requested.
        lock (_lock)
        {
            _addresses.Clear();
        }
        Log.Information("InvalidateAllAddresses: all computed addresses cleared — full recompute required");
    }

    /// <summary>
    /// Removes all computed addresses belonging to a specific circuit.
    /// Called on circuit delete to ensure recalc starts fresh.
    /// </summary>
    public void InvalidateCircuitAddresses(Guid circuitId)
    {
        // Removes only entries filed under this circuit. Pulled-in devices filed under a source
        // circuit are left as they are.
        lock (_lock)
        {
            foreach (var cdId in _addresses.Where(kvp => kvp.Value.CircuitId == circuitId).Select(kvp => kvp.Key).ToList())
            {
                _addresses.Remove(cdId);
            }
        }
        Log.Debug("InvalidateCircuitAddresses: circuit {CircuitId} — addresses cleared", circuitId);
    }

    /// <summary>
    /// One row per address and sub-address handed out. A device with several rows is merged into
    /// one record by PersistAddresses.
    /// </summary>
    private sealed class AssignedAddress
    {
        public Guid CircuitDeviceId { get; set; }
        public Guid CircuitId { get; set; }
        public Guid TypeId { get; set; }
        public int MasterSequence { get; set; }
        public int Address { get; set; }
        public int? SubAddress { get; set; }
    }

    /// <summary>
    /// A device queued for numbering within one ComputeCircuitAddresses run, either an own device
    /// or one pulled in.
    /// </summary>
    private sealed class PlannedAddress
    {
        public Guid CircuitId { get; set; }
        public Guid CircuitDeviceId { get; set; }
        public Guid DrawingId { get; set; }
        public Guid TypeId { get; set; }
        public int MasterSequence { get; set; }
        /// <summary>
        /// Already scaled by ApplySubAddressScaling, so it is 1 unless sub-point addressing
        /// applies.
        /// </summary>
        public int AddressQuantity { get; set; }
        public int? LockedAddress { get; set; }
        public bool ApplySubAddressing { get; set; }
        /// <summary>
        /// Origin of the free-address search, already moved to odd or even when the limit type
        /// requires it.
        /// </summary>
        public int StartAddress { get; set; }
        public int Step { get; set; }
        public int SubAddressStart { get; set; }
        /// <summary>
        /// Ordering key within a type. Own devices use their MasterSequence, and pulled-in ones a
        /// fraction just after their source device.
        /// </summary>
        public decimal SortKey { get; set; }
        /// <summary>1 when the device was pulled in from a linked passthrough circuit, otherwise 0.</summary>
        public int Origin { get; set; }
        public string EntityHandle { get; set; } = string.Empty;
    }

    /// <summary>
    /// A reserved or taken address. Collision checks compare Address and TypeId, and also CircuitId
    /// unless the type is passthrough.
    /// </summary>
    private sealed class AddressTriplet
    {
        public Guid CircuitId { get; set; }
        public Guid TypeId { get; set; }
        public int Address { get; set; }
    }
}
