using System.Text.Json.Serialization;

namespace SytaRa.Assistant.History;

/// <summary>
/// One attachment's history footprint: the name the user saw and, optionally,
/// the stored brief's file name.
/// </summary>
public sealed class TurnAttachment
{
    /// <summary>The bare file name the user saw on the chip.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The local store's bare file name for this attachment's brief; null when
    /// there is none (the key is then omitted).
    /// </summary>
    [JsonPropertyName("brief")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Brief { get; set; }
}
