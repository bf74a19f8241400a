/*
 * Holds two implementations whose methods do nothing. The configurator leaves the data untouched.
 * The edge router performs no routing, and its XNiS returns null, so it supplies no layout
 * algorithm.
 */
using System.Runtime.CompilerServices;
using zaldaNia.Layout;
using zaldaNia.Layout.Hierarchical;
namespace W3
{
    internal sealed class EmptyLayoutConfigurator : IAreaLayoutConfigurator
    {
        public void WNiG(WWzV data)
        {
        }
    }
    internal sealed class EmptyEdgeRouter : IAreaEdgeRouter
    {
        public void WNiG(AreaEdgeRoutingData data)
        {
        }
        public void RouteEdges(AreaEdgeRoutingData data)
        {
        }
        public ILayoutAlgorithm XNiS()
        {
            return null;
        }
    }
}
