/*
 * Builds per-device records for circuits from the project cache and computes loads, line
 * resistance and voltage drops along each circuit, caching results by device and by circuit.
 * GetDeviceData fills a record's static properties and summed downstream loads through
 * BuildDeviceData. GetCircuitDevices orders a circuit's records by Sequence and writes voltage
 * fields into those same cached objects: first forward from the source voltage, then backward from
 * a class-A return leg. A circuit's source voltage can be the voltage at a matching device on a
 * feeding circuit, which re-enters GetCircuitDevices for that circuit under a recursion guard. The
 * lump-sum methods compute a separate whole-circuit estimate straight from the cache tables.
 */
using jalnenex.workingdb;
using Microsoft.Extensions.Logging;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;

namespace AlriMex.EntityCache.CircuitCalculations;

public class CircuitDeviceDataProvider
{
    private readonly ProjectCache projectCache;
    private readonly ILogger<CircuitDeviceDataProvider> logger;
    /// <summary>
    /// Records keyed by circuit device id. The per-circuit lists hold these same objects, so
    /// voltage fields written by ComputeVoltageDrops also show up here once that circuit's list has
    /// been built.
    /// </summary>
    private readonly Dictionary<Guid, CircuitDeviceData> deviceDataById = new();
    /// <summary>
    /// Per-circuit record lists in Sequence order with voltage fields filled in. A list is stored
    /// only after ComputeVoltageDrops has finished for it.
    /// </summary>
    private readonly Dictionary<Guid, List<CircuitDeviceData>> circuitDevicesById = new();
    private bool isLoaded;
    /// <summary>
    /// Circuits whose source voltage is being resolved in the current call chain. GetSourceVoltage
    /// adds an id before its feeder lookup and removes it afterwards.
    /// </summary>
    private readonly HashSet<Guid> sourceVoltageInProgress = new();

    /// <summary>
    /// Pseudo-device name of the return row on a class-A circuit. Surfaced as
    /// <see cref="CircuitDeviceData.IsClassAReturnCard"/>.
    /// </summary>
    public const string ClassAReturnName = "CLASS A RETURN";

    public CircuitDeviceDataProvider(ProjectCache cache, ILogger<CircuitDeviceDataProvider>? logger = null)
    {
        projectCache = cache ?? throw new ArgumentNullException(nameof(cache));
        this.logger = logger!;
    }

    /// <summary>
    /// Returns the cached record when there is one. Otherwise it builds the record and caches it,
    /// or returns null without caching when the row does not exist. A record built here keeps
    /// default voltage fields until its circuit's list is built.
    /// </summary>
    public CircuitDeviceData? GetDeviceData(Guid circuitDeviceId)
    {
        if (deviceDataById.TryGetValue(circuitDeviceId, out var cachedData))
            return cachedData;

        var circuitDevice = projectCache.CircuitDevices.Get(circuitDeviceId)?.Entity;
        if (circuitDevice == null)
            return null;

        var deviceData = BuildDeviceData(circuitDevice);
        deviceDataById[circuitDeviceId] = deviceData;

        return deviceData;
    }

    /// <summary>
    /// Returns the cached list instance itself, so every caller shares it. Building the list goes
    /// through GetDeviceData, which creates and caches any missing records. Rows whose record comes
    /// back null are skipped.
    /// </summary>
    public List<CircuitDeviceData> GetCircuitDevices(Guid circuitId)
    {
        if (circuitDevicesById.TryGetValue(circuitId, out var cached))
            return cached;

        var circuitDevices = projectCache.CircuitDevices.GetAll()
            .Where(cd => cd.Entity.CircuitId == circuitId)
            .OrderBy(cd => cd.Entity.Sequence)
            .Select(cd => GetDeviceData(cd.Entity.CircuitDeviceId))
            .Where(d => d != null)
            .Cast<CircuitDeviceData>()
            .ToList();

        // Drops are computed before the list is cached. A nested request for this circuit made
        // during its own source-voltage lookup therefore finds no list and computes one itself.
        ComputeVoltageDrops(circuitDevices, circuitId);

        circuitDevicesById[circuitId] = circuitDevices;
        return circuitDevices;
    }

    public IEnumerable<CircuitDeviceData> GetAllDeviceData()
    {
        // Lazy: each record is built and cached only as the sequence is enumerated.
        foreach (var device in projectCache.CircuitDevices.GetAll())
        {
            var data = GetDeviceData(device.Entity.CircuitDeviceId);
            if (data != null)
                yield return data;
        }
    }

    public void Invalidate(Guid circuitDeviceId)
    {
        // Removing the circuit's list makes the next GetCircuitDevices recompute drops for every
        // device on it. When the device had no cached record, its circuit's list is left in place.
        if (deviceDataById.TryGetValue(circuitDeviceId, out var existing))
            circuitDevicesById.Remove(existing.CircuitId);
        deviceDataById.Remove(circuitDeviceId);
    }

