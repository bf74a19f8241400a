/*
 * Adapts an organic edge router to the area edge router interface. RouteEdges runs the router on
 * the layout graph taken from the routing data. XNiS hands out that same router instance, and WNiG
 * does nothing.
 */
using System.Runtime.CompilerServices;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
namespace W3
{
    internal sealed class OrganicEdgeRouterAdapter : IAreaEdgeRouter
    {
        private readonly OrganicEdgeRouter router;
        internal OrganicEdgeRouterAdapter() : base()
        {
            this.router = new OrganicEdgeRouter(null);
        }
        public void WNiG(AreaEdgeRoutingData data)
        {
        }
        public void RouteEdges(AreaEdgeRoutingData data)
        {
            var layoutGraph = data.P2dl();
            this.router.ApplyLayout(layoutGraph);
        }
        public ILayoutAlgorithm XNiS()
        {
            return this.router;
        }
    }
}
