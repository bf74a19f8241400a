using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaRa.Http;
using Serilog;

namespace SytaRa.Licensing;

/// <summary>
/// The signed in Designer user - who they are, and where their session is kept.
/// </summary>
/// <remarks>
/// The access token is short lived and is renewed from the refresh token, which can be used once
/// only, so renewals are serialised both within this process and across processes.
/// </remarks>
[SupportedOSPlatform("windows")]
public static partial class DesignerIdentity
{
    /// <summary>
    /// Guards the in-memory session, the signed-out message and the refused-refresh time across
    /// threads.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// Stops two refreshes going at once - the refresh token is one use, so a second would be told
    /// it was already used and end the session.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    /// <summary>
    /// Extra entropy for protecting the stored session with this Windows user's key.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("<designer-identity-entropy>");

    private static readonly HttpClient Http = CredentialHttp.Create(TimeSpan.FromSeconds(20));

    /// <summary>
    /// For redeeming grants, which may take longer on the server.
    /// </summary>
    private static readonly HttpClient Redeemer = CredentialHttp.Create(TimeSpan.FromSeconds(60));

    /// <summary>
    /// The name of the lock shared with other processes that hold the same session file.
    /// </summary>
    private static readonly string SessionLockName = SessionLock.NameFor("DesignerIdentity");

    /// <summary>
    /// How long a refresh waits for the shared session lock.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(90);

    private static Session? _current;
    private static string? signedOutMessage;
    private static bool refreshFailed;
    private static DateTime? lastRefusedTokenRefresh;

    /// <summary>
    /// <c>LocalApplicationData\Designer\Identity.bin</c>.
    /// </summary>
    private static string SessionFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Designer", "Identity.bin");

    /// <summary>
    /// Off until the licence names a server to talk to.
    /// </summary>
    public static bool Enabled { get; private set; }

    /// <summary>
    /// Which server the identity calls go to.
    /// </summary>
    public static string? BaseUrl { get; private set; }

    /// <summary>
    /// This machine's hardware id, sent with a refresh.
    /// </summary>
    public static string? HardwareId { get; set; }

    /// <summary>
    /// The key the Designer's licence is started with, or nothing if it has not been.
    /// </summary>
    public static Func<string?>? LicenseKey { get; set; }

