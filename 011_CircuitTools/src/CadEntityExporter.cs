/*
 * Produces a JSON or plain-text report about route segments in the active AutoCAD drawing, and in
 * one path passes each segment to selection.vlo inside a single transaction. ExportEntitiesAsync
 * reads the drawing's live entity handles from the working database and builds a SelectedObjectIds
 * selection from them under a document lock. It returns early for an empty selection, when qwu is
 * true, for a force preview, or when CacheSettings.abxl rejects the candidate count. Otherwise it
 * releases the lock, awaits DocumentSync.EnsureDrawingLockAsync, relocks, rebuilds the selection,
 * and lets CacheSettings.rfa pick the outcome before applying entries and recounting.
 * DataSourceCache only stores three data factories.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CircuitTools.Data;
using jalnenex.projectdb;
using jalnenex.workingdb;
using SytaRa.Logging;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using SegmentEntry = System.ValueTuple<GridIndexing.RouteSegment, System.Nullable<CacheSettings.CacheMode>>;
using jalnenex.Data;
#nullable disable

internal static partial class CadEntityExporter
{
    /// <summary>
    /// Output is compact and null properties are dropped, so the lists and notes set to null below
    /// for empty cases vanish from the JSON instead of appearing as null.
    /// </summary>
    private static readonly JsonSerializerOptions serializerOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so a lookup matches regardless of letter case.
    /// </summary>
    private static readonly Dictionary<string, string> codeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StringLookup.LookupString(735541200)] = StringLookup.LookupString(735474071),
        [StringLookup.LookupString(735227460)] = StringLookup.LookupString(735474087),
        [StringLookup.LookupString(735329297)] = StringLookup.LookupString(735473247),
        [StringLookup.LookupString(735329401)] = StringLookup.LookupString(735474063)
    };

    /// <summary>
    /// Returns either serialized JSON or a plain message string, and the return type does not tell
    /// them apart. Cancellation is not turned into a message: it leaves as
    /// OperationCanceledException from the selection builds. filterHandles is enumerated without a
    /// null check, so it must be non-null.
    /// </summary>
    private static async Task<string> ExportEntitiesAsync(
        List<string> filterHandles,
        BlockExportHelper.BoundingBox? scope,
        bool isFiltered,
        string documentPath,
        CancellationToken cancellation,
        string sourceName,
        List<CacheSettings.CacheMode> categories,
        bool verbose,
        bool force)
    {
        // Besides holding the drawing id and handle set, the context supplies vmk, which is used
        // below as the predicate for missing filter handles.
        DrawingContext context = new DrawingContext();
        Document document = Application.DocumentManager.MdiActiveDocument;
        // The id must also appear in LayoutCache.mpu(), or the method returns a message before
        // opening any database.
        context.DrawingId = LayoutCache.CurrentId;
        if (document == null)
        {
            return StringLookup.LookupString(735422407);
        }
        if (!LayoutCache.mpu().Contains(context.DrawingId))
        {
            return StringLookup.LookupString(735391429);
        }

        // The working database context is scoped to this block, so it is disposed before the
        // document lock is taken.
        using (WorkingDbModel model = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName)))
        {
            DatabaseTimeoutConfig.SetContextTimeout(model, TimeoutType.Default);
            // Erased and missing rows are excluded in the query. ToList runs it, and the cached
            // filter and normalizer then run in memory, so the set holds only normalized handles
            // and duplicates after normalizing collapse into one.
            context.EntityHandles = model.EntitiesTables
                .AsNoTracking()
                .Where(entity => entity.DrawingId == context.DrawingId && entity.IsErased != true && entity.IsMissing != true)
                .Select(entity => entity.EntityHandle)
                .ToList()
                .Where(DelegateCache.FilterStrings ??= new Func<string, bool>(DelegateCache.Instance.vky))
                .Select(DelegateCache.NormalizeString ??= new Func<string, string>(DelegateCache.Instance.acop))
                .ToHashSet();
        }

        // With no live handles, a small JSON note with count 0 is returned and no lock is taken.
        if (context.EntityHandles.Count == 0)
        {
            return JsonSerializer.Serialize(new DeviceNote<int, string>(0, StringLookup.LookupString(735226095)), serializerOptions);
        }

        // The lock sits in a variable that is replaced later; the finally block disposes whichever
        // lock is current at exit.
        DocumentLock documentLock = document.LockDocument();
        try
        {
            SelectedObjectIds selection;
            try
            {
                // The selection is limited by the stored handle set, the filter handles, the
                // optional scope box and isFiltered, and observes the cancellation token.
                selection = SelectedObjectIds.vlo(document.Database, context.EntityHandles, filterHandles, scope, isFiltered, documentPath, cancellation);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation propagates instead of being caught by the general
                // handler and turned into an error string.
                throw;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, StringLookup.LookupString(735226072), StringLookup.LookupString(735225858), StringLookup.LookupString(735225960), 133);
                // Any other failure is logged and returned as text with the exception message
                // appended.
                return string.Concat(StringLookup.LookupString(735226800), ex.Message);
            }

            // Filter handles for which context.vmk returns true, at most the first 50, are
            // reported as missing in several results below.
            List<string> missingHandles = filterHandles.Where(new Func<string, bool>(context.vmk)).Take(50).ToList();
            // An empty selection yields JSON with count 0, the missing handles or null when there
            // are none, and a message chosen by qwu and abvr.
            if (selection.qwk.Count == 0)
            {
                int emptyCount = 0;
                List<string> notFound = missingHandles.Count > 0 ? missingHandles : null;
                string message;
                if (!selection.qwu())
                {
                    // When qwu is false, an abvr of zero or less picks a fixed message; a positive
                    // abvr, for example 4, is embedded in a second message along with sourceName.
                    if (selection.abvr() <= 0)
                    {
                        message = string.Concat(StringLookup.LookupString(735226872), sourceName, StringLookup.LookupString(735226835));
                    }
                    else
                    {
                        message = $"{StringLookup.LookupString(735451236)}{selection.abvr()}{StringLookup.LookupString(735467703)}{sourceName}{StringLookup.LookupString(735226669)}";
                    }
                }
                else
                {
                    // When qwu is true, the message embeds the fixed number 1500 instead.
                    message = $"{StringLookup.LookupString(735226711)}{1500}{StringLookup.LookupString(735226534)}";
                }
                return JsonSerializer.Serialize(new DeviceReport<int, List<string>, string>(emptyCount, notFound, message), serializerOptions);
            }
            // A non-empty selection for which qwu() is true returns a plain message, not JSON.
            if (selection.qwu())
            {
                return $"{StringLookup.LookupString(735226514)}{1500}{StringLookup.LookupString(735226617)}";
            }

            // abvs is read both before and after the qwu(categories, verbose) call, and the
            // preview reports both values side by side.
            GridIndexing.RouteSummary before = selection.abvs();
            List<SegmentEntry> candidates = selection.qwu(categories, verbose);
            GridIndexing.RouteSummary summary = selection.abvs();
            // Only entries passing the cached FilterValidTuples predicate are counted, grouped and
            // listed.
            List<SegmentEntry> exportable = candidates
                .Where(DelegateCache.FilterValidTuples ??= new Func<SegmentEntry, bool>(DelegateCache.Instance.vky))
                .ToList();
            // Groups are ordered by descending count before ToDictionary; SelectGroupName must
            // return distinct names per group, or ToDictionary throws ArgumentException.
            Dictionary<string, int> groups = exportable
                .GroupBy(DelegateCache.SelectGroupKey ??= new Func<SegmentEntry, string>(DelegateCache.Instance.acoq))
                .OrderByDescending(DelegateCache.OrderGroupCount ??= new Func<IGrouping<string, SegmentEntry>, int>(DelegateCache.Instance.vky))
                .ToDictionary(
                    DelegateCache.SelectGroupName ??= new Func<IGrouping<string, SegmentEntry>, string>(DelegateCache.Instance.acor),
                    DelegateCache.GroupCountSelector ??= new Func<IGrouping<string, SegmentEntry>, int>(DelegateCache.Instance.vkz));

            // With force set, a preview is returned and no entry is passed to selection.vlo; the
            // finally block releases the lock.
            if (force)
            {
                // Handle strings taken from each exportable entry are passed together to
                // ResourceStrings.dec to form one string.
                string handleList = ResourceStrings.dec(exportable.Select(DelegateCache.SelectEntityHandle ??= new Func<SegmentEntry, string>(DelegateCache.Instance.vkz)));
                // Issues come from summary, the post-qwu reading, capped at 50 and null when
                // empty.
                List<string> previewIssues = summary.qxz.Count > 0 ? summary.qxz.Take(50).ToList() : null;
                // An abvr of zero or less gives no note; a value such as 3 gives "3" followed by a
                // lookup text.
                string previewNote = selection.abvr() <= 0
                    ? null
                    : $"{selection.abvr()}{StringLookup.LookupString(735226416)}";
                // The leading true flag and the file name without its folder precede the counts:
                // selection size, before and after qxx, before and after qxy, then the exportable
                // count.
                return JsonSerializer.Serialize(
                    new PlacementDiagnostics<bool, string, string, int, int, int, int, int, int, string, Dictionary<string, int>, List<string>, string, List<string>, string>(
                        true,
                        System.IO.Path.GetFileName(document.Name),
                        sourceName,
                        selection.qwk.Count,
                        before.qxx,
                        summary.qxx,
                        before.qxy,
                        summary.qxy,
                        exportable.Count,
                        handleList,
                        groups,
                        previewIssues,
                        previewNote,
                        missingHandles.Count > 0 ? missingHandles : null,
                        StringLookup.LookupString(735226444)),
                    serializerOptions);
            }

            // If abxl rejects the exportable count, the report shows zero applied, and issues come
            // from before rather than summary.
            if (!CacheSettings.abxl(exportable.Count))
            {
                List<string> overlapIssues = before.qxz.Count > 0 ? before.qxz.Take(50).ToList() : null;
                string overlapNote = selection.abvr() <= 0
                    ? null
                    : $"{selection.abvr()}{StringLookup.LookupString(735227177)}";
                // Each of before.qxx and before.qxy is passed twice, as both the starting and
                // resulting value, because nothing was applied.
                return JsonSerializer.Serialize(
                    new DrawingOverlapReport<string, string, int, int, int, int, int, int, List<string>, string, string>(
                        System.IO.Path.GetFileName(document.Name),
                        sourceName,
                        selection.qwk.Count,
                        0,
                        before.qxx,
                        before.qxx,
                        before.qxy,
                        before.qxy,
                        overlapIssues,
                        overlapNote,
                        CacheSettings.rfb(before.qxx)),
                    serializerOptions);
            }

            // The lock is dropped before the await so it is not held while waiting, and set to
            // null so the finally block skips it if the await throws.
            documentLock.Dispose();
            documentLock = null;
            await DocumentSync.EnsureDrawingLockAsync();
            // Everything computed under the first lock is rebuilt under this new one rather than
            // reused.
            documentLock = document.LockDocument();

            try
            {
                // Same arguments as the first build, so the same handle set and filters apply.
                selection = SelectedObjectIds.vlo(document.Database, context.EntityHandles, filterHandles, scope, isFiltered, documentPath, cancellation);
                if (selection.qwu())
                {
                    return $"{StringLookup.LookupString(735226514)}{1500}{StringLookup.LookupString(735227152)}";
                }
                before = selection.abvs();
                // The second pass uses a different cached predicate, FilterExportable, and
                // different grouping delegates from the first pass.
                exportable = selection.qwu(categories, verbose)
                    .Where(DelegateCache.FilterExportable ??= new Func<SegmentEntry, bool>(DelegateCache.Instance.acot))
                    .ToList();
                groups = exportable
                    .GroupBy(DelegateCache.SelectSourceKey ??= new Func<SegmentEntry, string>(DelegateCache.Instance.vla))
                    .OrderByDescending(DelegateCache.OrderByGroupSize ??= new Func<IGrouping<string, SegmentEntry>, int>(DelegateCache.Instance.vla))
                    .ToDictionary(
                        DelegateCache.SelectGroupLabel ??= new Func<IGrouping<string, SegmentEntry>, string>(DelegateCache.Instance.acos),
                        DelegateCache.GroupSizeSelector ??= new Func<IGrouping<string, SegmentEntry>, int>(DelegateCache.Instance.vlb));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, StringLookup.LookupString(735227068), StringLookup.LookupString(735225858), StringLookup.LookupString(735225960), 214);
                // Logged and returned as text framed by two lookup strings; the lock is still
                // released by finally.
                return string.Concat(StringLookup.LookupString(735227076), ex.Message, StringLookup.LookupString(735226886));
            }

            // rfa decides from qwu, the selection count and the exportable count; the three named
            // outcomes return reports, and any other outcome applies the entries.
            switch (CacheSettings.rfa(selection.qwu(), selection.qwk.Count, exportable.Count))
            {
                case CacheSettings.ValidationOutcome.TooMany:
                    // The same text returned earlier after the rebuild when qwu is true.
                    return $"{StringLookup.LookupString(735226514)}{1500}{StringLookup.LookupString(735227152)}";

                case CacheSettings.ValidationOutcome.NothingToExport:
                    // Two zero counts and a message naming sourceName.
                    return JsonSerializer.Serialize(
                        new MoveReport2<int, int, string>(0, 0, string.Concat(StringLookup.LookupString(735226872), sourceName, StringLookup.LookupString(735226988))),
                        serializerOptions);

                case CacheSettings.ValidationOutcome.NoChange:
                    // before.qxx is repeated as the resulting value and also passed through rfb.
                    return JsonSerializer.Serialize(
                        new DrawingMoveRecord<string, string, int, int, int, int, string>(
                            System.IO.Path.GetFileName(document.Name),
                            sourceName,
                            selection.qwk.Count,
                            0,
                            before.qxx,
                            before.qxx,
                            CacheSettings.rfb(before.qxx)),
                        serializerOptions);

                default:
                    // Errors are collected per entry so one failing entry does not stop the rest.
                    List<object> failures = new List<object>();
                    int exported = 0;
                    // All entries share one transaction, and Commit runs after the loop whether or
                    // not individual entries failed.
                    using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        foreach (SegmentEntry entry in exportable)
                        {
                            try
                            {
                                // Item2.Value throws InvalidOperationException when the mode is
                                // null; that is caught below and recorded as a failure for this
                                // entry only.
                                selection.vlo(transaction, entry.Item1, entry.Item2.Value);
                                // Counts only entries whose vlo call returned without throwing.
                                exported++;
                            }
                            catch (Exception entryError)
                            {
                                ErrorLogger.LogException(entryError, string.Concat(StringLookup.LookupString(735226970), entry.Item1.qya), StringLookup.LookupString(735225858), StringLookup.LookupString(735225960), 252);
                                // The failure record pairs the segment's qya with the exception
                                // message.
                                failures.Add(new HandleFailure<string, string>(entry.Item1.qya, entryError.Message));
                            }
                        }
                        transaction.Commit();
                    }

                    try
                    {
                        // A failed Regen is only logged; the report is still built and returned.
                        document.Editor.Regen();
                    }
                    catch (Exception regenError)
                    {
                        ErrorLogger.LogException(regenError, StringLookup.LookupString(735227837), StringLookup.LookupString(735225858), StringLookup.LookupString(735225960), 258);
                    }

                    GridIndexing.RouteSummary after;
                    try
                    {
                        // The recount builds a fresh selection with the original arguments and
                        // reads its abvs as the after state.
                        after = SelectedObjectIds.vlo(document.Database, context.EntityHandles, filterHandles, scope, isFiltered, documentPath, cancellation).abvs();
                    }
                    catch (Exception recountError) when (!(recountError is OperationCanceledException))
                    {
                        ErrorLogger.LogException(recountError, StringLookup.LookupString(735227797), StringLookup.LookupString(735225858), StringLookup.LookupString(735225960), 265);
                        // Any failure other than cancellation falls back to the first pass's
                        // summary, so the after values then come from before this apply.
                        after = summary;
                    }

                    // Five positional values fill the message template: source name, file name,
                    // applied count, and qxx before and after.
                    Log.Information(StringLookup.LookupString(735227867), new object[] { sourceName, System.IO.Path.GetFileName(document.Name), exported, before.qxx, after.qxx });

                    // Each list is capped at 50 entries and becomes null when empty, so it is
                    // omitted from the JSON.
                    List<string> remainingIssues = after.qxz.Count > 0 ? after.qxz.Take(50).ToList() : null;
                    List<object> reportedFailures = failures.Count > 0 ? failures.Take(50).ToList() : null;
                    string resultNote = selection.abvr() <= 0
                        ? null
                        : $"{selection.abvr()}{StringLookup.LookupString(735227774)}";
                    // Fields run: file name, source name, selection count, applied count, groups,
                    // qxx before and after, qxy before and after, issues, failures, note and a
                    // closing lookup string.
                    return JsonSerializer.Serialize(
                        new LayoutReport<string, string, int, int, Dictionary<string, int>, int, int, int, int, List<string>, List<object>, string, string>(
                            System.IO.Path.GetFileName(document.Name),
                            sourceName,
                            selection.qwk.Count,
                            exported,
                            groups,
                            before.qxx,
                            after.qxx,
                            before.qxy,
                            after.qxy,
                            remainingIssues,
                            reportedFailures,
                            resultNote,
                            StringLookup.LookupString(735227556)),
                        serializerOptions);
            }
        }
        finally
        {
            // Null only when EnsureDrawingLockAsync threw after the first lock was released, so
            // the conditional avoids disposing nothing.
            documentLock?.Dispose();
        }
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
        /// <summary>
        /// Each delegate field is filled with ??= on first use and reused on every later call; each
        /// wraps an instance method of the single Instance.
        /// </summary>
        public static Func<string, bool> FilterStrings;
        public static Func<string, string> NormalizeString;
        public static Func<SegmentEntry, bool> FilterValidTuples;
        public static Func<SegmentEntry, string> SelectGroupKey;
        public static Func<IGrouping<string, SegmentEntry>, int> OrderGroupCount;
        public static Func<IGrouping<string, SegmentEntry>, string> SelectGroupName;
        public static Func<IGrouping<string, SegmentEntry>, int> GroupCountSelector;
        public static Func<SegmentEntry, string> SelectEntityHandle;
        public static Func<SegmentEntry, bool> FilterExportable;
        public static Func<SegmentEntry, string> SelectSourceKey;
        public static Func<IGrouping<string, SegmentEntry>, int> OrderByGroupSize;
        public static Func<IGrouping<string, SegmentEntry>, string> SelectGroupLabel;
        public static Func<IGrouping<string, SegmentEntry>, int> GroupSizeSelector;
        /// <summary>
        /// The one instance whose methods back every cached delegate.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        public DelegateCache()
        {
        }
    }

    internal sealed partial class SelectedObjectIds : GridIndexing.GridCellSpace
    {
        /// <summary>
        /// Starts empty for each selection; the field is readonly but the list contents can change.
        /// </summary>
        public readonly List<ObjectId> ObjectIds = new List<ObjectId>();

        public SelectedObjectIds()
        {
        }
    }

    private sealed partial class DrawingContext
    {
        /// <summary>
        /// Set from LayoutCache.CurrentId before it is checked against LayoutCache.mpu().
        /// </summary>
        public Guid DrawingId;
        /// <summary>
        /// Null until the working database query assigns it, after which all three selection builds
        /// reuse it.
        /// </summary>
        public HashSet<string> EntityHandles;

        public DrawingContext()
        {
        }
    }
}

/// <summary>
/// Stores three factories for items, circuit keys and (Id, Name) drawing pairs; the constructor
/// does not call them, and all four dictionaries start null.
/// </summary>
internal sealed class DataSourceCache
{
    private readonly Func<IEnumerable<hu>> itemsSource;
    private readonly Func<IEnumerable<CircuitKey>> keysSource;
    private readonly Func<IEnumerable<(Guid Id, string Name)>> drawingsSource;
    private Dictionary<Guid, hu> itemsById;
    /// <summary>
    /// Keyed by a pair of Guids, so lookups need both ids.
    /// </summary>
    private Dictionary<(Guid, Guid), CircuitKey> keysByPair;
    private Dictionary<Guid, CircuitKey> keysById;
    private Dictionary<Guid, string> drawingNames;

    internal DataSourceCache(Func<IEnumerable<hu>> items, Func<IEnumerable<CircuitKey>> keys, Func<IEnumerable<(Guid, string)>> drawings)
    {
        this.itemsSource = items;
        this.keysSource = keys;
        this.drawingsSource = drawings;
    }
}
