#nullable disable

namespace jalnenex.workingdb
{
    /// <summary>
    /// Represents the result of marking circuits as dirty.
    /// </summary>
    public class MarkCircuitsDirtiesResult
    {
        /// <summary>
        /// Gets the number of circuits that have been marked.
        /// </summary>
        public int CircuitsMarked { get; set; }
    }
}
