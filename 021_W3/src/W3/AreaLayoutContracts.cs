using zaldaNia.Layout;

namespace W3
{
    /// <summary>
    /// Takes the spacing values of a fill/clear-area run and sets them on the layout it configures.
    /// </summary>
    internal interface IAreaLayoutConfigurator
    {
        void WNiG(WWzV data);
    }

    /// <summary>
    /// Routes the edges of a fill/clear-area run: WNiG takes the run's settings, RouteEdges routes,
    /// XNiS gives the routing algorithm (or null).
    /// </summary>
    internal interface IAreaEdgeRouter
    {
        void WNiG(AreaEdgeRoutingData data);

        void RouteEdges(AreaEdgeRoutingData data);

        ILayoutAlgorithm XNiS();
    }
}
