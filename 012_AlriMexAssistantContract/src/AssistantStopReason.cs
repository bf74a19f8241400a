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
    NeedsSignIn
}
