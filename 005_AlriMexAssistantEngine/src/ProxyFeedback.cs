/*
 * Posts a thumbs up or down for a turn to the proxy's v1/feedback endpoint, authenticating with a
 * session bearer from the credentials callback or, failing that, an API key header. The
 * constructor builds one HttpClient with a 20-second timeout that every send reuses. SendAsync
 * reports acceptance as a bool: a credential failure, missing authentication, a transport error or
 * a TaskCanceledException all yield false.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Records a thumbs up/down on the proxy, keyed by a turn id. A failed send is
/// swallowed: the vote is best-effort and must not surface as a chat error.
/// </summary>
internal sealed class ProxyFeedback
{
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, ValueTask<string>>? _credentials;
    private readonly string? _apiKey;
    private readonly ILogger? _log;

    public ProxyFeedback(string baseUrl, Func<CancellationToken, ValueTask<string>>? credentials, string? apiKey,
        HttpMessageHandler? handler = null, ILogger? log = null)
    {
        _credentials = credentials;
        _apiKey = apiKey;
        _log = log;
        // The base URL gets exactly one trailing slash so the relative "v1/feedback" resolves
        // under its path; without it, the last path segment would be replaced.
        _http = new HttpClient(handler ?? ProxyHandler.Plain())
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>Returns whether the vote was accepted; a rejection leaves the chat unchanged.</summary>
    public async Task<bool> SendAsync(string turnId, bool helpful, string? comment, CancellationToken cancellationToken)
    {
        try
        {
            // A blank or whitespace-only comment is sent as JSON null; for example, helpful false
            // with comment "  " gives rating "down" and comment null.
            var json = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["turn_id"] = turnId,
                ["rating"] = helpful ? "up" : "down",
                ["comment"] = string.IsNullOrWhiteSpace(comment) ? null : comment,
            });

            using var request = new HttpRequestMessage(HttpMethod.Post, "v1/feedback")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("x-alrimex-engine", ProxyHandler.EngineVersion);
            // The bearer takes precedence over the API key; with neither, nothing is sent and the
            // vote is not accepted.
            string? bearer = null;
            if (_credentials is not null)
            {
                try { bearer = await _credentials(cancellationToken).ConfigureAwait(false); }
                catch (Exception) { return false; }      // no session — the vote is session-scoped
            }

            if (!string.IsNullOrEmpty(bearer))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            }
            else if (!string.IsNullOrEmpty(_apiKey))
            {
                request.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
            }
            else
            {
                return false;
            }

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A message from RedirectMessage is only logged, and the result still rests on the
            // status code alone.
            if (ProxyHandler.RedirectMessage(response, "the feedback request") is { } redirect)
                _log?.LogWarning("{Message}", redirect);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
