using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;
using Serilog;

using A = zalrora.Strings.lm;

namespace zalrora.UI
{
    public partial class AssistantChatControl : UserControl
    {
        public event EventHandler? ConversationRestarted;

        private void RunOnUi(Action action)
        {
            // Runs inline on the UI thread; from any other thread it blocks until the dispatcher
            // has run the action.
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.Invoke(action);
        }

        private void OnPanelKeyDown(object sender, KeyEventArgs e)
        {
            // While the drop-down is open, Escape is left to close it and is not marked handled.
            if (e.Key != Key.Escape || SuggestionsCombo.IsDropDownOpen)
                return;
            e.Handled = true;
            CloseFeedbackForm();
        }

        private bool IsReopenedForQuestion()
        {
            return AssistantReopenLogic.ReopenedForQuestion(conversationId, selectedHistoryConversationId);
        }

        private string ServerIdForQuestion()
        {
            return AssistantReopenLogic.ServerIdForQuestion(conversationId, reopenedTextId, reopenedTextGuid, reopenedKeepsOwnId);
        }

        /// <summary>
        /// The text id wins only while conversationId is still the palette id it was paired with; once conversationId is
        /// re-issued, the Guid string is reported instead.
        /// </summary>
        public string CurrentConversationId =>
            reopenedTextId != null && conversationId == reopenedTextGuid ? reopenedTextId : conversationId.ToString("D");

        public bool CanOpenConversations => _hooks.History != null;

        private void OpenConversation(string spanId, Conversation opened)
        {
            // A summary with a blank id falls back to the span id, so the note, log and render
            // state always carry a non-empty name.
            string shownId = string.IsNullOrWhiteSpace(opened.Id)
                ? spanId
                : opened.Id;
            /// Newest first off the server; the transcript is old to new.
            IReadOnlyList<TurnRecord> chronological = AssistantHistoryRailLogic.TurnsInOrder(opened);
            var sw = Stopwatch.StartNew();
            turnGeneration++;
            StopTurn();
            // This runs before any id changes, so CurrentConversationId is still the outgoing
            // conversation and its unreported preview lines are filed under that id.
            EndPreviews(CurrentConversationId);
            engine?.ResetConversation();
            typingBubbles.Clear();
            statusTimer.Stop();
            CloseFeedbackForm();
            TranscriptPanel.Children.Clear();
            // Pager state is cleared before the new transcript is stored, so a stale earlier-turns
            // button from the previous conversation is dropped along with it.
            ClearReopenState();
            UnifiedLogViewer.MarkTranscriptReplaced();
            // A null History counts as writable: readOnly is true only when a source exists and
            // says it cannot write.
            bool readOnly = _hooks.History?.CanWrite == false;
            AssistantReopenLogic.Plan plan = AssistantReopenLogic.For(
                shownId,
                readOnly,
                Guid.NewGuid);
            int turns = chronological.Count;
            string note = $"Reopen of '{shownId}' ({turns} turns) converted into a new " +
                  $"conversation." +
                  (plan.Banner is null
                      ? " Transcript shown, continuity will not be remembered " +
                        "(no non-volatile history source and no server to restore " +
                        "the thread)."
                      : " Transcript shown, but continuing on as a new one: the model has not seen it.");
            UnifiedLogViewer.WriteLine(note, fromAgent: false);

            // The plan fields are copied in this order so CurrentConversationId, which compares
            // conversationId with reopenedTextGuid, resolves to the text id only after both are set together below.
            conversationId = plan.PaletteId;
            // Lines filed for the reopened conversation are taken under the text id when the plan
            // has one, else under the new palette id, and carried into the fresh card set.
            previewCards.Carry(previewCarry.Take(plan.TextId ?? plan.PaletteId.ToString("D")));
            reopenedKeepsOwnId = plan.KeepsOwnId;
            // selectedHistoryConversationId is set only when the server holds the history; otherwise it is cleared so a
            // question is not treated as reopened.
            selectedHistoryConversationId = plan.ServerHoldsHistory ? plan.PaletteId : null;
            if (plan.TextId is not null)
            {
                reopenedTextId = plan.TextId;
                reopenedTextGuid = plan.PaletteId;
            }
            else
            {
                // Without a text id, reopenedTextGuid is left as it was, but CurrentConversationId falls back
                // to the palette id because reopenedTextId is null.
                reopenedTextId = null;
            }
            string? banner = plan.Banner;
            Log.Information("Assistant reopened conversation {SpanId} as {ServerId}: {Mode}", shownId, plan.ServerId,
                banner is null ? "loaded server-side" : "restarted");

            /// The turn counter continues after the loaded ones, so a question
            /// asked now cannot collide with a reopened tool_call_id.
            nextTurnIndex = AssistantHistoryRailLogic.NextTurnIndex(opened);

            IAssistantFeedback? feedback = engine as IAssistantFeedback;
            bool feedbackAvailable = false;
            // A throwing probe is logged and counts as unavailable, so the reopen still renders,
            // just without rating controls.
            try { feedbackAvailable = _hooks.FeedbackAvailable?.Invoke() ?? false; }
            catch (Exception ex) { Log.Warning(ex, "Feedback availability probe failed"); }

            historyTurns = chronological;
            reopenedShownId = shownId;
            // A null here makes every rendered turn skip the rating control.
            feedbackSink = feedbackAvailable ? feedback : null;
            // The page cursor starts at zero so RenderNextReopenPage treats the next render as the
            // first page and leaves scrolling to ScrollToEnd below.
            historyPage = 0;
            RenderNextReopenPage();
            ReopenBannerText.Text = banner ?? string.Empty;
            ReopenBanner.Visibility = banner is null ? Visibility.Collapsed : Visibility.Visible;
            StatusLine.Text = A.s4406;
            TranscriptScroll.ScrollToEnd();
            Log.Information("Assistant reopen {SpanId}: page 1/{Total}, holding {Held} rendered from cache",
                shownId, chronological.Count, nextTurnIndex + 1);
            Log.Information("Assistant reopen {SpanId} transcript ready in {Elapsed} ms: {Held}/{Total} turns rendered",
                historyPage, chronological.Count, sw.ElapsedMilliseconds);
        }

