using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;
using SytaRa.Licensing;
using Serilog;

namespace zalrora.UI;

/// <summary>
/// The chat rail's turn loop, account validation and the members its other pieces call: the
/// question goes to the engine, its streamed text to a bubble, its tools to tool lines, and its
/// outcome to the notes, the rating control and the account gate.
/// </summary>
public partial class AssistantChatControl
{
	/// <summary>Assistant bubbles waiting for the next typewriter tick.</summary>
	private readonly List<AssistantStreamBubble> typingBubbles = new();
	/// <summary>Where reopened turns are inserted while a page renders; null appends.</summary>
	private int? reopenInsertAt;
	/// <summary>The stopped turn's text carried into the next question.</summary>
	private string stopCarry;
	/// <summary>The next turn's number in this conversation, from 1 as the history pages read it.</summary>
	private int nextTurnIndex = 1;
	/// <summary>The reopened conversation's text id, the palette id it pairs with, and whether it keeps its own id.</summary>
	private string reopenedTextId;
	private Guid reopenedTextGuid;
	private bool reopenedKeepsOwnId;
	/// <summary>The reopened conversation's shown id and the earlier-turns button.</summary>
	private string reopenedShownId;
	private Button showEarlierButton;

	/// <summary>Raised whenever a turn starts or ends.</summary>
	public event EventHandler BusyChanged;
	/// <summary>Raised when a turn has ended and the controls are idle again.</summary>
	public event EventHandler TurnEnded;

	/// <summary>True while a turn runs.</summary>
	public bool IsBusy => turnCts != null;

