namespace zaldaNia.Layout
{
    /// <summary>
    /// Constants used to specify how the orientation
    /// stage should consider labels placed on edges.
    /// </summary>
    public enum OrientationStageEdgeLabelPlacement
    {
        /// <summary>
        /// The layout algorithm should ignore any edge labels.
        /// </summary>
        Ignore,
        /// <summary>
        /// The layout algorithm should consider edge labels.
        /// </summary>
        Consider,
    }
}
