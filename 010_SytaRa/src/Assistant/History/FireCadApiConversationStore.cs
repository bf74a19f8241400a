using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using SytaRa.Licensing;
using Serilog;

namespace SytaRa.Assistant.History;

/// <summary>
/// The shared conversation store = the Assistant API
/// (<c>/api/designer/conversations</c>), per-user. Service-only: every request
/// carries the license credential as its authorization header. Paging is
/// keyset-based (opaque cursor for lists, <c>beforeSeq</c> for turns).
/// </summary>
public sealed partial class FireCadApiConversationStore : IConversationStore
{
    /// <summary>
    /// Also the turn page size used when opening; a page of exactly this size means more may exist.
    /// </summary>
    public const int MaxPage = 200;     // service cap per page
    /// <summary>
    /// Together with MaxPage this bounds an opened conversation to about 1000 turns.
    /// </summary>
    public const int MaxTurnPages = 5;  // bound RawTurns ≤ ~1000

    /// <summary>One shared client, used when the caller supplies none.</summary>
    private static readonly HttpClient DefaultHttp =
        Http.CredentialHttp.Create(TimeSpan.FromSeconds(20));

    private readonly string _base;              // validated https base WITHOUT trailing slash
    private readonly Func<CancellationToken, ValueTask<string>> _token; // "" = no credential
    /// <summary>
    /// Asks the owner app to re-authenticate after a 401. Returns true if a
    /// re-auth ran, false if none could start; the caller then cannot retry.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>>? _tokenRefused;
    private readonly HttpClient _http;

