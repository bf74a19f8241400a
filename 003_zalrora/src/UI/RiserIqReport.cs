using System.Collections.Generic;

namespace zalrora.UI
{
    /// <summary>
    /// Result of a Riser IQ run: the suggested settings, the measured scenarios, notes,
    /// and whether the run was cancelled or failed.
    /// </summary>
    public sealed class RiserIqReport
    {
        /// <summary>
        /// Lists start empty, never null, so the dialog can read Count without checks.
        /// </summary>
        public List<RiserIqSuggestion> Suggestions { get; set; } = new List<RiserIqSuggestion>();
        public List<RiserIqCandidate> Candidates { get; set; } = new List<RiserIqCandidate>();
        public List<string> Notes { get; set; } = new List<string>();
        public bool Cancelled { get; set; }
        /// <summary>
        /// Null or empty means the run did not fail.
        /// </summary>
        public string Error { get; set; }
    }
}
