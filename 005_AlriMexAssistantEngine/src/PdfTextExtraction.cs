using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// The bounds within which the PDF text helper reads a file: at most this many pages,
/// this much text, and this long.
/// </summary>
internal readonly record struct PdfExtractLimits(int MaxPages, int MaxChars, TimeSpan Timeout)
{
    /// <summary>
    /// 600,000 characters at 300 pages is an average of 2,000 characters per page before the text
    /// cap applies.
    /// </summary>
    public static readonly PdfExtractLimits Default = new(300, 600_000, TimeSpan.FromSeconds(20));
}

/// <summary>
/// What the text reader gives a file's body, and why it stopped if it was not the whole
/// of it.
/// </summary>
internal sealed record PdfExtractResult(
    IReadOnlyList<string> Pages,
    int TotalPages,
    PdfExtractStop Stop,
    bool Failed)
{
    /// <summary>
    /// A file the reader could not open or read.
    /// </summary>
    public static readonly PdfExtractResult Unreadable =
        new(Array.Empty<string>(), 0, PdfExtractStop.None, Failed: true);

    /// <summary>
    /// A helper that failed before it returned a result.
    /// </summary>
    public static readonly PdfExtractResult HelperCrashed =
        new(Array.Empty<string>(), 0, PdfExtractStop.Crashed, Failed: false);

    /// <summary>
    /// Whether the file is left out because its read timed out or the reader failed.
    /// </summary>
    public bool NotSent => Stop is PdfExtractStop.Timeout or PdfExtractStop.Crashed;

    /// <summary>
    /// The line that explains why the text is incomplete or missing, or null when the
    /// read was complete.
    /// </summary>
    public string? Notice(PdfExtractLimits limits) => Stop switch
    {
        PdfExtractStop.PageCap
            => $"Only the first {Pages.Count} of {TotalPages} pages were read: the file is longer than the {limits.MaxPages} pages the assistant reads.",
        PdfExtractStop.TextCap
            => $"Only the first {Pages.Count} of {TotalPages} pages were read: the text of the file is longer than the assistant reads.",
        PdfExtractStop.Timeout
            => "The text of this file took too long to read, so the file was not sent. It may be damaged or not a normal PDF.",
        PdfExtractStop.Crashed
            => "The text of this file could not be read (the reader failed on it), so the file was not sent. It may be damaged or not a normal PDF.",
        PdfExtractStop.Busy
            => "The text layer was not read, as other files' text is still being read; the file was sent as a PDF.",
        _ => null
    };
}

/// <summary>
/// Reads a file's text within `limits`, for the out-of-process helper. Split from the
/// page source so the bounds can be tested with a synthetic source.
/// </summary>
internal static class PdfTextExtraction
{
    /// <summary>
    /// Reads a file's text page by page, so the page cap is checked against the running
    /// page count before the next page is read, and the text cap cuts the page that
    /// crosses it.
    /// </summary>
    public static PdfExtractResult Collect(Func<IPdfPages> open, PdfExtractLimits limits, CancellationToken token)
    {
        try
        {
            // Opening happens inside the try block, so a file the library rejects on open becomes
            // Unreadable rather than an exception.
            using var source = open();
            var pages = new List<string>();
            // The total comes from the page count reported by the document, so it can exceed the
            // number of pages actually read.
            int total = source.Count, used = 0;
            using var reader = source.ReadPages().GetEnumerator();
            while (true)
            {
                // Cancellation is checked before each page; text read so far is discarded, so a
                // timeout never returns partial content.
                if (token.IsCancellationRequested)
                    return new PdfExtractResult(Array.Empty<string>(), 0, PdfExtractStop.Timeout, false);
                // This check runs before MoveNext, so page MaxPages+1 is never parsed. When the
                // file has exactly MaxPages pages, the stop is None rather than PageCap.
                if (pages.Count >= limits.MaxPages)
                    return new PdfExtractResult(pages, total, total > pages.Count ? PdfExtractStop.PageCap : PdfExtractStop.None, false);
                if (!reader.MoveNext()) break;
                string text = reader.Current;
                // This is never negative: a page that fits leaves used at or below MaxChars, and a
                // page that does not returns immediately.
                int remaining = limits.MaxChars - used;
                if (text.Length > remaining)
                {
                    // Keep what fits, without splitting a surrogate pair.
                    if (remaining > 0 && char.IsHighSurrogate(text[remaining - 1]) && char.IsLowSurrogate(text[remaining]))
                        remaining--;
                    // With remaining 0 (the cap was met exactly by earlier pages), no empty page
                    // is added. With MaxChars 10 and 7 used, a 5-character page keeps 3
                    // characters.
                    if (remaining > 0) pages.Add(text[..remaining]);
                    return new PdfExtractResult(pages, total, PdfExtractStop.TextCap, false);
                }
                pages.Add(text);
                used += text.Length;
            }
            return new PdfExtractResult(pages, total, PdfExtractStop.None, false);
        }
        catch (Exception) // the library could not open or read the file: the file's own problem
        {
            return PdfExtractResult.Unreadable;
        }
    }

    /// <summary>The production reader, for the out-of-process helper's entry point.</summary>
    public static IPdfPages OpenWithPdfPig(byte[] pdf) => new PdfPigPages(PdfDocument.Open(pdf));

    private sealed class PdfPigPages : IPdfPages
    {
        private readonly PdfDocument document;

        public PdfPigPages(PdfDocument document) => this.document = document;

        public int Count => document.NumberOfPages;

        /// <summary>
        /// Each page is extracted lazily as the enumerator advances, so pages past a cap are never
        /// processed.
        /// </summary>
        public IEnumerable<string> ReadPages()
        {
            foreach (var page in document.GetPages())
                yield return ContentOrderTextExtractor.GetText(page);
        }

        /// <summary>
        /// The PDF document is owned here and released when Collect's using block ends.
        /// </summary>
        public void Dispose() => document.Dispose();
    }
}