	/// <summary>Whether the rail's own New, Review and Settings buttons show.</summary>
	public bool InlineActionsVisible
	{
		get => Chips.Visibility == Visibility.Visible;
		set => Chips.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>Whether the host shows the conversation at all.</summary>
	public bool ConversationVisible
	{
		get => Visibility == Visibility.Visible;
		set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
	}

	public bool CanOpenSettings => _hooks.OpenSettings != null;

	public void OpenSettings() => _hooks.OpenSettings?.Invoke();

	/// <summary>Reads the account now; true when a user is signed in.</summary>
	public async Task<bool> CheckAccountAsync()
	{
		await ValidateAccountAsync();
		return accountView?.SignedIn ?? false;
	}

	/// <summary>Starts a new conversation; ignored while a turn runs.</summary>
	public void NewConversation()
	{
		if (IsBusy)
		{
			return;
		}
		EndPreviews(CurrentConversationId);
		engine?.ResetConversation();
		turnGeneration++;
		typingBubbles.Clear();
		statusTimer.Stop();
		CloseFeedbackForm();
		TranscriptPanel.Children.Clear();
		ClearReopenState();
		HideReopenBanner();
		conversationId = Guid.NewGuid();
		nextTurnIndex = 1;
		stopCarry = null;
		StatusLine.Text = string.Empty;
		UnifiedLogViewer.WriteLine($"Conversation '{conversationId:D}' started.", fromAgent: false);
	}

	/// <summary>Opens a saved conversation from the history; false when it cannot be opened.</summary>
	public async Task<bool> OpenConversationAsync(string id)
	{
		if (IsBusy || _hooks.History == null || string.IsNullOrWhiteSpace(id))
		{
			return false;
		}
		SytaRa.Assistant.History.Conversation opened = await _hooks.History.OpenAsync(id, CancellationToken.None);
		if (opened == null)
		{
			return false;
		}
		OpenConversation(id, opened);
		if (engine != null)
		{
			_hooks.BindConversation?.Invoke(engine, ServerIdForQuestion(), IsReopenedForQuestion());
		}
		return true;
	}

	/// <summary>Redraws the usage line under the input.</summary>
	public async Task RefreshFooterAsync()
	{
		try
		{
			FooterText.Text = _hooks.Balance != null
				? await _hooks.Balance()
				: AssistantAccountGateLogic.BalanceLine(accountView, RailOnScreenNow()) ?? string.Empty;
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Assistant: balance read failed");
		}
	}

	/// <summary>Asks the engine for a design review of the open drawing.</summary>
	public Task StartReviewAsync()
	{
		if (IsBusy)
		{
			return Task.CompletedTask;
		}
		string question = _hooks.BeforeReview?.Invoke();
		return AskAsync(string.IsNullOrWhiteSpace(question) ? "Review the open drawing's design." : question);
	}

	// ─── The turn ───────────────────────────────────────────────────────────

	private async Task SendInputAsync()
	{
		string text = InputBox.Text?.Trim();
		if (IsBusy || string.IsNullOrEmpty(text))
		{
			return;
		}
		InputBox.Clear();
		inputDirty = false;
		await AskAsync(text);
	}

	private async Task AskAsync(string question)
	{
		var cts = new CancellationTokenSource();
		// The turn is saved under the project open as it begins.
		var record = AssistantHistoryRailLogic.TurnRecorder(_hooks.History);
		SetTurn(cts);
		AddUserMessage(question);
		AssistantStreamBubble bubble = AddAssistantBubble();
		var attachments = pendingAttachments.Select(pending => pending.Attachment).ToList();
		pendingAttachments.Clear();
		UpdateAttachmentTip();
		// Write tools of this turn offer their previews through the channel; the cards belong to this turn.
		string turnKey = $"{conversationId:D}/{nextTurnIndex}";
		var previewTurn = new PreviewTurn(turnKey, offer => RunOnUiAsync(() => OnPreviewOffered(offer)));
		AssistantPreviewChannel.Begin(previewTurn);
		AssistantTurnResult result = null;
		try
		{
			engine ??= await _hooks.EngineProvider(cts.Token);
			string context = _hooks.BeforeQuestion == null ? null : await _hooks.BeforeQuestion(cts.Token);
			(string previewNote, var told) = previewCards.BuildNote();
			string prompt = PreviewCardSet.Question(stopCarry, previewNote,
				string.IsNullOrWhiteSpace(context) ? question : context + "\n\n" + question);
			stopCarry = null;
			result = await engine.AskAsync(prompt, attachments.Count == 0 ? null : attachments,
				new TurnObserver(this, bubble), cts.Token);
			PreviewCardSet.CommitNote(told);
		}
		catch (OperationCanceledException)
		{
			result = new AssistantTurnResult { StopReason = AssistantStopReason.Cancelled };
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Assistant turn failed");
			AddNote(UserFacingError(ex.Message), true);
		}

		AssistantPreviewChannel.End(previewTurn);
		if (result != null)
		{
			FinishTurn(question, bubble, result, turnKey, record);
		}
		bubble.SetComplete(true);
		QueueBubbleUpdate(bubble);
		nextTurnIndex++;
		SetTurn(null);
	}

	private void FinishTurn(string question, AssistantStreamBubble bubble, AssistantTurnResult result, string turnKey,
		Func<string, int, string, AssistantTurnResult, Task> record)
	{
		if (!bubble.HasText && !string.IsNullOrEmpty(result.Answer))
		{
			bubble.Append(result.Answer);
		}
		// A refusal is the answer itself, not a turn that stopped short.
		if (result.StopReason is not (AssistantStopReason.Completed or AssistantStopReason.OutOfScope or AssistantStopReason.Refused))
		{
			AddNote(StopReasonText(result), !result.WorkKept);
			CarryStoppedTurn(question, result);
		}
		foreach (PreviewCard card in previewCards.ExpireForTurn(turnKey, result))
		{
			ExpirePreviewCard(card, result.StopReason.ToString());
		}
		bool feedbackAvailable = false;
		try { feedbackAvailable = _hooks.FeedbackAvailable?.Invoke() ?? false; }
		catch (Exception ex) { Log.Warning(ex, "Feedback availability probe failed"); }
		if (!string.IsNullOrWhiteSpace(result.Answer))
		{
			AppendFeedback(feedbackAvailable ? engine as IAssistantFeedback : null, result.TurnId, nextTurnIndex, result.Answer);
		}
		HandleTurnAccountOutcome(result);
		ValidateAfterTurn(result);
		_ = AfterTurnAsync(result);
		_ = record?.Invoke(ServerIdForQuestion(), nextTurnIndex, question, result);
	}

	private async Task AfterTurnAsync(AssistantTurnResult result)
	{
		if (_hooks.AfterTurn == null)
		{
			return;
		}
		try
		{
			string note = await _hooks.AfterTurn(result);
			if (!string.IsNullOrWhiteSpace(note))
			{
				AddNote(note, false);
			}
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Assistant: after-turn hook failed");
		}
	}

	/// <summary>Receives one turn's progress and hands it to the UI thread.</summary>
	private sealed class TurnObserver : IAssistantTurnObserver
	{
		private readonly AssistantChatControl owner;
		private readonly AssistantStreamBubble bubble;
		private readonly Dictionary<string, AssistantToolLine> tools = new(StringComparer.Ordinal);

		public TurnObserver(AssistantChatControl owner, AssistantStreamBubble bubble)
		{
			this.owner = owner;
			this.bubble = bubble;
		}

		public void OnText(string delta) => owner.RunOnUiAsync(() =>
		{
			bubble.Append(delta);
			owner.QueueBubbleUpdate(bubble);
		});

		public void OnToolCall(string toolName) => owner.RunOnUiAsync(() =>
			tools[toolName] = owner.AddToolLine(toolName));

		public void OnToolResult(string toolName, bool failed) => owner.RunOnUiAsync(() =>
		{
			if (tools.TryGetValue(toolName, out AssistantToolLine line))
			{
				line.Finish(failed);
			}
		});

		public void OnToolArguments(string toolName, string argumentsJson) { }

		public void OnToolError(string toolName, string error) =>
			Log.Information("Assistant tool {Tool} failed: {Error}", toolName, error);

		public void OnIntent(string intent, string modelId) =>
			Log.Information("Assistant intent {Intent} on {Model}", intent, modelId);
	}

	// ─── Controls the turn state drives ─────────────────────────────────────

	/// <summary>Shows the working line while a turn runs and clears it after.</summary>
	private void UpdateStatusLine()
	{
		statusTickCount = 0;
		StatusLine.Text = turnCts != null ? "Working…" : string.Empty;
	}

	/// <summary>Swaps Send for Stop while a turn runs.</summary>
	private void UpdateSendStop()
	{
		StopButton.Visibility = turnCts != null ? Visibility.Visible : Visibility.Collapsed;
		SendButton.Visibility = turnCts != null ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>Preview buttons depend on whether a turn runs.</summary>
	private void UpdatePreviewButtons() => RefreshPreviewCards();

	/// <summary>Redraws the footer once the rail is idle.</summary>
	private void RefreshFooterWhenIdle()
	{
		if (turnCts == null)
		{
			_ = RefreshFooterAsync();
		}
	}

	/// <summary>Escape on the progress overlay stops the turn.</summary>
	private void OnOverlayEscapePressed() => StopTurn();

	/// <summary>Stops the running turn, if any.</summary>
	private void StopTurn()
	{
		if (turnCts == null)
		{
			return;
		}
		cancelling = true;
		turnCts.Cancel();
	}

	/// <summary>Shows how many attachments go with the next question.</summary>
	private void UpdateAttachmentTip()
	{
		SendButton.ToolTip = pendingAttachments.Count == 0 ? null : $"{pendingAttachments.Count} attachment(s) go with the next question";
	}

	private void OnBusyChanged(object sender, EventArgs e) => RefreshPreviewCards();

	/// <summary>The earlier-turns button renders the next page of the reopened conversation.</summary>
	private void OnShowEarlierClicked(object sender, RoutedEventArgs e) => RenderNextReopenPage();

	private void ShowDevicesInHost(IReadOnlyList<string> handles) => _ = ShowInHostAsync(() => _hooks.ShowDevices(handles, false));

	private void ShowCircuitInHost(string handle) => _ = ShowInHostAsync(() => _hooks.ShowCircuit(handle, false));

	private async Task ShowInHostAsync(Func<Task<string>> show)
	{
		try
		{
			string message = await show();
			if (!string.IsNullOrWhiteSpace(message))
			{
				AddNote(message, false);
			}
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Assistant: showing the devices failed");
		}
	}

	/// <summary>The host APPLY_PREVIEW request: the card's preview is committed to the drawing.</summary>
	private async Task ApplyPreviewAsync(PreviewCard card)
	{
		if (_hooks.ApplyPreview == null || !card.BeginApply())
		{
			return;
		}
		RefreshPreviewCards();
		PreviewOutcome outcome;
		try
		{
			outcome = await _hooks.ApplyPreview(card.Id, CancellationToken.None);
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "ApplyPreview failed for {Id}", card.Id);
			outcome = new PreviewOutcome(PreviewOutcomeKind.Failed, UserFacingError(ex.Message));
		}
		card.Complete(outcome);
		Log.Information("Preview {Id} applied: {Kind}", card.Id, outcome?.Kind);
		RefreshPreviewCards();
	}

	// ─── Handlers ───────────────────────────────────────────────────────────

	private void InitializeTranscript()
	{
		SubscribeBusyChanged();
		WorkingFlame.Active = false;
	}

	private void InitializeInput()
	{
		SuggestionsCombo.ItemsSource = _hooks.Suggestions;
		SuggestionsCombo.Visibility = _hooks.Suggestions is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
	}

	private void InitializeFeedback()
	{
		FeedbackOverlay.Visibility = Visibility.Collapsed;
	}

	private void OnInputTextChanged(object sender, TextChangedEventArgs e)
	{
		inputDirty = !string.IsNullOrEmpty(InputBox.Text);
	}

	private async void OnInputPreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Enter sends; Shift+Enter keeps the line break.
		if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
		{
			return;
		}
		e.Handled = true;
		await SendInputAsync();
	}

