namespace zalrora.UI;

/// <summary>The bad-answer feedback form's dropdown options, and how the chosen reason is
/// stored in and read back from the feedback comment.</summary>
public static class AssistantFeedbackReasons
{
    public const string Title = "Give feedback on this answer";
    public const string ReasonLabel = "What was wrong? (optional)";
    public const string ReasonPlaceholder = "Select a reason";
    public const string DetailsLabel = "Details (optional)";
    public const string DetailsPlaceholder = "Which finding, device or code section was off?";
    public const string Note = "Sends this answer and your note to IxtaTo to improve future answers. The drawing isn't sent.";

    public const string Thanks = "Thanks for the feedback.";

    // Stored comments are composed as this prefix followed by the code and then the optional details.
    public const string ReasonPrefix = "reason: ";

    public static readonly System.Collections.Generic.IReadOnlyList<Reason> All = new[]
    {
        new Reason("factual_error", "Wrong information"),
        new Reason("not_useful", "Not helpful or not relevant"),
        new Reason("not_responsive", "Didn't answer what was asked"),
        new Reason("wrong_standard", "Wrong code or standard"),
        new Reason("other", "Other"),
    };

    /// <summary>Whether the code is one of the known reasons; null is "no reason".</summary>
    public static bool IsKnown(string code) => code != null && System.Linq.Enumerable.Any(All, r => r.Code == code);

    /// <summary>The comment to submit: the reason line, if the reason is known, followed by the
    /// user's trimmed details; either part may be missing.</summary>
    public static string Compose(string reasonCode, string details)
    {
        // An unknown or null code is dropped rather than stored, so ReasonOf never meets a reason
        // line it cannot map.
        var head = IsKnown(reasonCode) ? ReasonPrefix + reasonCode : null;
        var tail = string.IsNullOrWhiteSpace(details) ? null : details.Trim();
        // For example, ("other", "  Too vague ") gives "reason: other\nToo vague"; an unknown code
        // with blank details gives null, not an empty string.
        return head != null
            ? (tail == null ? head : head + "\n" + tail)
            : tail;
    }

    /// <summary>The submitted reason back out of a stored comment; null when the comment carries
    /// no reason line or the code is not a known one.</summary>
    public static string ReasonOf(string comment)
    {
        // The reason line only counts at the very start of the comment, matched case-sensitively.
        if (comment == null || !comment.StartsWith(ReasonPrefix, System.StringComparison.Ordinal)) return null;
        var end = comment.IndexOf('\n');
        // The code runs up to the first newline and is trimmed, so "reason: not_useful\nmore"
        // yields "not_useful".
        var code = (end < 0 ? comment.Substring(ReasonPrefix.Length) : comment.Substring(ReasonPrefix.Length, end - ReasonPrefix.Length)).Trim();
        return IsKnown(code) ? code : null;
    }

    public sealed class Reason
    {
        public Reason(string code, string label) { Code = code; Label = label; }
        public string Code { get; }
        public string Label { get; }
        /// <summary>
        /// The dropdown shows the label, while the code is what gets stored.
        /// </summary>
        public override string ToString() => Label;
    }
}
