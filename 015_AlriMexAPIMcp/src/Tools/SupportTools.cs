/*
 * Serves a FireCAD support corpus as MCP tools for ranked search, step-by-step how-to lookup and
 * release-note queries. Each attributed tool method forwards to an overload that takes a
 * KnowledgeAudience, passing KnowledgeAudience.Unknown; that audience filters which documents can
 * be found (Sees) and may add a qualifier line above a document's source. Documents come from
 * Bm25Index or CorpusStore. Before a document's content is written, its id goes through
 * KnowledgeBudget.Take, and only the ids it returns are shown; when none come back the tool
 * returns a fixed refusal message instead. Output is plain text that puts a source line with each
 * document.
 */
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using AlriMex.API.Mcp.Knowledge;
using ModelContextProtocol.Server;

namespace AlriMex.API.Mcp.Tools;

/// <summary>
/// The support knowledge: what FireCAD is, how it behaves, what changed between releases, and what Cyveno
/// support has said in the past.
///
/// Every tool returns its sources, because the caller is expected to relay them.
/// </summary>
[McpServerToolType]
public static class SupportTools
{
    /// <summary>
    /// Case-insensitive, so "Rule" and "rule" both pass, while any name outside these four is
    /// dropped from a filter without an error.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "article", "release_note", "rule", "answer",
    };

    [McpServerTool(Name = KnowledgeToolNames.SupportSearch, ReadOnly = true, Idempotent = true), Description(
        "Search FireCAD support knowledge: Help Center articles, release notes, support rules verified " +
        "against the product, and past support answers. Returns ranked hits, each with its source to " +
        "cite. Use for any 'how does FireCAD ...', 'why did FireCAD ...', 'is there a way to ...' "
        + "question.")]
    public static string SupportSearch(
        Bm25Index index,
        KnowledgeBudget budget,
        [Description("The question or keywords, e.g. 'address quantity shows one address' or 'Class A return'.")] string query,
        [Description("Optional comma-separated document types to search: article, release_note, rule, answer. Default: all.")] string? types = null,
        [Description("Maximum hits, 1-8. Default 8.")] int limit = 8)
        => SupportSearch(index, budget, query, types, limit, KnowledgeAudience.Unknown);

    public static string SupportSearch(
        Bm25Index index,
        KnowledgeBudget budget,
        string query,
        string? types,
        int limit,
        KnowledgeAudience audience)
    {
        // The upper bound comes from the budget, not the tool description. With a maximum of 8, a
        // limit of 20 becomes 8 and a limit of 0 becomes 1.
        limit = Math.Clamp(limit, 1, budget.MaxHitsPerSearch);
        ISet<string>? typeFilter = null;
        if (!string.IsNullOrWhiteSpace(types))
        {
            // Splits on commas, trims, discards empty and unknown names and lowercases the rest.
            // For example, " Rule, foo,," gives {"rule"}.
            typeFilter = new HashSet<string>(
                types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(KnownTypes.Contains)
                    .Select(t => t.ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);
            // A filter left empty by unknown names becomes null, which searches every type rather
            // than none.
            if (typeFilter.Count == 0) typeFilter = null;
        }

        List<Bm25Index.Hit> hits = index.Search(query, limit, typeFilter, audience.Sees);
        if (hits.Count == 0)
        {
            return
                $"No source in the FireCAD knowledge set matches \"{query}\". Say so rather than guessing; the " +
                "user can ask FireCAD Support.";
        }

        // This runs only once there are hits, so a query with no results never reaches the budget.
        // Hits whose ids Take does not return are removed, and the rest keep their rank order.
        HashSet<string> allowed = budget.Take(hits.Select(h => h.Document.Id)).ToHashSet();
        hits = hits.Where(h => allowed.Contains(h.Document.Id)).ToList();
        if (hits.Count == 0)
        {
            return
                "The support knowledge has been read heavily in the last hour, which looks like working through " +
                "the knowledge base rather than answering a question, and the knowledge base itself is Cyveno's " +
                "intellectual property. Answer from what you already have and cite it, or point the user to the " +
                "FireCAD Help Center.";
        }

        var report = new StringBuilder();
        report.AppendLine($"{hits.Count} hit(s) for \"{query}\". Cite the source line with anything you use.");
        report.AppendLine();
        int n = 1;
        foreach (Bm25Index.Hit hit in hits)
        {
            CorpusDocument d = hit.Document;
            // Falls back to the document id when the title is null.
            report.AppendLine($"## {n++}. [{d.Type}] {d.Title ?? d.Id}");
            // Before the Source line, on its own line: an agent relaying an answer carries the first things
            // it read, and this is the part that has to survive the relaying.
            string? qualifier = audience.Qualifier(d);
            if (qualifier is not null) report.AppendLine(qualifier);
            report.AppendLine($"Source: {d.SourceLine()}");
            if (d.Type == "article" && d.Commands is { Count: > 0 })
                report.AppendLine($"Commands: {string.Join(", ", d.Commands)}");
            if (d.Type == "answer" && !string.IsNullOrWhiteSpace(d.Question))
                report.AppendLine($"Customer asked: {Trim(d.Question!, 240)}");
            // A rule is printed whole up to 1,200 characters. Every other type gets a
            // 420-character snippet built by Bm25Index.Snippet from the query.
            report.AppendLine(
                d.Type == "rule" ? Trim(d.Body, 1200) : Bm25Index.Snippet(d, query, 420));
            // The score is formatted with one decimal, for example 7.3.
            report.AppendLine($"(id: {d.Id}, score {hit.Score:0.0})");
            report.AppendLine();
        }

        report.AppendLine("For an article's steps, call alrimex_how_to with its command or title. " +
                          "Quote briefly and cite; do not reproduce the knowledge base.");
        return report.ToString();
    }

    [McpServerTool(Name = KnowledgeToolNames.HowTo, ReadOnly = true, Idempotent = true), Description(
        "Step-by-step for a FireCAD command or workflow from the Help Center, with the article link. "
        + "Accepts a command name (ATCONNECT, atupdate_project, 'Update Project') or a task ('connect "
        + "devices to a circuit', 'set a panel name').")]
    public static string HowTo(
        CorpusStore store,
        Bm25Index index,
        KnowledgeBudget budget,
        [Description("Command name or task, e.g. 'ATUPDATE_PROJECT' or 'how do I create a branch'.")] string command_or_task)
        => HowTo(store, index, budget, command_or_task, KnowledgeAudience.Unknown);

    public static string HowTo(
        CorpusStore store,
        Bm25Index index,
        KnowledgeBudget budget,
        string command_or_task,
        KnowledgeAudience audience)
    {
        string query = command_or_task.Trim();

        // An exact command lookup is tried first, filtered by audience. The first match becomes
        // the article, and any further matches become the related list.
        List<CorpusDocument> byCommand = store.ArticlesForCommand(query).Where(audience.Sees).ToList();
        CorpusDocument? article = byCommand.FirstOrDefault();

        List<CorpusDocument> others;
        if (article is null)
        {
            // When no command matches, this falls back to a search over articles only, top 5. The
            // best hit becomes the article and the next hits become the related list.
            List<Bm25Index.Hit> hits = index.Search(query, 5, new HashSet<string> { "article" }, audience.Sees);
            if (hits.Count == 0)
            {
                return
                    $"No Help Center article matches \"{query}\". Try alrimex_support_search, which also " +
                    "covers rules and past answers.";
            }

            article = hits[0].Document;
            others = hits.Skip(1).Select(h => h.Document).ToList();
        }
        else
        {
            others = byCommand.Skip(1).ToList();
        }

        // Only the main article is charged against the budget. Related articles are listed by
        // title and URL alone and are never passed to Take.
        if (budget.Take(new[] { article.Id }).Count == 0)
        {
            return
                "The support knowledge has been read heavily in the last hour, which looks like working through " +
                "the knowledge base rather than answering a question, and the knowledge base itself is Cyveno's " +
                "intellectual property. Answer from what you already have and cite it, or point the user to the " +
                "FireCAD Help Center.";
        }

        var report = new StringBuilder();
        report.AppendLine($"# {article.Title}");
        string? qualifier = audience.Qualifier(article);
        if (qualifier is not null) report.AppendLine(qualifier);
        report.AppendLine($"Source: {article.SourceLine()}");
        if (article.Commands is { Count: > 0 })
            report.AppendLine($"Commands: {string.Join(", ", article.Commands)}");
        if (article.Section is not null) report.AppendLine($"Section: {article.Section}");
        report.AppendLine();
        // Trim cuts long bodies at 9,000 characters and marks the cut with " ...".
        report.AppendLine(Trim(article.Body, 9_000));

        if (others.Count > 0)
        {
            report.AppendLine();
            report.AppendLine("Related articles:");
            // At most four related articles are listed, whichever path filled the list.
            foreach (CorpusDocument other in others.Take(4))
                report.AppendLine($"- {other.Title} ({other.Url})");
        }

        return report.ToString();
    }

    [McpServerTool(Name = KnowledgeToolNames.WhatsNew, ReadOnly = true, Idempotent = true), Description(
        "What changed in FireCAD releases. With no arguments lists every release with its date and feature " +
        "headings. With a query ('branch numbers', 'Submittal Builder', 'address quantity') returns the " +
        "release(s) that mention it, so you can tell whether a fix or feature is in a given build. "
        + "since_date (YYYY-MM-DD) limits to releases on or after that date.")]
    public static string WhatsNew(
        CorpusStore store,
        Bm25Index index,
        KnowledgeBudget budget,
        [Description("Feature or fix to look for. Omit to list all releases.")] string? query = null,
        [Description("Only releases on or after this date, YYYY-MM-DD.")] string? since_date = null)
        => WhatsNew(store, index, budget, query, since_date, KnowledgeAudience.Unknown);

    public static string WhatsNew(
        CorpusStore store,
        Bm25Index index,
        KnowledgeBudget budget,
        string? query,
        string? since_date,
        KnowledgeAudience audience)
    {
        // Sorts newest first by comparing date strings. A null date is treated as "0000", so
        // undated releases fall to the end.
        List<CorpusDocument> releases = store.OfType("release_note").Where(audience.Sees)
            .OrderByDescending(r => r.ReleaseDate ?? "0000").ToList();
        if (!string.IsNullOrWhiteSpace(since_date))
            releases = releases.Where(r => r.ReleaseDate is null || string.CompareOrdinal(r.ReleaseDate, since_date) >= 0).ToList();

        var report = new StringBuilder();

        // Listing mode prints titles, dates and feature headings without calling the budget.
        if (string.IsNullOrWhiteSpace(query))
        {
            report.AppendLine("FireCAD releases, newest first. Each line: release, date, feature headings.");
            foreach (CorpusDocument r in releases)
            {
                report.AppendLine($"- **{r.Title}** ({r.ReleaseDate ?? "undated"})" + (r.Url is null ? "" : " " + r.Url));
                string? qualifier = audience.Qualifier(r);
                if (qualifier is not null) report.AppendLine($"  {qualifier}");
                if (r.Features is { Count: > 0 })
                    report.AppendLine($"  {string.Join(" | ", r.Features)}");
            }

            report.AppendLine();
            report.AppendLine("Call again with a query to read the matching section, or alrimex_how_to for the " +
                              "command an item introduced.");
            return report.ToString();
        }

        // Asks for at most min(6, MaxHitsPerSearch) release notes. The hits are restricted, both
        // through the predicate and again afterwards, to releases that survived the date filter.
        List<Bm25Index.Hit> hits = index.Search(query, Math.Min(6, budget.MaxHitsPerSearch), new HashSet<string> { "release_note" }, d => audience.Sees(d) && releases.Contains(d))
            .Where(h => releases.Contains(h.Document)).ToList();

        if (hits.Count > 0)
        {
            HashSet<string> allowed = budget.Take(hits.Select(h => h.Document.Id)).ToHashSet();
            hits = hits.Where(h => allowed.Contains(h.Document.Id)).ToList();
            if (hits.Count == 0)
            {
                return
                    "The support knowledge has been read heavily in the last hour, which looks like working through " +
                    "the knowledge base rather than answering a question, and the knowledge base itself is Cyveno's " +
                    "intellectual property. Answer from what you already have and cite it, or point the user to the " +
                    "FireCAD Help Center.";
            }
        }

        // This is reached only when the search itself found nothing. When the budget removed every
        // hit, the method has already returned the refusal message above.
        if (hits.Count == 0)
        {
            return
                $"No release note mentions \"{query}\"" + (since_date is null ? "." : $" on or after {since_date}.") +
                " It may predate the notes we carry, or may not have shipped; alrimex_support_search over " +
                "rules and answers may still know the current behavior.";
        }

        report.AppendLine($"Releases mentioning \"{query}\", best match first:");
        report.AppendLine();
        foreach (Bm25Index.Hit hit in hits)
        {
            CorpusDocument r = hit.Document;
            report.AppendLine($"## {r.Title} ({r.ReleaseDate ?? "undated"})");
            string? qualifier = audience.Qualifier(r);
            if (qualifier is not null) report.AppendLine(qualifier);
            report.AppendLine($"Source: {r.SourceLine()}");
            // Prints only the best-matching sections of each note rather than its whole body.
            report.AppendLine(MatchingSections(r.Body, query));
            report.AppendLine();
        }

        return report.ToString();
    }

    /// <summary>
    /// The sections of a release note that match, rather than the whole note. Release notes are long and
    /// most of a given note does not concern the question.
    /// </summary>
    private static string MatchingSections(string body, string query)
    {
        // Uses the index's own tokenizer, with duplicate terms removed. A query that yields no
        // terms falls back to the first 1,500 characters of the note.
        string[] terms = Bm25Index.Tokenize(query).Distinct().ToArray();
        if (terms.Length == 0) return Trim(body, 1_500);

        // The lookahead splits before each line starting with "### ", so each heading stays with
        // its section. A section's score counts how many distinct terms occur anywhere in its
        // text, ignoring case, including inside longer words.
        var sections = Regex.Split(body, @"(?m)^(?=### )")
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Select(p => (Text: p, Hits: terms.Count(t => p.Contains(t, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits)
            .ToList();

        // When no section contains any term, this falls back to the start of the note.
        if (sections.Count == 0) return Trim(body, 1_500);

        int best = sections[0].Hits;
        // Keeps every section tied at the top score, in their original order, because
        // OrderByDescending is stable. For the query "branch numbers", a section containing both
        // words (score 2) is kept and one containing only "branch" (score 1) is not.
        List<string> keep = sections.Where(x => x.Hits == best).Select(x => x.Text).ToList();
        return Trim(string.Join("\n\n", keep), 4_000);
    }

    /// <summary>
    /// Returns the string unchanged when it fits. Otherwise it cuts at max, drops trailing
    /// whitespace and appends " ...". For example, "hello world" with a max of 5 becomes "hello
    /// ...".
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd() + " ...";
}
