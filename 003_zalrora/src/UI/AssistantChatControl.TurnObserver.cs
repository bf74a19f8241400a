/*
 * Sends a chat request and feeds one assistant turn's progress into its chat message. Send shows a
 * thinking status, awaits the service call, shows the thinking status again on each callback, and
 * turns cancellation into a cancelled-status reply. ChatTurnObserver passes every event through
 * RunOnUi, looks up the message by turn id, and drops the event when that message is gone. It
 * builds up reply text, tool rows and error diagnostics in its own fields, and pushes the new
 * state to the message after each change. _plainToolRow marks the row that later argument and
 * error events update.
 */
using zalrora.AI;
using zalrora.AI.Embedding;
using zalrora.Chat;
using zalrora.DbProxy;
using zalrora.Entities;
using zalrora.Services;
using zalrora.Update;
using zalrora.ViewModels;
using zalrora.Views;
using AlriMex.Assistant.Contract;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace zalrora.UI;

public partial class AssistantChatControl
{
    #region Private methods

    private async Task<string> Send(CancellationToken cancellationToken, Action<string> onDelta)
    {
        onDelta(Lstr("AssistantChatControl.Status.Thinking"));

        try
        {
            // The callback only posts the thinking status again. Only OperationCanceledException
            // is caught; any other failure goes to the caller.
            var reply = await _service.SignIn(cancellationToken, () => onDelta(Lstr("AssistantChatControl.Status.Thinking")));
            return reply;
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes back as the localized cancelled text in place of a reply, not as
            // an exception.
            return Lstr("AssistantChatControl.Status.Cancelled");
        }
    }

    #endregion

    #region Observers

    private sealed partial class ChatTurnObserver : AlriMex.Assistant.Contract.IAssistantTurnObserver
    {
        private readonly AssistantChatControl _owner;
        private readonly int _turnId;
        /// <summary>
        /// Holds the whole reply. Each OnText writes the full accumulated text to the message, not
        /// just the new fragment.
        /// </summary>
        private readonly StringBuilder _textBuilder = new();
        private readonly List<ToolEntry> _toolRows = new();
        public readonly StringBuilder Diagnostics = new();
        private string? _diagnosticsRawText;
        public readonly List<(string Text, bool IsError, string ToolName)> DiagnosticEntries = new();
        /// <summary>
        /// Starts null and is set by the first tool call or result. Arguments that arrive before
        /// that are dropped.
        /// </summary>
        private ToolEntry? _plainToolRow;
        private bool _hasTextBlock;
        /// <summary>
        /// Once set, this stays true for the rest of the turn, so every later text block tightens
        /// the gap.
        /// </summary>
        private bool _hasToolFooter;

        public ChatTurnObserver(AssistantChatControl owner, int turnId)
        {
            _owner = owner;
            _turnId = turnId;
        }

        public void OnIntent(string icon, string text)
        {
            RunOnUi(() =>
            {
                // Intents are progress notices: surface them on the current status line.
                var trimmedIcon = icon?.Trim();
                _owner.SetStatus(string.IsNullOrEmpty(trimmedIcon) ? text : $"{trimmedIcon} {text}");
            });
        }

        public void OnRetry(int errorCode, int attempt, TimeSpan delay, string originalIntro)
        {
            RunOnUi(() =>
            {
                // Example: intro "Retrying", code 429, attempt 2 and a 3.4 s delay give "Retrying
                // (429, #2, 3 s)".
                _owner.SetStatus($"{originalIntro} ({errorCode}, #{attempt}, {delay.TotalSeconds:0} s)");
            });
        }

        public void OnText(string fragment)
        {
            RunOnUi(() =>
            {
                var message = _owner.FindMessage(_turnId);
                if (message is null)
                    return;

                // The fragment is appended only when the message exists, so fragments that arrive
                // after it is removed are lost.
                _textBuilder.Append(fragment);
                _hasTextBlock = true;

                message.Text = _textBuilder.ToString();
                // Collapse the control's vertical gap between the tools footer and
                // the text block that follows it.
                message.TightenInterBlockGap = _hasToolFooter;
            });
        }

