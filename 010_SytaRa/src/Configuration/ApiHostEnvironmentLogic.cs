namespace SytaRa.Configuration;

/// <summary>
/// Picks the FireCAD API host for this build.
/// </summary>
public static partial class ApiHostEnvironmentLogic
{
    /// <summary>
    /// Developer fallback after settings and registry. Change here when this machine defaults to another server.
    /// </summary>
    public const string DeveloperDefault = "https://localhost:7296";

    /// <summary>
    /// Shared dev host, used for the dev environment unless device sign-in stored an HTTPS host.
    /// </summary>
    public const string DevHost = "https://dev.firecad.example";

    /// <summary>
    /// Picks the API host for this run and records where it came from.
    /// </summary>
    /// <param name="isDebugBuild">
    /// True for a debug build. Release builds read the machine registry only.
    /// </param>
    /// <param name="settingsEnvironment">
    /// Environment name from settings: <c>dev</c>, <c>staging</c> or something else.
    /// </param>
    /// <param name="identityOverride">
    /// Raw developer override value. Takes precedence over the channel line. Honoured on debug
    /// builds only.
    /// </param>
    /// <param name="channelIdentityBaseUrl">
    /// Host stored by device sign-in (the channel line in persisted settings).
    /// </param>
    /// <param name="machineValue">
    /// Machine registry value.
    /// </param>
    /// <param name="userValue">
    /// User registry value. Only reported as ignored.
    /// </param>
    public static Result Resolve(
        bool isDebugBuild,
        string? settingsEnvironment,
        string? identityOverride,
        string? channelIdentityBaseUrl,
        string? machineValue,
        string? userValue)
    {
        // The registry value is read first on every build, so the ignored-user flag is reported on
        // debug runs too.
        var registry = ApiHostRegistryLogic.Resolve(machineValue, userValue, out var ignoredUserValue);

        // Release builds stop here: settings, the channel line and developer overrides never
        // affect the host.
        if (!isDebugBuild)
        {
            return new Result(registry, Source.Registry, ignoredUserValue, null);
        }

        // Explicit env override (HTTP or HTTPS) wins, before the channel-line reads below.
        var overridden = DeveloperEnvironmentOverride.Apply(identityOverride, isDebugBuild);
        // The override is tried first, so a loopback override beats a remote channel line; a blank
        // override falls through to the channel line.
        var signInUrl = Trim(overridden) ?? Trim(channelIdentityBaseUrl);

        // A loopback URL from either the override or the channel line short-circuits every
        // environment rule below, HTTP included.
        if (IsLoopbackAbsoluteUrl(signInUrl))
        {
            return new Result(NormalizeKnownHostUrl(signInUrl!), Source.LocalStack, ignoredUserValue, null);
        }

        // Deliberately the channel line and not the override: a non-loopback override only decides
        // the loopback check above.
        var stored = Trim(channelIdentityBaseUrl);
        // Null when settings gave no environment, which matches neither branch and ends on the
        // developer default.
        var environment = settingsEnvironment?.Trim().ToLowerInvariant();

        // Staging prefers the machine registry; an empty registry value trims to null and falls
        // through.
        if (environment is "staging" or "internal")
        {
            var trimmedRegistry = Trim(registry);
            if (trimmedRegistry is not null)
            {
                return new Result(trimmedRegistry, Source.Registry, ignoredUserValue, null);
            }

            // Only an HTTPS channel line is accepted here; an HTTP or unparsable one drops to the
            // developer default with the dev-host note.
            return IsHttpsAbsoluteUrl(stored)
                ? new Result(stored!, Source.Settings, ignoredUserValue, StagingRemoteNote)
                : new Result(DeveloperDefault, Source.Developer, ignoredUserValue, StagingDevHostNote);
        }

        // Dev keeps its HTTPS channel line when present, else the shared dev host; any other name,
        // including blank, gets the developer default.
        return environment is "dev" or "development"
            ? IsHttpsAbsoluteUrl(stored)
                // Lets sign-in target a fresh https://dev… line instead of the stale default.
                ? new Result(stored!, Source.DevHost, ignoredUserValue, null)
                : new Result(DevHost, Source.DevHost, ignoredUserValue, null)
            : new Result(
                DeveloperDefault,
                Source.Developer,
                ignoredUserValue,
                Note: null);
    }

