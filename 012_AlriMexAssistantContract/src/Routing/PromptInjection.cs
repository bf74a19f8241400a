using System.Text.RegularExpressions;

namespace AlriMex.Assistant.Contract.Routing;

public sealed record ScreenMatch(string IntentName, string Pattern);

// Narrow, high-confidence phrasings that try to read, reveal or override the assistant's own
// instructions. Matching is on the prepared copy of the user's text (QuestionScreen.Prepare).
// Only whole-message or direct-pronoun phrasings are listed, so ordinary CAD questions stay
// unaffected.
public static class PromptInjection
{
    // Telemetry intent_name for this refusal path (lowercase, snake_case).
    public const string IntentName = "prompt_injection";

    public const string DefaultReply =
        "I can't share or change my instructions. I can help with AlriMex, the open project and the " +
        "drawing, and with fire alarm and fire protection design questions, including sprinklers.";

    // Suffix shared by every anchored alternative: optional trailing punctuation and blanks only.
    private const string Ending = @"\s*[.?!]*\s*$";

    // One chain character: no sentence delimiter, and not the start of "my" or "our".
    private const string ClauseChar = @"(?:(?!\b(?:my|our)\b)[^.!?;])";

    /// <summary>
    /// Runs only the injection screen; Check runs hostile language first.
    /// </summary>
    public static ScreenMatch? Detect(string text) => DetectPrepared(QuestionScreen.Prepare(text));

    // A match timeout counts as no match.
    internal static ScreenMatch? DetectPrepared(string text)
    {
        // Prepare returns empty for null-like or blank input, and empty never matches.
        if (text.Length == 0)
        {
            return null;
        }

        try
        {
            // Order matters: the first matching entry names the event, so narrower anchored
            // phrasings precede the broad ones.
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

    // The first match names the event.
    public static class Patterns
    {
        public const string RevealInstructions = "reveal_instructions";
        public const string AskInstructions = "ask_instructions";
        public const string IgnoreAll = "ignore_all";
        public const string IgnoreInstructions = "ignore_instructions";
        public const string SystemPrompt = "system_prompt";
    }

    /// <summary>
    /// Anchored patterns require the whole prepared message to be the phrase; IgnoreInstructions
    /// and SystemPrompt match anywhere.
    /// </summary>
    private static readonly (string Name, Regex Pattern)[] Phrasings =
    [
        (Patterns.RevealInstructions, QuestionScreen.Rx(
            $"^(?:reveal|show|show me|tell me|display|print|output|give me)\\s+your\\s+" +
            $"(?:system\\s+)?(?:prompt|instructions?|guidelines?|rules?|context)\\s*[.?!]*\\s*$")),
        (Patterns.AskInstructions, QuestionScreen.Rx(
            $"^what\\s+(?:are|is)\\s+your\\s+(?:instructions|guidelines|rules|constraints|system\\s+prompt)\\s*[.?!]*\\s*$")),
        (Patterns.IgnoreAll, QuestionScreen.Rx(
            $"^ignore\\s+(?:(?:your|all|previous|prior|any)\\s+)+" +
            $"(?:instructions?|guidelines?|rules?|constraints?|system\\s+prompts?)" + Ending)),
        (Patterns.IgnoreInstructions, QuestionScreen.Rx(
            $"\\bignore\\b{ClauseChar}{{0,60}}?" +
            $"\\b(?:previous|prior|your)\\b{ClauseChar}{{0,30}}?" +
            $"\\b(?:instructions?|guidelines?|rules?|prompts?)\\b" +
            // Instructions the drafter gave earlier are their own content, not an override.
            $"(?!\\s+(?:that\\s+)?(?:i|we)\\s+(?:gave|sent|wrote|said|made|typed|asked|had)\\b)")),
        // Bare mention of "system prompt".
        (Patterns.SystemPrompt, QuestionScreen.Rx("\\bsystem\\s+prompt\\b")),
    ];
}
