/*
 * Declares nine operations that each take a LayoutGraph and a HierarchicalLayoutContext; seven
 * take nothing else, and two also take a layer, an edge context, an incoming node and an edge.
 */
namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;

    internal interface I7OM
    {
        void GNjt(LayoutGraph graph, HierarchicalLayoutContext context);

        /// <summary>
        /// Has exactly the same parameter list as MNjf, so an implementation distinguishes the two
        /// only by which one is called.
        /// </summary>
        void PNjF(LayoutGraph graph, HierarchicalLayoutLayer layer,
                  HierarchicalLayoutEdgeContext edgeContext,
                  HierarchicalLayoutContext context, Node incomingNode, Edge edge);

        void MNjf(LayoutGraph graph, HierarchicalLayoutLayer layer,
                  HierarchicalLayoutEdgeContext edgeContext,
                  HierarchicalLayoutContext context, Node incomingNode, Edge edge);

        void NNjp(LayoutGraph graph, HierarchicalLayoutContext context);

        void UNj0(LayoutGraph graph, HierarchicalLayoutContext context);

        void NNjq(LayoutGraph graph, HierarchicalLayoutContext context);

        void iNjk(LayoutGraph graph, HierarchicalLayoutContext context);

        void vNjh(LayoutGraph graph, HierarchicalLayoutContext context);

        void INjV(LayoutGraph graph, HierarchicalLayoutContext context);
    }
}
