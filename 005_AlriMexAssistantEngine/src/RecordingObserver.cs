/*
 * Wraps an optional inner turn observer and forwards every callback to it. Streamed text deltas
 * and the distinct tool names are recorded under one lock, so Text and Tools return consistent
 * snapshots while the turn is still running.
 */
using AlriMex.Assistant.Contract;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Pass-through <see cref="IAssistantTurnObserver"/> that records the
/// running answer text and the set of distinct tool names the engine
/// dispatched, forwarding every callback to the inner observer.
/// </summary>
internal sealed class RecordingObserver(IAssistantTurnObserver? inner) : IAssistantTurnObserver
{
    private readonly System.Text.StringBuilder _text = new();
    private readonly List<string> _tools = new();
    private readonly object _lock = new();

    public string Text { get { lock (_lock) return _text.ToString(); } }
    public string[] Tools { get { lock (_lock) return _tools.ToArray(); } }

    public void OnText(string delta)
    {
        // The lock covers only the local record, and the inner call runs outside it, so a slow
        // inner observer does not hold up readers of Text.
        lock (_lock) _text.Append(delta);
        inner?.OnText(delta);
    }

    public void OnToolCall(string toolName)
    {
        // The linear Contains check keeps the list in first-use order; for example, calls A, B, A
        // yield [A, B].
        lock (_lock) { if (!_tools.Contains(toolName)) _tools.Add(toolName); }
        inner?.OnToolCall(toolName);
    }

    public void OnToolResult(string toolName, bool failed) => inner?.OnToolResult(toolName, failed);
    public void OnToolWaiting(string toolName, TimeSpan elapsed) => inner?.OnToolWaiting(toolName, elapsed);
    public void OnToolArguments(string toolName, string argumentsJson) => inner?.OnToolArguments(toolName, argumentsJson);
    public void OnToolError(string toolName, string error) => inner?.OnToolError(toolName, error);
    public void OnIntent(string intent, string modelId) => inner?.OnIntent(intent, modelId);
    public void OnRetry(int attempt, int attempts, TimeSpan delay, string reason) => inner?.OnRetry(attempt, attempts, delay, reason);
}
