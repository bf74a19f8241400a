using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriMex.API.Mcp.Knowledge;

/// <summary>
/// AlriMex's verified code-adoption ledger: which edition of each code a state adopts, each row
/// checked on the publisher's page. It ships as Mcp/Knowledge/adoption.json beside the corpus; a
/// missing file is an empty ledger, so every question gets the no-record answer.
/// </summary>
public sealed class AdoptionTable
{
    public const string RelativePath = "Mcp/Knowledge/adoption.json";

    /// <summary>The codes the ledger covers, in the order answers list them.</summary>
    public static IReadOnlyList<string> Codes { get; } = ["NFPA 72", "IBC", "IFC"];

    [JsonPropertyName("version")]
    public AdoptionTableVersion? Version { get; set; }

    [JsonPropertyName("records")]
    public List<AdoptionRecord> Records { get; set; } = [];

    private static readonly Lazy<AdoptionTable> Shipped = new(() => Load(Path.Combine(
        Path.GetDirectoryName(KnowledgeServices.ResolveCorpusPath())!, Path.GetFileName(RelativePath))));

    public static AdoptionTable Current => Shipped.Value;

    public static AdoptionTable Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<AdoptionTable>(File.ReadAllText(path)) ?? new() : new();

    /// <summary>The state's rows, of one code when <paramref name="code"/> is given.</summary>
    public List<AdoptionRecord> Find(string jurisdiction, string? code) =>
        Records.Where(r => string.Equals(JurisdictionKey(r.Jurisdiction), jurisdiction, StringComparison.Ordinal)
                           && (code is null || string.Equals(CodeKey(r.Code), code, StringComparison.Ordinal)))
            .ToList();

    /// <summary>The lower-case two-letter code for a state's code or name, or null.</summary>
    public static string? JurisdictionKey(string? state)
    {
        var s = state?.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(s)) return null;
        if (s.Length == 2 && StateNames.ContainsKey(s.ToLowerInvariant())) return s.ToLowerInvariant();
        return StateNames.FirstOrDefault(p => string.Equals(p.Value, s, StringComparison.OrdinalIgnoreCase)).Key;
    }

    /// <summary>The ledger's name for a code ("nfpa72", "NFPA-72" and "NFPA 72" give "NFPA 72"), or null.</summary>
    public static string? CodeKey(string? code)
    {
        var squeezed = new string((code ?? "").Where(char.IsLetterOrDigit).ToArray());
        return Codes.FirstOrDefault(c => string.Equals(c.Replace(" ", ""), squeezed, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyDictionary<string, string> StateNames { get; } = new Dictionary<string, string>
    {
        ["al"] = "Alabama", ["ak"] = "Alaska", ["az"] = "Arizona", ["ar"] = "Arkansas", ["ca"] = "California",
        ["co"] = "Colorado", ["ct"] = "Connecticut", ["de"] = "Delaware", ["dc"] = "District of Columbia",
        ["fl"] = "Florida", ["ga"] = "Georgia", ["hi"] = "Hawaii", ["id"] = "Idaho", ["il"] = "Illinois",
        ["in"] = "Indiana", ["ia"] = "Iowa", ["ks"] = "Kansas", ["ky"] = "Kentucky", ["la"] = "Louisiana",
        ["me"] = "Maine", ["md"] = "Maryland", ["ma"] = "Massachusetts", ["mi"] = "Michigan", ["mn"] = "Minnesota",
        ["ms"] = "Mississippi", ["mo"] = "Missouri", ["mt"] = "Montana", ["ne"] = "Nebraska", ["nv"] = "Nevada",
        ["nh"] = "New Hampshire", ["nj"] = "New Jersey", ["nm"] = "New Mexico", ["ny"] = "New York",
        ["nc"] = "North Carolina", ["nd"] = "North Dakota", ["oh"] = "Ohio", ["ok"] = "Oklahoma", ["or"] = "Oregon",
        ["pa"] = "Pennsylvania", ["ri"] = "Rhode Island", ["sc"] = "South Carolina", ["sd"] = "South Dakota",
        ["tn"] = "Tennessee", ["tx"] = "Texas", ["ut"] = "Utah", ["vt"] = "Vermont", ["va"] = "Virginia",
        ["wa"] = "Washington", ["wv"] = "West Virginia", ["wi"] = "Wisconsin", ["wy"] = "Wyoming",
    };
}
