/*
 * Reloads parts of the shared in-memory ProjectCache from the working database after edits, so
 * later reads see current rows without rebuilding the whole cache. Each public method gets the
 * cache from ServiceLocator and does nothing unless it is an initialized ProjectCache. It then
 * removes the cached rows of the tables the edit touched, re-reads them with AsNoTracking, and
 * afterwards invalidates the derived label, address and index caches built on those rows. The full
 * reload is the fallback that the circuit update path calls when circuit devices disappear, after
 * first using the private child-device helper to collect keys for regeneration. The full reload
 * and the validation method rethrow exceptions; the other methods catch and discard them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using SytaRa.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace CircuitTools.Data;

/// <summary>
/// Selective cache invalidation — reloads only affected entity types after modifications.
/// Keeps most caches intact, dramatically reducing DB round-trips after edits.
/// </summary>
public static class CacheInvalidationHelper
{
    /// <summary>
    /// Full cache reload — use as a fallback when per-operation invalidation is insufficient.
    /// Reloads all 30+ entity types from DB.
    /// </summary>
    public static void InvalidateCacheAfterUpdateEverything(
        jalnenex.workingdb.WorkingDbModel context)
    {
        // Any exception is rethrown below, so the caller sees a failed query. Each table is
        // cleared just before its query runs. If a query fails, that table stays empty and every
        // table after it keeps its old rows.
        try
        {
            // The as-cast gives null when the registered provider is not a ProjectCache, and the
            // null check then makes the method a no-op. An uninitialized cache is also left
            // untouched, so this method never builds a cache for the first time.
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            // Clearing before refilling means rows deleted from the database drop out of the
            // cache, and every key added in the loop starts from an empty table.
            cache.Options.Clear();
            // AsNoTracking keeps the loaded rows out of the context's change tracker, so the
            // cached objects are detached from this context. ToList reads the whole table in one
            // query before the loop starts.
            foreach (var option in context.Options.AsNoTracking().ToList())
            {
                cache.Options.Add(option.OptionId, option);
            }

            cache.Entities.Clear();
            foreach (var entity in context.EntitiesTables.AsNoTracking().ToList())
            {
                // Entities are keyed by the (DrawingId, EntityHandle) pair rather than a single
                // id, so the same handle under two drawings gives two separate keys.
                cache.Entities.Add((entity.DrawingId, entity.EntityHandle), entity);
            }

            // Invalidate hierarchical address sequencer state (uses cache.Entities above)
            cache.AddressSequencer.InvalidateAllAddresses();

            // Entity properties are reloaded in full here. The per-operation methods below instead
            // reload only the rows whose drawing and handle were affected.
            cache.EntityProperties.Clear();
            foreach (var prop in context.EntityPropertiesTables.AsNoTracking().ToList())
            {
                cache.EntityProperties.Add(prop.EntityPropertyId, prop);
            }

            cache.AssemblyConfigurations.Clear();
            foreach (var ac in context.AssemblyConfigurations.AsNoTracking().ToList())
            {
                cache.AssemblyConfigurations.Add(ac.AssemblyConfigurationId, ac);
            }

            // Segments, previous segments and segment circuits are refilled one after another. The
            // segment label caches are dropped further down, once every table is reloaded.
            cache.Segments.Clear();
            foreach (var seg in context.SegmentTables.AsNoTracking().ToList())
            {
                cache.Segments.Add(seg.SegmentId, seg);
            }
            // Previous-segment rows are keyed by their own Id. The circuit update path finds them
            // again through their nullable CircuitDeviceId.
            cache.PreviousSegments.Clear();
            foreach (var ps in context.PreviousSegmentsTables.AsNoTracking().ToList())
            {
                cache.PreviousSegments.Add(ps.Id, ps);
            }
            cache.SegmentCircuits.Clear();
            foreach (var sc in context.SegmentCircuits.AsNoTracking().ToList())
            {
                cache.SegmentCircuits.Add(sc.SegmentCircuitId, sc);
            }

            cache.SegmentTypes.Clear();
            foreach (var st in context.SegmentTypes.AsNoTracking().ToList())
            {
                cache.SegmentTypes.Add(st.SegmentTypeId, st);
            }

            cache.Conduits.Clear();
            foreach (var c in context.ConduitTables.AsNoTracking().ToList())
            {
                cache.Conduits.Add(c.ConduitId, c);
            }
            cache.Cables.Clear();
            foreach (var cable in context.Cables.AsNoTracking().ToList())
            {
                cache.Cables.Add(cable.CableId, cable);
            }

            // Circuit devices are refilled before the device-address-label index is dropped on the
            // next line, so the index is rebuilt from the new rows. Each method that changes
            // CircuitDevices drops this index too.
            cache.CircuitDevices.Clear();
            foreach (var cd in context.CircuitDevices.AsNoTracking().ToList())
            {
                cache.CircuitDevices.Add(cd.CircuitDeviceId, cd);
            }
            // Dropping the index does not itself reload anything; the next read of address labels
            // rebuilds it.
            cache.DeviceAddressLabels.InvalidateIndex();

            // Circuits must be refilled before the loop further down that invalidates the
            // address-source label on each cached circuit. That loop walks cache.Circuits, so it
            // needs the fresh rows to be in place.
            cache.Circuits.Clear();
            foreach (var circuit in context.Circuits.AsNoTracking().ToList())
            {
                cache.Circuits.Add(circuit.CircuitId, circuit);
            }

            // DataGrid dictionaries aggregate per-circuit device data — must be
            // cleared wholesale when the underlying Circuits/CircuitDevices caches change.
            cache.CircuitDeviceData.InvalidateAll();
            // The summary cache is dropped along with the per-circuit device data, since both are
            // keyed off circuits.
            cache.CircuitSummary.InvalidateAll();

            cache.Devices.Clear();
            foreach (var device in context.DeviceTables.AsNoTracking().ToList())
            {
                cache.Devices.Add(device.DeviceId, device);
            }

            cache.DeviceTypes.Clear();
            foreach (var dt in context.DeviceTypes.AsNoTracking().ToList())
            {
                cache.DeviceTypes.Add(dt.DeviceTypeId, dt);
            }

            // Circuit limits are keyed by LimitId. The per-circuit paths below remove and re-add
            // them by filtering on CircuitId.
            cache.CircuitLimits.Clear();
            foreach (var limit in context.CircuitLimits.AsNoTracking().ToList())
            {
                cache.CircuitLimits.Add(limit.LimitId, limit);
            }

            cache.LimitTypes.Clear();
            foreach (var lt in context.LimitTypes.AsNoTracking().ToList())
            {
                cache.LimitTypes.Add(lt.TypeId, lt);
            }

            cache.Manufacturers.Clear();
            foreach (var mf in context.Manufacturers.AsNoTracking().ToList())
            {
                cache.Manufacturers.Add(mf.ManufacturerGuid, mf);
            }

            cache.Categories.Clear();
            foreach (var cat in context.Categories.AsNoTracking().ToList())
            {
                cache.Categories.Add(cat.CategoryGuid, cat);
            }

            cache.ProductLines.Clear();
            foreach (var pl in context.ProductLines.AsNoTracking().ToList())
            {
                cache.ProductLines.Add(pl.ProductLineGuid, pl);
            }

            cache.BlockDefinitions.Clear();
            // The Select builds new DefaultBlockDefinition objects holding only the listed
            // columns. Any other property on the cached block definitions keeps its default value,
            // so code reading those properties from the cache will not see database values.
            foreach (var bd in context.DefaultBlockDefinitions
                .Select(bd => new jalnenex.workingdb.DefaultBlockDefinition
                {
                    BlockId = bd.BlockId,
                    BlockName = bd.BlockName,
                    MinX = bd.MinX,
                    MinY = bd.MinY,
                    MaxX = bd.MaxX,
                    MaxY = bd.MaxY,
                    IsCompressed = bd.IsCompressed
                })
                .AsNoTracking().ToList())
            {
                cache.BlockDefinitions.Add(bd.BlockId, bd);
            }

            cache.CustomProperties.Clear();
            foreach (var cp in context.CustomPropertiesTables.AsNoTracking().ToList())
            {
                cache.CustomProperties.Add(cp.CustomPropertyId, cp);
            }

            // Locked addresses are keyed by their Guid property and reloaded before the circuit
            // loop below, which drops the address caches that depend on them.
            cache.LockedAddresses.Clear();
            foreach (var la in context.LockedAddresses.AsNoTracking().ToList())
            {
                cache.LockedAddresses.Add(la.Guid, la);
            }

            // Address locks invalidate cached addresses for dependent circuits.
            foreach (var circuitEntity in cache.Circuits.GetAll())
            {
                // This runs after both Circuits and LockedAddresses are refilled, so every fresh
                // circuit entry starts with no cached address-source label.
                circuitEntity.InvalidateCache(
                    Constants.MagicStrings.AddressSourceLabel);
            }

            // After all property/device data is reloaded, invalidate grid-facing
            // property lookup indexes and all cached device labels.
            cache.DeviceLabels.InvalidatePropertyIndexes();
            // Property indexes are dropped first, then every per-entity device label. Both depend
            // on the entity-property, custom-property and device rows reloaded above.
            cache.DeviceLabels.InvalidateAll();

            // When segments are reloaded by a full invalidation, mark every segment's
            // label caches dirty so no label cached before the reload survives.
            foreach (var segmentEntity in cache.Segments.GetAll())
            {
                // Both the circuit-device and conduit-id label keys are dropped on each fresh
                // segment entry.
                segmentEntity.InvalidateCache(Constants.MagicStrings.CircuitDevice);
                segmentEntity.InvalidateCache(Constants.MagicStrings.ConduitId);
            }

            // ConduitId source depends on both ConduitTables and Options, which were just
            // reloaded above. Invalidate the ConduitId cache so the next read reflects the
            // fresh data.
            cache.ConduitIdGen.InvalidateAll();

            // After any cache mutation, every secondary index must be dropped
            // so the next read rebuilds from the fresh data.
            cache.InvalidateSecondaryIndexes();
        }
        catch (Exception)
        {
            // The bare throw rethrows the same exception with its stack trace unchanged.
            throw;
        }
    }

    /// <summary>
    /// Per-operation invalidation after circuit properties update.
    /// Refreshes the circuit's devices, limits, device types, custom properties,
    /// entity properties, previous segments and labels. Falls back to a full reload
    /// when circuit devices were removed.
    /// </summary>
    public static void InvalidateCacheAfterCircuitUpdate(
        jalnenex.workingdb.WorkingDbModel context,
        Guid circuitId)
    {
        // Any exception thrown in this method is caught and discarded at the end. That includes
        // one rethrown by the full reload it may call. The caller cannot tell whether the refresh
        // finished, and the cache may be left partly updated.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            // This is a snapshot of the circuit's device ids as the cache held them before any
            // change. "Removed" and "added" below are measured against it. For example, cache
            // {A,B,C} and database {B,C,D} give removed {A} and added {D}.
            var existingIds = cache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity.CircuitId == circuitId)
                .Select(cd => cd.Entity.CircuitDeviceId)
                .ToHashSet();

            // These are the circuit devices of this circuit as they now stand in the database. The
            // rest of the method reuses them for the added-id, device, custom-property and
            // previous-segment steps.
            var freshCDs = context.CircuitDevices.AsNoTracking()
                .Where(cd => cd.CircuitId == circuitId).ToList();

            var newCDIds = freshCDs.Select(cd => cd.CircuitDeviceId).ToHashSet();
            var removedIds = existingIds.Except(newCDIds).ToList();

            // The device entity keys are read from the cached rows, because the removed circuit
            // devices no longer exist in the database. The HashSet gives one key when two removed
            // circuit devices sit on the same device.
            var removedDeviceKeys = cache.CircuitDevices.GetAll()
                .Where(cd => removedIds.Contains(cd.Entity.CircuitDeviceId))
                .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                .ToHashSet();

            // Removed circuit devices would leave ghost lines in the drawing — reload everything.
            if (removedDeviceKeys.Any())
            {
                // Child keys are gathered before the full reload, while the cache still holds the
                // circuits and circuit devices as they were. The helper marks those cached entries
                // and returns their device keys for regeneration.
                var removedChildKeys = new List<(Guid DrawingId, string EntityHandle)>();
                foreach (var key in removedDeviceKeys)
                {
                    removedChildKeys.AddRange(InvalidateChildCircuitDevices(
                        cache, key.DrawingId, key.EntityHandle, StringLookup.LookupString(735453474)));
                }

                // The full reload refills every table, which replaces all the per-table steps
                // below. The return that follows skips them.
                InvalidateCacheAfterUpdateEverything(context);

                if (removedChildKeys.Any())
                {
                    // Only the handles are passed on, with duplicates removed. One device may
                    // appear under several hosted circuits.
                    var removedChildHandles = removedChildKeys.Select(k => k.EntityHandle).Distinct().ToList();
                    LayoutCache.RegenerateEntities(null, removedChildHandles, null, false, false);
                }
                return;
            }

            foreach (var removedId in removedIds)
            {
                cache.CircuitDevices.Remove(removedId);
            }

            // Rows already in the snapshot are updated in place; ids first seen in the database
            // are added as new cache entries.
            foreach (var freshCD in freshCDs)
            {
                if (existingIds.Contains(freshCD.CircuitDeviceId))
                {
                    // This version's circuit device holds no description or assembly fields to copy:
                    // the cached row keeps its fields and is only marked dirty.
                    cache.CircuitDevices.Update(freshCD.CircuitDeviceId, cd =>
                    {
                    }, "Circuit update - CD fields");
                }
                else
                {
                    cache.CircuitDevices.Add(freshCD.CircuitDeviceId, freshCD);
                }
            }

            cache.DeviceAddressLabels.InvalidateIndex();

            // Added ids are those present in the database but absent from the pre-update snapshot,
            // such as D in the example above.
            var addedIds = newCDIds.Except(existingIds).ToList();
            var addedDeviceKeys = freshCDs
                .Where(cd => addedIds.Contains(cd.CircuitDeviceId))
                .Select(cd => (cd.DrawingId, cd.EntityHandle))
                .ToHashSet();

            var childDeviceKeys = new List<(Guid DrawingId, string EntityHandle)>();
            foreach (var key in addedDeviceKeys)
            {
                // Each newly attached device may host circuits of its own. The helper marks those
                // circuits' devices and returns their keys, and they are regenerated near the end
                // of this method once the cache is refreshed.
                childDeviceKeys.AddRange(InvalidateChildCircuitDevices(
                    cache, key.DrawingId, key.EntityHandle, StringLookup.LookupString(735453564)));
            }

            // These affected keys drive the drawing-and-handle filters for device types, entity
            // properties and assembly configurations below.
            var affectedEntityKeys = removedDeviceKeys.Union(addedDeviceKeys).ToList();

            // Remove followed by Add swaps the cached circuit row for the fresh one. When the
            // database row is missing, the cached circuit is left as it is.
            var freshCircuit = context.Circuits.AsNoTracking().FirstOrDefault(c => c.CircuitId == circuitId);
            if (freshCircuit != null)
            {
                cache.Circuits.Remove(circuitId);
                cache.Circuits.Add(circuitId, freshCircuit);
            }

            // ToList materializes the ids before the loop, so removing entries does not change the
            // collection being enumerated. Removing every cached limit of the circuit first means
            // limits deleted in the database also leave the cache.
            foreach (var limit in cache.CircuitLimits.GetAll()
                .Where(cl => cl.Entity.CircuitId == circuitId).Select(cl => cl.Entity.LimitId).ToList())
            {
                cache.CircuitLimits.Remove(limit);
            }

            var freshLimits = context.CircuitLimits.AsNoTracking()
                .Where(cl => cl.CircuitId == circuitId).ToList();
            foreach (var cl in freshLimits) cache.CircuitLimits.Add(cl.LimitId, cl);

            // Only devices behind newly added circuit devices are re-read, one query per distinct
            // device id. Devices behind circuit devices that already existed keep their cached
            // rows.
            var addedDeviceIds = freshCDs
                .Where(cd => addedIds.Contains(cd.CircuitDeviceId))
                .Select(cd => cd.DeviceId).Distinct().ToList();
            foreach (var deviceId in addedDeviceIds)
            {
                var freshDevice = context.DeviceTables.AsNoTracking().FirstOrDefault(d => d.DeviceId == deviceId);
                if (freshDevice == null) continue;
                cache.Devices.Remove(deviceId);
                cache.Devices.Add(deviceId, freshDevice);
            }

            var removedEntityDeviceIds = new List<Guid>();
            foreach (var handleTuple in removedDeviceKeys)
            {
                var dbEntity = context.EntitiesTables.AsNoTracking()
                    .FirstOrDefault(e => e.DrawingId == handleTuple.DrawingId && e.EntityHandle == handleTuple.EntityHandle);
                if (dbEntity == null) continue;
                removedEntityDeviceIds.Add(dbEntity.DeviceId);
            }

            foreach (var deviceId in removedEntityDeviceIds)
            {
                var freshDevice = context.DeviceTables.AsNoTracking().FirstOrDefault(d => d.DeviceId == deviceId);
                if (freshDevice == null) continue;
                cache.Devices.Remove(deviceId);
                cache.Devices.Add(deviceId, freshDevice);
            }

            // Entity rows are replaced only for newly attached devices whose row is found in the
            // database.
            foreach (var handleTuple in addedDeviceKeys)
            {
                var freshEntity = context.EntitiesTables.AsNoTracking()
                    .FirstOrDefault(e => e.DrawingId == handleTuple.DrawingId && e.EntityHandle == handleTuple.EntityHandle);
                if (freshEntity == null) continue;
                cache.Entities.Remove(handleTuple);
                cache.Entities.Add(handleTuple, freshEntity);
            }

            foreach (var handleTuple in removedDeviceKeys)
            {
                var freshEntity = context.EntitiesTables.AsNoTracking()
                    .FirstOrDefault(e => e.DrawingId == handleTuple.DrawingId && e.EntityHandle == handleTuple.EntityHandle);
                if (freshEntity == null) continue;
                cache.Entities.Remove(handleTuple);
                cache.Entities.Add(handleTuple, freshEntity);
            }

            // Drawing ids and handles are matched independently in the filters below. With keys
            // (D1,h1) and (D2,h2), a row at (D1,h2) also matches. Any row whose drawing is among
            // the affected drawings and whose handle is among the affected handles is reloaded.
            var modifiedHandles = affectedEntityKeys.Select(k => k.EntityHandle).ToList();
            var affectedDrawingIds = affectedEntityKeys.Select(k => k.DrawingId).Distinct().ToList();

            // Device types with a null DrawingId are skipped, since they cannot belong to an
            // affected drawing.
            foreach (var deviceType in cache.DeviceTypes.GetAll()
                .Where(dt => dt.Entity.DrawingId != null && affectedDrawingIds.Contains(dt.Entity.DrawingId.Value)
                    && modifiedHandles.Contains(dt.Entity.EntityHandle)).Select(dt => dt.Entity.DeviceTypeId).ToList())
            {
                cache.DeviceTypes.Remove(deviceType);
            }
            foreach (var dt in context.DeviceTypes.AsNoTracking()
                .Where(dt => dt.DrawingId != null && affectedDrawingIds.Contains(dt.DrawingId.Value)
                    && modifiedHandles.Contains(dt.EntityHandle)).ToList())
            {
                cache.DeviceTypes.Add(dt.DeviceTypeId, dt);
            }

            // Custom properties are refreshed for every device on the circuit, not only newly
            // added ones, plus any devices looked up for removed entity keys.
            var circuitDeviceIds = freshCDs.Select(cd => cd.DeviceId).Distinct().ToList();
            var affectedDeviceIds = circuitDeviceIds.Union(removedEntityDeviceIds).Distinct().ToList();

            foreach (var cp in cache.CustomProperties.GetAll()
                .Where(cp => affectedDeviceIds.Contains(cp.Entity.DeviceId)).Select(cp => cp.Entity.CustomPropertyId).ToList())
            {
                cache.CustomProperties.Remove(cp);
            }
            foreach (var cp in context.CustomPropertiesTables.AsNoTracking()
                .Where(cp => affectedDeviceIds.Contains(cp.DeviceId)).ToList())
            {
                cache.CustomProperties.Add(cp.CustomPropertyId, cp);
            }
            foreach (var ep in cache.EntityProperties.GetAll()
                .Where(ep => affectedDrawingIds.Contains(ep.Entity.DrawingId)
                    && modifiedHandles.Contains(ep.Entity.EntityHandle)).Select(ep => ep.Entity.EntityPropertyId).ToList())
            {
                cache.EntityProperties.Remove(ep);
            }
            foreach (var ep in context.EntityPropertiesTables.AsNoTracking()
                .Where(ep => affectedDrawingIds.Contains(ep.DrawingId)
                    && modifiedHandles.Contains(ep.EntityHandle)).ToList())
            {
                cache.EntityProperties.Add(ep.EntityPropertyId, ep);
            }
            foreach (var ac in cache.AssemblyConfigurations.GetAll()
                .Where(ac => affectedDrawingIds.Contains(ac.Entity.DrawingId)
                    && modifiedHandles.Contains(ac.Entity.EntityHandle)).Select(ac => ac.Entity.AssemblyConfigurationId).ToList())
            {
                cache.AssemblyConfigurations.Remove(ac);
            }
            foreach (var ac in context.AssemblyConfigurations.AsNoTracking()
                .Where(ac => affectedDrawingIds.Contains(ac.DrawingId)
                    && modifiedHandles.Contains(ac.EntityHandle)).ToList())
            {
                cache.AssemblyConfigurations.Add(ac.AssemblyConfigurationId, ac);
            }
            // Cached previous segments are dropped using the pre-update snapshot ids. They are
            // re-read using the current circuit device ids, so rows for both old and new circuit
            // devices are covered.
            foreach (var ps in cache.PreviousSegments.GetAll()
                .Where(ps => ps.Entity.CircuitDeviceId.HasValue && existingIds.Contains(ps.Entity.CircuitDeviceId.Value))
                .Select(ps => ps.Entity.Id).ToList())
            {
                cache.PreviousSegments.Remove(ps);
            }

            var affectedCircuitDeviceIds = freshCDs.Select(cd => cd.CircuitDeviceId).ToList();
            var freshPreviousSegments = context.PreviousSegmentsTables.AsNoTracking()
                .Where(ps => ps.CircuitDeviceId.HasValue && affectedCircuitDeviceIds.Contains(ps.CircuitDeviceId.Value)).ToList();
            foreach (var ps in freshPreviousSegments)
            {
                cache.PreviousSegments.Add(ps.Id, ps);
            }

            // Only segments referenced by the fresh previous-segment rows are re-read. Each is
            // replaced only if its database row is still found.
            var affectedSegmentIds = freshPreviousSegments.Select(ps => ps.SegmentId).Distinct().ToList();
            foreach (var segId in affectedSegmentIds)
            {
                var freshSeg = context.SegmentTables.AsNoTracking().FirstOrDefault(s => s.SegmentId == segId);
                if (freshSeg != null)
                {
                    cache.Segments.Remove(segId);
                    cache.Segments.Add(segId, freshSeg);
                }
            }

            // The segment filters are reloaded for the same segment ids, after the segment rows
            // themselves are replaced.
            cache.ReloadSegmentFilters(context, affectedSegmentIds.ToList());

            // Only this circuit's sequenced addresses are dropped, unlike the full reload, which
            // drops all of them.
            cache.AddressSequencer.InvalidateCircuitAddresses(circuitId);

            cache.DeviceLabels.InvalidateCircuitDeviceIndex();
            cache.DeviceLabels.InvalidatePropertyIndexes();

            // The null-conditional call skips the step when the circuit is not in the cache, for
            // example when its database row was missing above.
            var circuitEntity2 = cache.Circuits.GetAll().FirstOrDefault(c => c.Entity.CircuitId == circuitId);
            circuitEntity2?.InvalidateCache(Constants.MagicStrings.AddressSourceLabel);

            // This runs after the circuit-device refresh, so newly added circuit devices are also
            // covered. The four keys come from the string lookup; the first two match the keys the
            // child helper drops.
            foreach (var cdEntity in cache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity.CircuitId == circuitId))
            {
                cdEntity.InvalidateCache(StringLookup.LookupString(735453415));
                cdEntity.InvalidateCache(StringLookup.LookupString(735453387));
                cdEntity.InvalidateCache(StringLookup.LookupString(735453395));
                cdEntity.InvalidateCache(StringLookup.LookupString(735453228));
            }

            foreach (var entityKey in affectedEntityKeys)
            {
                // Get returns null for keys not in the cache, and the null-conditional skips
                // those.
                cache.Entities.Get(entityKey)?.InvalidateCache(Constants.MagicStrings.InternalAddressword);
            }

            foreach (var segId in affectedSegmentIds)
            {
                // Each segment entry is found by scanning every cached segment, so the cost grows
                // with the segment count times the number of affected segments.
                var segEntity = cache.Segments.GetAll()
                    .FirstOrDefault(s => s.Entity.SegmentId == segId);
                if (segEntity != null)
                {
                    segEntity.InvalidateCache(Constants.MagicStrings.CircuitDevice);
                    segEntity.InvalidateCache(Constants.MagicStrings.ConduitId);
                }
            }

            // Only this circuit's data-grid entries and summary are dropped, rather than all of
            // them.
            cache.CircuitDeviceData.InvalidateCircuit(circuitId);
            cache.CircuitSummary.Invalidate(circuitId);

            // Child devices are regenerated only after every cache table above is refreshed, so
            // their redraw reads current data.
            if (childDeviceKeys.Any())
            {
                var childHandles = childDeviceKeys.Select(k => k.EntityHandle).Distinct().ToList();
                LayoutCache.RegenerateEntities(null, childHandles, null, false, false);
            }

            // The pending list is read and emptied in one call for the current drawing only, so a
            // second call finds nothing for the same drawing. Item2 of each key is the entity
            // handle.
            var pendingRefreshKeys = cache.GetAndClearPendingChildLabelRefreshHandlesForDrawing(LayoutCache.CurrentId);
            if (pendingRefreshKeys.Any())
            {
                var pendingHandles = pendingRefreshKeys.Select(k => k.Item2).Distinct().ToList();
                LayoutCache.RegenerateEntities(null, pendingHandles, null, false, false);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Per-operation invalidation after validation changed devices.
    /// Reloads entities, device types, assembly configurations, entity properties,
    /// and the circuits (with their limits) hosted on the affected devices.
    /// </summary>
    public static void InvalidateCacheAfterValidation(
        jalnenex.workingdb.WorkingDbModel context,
        List<(Guid? DrawingId, string EntityHandle)> affectedDevices)
    {
        // Exceptions are rethrown to the caller, as in the full reload.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            // A null or empty list makes the call a no-op.
            if (affectedDevices == null || !affectedDevices.Any()) return;

            // Entries without a DrawingId add nothing to the drawing list, but their handles still
            // join the handle set below. Such a handle can then match rows under any other
            // affected drawing.
            var affectedDrawingIds = affectedDevices
                .Where(ad => ad.DrawingId.HasValue)
                .Select(ad => ad.DrawingId!.Value)
                .Distinct()
                .ToList();
            var modifiedHandles = affectedDevices
                .Select(ad => ad.EntityHandle)
                .Distinct()
                .ToHashSet();

            // Cached entities are removed first and re-added only if their row is still in the
            // database, so entities deleted in the database leave the cache here.
            foreach (var affectedDevice in affectedDevices.Where(ad => ad.DrawingId.HasValue))
            {
                cache.Entities.Remove((affectedDevice.DrawingId!.Value, affectedDevice.EntityHandle));
            }

            foreach (var entity in context.EntitiesTables.AsNoTracking()
                .Where(e => affectedDrawingIds.Contains(e.DrawingId) && modifiedHandles.Contains(e.EntityHandle))
                .ToList())
            {
                cache.Entities.Add((entity.DrawingId, entity.EntityHandle), entity);
            }

            foreach (var deviceType in cache.DeviceTypes.GetAll()
                .Where(dt => dt.Entity.DrawingId.HasValue
                    && affectedDrawingIds.Contains(dt.Entity.DrawingId.Value)
                    && modifiedHandles.Contains(dt.Entity.EntityHandle))
                .Select(dt => dt.Entity.DeviceTypeId)
                .ToList())
            {
                cache.DeviceTypes.Remove(deviceType);
            }
            foreach (var dt in context.DeviceTypes.AsNoTracking()
                .Where(dt => dt.DrawingId.HasValue && affectedDrawingIds.Contains(dt.DrawingId.Value) && modifiedHandles.Contains(dt.EntityHandle))
                .ToList())
            {
                cache.DeviceTypes.Add(dt.DeviceTypeId, dt);
            }

            foreach (var ac in cache.AssemblyConfigurations.GetAll()
                .Where(ac => affectedDrawingIds.Contains(ac.Entity.DrawingId)
                    && modifiedHandles.Contains(ac.Entity.EntityHandle))
                .Select(ac => ac.Entity.AssemblyConfigurationId)
                .ToList())
            {
                cache.AssemblyConfigurations.Remove(ac);
            }
            foreach (var ac in context.AssemblyConfigurations.AsNoTracking()
                .Where(ac => affectedDrawingIds.Contains(ac.DrawingId) && modifiedHandles.Contains(ac.EntityHandle))
                .ToList())
            {
                cache.AssemblyConfigurations.Add(ac.AssemblyConfigurationId, ac);
            }

            foreach (var ep in cache.EntityProperties.GetAll()
                .Where(ep => affectedDrawingIds.Contains(ep.Entity.DrawingId)
                    && modifiedHandles.Contains(ep.Entity.EntityHandle))
                .Select(ep => ep.Entity.EntityPropertyId)
                .ToList())
            {
                cache.EntityProperties.Remove(ep);
            }
            foreach (var ep in context.EntityPropertiesTables.AsNoTracking()
                .Where(ep => affectedDrawingIds.Contains(ep.DrawingId) && modifiedHandles.Contains(ep.EntityHandle))
                .ToList())
            {
                cache.EntityProperties.Add(ep.EntityPropertyId, ep);
            }

            // Circuits hosted on the affected devices, with their limits.
            var hostedCircuits = context.Circuits.AsNoTracking()
                .Where(c => c.DrawingId.HasValue && c.EntityHandle != null)
                .ToList()
                .Where(c => affectedDrawingIds.Contains(c.DrawingId!.Value) && modifiedHandles.Contains(c.EntityHandle))
                .ToList();
            foreach (var circuit in hostedCircuits)
            {
                // Each hosted circuit is replaced, and all its cached limits are removed, so that
                // limits deleted in the database drop out too.
                cache.Circuits.Remove(circuit.CircuitId);
                cache.Circuits.Add(circuit.CircuitId, circuit);
                foreach (var limit in cache.CircuitLimits.GetAll()
                    .Where(cl => cl.Entity.CircuitId == circuit.CircuitId)
                    .Select(cl => cl.Entity.LimitId)
                    .ToList())
                {
                    cache.CircuitLimits.Remove(limit);
                }
            }

            var hostedCircuitIds = hostedCircuits.Select(c => c.CircuitId).ToList();
            // The whole CircuitLimits table is read and then filtered in memory down to the hosted
            // circuits.
            foreach (var limit in context.CircuitLimits.AsNoTracking().ToList()
                .Where(cl => hostedCircuitIds.Contains(cl.CircuitId))
                .ToList())
            {
                cache.CircuitLimits.Add(limit.LimitId, limit);
            }

            // Property indexes are dropped because entity properties and device types changed
            // above.
            cache.DeviceLabels.InvalidatePropertyIndexes();

            // The address label is dropped on the freshly added entity entries, so it is
            // recomputed from the reloaded rows.
            foreach (var affectedDevice in affectedDevices.Where(ad => ad.DrawingId.HasValue))
            {
                cache.Entities.Get((affectedDevice.DrawingId!.Value, affectedDevice.EntityHandle))
                    ?.InvalidateCache(Constants.MagicStrings.InternalAddressword);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Per-operation invalidation after device type or equipment properties update.
    /// Reloads entities, device types and circuit devices for the affected devices
    /// and refreshes their labels. No need to reload circuits or full re-initialize.
    /// </summary>
    public static void InvalidateCacheAfterDeviceTypeUpdate(
        jalnenex.workingdb.WorkingDbModel context,
        List<(Guid? DrawingId, string EntityHandle)> affectedDevices)
    {
        // Exceptions are caught and discarded at the end, so a failed query leaves the cache
        // partly refreshed with no error reported.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            // A null or empty list makes the call a no-op.
            if (affectedDevices == null || !affectedDevices.Any()) return;

            var affectedDrawingIdsLocal = affectedDevices
                .Where(ad => ad.DrawingId.HasValue)
                .Select(ad => ad.DrawingId!.Value)
                .Distinct()
                .ToList();
            var modifiedHandles = affectedDevices
                .Select(ad => ad.EntityHandle)
                .Distinct()
                .ToHashSet();

            // 1. Reload Entity rows for affected devices.
            foreach (var entity in context.EntitiesTables.AsNoTracking()
                .Where(e => affectedDrawingIdsLocal.Contains(e.DrawingId) && modifiedHandles.Contains(e.EntityHandle))
                .ToList())
            {
                // Only entities found in the database are touched. A cached entity whose row is
                // gone stays in the cache. The Get check avoids removing a key that is not cached.
                var entityKey = (entity.DrawingId, entity.EntityHandle);
                if (cache.Entities.Get(entityKey) != null)
                {
                    cache.Entities.Remove(entityKey);
                }
                cache.Entities.Add(entityKey, entity);
            }

            // 2. Invalidate DeviceType snapshots for the affected devices.
            foreach (var deviceType in cache.DeviceTypes.GetAll()
                .Where(dt => dt.Entity.DrawingId is Guid did
                    && affectedDrawingIdsLocal.Contains(did)
                    && modifiedHandles.Contains(dt.Entity.EntityHandle))
                .Select(dt => dt.Entity.DeviceTypeId)
                .ToList())
            {
                cache.DeviceTypes.Remove(deviceType);
            }

            var freshDeviceTypes = context.DeviceTypes.AsNoTracking()
                .Where(dt => dt.DrawingId != null && affectedDrawingIdsLocal.Contains(dt.DrawingId.Value) && modifiedHandles.Contains(dt.EntityHandle))
                .ToList();
            foreach (var dt in freshDeviceTypes)
            {
                cache.DeviceTypes.Add(dt.DeviceTypeId, dt);
            }

            // 3. Refresh CircuitDevice rows too.
            foreach (var affectedCD in cache.CircuitDevices.GetAll()
                .Where(cd => affectedDrawingIdsLocal.Contains(cd.Entity.DrawingId)
                    && modifiedHandles.Contains(cd.Entity.EntityHandle))
                .Select(cd => cd.Entity.CircuitDeviceId)
                .ToList())
            {
                cache.CircuitDevices.Remove(affectedCD);
            }

            var freshCDs = context.CircuitDevices.AsNoTracking()
                .Where(cd => affectedDrawingIdsLocal.Contains(cd.DrawingId) && modifiedHandles.Contains(cd.EntityHandle))
                .ToList();
            foreach (var freshCD in freshCDs)
            {
                cache.CircuitDevices.Add(freshCD.CircuitDeviceId, freshCD);
            }

            // 4. Invalidate device label indexes
            cache.DeviceAddressLabels.InvalidateIndex();
            cache.DeviceLabels.InvalidateCircuitDeviceIndex();
            cache.DeviceLabels.InvalidatePropertyIndexes();

            // 5. Refresh entity labels for affected devices.
            foreach (var affectedDevice in affectedDevices.Where(ad => ad.DrawingId.HasValue))
            {
                var handleTuple = (affectedDevice.DrawingId!.Value, affectedDevice.EntityHandle);
                var cachedEntity = cache.Entities.Get(handleTuple);
                cachedEntity?.InvalidateCache(Constants.MagicStrings.InternalAddressword);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Per-operation invalidation after entity properties update (siteName, licenseNumber, comments).
    /// Invalidates only EntityProperties and affected devices.
    /// </summary>
    public static void InvalidateCacheAfterEntityPropertiesUpdate(
        jalnenex.workingdb.WorkingDbModel context,
        Guid drawingId,
        List<string> entityHandles)
    {
        // Exceptions are caught and discarded at the end of the method.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            // A null or empty handle list makes the call a no-op.
            if (entityHandles == null || !entityHandles.Any()) return;

            // The set removes duplicate handles and gives constant-time lookups in the cache
            // filter below.
            var handlesSet = entityHandles.ToHashSet();

            // 1. Invalidate cached EntityProperties for affected devices
            foreach (var prop in cache.EntityProperties.GetAll()
                .Where(ep => ep.Entity.DrawingId == drawingId && handlesSet.Contains(ep.Entity.EntityHandle))
                .ToList())
            {
                cache.EntityProperties.Remove(prop.Entity.EntityPropertyId);
            }

            // 2. Reload EntityProperties from database for the affected handles
            var freshProps = context.EntityPropertiesTables.AsNoTracking()
                .Where(ep => ep.DrawingId == drawingId && handlesSet.Contains(ep.EntityHandle))
                .ToList();
            foreach (var prop in freshProps)
            {
                cache.EntityProperties.Add(prop.EntityPropertyId, prop);
            }

            // 3. Invalidate device label indexes
            cache.DeviceLabels.InvalidatePropertyIndexes();

            // 4. Refresh entity labels for affected handles
            foreach (var handle in entityHandles)
            {
                var handleTuple = (drawingId, handle);
                var cachedEntity = cache.Entities.Get(handleTuple);
                cachedEntity?.InvalidateCache(Constants.MagicStrings.InternalAddressword);
            }
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// Batch-invalidate EntityProperties and CustomProperties cache after toggling
    /// device property visibility. Full reload is appropriate since visibility
    /// changes affect many rows.
    /// </summary>
    public static void InvalidateCacheAfterPropertyVisibilityChange(jalnenex.workingdb.WorkingDbModel context)
    {
        // Exceptions are caught and discarded at the end.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            // Both property tables are reloaded in full rather than per row.
            cache.EntityProperties.Clear();
            foreach (var prop in context.EntityPropertiesTables.AsNoTracking().ToList())
            {
                cache.EntityProperties.Add(prop.EntityPropertyId, prop);
            }

            cache.CustomProperties.Clear();
            foreach (var cp in context.CustomPropertiesTables.AsNoTracking().ToList())
            {
                cache.CustomProperties.Add(cp.CustomPropertyId, cp);
            }

            // property labels and property lookup indexes depend on these caches — drop
            // both the per-entity label entries and the global property-name/value indexes.
            cache.DeviceLabels.InvalidatePropertyIndexes();
            // Every device label is dropped, not only those of the devices whose visibility
            // changed.
            cache.DeviceLabels.InvalidateAll();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Partial cache refresh after LockedAddresses mutation (add/remove/update).
    /// Reloads LockedAddresses cache and drops label and address caches while
    /// keeping the cached entities.
    /// </summary>
    public static void InvalidateCacheAfterLockedAddressChanges(
        jalnenex.workingdb.WorkingDbModel context,
        List<Guid> affectedCircuitIds)
    {
        // Exceptions are caught and discarded at the end.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            // A null or empty circuit list returns before anything is reloaded, so in that case
            // even LockedAddresses is not refreshed.
            if (affectedCircuitIds == null || !affectedCircuitIds.Any()) return;

            // Reload LockedAddresses cache (typically small, safe to reload fully)
            cache.LockedAddresses.Clear();
            // Clear and refill leaves only the locks that still exist in the database.
            foreach (var la in context.LockedAddresses.AsNoTracking().ToList())
            {
                cache.LockedAddresses.Add(la.Guid, la);
            }

            // Since we don't have circuit-to-device lookup, fall back to full label cache invalidation
            // but keep cached entities
            cache.DeviceLabels.InvalidateAll();
            cache.DeviceLabels.InvalidatePropertyIndexes();

            // Both the address-label entries and their index are dropped.
            cache.DeviceAddressLabels.InvalidateAll();
            cache.DeviceAddressLabels.InvalidateIndex();

            // Address sequencer addresses depend on locked addresses
            cache.AddressSequencer.InvalidateAllAddresses();

            // Address locks invalidate cached addresses for dependent circuits.
            foreach (var circuitEntity in cache.Circuits.GetAll()
                .Where(c => affectedCircuitIds.Contains(c.Entity.CircuitId)))
            {
                // Only the listed circuits lose their cached address-source label; other circuits
                // keep theirs.
                circuitEntity.InvalidateCache(Constants.MagicStrings.AddressSourceLabel);
            }

            // Secondary indexes must be dropped after any cache mutation.
            cache.InvalidateSecondaryIndexes();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Per-operation cache invalidation for the conduit/cable endpoint fast path
    /// (displayOnly conduit recalculation). Refreshes only segments for the drawing
    /// — no circuit, device, or options reload.
    /// </summary>
    public static void InvalidateCacheAfterSegmentDisplayUpdate(
        jalnenex.workingdb.WorkingDbModel context, Guid drawingId,
        IEnumerable<string> entityHandles, bool conduitIdChanged = false)
    {
        // Exceptions are caught and discarded at the end. This includes the ArgumentNullException
        // that ToHashSet throws when entityHandles is null.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            var entityHandleSet = entityHandles.ToHashSet();
            // The drawing filter runs in the database. The handle filter runs in memory after
            // ToList, so every segment of the drawing is read.
            var freshSegments = context.SegmentTables.AsNoTracking()
                .Where(s => s.DrawingId == drawingId)
                .ToList()
                .Where(s => entityHandleSet.Contains(s.EntityHandle))
                .ToList();

            foreach (var seg in freshSegments)
            {
                // Update copies the label, endpoints and conduit id into the cached segment row in
                // place, without replacing the entry. The endpoint values are cast to decimal as
                // they are copied.
                cache.Segments.Update(seg.SegmentId, cached =>
                {
                    cached.Label = seg.Label;
                    cached.StartPointX = (decimal)seg.StartPointX;
                    cached.StartPointY = (decimal)seg.StartPointY;
                    cached.EndPointX = (decimal)seg.EndPointX;
                    cached.EndPointY = (decimal)seg.EndPointY;
                    cached.ConduitId = seg.ConduitId;
                }, "Display-only segment update - label and endpoints");

                // The entry is read after the Update so its label caches are dropped on the
                // current object.
                var segEntity = cache.Segments.Get(seg.SegmentId);
                if (segEntity != null)
                {
                    segEntity.InvalidateCache(Constants.MagicStrings.CircuitDevice);
                    // The conduit-id label is dropped only when the caller reports a conduit
                    // change. Otherwise only the circuit-device label is dropped.
                    if (conduitIdChanged)
                        segEntity.InvalidateCache(Constants.MagicStrings.ConduitId);
                }
            }

            // The conduit-id generator cache is cleared once after the loop, and only when the
            // conduit changed.
            if (conduitIdChanged)
                cache.ConduitIdGen.InvalidateAll();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Invalidates the circuit devices of every circuit hosted on the given device entity
    /// and returns their entity keys so the caller can regenerate them.
    /// </summary>
    private static List<(Guid DrawingId, string EntityHandle)> InvalidateChildCircuitDevices(
        ProjectCache cache, Guid drawingId, string entityHandle, string reason)
    {
        // An empty list is returned when no cached circuit sits on the given device entity.
        var childKeys = new List<(Guid DrawingId, string EntityHandle)>();
        // A hosted circuit is one whose own DrawingId and EntityHandle equal the given device key.
        var hostedCircuits = cache.Circuits.GetAll()
            .Where(c => c.Entity.DrawingId == drawingId && c.Entity.EntityHandle == entityHandle)
            .ToList();
        if (!hostedCircuits.Any()) return childKeys;

        foreach (var hostedCircuit in hostedCircuits)
        {
            var hostedCircuitId = hostedCircuit.Entity.CircuitId;
            var circuitDevices = cache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity.CircuitId == hostedCircuitId)
                .ToList();
            // Each circuit device loses the first two label keys used in the circuit update path,
            // and is marked dirty with the caller's reason.
            foreach (var cdEntity in circuitDevices)
            {
                cdEntity.InvalidateCache(StringLookup.LookupString(735453415));
                cdEntity.InvalidateCache(StringLookup.LookupString(735453387));
                cdEntity.MarkDirty(reason);
            }

            // Keys are distinct within one circuit, but can repeat across circuits. Callers remove
            // repeated handles before regenerating.
            var deviceKeys = circuitDevices
                .Select(cd => (cd.Entity.DrawingId, cd.Entity.EntityHandle))
                .Distinct()
                .ToList();
            foreach (var deviceKey in deviceKeys)
            {
                // The address label of each child device entity is dropped, and entities missing
                // from the cache are skipped.
                cache.Entities.Get(deviceKey)?.InvalidateCache(Constants.MagicStrings.InternalAddressword);
            }
            childKeys.AddRange(deviceKeys);
        }
        return childKeys;
    }

    /// <summary>
    /// Per-operation invalidation after a single entity property update.
    /// Refreshes the cached entity rows for the given handles and their labels.
    /// </summary>
    public static void InvalidateCacheAfterEntityPropertyUpdate(
        jalnenex.workingdb.WorkingDbModel context, Guid drawingId, IEnumerable<string> entityHandles)
    {
        // Exceptions are caught and discarded at the end. This includes the ArgumentNullException
        // that ToHashSet throws when entityHandles is null.
        try
        {
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            if (cache == null || !cache.IsInitialized) return;

            var entityHandleSet = entityHandles.ToHashSet();
            // The drawing filter runs in the database, and the handle filter runs in memory after
            // ToList.
            var freshEntities = context.EntitiesTables.AsNoTracking()
                .Where(e => e.DrawingId == drawingId)
                .ToList()
                .Where(e => entityHandleSet.Contains(e.EntityHandle))
                .ToList();

            foreach (var freshEntity in freshEntities)
            {
                var entityKey = (freshEntity.DrawingId, freshEntity.EntityHandle);
                // Only DeviceId is copied onto the cached entity; its other fields keep their
                // cached values.
                cache.Entities.Update(entityKey, cached =>
                {
                    cached.DeviceId = freshEntity.DeviceId;
                }, StringLookup.LookupString(735453289));

                // The entry is fetched after the Update so that its address label is dropped on
                // the current object.
                var cachedEntity = cache.Entities.Get(entityKey);
                if (cachedEntity != null)
                {
                    cachedEntity.InvalidateCache(Constants.MagicStrings.InternalAddressword);
                }
            }

            // The property indexes are dropped once, after all the handles are processed.
            cache.DeviceLabels.InvalidatePropertyIndexes();
        }
        catch (Exception)
        {
        }
    }
}
