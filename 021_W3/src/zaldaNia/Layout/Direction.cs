namespace zaldaNia.Layout
{
    /// <summary>
    /// Specifies directions in the plane when using polar coordinates.
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Represents the <em>up</em> direction.
        /// </summary>
        Up,
        /// <summary>Represents the <em>right</em> direction.</summary>
        Right,
        /// <summary>
        /// Represents the <em>down</em> direction.
        /// </summary>
        Down,
        /// <summary>Represents the <em>left</em> direction.</summary>
        Left,
    }
}
