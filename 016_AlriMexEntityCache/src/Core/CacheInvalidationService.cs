using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace AlriMex.EntityCache.Core
{
    /// <summary>
    /// Cache invalidation service that hooks into Entity Framework Core change tracking
    /// to invalidate cached entities when they change.
    /// </summary>
    public class CacheInvalidationService : IDisposable
    {
        private readonly ICacheProvider _cache;
        private bool _disposed;
        private readonly object _lockObject = new object();

        /// <summary>
        /// Creates a new cache invalidation service
        /// </summary>
        public CacheInvalidationService(ICacheProvider cache)
        {
            // Every invalidation and reload method returns without doing anything unless this
            // provider is a ProjectCache, so other ICacheProvider implementations get no
            // invalidation at all.
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// Hook into the database context to automatically invalidate cache when data changes
        /// </summary>
        public IDisposable HookDbContext(DbContext dbContext)
        {
            if (dbContext == null)
                throw new ArgumentNullException(nameof(dbContext));

            // Set up automatic invalidation on SaveChanges
            EventHandler<SavingChangesEventArgs> savingChangesHandler = (sender, args) => ProcessChanges(dbContext);
            EventHandler<SavedChangesEventArgs> savedChangesHandler = (sender, args) => MarkChangesCommitted(dbContext);
            EventHandler<SaveChangesFailedEventArgs> saveChangesFailedHandler = (sender, args) => RollbackChanges(dbContext);

            // SavingChanges fires before the database write, so cache entries are marked dirty
            // even when the save later fails; the failure handler below does not undo that.
            dbContext.SavingChanges += savingChangesHandler;
            dbContext.SavedChanges += savedChangesHandler;
            dbContext.SaveChangesFailed += saveChangesFailedHandler;

            // Disposing the returned handle removes exactly these three delegate instances; keep
            // the handle for as long as the hook should stay active, because disposing this
            // service does not unhook the context.
            return new SubscriptionHandle(dbContext, savingChangesHandler, savedChangesHandler, saveChangesFailedHandler);
        }

        /// <summary>
        /// Explicitly invalidate a specific entity by ID
        /// </summary>
        public void InvalidateEntity<TEntity>(object key) where TEntity : class
        {
            lock (_lockObject)
            {
                // Only Guid keys for CircuitDevice or Circuit are acted on; any other entity type
                // or key type is silently ignored.
                if (_cache is not ProjectCache projectCache)
                    return;

                // Handle special cases for typed entities
                if (typeof(TEntity) == typeof(CircuitDevice) && key is Guid deviceKey)
                {
                    // Marking dirty also clears every computed value held for this device, not
                    // just the entry flag.
                    projectCache.CircuitDevices.MarkDirty(deviceKey, "ManualInvalidation");
                }
                else if (typeof(TEntity) == typeof(Circuit) && key is Guid circuitKey)
                {
                    projectCache.Circuits.MarkDirty(circuitKey, "ManualInvalidation");
                }
            }
        }

        /// <summary>
        /// Explicitly invalidate all entities of a specific type
        /// </summary>
        public void InvalidateEntityType<TEntity>() where TEntity : class
        {
            lock (_lockObject)
            {
                if (_cache is not ProjectCache projectCache)
                    return;

                // Handle special cases for typed entities
                if (typeof(TEntity) == typeof(CircuitDevice))
                {
                    // Each matching cache entry is marked dirty in place; none are removed, so
                    // later reads still find the old entity with IsDirty set.
                    foreach (var cachedEntity in projectCache.CircuitDevices.GetAll())
                    {
                        cachedEntity.MarkDirty("ManualTypeInvalidation");
                    }
                }
                else if (typeof(TEntity) == typeof(Circuit))
                {
                    foreach (var cachedEntity in projectCache.Circuits.GetAll())
                    {
                        cachedEntity.MarkDirty("ManualTypeInvalidation");
                    }
                }
                else if (typeof(TEntity) == typeof(EntitiesTable))
                {
                    foreach (var cachedEntity in projectCache.Entities.GetAll())
                    {
                        cachedEntity.MarkDirty("ManualTypeInvalidation");
                    }
                }
            }
        }

        /// <summary>
        /// Explicitly invalidate by stored procedure and parameters
        /// </summary>
        public void InvalidateFromStoredProcedure(string procedureName, params object[] parameters)
        {
            lock (_lockObject)
            {
                // Matching ignores case, so "SpDumpFtowing" and "spdumpftowing" both land here;
                // unknown procedure names do nothing.
                switch (procedureName.ToLower())
                {
                    // The nested calls take the same lock again; this works because C# lock is
                    // re-entrant on the same thread.
                    case "spdumpftowing":
                        // Mark all cached devices and circuits as dirty
                        InvalidateEntityType<CircuitDevice>();
                        InvalidateEntityType<Circuit>();
                        break;

                    // The first parameter must be a boxed Guid; an empty array or any other type
                    // is ignored without error.
                    case "sp_refresh_circuit":
                        // Specific circuit refresh - invalidate the specific circuit and its children
                        if (parameters.Length > 0 && parameters[0] is Guid circuitId)
                        {
                            InvalidateCircuit(circuitId);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Explicitly invalidate a circuit and all its child entities
        /// </summary>
        public void InvalidateCircuit(Guid circuitId)
        {
            lock (_lockObject)
            {
                // The circuit is marked dirty by its key, and child devices are then found by
                // scanning every cached device, so the cost grows with the total device count.
                if (_cache is not ProjectCache projectCache)
                    return;

                // Invalidate the circuit
                projectCache.Circuits.MarkDirty(circuitId, "ExplicitInvalidation");

                // Invalidate all devices in the circuit
                var devicesToInvalidate = projectCache.CircuitDevices.GetAll()
                    .Where(kvp => kvp.Entity.CircuitId == circuitId);

                foreach (var device in devicesToInvalidate)
                {
                    device.MarkDirty("ExplicitInvalidation");
                }
            }
        }

        /// <summary>
        /// Reload circuits from database by querying for new versions
        /// </summary>
        public void ReloadCircuits(DbContext dbContext, IEnumerable<Guid> circuitIds)
        {
            lock (_lockObject)
            {
                if (_cache is not ProjectCache projectCache)
                    return;

                // The old entry is removed before the query, so if the context is not a
                // WorkingDbModel or the row no longer exists, the circuit simply drops out of the
                // cache rather than staying stale.
                foreach (var circuitId in circuitIds)
                {
                    // First invalidate the existing cache
                    projectCache.Circuits.Remove(circuitId);

                    // Now query for the newer version from database
                    if (dbContext is WorkingDbModel workingDbContext)
                    {
                        // Query for the specific circuit
                        var freshCircuit = workingDbContext.Circuits
                            .Where(c => c.CircuitId == circuitId)
                            .FirstOrDefault();

                        // Only when a fresh row is found are the device computed values cleared; a
                        // deleted circuit leaves its devices' cached values in place.
                        if (freshCircuit != null)
                        {
                            // Add the fresh circuit to cache (marking as clean since it's fresh)
                            projectCache.Circuits.Add(circuitId, freshCircuit);

                            // Also refresh any previously cached devices for this circuit
                            var cachedDevices = projectCache.CircuitDevices.GetAll()
                                .Where(kvp => kvp.Entity.CircuitId == circuitId)
                                .ToList();

                            // Only these four named computed values are dropped, and the devices
                            // are not marked dirty, so any other computed values stay cached.
                            foreach (var cachedDevice in cachedDevices)
                            {
                                // Clear computed values for devices in this circuit to force recomputation
                                cachedDevice.InvalidateCache("OwningCircuit");
                                cachedDevice.InvalidateCache("ParentCircuit");
                                cachedDevice.InvalidateCache("BusSet");
                                cachedDevice.InvalidateCache("GlobalBusSet");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reload all circuits from database by querying for new versions
        /// </summary>
        public void ReloadAllCircuits(DbContext dbContext)
        {
            lock (_lockObject)
            {
                if (_cache is not ProjectCache projectCache)
                    return;

                // Get all cached circuit IDs and reload from database
                var cachedCircuitIds = projectCache.Circuits.GetKeys().ToList();

                // The keys were copied with ToList above, so removing and re-adding entries inside
                // this loop does not change the sequence being enumerated.
                foreach (var circuitId in cachedCircuitIds)
                {
                    // First invalidate the existing cache
                    projectCache.Circuits.Remove(circuitId);

                    if (dbContext is WorkingDbModel workingDbContext)
                    {
                        // Query for the specific circuit
                        var freshCircuit = workingDbContext.Circuits
                            .Where(c => c.CircuitId == circuitId)
                            .FirstOrDefault();

                        if (freshCircuit != null)
                        {
                            // Add the fresh circuit to cache
                            projectCache.Circuits.Add(circuitId, freshCircuit);
                        }
                    }
                }

                // Also refresh all devices since they may belong to reloaded circuits
                var allDevices = projectCache.CircuitDevices.GetAll().ToList();
                // Devices are refreshed after all circuits are reloaded, and every cached device
                // is cleared, whether or not its circuit was found again.
                foreach (var cachedDevice in allDevices)
                {
                    // Clear computed values for all devices to force recomputation
                    cachedDevice.InvalidateCache("OwningCircuit");
                    cachedDevice.InvalidateCache("ParentCircuit");
                    cachedDevice.InvalidateCache("BusSet");
                    cachedDevice.InvalidateCache("GlobalBusSet");
                }
            }
        }

        /// <summary>
        /// Reload specific entities from database by querying for new versions
        /// </summary>
        public void ReloadEntities(DbContext dbContext, IEnumerable<(Guid drawingId, string entityHandle)> keys)
        {
            lock (_lockObject)
            {
                if (_cache is not ProjectCache projectCache)
                    return;

                // Each key is a (drawingId, entityHandle) pair, and both parts must match the row
                // for it to be reloaded.
                foreach (var key in keys)
                {
                    // First invalidate the existing cache
                    projectCache.Entities.Remove(key);

                    // Now query for the newer version from database
                    if (dbContext is WorkingDbModel workingDbContext)
                    {
                        var freshEntity = workingDbContext.EntitiesTables
                            .Where(e => e.DrawingId == key.drawingId && e.EntityHandle == key.entityHandle)
                            .FirstOrDefault();

                        // Devices are refreshed below even when no fresh row was found, matching
                        // on DrawingId only, so every device cached for that drawing loses these
                        // computed values.
                        if (freshEntity != null)
                        {
                            projectCache.Entities.Add(key, freshEntity);
                        }

                        // Also refresh any previously cached devices/circuits that reference this entity
                        var cachedDevices = projectCache.CircuitDevices.GetAll()
                            .Where(kvp => kvp.Entity.DrawingId == key.drawingId)
                            .ToList();

                        foreach (var cachedDevice in cachedDevices)
                        {
                            // Clear computed values for devices in this drawing to force recomputation
                            cachedDevice.InvalidateCache("OwningCircuit");
                            cachedDevice.InvalidateCache("ParentCircuit");
                            cachedDevice.InvalidateCache("BusSet");
                            cachedDevice.InvalidateCache("GlobalBusSet");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process pending changes in the change tracker and invalidate affected cache entries
        /// </summary>
        public void ProcessChanges(DbContext dbContext)
        {
            // This runs inside SavingChanges on the thread that calls SaveChanges, and it holds
            // the lock while it walks the change tracker.
            lock (_lockObject)
            {
                // Process all pending changes in the change tracker before committing
                var entries = dbContext.ChangeTracker.Entries()
                    .Where(e => e.Entity is CircuitDevice ||
                               e.Entity is Circuit ||
                               e.Entity is CircuitLimit ||
                               e.Entity is EntitiesTable ||
                               e.Entity is CustomPropertiesTable ||
                               e.Entity is EntityPropertiesTable ||
                               e.Entity is DeviceTable ||
                               e.Entity is DeviceType ||
                               e.Entity is AssemblyConfiguration ||
                               e.Entity is SegmentTable ||
                               e.Entity is PreviousSegmentsTable ||
                               e.Entity is SegmentCircuits ||
                               e.Entity is SegmentType)
                    .ToList();

                // ToList takes a snapshot first, so handlers that touch tracked entities cannot
                // change the sequence being enumerated.
                foreach (var entry in entries)
                {
                    HandleEntityChange(entry);
                }
            }
        }

        /// <summary>
        /// Mark changes as committed - called after successful SaveChanges
        /// </summary>
        public void MarkChangesCommitted(DbContext dbContext)
        {
            // Changes have been committed - nothing to do since we already processed them
            // in ProcessChanges before the database operation
        }

        /// <summary>
        /// Rollback change tracking - called after SaveChanges fails
        /// </summary>
        public void RollbackChanges(DbContext dbContext)
        {
            // Changes failed to save - nothing to do here
        }

        /// <summary>
        /// Handle specific entity changes by type
        /// </summary>
        private void HandleEntityChange(EntityEntry entry)
        {
            // Each entity type is passed on to a matching ProjectCache method along with its state
            // and entry, so ProjectCache decides how to react to Added, Modified or Deleted. Types
            // not in the ProcessChanges filter never reach this switch.
            if (_cache is not ProjectCache projectCache)
                return;

            var entity = entry.Entity;
            var state = entry.State;

            switch (entity)
            {
                case CircuitDevice circuitDevice:
                    HandleCircuitDeviceChange(projectCache, circuitDevice, state, entry);
                    break;

                case Circuit circuit:
                    HandleCircuitChange(projectCache, circuit, state, entry);
                    break;

                case CircuitLimit circuitLimit:
                    HandleCircuitLimitChange(projectCache, circuitLimit, state, entry);
                    break;

                case EntitiesTable entitiesTable:
                    HandleEntitiesTableChange(projectCache, entitiesTable, state, entry);
                    break;

                case CustomPropertiesTable customProperties:
                    HandleCustomPropertiesChange(projectCache, customProperties, state, entry);
                    break;

                case EntityPropertiesTable entityProperties:
                    HandleEntityPropertiesChange(projectCache, entityProperties, state, entry);
                    break;

                case DeviceTable deviceTable:
                    HandleDeviceTableChange(projectCache, deviceTable, state, entry);
                    break;

                case DeviceType deviceType:
                    HandleDeviceTypeChange(projectCache, deviceType, state, entry);
                    break;

                case AssemblyConfiguration assemblyConfig:
                    HandleAssemblyConfigurationChange(projectCache, assemblyConfig, state, entry);
                    break;

                case SegmentTable segmentTable:
                    HandleSegmentTableChange(projectCache, segmentTable, state, entry);
                    break;

                case PreviousSegmentsTable previousSegments:
                    HandlePreviousSegmentsTableChange(projectCache, previousSegments, state, entry);
                    break;

                case SegmentCircuits segmentCircuits:
                    HandleSegmentCircuitsChange(projectCache, segmentCircuits, state, entry);
                    break;

                case SegmentType segmentType:
                    HandleSegmentTypesChange(projectCache, segmentType, state, entry);
                    break;
            }
        }

        /// <summary>
        /// Handle CircuitDevice entity changes
        /// </summary>
        private void HandleCircuitDeviceChange(ProjectCache cache, CircuitDevice entity, EntityState state, EntityEntry entry)
        {
            cache.HandleCircuitDeviceChange(entity, state, entry);
        }

        /// <summary>
        /// Handle Circuit entity changes
        /// </summary>
        private void HandleCircuitChange(ProjectCache cache, Circuit entity, EntityState state, EntityEntry entry)
        {
            cache.HandleCircuitChange(entity, state, entry);
        }

        /// <summary>
        /// Handle CircuitLimit entity changes
        /// </summary>
        private void HandleCircuitLimitChange(ProjectCache cache, CircuitLimit entity, EntityState state, EntityEntry entry)
        {
            cache.HandleCircuitLimitChange(entity, state, entry);
        }

        /// <summary>
        /// Handle EntitiesTable entity changes
        /// </summary>
        private void HandleEntitiesTableChange(ProjectCache cache, EntitiesTable entity, EntityState state, EntityEntry entry)
        {
            cache.HandleEntitiesTableChange(entity, state, entry);
        }

        /// <summary>
        /// Handle CustomPropertiesTable entity changes
        /// </summary>
        private void HandleCustomPropertiesChange(ProjectCache cache, CustomPropertiesTable entity, EntityState state, EntityEntry entry)
        {
            cache.HandleCustomPropertiesChange(entity, state, entry);
        }

        /// <summary>
        /// Handle EntityPropertiesTable entity changes
        /// </summary>
        private void HandleEntityPropertiesChange(ProjectCache cache, EntityPropertiesTable entity, EntityState state, EntityEntry entry)
        {
            cache.HandleEntityPropertiesChange(entity, state, entry);
        }

        /// <summary>
        /// Handle DeviceTable entity changes
        /// </summary>
        private void HandleDeviceTableChange(ProjectCache cache, DeviceTable entity, EntityState state, EntityEntry entry)
        {
            cache.HandleDeviceTableChange(entity, state, entry);
        }

        /// <summary>
        /// Handle DeviceType entity changes
        /// </summary>
        private void HandleDeviceTypeChange(ProjectCache cache, DeviceType entity, EntityState state, EntityEntry entry)
        {
            cache.HandleDeviceTypeChange(entity, state, entry);
        }

        /// <summary>
        /// Handle AssemblyConfiguration entity changes
        /// </summary>
        private void HandleAssemblyConfigurationChange(ProjectCache cache, AssemblyConfiguration entity, EntityState state, EntityEntry entry)
        {
            cache.HandleAssemblyConfigurationChange(entity, state, entry);
        }

        /// <summary>
        /// Handle SegmentTable entity changes
        /// </summary>
        private void HandleSegmentTableChange(ProjectCache cache, SegmentTable entity, EntityState state, EntityEntry entry)
        {
            cache.HandleSegmentTableChange(entity, state, entry);
        }

        /// <summary>
        /// Handle PreviousSegmentsTable entity changes
        /// </summary>
        private void HandlePreviousSegmentsTableChange(ProjectCache cache, PreviousSegmentsTable entity, EntityState state, EntityEntry entry)
        {
            cache.HandlePreviousSegmentsTableChange(entity, state, entry);
        }

        /// <summary>
        /// Handle SegmentCircuits entity changes
        /// </summary>
        private void HandleSegmentCircuitsChange(ProjectCache cache, SegmentCircuits entity, EntityState state, EntityEntry entry)
        {
            cache.HandleSegmentCircuitsChange(entity, state, entry);
        }

        /// <summary>
        /// Handle SegmentType entity changes
        /// </summary>
        private void HandleSegmentTypesChange(ProjectCache cache, SegmentType entity, EntityState state, EntityEntry entry)
        {
            cache.HandleSegmentTypesChange(entity, state, entry);
        }

        /// <summary>
        /// Only sets a flag; it does not unhook any context and is not checked by the other
        /// methods, so the service stays usable after Dispose.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// A disposable wrapper to unhook DbContext events
        /// </summary>
        private sealed class SubscriptionHandle : IDisposable
        {
            private readonly DbContext _dbContext;
            private readonly EventHandler<SavingChangesEventArgs> _savingChangesHandler;
            private readonly EventHandler<SavedChangesEventArgs> _savedChangesHandler;
            private readonly EventHandler<SaveChangesFailedEventArgs> _saveChangesFailedHandler;

            public SubscriptionHandle(DbContext dbContext,
                EventHandler<SavingChangesEventArgs> savingChangesHandler,
                EventHandler<SavedChangesEventArgs> savedChangesHandler,
                EventHandler<SaveChangesFailedEventArgs> saveChangesFailedHandler)
            {
                _dbContext = dbContext;
                _savingChangesHandler = savingChangesHandler;
                _savedChangesHandler = savedChangesHandler;
                _saveChangesFailedHandler = saveChangesFailedHandler;
            }

            /// <summary>
            /// Removing a handler that is no longer attached has no effect, so calling Dispose
            /// twice is harmless.
            /// </summary>
            public void Dispose()
            {
                _dbContext.SavingChanges -= _savingChangesHandler;
                _dbContext.SavedChanges -= _savedChangesHandler;
                _dbContext.SaveChangesFailed -= _saveChangesFailedHandler;
            }
        }
    }
}