    private static string? LicenceKey()
    {
        try
        {
            // A throwing key provider is treated as no key, so the refresh still goes ahead.
            return LicenseKey?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the server to talk to. A session held for another address is dropped from memory.
    /// </summary>
    public static void Configure(string? baseUrl, bool enabled)
    {
        var normalised = DesignerIdentityLogic.NormalizeBaseUrl(baseUrl);

        lock (Lock)
        {
            // Only a change of server drops the in-memory session; reconfiguring with the same
            // address keeps it.
            if (!string.Equals(normalised, BaseUrl, StringComparison.OrdinalIgnoreCase)) _current = null;

            BaseUrl = normalised;
            // Stays off whenever the address normalises to null, whatever the caller asked for.
            Enabled = enabled && BaseUrl is not null;
        }
    }

    /// <summary>
    /// Whether somebody is signed in - a session is kept by its refresh token.
    /// </summary>
    public static bool IsSignedIn => Enabled && Current().HasSession;

    /// <summary>
    /// The session has gone - it was ended while this was running.
    /// </summary>
    public static event Action? SessionLost;

    // ---- the session ----------------------------------------------------------------------------

    /// <summary>
    /// Ends the session, unless the file already holds a newer one than the refresh token that was
    /// refused.
    /// </summary>
    private static void EndSession(string how, string? refreshToken, string? message, string? ended)
    {
        bool wereSignedIn;
        Session? later;

        lock (Lock)
        {
            later = LoadSession();

            // Another process may have redeemed the refused refresh token and stored its
            // successor; ending the session then would throw away a good sign-in.
            if (later is not null && DesignerIdentityLogic.FileHoldsNewerSession(later.RefreshToken, refreshToken))
            {
                // Another process has already refreshed - keep its session.
                _current = later;
                Log.Information("An older sign-in, {How}.", how);
                return;
            }

            // Read before saving the empty session, so SessionLost is raised only when a sign-in
            // actually ended, not when an already signed-out state is ended again.
            wereSignedIn = Current().HasSession;

            // Saving an empty session deletes the file, which signs out every process sharing it.
            Save(Session.For(BaseUrl!));

            if (message is not null) signedOutMessage = message;
        }

        // Logging and the event happen outside the lock so SessionLost handlers cannot deadlock by
        // calling back in.
        if (!wereSignedIn) return;

        if (ended is not null) Log.Information("Signed out - {Ended}.", ended);

        Log.Warning("Signed out: {Reason}", how);

        RaiseSessionLost();
    }

    /// <summary>
    /// Tells the handlers that there is no longer a sign-in.
    /// </summary>
    private static void RaiseSessionLost()
    {
        try
        {
            SessionLost?.Invoke();
        }
        catch (Exception e)
        {
            Log.Warning(e, "A SessionLost handler threw.");
        }
    }

    // ---- storage --------------------------------------------------------------------------------

    /// <summary>
    /// The session held in memory, read from the file the first time.
    /// </summary>
    private static Session Current()
    {
        lock (Lock)
        {
            // Falls back to an empty session for the configured server when nothing usable is
            // stored, so callers always get a Session and check HasSession rather than null.
            return _current ??= LoadSession() ?? Session.For(BaseUrl!);
        }
    }

    /// <summary>
    /// Reads the stored session, protected with this Windows user's key. A session stored for
    /// another server is not returned.
    /// </summary>
    private static Session? LoadSession()
    {
        try
        {
            var blob = Files.Read(SessionFile);
            // No file reads as an empty session rather than null, so callers such as CurrentFresh
            // and EndSession replace what is held in memory with it instead of keeping the old
            // one.
            if (blob is null) return Session.For(BaseUrl!);

            var s = JsonSerializer.Deserialize<Session>(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));
            // A session saved for a different server is treated as unreadable, so switching
            // servers never sends one server's tokens to another.
            return s is not null && DesignerIdentityLogic.SessionBelongsToHost(s.BaseUrl, BaseUrl) ? s : null;
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not read the sign-in the Designer was holding.");
            return null;
        }
    }

    /// <summary>
    /// The session, read fresh off disk so another process's refresh is seen.
    /// </summary>
    private static Session CurrentFresh()
    {
        lock (Lock)
        {
            var fresh = LoadSession();
            // If the file could not be read the in-memory session is kept, so a transient read
            // failure does not sign the user out.
            if (fresh is null) return Current();

            _current = fresh;
            return fresh;
        }
    }

    /// <summary>
    /// Keeps the session in memory and on disk, or deletes the file when there is no session.
    /// </summary>
    private static void Save(Session state)
    {
        lock (Lock)
        {
            _current = state;
            // A new sign-in clears the signed-out message so the panel does not show a stale
            // reason.
            if (state.HasSession) signedOutMessage = null;

            if (!state.HasSession)
            {
                Files.Discard(SessionFile);
                return;
            }

            Files.Write(SessionFile,
                ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes<Session>(state), Entropy, DataProtectionScope.CurrentUser));
        }
    }

    // ---- http ---------------------------------------------------------------------------------

    /// <summary>
    /// The token a request should carry now, refreshed first when it is due. Null unless the
    /// Designer has a session.
    /// </summary>
    public static ValueTask<string?> AccessTokenAsync(CancellationToken cancellationToken)
        => AccessTokenAsync(forceRefresh: false, cancellationToken);

    private static async ValueTask<string?> AccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        if (!Enabled) return null;

        var state = Current();

        // A session is defined by its refresh token, so an access token alone is never handed out.
        if (!state.HasSession) return null;
        if (!forceRefresh && !DesignerIdentityLogic.RefreshDue(state.AccessToken, state.AccessExpiresAt, DateTime.UtcNow)) return state.AccessToken;

