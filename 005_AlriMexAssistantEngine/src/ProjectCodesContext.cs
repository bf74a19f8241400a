using System.Runtime.CompilerServices;
using System.Text;
using AlriMex.Assistant.Contract;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Shapes the open project's code configuration (AlriMex.Assistant.Contract.AssistantProjectCode)
/// into the per-turn context block a chat provider folds into its instructions, and
/// recognises that block again.
/// </summary>
internal static class ProjectCodesContext
{
    /// <summary>
    /// At most this many codes are ever rendered, whatever the host hands the provider.
    /// </summary>
    internal const int MaxRows = 24;

    /// <summary>
    /// Each field (Document, Edition, Category) keeps at most this many characters after
    /// cleaning, so a long host field cannot dominate the instructions.
    /// </summary>
    internal const int MaxFieldChars = 60;

    /// <summary>
    /// Clean drops square brackets but not semicolons, so a field containing "; " cannot be told
    /// apart from a row boundary.
    /// </summary>
    internal const string RowSeparator = "; ";

    /// <summary>
    /// This is used both for an empty list and for a list in which every document cleans to empty.
    /// </summary>
    internal const string NoneSet = "The open project lists no codes or standards in its project properties. For a code question, ask which code and edition apply, or answer for the one the user names.";

    /// <summary>
    /// Clean strips angle brackets from every field, so rendered rows can never contain these tags.
    /// </summary>
    private const string Open = "<project_codes>";
    private const string Close = "</project_codes>";

    /// <summary>
    /// The turn's block, or null when the host reported no list at all, so the caller
    /// omits it entirely rather than asserting a configuration nobody supplied. An empty
    /// or entirely unusable (after cleaning) list is genuine information and renders the
    /// "none set" sentence instead; see NoneSet.
    /// </summary>
    internal static string? Format(IReadOnlyList<AssistantProjectCode>? codes)
    {
        // Null means the host gave no answer, which differs from an empty list; the block is
        // omitted entirely.
        if (codes == null) return null;

        var rows = new List<string>();
        foreach (var code in codes)
        {
            // The cap counts rendered rows, not inputs, so skipped null or blank entries do not
            // use up the 24 slots.
            if (rows.Count == MaxRows) break;
            if (code == null) continue;
            var document = Clean(code.Document);
            if (document.Length == 0) continue; // empty after cleaning: nothing meaningful to show
            var edition = Clean(code.Edition);
            var category = Clean(code.Category);
            // A missing edition is stated explicitly, so the model does not assume one.
            var stamp = document + (edition.Length > 0 ? " " + edition : " (no edition set)");
            if (category.Length > 0) stamp += " [" + category + "]";
            rows.Add(stamp);
        }

        var line = rows.Count == 0
            ? NoneSet
            : "The open project is designed to these codes and editions (its project properties): "
              + string.Join(RowSeparator, rows)
              + ". Answer code questions for these editions unless the user names another.";

        // The block starts with Open so that IsContext can recognise it.
        return Open + line + Close;
    }

    /// <summary>
    /// True only for a block Format rendered (its exact opening tag), never for a user
    /// question that merely mentions the tag in prose.
    /// </summary>
    internal static bool IsContext(string? text) =>
        text is not null && text.StartsWith(Open, StringComparison.Ordinal);

    /// <summary>
    /// Collapses runs of whitespace and control characters to single spaces, drops every
    /// markup character (angle brackets and square brackets) so host-controlled text can
    /// neither end this block early nor impersonate another tag, and keeps at most
    /// MaxFieldChars characters.
    /// </summary>
    internal static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";

        // The capacity is capped because the output never exceeds MaxFieldChars.
        var builder = new StringBuilder(Math.Min(value.Length, MaxFieldChars));
        bool pendingSpace = false;
        foreach (var ch in value.Trim())
        {
            // The limit applies to kept characters; dropped brackets and collapsed whitespace do
            // not count toward it.
            if (builder.Length >= MaxFieldChars) break;
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                pendingSpace = true;
                continue;
            }
            // Removing a bracket does not produce a space, so "a<b" becomes "ab".
            if (ch == '<' || ch == '>' || ch == '[' || ch == ']') continue;

            // Spaces are added only between kept characters, so leading whitespace is never kept
            // and runs collapse to one.
            if (pendingSpace && builder.Length > 0) builder.Append(' ');
            pendingSpace = false;
            builder.Append(ch);
        }
        // The result is trimmed again to cover a pending space at the end of the text.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Reads the host's code-configuration provider. A host that predates it surfaces as
    /// MissingMethodException or TypeLoadException when the no-inlining reader is
    /// compiled, and degrades to "no codes" here.
    /// </summary>
    internal static Func<IReadOnlyList<AssistantProjectCode>?>? ProviderOf(AssistantEngineOptions options)
    {
        // The read sits in a separate method so that a missing member fails when that method is
        // JIT-compiled, inside this try block, rather than in the caller.
        try { return ReadProvider(options); }
        catch (MissingMethodException) { return null; }
        catch (TypeLoadException) { return null; }
    }

    /// <summary>
    /// If this method were inlined, the load failure would move into ProviderOf itself and escape
    /// these catch blocks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Func<IReadOnlyList<AssistantProjectCode>?>? ReadProvider(AssistantEngineOptions options) =>
        options.ProjectCodesProvider;
}