        public void OnToolCall(string name)
        {
            RunOnUi(() =>
            {
                var message = _owner.FindMessage(_turnId);
                if (message is null)
                    return;

                _hasToolFooter = true;
                // A tool call clears the tightening. The next OnText sets it again because
                // _hasToolFooter stays true.
                message.TightenInterBlockGap = false;

                message.ToolsContent ??= "";
                _plainToolRow = new ToolEntry(_owner.ToolDisplayNames.Resolve(name, _owner.KnownToolNames));
                _toolRows.Add(_plainToolRow);
                // ToList assigns a new copy each time, so the message never holds _toolRows
                // itself.
                message.ToolRows = _toolRows.ToList();
                message.ToolsContent = FormatToolRows(_toolRows);
                message.HasTools = true;
                message.ToolsExpanded = false;
                _owner.SetStatus(_owner.ToolDisplayNames.Resolve(name, _owner.KnownToolNames));
            });
        }

        public void OnToolArguments(string name, string argsJson)
        {
            RunOnUi(() =>
            {
                var message = _owner.FindMessage(_turnId);
                // Arguments describe whichever row _plainToolRow points at; they are not matched
                // by name.
                if (message is null || _plainToolRow is null)
                    return;

                _owner.RecordToolUseDiagnostics(argsJson);
                _plainToolRow.Description = _owner.FormatToolRowDescription(name, argsJson);
                message.ToolsContent = FormatToolRows(_toolRows);
            });
        }

        public void OnToolWaiting(string name, TimeSpan elapsed)
        {
            RunOnUi(() =>
            {
                _owner.SetStatus($"{_owner.ToolDisplayNames.Resolve(name, _owner.KnownToolNames)} ({elapsed.TotalSeconds:0} s)");
            });
        }

        public void OnToolResult(string name, bool isErrorResult)
        {
            RunOnUi(() =>
            {
                var message = _owner.FindMessage(_turnId);
                if (message is null)
                    return;

                var displayName = _owner.ToolDisplayNames.Resolve(name, _owner.KnownToolNames);
                // An error result marks the newest non-error row with the same display name
                // instead of adding a row. A success, or an error with no such row, appends a new
                // row. Example: with rows [Search, Search(error)], an error for Search marks the
                // first one.
                var matched = isErrorResult ? _toolRows.FindLast(t => t.Name == displayName && !t.IsError) : null;

                if (matched is not null)
                {
                    matched.IsError = true;
                    _plainToolRow = matched;
                }
                else
                    _toolRows.Add(_plainToolRow = new ToolEntry(displayName, isErrorResult));

                message.ToolRows = _toolRows.ToList();
                message.ToolsContent = FormatToolRows(_toolRows);
            });
        }

        public void OnToolError(string name, string message)
        {
            RunOnUi(() =>
            {
                var msg = _owner.FindMessage(_turnId);
                if (msg is null)
                    return;

                // A blank message is ignored completely: it adds no diagnostic entry and changes
                // no row.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    // AppendLine already ends each message, so Diagnostics gets a blank line
                    // between messages, while the raw text gets a single newline. A null
                    // _diagnosticsRawText concatenates as empty.
                    if (Diagnostics.Length > 0)
                    {
                        Diagnostics.AppendLine();
                        _diagnosticsRawText += Environment.NewLine;
                    }
                    _diagnosticsRawText += message;

                    var displayName = _owner.ToolDisplayNames.Resolve(name, _owner.KnownToolNames);
                    DiagnosticEntries.Add((message, true, displayName));
                    Diagnostics.AppendLine(message);

                    // Unlike OnToolResult, an unmatched error adds no row; it still appears in the
                    // diagnostics.
                    var matched = _toolRows.FindLast(t => t.Name == displayName && !t.IsError);
                    if (matched is not null)
                    {
                        matched.IsError = true;
                        matched.ErrorText = message;
                        _plainToolRow = matched;
                        msg.ToolsContent = FormatToolRows(_toolRows);
                    }
                }
            });
        }
    }

    #endregion
}