	private async void OnSendClicked(object sender, RoutedEventArgs e) => await SendInputAsync();

	private void OnStopClicked(object sender, RoutedEventArgs e) => StopTurn();

	private void OnSettingsClicked(object sender, RoutedEventArgs e) => OpenSettings();

	private void OnNewClicked(object sender, RoutedEventArgs e) => NewConversation();

	private async void OnReviewClicked(object sender, RoutedEventArgs e) => await StartReviewAsync();

	private void OnSuggestionChosen(object sender, SelectionChangedEventArgs e)
	{
		if (SuggestionsCombo.SelectedItem is string suggestion && !IsBusy)
		{
			InputBox.Text = suggestion;
			InputBox.CaretIndex = suggestion.Length;
			InputBox.Focus();
		}
	}

	private void OnStatusTimerTick(object sender, EventArgs e)
	{
		statusTickCount++;
		TypewriterTick();
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		_ = ValidateAccountAsync();
		_ = RefreshFooterAsync();
	}

	/// <summary>The Stop button's screen bounds, for the progress overlay; null while hidden.</summary>
	private Rect? TryReadStopButtonBounds()
	{
		if (!StopButton.IsVisible)
		{
			return null;
		}
		return new Rect(StopButton.PointToScreen(new Point()), StopButton.RenderSize);
	}

