using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers;

/// <summary>
/// The occupancy groups behind the project's occupancy classifications, and the subgroups
/// (coded "A-1", "R-2", ...) that each group offers.
/// </summary>
public static class OccupancyGroups
{
    public static IReadOnlyList<OccupancySubgroup> Subgroups { get; } =
    [
        new("A-1", "Assembly, fixed seating for performances"),
        new("A-2", "Assembly, food and drink"),
        new("A-3", "Assembly, worship, recreation and amusement"),
        new("A-4", "Assembly, indoor sporting events"),
        new("A-5", "Assembly, outdoor activities"),
        new("I-1", "Institutional, supervised residential care"),
        new("I-2", "Institutional, medical care"),
        new("I-3", "Institutional, restrained occupants"),
        new("I-4", "Institutional, day care"),
        new("R-1", "Residential, transient"),
        new("R-2", "Residential, permanent multiple units"),
        new("R-3", "Residential, one and two units"),
        new("R-4", "Residential, care or assisted living"),
    ];

    /// <summary>The group letter of each classification the project choices offer.</summary>
    private static readonly Dictionary<string, string> GroupByClassification = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Assembly (A)"] = "A",
        ["Business (B)"] = "B",
        ["Educational (E)"] = "E",
        ["Day Care Education (E/DC)"] = "E",
        ["Day Care Institution (I-4)"] = "I",
        ["Healthcare (I-1)(I-2)"] = "I",
        ["Residential (I-1)(R-4)(I-3)"] = "R",
        ["Residential (R-1)(R-2)"] = "R",
        ["Residential (R-3)"] = "R",
        ["Mercantile (M)"] = "M",
    };

    /// <summary>The group letter of a classification, or null when it names no group.</summary>
    public static string? GroupOf(string? classification)
        => classification is not null && GroupByClassification.TryGetValue(classification.Trim(), out var group) ? group : null;

    /// <summary>A subgroup code trimmed and in upper case ("r-2 " gives "R-2"), or null when blank.</summary>
    public static string? Normalize(string? subgroup)
        => string.IsNullOrWhiteSpace(subgroup) ? null : subgroup.Trim().ToUpperInvariant();
}
