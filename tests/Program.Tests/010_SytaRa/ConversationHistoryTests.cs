/*
 * Drives HistoryService over the local conversation store in a per-test temp folder. It records
 * enough turns to spill onto a second page, then lists, opens and deletes the conversation, and
 * checks the Changed event count. It also checks how ConversationStoreFactory resolves a store
 * name against whether an AlriMex API identity exists, and how stop reasons map to outcome names.
 */
using SytaRa.Assistant.History;
using Xunit;

namespace Program.Tests.SytaRaTests;

public class ConversationHistoryTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance keeps runs apart, and Dispose removes it if the test
    /// created it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytara-history-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Every turn cites one file and one tool whose flag is true (read back as not failed), stops
    /// with "end_turn" in the research lane, and is stamped one minute later per sequence number.
    /// </summary>
    private static TurnRecord Turn(string conversationId, int seq, string question) =>
        ConversationHistoryLogic.FromTurn(conversationId, seq, question, new[] { "plan.pdf" }, new[] { ("search", true) },
            "answer " + seq, "end_turn", "research", null!, null!, DateTimeOffset.UtcNow.AddMinutes(seq), 1000);

    [Fact]
    public async Task Local_store_keeps_turns_across_pages_and_lists_the_conversation()
    {
        // "auto" without an identity resolves to a store that writes under _root, and the token
        // callback always returns null.
        var store = ConversationStoreFactory.Create(ConversationStoreFactory.Resolve("auto", alriMexApiIdentity: false),
            null, _ => ValueTask.FromResult<string?>(null), _root)!;
        // The key derived from the project path becomes the scope's ProjectId, which is also the
        // folder the pages go under.
        var scope = new ProjectScope(ConversationHistoryLogic.ProjectKey(null, @"C:\Jobs\Tower")!, "Tower");
        var history = new HistoryService(store, () => scope);
        var changes = 0;
        history.Changed += () => changes++;

        // PageSize + 1 turns force a second page file, whose existence is checked below.
        for (var seq = 1; seq <= LocalHistoryPages.PageSize + 1; seq++)
            await history.RecordTurnAsync("c1", "Where   should the\nsmoke detectors go?", Turn("c1", seq, "q" + seq));

        var listed = Assert.Single(await history.ListAsync(CancellationToken.None));
        // The title comes from the first question, with runs of spaces and the newline collapsed
        // into single spaces.
        Assert.Equal("Where should the smoke detectors go?", listed.Title);
        Assert.Equal(LocalHistoryPages.PageSize + 1, listed.TurnCount);
        // Changed fires once per recorded turn.
        Assert.Equal(LocalHistoryPages.PageSize + 1, changes);
        Assert.True(File.Exists(Path.Combine(_root, scope.ProjectId, LocalHistoryPages.FolderName("c1"), LocalHistoryPages.FileName(2))));

        // Opening reads both pages back in order, so the sequence numbers run unbroken from 1 to
        // PageSize + 1.
        var opened = await history.OpenAsync("c1", CancellationToken.None);
        Assert.Equal(Enumerable.Range(1, LocalHistoryPages.PageSize + 1), opened.Turns.Select(t => t.Seq));
        Assert.Equal("research", opened.Turns[0].Lane);
        // The "end_turn" stop reason is stored as the outcome "completed".
        Assert.Equal("completed", opened.Turns[0].Outcome);
        Assert.False(opened.Turns[0].Tools.Single().Failed);

        Assert.True(await history.DeleteAsync("c1", CancellationToken.None));
        Assert.Empty(await history.ListAsync(CancellationToken.None));
    }

    [Fact]
    public void Store_choice_follows_the_identity_and_refuses_cloud_without_one()
    {
        // No preference plus an identity selects the API store. Asking for "alrimex-api" without
        // an identity gives None, and " LOCAL " is trimmed and matched whatever its case.
        Assert.Equal(ConversationStoreFactory.AlriMexApi, ConversationStoreFactory.Resolve(null, alriMexApiIdentity: true));
        Assert.Equal(ConversationStoreFactory.None, ConversationStoreFactory.Resolve("alrimex-api", alriMexApiIdentity: false));
        Assert.Equal(ConversationStoreFactory.Local, ConversationStoreFactory.Resolve(" LOCAL ", alriMexApiIdentity: true));
        Assert.Null(ConversationStoreFactory.Create(ConversationStoreFactory.AlriMexApi, "http://api.example", _ => ValueTask.FromResult<string?>("t")));
    }

    [Fact]
    public void Outcome_maps_stop_reasons()
    {
        // A null stop reason counts as an error even with an answer, " MAX_TURNS " is normalised
        // to limit_reached, the spelling "canceled" maps to cancelled, and an unknown reason with
        // error text gives error.
        Assert.Equal("error", ConversationHistoryLogic.Outcome(null!, null!, hasAnswer: true));
        Assert.Equal("limit_reached", ConversationHistoryLogic.Outcome(" MAX_TURNS ", null!, hasAnswer: true));
        Assert.Equal("cancelled", ConversationHistoryLogic.Outcome("canceled", null!, hasAnswer: false));
        Assert.Equal("error", ConversationHistoryLogic.Outcome("odd", "boom", hasAnswer: true));
    }
}
