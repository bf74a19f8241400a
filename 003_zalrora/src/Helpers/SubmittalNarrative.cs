using System.Globalization;
using System.Text.RegularExpressions;

namespace zalrora.Helpers;

/// <summary>
/// Builds the Submittal Builder's "Basis of Design" cover page.
///
/// The page has two layers:
///
///   * The STRUCTURED layer — project name, full address, occupancy
///     classification, occupant load, construction type, and one line per
///     applicable code/edition — taken from the project facts and code rows.
///
///   * The NARRATIVE layer — the paragraph(s) of prose that follow it.
/// </summary>
public static class SubmittalNarrative
{
    public const string Title = "Basis of Design";

    public const string LeftOutByBuilder =
        "Basis of Design page left out: unticked in the Submittal Builder.";

    public const string EditionNotSet = "edition not set";

    // ------------------------------------------------------------------
    //  Narrative heading guard
    // ------------------------------------------------------------------

    private static readonly Regex BareMarkdownHeading =
        new(@"^\s{0,3}#{1,6}\s+\S");

    private static readonly Regex HeadingNoiseOnly =
        new(@"^[#*\s]+$");

    private static readonly Regex NarratorPreamble =
        new(
            @"^\s*(?:since\s+)?the\s+project\s+specifications\s+and\s+drawings?\b",
            RegexOptions.IgnoreCase);

    private static readonly Regex HeadingOptionsLine =
        new(@"<linestyle\b[^>]*>", RegexOptions.IgnoreCase);

    private static readonly Regex BoldLine =
        new(@"^\*\*(.+?)\*\*\s*:?\s*$");

    private static readonly Regex BasisOfDesignHeadingLabel =
        new(@"^(basis\s+of\s+design|submittal\s+narrative)\s*:?\s*$",
            RegexOptions.IgnoreCase);

    private static readonly Regex BoldHeadingLabel =
        new(@"^(basis\s+of\s+design|submittal\s+narrative)\b",
            RegexOptions.IgnoreCase);

    // ------------------------------------------------------------------
    //  Decision — "show or omit, and say so"
    // ------------------------------------------------------------------

    /// <summary>
    /// Non-null when the Basis of Design page must not be rendered:
    /// the switch is off, or the narrative is missing entirely.
    /// </summary>
    public static string? Unavailable(bool? enhancedLanguage, string? narrative)
    {
        // Null counts as off: only an explicit true lets the page through.
        if (enhancedLanguage != true)
            return LeftOutByBuilder;

        if (string.IsNullOrWhiteSpace(narrative))
            return
                "Basis of Design page left out: the narrative is empty. "
                + "Open the Submittal Builder tab and generate it.";

        return null;
    }

    /// <summary>
    /// Whether the Basis of Design page renders, together with the note that
    /// goes with the decision: nothing when the switch is off, an omission note
    /// when the narrative is empty, and a draft or final note otherwise.
    /// </summary>
    public static (bool Render, string? Note) Decide(
        bool? enhancedLanguage,
        string? narrative,
        bool? isDraft)
    {
        // Unlike Unavailable, a switched-off page gets no note at all, so the omission stays
        // silent here.
        if (enhancedLanguage != true)
            return (false, null);

        if (string.IsNullOrWhiteSpace(narrative))
            return (false, "Basis of Design page left out: the narrative is empty.");

        // A null draft flag is treated as final.
        if (isDraft == true)
            return (true, "Basis of Design narrative is a draft and has not been reviewed.");

        return (true, "Basis of Design narrative included.");
    }

    /// <summary>
    /// Returns explicit body copy when the narrative opens with its own heading,
    /// or null when the draft is safe to keep.
    /// </summary>
    public static string? HeadingProblem(string? narrative)
    {
        // Lines are trimmed first so a heading's leading spaces or a trailing CR never hide it; a
        // null narrative becomes one empty line and yields no problem.
        var lines = (narrative ?? string.Empty)
            .Split('\n')
            .Select(line => line.Trim().TrimEnd('\r'))
            .ToList();

        // Only the first non-blank line is judged as a possible heading; blank lines before it are
        // skipped.
        var headingIndex = lines.FindIndex(line => line.Length > 0);

        if (headingIndex < 0)
            return null;

        var offending = lines[headingIndex];
        // The line after the heading is checked for a bare run of '#', '*' or spaces, an
        // underline-style heading; past the end it counts as empty, which that pattern does not
        // match.
        var next = headingIndex + 1 < lines.Count ? lines[headingIndex + 1] : string.Empty;
        // Markdown markers are stripped before the narrator and label checks, so "## Basis of
        // Design" and "**Basis of Design**" compare as the bare words.
        var strippedHeading = offending.Trim('#', '*', ' ');

        // Any one of these flags the line: a Markdown heading of 1 to 6 '#', a noise-only next
        // line, or prose opening with the project specifications and drawings preamble.
        var looksLikeHeadingNoise = BareMarkdownHeading.IsMatch(offending)
            || HeadingNoiseOnly.IsMatch(next)
            || NarratorPreamble.IsMatch(strippedHeading);

        // A linestyle tag is removed before the label match, so a tagged "Basis of Design" still
        // counts as a bare heading.
        var strippedNoise = HeadingOptionsLine.Replace(strippedHeading, string.Empty);
        var bold = BoldLine.Match(offending);
        // A bold line only needs to start with the label, e.g. "**Basis of Design for Level 2**",
        // while an unbolded line must be the label alone with an optional colon.
        var bareHeadingAfterStrip = BasisOfDesignHeadingLabel.IsMatch(strippedNoise)
            || bold.Success && BoldHeadingLabel.IsMatch(bold.Groups[1].Value);
        if (!looksLikeHeadingNoise && !bareHeadingAfterStrip)
            return null;

        // The offending line is returned unchanged, wrapped in the explicit heading markers.
        return $"{NarrativeHeadingStyle.ExplicitPrefix}{offending}{NarrativeHeadingStyle.ExplicitSuffix}";
    }

