using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;

namespace zalrora.UI;

/// <summary>The rules the chat follows when it puts a saved conversation back on screen.</summary>
public static partial class AssistantHistoryRailLogic
{
    /// <summary>The turns old to new (the server lists them newest first).</summary>
    public static IReadOnlyList<TurnRecord> TurnsInOrder(Conversation conversation) =>
        (conversation?.Turns ?? new List<TurnRecord>()).Where(turn => turn != null).OrderBy(turn => turn.Seq).ToList();

    /// <summary>The number the next question takes: after the highest loaded one, from 1 as the history pages read it.</summary>
    public static int NextTurnIndex(Conversation conversation) =>
        conversation?.Turns is { Count: > 0 } turns ? turns.Where(turn => turn != null).Select(turn => turn.Seq).DefaultIfEmpty(0).Max() + 1 : 1;

    /// <summary>
    /// Takes the open project's scope as a turn begins and saves the turn under it when it ends,
    /// whatever project is open by then; null for a history the rail does not write itself (a
    /// server-side history records its own).
    /// </summary>
    public static Func<string, int, string, AssistantTurnResult, Task>? TurnRecorder(HistoryService? history)
    {
        if (history?.CanWrite != true) return null;
        ProjectScope scope = history.Scope;
        return (id, seq, question, result) => history.RecordTurnAsync(scope, id, seq == 1 ? question : null,
            ConversationHistoryLogic.FromTurn(id, seq, question, Array.Empty<string>(), Array.Empty<(string, bool)>(), result.Answer,
                result.StopReason.ToString(), null, result.TurnId, result.Error, DateTimeOffset.UtcNow, 0));
    }

    /// <summary>The next page to render above what is shown: the newest unshown turns, at most pageSize.</summary>
    public static (int First, int Count) ReopenPage(int total, int shown, int pageSize)
    {
        int remaining = Math.Max(0, total - shown);
        int count = Math.Min(pageSize, remaining);
        return (remaining - count, count);
    }

    /// <summary>The earlier-turns button's label: how many turns are not on screen.</summary>
    public static string ShowEarlierLabel(int hidden) =>
        hidden == 1 ? "Show 1 earlier turn" : $"Show {hidden} earlier turns";

    /// <summary>A restarted question goes back into the box only when the box is empty.</summary>
    public static bool RestoresQuestion(string? current, string? question) =>
        string.IsNullOrWhiteSpace(current) && !string.IsNullOrWhiteSpace(question);

    public static string QuestionText(TurnRecord turn)
    {
        string names = string.Join(", ", (turn.Attachments ?? new List<TurnAttachment>()).Select(attachment => attachment?.Name).Where(name => !string.IsNullOrWhiteSpace(name)));
        return names.Length == 0 ? turn.Question : $"{turn.Question}\n[{names}]";
    }

    /// <summary>The one-line status a turn's outcome left, or null for an answered (or still pending) turn.</summary>
    public static string? OutcomeNote(string? outcome) => outcome switch
    {
        TurnOutcomes.Cancelled => "Stopped before the answer was finished.",
        TurnOutcomes.OutOfCredits => "Not answered: out of credits.",
        TurnOutcomes.TosRequired => "Not answered: the terms of use had to be accepted.",
        TurnOutcomes.Error => "Not answered: the turn failed.",
        _ => null
    };

    public static bool OutcomeIsError(string? outcome) =>
        outcome is TurnOutcomes.Error or TurnOutcomes.OutOfCredits;

    /// <summary>Only a turn the server knows (not a local fallback id) of a named conversation can be rated.</summary>
    public static bool OffersRating(TurnRecord turn, string? conversation) =>
        !string.IsNullOrWhiteSpace(conversation)
        && !string.IsNullOrWhiteSpace(turn.TurnId)
        && !ConversationHistoryLogic.IsFallbackTurnId(turn.TurnId);
}
