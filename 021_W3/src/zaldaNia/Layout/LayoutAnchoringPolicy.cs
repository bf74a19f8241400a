namespace zaldaNia.Layout
{
    /// <summary>
    /// Describes how to anchor the unconstrained elements of a diagram that is changed by a layout algorithm.
    /// </summary>
    public enum LayoutAnchoringPolicy : sbyte
    {
        /// <summary>
        /// No anchoring is applied.
        /// </summary>
        None,
        /// <summary>
        /// Preserves the barycenter of the unconstrained elements' bounds.
        /// </summary>
        Center,
        /// <summary>
        /// Preserves the upper left corner of the unconstrained elements' bounds.
        /// </summary>
        UpperLeft,
        /// <summary>
        /// Preserves the upper right corner of the unconstrained elements' bounds.
        /// </summary>
        UpperRight,
        /// <summary>
        /// Preserves the lower right corner of the unconstrained elements' bounds.
        /// </summary>
        LowerRight,
        /// <summary>
        /// Preserves the lower left corner of the unconstrained elements' bounds.
        /// </summary>
        LowerLeft,
        /// <summary>
        /// Preserves the upper left corner, the upper right corner, the barycenter, the lower right corner, and the lower
        /// left corner of the unconstrained elements' bounds simultaneously.
        /// </summary>
        Bounds,
    }
}
