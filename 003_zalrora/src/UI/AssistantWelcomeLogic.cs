/*
 * Supplies the welcome shown on an empty transcript: heading, body and up to six suggestions, plus
 * the rules for showing it and for sending a picked suggestion.
 */
namespace zalrora.UI;

public static class AssistantWelcomeLogic
{
    public const string Heading = "What can I help you with?";

    public const string Body = "Ask a FireCAD question or get help with your current project. I can help you organize rooms, place and connect devices, and review your design. Choose a task below to get started.";

    public static readonly IReadOnlyList<string> DefaultSuggestions =
    [
        "Organize all my devices into their rooms",
        "Give selected walls a Party Wall 2HR type",
        "Check my project for Fire Alarm NEC 760 errors"
    ];

    public const int MaxSuggestions = 6;

    public const int MaxSuggestionChars = 200;

    public static IReadOnlyList<string> Suggestions(IEnumerable<string?>? configured)
    {
        // A null list gives the defaults, and so does a list in which nothing survives filtering.
        if (configured is null)
            return DefaultSuggestions;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();
        foreach (string? raw in configured)
        {
            string? suggestion = raw?.Trim();
            // Entries are trimmed, and blanks, entries over 200 chars and case-insensitive repeats
            // are skipped. Example: [" a ", "A", ""] keeps only "a".
            if (string.IsNullOrEmpty(suggestion) || suggestion.Length > MaxSuggestionChars || !seen.Add(suggestion))
                continue;

            kept.Add(suggestion);
            // Stops at six kept entries; later ones are never read.
            if (kept.Count == MaxSuggestions)
                break;
        }

        return kept.Count == 0 ? DefaultSuggestions : kept;
    }

    public static bool Visible(int transcriptItems, bool busy, bool accountGateShown, bool suppressed)
    {
        // Shown only when the transcript is empty, nothing is running, the account gate is hidden
        // and the welcome isn't suppressed.
        return transcriptItems == 0 && !busy && !accountGateShown && !suppressed;
    }

    public static string? ToSend(string? suggestion, bool busy, bool accountGateShown)
    {
        // Nothing is sent while busy, behind the account gate or for a blank suggestion; otherwise
        // the trimmed text is sent.
        return busy || accountGateShown || string.IsNullOrWhiteSpace(suggestion) ? null : suggestion.Trim();
    }
}