    public void InvalidateCircuit(Guid circuitId)
    {
        circuitDevicesById?.Remove(circuitId);
        // ToList copies the matching keys first, because removing entries from the dictionary
        // while enumerating it would throw.
        foreach (var deviceId in deviceDataById.Where(kvp => kvp.Value.CircuitId == circuitId).Select(kvp => kvp.Key).ToList())
        {
            deviceDataById.Remove(deviceId);
        }
    }

    public void InvalidateAll()
    {
        deviceDataById.Clear();
        circuitDevicesById.Clear();
        isLoaded = false;
    }

    /// <summary>
    /// Order matters in this method. Power ratings must be read before the resistance step, because
    /// ResistanceFromPrevious uses LengthFromPrevious. Voltage fields are not set here;
    /// ComputeVoltageDrops fills them later.
    /// </summary>
    private CircuitDeviceData BuildDeviceData(CircuitDevice cd)
    {
        var data = new CircuitDeviceData
        {
            CircuitDeviceId = cd.CircuitDeviceId,
            DrawingId = cd.DrawingId,
            EntityHandle = cd.EntityHandle,
            CircuitId = cd.CircuitId,
            DeviceTypeId = cd.DeviceTypeId,
            Sequence = cd.Sequence,
            MasterSequence = cd.MasterSequence,
            IsOrigin = cd.IsOrigin,
            IsEol = cd.IsEol,
            BranchNo = cd.BranchNo,
            BranchCircuitDeviceId = cd.BranchCircuitDeviceId
        };

        var entity = projectCache.Entities.Get((cd.DrawingId, cd.EntityHandle))?.Entity;
        var circuit = projectCache.Circuits.Get(cd.CircuitId)?.Entity;
        var deviceType = cd.DeviceTypeId.HasValue ? projectCache.DeviceTypes.Get(cd.DeviceTypeId.Value)?.Entity : null;

        // Resolve the effective device row for this entity's device.
        var entityDevice = entity?.DeviceId is { } devId
            ? projectCache.Devices.Get(devId)?.Entity
            : null;
        // The resolved row can differ from the entity's own device. The class-A flag, address
        // quantity, exclusion flags and sub-addressing below come from it, while names, part
        // number, description, product line, category and block come from the effective row.
        var resolvedDevice = projectCache.ResolveEffectiveDeviceTable(cd.DeviceTypeId, entityDevice);

        if (entity != null) data.DeviceId = entity.DeviceId;

        // Effective device id after substitution; falls back to the
        // resolved row and then to the entity's own device.
        var effectivePanelDevice = ReferenceEquals(resolvedDevice, entityDevice)
            ? null
            : resolvedDevice;
        // Falls back to resolvedDevice when SubPartIsIdentity yields null.
        var effectivePanelDeviceId =
            ProjectCache.SubPartIsIdentity(effectivePanelDevice, entityDevice) ?? resolvedDevice;
        // Falls back to the entity's device id, then to Guid.Empty when there is neither an entity
        // nor a resolved row.
        data.EffectiveDeviceId = effectivePanelDeviceId?.DeviceId ?? entity?.DeviceId ?? Guid.Empty;

        // Voltages
        if (circuit != null)
        {
            data.NominalCircuitVoltage = circuit.Voltage;
        }

        // Device type ratings
        if (deviceType != null)
        {
            data.WattString = FormatWatts(deviceType.ReqWatts);
            data.CandelaString = FormatCandelas(deviceType.Candelas);
            data.DecibelString = FormatDecibels(deviceType.Decibels);
            // Decibel is 0 for a type with no decibel rating, so DecibelAtDevice later comes out
            // as the negated loss.
            data.Decibel = deviceType.Decibels ?? 0m;
        }

        // Device properties
        if (resolvedDevice != null)
        {
            var effective = effectivePanelDeviceId ?? resolvedDevice;

            // The class-A test reads the resolved row's part number and description, not the
            // effective row's values shown in PartNo and Description.
            data.IsClassAReturnCard = IsClassAReturnPart(resolvedDevice.PartNo, resolvedDevice.Description);
            data.Manufacturer = GetManufacturerName(effective.ManufacturerGuid);
            data.PartNo = effective.PartNo ?? string.Empty;
            data.Description = effective.Description ?? string.Empty;
            // An unset quantity counts as 1 address.
            data.AddressQuantity = resolvedDevice.AddressQuantity.GetValueOrDefault(1);
            data.ExcludeFromReport = resolvedDevice.ExcludeFromReport.GetValueOrDefault();
            data.ExcludeFromRiser = resolvedDevice.ExcludeFromRiser.GetValueOrDefault();
            data.ProductLineDescription = GetProductLineName(effective.ProductLineGuid);
            data.CategoryDescription = GetCategoryName(effective.CategoryGuid);
            data.BlockName = GetBlockName(effective.BlockId);
        }

        // Entity properties (backed by Entities row)
        if (entity != null)
        {
            data.IsExisting = entity.IsExisting.GetValueOrDefault();
            data.ApplySubAddressing = entity.ApplySubAddressing.GetValueOrDefault();
            // The resolved device can force sub-addressing on even when the entity's own flag is
            // off. This only happens when an entity row exists.
            if (resolvedDevice?.PnlUseSubAddress == true)
                data.ApplySubAddressing = true;
            data.IsMissing = entity.IsMissing.GetValueOrDefault();
            data.IsErased = entity.IsErased.GetValueOrDefault();
        }

        SetLocationStrings(data, cd.DrawingId, cd.EntityHandle);

        data.HasWirepathFromPrevious = HasPreviousSegments(cd.CircuitDeviceId);
        data.HasWirepathToNext = HasNextWirepath(cd);

        // Power and current from the power calculator.
        var ratings = projectCache.PowerCalculator.GetPowerRatings(cd.CircuitDeviceId);
        // LengthFromPrevious must be set here before the resistance step further down uses it.
        data.LengthFromPrevious = ratings.LengthFromPrevious;
        data.RequiredWatts = ratings.RequiredWatts;
        data.StandbyCurrent = ratings.StandbyCurrent;
        data.RequiredCurrent = ratings.RequiredCurrent;

        // Accumulated ratings at the device
        AccumulateUpstreamRatings(data, cd);

        // Resistance from previous computed from cable resistance and length
        if (circuit != null)
        {
            var resistanceMft = GetCableResistancePerUnit(circuit);
            // Example: length 100 × 2 × 0.005 per unit gives 1.0. A circuit without a cable gets a
            // per-unit resistance of 0, so its devices show no drop.
            data.ResistanceFromPrevious = data.LengthFromPrevious * 2 * resistanceMft;
        }

        return data;
    }

