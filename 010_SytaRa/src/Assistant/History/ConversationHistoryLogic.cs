using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SytaRa.Assistant.History;

/// <summary>
/// Pure conversation-history logic, no I/O, so it is unit-testable in isolation. Owns the wire
/// shape the local and cloud stores share, the title / lane / outcome derivation, the
/// deterministic project-key hash, and deserialisation that tolerates an older or newer document.
/// </summary>
public static class ConversationHistoryLogic
{
    /// <summary>Title cap: the derived title is truncated at ≤ 80 characters with a trailing `…`
    /// ('\u2026' only when truncation actually occurred).</summary>
    public const int TitleMaxChars = 80;

    /// <summary>Prefix of a turn id minted locally when the engine supplied none — `local:` joined
    /// with the conversation id and turn seq — so an id that did come from the engine can never
    /// collide with one this extension invented.</summary>
    public const string FallbackTurnIdPrefix = "local:";

    /// <summary>
    /// The wire/at-rest JSON options shared by both stores: camelCase comes from the properties'
    /// explicit `[JsonPropertyName]`; case-insensitive reads cover a document written before the
    /// explicit names. Unknown properties are ignored by default.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Copies the shared options so the at-rest file gets indentation without changing the terse
    /// wire form that JsonOptions produces.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedOptions = new(JsonOptions)
    {
        WriteIndented = true
    };

    /// <summary>
    /// `conversations.title`: the user's first Assistant question, whitespace collapsed onto one
    /// line, truncated at <see cref="TitleMaxChars"/> characters with a trailing `…`; a title
    /// within the cap is returned whole.
    /// </summary>
    public static string Title(string firstQuestion)
    {
        // Null, empty or all-whitespace input gives an empty title rather than throwing.
        if (string.IsNullOrWhiteSpace(firstQuestion))
            return string.Empty;

        // Any run of whitespace, line breaks included, becomes a single space. For example "a \n\t
        // b" becomes "a b".
        var singleLine = new StringBuilder(firstQuestion.Length);
        var pendingSpace = false;
        foreach (char c in firstQuestion.Trim())
        {
            if (char.IsWhiteSpace(c))
            {
                pendingSpace = true;
                continue;
            }

            // The length check keeps a separator out of the front of the title, although Trim has
            // already removed leading whitespace.
            if (pendingSpace && singleLine.Length > 0)
                singleLine.Append(' ');
            pendingSpace = false;
            singleLine.Append(c);
        }

        // Exactly 80 characters is still within the cap and gets no ellipsis.
        if (singleLine.Length <= TitleMaxChars)
            return singleLine.ToString();

        // An 81-character title keeps characters 0..79. If the 80th is a high surrogate it keeps
        // 79, so the emoji is dropped whole instead of leaving half a pair.
        var cut = TitleMaxChars;
        if (char.IsHighSurrogate(singleLine[cut - 1]))
            cut--; // never split a surrogate pair
        // TrimEnd keeps a space out of the gap before the ellipsis, so the result can be shorter
        // than 80 plus one.
        return singleLine.ToString(0, cut).TrimEnd() + '…';
    }

    /// <summary>
    /// `research` only when the assistant reply reports the research lane; anything else —
    /// including no reply at all — is the general lane.
    /// </summary>
    public static string Lane(string intent) =>
        string.Equals(intent?.Trim(), CloudAssistantModelLogic.ResearchIntent, StringComparison.OrdinalIgnoreCase)
            ? CloudAssistantModelLogic.ResearchIntent
            : CloudAssistantLogic.GeneralMode;

    /// <summary>
    /// The turn's outcome from the stream's final stop reason. No stop reason at all is an
    /// <c>error</c>; an unrecognised one is <c>completed</c> when there is an answer and no error,
    /// otherwise <c>error</c>.
    /// </summary>
    public static string Outcome(string stopReason, string error, bool hasAnswer)
    {
        // The comparison is case- and padding-insensitive, so " End_Turn " matches the same way
        // the lowercase constant does.
        switch (stopReason?.Trim().ToLowerInvariant())
        {
            // The stream ended without reporting why, so it is treated as a failure even when
            // answer text arrived.
            case null:
            case "":
                return CloudAssistantModelLogic.OutcomeError;
            case CloudAssistantModelLogic.StopEndTurn:
            case CloudAssistantModelLogic.StopSequence:
            case CloudAssistantModelLogic.StopToolUse:
            case CloudAssistantModelLogic.StopDone:
            case CloudAssistantModelLogic.StopComplete:
            case CloudAssistantModelLogic.StopFinished:
            case CloudAssistantModelLogic.StopSuccess:
                return CloudAssistantModelLogic.OutcomeCompleted;
            // Both spellings of cancelled map to the same outcome.
            case CloudAssistantModelLogic.OutcomeCancelled:
            case CloudAssistantModelLogic.StopCanceled:
                return CloudAssistantModelLogic.OutcomeCancelled;
            case CloudAssistantModelLogic.StopMaxTurns:
                return CloudAssistantModelLogic.OutcomeLimitReached;
            case CloudAssistantModelLogic.StopTimeout:
                return CloudAssistantModelLogic.OutcomeTimedOut;
            case CloudAssistantModelLogic.OutcomeError:
            case CloudAssistantModelLogic.StopFailed:
                return CloudAssistantModelLogic.OutcomeError;
            default:
                // This is the fallback for a stop reason not listed above: only an actual answer
                // with no error text counts as completed.
                return hasAnswer && string.IsNullOrWhiteSpace(error)
                    ? CloudAssistantModelLogic.OutcomeCompleted
                    : CloudAssistantModelLogic.OutcomeError;
        }
    }

