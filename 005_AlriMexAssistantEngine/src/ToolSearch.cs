using AlriMex.Assistant.Contract;
using System.Runtime.CompilerServices;
using Anthropic.Models.Beta.Messages;
using Microsoft.Extensions.AI;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Withholds the full catalogue until the model asks for a tool.
/// </summary>
internal static class ToolSearch
{
    public const string SearchToolName = "tool_search_tool_bm25";

    /// <summary>
    /// What the model is told about searching for its tools.
    /// </summary>
    public const string Instructions =
        "TOOL SEARCH: most of your tools are not loaded until you search for them, among them "
        + "the drawing, placement, area, circuit, label, report, catalog and editing tools, "
        + "and any tool the host added. Before you answer that you cannot do something, that "
        + "something does not exist, or with steps the user would carry out by hand, search "
        + "with " + SearchToolName + " (describe the action, e.g. \"place devices\", "
        + "\"define areas from rooms\") and use what it finds. A tool these instructions name "
        + "is found the same way, by its name.";

    /// <summary>
    /// Replaces each non-core function with its deferred form and appends the search.
    /// Core functions pass through unchanged.
    /// </summary>
    public static List<AITool> Apply(IReadOnlyList<AIFunction> tools, IReadOnlyCollection<string> core)
    {
        // One extra slot for the search tool.
        var applied = new List<AITool>(tools.Count + 1);
        var deferred = 0;
        foreach (var fn in tools)
        {
            // Matching follows the collection's comparer; Core builds an ordinal, case-sensitive
            // set.
            if (core.Contains(fn.Name))
            {
                applied.Add(fn);
            }
            else
            {
                applied.Add(new DeferredFunction(fn));
                deferred++;
            }
        }
        // Only when something was deferred.
        if (deferred > 0) applied.Add(SearchTool());
        return applied;
    }

    public static AITool SearchTool()
    {
        return new BetaToolUnion(new BetaToolSearchToolBm25_20251119()
        {
            Type = BetaToolSearchToolBm25_20251119Type.ToolSearchToolBm25_20251119,
        }).AsAITool();
    }

    /// <summary>
    /// True when the options turn tool search on. Reads through a method so an
    /// assembly built without the property degrades to unchanged behaviour rather than
    /// failing type resolution.
    /// </summary>
    public static bool Enabled(AssistantEngineOptions options)
    {
        // MissingMethodException surfaces when ReadEnabled is compiled; NoInlining keeps that
        // inside this try.
        try { return ReadEnabled(options); }
        catch (MissingMethodException) { return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ReadEnabled(AssistantEngineOptions options) => options.ToolSearch;

    public static HashSet<string> Core(AssistantEngineOptions options)
    {
        IEnumerable<string> source;
        try { source = ReadCore(options); }
        catch (MissingMethodException) { source = Array.Empty<string>(); }
        // Blank names are dropped, others trimmed, duplicates merged.
        return new HashSet<string>(
            source.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.Ordinal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static IEnumerable<string> ReadCore(AssistantEngineOptions options)
        => options.CoreTools ?? AssistantEngineOptions.DefaultCoreTools;
}

/// <summary>
/// A tool whose declaration carries the deferred-loading mark. The invocation reaches
/// the inner function unchanged; only the declaration the model is shown differs.
/// </summary>
internal sealed class DeferredFunction : DelegatingAIFunction
{
    private readonly IReadOnlyDictionary<string, object?> _properties;

    public DeferredFunction(AIFunction inner) : base(inner)
    {
        var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
        // A copy, so the inner function's properties are left as they are.
        foreach (var (key, value) in inner.AdditionalProperties) properties[key] = value;
        // Overwrites any DeferLoading value the inner function already carried.
        properties["DeferLoading"] = true;
        _properties = properties;
    }

    public override IReadOnlyDictionary<string, object?> AdditionalProperties => _properties;
}
