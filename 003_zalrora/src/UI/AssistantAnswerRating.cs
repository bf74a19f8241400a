using System;
using System.Threading;
using System.Threading.Tasks;
using AlriMex.Assistant.Contract;

namespace zalrora.UI;

/// <summary>
/// The rating state of one finished answer (Reporting.md §13.2).
/// One instance per answer block; the wire contract
/// (<see cref="IAssistantFeedback"/>) and the loopback absence are the
/// caller's business, so the send/switch logic is testable against
/// a fake without an engine or an endpoint.
/// </summary>
public sealed class AssistantAnswerRating
{
    /// <summary>Longest accepted free-text comment (Reporting.md §4.2).</summary>
    public const int MaxCommentChars = 2000;

    private readonly IAssistantFeedback _feedback;
    private readonly string _turnId;

    /// <summary>
    /// The answer this rating is about.
    /// Preconditions: <paramref name="feedback"/> non-null,
    /// <paramref name="turnId"/> non-empty (an answer only offers rating
    /// once the engine named it, Reporting.md §13.1).
    /// </summary>
    public AssistantAnswerRating(IAssistantFeedback feedback, string turnId)
    {
        _feedback = feedback
            ?? throw new ArgumentNullException(nameof(feedback));

        if (string.IsNullOrEmpty(turnId))
            throw new ArgumentException(
                "A rating needs the turn id the engine returned with " +
                "the answer.",
                nameof(turnId));

        _turnId = turnId;
    }

    /// <summary>The answer this rating is about.</summary>
    public string TurnId => _turnId;

    /// <summary>
    /// The value the service confirmed for this answer, or null before
    /// any confirmation. Exactly what the panel shows: every control is
    /// filled in from this, none from what was clicked.
    /// </summary>
    public bool? Sent { get; private set; }

    /// <summary>True while a send is outstanding.</summary>
    public bool Sending { get; private set; }

    /// <summary>
    /// True when the confirmed verdict is negative, so a free-text
    /// comment may still follow (Reporting.md §4.2, "Send comment" in
    /// §13.4).
    /// </summary>
    public bool TakesComment =>
        Sent is { } recorded && !recorded;

    /// <summary>
    /// The failure that left the last rating unconfirmed, or null. The
    /// panel logs its message (Reporting.md §4.5 caller logs on
    /// nonzero); the button stays usable for a retry.
    /// </summary>
    public Exception LastError { get; private set; }

    /// <summary>
    /// Whether the rating control should be offered for a finished
    /// turn's result (Reporting.md §4.1, §13.1): the answer completed
    /// (stop reasons Completed, ContextLimit, FetchCap, Timeout, Paused),
    /// the engine named the answer, an endpoint is configured (non-null
    /// engine from JalnenexAssistantServices.Get()), the service is reachable
    /// (launched or attached, not loopback-absent), and the answer text
    /// is non-blank.
    /// </summary>
    public static bool Offered(
        AssistantTurnResult result,
        string answer,
        object engine,
        bool serviceReachable)
    {
        // The null check on result comes first so the short-circuit keeps result.TurnId from being
        // read on null. The engine counts as configured only if it implements IAssistantFeedback.
        // Stop reasons not listed here never offer a rating.
        var offered = result is not null &&
            serviceReachable &&
            engine is IAssistantFeedback &&
            !string.IsNullOrEmpty(result.TurnId) &&
            !string.IsNullOrWhiteSpace(answer) &&
            result.StopReason is AssistantStopReason.Completed
                or AssistantStopReason.ContextLimit
                or AssistantStopReason.FetchCap
                or AssistantStopReason.Timeout
                or AssistantStopReason.Paused;

        return offered;
    }

