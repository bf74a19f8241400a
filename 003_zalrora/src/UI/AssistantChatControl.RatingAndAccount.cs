/*
 * Hosts the chat control's handlers for applying a preview card, account refresh and sign-out,
 * image attachment, and the per-answer rating card. Each async path follows the same pattern:
 * guard against a busy control or a missing host action, run the work, catch failures into an
 * outcome or log entry, then hand the result back to the dispatcher thread for UI updates.
 * RatingCard builds its own row of chips and reports back through the host's dispatcher and helper
 * methods.
 */
using zalrora.AgentExecution;
using zalrora.Conversation;
using zalrora.Conversation.LongTerm;
using zalrora.Conversation.Summarize;
using zalrora.Conversation.Screenshot;
using zalrora.Services;
using zalrora.Setting;
using SytaRa.Logging;
using SytaRa.Constants.SettingKeys;
using Markdig;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace zalrora.UI
{
    public partial class AssistantChatControl : UserControl
    {
        /// <summary>
        /// Applies one preview card through the host's ApplyPreview action and always ends in
        /// FinishApply, whether the call succeeded, was cancelled or threw.
        /// </summary>
        private async Task ApplyPreviewAsync(PreviewCard card)
        {
            if (hostActions.ApplyPreview == null)
            {
                return;
            }
            // CanApply gets the busy state and whether any card is already applying, so at most
            // one apply runs through this path at a time.
            if (!PreviewCardSet.CanApply(card, IsBusy(), previewCards.AnyApplying))
            {
                return;
            }
            if (!card.BeginApply())
            {
                return;
            }

            // Capturing the session before the await lets FinishApply see the session that was
            // active when the apply started, even if the field changes meanwhile.
            var currentSession = session;
            var cancellation = new CancellationTokenSource();
            // Registering the token as the run cancellation lets a stop request cancel the apply,
            // which then lands in the Stopped branch below.
            SetRunCancellation(cancellation);
            statusLabel.Text = ar.ys(-2141158933);
            UpdateBusyState();
            Serilog.Log.Information(ar.ys(-2141158988), card.Id, card.Tool);

            PreviewOutcome outcome;
            try
            {
                outcome = await hostActions.ApplyPreview(card.Id, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation becomes a Stopped outcome rather than an error, so a user stop is
                // not logged as a warning.
                outcome = new PreviewOutcome(PreviewOutcomeKind.Stopped, ar.ys(-2141159090));
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, ar.ys(-2141159061));
                outcome = new PreviewOutcome(PreviewOutcomeKind.Unknown, ex.Message);
            }

            // The continuation after the host call may not be on the UI thread, so the card and
            // status updates are marshalled back.
            await RunOnUiAsync(() => FinishApply(currentSession, card, outcome));
        }

        /// <summary>
        /// Skips the refresh while busy, while another refresh is running, or when the last one is
        /// younger than AccountRefreshInterval.
        /// </summary>
        private async Task RefreshAccountIfStaleAsync()
        {
            if (IsBusy() || accountRefreshRunning || DateTime.UtcNow - lastAccountRefreshUtc < AccountRefreshInterval)
            {
                return;
            }
            await RefreshAccountAsync();
        }

        private sealed partial class RatingCard
        {
            /// <summary>
            /// Translation matrix that shifts the unhelpful icon 2 units down; the feedback chip
            /// below uses an inline 1-unit shift to the right.
            /// </summary>
            private static readonly Transform CaretDown = Of(
                new MatrixTransform(1, 0, 0, 1, 0, 2));

            private readonly AssistantChatControl host;
            private readonly AssistantAnswerRating rating;
            private readonly string promptId;
            private readonly int index;
            private readonly int conversationId;

            private readonly Button helpfulButton;
            private readonly Button unhelpfulButton;
            private readonly Button feedbackButton;
            private readonly TextBlock statusText;
            private readonly DispatcherTimer presenceTimer;
            /// <summary>
            /// True while the card is in comment-editing mode; cleared when a comment cannot be
            /// attached to the rating.
            /// </summary>
            private bool editing;

            public UIElement Element { get; }

            public RatingCard(AssistantChatControl host, AssistantAnswerRating owner, string promptId,
                      int index, int conversationId)
            {
                this.host = host;
                rating = owner;
                this.promptId = promptId;
                this.index = index;
                this.conversationId = conversationId;

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-4, -6, 0, 10) };

                // Rating chips exist only when there is a rating object, so RateAsync is only
                // reached with a non-null rating from these buttons.
                if (owner != null)
                {
                    helpfulButton = Chip("\uE8DD", null, Strings.AssistantRatingHelpful);
                    unhelpfulButton = Chip("\uE8E0", CaretDown, Strings.AssistantRatingUnhelpful);
                    helpfulButton.Click += OnHelpfulClick;
                    unhelpfulButton.Click += OnUnhelpfulClick;
                    row.Children.Add(helpfulButton);
                    row.Children.Add(unhelpfulButton);
                }
                // Without a prompt id there is no feedback chip, and the row holds only the rating
                // chips and the status text.
                if (promptId != null)
                {
                    feedbackButton = Chip(
                        "\uE898",
                        new MatrixTransform(1, 0, 0, 1, 1, 0),
                        Strings.AssistantGeneralFeedback);
                    feedbackButton.Click += OnFeedbackClick;
                    row.Children.Add(feedbackButton);
                }

                statusText = new TextBlock
                {
                    FontSize = 12,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                row.Children.Add(statusText);

                // The timer runs on the host's dispatcher so its ticks can touch the card's UI
                // elements; the constructor only creates it and hooks the handler.
                presenceTimer = new DispatcherTimer(DispatcherPriority.Normal, host.Dispatcher)
                {
                    Interval = PresenceInterval
                };
                presenceTimer.Tick += OnPresenceTick;
                Element = row;

                Refresh();
            }

            private async void OnHelpfulClick(object sender, RoutedEventArgs e)
            {
                await RateAsync(true, null);
            }

            /// <summary>
            /// The feedback editor opens only after the unhelpful rating was sent or had already
            /// been sent, and Defer pushes that opening off the click handler.
            /// </summary>
            private async void OnUnhelpfulClick(object sender, RoutedEventArgs e)
            {
                if (await RateAsync(false, null))
                {
                    host.Defer(OpenFeedback);
                }
            }

            private async void OnFeedbackClick(object sender, RoutedEventArgs e)
            {
                await AskForFeedbackAsync();
            }

            private async Task SubmitCommentAsync(string comment)
            {
                // A null comment, no rating, or a rating that does not take comments ends editing
                // and shows a message instead of sending anything.
                if (comment == null || rating == null || !rating.TakesComment)
                {
                    editing = false;
                    statusText.Text = Strings.AssistantFeedbackToolAnswersOnly;
                    Refresh();
                    return;
                }

                await RateAsync(false, comment);
            }

            private async Task AskForFeedbackAsync()
            {
                if (!feedbackButton.IsEnabled)
                {
                    return;
                }
                // Disabling the chip first means a second click while the send is pending hits the
                // IsEnabled guard above and returns.
                feedbackButton.IsEnabled = false;

                bool sent;
                try
                {
                    // Any exception is logged and treated as not sent, so FinishFeedback always
                    // runs.
                    sent = await host.SendGeneralFeedbackAsync(promptId);
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(ex, "AssistantChatControl.RatingCard");
                    sent = false;
                }
                await host.Dispatcher.InvokeAsync(() => FinishFeedback(sent));
            }

            private async Task<bool> RateAsync(bool helpful, string comment)
            {
                var rateTask = rating.RateAsync(helpful, comment, CancellationToken.None);
                // Refresh runs after the rating request has started but before it is awaited, so
                // the card can redraw in its pending state.
                Refresh();
                var outcome = await rateTask;
                await host.Dispatcher.InvokeAsync(() => ShowRatingOutcome(outcome, helpful, comment));
                // Both Sent and AlreadySent count as success; any other outcome returns false and
                // keeps the unhelpful handler from opening feedback.
                return outcome is AssistantAnswerRating.Outcome.Sent or AssistantAnswerRating.Outcome.AlreadySent;
            }
        }

        /// <summary>
        /// Does nothing while busy or when the host has no sign-out action.
        /// </summary>
        private async void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            if (IsBusy() || hostActions.SignOut == null)
            {
                return;
            }
            try
            {
                await hostActions.SignOut();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, ar.ys(-2141152631));
            }
            // Account and conversations are reloaded even when sign-out threw, so the panel
            // reflects whatever state sign-out left behind.
            await RefreshAccountAsync();
            await ReloadConversationsAsync();
        }

        private async void OnMfaSetUpClick(object sender, RoutedEventArgs e)
        {
            await StartMfaSetUpAsync();
        }

        private async void OnAttachImageClick(object sender, RoutedEventArgs e)
        {
            if (IsBusy())
            {
                return;
            }
            var openFileDialog = new OpenFileDialog
            {
                Title = Strings.AssistantImageAttachDialogTitle,
                Multiselect = true,
                Filter = Strings.AssistantImageAttachDialogFilter
            };
            // ShowDialog returns a nullable bool; null is treated like cancel.
            if (!openFileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            foreach (var fileName in openFileDialog.FileNames)
            {
                var attached = await TryAttachImageAsync(fileName);
                // The loop stops only when a file fails to attach and pending images plus
                // screenshots already total 5 or more. For example, with 4 pending and three files
                // chosen, if the first attaches (total 5) and the second fails, the third is never
                // tried; a failure while the total is below 5 just moves on to the next file.
                if (!attached && pendingImages.Count + pendingScreenshots.Count >= 5)
                {
                    break;
                }
            }
            RefreshAttachmentStrip();
            inputBox.Focus();
        }
    }
}
