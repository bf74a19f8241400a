using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.UI
{
    /// <summary>
    /// The preview → apply linkage for the destructive tools. When the panel
    /// offers a Preview/Cancel card it records what the preview found, keyed by
    /// the conversation; the follow-up Apply turn picks it up and folds it into
    /// its hint, so Apply is asked with the knowledge of what Preview found.
    ///
    /// Carried per conversation and taken exactly once at the follow-up turn's
    /// dispatch, so it never leaks into an unrelated question. Further offers for
    /// the same conversation add to the carried lines until they are taken.
    /// </summary>
    public sealed class PreviewOutcomeCarry
    {
        /// <summary>
        /// Conversation ids compare ordinally, so ids differing only in case are separate entries.
        /// An entry exists only while it holds at least one line.
        /// </summary>
        private readonly Dictionary<string, List<string>> carried
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Remembers the preview turn's readable outcome lines for the
        /// conversation. Empty/whitespace lines are dropped; an empty effective
        /// outcome is not remembered.
        /// </summary>
        /// <param name="conversationId">The conversation the live preview turn belongs to.</param>
        /// <param name="lines">The preview turn's readable outcome lines.</param>
        public void Remember(string conversationId, IEnumerable<string> lines)
        {
            // Without a conversation id the outcome cannot be matched to a follow-up turn, so it
            // is not kept.
            if (string.IsNullOrEmpty(conversationId))
            {
                return;
            }

            // Drop blank and whitespace-only lines before deciding anything, so a preview that
            // produced only blanks leaves no entry and Take later returns empty.
            var clean = lines
                .Where(static line => !string.IsNullOrWhiteSpace(line))
                .ToList();
            if (clean.Count == 0)
            {
                return;
            }

            if (!carried.TryGetValue(conversationId, out var existing))
            {
                // The first offer for a conversation creates its list; later offers append to that
                // same list.
                carried[conversationId] = existing = new List<string>();
            }

            // Repeated preview offers in the same conversation accumulate: a
            // refused first ask + a corrected second preview must give Apply the
            // FULL knowledge, and a stale duplicate line only enlarges the
            // folded block, never changes its meaning.
            existing.AddRange(clean);
        }

        /// <summary>
        /// Returns the remembered outcome lines for the conversation and forgets
        /// them (taken exactly once, at the follow-up turn's dispatch). Empty
        /// when no preview was offered in this conversation.
        /// </summary>
        /// <param name="conversationId">The conversation the follow-up turn belongs to.</param>
        public IReadOnlyList<string> Take(string conversationId)
        {
            // Remove both reads and deletes, so a second Take for the same conversation returns
            // empty; the list handed back is no longer held here, so later Remember calls start a
            // fresh one.
            if (string.IsNullOrEmpty(conversationId) || !carried.Remove(conversationId, out var lines))
            {
                return Array.Empty<string>();
            }

            return lines;
        }

        /// <summary>Number of conversations currently carrying an undispatched preview.</summary>
        public int Count => carried.Count;
    }
}
