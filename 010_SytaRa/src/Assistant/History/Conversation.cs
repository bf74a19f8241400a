/*
 * Extends a conversation summary with its list of turns, serialized under the JSON key "turns".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SytaRa.Assistant.History;

public sealed class Conversation : ConversationSummary
{
    [JsonPropertyName("turns")]
    public List<TurnRecord> Turns { get; set; } = [];

}
