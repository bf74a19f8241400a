using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using zalrora.Settings;
using SytaRa.Logging;

namespace zalrora.UI;

/// <summary>
/// The Design Assistant's Precheck header section. It owns the header
/// strip — score ring, status text, Run/Recheck, hide and expand controls — and docks the
/// <see cref="DesignAssistantControl"/> body beneath it in compact mode.
///
/// <para>The header is reconciled whenever the body reports a summary change,
/// when the control is loaded or becomes visible again, and on a 30-second poll
/// that runs while the section is loaded.</para>
/// </summary>
public partial class AssistantPrecheckSection : UserControl
{
    /// <summary>
    /// How long a manual Recheck keeps the Recheck control disabled when the
    /// body does not report a result sooner.
    /// </summary>
    private static readonly TimeSpan RecheckedHoldInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Ticks at Background priority every 30 seconds while loaded; only a Done summary repaints, so
    /// the relative "updated" time stays current.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;

    /// <summary>
    /// Ends the Recheck hold after <see cref="RecheckedHoldInterval"/>.
    /// </summary>
    private readonly DispatcherTimer _recheckHoldTimer = new()
    {
        Interval = RecheckedHoldInterval
    };

    private bool _isExpanded;
    private bool _chatBusy;
    private bool _isRechecking;
    /// <summary>
    /// Set while RefreshHeader writes the checkbox, so the programmatic write is not taken as a
    /// user change and written back to the settings.
    /// </summary>
    private bool _suppressCheckboxEvent;
    /// <summary>
    /// Guards Start/StopSpinner so repeated refreshes neither restart the rotation from zero nor
    /// clear an animation that is not running.
    /// </summary>
    private bool _spinnerRunning;
    /// <summary>
    /// Last target angle handed to the glyph animation; equal targets are skipped so a refresh does
    /// not replay the rotation.
    /// </summary>
    private double _lastStatusAngle;

    /// <summary>Raised when the user expands or collapses the section body.</summary>
    public event EventHandler? ExpandedChanged;

    /// <summary>Raised when the user asks to hide the whole Design Assistant.</summary>
    public event EventHandler? HideRequested;

    /// <summary>Raised when the rendered summary (score / text) changes.</summary>
    public event EventHandler? SummaryChanged;

    /// <summary>
    /// The hosted precheck body. Null until the owner's first <see cref="Attach"/>.
    /// </summary>
    public DesignAssistantControl? Precheck { get; private set; }

    public AssistantPrecheckSection()
    {
        InitializeComponent();

        StandardColours.ApplyTo(this);

        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _refreshTimer.Tick += OnRefreshTick;

        _recheckHoldTimer.Tick += OnRecheckHoldTimerTick;

        Loaded += OnSectionLoaded;
        Unloaded += OnSectionUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        // Paints the not-run header before any body is attached, because Summary falls back to
        // NotRun while Precheck is null.
        RefreshHeader();
    }

    /// <summary>The summary the header is currently showing.</summary>
    public PrecheckSummary Summary =>
        Precheck?.Summary ?? PrecheckSummary.NotRun(null);

    /// <summary>
    /// The status line's current text — exposed so hosts and automated UI layouts
    /// can assert on what the user reads.
    /// </summary>
    public string StatusLine => StatusDetailText.Text;