        private void ClearReopenState()
        {
            // showEarlierButton is dropped along with the rest, so the earlier-turns button is recreated on
            // demand.
            historyTurns = null;
            historyPage = 0;
            reopenedShownId = null;
            feedbackSink = null;
            showEarlierButton = null;
        }

        /// <summary>Renders the next unrestored page of the shown conversation above the
        /// turns already on screen. The earlier-turns button goes once the whole
        /// conversation is on screen, and later pages keep what you were reading where
        /// it was.</summary>
        private void RenderNextReopenPage()
        {
            IReadOnlyList<TurnRecord>? opened = historyTurns;
            if (opened is null)
                return;
            // A page holds at most 20 turns; count 0 means every turn is already on screen and
            // nothing changes.
            var (first, count) = AssistantHistoryRailLogic.ReopenPage(opened.Count, historyPage, 20);
            if (count == 0)
                return;
            bool firstPage = historyPage == 0;
            // Extent and offset are read before rendering so the offset can be shifted by the
            // height the page adds. Example: extent 1000, offset 300, new extent 1600 gives offset
            // 900.
            double heightBefore = TranscriptScroll.ExtentHeight;
            double offsetBefore = TranscriptScroll.VerticalOffset;
            var sw = Stopwatch.StartNew();
            // Focus is sampled before the button is removed, because removing it from the panel
            // takes keyboard focus away.
            bool holdsFocus = showEarlierButton is not null && showEarlierButton.IsKeyboardFocusWithin;
            /// The button sits at the top of the panel; it is re-added after the page so
            /// it stays on top.
            if (showEarlierButton is not null)
                TranscriptPanel.Children.Remove(showEarlierButton);
            // reopenInsertAt is set only for the duration of the page and reset in finally, so a turn that
            // throws does not leave it set for live turns.
            reopenInsertAt = 0;
            try
            {
                for (int held = first; held < first + count; held++)
                    RenderLoadedTurn(opened[held], reopenedShownId, feedbackSink);
            }
            finally
            {
                reopenInsertAt = null;
            }
            // The cursor advances only after all the page's turns were rendered.
            historyPage += count;
            if (first > 0)
            {
                showEarlierButton ??= CreateShowEarlierButton();
                showEarlierButton.Content = AssistantHistoryRailLogic.ShowEarlierLabel(first);
                TranscriptPanel.Children.Insert(0, showEarlierButton);
                if (holdsFocus)
                    showEarlierButton.Focus();
            }
            else
            {
                // With everything shown the button is not re-added; focus it held moves to the
                // question box so it is not lost.
                showEarlierButton = null;
                if (holdsFocus)
                    InputBox.Focus();
            }
            // The first page skips the offset shift because the caller scrolls to the end after
            // it.
            if (!firstPage)
            {
                /// First render lands at the bottom (ScrollToEnd). Later renders keep the
                /// visible content where it was by shifting the offset by the delta.
                TranscriptScroll.UpdateLayout();
                TranscriptScroll.ScrollToVerticalOffset(offsetBefore + TranscriptScroll.ExtentHeight - heightBefore);
                Log.Information("Assistant reopen {SpanId}: page {Shown}/{Total} ({Held} held) rendered in {Elapsed} ms",
                    count, historyPage, opened.Count, sw.ElapsedMilliseconds);
            }
        }

