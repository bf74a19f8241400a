using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using AlriMex.Assistant.Contract;

namespace zalrora.UI
{
    /// <summary>
    /// The DISPLAY's card store: offering, expiring and finding cards, the
    /// card wordings, and the note that tells the agent on the next turn
    /// what became of its cards (<see cref="BuildNote"/>). Applying cards,
    /// cards expired because the conversation ended or from history, and
    /// cards already reported in their current state are left out of the note.
    /// </summary>
    public sealed class PreviewCardSet
    {
        public const string PendingHeader = "Preview · not applied yet";
        public const string ApplyLabel = "Apply to drawing";
        public const string DiscardLabel = "Discard";
        public const string UnknownHeaderPrefix = "Check the drawing: part of this may have been applied. ";
        private readonly List<PreviewCard> cards = new List<PreviewCard>();
        private readonly List<string> carried = new List<string>();

        /// <summary>
        /// The mutating tool names the preview stub covers.
        /// </summary>
        public static readonly IReadOnlyList<string> StubTools = new[]
        {
            "fc_annotate",
            "fc_create_drawing",
            "fc_drawing_tools",
            "fc_execute",
            "fc_layout_actions",
            "fc_metadata_edit",
            "fc_plan_wall_section_detail",
            "fc_xref_admin",
            "fc_xref_read",
        };

        public IReadOnlyList<PreviewCard> Cards => cards;

        /// <summary>True while a card is being applied.</summary>
        public bool AnyApplying => cards.Any(candidate => candidate.State == PreviewCardState.Applying);

        public PreviewCard Find(string id)
        {
            return cards.FirstOrDefault(candidate => candidate.Id == id);
        }

        /// <summary>
        /// Adds the new card; every Pending card held before it expires as
        /// superseded. Returns the cards it expired.
        /// </summary>
        public IReadOnlyList<PreviewCard> Offer(PreviewCard card)
        {
            // Expire runs as a side effect inside Where, and ToList forces it, so every Pending
            // card is expired before the new card is added. Without ToList nothing would expire,
            // and the new card would then count as superseded too.
            List<PreviewCard> superseded = cards
                .Where(candidate => candidate.Expire(PreviewExpiry.Superseded))
                .ToList();

            cards.Add(card);

            IReadOnlyList<PreviewCard> expired = superseded;

            return expired;
        }

        /// <summary>
        /// Expires every Pending card with <paramref name="reason"/>.
        /// Returns the cards it expired.
        /// </summary>
        public IReadOnlyList<PreviewCard> ExpireAll(PreviewExpiry reason)
        {
            // ToList forces the Expire calls; the result holds only the cards that were still
            // Pending.
            IReadOnlyList<PreviewCard> expired = cards.Where(card => card.Expire(reason)).ToList();

            return expired;
        }

        /// <summary>
        /// Expires the Pending cards of a finished turn, unless the turn's
        /// result keeps its cards (<see cref="KeepsCards"/>). Returns the
        /// cards it expired.
        /// </summary>
        public IReadOnlyList<PreviewCard> ExpireForTurn(string turnKey, AssistantTurnResult result)
        {
            // A turn whose stop reason keeps its cards expires nothing. Otherwise only Pending
            // cards whose TurnKey matches exactly, with case counted, expire.
            IReadOnlyList<PreviewCard> expired = KeepsCards(result)
                ? new List<PreviewCard>()
                : cards
                    .Where(card => string.Equals(card.TurnKey, turnKey, StringComparison.Ordinal)
                        && card.Expire(PreviewExpiry.Superseded))
                    .ToList();

            return expired;
        }

        /// <summary>
        /// True when a finished turn's stop reason keeps its cards alive.
        /// </summary>
        public static bool KeepsCards(AssistantTurnResult result)
        {
            // A null result, meaning no turn outcome, keeps nothing, so the turn's Pending cards
            // expire.
            bool keep = result != null && (result.StopReason == AssistantStopReason.UnknownMutation
                || result.StopReason == AssistantStopReason.Cancelled
                || result.StopReason == AssistantStopReason.RemoteTruncated
                || result.StopReason == AssistantStopReason.ConversationClosed);

            return keep;
        }

