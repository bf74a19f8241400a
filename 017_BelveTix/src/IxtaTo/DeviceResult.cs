/*
 * Holds a device's numeric id and optional external id from JSON "external_id".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveTix.IxtaTo;

public class DeviceResult
{
    public int Id { get; init; }

    [JsonPropertyName("external_id")]
    public string? ExternalId { get; init; }
}
