/*
 * Keeps chat history as files on disk: each project has a folder holding one header file per chat
 * and a folder of numbered page files with the chat's turns. Listing parses every top-level header
 * in the project folder. Opening reads the header, then takes either its inline turns or all pages
 * in ascending number order. Writes go through one semaphore, which serializes the sequence of
 * reading the header and last page, changing them and writing them back. Delete and clear remove
 * files directly without taking that gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SytaRa.Assistant.History;

/// <summary>
/// The local file store: one folder per project under the root, holding each chat's header
/// (<c>{id}.json</c>) and its page files (<c>{id}/pages/0001.json</c>…) in the
/// <see cref="LocalHistoryPages"/> layout. A legacy single-file chat is read as it is and moved
/// to pages on its next write.
/// </summary>
public sealed class LocalConversationStore : IConversationStore
{
    private readonly string _root;
    /// <summary>
    /// Only PutTurnAsync takes this gate. Reads, deletes and clears can therefore run while a write
    /// sits between its page write and its header write.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>A null or blank root is <c>LocalApplicationData\Designer\History</c>.</summary>
    public LocalConversationStore(string? root = null)
    {
        // Every path the store touches is built from this root through ProjectFolder, and the root
        // stays fixed for the store's lifetime.
        _root = string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Designer", "History")
            : root;
    }

    public bool SupportsWrites => true;

    public async Task<IReadOnlyList<ConversationSummary>> ListAsync(string projectId, DateTimeOffset? before, int limit, CancellationToken ct)
    {
        var folder = ProjectFolder(projectId);
        if (!Directory.Exists(folder)) return Array.Empty<ConversationSummary>();
        var headers = new List<ConversationSummary>();
        // The search is top-level only, so page files inside the per-chat subfolders never match.
        // Headers that ParseHeader rejects with null are skipped.
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            var header = LocalHistoryPages.ParseHeader(await File.ReadAllTextAsync(file, ct).ConfigureAwait(false));
            // The before bound is exclusive: a chat whose LastTurnAt equals it is left out.
            if (header != null && (before == null || header.LastTurnAt < before.Value))
                headers.Add(ConversationHistoryLogic.Summary(header));
        }
        // A limit of zero or less falls back to HistoryService.ListLimit. Every header is read and
        // sorted newest first before the cut, so a small limit still costs a full scan.
        return headers.OrderByDescending(h => h.LastTurnAt).Take(limit <= 0 ? HistoryService.ListLimit : limit).ToList();
    }

    public async Task<Conversation> OpenAsync(string projectId, string conversationId, CancellationToken ct)
    {
        var header = await ReadHeaderAsync(projectId, conversationId, ct).ConfigureAwait(false);
        // A chat with no header file opens as null.
        if (header == null) return null;
        var conversation = new Conversation
        {
            Id = header.Id,
            Title = header.Title,
            CreatedAt = header.CreatedAt,
            LastTurnAt = header.LastTurnAt,
            TurnCount = header.TurnCount,
            ProjectId = header.ProjectId,
        };
        // Legacy headers carry their turns inline; paged chats gather them from page files in page
        // order.
        var turns = header.IsLegacy
            ? header.Turns ?? new List<TurnRecord>()
            : await ReadPagesAsync(projectId, conversationId, ct).ConfigureAwait(false);
        conversation.Turns = ConversationHistoryLogic.NormalizeTurns(turns);
        return conversation;
    }

    /// <summary>
    /// Adds the turn to the chat's last page, or replaces the turn with the same id there; a full
    /// page rolls to a new one. The chat is created with <paramref name="title"/> on its first turn.
    /// </summary>
    public async Task PutTurnAsync(string projectId, string conversationId, string title, TurnRecord turn, CancellationToken ct)
    {
        // If the wait is cancelled, the try block is never entered, so no release happens for a
        // gate that was not taken.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A chat with no header gets a fresh one here. The title argument is used only at this
            // point, and a null title becomes empty.
            var header = await ReadHeaderAsync(projectId, conversationId, ct).ConfigureAwait(false)
                         ?? new LocalHistoryHeader { Id = conversationId, Title = title ?? string.Empty, ProjectId = projectId };
            var pagesFolder = Path.Combine(ProjectFolder(projectId), LocalHistoryPages.FolderName(conversationId));
            // The pages folder must exist before either the legacy move or the page write below
            // can put files in it.
            Directory.CreateDirectory(pagesFolder);

            // The header file is written only at the end of the method. If this move fails
            // partway, the header on disk is still legacy, and the next write redoes the move over
            // the same page file names.
            if (header.IsLegacy)
            {
                // Moves the inline turns into page files first.
                var pages = LocalHistoryPages.Chunk(header.Turns ?? new List<TurnRecord>());
                for (var i = 0; i < pages.Count; i++)
                    await File.WriteAllTextAsync(Path.Combine(pagesFolder, LocalHistoryPages.FileName(i + 1)), LocalHistoryPages.SerializeTurns(pages[i]), ct).ConfigureAwait(false);
                header.Turns = null;
                header.LocalFormat = LocalHistoryPages.FormatPaged;
                foreach (var page in pages) LocalHistoryPages.ApplyPage(header, page);
            }

            // The highest page number present, or 0 when the folder has no page files.
            var last = PageNumbers(pagesFolder).DefaultIfEmpty(0).Max();
            var lastTurns = last > 0 ? await ReadPageAsync(pagesFolder, last, ct).ConfigureAwait(false) : new List<TurnRecord>();
            // Only the last page is searched. A turn whose id sits on an earlier page is not found
            // here and is appended as a new turn.
            var existing = lastTurns.FindIndex(t => t.TurnId == turn.TurnId);
            List<TurnRecord> target;
            int number;
            if (existing >= 0)
            {
                lastTurns[existing] = turn;
                (target, number) = (lastTurns, last);
            }
            else
            {
                // When createNew is set, the turn starts an empty page numbered pageNumber and the
                // old last page is left untouched.
                var (pageNumber, createNew) = LocalHistoryPages.NextPlacement(last, lastTurns.Count);
                target = createNew ? new List<TurnRecord>() : lastTurns;
                target.Add(turn);
                number = pageNumber;
            }

            // The page file is written before the header, so a header write that fails leaves the
            // turn on disk without the header's totals reflecting it.
            await File.WriteAllTextAsync(Path.Combine(pagesFolder, LocalHistoryPages.FileName(number)), LocalHistoryPages.SerializeTurns(target), ct).ConfigureAwait(false);
            // The header is brought up to date from the page just written, before it is
            // serialized.
            LocalHistoryPages.ApplyPage(header, target);
            await File.WriteAllTextAsync(HeaderFile(projectId, conversationId), LocalHistoryPages.SerializeHeader(header), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The result reports only whether the header file existed. The folder named after the
    /// conversation id is removed either way.
    /// </summary>
    public Task<bool> DeleteAsync(string projectId, string conversationId, CancellationToken ct)
    {
        var file = HeaderFile(projectId, conversationId);
        var existed = File.Exists(file);
        if (existed) File.Delete(file);
        var folder = Path.Combine(ProjectFolder(projectId), conversationId);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return Task.FromResult(existed);
    }

    /// <summary>
    /// Removes the whole project folder, headers and pages alike; a missing folder is not an error.
    /// </summary>
    public Task ClearAsync(string projectId, CancellationToken ct)
    {
        var folder = ProjectFolder(projectId);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        return Task.CompletedTask;
    }

    private string ProjectFolder(string projectId) => Path.Combine(_root, projectId);

    private string HeaderFile(string projectId, string conversationId) =>
        Path.Combine(ProjectFolder(projectId), conversationId + ".json");

    private async Task<LocalHistoryHeader?> ReadHeaderAsync(string projectId, string conversationId, CancellationToken ct)
    {
        var file = HeaderFile(projectId, conversationId);
        return File.Exists(file)
            ? LocalHistoryPages.ParseHeader(await File.ReadAllTextAsync(file, ct).ConfigureAwait(false))
            : null;
    }

    /// <summary>
    /// File names that TryParseNumber rejects, or that yield a number of 0 or less, are dropped.
    /// The numbers come back unordered, and a missing folder yields none.
    /// </summary>
    private static IEnumerable<int> PageNumbers(string pagesFolder) =>
        Directory.Exists(pagesFolder)
            ? Directory.EnumerateFiles(pagesFolder)
                .Select(Path.GetFileName)
                .Select(name => LocalHistoryPages.TryParseNumber(name!, out var number) ? number : 0)
                .Where(number => number > 0)
            : Enumerable.Empty<int>();

    private static async Task<List<TurnRecord>> ReadPageAsync(string pagesFolder, int number, CancellationToken ct) =>
        LocalHistoryPages.ParseTurns(await File.ReadAllTextAsync(Path.Combine(pagesFolder, LocalHistoryPages.FileName(number)), ct).ConfigureAwait(false));

    /// <summary>
    /// Pages are concatenated in ascending number order, so turns come back in the order their
    /// pages were filled.
    /// </summary>
    private async Task<List<TurnRecord>> ReadPagesAsync(string projectId, string conversationId, CancellationToken ct)
    {
        var pagesFolder = Path.Combine(ProjectFolder(projectId), LocalHistoryPages.FolderName(conversationId));
        var turns = new List<TurnRecord>();
        foreach (var number in PageNumbers(pagesFolder).OrderBy(n => n))
            turns.AddRange(await ReadPageAsync(pagesFolder, number, ct).ConfigureAwait(false));
        return turns;
    }
}
