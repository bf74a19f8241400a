using SytaRa.Assistant.History;

namespace SytaRa.Assistant;

/// <summary>
/// The cloud assistant's lane and stop-reason values, and the turn outcomes they map to. Stop
/// reasons are compared lower-cased, so they are written lower-case here.
/// </summary>
public static class CloudAssistantModelLogic
{
    /// <summary>The intent the reply reports for the research lane.</summary>
    public const string ResearchIntent = "research";

    public const string StopEndTurn = "end_turn";
    public const string StopSequence = "stop_sequence";
    public const string StopToolUse = "tool_use";
    public const string StopDone = "done";
    public const string StopComplete = "complete";
    public const string StopFinished = "finished";
    public const string StopSuccess = "success";
    public const string StopCanceled = "canceled";
    public const string StopMaxTurns = "max_turns";
    public const string StopTimeout = "timeout";
    public const string StopFailed = "failed";

    public const string OutcomeCompleted = "completed";
    public const string OutcomeCancelled = TurnOutcomes.Cancelled;
    public const string OutcomeLimitReached = "limit_reached";
    public const string OutcomeTimedOut = "timed_out";
    public const string OutcomeError = TurnOutcomes.Error;
}

/// <summary>
/// The cloud assistant's modes.
/// </summary>
public static class CloudAssistantLogic
{
    /// <summary>The general lane: every turn that is not research.</summary>
    public const string GeneralMode = "general";
}
