/*
 * A WPF panel that lists the saved assistant conversations of the current project, grouped by day
 * and filtered by a search box, and lets the user open, start, delete or clear them. Load attaches
 * a HistoryService and subscribes to its Changed callback. Each refresh lists conversations off
 * the UI thread and returns to the dispatcher to apply them, but only if no newer refresh or reset
 * has bumped the shared generation counter. RenderRail rebuilds the whole view from the fields:
 * the loaded list, the search text, busy, the loading flags and the open id. Delete and clear
 * remember the project they were requested for, wait behind a confirmation overlay, and recheck
 * that project before touching the store; outcomes reach the host through the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using SytaRa.Assistant.History;
using SytaRa.Logging;
using Serilog;

namespace zalrora.UI
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class AssistantHistoryRail : UserControl
    {
        /// <summary>
        /// Last list applied for currentProjectId. It is emptied on a store swap, on a project
        /// switch, on project loading and after a failed refresh, so it never keeps rows from an
        /// earlier scope.
        /// </summary>
        private IReadOnlyList<ConversationSummary>
            loadedConversations = [];
        /// <summary>
        /// The seeded id is read only when no CurrentConversationSource is set or that callback
        /// throws. A non-null projectLoadingText suspends store refreshes until EndProjectLoading.
        /// </summary>
        private string? seededConversationId,
            currentProjectId,
            projectLoadingText;
        /// <summary>
        /// listLoading is true while a list request is in flight. It only matters for the loading
        /// text shown when nothing is listed.
        /// </summary>
        private bool busy,
            listLoading;
        /// <summary>
        /// refreshQueued is a 0/1 flag changed with Interlocked to merge bursts of Changed
        /// callbacks. refreshGeneration is raised by every refresh start and every reset, so
        /// results from older requests are dropped.
        /// </summary>
        private int refreshQueued,
            refreshGeneration;
        /// <summary>
        /// Action for the overlay's primary button; it is null whenever the overlay is closed.
        /// </summary>
        private Func<Task>? pendingConfirmation;

        public AssistantHistoryRail() {
            InitializeComponent();
            // Slides the loading indicator from -48 to 220 in 1.2 seconds, repeating. It runs only
            // while the indicator is visible; passing null on hide removes the animation.
            var butterflyRise = new DoubleAnimation(
                -48,
                220,
                TimeSpan.FromSeconds(1.2))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            LoadingIndicator.IsVisibleChanged += (_, _) => {
                if (LoadingIndicator.IsVisible) LoadingTransform.BeginAnimation(
                    TranslateTransform.XProperty,
                    butterflyRise,
                    HandoffBehavior.SnapshotAndReplace);
                else LoadingTransform.BeginAnimation(TranslateTransform.XProperty, null);
            };
        }

        public HistoryService? History { get; private set; }
        public bool HasHistory => History is not null;
        public event Action<string>? ConversationOpened;
        public event EventHandler? NewConversationRequested;
        public event Action<string>? ConversationDeleted;
        public event EventHandler? HistoryCleared;
        public event Action<string>? OpenConversationGone;
        public event EventHandler? SignInNeeded;

        /// <summary>
        /// Reads the currently loaded conversation. The caller owns pre-save and
        /// release timing, so the rail asks only when a delete decision is made.
        /// </summary>
        public Func<string?>? CurrentConversationSource { get; set; }

        /// <summary>Compatibility seed for callers that know the open id directly.</summary>
        public string? SelectedConversationId {
            // Goes through the host callback when one is set, so it can differ from the value last
            // assigned.
            get => ResolveOpenId();
            set {
                seededConversationId = value;
                // Re-render so the highlighted row follows the new seed.
                RenderRail();
            }
        }

        public bool Busy {
            get => busy;
            set {
                // Going busy closes the overlay, so a pending delete or clear cannot be confirmed
                // while the host is working.
                if (busy == value) return;
                busy = value;
                if (value) CloseConfirmation();
                RenderRail();
            }
        }

        public void ShowUsage(AssistantUsageMeterLogic.Meter? meter) {
            // A null meter hides the whole meter.
            if (meter is null) {
                UsageMeter.Visibility = Visibility.Collapsed;
                return;
            }
            UsageLabel.Text = meter.Label;
            // The percent is split across two star columns. For example, 30 gives 30* filled and
            // 70* empty, so the fill covers 30 percent of the bar.
            UsageFilledColumn.Width = new GridLength(meter.Percent, GridUnitType.Star);
            UsageEmptyColumn.Width = new GridLength(100 - meter.Percent, GridUnitType.Star);
            // A full bar rounds all four corners; a partial fill rounds only its left end.
            UsageFill.CornerRadius = meter.Percent >= 100
                ? new CornerRadius(2)
                : new CornerRadius(2, 0, 0, 2);
            UsageMeter.ToolTip = meter.Tooltip;
            AutomationProperties.SetName(UsageMeter, "Assistant token usage: " + meter.Label);
            UsageMeter.Visibility = Visibility.Visible;
        }

        public void Load(HistoryService? history) {
            // With the same store only a refresh is needed, and search, list and overlay are kept.
            if (History == history) {
                _ = RefreshAsync();
                return;
            }
            // Unhook the retired store before dropping the reference so its
            // change callbacks stop reaching this control.
            if (History is not null) History.Changed -= OnHistoryChanged;
            History = history;
            loadedConversations = [];
            // Raising the generation makes any refresh still running against the old store discard
            // its result.
            refreshGeneration++;
            listLoading = false;
            CloseConfirmation();
            SearchBox.Text = "";
            HistoryHeader.Visibility = history is null ? Visibility.Collapsed : Visibility.Visible;
            // Without a store there is nothing to list or subscribe to, so the rail renders its
            // empty state.
            if (history is null) { RenderRail(); return; }
            history.Changed += OnHistoryChanged;
            _ = RefreshAsync();
        }

        public Task RefreshAsync() => RefreshOpenStateAsync();

        /// <summary>
        /// Refreshes after an assistant turn and reports the open conversation as
        /// gone when it vanished from the list of the same project.
        /// </summary>
        public async Task RefreshAfterTurnAsync() {
            // Snapshots the list, project and open id before refreshing, for comparison
            // afterwards.
            var listedBefore = loadedConversations;
            string? projectBefore = currentProjectId;
            string? openBefore = ResolveOpenId();
            // Reports the open conversation as gone only if the refresh applied, the project was
            // known and has not changed, the open id is unchanged, and the logic finds it dropped
            // from the list. For example, open "a" listed before and missing after raises the
            // event with "a".
            if (await RefreshOpenStateAsync()
                && projectBefore is not null
                && string.Equals(
                    projectBefore, currentProjectId, StringComparison.Ordinal)
                && AssistantHistoryRailLogic.SameConversation(
                    openBefore, ResolveOpenId())
                && AssistantHistoryRailLogic.OpenConversationGone(
                    listedBefore, loadedConversations, openBefore)) {
                Log.Warning("Assistant conversation {ConversationId} no longer exists for project {ProjectId}; returning to project landing.", openBefore, projectBefore);
                // Host handlers run through RunQuietly, so their exceptions are logged rather than
                // surfacing in the refresh.
                RunQuietly(
                    () => OpenConversationGone?.Invoke(openBefore!),
                    "Leaving a removed assistant conversation failed.");
            }
        }

        /// <summary>
        /// Pulls fresh state from the store and updates the display under the
        /// current scope and selection. Returns whether the refresh applied - false
        /// means the backend failed (or the scope moved on), and any new
        /// conversation request must not fire on that basis.
        /// </summary>
        private async Task<bool> RefreshOpenStateAsync() {
            var history = History;
            // With no store, or while project loading text owns the rail, only a re-render
            // happens. False tells callers nothing was applied.
            if (history is null || projectLoadingText is not null) {
                RenderRail();
                return false;
            }
            // Captures this refresh's generation. A later refresh, Load or ShowProjectLoading
            // raises the counter, and the check on the dispatcher then drops this result.
            int fluttering = ++refreshGeneration;
            string? projectId = history.Scope?.ProjectId;
            // A changed scope project, including one that became null, clears the old rows and any
            // failure before listing, so one project's conversations never show under another.
            if (!string.Equals(projectId, currentProjectId, StringComparison.Ordinal)) {
                // A project switch restarts the rail back to its skeleton.
                CloseConfirmation();
                currentProjectId = projectId;
                loadedConversations = [];
                ShowFailure(null);
                RenderRail();
            }
            IReadOnlyList<ConversationSummary>? refreshed = null;
            string? failure = null;
            bool unauthorized = false;
            listLoading = true;
            // Rows already shown stay up during the refresh. Only an empty rail re-renders to show
            // the loading text.
            if (loadedConversations.Count == 0) RenderRail();
            try {
                // The listing runs on the thread pool. Because ConfigureAwait(false) may resume
                // off the UI thread, all control updates below go through the dispatcher.
                refreshed = await Task.Run(() => history.ListAsync(CancellationToken.None)).ConfigureAwait(false);
            } catch (Exception exception) {
                // Both kinds of failure produce text through ListError. An authorization failure
                // is logged at information level and also raises SignInNeeded once the result is
                // applied.
                unauthorized = exception is ConversationStoreUnauthorizedException;
                if (unauthorized)
                    Log.Information("Assistant history refresh needs sign-in: {Error}", exception.Message);
                else
                    Log.Warning(exception, "Assistant history refresh failed.");
                failure = AssistantHistoryRailLogic.ListError(exception);
            }
            bool applied = false;
            await Dispatcher.InvokeAsync(() => {
                // A stale result is dropped entirely, including its failure text and sign-in
                // request.
                if (fluttering != refreshGeneration) return;
                // On failure, refreshed stays null, so the list becomes empty instead of keeping
                // the previous rows.
                loadedConversations = refreshed ?? Array.Empty<ConversationSummary>();
                listLoading = false;
                ShowFailure(failure);
                RenderRail();
                // Applied means the list came back without failure; it is set inside the
                // dispatcher call and read after that call finishes.
                applied = failure is null;
                if (unauthorized)
                    RunQuietly(
                        () => SignInNeeded?.Invoke(this, EventArgs.Empty),
                        "Requesting assistant sign-in failed.");
            });
            return applied;
        }

        public void ShowProjectLoading(string? text) {
            // Blank or whitespace text falls back to the default loading message.
            projectLoadingText = string.IsNullOrWhiteSpace(text)
                ? "Loading conversations..."
                : text;
            CloseConfirmation();
            // Drops any in-flight refresh. Clearing currentProjectId makes the next refresh treat
            // the scope as a project switch.
            refreshGeneration++;
            listLoading = false;
            loadedConversations = [];
            currentProjectId = null;
            ShowFailure(null);
            RenderRail();
        }

        /// <summary>
        /// Hands control back to the scope-driven refresh.
        /// </summary>
        public void EndProjectLoading() {
            // Does nothing unless ShowProjectLoading is in effect, so stray calls start no
            // refresh.
            if (projectLoadingText is null) return;
            projectLoadingText = null;
            _ = RefreshAsync();
        }

        private void OnHistoryChanged() {
            // May be called from any thread. Exchange returns the previous value, so only the
            // first change since the last reset posts a refresh; three quick changes post one.
            if (Interlocked.Exchange(ref refreshQueued, 1) == 1) return;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(RefreshAfterChange));
        }

        private async void RefreshAfterChange() {
            // The flag is reset before awaiting, so a change that arrives during this refresh
            // queues another one.
            Interlocked.Exchange(ref refreshQueued, 0);
            await RefreshAsync();
        }

        private string? ResolveOpenId() {
            if (CurrentConversationSource is null) return seededConversationId;
            // Asked on every render and before each destructive action, so the host's current
            // answer is always used.
            try { return CurrentConversationSource.Invoke(); }
            catch (Exception exception) {
                // A failing host callback falls back to the seeded id.
                Log.Warning(exception, "Assistant conversation source failed while rendering history.");
                return seededConversationId;
            }
        }

        /// <summary>
        /// Destructive writes need a history store that allows them and an idle rail.
        /// </summary>
        private bool CanMutateHistory() => History?.CanDelete == true && !busy;

        /// <summary>
        /// Clearing also needs a store that supports it.
        /// </summary>
        private bool CanClearHistory()
            => CanMutateHistory() && History?.CanClear == true;

        /// <summary>
        /// Order matters: search filters the loaded list, the two counts pick the state, and only
        /// the List state is grouped by local day.
        /// </summary>
        private void RenderRail() {
            var history = History;
            string? openId = ResolveOpenId();
            bool canDelete = CanMutateHistory();
            var shownConversations = AssistantHistoryRailLogic.Search(
                loadedConversations, SearchBox.Text);
            var state = AssistantHistoryRailLogic.StateOf(
                loadedConversations.Count, shownConversations.Count);
            IReadOnlyList<AssistantHistoryRailLogic.Group> groups = state == AssistantHistoryRailLogic.RailState.List
                ? AssistantHistoryRailLogic.GroupByDay(
                    shownConversations,
                    DateTimeOffset.Now,
                    TimeZoneInfo.Local)
                : [];
            // A row is selected when its id equals the open id exactly. All rows share one
            // CanDelete value taken from CanMutateHistory.
            ConversationList.ItemsSource = groups.Select(group =>
                new RenderedGroup(
                    group.Label,
                    group.Conversations.Select(
                            conversation => new RenderedConversation(
                                conversation.Id,
                                conversation.Title,
                                conversation.Id == openId,
                                canDelete))
                        .ToList())).ToList();

            // Loading text appears only in the Empty state, and project loading text takes
            // precedence over the generic list-loading text.
            string? loadingText = state == AssistantHistoryRailLogic.RailState.Empty
                ? projectLoadingText ?? (listLoading ? "Loading conversations..." : null)
                : null;
            // Chooses between the two empty messages: with a store present, nothing loading and no
            // scope, the rail invites starting a conversation; otherwise it explains which project
            // must be active.
            bool firstDocumentLoad = loadingText is null
                && history is not null
                && state == AssistantHistoryRailLogic.RailState.Empty
                && history.Scope is null;
            EmptyState.Visibility = state == AssistantHistoryRailLogic.RailState.Empty
                ? Visibility.Visible
                : Visibility.Collapsed;
            LoadingIndicator.Visibility = loadingText is not null ? Visibility.Visible : Visibility.Collapsed;
            EmptyIllustration.Visibility = loadingText is null ? Visibility.Visible : Visibility.Collapsed;
            EmptyTitle.Text = loadingText ?? (firstDocumentLoad
                ? "Start a conversation to see it here."
                : "Conversations load when an JALNENEX project is the active DWG.");
            EmptyDetail.Text = loadingText is not null
                ? ""
                : firstDocumentLoad
                    ? "History is saved to this project on your JALNENEX account."
                    : "Open a project DWG or the project document flow from JALNENEX, then history will be available here.";
            // The detail line collapses while loading text is shown, because its text is empty
            // then.
            EmptyDetail.Visibility = string.IsNullOrEmpty(EmptyDetail.Text)
                ? Visibility.Collapsed : Visibility.Visible;
            NoMatchText.Text = "No conversations match your search.";
            NoMatchText.Visibility = state == AssistantHistoryRailLogic.RailState.NoMatch
                ? Visibility.Visible : Visibility.Collapsed;
            // Visible whenever the store can clear and something is listed, but enabled only when
            // CanClearHistory also holds, so a busy rail shows it disabled.
            ClearHistoryButton.Visibility = history?.CanClear == true && loadedConversations.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            ClearHistoryButton.IsEnabled = CanClearHistory();
            NewConversationButton.IsEnabled = !busy;
        }

        private void ShowFailure(string? text) {
            FailureText.Text = text ?? "";
            // Null and empty text both hide the failure line.
            FailureText.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void NewConversation_Click(object sender, RoutedEventArgs e) {
            if (busy) return;
            RunQuietly(
                () => NewConversationRequested?.Invoke(this, EventArgs.Empty),
                "Opening a new assistant conversation failed.");
        }

        private void OpenConversation_Click(object sender, RoutedEventArgs e) {
            if (busy) return;
            // Only rows bound to a RenderedConversation respond. Marking the event handled stops
            // it from bubbling past the row.
            if ((sender as FrameworkElement)?.DataContext is not RenderedConversation conversation) return;
            e.Handled = true;
            RunQuietly(
                () => ConversationOpened?.Invoke(conversation.Id),
                "Opening a saved assistant conversation failed.");
        }

        private void ConversationRow_KeyDown(object sender, KeyEventArgs e) {
            // Delete acts only on rows that allow deletion; other keys pass through.
            if (e.Key != Key.Delete) return;
            if ((sender as FrameworkElement)?.DataContext is not RenderedConversation conversation
                || !conversation.CanDelete) return;
            e.Handled = true;
            RequestDelete(conversation);
        }

        private void ConversationRow_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            // Handling the opening event suppresses the menu on rows that cannot be deleted.
            if ((sender as FrameworkElement)?.DataContext is not RenderedConversation conversation
                || !conversation.CanDelete) e.Handled = true;
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e) {
            if ((sender as FrameworkElement)?.DataContext is RenderedConversation conversation)
                RequestDelete(conversation);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e) {
            // A trash press must not activate the enclosing conversation row.
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is RenderedConversation conversation)
                RequestDelete(conversation);
        }

        private void RequestDelete(RenderedConversation conversation) {
            // The store and project are captured now, so the confirmed action targets the store
            // shown at request time and can spot a scope change.
            if (!CanMutateHistory()) return;
            var history = History!;
            string conversationId = conversation.Id;
            string? requestedProject = currentProjectId;
            ShowConfirmation(
                "Delete this conversation?",
                "Delete conversation",
                async () => {
                    // ConfirmApplies compares the requested project with the captured store's
                    // current scope.
                    if (!AssistantHistoryRailLogic.ConfirmApplies(
                            requestedProject, history.Scope?.ProjectId)) {
                        // Never delete after the project scope changed.
                        Log.Information("Canceled stale conversation delete request for {ConversationId} in project {ProjectId}.", conversationId, requestedProject);
                        return;
                    }
                    // Decided before deleting, while the open id still refers to the conversation.
                    bool deletingOpen = AssistantHistoryRailLogic.SameConversation(
                        conversationId, ResolveOpenId());
                    bool deleted;
                    try {
                        // ConfigureAwait(false) can resume off the UI thread, so UI work below is
                        // marshalled back.
                        deleted = await Task.Run(() => history.DeleteAsync(conversationId, CancellationToken.None)).ConfigureAwait(false);
                    } catch (Exception exception) {
                        Log.Warning(exception,
                            "Assistant history delete failed for {ConversationId}.",
                            conversationId);
                        // A failed delete only shows the mutation error; no event fires.
                        await Dispatcher.InvokeAsync(() => ShowFailure(
                            AssistantHistoryRailLogic.MutationError(exception)));
                        return;
                    }
                    await Dispatcher.InvokeAsync(() => {
                        ShowFailure(null);
                        // ConversationDeleted needs the store to report a deletion.
                        // OpenConversationGone depends only on whether the open conversation was
                        // targeted, even when the store returned false.
                        if (deleted)
                            ConversationDeleted?.Invoke(conversationId);
                        if (deletingOpen)
                            OpenConversationGone?.Invoke(conversationId);
                    });
                });
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e) {
            if (!CanClearHistory()) return;
            var history = History!;
            string? deletingScope = currentProjectId;
            // Snapshot of the rows at click time, used later to decide whether the open
            // conversation was part of what was cleared.
            var rendered = loadedConversations;
            ShowConfirmation(
                "Clear all conversations for this project?",
                "Clear all",
                async () => {
                    if (!AssistantHistoryRailLogic.ConfirmApplies(
                            deletingScope, history.Scope?.ProjectId)) {
                        Log.Information("Canceled stale assistant history clear for project {ProjectId}.", deletingScope);
                        return;
                    }
                    bool openWasListed = AssistantHistoryRailLogic.OpenWasListed(
                        rendered, ResolveOpenId());
                    try {
                        await Task.Run(() => history.ClearAsync(CancellationToken.None)).ConfigureAwait(false);
                    } catch (Exception exception) {
                        Log.Warning(exception, "Assistant history clear failed.");
                        await Dispatcher.InvokeAsync(() => ShowFailure(
                            AssistantHistoryRailLogic.MutationError(exception)));
                        return;
                    }
                    await Dispatcher.InvokeAsync(() => {
                        ShowFailure(null);
                        HistoryCleared?.Invoke(this, EventArgs.Empty);
                        // The gone event needs the open conversation to have been listed, and it
                        // carries the id resolved after the clear.
                        if (openWasListed && ResolveOpenId() is { } openId)
                            OpenConversationGone?.Invoke(openId);
                    });
                });
        }

        private void SearchText_Changed(object sender, TextChangedEventArgs e) => RenderRail();

        /// <summary>Esc clears the filter rather than letting the dock treat it as a dismissal.</summary>
        private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Esc with an empty box is left unhandled so it reaches other handlers.
            if (e.Key != Key.Escape || SearchBox.Text.Length == 0) return;
            SearchBox.Text = "";
            e.Handled = true;
        }

        private void ShowConfirmation(
            string prompt,
            string action,
            Func<Task> execute) {
            // Replaces any earlier pending action. Focus goes to Cancel so keyboard focus starts
            // on the non-destructive button.
            pendingConfirmation = execute;
            ConfirmationPrompt.Text = prompt;
            ConfirmationPrimaryButton.Content = action;
            ConfirmationOverlay.Visibility = Visibility.Visible;
            ConfirmationCancelButton.Focus();
        }

        private void CloseConfirmation() {
            pendingConfirmation = null;
            ConfirmationOverlay.Visibility = Visibility.Collapsed;
        }

        private async void DeleteConfirmPrimary_Click(object sender, RoutedEventArgs e) {
            // Clear the pending intent before awaiting.
            var execute = pendingConfirmation;
            CloseConfirmation();
            // Busy is checked again, since it may have been set after the overlay opened.
            if (execute is not null && !busy) {
                try {
                    await execute();
                } catch (Exception exception) {
                    // Logged here because an exception escaping an async void handler would be
                    // rethrown on the dispatcher.
                    ErrorLogger.LogException(exception,
                        "Assistant history destructive action failed.",
                        nameof(AssistantHistoryRail), nameof(DeleteConfirmPrimary_Click));
                }
            }
        }

        private void DeleteConfirmCancel_Click(object sender, RoutedEventArgs e) => CloseConfirmation();

        private void DeleteConfirm_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Escape) return;
            CloseConfirmation();
            e.Handled = true;
        }

        /// <summary>
        /// Runs host callbacks and logs any exception with the given message instead of propagating
        /// it.
        /// </summary>
        private void RunQuietly(Action action, string failure) {
            try {
                action();
            } catch (Exception exception) {
                Log.Warning(exception, "{Failure}", failure);
            }
        }

        /// <summary>
        /// Row data bound by the list's item templates; one day label with its conversations.
        /// </summary>
        private sealed record RenderedGroup(
            string Label,
            IReadOnlyList<RenderedConversation> Items);

        /// <summary>
        /// IsSelected and CanDelete are fixed when the row is built and change only on the next
        /// RenderRail.
        /// </summary>
        private sealed record RenderedConversation(
            string Id,
            string? Title,
            bool IsSelected,
            bool CanDelete);
    }
}
