namespace zaldaNia.Layout.Circular
{
    /// <summary>
    /// Describes styles for <see cref="T:zaldaNia.Layout.Circular.CircularPartBlock" />s routing mode <see cref="F:zaldaNia.Layout.Circular.EdgeRoutingPolicy.Automatic" />.
    /// </summary>
    public enum RoutingStyle
    {
        /// <summary>
        /// Draws a straight line segment from one node border point to the other.
        /// </summary>
        StraightLine,
        /// <summary>
        /// Draws a curved line between the node borders.
        /// </summary>
        Curved,
    }
}
