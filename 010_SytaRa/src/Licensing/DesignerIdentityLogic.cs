namespace SytaRa.Licensing;

/// <summary>
/// The decisions behind the platform's CLI sign-in: the launch that checks the
/// licence key, the browser sign-in with a loopback listener that takes the code,
/// and the token refresh. Nothing here does I/O.
/// </summary>
/// <remarks>
/// The sign-in follows RFC 8252 (OAuth 2.0 for Native Apps #7.3): the app opens the
/// system browser, listens on a loopback address the browser redirects to, and trades
/// the one-time code for tokens. Those tokens come back as JSON.
/// </remarks>
public static partial class DesignerIdentityLogic
{
    /// <summary>Where support lives when the service has not said otherwise.</summary>
    public const string DefaultSupportUrl = "https://support.vendor.example";

    /// <summary>Shown when no licence key was found on this computer.</summary>
    public const string NoLicenceMessage =
        "FireCAD couldn't find a licence on this computer. Activate FireCAD, then sign in.";

    /// <summary>Shown when the licence key did not validate on this machine.</summary>
    public const string LicenceRefusedMessage =
        "FireCAD's licence on this computer couldn't be validated right now. Try again, "
        + "and if it keeps happening contact your admin or FireCAD support.";

    /// <summary>Shown when the launch got no usable answer. Nothing has been opened.</summary>
    public const string UnreachableMessage =
        "FireCAD couldn't reach the sign-in service. Check your connection and try again.";

    /// <summary>The error code the service puts on a refusal that ends the session.</summary>
    public const string SessionEndedCode = "session_ended";

    /// <summary>The text for a session that ended for a reason with no text of its own.</summary>
    public const string SessionEndedFallbackText = "You were signed out. Sign in to continue.";

    /// <summary>How long before its expiry an access token is refreshed.</summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

    /// <summary>How long to wait before retrying with a refresh token that was refused.</summary>
    public static readonly TimeSpan RefusedTokenRetry = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The <c>reason</c> values that come with a session-ended refusal. The text each one
    /// earns is <see cref="SessionEndedText"/>, not a property of the code.
    /// </summary>
    public static class SessionEndedReasons
    {
        /// <summary>
        /// This reason has no entry in SessionEndedText, so it shows SessionEndedFallbackText.
        /// </summary>
        public const string Cap = "cap";

        /// <summary>
        /// This reason has no entry in SessionEndedText, so it shows SessionEndedFallbackText.
        /// </summary>
        public const string AdminSignout = "admin_signout";

        public const string StaffSignout = "staff_signout";

        public const string DeviceSignout = "device_signout";

        public const string MfaReset = "mfa_reset";

        /// <summary>
        /// This reason has no entry in SessionEndedText, so it shows SessionEndedFallbackText.
        /// </summary>
        public const string MfaRequired = "mfa_required";
    }

    /// <summary>
    /// The sentence shown for a session that ended for <paramref name="reason"/>.
    /// </summary>
    public static string SessionEndedText(string? reason) => reason switch
    {
        SessionEndedReasons.StaffSignout =>
            "Your account has been signed out by an admin. Please contact your admin.",

        "notAdmin" =>
            "Your administrator permissions have been updated. Please sign in again.",

        "sign_out" =>
            "You have been signed out. Please sign in again.",

        "already_used" =>
            "This sign-in code has been used. Please try again from the start.",

        SessionEndedReasons.MfaReset =>
            "Your two-step verification was reset. Please sign in again.",

        SessionEndedReasons.DeviceSignout =>
            "You were signed out — your admin was notified. Please sign in again.",

        _ => SessionEndedFallbackText,
    };

    /// <summary>A session that ended, with its reason and the text shown for it.</summary>
    public sealed record SessionEnded(string? Reason, string Text);

    /// <summary>Was this the session ending, as opposed to something else going wrong?</summary>
    public static SessionEnded? ParseSessionEnded(AuthError error)
    {
        // This is an ordinal, case-sensitive match on the code. "Session_Ended" is not a session
        // ending.
        if (error.Code != SessionEndedCode)
        {
            // Returning null lets EndedBecause fall back to a 403's description.
            return null;
        }
        return new SessionEnded(error.Reason, SessionEndedText(error.Reason));
    }

