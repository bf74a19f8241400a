using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CircuitTools;
using Microsoft.Extensions.Configuration;
using SytaRa.Assistant.History;
using Xunit;
using zalrora.UI;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")] // the open project's path is one per process
public class AssistantEngineHostTests
{
    /// <summary>atdesign_precheck behind the licence checks: the design checks are found by their rule count.</summary>
    [Fact]
    public void The_review_finds_the_design_checks()
    {
        global::BelveTix.DependencyInjection.ServiceLocator.Initialize(new ConfigurationBuilder().Build());

        Assert.Null(AssistantEngineHost.TryLoadPrechecksAndDynamicDefinitesForReview());
    }

    /// <summary>
    /// Two turns of a new conversation, numbered as the chat numbers them, kept in a local store
    /// under the host's key for the open project and read back in order.
    /// </summary>
    [Fact]
    public async Task The_conversation_is_kept_under_the_open_projects_key_with_its_turns_in_order()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string project = Path.Combine(folder, "Job.atpx");
        File.WriteAllText(project, "");
        string before = zalrora.Runtime.Project.LocalProjectFilePath;
        try
        {
            zalrora.Runtime.Project.LocalProjectFilePath = project;
            ProjectScope scope = AssistantEngineHost.Turns.Scope;
            var history = new HistoryService(new LocalConversationStore(Path.Combine(folder, "History")), () => scope);
            string id = ConversationHistoryLogic.ServerConversationId(Guid.NewGuid());

            int first = AssistantHistoryRailLogic.NextTurnIndex(null);
            await history.RecordTurnAsync(id, "How many strobes?", Turn(id, first, "How many strobes?"));
            int second = AssistantHistoryRailLogic.NextTurnIndex(await history.OpenAsync(id, CancellationToken.None));
            await history.RecordTurnAsync(id, null, Turn(id, second, "And horns?"));

            Conversation kept = await history.OpenAsync(id, CancellationToken.None);
            Assert.Equal(new[] { 1, 2 }, kept.Turns.Select(turn => turn.Seq));
            Assert.Equal("How many strobes?", Assert.Single(await history.ListAsync(CancellationToken.None)).Title);
        }
        finally
        {
            zalrora.Runtime.Project.LocalProjectFilePath = before;
            Directory.Delete(folder, true);
        }
    }

    private static TurnRecord Turn(string id, int seq, string question) => ConversationHistoryLogic.FromTurn(id, seq, question,
        Array.Empty<string>(), Array.Empty<(string, bool)>(), "An answer.", "Completed", null, null, null, DateTimeOffset.UtcNow, 0);
}
