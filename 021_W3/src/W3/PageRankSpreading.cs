namespace W3
{
    /// <summary>
    /// How PageRankCalculator spreads a node's rank over its out edges: eXtt by the edge and target
    /// weights alone, cXtq further by each target's share of the siblings' in- and out-degrees.
    /// </summary>
    internal enum PageRankSpreading
    {
        eXtt,
        cXtq
    }
}