    /// <summary>
    /// Sums the power ratings of the rows chosen by CollectDownstreamDevices into the device's
    /// AtDevice fields. Those seeds exclude the device itself.
    /// </summary>
    private void AccumulateUpstreamRatings(CircuitDeviceData data, CircuitDevice cd)
    {
        var allDevicesInCircuit = projectCache.CircuitDevices.GetAll()
            .Where(c => c.Entity.CircuitId == cd.CircuitId)
            .OrderBy(c => c.Entity.Sequence)
            .Select(c => c.Entity)
            .ToList();

        // The collector returns rows in seed-then-breadth-first order, not Sequence order. The
        // sums do not depend on that order.
        var duplicatedDevices = CollectDownstreamDevices(cd, allDevicesInCircuit);

        decimal wattsAtDevice = 0;
        decimal standbyCurrentAtDevice = 0;
        decimal requiredCurrentAtDevice = 0;

        foreach (var device in duplicatedDevices)
        {
            var wr = projectCache.PowerCalculator.GetPowerRatings(device.CircuitDeviceId);
            wattsAtDevice += wr.RequiredWatts;
            standbyCurrentAtDevice += wr.StandbyCurrent;
            requiredCurrentAtDevice += wr.RequiredCurrent;
        }

        data.WattsAtDevice = wattsAtDevice;
        data.StandbyCurrentAtDevice = standbyCurrentAtDevice;
        data.RequiredCurrentAtDevice = requiredCurrentAtDevice;
    }

