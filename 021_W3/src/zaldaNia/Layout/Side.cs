namespace zaldaNia.Layout
{
    /// <summary>
    /// Specifies border sides of a rectangle.
    /// </summary>
    public enum Side
    {
        /// <summary>
        /// Represents the top side.
        /// </summary>
        Top,
        /// <summary>
        /// Represents the right side.
        /// </summary>
        Right,
        /// <summary>
        /// Represents the bottom side.
        /// </summary>
        Bottom,
        /// <summary>
        /// Represents the left side.
        /// </summary>
        Left,
    }
}
