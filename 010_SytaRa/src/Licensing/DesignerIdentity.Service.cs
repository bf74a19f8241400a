/*
 * Runs the browser sign-in, terms acceptance and sign-out against the sign-in service, and keeps
 * the session on disk. SignInAsync checks the licence, opens the browser, waits on a loopback
 * listener for the callback, trades the code in RedeemAsync, reads names through MeAsync and saves
 * the session. Every service call goes through SendAsync, which turns an unreachable service into
 * a result with a null status instead of an exception. Session files are written through a
 * temporary file, and SessionLock lets processes take turns holding an exclusively opened lock
 * file.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace SytaRa.Licensing;

/// <summary>
/// The calls to the sign-in service (<c>/cli/…</c> under <see cref="BaseUrl"/>), the browser
/// sign-in with its loopback listener, and the session file and its cross-process lock.
/// </summary>
public static partial class DesignerIdentity
{
    private sealed partial record Session
    {
        /// <summary>The empty session (signed out) for a server.</summary>
        public static Session For(string baseUrl) =>
            new(string.Empty, DateTime.MinValue, string.Empty, baseUrl, string.Empty, string.Empty);
    }

    /// <summary>
    /// Signs in through the browser: the launch checks the licence key, the sign-in page redirects
    /// to a loopback listener with a one-time code, and the code is traded for the session.
    /// Returns null when signed in, otherwise the message to show.
    /// </summary>
    public static async Task<string?> SignInAsync(string licenceKey, CancellationToken cancellationToken, Action? browserOpened = null)
    {
        // These checks return before any request is sent or any listener is opened.
        if (!Enabled) return DesignerIdentityLogic.UnreachableMessage;
        if (string.IsNullOrWhiteSpace(licenceKey))
            return DesignerIdentityLogic.LaunchMessage(DesignerIdentityLogic.LaunchOutcome.NoLicenceKey);

        // The launch call carries no access token; the licence key and hardware id in the JSON
        // body are what the server checks.
        var launch = await SendAsync(HttpMethod.Post, "/cli/launch", null,
            new StringContent(DesignerIdentityLogic.LaunchBody(HardwareId ?? string.Empty, licenceKey), Encoding.UTF8, "application/json"),
            Http, cancellationToken).ConfigureAwait(false);
        var outcome = DesignerIdentityLogic.LaunchOutcomeOf(launch.Status, launch.Body);
        // Only an outcome that opens sign-in goes on; any other outcome, including an unreachable
        // service, becomes its message.
        if (!outcome.OpensSignIn) return DesignerIdentityLogic.LaunchMessage(outcome);

        using var listener = new HttpListener();
        // A port picked by the system is reused for the listener, and the redirect URI must name
        // that same port, so both are built from it.
        var port = FreeLoopbackPort();
        var redirectUri = DesignerIdentityLogic.RedirectUri(port);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        // Sixteen random bytes give a 32-character lower-case hex state, which ReadCallback and
        // ClassifyCallback compare against the callback's query.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Process.Start(new ProcessStartInfo(DesignerIdentityLogic.SignInUrl(BaseUrl!, outcome.Token, redirectUri, state)) { UseShellExecute = true });
        browserOpened?.Invoke();

        while (true)
        {
            // GetContextAsync itself cannot be cancelled, so WaitAsync ends the wait instead; the
            // listener is then closed by its using declaration.
            var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            // Keys the query lacks a name for are dropped, and a key with no value maps to an
            // empty string.
            var query = context.Request.QueryString.AllKeys
                .Where(key => key is not null)
                .ToDictionary(key => key!, key => context.Request.QueryString[key] ?? string.Empty);
            var (code, reason) = DesignerIdentityLogic.ReadCallback(query, state);
            // Requests that are not this sign-in's callback get a 404 and the loop keeps waiting,
            // so one stray request does not end the sign-in.
            if (DesignerIdentityLogic.ClassifyCallback(query, state) == DesignerIdentityLogic.CallbackKind.NotOurs)
            {
                Answer(context, HttpStatusCode.NotFound, string.Empty);
                continue;
            }

            // With no code the callback carries a reason, which is returned as the message to
            // show.
            if (code is null)
            {
                Answer(context, HttpStatusCode.OK, "Sign-in was not completed. You can close this window.");
                return reason;
            }

            // The browser is answered before the code is traded, so its window does not wait on
            // the token call.
            Answer(context, HttpStatusCode.OK, "Signed in. You can close this window.");
            // The trade uses CancellationToken.None, so once a code has arrived, cancelling no
            // longer stops it being redeemed.
            var (granted, failure) = await RedeemAsync(
                DesignerIdentityLogic.SignInCodeForm(code, HardwareId ?? string.Empty, licenceKey), Redeemer, CancellationToken.None).ConfigureAwait(false);
            // RedeemAsync always gives a failure when it gives no grant, so failure is set here.
            if (granted is null) return failure!.Description;

            // A failed details call is ignored; the session is saved with empty display and
            // account names.
            var (me, _) = await MeAsync(granted.AccessToken, cancellationToken).ConfigureAwait(false);
            Save(new Session(granted.AccessToken, DesignerIdentityLogic.ExpiresAt(DateTime.UtcNow, granted.ExpiresIn),
                             granted.RefreshToken, BaseUrl!, me?.DisplayName ?? string.Empty, me?.AccountName ?? string.Empty));
            Log.Information("Signed in to the Designer's account.");
            return null;
        }
    }

    /// <summary>Accepts the terms <paramref name="version"/>; returns the server's message on a refusal, else null.</summary>
    public static async Task<string?> AcceptTermsAsync(string? version)
    {
        var accessToken = await AccessTokenAsync(CancellationToken.None).ConfigureAwait(false);
        // With no usable access token no request is made, and the session-ended text is returned.
        if (accessToken is null) return DesignerIdentityLogic.SessionEndedFallbackText;
        // The body is a JSON object with a single version property; a null version is sent as JSON
        // null.
        var body = System.Text.Json.JsonSerializer.Serialize(new { version });
        var answer = await SendAsync(HttpMethod.Post, "/cli/tos/accept", accessToken,
            new StringContent(body, Encoding.UTF8, "application/json"), Http, CancellationToken.None).ConfigureAwait(false);
        return answer.Ok ? null : DesignerIdentityLogic.ParseError(answer.Status, answer.Body).Description;
    }

    /// <summary>Forgets the session on the server (best effort) and here.</summary>
    public static async Task SignOutAsync()
    {
        var held = Current();
        if (!held.HasSession) return;
        // The server's answer to the logout is not checked; the local session ends whatever it
        // replies.
        await SendAsync(HttpMethod.Post, "/cli/logout", held.AccessToken,
            new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("refresh_token", held.RefreshToken) }),
            Http, CancellationToken.None).ConfigureAwait(false);
        EndSession("signed out", held.RefreshToken, null, null);
    }

    /// <summary>Trades a code or a refresh token for tokens.</summary>
    private static async Task<(DesignerIdentityLogic.TokenGrant? Granted, DesignerIdentityLogic.AuthError? Failure)> RedeemAsync(
        IReadOnlyList<KeyValuePair<string, string>> form, HttpClient client, CancellationToken cancellationToken)
    {
        var answer = await SendAsync(HttpMethod.Post, "/cli/token", null, new FormUrlEncodedContent(form), client, cancellationToken).ConfigureAwait(false);
        // A success whose body does not parse as a token is treated the same as a refused request.
        var granted = answer.Ok && answer.Body is not null ? DesignerIdentityLogic.ParseToken(answer.Body) : null;
        // ParseError gets a null status and body when the service could not be reached.
        return granted is not null ? (granted, null) : (null, DesignerIdentityLogic.ParseError(answer.Status, answer.Body));
    }

    /// <summary>The signed-in user and account.</summary>
    private static async Task<(DesignerIdentityLogic.Me? Details, DesignerIdentityLogic.AuthError? Failure)> MeAsync(
        string? accessToken, CancellationToken cancellationToken)
    {
        var answer = await SendAsync(HttpMethod.Get, "/cli/me", accessToken, null, Http, cancellationToken).ConfigureAwait(false);
        var me = answer.Ok && answer.Body is not null ? DesignerIdentityLogic.ParseMe(answer.Body) : null;
        return me is not null ? (me, null) : (null, DesignerIdentityLogic.ParseError(answer.Status, answer.Body));
    }

    /// <summary>The current terms; empty when the server does not say.</summary>
    private static async Task<DesignerIdentityLogic.Tos> TermsAsync(CancellationToken cancellationToken)
    {
        var answer = await SendAsync(HttpMethod.Get, "/cli/tos", null, null, Http, cancellationToken).ConfigureAwait(false);
        // A failed call or an unparseable body gives a Tos with two empty strings, never null.
        return (answer.Ok && answer.Body is not null ? DesignerIdentityLogic.ParseTos(answer.Body) : null)
               ?? new DesignerIdentityLogic.Tos(string.Empty, string.Empty);
    }

    /// <summary>
    /// One call to the service. No answer at all gives a null status; redirects are not followed.
    /// </summary>
    private static async Task<(bool Ok, int? Status, string? Body)> SendAsync(
        HttpMethod method, string path, string? accessToken, HttpContent? content, HttpClient client, CancellationToken cancellationToken)
    {
        try
        {
            // The path is appended to BaseUrl as plain text, so paths here start with a slash.
            using var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
            if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A non-success status is returned with its body, so callers can read the server's
            // error.
            return (response.IsSuccessStatusCode, (int)response.StatusCode, body);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            Log.Warning(e, "The sign-in service could not be reached.");
            return (false, null, null);
        }
    }

    private static int FreeLoopbackPort()
    {
        // Port 0 makes the system choose a free port; stopping the probe releases it for the HTTP
        // listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void Answer(HttpListenerContext context, HttpStatusCode status, string text)
    {
        context.Response.StatusCode = (int)status;
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.ContentType = "text/plain; charset=utf-8";
        // An empty text writes an empty body; closing the response sends it to the browser.
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>The session file's bytes.</summary>
    private static class Files
    {
        public static byte[]? Read(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;

        /// <summary>Writes beside the file and moves it over, so a reader never sees half a session.</summary>
        public static void Write(string path, byte[] bytes)
        {
            // The session folder may not exist yet on a first sign-in.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            // Until the move, an earlier session file stays whole, and a failed write leaves only
            // the temporary file.
            File.Move(temp, path, overwrite: true);
        }

        public static void Discard(string path)
        {
            // A missing file is not an error, so discarding twice is harmless.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// A lock shared by the processes that hold the same session: an exclusively opened file.
    /// </summary>
    private sealed class SessionLock : IDisposable
    {
        /// <summary>
        /// The open stream is the lock; it is held for as long as this object lives.
        /// </summary>
        private readonly FileStream _file;

        private SessionLock(FileStream file) => _file = file;

        /// <summary>The lock file for <paramref name="name"/>.</summary>
        public static string NameFor(string name) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Designer", name + ".lock");

        /// <summary>The lock, or null when another process still holds it after <paramref name="timeout"/>.</summary>
        public static async Task<SessionLock?> TryAcquireAsync(string name, TimeSpan timeout)
        {
            // The name passed in must be a full path, as from NameFor, because its folder is
            // created here.
            Directory.CreateDirectory(Path.GetDirectoryName(name)!);
            var until = DateTime.UtcNow + timeout;
            while (true)
            {
                try
                {
                    // FileShare.None makes this open throw an IOException while another process
                    // holds the file.
                    return new SessionLock(new FileStream(name, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                }
                catch (IOException) when (DateTime.UtcNow < until)
                {
                    // Retries every 100 ms until the deadline; a timeout of 500 ms gives about
                    // five attempts.
                    await Task.Delay(100).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // Past the deadline the failed open gives null instead of an exception.
                    return null;
                }
            }
        }

        /// <summary>
        /// Closing the stream releases the lock; the lock file itself stays on disk.
        /// </summary>
        public void Dispose() => _file.Dispose();
    }
}
