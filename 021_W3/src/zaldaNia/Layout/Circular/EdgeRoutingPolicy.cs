namespace zaldaNia.Layout.Circular
{
    /// <summary>
    /// Describes styles for circular edge routing.
    /// </summary>
    public enum EdgeRoutingPolicy : sbyte
    {
        /// <summary>
        /// Routes each edge to the interior of the circle.
        /// </summary>
        Interior,
        /// <summary>
        /// Tries to find the most natural routing style for each edge.
        /// </summary>
        Automatic,
        /// <summary>
        /// Routes each edge to the exterior of the circle.
        /// </summary>
        Exterior,
    }
}
