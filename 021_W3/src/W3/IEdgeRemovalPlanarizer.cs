namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    internal interface IEdgeRemovalPlanarizer
    {
        /// <summary>
        /// The setter takes a PlanarizationInfo value and the getter returns an edge list.
        /// </summary>
        void cNit(PlanarizationInfo value);
        [System.Runtime.CompilerServices.SpecialName]
        YList<Edge> vNiq();
    }
}
