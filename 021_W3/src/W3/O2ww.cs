/*
 * Extends IEdgeRemovalPlanarizer with two more edge sources, a YList and an ILinkedItemEnumerable.
 * It also adds setters for an F2Tn and for an edge-to-bool mapper, plus two getters that each
 * return one Node.
 */
namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    /// <summary>
    /// This adds edge and node getters to those declared in IEdgeRemovalPlanarizer.
    /// </summary>
    internal interface O2ww : IEdgeRemovalPlanarizer
    {
        [System.Runtime.CompilerServices.SpecialName]
        YList<Edge> vNSb();
        [System.Runtime.CompilerServices.SpecialName]
        ILinkedItemEnumerable<Edge> nNSa();
        [System.Runtime.CompilerServices.SpecialName]
        void vNSK(F2Tn value);
        [System.Runtime.CompilerServices.SpecialName]
        void JNS9(IMapper<Edge, bool> value);
        [System.Runtime.CompilerServices.SpecialName]
        Node TNSd();
        [System.Runtime.CompilerServices.SpecialName]
        Node rNiz();
    }
}
