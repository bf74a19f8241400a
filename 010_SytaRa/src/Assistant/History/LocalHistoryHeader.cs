using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SytaRa.Assistant.History;

/// <summary>
/// A chat's on-disk header: the <see cref="ConversationSummary"/> fields plus, for
/// paged chats, the turn index.
/// </summary>
/// <remarks>
/// A <b>legacy</b> header is a single-file chat: it carries its turns inline and no
/// page files exist. A <b>paged</b> header (<see cref="LocalFormat"/>
/// <c>== LocalHistoryPages.FormatPaged</c>) carries the index fields and its turns
/// live in the chat's page files.
/// </remarks>
public sealed class LocalHistoryHeader : ConversationSummary
{
    /// <summary>
    /// Local storage layout version: absent => legacy single file (inline <see cref="Turns"/>,
    /// no page files); <c>2</c> => paged.
    /// </summary>
    [JsonPropertyName("local_format")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LocalFormat { get; set; }

    /// <summary>
    /// The transcript's index: one entry per turn, with its ordinal.
    /// </summary>
    [JsonPropertyName("turn_index")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TurnIndexEntry>? TurnIndex { get; set; }

    /// <summary>
    /// Every turn of a legacy (unpaged) chat, inline. Null when not present.
    /// </summary>
    [JsonPropertyName("turns")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TurnRecord>? Turns { get; set; }

    /// <summary>
    /// True for a legacy chat: no <c>local_format</c>.
    /// </summary>
    [JsonIgnore]
    public bool IsLegacy => LocalFormat == null;
}
