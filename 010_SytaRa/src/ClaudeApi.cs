using System.Net.Http;

namespace SytaRa
{
    /// <summary>
    /// Where the Anthropic Messages API lives and the headers a request to it carries.
    /// </summary>
    public static class ClaudeApi
    {
        public const string Base = "https://api.anthropic.com";

        public const string Version = "2023-06-01";

        /// <summary>Adds the key and the API version to <paramref name="request"/>.</summary>
        public static void Headers(HttpRequestMessage request, string apiKey)
        {
            request.Headers.Add("x-api-key", apiKey);
            request.Headers.Add("anthropic-version", Version);
        }
    }

    /// <summary>
    /// The models a session talks to.
    /// </summary>
    public static class SessionModel
    {
        public const string ClaudeDefaultModel = "claude-sonnet-4-5";
    }

    /// <summary>
    /// The per-user data folder under LocalApplicationData.
    /// </summary>
    public static class UserData
    {
        public const string Folder = "Designer";
    }
}