        private Button CreateShowEarlierButton()
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = Cursors.Hand,
            };
            /// The label is the count of what is missing, which reads as a status
            /// rather than a control; the name gives the screen reader the action.
            AutomationProperties.SetName(button, A.s4404);
            button.Click += OnShowEarlierClicked;
            return button;
        }

        /// <summary>Moves this panel to a new conversation id when the conversation it
        /// shows was deleted. False when it shows another conversation.</summary>
        public bool ContinueAsNewConversation(string goneId)
        {
            /// The turns stay — they are in the controls — but the conversation they
            /// hung under is gone, so nothing has to keep answering for it.
            if (IsBusy || !AssistantHistoryRailLogic.SameConversation(CurrentConversationId, goneId))
                return false;
            string spanId = CurrentConversationId;
            conversationId = Guid.NewGuid();
            // The turn counter restarts with the new id.
            nextTurnIndex = 1;
            HideReopenBanner();
            AddNote(A.s4403, false);
            UnifiedLogViewer.WriteLine($"Conversation '{spanId}' was deleted — new questions start " +
                $"conversation '{conversationId.ToString("D")}", fromAgent: false);

            Log.Information("Assistant conversation {SpanId} re-ids after the save under it was deleted " +
                "(now {NewId})", spanId, conversationId);
            return true;
        }

        private void RestartConversation(Guid id, string question, List<(string Name, AssistantAttachment Body)> restoredAttachments)
        {
            // Only a restart of the conversation currently shown re-issues the id; otherwise conversationId
            // is kept and only the status and question are restored.
            if (conversationId == id)
            {
                conversationId = Guid.NewGuid();
                nextTurnIndex = 1;
                HideReopenBanner();
            }
            AddNote(A.s4401, false);
            /// The question goes back into the box it left, and the attachments along
            /// with it.
            if (AssistantHistoryRailLogic.RestoresQuestion(InputBox.Text, question))
            {
                InputBox.Text = question;
                InputBox.CaretIndex = InputBox.Text.Length;
                // Attachments come back only if none are pending, so restored ones never mix with
                // or duplicate what the user has attached since.
                if (pendingAttachments.Count == 0 && restoredAttachments.Count > 0)
                {
                    pendingAttachments.AddRange(restoredAttachments);
                    UpdateAttachmentTip();
                }
            }
            StatusLine.Text = A.s4403;
            UnifiedLogViewer.WriteLine($"Conversation '{id.ToString("D")}' restarted as " +
                $"'{conversationId.ToString("D")}", fromAgent: false);

            Log.Information("Assistant conversation {OldId} restarted as {NewId}", id, conversationId);
            // Raised last, after the new id, status and restored question are in place.
            ConversationRestarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Puts one loaded turn on screen the way a live one goes: the question, the
        /// trace its tools left, the answer, its outcome note and — when the engine can
        /// take them (<paramref name="feedback"/> is not null) — the rating control,
        /// pointed at the server's turn.
        /// </summary>
        private void RenderLoadedTurn(TurnRecord turn, string? conversation, IAssistantFeedback? feedback)
        {
            AddUserMessage(AssistantHistoryRailLogic.QuestionText(turn));

            if (turn.Tools is not null)
                foreach (var call in turn.Tools)
                {
                    if (call is null || string.IsNullOrWhiteSpace(call.Name))
                        continue;
                    AddToolLine(call.Name).Finish(call.Failed);
                }

            // Loaded calls are passed with writes off, so the stub depends only on whether write
            // previews are available now.
            bool writePreviewAvailable = _hooks.WritePreviewEnabled?.Invoke() ?? false;
            IEnumerable<(string Name, bool WriteEnabled)>? calls = turn.Tools?
                .Where(call => call is not null && !string.IsNullOrWhiteSpace(call.Name))
                .Select(call => (call.Name, false));

            if (PreviewCardSet.ShowsStub(writePreviewAvailable, calls))
                AddPreviewStub();

            if (!string.IsNullOrWhiteSpace(turn.Answer))
            {
                AssistantStreamBubble answer = AddAssistantBubble();
                answer.Append(AssistantAnswerPartsLogic.DisplayText(turn.Answer, turn.Parts));
                answer.SetComplete(true);
                while (answer.ShowNext()) { }
                answer.Render(BubbleStyle(), false);
            }

            /// The same one-line status a live turn left — remembered with the turn,
            /// so a reopened transcript shows why it cost what it cost (or did not
            /// answer at all, for the error outcomes).
            string? note = AssistantHistoryRailLogic.OutcomeNote(turn.Outcome);
            if (note is not null)
                AddNote(note, AssistantHistoryRailLogic.OutcomeIsError(turn.Outcome));

            if (!string.IsNullOrWhiteSpace(turn.Answer))
            {
                // Rating needs both a feedback engine and a turn that OffersRating accepts for
                // this conversation; otherwise no feedback or turn id is passed.
                bool offered = feedback is not null && AssistantHistoryRailLogic.OffersRating(turn, conversation);
                AppendFeedback(offered ? feedback : null, offered ? turn.TurnId : null,
                    turn.Seq, turn.Answer!);
            }
        }

        /// <summary>Hides the reopen banner and forgets the reopened conversation's id.</summary>
        private void HideReopenBanner()
        {
            ReopenBanner.Visibility = Visibility.Collapsed;
            ReopenBannerText.Text = string.Empty;
            reopenedTextId = null;
            selectedHistoryConversationId = null;
        }

        private void SubscribeBusyChanged()
        {
            BusyChanged += OnBusyChanged;
        }

        private void OnPreviewOffered(PreviewOffer offer)
        {
            /// A preview offer becomes a card the moment the engine announces it.
            var card = new PreviewCard(offer);
            // Offer returns the cards the new one replaces; they are expired after the new card is
            // registered with the set.
            IReadOnlyList<PreviewCard> superseded = previewCards.Offer(card);
            card.Told = PreviewCardState.Pending;

            /// The older cards the new one supersedes expire.
            foreach (PreviewCard stale in superseded)
                ExpirePreviewCard(stale, A.s4407);

            Holdout control = BuildPreviewCard(card);
            // The control is registered before the first refresh so RefreshPreviewCards also
            // reaches this card.
            holdoutByObjectId[card.Id] = control;
            AppendToTranscript(control.Border, false);
            RefreshPreviewCard(control);

            Log.Information(
                "Preview {Id} accepted for review (tool {Tool}, {Summary}, drawing {Drawing})",
                offer.Id, offer.Tool, offer.Summary, offer.DrawingName);
            UnifiedLogViewer.WriteLine($"Preview card '{offer.Tool} — {offer.Summary}' added.",
                fromAgent: false);
        }

        /// <summary>Builds the preview card control; what it shows is the card's
        /// business (PreviewCard, PreviewCardSet); this is the WPF that turns it into a
        /// control.</summary>
        private Holdout BuildPreviewCard(PreviewCard card)
        {
            var control = new Holdout { Card = card };
            Brush reference = MutedBrush();

            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(A.s4397),
                Fill = reference,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 2, 6, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            control.Header = new TextBlock
            {
                FontSize = 12,
                Foreground = reference,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top
            };
            var headerRow = new Grid();
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(icon, 0);
            Grid.SetColumn(control.Header, 1);
            headerRow.Children.Add(icon);
            headerRow.Children.Add(control.Header);

            var summaryBlock = new TextBlock
            {
                Text = card.Summary
                    + (string.IsNullOrWhiteSpace(card.DrawingName)
                        ? string.Empty
                        : A.s4439 + card.DrawingName),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrush(A.s4440),
                Margin = new Thickness(0, 8, 0, 0)
            };
            control.Detail = new TextBlock
            {
                FontSize = 12,
                Foreground = reference,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = Visibility.Collapsed
            };
            control.ApplyButton = new Button
            {
                Content = A.s4441,
                Style = TryFindResource("LiteButtonBorderStyle") as Style
                    ?? TryFindResource("LightButtonBoxStyle") as Style,
                Height = 28,
                FontSize = 13,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 8, 0)
            };
            control.DiscardButton = new Button
            {
                Content = A.s4442,
                Style = TryFindResource("LightButtonSectionStyle") as Style,
                Height = 28,
                FontSize = 13,
                Foreground = ThemeBrush(A.s4440),
                Padding = new Thickness(10, 0, 10, 0)
            };
            // The apply task is discarded; the click handler does not wait for it.
            control.ApplyButton.Click += (_, _) => _ = ApplyPreviewAsync(card);
            control.DiscardButton.Click += (_, _) => DiscardPreviewCard(card);
            control.Buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };
            control.Buttons.Children.Add(control.ApplyButton);
            control.Buttons.Children.Add(control.DiscardButton);

            var stack = new StackPanel();
            stack.Children.Add(headerRow);
            stack.Children.Add(summaryBlock);
            stack.Children.Add(control.Detail);
            stack.Children.Add(control.Buttons);

            control.Border = new Border
            {
                Background = TryFindResource(IsDarkMode() ? "DarkBackgroundBindingKey" : "LightBackgroundBindingKey") as Brush
                    ?? ThemeBrush(A.s4398),
                BorderBrush = TryFindResource(IsDarkMode() ? "DarkIconsBorderBindingKey" : "LightIconsBorderBindingKey") as Brush
                    ?? ThemeBrush(A.s4399),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 4, 0, 10),
                Child = stack
            };
            return control;
        }

        private void RefreshPreviewCard(Holdout control)
        {
            PreviewCard card = control.Card;
            control.Header.Text = PreviewCardSet.Header(card);
            string? detail = PreviewCardSet.Detail(card);
            control.Detail.Text = detail ?? string.Empty;
            control.Detail.Visibility = detail is null ? Visibility.Collapsed : Visibility.Visible;
            control.Buttons.Visibility = PreviewCardSet.ShowsButtons(card) ? Visibility.Visible : Visibility.Collapsed;
            // Apply is also disabled while any card is applying, so at most one apply runs at a
            // time from these buttons.
            control.ApplyButton.IsEnabled = PreviewCardSet.CanApply(card, IsBusy, previewCards.AnyApplying);
            control.DiscardButton.IsEnabled = PreviewCardSet.CanDiscard(card);
            /// Discarded and expired cards sit greyed out; the still-live ones read full
            /// strength.
            control.Border.Opacity = card.State is PreviewCardState.Discarded or PreviewCardState.Expired ? 0.7 : 1.0;
        }

        private void RefreshPreviewCards()
        {
            foreach (Holdout control in holdoutByObjectId.Values)
                RefreshPreviewCard(control);
        }

        /// <summary>
        /// Shows an expired card as such and tells the host to drop its preview.
        /// </summary>
        private void ExpirePreviewCard(PreviewCard card, string cause)
        {
            // A card without a control is still reported to the host; only the refresh is skipped.
            if (holdoutByObjectId.TryGetValue(card.Id, out Holdout? control))
                RefreshPreviewCard(control);
            // A failing host callback is logged and does not stop the expiry from being logged and
            // shown.
            try { _hooks.DiscardPreview?.Invoke(card.Id); }
            catch (Exception ex) { Log.Warning(ex, "DiscardPreview failed for {Id}"); }
            Log.Information("Preview {Id} expired ({Expiry}: {Cause})", card.Id, card.Expiry, cause);
            UnifiedLogViewer.WriteLine("Preview '" + card.Tool + "' expired: " + PreviewCardSet.ExpiredText(card.Expiry),
                fromAgent: false);
        }

        /// <summary>The host DISCARD_PREVIEW request: cad-mcp drops the preview.</summary>
        private void DiscardPreviewCard(PreviewCard card)
        {
            // Discard returning false, such as a second click or a card no longer discardable,
            // sends nothing and logs nothing.
            if (!card.Discard())
                return;
            try { _hooks.DiscardPreview?.Invoke(card.Id); }
            catch (Exception ex) { Log.Warning(ex, "DiscardPreview failed for {Id}"); }
            Log.Information("Preview {Id} discarded — host DISCARD_PREVIEW sent", card.Id);
            UnifiedLogViewer.WriteLine("Preview '" + card.Tool + "' discarded.",
                fromAgent: false);
            // Every card is refreshed, not only this one, because button states can depend on the
            // whole set.
            RefreshPreviewCards();
        }

        // ── preview memory & conversation-end guard ────────────────────────

        /// <summary>Ends the previews of the conversation that is going: remembers their
        /// unreported lines for it, expires them, and lets the host forget them.</summary>
        private void EndPreviews(string conversationId)
        {
            // Unreported lines are remembered before ExpireAll and Clear empty the set.
            previewCarry.Remember(conversationId, previewCards.UnreportedLines());
            foreach (PreviewCard card in previewCards.ExpireAll(PreviewExpiry.ConversationEnded))
                Log.Information("Preview {Id} expired ({Expiry})", card.Id, card.Expiry);
            previewCards.Clear();
            // Controls are dropped together with the cards so later refreshes never reach cards
            // from the conversation that ended.
            holdoutByObjectId.Clear();
            // The host is told to forget last, and a failure there only logs; local state is
            // already cleared.
            try { _hooks.ForgetPreviews?.Invoke(); }
            catch (Exception ex) { Log.Warning(ex, "ForgetPreviews failed"); }
        }

        private void AddPreviewStub()
        {
            AppendToTranscript(new TextBlock
            {
                Text = PreviewCardSet.StubText,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(2, 0, 0, 8),
                Foreground = MutedBrush()
            }, false);
        }
    }
}
