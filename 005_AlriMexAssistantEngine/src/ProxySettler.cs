using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Client for the proxy's settle endpoint. The engine posts the finished
/// turn report with the session bearer; the proxy answers with the credits
/// left after the turn.
/// </summary>
internal sealed class ProxySettler
{
    /// <summary>
    /// Snake case makes the report's properties go out as, for example, "stop_reason" and
    /// "duration_ms".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;
    private readonly Func<CancellationToken, ValueTask<string>> _credentials;
    private readonly ILogger? _log;

    public ProxySettler(string baseUrl, Func<CancellationToken, ValueTask<string>> credentials,
        HttpMessageHandler? handler = null, ILogger? log = null)
    {
        _credentials = credentials;
        _log = log;
        _http = new HttpClient(handler ?? ProxyHandler.Plain())
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>Credits left after the turn, or <c>null</c> when the settle was not delivered or the credit fields were not parsed.</summary>
    public async Task<int?> SettleAsync(string turnId, TurnReport? report, CancellationToken cancellationToken,
        string? projectId = null)
    {
        try
        {
            // The proxy settles the log entry with the session bearer; without one nothing is sent.
            var bearer = await _credentials(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(bearer)) return null;

            // With no report the proxy still gets a valid JSON body, an empty object.
            var json = report is null ? "{}" : JsonSerializer.Serialize(report, Json);
            // Escaping keeps any turn id within a single path segment.
            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/turns/" + Uri.EscapeDataString(turnId) + "/settle")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // The project tag mirrors the token's workspace claim: defence in depth should the header
            // ever lead and the token lag a switch.
            if (ProxyScope.CleanProjectId(projectId) is { } tag)
                request.Headers.TryAddWithoutValidation("x-alrimex-project", tag);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status counts as not delivered, and only a redirect gets a log line.
            if (!response.IsSuccessStatusCode)
            {
                if (ProxyHandler.RedirectMessage(response, "the settle request") is { } redirect)
                    _log?.LogWarning("{Message}", redirect);
                return null;
            }
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            // A missing "credits" field, or one that is not an Int32, gives null just as a failed
            // send does.
            return doc.RootElement.TryGetProperty("credits", out var c) && c.TryGetInt32(out var v) ? v : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Timeouts surface as TaskCanceledException. Any exception type not listed here
            // propagates to the caller.
            return null;
        }
    }
}
