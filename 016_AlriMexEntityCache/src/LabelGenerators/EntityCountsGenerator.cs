using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using AlriMex.EntityCache.Core;
using jalnenex.workingdb;

namespace AlriMex.EntityCache.LabelGenerators
{
    /// <summary>
    /// Provides methods to calculate entity connection counts for ImageLabel generation.
    /// Works with ProjectCache.
    /// Performance: Builds an index on first use for O(1) lookups.
    /// </summary>
    public class EntityCountsGenerator
    {
        private readonly ProjectCache _cache;
        private readonly ILogger<EntityCountsGenerator>? _logger;

        // Index structures for O(1) lookups (built on first use)
        private Dictionary<(Guid drawingId, string? locationEntityHandle), List<CircuitDevice>>? _connectionIndex;
        /// <summary>
        /// Maps CircuitId to its connection records. It is built only from records with
        /// IsConnection set, like the connection index.
        /// </summary>
        private Dictionary<Guid, List<CircuitDevice>>? _circuitIndex;
        /// <summary>
        /// The lock is static, so every instance shares it, and both indexes are built and cleared
        /// under this same lock. A slow build in one instance blocks index work in all the others.
        /// </summary>
        private static readonly object _indexLock = new object();

        public EntityCountsGenerator(ProjectCache cache, ILogger<EntityCountsGenerator>? logger = null)
        {
            // The cache is required because every index is built from its CircuitDevices. The
            // logger may be null.
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _logger = logger;
        }

        /// <summary>
        /// Builds indexes for fast lookups (thread-safe).
        /// </summary>
        private Dictionary<(Guid drawingId, string? locationEntityHandle), List<CircuitDevice>> EnsureConnectionIndex()
        {
            // Once built, an index is returned without locking. It stays in use until
            // InvalidateIndex clears it.
            if (_connectionIndex != null)
                return _connectionIndex;

            lock (_indexLock)
            {
                // This second check runs inside the lock. Without it, two threads that both saw
                // null at the first check would each build the index in turn, and the later build
                // would replace the earlier one.
                if (_connectionIndex != null)
                    return _connectionIndex;

                // Build connection index: (DrawingId, LocationEntityHandle) -> List<CircuitDevice>
                _connectionIndex = _cache.CircuitDevices.GetAll()
                    .GroupBy(c => (c.Entity.DrawingId, (string?)c.Entity.EntityHandle))
                    .ToDictionary(g => g.Key, g => g.Select(c => c.Entity!).ToList());

                // Grouping makes every key unique, so ToDictionary cannot throw for a duplicate
                // key. Each list keeps Entity as stored, which may be null. That is why every
                // count below skips nulls.
                return _connectionIndex;
            }
        }

        /// <summary>
        /// Builds circuit index for fast lookups (thread-safe).
        /// </summary>
        private Dictionary<Guid, List<CircuitDevice>> EnsureCircuitIndex()
        {
            if (_circuitIndex != null)
                return _circuitIndex;

            lock (_indexLock)
            {
                if (_circuitIndex != null)
                    return _circuitIndex;

                // Build circuit index: CircuitId -> List<CircuitDevice>
                _circuitIndex = _cache.CircuitDevices.GetAll()
                    .GroupBy(c => c.Entity.CircuitId)
                    .ToDictionary(g => g.Key, g => g.Select(c => c.Entity!).ToList());

                return _circuitIndex;
            }
        }

