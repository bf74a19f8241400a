using System.Net;
using System.Text.Json;

namespace SytaRa.Assistant.History;

public sealed partial class FireCadApiConversationStore
{
    /// <summary>The authorization scheme the license credential is sent under.</summary>
    private static class DesignerCredential
    {
        public const string Scheme = "Bearer";
    }

    /// <summary>
    /// The 403 as an exception, with the service's reason (<c>detail</c>, <c>message</c> or
    /// <c>title</c> of the body) when it gave one. The response is disposed.
    /// </summary>
    private static async Task<ConversationStoreForbiddenException> ReadForbiddenAsync(
        HttpResponseMessage resp, CancellationToken ct)
    {
        using (resp)
        {
            string? reason = null;
            try
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var name in new[] { "detail", "message", "title" })
                    {
                        if (document.RootElement.TryGetProperty(name, out var value) &&
                            value.ValueKind == JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(value.GetString()))
                        {
                            reason = value.GetString();
                            break;
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // A body that is not JSON carries no reason.
            }

            return new ConversationStoreForbiddenException(
                reason ?? $"The conversation store refused access (HTTP {(int)HttpStatusCode.Forbidden}).");
        }
    }
}
