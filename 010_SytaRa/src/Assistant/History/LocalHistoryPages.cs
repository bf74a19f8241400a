using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SytaRa.Assistant.History;

/// <summary>
/// The paged local history layout: a chat's header carries the turn index, and its
/// bodies live in <c>pages/0001.json</c>… of <see cref="PageSize"/> <see cref="TurnRecord"/>s
/// each. One page file holds a plain <c>TurnRecord</c> array.
/// </summary>
public static class LocalHistoryPages
{
    /// <summary>
    /// Turns per page file.
    /// </summary>
    public const int PageSize = 25;

    /// <summary>Header layout version for paged chats (absent == legacy single file).</summary>
    public const int FormatPaged = 2;

    /// <summary>
    /// Writer options for page and header files: the history's own options, indented.
    /// </summary>
    private static readonly JsonSerializerOptions s_strictPageJsonOptions = new(ConversationHistoryLogic.JsonOptions) { WriteIndented = true };

    // The per-chat page folder's name.
    public static string FolderName(string conversationId) =>
        conversationId + "/pages";

    /// <summary>“0001.json”. Zero-padded to four digits.</summary>
    public static string FileName(int number) => number.ToString("D4", CultureInfo.InvariantCulture) + ".json";

    /// <summary>
    /// A page's number from its basename, or false for anything that is not a page
    /// file. Only names of at least four digits with a positive value parse.
    /// </summary>
    public static bool TryParseNumber(string fileName, out int number)
    {
        // Out-parameter is cleared first so every false return leaves it at zero.
        number = 0;
        if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
        // Drops the five-character ".json" suffix; the suffix check is case-insensitive, so
        // "0001.JSON" also parses.
        var stem = fileName[..^5];
        // Requiring digits only keeps signs, spaces and stray files in the folder from being read
        // as pages; fewer than four digits is not a page name.
        if (stem.Length < 4 || !stem.All(c => c >= '0' && c <= '9')) return false;
        // NumberStyles.None rejects anything but digits, and an over-long digit run that overflows
        // int fails instead of wrapping; "0000.json" is refused since pages start at 1.
        return int.TryParse(stem, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= 1;
    }

    /// <summary>
    /// Where the next turn lands, from the header's tail: (page number, create it
    /// now). A full page rolls to a fresh number; otherwise the current page grows.
    /// </summary>
    public static (int PageNumber, bool CreateNew) NextPlacement(int lastNumber, int lastPageTurnCount)
        => lastNumber <= 0 ? (1, true)
         : lastPageTurnCount >= PageSize ? (lastNumber + 1, true)
         : (lastNumber, false);

    /// <summary>A transcript split into chunks of <see cref="PageSize"/>, in order.</summary>
    public static List<List<TurnRecord>> Chunk(IReadOnlyList<TurnRecord> turns)
    {
        var pages = new List<List<TurnRecord>>();
        // Each chunk holds at most PageSize turns: 60 turns give pages of 25, 25 and 10; an empty
        // transcript gives no pages.
        for (var i = 0; i < turns.Count; i += PageSize)
            pages.Add(turns.Skip(i).Take(PageSize).ToList());
        return pages;
    }

    /// <summary>
    /// Parses one page file's text into its turns and normalizes them
    /// (<see cref="ConversationHistoryLogic.NormalizeTurns"/>).
    /// </summary>
    /// <remarks>
    /// The file is a flat JSON array of <see cref="TurnRecord"/>.
    /// </remarks>
    public static List<TurnRecord> ParseTurns(string json)
    {
        // A JSON "null" document deserializes to null and is turned into an error here rather than
        // an empty page.
        var turns = JsonSerializer.Deserialize<List<TurnRecord>>(json, ConversationHistoryLogic.JsonOptions)
                 ?? throw new JsonException("A history page is empty or not an array of turns.");
        return ConversationHistoryLogic.NormalizeTurns(turns);
    }

    /// <summary>A page's file text: the turns, flat.</summary>
    public static string SerializeTurns(IEnumerable<TurnRecord> turns) =>
        JsonSerializer.Serialize(turns.ToList(), s_strictPageJsonOptions);

    /// <summary>
    /// A chat's header file text: the header fields directly.
    /// </summary>
    public static string SerializeHeader(LocalHistoryHeader header) =>
        JsonSerializer.Serialize(header, s_strictPageJsonOptions);

    /// <summary>
    /// The header object out of a chat file, normalized. Null or blank text, or a
    /// document that deserializes to null, returns null.
    /// </summary>
    public static LocalHistoryHeader? ParseHeader(string json)
    {
        // Blank text means no header, not an error, so callers must handle a null result.
        if (string.IsNullOrWhiteSpace(json)) return null;
        var header = JsonSerializer.Deserialize<LocalHistoryHeader>(json, ConversationHistoryLogic.JsonOptions);
        if (header == null) return null;
        // Id and Title are never left null after parsing, even when the file omits them.
        header.Id ??= string.Empty;
        header.Title ??= string.Empty;

        // A turn index whose entries lack their ordinal is rejected.
        if (header.TurnIndex != null && header.TurnIndex.Any(entry => entry == null || entry.Seq < 1))
            throw new JsonException("A chat file's turn index is a page file's shape.");

        // Inline turns are normalized like every other store entry.
        if (header.Turns != null)
            header.Turns = ConversationHistoryLogic.NormalizeTurns(header.Turns);
        return header;
    }

    /// <summary>
    /// Folds a loaded page's turns into the header's index and metadata. The index
    /// add is per id and idempotent (a turn already indexed is not added twice).
    /// </summary>
    public static void ApplyPage(LocalHistoryHeader header, IReadOnlyList<TurnRecord> pageTurns)
    {
        // Ids use ordinal comparison, so ids differing only in case are distinct entries.
        var added = new HashSet<string>(pageTurns.Select(t => t.TurnId), StringComparer.Ordinal);
        // Entries for turns on this page are removed before re-adding, so reapplying the same page
        // replaces its entries rather than duplicating them; re-added entries move to the end.
        var index = (header.TurnIndex ?? new List<TurnIndexEntry>()).Where(entry => !added.Contains(entry.TurnId)).ToList();
        index.AddRange(pageTurns.Select(t => new TurnIndexEntry { TurnId = t.TurnId, Seq = t.Seq }));
        header.TurnIndex = index;
        // TurnCount follows the index length, not the number of turns seen.
        header.TurnCount = index.Count;
        foreach (var turn in pageTurns)
        {
            // A live turn has no EndedAt, so its ask time stands in as its latest activity.
            var stamp = turn.EndedAt ?? turn.AskedAt;
            if (stamp > header.LastTurnAt) header.LastTurnAt = stamp;
            // A default AskedAt is skipped so a missing stamp never becomes the chat's creation
            // time; a default CreatedAt is treated as unset.
            if (turn.AskedAt != default && (header.CreatedAt == default || header.CreatedAt > turn.AskedAt))
                header.CreatedAt = turn.AskedAt;
        }
    }
}
