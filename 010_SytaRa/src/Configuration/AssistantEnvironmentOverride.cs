using Microsoft.Win32;

namespace SytaRa.Configuration;

/// <summary>
/// Assistant environment override read from the registry value
/// <c>Software\IxtaTo\FireCAD\AssistantEnvironment</c>. When it names a known environment
/// it beats the channel hosts from settings.
/// </summary>
public static partial class AssistantEnvironmentOverride
{
    public const string RegistrySubKey = @"Software\IxtaTo\FireCAD";

    public const string ValueName = "AssistantEnvironment";
    public const string StagingKeyValueName = "AssistantStagingLicenceKey";
    public const string StagingKeyEnvironmentVariable = "FIRECAD_ASSISTANT_STAGING_LICENCE_KEY";
    public const string StagingKeyMissingMessage =
        "Staging sign-in needs a staging test licence key. Set AssistantStagingLicenceKey " +
        "(see the staging docs) and try again.";

    // Known environment names and their base URLs.
    private static readonly IReadOnlyDictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["staging"] = "https://api.firecad.staging.ixtato.com",
    };

    /// <summary>
    /// Known environment names, for readable warnings when the value is unrecognised.
    /// </summary>
    public static IEnumerable<string> KnownNames => Known.Keys;

    /// <summary>
    /// Reads the machine value; a user value is only reported as ignored.
    /// </summary>
    public static string? ReadValue(Func<string?> readMachine, Func<string?> readUser,
                                    out bool ignoredUserValue)
    {
        // The user value is read only to set the flag, never returned.
        ignoredUserValue = !string.IsNullOrWhiteSpace(NonBlankOrNull(readUser));
        return NonBlankOrNull(readMachine);
    }

    public static string? ReadValueFromRegistry(out bool ignoredUserValue)
    {
        return ReadValue(
            readMachine: () =>
            {
                // A missing key yields null and a non-string value is dropped by the cast, both
                // meaning "not set".
                using var key = Registry.LocalMachine.OpenSubKey(RegistrySubKey);
                return key?.GetValue(ValueName) as string;
            },
            readUser: () =>
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
                return key?.GetValue(ValueName) as string;
            },
            out ignoredUserValue);
    }

    /// <summary>
    /// Decides the base URLs that win for this run.
    /// </summary>
    public static Result Resolve(string? channelIdentityBaseUrl,
                                 string? channelProxyBaseUrl,
                                 string? overrideValue,
                                 bool signIn)
    {
        // Returned untouched when no override applies, with Applied false.
        var channel = new Result(channelIdentityBaseUrl, channelProxyBaseUrl, false, null, null);

        if (string.IsNullOrWhiteSpace(overrideValue))
        {
            return channel;
        }

        var name = overrideValue.Trim();
        // Names match case-insensitively, so "Staging" and "STAGING" both count.
        if (!Known.TryGetValue(name, out var baseUrl))
        {
            // An unreadable value changes nothing. The raw value is not echoed back:
            // anything typed into the registry value lands verbatim in the log file.
            return channel with
            {
                Warning = $"ignored unknown {ValueName} value; expected one of: {string.Join(", ", Known.Keys)}",
            };
        }

        // Without a configured channel to override, on sign-in it would store identity alone
        // and leave the proxy stale.
        if (signIn &&
            (string.IsNullOrWhiteSpace(channelIdentityBaseUrl) || string.IsNullOrWhiteSpace(channelProxyBaseUrl)))
        {
            // Both channel hosts must exist on sign-in; outside sign-in the override applies even
            // with no channel configured.
            return channel with
            {
                Warning = $"ignored {ValueName} ({name}): no configured channel host in settings",
            };
        }

        // The proxy is derived from the same host, e.g. staging base + "/assistant"; the
        // environment is stored lowercase.
        return new Result(
            IdentityBaseUrl: baseUrl,
            ProxyBaseUrl: baseUrl + AssistantProxyUrl.PathSuffix,
            Applied: true,
            Environment: name.ToLowerInvariant(),
            Warning: null);
    }

    /// <summary>
    /// The staging test licence key: the environment value first, then the per-user value.
    /// </summary>
    public static string? StagingKey(Func<string?> readEnvironment, Func<string?> readUser)
    {
        // The environment variable wins over the per-user value; whitespace-only values count as
        // absent in both.
        var environment = NonBlankOrNull(readEnvironment)?.Trim();
        if (!string.IsNullOrEmpty(environment))
        {
            return environment;
        }

        var user = NonBlankOrNull(readUser)?.Trim();
        return string.IsNullOrEmpty(user) ? null : user;
    }

    /// <summary>
    /// Reads the staging key from the environment variable and the per-user registry value.
    /// </summary>
    public static string? StagingKeyFromSettings()
    {
        return StagingKey(
            () => Environment.GetEnvironmentVariable(StagingKeyEnvironmentVariable),
            () =>
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
                return key?.GetValue(StagingKeyValueName) as string;
            });
    }

    public static bool IsLoopbackHost(string baseUrl)
    {
        // No scheme check here, unlike the loopback test in the host logic.
        return Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    /// <summary>
    /// True when <paramref name="first"/> and <paramref name="second"/> share scheme and host
    /// (case-insensitive).
    /// </summary>
    private static bool SameHost(string? first, string? second)
    {
        // Ports are not compared, so the same host on different ports still matches.
        return Uri.TryCreate(first, UriKind.Absolute, out var a) &&
               Uri.TryCreate(second, UriKind.Absolute, out var b) &&
               string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when <paramref name="baseUrl"/> is a known staging host override value.
    /// </summary>
    public static bool IsStagingHost(string? baseUrl)
    {
        return Known.Values.Any(url => SameHost(url, baseUrl));
    }

    /// <summary>
    /// Classifies the resolved identity host.
    /// </summary>
    public static IdentityHostKind ClassifyIdentityHost(string identityBaseUrl,
                                                        string? channelIdentityBaseUrl)
    {
        // Staging is checked first, so a host that is both staging and channel gets the test key.
        if (IsStagingHost(identityBaseUrl))
        {
            return IdentityHostKind.Staging;
        }

        if (IsLoopbackHost(identityBaseUrl))
        {
            return IdentityHostKind.Loopback;
        }

        return SameHost(identityBaseUrl, channelIdentityBaseUrl)
            ? IdentityHostKind.Channel
            : IdentityHostKind.Other;
    }

    /// <summary>
    /// Picks the licence key for sign-in from the identity host: the test key on staging or
    /// loopback hosts, the licence key on the channel host, none otherwise.
    /// </summary>
    public static string? LicenceKeyForSignIn(string identityBaseUrl,
                                               string? channelIdentityBaseUrl,
                                               string? licenceKey,
                                               string? testKey)
    {
        var key = ClassifyIdentityHost(identityBaseUrl, channelIdentityBaseUrl) switch
        {
            IdentityHostKind.Staging or IdentityHostKind.Loopback => testKey,
            IdentityHostKind.Channel => licenceKey,
            _ => null,
        };

        // A blank key becomes null, so callers never send an empty key.
        return string.IsNullOrWhiteSpace(key) ? null : key;
    }

    /// <summary>
    /// On a staging host the fixed staging provider; otherwise the resolved provider.
    /// </summary>
    public static string? HistoryProvider(bool staging, string? resolvedProvider)
    {
        return staging ? Readings.EnvHistoryProvider : resolvedProvider;
    }

    /// <summary>
    /// Scheme plus authority for a log line. Absolute URLs only. The request query is never logged.
    /// </summary>
    public static string HostForLog(string? url)
    {
        // Only scheme and authority are kept, so paths, queries and user info never reach the log.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
            : "(unset)";
    }

    public sealed record Result(
        string? IdentityBaseUrl,
        string? ProxyBaseUrl,
        bool Applied,
        string? Environment,
        string? Warning);

    /// <summary>
    /// How the resolved identity host came to be, read against the auth/hosting channel host.
    /// </summary>
    public enum IdentityHostKind
    {
        Staging,

        Loopback,

        Channel,

        Other,
    }
}
