/*
 * Defines a severity scale and a host-injected sink for assistant diagnostics, plus string codes
 * that name why a request was refused.
 */
namespace AlriMex.Assistant.Contract;

public enum AssistantLogLevel
{
    /// <summary>
    /// Levels run from Trace, the least severe, to Critical, the most severe.
    /// </summary>
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}

// Receives assistant diagnostics. The host injects the sink.
public delegate void AssistantLogSink(AssistantLogLevel level, string category, string message, Exception? exception);

public static class AssistantRefusalCodes
{
    public const string FreeTierCap = "free_tier_cap";

    public const string ConversationDeleted = "conversation_deleted";
}
