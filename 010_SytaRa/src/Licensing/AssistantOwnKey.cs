using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SytaRa.Http;

using Serilog;

namespace SytaRa.Licensing;

/// <summary>
///     The Assistant's OWN Claude API key – "Budget → Own Claude API key" (architecture §11,
///     #1771).
/// </summary>
/// <remarks>
///     Changes the business model underneath the other two (#1757/#1770): with a key in hand the
///     Assistant runs IN PROCESS against Anthropic and the MCP server drops out – see
///     <c>InProcessClaudeTransport</c> (#1772). Storage is DPAPI <c>CurrentUser</c>, the same
///     scope the sign-in session uses, so another Windows account on the machine sees ciphertext
///     it cannot open – meaning the key does NOT survive a reinstall under a different Windows
///     user. That is the documented cost of the protection real users can sensibly read.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class AssistantOwnKey
{
    /// <summary>Bumps on every change. The in-process transport cannot see a key that is saved
    ///     while a conversation runs, because the offer flow only ever sees that Claude's flag
    ///     is stale (<see cref="ClaudeConnector.StaleCommand"/>) – never WHY. It watches this
    ///     version instead, and replaces the conversation the first times the value it set is
    ///     not the value there.</summary>
    public static int Version { get; private set; }

    /// <summary>One save at a time, and one read – the same four-line race the connector
    ///     settings had once: an interleaved cache store could drop the key, or resurrect one
    ///     that was just deleted. The file is only dozens of bytes, so a lock is cheaper than
    ///     any ordering cleverness.</summary>
    private static readonly object Gate = new();

    /// <summary>Null → not yet read this run; everything goes through <see cref="Load"/>.</summary>
    private static Settings? _cache;

    /// <summary>
    /// Save and Load must use these same bytes; a change makes every existing file undecryptable,
    /// and it then reads as no key.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlriMex.AssistantOwnKey");

    /// <summary>
    /// One shared client for every validation, with a 20-second timeout passed to
    /// CredentialHttp.Create.
    /// </summary>
    private static readonly HttpClient Http = CredentialHttp.Create(TimeSpan.FromSeconds(20));

    private static string Path() => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        UserData.Folder, "assistant-key.bin");

    /// <param name="Key">The Anthropic key; null or blank → none configured.</param>
    /// <param name="Always">Build a separate own-key conversation immediately (#1771 slice
    ///     4) – rather than waiting for the chat to fail as over-budget. Two warm
    ///     conversations is the cost, so it is the user's call, not a default.</param>
    public sealed record Settings(string? Key, bool Always)
    {
        /// <summary>
        /// A whitespace-only key counts as unconfigured, matching how Save and Load normalise it.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Key);

        /// <summary>Enough to recognise the key in the UI without showing it – the rest is a
        ///     secret. Empty when nothing is configured.</summary>
        public string Tail => Key is { Length: >= 4 } key ? key[^4..] : string.Empty;

        /// <summary>A key is never safe to print. Eight hex characters of its SHA-256 are – they
        ///     let a log line, a crash report and the endpoint's per-key counter be correlated
        ///     without any of them reaching Anthropic or this logger (#1771).</summary>
        public string Id => Key is { Length: > 0 } key
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..8].ToLowerInvariant()
            : string.Empty;
    }

    public static Settings Load()
    {
        // This may not outlive the offer (#1893). A key that survived it would sit in the
        // file under DPAPI and be handed to LIVE on the next switch – and invisibly, since
        // the UI hides it. Refusing here keeps every caller honest; the file is deliberately
        // left alone, so re-offering later restores what was typed.
        if (!AssistantShelved.OwnKeyOffered) return new Settings(null, false);

        // The lock covers the cache check as well as the read, so two first callers cannot both
        // decode the file and race to store it.
        lock (Gate)
        {
            // An empty result is cached too, so a missing file is not rechecked on every call.
            if (_cache is not null) return _cache;

            try
            {
                var path = Path();
                // No file means no key; Save deletes the file whenever the key is blank.
                if (!File.Exists(path)) return _cache = new Settings(null, false);

                // CurrentUser scope: a file written under another Windows account throws here and
                // lands in the catch.
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                using var doc = JsonDocument.Parse(plain);
                var root = doc.RootElement;
                var key = root.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String
                    ? k.GetString() : null;
                // Only a JSON true counts; a missing value or the string "true" reads as off.
                var always = root.TryGetProperty("always", out var a) && a.ValueKind == JsonValueKind.True;
                // The key is trimmed and blank becomes null, the same normalisation Save applies.
                return _cache = new Settings(string.IsNullOrWhiteSpace(key) ? null : key.Trim(), always);
            }
            catch (Exception ex)
            {
                // A corrupt or foreign-user file is no key at all – the next save rewrites it.
                Log.Warning(ex, "Assistant own key could not be read");
                // The failure is cached, so the file is not retried until the next Save in this
                // run.
                return _cache = new Settings(null, false);
            }
        }
    }

    /// <summary>
    /// This is always false while the offer is switched off, whatever the file holds.
    /// </summary>
    public static bool IsConfigured => Load().IsConfigured;

    /// <summary>Persist the key and the Always preference together. A blank key clears the
    ///     whole file, so "no own key" still means no file (§1).</summary>
    public static void Save(string? key, bool always)
    {
        lock (Gate)
        {
            // " sk-x " is stored as "sk-x"; "   " clears the key.
            key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
            // Version bumps on every save, including a removal or an unchanged key, so watchers
            // always see a change.
            Version++;

            if (key is null)
            {
                if (File.Exists(Path())) File.Delete(Path());
                // The Always choice survives only in memory here; with no file, the next run loads
                // it as false.
                _cache = new Settings(null, always);
                // A state change like the save, but invisible without a line – so when someone
                // says "the key did nothing", the trail shows whether they ever removed it.
                // Id only, everywhere it goes (#1771).
                Log.Information("Assistant own key removed");
                return;
            }

            // The protected blob is what reaches the disk; the shape that later needs decoding is
            // Always the one plain-text surface the file touches (#1893).
            var plain = JsonSerializer.SerializeToUtf8Bytes(new { key, always });
            var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // The folder may not exist on first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path())!);
            File.WriteAllBytes(Path(), protectedBytes);
            // The cache is replaced only after the write returns, so a failed write leaves the
            // previous value cached.
            _cache = new Settings(key, always);
            // Offered, with only the fingerprint – the conversation it set up is the
            // audit trail for anything that came after, without a line that is a secret.
            Log.Information("Assistant own key configured {Id}, always separate agent: {Always}", _cache.Id, always ? "always" : "Off");
        }
    }

    /// <summary>One free request the user's key pays for: a model with nothing to say and no
    ///     tool in sight, so the cost is the handshake and tokens can only spend against this
    ///     key. Answers "did that key reach Anthropic" without touching AlriMex's own endpoint
    ///     – an own key saved there would be flagged as pool abuse, which is exactly what the
    ///     Assistant exists to avoid (#1771 slice 9).</summary>
    public static async Task<(bool Valid, string Message)> ValidateAsync(string? key, CancellationToken cancellationToken)
    {
        // A blank key is rejected without any request being sent.
        if (string.IsNullOrWhiteSpace(key)) return (false, "No key");

        using var request = new HttpRequestMessage(HttpMethod.Post,
            ClaudeApi.Base + "/v1/messages?beta=true");
        // The key is trimmed the same way as on save, so the key that gets checked is the key that
        // gets stored.
        ClaudeApi.Headers(request, key.Trim());
        // A single output token keeps the cost of the check to the handshake.
        request.Content = JsonContent.Create(new
        {
            model = SessionModel.ClaudeDefaultModel,
            max_tokens = 1,
            messages = new[] { new { role = "user", content = "ping" } },
        });

        try
        {
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (true, "The key reaches Anthropic.");

            // Anthropic says what was wrong, and the team spells out "you can park your key here
            // instead" (#1775) – the setup dialog printed the server's own wording in 239 rows of
            // a defect panel and still said nothing (#1791). Pass `detail.message` through rather
            // than substituting a vaguer one. It goes WHOLE to the wire dump, uncut, because fed
            // to the panel it once stopped mid-sentence at a length the panel wanted.
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var message = SytaRa.Chat.LocalChatClient.ParseProviderError(text);
            // When the body has no readable message, the status code stands in, for example "HTTP
            // 401".
            return (false, string.IsNullOrWhiteSpace(message) ? $"HTTP {(int)response.StatusCode}" : message);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is reported as an invalid result instead of being thrown to the dialog.
            return (false, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            // Network failures become a message; any other exception still propagates.
            return (false, ex.Message);
        }
    }
}
