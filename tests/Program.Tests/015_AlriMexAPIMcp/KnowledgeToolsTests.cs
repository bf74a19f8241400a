/*
 * Tests the support-knowledge tools against a small corpus of JSON lines. Services writes that
 * corpus to a temp file and registers the knowledge services, so the index, corpus store and
 * budget used in a test come from one provider and share state. The tests check search and how-to
 * lookup, how the budget is spent across calls, that tool attribute names match the published name
 * list, release-note lookup after a given day, version parsing, and code-adoption replies when
 * there is no record.
 */
using AlriMex.API.Mcp;
using AlriMex.API.Mcp.Knowledge;
using AlriMex.API.Mcp.Tools;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Program.Tests.Knowledge;

public class KnowledgeToolsTests
{
    /// <summary>
    /// Two articles that each list a command, and one release note. The tests search this text, so
    /// changing a title or body changes which hits they expect.
    /// </summary>
    private static readonly string[] Corpus =
    [
        """{"id":"a1","type":"article","title":"Connect devices to a circuit","body":"Run `ATCONNECT` and pick the panel, then the devices.","url":"https://help.example/a1","commands":["ATCONNECT"]}""",
        """{"id":"a2","type":"article","title":"Class A return wiring","body":"A Class A circuit returns to the panel on a second path.","url":"https://help.example/a2","commands":["ATRETURN"]}""",
        """{"id":"r1","type":"release_note","title":"2025.615","release_date":"2025-06-15","body":"### Riser\nThe riser shows branch numbers.","features":["Riser"]}""",
    ];

    private static ServiceProvider Services(KnowledgeBudget budget)
    {
        // Each call gets a new temp subdirectory, so the corpus file of one test never overwrites
        // another's.
        var path = Path.Combine(Directory.CreateTempSubdirectory("corpus").FullName, "corpus.jsonl");
        File.WriteAllLines(path, Corpus);
        return new ServiceCollection().AddAlriMexKnowledge(path, budget).BuildServiceProvider();
    }

    [Fact]
    public void SearchAndHowToFindTheMatchingArticle()
    {
        using var sp = Services(KnowledgeBudget.Unlimited);
        var index = sp.GetRequiredService<Bm25Index>();
        var budget = sp.GetRequiredService<KnowledgeBudget>();

        // The query words occur together only in a2, so exactly one hit is expected.
        var search = SupportTools.SupportSearch(index, budget, "class A return", null);
        Assert.StartsWith("1 hit(s)", search);
        Assert.Contains("https://help.example/a2", search);

        // The query has a leading underscore and is lower case, yet the reply must open with the
        // heading of the article whose commands list ATCONNECT.
        var howTo = SupportTools.HowTo(sp.GetRequiredService<CorpusStore>(), index, budget, "_atconnect");
        Assert.StartsWith("# Connect devices to a circuit", howTo);

        // A query that matches no record returns a reply containing "No source", not an empty
        // list.
        Assert.Contains("No source", SupportTools.SupportSearch(index, budget, "sprinkler hydraulics", null));
    }

    [Fact]
    public void BudgetServesNoNewDocumentOnceSpentButRepeatsStillPass()
    {
        // The three searches run in order against this one shared budget instance.
        using var sp = Services(new KnowledgeBudget(8, 1));
        var index = sp.GetRequiredService<Bm25Index>();
        var budget = sp.GetRequiredService<KnowledgeBudget>();

        Assert.Contains("(id: a2", SupportTools.SupportSearch(index, budget, "class A return", null));
        // Once a2 has been served, a search that would serve a different article gets the "read
        // heavily" notice instead.
        Assert.Contains("read heavily", SupportTools.SupportSearch(index, budget, "connect devices", "article"));
        // Repeating the first query must still return a2 while the budget is spent.
        Assert.Contains("(id: a2", SupportTools.SupportSearch(index, budget, "class A return", null));
    }

    [Fact]
    public void KnowledgeToolsAreServedUnderTheProxyNames()
    {
        // GetMethods returns public methods only. For each one, this takes the Name of its tool
        // attribute, if it has one.
        var served = typeof(SupportTools).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods())
            .Select(m => m.GetCustomAttributes(typeof(ModelContextProtocol.Server.McpServerToolAttribute), false)
                .Cast<ModelContextProtocol.Server.McpServerToolAttribute>().SingleOrDefault()?.Name)
            .Where(n => n is not null);
        // Sorting both lists makes their order irrelevant. A missing, extra or duplicated name
        // still fails the comparison.
        Assert.Equal(KnowledgeToolNames.All.OrderBy(n => n), served.OrderBy(n => n));
    }

    [Fact]
    public void WhatsNewFindsANewerReleaseBehindBetterMatchesBeforeTheDate()
    {
        // Six older notes repeat "riser" several times, which makes them stronger matches. The
        // test expects the newer note to be found behind them once the date filter applies.
        var lines = Enumerable.Range(1, 6)
            .Select(i => $$"""{"id":"old{{i}}","type":"release_note","title":"2024.{{i}}","release_date":"2024-0{{i}}-01","body":"### Riser\nRiser riser riser."}""")
            .Append("""{"id":"new1","type":"release_note","title":"2025.615","release_date":"2025-06-15","body":"### Riser\nThe riser now shows branch numbers beside each device on the sheet."}""");
        var store = CorpusStore.FromLines(lines);

        var news = SupportTools.WhatsNew(store, Bm25Index.Build(store), KnowledgeBudget.Unlimited, "riser", "2025-01-01");

        Assert.Contains("## 2025.615 (2025-06-15)", news);
    }

    [Fact]
    public void VersionReadsADocumentedTwoDigitDayAsEarlyJanuaryAndAnUnpaddedDayStill()
    {
        // The part after the dot is month then day: "105" gives month 1 and day 5, and "65" gives
        // month 6 and day 5.
        Assert.Equal(new AlriMexVersion(2025, 1, 5), AlriMexVersion.Parse("2025.105"));
        Assert.Equal(new AlriMexVersion(2025, 6, 5), AlriMexVersion.Parse("2025.65"));
    }

    [Fact]
    public void AdoptionWithoutARecordSaysSoAndNamesNoEdition()
    {
        // A known state with no adoption record gets the fixed NoRecordAdvice text; a name that is
        // not a state gets a prompt to name one.
        Assert.Contains(CodeTools.NoRecordAdvice, CodeTools.CodeAdoption("Texas", "nfpa72"));
        Assert.StartsWith("Name the state", CodeTools.CodeAdoption("Atlantis"));
    }
}
