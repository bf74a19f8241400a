/*
 * Performs one authenticated HTTP GET per part lookup and turns every outcome into a string for
 * the caller. The query string is built from up to three key/value pairs, and blank values or null
 * keys are dropped. It fetches a bearer key first, and a missing key returns the sign-in text
 * without any request. The body's text field is returned on success and an error message on
 * refusal. Network failures and timeouts produce the offline text, and only cancellation by the
 * caller escapes as an exception.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace AlriMex.Assistant;

/// <summary>
/// Client for the FireCAD server's part-knowledge provider: one authenticated GET per lookup (facts, compatibility).
/// The response text is passed through unchanged.
/// </summary>
public sealed class PartsKnowledgeClient
{
    /// <summary>No key: answer from the catalog tools and the datasheet link.</summary>
    public const string SignInText = "Part document facts need you to be signed in to FireCAD. Answer from the catalog tools and the datasheet link.";
    /// <summary>No connection: do not claim a sheet value is wrong or missing.</summary>
    public const string OfflineText = "Part document facts need an internet connection and the FireCAD server did not answer. Answer from the catalog tools and the datasheet link, and say the document facts could not be read.";
    /// <summary>How long a lookup may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// One client per instance, with a 20-second timeout applied to every lookup.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<CancellationToken, ValueTask<string?>> _credentials;

    public PartsKnowledgeClient(string assistantBaseUrl, Func<CancellationToken, ValueTask<string?>> credentials, HttpMessageHandler? transport = null)
    {
        _baseUrl = assistantBaseUrl.TrimEnd('/');
        _credentials = credentials;
        // With redirects off, a 3xx response comes back as a non-success status and yields the
        // refusal text rather than being followed.
        _http = new HttpClient(transport ?? new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = Timeout };
    }

    /// <summary>
    /// A blank section is dropped from the query, so the server receives only part_no and
    /// manufacturer.
    /// </summary>
    public Task<string> FactsAsync(string partNo, string manufacturer, string section, CancellationToken ct) =>
        GetAsync("/v1/parts/facts",
            ("part_no", partNo), ("manufacturer", manufacturer), ("section", section), ct);

    /// <summary>
    /// The third pair has a null key and is always filtered out, so only part_a and part_b reach
    /// the server.
    /// </summary>
    public Task<string> CompatibilityAsync(string partA, string partB, CancellationToken ct) =>
        GetAsync("/v1/parts/compatibility", ("part_a", partA), ("part_b", partB), (null!, null!), ct);

    private async Task<string> GetAsync(
        string path, (string Key, string Value) a, (string Key, string Value) b, (string Key, string Value) c, CancellationToken ct)
    {
        string? key;
        // A credential provider that throws is treated as having no key. Cancellation is still
        // rethrown to the caller.
        try { key = await _credentials(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { key = null; }
        if (string.IsNullOrWhiteSpace(key))
            return SignInText;

        // Values are trimmed and escaped. For example, part_no " A 1 ", a blank manufacturer and
        // section "x" give "part_no=A%201&section=x".
        var query = string.Join("&", new[] { a, b, c }
            .Where(p => p.Key is not null && !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value.Trim())));
        using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path + "?" + query);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A success body without a string "text" field still yields the offline text. A
            // refusal prefers the server's error.message and otherwise names the HTTP status code.
            return response.IsSuccessStatusCode
                ? Read(body, "text") ?? OfflineText
                : Read(body, "error", "message") ?? $"The FireCAD server refused the part lookup (HTTP {(int)response.StatusCode}). Answer from the catalog tools and the datasheet link.";
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // A timeout surfaces as TaskCanceledException while the caller's token is not
            // cancelled, so it lands here alongside connection failures.
            return OfflineText;
        }
    }

    /// <summary>
    /// Walks the path through nested objects. On {"error":{"message":"m"}}, Read(body, "error",
    /// "message") gives "m", while {"error":"m"} or invalid JSON gives null.
    /// </summary>
    private static string? Read(string json, params string[] path)
    {
        try
        {
            var cur = JsonDocument.Parse(json).RootElement;
            foreach (var p in path)
                if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(p, out cur))
                    return null;
            return cur.ValueKind == JsonValueKind.String ? cur.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
