using jalnenex.workingdb;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.Core;

namespace AlriMex.EntityCache.CircuitCalculations
{
    /// <summary>
    /// Provides comprehensive circuit summary information by aggregating device data,
    /// voltage calculations, and connection metrics.
    /// </summary>
    public class CircuitSummaryProvider
    {
        /// <summary>
        /// Shared project cache; every lookup in this class reads from it, so summaries reflect its
        /// state at the moment they are built.
        /// </summary>
        private readonly ProjectCache cache;
        private readonly CircuitDeviceDataProvider deviceDataProvider;
        private readonly ILogger<CircuitSummaryProvider>? logger;
        /// <summary>
        /// Keyed by circuit id. Entries stay until Invalidate or InvalidateAll is called, so a
        /// summary can be stale after the underlying circuit data changes.
        /// </summary>
        private readonly Dictionary<Guid, CircuitSummary> summaryCache = new();

        public CircuitSummaryProvider(
            ProjectCache cache,
            CircuitDeviceDataProvider deviceDataProvider,
            ILogger<CircuitSummaryProvider>? logger = null)
        {
            this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
            this.deviceDataProvider = deviceDataProvider ?? throw new ArgumentNullException(nameof(deviceDataProvider));
            this.logger = logger;
        }

        /// <summary>
        /// Gets a comprehensive circuit summary for the specified circuit.
        /// </summary>
        /// <param name="circuitId">The circuit ID to retrieve summary for</param>
        /// <returns>CircuitSummary containing aggregated circuit information</returns>
        public CircuitSummary? GetCircuitSummary(Guid circuitId)
        {
            // Check cache first
            if (summaryCache.TryGetValue(circuitId, out var cachedSummary))
            {
                // Returns the same instance on every hit, so a caller that mutates the summary
                // changes what later callers see.
                return cachedSummary;
            }

            var circuitResult = cache.Circuits.Get(circuitId);
            if (circuitResult?.Entity == null)
            {
                // Missing circuits are not cached, so a later call will look the circuit up again.
                return null;
            }

            var circuit = circuitResult.Entity;
            var summary = BuildSummary(circuit);
            // Stored after BuildSummary returns, so BuildSummary can run more than once for one id
            // if it reaches back into this method first.
            summaryCache[circuitId] = summary;
            return summary;
        }

        /// <summary>
        /// Gets circuit summaries for all circuits in the project.
        /// </summary>
        /// <returns>Collection of CircuitSummary objects</returns>
        public IEnumerable<CircuitSummary> GetAllCircuitSummaries()
        {
            // Summaries are built lazily as the sequence is enumerated, and each enumeration fills
            // the cache for any circuit not yet summarised.
            var circuits = cache.Circuits.GetAll();
            
            foreach (var circuit in circuits)
            {
                if (circuit?.Entity == null) continue;
                
                var summary = GetCircuitSummary(circuit.Entity.CircuitId);
                if (summary != null)
                {
                    yield return summary;
                }
            }
        }

        /// <summary>
        /// Gets circuit summaries filtered by parent circuit ID (for parent-child relationships).
        /// </summary>
        /// <param name="parentCircuitId">The parent circuit ID</param>
        /// <returns>Child circuit summaries</returns>
        public IEnumerable<CircuitSummary> GetChildCircuits(Guid parentCircuitId)
        {
            // Matches a circuit whose parent is this id for any one of the five calculation types,
            // so the same child can appear once even if it has several parent links to it.
            return GetAllCircuitSummaries()
                .Where(summary => 
                    summary.ParentVoltageCircuitId == parentCircuitId ||
                    summary.ParentCurrentCircuitId == parentCircuitId ||
                    summary.ParentWattsCircuitId == parentCircuitId ||
                    summary.ParentLengthCircuitId == parentCircuitId ||
                    summary.ParentAddressingCircuitId == parentCircuitId);
        }

        /// <summary>
        /// Gets circuit summaries for root circuits only (circuits that have no parent).
        /// </summary>
        /// <returns>Root circuit summaries</returns>
        public IEnumerable<CircuitSummary> GetRootCircuits()
        {
            // A root circuit has no parent for any calculation type
            return GetAllCircuitSummaries()
                .Where(summary => 
                    !summary.ParentVoltageCircuitId.HasValue &&
                    !summary.ParentCurrentCircuitId.HasValue &&
                    !summary.ParentWattsCircuitId.HasValue &&
                    !summary.ParentLengthCircuitId.HasValue &&
                    !summary.ParentAddressingCircuitId.HasValue);
        }

        /// <summary>
        /// Invalidates the cached summary for a specific circuit.
        /// </summary>
        /// <param name="circuitId">The circuit ID to invalidate</param>
        public void Invalidate(Guid circuitId)
        {
            summaryCache.Remove(circuitId);
        }

