/*
 * Loads a JSON Lines corpus into memory and indexes it by document id and by command name. Load
 * checks that the file exists and streams its lines through FromLines. FromLines deserializes one
 * document per non-blank line and passes the list to the constructor. The constructor builds both
 * case-insensitive indexes once, and later lookups only read them.
 */
using System.Text.Json;

namespace AlriMex.API.Mcp.Knowledge;

public sealed class CorpusStore
{
    private readonly Dictionary<string, CorpusDocument> _byId;
    private readonly Dictionary<string, List<CorpusDocument>> _byCommand;

    public IReadOnlyList<CorpusDocument> Documents { get; }

    public CorpusStore(List<CorpusDocument> docs)
    {
        Documents = docs;
        // Duplicate ids, even ones differing only in case, make ToDictionary throw.
        _byId = docs.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
        _byCommand = new Dictionary<string, List<CorpusDocument>>(StringComparer.OrdinalIgnoreCase);
        // Only articles with a command list enter the command index, and Type must equal "article"
        // exactly. A command listed twice adds the article twice.
        foreach (var d in docs.Where(d => d.Type == "article" && d.Commands != null))
            foreach (var c in d.Commands!)
            {
                if (!_byCommand.TryGetValue(c, out var l)) _byCommand[c] = l = new List<CorpusDocument>();
                l.Add(d);
            }
    }

    public static CorpusStore Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(
                $"MCP corpus not found at {path}. It is built by alrimex-cs-tools/alrimex-mcp/knowledge/build_corpus.py " +
                "and copied to Mcp/Knowledge/corpus.jsonl.", path);
        return FromLines(File.ReadLines(path));
    }

    public static CorpusStore FromLines(IEnumerable<string> lines)
    {
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var docs = new List<CorpusDocument>();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // A malformed line throws JsonException and aborts the whole load. A line holding JSON
            // null yields null and is skipped.
            var d = JsonSerializer.Deserialize<CorpusDocument>(line, opts);
            if (d != null) docs.Add(d);
        }
        return new CorpusStore(docs);
    }

    public CorpusDocument? Get(string id) => _byId.GetValueOrDefault(id);

    /// <summary>Articles that list a command.</summary>
    public IReadOnlyList<CorpusDocument> ArticlesForCommand(string command)
    {
        var norm = command.Trim().TrimStart('_');
        var norm2 = norm.Replace("-", "_").Replace(" ", "_");
        List<CorpusDocument>? hits = null; string? key = null;
        // The first spelling that hits wins. For example, "_foo-bar" tries foo-bar, ATfoo-bar,
        // foo_bar, then ATfoo_bar. A failed TryGetValue resets hits to null, so hits stays null
        // when no spelling is found.
        foreach (var k in new[] { norm, "AT" + norm, norm2, "AT" + norm2 })
            if (_byCommand.TryGetValue(k, out hits)) { key = k; break; }
        if (hits == null) return Array.Empty<CorpusDocument>();
        // Earliest mention first; ties go to the article that lists fewer commands.
        return hits.OrderBy(d =>
        {
            var i = d.Body.IndexOf("`" + key + "`", StringComparison.OrdinalIgnoreCase);
            // Articles whose body never quotes the key in backticks sort last.
            return i >= 0 ? i : int.MaxValue;
        }).ThenBy(d => d.Commands?.Count ?? 0).ToList();
    }

    /// <summary>
    /// Type is compared exactly and is case-sensitive.
    /// </summary>
    public IEnumerable<CorpusDocument> OfType(string type) => Documents.Where(d => d.Type == type);
}
