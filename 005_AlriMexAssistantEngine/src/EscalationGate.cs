/*
 * Forwards a sub-agent's streamed text to an inner observer while holding back the leading
 * characters that could still turn out to be the escalation token. OnText buffers text until one
 * of three things happens: the trimmed buffer stops matching a prefix of the token, it reaches the
 * token's length, or Finish is called. At that point the gate either sets Escalated and discards
 * the buffer, or flushes the buffer and forwards all later text unchanged. Tool and intent events
 * skip the buffer and go straight through.
 */
using System;
using AlriMex.Assistant.Contract;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Intercepts ESCALATE before it reaches the user's chat. The sub-agent emits
/// exactly the token and nothing else, or a real answer — so: hold text while
/// it is still a prefix of the token (bounded, a few characters — streaming is
/// not lost), decide on the first divergence, and from then on pass straight
/// through. Tool events are NOT held.
/// </summary>
internal sealed partial class EscalationGate : IAssistantTurnObserver
{
    /// <summary>
    /// May be null; text is then still recorded in Text but forwarded nowhere.
    /// </summary>
    private readonly IAssistantTurnObserver? _inner;
    private readonly System.Text.StringBuilder _held = new();
    private readonly System.Text.StringBuilder _all = new();
    /// <summary>
    /// Set by the first escalation or release; after that OnText no longer buffers.
    /// </summary>
    private bool _decided;

    /// <summary>True once the model has surrendered: the caller escalates.
    /// Once set, it stays set.</summary>
    public bool Escalated { get; private set; }

    /// <summary>Everything the sub-agent actually said — the escalator gets
    /// its own partial work as context.</summary>
    public string Text => _all.ToString();

    public EscalationGate(IAssistantTurnObserver? inner) => _inner = inner;

    public void OnText(string delta)
    {
        // Once escalated, NOTHING reaches the observer again.
        if (Escalated) return;

        if (_decided)
        {
            Pass(delta);
            return;
        }
        _held.Append(delta);
        // Leading whitespace is ignored for matching but kept in _held, so a release forwards it
        // as sent.
        var trimmed = _held.ToString().TrimStart();
        if (trimmed.Length < Token.Length)
        {
            // Still possibly the token — keep holding.
            if (!Token.StartsWith(trimmed, StringComparison.Ordinal))
                Release();
            return;
        }
        // Surrender is SHORT — the token followed by nothing but whitespace
        // and punctuation. Anything else means the model narrated around the
        // token, which is an answer that happens to contain the string:
        // release, never escalate.
        if (trimmed.StartsWith(Token, StringComparison.Ordinal)
            && OnlyPunctuationAfterToken(trimmed))
        {
            Escalated = true;
            _decided = true;
            // Escalated text never goes through Pass, so Text excludes it.
            _held.Clear(); // drop the token itself
            return;
        }
        Release();
    }

    private static bool OnlyPunctuationAfterToken(string trimmed)
    {
        var after = trimmed.AsSpan(Token.Length);
        foreach (var c in after)
        {
            if (!char.IsWhiteSpace(c) && !char.IsPunctuation(c))
                return false;
        }
        return true;
    }

    private void Release()
    {
        _decided = true;
        if (_held.Length == 0) return;
        Pass(_held.ToString());
        _held.Clear();
    }

    private void Pass(string text)
    {
        _all.Append(text);
        _inner?.OnText(text);
    }

    /// <summary>End of turn with a held remainder: escalates if it is exactly
    /// the token, otherwise releases it.</summary>
    public void Finish()
    {
        if (_decided) return;
        if (_held.ToString().Trim().Equals(Token, StringComparison.Ordinal))
        {
            Escalated = true;
            _decided = true;
            _held.Clear();
            return;
        }
        // An empty buffer also lands here; Release then only marks the gate as decided.
        Release();
    }

    public void OnToolCall(string toolName) => _inner?.OnToolCall(toolName);
    public void OnToolResult(string toolName, bool failed) => _inner?.OnToolResult(toolName, failed);
    public void OnToolArguments(string toolName, string argumentsJson) => _inner?.OnToolArguments(toolName, argumentsJson);
    public void OnToolError(string toolName, string error) => _inner?.OnToolError(toolName, error);
    public void OnIntent(string intent, string modelId) => _inner?.OnIntent(intent, modelId);
}
