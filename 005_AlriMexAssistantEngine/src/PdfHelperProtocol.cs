using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// The contract of the out-of-process PDF text helper: its command line, its envelope
/// on stdout, and the grace it is given past its deadline. Pure functions, shared by
/// the helper and the app that starts it, so the two cannot drift.
/// </summary>
internal static class PdfHelperProtocol
{
    public const string MaxPagesArg = "--max-pages";
    public const string MaxCharsArg = "--max-chars";
    public const string TimeoutMsArg = "--timeout-ms";

    /// <summary>
    /// The helper prints this on its own first line once its arguments parse, before it
    /// starts an extraction.
    /// </summary>
    public const string ReadyLine = "ready";

    /// <summary>
    /// Extra time the app allows a helper past its reading deadline before giving up on it.
    /// </summary>
    public static readonly TimeSpan WatchdogGrace = TimeSpan.FromSeconds(3);

    /// <summary>The helper's command line for one run.</summary>
    public static string[] Arguments(PdfExtractLimits limits) => new[]
    {
        MaxPagesArg, limits.MaxPages.ToString(CultureInfo.InvariantCulture),
        MaxCharsArg, limits.MaxChars.ToString(CultureInfo.InvariantCulture),
        TimeoutMsArg, ((long)limits.Timeout.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Parses the helper's arguments, one positive value per flag. Returns false when a
    /// flag is unknown, a value does not parse, or the set is incomplete.
    /// </summary>
    public static bool TryParseArguments(string[] args, out PdfExtractLimits limits)
    {
        // Stays at the default when parsing fails, so callers must check the return value rather
        // than use these limits.
        limits = PdfExtractLimits.Default;
        int? maxPages = null;
        int? maxChars = null;
        long? timeoutMs = null;
        // Flags and values come in pairs; an odd trailing argument is never read here but fails
        // the length check below.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            // A known flag with a value that does not parse or is not positive falls to default,
            // just as an unknown flag does.
            switch (args[i])
            {
                case MaxPagesArg when int.TryParse(args[i + 1], out var pages) && pages > 0:
                    maxPages = pages; break;
                case MaxCharsArg when int.TryParse(args[i + 1], out var chars) && chars > 0:
                    maxChars = chars; break;
                case TimeoutMsArg when long.TryParse(args[i + 1], out var ms) && ms > 0:
                    timeoutMs = ms; break;
                default:
                    return false;
            }
        }
        // Exactly six arguments are required, so a repeated flag cannot overwrite an earlier
        // value: with three distinct flags set, a repeat would make the count eight.
        if (maxPages is null || maxChars is null || timeoutMs is null || args.Length != 3 * 2) return false;
        limits = new PdfExtractLimits(maxPages.Value, maxChars.Value, TimeSpan.FromMilliseconds(timeoutMs.Value));
        return true;
    }

    /// <summary>
    /// Whether a helper's output opens with its readiness signal: on a complete first
    /// line, or, once the output is finished, as the whole of it.
    /// </summary>
    public static bool OpensWithReady(string text, bool finished)
    {
        // Without a newline the first line may still be arriving, so readiness is only decided
        // from the whole text once output has finished.
        int line = text.IndexOf('\n');
        if (line < 0 && !finished) return false;
        return (line < 0 ? text : text[..line]).Trim() == ReadyLine;
    }

    /// <summary>
    /// Splits a helper's captured output into whether it signalled that extraction had
    /// started and the body that follows that signal.
    /// </summary>
    public static (bool Started, string Body) Split(string output)
    {
        bool started = OpensWithReady(output, true);
        int line = output.IndexOf('\n');
        // A "ready" with nothing after it yields an empty body; output without the signal is
        // returned whole, so the caller can still inspect it.
        string body = started ? (line >= 0 ? output[(line + 1)..] : string.Empty) : output;
        return (started, body.Trim());
    }

    /// <summary>One result, for the stdout pipe between the helper and the app.</summary>
    public static string Serialize(PdfExtractResult result) =>
        JsonSerializer.Serialize(new Wire(result.Pages.ToList(), result.TotalPages, result.Stop.ToString(), result.Failed));

    /// <summary>
    /// Reads one result back from that pipe, or returns null for anything but a document
    /// this build wrote: an unknown stop name or an impossible count is a helper from
    /// another build or a truncated pipe.
    /// </summary>
    public static PdfExtractResult? TryParse(string json, PdfExtractLimits limits)
    {
        try
        {
            var wire = JsonSerializer.Deserialize<Wire>(json);
            // Enum.TryParse also accepts numeric strings such as "42", so IsDefined is still
            // needed to reject values with no named member.
            if (wire?.Pages is null
                || !Enum.TryParse<PdfExtractStop>(wire.Stop, out var stop)
                || !Enum.IsDefined(typeof(PdfExtractStop), stop)) return null;
            // Only the app assigns Busy and Crashed; a helper never writes them, so seeing one on
            // the wire means a different or broken producer.
            if (stop is PdfExtractStop.Busy or PdfExtractStop.Crashed) return null;
            // The helper already enforces these caps, so output over them cannot have come from a
            // helper honouring these limits and is rejected.
            if (wire.Pages.Count > limits.MaxPages
                || wire.Pages.Sum(p => (long)p.Length) > limits.MaxChars) return null;
            // Failed takes precedence over any stop, returning the shared Unreadable value.
            if (wire.Failed) return PdfExtractResult.Unreadable;
            // A timed-out read sends no text, matching what Collect returns on cancellation.
            if (stop == PdfExtractStop.Timeout)
                return new PdfExtractResult(Array.Empty<string>(), 0, PdfExtractStop.Timeout, false);
            // The total is never below the pages received, so the notices never read as "first 5
            // of 3 pages".
            return new PdfExtractResult(wire.Pages, Math.Max(wire.Total, wire.Pages.Count), stop, false);
        }
        catch (Exception) // corrupt pipe or a drifted shape: the caller cannot use it
        {
            return null;
        }
    }

    /// <summary>
    /// The JSON names are fixed here, so both sides keep one shape even if property names change.
    /// </summary>
    private sealed record Wire(
        [property: JsonPropertyName("pages")] List<string> Pages,
        [property: JsonPropertyName("total")] int Total,
        [property: JsonPropertyName("stop")] string Stop,
        [property: JsonPropertyName("failed")] bool Failed);
}