    /// <summary>Builds the wire turn record both stores append; lane/outcome are derived.</summary>
    public static TurnRecord FromTurn(
        string conversationId,
        int seq,
        string question,
        IEnumerable<string> attachments,
        IEnumerable<(string Name, bool Ok)> tools,
        string answer,
        string stopReason,
        string intent,
        string engineTurnId,
        string error,
        DateTimeOffset endedAt,
        long durationMs)
    {
        // A whitespace-only answer counts as no answer. It is stored as null and feeds the outcome
        // as absent.
        var hasAnswer = !string.IsNullOrWhiteSpace(answer);
        return new TurnRecord
        {
            TurnId = string.IsNullOrWhiteSpace(engineTurnId)
                ? FallbackTurnId(conversationId, seq)
                : engineTurnId.Trim(),
            Seq = seq,
            AskedAt = endedAt - TimeSpan.FromMilliseconds(Math.Max(0, durationMs)),
            EndedAt = endedAt,
            Lane = Lane(intent),
            Question = question ?? string.Empty,
            Attachments = (attachments ?? Enumerable.Empty<string>())
                .Where(name => !string.IsNullOrEmpty(name))
                .Select(name => new TurnAttachment { Name = name })
                .ToList(),
            Answer = hasAnswer ? answer : null,
            Tools = (tools ?? Enumerable.Empty<(string, bool)>())
                .Where(tool => !string.IsNullOrEmpty(tool.Name))
                .Select(tool => new TurnTool { Name = tool.Name, Failed = !tool.Ok })
                .ToList(),
            Outcome = Outcome(stopReason, error, hasAnswer)
        };
    }

    /// <summary>
    /// Example: conversation " abc " with seq 3 gives "local:abc:3". The invariant culture keeps
    /// the seq digits ASCII in every locale.
    /// </summary>
    public static string FallbackTurnId(string conversationId, int seq) =>
        FallbackTurnIdPrefix
        + (conversationId ?? string.Empty).Trim()
        + ':'
        + seq.ToString(CultureInfo.InvariantCulture);

    /// <summary>True for an id <see cref="FallbackTurnId"/> minted (the engine did not supply one).</summary>
    public static bool IsFallbackTurnId(string turnId) =>
        turnId != null && turnId.StartsWith(FallbackTurnIdPrefix, StringComparison.Ordinal);

    /// <summary>The palette's GUID conversation id as the store/server key (a 32-hex-char "N" form).</summary>
    public static string ServerConversationId(Guid paletteConversationId) =>
        paletteConversationId.ToString("N");

