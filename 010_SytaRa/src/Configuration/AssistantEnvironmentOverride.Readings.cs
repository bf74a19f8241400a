using SytaRa.Assistant.History;

namespace SytaRa.Configuration;

public static partial class AssistantEnvironmentOverride
{
    /// <summary>
    /// Calls the reader; a blank value gives null.
    /// </summary>
    private static string? NonBlankOrNull(Func<string?> read)
    {
        var value = read?.Invoke();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Values fixed for the staging environment.
    /// </summary>
    private static class Readings
    {
        /// <summary>Staging signs in against the API, so its history lives there.</summary>
        public const string EnvHistoryProvider = ConversationStoreFactory.AlriMexApi;
    }
}
