using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Anthropic;
using Anthropic.Exceptions;
using Anthropic.Models.Beta.Messages;
using AlriMex.Assistant.Contract.Routing;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Brings a PDF attachment to the model and answers questions about
/// an attachment once the one-shot answer is gone.
///
/// A big document is extracted to text and reduced once to a brief
/// (<see cref="BriefAsync"/>), which is kept on disk under the
/// document's content hash, so the same PDF attached again is
/// recognised and not read a second time.
/// </summary>
/// <remarks>
/// <see cref="Hold(string,byte[])"/> and <see cref="BriefAsync"/>
/// stage the file until <see cref="Commit"/> (the turn ran) or
/// <see cref="Discard"/> (the turn failed or was cancelled). Usage
/// from any read or brief is drained by <see cref="TakeUsage"/>.
/// </remarks>
internal sealed partial class AttachmentReader(AnthropicClient client, string model, string? briefDirectory = null)
{
    /// <summary>The tool the model calls to read a held attachment.</summary>
    public const string ToolName = "read_attachment";

    /// <summary>The media type of the documents this reads.</summary>
    public const string PdfMediaType = "application/pdf";

    private const int BriefMaxTokens = 6000;

    private const int AnswerMaxTokens = 4000;

    private const string ReaderSystem =
        "You read documents that a fire-alarm drafter attached to a question for AlriMex's design assistant. "
        + "Another model does the design; it sees only what you write, never the document. "
        + "Be exact: quote numbers, editions, section numbers and page numbers as the document gives them, "
        + "and never add requirements the document does not state.";

    private readonly AnthropicClient _client = client;
    private readonly string _model = model;
    private readonly string? _briefDirectory = briefDirectory ?? DefaultBriefDirectory();

    private long _clock;
    private long _input, _output, _cacheRead, _cacheWrite;

    /// <summary>Largest PDF sent inline (13&#160;MB).</summary>
    public const int MaxPdfBytes = 13 * 1024 * 1024;

    /// <summary>Characters per page below which the pages are taken to carry no text (still images) and the text path is declined.</summary>
    private const int MinCharsPerTextPage = 200;

    /// <summary>The share of pages that must carry that much text for the text path to be taken.</summary>
    private const double MinTextPageShare = 0.8;

    /// <summary>Receives what this logs.</summary>
    internal ILogger? Log { get; init; }

    /// <summary>Held for a conversation; the key is the name the model asks for.</summary>
    private readonly Dictionary<string, Attached> _pdfs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Held for a turn not yet finished; <see cref="Commit"/> keeps them, <see cref="Discard"/> drops them.</summary>
    private readonly Dictionary<string, Attached> _staged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Names of files dropped to keep memory bounded, so <see cref="AskAsync"/> can explain the absence.</summary>
    private readonly HashSet<string> _evicted = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _gate = new();

    /// <summary>Bounds what text extraction may cost. <see cref="PdfExtractLimits.Default"/> for anything not set.</summary>
    internal PdfExtractLimits Limits { get; init; } = PdfExtractLimits.Default;

    /// <summary>
    /// Runs the extraction. Defaults to the helper process this engine
    /// runs under.
    /// </summary>
    internal PdfHelperExtractor Extractor { get; init; } = PdfHelperExtractor.ForThisEngine();

    /// <summary>Most bytes of attachments held at once (64&#160;MB).</summary>
    internal long MaxHeldBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>Most attachments held at once.</summary>
    internal int MaxHeldFiles { get; init; } = 8;

