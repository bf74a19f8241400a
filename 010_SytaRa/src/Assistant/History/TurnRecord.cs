using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaRa.Assistant.History;

/// <summary>
/// One copilot turn — the unit of the local history. <see cref="AskedAt"/>,
/// <see cref="Lane"/>, <see cref="Question"/> and <see cref="Attachments"/> describe
/// the ask; <see cref="Answer"/>, <see cref="Tools"/>, <see cref="Parts"/> and
/// <see cref="Outcome"/> describe how it ended.
/// </summary>
public sealed class TurnRecord
{
    /// <summary>The turn's id.</summary>
    [JsonPropertyName("turn_id")]
    public string TurnId { get; set; } = string.Empty;

    /// <summary>Transcript-local ordinal (1-based).</summary>
    [JsonPropertyName("seq")]
    public int Seq { get; set; }

    /// <summary>Instant of the ask.</summary>
    [JsonPropertyName("asked_at")]
    public DateTimeOffset AskedAt { get; set; }

    /// <summary>Instant the turn ended — null while the turn is live.</summary>
    [JsonPropertyName("ended_at")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? EndedAt { get; set; }

    /// <summary>The turn's lane.</summary>
    [JsonPropertyName("lane")]
    public string Lane { get; set; } = "model";

    /// <summary>Exactly what was sent.</summary>
    [JsonPropertyName("question")]
    public string Question { get; set; } = string.Empty;

    /// <summary>Attachment manifests — file labels only.</summary>
    [JsonPropertyName("attachments")]
    public List<TurnAttachment> Attachments { get; set; } = [];

    /// <summary>The model's answer — null when the turn never had one.</summary>
    [JsonPropertyName("answer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Answer { get; set; }

    /// <summary>The retrievals the answering model ran.</summary>
    [JsonPropertyName("tools")]
    public List<TurnTool> Tools { get; set; } = [];

    /// <summary>The turn's end state (<see cref="TurnOutcomes"/>).</summary>
    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = TurnOutcomes.Pending;

    /// <summary>
    /// The turn's structured model exchange, verbatim. Null = none captured.
    /// </summary>
    [JsonPropertyName("parts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Parts { get; set; }
}
