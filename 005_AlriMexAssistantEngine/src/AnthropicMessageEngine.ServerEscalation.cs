using System.Text;
using System.Text.Json;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// Reads the first events of an Anthropic Messages reply, within a short budget, and tells
/// whether the server escalated the turn. A reply that cannot be read in time, that is too
/// long, or that is plainly the answer counts as not escalated.
/// </summary>
internal static class ServerEscalation
{
    /// <summary>The most of the reply that is read.</summary>
    internal const int MaxBytes = 8 * 1024;

    /// <summary>
    /// How long the reply is read before the turn goes on without a verdict.
    /// </summary>
    internal static TimeSpan Budget = TimeSpan.FromSeconds(1);

    /// <summary>
    /// True when the reply shows the server escalated the turn. The caller disposes the
    /// response.
    /// </summary>
    public static async Task<bool> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The linked source adds the one-second budget on top of the caller's token, and the catch
        // filter below tells the two apart.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(Budget);
        try
        {
            // A reply that is not an event stream is read whole, so one longer than the
            // limit is not read at all.
            var media = response.Content.Headers.ContentType?.MediaType;
            var streaming = media == "text/event-stream";
            // An unknown length (null) is not refused here; the read loop still enforces the limit
            // byte by byte.
            if (!streaming && response.Content.Headers.ContentLength is > MaxBytes)
                return false;

            await using var stream = await response.Content.ReadAsStreamAsync(budget.Token)
                .ConfigureAwait(false);
            var buffer = new byte[1024];
            var text = new StringBuilder();
            var decoder = Encoding.UTF8.GetDecoder();
            // Sized for the most chars 1024 bytes can decode to, so GetChars never overflows. The
            // decoder keeps a split multibyte sequence between reads.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            var read = 0;
            var gate = new EscalationGate(null);
            var answered = false;

            while (true)
            {
                var got = await stream.ReadAsync(buffer, budget.Token).ConfigureAwait(false);
                if (got == 0) break;

                read += got;
                // Bytes are counted even after message_stop, so a whole reply of 8193 bytes counts
                // as not escalated; 8192 is still read.
                if (read > MaxBytes) return false;
                text.Append(chars, 0, decoder.GetChars(buffer, 0, got, chars, 0, false));
                // After message_stop the rest is only counted, not parsed.
                if (!streaming || answered) continue;

                // Event boundaries are blank lines. Everything up to the last \n\n is complete;
                // the remainder is awaited.
                var whole = text.ToString();
                // For "a\n\nb\n\nc", end is 4: "a" and "b" are read and "c" waits for more bytes.
                var end = whole.LastIndexOf("\n\n", StringComparison.Ordinal);
                if (end < 0) continue;

                foreach (var @event in whole[..(end + 2)].Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    var verdict = ReadEvent(@event, gate);
                    if (verdict == EventVerdict.Stop)
                        answered = true;
                    else if (verdict == EventVerdict.NotEscalation)
                        return false;
                }
                // Only the parsed events are removed; the incomplete tail stays for the next read.
                text.Remove(0, end + 2);
            }

            // A stream that ends before message_stop was cut short and gives no verdict.
            if (streaming && !answered)
                return false;
            if (!streaming && !WholeMessage(text.ToString(), gate))
                return false;

            gate.Finish();
            return gate.Escalated;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or JsonException or DecoderFallbackException)
        {
            return false;
        }
    }

    private enum EventVerdict { Go, Stop, NotEscalation }

    private static EventVerdict ReadEvent(string e, EscalationGate gate)
    {
        string? data = null;
        foreach (var line in e.Split('\n'))
        {
            if (line.StartsWith("data:", StringComparison.Ordinal)) data = line[5..].Trim();
        }
        // An event with no data line, such as a comment, decides nothing.
        if (string.IsNullOrEmpty(data)) return EventVerdict.Go;

        using var doc = JsonDocument.Parse(data);
        var root = doc.RootElement;
        var type = root.TryGetProperty("type", out var ty) ? ty.GetString() : null;
        switch (type)
        {
            case "message_start":
                // A positive input token count settles it as not escalated; a missing or zero
                // count keeps reading.
                return root.TryGetProperty("message", out var message)
                    && message.TryGetProperty("usage", out var usage)
                    && usage.TryGetProperty("input_tokens", out var input)
                    && input.TryGetInt64(out var tokens) && tokens > 0
                    ? EventVerdict.NotEscalation : EventVerdict.Go;

            case "ping":
                return EventVerdict.Go;

            case "content_block_start":
                // Any block other than text, such as tool use, ends the read as not escalated.
                return root.TryGetProperty("content_block", out var block)
                    && block.TryGetProperty("type", out var kind) && kind.GetString() == "text"
                    ? EventVerdict.Go : EventVerdict.NotEscalation;

            case "content_block_delta":
                if (!root.TryGetProperty("delta", out var delta)
                    || !delta.TryGetProperty("type", out var dk)
                    || dk.GetString() != "text_delta" || !delta.TryGetProperty("text", out var chunk))
                    return EventVerdict.NotEscalation;
                gate.OnText(chunk.GetString() ?? "");
                // As soon as the gate's Text is non-empty, the reply counts as the answer.
                return gate.Text.Length > 0 ? EventVerdict.NotEscalation : EventVerdict.Go;

            case "message_stop":
                return EventVerdict.Stop;

            case "error":
                return EventVerdict.NotEscalation;

            // Other event types, such as message_delta or content_block_stop, decide nothing.
            default:
                return EventVerdict.Go;
        }
    }

    private static bool WholeMessage(string json, EscalationGate gate)
    {
        // Malformed JSON throws JsonException, which ReadAsync turns into false.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var block in content.EnumerateArray())
        {
            // A single non-text block, or one without text, makes the whole reply not escalated.
            if (!block.TryGetProperty("type", out var type) || type.GetString() != "text"
                || !block.TryGetProperty("text", out var t))
                return false;
            gate.OnText(t.GetString() ?? "");
        }
        return gate.Text.Length == 0;
    }
}