    /// <summary>
    /// Points the section at the body it docks. Repeated calls with the same body
    /// are no-ops; a new body is detached from its previous parent, hosted here
    /// and subscribed to.
    /// </summary>
    public void Attach(DesignAssistantControl precheck)
    {
        // Same body again: returning early avoids subscribing twice to its SummaryChanged.
        if (ReferenceEquals(Precheck, precheck))
            return;

        // Unsubscribes from the previous body so it no longer drives this header after it is
        // replaced.
        if (Precheck is not null)
            Precheck.SummaryChanged -= OnBodySummaryChanged;
        // A WPF element can have only one logical parent, so the body is removed from its old host
        // before being placed in PrecheckHost.
        if (precheck?.Parent is ContentControl oldContentParent)
            oldContentParent.Content = null;
        else if (precheck?.Parent is Panel oldPanelParent)
            oldPanelParent.Children.Remove(precheck);

        Precheck = precheck;
        PrecheckHost.Content = precheck;

        if (precheck is not null)
        {
            // The docked body always runs in compact mode under this header.
            precheck.Compact = true;
            precheck.SummaryChanged += OnBodySummaryChanged;
        }

        RefreshHeader();
        // Raised even when the new body's summary matches the old one, so listeners resync after
        // every swap.
        SummaryChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            RefreshHeader();
            ExpandedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// True while a chat turn is in flight; the Recheck control is disabled
    /// with an explanation meanwhile.
    /// </summary>
    public bool ChatBusy
    {
        get => _chatBusy;
        set
        {
            if (_chatBusy == value) return;
            _chatBusy = value;
            RefreshHeader();
        }
    }

    /// <summary>
    /// Recomputes the header from the current engine state. Cheap enough to call on
    /// any reconciliation trigger; never re-runs checks.
    /// </summary>
    public void Refresh() => RefreshHeader();

    private void OnBodySummaryChanged(object? sender, EventArgs e)
    {
        // Summary changes may arrive off the UI thread; the handler re-posts itself to the
        // dispatcher before touching any control.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnBodySummaryChanged(sender, e)));
            return;
        }

        // A leaving NotRun state, or a NotRun that now has a reason, counts as the body's answer
        // to the recheck, so the hold ends before the 10-second timer.
        if (Summary.State != PrecheckState.NotRun || !string.IsNullOrEmpty(Summary.NotRunReason))
        {
            _isRechecking = false;
            _recheckHoldTimer.Stop();
        }

        RefreshHeader();
        SummaryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the persisted "recheck on save" preference for the current drawing.
    /// Reads through the active-drawing settings — never a captured long-lived
    /// instance, which the settings cache may have replaced without notification.
    /// </summary>
    private static bool ReadAutoRecheckSetting() =>
        SettingsHelper.CurrentProjectSettings?.AutoRefreshDesignAssistantOnSave ?? false;

    /// <summary>
    /// Rebuilds every header element from Summary, the settings and the busy/rechecking flags. It
    /// is idempotent and safe to call on any trigger.
    /// </summary>
    private void RefreshHeader()
    {
        PrecheckSummary summary = Summary;
        PrecheckState state = summary.State;
        string displayLine = AssistantPrecheckSectionLogic.StatusLine(
            summary,
            ReadAutoRecheckSetting(),
            DateTimeOffset.Now);

        StatusDetailText.Text = displayLine;
        StatusDetailText.ToolTip = displayLine;

        RenderRing(summary);

        bool showRun = AssistantPrecheckSectionLogic.ShowRunButton(state);
        bool recheckAndClose = AssistantPrecheckSectionLogic.ShowRecheckAndHide(state);
        RecheckCloseButton.Visibility = showRun || recheckAndClose ? Visibility.Visible : Visibility.Collapsed;
        RecheckCloseText.Text = showRun ? Localization.LanguageManager.T("Dialogs_CheckResults_UI_Run_Precheck") : Localization.LanguageManager.T("Dialogs_CheckResults_UI_Recheck");
        AutomationProperties.SetName(RecheckCloseButton, RecheckCloseText.Text);
        // Without an attached body there is nothing to recheck, so the button stays disabled in
        // that case.
        RecheckCloseButton.IsEnabled = Precheck != null && !_chatBusy && !_isRechecking;
        RecheckCloseButton.ToolTip = _chatBusy ? Localization.LanguageManager.T("Dialogs_CheckResults_UI_Conversation_In_Progress") : null;
        CloseIconButton.Visibility = recheckAndClose ? Visibility.Visible : Visibility.Collapsed;

        // Hiding the toggle also disables the ring button, because both are wired to the same
        // handler.
        bool canExpand = AssistantPrecheckSectionLogic.CanToggleExpand(state, _isExpanded);
        StatusToggle.Visibility = canExpand ? Visibility.Visible : Visibility.Collapsed;
        RingToggleButton.IsEnabled = canExpand;
        string expandLabel = _isExpanded ? Localization.LanguageManager.T("Dialogs_CheckResults_UI_Collapse_Tooltip") : Localization.LanguageManager.T("Dialogs_CheckResults_UI_Expand_Tooltip");
        StatusToggle.ToolTip = expandLabel;
        AutomationProperties.SetName(StatusToggle, expandLabel);

        AnimateStatusGlyph(_isExpanded ? 180 : 0);

        Body.Visibility = _isExpanded ? Visibility.Visible : Visibility.Collapsed;

        // The flag is reset in finally so a throwing settings read cannot leave checkbox events
        // muted permanently.
        _suppressCheckboxEvent = true;
        try
        {
            AutoRecheckCheckBox.IsChecked = ReadAutoRecheckSetting();
        }
        finally
        {
            _suppressCheckboxEvent = false;
        }
    }

    /// <summary>
    /// Draws the score ring: the score and a coloured arc once a result exists,
    /// a spinning segment while a run is in progress, the idle ring otherwise.
    /// </summary>
    private void RenderRing(PrecheckSummary summary)
    {
        bool done = summary.State == PrecheckState.Done;
        bool running = summary.State == PrecheckState.Running;

        RingTrack.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
        RingIdle.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        RingSpinner.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        if (running)
            StartSpinner();
        else
            StopSpinner();

        // Uses the same clamped, rounded value as the arc, so the number and the arc length always
        // agree.
        RingScoreText.Text = done ? AssistantPrecheckSectionLogic.ScoreValue(summary.Score).ToString() : string.Empty;
        // Clears the previous frame's full ring and arc first; the early returns below then leave
        // only the shapes the current state needs.
        RingFull.Visibility = Visibility.Collapsed;
        RingArcPath.Data = null;

        if (!done)
            return;

        SolidColorBrush brush = StandardColours.FromHex(AssistantPrecheckSectionLogic.RingColor(summary.Score));
        RingArc arc = AssistantPrecheckSectionLogic.Arc(summary.Score, 12.5);

        // A full sweep cannot be drawn as one ArcSegment because its start and end points
        // coincide, so a whole ellipse is drawn instead.
        if (arc.Full)
        {
            RingFull.Stroke = brush;
            RingFull.Visibility = Visibility.Visible;
            return;
        }

        if (arc.Empty)
            return;

        // (14, 1.5) is 12 o'clock on a ring of radius 12.5 centred at (14, 14) in the 28×28 grid;
        // the arc's end offsets are added to that centre.
        var figure = new PathFigure
        {
            StartPoint = new Point(14, 1.5),
            IsClosed = false,
            IsFilled = false
        };
        figure.Segments.Add(new ArcSegment(
            new Point(14 + arc.EndX, 14 + arc.EndY),
            new Size(12.5, 12.5),
            0,
            arc.IsLargeArc,
            SweepDirection.Clockwise,
            true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // Frozen because the geometry is never edited again; each refresh builds a new one.
        geometry.Freeze();

        RingArcPath.Stroke = brush;
        RingArcPath.Data = geometry;
    }

    private void StartSpinner()
    {
        if (_spinnerRunning)
            return;

        _spinnerRunning = true;
        RingSpinnerRotation.BeginAnimation(
            RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
            {
                RepeatBehavior = RepeatBehavior.Forever
            });
    }

    private void StopSpinner()
    {
        if (!_spinnerRunning)
            return;

        _spinnerRunning = false;
        // Passing null removes the running animation, so the angle returns to its base value.
        RingSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    private void AnimateStatusGlyph(double toAngle)
    {
        if (Math.Abs(_lastStatusAngle - toAngle) < 0.1)
            return;

        _lastStatusAngle = toAngle;
        StatusGlyphRotation.BeginAnimation(
            RotateTransform.AngleProperty,
            new DoubleAnimation(toAngle, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.HoldEnd
            });
    }

    private void OnStatusToggleClicked(object sender, RoutedEventArgs e)
    {
        // Checked again here because the ring button can still raise a click during the moment the
        // state changes.
        if (AssistantPrecheckSectionLogic.CanToggleExpand(Summary.State, _isExpanded))
            IsExpanded = !_isExpanded;
    }

    private void OnRecheckClicked(object sender, RoutedEventArgs e)
    {
        if (Precheck is null || _chatBusy)
            return;

        try
        {
            // A false result means the body did not start a run; the hold is not armed in that
            // case.
            if (!Precheck.RequestRecheck())
                return;

            _isRechecking = true;
            // Stop before Start restarts the 10-second interval from this click, not from an
            // earlier one.
            _recheckHoldTimer.Stop();
            _recheckHoldTimer.Start();
            RefreshHeader();
        }
        catch (Exception ex)
        {
            // A failed recheck is logged and otherwise swallowed, so the exception does not reach
            // the WPF dispatcher.
            ErrorLogger.LogException(ex, "AssistantPrecheckSection-Failure", "Recheck",
                "Design Assistant precheck could not be refreshed.");
        }
    }

    private void OnHideClicked(object sender, RoutedEventArgs e)
    {
        HideRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnAutoRecheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressCheckboxEvent)
            return;

        ProjectSettings? project = SettingsHelper.CurrentProjectSettings;
        // With no active drawing settings, the change is not saved. The next refresh sets the
        // checkbox back to the stored value.
        if (project is null)
            return;

        project.AutoRefreshDesignAssistantOnSave = AutoRecheckCheckBox.IsChecked ?? false;
        // Refreshes the header because the not-run status line depends on this setting.
        RefreshHeader();
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        if (Summary.State == PrecheckState.Done)
            RefreshHeader();
    }

    private void OnRecheckHoldTimerTick(object? sender, EventArgs e)
    {
        // The timer is one-shot: it stops itself and releases the hold if the body never reported
        // a result.
        _recheckHoldTimer.Stop();
        _isRechecking = false;
        RefreshHeader();
    }

    private void OnSectionLoaded(object? sender, RoutedEventArgs e)
    {
        _refreshTimer.Start();
        RefreshHeader();
    }

    private void OnSectionUnloaded(object? sender, RoutedEventArgs e)
    {
        _refreshTimer.Stop();
        // Stops the forever animation while the section is off-screen. Loaded starts the timer
        // again and refreshes the header.
        StopSpinner();
    }

    private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
            RefreshHeader();
    }
}
