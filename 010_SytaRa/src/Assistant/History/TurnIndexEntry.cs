using System.Text.Json.Serialization;

namespace SytaRa.Assistant.History;

/// <summary>
/// One entry of the chat's turn index: the id of a turn and its ordinal.
/// </summary>
public sealed class TurnIndexEntry
{
    /// <summary>
    /// Matches the TurnId of the TurnRecord this entry indexes.
    /// </summary>
    [JsonPropertyName("turn_id")]
    public string TurnId { get; set; } = string.Empty;

    /// <summary>Display order across the chat (1-based, equals the owning turn's).</summary>
    [JsonPropertyName("seq")]
    public int Seq { get; set; }
}
