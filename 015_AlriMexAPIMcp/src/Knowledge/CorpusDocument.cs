using System.Text.Json.Serialization;

namespace AlriMex.API.Mcp.Knowledge;

/// <summary>
/// One line of the support corpus: a Help Center article, a release note, a verified support rule
/// or a past support answer.
/// </summary>
public sealed class CorpusDocument
{
    public string Id { get; set; } = "";

    /// <summary>article, release_note, rule or answer.</summary>
    public string Type { get; set; } = "";

    public string? Title { get; set; }

    public string Body { get; set; } = "";

    public string? Url { get; set; }

    public string? Section { get; set; }

    /// <summary>The commands an article covers.</summary>
    public List<string>? Commands { get; set; }

    /// <summary>What the customer asked, for an answer.</summary>
    public string? Question { get; set; }

    /// <summary>A release note's date, YYYY-MM-DD.</summary>
    [JsonPropertyName("release_date")]
    public string? ReleaseDate { get; set; }

    /// <summary>A release note's feature headings.</summary>
    public List<string>? Features { get; set; }

    /// <summary>The AlriMex version that introduced what the entry describes; null for all.</summary>
    [JsonPropertyName("applies_from")]
    public string? AppliesFrom { get; set; }

    /// <summary>The line a caller cites: the title and the link, or the id where there is no link.</summary>
    public string SourceLine() => Url is null ? $"{Title ?? Id} ({Type} {Id})" : $"{Title ?? Id} - {Url}";
}
