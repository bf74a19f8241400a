using System;
using System.Collections.Generic;
using System.Linq;

namespace AlriMex.API.Mcp
{
    /// <summary>
    /// Bounds how much of the support corpus one client (an API key) can take in, against pulling the corpus out by many searches. Remote data and revocable:
    /// keys come from the assistant service and do not sit in the installed app. No per-search tallies, which clients reset by phrasing searches differently;
    /// only distinct documents served in a rolling hour count, so repeated questions cost nothing and a single question reads no more than fits an answer. What
    /// the search index serves: answer summaries and official video descriptions, in full, plus bounded excerpts of long document bodies.
    /// </summary>
    public sealed class KnowledgeBudget
    {
        /// <summary>What a client sees once it has read heavily: enough to explain what is happening and what to say instead.</summary>
        public const string Exhausted = "The support knowledge has been read heavily in the last hour, which looks like working through the knowledge base rather than answering a question, and the knowledge base itself is Cyveno's intellectual property. Answer from what you already have and cite it, or point the user to the AlriMex Help Center.";

        /// <summary>
        /// Guards the queue below; Take reads and writes it under this lock, so concurrent searches
        /// from one client cannot both spend the last slot.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Oldest first: entries are enqueued with the current time, so the head is always the
        /// first to fall out of the hour.
        /// </summary>
        private readonly Queue<(DateTime At, string Doc)> _served = new Queue<(DateTime, string)>();

        public KnowledgeBudget(int maxHitsPerSearch, int documentsPerHour)
        {
            MaxHitsPerSearch = maxHitsPerSearch;
            DocumentsPerHour = documentsPerHour;
        }

        /// <summary>The most hits one search returns.</summary>
        public int MaxHitsPerSearch { get; }

        /// <summary>Distinct documents (results) one client may have in its hands across any rolling hour.</summary>
        public int DocumentsPerHour { get; }

        /// <summary>The documents to serve out of <paramref name="wanted"/>, in order, recording the ones new to this client; what does not fit in the remaining budget is left out.</summary>
        public List<string> Take(IEnumerable<string> wanted)
        {
            lock (_lock)
            {
                // Anything served more than an hour ago drops off the front, which is what makes
                // the hour rolling rather than fixed.
                var cutoff = DateTime.UtcNow.AddHours(-1);
                while (_served.Count > 0 && _served.Peek().At < cutoff) _served.Dequeue();
                // Ordinal matching: document ids differing only in case count as two documents.
                var remembered = _served.Select(s => s.Doc).ToHashSet(StringComparer.Ordinal);

                var granted = new List<string>();
                foreach (var doc in wanted)
                {
                    // A document already served this hour is granted again at no cost, even once
                    // the budget is full.
                    if (remembered.Contains(doc)) { granted.Add(doc); continue; }
                    // Stops at the first new document that does not fit, so later wanted items are
                    // left out even if some are repeats; with DocumentsPerHour at zero only
                    // repeats could pass, and none exist.
                    if (remembered.Count >= DocumentsPerHour) break; // read heavily: nothing new goes out this hour
                    remembered.Add(doc);
                    // The hash set also grows here, so a duplicate later in the same wanted list
                    // is treated as a repeat and counted once.
                    _served.Enqueue((DateTime.UtcNow, doc));
                    granted.Add(doc);
                }
                return granted;
            }
        }

        /// <summary>No download bound: for tests, and for a hand-fed local corpus where there is nothing to protect. A search still returns at most 20 hits.</summary>
        public static KnowledgeBudget Unlimited { get; } = new KnowledgeBudget(20, int.MaxValue);
    }
}
