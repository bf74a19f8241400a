using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlriMex.Bridge.Project;

/// <summary>
/// Gates the Bridge tools: every tool needs a license with the AlriMex MCP feature,
/// and the licensing server decides whether a license has it.
///
/// <para>On a check the bridge sends the license key and reads back yes/no plus the
/// reason. A yes is kept for 24 h, so normal tool calls cost no round trip, and is
/// then revalidated with one request. A yes is also stored in
/// <c>%LOCALAPPDATA%\FireCAD MCP\license.json</c>. When the server cannot be
/// reached:</para>
///
/// <list type="bullet">
/// <item>with a same-key yes stored in the last 7 days: allow (the grace window);</item>
/// <item>with no usable record: refuse.</item></list>
/// </summary>
public sealed class LicenseGate
{
    public const string DefaultServer = "https://license-server.example";

    /// <summary>
    /// How long a server yes lasts before the next request.
    /// </summary>
    private static readonly TimeSpan Recheck = TimeSpan.FromHours(24);
    /// <summary>
    /// How old a stored same-key yes may be and still allow use while the server is unreachable.
    /// </summary>
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlriMex MCP", "license.json");

    private readonly string? _key;
    private readonly string _server;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly SemaphoreSlim _lock = new(1, 1);
    private DateTime _lastOk = DateTime.MinValue;
    private string? _company;
    private long? _licenseId;
    // Set when the AlriMex desktop app verified the license itself and launched
    // the bridge; the bridge then makes no licensing request.
    private string? _hostFeature;

    public LicenseGate() : this(null, null) { }

    /// <param name="licenseKey">Explicit licence key (e.g. from configuration).
    /// Falls back to the <c>ALRIMEX_LICENSE_KEY</c> environment variable.</param>
    /// <param name="server">Licensing server. Falls back to the
    /// <c>ALRIMEX_MCP_SERVER</c> environment variable, then <see cref="DefaultServer"/>.</param>
    public LicenseGate(string? licenseKey, string? server)
    {
        // The key is trimmed and upper-cased, so the request and the stored hash see the same form
        // however it was typed.
        _key = (licenseKey ?? Environment.GetEnvironmentVariable("ALRIMEX_LICENSE_KEY"))?.Trim().ToUpperInvariant();
        // The trailing slash is dropped so appending "/mcp/bridge/authorize" gives exactly one
        // slash.
        _server = (server ?? Environment.GetEnvironmentVariable("ALRIMEX_MCP_SERVER") ?? DefaultServer).TrimEnd('/');
        _http.DefaultRequestHeaders.Add("X-AlriMex-Bridge", "0.3.1");
    }

    /// <summary>Gate that trusts the AlriMex app's own verification (it passed
    /// the proven feature on the command line); the bridge makes no licensing
    /// request of its own.</summary>
    public static LicenseGate VerifiedByHost(string feature, string? licenseKey, string? server)
        => new(licenseKey, server) { _hostFeature = feature };

    /// <summary>True when the AlriMex app verified the licence and launched us.</summary>
    public bool HostVerified => _hostFeature is not null;

    public string? Key => _key;
    public string Server => _server;

    /// <summary>One-line description of the stored authorization, for --status.</summary>
    public string Summary => _hostFeature is { } feature
        ? $"licensed by AlriMex (feature {feature})"
        : _lastOk == DateTime.MinValue
            ? "not yet authorized"
            : $"authorized (license {_licenseId}, {_company ?? "company not recorded"}, checked {_lastOk:yyyy-MM-dd HH:mm})";

