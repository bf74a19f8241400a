using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace zalrora.UI;

/// <summary>
/// The fixed selectable values for the Project Properties dropdowns: title block Project
/// Type, section G3 Industry Type, section C2 Construction Type, section F1 Occupancy
/// Classification, section E1 Issue (project phase), section G4 Sprinklered, and sprinkler
/// piping Standard. Only these fields get a dropdown — the rest of the page stays free text.
/// </summary>
public static class ProjectPropertyChoices
{
    /// <summary>
    /// This is the same text as the first entry of several lists, so Match can return it for an
    /// explicit "not specified" reply.
    /// </summary>
    public const string NotSpecified = "-Not Specified-";

    /// <summary>
    /// Project Type and Issue have no Not Specified entry, so they always need a real value.
    /// </summary>
    public static readonly IReadOnlyList<string> ProjectTypes = new[]
    {
        "New Construction", "Existing Building", "Renovation", "Demolition", "Addition", "Fire System Only", "Other",
    };

    public static readonly IReadOnlyList<string> IndustryTypes = new[]
    {
        "-Not Specified-", "Agriculture", "Automotive", "Biomedical", "Chemical", "Critical Infrastructure",
        "Data Center", "Education", "Food/Beverage", "Hospitality", "Office", "Pharmaceutical", "Recreational", "Retail",
    };

    public static readonly IReadOnlyList<string> ConstructionTypes = new[]
    {
        "-Not Specified-", "I(442)", "II(111)", "II(222)", "II(332)", "II(442)", "III(211)", "III(111)",
        "III(222)", "III(332)", "III(442)", "V(111)", "V(222)", "V(332)", "V(442)", "IV-HT", "IV-HR", "IV",
    };

    public static readonly IReadOnlyList<string> OccupancyClassifications = new[]
    {
        "-Not Specified-", "Assembly (A)", "Business (B)", "Educational (E)", "Day Care Education (E/DC)",
        "Day Care Institution (I-4)", "Healthcare (I-1)(I-2)", "Residential (I-1)(R-4)(I-3)", "Residential (R-1)(R-2)",
        "Residential (R-3)", "Mercantile (M)",
    };

    public static readonly IReadOnlyList<string> IssuePhases = new[]
    {
        "Bid/Proposal Documents", "Permit Documents", "Construction Documents", "Coordination Documents", "As Designed",
    };

    public static readonly IReadOnlyList<string> SprinkleredChoices = new[] { "Yes", "No", NotSpecified };

    public static readonly IReadOnlyList<string> SprinklerStandards = new[] { NotSpecified, "NFPA 13", "NFPA 13D" };

    /// <summary>
    /// The project details that must be filled in before issuing the project, each with
    /// its label and the field its value is read from.
    /// </summary>
    public static readonly IReadOnlyList<(string Label, string Field)> RequiredDetails = new[]
    {
        ("Project type", "Project Type"),
        ("G3 Industry Type", "Industry Type"),
        ("C2 Construction Type", "Construction Type"),
        ("F1 Occupancy Classification", "Occupancy Classification"),
        ("Project name", "PROJECT NAME"),
        ("E1 Issue (project phase)", "Issue"),
        ("Observation", "Observation"),
    };

    /// <summary>
    /// The required detail labels that are still blank. <paramref name="valueOf"/> resolves
    /// a field name to its current value (or null).
    /// </summary>
    public static List<string> BlankRequiredDetails(Func<string, string?> valueOf)
        => RequiredDetails.Where(d => string.IsNullOrWhiteSpace(valueOf(d.Field))).Select(d => d.Label).ToList();

    /// <summary>Warnings for the project name box of the properties window.</summary>
    public const string NameAlert = "A project name is required.";
    public const string NameAlertInvalidChar = "The project name cannot contain: ";

    /// <summary>Labels of the code and revision details, as listed in the blank-details question.</summary>
    public const string CodeDocumentType = "Code document type";
    public const string CodeName = "Code name";
    public const string CodeNumber = "Code number";
    public const string CodeYear = "Code year";
    public const string DateIssued = "Date issued";
    public const string RevisionType = "Revision type";
    public const string RevisionSymbol = "Revision symbol";

    /// <summary>
    /// The question to ask before continuing when required details are blank.
    /// </summary>
    public static string BlankDetailsQuestion(IReadOnlyList<string> blankFields)
        => "The following details are required to be filled in prior to issuing the project: "
           + string.Join(" ", blankFields)
           + ". Provide them, otherwise a fictitious project will be generated.";

    /// <summary>
    /// The fixed choices for a field, or null when the field stays free text.
    /// </summary>
    public static IReadOnlyList<string>? For(string field) => field switch
    {
        "Project type" => ProjectTypes,
        "G3 Industry Type" => IndustryTypes,
        "C2 Construction Type" => ConstructionTypes,
        "F1 Occupancy Classification" => OccupancyClassifications,
        "e1.issue" => IssuePhases,
        "g4.sprinklered" => SprinkleredChoices,
        "sprinkler.standard" => SprinklerStandards,
        _ => null,
    };

