using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace SytaRa.Licensing;

/// <summary>
///     AlriMex_Assistant's seam onto the installation's sign-in (#584). Account access is
///     OPTIONAL for the plugin (§2 of the assistant architecture) – it enables personalised
///     metering and stored sessions. It is exposed alongside the single installation identity;
///     only the plugin choosing to call it opts in (#584/#1377).
/// </summary>
[SupportedOSPlatform("windows")]
public static class AssistantIdentity
{
    /// <summary>How long a just-fetched sign-in view may be handed out again unverified (#1007).</summary>
    public static readonly TimeSpan ViewReuse = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Views fetched here are reused for ViewReuse only; every sign-in state change below
    /// invalidates this cache.
    /// </summary>
    private static readonly AccountViewCache<AccountView> Cache = new(ViewReuse);
    private static string? _announcedUrl;
    public static bool Enabled => DesignerIdentity.Enabled;
    public static bool IsSignedIn => DesignerIdentity.IsSignedIn;

    /// <summary>A session that was revoked mid-flight, or refreshing it failed (rotated refresh
    ///     token, silenced scope) – the user is signed out, never stuck (#584).</summary>
    public static event Action? SessionLost;

    /// <summary>Forgotten server-side → every Assistant process on this account signs out,
    ///     not just the one that pressed it (#848). Only this process's own cache drops.</summary>
    static AssistantIdentity()
    {
        // A static constructor subscribes exactly once per process, however often Configure runs.
        DesignerIdentity.SessionLost += () =>
        {
            // The cache is dropped before listeners run, so any view they fetch comes fresh from
            // DesignerIdentity.
            Cache.Invalidate();
            // A throwing subscriber is logged here instead of propagating back into
            // DesignerIdentity's sign-out.
            try { SessionLost?.Invoke(); }
            catch (Exception ex) { Log.Warning(ex, "Assistant sign-out propagation threw"); }
        };
    }

    /// <param name="licenseKey">How the sign-in proves a PAID licence – the plugin's own key
    ///     in its process. <c>null</c> → identity only (#584).</param>
    public static void Configure(string? identityBaseUrl, bool enabled, string hardwareId,
        Func<string?>? licenseKey = null)
    {
        DesignerIdentity.Configure(identityBaseUrl, enabled);
        DesignerIdentity.HardwareId = hardwareId;
        DesignerIdentity.LicenseKey = licenseKey;
        // A disabled configuration is still handed to DesignerIdentity; only the announcement is
        // skipped.
        if (!enabled) return;
        var url = DesignerIdentity.BaseUrl;
        // Logs once per distinct URL, so repeated Configure calls with the same address stay
        // silent.
        if (url == _announcedUrl) return;
        _announcedUrl = url;
        // Only scheme, host and port are logged; path and query never reach the log.
        Log.Information("Assistant identity: signing in to {Host}",
            Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : "(unset)");
    }

    public static ValueTask<string?> AccessTokenAsync(CancellationToken cancellationToken)
        => DesignerIdentity.AccessTokenAsync(cancellationToken);

    public static async Task<AccountView?> ViewAsync(CancellationToken cancellationToken)
    {
        // The generation is read before the await, so Store gets the one that was current when the
        // request began.
        var generation = Cache.Generation;
        var view = await DesignerIdentity.ViewAsync(cancellationToken).ConfigureAwait(false);
        Cache.Store(view, generation);
        return view;
    }

    /// <summary>A view fetched moments ago at most (<see cref="ViewReuse"/>) – lets a noun
    ///     click reach "nothing fits" without a second round trip while an earlier member's
    ///     sign-in itself proved who the user is (#1007).</summary>
    public static Task<AccountView?> RecentViewAsync(CancellationToken cancellationToken)
        => Cache.Recent() is { } view ? Task.FromResult<AccountView?>(view) : ViewAsync(cancellationToken);

    public static async Task<bool> TokenRefusedAsync(CancellationToken cancellationToken)
    {
        // A refused token means the cached view may describe a dead session, so it goes first.
        Cache.Invalidate();
        return await DesignerIdentity.TokenRefusedAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<string?> SignInAsync(string licenceKey, CancellationToken cancellationToken, Action? browserOpened = null)
    {
        // The finally clause invalidates on success, failure and cancellation alike.
        try { return await DesignerIdentity.SignInAsync(licenceKey, cancellationToken, browserOpened).ConfigureAwait(false); }
        finally { Cache.Invalidate(); }
    }

    /// <returns>The server's message (an own-key version change is refused there – #1771).</returns>
    public static async Task<string?> AcceptTermsAsync(string? version)
    {
        try { return await DesignerIdentity.AcceptTermsAsync(version).ConfigureAwait(false); }
        finally { Cache.Invalidate(); }
    }

    public static async Task SignOutAsync()
    {
        // Invalidating before the await stops a signed-out view being served meanwhile; the
        // finally clause drops any view stored during the call.
        Cache.Invalidate();
        try { await DesignerIdentity.SignOutAsync().ConfigureAwait(false); }
        finally { Cache.Invalidate(); }
    }
}