        /// <summary>
        /// Drops every card and every carried line.
        /// </summary>
        public void Clear()
        {
            cards.Clear();
            carried.Clear();
        }

        /// <summary>
        /// The lines the next note will carry (the same computation
        /// BuildNote uses).
        /// </summary>
        public IReadOnlyList<string> UnreportedLines()
        {
            (List<string> lines, _) = ComputeReport();
            // Reads the same report as BuildNote without changing Told or the carried lines, so
            // calling it any number of times is harmless.
            return lines;
        }

        /// <summary>Adds unreported lines to be carried into the next
        /// note.</summary>
        public void Carry(IEnumerable<string> lines)
        {
            // Blank and whitespace-only lines are dropped so they cannot add empty gaps to the
            // joined note.
            carried.AddRange(lines.Where(line => !string.IsNullOrWhiteSpace(line)));
        }

        /// <summary>
        /// Retires the carried lines.
        /// </summary>
        public void CommitCarried()
        {
            // Call this once the note holding the carried lines has been delivered; until then
            // they repeat in every note.
            carried.Clear();
        }

        public static bool CanApply(PreviewCard card, bool turnRunning, bool anotherApplying)
        {
            // Only one card may be in Applying at a time, and none may start while a turn is
            // running, because Apply starts a resume turn.
            return card.State == PreviewCardState.Pending && !turnRunning && !anotherApplying;
        }

        public static bool CanDiscard(PreviewCard card)
        {
            return card.State == PreviewCardState.Pending;
        }

        /// <summary>True for a Pending or Applying card; a settled card
        /// renders as text only.</summary>
        public static bool ShowsButtons(PreviewCard card)
        {
            return card.State == PreviewCardState.Pending
                || card.State == PreviewCardState.Applying;
        }

        public static string Header(PreviewCard card)
        {
            switch (card.State)
            {
                case PreviewCardState.Pending:
                    return PreviewCardSet.PendingHeader;

                case PreviewCardState.Applying:
                    return "Applying on the model…";

                case PreviewCardState.Applied:
                    return "Applied";

                case PreviewCardState.Discarded:
                    return "Discarded";

                case PreviewCardState.Failed:
                    return "Failed: " + (card.Text ?? "the change did not validate.");

                case PreviewCardState.Unknown:
                    return "Unknown: " + (
                        string.IsNullOrWhiteSpace(card.Text)
                            ? PreviewCardSet.UnknownHeaderPrefix + "Details are unavailable."
                            : card.Text);

                case PreviewCardState.Stopped:
                    return "Stopped: " + (
                        string.IsNullOrWhiteSpace(card.Text)
                            ? "the model stopped before the card result arrived."
                            : "the model stopped: " + card.Text);

                case PreviewCardState.Expired:
                    return ExpiredText(card.Expiry);

                default:
                    // An unlisted state falls back to the Pending header rather than throwing.
                    return PreviewCardSet.PendingHeader;
            }
        }

        /// <summary>
        /// A card's second line: why Apply is refused while it says Pending,
        /// and nothing else.
        /// </summary>
        public static string Detail(PreviewCard card)
        {
            // Message is ignored in any other state, so a stale message never shows on a settled
            // card.
            return card.State == PreviewCardState.Pending ? card.Message : null;
        }

        /// <summary>The expired card's one sentence per reason.</summary>
        public static string ExpiredText(PreviewExpiry reason)
        {
            switch (reason)
            {
                case PreviewExpiry.DrawingChanged:
                    return "The watched drawing changed. Nothing was applied.";

                case PreviewExpiry.Superseded:
                    return "Superseded. Nothing was applied.";

                case PreviewExpiry.TurnStopped:
                    return "Stopped. Nothing was applied.";

                case PreviewExpiry.ConversationEnded:
                    return "Conversation ended. Nothing was applied.";

                case PreviewExpiry.Gone:
                    return "That proposal is no longer available. Nothing was applied.";

                case PreviewExpiry.TooOld:
                    return "The proposed change turned out to be invalid. Nothing was applied.";

                case PreviewExpiry.FromHistory:
                    return "From an earlier session. Nothing was applied.";

                default:
                    return "No longer applicable. Nothing was applied.";
            }
        }