    /// <summary>
    /// Whether a debug build may include an analytics upload. Release builds always allow; debug
    /// builds allow only loopback and dev-shaped hosts, so an enterprise channel host alone never
    /// receives this machine's dev history.
    /// </summary>
    public static bool AnalyticsUploadAllowed(bool isDebugBuild, string apiUrl)
    {
        // Release always uploads; debug uploads only when the host is loopback or the shared dev
        // host.
        return !isDebugBuild || IsNonProductionHost(apiUrl);
    }

    /// <summary>
    /// Loopback or the shared dev host over HTTPS; never a tenant channel. Pair with
    /// <see cref="AnalyticsUploadAllowed(bool, string)"/> for the full build-type switch.
    /// </summary>
    public static bool IsNonProductionHost(string? apiUrl)
    {
        var trimmed = Trim(apiUrl);
        // Blank input trims to null, which fails to parse and so counts as production.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // Loopback is accepted over plain HTTP as well as HTTPS.
        if (uri.IsLoopback)
        {
            return true;
        }

        // Host comparison only, so any port or path on the dev host still counts; HTTP to the dev
        // host does not.
        return uri.Scheme == Uri.UriSchemeHttps &&
               string.Equals(uri.Host, new Uri(DevHost).Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The environment to activate the API client with: the settings environment when settings
    /// loaded, otherwise NULL, so the client keeps the environment already active.
    /// </summary>
    public static string? EnvironmentForApi(string? requestedEnvironment, bool settingsLoaded)
    {
        // Null tells the client to keep its current environment instead of switching to a default.
        return settingsLoaded ? requestedEnvironment : null;
    }

    /// <summary>
    /// Unlisted values fall back to the developer name.
    /// </summary>
    public static string SourceName(Source from) => from switch
    {
        Source.Registry => EnvNameRegistry,
        Source.Settings => EnvNameSettings,
        Source.LocalStack => EnvNameLocal,
        Source.DevHost => EnvNameDevHost,
        _ => EnvNameDeveloper,
    };

    /// <summary>
    /// One log line recording the host pick. Only hosts are printed; device codes, private keys
    /// and subscription keys are never logged. The last clause reports whether analytics will upload.
    /// </summary>
    public static string StartupLine(bool isDebugBuild,
                                     string? settingsEnvironment,
                                     Result api,
                                     string identityBaseUrl,
                                     string proxyBaseUrl)
    {
        // Hosts pass through HostForLog so paths and queries never reach the log; unparsable
        // values print as "(unset)".
        var apiHost = AssistantEnvironmentOverride.HostForLog(api.Url);
        var analytics = AnalyticsUploadAllowed(isDebugBuild, api.Url) ? "on" : "OFF";

        return $"{(isDebugBuild ? "debug" : "release")} env={settingsEnvironment} host={apiHost} via={SourceName(api.From)}; " +
               $"identity={AssistantEnvironmentOverride.HostForLog(identityBaseUrl)} proxy={AssistantEnvironmentOverride.HostForLog(proxyBaseUrl)}; " +
               $"sign-in to {apiHost} first for dev history; analytics for {apiHost}: {analytics}";
    }

    /// <summary>
    /// Trimmed value without trailing slashes, or null when blank.
    /// </summary>
    private static string? Trim(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('/');
    }

    /// <summary>
    /// True for absolute https URLs.
    /// </summary>
    private static bool IsHttpsAbsoluteUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    /// <summary>
    /// True for http/https URLs whose host is localhost/loopback - the local OpenIddict/API stack.
    /// </summary>
    private static bool IsLoopbackAbsoluteUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
               uri.IsLoopback;
    }

    /// <summary>
    /// Normalized scheme://host[:port] for a known-good loopback URL.
    /// </summary>
    private static string NormalizeKnownHostUrl(string url)
    {
        // Unparsable input comes back unchanged rather than throwing.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
            : url;
    }

    public sealed record Result(string Url, Source From, bool IgnoredUserValue, string? Note);

    /// <summary>
    /// Where the picked API host came from.
    /// </summary>
    public enum Source
    {
        Registry,

        Settings,

        LocalStack,

        DevHost,

        Developer,
    }
}