    /// <summary>
    /// Pick the set of devices whose load is summed at the given device row:
    /// the seed rows plus every branch row hanging off them. Branches off a
    /// trunk row are only followed when they do not lie before the device.
    /// </summary>
    internal static List<CircuitDevice> CollectDownstreamDevices(CircuitDevice cd, IReadOnlyCollection<CircuitDevice> allDevices)
    {
        // processedIds makes each row count once, even when several seeds reach it or the
        // BranchCircuitDeviceId links form a loop.
        var result = new List<CircuitDevice>();
        var processedIds = new HashSet<Guid>();
        var queue = new Queue<CircuitDevice>();

        var otherDevices = allDevices
            .Where(d => d.CircuitDeviceId != cd.CircuitDeviceId)
            .ToList();

        // A branch row seeds from rows on the same branch point; a trunk row
        // seeds from every other row.
        IEnumerable<CircuitDevice> branchPoints;
        if (cd.BranchCircuitDeviceId.HasValue)
        {
            // For a branch row, the seeds are all other rows on the same branch point, whatever
            // their Sequence, so rows before it on its branch count too.
            branchPoints = otherDevices.Where(d => d.BranchCircuitDeviceId == cd.BranchCircuitDeviceId);
        }
        else
        {
            // The trunk seed is the trunk rows after the device plus the rows branching off the
            // device itself. Branches off trunk rows are filtered by MasterSequence below.
            branchPoints = otherDevices.Where(d =>
                (!d.BranchCircuitDeviceId.HasValue && d.MasterSequence > cd.MasterSequence)
                || d.BranchCircuitDeviceId == cd.CircuitDeviceId);
        }

        // Maps each branch point id to the rows branching off it. A row with no children gives an
        // empty sequence, so the loop below does nothing for it.
        var childrenByParent = allDevices
            .Where(d => d.BranchCircuitDeviceId != null)
            .ToLookup(d => d.BranchCircuitDeviceId!.Value);

        foreach (var branchPoint in branchPoints)
        {
            if (!processedIds.Add(branchPoint.CircuitDeviceId)) continue;

            result.Add(branchPoint);
            queue.Enqueue(branchPoint);
        }

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var isTrunkEndpoint = !current.BranchCircuitDeviceId.HasValue;
            foreach (var branch in childrenByParent[current.CircuitDeviceId])
            {
                // Only children of trunk rows are filtered. Example: the device has MasterSequence
                // 5 and trunk row C has branches with MasterSequence 3 and 7; only the 7 is
                // followed. Children of branch rows are always followed.
                if (isTrunkEndpoint && branch.MasterSequence < cd.MasterSequence) continue;

                if (!processedIds.Add(branch.CircuitDeviceId)) continue;

                result.Add(branch);
                queue.Enqueue(branch);
            }
        }

