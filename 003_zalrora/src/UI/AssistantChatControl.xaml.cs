/*
 * Builds the assistant chat transcript for this partial control: user bubbles, streamed assistant
 * bubbles, tool lines and notes all go through AppendToTranscript, which either inserts at a
 * pending reopen position or appends and scrolls down. Streamed bubbles wait in typingBubbles and
 * are revealed a step at a time by TypewriterTick, with statusTimer started on demand and stopped
 * once that queue is empty. SetTurn switches the controls between busy and idle around the running
 * turn's CancellationTokenSource, and StopReasonText, UserFacingError and CarryStoppedTurn turn a
 * finished turn into user text and carried context. Brushes are looked up again on every call from
 * the current dark-mode setting, so a new element picks up a theme change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AlriMex.Assistant.Contract;
using Serilog;

namespace zalrora.UI
{
    public partial class AssistantChatControl : UserControl
    {
        /// <summary>Pairs of (tool name, friendly name) string keys.</summary>
        private static readonly (int Tool, int Friendly)[] FriendlyToolNames =
        {
            (-2141128413, -2141130053),
            (-2141128482, -2141130160),
            (-2141128453, -2141130164),
            (-2141128553, -2141130130),
            (-2141128526, -2141130186),
            (-2141128530, -2141130274),
            (-2141128625, -2141130270),
            (-2141128604, -2141130338),
            (-2141128697, -2141130306),
            (-2141128646, -2141130402),
            (-2141128750, -2141130400),
            (-2141128713, -2141130490),
            (-2141128724, -2141130458),
            (-2141128820, -2141130559),
            (-2141128792, -2141130500),
            (-2141128888, -2141130622),
            (-2141128851, -2141130585),
            (-2141128952, -2141130688),
            (-2141128916, -2141130630),
            (-2141128971, -2141130727),
            (-2141129065, -2141130704),
            (-2141129038, -2141130708),
            (-2141129126, -2141138950),
            (-2141129089, -2141138963),
            (-2141129188, -2141139065),
            (-2141129184, -2141139015),
            (-2141129269, -2141139109),
            (-2141129241, -2141139083),
            (-2141129331, -2141139177),
            (-2141129392, -2141139145),
            (-2141129353, -2141139154),
            (-2141129456, -2141139257),
            (-2141129424, -2141139201),
            (-2141129519, -2141139305),
            (-2141129487, -2141139313),
            (-2141129573, -2141139289),
            (-2141129546, -2141139365),
            (-2141129646, -2141139341),
            (-2141129651, -2141139354),
            (-2141129623, -2141139449),
            (-2141129724, -2141139395),
            (-2141129696, -2141139497),
            (-2141129764, -2141139509),
            (-2141129735, -2141139466),
            (-2141129827, -2141139476),
            (-2141129797, -2141139582),
            (-2141129900, -2141139526),
            (-2141154117, -2141139627),
            (-2141129872, -2141139614),
            (-2141129962, -2141139685),
            (-2141129925, -2141139698),
            (-2141130027, -2141139677),
            (-2141129990, -2141139772),
            (-2141130081, -2141139731),
        };

        /// <summary>Runs an action on the UI thread at normal priority.</summary>
        private Task RunOnUiAsync(Action action)
        {
            // InvokeAsync returns a DispatcherOperation; its Task lets callers await the action
            // without blocking the calling thread.
            return base.Dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task;
        }

        /// <summary>Runs an asynchronous function on the UI thread at normal priority.</summary>
        private Task<T> RunOnUiAsync<T>(Func<Task<T>> function)
        {
            // InvokeAsync with a Func<Task<T>> yields a Task<Task<T>>; Unwrap makes the returned
            // task finish when the inner asynchronous work finishes, not merely when it has been
            // started on the UI thread.
            return base.Dispatcher.InvokeAsync(function, DispatcherPriority.Normal).Task.Unwrap();
        }

        /// <summary>Turns a raw error into user text and caps it at 600 characters.</summary>
        private static string UserFacingError(string error)
        {
            // Only text that AssistantErrorText.IsRaw flags is logged and rewritten; any other
            // text is shown as given and only length-capped.
            if (AssistantErrorText.IsRaw(error))
            {
                Log.Warning(AssistantStrings.S(-2141127091), error);
                error = AssistantErrorText.ForUser(error);
            }
            if (error.Length <= 600)
                return error;
            // Cutting right after a high surrogate would split a surrogate pair, so the cut moves
            // back one char. For example, with a 700-char error whose char 599 is a high
            // surrogate, 599 chars are kept and then the suffix is added.
            int cut = char.IsHighSurrogate(error[599]) ? 599 : 600;
            return error.Substring(0, cut) + AssistantStrings.S(-2141158915);
        }

        /// <summary>The user-facing explanation of why a turn ended.</summary>
        private static string StopReasonText(AssistantTurnResult result)
        {
            switch (result.StopReason)
            {
                case AssistantStopReason.Completed:
                    return AssistantStrings.S(-2141127163);
                case AssistantStopReason.Cancelled:
                    // For Cancelled, Timeout and TokenBudget, result.WorkKept picks between two
                    // messages.
                    return result.WorkKept ? AssistantStrings.S(-2141127119) : AssistantStrings.S(-2141127346);
                case AssistantStopReason.Timeout:
                    return result.WorkKept ? AssistantStrings.S(-2141127200) : AssistantStrings.S(-2141127563);
                case AssistantStopReason.MaxOutputTokens:
                    return AssistantStrings.S(-2141127409);
                case AssistantStopReason.ToolRoundLimit:
                    // The tool call count from the result is placed between two fixed strings.
                    return $"{AssistantStrings.S(-2141127534)}{result.ToolCalls}{AssistantStrings.S(-2141127546)}";
                case AssistantStopReason.TokenBudget:
                    return result.WorkKept ? AssistantStrings.S(-2141127636) : AssistantStrings.S(-2141127748);
                case AssistantStopReason.ContextLimit:
                    return AssistantStrings.S(-2141127857);
                case AssistantStopReason.Paused:
                    return AssistantStrings.S(-2141127933);
                default:
                    // The ?? binds more loosely than +, so the fallback string plus result.Error
                    // (or a default when Error is null) is used only when DescribeStopReason
                    // returns null.
                    return DescribeStopReason(result) ?? AssistantStrings.S(-2141128050) + (result.Error ?? AssistantStrings.S(-2141128023));
            }
        }

        /// <summary>
        /// Retains the stopped turn's text so the next turn's prompt carries the
        /// left-off context.
        /// </summary>
        private void CarryStoppedTurn(string text, AssistantTurnResult result)
        {
            string stoppedTools = null;
            try
            {
                // The hook is optional; when it is absent, stoppedTools stays null.
                stoppedTools = _hooks.TakeStoppedTools?.Invoke();
            }
            catch (Exception e)
            {
                // A throwing hook is only logged, so stopCarry is still replaced below, with null
                // stopped tools.
                Log.Warning(e, AssistantStrings.S(-2141128160));
            }
            stopCarry = AssistantStopCarry.Next(text, result, stoppedTools);
        }

        /// <summary>Sets (or clears, with null) the running turn and updates the controls.</summary>
        private void SetTurn(CancellationTokenSource turnCts)
        {
            // The previous source is disposed before it is replaced, so the control owns every
            // source passed in.
            this.turnCts?.Dispose();
            this.turnCts = turnCts;
            UpdateStatusLine();
            // Settings, New, Send and Review stay disabled for as long as a turn is running.
            SettingsButton.IsEnabled = turnCts == null;
            NewButton.IsEnabled = turnCts == null;
            SendButton.IsEnabled = turnCts == null;
            ReviewButton.IsEnabled = turnCts == null;
            if (turnCts != null)
            {
                // The cancelling flag is reset only when a new turn starts, not when a turn is
                // cleared.
                cancelling = false;
            }
            UpdateSendStop();
            WorkingFlame.Active = turnCts != null;
            // The handler is always removed first, so repeated SetTurn calls with a running turn
            // never subscribe it twice.
            AssistantProgressOverlay.EscapePressed -= OnOverlayEscapePressed;
            if (turnCts != null)
            {
                AssistantProgressOverlay.EscapePressed += OnOverlayEscapePressed;
            }
            UpdatePreviewButtons();
            RefreshFooterWhenIdle();
            BusyChanged?.Invoke(this, EventArgs.Empty);
            // When the turn clears, focus goes back to the input box and TurnEnded is raised after
            // BusyChanged.
            if (turnCts == null)
            {
                InputBox.Focus();
                TurnEnded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Adds the user's message as a right-aligned bubble.</summary>
        private void AddUserMessage(string text)
        {
            // A read-only TextBox is used instead of a TextBlock, so the user can still select and
            // copy their message.
            TextBox textBox = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0.0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0.0),
                FontSize = 13.0,
                Foreground = ThemeBrush(AssistantStrings.S(-2141133536))
            };
            // The mode-specific bubble resource is preferred, then a theme brush. The 40-pixel
            // left margin keeps the bubble from filling the full width, and the smaller
            // bottom-right radius marks the right-aligned side.
            Border bubble = new Border
            {
                Background = base.TryFindResource(IsDarkMode() ? AssistantStrings.S(-2141128290) : AssistantStrings.S(-2141128194)) as Brush
                    ?? ThemeBrush(AssistantStrings.S(-2141133703)),
                CornerRadius = new CornerRadius(8.0, 8.0, 2.0, 8.0),
                Padding = new Thickness(12.0, 9.0, 12.0, 9.0),
                Margin = new Thickness(40.0, 4.0, 0.0, 10.0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = textBox
            };
            // forceScroll is true, so the user's own message always scrolls into view.
            AppendToTranscript(bubble, true);
        }

        /// <summary>Adds an empty assistant bubble that receives streamed text.</summary>
        private AssistantStreamBubble AddAssistantBubble()
        {
            // IsDocumentEnabled lets interactive content such as hyperlinks in the document
            // respond to clicks while the box stays read-only.
            RichTextBox richTextBox = new RichTextBox
            {
                IsReadOnly = true,
                IsDocumentEnabled = true,
                IsReadOnlyCaretVisible = false,
                BorderThickness = new Thickness(0.0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };
            AssistantStreamBubble bubble = new AssistantStreamBubble(richTextBox);
            // The first render passes true, matching TypewriterTick, which passes true while the
            // bubble is not yet fully shown.
            bubble.Render(BubbleStyle(), true);
            // forceScroll is false, so the new bubble scrolls into view only if the reader was
            // already at the bottom.
            AppendToTranscript(richTextBox, false);
            return bubble;
        }

        /// <summary>Adds the transient line naming a tool the model is running.</summary>
        private AssistantToolLine AddToolLine(string tool)
        {
            // The raw tool name stays available in the tooltip, while ellipsis trimming keeps the
            // line to a single row.
            TextBlock line = new TextBlock
            {
                FontSize = 11.0,
                Margin = new Thickness(2.0, 0.0, 0.0, 4.0),
                Foreground = MutedBrush(),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = tool
            };
            AssistantToolLine toolLine = new AssistantToolLine(line, FriendlyToolName(tool));
            AppendToTranscript(line, false);
            return toolLine;
        }

        /// <summary>Adds a plain note line; an error note uses the error brush.</summary>
        private void AddNote(string text, bool isError)
        {
            AppendToTranscript(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.0,
                Margin = new Thickness(2.0, 0.0, 0.0, 8.0),
                Foreground = isError ? ThemeBrush(AssistantStrings.S(-2141153745)) : MutedBrush()
            }, true);
        }

        /// <summary>
        /// Adds an element to the transcript: at the transient insert point when one
        /// is set, otherwise at the end, scrolling down when forced or already at the bottom.
        /// </summary>
        private void AppendToTranscript(UIElement element, bool forceScroll)
        {
            // While a reopen position is set, elements are inserted there and the view is not
            // scrolled.
            if (reopenInsertAt.HasValue)
            {
                int insertAt = reopenInsertAt.Value;
                TranscriptPanel.Children.Insert(insertAt, element);
                // Advancing the position by one keeps successive inserted elements in call order.
                reopenInsertAt = insertAt + 1;
            }
            else
            {
                // Whether to scroll is decided before the element is added, so the new element
                // does not affect the check.
                bool scroll = forceScroll || IsScrolledToBottom();
                TranscriptPanel.Children.Add(element);
                if (scroll)
                {
                    TranscriptScroll.ScrollToEnd();
                }
            }
        }

        /// <summary>
        /// Counts as at the bottom within 24 pixels. For example, with ScrollableHeight 1000, an
        /// offset of 980 passes because 980 &gt;= 976.
        /// </summary>
        private bool IsScrolledToBottom()
        {
            return TranscriptScroll.VerticalOffset >= TranscriptScroll.ScrollableHeight - 24.0;
        }

        /// <summary>Queues a bubble for the next typewriter tick.</summary>
        private void QueueBubbleUpdate(AssistantStreamBubble bubble)
        {
            // Duplicates are skipped, so each bubble is advanced at most once per tick.
            if (!typingBubbles.Contains(bubble))
            {
                typingBubbles.Add(bubble);
            }
            // The timer runs only while bubbles are queued; TypewriterTick stops it when the queue
            // empties.
            if (!statusTimer.IsEnabled)
            {
                statusTimer.Start();
            }
        }

        /// <summary>Renders the queued bubbles; finished ones leave the queue.</summary>
        private void TypewriterTick()
        {
            // The bottom check is taken before rendering, because rendering grows the content and
            // would otherwise look like the reader had scrolled up.
            bool atBottom = IsScrolledToBottom();
            AssistantBubbleStyle style = BubbleStyle();
            // A copy is iterated because finished bubbles are removed from typingBubbles inside
            // the loop.
            foreach (AssistantStreamBubble bubble in typingBubbles.ToList())
            {
                if (bubble.ShowNext())
                {
                    bubble.Render(style, !bubble.IsFullyShown());
                }
                else if (bubble.IsFullyShown())
                {
                    // A bubble that has nothing more to reveal gets one final render with the
                    // in-progress flag off and then leaves the queue. A bubble with nothing new
                    // that is not yet fully shown stays queued.
                    bubble.Render(style, false);
                    typingBubbles.Remove(bubble);
                }
            }
            if (typingBubbles.Count == 0)
            {
                statusTimer.Stop();
            }
            if (atBottom)
            {
                TranscriptScroll.ScrollToEnd();
            }
        }

        /// <summary>
        /// A missing settings instance counts as light mode.
        /// </summary>
        private static bool IsDarkMode()
        {
            return zalrora.Settings.ApplicationSettings.CurrentApplicationSettingsInstance?.IsDarkMode ?? false;
        }

        /// <summary>The theme brush for a key, falling back to the control text brush.</summary>
        private Brush ThemeBrush(string key)
        {
            // The resource key is the mode-dependent prefix joined to the given key; a missing or
            // non-Brush resource falls back to ControlTextBrush.
            return base.TryFindResource(string.Concat(IsDarkMode() ? AssistantStrings.S(-2141128257) : AssistantStrings.S(-2141149175), key)) as Brush
                ?? SystemColors.ControlTextBrush;
        }

        private Brush MutedBrush()
        {
            // A mode-specific muted resource is preferred, then a theme brush.
            return base.TryFindResource(IsDarkMode() ? AssistantStrings.S(-2141128383) : AssistantStrings.S(-2141128284)) as Brush
                ?? ThemeBrush(AssistantStrings.S(-2141128321));
        }

        /// <summary>A brush from a theme colour resource, or null when there is none.</summary>
        private Brush ThemeColorBrush(string key)
        {
            object resource = base.TryFindResource(string.Concat(IsDarkMode() ? AssistantStrings.S(-2141128257) : AssistantStrings.S(-2141149175), key));
            // Only a Color resource is wrapped in a new SolidColorBrush; anything else gives null,
            // so the caller can pick another brush.
            return resource is Color color ? new SolidColorBrush(color) : null;
        }

        /// <summary>
        /// A fresh style is built on each call from the current theme resources and host hooks.
        /// </summary>
        private AssistantBubbleStyle BubbleStyle()
        {
            AssistantBubbleStyle style = new AssistantBubbleStyle { Text = ThemeBrush(AssistantStrings.S(-2141133536)) };
            style.SetMuted(MutedBrush());
            style.SetHeading(ThemeBrush(AssistantStrings.S(-2141146522)));
            // When no link colour resource exists, links use the heading brush.
            style.SetLink(ThemeColorBrush(AssistantStrings.S(-2141128426)) ?? ThemeBrush(AssistantStrings.S(-2141146522)));
            style.SetCode(ThemeBrush(AssistantStrings.S(-2141128434)));
            style.SetRule(ThemeBrush(AssistantStrings.S(-2141133790)));
            // When a host hook is absent, the style gets a null action instead of a wrapper around
            // that hook.
            style.SetShowDevices(_hooks.ShowDevices == null ? null : new Action<IReadOnlyList<string>>(ShowDevicesInHost));
            style.SetShowCircuit(_hooks.ShowCircuit == null ? null : new Action<string>(ShowCircuitInHost));
            return style;
        }

        /// <summary>
        /// Friendly user-facing name of a model tool, for the transient "working"
        /// line in the chat.
        /// </summary>
        public static string FriendlyToolName(string tool)
        {
            // The pairs are checked in order and the first whose tool value equals the given name
            // wins.
            foreach ((int toolKey, int friendlyKey) in FriendlyToolNames)
            {
                if (tool == AssistantStrings.S(toolKey))
                    return AssistantStrings.S(friendlyKey);
            }
            // Without a table match, the first 8 chars are dropped when the name starts with the
            // prefix, and underscores become spaces.
            string clean = (tool.StartsWith(AssistantStrings.S(-2141139827), StringComparison.Ordinal) ? tool.Substring(8) : tool).Replace('_', ' ');
            if (clean.StartsWith(AssistantStrings.S(-2141139778), StringComparison.Ordinal))
                return AssistantStrings.S(-2141139793) + clean.Substring(8);
            // The first char is upper-cased invariantly. For example, "read_file" becomes "read
            // file" and then "Read file", assuming neither prefix matches. If nothing is left
            // after cleaning, the original name is returned.
            return clean.Length != 0
                ? char.ToUpperInvariant(clean[0]) + clean.Substring(1)
                : tool;
        }
    }
}
