namespace zaldaNia.Layout
{
    /// <summary>
    /// Denotes the kind of a <see cref="T:zaldaNia.Layout.PortCandidate" />.
    /// </summary>
    /// <seealso cref="T:zaldaNia.Layout.PortCandidate" />
    public enum PortCandidateType
    {
        /// <summary>
        /// An arbitrary place on the node.
        /// </summary>
        Free,
        /// <summary>
        /// A place on the node with an offset from the node center.
        /// </summary>
        FixedOffset,
        /// <summary>
        /// Denotes a place in an existing sketch.
        /// </summary>
        FixedFromSketch,
    }
}
