/*
 * Hosts the WPF Design Assistant panel, which runs precheck validation on the active AutoCAD
 * drawing and renders the results as nested category and rule expanders. Rechecks are requested by
 * queuing an AutoCAD command string, either at once or after retries and an idle wait while no
 * drawing is open. RefreshValidationAsync drives RunPrecheckAsync, which locks the document on the
 * dispatcher, runs the rule service, marshals progress back to the UI and passes the report to
 * LoadValidationReport. State shared across these paths is _precheckSummary, published through
 * SetSummary and SummaryChanged, and the ViewModel's IsValidating flag, which the run entry points
 * check to refuse overlapping runs. Reset requests that arrive mid-run are held by
 * _precheckResetGate and applied when the run ends. Results are rebuilt from the ViewModel's
 * categories in full or compact density, and the per-item buttons lead to a fix command or to the
 * zoom service.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using zalrora.Helpers;
using zalrora.Settings;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ApplicationDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using SytaRa.Logging;
using SytaRa.Licensing;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Validation.Models;
using BelveTix.DesignAssistant.Services;
using BelveTix.AutocadDrawing.Interfaces;

namespace zalrora.UI
{
    /// <summary>
    /// Design Assistant Control - Content for DesignAssistant tab
    /// </summary>
    public partial class DesignAssistantControl : UserControl
    {
        /// <summary>
        /// Set once an initial validation has been scheduled, so TriggerInitialValidationIfNeeded
        /// fires only once per drawing; UpdateDrawingName and ResetToNotRunInternal clear it.
        /// </summary>
        private bool _hasRunInitialValidation;
        /// <summary>
        /// Current density. It is read throughout rendering and by RefreshAIBalance, which does
        /// nothing while compact.
        /// </summary>
        private bool _compact;
        /// <summary>
        /// Guards ScheduleRefreshCommand against stacking timers or Idle subscriptions; it is
        /// cleared by the timer tick, the idle handler, or giving up after too many retries.
        /// </summary>
        private bool _refreshScheduled;

        // Not-run baseline captured on entry into Running; restored on every exit path.
        private PrecheckSummary _precheckSummary = PrecheckSummary.NotRun(null);

        // Bounds ScheduleRefreshCommand's DocumentManager timer retries.
        private int _refreshScheduleAttempts = 0;

        // Folds an in-run RESET click into the done-rerun instead of tearing down mid-run.
        private readonly PrecheckResetGate _precheckResetGate = new PrecheckResetGate();

        /// <summary>
        /// A null name falls back to "Current Drawing", the same default UpdateDrawingName uses.
        /// </summary>
        public DesignAssistantControl(string? drawingName = null)
        {
            InitializeComponent();

            DrawingName = drawingName ?? "Current Drawing";

            // Initialize UI
            DrawingNameText.Text = DrawingName;

            // The control owns its view model and binds it as DataContext, so the XAML bindings
            // and the code-built result tree read the same instance.
            ViewModel = new DesignAssistantViewModel();
            this.DataContext = this.ViewModel;

            // _compact is still false here, so the credit balance is always fetched once at
            // construction.
            RefreshAIBalance();
        }

        /// <summary>Fires whenever the summary changes.</summary>
        public event EventHandler? SummaryChanged;

        /// <summary>
        /// Toolbar/header summary.
        /// </summary>
        public PrecheckSummary Summary => _precheckSummary;

        /// <summary>
        /// Title-bar status line: {auto|manual} · {layer} · {slug}.
        /// </summary>
        public string StatusLine
        {
            // The mode flag comes from the current project settings and falls back to false
            // (manual) when there are no project settings; the current time is passed so the
            // formatter can work with the summary's timestamp.
            get
            {
                var mode = SettingsHelper.CurrentProjectSettings
                    ?.AutoRefreshDesignAssistantOnSave ?? false;
                return AssistantPrecheckSectionLogic.StatusLine(_precheckSummary, mode, System.DateTimeOffset.Now);
            }
        }

        /// <summary>
        /// Mirrors the view model flag; callers use it to avoid starting a second run.
        /// </summary>
        public bool IsValidating => ViewModel.IsValidating;

        public DesignAssistantViewModel ViewModel { get; }

        public string DrawingName { get; private set; }

        /// <summary>
        /// Chooses between the dark-theme and cautionary danger brushes whenever failure colours
        /// are built.
        /// </summary>
        private bool IsDarkMode()
        {
            return ApplicationSettings.CurrentApplicationSettingsInstance.IsDarkMode;
        }

        /// <summary>
        /// Single place where the summary changes, so SummaryChanged always fires after an
        /// assignment; null becomes a reason-less NotRun summary instead of a null field.
        /// </summary>
        private void SetSummary(PrecheckSummary? summary)
        {
            _precheckSummary = summary ?? PrecheckSummary.NotRun(null);
            SummaryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clearing the flag re-arms TriggerInitialValidationIfNeeded, so the next call for the new
        /// drawing schedules a fresh validation.
        /// </summary>
        public void UpdateDrawingName(string? drawingName)
        {
            DrawingName = drawingName ?? "Current Drawing";
            DrawingNameText.Text = DrawingName;
            _hasRunInitialValidation = false;
        }

        /// <summary>
        /// Runs at most once until the flag is cleared; the retry counter is zeroed so the
        /// scheduling below gets its full retry budget.
        /// </summary>
        public void TriggerInitialValidationIfNeeded()
        {
            if (_hasRunInitialValidation)
            {
                return;
            }

            _hasRunInitialValidation = true;
            _refreshScheduleAttempts = 0;
            ScheduleRefreshCommand();
        }

        /// <summary>
        /// Displays the AI credit balance (full view only).
        /// </summary>
        private async void RefreshAIBalance()
        {
            // Compact density hides the AI review panel, so no network or license call is made;
            // ApplyCompactDisplay calls this again when switching back to full.
            if (_compact)
            {
                return;
            }

            try
            {
                // Asks the server when a server balance is already known, otherwise takes the
                // locally computed status.
                var status = AiFeatureLicense.ServerBalance != null
                    ? await AiFeatureLicense.GetServerStatusAsync(CancellationToken.None)
                    : AiFeatureLicense.GetStatus(false, true);

                // Unlicensed users see the refusal text, or nothing if there is none; licensed
                // users see the formatted remaining count followed by "credits remaining".
                var balanceText = !status.Licensed
                    ? status.Refusal ?? string.Empty
                    : AiFeatureLicense.FormatBalance(status.Remaining) + " credits remaining";

                // The text is written through the dispatcher so it is set on the UI thread
                // wherever the await resumed.
                await Dispatcher.InvokeAsync(() => AIBalanceText.Text = balanceText);
            }
            catch (Exception ex)
            {
                // This is an async void method, so an exception left uncaught here would reach the
                // dispatcher; failures are only logged at debug level and the old text stays.
                Log.Debug(ex, "AI balance refresh failed");
            }
        }

        /// <summary>
        /// Shows the given reason both as the empty-state text and in the summary, so the header
        /// and the panel agree.
        /// </summary>
        public void ShowNotRun(string reason)
        {
            ResetToCleanEmptyState(reason);
            SetSummary(PrecheckSummary.NotRun(reason));
        }

        /// <summary>
        /// The not-run wording depends on density; ApplyCompactDisplay swaps it when density
        /// changes.
        /// </summary>
        private string NotRunEmptyText() => AssistantPrecheckSectionLogic.NotRunEmptyText(_compact);

        /// <summary>
        /// While a run is in progress the gate records the request and returns false; the teardown
        /// then happens in RunPrecheckAsync's finally once the run ends.
        /// </summary>
        public void ResetToNotRun()
        {
            if (!_precheckResetGate.Request(ViewModel.IsValidating))
            {
                Log.Information("PRECHECK_TEARDOWN_DEFERRED source=AssistantTabReset");
                return;
            }

            // No run is active, so the teardown is applied at once.
            ResetToNotRunInternal();
        }

        // Restore the idle empty state without controlling global pane visibility.
        private void ResetToNotRunInternal()
        {
            // Clears the flag so a later TriggerInitialValidationIfNeeded schedules validation
            // again.
            _hasRunInitialValidation = false;
            ResetToCleanEmptyState(NotRunEmptyText());
            SetSummary(PrecheckSummary.NotRun(null));
        }

        /// <summary>
        /// Resets panel, view model counters and visibility to the idle layout, but leaves the
        /// summary untouched; every caller sets the summary itself afterwards.
        /// </summary>
        private void ResetToCleanEmptyState(string emptyText)
        {
            // Rendered category expanders are dropped first so stale results cannot stay visible
            // beside the empty-state text.
            PrecheckCategoriesPanel.Children.Clear();
            ViewModel.LoadValidationResults(Enumerable.Empty<ValidationRuleResult>());
            ViewModel.LoadAIValidationResults(Enumerable.Empty<ValidationRuleResult>());
            ViewModel.PrecheckScore = 0;
            ViewModel.AIScore = 0;
            ViewModel.TotalScore = 0;
            ViewModel.ChecksPassedCount = 0;
            ViewModel.IssuesCount = 0;
            ViewModel.IsValidating = false;
            ViewModel.CurrentRuleName = null;
            ValidationInProgressPanel.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Collapsed;
            ValidationStatusText.Text = emptyText;
            EmptyStateBorder.Visibility = Visibility.Visible;
            CategoriesScrollViewer.Visibility = Visibility.Visible;
            // Re-enables the recheck button and clears the wait cursor, undoing what
            // RequestRecheck and RunPrecheckAsync set.
            ForceValidateDrawingButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Public API to run validation from the AssistantTab.
        /// </summary>
        public async Task RefreshValidationAsync()
        {
            // IsValidating is read on the UI thread; from a background thread the read goes
            // through a blocking Dispatcher.Invoke.
            bool isValidating = false;
            if (Dispatcher.CheckAccess())
            {
                isValidating = ViewModel.IsValidating;
            }
            else
            {
                Dispatcher.Invoke(() => isValidating = ViewModel.IsValidating);
            }

            // A run is already active, so the call returns without queuing another.
            if (isValidating)
            {
                return;
            }

            // Off the UI thread, the whole method is re-entered on the dispatcher; Unwrap makes
            // the caller await the finished run rather than only the dispatch.
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync<Task>(RefreshValidationAsync).Task.Unwrap();
                return;
            }

            // AI results and the combined score are cleared before the precheck, because
            // LoadValidationReport sets AIScore to 0 and derives TotalScore from the precheck
            // alone.
            ViewModel.LoadAIValidationResults(Enumerable.Empty<ValidationRuleResult>());
            ViewModel.AIScore = 0;
            ViewModel.TotalScore = 0;
            await RunPrecheckAsync();
        }

        /// <summary>
        /// The returned flag is ignored here; RequestRecheck shows its own message when there is no
        /// document.
        /// </summary>
        private void ForceValidateDrawingButton_Click(object sender, RoutedEventArgs e)
        {
            RequestRecheck();
        }

        /// <summary>
        /// Returns true only when the recheck command was queued; it returns false while validating
        /// or when no document is active.
        /// </summary>
        public bool RequestRecheck()
        {
            bool isValidating = false;
            if (Dispatcher.CheckAccess())
            {
                isValidating = ViewModel.IsValidating;
            }
            else
            {
                Dispatcher.Invoke(() => isValidating = ViewModel.IsValidating);
            }

            if (isValidating)
            {
                return false;
            }

            if (!Dispatcher.CheckAccess())
            {
                // Re-runs the whole method synchronously on the UI thread so the button and the
                // document are touched there, and passes the result back.
                return Dispatcher.Invoke<bool>(RequestRecheck);
            }

            var doc = AcadApplication.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                WindowHelper.ShowMessageBox(
                    "No active document",
                    "Design Assistant",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // The button stays disabled until RunPrecheckAsync's finally or ResetToCleanEmptyState
            // enables it again.
            ForceValidateDrawingButton.IsEnabled = false;
            // The trailing space ends the command string like Enter; the arguments ask AutoCAD to
            // activate the document, not to wrap up an inactive one, and to echo the command.
            doc.SendStringToExecute("FCADDA_ECRECHECK ", true, false, true);
            return true;
        }

        /// <summary>
        /// Schedules a Design Assistant refresh command to run via AutoCAD's command queue.
        /// Retries while no document is active, then queues on the next idle.
        /// </summary>
        public void ScheduleRefreshCommand()
        {
            // A pending timer or Idle subscription, or a running validation, makes further calls
            // no-ops.
            if (_refreshScheduled || ViewModel.IsValidating)
            {
                return;
            }

            // The flag is set before branching so that re-entrant calls during the wait are
            // ignored.
            _refreshScheduled = true;
            var doc = AcadApplication.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                // The counter is not cleared here; TriggerInitialValidationIfNeeded zeroes it
                // before scheduling.
                _refreshScheduleAttempts++;
                // Allows five retries 250 ms apart, about 1.25 s in all; the sixth consecutive
                // call without a document clears the flag and warns the user instead of retrying.
                if (_refreshScheduleAttempts > 5)
                {
                    _refreshScheduled = false;
                    WindowHelper.ShowMessageBox(
                        "No active drawing is available for the Design Assistant. Open a drawing and try again.",
                        "Design Assistant",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                    // One-shot timer: it stops itself and clears the guard flag before calling
                    // back in, otherwise the guard would reject the retry.
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        _refreshScheduled = false;
                        ScheduleRefreshCommand();
                    };
                    timer.Start();
                }
            }
            else
            {
                // A document exists, so the command is queued on the next Idle, when AutoCAD can
                // accept it.
                AcadApplication.Idle += OnApplicationIdle;
            }
        }

        /// <summary>
        /// Runs once per scheduling; it unsubscribes first so later Idle events do nothing, and
        /// clears the guard so a new schedule is allowed.
        /// </summary>
        private void OnApplicationIdle(object? sender, EventArgs e)
        {
            AcadApplication.Idle -= OnApplicationIdle;
            _refreshScheduled = false;
            var doc = AcadApplication.DocumentManager.MdiActiveDocument;
            // The document is fetched again because the active drawing may have closed between
            // scheduling and idle.
            if (doc != null)
            {
                // Queue the refresh command for execution when AutoCAD is ready
                doc.SendStringToExecute("FCADDA_ECRECHECK ", true, false, true);
            }
            else
            {
                WindowHelper.ShowMessageBox(
                    "The active drawing closed before the Design Assistant could run.",
                    "Design Assistant",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Loads pre-computed validation results into the ViewModel.
        /// </summary>
        public void LoadValidationReport(ValidationReport report)
        {
            // Results go into the view model first, because DisplayCategories and the counts read
            // below come from it.
            ViewModel.LoadValidationResults(report.Results);
            ViewModel.PrecheckScore = report.PrecheckScore;
            ViewModel.AIScore = 0;
            // Scales the precheck score by 100/70; for example a PrecheckScore of 56 gives 5600 /
            // 70 = 80, and 70 gives 100.
            ViewModel.TotalScore = report.PrecheckScore * 100 / 70;
            // Rebuilds the result tree and hides the empty state.
            DisplayCategories();
            var passed = ViewModel.ChecksPassedCount;
            var issues = ViewModel.IssuesCount;
            // The summary becomes Done with the counts the view model holds after loading and the
            // current time.
            SetSummary(PrecheckSummary.Done(passed, issues, ViewModel.TotalScore, DateTimeOffset.Now));
            // Refreshed after each report, so the credit text is current after a run.
            RefreshAIBalance();
        }

        #region Precheck Run

        /// <summary>
        /// Runs the precheck rules under a document lock and loads the report.
        /// </summary>
        private async Task RunPrecheckAsync()
        {
            // Kept so the finally block can restore it if the summary is still Running when the
            // run exits.
            var preRunSummary = _precheckSummary;
            try
            {
                // A DI scope is opened for this run; the service obtained from it is used only
                // while the scope is alive.
                using var scope = ServiceLocator.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IDesignAssistantService>();
                // The rule total comes from the "Precheck" entry of the service's counts; a
                // missing entry gives 0, which also seeds ChecksRemainingCount.
                var ruleCount = service.GetRuleCounts().TryGetValue("Precheck", out var count) ? count : 0;

                // The summary switches to Running before any UI change, so listeners see the run
                // state first.
                SetSummary(PrecheckSummary.Running(ruleCount));
                PrecheckCategoriesPanel.Children.Clear();
                ViewModel.IsValidating = true;
                ViewModel.ChecksPassedCount = 0;
                ViewModel.IssuesCount = 0;
                ViewModel.ChecksRemainingCount = ruleCount;
                ViewModel.CurrentRuleName = "Starting validation...";
                EmptyStateBorder.Visibility = Visibility.Collapsed;
                ValidationInProgressPanel.Visibility = Visibility.Visible;
                CategoriesScrollViewer.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Visible;
                ForceValidateDrawingButton.IsEnabled = false;
                // The wait cursor is cleared in the finally block or by ResetToCleanEmptyState.
                Mouse.OverrideCursor = Cursors.Wait;
                Log.Information("Precheck validation started with {RuleCount} rules", ruleCount);

                // Progress is delivered on whatever thread the service reports from;
                // OnValidationProgress marshals it to the UI.
                var progress = new ActionProgress<ValidationProgress>(OnValidationProgress);
                // Set inside the dispatcher callback below and read by the lock-ready callback to
                // detect a disposed drawing.
                ApplicationDocument? lockedDocument = null;
                // The service calls this once it holds its lock. Yielding at Background priority
                // lets pending UI work, such as a RESET click reaching the gate, be processed
                // first; a pending reset or a disposed drawing then aborts the run through
                // OperationCanceledException.
                Func<Task> onBackendLockReady = async () =>
                {
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    if (_precheckResetGate.Pending || (lockedDocument?.IsDisposed ?? false))
                    {
                        throw new OperationCanceledException("Precheck cancelled: reset requested or drawing closed");
                    }
                };
                var stopwatch = Stopwatch.StartNew();

                // Posted at Background priority so the running layout set above can render before
                // validation starts; Unwrap turns the dispatched async lambda into a Task of the
                // report.
                var report = await Dispatcher.InvokeAsync(async () =>
                {
                    Log.Information("Precheck acquiring document lock after {ElapsedMs} ms", stopwatch.ElapsedMilliseconds);

                    // Gain exclusive access to document for entire operation duration
                    var doc = AcadApplication.DocumentManager.MdiActiveDocument;
                    lockedDocument = doc;
                    // With no active document the using holds null and no lock is taken; otherwise
                    // the lock is released only after the awaited validation finishes, because the
                    // using scope spans the await.
                    using var documentLock = doc?.LockDocument();

                    // Initialisation happens inside the lock, before the rules run.
                    service.EnsureInitialized();
                    return await service.ValidatePrecheckRulesAsync(progress, onBackendLockReady);
                }, DispatcherPriority.Background).Task.Unwrap();

                Log.Information("Precheck validation finished in {ElapsedMs} ms", stopwatch.ElapsedMilliseconds);
                // Reached only on success; LoadValidationReport replaces the Running summary with
                // Done.
                LoadValidationReport(report);
            }
            catch (OperationCanceledException ex)
            {
                Log.Information("Precheck validation cancelled: {Reason}", ex.Message);
                // A cancelled run goes back to the idle not-run state and re-arms initial
                // validation.
                ResetToNotRunInternal();
            }
            catch (Exception ex)
            {
                WindowHelper.ShowMessageBox(
                    "Validation failed: " + ex.Message,
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // The panel and summary are reset only if the run got as far as Running; an
                // earlier failure leaves the previous results as they were.
                if (_precheckSummary.State == PrecheckState.Running)
                {
                    ResetToCleanEmptyState(NotRunEmptyText());
                    SetSummary(PrecheckSummary.NotRun(null));
                }
            }
            finally
            {
                // These restores run on every exit path, which undoes the running layout after
                // success, cancellation or failure.
                ValidationInProgressPanel.Visibility = Visibility.Collapsed;
                LoadingPanel.Visibility = Visibility.Collapsed;
                CategoriesScrollViewer.Visibility = Visibility.Visible;
                ViewModel.IsValidating = false;
                ViewModel.CurrentRuleName = null;
                ForceValidateDrawingButton.IsEnabled = true;
                Mouse.OverrideCursor = null;

                // If no path above replaced the Running summary, the summary from before the run
                // is restored.
                if (_precheckSummary.State == PrecheckState.Running)
                {
                    SetSummary(preRunSummary);
                }

                // RunEnded reports whether a reset was requested during the run; if so, the
                // deferred teardown is applied now, after the result handling above.
                if (_precheckResetGate.RunEnded())
                {
                    Log.Information("PRECHECK_TEARDOWN_APPLIED source=RunEnded");
                    ResetToNotRunInternal();
                }
            }
        }

        /// <summary>
        /// Called by ActionProgress on the reporting thread; the update is always applied on the UI
        /// thread.
        /// </summary>
        private void OnValidationProgress(ValidationProgress progress)
        {
            RunOnUiThread(() => ApplyValidationProgress(progress));
        }

        /// <summary>
        /// Runs inline when already on the UI thread; otherwise it posts with BeginInvoke and does
        /// not wait, so the reporting thread is not blocked.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action.Invoke();
            }
            else
            {
                Dispatcher.BeginInvoke(action, Array.Empty<object>());
            }
        }

        #endregion

        #region UI Navigation - Zoom to Element

        /// <summary>
        /// Handles click on "Fix" button in validation results
        /// </summary>
        private void FixButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // PREPARATION: Extract metadata from the Fix button
                var fixButton = sender as Button;
                // The Tag holds the issue's metadata dictionary, set when the Fix button was built
                // in CreateRuleExpanderContent.
                var metadata = fixButton?.Tag as Dictionary<string, object>;

                if (metadata == null)
                {
                    WindowHelper.ShowMessageBox(
                        "Entity information not available for this issue.",
                        "Fix Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Each key is optional; a missing key or a null value gives null, and values are
                // compared as strings.
                var ruleName = metadata.TryGetValue("rule_name", out var rn) ? rn?.ToString() : null;
                var fixAction = metadata.TryGetValue("fix_action", out var fa) ? fa?.ToString() : null;
                var foundEntityExit = metadata.TryGetValue("founded_entity_exit", out var fee) ? fee?.ToString() : null;
                var founded_entity = metadata.TryGetValue("founded_entity", out var fe) ? fe?.ToString() : null;
                var suggest_layer_exit = metadata.TryGetValue("suggest_layer_exit", out var sle) ? sle?.ToString() : null;

                // Validate rule metadata contract
                if (string.IsNullOrEmpty(ruleName))
                {
                    WindowHelper.ShowMessageBox(
                        "Cannot fix: rule name is missing from validation results.",
                        "Fix Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Which keys are required depends on the rule: SingleLayerNotationStrict needs
                // founded_entity, the two many-objects rules need neither, and every other rule
                // needs founded_entity_exit.
                var isSingleLayerRule = ruleName == "SingleLayerNotationStrict";
                var isManyObjectsRule = ruleName == "ManyObjectsInLayerNotation" ||
                                        ruleName == "MultipleObjectsInLayerNotation";

                // For example, ruleName "MultipleObjectsInLayerNotation" skips both checks, while
                // any other rule with an empty founded_entity_exit stops at the second message.
                if (!isManyObjectsRule)
                {
                    if (isSingleLayerRule && string.IsNullOrEmpty(founded_entity))
                    {
                        WindowHelper.ShowMessageBox(
                            "Cannot fix: Entity handle is missing from validation results.",
                            "Fix Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    if (!isSingleLayerRule && string.IsNullOrEmpty(foundEntityExit))
                    {
                        WindowHelper.ShowMessageBox(
                            "Cannot fix: founded_entity_exit is missing from validation results.",
                            "Fix Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                // ACTION: Put validated state on the shared pending bus
                ReportRefreshState.SetPendingRefresh(ruleName, foundEntityExit, fixAction, founded_entity, suggest_layer_exit);

                var doc = AcadApplication.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    WindowHelper.ShowMessageBox(
                        "No active document",
                        "Fix Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var cmd = "FCADDA_ACTIONFIX ";
                // Queues the fix command with a trailing space to submit it, using the same
                // arguments as the recheck command.
                doc.SendStringToExecute(cmd, true, false, true);
            }
            catch (Exception ex)
            {
                // Logged through ErrorLogger and also shown to the user, so a failing click does
                // not escape the handler.
                ErrorLogger.LogException(
                    ex,
                    "Error handling fix button click",
                    "Error handling fix button click",
                    "zalrora.UI.DesignAssistantControl",
                    1351);

                WindowHelper.ShowMessageBox(
                    $"Error: {ex.Message}",
                    "Fix Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles click on "Select" button in validation results
        /// Zooms camera to the entity
        /// </summary>
        private void ZoomToElementButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Focus is cleared so the keyboard does not stay on the results panel while the
                // user works in the drawing.
                Keyboard.ClearFocus();
                // PREPARATION: Extract entity information from the Select button's Tag
                var clickedButton = sender as Button;
                // The Tag holds the item's metadata dictionary, set only on items flagged
                // zoom_available.
                var metadata = clickedButton?.Tag as Dictionary<string, object>;

                if (metadata == null)
                {
                    WindowHelper.ShowMessageBox(
                        "Entity information not available for this issue.",
                        "Zoom Information",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var layerName = metadata.TryGetValue("layer", out var layer) ? layer?.ToString() : null;
                var entityId = metadata.TryGetValue("entity_id", out var eid) ? eid?.ToString() : null;

                // VALIDATION: Ensure entity information is available
                if (string.IsNullOrEmpty(layerName) || string.IsNullOrEmpty(entityId))
                {
                    WindowHelper.ShowMessageBox(
                        "Entity information not available for this issue. The rule may not support zoom navigation.",
                        "Zoom Information",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Validate GUID format
                if (!Guid.TryParse(entityId, out var guid))
                {
                    WindowHelper.ShowMessageBox(
                        "Invalid entity ID format.",
                        "Zoom Information",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Resolved from the service locator on each click.
                var zoomService = ServiceLocator.GetRequiredService<IDrawingZoomService>();

                // Validate that entity is in the currently active drawing
                // before attempting camera action.
                if (!zoomService.IsDrawingActive(guid))
                {
                    WindowHelper.ShowMessageBox(
                        $"This entity is in a different open drawing tab.\n\n" +
                        $"• Switch to that tab in AutoCAD first,\n" +
                        $"• Then click this Zoom button again.",
                        "Zoom Information",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // highlight: true asks the service to highlight the entity as well as zoom to it;
                // a false return only produces a warning.
                var zoomSuccess = zoomService.ZoomToEntity(layerName, guid, highlight: true);
                if (!zoomSuccess)
                {
                    WindowHelper.ShowMessageBox(
                        "Could not zoom to entity.",
                        "Zoom Information",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(
                    ex,
                    "Error handling zoom button click",
                    "Error handling zoom button click",
                    "zalrora.UI.DesignAssistantControl",
                    1410);

                WindowHelper.ShowMessageBox(
                    $"Error: {ex.Message}",
                    "Zoom Information",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles click on "Select N" button in a rule header.
        /// Zooms to all listed entities.
        /// </summary>
        private void SelectExistingObjectButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                Keyboard.ClearFocus();
                // CONTEXT: Get (layer, entity id) pairs from Button Tag
                var clickedButton = sender as Button;
                // The Tag is the list of named (Layer, EntityId) tuples built in
                // CreateRuleExpanderHeader; any other Tag type gives null.
                var itemsToZoom = clickedButton?.Tag as List<(string Layer, string EntityId)>;

                // VALIDATION: Ensure entries exist
                if (itemsToZoom == null || !itemsToZoom.Any())
                {
                    WindowHelper.ShowMessageBox(
                        "Existing object information not available for this issue.",
                        "Select Objects",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Only the first entry's id is parsed; its GUID decides which drawing is checked
                // and is also passed to ZoomToEntities.
                var firstId = itemsToZoom.First().EntityId;
                if (string.IsNullOrEmpty(firstId) || !Guid.TryParse(firstId, out var firstGuid))
                {
                    WindowHelper.ShowMessageBox(
                        "Invalid entity ID format.",
                        "Select Objects",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The remaining ids are passed on as strings, skipping empty ones; Layer is not
                // used here.
                var entityIds = itemsToZoom
                    .Where(i => !string.IsNullOrEmpty(i.EntityId))
                    .Select(i => i.EntityId)
                    .ToList();

                if (!entityIds.Any())
                {
                    WindowHelper.ShowMessageBox(
                        "No zoomable items available for this issue.",
                        "Select Objects",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var zoomService = ServiceLocator.GetRequiredService<IDrawingZoomService>();

                // Validate first entity is in the currently active drawing
                if (!zoomService.IsDrawingActive(firstGuid))
                {
                    WindowHelper.ShowMessageBox(
                        $"These entities are in a different open drawing tab.\n\n" +
                        $"• Switch to that tab in AutoCAD first,\n" +
                        $"• Then click this Select button again.",
                        "Select Objects",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // highlight: true asks the service to highlight the selected entities; a false
                // return shows a warning.
                var jumpSuccess = zoomService.ZoomToEntities(entityIds, firstGuid, highlight: true);

                // RECOVERY: If zoom fails, inform user with context
                if (!jumpSuccess)
                {
                    WindowHelper.ShowMessageBox(
                        $"Could not zoom to the existing objects in the drawing.",
                        "Select Objects",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(
                    ex,
                    "Error handling select existing object button click",
                    "Error handling select existing object button click",
                    "zalrora.UI.DesignAssistantControl",
                    1473);

                WindowHelper.ShowMessageBox(
                    $"Error: {ex.Message}",
                    "Select Objects",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Takes over wheel scrolling for the outer viewer unless the event began inside a nested
        /// ScrollViewer that can scroll vertically, which then keeps the wheel.
        /// </summary>
        private void Control_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not ScrollViewer scrollViewer)
            {
                return;
            }

            // Walks from the element under the mouse up the visual tree, stopping at the outer
            // viewer.
            DependencyObject? current = e.OriginalSource as DependencyObject;

            while (current != null && current != scrollViewer)
            {
                if (current is ScrollViewer childViewer &&
                    childViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                {
                    return;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            // A third of the wheel delta is used, so one standard 120-unit notch moves 40 pixels;
            // a negative delta (wheel down) increases the offset.
            var newOffset = scrollViewer.VerticalOffset - (e.Delta / 3.0);
            scrollViewer.ScrollToVerticalOffset(newOffset);
            // Marked handled so the outer viewer's own wheel handling does not scroll a second
            // time.
            e.Handled = true;
        }

        #endregion

        #region Compact Display

        /// <summary>Rule-tree compact density (matches Drawing Validation). Workspace unchanged.</summary>
        public bool Compact
        {
            get => _compact;
            set
            {
                // Setting the same value does nothing, which avoids a needless rebuild of the
                // result tree.
                if (_compact == value)
                {
                    return;
                }

                _compact = value;
                ApplyCompactDisplay();
                // The tree is rebuilt only when results are already shown, so an empty or not-run
                // panel is not filled with expanders.
                if (PrecheckCategoriesPanel.Children.Count > 0 &&
                    ViewModel.PrecheckCategories.Any())
                {
                    DisplayCategories();
                }
            }
        }

        private void ApplyCompactDisplay()
        {
            // Compact mode hides the header, the validate button and the AI review panel and
            // removes the grid's side margins.
            var vis = _compact ? Visibility.Collapsed : Visibility.Visible;
            DesignAssistantHeader.Visibility = vis;
            ValidateButtonBorder.Visibility = vis;
            AIReviewPanel.Visibility = vis;
            ResultsGrid.Margin = _compact
                ? new System.Windows.Thickness(0)
                : new System.Windows.Thickness(16, 0, 16, 0);

            // Only text that IsNotRunEmptyText recognises is replaced with the wording for the new
            // density; a custom reason from ShowNotRun stays as it is.
            if (AssistantPrecheckSectionLogic.IsNotRunEmptyText(ValidationStatusText.Text))
            {
                ValidationStatusText.Text = NotRunEmptyText();
            }

            if (_compact)
            {
                DesignAssistantControlBorder.Background = System.Windows.Media.Brushes.Transparent;
            }
            else
            {
                // Returning to full view also refreshes the AI balance, because RefreshAIBalance
                // skipped it while compact.
                DesignAssistantControlBorder.ClearValue(System.Windows.Controls.Border.BackgroundProperty); // revert to the XAML {DynamicResource Panel_Background}
                RefreshAIBalance();
            }
        }

        /// <summary>
        /// Every header builder reads its sizes from here, so a density switch requires a rebuild
        /// to take effect.
        /// </summary>
        private HeaderMetrics CurrentMetrics()
        {
            return _compact ? HeaderMetrics.Compact : HeaderMetrics.Full;
        }

        #endregion

        #region Result Rendering

        /// <summary>Compact row styles come from the theme when available, else the default card style.</summary>
        private Style RuleExpanderStyle(string resourceKey)
        {
            // In full view the category and rule expanders both use the default card style;
            // compact mode tries the theme key first.
            var style = _compact
                ? TryFindResource(resourceKey) as Style
                : null;
            // FindResource throws if the default style is missing, so a null result never reaches
            // the caller.
            return style ?? (FindResource("ValidationResultExpanderStyle") as Style)!;
        }

        /// <summary>
        /// Returns null when the key is null or the resource is not a Geometry; every caller then
        /// falls back to a text glyph.
        /// </summary>
        private FrameworkElement? BuildCompactRuleIcon(
            string? pathResourceKey,
            double viewBoundsPixels,
            double outerPixels,
            string? emptyResourceKey,
            Thickness margin,
            Brush? strokeOverride)
        {
            if (pathResourceKey == null)
            {
                return null;
            }

            var geometry = TryFindResource(pathResourceKey) as Geometry;
            if (geometry == null)
            {
                return null;
            }

            // The geometry sits on a 16 by 16 canvas, which the Viewbox scales to
            // viewBoundsPixels.
            var path = new Path { Data = geometry };
            // Keys ending in "_Path" are stroked outlines; all others are filled shapes.
            var isStrokeIcon = pathResourceKey.EndsWith("_Path", StringComparison.Ordinal);
            var fillProperty = isStrokeIcon ? Shape.StrokeProperty : Shape.FillProperty;
            if (fillProperty == Shape.StrokeProperty)
            {
                // The stroke is 16 / viewBoundsPixels canvas units, so after scaling it draws
                // about one pixel; for viewBoundsPixels 12 that is 1.333 units times 0.75 scale.
                path.StrokeThickness = 16.0 / viewBoundsPixels;
                path.StrokeStartLineCap = PenLineCap.Round;
                path.StrokeEndLineCap = PenLineCap.Round;
                path.StrokeLineJoin = PenLineJoin.Round;
            }

            // An explicit brush wins; otherwise a dynamic resource reference keeps the icon in
            // step with theme changes; with neither, the shape keeps its default brush.
            if (strokeOverride != null)
            {
                path.SetValue(fillProperty, strokeOverride);
            }
            else if (emptyResourceKey != null)
            {
                path.SetResourceReference(fillProperty, emptyResourceKey);
            }

            var icon = new Canvas();
            icon.Width = 16;
            icon.Height = 16;
            icon.Children.Add(path);

            var viewbox = new Viewbox
            {
                Width = viewBoundsPixels,
                Height = viewBoundsPixels,
                Stretch = Stretch.Uniform,
                Child = icon,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The outer grid is outerPixels square, so the icon is centred with padding around it;
            // for example a 15-pixel icon inside an 18-pixel box.
            return new Grid
            {
                Width = outerPixels,
                Height = outerPixels,
                Margin = margin,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { viewbox }
            };
        }

        /// <summary>
        /// Keeps the source colour's RGB and replaces the alpha; 38 of 255 is about 15 percent
        /// opacity. A null source, such as a resource that is not a SolidColorBrush, gives a
        /// transparent brush.
        /// </summary>
        private Brush TranslucentolorBrush(SolidColorBrush? source, byte alpha)
        {
            if (source == null)
            {
                return Brushes.Transparent;
            }

            var color = source.Color;
            return new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        /// <summary>
        /// Compact icon resource key for a category.
        /// </summary>
        private static string? GetCompactCategoryIconKey(RuleCategory category)
        {
            // Maps four categories to compact icon keys; any other category gets null and
            // therefore the text icon.
            return category switch
            {
                RuleCategory.GeneralProject => "Compact_Category_MinimumRequirement_Icon",
                RuleCategory.CircuitAndDevice => "Compact_Category_LayerNotation_Icon",
                RuleCategory.Electrical => "Compact_Category_NotationValues_Icon",
                RuleCategory.Report => "Compact_Category_FireCadCompliancy_Icon",
                _ => null
            };
        }

        /// <summary>
        /// Display validation categories (one expander per category)
        /// </summary>
        private void DisplayCategories()
        {
            // Always rebuilds from scratch, so calling it again, for example after a density
            // switch, does not duplicate expanders.
            EmptyStateBorder.Visibility = Visibility.Collapsed;
            PrecheckCategoriesPanel.Children.Clear();

            foreach (var categoryGroup in ViewModel.PrecheckCategories)
            {
                var categoryExpander = CreateCategoryExpander(categoryGroup.Category, categoryGroup.Rules);
                PrecheckCategoriesPanel.Children.Add(categoryExpander);
            }
        }

        /// <summary>
        /// Create expander for a single category
        /// </summary>
        private Expander CreateCategoryExpander(RuleCategory category, List<ValidationRuleResult> results)
        {
            // Margin below each card comes from the density metrics, 12 in full and 6 in compact.
            var expander = new Expander
            {
                Style = RuleExpanderStyle("CategoryBarCardExpanderStyle"),
                Margin = new Thickness(0, 0, 0, CurrentMetrics().CategorySpacing),
                IsExpanded = false  // Start collapsed, user will expand to see rules
            };
            // Wired before the header exists; the handler itself ignores Expanded events bubbling
            // up from nested rule rows.
            expander.Expanded += OnAccordionExpanded;

            expander.Header = CreateCategoryHeader(category, results);

            // Must run after the header is set, because AttachChevronRotation rotates the header's
            // last child.
            if (_compact)
            {
                AttachChevronRotation(expander);
            }

            // Content: Display all rules in THIS category
            var categoryRulesPanel = new StackPanel();

            // Sorts failures (key true) ahead of passes; the ordering is stable, so rules keep
            // their original order within each group.
            foreach (var result in results.OrderByDescending(r => !r.IsSuccess)) // Show issues first
            {
                var ruleExpander = CreateValidationResultExpander(result);
                categoryRulesPanel.Children.Add(ruleExpander);
            }

            expander.Content = categoryRulesPanel;
            return expander;
        }

        /// <summary>
        /// Category accordion: opening one card closes its siblings and its nested rule rows.
        /// </summary>
        private void OnAccordionExpanded(object sender, RoutedEventArgs e)
        {
            // Expanded is a bubbling routed event, so rule rows opening inside this card also
            // arrive here.
            if (sender is not Expander opened) return;

            // Events from nested rule expanders are ignored by the source check, and only
            // top-level category cards in the results panel are handled.
            if (e.OriginalSource != opened) return;
            if (!PrecheckCategoriesPanel.Children.Contains(opened)) return;
            // Marked handled so the event stops bubbling beyond this card.
            e.Handled = true;

            // Auto-collapse siblings inside the results panel.
            foreach (var child in PrecheckCategoriesPanel.Children)
            {
                if (child is Expander other && !ReferenceEquals(other, opened))
                {
                    other.IsExpanded = false;
                }
            }

            // Collapse nested rule bars when a category bar opens.
            if (opened.Content is StackPanel rulesPanel)
            {
                // Rule rows are collapsed whenever their category opens, so a reopened card starts
                // with every rule closed.
                foreach (var child in rulesPanel.Children)
                {
                    if (child is Expander ruleExpander)
                    {
                        ruleExpander.IsExpanded = false;
                    }
                }
            }
        }

        /// <summary>
        /// Create custom header for category expander
        /// Left: [Icon] Category Name
        /// Right: [Passed/Total pill] [Chevron]
        /// </summary>
        private Grid CreateCategoryHeader(RuleCategory category, List<ValidationRuleResult> results)
        {
            // Column widths are auto, star, auto, auto, so the name takes the remaining width and
            // the pill and chevron stay right-aligned.
            var metrics = CurrentMetrics();
            var headerGrid = new Grid();

            // Column 0: Category Icon, Column 1: Category Name, Column 2: Pill, Column 3: Chevron
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Column 0: Category Icon (compact canvas icon, text icon otherwise)
            FrameworkElement? icon = _compact
                ? BuildCompactRuleIcon(
                    GetCompactCategoryIconKey(category),
                    15,
                    18,
                    "Panel_Icon_Info",
                    new Thickness(0, 0, 12, 0),
                    null)
                : null;
            // The text icon is used in full view, and in compact view when no icon key or geometry
            // is found.
            if (icon == null)
            {
                icon = new TextBlock
                {
                    Text = category.GetIcon(),
                    FontSize = metrics.CategoryIconSize,
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            Grid.SetColumn(icon, 0);
            headerGrid.Children.Add(icon);

            // Column 1: Category Name
            var categoryName = new TextBlock
            {
                Text = category.GetDisplayName(),
                FontSize = metrics.CategoryTitleSize,
                FontWeight = metrics.CategoryTitleWeight,
                Style = FindResource("QualificationNameTextBlockStyle") as Style,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(categoryName, 1);
            headerGrid.Children.Add(categoryName);

            // For example 5 rules with 3 passing give "3/5 ✓" in full view, coloured as a failure
            // because at least one rule failed.
            int total = results.Count;
            int passed = results.Count(r => r.IsSuccess);
            bool hasIssues = results.Any(r => !r.IsSuccess);

            Brush? pillForeground;
            Brush pillBackground;
            // The pill is green only when every rule passed; otherwise it uses the dark-mode or
            // cautionary danger colour, with the background taken from the same colour at the
            // density's alpha.
            if (!hasIssues)
            {
                pillForeground = FindResource("Success_Color") as Brush;
                pillBackground = TranslucentolorBrush(FindResource("Success_Color") as SolidColorBrush, metrics.PillBackgroundAlpha);
            }
            else
            {
                pillForeground = IsDarkMode()
                    ? FindResource("Danger_Color") as Brush
                    : FindResource("Danger_Color_Cautionary") as Brush;
                pillBackground = TranslucentolorBrush(pillForeground as SolidColorBrush, metrics.PillBackgroundAlpha);
            }

            // Column 2: Passed/Total pill
            var pill = new Border
            {
                Background = pillBackground,
                CornerRadius = new CornerRadius(metrics.PillCornerRadius),
                Padding = metrics.PillPadding,
                Margin = new Thickness(12, 0, 12, 0),
                Height = metrics.PillHeight,
                VerticalAlignment = VerticalAlignment.Center
            };

            var pillText = new TextBlock
            {
                Text = $"{passed}/{total} ✓",
                FontSize = metrics.PillFontSize,
                FontWeight = metrics.PillFontWeight,
                Foreground = pillForeground,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Compact mode uses a monospace font for the counts and replaces the check glyph with
            // a path icon in the pill colour.
            if (_compact)
            {
                pillText.FontFamily = new FontFamily("Courier New");
            }

            if (!_compact)
            {
                pill.Child = pillText;
            }
            else
            {
                pillText.Text = $"{passed}/{total}";
                var pillContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                pillContent.Children.Add(pillText);
                var passIcon = BuildCompactRuleIcon(
                    "Compact_RowStatus_Passed_Path",
                    10,
                    11,
                    null,
                    new Thickness(4, 0, 0, 0),
                    pillForeground);
                if (passIcon != null)
                {
                    pillContent.Children.Add(passIcon);
                }
                pill.Child = pillContent;
            }
            Grid.SetColumn(pill, 2);
            headerGrid.Children.Add(pill);

            // Column 3: Chevron
            headerGrid.Children.Add(CreateChevron(3));

            return headerGrid;
        }

        /// <summary>
        /// Builds the trailing open/closed glyph, a path icon in compact view and a "▾" text glyph
        /// otherwise, placed in the given grid column.
        /// </summary>
        private FrameworkElement CreateChevron(int column)
        {
            FrameworkElement? chevron = _compact
                ? BuildCompactRuleIcon(
                    "Compact_Chevron_Path",
                    11,
                    14,
                    "Panel_Text_Info",
                    new Thickness(0),
                    null)
                : null;
            if (chevron == null)
            {
                chevron = new TextBlock
                {
                    Text = "▾",
                    FontSize = 16,
                    Style = FindResource("ComplianceBadgeLabelTextStyle") as Style,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            Grid.SetColumn(chevron, column);
            return chevron;
        }

        /// <summary>
        /// Create expander for a single validation rule result
        /// </summary>
        private Expander CreateValidationResultExpander(ValidationRuleResult result)
        {
            // Rule rows start collapsed; OnRuleExpanded keeps at most one row open within each
            // category.
            var expander = new Expander
            {
                Style = RuleExpanderStyle("ValidationResultExpanderStyle"),
                IsExpanded = false  // Start collapsed
            };
            // Runs for this row opening; it also marks the event handled, so the category card's
            // accordion logic never sees rule openings.
            expander.Expanded += new RoutedEventHandler(OnRuleExpanded);

            // Header
            expander.Header = CreateRuleExpanderHeader(result);

            // As for categories, this has to follow the header assignment so the last header child
            // is the chevron.
            if (_compact)
            {
                AttachChevronRotation(expander);
            }

            // Content
            expander.Content = CreateRuleExpanderContent(result);
            return expander;
        }

        /// <summary>
        /// Rule accordion: an expanding rule row closes its siblings.
        /// </summary>
        private void OnRuleExpanded(object sender, RoutedEventArgs e)
        {
            // Closes the other rules under the same category, found through the row's parent
            // StackPanel.
            if (sender is not Expander opened) return;

            // Marked handled before the parent check, so the event does not bubble up to the
            // category card.
            e.Handled = true;
            if (opened.Parent is not StackPanel rulesPanel) return;

            foreach (var child in rulesPanel.Children)
            {
                if (child is Expander other && !ReferenceEquals(other, opened))
                {
                    other.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Create header for rule expander
        /// </summary>
        private Grid CreateRuleExpanderHeader(ValidationRuleResult result)
        {
            var metrics = CurrentMetrics();
            var grid = new Grid();
            // Five columns: status badge, name and description, pass count, optional Select N
            // button, chevron.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Failed rules use "!" and the theme-dependent danger colour; the badge background is
            // a translucent tint of the status colour, and compact mode uses alpha 46.
            var statusSymbol = result.IsSuccess ? "✓" : "!";
            Brush? statusColor = result.IsSuccess
                ? FindResource("Success_Color") as Brush
                : (IsDarkMode()
                    ? FindResource("Danger_Color") as Brush
                    : FindResource("Danger_Color_Cautionary") as Brush);
            var badgeBackground = result.IsSuccess
                ? TranslucentolorBrush(FindResource("Success_Color") as SolidColorBrush, 40)
                : TranslucentolorBrush(statusColor as SolidColorBrush, 38);

            // Column 0: round status badge
            var statusBadge = new Border
            {
                Width = metrics.StatusBadgeSize,
                Height = metrics.StatusBadgeSize,
                CornerRadius = new CornerRadius(metrics.StatusBadgeSize / 2),
                Background = _compact ? TranslucentolorBrush(statusColor as SolidColorBrush, 46) : badgeBackground,
                Margin = new Thickness(0, 0, metrics.StatusBadgeSpacing, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            FrameworkElement? statusIcon = null;
            if (_compact)
            {
                statusIcon = BuildCompactRuleIcon(
                    result.IsSuccess ? "Compact_RowStatus_Passed_Path" : "Compact_RowStatus_Failed_Path",
                    12,
                    14,
                    null,
                    new Thickness(0),
                    statusColor);
            }
            if (statusIcon == null)
            {
                statusIcon = new TextBlock
                {
                    Text = statusSymbol,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = statusColor,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            statusBadge.Child = statusIcon;
            Grid.SetColumn(statusBadge, 0);
            grid.Children.Add(statusBadge);

            // Column 1: rule name and description
            var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var ruleName = new TextBlock
            {
                Text = !string.IsNullOrWhiteSpace(result.RuleName) ? result.RuleName : result.RuleId,
                FontSize = metrics.RuleTitleSize,
                FontWeight = FontWeights.SemiBold,
                Style = FindResource("QualificationNameTextBlockStyle") as Style
            };
            if (_compact)
            {
                ruleName.SetResourceReference(TextBlock.ForegroundProperty, "Panel_Text");
            }
            namePanel.Children.Add(ruleName);

            // Description — strip NFPA internal identifiers from rule descriptions.
            if (!string.IsNullOrWhiteSpace(result.Description))
            {
                var description = new TextBlock
                {
                    Text = DesignAssistantViewModel.RemoveNFPAReferences(result.Description),
                    FontSize = 12,
                    Margin = new Thickness(0, metrics.DescriptionSpacing, 0, 0),
                    Style = FindResource("ComplianceBadgeLabelTextStyle") as Style
                };

                if (_compact)
                {
                    description.TextWrapping = TextWrapping.Wrap;
                    description.SetResourceReference(TextBlock.ForegroundProperty, "Panel_Text_Info");
                }

                namePanel.Children.Add(description);
            }
            Grid.SetColumn(namePanel, 1);
            grid.Children.Add(namePanel);

            // Column 2: passed count
            var passText = new TextBlock
            {
                Text = $"{result.PassedCount}/{result.TotalCount}",
                FontSize = metrics.PassCountSize,
                Style = FindResource("ComplianceBadgeLabelTextStyle") as Style,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(metrics.PassCountMargin, 0, metrics.PassCountMargin, 0)
            };
            if (_compact)
            {
                passText.FontFamily = new FontFamily("Courier New");
                passText.SetResourceReference(TextBlock.ForegroundProperty, "Panel_Text");
            }
            Grid.SetColumn(passText, 2);
            grid.Children.Add(passText);

            // Column 3: "Select N" button for failed results that carry a zoom target
            var zoomTargets = result.Results
                .Where(r => !r.IsSuccess)
                .Select(r => (
                    Layer: r.Metadata != null && r.Metadata.TryGetValue("layer", out var l) ? l?.ToString() : null,
                    EntityId: r.Metadata != null && r.Metadata.TryGetValue("entity_id", out var id) ? id?.ToString() : null))
                .Where(t => !string.IsNullOrEmpty(t.Layer) && !string.IsNullOrEmpty(t.EntityId))
                .Select(t => (Layer: t.Layer!, EntityId: t.EntityId!))
                .ToList();

            // The header button appears only for two or more targets; a single target is reached
            // through the per-item Select button in the content.
            if (zoomTargets.Count > 1)
            {
                var selectButton = new Button
                {
                    Content = $"Select {zoomTargets.Count} items",
                    Style = FindResource("SecondaryButtonStyle") as Style,
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 8, 0),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = zoomTargets
                };
                selectButton.Click += SelectExistingObjectButton_Click;
                Grid.SetColumn(selectButton, 3);
                grid.Children.Add(selectButton);
            }

            // Column 4: Chevron
            grid.Children.Add(CreateChevron(4));

            return grid;
        }

        /// <summary>
        /// Create content for rule expander: results grouped by message, failures first.
        /// </summary>
        private StackPanel CreateRuleExpanderContent(ValidationRuleResult result)
        {
            var stackPanel = new StackPanel();

            // Items with the same message share one card; groups with any failure sort before
            // all-passed groups, because false orders before true, and the sort is stable.
            var groupsByMessage = result.Results
                .GroupBy(item => item.Message)
                .OrderBy(g => g.All(item => item.IsSuccess));

            foreach (var group in groupsByMessage)
            {
                var allPassed = group.All(item => item.IsSuccess);

                Brush? accent;
                Brush background;
                // The card is green only if every item in the group passed; a single failure gives
                // the danger accent, used for both the thick left border and the tinted
                // background.
                if (allPassed)
                {
                    accent = FindResource("Success_Color") as Brush;
                    background = TranslucentolorBrush(FindResource("Success_Color") as SolidColorBrush, 38);
                }
                else
                {
                    accent = IsDarkMode()
                        ? FindResource("Danger_Color") as Brush
                        : FindResource("Danger_Color_Cautionary") as Brush;
                    background = TranslucentolorBrush(accent as SolidColorBrush, 38);
                }

                var card = new Border
                {
                    BorderBrush = accent,
                    BorderThickness = new Thickness(4, 1, 1, 1),
                    Background = background,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 8)
                };

                var itemsPanel = new StackPanel();
                foreach (var item in group)
                {
                    // Items flagged zoom_available get a message row with a Select button carrying
                    // the item metadata; the rest get plain wrapped text.
                    if (HasMetadataFlag(item.Metadata, "zoom_available"))
                    {
                        var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        var message = new TextBlock
                        {
                            Text = item.Message,
                            FontSize = 12,
                            Style = FindResource("QualificationNameTextBlockStyle") as Style,
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        Grid.SetColumn(message, 0);
                        row.Children.Add(message);

                        var selectButton = new Button
                        {
                            Content = "Select",
                            Style = FindResource("SecondaryButtonStyle") as Style,
                            Padding = new Thickness(8, 4, 8, 4),
                            Margin = new Thickness(8, 0, 0, 0),
                            FontSize = 11,
                            VerticalAlignment = VerticalAlignment.Center,
                            Tag = item.Metadata
                        };
                        selectButton.Click += ZoomToElementButton_Click;
                        Grid.SetColumn(selectButton, 1);
                        row.Children.Add(selectButton);
                        itemsPanel.Children.Add(row);
                    }
                    else
                    {
                        itemsPanel.Children.Add(new TextBlock
                        {
                            Text = item.Message,
                            FontSize = 12,
                            Style = FindResource("QualificationNameTextBlockStyle") as Style,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 0, 0, 4)
                        });
                    }

                    // Each detail entry adds an indented "• key: value" line under the message.
                    if (item.Details != null && item.Details.Any())
                    {
                        foreach (var detail in item.Details)
                        {
                            itemsPanel.Children.Add(new TextBlock
                            {
                                Text = $"• {detail.Key}: {detail.Value}",
                                FontSize = 11,
                                Style = FindResource("ComplianceBadgeLabelTextStyle") as Style,
                                Margin = new Thickness(8, 0, 0, 2),
                                TextWrapping = TextWrapping.Wrap
                            });
                        }
                    }

                    // A Fix button is added only when fix_available is set; its Tag carries the
                    // metadata FixButton_Click validates.
                    if (HasMetadataFlag(item.Metadata, "fix_available"))
                    {
                        var fixButton = new Button
                        {
                            Content = "Fix",
                            Style = FindResource("SecondaryButtonStyle") as Style,
                            Padding = new Thickness(8, 4, 8, 4),
                            Margin = new Thickness(0, 8, 0, 0),
                            FontSize = 11,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Tag = item.Metadata
                        };
                        fixButton.Click += FixButton_Click;
                        itemsPanel.Children.Add(fixButton);
                    }

                    // Adds an 8-pixel spacer between items but not after the last one in the card.
                    if (item != group.Last())
                    {
                        itemsPanel.Children.Add(new Border { Height = 8 });
                    }
                }

                card.Child = itemsPanel;
                stackPanel.Children.Add(card);
            }

            return stackPanel;
        }

        /// <summary>
        /// True only when the key exists and its value's text equals "true" in any letter case, so
        /// a boolean true ("True") and the string "true" both count.
        /// </summary>
        private static bool HasMetadataFlag(Dictionary<string, object>? metadata, string key)
        {
            return metadata != null &&
                   metadata.TryGetValue(key, out var value) &&
                   string.Equals(value?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rotates the header's trailing chevron while the expander is open.
        /// </summary>
        private static void AttachChevronRotation(Expander expander)
        {
            // Does nothing when the header is not a Grid or is empty; otherwise the last child is
            // treated as the chevron.
            if (expander.Header is not Grid header || header.Children.Count == 0)
            {
                return;
            }

            var chevron = header.Children[header.Children.Count - 1];
            var rotation = new RotateTransform();
            chevron.RenderTransformOrigin = new Point(0.5, 0.5);
            chevron.RenderTransform = rotation;
            // handledEventsToo is true because the accordion handlers mark Expanded as handled,
            // and this handler would otherwise never run.
            expander.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler((_, args) =>
            {
                // The source check keeps a nested rule opening, which still reaches this card as
                // handled, from turning the category's chevron.
                if (args.OriginalSource == expander)
                {
                    rotation.Angle = 180;
                }
            }), true);
            expander.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler((_, args) =>
            {
                if (args.OriginalSource == expander)
                {
                    rotation.Angle = 0;
                }
            }), true);
        }

        #endregion

        /// <summary>Header sizing for the full and compact densities.</summary>
        private sealed class HeaderMetrics
        {
            /// <summary>
            /// PillHeight NaN leaves the full pill's height automatic, while compact pins it at 24;
            /// the alpha values are the translucent background opacities out of 255.
            /// </summary>
            public static readonly HeaderMetrics Full = new HeaderMetrics
            {
                CategorySpacing = 12,
                CategoryIconSize = 20,
                CategoryTitleSize = 15,
                CategoryTitleWeight = FontWeights.SemiBold,
                PillBackgroundAlpha = 38,
                PillCornerRadius = 12,
                PillPadding = new Thickness(12, 6, 12, 6),
                PillHeight = double.NaN,
                PillFontSize = 13,
                PillFontWeight = FontWeights.SemiBold,
                StatusBadgeSize = 32,
                StatusBadgeSpacing = 16,
                RuleTitleSize = 15,
                DescriptionSpacing = 4,
                PassCountSize = 14,
                PassCountMargin = 16
            };

            public static readonly HeaderMetrics Compact = new HeaderMetrics
            {
                CategorySpacing = 6,
                CategoryIconSize = 15,
                CategoryTitleSize = 14,
                CategoryTitleWeight = FontWeights.Bold,
                PillBackgroundAlpha = 46,
                PillCornerRadius = 6,
                PillPadding = new Thickness(8, 0, 8, 0),
                PillHeight = 24,
                PillFontSize = 12,
                PillFontWeight = FontWeights.Normal,
                StatusBadgeSize = 28,
                StatusBadgeSpacing = 12,
                RuleTitleSize = 13,
                DescriptionSpacing = 2,
                PassCountSize = 12,
                PassCountMargin = 12
            };

            public double CategorySpacing { get; private set; }
            public double CategoryIconSize { get; private set; }
            public double CategoryTitleSize { get; private set; }
            public FontWeight CategoryTitleWeight { get; private set; }
            public byte PillBackgroundAlpha { get; private set; }
            public double PillCornerRadius { get; private set; }
            public Thickness PillPadding { get; private set; }
            public double PillHeight { get; private set; }
            public double PillFontSize { get; private set; }
            public FontWeight PillFontWeight { get; private set; }
            public double StatusBadgeSize { get; private set; }
            public double StatusBadgeSpacing { get; private set; }
            public double RuleTitleSize { get; private set; }
            public double DescriptionSpacing { get; private set; }
            public double PassCountSize { get; private set; }
            public double PassCountMargin { get; private set; }
        }

        /// <summary>Reports progress straight to the callback, without a captured sync context.</summary>
        private sealed class ActionProgress<T> : IProgress<T>
        {
            /// <summary>
            /// Invoked synchronously on the thread that calls Report; unlike Progress&lt;T&gt;
            /// nothing is posted to a captured context, so the handler must marshal itself, as
            /// OnValidationProgress does.
            /// </summary>
            private readonly Action<T> _handler;

            public ActionProgress(Action<T> handler)
            {
                _handler = handler;
            }

            public void Report(T value)
            {
                _handler.Invoke(value);
            }
        }
    }
}