    /// <summary>
    /// The local store's project file key: the stored id when the conversation carries one, else
    /// the SHA-256 of the case-folded normalised project path; <c>null</c> when neither exists
    /// ("No project"). Pure — the host supplies the path read from the live document.
    /// </summary>
    public static string? ProjectKey(Guid? projectId, string? projectPath)
    {
        // An all-zero GUID is treated as no id, so it falls through to the path hash.
        if (projectId.HasValue && projectId.Value != Guid.Empty)
            return projectId.Value.ToString("N");
        if (string.IsNullOrWhiteSpace(projectPath))
            return null;

        // Separators are unified before hashing so "C:/x" and "C:\x" produce the same key.
        var normalised = projectPath.Trim().Replace('/', '\\');
        try
        {
            normalised = Path.GetFullPath(normalised);
        }
        catch (Exception)
        {
            // Not an absolute/valid path — hash the raw string; the key only needs to be stable.
        }

        // The trailing separator is dropped and the path upper-cased, so "c:\proj\" and "C:\PROJ"
        // hash the same. The key is "p-" plus the first 16 bytes of the hash as 32 lowercase hex
        // characters.
        normalised = normalised.TrimEnd('\\').ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalised));
        return "p-" + Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    /// <summary>Parses a list response, accepting the conversations in a bare array or under a
    /// list property, unknown properties ignored.</summary>
    public static List<ConversationSummary> ParseSummaries(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<ConversationSummary>();

        // Malformed JSON throws a JsonException here; only an empty or blank body is handled
        // quietly.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // These property names are checked in this order, and the first one holding an array
            // wins.
            foreach (var property in new[] { "conversations", "Conversations", "items", "Items" })
            {
                if (root.TryGetProperty(property, out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    root = list;
                    break;
                }
            }
        }

        // Any other shape, such as a scalar or an object with no list property, yields an empty
        // list rather than an error.
        if (root.ValueKind != JsonValueKind.Array)
            return new List<ConversationSummary>();

        var parsed = JsonSerializer.Deserialize<List<ConversationSummary>>(root, JsonOptions)
                     ?? new List<ConversationSummary>();
        // Null array entries are dropped. Each item is re-projected to a plain summary, so turns
        // never leak into a list result.
        return parsed.Where(item => item != null).Select(Summary).ToList();
    }

    /// <summary>Reads `{deleted: N}`; 0 for anything without the count.</summary>
    public static int ParseDeletedCount(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return 0;

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // A count that is missing, non-numeric or outside the int range reads as 0.
            if (root.TryGetProperty("deleted", out var count) && count.TryGetInt32(out var value))
                return value;
        }

        return 0;
    }

    /// <summary>Parses one turn record (older/newer documents tolerated); null for an empty body.</summary>
    public static TurnRecord? ParseTurn(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        // Normalise fills in defaults so callers never see null strings or lists from a partial
        // document.
        var turn = JsonSerializer.Deserialize<TurnRecord>(json, JsonOptions);
        return turn == null ? null : Normalise(turn);
    }

    /// <summary>Parses one conversation with its turns (older/newer documents tolerated); null for
    /// an empty body.</summary>
    public static Conversation? ParseConversation(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        var conversation = JsonSerializer.Deserialize<Conversation>(json, JsonOptions);
        return conversation == null ? null : Normalise(conversation);
    }

    /// <summary>Serialises a conversation in the shared shape (indented for the at-rest file, terse
    /// for the wire).</summary>
    public static string Serialize(Conversation conversation, bool indented = false) =>
        JsonSerializer.Serialize(conversation, indented ? IndentedOptions : JsonOptions);

    /// <summary>A fresh summary value (no turns) carrying <paramref name="conversation"/>'s metadata.</summary>
    public static ConversationSummary Summary(ConversationSummary conversation) =>
        new()
        {
            Id = conversation.Id,
            Title = conversation.Title,
            CreatedAt = conversation.CreatedAt,
            LastTurnAt = conversation.LastTurnAt,
            TurnCount = conversation.TurnCount,
            ProjectId = conversation.ProjectId
        };

    /// <summary>
    /// The turns in <c>seq</c> order, nulls dropped: a missing attachments/tools list is an empty
    /// one, a blank outcome reads as <c>completed</c>, and a missing turn id becomes empty.
    /// </summary>
    public static List<TurnRecord> NormalizeTurns(IEnumerable<TurnRecord>? turns) =>
        (turns ?? Enumerable.Empty<TurnRecord>())
        .Where(turn => turn != null)
        .Select(Normalise)
        .OrderBy(turn => turn.Seq)
        .ToList();

    /// <summary>
    /// Null id and title become empty. A full conversation also gets its turns cleaned and sorted
    /// by seq.
    /// </summary>
    private static T Normalise<T>(T summary) where T : ConversationSummary
    {
        summary.Id ??= string.Empty;
        summary.Title ??= string.Empty;
        if (summary is Conversation conversation)
            conversation.Turns = (conversation.Turns ?? new List<TurnRecord>())
                .Where(turn => turn != null)
                .Select(Normalise)
                .OrderBy(turn => turn.Seq)
                .ToList();
        return summary;
    }

    private static TurnRecord Normalise(TurnRecord turn)
    {
        turn.TurnId ??= string.Empty;
        // A turn stored without a lane reads as the general lane.
        turn.Lane = string.IsNullOrWhiteSpace(turn.Lane) ? CloudAssistantLogic.GeneralMode : turn.Lane;
        turn.Question ??= string.Empty;
        turn.Attachments = (turn.Attachments ?? new List<TurnAttachment>())
            .Where(item => item != null)
            .ToList();
        turn.Tools = (turn.Tools ?? new List<TurnTool>())
            .Where(item => item != null)
            .ToList();
        // A turn stored without an outcome reads as completed, not as an error.
        turn.Outcome = string.IsNullOrWhiteSpace(turn.Outcome) ? CloudAssistantModelLogic.OutcomeCompleted : turn.Outcome;
        return turn;
    }
}
