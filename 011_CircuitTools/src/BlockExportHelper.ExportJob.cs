/*
 * Runs one export pass over the active drawing. It reads the drawing's entity-to-device rows from
 * the working database and finds block positions for qualifying handles in the AutoCAD database.
 * It then classifies each entity through ComponentMatcher and returns the outcome as a JSON
 * summary. Labelled entities get their property saved back to the working database unless
 * isEnabled is set; in that case nothing is written and the summary reports dryRun as true. The
 * positions gathered in the first transaction feed both the layout analysis in context.Config and
 * the later per-entity classification, so that pass must run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.EntityFrameworkCore;
using jalnenex.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using zalrora.UI.Events;
using AlriMex.Infrastructure.Database;

internal static partial class BlockExportHelper
{
    private sealed partial class AsyncExportJobs
    {
        /// <summary>
        /// Returns the looked-up message string instead of JSON when no document is active; every
        /// other path ends in the serialized summary.
        /// </summary>
        internal async Task<string> ExportAsync()
        {
            var filter = new FilterMode();
            filter.sheet = this;
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                return StringLookup.LookupString(735436282);

            var database = document.Database;
            filter.id = LayoutCache.CurrentId;
            var entities = new List<object>();
            var blocks = new List<object>();
            var issueResults = new List<object>();
            var changedHandles = new List<string>();
            int frameWidth = 0;
            int noRoomCount = 0;
            int entityIndex = 0;
            int entityCount = 0;
            var context = new ExportContext();
            context.Filter = filter;

            using (var model = new WorkingDbModel(
                WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName)))
            {
                DatabaseTimeoutConfig.SetContextTimeout(model, default(TimeoutType));

                // Only the drawing id and erased flag are filtered in the database; IsValidEntity
                // runs in memory after the first ToList, so every non-erased row of the drawing is
                // fetched before it is applied.
                var entityDevices = model.EntitiesTables
                    .AsNoTracking()
                    .Where(e => e.DrawingId == context.Filter.id
                              && e.IsErased != true)
                    .Select(e => new EntityDevicePair<string, Guid>(e.EntityHandle, e.DeviceId))
                    .ToList()
                    .Where(IsValidEntity)
                    .ToList();

                // Maps every device, not only those in this drawing, to its part number;
                // ToDictionary throws if two rows share a DeviceId, and an entity whose device is
                // absent later gets a null part number through GetValueOrDefault.
                var guidNames = model.DeviceTables
                    .AsNoTracking()
                    .Select(d => new DevicePart<Guid, string>(d.DeviceId, d.PartNo))
                    .ToDictionary(d => d.DeviceId, d => d.PartNo);

                context.Names = entityDevices.Select(x => x.EntityHandle).ToList();
                // This query is tracked (no AsNoTracking), which the reload step below relies on,
                // since Entry and Reload act on instances the model tracks.
                context.Tables = new ObservableCollection<EntityPropertiesTable>(model.EntityPropertiesTables
                    .Where(p => p.DrawingId == context.Filter.id
                                && context.Names.Contains(p.EntityHandle)
                                && p.EntityPropertyName == StringLookup.LookupString(735561087))
                    .ToList());

                var nameFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                // When writing is allowed and at least one handle is listed, pending document
                // changes are flushed first and the cached property rows are brought in line with
                // what is now stored before any label is saved.
                if (!isEnabled && entityDevices.Any(context.IsHandleListed))
                {
                    await DocumentSync.FlushPendingAsync();

                    foreach (var refreshed in context.Tables.ToList())
                    {
                        var ctxEntry = model.Entry(refreshed);
                        ctxEntry.Reload();
                        // Reload leaves a row Detached when it no longer exists in the database,
                        // so such rows are dropped from the collection.
                        if (ctxEntry.State == Microsoft.EntityFrameworkCore.EntityState.Detached)
                        {
                            context.Tables.Remove(refreshed);
                        }
                    }

                    var newlyCommitted = model.EntityPropertiesTables
                        .Where(p => p.DrawingId == context.Filter.id
                                    && context.Names.Contains(p.EntityHandle)
                                    && p.EntityPropertyName == StringLookup.LookupString(735561087))
                        .ToList();

                    foreach (var newProp in newlyCommitted)
                    {
                        // Because the query is tracked, rows already in the collection come back
                        // as the same instances, so Contains only lets newly stored rows through.
                        if (!context.Tables.Contains(newProp))
                        {
                            context.Tables.Add(newProp);
                        }
                    }
                }

                // Reading positions, classifying, saving and committing positions all happen under
                // this one document lock.
                using (document.LockDocument())
                {
                    var positions = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);

                    using (var tr = database.TransactionManager.StartOpenCloseTransaction())
                    {
                        // A position is recorded only for handles that ComponentMatcher.Evaluate
                        // accepts, that parse as hexadecimal (e.g. "2A3F" gives 10815), that
                        // resolve to a non-erased object id and whose object is a BlockReference;
                        // a repeated handle overwrites the earlier entry, ignoring case.
                        foreach (var item in entityDevices)
                        {
                            var entityHandle = item.EntityHandle ?? string.Empty;
                            if (ComponentMatcher.Evaluate(entityHandle, context.IsHandleListed(entityHandle), isVisible, names)
                                && long.TryParse(entityHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)
                                && database.TryGetObjectId(new Handle(n), out var oid)
                                && !oid.IsErased)
                            {
                                if (tr.GetObject(oid, OpenMode.ForRead) is BlockReference br)
                                    positions[entityHandle] = (br.Position.X, br.Position.Y);
                            }
                        }
                        tr.Commit();
                    }

                    context.Config = null;
                    if (positions.Count > 0)
                    {
                        var mode = DisplayMode.Create(outputName);
                        // With a unit scale of 1 the factor is 50; with 25.4 it is 1270.
                        double unitFactor = 50d * DrawingAreaCalculator.GetUnitScale(database);
                        mode.sortOrder = BoundingBox.From(ComponentMatcher.Evaluate(positions.Values, unitFactor));
                        context.Config = BuildAnalysis(document, mode, null);

                        // When isLocked is set, the analysis is rebuilt with a FilterRule over at
                        // most 50 listed positions, and only then are frameWidth and entityCount
                        // taken from the result; otherwise both stay 0 and are left out of the
                        // summary.
                        if (isLocked)
                        {
                            var samples = positions.Values
                                .Where(context.IsHandleListed)
                                .Take(50)
                                .ToList();

                            if (samples.Count > 0)
                            {
                                var rule = new FilterRule(null, 0, 40, samples, null);
                                rule.SetGroupMatch(groupMatch);
                                context.Config = BuildAnalysis(document, mode, rule);
                                frameWidth = context.Config.priority;
                                entityCount = context.Config.rotation;
                            }
                        }
                    }

                    // Second pass over the same rows: entities without a recorded position are
                    // classified with a null position, and Config is null when no position was
                    // found at all.
                    foreach (var item in entityDevices)
                    {
                        var entityHandle = item.EntityHandle ?? string.Empty;
                        var partNo = guidNames.GetValueOrDefault(item.DeviceId);
                        var listed = context.IsHandleListed(entityHandle);
                        (double, double)? position = null;
                        if (positions.TryGetValue(entityHandle, out var point))
                            position = point;

                        var match = ComponentMatcher.Classify<Dimension>(
                            entityHandle,
                            listed,
                            isVisible,
                            names,
                            position,
                            context.Config?.segments,
                            DelegateCache.Instance.MeasureEdge,
                            DelegateCache.Instance.IsEdgeWithinRange,
                            GetSectionTitle);

                        // Each status goes to one output: Keep to blocks, NotFound, NoRoom and
                        // Unnamed to issueResults, Skip nowhere, and any other status to entities
                        // with the matched label.
                        switch (match.GetStatus())
                        {
                            case ComponentMatcher.PlacementStatus.Keep:
                                blocks.Add(new PartLocation<string, string, string>(entityHandle, partNo, listed));
                                break;
                            case ComponentMatcher.PlacementStatus.NotFound:
                                issueResults.Add(new PartFailure<string, string, string>(entityHandle, partNo, StringLookup.LookupString(735205933)));
                                break;
                            case ComponentMatcher.PlacementStatus.NoRoom:
                                issueResults.Add(new PartHandleRecord<string, string, double, double, string>(
                                    entityHandle, partNo, RoundCoordinate(position.Value.Item1), RoundCoordinate(position.Value.Item2), StringLookup.LookupString(735205902)));
                                // noRoomCount and entityIndex feed the first two diagnostic
                                // reasons in the summary.
                                noRoomCount++;
                                break;
                            case ComponentMatcher.PlacementStatus.Unnamed:
                                issueResults.Add(new PartHandleRecord<string, string, double, double, string>(
                                    entityHandle, partNo, RoundCoordinate(position.Value.Item1), RoundCoordinate(position.Value.Item2), StringLookup.LookupString(735205908)));
                                entityIndex++;
                                break;
                            case ComponentMatcher.PlacementStatus.Skip:
                                break;
                            default:
                                var labelValue = match.Value;
                                // In dry-run mode the label is reported but not stored; the handle
                                // still goes into changedHandles, though that list is only acted
                                // on when isEnabled is false.
                                if (!isEnabled)
                                {
                                    DeviceDataService.SaveEntityProperty(context.Tables, context.Filter.id, entityHandle, StringLookup.LookupString(735561087), labelValue, model, nameFlags);
                                }
                                changedHandles.Add(entityHandle);
                                entities.Add(new Record4<string, string, string, string>(entityHandle, partNo, labelValue, listed));
                                break;
                        }
                    }

                    // SaveChanges runs once for all labels, then cache entries and stored
                    // positions are refreshed for the changed handles, still under the document
                    // lock.
                    if (!isEnabled && changedHandles.Count > 0)
                    {
                        model.SaveChanges();
                        CacheInvalidationHelper.InvalidateCacheAfterValidation(model,
                            changedHandles.Select(context.Filter.ToCacheEntry).ToList());
                        LayoutCache.CommitPositions(null, changedHandles, null, false, false);
                    }
                }
            }

            if (!isEnabled && changedHandles.Count > 0)
            {
                // Raised after the model is disposed and the lock released, and only when labels
                // were written.
                EventsHelper.RaiseControlUpdateRequiredEvent();
            }

            string file = Path.GetFileName(document.Name);
            // dryRun is true in dry-run mode and null otherwise, never false.
            bool? dryRun = isEnabled ? true : null;

            string separator = StringLookup.LookupString(735467703);
            var reasons = new string[4];
            // Each reason is null when its condition fails and is skipped by the join; e.g.
            // noRoomCount 3, entityIndex 0, two labelled entities and isEnabled false leave only
            // reasons[0]: "3", then its text, then the suffix chosen by whether entityCount is
            // above 0.
            reasons[0] = noRoomCount > 0
                ? $"{noRoomCount}{StringLookup.LookupString(735206007)}" + (entityCount > 0 ? StringLookup.LookupString(735206717) : StringLookup.LookupString(735206905))
                : null;
            reasons[1] = entityIndex > 0 ? $"{entityIndex}{StringLookup.LookupString(735206777)}" : null;
            // Reported when no entity was labelled and no issue was found, whether or not any
            // blocks were kept.
            reasons[2] = entities.Count == 0 && issueResults.Count == 0 ? StringLookup.LookupString(735206598) : null;
            reasons[3] = isEnabled && entities.Count > 0 ? StringLookup.LookupString(735206445) : null;
            string diagnosticReason = string.Join(separator, reasons.Where(s => s != null));

            // Empty lists are passed as null, frameWidth and entityCount are passed only when the
            // locked analysis gave a positive entityCount, and an empty reason string becomes
            // null.
            return JsonSerializer.Serialize(
                new TraceRunSummary<string, bool?, List<object>, List<object>, List<object>, int?, int?, string>(
                    file,
                    dryRun,
                    entities.Count > 0 ? entities : null,
                    blocks.Count > 0 ? blocks : null,
                    issueResults.Count > 0 ? issueResults : null,
                    entityCount > 0 ? frameWidth : null,
                    entityCount > 0 ? entityCount : null,
                    diagnosticReason.Length > 0 ? diagnosticReason : null),
                jsonOptions);
        }
    }
}