        /// <summary>
        /// Invalidates all cached circuit summaries.
        /// </summary>
        public void InvalidateAll()
        {
            summaryCache.Clear();
        }

        /// <summary>
        /// Assembles one summary: origin device, cable, parent links, device totals and voltage
        /// figures. Origin lookups that fail leave the related fields at their defaults rather than
        /// failing.
        /// </summary>
        private CircuitSummary BuildSummary(Circuit circuit)
        {
            var summary = new CircuitSummary
            {
                CircuitId = circuit.CircuitId,
                CircuitName = circuit.CircuitName ?? string.Empty,
                NominalVoltage = circuit.Voltage,
                CableId = circuit.CableId
            };

            // Build origin information
            var originDevice = FindCircuitDevice(circuit);
            if (originDevice != null)
            {
                summary.OriginDrawingId = originDevice.DrawingId;
                summary.OriginEntityHandle = originDevice.EntityHandle;
                
                // Get origin entity and device info
                var originEntityResult = cache.Entities.Get(
                    (originDevice.DrawingId, originDevice.EntityHandle));
                
                if (originEntityResult?.Entity != null)
                {
                    var entity = originEntityResult.Entity;
                    summary.OriginDeviceId = entity.DeviceId;
                    
                    // Get device details and resolve for assembly configuration
                    var deviceResult = cache.Devices.Get(entity.DeviceId);
                    var device = deviceResult?.Entity;
                    // The raw device may be replaced by the table for the circuit's assembly
                    // configuration, so part number and passthrough flags come from the resolved
                    // device, which may be null.
                    device = cache.ResolveEffectiveDeviceTableForAssemblyConfig(circuit.AssemblyConfigurationId, device);
                    summary.OriginPartNo = device?.PartNo;
                }
            }

            // Get cable information and resistance using CableResistance helper
            if (circuit.CableId.HasValue)
            {
                var cableResult = cache.Cables.Get(circuit.CableId.Value);
                if (cableResult?.Entity != null)
                {
                    summary.CableName = cableResult.Entity.Label;
                    // Resistance per unit depends on the project unit option, so a change to that
                    // option needs the summary rebuilt to take effect.
                    summary.CableResistancePerUnit = CalculateCableResistance(cableResult.Entity);
                }
            }

            // Calculate all metrics (including parent relationships)
            ResolveParentCircuits(summary, circuit);

            // Get device data for calculations
            var deviceData = deviceDataProvider.GetCircuitDevices(circuit.CircuitId)
                .Where(d => !d.IsLumpSumSource)
                .ToList();

            // Calculate connection metrics
            summary.ConnectionCount = deviceData.Count;
            // Lump-sum source rows are excluded from every total, so ConnectionCount and the sums
            // count only the remaining devices; an empty list gives zero for all of them.
            summary.AddressCount = deviceData.Sum(d => d.AddressQuantity);
            summary.TotalStandbyCurrent = deviceData.Sum(d => d.StandbyCurrent);
            summary.TotalRequiredCurrent = deviceData.Sum(d => d.RequiredCurrent);
            summary.TotalWatts = deviceData.Sum(d => d.RequiredWatts);
            summary.TotalLength = deviceData.Sum(d => d.LengthFromPrevious);
            summary.TotalResistance = deviceData.Sum(d => d.ResistanceFromPrevious);

            // Calculate voltage drop
            summary.StartVoltage = deviceDataProvider.GetCircuitStartVoltageLumpSum(circuit.CircuitId);
            // Start voltage and drop come from the provider's lump-sum methods, not from the
            // totals above.
            summary.TotalVoltageDrop = deviceDataProvider.GetTotalVoltageDropForLumpSum(circuit.CircuitId);

            return summary;
        }

        /// <summary>
        /// Fills the parent circuit ids. Only runs when the origin device resolves to a panel that
        /// allows cross-type passthrough; otherwise all parents stay null and the circuit counts as
        /// a root.
        /// </summary>
        private void ResolveParentCircuits(CircuitSummary summary, Circuit circuit)
        {
            // Find the device assigned to this circuit
            var originDevice = FindCircuitDevice(circuit);
            if (originDevice == null)
                return;

            // Get entity and device information
            var entityResult = cache.Entities.Get((originDevice.DrawingId, originDevice.EntityHandle));
            // Guards the device lookup so a missing entity yields a null device, which the
            // passthrough check then treats as not a panel.
            var deviceResult = entityResult?.Entity?.DeviceId != null
                ? cache.Devices.Get(entityResult.Entity.DeviceId)
                : null;
            var device = deviceResult?.Entity;

            // Resolve device table for assembly configuration
            device = cache.ResolveEffectiveDeviceTableForAssemblyConfig(
                circuit.AssemblyConfigurationId, device);

            // Only master devices (panels) are capable of passing down parent circuit IDs
            if (device?.PnlAllowCrossTypePassthrough != true)
                return;

            // Find the origin device's assignments on other circuits and determine what parent circuit IDs they'll accept
            var circuitDevices = cache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity != null &&
                             cd.Entity.CircuitId != circuit.CircuitId &&
                             cd.Entity.DrawingId == originDevice.DrawingId &&
                             cd.Entity.EntityHandle == originDevice.EntityHandle)
                .ToList();

