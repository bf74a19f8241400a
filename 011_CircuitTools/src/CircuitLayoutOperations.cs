/*
 * Runs one circuit layout job against the active AutoCAD drawing and returns either a short
 * message string, when it stops early, or a compact JSON summary of the run. RunAsync builds a
 * LayoutWorkspace that holds the duration budget, a TimingOptions set up with that budget, a flag
 * and the cancellation token, and a Profiler. It then awaits RunLayoutAsync and always logs the
 * collected timings afterwards. RunLayoutAsync picks a branch from the mode string: apply an
 * existing layout; clear and reload cached labels and origin blocks; or, by default, build a graph
 * from circuit ids, arrange it, route points to edges and optionally apply the result. Each stage
 * checks the JobRunner and exits through context.Cancelled, naming the step it had reached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.Dialogs;
using jalnenex.workingdb;
using zalrora.Helpers.CircuitLines;
using zalrora.Settings;
using zalrora.UI;
using zalrora.UI.Events;

internal static partial class CircuitLayoutOperations
{
    /// <summary>
    /// Output is compact, and null properties are left out. This is why the result fields below are
    /// set to null rather than false or zero: the unused ones drop out of the serialized summary.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The budget comes from CacheSettings.ResolveDuration, fed with the caller's maximum and the
    /// project's EdgeLayoutMaximumDuration. The stopwatch measures wall-clock time for the whole
    /// call, including document sync and dialogs. Timings.TotalMs only sums the blocks wrapped in
    /// Measure, so the two logged values can differ.
    /// </summary>
    private static async Task<string> RunAsync(int? maxDurationMs, bool? flag, JobRunner canceller, string mode, Guid? targetId, string name, bool includeLegacy, bool reuseLayout, bool applyAfterLayout)
    {
        var workspace = new LayoutWorkspace();
        workspace.DurationMs = CacheSettings.ResolveDuration(maxDurationMs, SettingsHelper.CurrentProjectSettings.EdgeLayoutMaximumDuration);
        var keyBuilder = new TimingOptions();
        // DurationMs is a plain int here and is cast only to pick the nullable Configure overload.
        // The budget, the flag and the token are all passed to the same TimingOptions, which later
        // serves as KeyBuilder for arranging.
        keyBuilder.Configure((int?)workspace.DurationMs);
        keyBuilder.Configure(flag);
        keyBuilder.Configure(canceller.GetToken());
        workspace.KeyBuilder = keyBuilder;
        var stopwatch = Stopwatch.StartNew();

        try
        {
            return await RunLayoutAsync(mode, targetId, name, includeLegacy, reuseLayout, applyAfterLayout, canceller, workspace);
        }
        finally
        {
            // Logging has its own try block, so a logging failure cannot replace the returned
            // result or an exception already leaving RunLayoutAsync. Such failures are only
            // written at Debug level.
            try
            {
                // The timings are read in the finally block, so blocks measured before an early
                // return or an exception are still logged.
                var timingProperties = workspace.Timings.GetTimings();
                Serilog.Log
                    .ForContext(StringLookup.LookupString(735403065), StringLookup.LookupString(735403020), destructureObjects: false)
                    .ForContext(StringLookup.LookupString(735403025), StringLookup.LookupString(735400940), destructureObjects: false)
                    .ForContext(StringLookup.LookupString(735403118), timingProperties, destructureObjects: true)
                    .Information(StringLookup.LookupString(735403129),
                        StringLookup.LookupString(735400940),
                        mode,
                        stopwatch.ElapsedMilliseconds,
                        workspace.Timings.TotalMs(),
                        workspace.DurationMs,
                        (long)workspace.KeyBuilder.Elapsed().TotalMilliseconds,
                        workspace.Succeeded,
                        workspace.Flagged);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, StringLookup.LookupString(735403838));
            }
        }
    }

    /// <summary>
    /// Every early exit returns a plain message string or the result of context.Cancelled. Only a
    /// run that reaches the end returns the serialized RoutingRunResult, passed through
    /// JobRunner.Complete.
    /// </summary>
    private static async Task<string> RunLayoutAsync(string mode, Guid? targetId, string name, bool includeLegacy, bool reuseLayout, bool applyAfterLayout, JobRunner canceller, LayoutWorkspace workspace)
    {
        var context = new LayoutContext
        {
            Workspace = workspace,
            Mode = mode,
            Canceller = canceller,
            Name = name,
        };
        var timings = context.Workspace.Timings;

        // With no drawing open, MdiActiveDocument is null and the run stops before touching any
        // cache.
        context.ActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (context.ActiveDocument == null)
        {
            return StringLookup.LookupString(735422407);
        }

        context.LayoutId = LayoutCache.CurrentId;
        // At least one cached circuit guid must satisfy context.Matches, otherwise there is
        // nothing to lay out and a message is returned.
        if (!LayoutCache.GetCircuitGuids().Any(context.Matches))
        {
            return StringLookup.LookupString(735422238);
        }

        // The count is taken before any change, so the result can report it next to CurrentCount,
        // which is read at the end.
        context.OriginalCount = GetLayoutCount(context.LayoutId);
        context.IsRebuilt = false;
        context.FailureReason = null;
        context.Applied = false;
        context.TotalSteps = 0;
        var legacyCount = 0;
        context.ChangedCount = 0;

        // Cancellation is checked both before and after SyncAsync, because the await can let
        // cancellation arrive in between. Both checks report the Preparing step.
        if (context.Canceller.IsCancelled())
        {
            return context.Cancelled(PurgeMessages.LayoutStep.Preparing);
        }

        await DocumentSync.SyncAsync();

        if (context.Canceller.IsCancelled())
        {
            return context.Cancelled(PurgeMessages.LayoutStep.Preparing);
        }

        // One document lock covers all three branches and is released before the device key query,
        // which takes its own lock.
        using (context.ActiveDocument.LockDocument())
        {
            // In the apply-only branch, a failed step reported through the out parameter takes
            // priority over the returned flag and is passed to Cancelled unchanged.
            if (context.Mode == StringLookup.LookupString(735427491))
            {
                bool applied;
                PurgeMessages.LayoutStep? failedStep;
                using (timings.Measure(StringLookup.LookupString(735403900)))
                {
                    applied = ApplyLayout(targetId, context.Canceller, out failedStep);
                }

                if (failedStep.HasValue)
                {
                    return context.Cancelled(failedStep.Value);
                }

                if (!applied)
                {
                    return StringLookup.LookupString(735403855);
                }

                context.IsRebuilt = true;
            }
            else if (context.Mode == StringLookup.LookupString(735427518))
            {
                // With no target, the six Value increments below match Maximum 6. The
                // single-circuit path skips validation and origin reload.
                using (var progressDialog = new JalnenexProgressDialog())
                {
                    // Ties the dialog's cancellation to the JobRunner check, so either source can
                    // stop the progress loop.
                    progressDialog.AlsoCancelWhen = context.Canceller.CancelCheck();
                    progressDialog.Show();
                    progressDialog.Maximum = !targetId.HasValue ? 6 : 3;

                    if (!targetId.HasValue)
                    {
                        progressDialog.Line1 = StringLookup.LookupString(735548761);
                        List<EntityValidationTable> validationTableModels;
                        using (timings.Measure(StringLookup.LookupString(735403701)))
                        {
                            validationTableModels = LayoutCache.LoadValidationTables(progressDialog);
                        }
                        progressDialog.Value++;
                        if (context.Canceller.IsCancelled())
                        {
                            return context.Cancelled(PurgeMessages.LayoutStep.Validating);
                        }

                        progressDialog.Line1 = StringLookup.LookupString(735548580);
                        using (timings.Measure(StringLookup.LookupString(735403678)))
                        {
                            LayoutCache.ValidateEntities(validationTableModels, progressDialog, false);
                        }
                        progressDialog.Value++;
                        if (context.Canceller.IsCancelled())
                        {
                            return context.Cancelled(PurgeMessages.LayoutStep.Validating);
                        }
                        // JobRunner cancellation is checked first. A cancel pressed in the dialog
                        // yields its own message instead of a Cancelled result.
                        if (progressDialog.HasUserCancelled)
                        {
                            return StringLookup.LookupString(735403744);
                        }

                        using (timings.Measure(StringLookup.LookupString(735427518)))
                        {
                            progressDialog.Line1 = StringLookup.LookupString(735364026);
                            LayoutCache.ClearCache();
                            progressDialog.Value++;

                            // Guid.Empty stands for the whole project here, as it does in
                            // GetCircuitIds and AssignLegs further down when no target is given.
                            CircuitTools2.InvalidateCache(Guid.Empty);

                            progressDialog.Line1 = StringLookup.LookupString(735477013);
                            LayoutCache.RefreshLabelsTask(false, progressDialog, true, false);
                            progressDialog.Value++;
                            if (context.Canceller.IsCancelled())
                            {
                                return context.Cancelled(PurgeMessages.LayoutStep.Applying);
                            }
                            if (progressDialog.HasUserCancelled)
                            {
                                return StringLookup.LookupString(735403552);
                            }

                            progressDialog.Line1 = StringLookup.LookupString(735363089);
                            LayoutCache.ReloadCircuitOriginBlocks(progressDialog);
                            progressDialog.Value++;
                            if (context.Canceller.IsCancelled())
                            {
                                return context.Cancelled(PurgeMessages.LayoutStep.Applying);
                            }
                            if (progressDialog.HasUserCancelled)
                            {
                                return StringLookup.LookupString(735404528);
                            }

                            progressDialog.Line1 = StringLookup.LookupString(735477628);
                            // This second refresh, using the other RefreshLabelsTask overload,
                            // runs only after ReloadCircuitOriginBlocks has finished.
                            LayoutCache.RefreshLabelsTask(true, null, false, progressDialog, null);
                            progressDialog.Value++;
                            if (context.Canceller.IsCancelled())
                            {
                                return context.Cancelled(PurgeMessages.LayoutStep.Applying);
                            }
                        }
                    }
                    else
                    {
                        // For one circuit, only that circuit's caches are invalidated and cleared.
                        // Validation and origin block reload are skipped.
                        CircuitTools2.InvalidateCache(targetId.Value);
                        LayoutCache.ClearCircuitCache(targetId.Value);

                        progressDialog.Line1 = StringLookup.LookupString(735477013);
                        LayoutCache.RefreshLabelsTask(false, progressDialog, false, false);
                        progressDialog.Value++;
                        if (context.Canceller.IsCancelled())
                        {
                            return context.Cancelled(PurgeMessages.LayoutStep.Applying);
                        }
                        if (progressDialog.HasUserCancelled)
                        {
                            // The circuit name is placed between two looked-up text pieces.
                            return StringLookup.LookupString(735404195) + context.Name + StringLookup.LookupString(735404186);
                        }

                        progressDialog.Line1 = StringLookup.LookupString(735477628);
                        LayoutCache.RefreshLabelsTask(false, null, false, progressDialog, null);
                        progressDialog.Value++;
                        if (context.Canceller.IsCancelled())
                        {
                            return context.Cancelled(PurgeMessages.LayoutStep.Applying);
                        }
                    }

                    context.IsRebuilt = true;
                }
            }
            else
            {
                // The default branch handles every mode other than the two tested above.
                // CountLegacyShapes returns a four-part tuple: total steps, legacy count, changed
                // count and an error message. Any non-null message ends the run.
                if (includeLegacy)
                {
                    string errorMessage;
                    using (timings.Measure(StringLookup.LookupString(735404036)))
                    {
                        var counts = CountLegacyShapes(context.ActiveDocument, context.LayoutId);
                        context.TotalSteps = counts.Item1;
                        legacyCount = counts.Item2;
                        context.ChangedCount = counts.Item3;
                        errorMessage = counts.Item4;
                    }

                    if (errorMessage != null)
                    {
                        return errorMessage;
                    }

                    context.Applied = true;
                }

                Dictionary<string, ObjectId> circuitIds;
                // Validation runs only for the whole project. Maximum 2 matches the two increments
                // inside this dialog.
                if (!targetId.HasValue)
                {
                    using (var progressDialog = new JalnenexProgressDialog())
                    {
                        progressDialog.AlsoCancelWhen = context.Canceller.CancelCheck();
                        progressDialog.Show();
                        progressDialog.Maximum = 2;

                        progressDialog.Line1 = StringLookup.LookupString(735548761);
                        List<EntityValidationTable> validationTableModels;
                        using (timings.Measure(StringLookup.LookupString(735403701)))
                        {
                            validationTableModels = LayoutCache.LoadValidationTables(progressDialog);
                        }
                        progressDialog.Value++;
                        if (context.Canceller.IsCancelled())
                        {
                            return context.Cancelled(PurgeMessages.LayoutStep.Validating);
                        }

                        progressDialog.Line1 = StringLookup.LookupString(735548580);
                        using (timings.Measure(StringLookup.LookupString(735403678)))
                        {
                            LayoutCache.ValidateEntities(validationTableModels, progressDialog, false);
                        }
                        progressDialog.Value++;
                        if (context.Canceller.IsCancelled())
                        {
                            return context.Cancelled(PurgeMessages.LayoutStep.Validating);
                        }
                    }

                    circuitIds = ProjectScopes.GetCircuitIds(Guid.Empty, false);
                }
                else
                {
                    circuitIds = ProjectScopes.GetCircuitIds(targetId.Value, false);
                }

                // A null or empty id map ends the run, with a different message depending on
                // whether the whole project or a named circuit was asked for.
                if (circuitIds == null || circuitIds.Count == 0)
                {
                    return !targetId.HasValue
                        ? StringLookup.LookupString(735404975)
                        : StringLookup.LookupString(735404048) + context.Name + StringLookup.LookupString(735404150);
                }

                // The graph is passed by ref to the helper and to the lookups, so any of them may
                // replace the instance. Later steps use whatever the graph variable holds at that
                // point.
                var graph = new zaldaNia.Layout.Graph.LayoutGraph();
                var graphDataProviderHelper = new GraphDataProviderHelper(ref graph);
                Dictionary<NodeKey, zaldaNia.Layout.Graph.Node> nodes;
                Dictionary<EdgeKey, zaldaNia.Layout.Graph.Edge> edges;
                using (timings.Measure(StringLookup.LookupString(735535685)))
                {
                    // Nodes and edges are filled as out parameters. An empty node set ends the run
                    // while still inside the measured block.
                    ProjectCacheLookups.GetNodesAndEdges(circuitIds, out nodes, out edges, ref graph, ref graphDataProviderHelper, true, true);
                    if (nodes == null || nodes.Count == 0)
                    {
                        return StringLookup.LookupString(735404950);
                    }

                    if (!targetId.HasValue)
                    {
                        // For the whole project, reuseLayout is passed to both flags. For one
                        // circuit, both are false and the scope is the target id.
                        ProjectCacheLookups.AssignLegs(nodes, edges, ref graph, reuseLayout, reuseLayout, ref graphDataProviderHelper, Guid.Empty, null);
                    }
                    else
                    {
                        ProjectCacheLookups.AssignLegs(nodes, edges, ref graph, false, false, ref graphDataProviderHelper, targetId.Value, null);
                    }
                }

                if (context.Canceller.IsCancelled())
                {
                    return context.Cancelled(PurgeMessages.LayoutStep.Arranging);
                }

                AssistantProgressOverlay.Report(StringLookup.LookupString(735404992), null);

                bool arranged;
                using (timings.Measure(StringLookup.LookupString(735404844)))
                {
                    // Arranging gets the cancellation token and the KeyBuilder carrying the
                    // duration budget, so it can stop early. It returns false if it does not
                    // produce an arrangement.
                    arranged = GraphLayoutHelper.ArrangeCircuits(ref graph, ref graphDataProviderHelper, nodes, context.Canceller.GetToken(), context.Workspace.KeyBuilder, edges);
                }

                // Succeeded is set before the cancellation return below, so RunAsync logs it even
                // for a cancelled run. It needs arranging to succeed, no cancellation, and the
                // elapsed KeyBuilder time within DurationMs as judged by IsWithinBudget.
                context.Workspace.Succeeded = arranged
                    && !context.Canceller.IsCancelled()
                    && CacheSettings.IsWithinBudget(context.Workspace.KeyBuilder.Elapsed(), context.Workspace.DurationMs);

                if (context.Canceller.IsCancelled())
                {
                    return context.Cancelled(PurgeMessages.LayoutStep.Arranging);
                }

                if (!arranged)
                {
                    // The message suffix changes with includeLegacy.
                    return StringLookup.LookupString(735404856)
                        + (includeLegacy ? StringLookup.LookupString(735404696) : StringLookup.LookupString(735404721));
                }

                AssistantProgressOverlay.Report(StringLookup.LookupString(735404737), null);

                bool routed;
                using (timings.Measure(StringLookup.LookupString(735426646)))
                {
                    routed = LayoutBuilder.RoutePointsToEdges(graph, nodes, edges, false, false, false, true);
                }

                // A routing failure that coincides with cancellation is reported as the Arranging
                // step. Otherwise it becomes a message whose suffix depends on includeLegacy.
                if (!routed)
                {
                    return context.Canceller.IsCancelled()
                        ? context.Cancelled(PurgeMessages.LayoutStep.Arranging)
                        : StringLookup.LookupString(735404589)
                            + (includeLegacy ? StringLookup.LookupString(735404696) : StringLookup.LookupString(735404612));
                }

                // Cancellation after a successful route is reported as the Routing step.
                if (context.Canceller.IsCancelled())
                {
                    return context.Cancelled(PurgeMessages.LayoutStep.Routing);
                }

                if (applyAfterLayout)
                {
                    AssistantProgressOverlay.Report(StringLookup.LookupString(735405476), null);

                    bool applied;
                    PurgeMessages.LayoutStep? failedStep;
                    using (timings.Measure(StringLookup.LookupString(735403900)))
                    {
                        applied = ApplyLayout(targetId, context.Canceller, out failedStep);
                    }

                    // Here any failed step is reported as Applying, whatever step ApplyLayout
                    // named, unlike the apply-only branch.
                    if (failedStep.HasValue)
                    {
                        return context.Cancelled(PurgeMessages.LayoutStep.Applying);
                    }

                    if (applied)
                    {
                        context.IsRebuilt = true;
                    }
                    else
                    {
                        // A layout that was not applied does not end the run. The reason is
                        // carried into the summary, and IsRebuilt stays false.
                        context.FailureReason = StringLookup.LookupString(735405445);
                    }
                }
            }
        }

        // Raised after the document lock is released, for every run that got past the branches.
        EventsHelper.RaiseControlUpdateRequiredEvent();

        QueryKeys.DeviceKey deviceKey = null;
        var currentMode = context.Mode;
        // The device key is gathered only for the routing mode (the same key isRouting tests
        // below) and for the apply-only mode of the first branch.
        if (currentMode == StringLookup.LookupString(735426646) || currentMode == StringLookup.LookupString(735427491))
        {
            // A failure is logged and swallowed. deviceKey stays null, so the device summary is
            // left out of the result.
            try
            {
                using (timings.Measure(StringLookup.LookupString(735405525)))
                using (context.ActiveDocument.LockDocument())
                {
                    deviceKey = QueryKeys.GetDeviceKey(context.ActiveDocument, context.LayoutId);
                }
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(
                    ex,
                    StringLookup.LookupString(735405348),
                    StringLookup.LookupString(735405333),
                    StringLookup.LookupString(735400208),
                    388);
            }
        }

        // Read after all changes, for comparison with OriginalCount.
        context.CurrentCount = GetLayoutCount(context.LayoutId);

        var isRouting = context.Mode == StringLookup.LookupString(735426646);

        var drawingName = Path.GetFileName(context.ActiveDocument.Name);
        // These are true only for the routing mode with the matching option set. Otherwise they
        // are null and omitted from the JSON.
        bool? reused = reuseLayout && isRouting ? true : null;
        bool? legacy = includeLegacy && isRouting ? true : null;
        int? totalSteps = context.TotalSteps > 0 ? context.TotalSteps : null;
        // The step summary joins the totals with looked-up separators. For example, TotalSteps 12
        // and legacyCount 3 give 12, separator, 3, separator.
        string stepSummary = context.TotalSteps > 0
            ? $"{context.TotalSteps}{StringLookup.LookupString(735405438)}{legacyCount}{StringLookup.LookupString(735405407)}"
            : null;
        int? changedCount = context.ChangedCount > 0 ? context.ChangedCount : null;
        // The skip rule text is built even when ChangedCount is zero, although changedCount itself
        // becomes null in that case.
        string skipRule = CacheSettings.DescribeSkipRule(context.ChangedCount);
        int? durationMs = isRouting ? context.Workspace.DurationMs : null;
        // Elapsed time is rounded to two decimals, so 3.14159 seconds becomes 3.14.
        double? elapsedSeconds = isRouting
            ? Math.Round(context.Workspace.KeyBuilder.Elapsed().TotalSeconds, 2)
            : null;
        bool? succeeded = context.Workspace.Succeeded ? true : null;

        TripleTuple<int, int, string> deviceSummary = null;
        // A device summary is built only when the key exists and reports a count above zero. It
        // holds count, total and label.
        if (deviceKey != null && deviceKey.GetCount() > 0)
        {
            deviceSummary = new TripleTuple<int, int, string>(deviceKey.GetCount(), deviceKey.GetTotal(), deviceKey.GetLabel());
        }

        // Arguments are positional and must follow the seventeen type parameters in order.
        // IsRebuilt is the only plain bool, so it is always serialized; the counts are nullable
        // and drop out when null.
        var result = new RoutingRunResult<string, string, bool?, string, bool?, int?, string, int?, string, int?, int?, bool, int?, double?, bool?, TripleTuple<int, int, string>, string>(
            drawingName,
            context.Mode,
            reused,
            context.Name,
            legacy,
            totalSteps,
            stepSummary,
            changedCount,
            skipRule,
            context.OriginalCount,
            context.CurrentCount,
            context.IsRebuilt,
            durationMs,
            elapsedSeconds,
            succeeded,
            deviceSummary,
            CacheSettings.BuildSummary(context.Mode, applyAfterLayout, context.FailureReason, context.Workspace.Succeeded, context.Workspace.DurationMs));

        // JobRunner.Complete receives the JSON and the Cancelled method as a delegate, and its
        // return value is what the caller gets.
        return context.Canceller.Complete(JsonSerializer.Serialize(result, JsonOptions), context.Cancelled);
    }

    /// <summary>
    /// onComplete runs after the task settles, whether it finished, faulted or was cancelled. The
    /// task's exception still propagates after onComplete returns.
    /// </summary>
    private static async Task<T> AwaitThenAsync<T>(Task<T> task, Action onComplete)
    {
        try
        {
            return await task;
        }
        finally
        {
            onComplete();
        }
    }

    /// <summary>
    /// Runs its action at most once. The field is cleared before the call, so a repeated Dispose
    /// does nothing, even if the action threw the first time.
    /// </summary>
    private sealed class ActionDisposable : IDisposable
    {
        private Action OnDispose;

        public ActionDisposable(Action onDispose)
        {
            OnDispose = onDispose;
        }

        public void Dispose()
        {
            var action = OnDispose;
            OnDispose = null;
            if (action == null)
            {
                return;
            }
            action();
        }
    }

    /// <summary>
    /// Shared by RunAsync and RunLayoutAsync. RunLayoutAsync writes Succeeded, and RunAsync reads
    /// it, with the timings and the budget, in its finally block for logging.
    /// </summary>
    private sealed class LayoutWorkspace
    {
        internal TimingOptions KeyBuilder;
        internal int DurationMs;
        internal bool Succeeded;
        internal bool Flagged;
        /// <summary>
        /// Collects the named blocks wrapped in Measure during the run, and sums them for TotalMs.
        /// </summary>
        internal readonly Profiler Timings = new Profiler();
    }

    private sealed partial class LayoutContext
    {
        /// <summary>
        /// Taken from LayoutCache.CurrentId at the start. The same id is used for both layout
        /// counts and for the device key query.
        /// </summary>
        public Guid LayoutId;
        public LayoutWorkspace Workspace;
        public string Mode;
        public bool Applied;
        public JobRunner Canceller;
        public string Name;
        public Document ActiveDocument;
        /// <summary>
        /// Both counts hold GetLayoutCount results. They are nullable and are passed to the result
        /// without conversion.
        /// </summary>
        public int? OriginalCount;
        public int? CurrentCount;
        public bool IsRebuilt;
        public string FailureReason;
        /// <summary>
        /// Filled only by CountLegacyShapes, so both stay zero in the other modes. Zero is turned
        /// into null, or no step summary, when the result is built.
        /// </summary>
        public int TotalSteps;
        public int ChangedCount;
    }
}
