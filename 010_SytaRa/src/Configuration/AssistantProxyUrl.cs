namespace SytaRa.Configuration;

/// <summary>
/// Resolves the HTTPS assistant proxy origin the assistant connects to after sign-in.
/// </summary>
public static class AssistantProxyUrl
{
    /// <summary>
    /// Path appended to the API host when the proxy origin is derived from it.
    /// </summary>
    public const string PathSuffix = "/assistant";

    /// <summary>
    /// Picks the assistant proxy origin for this build. An explicit value in settings wins.
    /// Otherwise, when allowed, derives the HTTPS host + <see cref="PathSuffix"/> from
    /// <paramref name="apiUrl"/>.
    /// Returns null when nothing trustworthy can be derived (no channel host, non-HTTPS).
    /// </summary>
    public static string? Resolve(string? configured, bool fromApiHost, string? apiUrl)
    {
        // A configured value is used as is, without HTTPS or derive checks.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        if (!fromApiHost || string.IsNullOrWhiteSpace(apiUrl))
        {
            // Never point at prod when the channel host is missing or a non-HTTPS derive failed.
            return null;
        }

        if (!Uri.TryCreate(apiUrl.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        return uri.GetLeftPart(UriPartial.Authority) + PathSuffix;
    }

    /// <summary>
    /// Convenience overload for settings facades that still expose the flag as a string.
    /// </summary>
    public static string? Resolve(string? configured, string fromApiHostSetting)
    {
        // Unparsable or missing text means false, so no proxy is derived.
        var fromApiHost = bool.TryParse(fromApiHostSetting, out var parsed) && parsed;
        return Resolve(configured, fromApiHost, AlriMexApiSettings.ApiUrl);
    }
}
