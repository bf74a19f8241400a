namespace SytaRa.Configuration;

/// <summary>
/// Per-run host override so a developer can point this machine at a different API host -
/// including HTTP localhost URLs for local work. Debug builds only.
/// </summary>
public static class DeveloperEnvironmentOverride
{
    /// <summary>
    /// Returns the raw value on debug builds, null otherwise, so release behaviour never sees it.
    /// </summary>
    public static string? Apply(string? environmentValue, bool isDebugBuild)
    {
        // Release callers always get null, so any override value is discarded without being read.
        return isDebugBuild ? environmentValue : null;
    }
}
