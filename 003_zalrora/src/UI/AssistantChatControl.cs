/*
 * Tracks the chat rail's account state and turns it into what the rail shows: the header line, the
 * MFA banner, the gate card that replaces the chat surface, web links, clipboard copies and the
 * answer-feedback overlay. Account reads go through ApplyAccountRead. It stores the view, notifies
 * subscribers, updates the MFA history and picks the next gate from the shared fields
 * currentGateMode, creditsDismissed, creditsOfferPending and pendingCardDetail. A finished turn's
 * stop reason goes to HandleTurnAccountOutcome, which opens the credits card, re-validates or ends
 * the session. The constructor rejects a missing EngineProvider. Session-loss handling and the
 * validation timer are wired only when the Account hook is present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;
using SytaRa.Licensing;

using Serilog;

using UserControl = System.Windows.Controls.UserControl;

namespace zalrora.UI;

/// <summary>The chat-rail transcript and entry point.</summary>
[SupportedOSPlatform("windows")]
public partial class AssistantChatControl : UserControl
{
	/// <summary>Validation cadence while the control is visible.</summary>
	private static readonly TimeSpan s_validationInterval = TimeSpan.FromMinutes(5);

	/// <summary>Tab-focus validations closer together than this coalesce into the in-flight one.</summary>
	private static readonly TimeSpan s_focusCoalesceWindow = TimeSpan.FromSeconds(60);
	private static readonly TimeSpan s_noticeDelay = TimeSpan.FromSeconds(1.5);
	/// <summary>
	/// Tick interval for statusTimer, which the constructor creates but does not start.
	/// </summary>
	private static readonly TimeSpan s_statusInterval = TimeSpan.FromMilliseconds(100);
	private readonly AssistantPaletteHooks _hooks;
	private readonly PreviewCardSet previewCards = new();
	private readonly PreviewOutcomeCarry previewCarry = new();
	private readonly DispatcherTimer statusTimer;
	private readonly Dictionary<string, Holdout> holdoutByObjectId = new();
	private readonly List<ChatMessage> conversation = new();
	private readonly List<(string OwningTurnId, AssistantAttachment Attachment)> pendingAttachments = new();
	private readonly HashSet<string> attachedFlowItemIds = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, string> messageTurnId = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// A fresh identifier for every control instance.
	/// </summary>
	private Guid conversationId = Guid.NewGuid();
	private IAssistantEngine engine;
	private CancellationTokenSource turnCts;
	private volatile bool cancelling;
	private CancellationTokenSource planTurnCts;
	private string currentTurnId;
	/// <summary>
	/// Each FeedbackPrompt captures this value when it is created.
	/// </summary>
	private int turnGeneration;
	private int delayedStatusDisplays;
	private int statusTickCount;
	private int? pendingScrollIndex;

	/// <summary>
	/// Set only by ApplyAccountRead and null before the first read. The header, gate copy and link
	/// targets all read it.
	/// </summary>
	private SytaRa.Licensing.AccountView accountView;
	/// <summary>
	/// Compared against the next mode so that only real transitions are logged and re-rendered.
	/// </summary>
	private AssistantGateMode currentGateMode;
	/// <summary>
	/// Passed to NextGate. It is cleared when a read shows credits available, and set once the
	/// credits card is chosen or opened by a turn.
	/// </summary>
	private bool creditsDismissed;
	// A credits card opened from a turn's result; it survives a benign account repaint.
	private bool creditsOfferPending;
	/// <summary>
	/// The server's reason text from a NeedsCredits turn, reused when the credits card is redrawn.
	/// SetGateMode clears it when the gate moves to None or SignIn.
	/// </summary>
	private string pendingCardDetail;
	private CancellationTokenSource validationCts;
	private DispatcherTimer validationTimer;
	private DateTime lastFocusValidation = DateTime.MinValue;
	private bool validationRunning;
	private int validationGeneration;
	/// <summary>
	/// Held across reads and fed to MfaBannerLogic together with lastMfa.
	/// </summary>
	private bool mfaDismissedAfter;
	private MfaStatus lastMfa;
	private bool validationDeferred;
	private FeedbackPrompt activeFeedbackPrompt;
	private string historyQuery;
	private Guid historyConversationId;
	private bool historyLoading;
	private Guid? selectedHistoryConversationId;
	private IReadOnlyList<TurnRecord> historyTurns;
	private int historyPage;
	private string historyStatus;
	private IAssistantFeedback feedbackSink;
	private Button feedbackOpenButton;
	private int feedbackMessageIndex;
	private bool inputDirty;
	private bool autoScrollPinned;

	/// <param name="engineProvider">
	/// Yields the (possibly cached) host-bound engine; runs on first send (which may require
	/// sign-in) and again after a sign-in invalidated the build. Must marshal host calls to the
	/// UI thread itself.
	/// </param>
	public AssistantChatControl(Func<CancellationToken, Task<IAssistantEngine>> engineProvider)
		: this(new AssistantPaletteHooks { EngineProvider = engineProvider })
	{
	}

	/// <param name="hooks">All the chat rail's functionality — engine, account store, surfaces.</param>
	public AssistantChatControl(AssistantPaletteHooks hooks)
	{
		_hooks = hooks ?? throw new ArgumentNullException(nameof(hooks));
		// EngineProvider is the only hook checked here; Account, OpenSettings and CopyToClipboard
		// are each null-checked where they are used.
		if (hooks.EngineProvider == null)
		{
			throw new ArgumentException("AssistantPaletteHooks.EngineProvider is required.", nameof(hooks));
		}
		// Must run first so the named elements used by the Initialize calls and visibility
		// assignments below exist.
		InitializeComponent();
		InitializeTranscript();
		InitializeInput();
		InputBox.TextChanged += OnInputTextChanged;
		InitializeFeedback();
		// The settings chips appear only when an OpenSettings hook was supplied.
		Chips.Visibility = hooks.OpenSettings == null ? Visibility.Collapsed : Visibility.Visible;
		if (hooks.StagingEnvironment)
		{
			EnvChipLabel.Text = AssistantAccountGateLogic.StagingBanner;
			EnvChip.Visibility = Visibility.Visible;
		}
		// Bound to this control's Dispatcher at background priority; it is not started here.
		statusTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
		{
			Interval = s_statusInterval,
		};
		statusTimer.Tick += OnStatusTimerTick;
		Loaded += OnLoaded;
		WireAccount();
		// Hands the progress overlay a delegate it can call to read the stop button's bounds.
		AssistantProgressOverlay.StopButtonBounds = TryReadStopButtonBounds;
	}

    private void WireAccount()
    {
	    // Without an Account hook there is no session-loss subscription and no visibility handler,
	    // and validationTimer stays null.
	    if (_hooks.Account == null)
	    {
		    return;
	    }
	    AssistantIdentity.SessionLost += OnSessionLost;
	    validationTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
	    {
		    Interval = s_validationInterval,
	    };
	    validationTimer.Tick += ValidationTimer_Tick;
	    IsVisibleChanged += ValidationVisibility_Changed;
    }

    private void OnSessionLost()
    {
	    // BeginInvoke queues HandleSessionLost on the UI thread without making the code that
	    // raised SessionLost wait for it.
	    Dispatcher.BeginInvoke(new Action(HandleSessionLost));
    }

    /// <summary>Runs a validation that was deferred while another one was in flight.</summary>
    private void RunDeferredValidation()
    {
	    if (!validationDeferred)
	    {
		    return;
	    }
	    // The flag is cleared before the new validation starts, so that validation can set it
	    // again if it has to defer.
	    validationDeferred = false;
	    // Fire and forget; the returned task is not awaited.
	    _ = ValidateAccountAsync();
    }

    /// <summary>Raised when the signed-in state changes.</summary>
    public event EventHandler SignedInChanged;

    /// <summary>Raised after every account read with the new view.</summary>
    public event Action<SytaRa.Licensing.AccountView> AccountRead;

    /// <summary>The latest rail account view, or null before the first read.</summary>
    public SytaRa.Licensing.AccountView LastAccount => accountView;

    /// <summary>Reports whether the rail is currently on screen.</summary>
    public Func<bool> RailOnScreenSource { get; set; }

    private bool RailOnScreenNow()
    {
	    // A missing oracle or one that throws counts as off-screen.
	    try
	    {
		    return RailOnScreenSource?.Invoke() ?? false;
	    }
	    catch (Exception ex)
	    {
		    Log.Warning(ex, "Assistant: rail visibility oracle threw");
		    return false;
	    }
    }

    /// <summary>Refreshes the account line from the already-cached account view; a no-op when signed out.</summary>
    public void RefreshAccountHeader()
    {
	    SytaRa.Licensing.AccountView account = accountView;
	    // Matches only a non-null view with SignedIn true, so a signed-out or missing view leaves
	    // the header text unchanged.
	    if (account is { SignedIn: true })
	    {
		    SignedInAs.Text = AssistantAccountGateLogic.HeaderLine(account, RailOnScreenNow());
	    }
    }

    private void DeliverAccountRead(SytaRa.Licensing.AccountView view)
    {
	    try
	    {
		    // Handler exceptions are logged and swallowed so that ApplyAccountRead carries on
		    // rendering.
		    AccountRead?.Invoke(view);
	    }
	    catch (Exception ex)
	    {
		    Log.Warning(ex, "AssistantChatControl.AccountRead handler threw.");
	    }
    }

    /// <summary>
    /// Re-validates the account after a finished turn, unless a validation is already running or pending,
    /// or the turn itself reported an account outcome.
    /// </summary>
    private void ValidateAfterTurn(AssistantTurnResult result)
    {
	    // No re-validation without both an Account hook and an AccountRead subscriber to receive
	    // the result.
	    if (_hooks.Account == null || AccountRead == null)
	    {
		    return;
	    }

	    SytaRa.Licensing.AccountView account = accountView;
	    if (account is not { SignedIn: true })
	    {
		    return;
	    }

	    // Avoids stacking a second validation on one that is running or queued.
	    if (validationRunning || validationDeferred)
	    {
		    return;
	    }

	    // HandleTurnAccountOutcome already starts a validation or session handling for these stop
	    // reasons.
	    if (result?.StopReason is AssistantStopReason.NeedsCredits
		    or AssistantStopReason.NeedsTerms
		    or AssistantStopReason.NeedsSignIn)
	    {
		    return;
	    }

	    _ = RevalidateAfterTurnAsync();
    }

    /// <summary>Stores a new account read and re-renders the account header, the usage line, the MFA banner and the gates.</summary>
    private void ApplyAccountRead(SytaRa.Licensing.AccountView view)
    {
	    // Captured before the overwrite so that sign-in transitions can be detected below.
	    bool signedInBefore = accountView?.SignedIn ?? false;
	    accountView = view;
	    // The usage line under the input is drawn from this view.
	    RefreshFooterWhenIdle();
	    DeliverAccountRead(view);
	    ProcessMfaHistory(view, signedInBefore);
	    // A null view counts as signed out.
	    bool signedInChanged = (view?.SignedIn ?? false) != signedInBefore;
	    if (signedInChanged)
	    {
		    try { SignedInChanged?.Invoke(this, EventArgs.Empty); }
		    catch (Exception ex) { Log.Warning(ex, "AssistantChatControl.SignedInChanged handler threw."); }
	    }

	    // Returns before any view field is read.
	    if (view == null)
	    {
		    AccountHeader.Visibility = Visibility.Collapsed;
		    SetGateMode(AssistantGateMode.None, null);
		    return;
	    }
	    // For example, TosVersion "3" becomes "v3 " in the header run; an empty version leaves it
	    // blank.
	    TosVersionRun.Text = string.IsNullOrEmpty(view.TosVersion) ? string.Empty : "v" + view.TosVersion + " ";

	    AssistantGateMode next = AssistantAccountGateLogic.NextGate(view, currentGateMode, creditsDismissed, creditsOfferPending);
	    // Once credits are back, the flag resets so that a later shortage is offered afresh.
	    if (!view.OutOfCredits)
	    {
		    creditsDismissed = false;
	    }
	    else if (next == AssistantGateMode.Credits)
	    {
		    creditsDismissed = true;
	    }
	    if (!view.SignedIn)
	    {
		    AccountHeader.Visibility = Visibility.Collapsed;
		    // The gate is set before the message is written because SetGateMode clears
		    // TermsError.Text.
		    SetGateMode(next, null);
		    string message = view.Message;
		    if (message is { Length: > 0 })
		    {
			    TermsError.Text = message;
		    }
		    return;
	    }

	    SignedInAs.Text = AssistantAccountGateLogic.HeaderLine(view, RailOnScreenNow());
	    AccountHeader.Visibility = Visibility.Visible;
	    // a credits offer from a turn keeps its card across a benign repaint
	    if (creditsOfferPending && next == AssistantGateMode.None)
	    {
		    next = AssistantGateMode.Credits;
	    }
	    // Re-rendering only on change keeps an unchanged card's state, such as the terms checkbox
	    // that SetGateMode unchecks.
	    if (next != currentGateMode)
	    {
		    // The server's reason appears only when the credits card comes from a turn's offer.
		    SetGateMode(next, next == AssistantGateMode.Credits && creditsOfferPending ? pendingCardDetail : null);
	    }
    }

    /// <summary>Advances the MFA banner history for one account read.</summary>
    private void ProcessMfaHistory(
	    SytaRa.Licensing.AccountView view, bool previousSignedIn)
    {
	    bool signedIn = view?.SignedIn ?? false;
	    // MfaBannerLogic.DismissedAfter gets the previous and current signed-in states, so it can
	    // react to a sign-in change.
	    mfaDismissedAfter = MfaBannerLogic.DismissedAfter(mfaDismissedAfter, previousSignedIn, signedIn);
	    // Signed out clears the MFA state. An offline read with no MFA data keeps the previous
	    // value, and any other read takes the view's.
	    lastMfa = !signedIn ? null : view.Offline && view.Mfa == null ? lastMfa : view.Mfa;
	    UpdateMfaBanner();
    }

    /// <summary>Renders the MFA banner from the held state and the wall clock.</summary>
    private void UpdateMfaBanner()
    {
	    // Passing the current UTC time lets the decision depend on the clock, not only on the held
	    // state.
	    SytaRa.Licensing.MfaBannerLogic.Banner banner = MfaBannerLogic.Decide(
		    lastMfa, accountView?.SignedIn ?? false, mfaDismissedAfter, DateTimeOffset.UtcNow);
	    MfaBanner.Visibility = banner == null ? Visibility.Collapsed : Visibility.Visible;
	    if (banner != null)
	    {
		    MfaBannerText.Text = banner.Text;
	    }
    }

    /// <summary>Dismisses the banner for this signed-in session; the next read may announce again.</summary>
    private void OnMfaDismissClicked(object sender, RoutedEventArgs e)
    {
	    // The banner is re-decided straight away with the dismissed flag set.
	    mfaDismissedAfter = true;
	    UpdateMfaBanner();
    }

    private void ShowGateNotice(string notice)
    {
	    GateNoticeText.Text = notice ?? string.Empty;
	    // A null or empty notice hides the line.
	    GateNoticeText.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetGateMode(AssistantGateMode mode, string detail)
    {
	    if (mode != currentGateMode)
	    {
		    Log.Information("Assistant account gate {From} → {To}", currentGateMode, mode);
	    }
	    currentGateMode = mode;
	    // Leaving the credits card for None or SignIn drops any pending credits offer.
	    if (mode is AssistantGateMode.None or AssistantGateMode.SignIn)
	    {
		    creditsOfferPending = false;
		    pendingCardDetail = null;                       // no stale detail can leak onto a later card
	    }
	    // Exactly one of the gate panel and the chat surface is visible.
	    SignInGatePanel.Visibility = mode == AssistantGateMode.None ? Visibility.Collapsed : Visibility.Visible;
	    ChatSurface.Visibility = mode == AssistantGateMode.None ? Visibility.Visible : Visibility.Collapsed;
	    // Any earlier error is cleared on every call; callers that want an error shown write it
	    // afterwards.
	    TermsError.Text = string.Empty;
	    AssistantAccountGateLogic.GateCopy copy = AssistantAccountGateLogic.Copy(
		    mode, accountView, detail, _hooks.StagingEnvironment);
	    TermsCheck.Visibility = copy.ShowTermsCheck ? Visibility.Visible : Visibility.Collapsed;
	    PrimaryActionButton.Visibility = copy.ShowPrimary ? Visibility.Visible : Visibility.Collapsed;
	    SupportSiteButton.Visibility = copy.ShowSite ? Visibility.Visible : Visibility.Collapsed;
	    DismissCreditsButton.Visibility = copy.ShowDismiss ? Visibility.Visible : Visibility.Collapsed;
	    // For None the card text is left as it was, since the panel is hidden.
	    if (mode == AssistantGateMode.None)
	    {
		    return;
	    }

	    CardTitle.Text = copy.Title;
	    CardText.Text = copy.Text;
	    if (copy.ShowPrimary)
	    {
		    PrimaryActionButton.Content = copy.PrimaryButton;
	    }
	    if (copy.ShowSite)
	    {
		    SupportSiteButton.Content = copy.SiteButton;
	    }
	    if (copy.ShowTermsCheck)
	    {
		    // The terms box starts unchecked each time a card that shows it is rendered.
		    TermsCheck.IsChecked = false;
	    }
    }

    private void OnGateSupportSiteClicked(object sender, RoutedEventArgs e)          // "Need access?"
    {
	    LaunchWebLink(
		    AssistantAccountGateLogic.SupportUrlOf(accountView),
		    "your operator support page");
    }

    private void OnGateDismissClicked(object sender, RoutedEventArgs e)
    {
	    SetGateMode(AssistantGateMode.None, null);
    }

    private void OnGateTermsClicked(object sender, RoutedEventArgs e)
    {
	    LaunchWebLink(accountView?.TosUrl, "the Terms of Service document.");
    }

    // ─── App-browser launches (rail-sign-in strip) ──────────────────────────

    private static void LaunchWebLink(string url, string destinationLabel)
    {
	    // Falls back to the fixed support address; a null result means nothing is launched.
	    Uri link = AssistantAccountGateLogic.WebLinkOrDefault(url, "https://support.example/assistant");
	    if (link == null)
	    {
		    return;
	    }
	    // Warns only when the caller gave a URL that WebLink rejected, meaning the fallback was
	    // used. LinkForLog formats the rejected URL for the log.
	    if (!string.IsNullOrEmpty(url) && AssistantAccountGateLogic.WebLink(url) == null)
	    {
		    Log.Warning(
			    "Assistant web link for {Destination} was rejected (scheme {Scheme}; host {Host}); using the official support link",
			    destinationLabel,
			    AssistantAccountGateLogic.LinkForLog(url),
			    link.Host);
	    }
	    try
	    {
		    // UseShellExecute true hands the URL to the shell, which opens it in the default
		    // browser.
		    Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
	    }
	    catch (Exception ex)
	    {
		    Log.Warning(ex, "Assistant web link for {Destination} failed to launch", destinationLabel);
	    }
    }

    // ─── Turn-result account outcomes ───────────────────────────────────────

    /// <summary>
    /// Surfaces a turn's account outcome: insufficient credits open the credits gate with the server's
    /// reason and re-validate; an authentication stop re-validates; an ended session is handled as such.
    /// Any other stop re-validates when the rail thinks it is signed in but the identity says otherwise.
    /// </summary>
    private void HandleTurnAccountOutcome(AssistantTurnResult result)
    {
	    // Without an Account hook, turn outcomes never change the gate.
	    if (_hooks.Account == null)
	    {
		    return;
	    }

	    switch (result.StopReason)
	    {
		    case AssistantStopReason.NeedsCredits:
			    // The card is shown with the server's reason first. The flags are set afterwards
			    // because SetGateMode resets them only for None and SignIn.
			    SetGateMode(AssistantGateMode.Credits, result.Error);
			    creditsOfferPending = true;
			    pendingCardDetail = result.Error;
			    // With the offer pending, ApplyAccountRead keeps the credits card even when the
			    // next read's gate would be None.
			    creditsDismissed = true;
			    _ = ValidateAccountAsync();
			    return;
		    case AssistantStopReason.NeedsTerms:
			    _ = ValidateAccountAsync();
			    return;
		    case AssistantStopReason.NeedsSignIn:
			    _ = HandleSessionEndedAsync();
			    return;
	    }

	    // Catches a stop with no account reason while the rail still believes it is signed in but
	    // the identity reports otherwise.
	    if ((accountView?.SignedIn ?? false) && AssistantIdentity.Enabled && !AssistantIdentity.IsSignedIn)
	    {
		    _ = ValidateAccountAsync();
	    }
    }

    private static string DescribeStopReason(AssistantTurnResult result)
    {
	    // Each account stop reason prefers the server's Error text; every other reason yields
	    // null.
	    switch (result.StopReason)
	    {
		    case AssistantStopReason.NeedsCredits:
			    return result.Error ?? "Insufficient credits.";
		    case AssistantStopReason.NeedsTerms:
			    return result.Error ?? "The terms of use must be accepted.";
		    case AssistantStopReason.NeedsSignIn:
			    return result.Error ?? "Sign-in required: the session has ended.";
		    default:
			    return null;
	    }
    }

    // ─── Answer feedback ────────────────────────────────────────────────────

    private void AppendFeedback(IAssistantFeedback sink, string messageId, int messageIndex)
    {
	    AppendFeedback(sink, messageId, messageIndex, null);
    }

    private void AppendFeedback(IAssistantFeedback sink, string messageId, int messageIndex, string notice)
    {
	    // A rating control needs both a sink and a message id.
	    AssistantAnswerRating rating = sink != null && !string.IsNullOrEmpty(messageId)
		    ? new AssistantAnswerRating(sink, messageId)
		    : null;
	    // A whitespace-only notice counts as no notice.
	    string note = string.IsNullOrWhiteSpace(notice) ? null : notice;
	    // With neither a rating nor a note there is nothing to append.
	    if (rating == null && note == null)
	    {
		    return;
	    }
	    FeedbackPrompt prompt = new FeedbackPrompt(this, rating, note, messageIndex, turnGeneration);
	    AppendToTranscript(prompt.CreateElement(), false);
    }

    private ClipboardAttempt TryCopyToClipboard(string text)
    {
	    try
	    {
		    // A supplied hook replaces the system clipboard entirely, and its own result is
		    // returned.
		    if (_hooks.CopyToClipboard != null)
		    {
			    return _hooks.CopyToClipboard.Invoke(text ?? string.Empty);
		    }
		    // Passing true for copy keeps the text on the clipboard after the application exits.
		    Clipboard.SetDataObject(text ?? string.Empty, true);
		    return ClipboardAttempt.Copied;
	    }
	    catch (COMException ex)
	    {
		    Log.Debug(ex, "Assistant: clipboard is busy.");
		    return ClipboardAttempt.Busy;
	    }
	    catch (Exception ex)
	    {
		    Log.Warning(ex, "Assistant: clipboard copy failed.");
		    return ClipboardAttempt.Failed;
	    }
    }

    private void ShowFeedbackForm(FeedbackPrompt prompt)
    {
	    // Remembered so that CloseFeedbackForm can notify this prompt when the form closes.
	    activeFeedbackPrompt = prompt;
	    FeedbackTitle.Text = "Rate this answer";
	    FeedbackReasonLabel.Text = "What went wrong?";
	    FeedbackDetailLabel.Text = "Details (optional)";
	    FeedbackPrivacyText.Text = "Your feedback is sent together with this answer.";
	    FeedbackHintText.Text = "Thank you, this helps improve the assistant.";
	    // The list is rebuilt on every open, with the placeholder at index 0 selected.
	    FeedbackReasonCombo.Items.Clear();
	    FeedbackReasonCombo.Items.Add("Choose a reason…");
	    foreach (AssistantFeedbackReasons.Reason reason in AssistantFeedbackReasons.All)
	    {
		    FeedbackReasonCombo.Items.Add(reason);
	    }
	    FeedbackReasonCombo.SelectedIndex = 0;
	    FeedbackDetailBox.Text = string.Empty;
	    // The detail box limit follows the rating's comment limit.
	    FeedbackDetailBox.MaxLength = AssistantAnswerRating.MaxCommentChars;
	    FeedbackSubmitButton.IsEnabled = true;
	    FeedbackOverlay.Visibility = Visibility.Visible;
	    // Focus is queued at Input priority so it runs after this method returns and the overlay
	    // is visible.
	    Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusFeedbackForm));
    }

    private void CloseFeedbackForm()
    {
	    FeedbackPrompt prompt = activeFeedbackPrompt;
	    // The prompt reference is cleared even when the overlay is already hidden.
	    activeFeedbackPrompt = null;
	    if (FeedbackOverlay.Visibility != Visibility.Visible)
	    {
		    return;
	    }
	    FeedbackOverlay.Visibility = Visibility.Collapsed;
	    // OnDismissed runs only when a visible form is actually closed.
	    prompt?.OnDismissed();
    }

    private void OnFeedbackCancelClicked(object sender, RoutedEventArgs e)
    {
	    CloseFeedbackForm();
    }
}
