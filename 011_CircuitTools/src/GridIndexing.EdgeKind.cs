internal static partial class GridIndexing
{
    /// <summary>
    /// The axis a route edge runs along: its Position is the fixed coordinate across that axis,
    /// Start and End the span along it.
    /// </summary>
    private enum EdgeKind
    {
        Horizontal,
        Vertical
    }
}