        /// <summary>
        /// The stock message for a wrong open drawing: names the drawing the
        /// card belongs in.
        /// </summary>
        public static string OpenDrawingMessage(string drawingName)
        {
            return "This change belongs in " + drawingName + ". Switch drawings and Apply again.";
        }

        /// <summary>
        /// The next note to the agent: the carried lines plus one line per
        /// card to report, or null when there is nothing to say, together
        /// with the cards and states it reports (for <see cref="CommitNote"/>).
        /// </summary>
        public (string, IReadOnlyList<(PreviewCard, PreviewCardState)>) BuildNote()
        {
            (List<string> lines, IReadOnlyList<(PreviewCard, PreviewCardState)> told) = ComputeReport();

            // Lines are joined with single spaces. An empty report gives null, which Question
            // treats as no note.
            return (lines.Count == 0 ? null : string.Join(" ", lines), told);
        }

        private (List<string>, IReadOnlyList<(PreviewCard, PreviewCardState)>) ComputeReport()
        {
            // Carried lines come first, ahead of the per-card lines, in the order they were
            // carried.
            List<string> lines = new List<string>(carried);
            List<(PreviewCard, PreviewCardState)> told = new List<(PreviewCard, PreviewCardState)>();

            foreach (PreviewCard card in cards)
            {
                // An Applying card has no result yet; it is reported after Complete settles it.
                if (card.State == PreviewCardState.Applying)
                {
                    continue;
                }

                // Cards expired because the conversation ended, or loaded from history, are never
                // reported to the agent.
                bool silent = card.State == PreviewCardState.Expired
                    && (card.Expiry == PreviewExpiry.ConversationEnded
                        || card.Expiry == PreviewExpiry.FromHistory);

                if (silent)
                {
                    continue;
                }

                // Skips a card whose current state was already delivered. A card that goes back to
                // Pending and then settles differently gets reported again.
                if (card.Told == card.State)
                {
                    continue;
                }

                string line = NoteLine(card);

                if (line == null)
                {
                    continue;
                }

                lines.Add(line);
                // Records the state as it was when the report was built. CommitNote then stores
                // exactly what the note said, even if the card changes before delivery.
                told.Add((card, card.State));
            }

            return (lines, told);
        }

        /// <summary>
        /// Records the reported states once the note was delivered.
        /// </summary>
        public static void CommitNote(IEnumerable<(PreviewCard, PreviewCardState)> told)
        {
            foreach ((PreviewCard card, PreviewCardState state) in told)
            {
                // Call only after the note has been delivered; otherwise a card counts as reported
                // though the agent never saw it.
                card.Told = state;
            }
        }

