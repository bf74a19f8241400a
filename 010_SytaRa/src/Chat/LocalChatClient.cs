using System.Text.Json;

namespace SytaRa.Chat
{
    /// <summary>
    /// Reading the model provider's answers.
    /// </summary>
    public static class LocalChatClient
    {
        /// <summary>
        /// The provider's own error text (<c>error.message</c>, else <c>detail.message</c>, else a
        /// top-level <c>message</c>), whole; null when the body carries none.
        /// </summary>
        public static string? ParseProviderError(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                foreach (var container in new[] { "error", "detail" })
                {
                    if (root.TryGetProperty(container, out var inner) && inner.ValueKind == JsonValueKind.Object &&
                        inner.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                        return message.GetString();
                }
                return root.TryGetProperty("message", out var top) && top.ValueKind == JsonValueKind.String
                    ? top.GetString()
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