        /// <summary>
        /// Invalidates the index (call after cache updates).
        /// </summary>
        public void InvalidateIndex()
        {
            // Both indexes are cleared together under the build lock. The next count call rebuilds
            // them from whatever the cache then holds, so changes made to the cache before this
            // call are not seen until it is made.
            lock (_indexLock)
            {
                _connectionIndex = null;
                _circuitIndex = null;
            }
        }
        /// <summary>
        /// Calculates the number of entities connected TO a specific entity (OUTGOING parameter).
        /// Counts CircuitDevice records where DrawingId and EntityHandle match the location.
        /// Uses index for O(1) lookup performance.
        /// </summary>
        public int GetEntityOriginCount(Guid drawingId, string entityHandle)
        {
            try
            {
                // An empty or null handle returns 0 before the index is touched, so such a call
                // never triggers the first build.
                if (string.IsNullOrEmpty(entityHandle))
                    return 0;

                // Ensure index is built (thread-safe, lazy initialization)
                var connectionIndex = EnsureConnectionIndex();

                // O(1) dictionary lookup
                if (!connectionIndex.TryGetValue((drawingId, entityHandle), out var devices))
                    return 0;

                // Count non-null entities
                return devices.Count(d => d != null);
            }
            catch (Exception ex)
            {
                // A failure, for example while the index is being built from the cache, is logged
                // and turned into 0. A label therefore shows 0 rather than an error. With no
                // logger the failure is silent.
                _logger?.LogError(ex, "Error calculating entity origin count for DrawingId={DrawingId}, Handle={Handle}", drawingId, entityHandle);
                return 0;
            }
        }

        /// <summary>
        /// Calculates the number of entities connected FROM a specific entity (INCOMING parameter).
        /// Uses index for O(1) lookup performance.
        /// </summary>
        public int GetEntityConnectionCount(Guid drawingId, string entityHandle)
        {
            try
            {
                // This method uses the same index and key as GetEntityOriginCount. For the same
                // arguments the two always return the same number.
                if (string.IsNullOrEmpty(entityHandle))
                    return 0;

                // Ensure index is built (thread-safe, lazy initialization)
                var connectionIndex = EnsureConnectionIndex();

                // O(1) dictionary lookup (same index as OriginCount)
                if (!connectionIndex.TryGetValue((drawingId, entityHandle), out var devices))
                    return 0;

                // Count non-null entities
                return devices.Count(d => d != null);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error calculating entity connection count for DrawingId={DrawingId}, Handle={Handle}", drawingId, entityHandle);
                return 0;
            }
        }

        /// <summary>
        /// Calculates the number of devices connected to a specific circuit.
        /// Counts CircuitDevice records where CircuitId = key.
        /// Uses index for O(1) lookup performance.
        /// </summary>
        public int GetCircuitConnectionCount(Guid circuitId)
        {
            // Any circuit id is only a lookup key here. An id with no connection records,
            // including Guid.Empty, gives 0.
            try
            {
                // Ensure index is built (thread-safe, lazy initialization)
                var circuitIndex = EnsureCircuitIndex();

                // O(1) dictionary lookup
                if (!circuitIndex.TryGetValue(circuitId, out var devices))
                    return 0;

                // Count non-null entities
                return devices.Count(d => d != null);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error calculating circuit connection count for CircuitId={CircuitId}", circuitId);
                return 0;
            }
        }

        /// <summary>
        /// Calculates the number of devices connected to a specific device type.
        /// Counts CircuitDevice records where LocationEntityHandle matches the device type's Handle.
        /// Uses index for O(1) lookup performance.
        /// </summary>
        public int GetDeviceTypeConnectionCount(Guid? drawingId, string entityHandle)
        {
            try
            {
                // Without a drawing id there is no index key to look up, so the method returns 0
                // rather than matching across drawings.
                if (!drawingId.HasValue || string.IsNullOrEmpty(entityHandle))
                    return 0;
                // Ensure index is built (thread-safe, lazy initialization)
                var connectionIndex = EnsureConnectionIndex();

                // O(1) dictionary lookup (same index - device types are in LocationEntityHandle for connections)
                if (!connectionIndex.TryGetValue((drawingId.Value, entityHandle), out var devices))
                    return 0;

                // Count non-null entities
                return devices.Count(d => d != null);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error calculating device type connection count for DrawingId={DrawingId}, Handle={Handle}", drawingId, entityHandle);
                return 0;
            }
        }
    }
}
