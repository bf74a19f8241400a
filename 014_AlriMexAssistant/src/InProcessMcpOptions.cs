using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlriMex.Assistant;

/// <summary>
/// Options for hosting FireCAD.Mcp in-process.
/// </summary>
public sealed class InProcessMcpOptions
{
    /// <summary>The host's already-open connection. Leave null to open none at start.</summary>
    public string? ProjectConnectionString { get; set; }
    /// <summary>The licence key passed to the licence gate.</summary>
    public string? LicenseKey { get; set; }
    /// <summary>A licence feature the host has already verified; when set, the licence gate is built as verified by the host.</summary>
    public string? HostLicenseFeature { get; set; }
    /// <summary>The MCP server name passed to the licence gate.</summary>
    public string? McpServer { get; set; }
    /// <summary>Optional code corpus directory.</summary>
    public string? CorpusPath { get; set; }
    /// <summary>Extra server instructions appended to the built-in instructions.</summary>
    public string? ExtraInstructions { get; set; }
    /// <summary>Extra service registrations, applied before the MCP server is added.</summary>
    public Action<IServiceCollection>? ConfigureServices { get; set; }
    /// <summary>Additional assemblies whose tools and resources are registered alongside the built-in ones.</summary>
    public List<System.Reflection.Assembly> ToolAssemblies { get; } = [];
    /// <summary>Supplies the bearer key for the server-owned tool providers.</summary>
    public Func<CancellationToken, ValueTask<string?>>? CredentialProvider { get; set; }
    /// <summary>Base URL of the server-owned tool providers.</summary>
    public string? AssistantBaseUrl { get; set; }
    /// <summary>Registers the part tools explicitly (true) or not (false); null leaves the decision to the part tools' own check.</summary>
    public bool? PartsTools { get; set; }
    /// <summary>Test injection: the handler under the parts HTTP client.</summary>
    public HttpMessageHandler? PartsTransport { get; set; }
    /// <summary>Registers the knowledge tools explicitly (true) or not (false); null leaves the decision to the knowledge tools' own check.</summary>
    public bool? KnowledgeTools { get; set; }
    /// <summary>The running product's version, passed to the knowledge client.</summary>
    public string? FireCadVersion { get; set; }
    /// <summary>Test injection: the handler under the knowledge HTTP client.</summary>
    public HttpMessageHandler? KnowledgeTransport { get; set; }
    /// <summary>Optional logger factory (null-logging when omitted).</summary>
    public ILoggerFactory? LoggerFactory { get; set; }
}
