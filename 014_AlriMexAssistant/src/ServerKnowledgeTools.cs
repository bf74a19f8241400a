using System.Reflection;
using AlriMex.API.Mcp.Knowledge;
using AlriMex.API.Mcp.Tools;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AlriMex.Assistant;

/// <summary>
/// What the server answered: the text it wrote and whether that text is an error.
/// </summary>
public readonly record struct ServerKnowledgeAnswer(string Text, bool IsError);

/// <summary>
/// Asks the server's knowledge tools with the caller's session token. The body is the
/// arguments as the editor sent them; the answer is the text the server wrote, or null
/// when the server could not be asked or gave no usable answer.
/// </summary>
public sealed class ServerKnowledgeClient
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<CancellationToken, ValueTask<string>> _credentials;
    private readonly string? _alriMexVersion;

    public ServerKnowledgeClient(string assistantBaseUrl, Func<CancellationToken, ValueTask<string>> credentials,
        HttpMessageHandler? transport = null, string? alriMexVersion = null)
    {
        // Trailing slashes are removed so that appending a tool path, which is then joined
        // directly, does not produce a double slash.
        _baseUrl = assistantBaseUrl.TrimEnd('/');
        _credentials = credentials;
        _alriMexVersion = KnowledgeAudience.HeaderValue(alriMexVersion);
        // Redirects are not followed, so the bearer token is only ever sent to the base URL that
        // passed the safety check, never to a host a response points to.
        _http = new HttpClient(transport ?? new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout
        };
    }

    /// <summary>
    /// Whether a destination may receive the token: https, or plain http only on the
    /// loopback address.
    /// </summary>
    public static bool IsSafeBaseUrl(string? assistantBaseUrl)
        => Uri.TryCreate(assistantBaseUrl?.Trim(), UriKind.Absolute, out var url) &&
           (url.Scheme == Uri.UriSchemeHttps ||
            (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback));

    public async Task<ServerKnowledgeAnswer?> CallAsync(string tool,
        IEnumerable<KeyValuePair<string, System.Text.Json.JsonElement>>? arguments,
        CancellationToken ct)
    {
        string? token;
        // A failure to get credentials counts as no token and leads to the bundled fallback; only
        // a cancellation the caller asked for is let through.
        try { token = await _credentials(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { token = null; }
        // Without a token nothing is sent; null tells the caller to answer from the bundled copy.
        if (string.IsNullOrWhiteSpace(token)) return null;

        System.Text.Json.Nodes.JsonObject body = new();
        try
        {
            // Each argument is copied as the editor sent it; a value that cannot be turned into a
            // JSON node gives null, so the bundled copy answers instead of sending a partial body.
            if (arguments is not null)
                foreach (var (name, value) in arguments)
                    body[name] = System.Text.Json.Nodes.JsonValue.Create(value);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.Text.Json.JsonException) { return null; }

        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + KnowledgeToolNames.PathOf(tool))
        {
            Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The editor's version, when known, goes with the request.
        if (_alriMexVersion is not null)
            request.Headers.TryAddWithoutValidation("x-alrimex-version", _alriMexVersion);

        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A success without a string "text" property is not a usable answer and yields null,
            // so the bundled copy answers.
            if (response.IsSuccessStatusCode)
            {
                var text = Read(json, "text");
                return text is null ? null : new ServerKnowledgeAnswer(text, IsError(json));
            }
            // A 429 carries the server's own message about the limit; it is passed on as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests &&
                Read(json, "error", "message") is { } quota)
                return new ServerKnowledgeAnswer(quota, IsError: true);
            // Any other failed status yields null and the bundled copy answers; only a 429 with a
            // message reaches the user from the server.
            return null;
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The server could not be reached in time; the caller falls back.
            return null;
        }
    }

    /// <summary>
    /// Whether the body carries is_error set to true; a body without it, or one that is
    /// not JSON, is not an error.
    /// </summary>
    private static bool IsError(string json)
    {
        try
        {
            // Parsing again here is separate from Read; a body whose is_error is missing or not
            // the literal true counts as a normal answer.
            var root = System.Text.Json.JsonDocument.Parse(json).RootElement;
            return root.TryGetProperty("is_error", out var flag) &&
                   flag.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>The string at the given property path, or null when it is not there.</summary>
    private static string? Read(string json, params string[] path)
    {
        try
        {
            System.Text.Json.JsonElement node = System.Text.Json.JsonDocument.Parse(json).RootElement;
            foreach (var name in path)
            {
                // Each step needs an object holding the named property; for example
                // "error","message" reads {"error":{"message":"..."}} and gives null when "error"
                // is a string.
                if (node.ValueKind != System.Text.Json.JsonValueKind.Object || !node.TryGetProperty(name, out node))
                    return null;
            }
            return node.ValueKind == System.Text.Json.JsonValueKind.String ? node.GetString() : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>
/// A local tool whose call is decided at call time: the server first, the bundled copy
/// when the server does not answer.
/// </summary>
public sealed class ServerFirstKnowledgeTool(McpServerTool local, ServerKnowledgeClient client, ILogger log)
    : DelegatingMcpServerTool(local)
{
    public const string ServerSource = "server";
    public const string BundledSource = "bundled";

    public override async ValueTask<CallToolResult> InvokeAsync(RequestContext<CallToolRequestParams> request,
        CancellationToken cancellationToken = default)
    {
        var name = ProtocolTool.Name;
        // The server is asked by the local tool's own name, so server and bundled copy must use
        // the same tool names.
        var served = await client.CallAsync(name, request.Params?.Arguments, cancellationToken).ConfigureAwait(false);
        if (served is { } answer)
        {
            log.LogInformation("Knowledge tool {Tool} answered by the {Source}", name, ServerSource);
            return new CallToolResult { Content = [new TextContentBlock { Text = answer.Text }], IsError = answer.IsError };
        }
        log.LogInformation("Knowledge tool {Tool} answered by the {Source} copy (the server did not answer)", name, BundledSource);
        // Falls back to the wrapped local tool with the same request, so the user gets an answer
        // even when the server is unreachable, rate-limited without a message, or refuses the
        // call.
        return await base.InvokeAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The public static tool methods of SupportTools and CodeTools.
    /// </summary>
    public static IEnumerable<System.Reflection.MethodInfo> Methods()
        => new[] { typeof(SupportTools), typeof(CodeTools) }
            .SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            .Where(m => m.GetCustomAttribute<McpServerToolAttribute>() is not null);

    /// <summary>
    /// Whether to serve them: credentials and a safe assistant base URL are required. The
    /// setting decides when it is written; when it is not, the environment variable does,
    /// and the tools are on unless it says off.
    /// </summary>
    public static bool Wanted(Func<CancellationToken, ValueTask<string>>? credentials, string? assistantBaseUrl, bool? setting)
        => credentials is not null && ServerKnowledgeClient.IsSafeBaseUrl(assistantBaseUrl) &&
           (setting ?? !PartsToolNames.IsOff(Environment.GetEnvironmentVariable("ALRIMEX_ASSISTANT_KNOWLEDGE_TOOLS")));
}
