namespace W3
{
    using zaldaNia.Layout.Graph;

    internal interface M2iR
    {
        /// <summary>
        /// One check takes a whole graph, the other a single P28S.
        /// </summary>
        bool eNSU(LayoutGraph graph);
        bool oNiB(P28S node);
    }
}
