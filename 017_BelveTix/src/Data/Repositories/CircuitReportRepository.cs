/*
 * Gathers report data about circuits from a working-database model, mostly by reading the EF Core
 * sets' tracked Local collections rather than issuing new queries, together with a report cache
 * built for that db. Card totals add up the cached summaries of every circuit that shares the
 * requested circuit's drawing and entity handle. The device and circuit-ID walks are recursive.
 * When a circuit holds a panel that allows cross-type passthrough and has a type, the walk also
 * follows circuits originating at that panel that have circuit-limit rows. A visited set shared
 * across one walk stops cycles and repeat visits. The public recursive entry points use the
 * cache-based variants, while the Internal variants find downstream circuits in db.Circuits.Local.
 */
using AlriMex.EntityCache.CircuitCalculations;
using AlriMex.EntityCache.Core;
using jalnenex.SQL;
using jalnenex.workingdb;
using BelveTix.Data.Interfaces;
using BelveTix.Reports;
using BelveTix.Reports.Circuit.Models;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelveTix.Data.Repositories
{
    /// <summary>
    /// Repository for circuit-specific report data queries.
    /// </summary>
    public abstract class CircuitReportRepository : ICircuitReportRepository
    {
        #region Constructor and Initialization

        /// <summary>
        /// The class is abstract, so only derived types call this constructor. It sets up nothing,
        /// and every method takes its state through parameters.
        /// </summary>
        protected CircuitReportRepository()
        {
        }

        #endregion

        /// <summary>
        /// Build a lookup of report-visible devices keyed by circuit device ID.
        /// </summary>
        protected static Dictionary<Guid, CircuitDeviceData> BuildVisibleDeviceMap(IEnumerable<CircuitDeviceData> orderedDevices)
        {
            // Devices kept by ReportDeviceVisibility.FoldExcluded are keyed by CircuitDeviceId.
            // ToDictionary throws ArgumentException if two kept devices share an id.
            var visibleDevices = ReportDeviceVisibility.FoldExcluded(orderedDevices)
                .ToDictionary(d => d.CircuitDeviceId);
            return visibleDevices;
        }

        #region ICircuitReportRepository Implementation

        /// <summary>
        /// Load circuit summary from working.db for a card (S1/S2/S3).
        /// Sums power requirements for all circuits associated with the card.
        /// </summary>
        public CardSummary GetCardSummary(
            WorkingDbModel db,
            Guid circuitId,
            Guid? assemblyConfigurationId,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is checked once here, and the summing below runs without further
            // checks.
            cancellationToken.ThrowIfCancellationRequested();

            // Only entities already tracked in Local are searched. A circuit that is not loaded
            // yields an empty CardSummary instead of an exception.
            var circuit = db.Circuits.Local.FirstOrDefault(c => c.CircuitId == circuitId);
            if (circuit == null)
                return new CardSummary();

            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);
            // A card is identified by its drawing and entity handle, so every tracked circuit with
            // the same pair counts, including the requested one. For example, if circuits A, B and
            // C all sit on drawing D with handle "2F", asking for A sums the cached totals of A, B
            // and C.
            var cardCircuitIds = db.Circuits.Local.Where(c => c.DrawingId == circuit.DrawingId && c.EntityHandle == circuit.EntityHandle).Select(c => c.CircuitId).ToList();
            if (!cardCircuitIds.Any())
                return new CardSummary();

            // Each summary field is converted to double before it is added, so the card totals are
            // doubles whatever type the cached fields use.
            double totalStandby = 0, totalRequired = 0, totalWatts = 0;

            foreach (var cid in cardCircuitIds)
            {
                // A circuit with no cached summary adds nothing to the totals instead of failing
                // the card.
                var summary = projectCache.CircuitSummary.GetCircuitSummary(cid);
                if (summary != null)
                {
                    totalStandby += (double)summary.TotalStandbyCurrent;
                    totalRequired += (double)summary.TotalRequiredCurrent;
                    totalWatts += (double)summary.TotalWatts;
                }
            }

            return new CardSummary
            {
                TotalCardStandbyCurrent = totalStandby,
                TotalCardRequiredCurrent = totalRequired,
                TotalCardWatts = totalWatts
            };
        }

        /// <summary>
        /// Load source cable info for a circuit.
        /// </summary>
        public CableInfo? GetCableInfo(
            WorkingDbModel db,
            Guid? cableId,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Both a null id and Guid.Empty mean there is no cable, so neither reaches the lookup.
            if (cableId == null || cableId == Guid.Empty)
                return null;

            // DbSet.Find first checks entities the context already tracks and only queries the
            // store if the key is not found there.
            var cable = db.Cables.Find(cableId.Value);
            if (cable == null)
                return null;

            // A null friendly name becomes an empty string, while resistance and AWG are cast to
            // nullable decimal and int so missing values stay null.
            return new CableInfo
            {
                CableId = cable.CableId,
                CableFriendlyName = cable.CableFriendlyName ?? string.Empty,
                ResistanceMft = (decimal?)cable.ResistanceMft,
                AWG = (int?)cable.AWG
            };
        }

        /// <summary>
        /// Load source circuits for a device entity handle.
        /// These are circuits that this device is connected to as a power source.
        /// </summary>
        public List<CircuitInfo> GetSourceCircuits(
            WorkingDbModel db,
            Guid drawingId,
            string entityHandle,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // These are the circuits whose origin is this device's drawing and handle. Sorting by
            // name and then by the GUID's string form keeps circuits with equal names in a stable
            // order between runs.
            return db.Circuits.Local
                .Where(c => c.DrawingId == drawingId &&
                            c.EntityHandle == entityHandle)
                .Select(c => new CircuitInfo(c))
                .OrderBy(c => c.CircuitName)
                .ThenBy(c => c.CircuitId.ToString())
                .ToList();
        }

        /// <summary>
        /// Load devices for a specific circuit.
        /// </summary>
        public List<VwCircuitDeviceData> GetCircuitDevices(
            WorkingDbModel db,
            Guid circuitId,
            bool includeChildCircuits,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // With child circuits the cache-based recursive walk is used. Without them, only this
            // circuit's own rows come back, filtered by their hidden flag.
            if (includeChildCircuits)
            {
                var allDevices = GetAllCircuitDevicesRecursive(db, circuitId, cancellationToken);
                return allDevices;
            }
            
            return DataHelper.GetCircuitDeviceDataSql(db, circuitId)
                .Where(d => ReportDeviceVisibility.ShowInCircuitAlways(d.IsHidden))
                .ToList();
        }

        /// <summary>
        /// Load ALL devices recursively including child circuits (used for S1 physical count).
        /// </summary>
        public List<VwCircuitDeviceData> GetAllCircuitDevicesRecursive(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default)
        {
            // A fresh visited set for each call means every top-level request starts clean, while
            // the one set is shared by the whole recursion below it.
            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);
            var visitedCircuits = new HashSet<Guid>();
            return GetCircuitDevicesRecursiveCached(projectCache, db, circuitId, visitedCircuits, cancellationToken);
        }

        /// <summary>
        /// Load circuit summary totals.
        /// </summary>
        public VwCircuitData? GetCircuitSummary(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default)
        {
            // Always throws NotSupportedException. Drawing summary totals for reports are expected
            // to come from the report engine, not from this repository.
            throw new NotSupportedException("Report drawing summary totals must be injected by the report engine.");
        }

        /// <summary>
        /// Get all circuit IDs recursively (for derived-config delta computation).
        /// </summary>
        public List<Guid> GetAllCircuitIdsRecursive(
            WorkingDbModel db,
            Guid circuitId,
            CancellationToken cancellationToken = default)
        {
            // As with the device walk, the visited set is created per request and shared down the
            // recursion, so each circuit ID appears at most once in the result.
            var projectCache = ReportCacheHelper.GetOrCreateReportCache(db);
            var visitedCircuits = new HashSet<Guid>();
            return GetCircuitIdsRecursiveCached(projectCache, db, circuitId, visitedCircuits, cancellationToken);
        }

        /// <summary>
        /// Recursive method to get all devices including child circuits through CIRCUIT_LIMIT.
        /// </summary>
        protected List<VwCircuitDeviceData> GetCircuitDevicesRecursiveInternal(
            WorkingDbModel db,
            Guid circuitId,
            HashSet<Guid> visitedCircuits,
            CancellationToken cancellationToken = default)
        {
            // Cancellation is checked at entry and again inside each loop, so a deep walk can stop
            // between circuits.
            cancellationToken.ThrowIfCancellationRequested();
            
            // Prevent infinite loops
            if (!visitedCircuits.Add(circuitId))
                return new List<VwCircuitDeviceData>();

            // Rows come from the SQL helper rather than from Local, then only those that
            // ShowInCircuitAlways accepts for their hidden flag are kept.
            var devices = jalnenex.SQL.DataHelper.GetCircuitDeviceDataSql(db, circuitId)
                .Where(d => ReportDeviceVisibility.ShowInCircuitAlways(d.IsHidden))
                .ToList();

            cancellationToken.ThrowIfCancellationRequested();
            
            // Get distinct device table IDs in this circuit
            var deviceTableIds = devices
                .Where(d => d.DeviceId != Guid.Empty)
                .Select(d => new { DeviceTableId = d.DeviceId, DeviceFriendlyName = d.DynDescription, d.CircuitDeviceId })
                .Distinct()
                .OrderBy(d => d.DeviceFriendlyName ?? string.Empty)
                .ThenBy(d => d.CircuitDeviceId.ToString())
                .ToList();

            foreach (var deviceInfo in deviceTableIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // A device whose table row is not tracked gives null here, and the
                // null-conditional check below then skips it without descending.
                var deviceTable = db.DeviceTables.Local.FirstOrDefault(d => d.DeviceId == deviceInfo.DeviceTableId);
                // Only panels that allow cross-type passthrough can lead to downstream circuits,
                // and all other devices are leaves for the walk.
                if (deviceTable?.PnlAllowCrossTypePassthrough == true)
                {
                    // For pass-through panels, check if there are downstream CIRCUIT_LIMITs
                    var circuitDevice = db.CircuitDevices.Local.FirstOrDefault(cd => cd.CircuitDeviceId == deviceInfo.CircuitDeviceId);
                    // The circuit device must be tracked and carry a TypeId. Its drawing and
                    // entity handle then pick out the circuits that originate at this panel.
                    if (circuitDevice?.TypeId.HasValue == true)
                    {
                        var downstreamCircuits = db.Circuits.Local
                            .Where(c => c.DrawingId == circuitDevice.DrawingId &&
                                       c.EntityHandle == circuitDevice.EntityHandle)
                            .OrderBy(c => c.CircuitId)
                            .ToList();
                        
                        foreach (var downstreamCircuit in downstreamCircuits)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            
                            // Check if this downstream circuit has load shed limits
                            if (db.CircuitLimits.Local.Any(l => l.CircuitId == downstreamCircuit.CircuitId))
                            {
                                var childDevices = GetCircuitDevicesRecursiveInternal(db, downstreamCircuit.CircuitId, visitedCircuits, cancellationToken);
                                // Child rows are appended after the parent's rows, so the result
                                // lists each circuit's own devices before its descendants, depth
                                // first.
                                devices.AddRange(childDevices);
                            }
                        }
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Recursive method to get all circuit IDs including child circuits through CIRCUIT_LIMIT.
        /// </summary>
        protected List<Guid> GetCircuitIdsRecursiveInternal(
            WorkingDbModel db,
            Guid circuitId,
            HashSet<Guid> visitedCircuits,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // Prevent infinite loops
            if (!visitedCircuits.Add(circuitId))
                return new List<Guid>();

            // The circuit itself comes first. For example, if A holds passthrough panel P, and
            // circuits B and C originate at P but only B has a limit row, the result is A, B, then
            // B's descendants. If B loops back to A, A returns an empty list because it is already
            // visited.
            var resultCircuitIds = new List<Guid> { circuitId };

            // Get all devices in this circuit via CircuitDevice table
            var circuitDevices = db.CircuitDevices.Local
                .Where(cd => cd.CircuitId == circuitId)
                .OrderBy(cd => cd.Sequence)
                .ToList();

            // Unlike the device walk, this iterates CircuitDevices rows straight from Local in
            // Sequence order and checks TypeId on each row itself.
            foreach (var circuitDevice in circuitDevices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // A missing device-table row or a panel without passthrough leaves that device as
                // a leaf.
                var deviceTable = db.DeviceTables.Local.FirstOrDefault(d => d.DeviceId == circuitDevice.DeviceId);
                if (deviceTable?.PnlAllowCrossTypePassthrough == true)
                {
                    // For pass-through panels, check if there are downstream CIRCUIT_LIMITs
                    if (circuitDevice.TypeId.HasValue)
                    {
                        // Downstream circuits are ordered by ID so that recursion, and so the
                        // order of the output, is deterministic.
                        var downstreamCircuits = db.Circuits.Local
                            .Where(c => c.DrawingId == circuitDevice.DrawingId &&
                                       c.EntityHandle == circuitDevice.EntityHandle)
                            .OrderBy(c => c.CircuitId)
                            .ToList();
                        
                        foreach (var downstreamCircuit in downstreamCircuits)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            
                            // Check if this downstream circuit has load shed limits
                            if (db.CircuitLimits.Local.Any(l => l.CircuitId == downstreamCircuit.CircuitId))
                            {
                                // The same visited set is passed down, so a child already reached
                                // through another panel adds nothing again.
                                var childCircuitIds = GetCircuitIdsRecursiveInternal(db, downstreamCircuit.CircuitId, visitedCircuits, cancellationToken);
                                resultCircuitIds.AddRange(childCircuitIds);
                            }
                        }
                    }
                }
            }

            return resultCircuitIds;
        }

        /// <summary>
        /// Recursive method to get all circuits including child circuits through CIRCUIT_LIMIT,
        /// using project cache for circuits at borrowed panel locations.
        /// This ensures that circuits defined in other tabs but located at this tab's borrowed panel
        /// (via location-based matching) are also included.
        /// </summary>
        protected List<Guid> GetCircuitIdsRecursiveCached(
            ProjectCache projectCache,
            WorkingDbModel db,
            Guid circuitId,
            HashSet<Guid> visitedCircuits,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // Prevent infinite loops
            if (!visitedCircuits.Add(circuitId))
                return new List<Guid>();

            // The output is ordered like the Internal variant, but downstream candidates come from
            // the project cache rather than from tracked circuits.
            var resultCircuitIds = new List<Guid> { circuitId };

            // Get all devices in this circuit via CircuitDevice table
            var circuitDevices = db.CircuitDevices.Local
                .Where(cd => cd.CircuitId == circuitId)
                .OrderBy(cd => cd.Sequence)
                .ToList();

            foreach (var circuitDevice in circuitDevices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // Only passthrough panels are expanded, and a device with no tracked table row is
                // skipped.
                var deviceTable = db.DeviceTables.Local.FirstOrDefault(d => d.DeviceId == circuitDevice.DeviceId);
                if (deviceTable?.PnlAllowCrossTypePassthrough == true)
                {
                    // Use project cache for circuits at this borrowed panel location.
                    // This ensures circuits from other tabs (defined at the shared TargetLocationId) are included.
                    var borrowedLocationCircuits = projectCache
                        .GetCircuitsByOrigin(circuitDevice.DrawingId, circuitDevice.EntityHandle)
                        .Where(c => c.DrawingId == circuitDevice.DrawingId && c.EntityHandle == circuitDevice.EntityHandle)
                        .Select(c => c.CircuitId)
                        .OrderBy(id => id)
                        .ToList();
                    
                    // The cache is asked for circuits by origin, then the results are filtered
                    // again to an exact drawing and handle match and sorted by ID. This covers
                    // circuits defined elsewhere that sit at this panel's location.
                    foreach (var downstreamCircuitId in borrowedLocationCircuits)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        // Check if this downstream circuit has load shed limits
                        if (circuitDevice.TypeId.HasValue && 
                            db.CircuitLimits.Local.Any(l => l.CircuitId == downstreamCircuitId))
                        {
                            var childCircuitIds = GetCircuitIdsRecursiveCached(projectCache, db, downstreamCircuitId, visitedCircuits, cancellationToken);
                            resultCircuitIds.AddRange(childCircuitIds);
                        }
                    }
                }
            }

            return resultCircuitIds;
        }

        /// <summary>
        /// Recursive method to get all circuit devices including child circuits through CIRCUIT_LIMIT,
        /// using project cache for circuits at borrowed panel locations.
        /// </summary>
        protected List<VwCircuitDeviceData> GetCircuitDevicesRecursiveCached(
            ProjectCache projectCache,
            WorkingDbModel db,
            Guid circuitId,
            HashSet<Guid> visitedCircuits,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // Prevent infinite loops
            if (!visitedCircuits.Add(circuitId))
                return new List<VwCircuitDeviceData>();

            // Base rows are sorted by CircuitDeviceId here, while the Internal variant keeps the
            // order the SQL helper returns.
            var devices = jalnenex.SQL.DataHelper.GetCircuitDeviceDataSql(db, circuitId)
                .Where(d => ReportDeviceVisibility.ShowInCircuitAlways(d.IsHidden))
                .OrderBy(d => d.CircuitDeviceId)
                .ToList();

            cancellationToken.ThrowIfCancellationRequested();
            
            // Get distinct device table IDs in this circuit
            var deviceTableIds = devices
                .Where(d => d.DeviceId != Guid.Empty)
                .Select(d => new { DeviceTableId = d.DeviceId, DeviceFriendlyName = d.DynDescription, d.CircuitDeviceId, d.DrawingId, d.EntityHandle })
                .Distinct()
                .OrderBy(d => d.DeviceFriendlyName ?? string.Empty)
                .ThenBy(d => d.CircuitDeviceId.ToString())
                .ToList();

            // Drawing and entity handle are carried in the distinct tuple so the cache lookup
            // below needs no second fetch of the circuit device.
            foreach (var deviceInfo in deviceTableIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // Devices whose table is not tracked, or whose panel disallows passthrough, add no
                // child circuits.
                var deviceTable = db.DeviceTables.Local.FirstOrDefault(d => d.DeviceId == deviceInfo.DeviceTableId);
                if (deviceTable?.PnlAllowCrossTypePassthrough == true)
                {
                    // Use project cache for circuits at this borrowed panel location.
                    var borrowedLocationCircuits = projectCache
                        .GetCircuitsByOrigin(deviceInfo.DrawingId, deviceInfo.EntityHandle)
                        .Where(c => c.DrawingId == deviceInfo.DrawingId && c.EntityHandle == deviceInfo.EntityHandle)
                        .Select(c => c.CircuitId)
                        .OrderBy(id => id)
                        .ToList();
                    
                    // Candidates are visited in ID order, so the same data always gives the same
                    // device order in the output.
                    foreach (var downstreamCircuitId in borrowedLocationCircuits)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        // Check if this downstream circuit has load shed limits
                        var circuitDevice = db.CircuitDevices.Local.FirstOrDefault(cd => cd.CircuitDeviceId == deviceInfo.CircuitDeviceId);
                        // The circuit-device row is looked up again in Local on each pass. A
                        // missing row or a missing TypeId blocks descent, and so does a candidate
                        // with no CircuitLimits row.
                        if (circuitDevice?.TypeId.HasValue == true && 
                            db.CircuitLimits.Local.Any(l => l.CircuitId == downstreamCircuitId))
                        {
                            // Recursion shares the project cache and the visited set, so each
                            // child circuit's devices are added at most once in the whole walk.
                            var childDevices = GetCircuitDevicesRecursiveCached(projectCache, db, downstreamCircuitId, visitedCircuits, cancellationToken);
                            devices.AddRange(childDevices);
                        }
                    }
                }
            }

            // The result holds this circuit's visible rows first, then each qualifying child's
            // rows in traversal order. It is empty if this circuit was already visited.
            return devices;
        }

        #endregion
    }
}
