/*
 * Hosts a chat control in a drawer, with a precheck section above the conversation and a history
 * rail to its left, and decides what shows from a few flags. Public members and event handlers
 * update those flags and then call RefreshRail, ApplyMode or RefreshConversation. These read the
 * flags through the pure decisions in AssistantDrawerLogic and set visibility, grid sizes and
 * header buttons. Width changes go through ApplyWidth, which tracks whether the lane is narrow.
 * Busy changes run ApplyBusy on the UI thread, which also starts a new conversation that was
 * deferred while the chat was busy.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using zalrora.Settings;
using SytaRa.Assistant.History;
using SytaRa.Logging;
using Serilog;

namespace zalrora.UI
{
	/// <summary>
	/// The assistant's drawer: a header strip, the precheck section, and the conversation, with the
	/// history rail of past conversations to their left. The rail follows the user's preference, but
	/// shuts on a narrow lane unless the user opened it there.
	/// </summary>
	public partial class AssistantDrawerControl : UserControl
	{
		const string DefaultPaletteTitle = "Application Title";
		const string NoProjectText = "No project";

		/// <summary>
		/// Set only by LoadHistory: true once a non-null history is loaded, and required by HasRail
		/// for the rail and its toggle.
		/// </summary>
		bool hasHistory;
		/// <summary>
		/// Last narrow state seen by ApplyWidth; it starts false, so until a width is measured the
		/// rail follows the stored preference alone.
		/// </summary>
		bool narrow;
		/// <summary>
		/// True only when the rail was switched on while narrow; ApplyWidth clears it when the lane
		/// widens, so a later narrow lane shuts the rail again.
		/// </summary>
		bool shownWhileNarrow;
		/// <summary>
		/// PrecheckVisible needs this true and precheckDismissed false; both true makes the header
		/// offer the precheck back.
		/// </summary>
		bool precheckShown;
		bool precheckDismissed;
		bool conversationAvailable = true;
		/// <summary>
		/// The stored wish only; ReviewButton also needs conversationAvailable, so this is kept
		/// separately and re-applied by RefreshConversation.
		/// </summary>
		bool headerReviewVisible;
		string paletteTitle = DefaultPaletteTitle;
		/// <summary>
		/// Volatile so a read through the Chat's RailOnScreenSource delegate sees the latest value
		/// written by RefreshRail.
		/// </summary>
		volatile bool railOnScreen;
		/// <summary>
		/// Replaced on each AccountRead by Next(previous, account), so each reading builds on the
		/// one before.
		/// </summary>
		AssistantUsageMeterLogic.Meter usageMeter;
		readonly AssistantDrawerLogic.PendingNewConversation pendingNewConversation = new AssistantDrawerLogic.PendingNewConversation();
		/// <summary>
		/// Limits account-confirmed reloads of the rail to one per 60 seconds.
		/// </summary>
		readonly AssistantDrawerLogic.RelistThrottle relistThrottle = new AssistantDrawerLogic.RelistThrottle();

		public AssistantDrawerControl(AssistantChatControl chat)
		{
			Chat = chat ?? throw new ArgumentNullException(nameof(chat));
			InitializeComponent();
			StandardColours.ApplyTo(this);
			// The drawer's header carries New and Settings; the chat's own inline actions hide.
			Chat.InlineActionsVisible = false;
			ConversationRegion.Content = Chat;
			// Routed through OnUiThread so ApplyBusy touches controls only on the dispatcher
			// thread.
			Chat.BusyChanged += (_, _) => OnUiThread(ApplyBusy);
			SettingsButton.Visibility = Chat.CanOpenSettings
				? Visibility.Visible
				: Visibility.Collapsed;
			PrecheckSection.ExpandedChanged += (_, _) => ApplyMode();
			// The user hid the precheck; the header offers it back.
			PrecheckSection.HideRequested += (_, _) =>
			{
				precheckDismissed = true;
				ApplyMode();
			};
			PrecheckSection.SummaryChanged += (_, _) => RefreshSummary();
			SizeChanged += OnSizeChanged;
			// The rail's delegates and handlers are wired before the first RefreshRail, which
			// reads Chat state.
			InitializeHistoryRail();
			// Null shows the "No project" label in grey text with no tooltip.
			SetProjectName(null);
			RefreshRail();
			ApplyMode();
			ApplyBusy();
		}

		public AssistantChatControl Chat { get; }

		/// <summary>The precheck whose section this drawer hosts.</summary>
		public DesignAssistantControl Precheck => PrecheckSection.Precheck;

		/// <summary>Past conversations.</summary>
		public AssistantHistoryRail Rail => HistoryRail;

		public AssistantPrecheckSection PrecheckPanel => PrecheckSection;

		/// <summary>
		/// The floating palette's header title: the precheck's title while the precheck is shown,
		/// the default title otherwise.
		/// </summary>
		public string PaletteTitle => paletteTitle;
		public event EventHandler PaletteTitleChanged;

		public void AttachPrecheck(DesignAssistantControl precheck)
		{
			PrecheckSection.Attach(precheck);
		}

		public void LoadHistory(HistoryService history)
		{
			HistoryRail.Load(history);
			// A null history hides both the rail and its toggle, and the header icon shows
			// instead.
			hasHistory = history != null;
			RefreshRail();
		}

		public void SetProjectName(string pathOrName)
		{
			// For example, "C:\work\plan.dsgn" gives "plan", with "plan.dsgn" as the tooltip.
			// ".hidden" and "v1.2" are kept whole, because the dot leads or the ending is not
			// letters. Blank input gives null.
			var title = AssistantDrawerLogic.ProjectTitle(pathOrName);

			if (title == null)
			{
				ProjectLabel.Text = NoProjectText;
				ProjectLabel.ToolTip = null;
				// SetResourceReference keeps the brush bound to the system colour resource instead
				// of copying it once.
				ProjectLabel.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.GrayTextBrushKey);
			}
			else
			{
				ProjectLabel.Text = title;
				ProjectLabel.ToolTip = AssistantDrawerLogic.ProjectTooltip(pathOrName);
				ProjectLabel.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.WindowTextBrushKey);
			}

			PrecheckSection.Refresh();
		}

		/// <summary>A project switch begins: the rail shows it loading until the switch ends.</summary>
		public void OnProjectLoading(string projectName)
		{
			// A blank name passes null, so the rail gets no loading text.
			HistoryRail.ShowProjectLoading(string.IsNullOrWhiteSpace(projectName) ? null : $"Loading {projectName}...");
		}

		public void OnProjectChanged(string pathOrName)
		{
			SetProjectName(pathOrName);
			HistoryRail.EndProjectLoading();
			// Precheck is null until one is attached, hence the null-conditional call.
			Precheck?.ResetToNotRun();
		}

		public void ShowPrecheck(bool expanded)
		{
			precheckShown = true;
			// An explicit show overrides an earlier hide by the user.
			precheckDismissed = false;
			PrecheckSection.IsExpanded = expanded;
			ApplyMode();
		}

		public void HidePrecheck()
		{
			precheckShown = false;
			ApplyMode();
		}

		public void ShowConversation()
		{
			conversationAvailable = true;
			RefreshConversation();
		}

		public void HideConversation()
		{
			conversationAvailable = false;
			RefreshConversation();
		}

		public bool ConversationAvailable
		{
			get => conversationAvailable;
		}

		public bool PrecheckVisible => precheckShown && !precheckDismissed;

		/// <summary>
		/// Whether the rail shows. Setting it stores the preference; opened on a narrow lane, the rail
		/// stays open there until the lane widens again.
		/// </summary>
		public bool RailVisible
		{
			get => HistoryRail.Visibility == Visibility.Visible;
			set
			{
				// Opening while narrow is remembered; closing, or opening on a wide lane, clears
				// the flag.
				shownWhileNarrow = value && narrow;
				var settings = ApplicationSettings.CurrentApplicationSettingsInstance;

				// Only an actual change is written and saved. A failed save is logged, and the
				// refresh below still applies the new value in memory.
				if (settings.AssistantHistoryRailVisible != value)
				{
					settings.AssistantHistoryRailVisible = value;

					try
					{
						ApplicationSettings.SaveCurrentSettings();
					}
					catch (Exception ex)
					{
						Log.Warning(ex, "Could not save the conversation history preference");
					}
				}

				RefreshRail();
			}
		}

		public bool RailOnScreen => railOnScreen;

		public bool HeaderReviewVisible
		{
			get => headerReviewVisible;
			set
			{
				headerReviewVisible = value;
				ReviewButton.Visibility = value && conversationAvailable
					? Visibility.Visible
					: Visibility.Collapsed;
			}
		}

		void RefreshConversation()
		{
			// The rail and layout are refreshed too, because HasRail and PrecheckMustExpand both
			// depend on conversationAvailable.
			ConversationRegion.Visibility = conversationAvailable
				? Visibility.Visible
				: Visibility.Collapsed;
			SettingsButton.Visibility = conversationAvailable && Chat.CanOpenSettings
				? Visibility.Visible
				: Visibility.Collapsed;
			ReviewButton.Visibility = conversationAvailable && headerReviewVisible
				? Visibility.Visible
				: Visibility.Collapsed;
			RefreshRail();
			ApplyMode();
		}

		void InitializeHistoryRail()
		{
			HistoryRail.CurrentConversationSource = () => Chat.CurrentConversationId;
			Chat.RailOnScreenSource = () => railOnScreen;
			usageMeter = AssistantUsageMeterLogic.From(Chat.LastAccount);
			HistoryRail.ShowUsage(usageMeter);
			Chat.AccountRead += account =>
				HistoryRail.ShowUsage(usageMeter = AssistantUsageMeterLogic.Next(usageMeter, account));
			HistoryRail.SignInNeeded += async (_, _) =>
			{
				try
				{
					// The throttle is consulted only after the account is confirmed, so a failed
					// check keeps its slot. Confirmed at 0 s reloads, at 30 s it skips, and at 61
					// s it reloads.
					if (await Chat.CheckAccountAsync() && relistThrottle.Allowed(DateTime.UtcNow))
					{
						Log.Information("Account confirmed; reloading the conversation history");
						await HistoryRail.RefreshAsync();
					}
				}
				catch (Exception ex)
				{
					ErrorLogger.LogException(ex, "Checking the account for the conversation history failed");
				}
			};
			Chat.SignedInChanged += (_, _) =>
			{
				if (HistoryRail.History != null)
				{
					HistoryRail.RefreshAsync();
				}
			};
			HistoryRail.NewConversationRequested += (_, _) => RequestNewConversation();
			Chat.ConversationRestarted += (_, _) => HistoryRail.RefreshAsync();
			HistoryRail.OpenConversationGone += conversationId =>
			{
				// The rail is reloaded only when the chat reports that it continued as a new
				// conversation.
				if (Chat.ContinueAsNewConversation(conversationId))
				{
					HistoryRail.RefreshAsync();
				}
			};
			HistoryRail.ConversationOpened += async conversationId =>
			{
				try
				{
					if (await Chat.OpenConversationAsync(conversationId))
					{
						// The selection follows the id the chat reports after opening. A failed
						// open reloads the list instead.
						HistoryRail.SelectedConversationId = Chat.CurrentConversationId;
					}
					else
					{
						await HistoryRail.RefreshAsync();
					}
				}
				catch (Exception ex)
				{
					ErrorLogger.LogException(ex, "Opening the conversation failed");
				}
			};
		}

		/// <summary>Starts a new conversation now, or once the running turn ends.</summary>
		public void RequestNewConversation()
		{
			// Idle starts the conversation now. Busy leaves it pending for ApplyBusy to take, and
			// a later idle request clears the pending one.
			if (pendingNewConversation.Request(Chat.IsBusy))
			{
				Chat.NewConversation();
			}
			else
			{
				Log.Information("New conversation requested while the chat is busy; waiting for idle");
			}

			HistoryRail.RefreshAsync();
		}

		void ApplyWidth(double width)
		{
			// Zero is not narrow; 400 is narrow; 520 is not.
			var isNarrow = AssistantDrawerLogic.IsNarrow(width);

			// Unchanged state returns early, so resizing within one state keeps shownWhileNarrow.
			if (isNarrow == narrow)
			{
				return;
			}

			narrow = isNarrow;

			if (!isNarrow)
			{
				shownWhileNarrow = false;
			}

			RefreshRail();
		}

		void RefreshRail()
		{
			var preferred = ApplicationSettings.CurrentApplicationSettingsInstance.AssistantHistoryRailVisible;
			var hasRail = AssistantDrawerLogic.HasRail(hasHistory, conversationAvailable);
			// Example: history loaded, conversation shown, preference on, lane narrow, not opened
			// there: hidden, with a zero-width column. After the toggle is used at that width, it
			// is shown at 181.
			var shown = AssistantDrawerLogic.RailShown(hasRail, preferred, narrow, shownWhileNarrow);
			HistoryRail.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
			RailColumn.Width = new GridLength(shown ? AssistantDrawerLogic.RailWidth : 0.0);
			var wasOnScreen = railOnScreen;
			railOnScreen = shown;

			// The footer refreshes only when the on-screen state flipped, the chat is idle and the
			// last account yields a usage meter.
			if (wasOnScreen != shown
			    && !Chat.IsBusy
			    && AssistantUsageMeterLogic.From(Chat.LastAccount) != null)
			{
				Chat.RefreshFooterAsync();
			}

			if (wasOnScreen != shown)
			{
				Chat.RefreshAccountHeader();
			}

			var toggleVisible = AssistantDrawerLogic.RailToggleVisible(hasRail);
			ToggleRailButton.Visibility = toggleVisible ? Visibility.Visible : Visibility.Collapsed;
			// The toggle and the header icon share the spot; exactly one of them shows.
			HeaderIcon.Visibility = toggleVisible ? Visibility.Collapsed : Visibility.Visible;
			var tip = AssistantDrawerLogic.RailToggleTip(shown);
			ToggleRailButton.ToolTip = tip;
			AutomationProperties.SetName(ToggleRailButton, tip);
			// New sits in the header only while the rail is hidden and a conversation is
			// available.
			NewButton.Visibility = AssistantDrawerLogic.HeaderNewVisible(shown, conversationAvailable)
				? Visibility.Visible
				: Visibility.Collapsed;
		}

		void ApplyMode()
		{
			var visible = PrecheckVisible;

			// A visible but collapsed precheck with no conversation is expanded. The layout below
			// is skipped in this pass.
			if (AssistantDrawerLogic.PrecheckMustExpand(visible, PrecheckSection.IsExpanded, conversationAvailable))
			{
				PrecheckSection.IsExpanded = true;
				return;
			}

			var expanded = PrecheckSection.IsExpanded;
			var chatVisible = AssistantPrecheckSectionLogic.ChatVisible(visible, expanded, conversationAvailable);
			PrecheckSection.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
			// An expanded precheck takes the remaining height; a collapsed one sizes to content.
			PrecheckRow.Height = visible && expanded
				? new GridLength(1.0, GridUnitType.Star)
				: GridLength.Auto;
			ConversationRow.Height = chatVisible
				? new GridLength(1.0, GridUnitType.Star)
				: GridLength.Auto;
			Chat.ConversationVisible = chatVisible;
			PrecheckSection.Margin = visible && expanded
				? new Thickness(0, 0, 0, 12)
				: new Thickness(0);
			// The offer comes back only after the user hid a precheck that was shown.
			ShowPrecheckButton.Visibility = precheckShown && precheckDismissed
				? Visibility.Visible
				: Visibility.Collapsed;
			RefreshSummary();
		}

		void RefreshSummary()
		{
			var summary = PrecheckSection.Summary;
			ChipText.Text = AssistantPrecheckSectionLogic.ChipValue(summary);
			// The title comes from the precheck summary only while the precheck is shown.
			// PaletteTitleChanged fires only when the text differs.
			var title = precheckShown
				? AssistantPrecheckSectionLogic.PaletteTitle(summary)
				: DefaultPaletteTitle;

			if (title == paletteTitle)
			{
				return;
			}

			paletteTitle = title;
			PaletteTitleChanged?.Invoke(this, EventArgs.Empty);
		}

		void ApplyBusy()
		{
			var idle = !Chat.IsBusy;
			ReviewButton.IsEnabled = idle;
			NewButton.IsEnabled = idle;
			SettingsButton.IsEnabled = idle;
			PrecheckSection.ChatBusy = !idle;
			HistoryRail.Busy = !idle;

			// Busy is passed here, so a pending ask is taken only once the chat is idle.
			if (pendingNewConversation.TakeWhenIdle(!idle))
			{
				Log.Information("Starting the new conversation requested while the chat was busy");
				Chat.NewConversation();
			}

			// A running turn gets the lane: the expanded precheck folds away.
			if (!idle && conversationAvailable && PrecheckSection.IsExpanded)
			{
				PrecheckSection.IsExpanded = false;
			}

			// A reload after the turn happens only for a history the chat cannot write itself.
			if (idle
			    && AssistantDrawerLogic.ReloadRailWhenIdle(
				    HistoryRail.History != null,
				    HistoryRail.History?.CanWrite ?? false))
			{
				HistoryRail.RefreshAfterTurnAsync();
			}
		}

		void OnUiThread(Action action)
		{
			if (Dispatcher.CheckAccess())
			{
				action();
			}
			else
			{
				// BeginInvoke queues the action and returns without waiting.
				Dispatcher.BeginInvoke(action);
			}
		}

		void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.WidthChanged)
			{
				ApplyWidth(e.NewSize.Width);
			}
		}

		void ToggleRail_Click(object sender, RoutedEventArgs e)
		{
			// Goes through the setter, so the preference is saved and shownWhileNarrow is updated.
			RailVisible = !RailVisible;
		}

		void ShowPrecheck_Click(object sender, RoutedEventArgs e)
		{
			ShowPrecheck(true);
		}

		/// <summary>
		/// The async void handler catches everything, so a failed review start is logged instead of
		/// escaping.
		/// </summary>
		async void StartReview_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				await Chat.StartReviewAsync();
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "Starting the design review failed");
			}
		}

		void NewChat_Click(object sender, RoutedEventArgs e)
		{
			// Starts at once, without the pending path; ApplyBusy disables this button while the
			// chat is busy.
			Chat.NewConversation();
		}

		void Settings_Click(object sender, RoutedEventArgs e)
		{
			Chat.OpenSettings();
		}
	}
}