	private void FocusFeedbackForm() => FeedbackReasonCombo.Focus();

	private async void OnFeedbackSubmitClicked(object sender, RoutedEventArgs e)
	{
		FeedbackPrompt prompt = activeFeedbackPrompt;
		if (prompt == null)
		{
			return;
		}
		FeedbackSubmitButton.IsEnabled = false;
		string reason = (FeedbackReasonCombo.SelectedItem as AssistantFeedbackReasons.Reason)?.Code;
		await prompt.SendAsync(AssistantFeedbackReasons.Compose(reason, FeedbackDetailBox.Text));
		CloseFeedbackForm();
	}

	private async void OnGatePrimaryClicked(object sender, RoutedEventArgs e)
	{
		string error = null;
		try
		{
			if (currentGateMode == AssistantGateMode.SignIn && _hooks.SignIn != null)
			{
				error = await _hooks.SignIn(CancellationToken.None, () => { });
			}
			else if (currentGateMode == AssistantGateMode.Terms && _hooks.AcceptTerms != null)
			{
				if (TermsCheck.IsChecked != true)
				{
					TermsError.Text = "Tick the box to accept the terms.";
					return;
				}
				error = await _hooks.AcceptTerms(accountView?.TosVersion);
			}
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Assistant: account action failed");
			error = UserFacingError(ex.Message);
		}
		if (error != null)
		{
			TermsError.Text = error;
			return;
		}
		await ValidateAccountAsync();
	}

	// ─── Account validation ─────────────────────────────────────────────────

	/// <summary>Reads the account and applies it; one read at a time, a request during one is deferred.</summary>
	private async Task ValidateAccountAsync()
	{
		if (_hooks.Account == null)
		{
			return;
		}
		if (validationRunning)
		{
			validationDeferred = true;
			return;
		}
		validationRunning = true;
		int generation = ++validationGeneration;
		validationCts?.Dispose();
		validationCts = new CancellationTokenSource();
		try
		{
			AccountView view = await _hooks.Account(validationCts.Token);
			// A read overtaken by a newer one is dropped.
			if (generation == validationGeneration)
			{
				ApplyAccountRead(view);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Assistant: account read failed");
		}
		finally
		{
			validationRunning = false;
		}
		RunDeferredValidation();
	}

	private Task RevalidateAfterTurnAsync() => ValidateAccountAsync();

	private void HandleSessionLost()
	{
		ApplyAccountRead(AccountView.SignedOut(accountView?.TosVersion, accountView?.TosUrl));
		_ = ValidateAccountAsync();
	}

	private async Task HandleSessionEndedAsync()
	{
		try
		{
			if (_hooks.SignOut != null)
			{
				await _hooks.SignOut();
			}
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Assistant: sign-out after the ended session failed");
		}
		HandleSessionLost();
	}

	private void ValidationTimer_Tick(object sender, EventArgs e)
	{
		if (IsVisible)
		{
			_ = ValidateAccountAsync();
		}
	}

	/// <summary>Validates when the rail comes on screen (coalesced) and runs the timer only while it shows.</summary>
	private void ValidationVisibility_Changed(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (!IsVisible)
		{
			validationTimer.Stop();
			return;
		}
		validationTimer.Start();
		DateTime now = DateTime.UtcNow;
		if (now - lastFocusValidation >= s_focusCoalesceWindow)
		{
			lastFocusValidation = now;
			_ = ValidateAccountAsync();
		}
	}
}