    /// <summary>
    /// The text to show for a refusal that ended the session: the session-ended text, or the
    /// service's own description of a 403. <c>null</c> for anything else.
    /// </summary>
    public static string? EndedBecause(AuthError error) =>
        ParseSessionEnded(error)?.Text ?? (error.Status == 403 ? error.Description : null);

    /// <summary>Whether a refusal with this HTTP status ends the session.</summary>
    public static bool EndsSession(int? status) => status is 400 or 401 or 403;

    // ------------------------------------------------------------------ URLs

    /// <summary>
    /// Whether the host is this machine: <c>localhost</c>, <c>127.0.0.1</c> or <c>::1</c>,
    /// with or without brackets.
    /// </summary>
    public static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }
        // Brackets are stripped because Uri.Host returns an IPv6 literal as "[::1]". Surrounding
        // whitespace is trimmed too.
        var h = host!.Trim().TrimStart('[').TrimEnd(']');
        return string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase)
            || h == "127.0.0.1"
            || h == "::1";
    }

    /// <summary>
    /// Whether <c>BaseUrl</c> may be used at all. Tokens are sent there, so it must be
    /// HTTPS, with one exemption — this machine itself, which may be reached over plain HTTP.
    /// </summary>
    public static bool IsAllowedServiceUrl(string? url)
    {
        // The URL is trimmed before parsing, and it must be absolute. A relative path or a blank
        // value is never usable as a base.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }
        // User info or a query in a base URL has no honest reading, so it is refused
        // rather than ignored.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query))
        {
            return false;
        }
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }
        // Plain HTTP is accepted only towards this machine. Every other scheme, such as ftp or
        // file, is refused.
        return uri.Scheme == Uri.UriSchemeHttp && IsLoopbackHost(uri.Host);
    }

    /// <summary>
    /// Whether the sign-in in hand belongs to the host this process is talking to.
    /// </summary>
    /// <remarks>
    /// <c>BaseUrl</c> can change between launches, so a sign-in finished against one
    /// address must not be presented to whichever host is configured next.
    /// </remarks>
    public static bool SessionBelongsToHost(string? storedBaseUrl, string? currentBaseUrl) =>
        string.Equals(NormalizeBaseUrl(storedBaseUrl), NormalizeBaseUrl(currentBaseUrl),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The comparison form of a configured base URL: trimmed, and without the
    /// trailing slash <c>SignInUrl</c> then supplies itself.</summary>
    public static string? NormalizeBaseUrl(string? url) =>
        string.IsNullOrWhiteSpace(url) ? null : url!.Trim().TrimEnd('/');

    /// <summary>
    /// The sign-in page the browser opens: <c>/cli/auth?redirect_uri=…&amp;state=…</c>, carrying
    /// <c>launch_token</c> when one was returned. The licence key never goes to the browser.
    /// </summary>
    public static string SignInUrl(string baseUrl, string? launchToken, string redirectUri, string state)
    {
        var url = $"{baseUrl.TrimEnd('/')}/cli/auth"
            + $"?redirect_uri={Uri.EscapeDataString(redirectUri)}"
            + $"&state={Uri.EscapeDataString(state)}";
        // launch_token is added only when non-empty. Each value is escaped with EscapeDataString,
        // so an ampersand or an equals sign inside it cannot start a new parameter.
        return string.IsNullOrEmpty(launchToken) ? url : url + "&launch_token=" + Uri.EscapeDataString(launchToken!);
    }

    /// <summary>The fixed loopback redirect for a listener on <paramref name="port"/>.</summary>
    public static string RedirectUri(int port) => $"http://127.0.0.1:{port}/callback";

    // --------------------------------------------------------------- FORMS

    /// <summary>
    /// The form the one-time code is traded with, carrying the hardware ID and the licence
    /// key when they are given.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> SignInCodeForm(
        string code,
        string hardwareId,
        string? licenseKey = null) =>
        Credentialled("authorization_code", "code", code, hardwareId, licenseKey);

    /// <summary>The form a refresh is exchanged with.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> RefreshForm(
        string refreshToken,
        string hardwareId,
        string? licenseKey = null) =>
        Credentialled("refresh_token", "refresh_token", refreshToken, hardwareId, licenseKey);

    /// <summary>
    /// The launch body: the hardware ID and the licence key.
    /// </summary>
    public static string LaunchBody(string hardwareId, string? licenseKey) =>
        System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["hardware_id"] = hardwareId,
            ["license_key"] = licenseKey,
        });

    /// <summary>
    /// grant_type and the credential always come first. hardware_id and license_key follow only
    /// when they are not blank, so an empty key never reaches the form as an empty field.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Credentialled(
        string grantType, string credentialName, string credential, string hardwareId, string? licenseKey)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("grant_type", grantType),   // RFC 6749
            new(credentialName, credential),
        };
        // A blank hardware ID is left out rather than sent empty.
        if (!string.IsNullOrWhiteSpace(hardwareId))
        {
            form.Add(new("hardware_id", hardwareId));
        }
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            form.Add(new("license_key", licenseKey!));
        }
        return form;
    }

    // ------------------------------------------------------------ CALLBACK

    /// <summary>How a loopback request parsed.</summary>
    public enum CallbackKind
    {
        /// <summary>Not ours — a browser probe, a favicon.</summary>
        NotOurs,

        /// <summary>Ours, but refused or carrying no code.</summary>
        Refused,

        /// <summary>Ours, with a code, acting on it.</summary>
        Code,
    }

    /// <summary>What the browser handed back, classified.</summary>
    public static CallbackKind ClassifyCallback(
        IReadOnlyDictionary<string, string> query,
        string expectedState)
    {
        // State is checked first. Any request without the exact state, such as a favicon fetch or
        // a stray probe, is ignored, even if it carries an error or a code.
        if (!query.TryGetValue("state", out var state) || state != expectedState)
        {
            return CallbackKind.NotOurs;
        }
        // Error is checked before code, so a callback carrying both is treated as refused and its
        // code is never traded.
        if (query.TryGetValue("error", out var error) && !string.IsNullOrEmpty(error))
        {
            return CallbackKind.Refused;
        }
        // Our state with no code counts as refused.
        return query.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code)
            ? CallbackKind.Code
            : CallbackKind.Refused;
    }

    /// <summary>
    /// Reads a callback: <c>(code, null)</c> on success, <c>(null, reason)</c> otherwise.
    /// </summary>
    public static (string? Code, string? Reason) ReadCallback(
        IReadOnlyDictionary<string, string> query,
        string expectedState)
    {
        if (!query.TryGetValue("state", out var state) || state != expectedState)
        {
            return (null, "not-ours");
        }
        // This follows the same order as ClassifyCallback: the state must match before an error is
        // read, and an error outranks a code.
        if (query.TryGetValue("error", out var error) && !string.IsNullOrEmpty(error))
        {
            // The service's own error_description is preferred. Otherwise a fixed token names the
            // refusal.
            var reason = query.TryGetValue("error_description", out var why) && !string.IsNullOrEmpty(why)
                ? why
                : "sign-in-refused";
            return (null, reason);
        }
        return query.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code)
            ? (code, null)
            : (null, "not-ours");
    }

    // --------------------------------------------------------------- TOKEN

    /// <summary>The service's answer to a code or a refresh.</summary>
    public sealed record TokenGrant(string AccessToken, int ExpiresIn, string RefreshToken);

    /// <summary>
    /// Parses the token endpoint's JSON. <c>null</c> when a field sign-in can't do without
    /// is missing.
    /// </summary>
    /// <remarks><c>expires_in</c> defaults to 900 seconds rather than failing when it is
    /// absent or not a positive number.</remarks>
    public static TokenGrant? ParseToken(string json)
    {
        // Only malformed JSON is caught, and it yields null. A valid non-object root also fails
        // the lookups and returns null.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;

            var access = StringAt(root, "access_token");
            var refresh = StringAt(root, "refresh_token");
            // Both tokens are required. A grant without a refresh token could not be renewed, so
            // it counts as no grant at all.
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
            {
                return null;
            }

            // A missing, non-numeric, non-Int32 or non-positive expires_in becomes 900 seconds. So
            // "3600" as a string, 0 and -5 all yield 900, and a grant is never rejected for this
            // field alone.
            var expiresIn = root.TryGetProperty("expires_in", out var e)
                && e.ValueKind == System.Text.Json.JsonValueKind.Number
                && e.TryGetInt32(out var seconds) && seconds > 0
                ? seconds
                : 900;
            return new TokenGrant(access, expiresIn, refresh);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>When a token that lives <paramref name="expiresIn"/> seconds from now expires.</summary>
    public static DateTime ExpiresAt(DateTime nowUtc, int expiresIn) => nowUtc.AddSeconds(expiresIn);

    /// <summary>Whether the access token is missing or within <see cref="RefreshMargin"/> of expiry.</summary>
    public static bool RefreshDue(string? accessToken, DateTime expiresAtUtc, DateTime nowUtc) =>
        string.IsNullOrEmpty(accessToken) || expiresAtUtc <= nowUtc + RefreshMargin;

    /// <summary>What to do with the stored session.</summary>
    public enum RefreshStep
    {
        /// <summary>There is no stored session to use.</summary>
        NoSession,

        /// <summary>The stored access token can be used as it is.</summary>
        UseStored,

        /// <summary>The stored refresh token must be exchanged.</summary>
        Refresh,
    }

    /// <summary>
    /// Decides between using the stored tokens and refreshing them. A forced refresh still
    /// uses the stored tokens when their refresh token is no longer the one the caller saw,
    /// since another refresh has already replaced it.
    /// </summary>
    public static RefreshStep NextRefreshStep(
        string? storedRefreshToken,
        string? storedAccessToken,
        DateTime storedExpiresAtUtc,
        string? refreshTokenBefore,
        bool force,
        DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(storedRefreshToken))
        {
            return RefreshStep.NoSession;
        }
        var due = RefreshDue(storedAccessToken, storedExpiresAtUtc, nowUtc);
        // Any due token is refreshed. A token that is not due is refreshed only when forced and
        // the stored refresh token is still the one the caller saw. If it changed, another refresh
        // already ran, and refreshing again would spend the newer token.
        return !due && (storedRefreshToken != refreshTokenBefore || !force)
            ? RefreshStep.UseStored
            : RefreshStep.Refresh;
    }

    /// <summary>Whether the stored file holds a session other than the one that was refused.</summary>
    public static bool FileHoldsNewerSession(string? fileRefreshToken, string? refusedRefreshToken) =>
        !string.IsNullOrEmpty(fileRefreshToken) && fileRefreshToken != refusedRefreshToken;

    /// <summary>
    /// Whether a refused refresh token may be tried again: never tried, tried at least
    /// <see cref="RefusedTokenRetry"/> ago, or the clock has gone back behind the last try.
    /// </summary>
    public static bool RefusedTokenRefreshAllowed(DateTime? lastUtc, DateTime nowUtc)
    {
        // A missing last try, or one at least 60 seconds old, allows a retry. With last = 12:00:00
        // and now = 12:01:00, the gap is exactly RefusedTokenRetry, so the retry is allowed.
        if (lastUtc is not DateTime last || nowUtc - last >= RefusedTokenRetry)
        {
            return true;
        }
        // The gap was under 60 seconds. That includes a negative gap after the clock moved back:
        // last = 12:00:30 and now = 12:00:00 allows a retry rather than waiting for the clock to
        // catch up.
        return nowUtc < last;
    }

    // -------------------------------------------------------- LAUNCH REPLY

    /// <summary>The signed-in user and account. Access and refresh tokens are not part of it.</summary>
    /// <param name="Mfa">
    /// What the service says about the account's two-step verification. <c>null</c> when
    /// the field is absent.
    /// </param>
    public sealed record Me(
        string UserId,
        string Email,
        string DisplayName,
        string AccountName,
        string AccountStatus,
        string SubscriptionName,
        string SubscriptionStatus,
        bool HasLicense,
        string Role,
        int AvailableCredits,
        bool OutOfCredits,
        int AllowanceCredits,
        int UsedThisMonth,
        int PoolAvailable,
        string SupportUrl,
        string TosAccepted,
        string TosCurrent,
        string TosUrl,
        bool TosNeedsAcceptance)
    {
        public MfaStatus? Mfa { get; init; }
    }

    /// <summary>
    /// Parses <c>user</c>, <c>tenant</c>, <c>subscription</c>, <c>billing</c> and <c>tos</c>
    /// plus the top-level fields. <c>null</c> unless the root and <c>user</c> are objects.
    /// </summary>
    public static Me? ParseMe(string json)
    {
        // Malformed JSON yields null rather than throwing to the caller.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;

            // Only the root and user must be objects. Every other section may be missing, and its
            // fields then take empty, zero or false values.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("user", out var user)
                || user.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }
            // ObjectAt yields an undefined element for a missing section. StringAt, IntAt and
            // BoolAt then read it as null, 0 and false without throwing.
            var tenant = ObjectAt(root, "tenant");

            var subscription = ObjectAt(root, "subscription");
            var billing = ObjectAt(root, "billing");
            var tos = ObjectAt(root, "tos");

            return new Me(
                UserId: StringAt(user, "id") ?? string.Empty,
                Email: StringAt(user, "email") ?? string.Empty,
                DisplayName: StringAt(user, "display_name") ?? string.Empty,
                AccountName: StringAt(tenant, "name") ?? string.Empty,
                AccountStatus: StringAt(tenant, "status") ?? string.Empty,
                SubscriptionName: StringAt(subscription, "name") ?? string.Empty,
                SubscriptionStatus: StringAt(subscription, "status") ?? string.Empty,
                HasLicense: BoolAt(root, "has_license"),
                Role: StringAt(root, "role") ?? string.Empty,
                AvailableCredits: IntAt(root, "available_credits"),
                OutOfCredits: BoolAt(root, "out_of_credits"),
                AllowanceCredits: IntAt(billing, "allowance_credits"),
                UsedThisMonth: IntAt(billing, "used_this_month"),
                PoolAvailable: IntAt(billing, "pool_available"),
                SupportUrl: StringAt(root, "support_url") is { Length: > 0 } support ? support : DefaultSupportUrl,
                TosAccepted: StringAt(tos, "accepted") ?? string.Empty,
                TosCurrent: StringAt(tos, "current") ?? string.Empty,
                TosUrl: StringAt(tos, "url") ?? string.Empty,
                TosNeedsAcceptance: BoolAt(tos, "needs_acceptance"))
            {
                // Mfa is read from the root, not from user.
                Mfa = ParseMfa(root),
            };
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The two-step-verification summary, or <c>null</c> when the service omitted it.
    /// </summary>
    /// <remarks>
    /// <c>eligibility</c> without a boolean <c>requires_mfa</c> is treated as absent, so a
    /// half-populated response surfaces nothing.
    /// </remarks>
    public static MfaStatus? ParseMfa(System.Text.Json.JsonElement root)
    {
        var eligibility = ObjectAt(root, "eligibility");
        if (eligibility.ValueKind != System.Text.Json.JsonValueKind.Object
            || !eligibility.TryGetProperty("requires_mfa", out var required)
            || required.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
        {
            return null;
        }
        return new MfaStatus(
            required.ValueKind == System.Text.Json.JsonValueKind.True,
            StringAt(eligibility, "setup"));
    }

    /// <summary>What the client presents for an account.</summary>
    public static AccountView ToView(Me me) => new(
        true,
        string.IsNullOrWhiteSpace(me.DisplayName) ? me.Email : me.DisplayName,
        me.Email,
        me.AccountName,
        me.Role,
        !me.TosNeedsAcceptance,
        me.TosCurrent,
        me.TosUrl,
        me.AvailableCredits,
        me.AllowanceCredits,
        null)
    {
        OutOfCredits = me.OutOfCredits,
        SupportUrl = me.SupportUrl,
        SubscriptionName = me.SubscriptionName,
        SubscriptionStatus = me.SubscriptionStatus,
        UsedThisMonth = me.UsedThisMonth,
        PoolAvailable = me.PoolAvailable,
        Mfa = me.Mfa,
    };

    /// <summary>
    /// Whether a reused access token's terms claim names a version other than the current
    /// terms. <c>false</c> when acceptance is still owed, the current version is unknown, or
    /// the token carries no claim.
    /// </summary>
    public static bool TokenNeedsTosRefresh(string? accessToken, Me me)
    {
        // While acceptance is owed, or while the current version is unknown, the token's claim is
        // not compared.
        if (me.TosNeedsAcceptance || string.IsNullOrEmpty(me.TosCurrent))
        {
            return false;
        }
        var claim = TosClaimOf(accessToken);
        // The comparison is ordinal. "1.0" and "1.00" count as different versions.
        return claim is not null && !string.Equals(claim, me.TosCurrent, StringComparison.Ordinal);
    }

    // --------------------------------------------------------- ERROR BODIES

    /// <summary>A refusal read out of a non-200 body.</summary>
    public sealed record AuthError(
        int? Status,
        string? Code,
        string Description,
        string? Reason = null);

    /// <summary>
    /// Reads a refusal: <c>{ error:{ code, description } }</c> or <c>{ error:"…" }</c>, with
    /// top-level fields filling in what the error left out. Falls back to the HTTP status
    /// when there is no description — never a raw body.
    /// </summary>
    public static AuthError ParseError(int? status, string? body)
    {
        string? code = null;
        string? description = null;
        string? reason = null;
        // A blank body skips parsing, and the message falls back to the status.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // error is either a plain string naming the code, or an object with
                    // code and description.
                    if (root.TryGetProperty("error", out var errorProperty))
                    {
                        if (errorProperty.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            // A string error is taken as the code only. Any description then comes
                            // from the root.
                            code = errorProperty.GetString();
                        }
                        else if (errorProperty.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            code = StringAt(errorProperty, "code");
                            description = StringAt(errorProperty, "description");
                        }
                    }

                    // The root only fills in what the error left out.
                    description ??= StringAt(root, "error_description") ?? StringAt(root, "description");
                    // ??= keeps anything the error object already gave. The root code is used only
                    // when error held none.
                    code ??= StringAt(root, "code");
                    // reason is read only from the root, never from inside error.
                    reason = StringAt(root, "reason");
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Not JSON — fall through to the status.
            }
        }

        // With a blank description, the text names the status, for example "FireCAD sign-in
        // returned HTTP 502.", and "?" stands in when there was no status.
        return new AuthError(
            status,
            code,
            !string.IsNullOrWhiteSpace(description)
                ? description!
                : status.HasValue
                    ? $"FireCAD sign-in returned HTTP {status.Value}."
                    : "FireCAD sign-in returned HTTP ?.",
            reason);
    }

    /// <summary>
    /// What the launch was answered with.
    /// </summary>
    public enum LaunchKind
    {
        /// <summary>
        /// Ok with an empty token opens no browser. LaunchMessage then shows the unreachable text.
        /// </summary>
        Ok,

        /// <summary>No licence key on this computer.</summary>
        NoLicenceKey,

        /// <summary>
        /// The licence key was sent and refused with a 400 or a 401.
        /// </summary>
        LicenceRefused,
        /// <summary>
        /// There was no answer, a non-2xx status other than 400 or 401, or a 2xx without a launch
        /// token.
        /// </summary>
        Unreachable,
    }

    /// <summary>What the launch call answered, and what it carried on the way back.</summary>
    public sealed record LaunchOutcome(LaunchKind Kind, string? Token = null, string? Code = null)
    {
        /// <summary>A sign-in page the browser must open.</summary>
        public static LaunchOutcome Ok(string token) => new(LaunchKind.Ok, Token: token);

        /// <summary>No licence key was found on this computer.</summary>
        public static LaunchOutcome NoLicenceKey { get; } = new(LaunchKind.NoLicenceKey);

        /// <summary>
        /// The licence key was refused. <paramref name="code"/> is the service's own error code.
        /// </summary>
        public static LaunchOutcome LicenceRefused(string? code) => new(LaunchKind.LicenceRefused, Code: code);

        /// <summary>No usable answer at all.</summary>
        public static LaunchOutcome Unreachable { get; } = new(LaunchKind.Unreachable);

        /// <summary>Whether a sign-in page follows.</summary>
        public bool OpensSignIn => Kind == LaunchKind.Ok && !string.IsNullOrEmpty(Token);
    }

    /// <summary>
    /// What a launch answer says: a 2xx carrying a launch token opens the sign-in, a 400 or
    /// 401 is a licence refusal carrying the service's code, and anything else, including no
    /// answer at all, counts as unreachable.
    /// </summary>
    public static LaunchOutcome LaunchOutcomeOf(int? status, string? body)
    {
        // A null status means no HTTP answer arrived at all.
        if (status is null)
        {
            return LaunchOutcome.Unreachable;
        }
        if (status is >= 200 and < 300)
        {
            // A 2xx with no body, a non-JSON body or no launch_token is treated as unreachable,
            // never as a sign-in.
            var token = body is null ? null : ParseLaunchToken(body);
            return string.IsNullOrEmpty(token) ? LaunchOutcome.Unreachable : LaunchOutcome.Ok(token!);
        }
        if (status is 400 or 401)
        {
            // Only the service's code is kept. Its description is not shown, because
            // LicenceRefusedMessage is used instead.
            return LaunchOutcome.LicenceRefused(ParseError(status, body).Code);
        }
        return LaunchOutcome.Unreachable;
    }

    /// <summary>The launch's sign-in page token, or <c>null</c> when the body carries none.</summary>
    public static string? ParseLaunchToken(string json)
    {
        // A body that is not JSON, or not an object, yields no token.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            return StringAt(document.RootElement, "launch_token");
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>The message for an outcome that OPENS NO BROWSER, or <c>null</c> for one that does —
    /// that page is left alone.</summary>
    public static string? LaunchMessage(LaunchOutcome outcome) => outcome.Kind switch
    {
        LaunchKind.Ok => outcome.OpensSignIn
            ? null
            : UnreachableMessage,

        LaunchKind.NoLicenceKey => NoLicenceMessage,
        LaunchKind.LicenceRefused => LicenceRefusedMessage,
        _ => UnreachableMessage,
    };

    /// <summary>
    /// The current terms' version and address.
    /// </summary>
    public sealed record Tos(string Version, string Url);

    /// <summary>
    /// Reads <c>version</c> plus <c>url</c> from the terms answer. <c>null</c> unless
    /// <c>version</c> is present.
    /// </summary>
    public static Tos? ParseTos(string json)
    {
        // Malformed JSON yields no terms rather than throwing.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var data = document.RootElement;
            var version = StringAt(data, "version");
            // The version alone is enough for a result. A missing url becomes an empty string.
            return version is null ? null : new Tos(version, StringAt(data, "url") ?? string.Empty);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // ----------------------------------------------------------------- UTIL

    private static string? StringAt(System.Text.Json.JsonElement element, string name) =>
        element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()
                : null;

    /// <summary>
    /// default(JsonElement) has ValueKind Undefined, so chained lookups on a missing section return
    /// nothing instead of throwing.
    /// </summary>
    private static System.Text.Json.JsonElement ObjectAt(System.Text.Json.JsonElement element, string name) =>
        element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.Object
                ? value
                : default;

    /// <summary>
    /// A missing value, a non-number, a fraction or a value outside Int32 all read as 0.
    /// </summary>
    private static int IntAt(System.Text.Json.JsonElement element, string name) =>
        element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.Number
            && value.TryGetInt32(out var number)
                ? number
                : 0;

    /// <summary>
    /// Only a JSON true counts as true. The string "true" or the number 1 read as false.
    /// </summary>
    private static bool BoolAt(System.Text.Json.JsonElement element, string name) =>
        element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.True;
}
