/*
 * Computes four per-circuit-device ratings (standby current, alarm current, watts and wire length
 * from the previous device) from the entities held in a ProjectCache. Each public getter stores
 * its result on the cached device under a fixed key through GetOrCompute, and each key has a
 * private Compute method that runs on a cache miss. A Compute method adds the device's own value
 * to a passthrough sum over the circuits that start at that device. That passthrough sum calls the
 * same Compute method for each downstream device, so the calculation recurses along the circuits.
 * A per-rating set of in-progress ids stops cycles in that recursion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Each device's ratings are memoised on its ProjectCache entry, so callers must use
    /// InvalidateRatings or InvalidateAll after the underlying entities change.
    /// </summary>
    public class CircuitDevicePowerCalculator : IPowerRatingsGenerator
    {
        private readonly ProjectCache _cache;
        private readonly ILogger<CircuitDevicePowerCalculator> _logger;
        /// <summary>
        /// These four sets are recursion guards, one per rating. An id is present only while its
        /// Compute method is on the stack, so a cycle back to the same device yields 0 rather than
        /// endless recursion.
        /// </summary>
        private readonly HashSet<Guid> _standbyInProgress = new();
        private readonly HashSet<Guid> _alarmInProgress = new();
        private readonly HashSet<Guid> _wattsInProgress = new();
        private readonly HashSet<Guid> _lengthInProgress = new();

        /// <summary>
        /// The logger is optional, and every log call uses ?. so a null logger only suppresses
        /// output.
        /// </summary>
        public CircuitDevicePowerCalculator(
            ProjectCache cache,
            ILogger<CircuitDevicePowerCalculator> logger = null)
        {
            _cache = cache
                  ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger;
        }

        /// <summary>
        /// Each of the four ratings is read through its own getter, so cached values are reused and
        /// missing ones are computed and stored.
        /// </summary>
        public PowerRatingsResult GetPowerRatings(Guid circuitDeviceId)
            => new PowerRatingsResult
               {
                   StandbyCurrent = GetStandbyCurrent(circuitDeviceId),
                   RequiredCurrent = GetRequiredCurrent(circuitDeviceId),
                   RequiredWatts = GetRequiredWatts(circuitDeviceId),
                   LengthFromPrevious =
                       GetLengthFromPrevious(circuitDeviceId)
               };

        /// <summary>
        /// ToDictionary throws ArgumentException if circuitDeviceIds contains the same id twice.
        /// </summary>
        public Dictionary<Guid, PowerRatingsResult> GetPowerRatings(
            IEnumerable<Guid> circuitDeviceIds)
            => circuitDeviceIds
               .ToDictionary(id => id, id => GetPowerRatings(id));

        public decimal GetStandbyCurrent(Guid circuitDeviceId)
        {
            var cachedDevice = _cache.CircuitDevices.Get(circuitDeviceId);
            // An unknown id gives 0 without computing anything, and nothing is cached for it. The
            // other three getters follow the same pattern.
            if (cachedDevice is null) return 0m;

            // The key string must match the one cleared in InvalidateRatings and InvalidateAll, or
            // stale values would survive invalidation.
            return cachedDevice.GetOrCompute(
                "StandbyCurrent",
                () => ComputeStandbyCurrent(circuitDeviceId));
        }

        public decimal GetRequiredCurrent(Guid circuitDeviceId)
        {
            var cachedDevice = _cache.CircuitDevices.Get(circuitDeviceId);
            if (cachedDevice is null) return 0m;

            return cachedDevice.GetOrCompute(
                "RequiredCurrent",
                () => ComputeRequiredCurrent(circuitDeviceId));
        }

        public decimal GetRequiredWatts(Guid circuitDeviceId)
        {
            var cachedDevice = _cache.CircuitDevices.Get(circuitDeviceId);
            if (cachedDevice is null) return 0m;

            return cachedDevice.GetOrCompute(
                "RequiredWatts",
                () => ComputeRequiredWatts(circuitDeviceId));
        }

        public decimal GetLengthFromPrevious(Guid circuitDeviceId)
        {
            var cachedDevice = _cache.CircuitDevices.Get(circuitDeviceId);
            if (cachedDevice is null) return 0m;

            return cachedDevice.GetOrCompute(
                "LengthFromPrevious",
                () => ComputeLengthFromPrevious(circuitDeviceId));
        }

        /// <summary>
        /// Only this device's entries are cleared. A device whose total includes this one through
        /// passthrough keeps its cached value until it is invalidated as well, or until
        /// InvalidateAll runs.
        /// </summary>
        public void InvalidateRatings(Guid circuitDeviceId)
        {
            var c = _cache.CircuitDevices.Get(circuitDeviceId);
            if (c != null)
            {
                c.InvalidateCache("StandbyCurrent");
                c.InvalidateCache("RequiredCurrent");
                c.InvalidateCache("RequiredWatts");
                c.InvalidateCache("LengthFromPrevious");
            }
        }

        /// <summary>
        /// Clears all four keys on every cached circuit device, so the next read of any rating
        /// recomputes the whole passthrough chain.
        /// </summary>
        public void InvalidateAll()
        {
            foreach (var c in _cache.CircuitDevices.GetAll())
            {
                c.InvalidateCache("StandbyCurrent");
                c.InvalidateCache("RequiredCurrent");
                c.InvalidateCache("RequiredWatts");
                c.InvalidateCache("LengthFromPrevious");
            }
        }

        private decimal ComputeStandbyCurrent(Guid cdId)
        {
            // Re-entry for an id that is already being computed means the circuits loop back to
            // it, so it contributes 0 to break the cycle.
            if (_standbyInProgress.Contains(cdId))
            {
                _logger?.LogWarning("wtf is this GetAssemblyStandbyCurrent", cdId);
                return 0m;
            }

            try
            {
                // The id is added inside the try so that the finally removes it on every exit
                // path, including the early returns of 0 and caught exceptions.
                _standbyInProgress.Add(cdId);

                var cd = _cache.CircuitDevices.Get(cdId)?.Entity;
                if (cd == null) return 0m;

                var projEnt = _cache.Entities
                                 .Get((cd.DrawingId, cd.EntityHandle))
                                 ?.Entity;
                // An erased or missing drawing entity contributes nothing. A null entity passes
                // this check and is still rated from its device type.
                if (projEnt?.IsErased == true
                    || projEnt?.IsMissing == true)
                    return 0m;

                var dt = cd.DeviceTypeId is { } dtId
                             ? _cache.DeviceTypes.Get(dtId)?.Entity
                             : null;
                var def = projEnt?.DeviceId is { } defId
                              ? _cache.Devices.Get(defId)?.Entity
                              : null;
                // The device found from the entity may be replaced by the effective table for the
                // device type, and that result decides both the battery-value choice and its
                // currents.
                def = _cache.ResolveEffectiveDeviceTable(cd.DeviceTypeId, def);

                decimal ownCurrent;
                // Own current comes from the device table's battery standby value only when the
                // type asks for battery values and a table resolved. Otherwise it is the type's
                // required standby current, or 0 with no type.
                if (dt != null
                    && dt.UseDeviceBatteryCurrentValues == true
                    && def != null)
                    ownCurrent = def.BatteryCalcCurrentStdby ?? 0m;
                else if (dt != null)
                    ownCurrent = dt.ReqdStandbyCurrent;
                else
                    ownCurrent = 0m;
                // Worked example: a type with ReqdStandbyCurrent 0.05 and ResetCircuitVoltage set,
                // whose entity has two assembly sub-parts drawing 0.01 and 0.02, gives 0.05 + 0.03
                // = 0.08 before passthrough is added.
                if (dt != null && dt.ResetCircuitVoltage == true)
                    ownCurrent += ComputeAssemblyCurrent(
                        cd.DrawingId,
                        cd.EntityHandle,
                        isStandby: true);

                // The method group ComputeStandbyCurrent is passed rather than GetStandbyCurrent,
                // so downstream devices are computed directly without reading or filling their
                // cached values.
                var passthroughCurrent = ComputePassthroughCurrent(
                    cd,
                    ComputeStandbyCurrent,
                    lt => lt.PassthroughCurrent == true);

                return ownCurrent + passthroughCurrent;
            }
            catch (Exception ex)
            {
                _logger?.LogError(
                    ex,
                    "Computing standby current for CircuitDevice {Id}",
                    cdId);
                return 0m;
            }
            finally
            {
                // Removing the id lets later, non-nested calls compute this device again.
                _standbyInProgress.Remove(cdId);
            }
        }

        /// <summary>
        /// Mirrors ComputeStandbyCurrent step for step, using the alarm battery value and
        /// ReqdAlarmCurrent, and passing isStandby false to the assembly sum.
        /// </summary>
        private decimal ComputeRequiredCurrent(Guid cdId)
        {
            if (_alarmInProgress.Contains(cdId))
            {
                _logger?.LogWarning("wtf is this GetAssemblyAlarmCurrent", cdId);
                return 0m;
            }

            try
            {
                _alarmInProgress.Add(cdId);

                var cd = _cache.CircuitDevices.Get(cdId)?.Entity;
                if (cd == null) return 0m;

                var projEnt = _cache.Entities
                                 .Get((cd.DrawingId, cd.EntityHandle))
                                 ?.Entity;
                if (projEnt?.IsErased == true
                    || projEnt?.IsMissing == true)
                    return 0m;

                var dt = cd.DeviceTypeId is { } dtId
                             ? _cache.DeviceTypes.Get(dtId)?.Entity
                             : null;
                var def = projEnt?.DeviceId is { } defId
                              ? _cache.Devices.Get(defId)?.Entity
                              : null;
                def = _cache.ResolveEffectiveDeviceTable(cd.DeviceTypeId, def);

                decimal ownCurrent;
                if (dt != null
                    && dt.UseDeviceBatteryCurrentValues == true
                    && def != null)
                    ownCurrent = def.BatteryCalcCurrentAlarm ?? 0m;
                else if (dt != null)
                    ownCurrent = dt.ReqdAlarmCurrent;
                else
                    ownCurrent = 0m;

                if (dt != null && dt.ResetCircuitVoltage == true)
                    ownCurrent += ComputeAssemblyCurrent(
                        cd.DrawingId,
                        cd.EntityHandle,
                        isStandby: false);

                var passthroughCurrent = ComputePassthroughCurrent(
                    cd,
                    ComputeRequiredCurrent,
                    lt => lt.PassthroughCurrent == true);

                return ownCurrent + passthroughCurrent;
            }
            catch (Exception ex)
            {
                _logger?.LogError(
                    ex,
                    "Computing alarm current for CircuitDevice {Id}",
                    cdId);
                return 0m;
            }
            finally
            {
                _alarmInProgress.Remove(cdId);
            }
        }

        /// <summary>
        /// Watts skip the device table and the assembly sum: the value is the type's ReqWatts plus
        /// passthrough through limits flagged PassthroughWatts.
        /// </summary>
        private decimal ComputeRequiredWatts(Guid cdId)
        {
            if (_wattsInProgress.Contains(cdId))
            {
                _logger?.LogWarning("wtf is this GetAssemblyRequiredWatts", cdId);
                return 0m;
            }

            try
            {
                _wattsInProgress.Add(cdId);

                var cd = _cache.CircuitDevices.Get(cdId)?.Entity;
                if (cd == null) return 0m;

                var projEnt = _cache.Entities
                                 .Get((cd.DrawingId, cd.EntityHandle))
                                 ?.Entity;
                if (projEnt?.IsErased == true
                    || projEnt?.IsMissing == true)
                    return 0m;

                var dt = cd.DeviceTypeId is { } dtId
                             ? _cache.DeviceTypes.Get(dtId)?.Entity
                             : null;
                // A device with no type, or with an unknown type, contributes 0 watts of its own
                // but can still pass downstream watts through.
                var ownWatts = dt?.ReqWatts ?? 0m;

                var passthroughWatts = ComputePassthroughCurrent(
                    cd,
                    ComputeRequiredWatts,
                    lt => lt.PassthroughWatts == true);

                return ownWatts + passthroughWatts;
            }
            catch (Exception ex)
            {
                _logger?.LogError(
                    ex,
                    "Computing required watts for CircuitDevice {Id}",
                    cdId);
                return 0m;
            }
            finally
            {
                _wattsInProgress.Remove(cdId);
            }
        }

        /// <summary>
        /// Length is this device's run from its previous device, plus passthrough through limits
        /// flagged PassthroughLength.
        /// </summary>
        private decimal ComputeLengthFromPrevious(Guid cdId)
        {
            if (_lengthInProgress.Contains(cdId))
            {
                _logger?.LogWarning("wtf is this GetAssemblyLength", cdId);
                return 0m;
            }

            try
            {
                _lengthInProgress.Add(cdId);

                var cd = _cache.CircuitDevices.Get(cdId)?.Entity;
                if (cd == null) return 0m;

                var projEnt = _cache.Entities
                                 .Get((cd.DrawingId, cd.EntityHandle))
                                 ?.Entity;
                if (projEnt?.IsErased == true
                    || projEnt?.IsMissing == true)
                    return 0m;

                var gauge = ComputeTotalPrevLength(cd, projEnt);
                // An overridden length is the stored PrevLength as given and gets no passthrough
                // added.
                if (cd.OverrideLength == true) return gauge;

                var passthroughLength = ComputePassthroughCurrent(
                    cd,
                    ComputeLengthFromPrevious,
                    lt => lt.PassthroughLength == true);

                return gauge + passthroughLength;
            }
            catch (Exception ex)
            {
                _logger?.LogError(
                    ex,
                    "Computing total length for CircuitDevice {Id}",
                    cdId);
                return 0m;
            }
            finally
            {
                _lengthInProgress.Remove(cdId);
            }
        }

        /// <summary>
        /// Adds perDeviceValue for every non-origin device on each circuit that starts at the
        /// target, once per circuit that has a non-isolated limit whose limit type passes the filter.
        /// The same name serves watts and length as well as current.
        /// </summary>
        private decimal ComputePassthroughCurrent(
            CircuitDevice target,
            Func<Guid, decimal> perDeviceValue,
            Func<LimitType, bool> limitTypeFilter)
        {
            // Returns 0 when no circuit originates at the target or when its effective device
            // table does not allow cross-type passthrough.
            decimal sum = 0m;

            var allCircuits = _cache.GetCircuitsByOrigin(
                target.DrawingId,
                target.EntityHandle);
            if (!allCircuits.Any()) return 0m;

            var projEnt = _cache.Entities
                             .Get((target.DrawingId, target.EntityHandle))
                             ?.Entity;
            var def = projEnt?.DeviceId is { } defId
                          ? _cache.Devices.Get(defId)?.Entity
                          : null;
            def = _cache.ResolveEffectiveDeviceTable(target.DeviceTypeId, def);

            // A null table counts as not allowed, because only an explicit true passes this check.
            if (def?.PnlAllowCrossTypePassthrough != true)
                return 0m;

            foreach (var circuit in allCircuits)
            {
                // Circuits whose assembly configuration the target's device type does not route
                // through are skipped entirely.
                if (!_cache.PassthroughRoutesThrough(
                        target.DeviceTypeId,
                        circuit.AssemblyConfigurationId))
                    continue;

                // Isolated-out limits are dropped first, so a circuit with only isolated limits
                // adds nothing.
                var cls = _cache.GetCircuitLimitsByCircuitId(circuit.CircuitId)
                             .Where(cl => cl.IsIsolatedOut != true)
                             .ToList();
                if (!cls.Any()) continue;

                // The device loop runs for the first matching limit only, so each device is added
                // once per circuit.
                foreach (var cl in cls)
                {
                    var limitType = cl.TypeId is { } t
                                        ? _cache.LimitTypes.Get(t)?.Entity
                                        : null;
                    if (limitType is null
                        || !limitTypeFilter(limitType))
                        continue;

                    foreach (var cd
                             in _cache.GetCircuitDevicesByCircuitId(
                                 circuit.CircuitId))
                    {
                        // The origin and the target itself are excluded so that the target's own
                        // value is not counted twice.
                        if (cd.IsOrigin
                            || (cd.DrawingId == target.DrawingId
                                && cd.EntityHandle
                                == target.EntityHandle))
                            continue;

                        var dev = _cache.Entities
                                     .Get((cd.DrawingId, cd.EntityHandle))
                                     ?.Entity;
                        // Devices with no drawing entity pass both checks and are still counted.
                        if (dev?.IsErased == true) continue;
                        if (dev?.IsMissing == true) continue;

                        // Each call recurses through the same Compute method, so a downstream
                        // device that is itself an origin brings its own passthrough sum along.
                        sum += perDeviceValue(cd.CircuitDeviceId);
                    }

                    break;
                }
            }

            return sum;
        }

        /// <summary>
        /// Produces a length scaled by the units option and the overage percentage, with an early
        /// exit for overridden lengths.
        /// </summary>
        private decimal ComputeTotalPrevLength(
            CircuitDevice cd,
            EntitiesTable projEnt)
        {
            // An overridden length returns early, so it skips both the unit scaling and the
            // overage.
            if (cd.OverrideLength == true)
                return cd.PrevLength ?? 0m;

            var prev = ComputeTotalPrevCircuitDevice(cd);

            // Recorded previous segments take precedence. When none exist, the length falls back
            // to the coordinate distance from the chosen previous device.
            var segs = _cache.PreviousSegments.GetAll()
                          .Where(ps => ps.Entity.CircuitDeviceId
                                       == cd.CircuitDeviceId)
                          .Select(ps => ps.Entity)
                          .ToList();
            decimal baseLength;
            if (!segs.Any())
            {
                if (prev is null || projEnt is null)
                {
                    baseLength = 0m;
                }
                else
                {
                    var prevPe = _cache.Entities
                                    .Get((prev.DrawingId, prev.EntityHandle))
                                    ?.Entity;
                    if (prevPe is null)
                    {
                        baseLength = 0m;
                    }
                    else
                    {
                        // The distance is the sum of the axis differences, not a straight line.
                        // For example, points (10,0) and (4,8) give 6 + 8 = 14.
                        var dx = Math.Abs(projEnt.LocX - prevPe.LocX);
                        var dy = Math.Abs(projEnt.LocY - prevPe.LocY);
                        baseLength = dx + dy;
                    }
                }
            }
            else
            {
                // Segments that cannot be found, or that have no length, add 0.
                baseLength = segs.Sum(ps => _cache.Segments.Get(ps.SegmentId)?.Entity?.Length ?? 0m);
            }

            // Zero, and any negative segment total, is returned unscaled.
            if (baseLength <= 0m) return baseLength;

            // Only the first options entry is read, and a missing entry behaves like a null units
            // value with 0 overage.
            var options = _cache.Options.GetAll().FirstOrDefault()?.Entity;
            var factor = baseLength;

            // Worked example: a base of 14 with units 0 becomes 14 / 12 ≈ 1.1667. Units 2 and 6
            // leave the value unchanged, and any value not listed also leaves it unchanged.
            switch (options?.Units)
            {
                case null:
                case 0:
                case 1:
                    factor /= 12m;
                    break;
                case 2:
                    break;
                case 3:
                    factor *= 5280m;
                    break;
                case 4:
                    factor /= 1000m;
                    break;
                case 5:
                    factor /= 100m;
                    break;
                case 6:
                    break;
            }

            baseLength = factor;

            // With 10 percent overage, 1.1667 × 1.1 ≈ 1.2833.
            var pct = options?.WireOveragePercent ?? 0m;
            baseLength *= 1m + pct / 100m;

            return baseLength;
        }

        /// <summary>
        /// Picks the previous device from the devices on the same circuit in the same drawing,
        /// trying three rules in order. Null is returned only if all three find nothing.
        /// </summary>
        private CircuitDevice ComputeTotalPrevCircuitDevice(
            CircuitDevice cd)
        {
            var circuitDevices = _cache
                                 .GetCircuitDevicesByCircuitId(cd.CircuitId)
                                 .Where(c => c.DrawingId == cd.DrawingId)
                                 .ToList();

            // Among devices whose type equals PrevDeviceTypeId, the one with the highest LocY
            // wins. Devices with no entity, and so a null LocY, sort after all others.
            var previous = circuitDevices
                           .Where(c => c.DeviceTypeId
                                       == cd.PrevDeviceTypeId)
                           .OrderByDescending(c => _cache.Entities.Get((c.DrawingId, c.EntityHandle))?.Entity?.LocY)
                           .FirstOrDefault();
            if (previous != null) return previous;

            // The branch device is used only if it sits on the same circuit and in the same
            // drawing.
            if (cd.BranchCircuitDeviceId != null)
            {
                var branchDevice = circuitDevices
                                   .FirstOrDefault(c => c.CircuitDeviceId
                                   == cd.BranchCircuitDeviceId);
                if (branchDevice != null) return branchDevice;
            }

            // The last resort is the highest non-fact, non-origin device on the circuit.
            return circuitDevices
                   .Where(c => c.IsFact == false && c.IsOrigin == false)
                   .OrderByDescending(c => _cache.Entities.Get((c.DrawingId, c.EntityHandle))?.Entity?.LocY)
                   .FirstOrDefault();
        }

        /// <summary>
        /// Sums the battery current of each assembly sub-part device on the entity, as an addition
        /// to the owning device's own current.
        /// </summary>
        private decimal ComputeAssemblyCurrent(
            Guid drawingId,
            string entityHandle,
            bool isStandby)
        {
            var assemblyConfigs =
                _cache.GetAssemblyConfigurationsByEntity(
                    drawingId,
                    entityHandle);
            if (!assemblyConfigs.Any()) return 0m;

            decimal totalCurrent = 0m;

            // Sub-parts whose device is not in the cache are skipped, and a null battery value
            // adds 0.
            foreach (var ac in assemblyConfigs)
            {
                var subPartDeviceId = ac.SubPartDeviceId;
                var device = _cache.Devices.Get(subPartDeviceId)?.Entity;

                if (device is not null)
                    totalCurrent += isStandby
                                        ? device.BatteryCalcCurrentStdby
                                            ?? 0m
                                        : device.BatteryCalcCurrentAlarm
                                            ?? 0m;
            }

            return totalCurrent;
        }
    }
}
