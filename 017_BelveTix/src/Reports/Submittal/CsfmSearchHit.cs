/*
 * Holds a scored index match; Snippet joins its three stored snippet parts.
 */
namespace BelveTix.Reports.Submittal;
public sealed record CsfmSearchHit(
    CsfmIndexEntry Entry,
    int Score,
    string SnippetBefore,
    string SnippetMatch,
    string SnippetAfter)
{
    public string Snippet => SnippetBefore + SnippetMatch + SnippetAfter;
}
