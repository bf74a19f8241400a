using System.Text.Json;
using AlriMex.Assistant.Contract.Routing;

namespace AlriMex.Assistant.Contract;

/// <summary>
/// One code or standard the open project is designed to, from its project properties.
/// </summary>
public sealed record AssistantProjectCode(string Document, string Edition, string? Category = null);

/// <summary>
/// A file sent with a question.
/// </summary>
public sealed record AssistantAttachment(string FileName, string MediaType, byte[] Data)
{
    public static readonly IReadOnlyList<string> SupportedMediaTypes =
        ["application/pdf", "image/png", "image/jpeg", "image/gif", "image/webp", "text/plain"];
}

/// <summary>
/// A tool the host (the CAD plug-in) hands the engine: its name, description, JSON input schema,
/// and the call that runs it with the arguments as a JSON object and returns its text.
/// </summary>
public sealed class AssistantHostTool
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string InputSchema { get; init; } = "{\"type\":\"object\"}";
    public Func<JsonElement, CancellationToken, Task<string>> InvokeAsync { get; init; } = null!;
}

/// <summary>
/// How an engine is started: the model service, the tools the host adds, and the host's hooks.
/// </summary>
public sealed class AssistantEngineOptions
{
    /// <summary>The tools always shown to the model when tool search defers the rest.</summary>
    public static readonly IReadOnlyList<string> DefaultCoreTools =
        ["firecad_project_status", "firecad_project_query", "firecad_project_schema"];

    public string? ApiKey { get; set; }
    public string? BaseUrl { get; set; }
    public string Model { get; set; } = "claude-sonnet-4-5";
    public int MaxOutputTokens { get; set; } = 8192;
    public int MaxToolRounds { get; set; } = 25;
    public int Retries { get; set; } = 3;
    public string? SystemPrompt { get; set; }
    public bool ToolSearch { get; set; }
    public IReadOnlyList<string>? CoreTools { get; set; }
    public IReadOnlyList<AssistantHostTool> HostTools { get; set; } = [];
    public Func<IReadOnlyList<AssistantProjectCode>?>? ProjectCodesProvider { get; set; }
    public TimeSpan? ToolTimeout { get; set; }
    public AssistantLogSink? LogSink { get; set; }

    // The project and licence the bridge tools work with.
    public string? ProjectConnectionString { get; set; }
    public string? LicenseKey { get; set; }
    public string? HostLicenseFeature { get; set; }
    public string? McpServer { get; set; }
    public string? CorpusPath { get; set; }

    // The assistant service behind the knowledge, parts and feedback calls, and the session bearer.
    public string? AssistantBaseUrl { get; set; }
    public Func<CancellationToken, ValueTask<string?>>? CredentialProvider { get; set; }
    public AssistantLogLevel LogLevel { get; set; } = AssistantLogLevel.Information;
}

/// <summary>
/// How a turn ended.
/// </summary>
public sealed class AssistantTurnResult
{
    public AssistantStopReason StopReason { get; init; }
    public string Answer { get; init; } = "";
    public string? Error { get; init; }
    public string? TurnId { get; init; }
    public int ToolCalls { get; init; }
    // The conversation keeps what the turn did, even though it stopped early.
    public bool WorkKept { get; init; }
}