        private static string NoteLine(PreviewCard card)
        {
            // Summary passes through ForNote, so it cannot hold square brackets that would clash
            // with the bracketed tool tag or the outer "[Preview cards: …]" wrapper.
            string subject = $"[{card.Tool}] {ForNote(card.Summary)}.";
            string text = ForNote(card.Text);

            switch (card.State)
            {
                case PreviewCardState.Pending:
                    return null;

                case PreviewCardState.Applied:
                    return "The user applied " + subject;

                case PreviewCardState.Discarded:
                    return "The user discarded " + subject + " Nothing was applied.";

                case PreviewCardState.Failed:
                    return "The user applied " + subject + " It failed: "
                        + (text.Length == 0 ? "no details" : text);

                case PreviewCardState.Stopped:
                    return "The user applied " + subject + " It stopped: "
                        + (text.Length == 0 ? "no result arrived" : text);

                case PreviewCardState.Unknown:
                    return "The user applied " + subject + " Its outcome is unknown: "
                        + (text.Length == 0 ? "no details" : text.TrimEnd('.'))
                        + ". Check the drawing before relying on it.";

                case PreviewCardState.Expired:
                    // A superseded card gets no note line, and because no line is built it is not
                    // added to told either. NoteReason's Superseded wording is therefore never
                    // reached from here.
                    if (card.Expiry == PreviewExpiry.Superseded)
                    {
                        return null;
                    }

                    return subject + " Expired: " + NoteReason(card.Expiry) + ".";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Flattens text for the note: drops format characters, collapses
        /// whitespace and control characters to single spaces, replaces
        /// angle and square brackets, and caps the length at 500 characters.
        /// </summary>
        public static string ForNote(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(text.Length);

            foreach (char character in text)
            {
                // Format characters such as zero-width marks are removed entirely instead of being
                // turned into spaces.
                if (char.GetUnicodeCategory(character) == UnicodeCategory.Format)
                {
                    continue;
                }

                if (char.IsControl(character) || char.IsWhiteSpace(character))
                {
                    // A run of whitespace or control characters becomes one space, and a leading
                    // run adds nothing.
                    if (builder.Length > 0 && builder[builder.Length - 1] != ' ')
                    {
                        builder.Append(' ');
                    }
                }
                else if (character == '<')
                {
                    builder.Append('‹');
                }
                else if (character == '>')
                {
                    builder.Append('›');
                }
                else if (character == '[')
                {
                    builder.Append('(');
                }
                else if (character == ']')
                {
                    builder.Append(')');
                }
                else
                {
                    builder.Append(character);
                }
            }

            // Trim removes a single trailing space left by the collapsing.
            string flat = builder.ToString().Trim();

            // Cuts at 499 when char 499 is a high surrogate, so a surrogate pair is never split.
            // For example, 600 characters with a pair starting at index 499 give 499 characters
            // plus "…".
            return flat.Length <= 500
                ? flat
                : flat.Substring(0, char.IsHighSurrogate(flat[499]) ? 499 : 500) + "…";
        }

        private static string NoteReason(PreviewExpiry reason)
        {
            switch (reason)
            {
                case PreviewExpiry.DrawingChanged:
                    return "the open drawing changed";

                case PreviewExpiry.Superseded:
                    return "a newer proposal replaced it";

                case PreviewExpiry.TurnStopped:
                    return "the turn stopped";

                case PreviewExpiry.Gone:
                    return "the proposal is no longer available";

                case PreviewExpiry.TooOld:
                    return "the proposed change was invalid";

                default:
                    return "it no longer applies";
            }
        }

        /// <summary>
        /// The question sent to the agent, preceded by the preview note when
        /// there is one.
        /// </summary>
        public static string Question(string stopCarried, string previewNote, string question)
        {
            string carriedQuestion = AssistantStopCarry.Question(stopCarried, question);

            if (string.IsNullOrWhiteSpace(previewNote))
            {
                return carriedQuestion;
            }

            // Trailing dots are trimmed before one is added, so the wrapped note always ends in
            // exactly one "." inside the brackets, followed by a blank line.
            return "[Preview cards: " + previewNote.Trim().TrimEnd('.') + ".]\n\n" + carriedQuestion;
        }

        /// <summary>
        /// True when previews are on and at least one of the tools has no
        /// registered preview.
        /// </summary>
        public static bool ShowsStub(
            bool previewsOn, IEnumerable<(string Tool, bool Registered)> tools)
        {
            // A null tool list means no stub rather than an exception; an empty list also gives
            // false.
            return previewsOn
                && tools != null
                && tools.Any(entry => !entry.Registered);
        }

        /// <summary>
        /// What the stub says about a proposal it can neither show nor
        /// execute (the same sentence the expired history card states).
        /// </summary>
        public static string StubText
        {
            get
            {
                return PreviewCardSet.ExpiredText(PreviewExpiry.FromHistory);
            }
        }
    }
}
