using System.Text.RegularExpressions;

namespace zalrora.UI;

/// <summary>User-facing text for the Design Assistant's service failures: plain words a
/// non-programmer can act on, never raw diagnostics.</summary>
public static class AssistantErrorText
{
    public const string NotAvailable = "The Design Assistant isn't available for this account right now. "
                                     + "Try again later, and contact FireCAD support if it keeps happening.";
    public const string Busy = "The AI service is busy. Try again in a minute.";
    public const string ServiceProblem = "The AI service had a problem answering. Try again in a minute.";

    // Markers of raw build or diagnostic output that must not reach the user.
    static readonly Regex devMarker = new Regex(
        @"(?i)(Build completed successfully|expected-hashes|=[a-f0-9]{64}| --hash=| sha256:[a-f0-9]|"
        + @"pip install --require-hashes|PYTHON_SEARCH_PATH|pip install --upgrade|dotnet build FireCADdotnet\.sln|"
        + @"/p:FireCADPluginOutputDir=|FireCADdotnet\.csproj|COPYFILESFOUND|CopyFilesMarked|Copying file from|"
        + @"Copying \.\.\.|AFTERBUILD|AMTSU_VERSION|FIRECAD_VERSION|<autocad-dir>)", RegexOptions.CultureInvariant);

    /// <summary>
    /// A code fence counts as raw even when no diagnostic marker matches; null or empty is never
    /// raw.
    /// </summary>
    public static bool IsRaw(string error) =>
        !string.IsNullOrEmpty(error) && (error.Contains("```") || devMarker.IsMatch(error));

    /// <summary>The same error, safe to show: an embedded diagnostic is cut back to its prose lead-in,
    /// anything else raw becomes a sentence in plain words. Prose errors pass through untouched.</summary>
    public static string ForUser(string error)
    {
        // Null comes back as an empty string, and prose errors come back unchanged.
        if (string.IsNullOrWhiteSpace(error) || !IsRaw(error)) return error ?? string.Empty;
        // Everything before the options blob is prose; the blob itself is never shown.
        var cut = error.IndexOf(": Options:", System.StringComparison.Ordinal);
        // The lead-in must be non-empty, end in a colon and hold no marker or brace; otherwise the
        // whole error is classified instead of cut.
        if (cut > 0 && ProseConfident(error[..cut])) return error[..cut].TrimEnd();
        return ClassifyProse(devMarker.Match(error).Groups["prose"].Value, error);
    }

    /// <summary>A leading clause without diagnostic markers or braces, ending in a colon, that is
    /// safe to show as-is.</summary>
    static bool ProseConfident(string s) =>
        !devMarker.IsMatch(s) && s.IndexOf('{') < 0 && s.TrimEnd().EndsWith(":", System.StringComparison.Ordinal);


    /// <summary>
    /// Known phrases map directly; any other text falls back to searching the raw error, where a
    /// IxtaTo or plugin-bundle mention beats a 429 or rate-limit mention.
    /// </summary>
    static string ClassifyProse(string prose, string raw) => prose.ToLowerInvariant() switch
    {
        "unexpected http 404" or "not reachable" or "expired" or "sign-in expired" => NotAvailable,
        "rate limited" or "too many requests" or "busy" => Busy,
        _ => raw.Contains("IxtaTo") || raw.Contains("App Plugins / Bundles")
            ? NotAvailable
            : raw.Contains("429") || raw.Contains("rate limit")
                ? Busy : ServiceProblem,
    };
}