    private static string? DefaultBriefDirectory()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Without a local application data folder no briefs are kept, and loading, saving and
        // pruning all do nothing.
        return string.IsNullOrEmpty(localAppData)
            ? null
            : Path.Combine(localAppData, "AlriMex", "assistant-briefs");
    }

    /// <summary>
    /// Drops every held attachment. A kept brief on disk is not removed:
    /// another conversation may attach the same file again.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _pdfs.Clear();
            _staged.Clear();
            _evicted.Clear();
        }
    }

    /// <summary>
    /// The staged files become the conversation's, held until the
    /// conversation is cleared or they are evicted.
    /// </summary>
    public void Commit()
    {
        lock (_gate)
        {
            foreach (var (name, file) in _staged)
            {
                // Committed files take the newest clock values, so the files just attached are the
                // last to be evicted.
                file.LastUsed = ++_clock;
                _pdfs[name] = file;
                // A name committed again is held once more and no longer reported as dropped.
                _evicted.Remove(name);
            }
            _staged.Clear();
            // Eviction runs only at commit, so staged files never count against the limits
            // mid-turn.
            Evict();
        }
    }

    /// <summary>
    /// Drops the least recently used files while what is held exceeds
    /// its share of memory.
    /// </summary>
    private void Evict()
    {
        // The LRU picks by byte length and LastUsed against both the byte and file limits.
        var drop = AttachmentLru.Evict(
            _pdfs.Select(p => (p.Key, (long)p.Value.Pdf.Length, p.Value.LastUsed)),
            MaxHeldBytes,
            MaxHeldFiles);
        foreach (var name in drop)
        {
            _pdfs.Remove(name);
            _evicted.Add(name);
        }
        if (drop.Count > 0)
            Log?.LogInformation(
                "Attachment memory: dropped {Count} held PDF(s) ({Names}); {Held} held",
                drop.Count, string.Join(", ", drop), _pdfs.Count);
    }

    /// <summary>
    /// Runs <see cref="PruneBriefs"/> on a worker thread.
    /// </summary>
    public Task PruneBriefsInBackground()
    {
        var directory = _briefDirectory;
        if (directory is null)
            return Task.CompletedTask;
        return Task.Run(() =>
        {
            try
            {
                var deleted = PruneBriefs(directory, DateTime.UtcNow, log: Log);
                if (deleted > 0)
                    Log?.LogInformation(
                        "Pruned {Count} kept brief(s) from {Directory}",
                        deleted, directory);
            }
            catch (Exception ex)
            {
                Log?.LogWarning(ex, "Pruning the kept briefs in {Directory} failed",
                    directory);
            }
        });
    }

    /// <summary>
    /// Deletes the kept briefs that are too old or beyond the size budget
    /// (fifty megabytes unless given). Returns how many were deleted.
    /// </summary>
    internal static int PruneBriefs(
        string directory, DateTime now, TimeSpan? maxAge = null, long? maxBytes = null, ILogger? log = null)
    {
        if (!Directory.Exists(directory))
            return 0;
        var files = new DirectoryInfo(directory).EnumerateFiles("*.md")
            .Select(f => (f.FullName, f.Length, f.LastWriteTimeUtc))
            .ToList();
        var deleted = 0;
        // Pruning failures per file are logged and skipped so the other files are still pruned.
        foreach (var path in AttachmentLru.PlanPrune(
                     files, now, maxAge ?? AttachmentLru.BriefMaxAge, maxBytes ?? 50L * 1024 * 1024))
        {
            try
            {
                File.Delete(path);
                deleted++;
            }
            catch (Exception ex)
            {
                log?.LogWarning(ex, "Could not delete the kept brief {Path}; pruning goes on", path);
            }
        }
        return deleted;
    }

    /// <summary>
    /// Makes a file name safe to show to the model: quotes and markup
    /// characters become underscores and control characters spaces, so
    /// the name cannot close what it is embedded in.
    /// </summary>
    internal static string SafeName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "attachment.pdf";
        var cleaned = new char[fileName.Length];
        for (var i = 0; i < fileName.Length; i++)
        {
            char c = fileName[i];
            // Each character maps to one, so the length is kept; a name that becomes only spaces
            // falls back to attachment.pdf.
            cleaned[i] = c is '"' or '<' or '>' or '&' or '\''
                       ? '_'
                       : char.IsControl(c) ? ' ' : c;
        }
        var safe = new string(cleaned).Trim();
        return safe.Length == 0 ? "attachment.pdf" : safe;
    }

    /// <summary>Drops what the current turn would have staged. For a turn that fails or is cancelled.</summary>
    public void Discard()
    {
        lock (_gate)
            _staged.Clear();
    }

    /// <summary>
    /// Picks a held name for an attachment. A name already taken gets
    /// ` (2)`, ` (3)` and so on before the extension.
    /// </summary>
    public string UniqueName(string? fileName)
    {
        fileName = SafeName(fileName);
        lock (_gate)
        {
            if (!Taken(fileName))
                return fileName;
            // For "spec.pdf" taken, this yields "spec (2).pdf", then "spec (3).pdf".
            var stem = Path.GetFileNameWithoutExtension(fileName);
            var ext = Path.GetExtension(fileName);
            // The loop always ends because the held, staged and evicted names are finite.
            for (var n = 2; ; n++)
            {
                var candidate = $"{stem} ({n}){ext}";
                if (!Taken(candidate))
                    return candidate;
            }
        }
    }

    internal bool Holds(string name)
    {
        lock (_gate) return _pdfs.ContainsKey(name) || _staged.ContainsKey(name);
    }

    // A name whose file was dropped stays taken, so another document does not answer to it.
    private bool Taken(string name) =>
        _pdfs.ContainsKey(name) || _staged.ContainsKey(name) || _evicted.Contains(name);

    /// <summary>Tokens spent inside attachment calls that no turn has drained.</summary>
    public long PendingTokens
    {
        get { lock (_gate) return _input + _output; }
    }

    /// <summary>
    /// True when the PDF's page count is known and at most
    /// <paramref name="maxPages"/>.
    /// </summary>
    public static bool FitsInline(byte[] pdf, int maxPages)
    {
        if (maxPages <= 0)
            return false;
        var n = CountPages(pdf);
        return n > 0 && n <= maxPages;
    }

    /// <summary>
    /// The number of pages, from the page objects or the largest /Count
    /// a page-tree node declares; 0 when the document keeps objects in
    /// object streams, where neither can be read in clear.
    /// </summary>
    internal static int CountPages(byte[] pdf)
    {
        // Latin-1 maps each byte to one char, so the PDF keywords match regardless of the binary
        // content around them.
        var raw = Encoding.Latin1.GetString(pdf);
        // Page objects inside object streams are compressed, so counting in clear would
        // undercount; 0 here makes FitsInline decline.
        if (raw.Contains("/ObjStm", StringComparison.Ordinal))
            return 0;
        var direct = PageObject().Count(raw);
        var declared = PageCount().Matches(raw)
            .Select(m => int.TryParse(m.Groups[1].Value, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        // The larger of the two counts is used; a direct count can include unused page objects and
        // a declared /Count can be missing.
        return Math.Max(direct, declared);
    }

    /// <summary>An object dictionary saying /Type /Page, which names a leaf and not /Pages.</summary>
    [GeneratedRegex(@"/Type\s*/Page(?![a-zA-Z])")]
    private static partial Regex PageObject();

    /// <summary>The /Count a page-tree node declares.</summary>
    [GeneratedRegex(@"/Count\s+(\d+)")]
    private static partial Regex PageCount();

    /// <summary>
    /// Stages an attached PDF, to be kept with the conversation once the
    /// turn is known to have succeeded (<see cref="Commit"/>) and dropped
    /// if it fails (<see cref="Discard"/>). Its text is extracted only
    /// when first asked for.
    /// </summary>
    public void Hold(string fileName, byte[] pdf)
    {
        // Extraction is deferred to the first question, so attaching a file costs nothing until it
        // is asked about.
        var staged = new Attached(pdf, ct => ExtractTextAsync(pdf, ct));
        lock (_gate) _staged[fileName] = staged;
    }

    /// <summary>
    /// Processes a big attachment and stages it. A document read before
    /// is found by its content hash and its kept brief returned;
    /// otherwise the document is extracted and reduced once, and the
    /// brief is kept.
    /// </summary>
    public async Task<(string Text, bool Cached, bool Busy)> BriefAsync(
        string fileName, byte[] pdf, string question, CancellationToken cancellationToken)
    {
        var file = new Attached(pdf, ct => ExtractTextAsync(pdf, ct));
        // The lower-case hex SHA-256 names the kept brief, so identical bytes find the same file
        // whatever they are called.
        var hash = Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant();
        // A kept brief is returned without extraction; the file is still staged so later questions
        // can read it.
        if (LoadBrief(hash) is { } saved)
        {
            lock (_gate) _staged[fileName] = file;
            return (saved, true, false);
        }
        var (pdfText, notice, notSent, busy) =
            await file.TextAsync(cancellationToken).ConfigureAwait(false);
        // Staged after extraction, even when nothing was sent, so the model can still ask about
        // the file by name.
        lock (_gate) _staged[fileName] = file;
        if (notSent)
            return (notice!, false, true);
        var instruction =
            "The drafter attached this document to the question below.\n\n<question>\n"
            + question
            + "\n</question>\n\n"
            + "Write a brief of it, at most about 1,500 words, for the model that will answer. Cover, in this order:\n"
            + "1. What the document is: its title, issuer, edition or date, and the jurisdiction or project it applies to.\n"
            + "2. Whether it contains fire-alarm requirements at all. If it doesn't, or only points to another document, say so plainly in the first lines.\n"
            + "3. The requirements that matter for this question and for fire-alarm design generally: the codes and editions it adopts, "
            + "detection, notification (candela, audibility, voice), initiating devices, wiring class and survivability, power and batteries, "
            + "monitoring, equipment or manufacturers it names or excludes, submittal requirements. Give the section and page for each.\n"
            + "4. A short outline of its main sections with page ranges, so a specific part can be asked about later.";
        var brief = await ReadAsync(
            file, pdfText, notice, fileName, instruction, BriefMaxTokens, false, cancellationToken)
            .ConfigureAwait(false);
        // The brief before any notice is prepended, used both to check for a refusal and to save
        // without the notice when the helper was busy.
        var raw = brief;
        if (notice is not null)
            brief = "Note: " + notice + "\n\n" + brief;
        // A refused read is not kept, so a later attachment of the same bytes tries again.
        if (!AttachmentBrief.IsNotRead(raw))
            SaveBrief(hash, fileName, busy ? raw : brief);
        return (brief, false, false);
    }

    /// <summary>The tool through which the model asks about a held attachment.</summary>
    public AIFunction Tool() =>
        AIFunctionFactory.Create(AskAsync, new AIFunctionFactoryOptions
        {
            Name = ToolName,
            MarshalResult = (result, _, _) => new ValueTask<object?>(result),
            Description = "Looks something up in a PDF the user attached earlier in this conversation. "
                + "Big PDFs are summarised into a brief when attached; use this when the brief doesn't answer something, "
                + "naming the section or topic. Each call reads the whole file again, so ask one complete question "
                + "rather than several small ones.",
        });

    private async Task<object> AskAsync(
        [Description("The attached file's name, as the brief gives it.")] string file_name,
        [Description("What to find or check in it, as one complete question.")] string question,
        CancellationToken cancellationToken)
    {
        Attached? file;
        bool evicted;
        string[] held;
        lock (_gate)
        {
            // The staged file wins, so a file re-attached this turn is read instead of the
            // committed one.
            if (!_staged.TryGetValue(file_name, out file))
                _pdfs.TryGetValue(file_name, out file);
            // A question refreshes the file's recency so the files in use are evicted last.
            if (file is not null)
                file.LastUsed = ++_clock;
            // Evicted only when nothing is held under the name; a name attached again after
            // eviction is answered from the new file.
            evicted = file is null && _evicted.Contains(file_name);
            held = _pdfs.Keys.Concat(_staged.Keys).ToArray();
        }
        if (evicted)
            return new ToolText(
                file_name + " is no longer held (the conversation keeps only the most recent PDFs).",
                "Ask the user to attach it again.");
        if (file is null)
            return held.Length == 0
                ? "No PDF has been attached in this conversation."
                : $"No attached PDF is called \"{file_name}\". Attached: {string.Join(", ", held)}.";
        var instruction =
            "Answer from this document only:\n\n<question>\n"
            + question
            + "\n</question>\n\n"
            + "Quote the relevant text where it matters and give its section and page. "
            + "If the document doesn't say, answer that it doesn't, and name what it refers to instead, if anything.";
        var (pdfText, notice, notSent, _) = await file.TextAsync(cancellationToken).ConfigureAwait(false);
        if (notSent)
            return file_name + " was not read: " + notice;
        var answer = await ReadAsync(
            file, pdfText, notice, file_name, instruction, AnswerMaxTokens, true, cancellationToken)
            .ConfigureAwait(false);
        return notice is null ? answer : "Note: " + notice + "\n\n" + answer;
    }

    /// <summary>
    /// Extracts the document's text. The text is null where the pages
    /// carry too little of it; the notice says what was left out.
    /// </summary>
    internal async Task<(string? Text, string? Notice, bool NotSent, bool Busy)> ExtractTextAsync(
        byte[] pdf, CancellationToken cancellationToken)
    {
        var result = await Extractor.ExtractAsync(pdf, Limits, cancellationToken).ConfigureAwait(false);
        var text = TextOf(result);
        // A page or text cap with no usable text gives no notice, because the PDF itself is sent
        // whole and nothing was left out.
        var notice = text is null && result.Stop is PdfExtractStop.PageCap or PdfExtractStop.TextCap
            ? null
            : result.Notice(Limits);
        return (text, notice, result.NotSent, result.Stop == PdfExtractStop.Busy);
    }

    /// <summary>
    /// The pages' text with a "--- Page n ---" line before each, or null
    /// when extraction failed or too few pages carry text.
    /// </summary>
    internal static string? TextOf(PdfExtractResult result)
    {
        var pages = result.Pages;
        if (result.Failed || pages.Count == 0)
            return null;
        // With the 0.8 share, 10 pages need 8 pages of at least 200 trimmed characters; with 7 the
        // text path is declined and the PDF itself is sent.
        if (pages.Count(p => p.Trim().Length >= MinCharsPerTextPage) < pages.Count * MinTextPageShare)
            return null;
        var text = new StringBuilder();
        for (var i = 0; i < pages.Count; i++)
            text.Append("--- Page ").Append(i + 1).Append(" ---\n").Append(pages[i]).Append('\n');
        return text.ToString();
    }

    private string? LoadBrief(string hash)
    {
        if (_briefDirectory is null)
            return null;
        try
        {
            var path = Path.Combine(_briefDirectory, hash + ".md");
            if (!File.Exists(path))
                return null;
            var brief = File.ReadAllText(path);
            // A kept refusal is ignored so the document is read again.
            if (AttachmentBrief.IsNotRead(brief))
                return null;
            try
            {
                // Touching the kept brief marks it recently used so age-based pruning keeps briefs
                // that are still attached.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            catch (Exception)
            {
            }
            return brief;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void SaveBrief(string hash, string fileName, string brief)
    {
        if (_briefDirectory is null || string.IsNullOrWhiteSpace(brief))
            return;
        try
        {
            Directory.CreateDirectory(_briefDirectory);
            File.WriteAllText(Path.Combine(_briefDirectory, hash + ".md"), brief);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends the document -- the file itself, or its extracted text when
    /// there is one -- with an instruction, counts the usage, and returns
    /// the answer's text.
    /// </summary>
    private async Task<string> ReadAsync(
        Attached file, string? pdfText, string? notice, string fileName, string instruction,
        int maxTokens, bool cache, CancellationToken cancellationToken)
    {
        var document = pdfText is null
            ? new BetaRequestDocumentBlock
            {
                Source = new BetaBase64PdfSource { Data = Convert.ToBase64String(file.Pdf) },
                Title = fileName,
            }
            : new BetaRequestDocumentBlock
            {
                Source = new BetaPlainTextSource { Data = pdfText },
                Title = fileName,
                Context = "The document's extracted text. \"--- Page n ---\" starts each page; figures and drawings are not included."
                    + (notice is null ? "" : " " + notice),
            };
        // Caching applies only to follow-up questions, where the same document is likely to be
        // sent again; a brief is made once.
        if (cache)
            document = document with { CacheControl = new BetaCacheControlEphemeral() };
        var request = new MessageCreateParams
        {
            Model = _model,
            MaxTokens = maxTokens,
            System = ReaderSystem,
            Messages =
            [
                new BetaMessageParam
                {
                    Role = Role.User,
                    Content = new List<BetaContentBlockParam>
                    {
                        document,
                        new BetaTextBlockParam { Text = instruction },
                    },
                },
            ],
        };
        // Marks this call as a helper request before it is sent.
        ProxyHandler.Helper.Value = true;
        BetaMessage response;
        try
        {
            response = await _client.Beta.Messages.Create(request, cancellationToken).ConfigureAwait(false);
        }
        catch (AnthropicBadRequestException ex) when (pdfText is null && IsPdfRejection(ex))
        {
            throw new PdfNotProcessedException(ex);
        }
        lock (_gate)
        {
            var usage = response.Usage;
            var cacheRead = usage.CacheReadInputTokens.GetValueOrDefault();
            var cacheWrite = usage.CacheCreationInputTokens.GetValueOrDefault();
            // Input counts the cached reads and cache writes as well, so the total reflects every
            // input token the call carried; the cache figures are also kept apart.
            _input += usage.InputTokens + cacheRead + cacheWrite;
            _output += usage.OutputTokens;
            _cacheRead += cacheRead;
            _cacheWrite += cacheWrite;
        }
        var text = new StringBuilder();
        foreach (var block in response.Content)
            if (block.TryPickText(out var textBlock))
                text.Append(textBlock.Text);
        return text.ToString();
    }

    /// <summary>True when the provider refused the request because it could not process the PDF.</summary>
    internal static bool IsPdfRejection(AnthropicBadRequestException ex) =>
        ex.ResponseBody?.Contains("process pdf", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>Returns the usage counted since the last call and resets it.</summary>
    public (long Input, long Output, long CacheRead, long CacheWrite) TakeUsage()
    {
        lock (_gate)
        {
            var usage = (_input, _output, _cacheRead, _cacheWrite);
            // Draining resets all four counters together under the lock, so no call's usage is
            // counted twice or lost.
            _input = _output = _cacheRead = _cacheWrite = 0;
            return usage;
        }
    }

    /// <summary>
    /// An attached PDF and its text, extracted once on first request. A
    /// busy, failed or cancelled extraction is tried again by the next
    /// caller.
    /// </summary>
    internal sealed class Attached
    {
        private readonly Func<CancellationToken, Task<(string? Text, string? Notice, bool NotSent, bool Busy)>> _extract;
        private readonly object _lock = new();
        private Task<(string? Text, string? Notice, bool NotSent, bool Busy)>? _task;

        public Attached(
            byte[] pdf,
            Func<CancellationToken, Task<(string? Text, string? Notice, bool NotSent, bool Busy)>> extract)
        {
            _extract = extract;
            Pdf = pdf;
        }

        public byte[] Pdf { get; }

        public long LastUsed { get; set; }

        public bool Extracted
        {
            get { lock (_lock) return _task is not null; }
        }

        public async Task<(string? Text, string? Notice, bool NotSent, bool Busy)> TextAsync(
            CancellationToken cancellationToken)
        {
            while (true)
            {
                Task<(string? Text, string? Notice, bool NotSent, bool Busy)> task;
                lock (_lock)
                    task = _task ??= Task.Run(() => _extract(cancellationToken), cancellationToken);
                try
                {
                    var result = await task.WaitAsync(cancellationToken).ConfigureAwait(false);
                    // A busy helper leaves no result worth keeping, so the slot is cleared and the
                    // next caller extracts again; the busy result is still returned to this one.
                    if (result.Busy)
                    {
                        lock (_lock)
                        {
                            if (_task == task)
                                _task = null;
                        }
                    }
                    return result;
                }
                catch (OperationCanceledException)
                {
                    lock (_lock)
                    {
                        // Only a task that was itself cancelled is cleared; when the wait alone
                        // was cancelled the running extraction is kept for the next caller.
                        if (_task == task && task.IsCanceled)
                            _task = null;
                    }
                    // A cancellation that came from another caller's token is not ours to pass on,
                    // so the loop starts the extraction again under this caller's token.
                    if (cancellationToken.IsCancellationRequested)
                        throw;
                }
                catch (Exception)
                {
                    lock (_lock)
                    {
                        // A faulted extraction is cleared so the next caller tries again, and the
                        // fault is rethrown to this caller.
                        if (_task == task && task.IsFaulted)
                            _task = null;
                    }
                    throw;
                }
            }
        }
    }
}