    public FireCadApiConversationStore(string baseUrl,
        Func<CancellationToken, ValueTask<string>> tokenProvider,
        HttpClient? http = null,
        Func<CancellationToken, Task<bool>>? tokenRefused = null)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentException("Assistant store URL is empty.", nameof(baseUrl));
        // HTTPS is enforced here because every request carries the license credential.
        if (!DesignerIdentityLogic.IsAllowedServiceUrl(baseUrl))
            throw new ArgumentException("Assistant store URL must be HTTPS.", nameof(baseUrl));
        // Trailing slashes are removed so appended paths starting with '/' never form '//'.
        _base = baseUrl.Trim().TrimEnd('/');
        _token = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _http = http ?? DefaultHttp;
        _tokenRefused = tokenRefused;
    }

    public bool SupportsWrites => false; // the Assistant store does not accept turn writes
    public bool SupportsDelete => true;
    public bool SupportsClear => true;

    // ---------------------------------------------------------------- list

    /// <summary>Newest-updated conversations of one project AS SUMMARIES;
    /// <paramref name="before"/> is sent as the cursor.
    /// <paramref name="limit"/> ≤ 0 = 50.</summary>
    public async Task<IReadOnlyList<ConversationSummary>> ListAsync(
        string projectId, DateTimeOffset? before, int limit, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(projectId)) return Array.Empty<ConversationSummary>();
        // Zero or negative means the default page of 50; larger values are clamped to MaxPage in
        // the query, but the Take below still uses the caller's value.
        if (limit <= 0) limit = HistoryService.ListLimit;
        var q = new List<string>
        {
            "projectId=" + Uri.EscapeDataString(projectId),
            "limit=" + Math.Clamp(limit, 1, MaxPage).ToString(CultureInfo.InvariantCulture),
        };
        if (before != null)
            q.Add("cursor=" + Uri.EscapeDataString(
                before.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)));
        var url = _base + "/api/designer/conversations?" + string.Join("&", q);

        using var resp = await SendAuthorizedAsync(HttpMethod.Get, url, ct)
            .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Items from another project are dropped and the rest re-sorted newest-updated first, so
        // the result does not depend on server order.
        var all = ConversationHistoryLogic.ParseSummaries(json);
        // The server scopes by projectId; the client still refuses any item
        // that carries a DIFFERENT projectId (defense in depth). ProjectId is
        // optional on stored conversations, so a missing echo is accepted.
        return all.Where(s => InProject(s, projectId))
            .OrderByDescending(s => s.LastTurnAt).Take(limit).ToList();
    }

    /// <summary>An item is in the project when it carries no/empty ProjectId
    /// or exactly this one (ordinal + exact; never prefix).</summary>
    public static bool InProject(ConversationSummary s, string projectId) =>
        string.IsNullOrEmpty(s.ProjectId) ||
        string.Equals(s.ProjectId, projectId, StringComparison.Ordinal);

    // ---------------------------------------------------------------- open

    /// <summary>Newest turns concatenated oldest-first; a 404 returns what
    /// was gathered so far (null on the first page).
    /// Pages up to <see cref="MaxTurnPages"/>; paging stops when a page is
    /// short or the first seq does not move backwards.</summary>
    public async Task<Conversation?> OpenAsync(
        string projectId, string conversationId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(conversationId)) return null;
        Conversation? merged = null;
        int? before = null;
        for (int page = 0; page < MaxTurnPages; page++)
        {
            // Always ask for full MaxPage pages so a short page reliably signals the end.
            var url = $"{ConvUrl(conversationId)}?turnLimit={MaxPage}"
                    + (before == null ? "" : "&beforeSeq=" + before.Value);
            using var resp = await SendAuthorizedAsync(HttpMethod.Get, url, ct)
                .ConfigureAwait(false);
            // A 404 on a later page keeps the pages already merged rather than discarding them.
            if (resp.StatusCode == HttpStatusCode.NotFound) return merged;
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var page0 = ConversationHistoryLogic.ParseConversation(json);
            // An unparseable page ends paging; whatever was merged so far is returned.
            if (page0 == null) break;
            if (merged == null)
                merged = page0;
            else if (merged.Turns.Count > 0)
            {
                // Only turns strictly older than the current first seq are prepended, e.g. window
                // starting at seq 801 keeps 601..800 from a page 601..800 and drops any overlap.
                int windowSeq = merged.Turns[0].Seq;
                merged.Turns.InsertRange(0,
                    page0.Turns.Where(t => t.Seq < windowSeq)); // older only: no overlap
            }
            // A page shorter than MaxPage means the server had nothing older; an empty merged list
            // leaves no seq to page from.
            if (page0.Turns.Count < MaxPage || merged.Turns.Count == 0) break; // short page = complete window
            int firstSeq = merged.Turns[0].Seq;
            // Stop when the oldest seq is 1 (nothing older exists) or did not move below the
            // previous beforeSeq, so a server that ignores the cursor cannot loop us through the
            // same window.
            if (firstSeq <= 1 || (before != null && firstSeq >= before.Value)) break; // gap/protocol guard
            before = firstSeq;
        }
        // A first seq above 1 means older turns were not fetched, either from the MaxTurnPages
        // bound (5 × 200 = 1000 turns) or a guard stop.
        if (merged != null && merged.Turns.Count > 0 && merged.Turns[0].Seq > 1)
            Log.Information("Assistant open truncated: {Id} showing {Shown}/{Total} turns",
                conversationId, merged.Turns.Count, merged.TurnCount);
        return merged;
    }

    /// <summary>The service does not accept single-turn writes.</summary>
    public Task PutTurnAsync(string projectId, string conversationId, string title,
        TurnRecord turn, CancellationToken ct) =>
        throw new NotSupportedException(
            "Assistant store writes are conversation-granular; paged PUT is forbidden.");

    // -------------------------------------------------- delete / clear

    /// <summary>DELETE <c>/{id}</c>. A 404 returns false; any other failure
    /// status throws.</summary>
    public async Task<bool> DeleteAsync(string projectId, string conversationId,
        CancellationToken ct)
    {
        // A blank id returns false without a request, the same as not found.
        if (string.IsNullOrWhiteSpace(conversationId)) return false;
        using var resp = await SendAuthorizedAsync(HttpMethod.Delete,
            ConvUrl(conversationId), ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary><c>DELETE /api/designer/conversations?projectId=…</c>
    /// (NO path segment); the body reports the deleted count.</summary>
    public async Task<int> ClearProjectAsync(string projectId, CancellationToken ct)
    {
        // A blank project id returns 0 without a request; this keeps the clear from being sent
        // without a project scope.
        if (string.IsNullOrWhiteSpace(projectId)) return 0;
        // The clear uses the collection URL with a query, not a conversation path segment.
        var url = _base + "/api/designer/conversations?projectId=" + Uri.EscapeDataString(projectId);
        using var resp = await SendAuthorizedAsync(HttpMethod.Delete, url, ct)
            .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var deleted = ConversationHistoryLogic.ParseDeletedCount(json);
        Serilog.Log.Information("Assistant clear {Project}: {Deleted} conversation(s) soft-deleted",
            projectId, deleted);
        return deleted;
    }

    // IConversationStore.ClearAsync — project-scoped (no global clear).
    public Task ClearAsync(string projectId, CancellationToken ct) =>
        ClearProjectAsync(projectId, ct);

    // -------------------------------------------------------------- wire

    /// <summary>The id is opaque and must round-trip exactly.</summary>
    private string ConvUrl(string conversationId) =>
        _base + "/api/designer/conversations/" + Uri.EscapeDataString(conversationId.Trim());

    /// <summary>
    /// One request with the current credential. No credential →
    /// <see cref="ConversationStoreUnauthorizedException"/>. 403 → the
    /// forbidden exception read from the response. 401 → the owner app may
    /// re-authenticate once; a fresh, different credential is retried once,
    /// otherwise (or on a second 401) the request fails unauthorized.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedAsync(HttpMethod method,
        string url, CancellationToken ct)
    {
        // A null from the provider is treated like an empty string: no credential, no request
        // sent.
        string token = await _token(ct).ConfigureAwait(false) ?? "";
        if (string.IsNullOrEmpty(token))
            throw new ConversationStoreUnauthorizedException(
                "No Designer license credential available.");
        var resp = await SendOnceAsync(method, url, token, ct).ConfigureAwait(false);
        // 403 is not retried with a fresh credential; the forbidden exception built from the body
        // is thrown as is.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
        {
            var denied = await ReadForbiddenAsync(resp, ct).ConfigureAwait(false);
            throw denied;
        }

        if (resp.StatusCode != HttpStatusCode.Unauthorized) return resp;
        // The 401 response is disposed before re-authenticating because it is never returned.
        resp.Dispose();

        // 401: ask the owner app for a FRESH token once; retry once with it.
        bool retry = _tokenRefused != null
            && await _tokenRefused(ct).ConfigureAwait(false);
        string? fresh = null;
        if (retry)
        {
            fresh = await _token(ct).ConfigureAwait(false);
            retry = !string.IsNullOrEmpty(fresh);
        }
        // Retry only when the host re-authenticated and produced a non-empty credential that
        // differs from the refused one; resending the same value would just draw the same 401.
        if (retry && fresh != token)
        {
            resp = await SendOnceAsync(method, url, fresh!, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                var deniedAgain = await ReadForbiddenAsync(resp, ct).ConfigureAwait(false);
                throw deniedAgain;
            }
            if (resp.StatusCode != HttpStatusCode.Unauthorized) return resp;
            resp.Dispose();
        }
        throw new ConversationStoreUnauthorizedException(
            "Designer license credential was refused.");
    }

    /// <summary>Sends one request with the given credential; redirects are
    /// never followed — they are logged (host only) and rejected.</summary>
    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method,
        string url, string token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue(
            DesignerCredential.Scheme, token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Redirects are rejected so the credential header is never carried to another host; only
        // the host is logged, not the full target.
        if (Http.CredentialHttp.IsRedirect(resp))
        {
            int status = (int)resp.StatusCode;
            Log.Warning("Conversation store: {Status} redirect refused (host {Host}).",
                status, Http.CredentialHttp.RedirectHost(resp));
            // Dispose before throwing, since the caller never receives this response.
            resp.Dispose();
            throw new HttpRequestException($"Redirect rejected (HTTP {status}).",
                null, (HttpStatusCode)status);
        }
        return resp;
    }
}
