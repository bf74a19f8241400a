/*
 * Applies entity edits, project sync, purges and erasures to the active drawing and its working
 * database, and returns each outcome as a compact JSON string. The public entry points first
 * resolve the active document and drawing id. Several then run a pass that builds a preview, make
 * sure the document is still active, and lock it. Under the lock they write changes, invalidate or
 * refresh the layout caches, and raise a control-update event. Each step opens its own
 * working-database context with a timeout type suited to that step, and the replies built here
 * share JsonOptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Data;
using jalnenex.workingdb;
using SytaRa.Logging;
using SytaRa.Purge;
using Microsoft.EntityFrameworkCore;
using zalrora.Helpers;
using zalrora.UI.Events;
using jalnenex.Data;

internal static partial class DrawingSyncService
{
    /// <summary>
    /// Compact output that leaves out null members. Many reply fields below are set to null when
    /// they are empty or zero, so they disappear from the JSON instead of showing as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Table of 32 entries, each holding two looked-up strings with a flag between them. The first
    /// 20 entries carry true and the last 12 carry false, and several entries share the same third
    /// string.
    /// </summary>
    private static readonly (string, bool, string)[] SettingDefinitions =
    {
        (StringLookup.LookupString(735389413), true, StringLookup.LookupString(735389384)),
        (StringLookup.LookupString(735389392), true, StringLookup.LookupString(735389247)),
        (StringLookup.LookupString(735389208), true, StringLookup.LookupString(735389288)),
        (StringLookup.LookupString(735389262), true, StringLookup.LookupString(735389264)),
        (StringLookup.LookupString(735390113), true, StringLookup.LookupString(735389264)),
        (StringLookup.LookupString(735390090), true, StringLookup.LookupString(735389264)),
        (StringLookup.LookupString(735390099), true, StringLookup.LookupString(735389264)),
        (StringLookup.LookupString(735390182), true, StringLookup.LookupString(735390197)),
        (StringLookup.LookupString(735389994), true, StringLookup.LookupString(735390008)),
        (StringLookup.LookupString(735389983), true, StringLookup.LookupString(735390066)),
        (StringLookup.LookupString(735389865), true, StringLookup.LookupString(735389836)),
        (StringLookup.LookupString(735389947), true, StringLookup.LookupString(735389900)),
        (StringLookup.LookupString(735389743), true, StringLookup.LookupString(735389750)),
        (StringLookup.LookupString(735389719), true, StringLookup.LookupString(735389821)),
        (StringLookup.LookupString(735390634), true, StringLookup.LookupString(735390640)),
        (StringLookup.LookupString(735390613), true, StringLookup.LookupString(735390716)),
        (StringLookup.LookupString(735390527), true, StringLookup.LookupString(735390495)),
        (StringLookup.LookupString(735390540), true, StringLookup.LookupString(735390378)),
        (StringLookup.LookupString(735390442), true, StringLookup.LookupString(735390413)),
        (StringLookup.LookupString(735390242), true, StringLookup.LookupString(735390216)),
        (StringLookup.LookupString(735386567), false, StringLookup.LookupString(735390321)),
        (StringLookup.LookupString(735386414), false, StringLookup.LookupString(735391112)),
        (StringLookup.LookupString(735391181), false, StringLookup.LookupString(735391187)),
        (StringLookup.LookupString(735390979), false, StringLookup.LookupString(735390993)),
        (StringLookup.LookupString(735391064), false, StringLookup.LookupString(735390880)),
        (StringLookup.LookupString(735390873), false, StringLookup.LookupString(735390950)),
        (StringLookup.LookupString(735390943), false, StringLookup.LookupString(735390781)),
        (StringLookup.LookupString(735390826), false, StringLookup.LookupString(735390794)),
        (StringLookup.LookupString(735391676), false, StringLookup.LookupString(735391645)),
        (StringLookup.LookupString(735391547), false, StringLookup.LookupString(735391502)),
        (StringLookup.LookupString(735391592), false, StringLookup.LookupString(735391566)),
        (StringLookup.LookupString(735391364), false, StringLookup.LookupString(735391462)),
    };

    /// <summary>
    /// Result of applying project properties. A non-empty Parameters is what makes SyncProjectAsync
    /// save and resync the cover sheets.
    /// </summary>
    private sealed record ParameterSet(
        Dictionary<string, object> Parameters,
        List<string> Names,
        Dictionary<string, string> Labels);

    /// <summary>
    /// Outcome of applying entity changes. Names is the set of changed handles that drives saving
    /// and cache invalidation. The Handles and Items counts feed the over-limit check. IsActive
    /// selects a full cache rebuild, and IsLocked adds per-property invalidation.
    /// </summary>
    private sealed record ResultSet(
        List<object> Items,
        List<object> Extras,
        HashSet<string> Names,
        List<string> Handles,
        bool IsActive,
        bool IsLocked);

    /// <summary>
    /// Validates entity property changes and can save them. A first pass applies the changes in
    /// non-committing mode to a short-lived context. When commit is false or nothing would change,
    /// that pass is the reply. Otherwise, once the document is active, the changes are applied
    /// again in committing mode to a fresh context, and that context is the one that is saved.
    /// </summary>
    public static async Task<string> ValidateAndSaveAsync(
        Dictionary<string, Dictionary<string, JsonElement>> changes,
        bool commit)
    {
        // A non-null error string is itself the reply; the same guard opens each public method
        // here.
        var error = TryGetActiveDrawing(out var document, out var drawingId);
        if (error != null)
            return error;

        // SaveChanges is never called on this preview context, and it is disposed before the
        // committing pass.
        using (var previewDb = OpenWorkingDb(TimeoutType.Realtime))
        {
            var preview = ApplyEntityChanges(previewDb, drawingId, changes, false);
            if (!commit || preview.Names.Count == 0)
                return SerializeResult(preview, commit);
        }

        // The committing pass below opens its own context only after this await returns.
        if (!await DocumentSync.EnsureDocumentActiveAsync(document))
            return JsonSerializer.Serialize(new { updated = 0, message = StringLookup.LookupString(735388688) }, JsonOptions);

        using var db = OpenWorkingDb(TimeoutType.Realtime);
        var result = ApplyEntityChanges(db, drawingId, changes, true);
        // When the committing pass finds nothing to change, the reply depends on the policy limit.
        // Under the limit, the result is serialized as a non-commit summary; over it, a fixed
        // message with updated = 0 is returned.
        if (result.Names.Count == 0)
        {
            if (!PolicyHost.IsOverLimit(result.Handles.Count, result.Items.Count))
                return SerializeResult(result, false);
            return JsonSerializer.Serialize(new { updated = 0, message = StringLookup.LookupString(735389588) }, JsonOptions);
        }

        var changedHandles = result.Names;
        bool rebuildAll = result.IsActive;
        bool includeProperties = result.IsLocked;
        // The save and all cache invalidation run while the document lock is held.
        using (document.LockDocument())
        {
            db.SaveChanges();
            // Copied to a list because the handle set is enumerated several times and the helpers
            // take lists.
            var handles = changedHandles.ToList();
            // With IsActive set, the whole layout cache and block index are rebuilt; otherwise
            // only the changed handles are invalidated and refreshed.
            if (rebuildAll)
            {
                CacheInvalidationHelper.InvalidateCacheAfterUpdateEverything(db);
                LayoutCache.RefreshAll(true, null, true, false);
                LayoutCache.RebuildBlockIndex(true, null, true, null, null);
            }
            else
            {
                // Each handle is paired with this drawing's id, so handles {A1, B2} become [(id,
                // A1), (id, B2)].
                CacheInvalidationHelper.InvalidateCacheAfterValidation(db, handles.Select(handle => ((Guid?)drawingId, handle)).ToList());
                CacheInvalidationHelper.InvalidateCacheAfterEntityPropertiesUpdate(db, drawingId, handles);
                // Property-level cache entries are cleared only when IsLocked was set on the
                // result.
                if (includeProperties)
                    CacheInvalidationHelper.InvalidateCacheAfterEntityPropertyUpdate(db, drawingId, handles);
                LayoutCache.RefreshHandles(null, handles, null, false, false);
            }
        }
        EventsHelper.RaiseControlUpdateRequiredEvent();
        return SerializeResult(result, false);
    }

    /// <summary>
    /// Applies the project, cover and extra JSON onto the first project row, after waiting for the
    /// document to go idle. Returns null when no project row exists. The method saves and resyncs
    /// the cover sheets only when some parameter was applied; otherwise syncResult stays null in
    /// the reply.
    /// </summary>
    private static async Task<string> SyncProjectAsync(
        JsonElement projectJson,
        bool forceSync,
        JsonElement coverJson,
        bool replaceAll,
        JsonElement extraJson,
        PropertyInfo[] properties)
    {
        string syncResult = null;
        await DocumentSync.WaitForIdleAsync();
        using var db = OpenWorkingDb(TimeoutType.Preferences);
        var project = db.ProjectInfos.FirstOrDefault();
        if (project == null)
            return null;

        var parameters = ApplyProjectProperties(projectJson, forceSync, coverJson, replaceAll, extraJson, properties, db, project);
        if (parameters.Parameters.Count > 0)
        {
            db.SaveChanges();
            // The cover-sheet sync output is turned into a problem description that is passed to
            // the reply as syncResult.
            syncResult = CoverSheetFields.SyncProblem(RevisionQueries.SyncCoverSheets());
            EventsHelper.RaiseControlUpdateRequiredEvent();
        }
        return SerializeProjectResult(parameters, project, properties, syncResult);
    }

    /// <summary>
    /// Previews or applies a purge of stale cached entities for the active drawing. The preview
    /// groups the candidates, and only groups that carry a non-default action are purged. Passing
    /// resetActions clears every group's action first, so an apply with it set purges no group
    /// entries. After the purge, stale rows that still remain are counted and reported.
    /// </summary>
    public static async Task<string> PurgeAsync(bool apply, bool resetActions)
    {
        var error = TryGetActiveDrawing(out var document, out var drawingId);
        if (error != null)
            return error;

        // An unregistered drawing has nothing to purge. In apply mode the reply still carries a
        // confirm token, built from empty sets.
        if (!IsDrawingRegistered(document, drawingId))
        {
            return JsonSerializer.Serialize(new
            {
                preview = apply ? true : (bool?)null,
                deleted = 0,
                confirmToken = apply ? ResourceStrings.BuildConfirmToken(Enumerable.Empty<(Guid, string)>(), Enumerable.Empty<Guid>()) : null,
                message = StringLookup.LookupString(735388462)
            }, JsonOptions);
        }

        if (!await DocumentSync.EnsureDocumentActiveAsync(document))
            return StringLookup.LookupString(735388536);

        using (document.LockDocument())
        {
            // Layouts are resynced under the lock before the preview is built from the working
            // database.
            LayoutCache.SyncLayouts(LayoutCache.CollectLayouts(null), null, false);

            List<PurgeCandidateGroup> groups;
            List<Guid> removedDrawingIds;
            using (var db = OpenWorkingDb(TimeoutType.ReadOnly))
            {
                groups = PurgePreviewHelper.BuildPreview(db, drawingId);
                // Drawings flagged as removed are collected across the whole database. Their count
                // affects the apply decision, and their ids go into the confirm token.
                removedDrawingIds = db.Drawings.AsNoTracking()
                    .Where(drawing => drawing.IsRemoved == true)
                    .Select(drawing => drawing.DrawingId)
                    .ToList();
            }
            int removedCount = removedDrawingIds.Count;

            if (resetActions)
            {
                foreach (var group in groups)
                    group.Action = default;
            }

            // Candidates are the groups that have entries; active groups are those with an action
            // set, and only they are purged.
            var candidates = groups.Where(group => group.Entries.Any()).ToList();
            var active = groups.Where(group => group.Action != default).ToList();

            // When CacheKeys.ShouldApply returns false, the call answers with a preview listing at
            // most 50 candidate groups and 50 active groups.
            if (!CacheKeys.ShouldApply(apply, groups.Count, removedCount))
            {
                return JsonSerializer.Serialize(new
                {
                    preview = apply ? true : (bool?)null,
                    groups = candidates.Count > 0 ? candidates.Take(50).Select(DescribePurgeGroup).ToList() : null,
                    entityCount = candidates.Sum(group => group.Entries.Count()),
                    confirmToken = apply ? ResourceStrings.BuildConfirmToken(candidates.SelectMany(group => group.Entries), removedDrawingIds) : null,
                    actions = active.Count > 0 ? active.Take(50).Select(DescribePurgeGroup).ToList() : null,
                    removedDrawings = removedCount > 0 ? removedCount : (int?)null,
                    message = groups.Count == 0 && removedCount == 0
                        ? StringLookup.LookupString(735388462)
                        : string.Concat(StringLookup.LookupString(735388390), active.Count > 0 ? StringLookup.LookupString(735388168) : string.Empty)
                }, JsonOptions);
            }

            // Only entries from active groups are removed, and the boolean result is passed as the
            // third argument to RefreshAll.
            var entries = active.SelectMany(group => group.Entries).ToList();
            bool removed = LayoutCache.RemoveCachedEntities(entries);

            int remaining;
            using (var db = OpenWorkingDb(TimeoutType.Realtime))
            {
                // Rows still flagged as erased or missing are read back from every drawing, not
                // only this one. CountRemaining then checks them against the purged entries.
                var staleRows = db.EntitiesTables.AsNoTracking()
                    .Where(entity => entity.IsErased == true || entity.IsMissing == true)
                    .Select(entity => new { entity.DrawingId, entity.EntityHandle })
                    .ToList();
                remaining = CacheKeys.CountRemaining(
                    staleRows.Select(row => (row.DrawingId, row.EntityHandle)),
                    entries.Select(entry => entry));
            }

            LayoutCache.RefreshAll(true, null, removed, false);
            LayoutCache.RebuildBlockIndex(true, null, false, null, null);
            EventsHelper.RaiseControlUpdateRequiredEvent();

            // entityCount is reported only when nothing remains; otherwise the message embeds the
            // remaining count.
            return JsonSerializer.Serialize(new
            {
                groups = candidates.Take(50).Select(DescribePurgeGroup).ToList(),
                entityCount = remaining != 0 ? (int?)null : candidates.Sum(group => group.Entries.Count()),
                actions = active.Count > 0 ? active.Take(50).Select(DescribePurgeGroup).ToList() : null,
                message = remaining != 0
                    ? $"{StringLookup.LookupString(735389082)}{remaining}{StringLookup.LookupString(735389183)}"
                    : StringLookup.LookupString(735388859)
            }, JsonOptions);
        }
    }

    /// <summary>
    /// Erases entities of the active drawing by handle, in stages. It resolves the handles, can
    /// return a report preview instead, erases inside one AutoCAD transaction, then can verify
    /// through the working database and refresh the caches. strict enables the verification stage.
    /// Cancellation is polled before starting, for each entity, before verifying and before
    /// refreshing, and any stop reports the counts reached so far.
    /// </summary>
    public static async Task<string> EraseEntitiesAsync(
        List<string> handles,
        bool allowLarge,
        bool includeReport,
        bool strict,
        JobRunner reporter)
    {
        var error = TryGetActiveDrawing(out var document, out var drawingId);
        if (error != null)
            return error;

        Dictionary<Guid, string> devicePartNos;
        Autodesk.AutoCAD.DatabaseServices.Database database;
        List<string> erasedHandles;
        List<CacheKeys.EntryKey> entities;
        string statusMessage;

        using (var db = OpenWorkingDb(TimeoutType.Realtime))
        {
            // Only rows of this drawing that are not already flagged as erased can be matched.
            var rows = db.EntitiesTables.AsNoTracking()
                .Where(entity => entity.DrawingId == drawingId && entity.IsErased != true)
                .Select(entity => new { entity.EntityHandle, entity.DeviceId, entity.Label })
                .ToList();
            // ResolveEntries splits the requested handles into matched rows and missing handles;
            // allowLarge is passed through to it.
            var query = CacheKeys.ResolveEntries(
                rows.Select(row => new CacheKeys.EntryKey(row.EntityHandle, row.DeviceId, row.Label)).ToList(),
                handles,
                allowLarge);
            entities = query.Matches;
            // With allowLarge, more than PolicyHost.MaxRows matches ends the call with a
            // plain-text message holding the count.
            if (allowLarge && entities.Count > PolicyHost.MaxRows)
                return $"{StringLookup.LookupString(735422198)}{entities.Count}{StringLookup.LookupString(735387006)}";

            var missing = query.Missing;
            // When nothing matches, the reply is erased = 0, plus the missing handles if there are
            // any.
            if (entities.Count == 0)
            {
                return JsonSerializer.Serialize(new
                {
                    erased = 0,
                    missing = missing.Count > 0 ? missing : null,
                    message = StringLookup.LookupString(735386830)
                }, JsonOptions);
            }

            var deviceIds = entities.Select(entity => entity.DeviceId).Distinct().ToList();
            // GroupBy followed by First keeps a single part number per device id, so ToDictionary
            // cannot hit a duplicate key.
            devicePartNos = db.DeviceTables.AsNoTracking()
                .Where(device => deviceIds.Contains(device.DeviceId))
                .Select(device => new { device.DeviceId, device.PartNo })
                .ToList()
                .GroupBy(device => device.DeviceId)
                .ToDictionary(group => group.Key, group => group.First().PartNo);

            // The circuit memberships and circuits of this drawing feed MapCircuits. It yields
            // per-handle counts, the affected circuits and an origin count for the report.
            var segments = db.CircuitDevices.AsNoTracking()
                .Where(member => member.DrawingId == drawingId)
                .Select(member => new { member.EntityHandle, member.CircuitId, member.IsOrigin })
                .ToList()
                .Select(member => new CacheKeys.SegmentKey(member.EntityHandle, member.CircuitId, member.IsOrigin))
                .ToList();

            // Circuits without an entity handle are left out.
            var circuits = db.Circuits.AsNoTracking()
                .Where(circuit => circuit.DrawingId == drawingId && circuit.EntityHandle != null)
                .Select(circuit => new { circuit.CircuitId, circuit.EntityHandle })
                .ToList()
                .Select(circuit => new CacheKeys.IdNamePair(circuit.CircuitId, circuit.EntityHandle))
                .ToList();

            var columns = CacheKeys.MapCircuits(entities.Select(entity => entity.Handle), segments, circuits);
            var typeCounts = columns.TypeCounts;
            var layerCounts = columns.LayerCounts;
            var affectedCircuits = columns.AffectedCircuits;

            if (includeReport)
            {
                // Counts entities per part number; entities whose device has no known part number
                // are counted under the empty string.
                var byPartNo = entities
                    .GroupBy(entity => devicePartNos.GetValueOrDefault(entity.DeviceId) ?? string.Empty)
                    .OrderByDescending(group => group.Count())
                    .ToDictionary(group => group.Key, group => group.Count());
                // Samples cover the first 50 entities. Per-handle counts are null when a handle
                // has no entry in the maps, so those fields drop out of the JSON.
                var samples = entities.Take(50).Select(entity => new
                {
                    handle = entity.Handle,
                    label = entity.Label,
                    partNo = devicePartNos.GetValueOrDefault(entity.DeviceId),
                    circuits = typeCounts.TryGetValue(entity.Handle, out var circuitCount) ? circuitCount : (int?)null,
                    layers = layerCounts.TryGetValue(entity.Handle, out var layerCount) ? layerCount : (int?)null
                }).ToList();
                int originCount = columns.OriginCount;

                // With includeReport the call ends here and nothing is erased. The confirm token
                // is built from entity labels, and moreEntities is the overflow beyond 50, e.g. 73
                // matches gives 23.
                return JsonSerializer.Serialize(new
                {
                    preview = true,
                    drawing = Path.GetFileName(document.Name),
                    entityCount = entities.Count,
                    byPartNo,
                    samples,
                    moreEntities = entities.Count > 50 ? entities.Count - 50 : (int?)null,
                    confirmToken = ResourceStrings.BuildConfirmToken(entities.Select(entity => entity.Label)),
                    affectedCircuits = affectedCircuits.Count > 0 ? affectedCircuits.Count : (int?)null,
                    originCircuits = originCount > 0 ? originCount : (int?)null,
                    missing = missing.Count > 0 ? missing : null,
                    strict,
                    message = StringLookup.LookupString(735386631)
                }, JsonOptions);
            }
        }

        // A cancellation before any erasure reports a BeforeStart stop with zero entities erased.
        if (reporter.IsCancellationRequested())
        {
            var stopMessage = PurgeMessages.DescribeStop(PurgeMessages.PurgeStopReason.BeforeStart, 0, entities.Count, strict);
            reporter.Report(stopMessage);
            return JsonSerializer.Serialize(new
            {
                drawing = Path.GetFileName(document.Name),
                stopped = true,
                erased = 0,
                message = stopMessage
            }, JsonOptions);
        }

        database = document.Database;
        // If no handle resolves to an object id in the AutoCAD database, nothing is attempted.
        // Each of the first 50 entities is then reported as a failure.
        if (!entities.Any(entity => TryGetObjectId(database, entity.Handle, out _)))
        {
            return JsonSerializer.Serialize(new
            {
                drawing = Path.GetFileName(document.Name),
                erased = 0,
                failures = entities.Take(50).Select(entity => new { handle = entity.Handle, error = StringLookup.LookupString(735385291) }).ToList(),
                message = StringLookup.LookupString(735387562)
            }, JsonOptions);
        }

        // After waiting for idle, the document must still be the active one; otherwise the erase
        // is abandoned with erased = 0.
        await DocumentSync.WaitForIdleAsync();
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != document)
        {
            return JsonSerializer.Serialize(new
            {
                drawing = Path.GetFileName(document.Name),
                erased = 0,
                message = StringLookup.LookupString(735387606)
            }, JsonOptions);
        }

        using (document.LockDocument())
        {
            var erasedIds = new List<ObjectId>();
            erasedHandles = new List<string>();
            var failures = new List<object>();
            PurgeMessages.PurgeStopReason? stopReason = null;

            // All erasures share one transaction. It is committed even when the loop breaks on
            // cancellation or some entries fail, so entities erased before a stop stay erased.
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                foreach (var entry in entities)
                {
                    if (reporter.IsCancellationRequested())
                    {
                        stopReason = PurgeMessages.PurgeStopReason.DuringErase;
                        break;
                    }
                    try
                    {
                        // A handle that no longer resolves is recorded as a failure, and the loop
                        // moves on.
                        if (!TryGetObjectId(database, entry.Handle, out var objectId))
                        {
                            failures.Add(new { handle = entry.Handle, error = StringLookup.LookupString(735385291) });
                            continue;
                        }
                        // Opened for write without opening erased objects, with
                        // forceOpenOnLockedLayer set to true. An object that is not an Entity is
                        // skipped without being counted as erased or failed.
                        if (transaction.GetObject(objectId, OpenMode.ForWrite, false, true) is Entity entity)
                        {
                            entity.Erase();
                            erasedIds.Add(objectId);
                            erasedHandles.Add(entry.Handle);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on one entry is logged with its handle and recorded as that
                        // entry's failure; the remaining entries are still processed.
                        ErrorLogger.LogException(ex, string.Concat(StringLookup.LookupString(735387474), entry.Handle), StringLookup.LookupString(735387321), StringLookup.LookupString(735385980), 248);
                        failures.Add(new { handle = entry.Handle, error = ex.Message });
                    }
                }
                transaction.Commit();
            }

            // verified stays null unless strict verification runs. It becomes true only when none
            // of the erased handles is still flagged as erased among this drawing's rows.
            bool? verified = null;
            if (erasedIds.Count > 0)
            {
                // The caches are told about the erasures as soon as anything was erased, even if a
                // stop follows.
                LayoutCache.OnEntitiesErased(erasedIds, false, false, null);
                if (!stopReason.HasValue && strict && reporter.IsCancellationRequested())
                    stopReason = PurgeMessages.PurgeStopReason.BeforeVerify;

                if (!stopReason.HasValue && strict)
                {
                    // Case-insensitive set, so 1A and 1a count as the same handle.
                    var erasedSet = erasedHandles.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    List<(Guid, string)> staleEntries;
                    using (var db = OpenWorkingDb(TimeoutType.ReadOnly))
                    {
                        var staleRows = db.EntitiesTables.AsNoTracking()
                            .Where(entity => entity.IsErased == true || entity.IsMissing == true)
                            .Select(entity => new { entity.DrawingId, entity.EntityHandle })
                            .ToList();
                        // SelectErased keeps the erased-or-missing rows of this drawing that match
                        // the erased handles. Those rows are removed from the cache before the
                        // check below.
                        staleEntries = CacheKeys.SelectErased(
                            staleRows.Select(row => (row.DrawingId, row.EntityHandle)),
                            drawingId,
                            erasedHandles);
                    }
                    LayoutCache.RemoveCachedEntities(staleEntries);

                    using (var db = OpenWorkingDb(TimeoutType.Realtime))
                    {
                        var stillErased = db.EntitiesTables.AsNoTracking()
                            .Where(entity => entity.DrawingId == drawingId && entity.IsErased == true)
                            .Select(entity => entity.EntityHandle)
                            .ToList();
                        verified = !stillErased.Any(handle => erasedSet.Contains(handle));
                    }
                }

                if (!stopReason.HasValue && reporter.IsCancellationRequested())
                    stopReason = PurgeMessages.PurgeStopReason.BeforeRefresh;

                if (!stopReason.HasValue)
                {
                    // The full refresh receives verified as its third argument, which is false
                    // when verification did not run.
                    LayoutCache.RefreshAll(true, null, verified.GetValueOrDefault(), false);
                    LayoutCache.RebuildBlockIndex(true, null, false, null, null);
                }
                else
                {
                    // When a stop happens after erasing, the caches are not refreshed and a notice
                    // is sent instead.
                    AssistantEngineHost.Notify(StringLookup.LookupString(735386906));
                }
            }

            if (erasedIds.Count > 0)
                EventsHelper.RaiseControlUpdateRequiredEvent();

            // A stop returns partial results: the erased count against the requested count, up to
            // 50 handles, and the first 50 failures. FormatHandles receives 40 as its limit for
            // the reporter text.
            if (stopReason.HasValue)
            {
                var stopMessage = PurgeMessages.DescribeStop(stopReason.Value, erasedHandles.Count, entities.Count, strict);
                reporter.Report(string.Concat(stopMessage, StringLookup.LookupString(735385109), PurgeMessages.FormatHandles(erasedHandles, 40), StringLookup.LookupString(735473129)));
                return JsonSerializer.Serialize(new
                {
                    drawing = Path.GetFileName(document.Name),
                    stopped = true,
                    erased = erasedHandles.Count,
                    requested = entities.Count,
                    handles = erasedHandles.Take(50).ToList(),
                    moreHandles = erasedHandles.Count > 50 ? erasedHandles.Count - 50 : (int?)null,
                    verified,
                    failures = failures.Count > 0 ? failures.Take(50).ToList() : null,
                    message = stopMessage
                }, JsonOptions);
            }

            // Picks one of four status messages: nothing erased, erased without the strict check,
            // verified, or strict check not verified.
            if (erasedIds.Count == 0)
                statusMessage = StringLookup.LookupString(735387268);
            else if (!strict)
                statusMessage = StringLookup.LookupString(735387362);
            else if (verified.GetValueOrDefault())
                statusMessage = StringLookup.LookupString(735387140);
            else
                statusMessage = StringLookup.LookupString(735388083);

            // The final JSON is passed through reporter.Complete together with a callback that
            // returns the status message.
            return reporter.Complete(JsonSerializer.Serialize(new
            {
                drawing = Path.GetFileName(document.Name),
                erased = erasedHandles.Count,
                handles = erasedHandles.Take(50).ToList(),
                moreHandles = erasedHandles.Count > 50 ? erasedHandles.Count - 50 : (int?)null,
                verified,
                failures = failures.Count > 0 ? failures.Take(50).ToList() : null,
                message = statusMessage
            }, JsonOptions), () => statusMessage);
        }
    }
}
