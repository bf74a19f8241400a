/*
 * Moves block references in the active AutoCAD drawing by offsets taken from a GroupingModel job,
 * carries attached wire curves along, and returns the outcome as a JSON string. Entity rows from
 * the working database are matched to job items as EntityRef sections, and a non-preview run syncs
 * and reloads those rows. Under a document lock, handles are resolved to blocks, displacements are
 * computed or snapped to routing paths, and model-space wires touching the sections become
 * CurveConnection steps. A preview returns a summary at that point; otherwise blocks and curve
 * ends are moved in one transaction, and caches, properties and circuits are refreshed before the
 * report is built. Across all stages a non-null EntityRef.description marks a section as failed,
 * and later stages skip it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.Data;
using jalnenex.workingdb;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using Microsoft.EntityFrameworkCore;
using Serilog;

internal static partial class BlockExportHelper
{
    /// <summary>
    /// Returns a serialized report. It returns a plain looked-up message instead when there is no
    /// active document or the current drawing id is unknown, and a PolicyHost.FormatError string on
    /// a conflict. The cancellation token is used only by the routing filter rule.
    /// </summary>
    internal static async Task<string> MoveDevicesAsync(GroupingModel client, CancellationToken cancelToken)
    {
        // options carries Job, Id and Database through the method. Later it is reached as
        // processing.scale.
        var options = new DocumentContext();
        options.Job = client;
        Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // The later code needs both a document and its database, so it returns early without them.
        if (document == null)
            return StringLookup.LookupString(735422407);

        options.Id = LayoutCache.CurrentId;
        // The drawing id from LayoutCache must be one of the known drawing ids, or every database
        // query below would be keyed to an unknown drawing.
        if (!LayoutCache.GetDrawingIds().Contains(options.Id))
            return StringLookup.LookupString(735391429);

        options.Database = document.Database;
        var entities = new List<EntityRef>();
        var names = new List<string>();

        // These two are first filled from the initial row snapshot. A non-preview run replaces
        // them after the sync, and they are read later by the wire filter and the overlap check.
        HashSet<string> segmentHandles;
        List<(string, BoundingBox)> entityBounds;

        using (WorkingDbModel db = CreateContext())
        {
            var deviceQuery = new DeviceQueryCache();
            // A single query loads every entity row of the drawing whose IsErased is not true. The
            // same list serves the record lookup and the bounding boxes.
            var rows = db.EntitiesTables
                .AsNoTracking()
                .Where(e => e.DrawingId == options.Id && e.IsErased != true)
                .Select(e => new DeviceBounds<string, Guid, string, decimal, decimal, decimal, decimal>(e.EntityHandle, e.DeviceId, e.Label, e.MinX, e.MinY, e.MaxX, e.MaxY))
                .ToList();

            // Grouping by handle and keeping one entry per group means duplicate handle rows
            // cannot make ToDictionary throw on a repeated key.
            deviceQuery.Records = rows
                .GroupBy(r => r.EntityHandle)
                .ToDictionary(g => g.Key, DelegateCache.EntryGroupFirst);

            var jobHandles = options.Job.GetItems().Select(DelegateCache.JobLabel).ToHashSet();

            // Only job items that have a record contribute a device id. Distinct keeps the list
            // passed to the device query short.
            deviceQuery.Guids = options.Job.GetItems()
                .Where(deviceQuery.HasRecord)
                .Select(deviceQuery.GetDeviceId)
                .Distinct()
                .ToList();

            // EF Core translates the Contains call on the in-memory list into an SQL IN filter.
            // The grouping then runs in memory and folds the rows of each DeviceId into one text
            // value.
            var partNumbers = db.DeviceTables
                .AsNoTracking()
                .Where(d => deviceQuery.Guids.Contains(d.DeviceId))
                .Select(d => new DevicePart<Guid, string>(d.DeviceId, d.PartNo))
                .ToList()
                .GroupBy(d => d.DeviceId)
                .ToDictionary(g => g.Key, DelegateCache.GuidGroupText);

            // These per-handle values become each EntityRef's colorName. A handle missing from the
            // result yields null.
            var values = GetHandleValues(db, options.Id, jobHandles);

            foreach (var item in options.Job.GetItems())
            {
                // A job item whose handle has no entity row is not moved; its handle goes into
                // names, which every JSON report carries.
                if (!deviceQuery.Records.TryGetValue(item.GetHandle(), out var record))
                {
                    names.Add(item.GetHandle());
                }
                else
                {
                    entities.Add(new EntityRef
                    {
                        layer = item,
                        text = partNumbers.GetValueOrDefault(record.DeviceId),
                        fontName = NormalizeLabel(record.Label),
                        colorName = values.GetValueOrDefault(item.GetHandle())
                    });
                }
            }

            // Both values come from the same rows read above, so segments and bounds describe one
            // snapshot.
            segmentHandles = GetSegmentHandles(db, options.Id);
            entityBounds = ToBoundingBoxes(rows.Select(DelegateCache.EntryToRow), jobHandles);
        }

        // With no matched items there is nothing to move, so a warning report with 0, the
        // unmatched names and a message is returned.
        if (entities.Count == 0)
            return JsonSerializer.Serialize(new MoveWarning<int, List<string>, string>(0, names, StringLookup.LookupString(735208731)), jsonOptions);

        // Sections passing ItemIsValid are given a description here. Because a description marks a
        // section as failed, they are excluded from every later stage.
        foreach (var section in entities.Where(DelegateCache.ItemIsValid))
        {
            section.description = StringLookup.LookupString(735208797);
        }

        // If every section passes ItemIsActive, the report lists them as handle/reason pairs and
        // nothing in the drawing is touched.
        if (entities.All(DelegateCache.ItemIsActive))
        {
            return JsonSerializer.Serialize(
                new MoveReport<int, List<HandleFailure<string, string>>, List<string>, string>(
                    0,
                    entities.Select(DelegateCache.ItemToPair).ToList(),
                    names.Count > 0 ? names : null,
                    StringLookup.LookupString(735208633)),
                jsonOptions);
        }

        // Only a non-preview run syncs the document and re-reads the rows. The conflict check, the
        // wire values and the bounds then reflect the drawing as it is now; a preview keeps the
        // first snapshot.
        if (!options.Job.IsPreview())
        {
            await DocumentSync.SyncAsync();

            using (WorkingDbModel db = CreateContext())
            {
                var bounds = db.EntitiesTables
                    .AsNoTracking()
                    .Where(e => e.DrawingId == options.Id && e.IsErased != true)
                    .Select(e => new EntityBounds<string, decimal, decimal, decimal, decimal>(e.EntityHandle, e.MinX, e.MinY, e.MaxX, e.MaxY))
                    .ToList();

                var handles = options.Job.GetItems().Select(DelegateCache.JobName).ToHashSet();
                // Handles of the fresh rows are kept only if they belong to the job before the
                // conflict check.
                var present = bounds.Select(r => r.EntityHandle).Where(handles.Contains);

                // A conflict stops the run before any lock or transaction is taken and returns a
                // formatted error.
                if (PolicyHost.HasConflicts(entities.Select(DelegateCache.ItemText), present))
                    return PolicyHost.FormatError(StringLookup.LookupString(735208576));

                // colorName is refreshed from the synced data so that it matches the reloaded
                // rows.
                var values = GetHandleValues(db, options.Id, handles);
                foreach (var section in entities)
                {
                    section.colorName = values.GetValueOrDefault(section.layer.GetHandle());
                }

                // The earlier snapshot is overwritten so that the wire filter and the overlap
                // check use post-sync data.
                segmentHandles = GetSegmentHandles(db, options.Id);
                entityBounds = ToBoundingBoxes(bounds.Select(DelegateCache.RecordToRow), handles);
            }
        }

        // The document lock covers both the read-only passes and the write transaction below, and
        // is held until the report is built.
        using (document.LockDocument())
        {
            var processing = new ProcessingContext();
            processing.scale = options;

            // An OpenCloseTransaction is used because this pass only reads blocks. The Commit
            // below ends it with nothing opened for write.
            using (OpenCloseTransaction tr = processing.scale.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var section in entities)
                {
                    // Sections already failed are not resolved, so they keep no objectId.
                    if (section.description != null)
                        continue;

                    // Handles are stored as hex text; for example "1A3F" parses to 6719. A handle
                    // that fails to parse, is not in the database, is erased or is not a
                    // BlockReference gets a failure description.
                    if (long.TryParse(section.layer.GetHandle(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
                        && processing.scale.Database.TryGetObjectId(new Handle(value), out ObjectId id)
                        && !id.IsNull
                        && !id.IsErased
                        && tr.GetObject(id, OpenMode.ForRead) is BlockReference block)
                    {
                        section.objectId = id;
                        // The insertion point is the origin for target-based displacement and the
                        // lookup point for FindPath.
                        section.offset = (block.Position.X, block.Position.Y);
                        Extents3d extents;
                        // GeometryExtentsBestFit can throw for some blocks. In that case the plain
                        // GeometricExtents are used so that every resolved block still gets
                        // bounds.
                        try
                        {
                            extents = block.GeometryExtentsBestFit();
                        }
                        catch
                        {
                            extents = block.GeometricExtents;
                        }
                        // style holds the block's bounds. The overlap check later shifts and pads
                        // these bounds.
                        section.style = ToBoundingBox(extents);
                    }
                    else
                    {
                        section.description = StringLookup.LookupString(735385291);
                    }
                }

                tr.Commit();
            }

            processing.sections = entities.Where(DelegateCache.ItemIsVisible).ToList();

            // For sections passing ItemIsLocked, width and height become the displacement. With a
            // target it is target minus insertion point: target (110,50) with the block at
            // (100,40) gives (10,10). Otherwise the layer's own offsets are used as they are.
            foreach (var section in processing.sections.Where(DelegateCache.ItemIsLocked))
            {
                if (section.layer.HasTarget())
                {
                    section.width = section.layer.GetTargetX().Value - section.offset.Item1;
                    section.height = section.layer.GetTargetY().Value - section.offset.Item2;
                }
                else
                {
                    section.width = section.layer.GetOffsetX();
                    section.height = section.layer.GetOffsetY();
                }

                // A displacement under 1e-6 on both axes means the block would not move, so the
                // section is marked and drops out.
                if (Math.Abs(section.width) < 1e-06 && Math.Abs(section.height) < 1e-06)
                    section.description = StringLookup.LookupString(735208797);
            }

            processing.sections = processing.sections.Where(DelegateCache.ItemIsClosed).ToList();
            // The routing context is cleared so that it is only set when the branch below runs.
            processing.context = null;

            // The routing context is loaded only if some section passes ItemIsDirty or the job
            // updates properties.
            if (processing.sections.Any(DelegateCache.ItemIsDirty) || processing.scale.Job.UpdatesProperties())
            {
                // Points are gathered from all sections, plus start points of those passing
                // ItemIsSelected, to size the area loaded for routing.
                var points = processing.sections.Select(DelegateCache.ItemPoint)
                    .Concat(processing.sections.Where(DelegateCache.ItemIsSelected).Select(DelegateCache.ItemStartPoint))
                    .ToList();

                var mode = DisplayMode.Create(null);
                // The extent's second argument is 50 times the drawing scale; for example a scale
                // of 2 gives 100.
                mode.sortOrder = BoundingBox.FromExtent(ComponentMatcher.ComputeExtent(points, 50d * DrawingAreaCalculator.GetScale(processing.scale.Database)));
                // A first load happens without a filter rule. When there are targets, the load
                // below replaces it.
                processing.context = LoadRoutingContext(document, mode, null);

                // Only end points of sections that NeedsRouting accepts are used, capped at 50.
                var targets = processing.sections
                    .Where(processing.NeedsRouting)
                    .Select(DelegateCache.ItemEndPoint)
                    .Take(50)
                    .ToList();

                if (targets.Count > 0)
                {
                    // The rule carries the cancellation token, which is the only place the token
                    // reaches the routing load.
                    var rule = new FilterRule(null, 0, 40, targets, null);
                    rule.SetCancellation(cancelToken);
                    processing.context = LoadRoutingContext(document, mode, rule);
                }
            }

            var groups = new Dictionary<Dimension, List<EntityRef>>();
            foreach (var section in processing.sections)
            {
                // The path found at the insertion point is recorded as lineType, or null when none
                // is found.
                Dimension path = processing.FindPath(section.offset);
                section.lineType = path == null ? null : FormatPoints(GetPathPoints(path));

                // A path-snapping section fails when no path is found or the path is closed. An
                // open path groups the section with others found on the same path.
                if (section.layer.SnapsToPath())
                {
                    if (path == null)
                    {
                        section.description = StringLookup.LookupString(735208650);
                    }
                    else if (path.IsClosed)
                    {
                        section.description = StringLookup.LookupString(735208519);
                    }
                    else
                    {
                        if (!groups.TryGetValue(path, out var list))
                            groups[path] = list = new List<EntityRef>();
                        list.Add(section);
                    }
                }
            }

            // Each group moves by one shared shift computed from the center of its members' merged
            // bounds. For example, bounds (0,0)-(10,4) give the center (5,2). This shift
            // overwrites any displacement set earlier.
            foreach (var (path, members) in groups)
            {
                var vector = DrawingAreaCalculator.GetPathVector(path.Path);
                BoundingBox box = members.Select(DelegateCache.ItemBounds).Aggregate(DelegateCache.MergeBounds);
                double centerX = (box.GetMinX() + box.GetMaxX()) / 2d;
                double centerY = (box.GetMinY() + box.GetMaxY()) / 2d;
                var shift = GroupingModel.ComputeOffset(vector, (0d, 0d), (centerX, centerY));
                // The shifted center must still lie inside the path, or every member of the group
                // fails.
                bool inside = path.Contains(centerX + shift.Item1, centerY + shift.Item2);

                foreach (var member in members)
                {
                    member.width = shift.Item1;
                    member.height = shift.Item2;
                    // A zero shift also fails the members, since they would not move.
                    if (!inside)
                        member.description = StringLookup.LookupString(735209410);
                    else if (Math.Abs(member.width) < 1e-06 && Math.Abs(member.height) < 1e-06)
                        member.description = StringLookup.LookupString(735209245);
                }
            }

            // For sections passing ItemIsJoined, the path at the target position is recorded as
            // plotStyle. The property update later writes this value.
            foreach (var section in processing.sections.Where(DelegateCache.ItemIsJoined))
            {
                Dimension target = processing.FindPath(section.TargetPosition);
                section.plotStyle = target == null ? null : FormatPoints(GetPathPoints(target));
            }

            processing.sections = processing.sections.Where(DelegateCache.ItemIsSplit).ToList();
            // This tolerance pads each side of the shifted bounds in the overlap check.
            processing.scale2 = zalrora.Settings.SettingsHelper.CurrentProjectSettings.GetScaledWirePathIntersectionTolerance();
            processing.steps = new List<CurveConnection>();

            // Model space is scanned for wires only when sections remain to move.
            if (processing.sections.Count > 0)
            {
                // The moved blocks themselves are skipped during the scan by their object ids.
                var sectionIds = processing.sections.Select(DelegateCache.ItemObjectId).ToHashSet();

                using (OpenCloseTransaction tr = processing.scale.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(processing.scale.Database), OpenMode.ForRead);
                    foreach (ObjectId id in modelSpace)
                    {
                        if (sectionIds.Contains(id))
                            continue;

                        // DxfName is read from the ObjectId's class without opening the object, so
                        // only objects of the five listed classes are opened.
                        string dxfName = id.ObjectClass.DxfName;
                        bool isWire = dxfName == StringLookup.LookupString(735572835)
                            || dxfName == StringLookup.LookupString(735555909)
                            || dxfName == StringLookup.LookupString(735572604)
                            || dxfName == StringLookup.LookupString(735555922)
                            || dxfName == StringLookup.LookupString(735327741);
                        if (!isWire)
                            continue;

                        // An object of a matching class that is not a Curve is skipped.
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Curve curve))
                            continue;

                        EntityRef start;
                        EntityRef end;
                        try
                        {
                            // Each end is matched to a section. An exception from either lookup
                            // skips the curve instead of aborting the scan.
                            start = processing.FindSection(curve.StartPoint);
                            end = processing.FindSection(curve.EndPoint);
                        }
                        catch
                        {
                            continue;
                        }

                        // Curves that touch no section are not affected by the move.
                        if (start == null && end == null)
                            continue;

                        // The handle is upper-cased to match segmentHandles. The curve is kept
                        // only if it is a known segment or carries the given XRecord setting.
                        string handle = curve.Handle.ToString().ToUpperInvariant();
                        if (!segmentHandles.Contains(handle)
                            && !XRecordHelper.HasXRecordSetting(curve, processing.scale.Database, tr, StringLookup.LookupString(735555216)))
                            continue;

                        // The move class depends on the displacement of each attached end; an
                        // unattached end is passed as null.
                        var unit = GroupingModel.ClassifyMove(
                            start != null ? (start.width, start.height) : ((double, double)?)null,
                            end != null ? (end.width, end.height) : ((double, double)?)null);

                        // The kind follows the same order as the DXF check, so the final else
                        // covers the fifth class.
                        string kind;
                        if (dxfName == StringLookup.LookupString(735572835))
                            kind = StringLookup.LookupString(735209333);
                        else if (dxfName == StringLookup.LookupString(735555909))
                            kind = StringLookup.LookupString(735534190);
                        else if (dxfName == StringLookup.LookupString(735572604))
                            kind = StringLookup.LookupString(735209286);
                        else if (dxfName == StringLookup.LookupString(735555922))
                            kind = StringLookup.LookupString(735209297);
                        else
                            kind = StringLookup.LookupString(735209135);

                        // color holds the curve's handle, which later messages and reports use as
                        // its key. isVisible is true only for periodic splines.
                        var connection = new CurveConnection
                        {
                            objectId = id,
                            color = handle,
                            description = kind,
                            startSection = start,
                            endSection = end,
                            unit = unit,
                            isVisible = curve is Spline && curve.IsPeriodic
                        };
                        // A caption of null is retried in the loop below once the step's ends
                        // change.
                        connection.caption = connection.BuildCaption();
                        processing.steps.Add(connection);
                    }

                    tr.Commit();
                }
            }

            // The loop repeats until a full pass changes nothing. In each pass, failures spread
            // from steps to their sections, failed sections are detached from steps, move classes
            // are recomputed and missing captions are retried.
            bool changed = true;
            while (changed)
            {
                changed = false;

                // For steps passing ValueIsValid, each attached section passing ItemHasSource
                // fails with a message built from the wire handle and caption.
                foreach (var step in processing.steps.Where(DelegateCache.ValueIsValid))
                {
                    foreach (var section in new[] { step.startSection, step.endSection }.Where(DelegateCache.ItemHasSource))
                    {
                        section.description = StringLookup.LookupString(735209150) + step.color + StringLookup.LookupString(735475316) + step.caption + StringLookup.LookupString(735209102);
                        changed = true;
                    }
                }

                foreach (var step in processing.steps)
                {
                    // A failed section is detached so the wire end is not moved with it. The move
                    // class is then recomputed from the ends that remain.
                    if (step.startSection != null && step.startSection.description != null)
                        step.startSection = null;
                    if (step.endSection != null && step.endSection.description != null)
                        step.endSection = null;

                    step.unit = GroupingModel.ClassifyMove(
                        step.startSection != null ? (step.startSection.width, step.startSection.height) : ((double, double)?)null,
                        step.endSection != null ? (step.endSection.width, step.endSection.height) : ((double, double)?)null);

                    if (step.caption == null)
                    {
                        string caption = step.BuildCaption();
                        if (caption != null)
                        {
                            step.caption = caption;
                            changed = true;
                        }
                    }
                }
            }

            // Wire reasons are taken from ValueIsActive steps before the steps are narrowed to
            // ValueIsDefault, so they are not lost.
            processing.sections = processing.sections.Where(DelegateCache.ItemHasTarget).ToList();
            var wireReasons = processing.steps.Where(DelegateCache.ValueIsActive).Select(DelegateCache.ValueToPair).ToList();
            processing.steps = processing.steps.Where(DelegateCache.ValueIsDefault).ToList();

            var overlaps = new List<object>();
            foreach (var section in processing.sections)
            {
                var filter = new BoundsFilter();
                // Block bounds are shifted by the displacement and padded by the tolerance on each
                // side. For example, (0,0)-(10,5) shifted by (20,0) with tolerance 0.5 becomes
                // (19.5,-0.5)-(30.5,5.5).
                filter.Bounds = new BoundingBox(
                    section.style.GetMinX() + section.width - processing.scale2,
                    section.style.GetMinY() + section.height - processing.scale2,
                    section.style.GetMaxX() + section.width + processing.scale2,
                    section.style.GetMaxY() + section.height + processing.scale2);

                // At most five overlapping entity keys are reported per section.
                var hits = entityBounds
                    .Where(filter.Intersects)
                    .Select(DelegateCache.BoundsKeyName)
                    .Take(5)
                    .ToList();

                if (hits.Count > 0)
                    overlaps.Add(new HandleOverlap<string, List<string>>(section.layer.GetHandle(), hits));
            }

            // Failures are collected from all entities, including those dropped at earlier stages.
            var failures = entities.Where(DelegateCache.ItemIsHidden).Select(DelegateCache.ItemToKeyValue).ToList();

            // A preview reports what would move and changes nothing in the drawing. Only the first
            // 50 items are listed, and 73 sections would give 23 remaining.
            if (processing.scale.Job.IsPreview())
            {
                string fileName = System.IO.Path.GetFileName(document.Name);
                int sectionCount = processing.sections.Count;
                var reportItems = processing.sections.Take(50).Select(processing.ToReportItem).ToList();
                int? remaining = processing.sections.Count > 50 ? processing.sections.Count - 50 : (int?)null;
                string summary = ResourceStrings.Summarize(processing.sections.Select(DelegateCache.ItemLabel));
                int? stepCount = processing.steps.Count > 0 ? processing.steps.Count : (int?)null;
                int hiddenCount = processing.steps.Count(DelegateCache.ValueIsHidden);
                int? hiddenSteps = hiddenCount > 0 ? hiddenCount : (int?)null;
                int? pendingSteps = null;
                if (processing.scale.Job.ReroutesWires())
                {
                    int pendingCount = processing.steps.Count(DelegateCache.ValueIsPending);
                    if (pendingCount > 0)
                        pendingSteps = pendingCount;
                }

                return JsonSerializer.Serialize(
                    new RerouteSummary<bool, string, int, List<object>, int?, string, int?, int?, int?, List<WireReasonPair<string, string>>, List<object>, List<HandleFailure<string, string>>, List<string>, string>(
                        true,
                        fileName,
                        sectionCount,
                        reportItems,
                        remaining,
                        summary,
                        stepCount,
                        hiddenSteps,
                        pendingSteps,
                        wireReasons.Count > 0 ? wireReasons : null,
                        overlaps.Count > 0 ? overlaps : null,
                        failures.Count > 0 ? failures : null,
                        names.Count > 0 ? names : null,
                        StringLookup.LookupString(735209189)
                            + (processing.scale.Job.ReroutesWires() ? StringLookup.LookupString(735208969) : string.Empty)
                            + (overlaps.Count > 0 ? StringLookup.LookupString(735209867) : string.Empty)),
                    jsonOptions);
            }

            // When no sections survive the checks, only failures and unmatched names are reported.
            if (processing.sections.Count == 0)
            {
                return JsonSerializer.Serialize(
                    new MoveReport<int, List<HandleFailure<string, string>>, List<string>, string>(
                        0,
                        failures,
                        names.Count > 0 ? names : null,
                        StringLookup.LookupString(735208633)),
                    jsonOptions);
            }

            var movedIds = new List<ObjectId>();
            var movedHandles = new List<string>();
            var errors = new List<object>();
            var rerouted = new List<CurveConnection>();

            // One write transaction holds all block and curve edits. Each edit has its own try, so
            // one failure does not stop the others.
            using (Transaction tr = processing.scale.Database.TransactionManager.StartTransaction())
            {
                foreach (var section in processing.sections)
                {
                    try
                    {
                        // The block is opened for write without opening erased objects, but with
                        // force-open on a locked layer.
                        var block = (BlockReference)tr.GetObject(section.objectId, OpenMode.ForWrite, false, true);
                        // The displacement matrix moves the block by (width, height) in the XY
                        // plane.
                        block.TransformBy(Matrix3d.Displacement(new Vector3d(section.width, section.height, 0d)));
                        movedIds.Add(section.objectId);
                        movedHandles.Add(section.layer.GetHandle());
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(ex, StringLookup.LookupString(735209769) + section.layer.GetHandle());
                        errors.Add(new HandleFailure<string, string>(section.layer.GetHandle(), ex.Message));
                        // The error message becomes the section's description, so the wire step
                        // below ignores this end.
                        section.description = ex.Message;
                    }
                }

                foreach (var step in processing.steps)
                {
                    // Only ends attached to sections that moved without error are passed to
                    // MoveCurveEnds.
                    var start = step.startSection != null && step.startSection.description == null ? step.startSection : null;
                    var end = step.endSection != null && step.endSection.description == null ? step.endSection : null;
                    if (start != null || end != null)
                    {
                        try
                        {
                            MoveCurveEnds((Curve)tr.GetObject(step.objectId, OpenMode.ForWrite, false, true), start, end);
                            rerouted.Add(step);
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogException(ex, StringLookup.LookupString(735209663) + step.color);
                            errors.Add(new WireReasonPair<string, string>(step.color, ex.Message));
                        }
                    }
                }

                // The single commit applies all successful edits, since every failure inside the
                // loops is caught.
                tr.Commit();
            }

            var buffer = new ExportBuffer();
            // Rerouting runs only if the job asks for it and both some wire and some block moved.
            // Otherwise the buffer stays empty.
            if (processing.scale.Job.ReroutesWires() && rerouted.Count > 0 && movedIds.Count > 0)
            {
                // knownHandles combines the existing entity labels with the moved handles for
                // RerouteWires.
                var knownHandles = entityBounds.Select(DelegateCache.BoundsLabel).Concat(movedHandles).ToList();
                buffer = RerouteWires(
                    processing.scale.Database,
                    rerouted.Where(DelegateCache.ValueIsSelected).Select(DelegateCache.ValueText).ToList(),
                    rerouted.Where(DelegateCache.ValueIsEmpty).Select(DelegateCache.ValueLabel).ToList(),
                    segmentHandles,
                    knownHandles);
            }

            int? refreshedCircuits = null;
            int updatedProperties = 0;

            // Cache refresh, property update, circuit refresh and regen run only when at least one
            // block moved.
            if (movedIds.Count > 0)
            {
                // Names produced by rerouting are resolved to object ids, and invalid ids are
                // dropped before the refresh.
                var extraIds = buffer.Names
                    .Select(processing.scale.ResolveObjectId)
                    .Where(DelegateCache.ObjectIdIsValid)
                    .ToList();

                LayoutCache.RefreshEntities(
                    movedIds.Concat(rerouted.Select(DelegateCache.ValueObjectId)).Concat(extraIds).Distinct().ToList(),
                    false,
                    false,
                    null);

                using (WorkingDbModel db = CreateContext())
                {
                    // Cache entries for the moved handles are invalidated.
                    CacheInvalidationHelper.InvalidateCacheAfterValidation(db, movedHandles.Select(processing.scale.ToCacheEntry).ToList());
                }

                if (processing.scale.Job.UpdatesProperties())
                {
                    // Only sections passing ItemIsEmpty get their plotStyle written as a property.
                    var pathItems = processing.sections.Where(DelegateCache.ItemIsEmpty).ToList();
                    if (pathItems.Count > 0)
                    {
                        var holder = new NameListHolder();
                        using (WorkingDbModel db = CreateContext())
                        {
                            holder.Names = pathItems.Select(DelegateCache.ItemCaption).ToList();
                            var updated = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                            string propertyName = StringLookup.LookupString(735561087);

                            // Property rows are loaded by drawing and property name, then filtered
                            // in memory by holder.Matches.
                            var properties = new ObservableCollection<EntityPropertiesTable>(
                                db.EntityPropertiesTables
                                    .Where(p => p.DrawingId == processing.scale.Id && p.EntityPropertyName == propertyName)
                                    .ToList()
                                    .Where(holder.Matches));

                            foreach (var section in pathItems)
                            {
                                var match = new EntityPropertyMatch();
                                match.section = section;
                                // A matching property row's handle is preferred. Without a match,
                                // the section's own handle is used.
                                string handle = properties.FirstOrDefault(match.Matches)?.EntityHandle ?? match.section.layer.GetHandle();
                                DeviceDataService.SetProperty(properties, processing.scale.Id, handle, propertyName, match.section.plotStyle, db, updated);
                            }

                            // All SetProperty calls are saved together once. updatedProperties
                            // counts the sections processed, not the rows changed.
                            db.SaveChanges();
                            CacheInvalidationHelper.InvalidateCacheAfterValidation(db, holder.Names.Select(processing.scale.ToPropertyCacheEntry).ToList());
                            updatedProperties = pathItems.Count;
                        }
                    }
                }

                // circuitIds stays null unless the job refreshes circuits. An empty list is passed
                // on as null.
                List<Guid> circuitIds = null;
                if (processing.scale.Job.RefreshesCircuits())
                {
                    var filter = new HandleSetFilter();
                    filter.nameSet = movedHandles.ToHashSet();

                    using (WorkingDbModel db = CreateContext())
                    {
                        // Tags from rerouting add the linked handles of matching segments,
                        // upper-cased, to the handle set.
                        if (buffer.Tags.Count > 0)
                        {
                            var tagFilter = new FilterContext();
                            tagFilter.SeenKeys = buffer.Tags.ToHashSet();

                            var segments = db.SegmentTables
                                .AsNoTracking()
                                .Where(s => s.DrawingId == processing.scale.Id && s.EntityHandle != null)
                                .Select(s => new EntityHandleTriple<string, string, string>(s.EntityHandle, s.EntityHandle1, s.EntityHandle2))
                                .ToList();

                            foreach (var segment in segments.Where(tagFilter.Matches))
                            {
                                foreach (string linked in new[] { segment.EntityHandle1, segment.EntityHandle2 }.Where(DelegateCache.TextIsWhitespace))
                                {
                                    filter.nameSet.Add(linked.ToUpperInvariant());
                                }
                            }
                        }

                        // Circuit device rows are filtered in memory by the handle set, then
                        // reduced to distinct circuit ids.
                        circuitIds = db.CircuitDevices
                            .AsNoTracking()
                            .Where(cd => cd.DrawingId == processing.scale.Id)
                            .Select(cd => new CircuitEntityPair<Guid, string>(cd.CircuitId, cd.EntityHandle))
                            .ToList()
                            .Where(filter.Matches)
                            .Select(p => p.CircuitId)
                            .Distinct()
                            .ToList();
                    }

                    foreach (Guid circuitId in circuitIds)
                    {
                        LayoutCache.InvalidateCircuit(circuitId);
                    }

                    refreshedCircuits = circuitIds.Count;
                }

                // These refresh calls run whenever a block moved, whether or not the circuit
                // branch ran.
                LayoutCache.RefreshCircuits(circuitIds != null && circuitIds.Count > 0 ? circuitIds : null, movedHandles, null, false, false);
                LayoutCache.Refresh(true, null, false, null, null);
                zalrora.UI.Events.EventsHelper.RaiseControlUpdateRequiredEvent();
                // Regen redraws the editor so the moved blocks and wires show.
                document.Editor.Regen();
            }

            var conflicts = new List<object>();
            // For each rerouted wire, attached sections passing ItemIsOpen are compared with the
            // two linked handles of its segment row. Any section not found among them is reported
            // as a conflict.
            if (rerouted.Count > 0)
            {
                var tags = new TagSetHolder();
                var wireHandles = rerouted.Select(DelegateCache.ValueCaption).ToList();

                using (WorkingDbModel db = CreateContext())
                {
                    tags.tags = wireHandles.ToHashSet();

                    // Grouping by key and keeping the first entry avoids a duplicate-key exception
                    // in ToDictionary.
                    var segmentsByHandle = db.SegmentTables
                        .AsNoTracking()
                        .Where(s => s.DrawingId == processing.scale.Id && s.IsErased != true && s.EntityHandle != null)
                        .Select(s => new EntityHandleTriple<string, string, string>(s.EntityHandle, s.EntityHandle1, s.EntityHandle2))
                        .ToList()
                        .Where(tags.Matches)
                        .GroupBy(DelegateCache.TripleText)
                        .ToDictionary(g => g.Key, DelegateCache.TripleGroupFirst);

                    foreach (var step in rerouted)
                    {
                        var checker = new ConflictChecker();
                        var attached = new[] { step.startSection, step.endSection }
                            .Where(DelegateCache.ItemIsOpen)
                            .Select(DelegateCache.ItemSummary)
                            .ToList();

                        // A wire with no segment row gets an empty handle set.
                        checker.handles = segmentsByHandle.TryGetValue(step.color, out var segment)
                            ? new[] { segment.EntityHandle1, segment.EntityHandle2 }.Where(DelegateCache.TextIsSet).Select(DelegateCache.TextNormalized).ToHashSet()
                            : new HashSet<string>();

                        var missing = attached.Where(checker.IsUnlinked).ToList();
                        if (missing.Count > 0)
                            conflicts.Add(new WireDevicePair<string, string>(step.color, string.Join(StringLookup.LookupString(735469891), missing)));
                    }
                }
            }

            var moved = processing.sections.Where(DelegateCache.ItemIsPrimary).ToList();

            // Serilog fills the message template in order with these counts and the optional label
            // suffix.
            Log.Information(StringLookup.LookupString(735209623),
                moved.Count,
                rerouted.Count,
                buffer.Names.Count,
                buffer.Tags.Count,
                buffer.Items.Count,
                buffer.Values.Count,
                conflicts.Count,
                wireReasons.Count,
                refreshedCircuits.GetValueOrDefault(),
                updatedProperties,
                failures.Count,
                errors.Count,
                buffer.Label == null ? string.Empty : StringLookup.LookupString(735210292) + buffer.Label);

            // The final report caps each list at 50 entries and passes null for empty ones. The
            // message joins the parts that TextIsKnown keeps.
            return JsonSerializer.Serialize(
                new RerouteReport<string, int, List<object>, int?, int?, int?, List<string>, List<object>, List<object>, string, int?, bool?, List<WireReasonPair<string, string>>, List<object>, int?, int?, List<object>, List<HandleFailure<string, string>>, List<object>, List<string>, string>(
                    System.IO.Path.GetFileName(document.Name),
                    moved.Count,
                    moved.Take(50).Select(processing.ToReportItem).ToList(),
                    moved.Count > 50 ? moved.Count - 50 : (int?)null,
                    rerouted.Count > 0 ? rerouted.Count : (int?)null,
                    buffer.Names.Count > 0 ? buffer.Names.Count : (int?)null,
                    buffer.Tags.Count > 0 ? buffer.Tags.Take(50).ToList() : null,
                    buffer.Items.Count > 0 ? buffer.Items.Take(50).ToList() : null,
                    buffer.Values.Count > 0 ? buffer.Values.Take(50).ToList() : null,
                    buffer.Label,
                    buffer.Names.Count > 0 || buffer.IsVisible ? buffer.Level : (int?)null,
                    buffer.IsVisible ? true : (bool?)null,
                    wireReasons.Count > 0 ? wireReasons : null,
                    conflicts.Count > 0 ? conflicts : null,
                    refreshedCircuits,
                    updatedProperties > 0 ? updatedProperties : (int?)null,
                    overlaps.Count > 0 ? overlaps : null,
                    failures.Count > 0 ? failures : null,
                    errors.Count > 0 ? errors.Take(50).ToList() : null,
                    names.Count > 0 ? names : null,
                    string.Join(StringLookup.LookupString(735467703), new[]
                    {
                        conflicts.Count > 0 ? StringLookup.LookupString(735210259) : null,
                        wireReasons.Count > 0 ? StringLookup.LookupString(735210143) : null,
                        buffer.Items.Count > 0 || buffer.Label != null ? StringLookup.LookupString(735210027) : null,
                        CacheSettings.Describe(buffer.IsVisible, buffer.Level),
                        buffer.Values.Count > 0 ? StringLookup.LookupString(735210071) : null,
                        StringLookup.LookupString(735210959)
                    }.Where(DelegateCache.TextIsKnown))),
                jsonOptions);
        }
    }
}
