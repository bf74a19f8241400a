using System.Text.Json.Serialization;

namespace SytaRa.Assistant.History;

/// <summary>
/// One retrieval the answering model ran this turn, and whether it failed.
/// </summary>
public sealed class TurnTool
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// True when this retrieval failed during the turn.
    /// </summary>
    [JsonPropertyName("failed")]
    public bool Failed { get; set; }
}
