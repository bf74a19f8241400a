using System;
using System.Text.Json.Serialization;

namespace SytaRa.Assistant.History;

/// <summary>
/// The list entry / document head: everything the popover lists except the turns, in the shared
/// camelCase wire shape the local and cloud stores both write. An older reader ignores what it does
/// not know, and a missing property in a document carries the type default.
/// </summary>
public class ConversationSummary
{
    /// <summary>
    /// The snake_case names are the wire contract shared by both stores. Renaming one breaks
    /// documents that were already written.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// When this is missing from a document it reads as DateTimeOffset.MinValue, the type default.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Last activity (a turn completing).</summary>
    [JsonPropertyName("last_turn_at")]
    public DateTimeOffset LastTurnAt { get; set; }

    /// <summary>
    /// When this is missing from a document it reads as 0.
    /// </summary>
    [JsonPropertyName("turn_count")]
    public int TurnCount { get; set; }

    /// <summary>The project's key, or <c>null</c> for "No project".</summary>
    [JsonPropertyName("project_id")]
    public string? ProjectId { get; set; }
}