    // ------------------------------------------------------------------
    //  Structured layer
    // ------------------------------------------------------------------

    /// <summary>
    /// The document codes that still have no edition chosen although the
    /// catalog lists editions for them.
    /// </summary>
    public static List<string> MissingEditions(IEnumerable<ProjectCodeRow> codeRows) =>
        ProjectCodeCatalog.Ordered(codeRows.Where(row => row.HasCode))
            .Where(NeedsEdition)
            .Select(row => row.Document)
            .ToList();

    /// <summary>
    /// Names the codes whose edition is still missing, or null when none is.
    /// </summary>
    public static string? EditionsNote(IReadOnlyList<string> missing) =>
        missing.Count == 0
            ? null
            : $"Edition required for {missing.Count} selected code(s) ({string.Join(", ", missing)}). "
              + "These rows show the code but leave Edition blank until an edition is chosen — "
              + "update the Project tab, save, then rebuild.";

    /// <summary>
    /// A blank edition only counts as missing when the catalog offers editions; unknown codes and
    /// codes with no catalog editions never do.
    /// </summary>
    private static bool NeedsEdition(ProjectCodeRow row) =>
        string.IsNullOrWhiteSpace(row.Edition)
        && (ProjectCodeCatalog.Find(row.Document)?.Editions.Length ?? 0) > 0;

    /// <summary>
    /// One printed code line: the code (or a note that its edition is not set),
    /// followed by the catalog title when the catalog knows the code.
    /// </summary>
    internal static string CodeListDisplayLine(ProjectCodeRow row)
    {
        var title = ProjectCodeCatalog.Find(row.Document)?.Title;
        var line = NeedsEdition(row)
            ? row.Document + " (" + EditionNotSet + ")"
            : row.Display;
        // Unknown codes print without a title, e.g. "XYZ 1" instead of "XYZ 1 — title".
        return title == null ? line : line + " — " + title;
    }

    /// <summary>
    /// Everything on the page: facts from the project plus the narrative as
    /// the block of prose. Empty fields are omitted rather than printed as blanks.
    /// </summary>
    public static List<NarrativeSection> Compose(
        NarrativeProjectFacts facts,
        IEnumerable<ProjectCodeRow> codeRows,
        string narrative)
    {
        var sections = new List<NarrativeSection>();
        var project = new NarrativeProjectSectionBuilder { Lines = new List<string>() };

        ProjectLine("Project", facts.ProjectName, ref project);

        // City, then "State Zip" joined by a space, each part dropped when blank: "Austin", "TX",
        // "" gives "Austin, TX".
        var cityLine = string.Join(", ", new[]
        {
            facts.City,
            string.Join(" ", new[] { facts.State, facts.Zip }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim())),
        }.Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim()));
        // Street and city line are comma-joined, so a missing street leaves just the city line and
        // a fully empty address drops the line.
        ProjectLine("Address", string.Join(", ",
            new[] { facts.Address, cityLine }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim())), ref project);

        var occupancy = string.Join(", ", new[]
        {
            facts.OccupancyClassification?.Trim(),
            string.IsNullOrWhiteSpace(facts.OccupancySubgroup)
                ? null
                : "Subgroup " + facts.OccupancySubgroup.Trim(),
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
        ProjectLine("Occupancy classification", occupancy, ref project);

        // Occupant load is grouped with invariant commas, e.g. 1250 prints as "1,250" whatever the
        // user's culture.
        if (facts.OccupancyLoad is { } load)
            ProjectLine("Occupant load", load.ToString("N0", CultureInfo.InvariantCulture), ref project);

        ProjectLine("Construction type", facts.ConstructionType, ref project);

        // The Project section is left out entirely when every fact is blank.
        if (project.Lines.Count > 0)
            sections.Add(new NarrativeSection("Project", project.Lines));

        // Ordered once and split in two below, so catalog and non-catalog codes keep the same
        // relative order.
        var rows = ProjectCodeCatalog.Ordered(codeRows.Where(row => row.HasCode));

        var codes = rows
            .Where(row => ProjectCodeCatalog.Find(row.Document) is not null)
            .Select(CodeListDisplayLine)
            .ToList();
        // Applicable codes always appear, with a placeholder line when none is selected from the
        // catalog.
        sections.Add(new NarrativeSection(
            "Applicable codes",
            codes.Count > 0 ? codes : ["No applicable codes are selected."]));

        var otherCodes = rows
            .Where(row => ProjectCodeCatalog.Find(row.Document) is null)
            .Select(CodeListDisplayLine)
            .ToList();
        if (otherCodes.Count > 0)
            sections.Add(new NarrativeSection("Other codes and standards", otherCodes));

        // The narrative section is always added, even when it holds no paragraphs.
        sections.Add(new NarrativeSection("Basis of design", Paragraphs(narrative)));

        return sections;
    }

    /// <summary>
    /// The narrative as paragraphs: one per non-empty line, trimmed.
    /// </summary>
    public static List<string> Paragraphs(string? text) =>
        (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

    /// <summary>
    /// Blank values add no line; others print as "Label: value" with the value trimmed.
    /// </summary>
    private static void ProjectLine(
        string label, string? value, ref NarrativeProjectSectionBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(value))
            builder.Lines.Add($"{label}: {value!.Trim()}");
    }

    /// <summary>
    /// This is a struct, so it is passed by ref; the list it wraps is shared either way.
    /// </summary>
    private struct NarrativeProjectSectionBuilder
    {
        public List<string> Lines;
    }
}
