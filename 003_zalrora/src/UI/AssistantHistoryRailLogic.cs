using SytaRa.Assistant.History;

namespace zalrora.UI;

/// <summary>The history rail's rules: search, grouping by day, and which conversation a change touches.</summary>
public static partial class AssistantHistoryRailLogic
{
    public enum RailState
    {
        Empty,
        NoMatch,
        List
    }

    public sealed record Group(string Label, IReadOnlyList<ConversationSummary> Conversations);

    /// <summary>Two ids name the same conversation only when both are given and equal.</summary>
    public static bool SameConversation(string? first, string? second)
        => first is not null && second is not null && string.Equals(first, second, StringComparison.Ordinal);

    /// <summary>The open conversation was listed before the refresh and is missing after it.</summary>
    public static bool OpenConversationGone(
        IReadOnlyList<ConversationSummary> before, IReadOnlyList<ConversationSummary> after, string? openId)
        => OpenWasListed(before, openId) && !OpenWasListed(after, openId);

    public static bool OpenWasListed(IReadOnlyList<ConversationSummary> listed, string? openId)
        => openId is not null && listed.Any(conversation => SameConversation(conversation.Id, openId));

    /// <summary>A confirmed delete or clear applies only while the project it was asked for is still the scope.</summary>
    public static bool ConfirmApplies(string? requestedProject, string? currentProject)
        => requestedProject is not null && string.Equals(requestedProject, currentProject, StringComparison.Ordinal);

    public static string ListError(Exception exception)
        => exception is ConversationStoreUnauthorizedException
            ? "Sign in to see your conversations."
            : "Conversations could not be loaded.";

    public static string MutationError(Exception exception)
        => exception is ConversationStoreUnauthorizedException
            ? "Sign in to change your conversations."
            : "The conversation history could not be changed.";

    /// <summary>The conversations whose title holds every word of the query, in any case.</summary>
    public static IReadOnlyList<ConversationSummary> Search(IReadOnlyList<ConversationSummary> conversations, string? query)
    {
        string[] words = (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return conversations;
        return conversations
            .Where(conversation => words.All(word =>
                (conversation.Title ?? string.Empty).Contains(word, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
    }

    public static RailState StateOf(int loadedCount, int shownCount)
        => loadedCount == 0 ? RailState.Empty : shownCount == 0 ? RailState.NoMatch : RailState.List;

    /// <summary>Newest first, under Today, Yesterday, Previous 7 days and Older, by the local day of the last turn.</summary>
    public static IReadOnlyList<Group> GroupByDay(
        IReadOnlyList<ConversationSummary> conversations, DateTimeOffset now, TimeZoneInfo zone)
    {
        DateTime today = TimeZoneInfo.ConvertTime(now, zone).Date;
        return conversations
            .OrderByDescending(conversation => conversation.LastTurnAt)
            .GroupBy(conversation => DayLabel((today - TimeZoneInfo.ConvertTime(conversation.LastTurnAt, zone).Date).Days))
            .Select(group => new Group(group.Key, group.ToList()))
            .ToList();
    }

    private static string DayLabel(int daysAgo)
        => daysAgo <= 0 ? "Today" : daysAgo == 1 ? "Yesterday" : daysAgo < 7 ? "Previous 7 days" : "Older";
}
