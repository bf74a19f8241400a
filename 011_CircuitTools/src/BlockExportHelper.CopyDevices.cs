/*
 * Copies chosen devices of the active drawing, and optionally their connecting segments, to a list
 * of XY offsets, and returns the outcome as a JSON string. Error cases return plain text instead.
 * A first pass reads the working database to choose the devices, check size limits and plan the
 * circuit links. A dry run stops there and returns a preview. Otherwise the code locks the
 * document and deep-clones the entities once per offset. It then registers the clones and reads
 * the database again to count how many clones were recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using jalnenex.workingdb;
using SytaRa.Configuration;
using Microsoft.EntityFrameworkCore;
using Serilog;

internal static partial class BlockExportHelper
{
    /// <summary>
    /// Copies the selected devices (and optionally their segments) of the active drawing to every
    /// requested offset and reports the outcome as JSON.
    /// </summary>
    internal static async Task<string> CopyDevicesAtOffsetsAsync(CopyOptions options, CancellationToken cancellationToken)
    {
        // Without an active document, or when the current drawing id is not among the open
        // drawings, the method returns a plain looked-up string rather than JSON.
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document == null) return StringLookup.LookupString(735422407);
        var id = LayoutCache.CurrentId;
        if (!LayoutCache.GetOpenDrawingIds().Contains(id)) return StringLookup.LookupString(735391429);
        var database = document.Database;
        var layerKeys = new List<Column>();
        var missing = new List<string>();
        List<string> names, tags;
        List<ReportKeys.SheetKey> sheetKeys;
        int count;
        using (var dbContext = CreateWorkingDb())
        {
            // Filters erased and missing rows in SQL, then drops null handles in memory. Grouping
            // keeps the first row per handle, so duplicate handles collapse to one entry. Keys
            // compare case-sensitively by the dictionary's default comparer.
            var rowsByKey = dbContext.EntitiesTables.AsNoTracking()
                .Where(se => se.DrawingId == id && se.IsErased != true && se.IsMissing != true)
                .Select(se => new { se.EntityHandle, se.DeviceId, se.Label, se.MinX, se.MinY, se.MaxX, se.MaxY })
                .ToList()
                .Where(se => se.EntityHandle != null)
                .GroupBy(se => se.EntityHandle!)
                .ToDictionary(se => se.Key, se => se.First());
            var region = options.Region;
            List<string> selected;
            if (region != null)
            {
                // A region picks every known entity whose stored bounds it contains. The result is
                // sorted ordinally, so the copy order does not depend on database row order.
                selected = rowsByKey.Where(se => region.Contains(se.Value.MinX, se.Value.MinY, se.Value.MaxX, se.Value.MaxY))
                    .Select(se => se.Key)
                    .OrderBy(se => se, StringComparer.Ordinal)
                    .ToList();
            }
            else
            {
                // With explicit handles, the order given is kept. Handles with no matching row are
                // collected separately and reported as MissingHandles, not treated as errors.
                selected = options.GetHandles().Where(rowsByKey.ContainsKey).ToList();
                missing = options.GetHandles().Where(se => !rowsByKey.ContainsKey(se)).ToList();
            }
            // Nothing to copy returns JSON with DeviceCount 0. The message differs for region and
            // handle selection.
            if (selected.Count == 0) return JsonSerializer.Serialize(new { DeviceCount = 0, MissingHandles = missing.Count > 0 ? missing : null, Message = region != null ? StringLookup.LookupString(735207315) : StringLookup.LookupString(735206516) }, jsonOptions);
            // A hard cap of 500 devices is checked before anything else is loaded.
            if (selected.Count > 500) return StringLookup.LookupString(735207215) + selected.Count + StringLookup.LookupString(735207223) + 500 + StringLookup.LookupString(735207198);
            // Caps total copies at 6000. For example, 400 devices at 16 offsets gives 6400, which
            // is rejected even though each count alone is within limits.
            if (selected.Count * options.Offsets.Count > 6000) return $"{selected.Count}{StringLookup.LookupString(735207281)}{options.Offsets.Count}{StringLookup.LookupString(735207239)}{selected.Count * options.Offsets.Count}{StringLookup.LookupString(735207253)}{6000}{StringLookup.LookupString(735207088)}";
            // Part numbers are loaded only for the distinct device ids in the selection, keeping
            // the first part number per device.
            var ids2 = selected.Select(se => rowsByKey[se].DeviceId).Distinct().ToList();
            var namesById = dbContext.DeviceTables.AsNoTracking().Where(rv => ids2.Contains(rv.DeviceId))
                .Select(rv => new { rv.DeviceId, rv.PartNo })
                .ToList()
                .GroupBy(rv => rv.DeviceId).ToDictionary(rv => rv.Key, rv => rv.First().PartNo);

            // This set is case-insensitive, unlike rowsByKey. Segment and circuit matching below
            // therefore ignore handle case.
            var selectedSet = selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only values made of exactly two integers separated by one slash are kept. "3/12"
            // passes; "3/x" and "1/2/3" are dropped. The first value per handle wins.
            var valuesByName = dbContext.EntityPropertiesTables.AsNoTracking().Where(tj => tj.DrawingId == id && tj.EntityPropertyName == StringLookup.LookupString(735561057))
                .Select(tj => new { tj.EntityHandle, tj.EntityPropertyValue })
                .ToList()
                .Where(tj => tj.EntityPropertyValue != null && tj.EntityPropertyValue.Split('/').Length == 2 && int.TryParse(tj.EntityPropertyValue.Split('/')[0], out _) && int.TryParse(tj.EntityPropertyValue.Split('/')[1], out _))
                .GroupBy(tj => tj.EntityHandle).ToDictionary(tj => tj.Key, tj => tj.First().EntityPropertyValue);
            // Builds one Column per selected handle in selection order. PartNo and the property
            // value stay null when no match was found.
            layerKeys = selected.Select(se => new Column(se, rowsByKey[se].DeviceId, namesById.GetValueOrDefault(rowsByKey[se].DeviceId), rowsByKey[se].Label, valuesByName.GetValueOrDefault(se))).ToList();

            if (options.IncludeSegments())
            {
                // Only real, live segments with a handle are loaded. SplitSegments then divides
                // them, using the selected set, into the two lists held as names and tags.
                var segments = dbContext.SegmentTables.AsNoTracking().Where(drx => drx.DrawingId == id && drx.IsVirtual != true && drx.IsErased != true && drx.IsMissing != true && drx.EntityHandle != null)
                    .Select(drx => new { drx.EntityHandle, drx.EntityHandle1, drx.EntityHandle2 })
                    .ToList();
                var split = ReportKeys.SplitSegments(segments.Select(drx => (drx.EntityHandle, drx.EntityHandle1, drx.EntityHandle2)), selectedSet);
                names = split.Item1; tags = split.Item2;
            }
            else
            {
                names = new List<string>(); tags = new List<string>();
            }

            // Re-checks the 6000 limit with segments included. For example, 300 devices plus 200
            // segments at 12 offsets gives 6000, which passes; one more segment would fail.
            if ((selected.Count + names.Count) * options.Offsets.Count > 6000) return $"{selected.Count}{StringLookup.LookupString(735529867)}{names.Count}{StringLookup.LookupString(735207148)}{options.Offsets.Count}{StringLookup.LookupString(735207239)}{(selected.Count + names.Count) * options.Offsets.Count}{StringLookup.LookupString(735207164)}{6000}{StringLookup.LookupString(735207088)}";

            // The join and the drawing filter run in SQL. IsOrigin is applied in memory, and null
            // panel, name and handle strings become empty strings.
            var circuitKeys = dbContext.CircuitDevices.AsNoTracking().Join(dbContext.Circuits.AsNoTracking(),
                    cd => cd.CircuitId, c => c.CircuitId,
                    (cd, c) => new { Key = cd, Value = c })
                .Where(tj => tj.Key.DrawingId == id)
                .Select(tj => new { tj.Key.CircuitId, tj.Value.Panel, tj.Value.CircuitName, OriginDrawing = tj.Value.DrawingId, OriginHandle = tj.Value.EntityHandle, tj.Key.EntityHandle, tj.Key.IsOrigin })
                .ToList()
                .Where(tj => tj.IsOrigin)
                .Select(tj => new ReportKeys.CircuitKey(tj.CircuitId, tj.Panel ?? "", tj.CircuitName ?? "", tj.OriginDrawing, tj.OriginHandle ?? "", tj.EntityHandle ?? ""))
                .ToList();

            // Sheet keys are built only when connections are copied. Otherwise the list is empty,
            // so the skipped, linked and pending counts below are all zero.
            sheetKeys = options.CopyConnections()
                ? ReportKeys.BuildSheetKeys(circuitKeys, selectedSet, options.Offsets.Count)
                : new List<ReportKeys.SheetKey>();

            // Counts the selected devices whose handle appears among the origin circuit-device
            // rows. The result feeds the dry-run note and the expected shortfall in deviceGap.
            var visitedNames = circuitKeys.Select(tj => tj.EntityHandle).ToHashSet();
            count = selected.Count(se => visitedNames.Contains(se));
        }

        // Skipped keys are listed separately. Of the rest, external ones are pending. The
        // remainder, held in index, is reported as linked connections.
        var steps = sheetKeys.Where(bx => bx.IsSkipped).ToList();
        var devices = sheetKeys.Where(bx => !bx.IsSkipped).ToList();
        var pendingSteps = devices.Where(bx => bx.IsExternal).ToList();
        var index = devices.Count - pendingSteps.Count;

        // Despite its name, this keeps the devices that do match a non-skipped sheet key. It only
        // decides whether an extra note is added to the dry-run message.
        var unlinked = layerKeys.Where(se => devices.Any(bx => string.Equals(bx.EntityHandle, se.Handle, StringComparison.OrdinalIgnoreCase))).ToList();

        // A dry run returns before switching context or locking the document, so the drawing is
        // never modified.
        if (options.IsDryRun())
        {
            var dryRun = true; var drawingName = Path.GetFileName(document.Name);
            var deviceCount = layerKeys.Count; var offsetCount = options.Offsets.Count; var totalCopies = layerKeys.Count * options.Offsets.Count;
            var offsets = options.Offsets.Select(se => new { X = se.Item1, Y = se.Item2 }).ToList();
            // Preview lists are capped at 30 entries. With 45 devices, MoreDevices is 15.
            var preview = layerKeys.Take(30).Select(se => new { se.Handle, se.PartNo, se.Label, se.Value }).ToList();
            int? moreDevices = layerKeys.Count > 30 ? layerKeys.Count - 30 : null;
            int? segmentCount = names.Count > 0 ? names.Count : null;
            int? openSegments = tags.Count > 0 ? tags.Count : null;
            var pendingConnections = pendingSteps.Count > 0 ? pendingSteps.Take(30).Select(ToSummary).ToList() : null;
            int? linkedConnections = index > 0 ? index : null;
            var skippedConnections = steps.Count > 0 ? steps.Take(30).Select(ToSummary).ToList() : null;
            // Null when connections are copied and false when they are not, so the flag stands out
            // only in the second case.
            bool? copyConnections = options.CopyConnections() ? null : false;
            var missingHandles = missing.Count > 0 ? missing : null;
            var previewText = ResourceStrings.Combine(layerKeys.Select(se => se.Handle).Concat(options.Offsets.Select(se => $"{se.Item1},{se.Item2}")));
            var countNote = count > 0
                ? $"{StringLookup.LookupString(735467703)}{count}{StringLookup.LookupString(735207800)}"
                : string.Empty;
            return JsonSerializer.Serialize(new
                {
                    DryRun = dryRun,
                    Drawing = drawingName,
                    DeviceCount = deviceCount,
                    OffsetCount = offsetCount,
                    TotalCopies = totalCopies,
                    Offsets = offsets,
                    Devices = preview,
                    MoreDevices = moreDevices,
                    SegmentCount = segmentCount,
                    OpenSegments = openSegments,
                    PendingConnections = pendingConnections,
                    LinkedConnections = linkedConnections,
                    SkippedConnections = skippedConnections,
                    CopyConnections = copyConnections,
                    MissingHandles = missingHandles,
                    Preview = previewText,
                    Message = string.Concat(
                        StringLookup.LookupString(735207135),
                        steps.Count > 0 ? StringLookup.LookupString(735207010) : string.Empty,
                        unlinked.Count > 0 ? StringLookup.LookupString(735207903) : string.Empty,
                        countNote,
                        tags.Count > 0 ? StringLookup.LookupString(735207561) : string.Empty)
                },
                jsonOptions);
        }

        // Switches to the document context before the lock and edits below; everything above runs
        // without touching the drawing.
        await DocumentSync.SwitchToDocumentContextAsync();

        var clonedIds = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        var clonedHandles = new List<string>();
        var sourceHandles = new HashSet<string>(layerKeys.Select(se => se.Handle),
                                             StringComparer.OrdinalIgnoreCase);
        var failures = new List<object>();

        // The lock stays held for cloning, registration, refresh and regen, and is released before
        // the database is read again.
        using (var documentLock = document.LockDocument())
        {
            var sourceIds = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            // Device handles and segment handles are cloned together, so each offset copies both.
            // Missing or erased handles become failures instead of stopping the run.
            foreach (var handle in layerKeys.Select(se => se.Handle).Concat(names))
            {
                var objectId = FindObjectId(database, handle);
                if (objectId.IsNull || objectId.IsErased)
                    failures.Add(new { Handle = handle, Reason = StringLookup.LookupString(735385291) });
                else
                    sourceIds.Add(objectId);
            }
            // If no handle resolved, the method returns before any clone, and the failures explain
            // why.
            if (sourceIds.Count == 0)
            {
                return JsonSerializer.Serialize(new { DeviceCount = 0, Failures = failures, Message = StringLookup.LookupString(735207484) }, jsonOptions);
            }

            // All clones are placed in model space, whatever block held the source.
            var msId = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(database);
            var cancelled = false;
            foreach (var (dx, dy) in options.Offsets)
            {
                // Cancellation is checked only between offsets. Offsets already committed stay in
                // the drawing.
                if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
                var idMapping = new Autodesk.AutoCAD.DatabaseServices.IdMapping();
                // A fresh IdMapping for each offset keeps pairs from earlier offsets from being
                // moved again.
                database.DeepCloneObjects(new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection(sourceIds.ToArray()), msId, idMapping, false);
                // The displacement is in X and Y only; Z stays unchanged.
                var displacement = Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(new Autodesk.AutoCAD.Geometry.Vector3d(dx, dy, 0));
                // One transaction per offset, committed at the end of each pass.
                using var tr = database.TransactionManager.StartTransaction();
                foreach (Autodesk.AutoCAD.DatabaseServices.IdPair pair in idMapping)
                {
                    // Only primary, cloned pairs are moved. Objects cloned alongside them are left
                    // where they are.
                    if (!pair.IsPrimary || !pair.IsCloned) continue;
                    if (pair.Value.IsNull) continue;
                    if (tr.GetObject(pair.Value, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite) is not Autodesk.AutoCAD.DatabaseServices.Entity ent) continue;
                    ent.TransformBy(displacement);
                    clonedIds.Add(pair.Value);
                    // Only clones of device handles go into clonedHandles. Segment clones are
                    // counted in clonedIds only, so the checks below measure devices alone.
                    var sourceHandle = pair.Key.Handle.ToString().ToUpperInvariant();
                    if (sourceHandles.Contains(sourceHandle))
                        clonedHandles.Add(ent.Handle.ToString().ToUpperInvariant());
                }
                tr.Commit();
            }
            // If cancelled before any clone was made, the method throws at once. If some clones
            // exist, they are registered first and the throw happens later.
            if (cancelled && clonedIds.Count == 0) cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The finally block resets the connection-copy setting to false whether
                // registration succeeds or throws.
                LayoutCache.RegisterEntities(clonedIds, false, false, options.CopyConnections());
            }
            finally
            {
                SytaRa.Configuration.ValidationBehaviorSettings.CopyDeviceConnections = false;
            }
            // Refresh, synchronize, the UI update event and regen run while the lock is still
            // held.
            LayoutCache.Refresh(true, null, false, false);
            LayoutCache.Synchronize(true, null, false, null, null);
            zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
            document.Editor.Regen();
            // A partial cancellation throws here, after the partial copies are registered and
            // displayed.
            if (cancelled) cancellationToken.ThrowIfCancellationRequested();
        }

        // A new context reads what registration wrote. The earlier context was disposed before
        // cloning.
        using var dbVerify = CreateWorkingDb();
        var knownNames = clonedHandles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Lists the distinct property values now stored for the cloned devices, sorted
        // case-insensitively.
        var propertyValues = dbVerify.EntityPropertiesTables.AsNoTracking().Where(tj => tj.DrawingId == id && tj.EntityPropertyName == StringLookup.LookupString(735561057))
            .Select(tj => new { tj.EntityHandle, tj.EntityPropertyValue })
            .ToList()
            .Where(tej => knownNames.Contains(tej.EntityHandle))
            .Select(tej => tej.EntityPropertyValue)
            .Distinct()
            .OrderBy(tej => tej, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var ignoredNames = clonedHandles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts cloned device handles that have a non-erased entity row.
        var entityCount = dbVerify.EntitiesTables.AsNoTracking().Where(se => se.DrawingId == id && se.IsErased != true).Select(se => se.EntityHandle).ToList().Count(se => knownNames.Contains(se));
        // Counts distinct cloned device handles with a circuit-device row, ignoring handle case.
        var circuitDeviceCount = dbVerify.CircuitDevices.AsNoTracking().Where(tj => tj.DrawingId == id).Select(tj => tj.EntityHandle).ToList().Where(tj => ignoredNames.Contains(tj)).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        Log.Information(StringLookup.LookupString(735207496),
            layerKeys.Count, names.Count, options.Offsets.Count,
            clonedHandles.Count, entityCount, circuitDeviceCount,
            pendingSteps.Count, steps.Count, options.CopyConnections(), failures.Count);

        var finalDrawingName = Path.GetFileName(document.Name);
        var finalDeviceCount = layerKeys.Count;
        var finalOffsetCount = options.Offsets.Count;
        var clonedCount = clonedHandles.Count;
        var registeredEntities = entityCount;
        int? registeredDevices = options.CopyConnections() ? circuitDeviceCount : null;
        // For example, 5 segments at 3 offsets gives 15 segment copies. Null when there are no
        // segments.
        int? segmentCopies = names.Count > 0 ? names.Count * options.Offsets.Count : null;
        int? finalOpenSegments = tags.Count > 0 ? tags.Count : null;
        var finalPending = pendingSteps.Count > 0 ? pendingSteps.Take(30).Select(ToSummary).ToList() : null;
        int? finalLinked = index > 0 ? index : null;
        var finalSkipped = steps.Count > 0 ? steps.Take(30).Select(ToSummary).ToList() : null;
        var finalValues = propertyValues.Count > 0 ? propertyValues : null;
        var clonedPreview = clonedHandles.Take(30).ToList();
        var finalFailures = failures.Count > 0 ? failures : null;

        // For example, 20 cloned devices with 18 entity rows gives a gap of 2. No gap gives an
        // empty string.
        var entityGap = entityCount >= clonedHandles.Count
            ? string.Empty
            : $"{clonedHandles.Count - entityCount}{StringLookup.LookupString(735208268)}";
        // Applies only when connections are copied. The shortfall is compared with count times
        // offsets. For example, 3 such devices at 4 offsets expects 12, and another number adds a
        // different note.
        var deviceGap = !options.CopyConnections() || circuitDeviceCount >= clonedHandles.Count
            ? string.Empty
            : $"{clonedHandles.Count - circuitDeviceCount}{StringLookup.LookupString(735208078)}" +
              (clonedHandles.Count - circuitDeviceCount != count * options.Offsets.Count
                  ? $"{StringLookup.LookupString(735474207)}{count * options.Offsets.Count}{StringLookup.LookupString(735208163)}"
                  : StringLookup.LookupString(735207998));

        // Every list in the result is capped at 30 entries, and empty lists are sent as null.
        return JsonSerializer.Serialize(new
            {
                Drawing = finalDrawingName,
                DeviceCount = finalDeviceCount,
                OffsetCount = finalOffsetCount,
                ClonedCount = clonedCount,
                RegisteredEntities = registeredEntities,
                RegisteredDevices = registeredDevices,
                SegmentCopies = segmentCopies,
                OpenSegments = finalOpenSegments,
                PendingConnections = finalPending,
                LinkedConnections = finalLinked,
                SkippedConnections = finalSkipped,
                PropertyValues = finalValues,
                ClonedHandles = clonedPreview,
                Failures = finalFailures,
                Message = string.Concat(
                    entityGap,
                    deviceGap,
                    steps.Count > 0 ? StringLookup.LookupString(735207956) : string.Empty,
                    propertyValues.Count > 0 ? StringLookup.LookupString(735208869) : string.Empty,
                    StringLookup.LookupString(735208761))
            },
            jsonOptions);
    }
}
