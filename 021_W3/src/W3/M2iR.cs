namespace W3
{
    using zaldaNia.Layout.Graph;

    internal interface M2iR
    {
        /// <summary>
        /// One check takes a whole graph, the other a single PlanarizationInfo.
        /// </summary>
        bool eNSU(LayoutGraph graph);
        bool oNiB(PlanarizationInfo node);
    }
}
