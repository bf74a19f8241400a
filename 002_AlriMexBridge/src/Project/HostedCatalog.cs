/*
 * Fetches catalog parts by part number from a remote catalog server over HTTP. The server address,
 * licence key and host-verified flag are copied from the LicenseGate once, at construction.
 * FetchParts either returns the server's JSON export deserialized into Export, or an error string.
 * Network failures, timeouts and unreadable JSON come back as error text rather than as
 * exceptions.
 */
using System.Collections;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace AlriMex.Bridge.Project;

/// <summary>
/// Fetches standard-catalog parts, named by part number, from the FireCAD catalog server when the
/// bridge runs outside FireCAD.
/// </summary>
public sealed class HostedCatalog
{
    private readonly string _server;
    private readonly string? _key;
    private readonly bool _hostVerified;
    /// <summary>
    /// A request that runs past this timeout raises TaskCanceledException, which FetchParts
    /// catches.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public HostedCatalog(LicenseGate gate)
    {
        _server = gate.Server;
        _key = gate.Key;
        _hostVerified = gate.HostVerified;
        // Headers are set once on the shared client, so every request carries them. The licence
        // header is added only when a key is present.
        _http.DefaultRequestHeaders.Add("X-FireCAD-Bridge", "0.3.1");
        if (!string.IsNullOrEmpty(_key)) _http.DefaultRequestHeaders.Add("X-FireCAD-License", _key);
    }

    /// <summary>
    /// Mirrors the server's export JSON. It is read case-insensitively, so property casing in the
    /// response does not matter.
    /// </summary>
    public sealed record Export(List<string> Requested, List<string> Found, List<string> Missing,
        Dictionary<string, List<Dictionary<string, JsonElement>>> Tables,
        Dictionary<string, List<string>> BinaryColumns, string Note);

    public (Export? Export, string? Error) FetchParts(IEnumerable<string> partNos, string? manufacturer)
    {
        // Inside FireCAD the catalog is here; there is nothing to fetch, so say where the parts are.
        if (_hostVerified)
            return (null, "In FireCAD, standard-catalog parts are added with firecad_project_add_catalog_parts, which copies them from FireCAD's own master database. Use that tool.");

        // All part numbers go into a single parameter, joined by '|' and then escaped. For
        // example, "A1" and "B 2" become part_no=A1%7CB%202. The manufacturer parameter is added
        // only when it is not blank.
        var url = _server + "/mcp/bridge/parts/export?part_no=" + Uri.EscapeDataString(string.Join('|', partNos))
                + (string.IsNullOrWhiteSpace(manufacturer) ? "" : "&manufacturer=" + Uri.EscapeDataString(manufacturer!));
        try
        {
            // Blocks on the async calls, so FetchParts stays synchronous for its callers.
            using var response = _http.GetAsync(url).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    var refusal = JsonSerializer.Deserialize<JsonElement>(body);
                    // Prefers the server's "reason" field. Otherwise it falls back to at most the
                    // first 200 characters of the raw body.
                    var reason = refusal.TryGetProperty("reason", out var r) ? r.GetString() : body[..Math.Min(200, body.Length)];
                    return (null, $"The FireCAD catalog server refused the request (HTTP {(int)response.StatusCode}): {reason}");
                }
                catch (JsonException) { return (null, $"The FireCAD catalog server answered HTTP {(int)response.StatusCode} without a readable body. Check the server address in the bridge settings."); }
            }
            var export = JsonSerializer.Deserialize<Export>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A body of literal JSON null deserializes to null and is reported as an empty export.
            return export is null ? (null, "Empty export.") : (export, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (null, $"Could not reach the FireCAD catalog server at {_server} ({e.GetType().Name}). Adding parts from the standard catalog needs an internet connection.");
        }
        catch (JsonException)
        {
            return (null, "The FireCAD catalog server returned an export that could not be read. Check the server address in the bridge settings.");
        }
    }

}
