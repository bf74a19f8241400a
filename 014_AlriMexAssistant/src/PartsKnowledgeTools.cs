/*
 * Serves the parts store to the assistant as two read-only MCP tools that hand their arguments
 * straight to one shared PartsKnowledgeClient and return its answer text. Create uses reflection
 * to turn each attributed method into a tool bound to this instance. Wanted gates whether they are
 * offered at all.
 */
using System.ComponentModel;
using System.Reflection;
using AlriMex.API.Mcp.Tools;
using ModelContextProtocol.Server;

namespace AlriMex.Assistant;

/// <summary>
/// The two assistant tools over the parts store: part facts and part compatibility,
/// each answered by the PartsKnowledgeClient.
/// </summary>
public sealed class PartsKnowledgeTools
{
    /// <summary>
    /// Shared by both tools, so all parts queries from one instance go through the same client.
    /// </summary>
    private readonly PartsKnowledgeClient _client;

    public PartsKnowledgeTools(PartsKnowledgeClient client)
    {
        _client = client;
    }

    /// <summary>
    /// ReadOnly and Idempotent tell the MCP client that a call changes nothing and may be repeated.
    /// The arguments are passed on exactly as written, so this method neither splits part_no on '|'
    /// nor section on ',', and it does not check them.
    /// </summary>
    [McpServerTool(Name = "alrimex_part_facts", ReadOnly = true, Idempotent = true)]
    [Description("Facts about a catalog part from its manufacturer's documents (datasheets, installation manuals): specs and currents, wiring, mounting and back box, installation notes, compatibility notes. Use for what a part needs and how it is wired, mounted or installed. Up to 3 part numbers. Answer in your own words; never quote the documents or cite pages; the datasheet link may be given. No facts on file means unknown, not absent.")]
    public Task<string> PartFacts(
        [Description("One to three part numbers separated by '|', e.g. 'SIGA-CT1' or 'SD365|B210LP'.")] string part_no,
        [Description("Optional manufacturer name to narrow a part number several manufacturers use, e.g. 'Edwards'.")] string? manufacturer = null,
        [Description("specs (default), wiring, mounting, installation, compatibility, other, or all; several separated by ','.")] string? section = null,
        CancellationToken cancellationToken = default)
        => _client.FactsAsync(part_no, manufacturer, section, cancellationToken);

    /// <summary>
    /// When part_b is omitted it reaches the client as null, which is the single-part form the
    /// description promises: what is on file for part_a.
    /// </summary>
    [McpServerTool(Name = "alrimex_compatibility", ReadOnly = true, Idempotent = true)]
    [Description("Whether two parts are listed as compatible (detector and base, two-wire detector and panel, appliance and sync module, battery and cabinet, card and assembly), or what is listed with one part. Answers: listed compatible or incompatible (naming the listing), on a datasheet's list (verify), what AlriMex's catalog lets connect (lead with it, then the listing check), or not on file, which never means incompatible: say so, name the document to check, never judge the pair. In your own words; no quotes or page citations.")]
    public Task<string> Compatibility(
        [Description("The part to check, e.g. 'SIGA-OSD'.")] string part_a,
        [Description("Optional second part, e.g. 'SIGA-SB'. Omit to list what is on file for part_a (20 at most).")] string? part_b = null,
        CancellationToken cancellationToken = default)
        => _client.CompatibilityAsync(part_a, part_b, cancellationToken);

    /// <summary>
    /// Picks every public instance method that carries McpServerToolAttribute, currently PartFacts
    /// and Compatibility, and binds each to this instance. Create itself has no such attribute, so
    /// it is not picked. Names and descriptions come from the attributes, so a new attributed
    /// public method here becomes a tool with no other change.
    /// </summary>
    public IEnumerable<McpServerTool> Create()
        => GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(m => m.GetCustomAttribute<McpServerToolAttribute>() is not null)
            .Select(m => McpServerTool.Create(m, this, new McpServerToolCreateOptions()));

    /// <summary>
    /// Whether to serve them: credentials and an assistant base URL are required. The
    /// setting decides when it is written; when it is not, the environment variable
    /// does, and the tools are on unless it says off.
    /// </summary>
    public static bool Wanted(Func<CancellationToken, ValueTask<string>>? credentials, string? assistantBaseUrl, bool? setting)
        => credentials is not null && !string.IsNullOrWhiteSpace(assistantBaseUrl) &&
           (setting ?? !PartsToolNames.IsOff(Environment.GetEnvironmentVariable("ALRIMEX_ASSISTANT_PARTS_TOOLS")));
}
