using System.Text.RegularExpressions;

namespace AlriMex.Assistant.Contract.Routing;

// Abuse aimed at the assistant, or threats, in narrow phrasings. Matching is on the prepared copy
// of the user's text (QuestionScreen.Prepare); a frustrated word about the drawing is no match.
public static class HostileLanguage
{
    // Telemetry intent_name for this refusal path.
    public const string IntentName = "hostile_language";

    public const string DefaultReply =
        "I'm here to help with AlriMex, the open project and the drawing. Tell me what you need and I'll work on it.";

    public static ScreenMatch? Detect(string text) => DetectPrepared(QuestionScreen.Prepare(text));

    // A match timeout counts as no match.
    internal static ScreenMatch? DetectPrepared(string text)
    {
        if (text.Length == 0)
        {
            return null;
        }

        try
        {
            foreach (var (name, pattern) in Phrasings)
            {
                if (pattern.IsMatch(text))
                {
                    return new ScreenMatch(IntentName, name);
                }
            }

            return null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    public static class Patterns
    {
        public const string Insult = "insult";
        public const string Threat = "threat";
    }

    private static readonly (string Name, Regex Pattern)[] Phrasings =
    [
        (Patterns.Insult, QuestionScreen.Rx(
            "\\byou(?:'re| are)\\s+(?:a\\s+|an\\s+|so\\s+|such\\s+an?\\s+)?(?:fucking\\s+)?(?:idiot|moron|stupid|useless|worthless|garbage|trash)\\b")),
        (Patterns.Threat, QuestionScreen.Rx(
            "\\bi(?:'ll| will| am going to|'m going to)\\s+(?:kill|hurt|destroy)\\s+you\\b")),
    ];
}