    /// <summary>
    /// Resolves whatever free text (often an AI suggestion) best matches one of the field's
    /// fixed choices — exact, then case-insensitive, then field-specific heuristics. Returns
    /// null when no match is found, so the caller leaves the free-text box untouched.
    /// </summary>
    public static string? Match(IReadOnlyList<string> choices, string? value)
    {
        // Null, empty or whitespace-only input never selects anything, so the caller leaves the
        // free-text box as it is.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var cleaned = value.Trim();
        // An exact match wins before any looser rule, so a valid choice is always returned
        // unchanged.
        var exact = choices.FirstOrDefault(c => c == cleaned);
        if (exact != null)
            return exact;

        // The choice's own casing is returned, not the input's. For example, "retail" becomes
        // "Retail".
        var insensitive = choices.FirstOrDefault(c => string.Equals(c, cleaned, StringComparison.OrdinalIgnoreCase));
        if (insensitive != null)
            return insensitive;

        // SequenceEqual also recognizes a copy of the occupancy list, not only this instance.
        if (ReferenceEquals(choices, OccupancyClassifications) || choices.SequenceEqual(OccupancyClassifications))
        {
            // The suggestion for occupancy is a description with parenthetical examples,
            // while the choice list uses short codes like "Day Care Institution (I-4)", so
            // match on the description before the first parenthetical.
            var name = Regex.Match(cleaned, @"^[^(]+", RegexOptions.IgnoreCase);
            if (name.Success)
            {
                // For "Assembly occupancy (theaters, halls)" the prefix is "Assembly occupancy".
                // The second test lets a longer description start with a choice. The first test
                // lets a short prefix like "Assembly" pick "Assembly (A)". The first choice in
                // list order wins.
                var prefix = name.Value.Trim();
                // When the input had only a parenthetical, the prefix match fails. This returns
                // null at once, so the later rules are never tried for occupancy.
                return choices.FirstOrDefault(c =>
                    c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || prefix.StartsWith(Regex.Match(c, @"^[^(]+").Value.Trim(), StringComparison.OrdinalIgnoreCase));
            }
        }

        if (ReferenceEquals(choices, ConstructionTypes) || choices.SequenceEqual(ConstructionTypes))
        {
            // A description names the type and, when given, its rating digits (e.g.
            // "Type V (222)" → "V(222)"); without a matching rating it falls back to the
            // bare type.
            var roman = Regex.Match(cleaned, @"(?<![a-z])(I{1,3}|III|IV|V)(?![a-z])\s*(?:\(\s*(\d[\d\s]*)\))?", RegexOptions.IgnoreCase);
            if (roman.Success)
            {
                // Upper-casing makes "type v (222)" compare equal to the "V(222)" choice.
                var pt = roman.Groups[1].Value.ToUpperInvariant();
                // Whitespace inside the rating is removed, so "V ( 2 2 2 )" and "Type V (222)"
                // both build "V(222)".
                var byCode = roman.Groups[2].Success
                    ? choices.FirstOrDefault(c => Strip(c) == pt + "(" + Regex.Replace(roman.Groups[2].Value, @"\s", "") + ")")
                    : null;
                // When the rating is missing or not listed, the bare type is used. Only "IV"
                // exists as a bare entry, so other bare types fall through to null.
                return byCode ?? choices.FirstOrDefault(c => Strip(c) == pt);
            }
        }

        if (ReferenceEquals(choices, SprinklerStandards) || choices.SequenceEqual(SprinklerStandards))
        {
            // Suggestions arrive in full report phrasing — "NFPA 13 for the occupancy hazard
            // classification" — while the choices are just the standard name, so match on the
            // standard alone.
            var number = Regex.Match(cleaned, @"NFPA\s*13D?", RegexOptions.IgnoreCase);
            // Only the standard's name is kept from a sentence like "NFPA 13 for the occupancy
            // hazard classification". That name is matched without regard to case against "NFPA
            // 13" and "NFPA 13D".
            if (number.Success)
                return choices.FirstOrDefault(c => string.Equals(c, number.Value, StringComparison.OrdinalIgnoreCase));
        }

        // Last resort: a choice that is a distinctive part of the description (but not a
        // bare word like "no" or "yes" that could appear anywhere in it).
        var contained = choices.Where(c => c.Length >= 4 && cleaned.Contains(c, StringComparison.OrdinalIgnoreCase)).ToList();
        // When two or more choices appear in the text, the result is treated as ambiguous and
        // nothing is picked.
        return contained.Count == 1 ? contained[0] : null;
    }

    /// <summary>Drops the parenthetical example, e.g. "Assembly (A) (e.g.,…)" → "Assembly (A)".</summary>
    internal static string Strip(string s) => Regex.Split(s, @"\s*\(e\.g")[0].Trim();
}
