namespace SytaRa.Configuration;

/// <summary>
/// Reads the host a build talks to from the machine registry line; a user value is only
/// reported as ignored.
/// </summary>
public static class ApiHostRegistryLogic
{
    public static string Resolve(string? machineValue, string? userValue, out bool ignoredUserValue)
    {
        // Reported whenever the user value is non-blank, even when it equals the machine value.
        ignoredUserValue = !string.IsNullOrWhiteSpace(userValue);
        // Null becomes empty, so callers never get null; whitespace is returned as is.
        return machineValue ?? string.Empty;
    }
}
