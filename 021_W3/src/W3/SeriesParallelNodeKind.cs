namespace W3
{
    /// <summary>
    /// The kind of a node of the series-parallel decomposition tree: SingleEdge a single edge between the
    /// component's terminals (the default), Parallel a parallel composition, Series a series composition.
    /// </summary>
    internal enum SeriesParallelNodeKind
    {
        SingleEdge,
        Parallel,
        Series
    }
}
