/*
 * Carries text from a turn that ended early into the next question. Next picks what to carry from
 * the last result; Question puts it in front of the user's new question.
 */
using AlriMex.Assistant.Contract;

namespace zalrora.UI;

public static class AssistantStopCarry
{
    public static string Question(string carried, string question)
    {
        return string.IsNullOrWhiteSpace(carried)
            ? question
            : sts.c + carried.Trim() + sts.d + question;
    }

    /// <summary>
    /// A turn counts as kept if the result says its work was kept, or if it ended by completing,
    /// hitting the output-token limit, refusing or reconnecting the client. A null result never
    /// counts as kept.
    /// </summary>
    public static bool Kept(AssistantTurnResult? result)
    {
        if (result is null)
            return false;

        if (result.WorkKept)
            return true;

        return result.StopReason is AssistantStopReason.Completed
            or AssistantStopReason.MaxOutputTokens
            or AssistantStopReason.Refused
            or AssistantStopReason.ClientReconnected;
    }

    /// <summary>
    /// A missing result counts too, so stopped tool output is carried when no result came back.
    /// </summary>
    public static bool ToolResultMayBeLost(AssistantTurnResult? result)
    {
        return result is null
            || result.StopReason is AssistantStopReason.Stopped
            or AssistantStopReason.Cancelled
            or AssistantStopReason.ToolRoundLimit;
    }

    /// <summary>
    /// Example: a Stopped result without WorkKept returns the carried text and the stopped tools
    /// joined; a Completed result returns null.
    /// </summary>
    public static string? Next(string carried, AssistantTurnResult? result, string stoppedTools)
    {
        string? fromConversation = Kept(result) ? null : carried;
        string? fromTools = ToolResultMayBeLost(result) ? stoppedTools : null;

        if (string.IsNullOrWhiteSpace(fromConversation))
        {
            return string.IsNullOrWhiteSpace(fromTools) ? null : fromTools.Trim();
        }

        return string.IsNullOrWhiteSpace(fromTools)
            ? fromConversation.Trim()
            : fromConversation.Trim() + sts.e + fromTools.Trim();
    }
}
