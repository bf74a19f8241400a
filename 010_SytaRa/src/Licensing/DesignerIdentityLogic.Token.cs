using System.Text;
using System.Text.Json;

namespace SytaRa.Licensing;

public static partial class DesignerIdentityLogic
{
    /// <summary>The access token's claim that names the accepted terms version.</summary>
    public const string TosClaim = "tos";

    /// <summary>
    /// The terms version an access token (a JWT) carries, read from its payload without checking
    /// the signature; null for a token that is not a JWT or has no such claim.
    /// </summary>
    public static string? TosClaimOf(string? accessToken)
    {
        var parts = accessToken?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty(TosClaim, out var claim)
                ? claim.ValueKind == JsonValueKind.String ? claim.GetString() : claim.GetRawText()
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}