            // Build limit type mappings from master devices' limits
            var masterLimits = cache.CircuitLimits.GetAll()
                .Where(cl => cl.Entity?.CircuitId == circuit.CircuitId)
                .Select(cl => cl.Entity!.DeviceTypeId)
                .ToHashSet();

            // For voltage, current, watts and length, the first qualifying device in list order
            // wins; later devices never overwrite an id already set.
            foreach (var circuitDevice in circuitDevices)
            {
                // Check if this device type routes through the passthrough
                if (cache.PassthroughRoutesThrough(circuitDevice.Entity.DeviceTypeId, circuit.AssemblyConfigurationId))
                {
                    // Get the limit type for this device
                    var deviceType = circuitDevice.Entity.TypeId != null 
                        ? cache.LimitTypes.Get(circuitDevice.Entity.TypeId.Value)?.Entity 
                        : null;
                    
                    if (deviceType != null)
                    {
                        // Find matching limit on master device
                        var masterLimit = cache.CircuitLimits.GetAll()
                            .FirstOrDefault(cl => cl.Entity?.CircuitId == circuit.CircuitId && 
                                                cl.Entity.DeviceTypeId == circuitDevice.Entity.DeviceTypeId);
                        
                        // Requires a circuit limit on this circuit for the same device type;
                        // without one the device contributes no parent id.
                        if (masterLimit != null)
                        {
                            var masterLimitType = masterLimit.Entity!.TypeId != null 
                                ? cache.LimitTypes.Get(masterLimit.Entity.TypeId.Value)?.Entity 
                                : null;

                            // Both the device's limit type and the master's limit type must flag a
                            // quantity for it to be passed through.
                            if (masterLimitType != null)
                            {
                                // Determine what passthrough values this device type accepts
                                // and if master device accepts them for passthrough

                                if (deviceType.PassthroughVoltage == true && masterLimitType.PassthroughVoltage == true)
                                {
                                    // Master accepts voltage parent circuit ID from this device type
                                    // Device passes its voltage parent up to master
                                    if (summary.ParentVoltageCircuitId == null)
                                    {
                                        // Use first device's circuit ID as voltage parent
                                        summary.ParentVoltageCircuitId = circuitDevice.Entity.CircuitId;
                                    }
                                }

                                if (deviceType.PassthroughCurrent == true && masterLimitType.PassthroughCurrent == true)
                                {
                                    // Master accepts current parent circuit ID from this device type
                                    if (summary.ParentCurrentCircuitId == null)
                                    {
                                        // Use first device's circuit ID as current parent
                                        summary.ParentCurrentCircuitId = circuitDevice.Entity.CircuitId;
                                    }
                                }

                                if (deviceType.PassthroughWatts == true && masterLimitType.PassthroughWatts == true)
                                {
                                    // Master accepts watts parent circuit ID from this device type
                                    if (summary.ParentWattsCircuitId == null)
                                    {
                                        // Use first device's circuit ID as watts parent
                                        summary.ParentWattsCircuitId = circuitDevice.Entity.CircuitId;
                                    }
                                }

                                if (deviceType.PassthroughLength == true && masterLimitType.PassthroughLength == true)
                                {
                                    // Master accepts length parent circuit ID from this device type
                                    if (summary.ParentLengthCircuitId == null)
                                    {
                                        // Use first device's circuit ID as length parent
                                        summary.ParentLengthCircuitId = circuitDevice.Entity.CircuitId;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // For addressing, check for matching limit types between circuit devices and master limits
            // This is a many-to-one relationship - multiple device circuits can contribute to one addressing parent
            if (summary.ParentAddressingCircuitId == null && circuitDevices.Any())
            {
                // Check each circuit device to see which ones can passthrough addressing to this master's limits
                var deviceCircuitIds = circuitDevices.Select(cd => cd.Entity!.CircuitId).Distinct().ToList();
                
                // Addressing is decided after the other four, per distinct device circuit, and
                // stops at the first circuit with a routed device type that is also a master limit
                // and whose limit type allows addressing passthrough.
                foreach (var deviceCircuitId in deviceCircuitIds)
                {
                    // Get the limit types of the device circuit
                    var routableDeviceTypes = cache.CircuitLimits.GetAll()
                        .Where(cl => cl.Entity?.CircuitId == deviceCircuitId)
                        .Select(cl => cl.Entity!.DeviceTypeId);

                    // Keep those that route through, then intersect with master's limit device types
                    var passthroughDeviceTypes = routableDeviceTypes
                        .Where(typeId => cache.PassthroughRoutesThrough(typeId, circuit.AssemblyConfigurationId))
                        .ToHashSet();

                    // Only device types present in both this circuit's limits and the device
                    // circuit's routed limits are considered.
                    foreach (var limitDeviceTypeId in passthroughDeviceTypes.Intersect(masterLimits))
                    {
                        var limitTypeId = cache.CircuitLimits.GetAll()
                            .FirstOrDefault(cl => cl.Entity?.CircuitId == circuit.CircuitId &&
                                                  cl.Entity.DeviceTypeId == limitDeviceTypeId)?.Entity?.TypeId;
                        var limitType = limitTypeId != null
                            ? cache.LimitTypes.Get(limitTypeId.Value)?.Entity
                            : null;
                        if (limitType?.PassthroughAddressing == true)
                        {
                            // Found a matching device type with addressing passthrough
                            // Use the device circuit ID as the addressing parent
                            summary.ParentAddressingCircuitId = deviceCircuitId;
                            // Leaves the inner loop; the check below then leaves the outer loop,
                            // so only one addressing parent is ever set.
                            break;
                        }
                    }

                    if (summary.ParentAddressingCircuitId != null)
                        break;
                }
            }
        }

        /// <summary>
        /// Derives a circuit's start voltage from its voltage parent: the parent's first device
        /// start voltage minus the summed drop of its non-lump-sum devices. Example: parent starts
        /// at 24 with drops 0.5 and 1.2, giving 22.3. Falls back to nominal voltage at every
        /// missing link.
        /// </summary>
        private decimal ComputeStartVoltage(CircuitSummary summary, Circuit circuit)
        {
            // If this circuit has a parent for voltage calculation, calculate the start voltage minus voltage drop
            if (!summary.ParentVoltageCircuitId.HasValue)
                return summary.NominalVoltage;

            // Can build and cache the parent's summary as a side effect.
            var parentSummary = this.GetCircuitSummary(summary.ParentVoltageCircuitId.Value);
            if (parentSummary == null)
                return summary.NominalVoltage;

            // Find origin device for this circuit
            var originDevice = FindCircuitDevice(circuit);
            if (originDevice == null)
                return summary.NominalVoltage;

            // Check that this circuit's device is also assigned to the parent circuit
            var deviceResult = cache.CircuitDevices.GetAll()
                .FirstOrDefault(cd => cd.Entity?.CircuitId == summary.ParentVoltageCircuitId &&
                                      cd.Entity.DrawingId == originDevice.DrawingId &&
                                      cd.Entity.EntityHandle == originDevice.EntityHandle);

            // The origin device must also sit on the parent circuit; otherwise the parent's
            // voltage is not used.
            if (deviceResult == null)
                return summary.NominalVoltage;

            // Get the start voltage and voltage drop from the parent circuit
            var deviceDataForParent = deviceDataProvider.GetCircuitDevices(summary.ParentVoltageCircuitId.Value);
            if (!deviceDataForParent.Any())
                return summary.NominalVoltage;

            // Takes the start voltage of whichever device the provider lists first.
            var parentStartVoltage = deviceDataForParent.First().StartVoltage;
            var parentTotalVoltageDrop = deviceDataForParent
                .Where(d => !d.IsLumpSumSource)
                .Sum(d => d.VoltageDropFromPrevious);

            // Calculate effective nominal voltage for this circuit
            return parentStartVoltage - parentTotalVoltageDrop;
        }

        /// <summary>
        /// Returns the origin row of this circuit on the same drawing as the circuit, or null when the
        /// drawing has none.
        /// </summary>
        private CircuitDevice? FindCircuitDevice(Circuit circuit)
        {
            // Find device that has this circuit assigned (typically the origin device)
            var circuitDeviceResult = cache.CircuitDevices.GetAll()
                .FirstOrDefault(cd => cd.Entity?.CircuitId == circuit.CircuitId && cd.Entity.IsOrigin &&
                                      cd.Entity.DrawingId == circuit.DrawingId);
            
            return circuitDeviceResult?.Entity;
        }

        private decimal CalculateCableResistance(Cable cable)
        {
            // Get project units
            var options = cache.Options.GetAll().FirstOrDefault()?.Entity;
            // With no options row, units default to 1 before conversion.
            var units = options?.Units ?? 1; // Default to 1 if no option found
            
            // Use CableResistance helper for unit conversion
            return CableResistance.PerUnit(cable.ResistanceMft, units);
        }
    }
}
