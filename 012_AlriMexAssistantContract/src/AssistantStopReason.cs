namespace AlriMex.Assistant.Contract;

/// <summary>
/// Reasons a turn ended; OutOfScope is a routing refusal, separate from Refused.
/// </summary>
public enum AssistantStopReason
{
    Completed,
    Cancelled,
    ToolRoundLimit,
    TokenBudget,
    Refused,
    MaxOutputTokens,
    Error,
    OutOfScope,
    Paused,
    // The workspace has no credits left and no free window remains.
    NeedsCredits,
    // The user has to agree to the terms of use.
    NeedsTerms,
    // The user has to sign in.
    NeedsSignIn,
    // The turn made a change that no preview card describes.
    UnknownMutation,
    // The remote answer was cut short.
    RemoteTruncated,
    // The conversation was closed while the turn ran.
    ConversationClosed,
    // The client reconnected and picked the turn up again.
    ClientReconnected,
    // The user stopped the turn.
    Stopped,
    // The conversation reached the model's context limit.
    ContextLimit,
    // The turn reached its cap on fetched data.
    FetchCap,
    // The turn ran out of time.
    Timeout
}
