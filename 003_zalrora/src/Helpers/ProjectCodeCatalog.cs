using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace zalrora.Helpers;

public static class ProjectCodeCatalog
{
    public const string Nfpa = "NFPA";
    public const string Building = "Building";
    public const string Electrical = "Electrical";
    public const string Accessibility = "Accessibility";
    public const string Healthcare = "Healthcare";
    public const string Insurance = "Insurance";
    public const string Safety = "Safety";
    public const string Local = "Local";
    public const string References = "References";

    /// <summary>선택 대화상자와 필터에서 쓰는 분류 순서(NFPA·건축·전기·접근성·의료·보험).</summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        Nfpa,
        Building,
        Electrical,
        Accessibility,
        Healthcare,
        Insurance,
        Safety,
        Local,
        References,
    ];

    private static readonly string[] IccEditions = ["2024", "2021", "2018", "2015", "2012", "2009"];
    private static readonly string[] NoEditions = System.Array.Empty<string>();

    /// <summary>분류별 표준 문서와 선택할 수 있는 개정연도 목록.</summary>
    public static IReadOnlyList<CodeDocument> Documents { get; } =
    [
        new(Nfpa, "NFPA 1", "NFPA 1 Fire Code", CodeSlot.Nfpa, ["2025", "2022", "2019", "2016", "2013", "2010"]),
        new(Nfpa, "NFPA 101", "NFPA 101 Life Safety", CodeSlot.Nfpa, ["2024", "2021", "2018", "2015", "2012"]),
        new(Nfpa, "NFPA 30", "NFPA 30 Flammable/Combustible Liquids", CodeSlot.Fire, ["2024", "2021", "2018", "2015"]),
        new(Nfpa, "NFPA 13", "NFPA 13 Sprinkler/FPS", CodeSlot.Nfpa, ["2025", "2022", "2019", "2016", "2013"]),
        new(Nfpa, "NFPA 14", "NFPA 14 Standpipe", CodeSlot.Nfpa, ["2023", "2020", "2017", "2014"]),
        new(Nfpa, "NFPA 20", "NFPA 20 Fire Pumps", CodeSlot.Nfpa, ["2024", "2021", "2018", "2015"]),
        new(Nfpa, "NFPA 24", "NFPA 24 Private Hydrant/Service", CodeSlot.Nfpa, ["2024", "2021", "2018", "2015"]),
        new(Nfpa, "NFPA 72", "NFPA 72 Fire Alarm", CodeSlot.Nfpa, ["2024", "2021", "2018", "2015", "2012"]),
        new(Nfpa, "NFPA 110", "NFPA 110 Emergency Power", CodeSlot.Nfpa, ["2025", "2022", "2019", "2016"]),
        new(Nfpa, "NFPA 13R", "NFPA 13R Low Rise Residential Sprinkler", CodeSlot.Nfpa, ["2022"]),
        new(Nfpa, "NFPA 13D", "NFPA 13D Dwelling Sprinkler", CodeSlot.Nfpa, ["2024", "2021", "2018"]),
        new(Nfpa, "NFPA 25", "NFPA 25 ITM", CodeSlot.Nfpa, ["2024", "2021", "2018"]),
        new(Nfpa, "NFPA 80", "NFPA 80 Fire Doors", CodeSlot.Nfpa, ["2025", "2022", "2018"]),
        new(Nfpa, "NFPA 5000", "NFPA 5000 Building Construction", CodeSlot.Building, ["2024", "2021", "2018"]),
        new(Building, "IBC", "International Building Code", CodeSlot.Building, IccEditions),
        new(Building, "IFC", "International Fire Code", CodeSlot.Fire, IccEditions),
        new(Building, "IEBC", "International Existing Building Code", CodeSlot.None, IccEditions),
        new(Building, "IRC", "International Residential Code", CodeSlot.Building, ["2024", "2021", "2018", "2015"]),
        new(Building, "IPC", "International Plumbing Code", CodeSlot.None, ["2022", "2019", "2016", "2013"]),
        new(Electrical, "NFPA 70", "NFPA 70 NEC", CodeSlot.Electrical, ["2026", "2023", "2020", "2017", "2014", "2011", "2008"], "NEC"),
        new(Electrical, "NFPA 780", "NFPA 780 Lightning Protection", CodeSlot.None, NoEditions),
        new(Electrical, "NFPA 70E", "NFPA 70E Electrical Safety", CodeSlot.None, ["2023", "2019", "2016"]),
        new(Electrical, "ASHRAE 90.1", "ASHRAE 90.1 Energy Standard", CodeSlot.None, ["2024", "2021", "2018", "2015"]),
        new(Accessibility, "ADA", "ADA Standards for Accessible Design", CodeSlot.None, ["2010"]),
        new(Accessibility, "ICC A117.1", "ICC A117.1 Accessible and Usable Buildings", CodeSlot.None, ["2017", "2009"]),
        new(Healthcare, "NFPA 99", "NFPA 99 Healthcare", CodeSlot.None, NoEditions),
        new(Healthcare, "FGI", "FGI Guidelines", CodeSlot.None, ["2022", "2018"]),
        new(Healthcare, "NYSDOH", "New York State Department of Health Regulations", CodeSlot.None, NoEditions),
        new(Insurance, "FM Global", "FM Global Property Loss Prevention Data Sheets", CodeSlot.None, NoEditions),
        new(Safety, "OSHA 1910", "OSHA 29 CFR 1910 General Industry", CodeSlot.None, NoEditions),
        new(Safety, "OSHA 1926", "OSHA 29 CFR 1926 Construction", CodeSlot.None, NoEditions),
        new(Local, "NYC BC", "New York City Building Code", CodeSlot.Building, ["2025", "2022", "2019"]),
        new(Local, "NYC FC", "New York City Fire Code", CodeSlot.Fire, ["2025", "2022", "2019"]),
        new(Local, "780 CMR", "Massachusetts State Building Code", CodeSlot.Building, ["2023", "2020"]),
        new(Local, "527 CMR", "Massachusetts Comprehensive Fire Safety Code", CodeSlot.Fire, ["2023", "2020"]),
        new(Local, "PA UCC", "Pennsylvania Uniform Construction Code", CodeSlot.Building, ["2022", "2014"]),
        new(Local, "PA L&I", "Pennsylvania Labor & Industry Fire Regulations", CodeSlot.Fire, ["2022", "2014"]),
        new(Local, "Local FD", "Local Fire Department Requirements", CodeSlot.None, NoEditions),
        new(References, "Geotech/Structural", "Geotech/Structural Reports", CodeSlot.None, NoEditions),
        new(References, "FM 2-0", "FM Approvals FM 2-0", CodeSlot.None, ["2025", "2022", "2019"]),
        new(References, "Water Supply", "Project <Water Supply>", CodeSlot.None, ["Flow Test", "Modeled"]),
        new(References, "Ways", "Project <Ways>", CodeSlot.None, ["Site Plan", "Survey"]),
    ];

    /// <summary>참고(References) 분류를 뺀 문서 목록.</summary>
    public static IReadOnlyList<CodeDocument> ReferenceDocuments { get; } =
        Documents.Where(static d => !string.Equals(d.Category, References, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>예전 이름을 현재 카탈로그의 표준 문서명으로 바꾼다.</summary>
    private static readonly Dictionary<string, string> LegacyDocumentAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["NEC"] = "NFPA 70",
        ["NFPA"] = "NFPA 1",
        ["Labor & Industry"] = "PA L&I",
        ["Health Care Facilities Code"] = "NFPA 99",
        ["NYS DOH"] = "NYSDOH",
        ["FM Data Sheets"] = "FM Global",
        ["OSHA"] = "OSHA 1910",
        ["Plumbing Code"] = "IPC",
        ["Access Ways"] = "Ways",
        ["Geotechnical Report"] = "Geotech/Structural",
        ["Structural Report"] = "Geotech/Structural",
        ["Project <Water Supply>"] = "Water Supply",
    };

    private static readonly System.Text.RegularExpressions.Regex YearSuffix = new(@"\s*\((?:19|20)\d{2}\)\s*$");
    // 괄호로 개정이 붙은 표현("NFPA 13 (2022 TIA)")에서 문서명과 개정을 나눈다.
    private static readonly System.Text.RegularExpressions.Regex NumberedDescription =
        new(@"^\s*(?<document>.*?)\s*\((?<edition>[^()]*)\)\s*$");

    private static readonly string[] PennsylvaniaCities =
    [
        "Philadelphia", "Pittsburgh", "Allentown", "Erie", "Reading", "Scranton", "Bethlehem", "Lancaster", "Harrisburg",
    ];

    private static readonly string[] MassachusettsCities =
    [
        "Boston", "Worcester", "Springfield", "Cambridge", "Lowell", "Brockton", "Quincy", "Lynn", "New Bedford",
        "Fall River", "Newton", "Lawrence", "Somerville", "Framingham", "Haverhill", "Waltham", "Malden", "Brookline",
        "Plymouth", "Medford", "Taunton", "Chicopee", "Weymouth", "Revere", "Peabody",
    ];

    /// <summary>A project reference (water supply, reports, ...) rather than a code: left off the code lists.</summary>
    public static bool IsExcluded(string? document) =>
        string.Equals(Find(document)?.Category, References, StringComparison.OrdinalIgnoreCase);

    /// <summary>입력된 코드 이름에 해당하는 문서를 찾는다(연도 꼬리·예전 이름 포함).</summary>
    public static CodeDocument? Find(string? document)
    {
        var normalized = YearSuffix.Replace(document ?? string.Empty, string.Empty).Trim();

        if (normalized.Length == 0)
        {
            return null;
        }

        if (LegacyDocumentAliases.TryGetValue(normalized, out var canonicalByAlias))
        {
            normalized = canonicalByAlias;
        }

        return Documents.FirstOrDefault(d => string.Equals(d.Document, normalized, StringComparison.OrdinalIgnoreCase))
            ?? Documents.FirstOrDefault(d => normalized.Contains(d.Document, StringComparison.OrdinalIgnoreCase));
    }

    public static ProjectCodeRow Row(string? document, string? edition, bool isAutoAdded = false)
    {
        var definition = Find(document);

        return new ProjectCodeRow
        {
            Category = definition?.Category ?? Local,
            Document = definition?.Document ?? YearSuffix.Replace(document ?? string.Empty, string.Empty).Trim(),
            Edition = string.IsNullOrWhiteSpace(edition) ? null : edition.Trim(),
            IsAutoAdded = isAutoAdded,
        };
    }

    public static List<ProjectCodeRow> FromLegacy(string? nfpaCode, string? ifcCode, string? ibcCode, string? necCode)
    {
        var rows = new List<ProjectCodeRow>();

        foreach (var legacy in new (string? Code, string UnnumberedFallback)[]
        {
            (nfpaCode, "NFPA 1"),
            (ibcCode, "IBC"),
            (ifcCode, "IFC"),
            (necCode, "NFPA 70"),
        })
        {
            foreach (var part in (legacy.Code ?? string.Empty).Split(','))
            {
                var item = part.Trim();

                if (item.Length == 0 || item.Equals("n/a", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // 목록에서 바로 찾지 못하면 괄호 안의 개정을 떼어 문서명과 따로 둔다.
                var numbered = Find(item) is null ? NumberedDescription.Match(item) : Match.Empty;
                var trimmed = numbered.Success ? numbered.Groups["document"].Value : item;
                var displayEdition = numbered.Success ? numbered.Groups["edition"].Value : null;

                var row = Row(trimmed.Length == 0 ? legacy.UnnumberedFallback : trimmed, displayEdition);

                if (rows.All(existing => !string.Equals(existing.Display, row.Display, StringComparison.OrdinalIgnoreCase)))
                {
                    rows.Add(row);
                }
            }
        }

        return Ordered(rows);
    }

    public static (string? Nfpa, string? Fire, string? Building, string? Electrical) Summaries(IEnumerable<ProjectCodeRow> rows)
    {
        var ordered = Ordered(rows.Where(static row => Find(row.Document) is not null));

        string? Single(CodeSlot slot)
        {
            var items = ordered.Select(row => new { Row = row, Document = Find(row.Document) })
                .Where(item => item.Document is not null && item.Document.Slot == slot)
                .Select(item => item.Row.Display).ToList();

            if (items.Count == 0)
            {
                return null;
            }

            var value = string.Join(", ", items);

            return value.Length <= 100 ? value : value[..99] + "…";
        }

        return (Single(CodeSlot.Nfpa), Single(CodeSlot.Fire), Single(CodeSlot.Building), Single(CodeSlot.Electrical));
    }

    private static bool In(string? value, string a, string b) =>
        string.Equals(value?.Trim(), a, StringComparison.OrdinalIgnoreCase)
        || string.Equals(value?.Trim(), b, StringComparison.OrdinalIgnoreCase);

    private static bool In(string? value, IEnumerable<string> values) =>
        values.Any(item => string.Equals(item, value?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>점유 분류·업종·주(州)·도시에 맞는 추천 코드 목록을 만든다.</summary>
    public static List<string> Suggest(
        string? occupancyClassification,
        string? occupancySubgroup,
        string? industryType,
        string? state,
        string? city)
    {
        var group = OccupancyGroups.GroupOf(occupancyClassification);
        var subgroup = OccupancyGroups.Normalize(occupancySubgroup);
        var newYork = In(state, "New York", "NY");
        var massachusetts = In(state, "Massachusetts", "MA");
        var pennsylvania = In(state, "Pennsylvania", "Philadelphia") && In(city, PennsylvaniaCities);
        var healthcare = subgroup?.StartsWith("I", StringComparison.Ordinal) == true
                         || (industryType ?? string.Empty).StartsWith(Healthcare, StringComparison.OrdinalIgnoreCase);

        var result = new List<string> { "NFPA 1", "NFPA 70" };

        result.AddRange(newYork ? ["NYC BC", "NYC FC"] : massachusetts ? ["780 CMR", "527 CMR"]
            : pennsylvania ? ["PA UCC", "PA L&I"] : ["IBC", "IFC"]);

        if (healthcare)
        {
            result.AddRange(["NFPA 72", "NFPA 101", "NFPA 110", "NFPA 99", "FGI"]);
        }
        else if (group == "R")
        {
            result.Add("NFPA 101");
        }

        if (healthcare && newYork)
        {
            result.Add("NYSDOH");
        }

        if (group == "A" || group == "Exhibition")
        {
            result.Add("OSHA 1910");
        }

        if (group != null && group != "Undeveloped" && subgroup != "Open")
        {
            result.Add("ADA");
        }

        if (massachusetts && In(city, MassachusettsCities))
        {
            result.Add("Local FD");
        }

        return result;
    }

    public static bool ApplySuggestions(List<ProjectCodeRow> rows, IReadOnlyCollection<string> suggested)
    {
        var changed = rows.RemoveAll(row => row.IsAutoAdded && !suggested.Contains(row.Document)) > 0;

        foreach (var document in suggested)
        {
            if (rows.Any(row => string.Equals(row.Document, document, StringComparison.OrdinalIgnoreCase)))
            {
                // 사용자가 직접 추가해 둔 문서는 제안 때문에 바뀌지 않는다.
                continue;
            }

            rows.Add(Row(document, null, isAutoAdded: true));

            changed = true;
        }

        if (changed)
        {
            var ordered = Ordered(rows);

            rows.Clear();
            rows.AddRange(ordered);
        }

        return changed;
    }

    /// <summary>분류와 문서 순서대로 정렬한다(화면 행과 저장 순서의 기준).</summary>
    public static List<ProjectCodeRow> Ordered(IEnumerable<ProjectCodeRow> rows)
    {
        var ordered = rows
            .OrderBy(CategoryIndex)
            .ThenBy(DocumentIndex)
            .ThenBy(static row => row.Document, StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (var index = 0; index < ordered.Count; index++)
        {
            ordered[index].SortOrder = index;
        }

        return ordered;
    }

    internal static int CategoryIndex(ProjectCodeRow row)
    {
        var index = Categories.ToList().IndexOf(row.Category);

        return index < 0 ? Categories.Count : index;
    }

    internal static int DocumentIndex(ProjectCodeRow row)
    {
        var definition = Find(row.Document);

        return definition is null ? int.MaxValue : Documents.ToList().IndexOf(definition);
    }
}

/// <summary>프로젝트 의무 코드 한 행(분류 하나에 기준 문서 하나)</summary>
public sealed class ProjectCodeRow
{
    public string Category { get; set; } = string.Empty;
    public string Document { get; set; } = string.Empty;
    public string? Edition { get; set; }
    public bool IsAutoAdded { get; set; }
    public bool IsRemovedByUser { get; set; }
    public int SortOrder { get; set; }
    public string Display => string.IsNullOrWhiteSpace(Edition) ? Document : $"{Document} ({Edition})";

    /// <summary>The row names a document and the user has not removed it.</summary>
    public bool HasCode => !IsRemovedByUser && !string.IsNullOrWhiteSpace(Document);
}