    /// <summary>
    /// Record the rating: send it now. The comment is cleaned first
    /// (see <see cref="CleanComment"/>); a very long comment is
    /// truncated, never rejected. Returns the outcome for the panel's
    /// caller-side log.
    /// </summary>
    public async Task<Outcome> RateAsync(
        bool helpful,
        string comment,
        CancellationToken cancellationToken = default)
    {
        // The comment is cleaned before the checks, so a whitespace-only comment counts as no
        // comment and a repeat of the confirmed verdict is reported as Unchanged.
        comment = CleanComment(comment);

        // A second call while a send is outstanding is turned away rather than queued, so at most
        // one send per answer is in flight from this instance.
        if (Sending)
            return Outcome.Busy;

        // A new comment on the already confirmed verdict still goes out, so a negative rating can
        // be followed by "Send comment" without toggling the verdict.
        if (Sent == helpful && comment == null)
            return Outcome.Unchanged;

        Sending = true;
        // Cleared per attempt so LastError only describes the latest send; a later success leaves
        // it null.
        LastError = null;

        bool accepted;
        try
        {
            // After this await the continuation may resume off the calling thread, so Sent,
            // Sending and LastError can be updated on a thread-pool thread.
            accepted = await _feedback
                .SendFeedbackAsync(_turnId, helpful, comment, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any thrown failure, cancellation included, is stored rather than rethrown; the
            // caller sees Failed and reads the message from LastError.
            LastError = ex;
            accepted = false;
        }
        finally
        {
            // Reset in finally so a throwing send never leaves the control stuck in Busy.
            Sending = false;
        }

        // On failure Sent keeps the previously confirmed value, so the panel keeps showing what
        // the service last accepted.
        if (!accepted)
            return Outcome.Failed;

        Sent = helpful;
        return Outcome.Sent;
    }

    /// <summary>
    /// Trim and cut a free-text comment (Reporting.md §13.4): blank
    /// becomes null (no comment); longer than
    /// <see cref="MaxCommentChars"/> becomes the first
    /// <see cref="MaxCommentChars"/> characters, ending before a
    /// high surrogate if the cut lands inside a pair.
    /// </summary>
    public static string CleanComment(string comment)
    {
        if (string.IsNullOrWhiteSpace(comment))
            return null;

        // Trimming happens before the length check, so surrounding whitespace never uses up the
        // 2000-char budget.
        var trimmed = comment.Trim();
        if (trimmed.Length <= MaxCommentChars)
            return trimmed;

        // If the last kept char is a high surrogate, its low half sits past the cut, so one char
        // fewer is kept. Example: with a surrogate pair at indexes 1999 and 2000, the result is
        // 1999 chars rather than a lone high surrogate.
        var end = char.IsHighSurrogate(trimmed[MaxCommentChars - 1])
            ? MaxCommentChars - 1
            : MaxCommentChars;

        return trimmed.Substring(0, end);
    }

    /// <summary>
    /// One ratings transcript line (Reporting.md §13.6): answer number,
    /// verdict, and the cleaned comment on a single line, its line
    /// breaks turned into spaces.
    /// </summary>
    public static string TranscriptLine(int turn, bool helpful, string comment)
    {
        comment = CleanComment(comment);
        var verdict = helpful
            ? AssistantAnswerRatingLogic.PositiveLabel
            : AssistantAnswerRatingLogic.NegativeLabel;

        // Quotes in the comment are escaped and CR/LF become spaces so each rating stays one log
        // line. Example: turn 3, negative, comment "too\nlong" gives the positive or negative
        // label followed by + "too long".
        var line = $"Rated: turn {turn}, {verdict}" +
            (comment == null
                ? string.Empty
                : " + \"" + comment.Replace("\"", "\\\"")
                    .Replace('\r', ' ')
                    .Replace('\n', ' ') + "\"");

        return line;
    }

    /// <summary>
    /// How one <see cref="RateAsync"/> call ended, for the caller to log
    /// (Reporting.md §4.5: caller logs on nonzero) and for the panel to
    /// report without re-reading <see cref="Sent"/>/<see cref="Sending"/>.
    /// </summary>
    public enum Outcome
    {
        /// <summary>The service confirmed the verdict (<see cref="Sent"/>).</summary>
        Sent,
        /// <summary>Nothing to send: same verdict confirmed, no new comment.</summary>
        Unchanged,
        /// <summary>Another send was already outstanding.</summary>
        Busy,
        /// <summary>The send failed (or the service did not confirm); retryable.</summary>
        Failed
    }
}
