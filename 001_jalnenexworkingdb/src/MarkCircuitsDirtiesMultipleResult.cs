using System.Collections.Generic;

#nullable disable

namespace jalnenex.workingdb
{
    /// <summary>
    /// Represents the result sets returned when marking multiple circuits as dirty.
    /// </summary>
    public class MarkCircuitsDirtiesMultipleResult
    {
        /// <summary>
        /// Both lists start empty, so a call that returns no rows still yields usable, empty lists.
        /// </summary>
        public MarkCircuitsDirtiesMultipleResult()
        {
            MarkCircuitsDirtiesResults = [];
            MarkCircuitsDirtiesResults1 = [];
        }

        public List<MarkCircuitsDirtiesResult> MarkCircuitsDirtiesResults { get; }

        /// <summary>
        /// Second result set from the same call, kept separate from the first.
        /// </summary>
        public List<MarkCircuitsDirtiesResult> MarkCircuitsDirtiesResults1 { get; }
    }
}
