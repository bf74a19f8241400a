/*
 * Ranks corpus documents against a query with BM25. The private constructor tokenises each
 * document once, storing its term counts and token count, and records in how many documents each
 * term occurs. Search scores the matching documents from those counts. Tokenize is shared by
 * indexing, searching and Snippet, so all three split text the same way.
 */
using System.Text.RegularExpressions;

namespace AlriMex.API.Mcp.Knowledge;

/// <summary>
/// Okapi BM25 ranking over the corpus: title, commands, question, features and body of each
/// document, with the title and commands counted twice.
/// </summary>
public sealed class Bm25Index
{
    private const double K1 = 1.2;
    /// <summary>
    /// K1 sets how fast repeated terms stop adding score, and B sets how much document length
    /// scales the score down.
    /// </summary>
    private const double B = 0.75;

    public sealed record Hit(CorpusDocument Document, double Score);

    private readonly List<(CorpusDocument Doc, Dictionary<string, int> Terms, int Length)> _docs;
    private readonly Dictionary<string, int> _documentFrequency = new(StringComparer.Ordinal);
    private readonly double _averageLength;

    private Bm25Index(IEnumerable<CorpusDocument> documents)
    {
        _docs = new();
        foreach (var d in documents)
        {
            // Title and command tokens are added twice, so each occurrence counts 2 toward both
            // term frequency and document length.
            var tokens = Tokenize(d.Title).Concat(Tokenize(d.Title))
                .Concat((d.Commands ?? []).SelectMany(c => Tokenize(c).Concat(Tokenize(c))))
                .Concat(Tokenize(d.Question)).Concat((d.Features ?? []).SelectMany(Tokenize))
                .Concat(Tokenize(d.Body)).ToList();
            var terms = tokens.GroupBy(t => t, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            foreach (var term in terms.Keys)
                _documentFrequency[term] = _documentFrequency.GetValueOrDefault(term) + 1;
            _docs.Add((d, terms, tokens.Count));
        }
        // The average length is held at 1 or more, so the length ratio never divides by zero.
        _averageLength = _docs.Count == 0 ? 1 : Math.Max(1, _docs.Average(d => d.Length));
    }

    public static Bm25Index Build(CorpusStore store) => new(store.Documents);

    /// <summary>The best <paramref name="limit"/> documents for the query, of the given types and visible to the caller.</summary>
    public List<Hit> Search(string query, int limit, ISet<string>? types, Func<CorpusDocument, bool>? visible = null)
    {
        var terms = Tokenize(query).Distinct(StringComparer.Ordinal).ToList();
        var hits = new List<Hit>();
        if (terms.Count == 0 || limit <= 0) return hits;
        foreach (var (doc, docTerms, length) in _docs)
        {
            if (types is not null && !types.Contains(doc.Type)) continue;
            if (visible is not null && !visible(doc)) continue;
            double score = 0;
            foreach (var term in terms)
            {
                if (!docTerms.TryGetValue(term, out var tf)) continue;
                double df = _documentFrequency[term];
                // With 10 documents and a term in 2 of them, idf is ln(1 + 8.5 / 2.5) = ln 4.4 ≈
                // 1.48; the added 1 keeps idf positive even for a term in every document.
                double idf = Math.Log(1 + (_docs.Count - df + 0.5) / (df + 0.5));
                // A term seen 3 times in a document of average length adds idf × 3 × 2.2 / (3 +
                // 1.2) ≈ 1.57 × idf, and longer documents get a larger denominator.
                score += idf * tf * (K1 + 1) / (tf + K1 * (1 - B + B * length / _averageLength));
            }
            if (score > 0) hits.Add(new Hit(doc, score));
        }
        return hits.OrderByDescending(h => h.Score).Take(limit).ToList();
    }

    /// <summary>Lower-case words and numbers of two or more characters.</summary>
    public static IEnumerable<string> Tokenize(string? text) =>
        string.IsNullOrEmpty(text)
            ? []
            : Word.Matches(text.ToLowerInvariant()).Select(m => m.Value).Where(t => t.Length > 1);

    /// <summary>About <paramref name="max"/> characters of the body around the first query term it holds.</summary>
    public static string Snippet(CorpusDocument d, string query, int max)
    {
        var body = d.Body ?? "";
        if (body.Length <= max) return body;
        // This is the earliest position of any query term, matched as plain text even inside
        // words; it is 0 when no term appears.
        var at = Tokenize(query).Select(t => body.IndexOf(t, StringComparison.OrdinalIgnoreCase))
            .Where(i => i >= 0).DefaultIfEmpty(0).Min();
        // The window opens a quarter of max before the match: with a body of 1000, max 200 and a
        // match at 500, it covers 450 to 650, with ellipses on both sides.
        var start = Math.Clamp(at - max / 4, 0, body.Length - max);
        return (start > 0 ? "... " : "") + body.Substring(start, max).Trim() + (start + max < body.Length ? " ..." : "");
    }

    private static readonly Regex Word = new("[\\p{L}\\p{N}]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