        return result;
    }

    private void ComputeVoltageDrops(List<CircuitDeviceData> devices, Guid circuitId)
    {
        if (devices.Count == 0)
            return;

        var circuit = projectCache.Circuits.Get(circuitId)?.Entity;
        if (circuit == null)
            return;

        // Only the first Options row is read. With no row, the flag is false.
        var options = projectCache.Options.GetAll().FirstOrDefault()?.Entity;
        bool ignoreWattsForCurrent = options?.IgnoreWattsForCurrent ?? false;

        // This may compute and cache the feeding circuit's list first.
        var startingVoltage = GetSourceVoltage(circuit);
        decimal runningTrunkDrop = 0;
        // The key includes BranchNo, so separate branches off one branch point build up their
        // drops separately.
        var branchDrops = new Dictionary<(Guid BranchPointId, int BranchNo), decimal>();

        foreach (var cdd in devices.OrderBy(d => d.Sequence))
        {
            // An origin row sits at the source with no drop and adds nothing to runningTrunkDrop.
            if (cdd.IsOrigin)
            {
                cdd.StartVoltage = startingVoltage;
                cdd.TotalVoltageDrop = 0m;
                cdd.VoltageDropFromPrevious = 0m;
                cdd.VoltageAtDevice = startingVoltage;
                continue;
            }

            // The current comes from the summed downstream loads, so the segment into a device
            // carries everything past it.
            var effectiveAmps = ComputeDropFactor(cdd.WattsAtDevice, cdd.RequiredCurrentAtDevice, cdd.NominalCircuitVoltage, ignoreWattsForCurrent);

            cdd.EffectiveCurrentAtDevice = effectiveAmps;
            cdd.VoltageDropFromPrevious = effectiveAmps * cdd.ResistanceFromPrevious;
            cdd.StartVoltage = startingVoltage;

            if (cdd.BranchCircuitDeviceId is Guid branchPointId)
            {
                var key = (branchPointId, cdd.BranchNo ?? 0);
                // Each branch group starts from zero and stacks the drop of
                // every following device on the same branch.
                if (!branchDrops.TryGetValue(key, out var branchDrop))
                    branchDrop = 0m;
                branchDrop += cdd.VoltageDropFromPrevious;
                branchDrops[key] = branchDrop;

                cdd.TotalVoltageDrop = branchDrop;

                // Uses the branch point's VoltageAtDevice from this pass, which is already set
                // when the branch point has a lower Sequence. When the branch point is not in this
                // list, the starting voltage is used. Example: branch point at 23.7 with branch
                // drops 0.05 then 0.03 gives 23.65 and 23.62.
                var branchPoint = devices.FirstOrDefault(d => d.CircuitDeviceId == branchPointId);
                cdd.VoltageAtDevice = branchPoint != null
                    ? branchPoint.VoltageAtDevice - branchDrop
                    : startingVoltage - branchDrop;
            }
            else
            {
                // Example: start 24 with trunk drops 0.1 and 0.2 gives voltages 23.9 and 23.7,
                // with totals 0.1 and 0.3.
                runningTrunkDrop += cdd.VoltageDropFromPrevious;
                cdd.TotalVoltageDrop = runningTrunkDrop;
                cdd.VoltageAtDevice = startingVoltage - runningTrunkDrop;
            }
        }

        // Reset reverse-fill before pass 2 so a repeated call doesn't compound on stale values.
        foreach (var cdd in devices)
        {
            // Saves the forward results before the reverse pass can lower VoltageAtDevice and
            // raise TotalVoltageDrop.
            cdd.ForwardVoltageAtDevice = cdd.VoltageAtDevice;
            cdd.ForwardTotalVoltageDrop = cdd.TotalVoltageDrop;
            cdd.ReverseVoltageAtDevice = null;
            cdd.ReverseTotalVoltageDrop = null;
        }

        ComputeReverseVoltages(devices, startingVoltage, ignoreWattsForCurrent);

        // The loss at each device once its voltage is known, as 017's circuit repository gives a
        // circuit's: |20·log10(voltage at the device / start voltage)|, 0 when either is not positive.
        foreach (var cdd in devices)
        {
            // Uses VoltageAtDevice after the reverse pass, so it must run after it. Example: 12 V
            // at the device from a 24 V start gives |20·log10(0.5)| ≈ 6.02; with Decibel 85,
            // DecibelAtDevice is about 78.98.
            cdd.DecibelLoss = cdd.StartVoltage > 0 && cdd.VoltageAtDevice > 0
                ? (decimal)Math.Abs(20.0 * Math.Log10((double)cdd.VoltageAtDevice / (double)cdd.StartVoltage))
                : 0m;
            cdd.DecibelAtDevice = cdd.Decibel - cdd.DecibelLoss;
        }
    }

    /// <summary>True when this device represents a class-A return leg.</summary>
    internal static bool IsClassAReturnDevice(CircuitDeviceData data)
        => data.IsClassAReturnCard || IsClassAReturnPart(data.PartNo, data.Description);

    /// <summary>
    /// Matches either field after trimming, ignoring case.
    /// </summary>
    internal static bool IsClassAReturnPart(string? partNo, string? description)
        => string.Equals(partNo?.Trim(), ClassAReturnName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(description?.Trim(), ClassAReturnName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pick the per-device amperage. When IgnoreWattsForCurrent is set, the
    /// required current counts only for devices that draw no watts. Otherwise
    /// watts / nominal voltage, plus the required current when no watts are drawn.
    /// </summary>
    internal static decimal ComputeDropFactor(decimal wattsAtDevice, decimal requiredCurrentAtDevice, decimal nominalCircuitVoltage, bool ignoreWattsForCurrent)
    {
        // Examples: with the flag set, 24 W gives 0 and 0 W with 0.5 A gives 0.5. Without the
        // flag, 24 W at 24 V gives 1; 0 W with 0.5 A gives 0.5; 24 W at 0 V gives 0.
        if (ignoreWattsForCurrent)
        {
            return wattsAtDevice == 0 ? requiredCurrentAtDevice : 0m;
        }

        var fromWatts = nominalCircuitVoltage > 0 ? wattsAtDevice / nominalCircuitVoltage : 0m;
        var reserve = wattsAtDevice == 0 ? requiredCurrentAtDevice : 0m;
        return fromWatts + reserve;
    }

    /// <summary>
    /// Second pass: when the circuit ends in a class-A return, walk back from
    /// the return leg and record the drop as if fed from that end. A device's
    /// voltage is only ever lowered by this pass.
    /// </summary>
    private static void ComputeReverseVoltages(List<CircuitDeviceData> devices, decimal startingVoltage, bool ignoreWattsForCurrent)
    {
        // Origin rows are left out, so sorted[0] is the first fed device.
        var sorted = devices.Where(d => !d.IsOrigin).OrderBy(d => d.Sequence).ToList();

        // Trailing end-of-line rows that are not class-A returns are dropped, so a return leg
        // placed before them still counts as the last row.
        while (sorted.Count > 0 && sorted[^1].IsEol && !IsClassAReturnDevice(sorted[^1]))
        {
            sorted.RemoveAt(sorted.Count - 1);
        }

        // At least the return leg plus one device are needed.
        if (sorted.Count < 2)
            return;

        var returnLeg = sorted[^1];
        if (!IsClassAReturnDevice(returnLeg))
            return;

        var deviceFirst = sorted[0];

        decimal reverseDrop = 0m;
        // The return leg is treated as fed at the full starting voltage.
        returnLeg.ReverseVoltageAtDevice = startingVoltage;
        returnLeg.ReverseTotalVoltageDrop = 0m;

        for (int i = sorted.Count - 2; i >= 0; i--)
        {
            var current = sorted[i];
            var nextInCircuit = sorted[i + 1];

            // The current on each step is the first device's downstream sum minus the next row's
            // sum. Example: 48 W minus 24 W at 24 V gives 1 A; with 0.2 resistance that adds 0.2
            // to reverseDrop.
            var wattsBetween = deviceFirst.WattsAtDevice - nextInCircuit.WattsAtDevice;
            var stbyBetween = deviceFirst.RequiredCurrentAtDevice - nextInCircuit.RequiredCurrentAtDevice;
            var amps = ComputeDropFactor(wattsBetween, stbyBetween, current.NominalCircuitVoltage, ignoreWattsForCurrent);

            // nextInCircuit's ResistanceFromPrevious is the segment between current and the next
            // row, so the drop builds up walking backward.
            reverseDrop += amps * nextInCircuit.ResistanceFromPrevious;

            current.ReverseTotalVoltageDrop = reverseDrop;
            current.ReverseVoltageAtDevice = startingVoltage - reverseDrop;
        }

        // Only ever lower the forward result.
        foreach (var dev in sorted)
        {
            if (dev.ReverseVoltageAtDevice is not decimal reversed)
                continue;

            // Only a lower reverse voltage is kept. TotalVoltageDrop is then recomputed from
            // StartVoltage so the two fields stay consistent.
            if (reversed < dev.VoltageAtDevice)
            {
                dev.VoltageAtDevice = reversed;
                dev.TotalVoltageDrop = dev.StartVoltage - reversed;
            }
        }
    }

    /// <summary>
    /// Each missing link (no feeder, no origin row, no matching row on the feeder, empty feeder
    /// list, no match in it) falls back to the circuit's nominal voltage. Otherwise the source
    /// voltage is the computed voltage at the same drawing entity on the feeding circuit.
    /// </summary>
    private decimal GetSourceVoltage(Circuit circuit)
    {
        var panelId = FindPassthroughCircuitId(circuit);
        if (!panelId.HasValue)
            return circuit.Voltage;

        var originDevice = FindFirstDeviceOnCircuit(circuit);
        if (originDevice == null)
            return circuit.Voltage;

        var originCircuitDevice = projectCache.CircuitDevices.GetAll()
            .FirstOrDefault(cd => cd.Entity.CircuitId == panelId.Value
                && cd.Entity.DrawingId == originDevice.DrawingId
                && cd.Entity.EntityHandle == originDevice.EntityHandle);

        if (originCircuitDevice == null)
            return circuit.Voltage;

        // This computes and caches the feeding circuit's drops first, which can recurse back into
        // GetSourceVoltage for that circuit's own feeder. A circuit already being evaluated in
        // this chain uses its nominal voltage.
        if (!sourceVoltageInProgress.Add(circuit.CircuitId))
            return circuit.Voltage;
        List<CircuitDeviceData> devicesInPanel;
        try
        {
            // The finally block clears the guard even when the feeder computation throws, so later
            // calls are not stuck returning nominal voltage.
            devicesInPanel = GetCircuitDevices(panelId.Value);
        }
        finally
        {
            sourceVoltageInProgress.Remove(circuit.CircuitId);
        }
        if (!devicesInPanel.Any())
            return circuit.Voltage;

        // The origin is matched by drawing and entity handle, because the same drawing entity
        // appears as a separate row on each circuit.
        var panelOrigin = devicesInPanel.FirstOrDefault(d => d.DrawingId == originDevice.DrawingId && d.EntityHandle == originDevice.EntityHandle);
        return panelOrigin?.VoltageAtDevice ?? circuit.Voltage;
    }

    /// <summary>
    /// Lump-sum start voltage: the feeder's own start voltage minus the feeder's whole-circuit
    /// drop, repeated up the chain. It does not use the per-device caches.
    /// </summary>
    public decimal GetCircuitStartVoltageLumpSum(Guid circuitId)
    {
        return ComputeStartVoltage(circuitId, new HashSet<Guid>());
    }

    private decimal ComputeStartVoltage(Guid circuitId, HashSet<Guid> visited)
    {
        // A circuit seen twice in the chain returns its nominal voltage, or 0 when the circuit row
        // is missing, which ends any loop.
        if (!visited.Add(circuitId))
        {
            var ownCircuit = projectCache.Circuits.Get(circuitId)?.Entity;
            return ownCircuit?.Voltage ?? 0m;
        }

        var circuit = projectCache.Circuits.Get(circuitId)?.Entity;
        if (circuit == null)
            return 0m;

        var panelId = FindPassthroughCircuitId(circuit);
        if (!panelId.HasValue)
        {
            return circuit.Voltage;
        }

        var panelCircuit = projectCache.Circuits.Get(panelId.Value)?.Entity;
        if (panelCircuit == null)
            return circuit.Voltage;

        // Example: a feeder with nominal start 24 and whole-circuit drop 1.2 gives this circuit
        // 22.8.
        var startVoltage = ComputeStartVoltage(panelId.Value, visited);
        var totalDrop = ComputeCircuitVoltageDrop(panelId.Value, startVoltage);

        return startVoltage - totalDrop;
    }

    public decimal GetTotalVoltageDropForLumpSum(Guid circuitId)
    {
        var startVoltage = GetCircuitStartVoltageLumpSum(circuitId);
        return ComputeCircuitVoltageDrop(circuitId, startVoltage);
    }

    /// <summary>
    /// Whole-circuit estimate: doubled per-unit resistance times the summed lengths, multiplied by
    /// the total current. The current is total watts over the nominal voltage when any watts are
    /// drawn, otherwise the summed required current. Example: 0.002 × 2 × 500 = 2, and 48 W at 24 V
    /// gives 2 A, so the drop is 4.
    /// </summary>
    private decimal ComputeCircuitVoltageDrop(Guid circuitId, decimal startVoltage)
    {
        var circuit = projectCache.Circuits.Get(circuitId)?.Entity;
        if (circuit == null)
            return 0m;

        var resistanceMft = GetCableResistancePerUnit(circuit);

        var circuitDevices = projectCache.CircuitDevices.GetAll()
            .Where(cd => cd.Entity.CircuitId == circuitId)
            .Select(cd => cd.Entity)
            .ToList();

        decimal totalResistance = 0;
        decimal totalCurrent = 0;
        decimal totalWatts = 0;

        foreach (var device in circuitDevices)
        {
            var wr = projectCache.PowerCalculator.GetPowerRatings(device.CircuitDeviceId);
            // totalResistance holds the sum of the rows' LengthFromPrevious values; the per-unit
            // resistance is applied afterwards.
            totalResistance += wr.LengthFromPrevious;
            totalCurrent += wr.RequiredCurrent;
            totalWatts += wr.RequiredWatts;
        }

        var rideOutDrop = resistanceMft * 2 * totalResistance;

        decimal circuitDrop;
        if (totalWatts > 0)
        {
            // A 0 V circuit is divided by 0.00001 instead of 0, which avoids a
            // DivideByZeroException.
            var effectiveVoltage = circuit.Voltage != 0 ? circuit.Voltage : 0.00001m;
            var effectiveAmps = totalWatts / effectiveVoltage;
            circuitDrop = rideOutDrop * effectiveAmps;
        }
        else
        {
            circuitDrop = rideOutDrop * totalCurrent;
        }

        return circuitDrop;
    }

    /// <summary>
    /// Returns the circuit of the first candidate that passes every check in order. The checks are:
    /// the device type routes through for this circuit's assembly configuration, the limit type has
    /// PassthroughVoltage, the resolved device allows cross-type passthrough, and a circuit limit
    /// on this circuit names that candidate as its passthrough device.
    /// </summary>
    private Guid? FindPassthroughCircuitId(Circuit circuit)
    {
        var passthroughDevice = FindFirstDeviceOnCircuit(circuit);
        if (passthroughDevice == null)
            return null;

        // Candidates are the same drawing entity placed on another circuit.
        var candidates = projectCache.CircuitDevices.GetAll()
            .Where(c => c.Entity.CircuitId != circuit.CircuitId
                && c.Entity.DrawingId == passthroughDevice.DrawingId
                && c.Entity.EntityHandle == passthroughDevice.EntityHandle)
            .ToList();

        foreach (var t in candidates)
        {
            var entity = t.Entity;
            if (!projectCache.PassthroughRoutesThrough(entity.DeviceTypeId, circuit.AssemblyConfigurationId)) continue;

            var limitType = entity.TypeId.HasValue ? projectCache.LimitTypes.Get(entity.TypeId.Value)?.Entity : null;
            if (limitType?.PassthroughVoltage != true) continue;

            var passthrough = projectCache.Entities.Get((entity.DrawingId, entity.EntityHandle))?.Entity;
            var device = passthrough?.DeviceId is { } dId
                ? projectCache.Devices.Get(dId)?.Entity
                : null;

            var effective = projectCache.ResolveEffectiveDeviceTable(entity.DeviceTypeId, device);
            if (effective?.PnlAllowCrossTypePassthrough != true) continue;

            var consumingLimits = projectCache.CircuitLimits.GetAll()
                .Where(l => l.Entity.PassThroughDeviceId == entity.CircuitDeviceId)
                .ToList();
            if (consumingLimits.Any(l => l.Entity.CircuitId == circuit.CircuitId))
            {
                return entity.CircuitId;
            }
        }

        return null;
    }

    private CircuitDevice? FindFirstDeviceOnCircuit(Circuit circuit)
    {
        // Takes the first origin row in GetAll order. A circuit without an origin row gives null.
        return projectCache.CircuitDevices.GetAll()
            .FirstOrDefault(cd => cd.Entity.CircuitId == circuit.CircuitId && cd.Entity.IsOrigin)?.Entity;
    }

    private string FormatWatts(decimal? watts)
    {
        if (!watts.HasValue || watts.Value <= 0)
            return string.Empty;
        return $@"{watts.Value}W";
    }

    private string FormatCandelas(decimal? candelas)
    {
        if (!candelas.HasValue || candelas.Value <= 0)
            return string.Empty;
        // The value 1575 is shown as a fixed label instead of a number followed by CD.
        return candelas.Value == 1575
            ? $@"SPKR 15/75"
            : $@"{candelas.Value}CD";
    }

    private string FormatDecibels(decimal? decibels)
    {
        if (!decibels.HasValue || decibels.Value <= 0)
            return string.Empty;
        return $@"{decibels.Value}dB";
    }

    private string GetManufacturerName(Guid? manufacturerId)
    {
        if (!manufacturerId.HasValue)
            return string.Empty;

        return projectCache.Manufacturers.Get(manufacturerId.Value)?.Entity?.ManufacturerName ?? string.Empty;
    }

    private string GetProductLineName(Guid? productLineGuid)
    {
        if (!productLineGuid.HasValue)
            return string.Empty;

        var pl = projectCache.ProductLines.Get(productLineGuid.Value);
        return pl?.Entity?.ProductLineName ?? string.Empty;
    }

    private string GetCategoryName(Guid? categoryGuid)
    {
        if (!categoryGuid.HasValue)
            return string.Empty;

        var cat = projectCache.Categories.Get(categoryGuid.Value);
        return cat?.Entity?.CategoryName ?? string.Empty;
    }

    private string GetBlockName(Guid? blockId)
    {
        if (!blockId.HasValue)
            return string.Empty;

        return projectCache.BlockDefinitions.Get(blockId.Value)?.Entity?.BlockName ?? string.Empty;
    }

    private void SetLocationStrings(CircuitDeviceData data, Guid drawingId, string entityHandle)
    {
        // Only the first Options row is read. With no row, values are joined on one line.
        var option = projectCache.Options.GetAll().FirstOrDefault()?.Entity;
        var show = option?.ShowPropertiesOnSingleLine ?? false;

        // Properties are ordered by LabelOrder, then by name, so the joined strings have a stable
        // order.
        var props = projectCache.EntityProperties.GetAll()
            .Where(p => p.Entity.DrawingId == drawingId && p.Entity.EntityHandle == entityHandle)
            .OrderBy(p => p.Entity.LabelOrder)
            .ThenBy(p => p.Entity.EntityPropertyName)
            .Select(p => p.Entity)
            .ToList();

        data.LocationString = JoinPropertyValues(props.Where(p => p.IsLocationProperty == true), show);
        data.BuildingString = JoinPropertyValues(props.Where(p => p.IsBuildingProperty == true), show);
        data.FloorString = JoinPropertyValues(props.Where(p => p.IsFloorProperty == true), show);
    }

    private string JoinPropertyValues(IEnumerable<EntityPropertiesTable> props, bool multiLine)
    {
        var values = props.Select(p => p.EntityPropertyValue).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (!values.Any())
            return string.Empty;

        // When ShowPropertiesOnSingleLine is set, values are joined with CRLF; otherwise they are
        // joined with three spaces. Blank values are dropped before joining.
        return multiLine ? string.Join("\r\n", values) : string.Join("   ", values);
    }

    /// <summary>
    /// True if any previous wire segment lands on this device.
    /// </summary>
    private bool HasPreviousSegments(Guid circuitDeviceId)
    {
        return projectCache.PreviousSegments.GetAll().Any(t => t.Entity.CircuitDeviceId == circuitDeviceId);
    }

    private bool HasNextWirepath(CircuitDevice cd)
    {
        // The wirepath continues when a following device on the same circuit
        // exists and has a segment leading to it.
        var nextDevice = projectCache.CircuitDevices.GetAll()
            .Where(d => d.Entity.CircuitId == cd.CircuitId && d.Entity.MasterSequence > cd.MasterSequence)
            .OrderBy(d => d.Entity.MasterSequence)
            .FirstOrDefault();
        if (nextDevice == null)
            return false;

        return projectCache.PreviousSegments.GetAll().Any(t => t.Entity.CircuitDeviceId == nextDevice.Entity.CircuitDeviceId);
    }

    private decimal GetCableResistancePerUnit(Circuit circuit)
    {
        if (!circuit.CableId.HasValue)
            return 0;

        var cable = projectCache.Cables.Get(circuit.CableId.Value)?.Entity;
        if (cable == null)
            return 0;

        var options = projectCache.Options.GetAll().FirstOrDefault()?.Entity;
        // Only the first Options row is read. Units defaults to 1 when there is none.
        var units = options?.Units ?? 1;

        return CableResistance.PerUnit(cable.ResistanceMft, units);
    }
}
