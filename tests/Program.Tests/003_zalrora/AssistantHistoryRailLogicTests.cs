/*
 * Checks the logic behind the assistant's history rail: title search, day grouping, noticing that
 * the open conversation was deleted, and saving a finished turn under the right project. The last
 * test uses a real history service over a local store in a temporary folder.
 */
using AlriMex.Assistant.Contract;
using SytaRa.Assistant.History;
using zalrora.UI;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class AssistantHistoryRailLogicTests
{
    private static ConversationSummary At(string id, string title, DateTimeOffset last)
        => new() { Id = id, Title = title, LastTurnAt = last };

    [Fact]
    public void The_rail_filters_by_title_and_groups_newest_first_by_day()
    {
        var now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        var listed = new[]
        {
            At("a", "Riser for level 2", now.AddDays(-10)),
            At("b", "Battery check", now.AddHours(-1)),
            At("c", "riser labels", now.AddDays(-1)),
        };

        // Matching ignores case and keeps the listed order, so "RISER" finds a and c but not b.
        var shown = AssistantHistoryRailLogic.Search(listed, "RISER");
        Assert.Equal(new[] { "a", "c" }, shown.Select(c => c.Id));
        // Three conversations listed and none shown reads as no match, not as an empty history.
        Assert.Equal(AssistantHistoryRailLogic.RailState.NoMatch, AssistantHistoryRailLogic.StateOf(3, 0));

        // With now at noon UTC, b (one hour old) is Today, c (one day old) is Yesterday and a (ten
        // days old) is Older. The groups come newest first.
        var groups = AssistantHistoryRailLogic.GroupByDay(listed, now, TimeZoneInfo.Utc);
        Assert.Equal(new[] { "Today", "Yesterday", "Older" }, groups.Select(g => g.Label));
        Assert.Equal("b", groups[0].Conversations.Single().Id);
    }

    [Fact]
    public void The_open_conversation_is_gone_only_when_it_left_the_list()
    {
        var before = new[] { At("a", "x", default), At("b", "y", default) };
        var after = new[] { At("b", "y", default) };

        // The open conversation counts as gone only when its id was in the earlier list and is
        // missing from the later one.
        Assert.True(AssistantHistoryRailLogic.OpenConversationGone(before, after, "a"));
        Assert.False(AssistantHistoryRailLogic.OpenConversationGone(before, after, "b"));
        Assert.False(AssistantHistoryRailLogic.OpenConversationGone(after, after, "a"));
        // A delete confirmed after the project changed does not apply.
        Assert.False(AssistantHistoryRailLogic.ConfirmApplies("p1", "p2"));
    }

    /// <summary>A turn is saved under the project open as it began, though another was opened before it ended.</summary>
    [Fact]
    public async Task A_turn_is_saved_under_the_project_it_began_in()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var tower = new ProjectScope(ConversationHistoryLogic.ProjectKey(null, @"C:\Jobs\Tower")!, "Tower");
        var annex = new ProjectScope(ConversationHistoryLogic.ProjectKey(null, @"C:\Jobs\Annex")!, "Annex");
        ProjectScope open = tower;
        // The lambda reads open each time it is called, so reassigning open changes the project
        // the service sees.
        var history = new HistoryService(new LocalConversationStore(folder), () => open);
        try
        {
            var record = AssistantHistoryRailLogic.TurnRecorder(history)!;
            open = annex;
            await record("c1", 1, "How many strobes?", new AssistantTurnResult { Answer = "Twelve." });

            // Listing under Annex shows nothing, and the title later listed under Tower is taken
            // from the question.
            Assert.Empty(await history.ListAsync(CancellationToken.None));
            open = tower;
            Assert.Equal("How many strobes?", Assert.Single(await history.ListAsync(CancellationToken.None)).Title);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
