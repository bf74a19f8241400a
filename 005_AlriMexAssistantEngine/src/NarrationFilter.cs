using System.Text;
using System.Text.RegularExpressions;
using AlriMex.Assistant.Contract;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Keeps a model's narration of its own tool calls out of the dock, and replaces tool names in
/// what is shown with a plain word.
///
/// <para>Text at the start of a turn is held back until it is long enough to be an answer, or
/// until a tool call or the end of the turn shows what it was.</para>
///
/// <para>A single line held when a tool is called is parked: it is dropped if more text or
/// another call follows, and shown if the turn completes without either. Several lines, or a
/// link, are part of the answer and are shown at once.</para>
/// </summary>
internal sealed class NarrationFilter : IAssistantTurnObserver
{
    /// <summary>How much text is held at the start of a turn before it is taken to be an
    /// answer and shown.</summary>
    internal const int HoldChars = 400;

    /// <summary>What replaces a tool's name in a line the filter lets through.</summary>
    internal const string ToolWord = "a AlriMex tool";

    private readonly IAssistantTurnObserver _inner;
    private readonly Regex? _toolWords;

    /// <summary>
    /// Text at the start of a turn, before it is known to be narration or answer.
    /// </summary>
    private readonly StringBuilder _held = new();
    /// <summary>
    /// A partial line waiting for its newline before it is shown.
    /// </summary>
    private readonly StringBuilder _line = new();

    // Calls may arrive from more than one thread.
    private readonly object _lock = new();

    /// <summary>
    /// At most one passage is parked; parking another means the earlier one was dropped first.
    /// </summary>
    private string? _parked;
    private bool _streaming;

    /// <summary>How many parked passages were dropped as narration.</summary>
    public int Dropped { get; private set; }

    public NarrationFilter(IAssistantTurnObserver inner, Regex? toolWords)
    {
        _inner = inner;
        _toolWords = toolWords;
    }

    public void OnText(string delta)
    {
        if (string.IsNullOrEmpty(delta)) return;

        lock (_lock)
        {
            // Once a stretch of text is known to be an answer, later chunks go straight through
            // until the next tool call.
            if (_streaming)
            {
                Show(delta);
                return;
            }

            _held.Append(delta);
            // Example: with 399 characters held, nothing is shown; the chunk that brings it to 400
            // or more releases it all.
            if (_held.Length < HoldChars) return;

            // Too long to be narration: stop holding and show it.
            DropParked();
            _streaming = true;
            Show(_held.ToString());
            _held.Clear();
        }
    }

    public void OnToolCall(string toolName)
    {
        lock (_lock)
        {
            // A second call after a parked line proves that line was narration.
            DropParked();

            if (_streaming)
            {
                // Ends the streamed answer with its partial last line, so the next stretch starts
                // held.
                FlushLine();
                _streaming = false;
            }
            else if (_held.ToString().Trim().Length > 0)
            {
                if (PartOfTheAnswer(_held.ToString()))
                {
                    // Several lines or a link: part of the answer, shown now.
                    Show(_held.ToString());
                    FlushLine();
                }
                else
                {
                    // Only the latest single line is parked; whitespace-only text is neither
                    // parked nor shown.
                    _parked = _held.ToString();
                }
            }

            _held.Clear();
        }
        // Passed on outside the lock, so the inner observer's work does not hold up other callers.
        _inner.OnToolCall(toolName);
    }

    public void Finish(bool completed)
    {
        lock (_lock)
        {
            if (_held.ToString().Trim().Length > 0)
            {
                // Text after the last call is the answer; what was parked before it goes.
                DropParked();
                Show(_held.ToString());
            }
            else if (_parked is not null && completed)
            {
                Show(_parked);
                _parked = null;
            }
            else
            {
                // Not completed: what was parked is dropped.
                DropParked();
            }

            _held.Clear();
            // Shows any partial last line, which Show kept back for want of a newline.
            FlushLine();
            _streaming = false;
        }
    }

    /// <summary>
    /// Several non-empty lines, or a link into the drawing, make text part of the answer rather
    /// than narration of a call.
    /// </summary>
    internal static bool PartOfTheAnswer(string text) =>
        text.Contains("](alrimex:", StringComparison.Ordinal)
        || text.Split('\n').Count(l => l.Trim().Length > 0) > 1;

    private void DropParked()
    {
        if (_parked is null) return;
        _parked = null;
        Dropped++;
    }

    /// <summary>Complete lines only, so a reference is not cut by where a chunk ends.</summary>
    private void Show(string text)
    {
        _line.Append(text);
        var buffered = _line.ToString();
        var cut = buffered.LastIndexOf('\n');
        // Without a newline everything stays buffered until a later chunk or FlushLine.
        if (cut < 0) return;

        _line.Remove(0, cut + 1);
        _inner.OnText(Scrub(buffered[..(cut + 1)], _toolWords));
    }

    private void FlushLine()
    {
        if (_line.Length == 0) return;
        var last = _line.ToString();
        _line.Clear();
        _inner.OnText(Scrub(last, _toolWords));
    }

    /// <summary>
    /// Replaces each tool name the pattern matches, in backticks or not, with <see cref="ToolWord"/>.
    /// </summary>
    internal static string Scrub(string text, Regex? toolWords) =>
        toolWords is null || text.Length == 0 ? text : toolWords.Replace(text, ToolWord);

    /// <summary>
    /// The forms a name takes when written by hand: the full name, the name without the plugin's
    /// prefix, and the name without the prefix and its first word.
    /// </summary>
    private static IEnumerable<string> Forms(string name)
    {
        yield return name;
        // Names without the prefix give only their full form.
        if (!name.StartsWith("alrimex_", StringComparison.Ordinal)) yield break;
        var bare = name["alrimex_".Length..];
        // Example: "alrimex_wall_move" adds "wall_move", and "alrimex_door_set_width" adds
        // "door_set_width" and "set_width"; a single word such as "alrimex_undo" adds no short
        // form.
        if (bare.Contains('_')) yield return bare;
        var at = bare.IndexOf('_');
        if (at > 0 && bare[(at + 1)..].Contains('_')) yield return bare[(at + 1)..];
    }

    /// <summary>
    /// A pattern for every tool name, with and without the plugin's own prefix, and for any name
    /// that carries the prefix.
    /// </summary>
    internal static Regex? ToolWords(IEnumerable<string> toolNames)
    {
        var forms = toolNames.SelectMany(Forms).Distinct(StringComparer.Ordinal)
            .OrderByDescending(f => f.Length).Select(Regex.Escape).ToList();

        // The general prefix pattern comes first and catches any prefixed name, even one not in
        // the list.
        var alternation = string.Join("|", forms.Prepend(@"alrimex_[a-z0-9_]+"));

        // Optional backticks on both sides are replaced with the name, so no empty code span is
        // left.
        return new Regex(@"`?\b(?:" + alternation + @")\b`?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }

    // Everything else, straight through.
    public void OnToolResult(string toolName, bool failed) => _inner.OnToolResult(toolName, failed);
    public void OnToolWaiting(string toolName, TimeSpan elapsed) => _inner.OnToolWaiting(toolName, elapsed);
    public void OnToolArguments(string toolName, string argumentsJson) => _inner.OnToolArguments(toolName, argumentsJson);
    public void OnToolError(string toolName, string error) => _inner.OnToolError(toolName, error);
    public void OnIntent(string intent, string modelId) => _inner.OnIntent(intent, modelId);
    public void OnRetry(int attempt, int attempts, TimeSpan delay, string reason) => _inner.OnRetry(attempt, attempts, delay, reason);
}