        return await RefreshAsync(state.RefreshToken, forceRefresh, cancellationToken).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <param name="refreshToken">
    /// The refresh token the caller saw, compared with the stored one once the locks are held.
    /// </param>
    /// <param name="force">
    /// The call has just carried this access token and been refused.
    /// </param>
    private static async Task<string?> RefreshAsync(string refreshToken, bool force, CancellationToken cancellationToken)
    {
        await RefreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Serialises refreshes across processes; the in-process gate alone cannot stop another
            // process spending the same refresh token.
            using var handshake = await SessionLock.TryAcquireAsync(SessionLockName, HandshakeTimeout).ConfigureAwait(false);
            if (handshake is null)
            {
                Log.Warning("The Designer's handshake file is not there after {Seconds}s - leaving the session be.",
                    HandshakeTimeout.TotalSeconds);
                // Lets the panel show the last known details instead of the signed-out view when
                // the refresh could not be attempted.
                refreshFailed = true;
                return null;
            }

            var saved = CurrentFresh();

            // Decided against the session just read from disk, since the caller's refresh token
            // may already have been replaced while it waited for the locks.
            var step = DesignerIdentityLogic.NextRefreshStep(
                saved.RefreshToken, saved.AccessToken, saved.AccessExpiresAt, refreshToken, force, DateTime.UtcNow);

            switch (step)
            {
                case DesignerIdentityLogic.RefreshStep.NoSession:
                    // A refresh token was passed in but the stored session has none, so another
                    // caller ended it while this one waited; the handlers are told here because
                    // that EndSession returned before raising it for this caller.
                    if (!string.IsNullOrEmpty(refreshToken))
                    {
                        Log.Information("The refresh failed a second time - ending the session.");
                        RaiseSessionLost();
                    }

                    return null;

                case DesignerIdentityLogic.RefreshStep.UseStored:
                    // Another caller refreshed first - use the session it wrote.
                    if (saved.RefreshToken != refreshToken) Log.Information("Another caller refreshed while the Designer handshake was out - using the sign-in it has written.");
                    return saved.AccessToken;

                default:
                    // CancellationToken.None: once the single-use refresh token is sent, the
                    // redemption must finish and its answer be saved, or the server would have
                    // consumed the token with no new one kept.
                    var (granted, failure) = await RedeemAsync(DesignerIdentityLogic.RefreshForm(saved.RefreshToken, HardwareId, LicenceKey()), Redeemer, CancellationToken.None).ConfigureAwait(false);

                    if (granted is not null)
                    {
                        lock (Lock)
                        {
                            // Re-read inside the lock - a sign-in may have been written meanwhile.
                            if (Current().RefreshToken != saved.RefreshToken)
                            {
                                Log.Information("A sign-in was written during the refresh - keeping it.");
                                return Current().AccessToken;
                            }

                            Save(new Session(granted.AccessToken, DesignerIdentityLogic.ExpiresAt(DateTime.UtcNow, granted.ExpiresIn),
                                             granted.RefreshToken, BaseUrl!, saved.UserName, saved.AccountName));
                        }

                        return granted.AccessToken;
                    }

                    // Only refusals that mean the session is over end it; network and other
                    // failures leave it in place to be tried again.
                    if (DesignerIdentityLogic.EndsSession(failure!.Status))
                    {
                        EndSession(
                            failure.Code ?? failure.Status?.ToString() ?? "refreshed",
                            saved.RefreshToken,
                            DesignerIdentityLogic.EndedBecause(failure),
                            DesignerIdentityLogic.ParseSessionEnded(failure)?.Reason);
                    }
                    else
                    {
                        Log.Warning("The refresh did not reach the server - {Error}", failure.Description);
                        refreshFailed = true;
                    }

                    return null;
            }
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    // ---- sign-in ------------------------------------------------------------------------------

    /// <summary>
    /// A call made with the current access token was refused - refreshes the session once, not
    /// again soon after another.
    /// </summary>
    public static async Task<bool> TokenRefusedAsync(CancellationToken cancellationToken)
    {
        // Cleared first so a later check reflects only this attempt.
        refreshFailed = false;

        if (!Enabled || !Current().HasSession) return false;

        lock (Lock)
        {
            var now = DateTime.UtcNow;
            // Rate limits forced refreshes, so repeated refusals do not spend refresh tokens in a
            // loop.
            if (!DesignerIdentityLogic.RefusedTokenRefreshAllowed(lastRefusedTokenRefresh, now))
            {
                Log.Information("A call was refused again soon after another - not taking the sign-in again.");
                return false;
            }

            lastRefusedTokenRefresh = now;
        }

        Log.Information("A call was refused - signing in again with the designer's account.");

        // Forced - the token the call was refused with is the one to replace.
        return await AccessTokenAsync(forceRefresh: true, cancellationToken).ConfigureAwait(false) is not null;
    }

    // ---- the panel ----------------------------------------------------------------------------

    /// <summary>
    /// What the account panel shows - the server's account, the last seen one when the server
    /// cannot be reached, or the signed-out view with the terms.
    /// </summary>
    public static async Task<AccountView> ViewAsync(CancellationToken cancellationToken)
    {
        var accessToken = await AccessTokenAsync(cancellationToken).ConfigureAwait(false);

        string? sent;

        if (accessToken is null)
        {
            var held = Current();
            if (held.HasSession) return View(held, "The server is not available just now - shown from what was last seen.");

            var tos = await TermsAsync(cancellationToken).ConfigureAwait(false);
            lock (Lock) sent = signedOutMessage;
            return View(tos, sent);
        }

        // Captured before the call so EndSession can tell whether the stored session is newer than
        // the one that was refused.
        var refreshToken = Current().RefreshToken;

        var (details, failure) = await MeAsync(accessToken, cancellationToken).ConfigureAwait(false);

        // One refusal is answered by a forced refresh and a single retry; a second 401 falls
        // through and ends the session below.
        if (details is null && failure?.Status is 401)
        {
            var refreshed = await TokenRefusedAsync(cancellationToken).ConfigureAwait(false);
            string? retryToken = null;

            if (refreshed)
            {
                retryToken = await AccessTokenAsync(cancellationToken).ConfigureAwait(false);
                refreshed = retryToken is not null;
            }

            if (refreshed)
            {
                // Taken after the refresh, so a later EndSession compares against the token now
                // stored rather than the one already spent.
                refreshToken = Current().RefreshToken;
                (details, failure) = await MeAsync(retryToken, cancellationToken).ConfigureAwait(false);
            }
            else if (refreshFailed && Current() is { HasSession: true } held)
            {
                return View(held, "The server is not available just now - shown from what was last seen.");
            }
        }

        if (details is null)
        {
            // Only 401 and 403 end the session; any other failure shows the last known details.
            if (failure?.Status is 401 or 403)
            {
                var code = failure.Code ?? failure.Status.ToString();

                EndSession(code, refreshToken, DesignerIdentityLogic.EndedBecause(failure), DesignerIdentityLogic.ParseSessionEnded(failure)?.Reason);

                lock (Lock) sent = signedOutMessage;

                var tos = await TermsAsync(cancellationToken).ConfigureAwait(false);
                return View(tos, sent);
            }

            Log.Warning("The designer's account could not be read - {Error}", failure?.Description);
            return View(Current(), "The server is not available just now - shown from what was last seen.");
        }

        // The server reports newer accepted terms than the token carries, so a forced refresh gets
        // a token reflecting them.
        if (DesignerIdentityLogic.TokenNeedsTosRefresh(accessToken, details))
        {
            Log.Information("The designer has refreshed its term - account v{Terms}.", details.TosCurrent);
            await AccessTokenAsync(forceRefresh: true, cancellationToken).ConfigureAwait(false);
        }

        return DesignerIdentityLogic.ToView(details);
    }

    private static AccountView View(DesignerIdentityLogic.Tos tos, string? message)
        => AccountView.SignedOut(tos.Version, tos.Url) with
        {
            Message = message,
            SupportUrl = "https://support.example"
        };

    private static AccountView View(Session session, string message)
        => AccountView.SignedOut(string.Empty, string.Empty) with
        {
            SignedIn = true,
            TosCurrent = true,
            UserName = session.UserName,
            SubscriptionName = session.AccountName,
            Message = message,
            SupportUrl = "https://support.example",
            Offline = true
        };

    /// <summary>
    /// The stored sign-in.
    /// </summary>
    private sealed partial record Session(string AccessToken, DateTime AccessExpiresAt, string RefreshToken, string BaseUrl, string UserName, string AccountName)
    {
        public bool HasSession => !string.IsNullOrEmpty(RefreshToken);
    }
}
