namespace zaldaNia.Layout
{
    /// <summary>
    /// Constants used to specify how the <see cref="T:zaldaNia.Layout.Radial.RadialLayout" /> should consider labels placed on edges.
    /// </summary>
    public enum RadialEdgeLabelPlacement
    {
        /// <summary>
        /// The layout algorithm will ignore edge labels.
        /// </summary>
        Ignore,
        /// <summary>
        /// The layout algorithm will generically try to compute a optimized position for each edge label. The result is
        /// still dependent on each layout algorithm.
        /// </summary>
        Generic,
    }
}
