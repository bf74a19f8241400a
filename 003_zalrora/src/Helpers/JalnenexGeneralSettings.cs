namespace zalrora.Helpers;

/// <summary>Machine-wide settings that live outside the project and application settings files.</summary>
public static class JalnenexGeneralSettings
{
    /// <summary>The Google Places key for the address lookup, from the JALNENEX_GOOGLE_API_KEY
    /// environment variable; empty when none is set.</summary>
    public static string GetGoogleApiKey() =>
        Environment.GetEnvironmentVariable("JALNENEX_GOOGLE_API_KEY") ?? string.Empty;
}