    /// <summary>null when the bridge may run, otherwise the refusal to show the user.</summary>
    public string? Check()
    {
        // A host-verified gate never contacts the server and never reads the stored record.
        if (_hostFeature is not null)
            return null;
        if (string.IsNullOrWhiteSpace(_key))
            return "The AlriMex Bridge has no license key. Reinstall the bridge bundle and enter your AlriMex license key when Claude Desktop asks for it (Settings > Extensions > AlriMex Bridge > Configure).";
        // Fast path without the lock while a yes is under 24 h old.
        if (DateTime.UtcNow - _lastOk < Recheck)
            return null;
        // The check is repeated after taking the lock, so concurrent callers that waited do not
        // each send a request.
        _lock.Wait();
        try
        {
            if (DateTime.UtcNow - _lastOk < Recheck)
                return null;
            try
            {
                // Called synchronously; the HttpClient's 15 s timeout bounds how long this blocks.
                using var resp = _http.PostAsync(_server + "/mcp/bridge/authorize",
                    new FormUrlEncodedContent(new Dictionary<string, string> { ["license_key"] = _key! }))
                    .GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                JsonElement j;
                try { j = JsonSerializer.Deserialize<JsonElement>(body); }
                catch (JsonException)
                {
                    // Not JSON: an HTML error page or a proxy answering for the server.
                    return $"The AlriMex MCP server at {_server} did not recognise the bridge authorization request (HTTP {(int)resp.StatusCode}). Check the server address in the bridge settings, or ask AlriMex Support.";
                }
                // A grant needs both a success status and a JSON literal true for "authorized".
                if (resp.IsSuccessStatusCode && j.TryGetProperty("authorized", out var a) && a.ValueKind == JsonValueKind.True)
                {
                    _lastOk = DateTime.UtcNow;
                    // A missing or non-integer license_id is stored as null.
                    _licenseId = j.TryGetProperty("license_id", out var li) && li.TryGetInt64(out var l) ? l : null;
                    _company = j.TryGetProperty("company", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                    WriteCache();
                    return null;
                }
                // The server's reason is used when it is given, otherwise the HTTP status.
                var why = j.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                    ? r.GetString() : $"HTTP {(int)resp.StatusCode}";
                // Dropping the stored record as well means a refused key also loses the offline
                // grace.
                _lastOk = DateTime.MinValue;   // a refusal clears any earlier authorization
                TryDeleteCache();
                return $"The AlriMex Bridge is not authorized for this license: {why} The bridge stays disabled until the license carries the AlriMex MCP feature (AlriMex Support can enable it). Server: {_server}";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only network failures and timeouts reach this fallback. A refusal or a non-JSON
                // answer never does.
                var cached = ReadCache();
                // The record holds only a hash of the key, so a record written under a different
                // key does not match.
                if (cached is not null && cached.KeyHash == Hash(_key)
                    && DateTime.UtcNow - cached.CheckedAt < OfflineGrace)
                {
                    // The 24 h window restarts now, but CheckedAt in the record is not updated, so
                    // the 7 days still count from the last online yes.
                    _lastOk = DateTime.UtcNow;
                    _licenseId = cached.LicenseId;
                    _company = cached.Company;
                    return null;
                }
                return $"The AlriMex Bridge could not reach AlriMex licensing at {_server} ({ex.GetType().Name}) and has no recent authorization on this machine. Connect to the internet and try again.";
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private void WriteCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // Only the SHA-256 hex of the key is written, never the key itself.
            File.WriteAllText(CachePath, JsonSerializer.Serialize(new Cache(Hash(_key!), DateTime.UtcNow, _licenseId, _company)));
        }
        catch { /* cache is a convenience; the grace window just will not apply next time */ }
    }

    private static Cache? ReadCache()
    {
        // A missing, unreadable or malformed record counts as no record.
        try { return File.Exists(CachePath) ? JsonSerializer.Deserialize<Cache>(File.ReadAllText(CachePath)) : null; }
        catch { return null; }
    }

    private static void TryDeleteCache()
    {
        try { if (File.Exists(CachePath)) File.Delete(CachePath); }
        catch { }
    }

    private static string Hash(string key) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));

    private sealed record Cache(string KeyHash, DateTime CheckedAt, long? LicenseId, string? Company);
}
