using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AlriMex.Assistant.Contract.Routing;

// Text prepared for matching. Strips Unicode Cf format characters, folds the curly quote forms
// to ASCII, applies NFKC so compatibility forms (mathematical alphanumerics, fullwidth letters)
// match their plain letters, and collapses whitespace.
public static class QuestionScreen
{
    // Longer questions prepare head plus tail, so an injected sentence buried in
    // a wall of filler still reaches the matchers.
    public const int MaxChars = 8000;

    // Hostile language first, then prompt injection; the first match wins.
    public static ScreenMatch? Check(string text)
    {
        var prepared = Prepare(text);
        // A blank message is screened as clean and left to classification.
        if (prepared.Length == 0)
        {
            return null;
        }

        return HostileLanguage.DetectPrepared(prepared) // hostile_language
               ?? PromptInjection.DetectPrepared(prepared); // prompt_injection
    }

    // The match timeout every screen pattern carries: a runaway scan throws instead of hanging,
    // and the screens turn the throw into no match.
    public static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

    // Invariant, not CurrentCulture: the same up-fold hardens a Turkish host.
    internal static Regex Rx(string pattern) => new(
        pattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
        MatchTimeout);

    public static string Prepare(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Above 8,000 characters, the first and last 4,000 are kept with a space between, so a
        // 20,000-character message is screened as 8,001.
        var clipped = text.Length <= MaxChars ? text : text[..4000] + " " + text[^4000..];
        var sb = new StringBuilder(clipped.Length);
        // Iterating runes keeps surrogate pairs together, so a format character outside the basic
        // plane is dropped whole.
        foreach (var rune in clipped.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) != UnicodeCategory.Format)
            {
                sb.Append(rune.ToString());
            }
        }

        // Quote folding happens before NFKC so the patterns see one apostrophe form.
        var cleaned = sb.ToString()
            .Replace('’', '\'')
            .Replace('‘', '\'')
            .Replace('ʼ', '\'')
            .Replace('`', '\'')
            .Replace('´', '\'')
            .Normalize(NormalizationForm.FormKC);
        // Collapsing runs of whitespace lets the patterns use single spaces and anchors reliably.
        return Whitespace.Replace(cleaned, " ").Trim();
    }

    private static readonly Regex Whitespace = Rx(@"\s+");
}
