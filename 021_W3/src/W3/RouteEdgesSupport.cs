namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;
    using System;
    using zaldaNia.Layout;

    internal sealed class RouteEdgesSupport
    {
        private readonly LayoutGraph graph;
        private CompositeMapper<Edge, bool> routeEdgesData;
        private UWyj configuration;

        [global::System.Runtime.CompilerServices.SpecialName]
        internal EdgeModeGetter GetEdgeModeGetter()
        {
            return this.edgeModeGetter;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        internal void SetEdgeModeGetter(EdgeModeGetter getter)
        {
            this.edgeModeGetter = getter;
        }

        /// <summary>
        /// By default every edge gets mode LWv0; Apply treats any mode other than default(EdgeIncludeMode) as
        /// "route this edge".
        /// </summary>
        private EdgeModeGetter edgeModeGetter = edge => EdgeIncludeMode.LWv0;

        internal RouteEdgesSupport(LayoutGraph graph)
        {
            this.graph = graph;
        }

        /// <summary>Gets the optional configuration that adjusts which edges are routed.</summary>
        internal UWyj GetConfiguration()
        {
            return this.configuration;
        }

        /// <summary>Registers the data that determines which edges are routed.</summary>
        ///
        /// <param name="configuration">an optional configuration that may replace this data</param>
        internal void Apply(UWyj configuration)
        {
            EdgeDataKey<bool> key = LayoutKeys.RouteEdgesDataKey;
            IMapper<Edge, bool> routeEdges = this.graph.Context.GetItemData<bool>(key);
            // Explicit route-edge data in the graph context takes precedence over the edge mode
            // getter. The lookup is evaluated lazily for each edge.
            IMapper<Edge, bool> mapper = Mappers.FromDelegate<Edge, bool>(new DataGetter<Edge, bool>(edge =>
            {
                if (routeEdges != null)
                {
                    return routeEdges[edge];
                }
                return this.GetEdgeModeGetter()(edge) != default(EdgeIncludeMode);
            }), null);
            // This replaces the key's data in the context; the returned handle is what Restore
            // undoes.
            this.routeEdgesData = this.graph.Context.MapItemData<bool>(key, mapper);
            if (configuration != null)
            {
                this.configuration = configuration;
                IMapper<Edge, bool> customMapper = this.configuration.oWyT(this.graph, mapper);
                if (customMapper != null)
                {
                    // The first registration is undone before the custom mapper is registered, so
                    // only one registration needs to be restored later.
                    this.routeEdgesData.Restore();
                    this.routeEdgesData = this.graph.Context.MapItemData<bool>(key, customMapper);
                }
            }
        }

        /// <summary>Restores the original data that determines which edges are routed.</summary>
        internal void Restore()
        {
            this.routeEdgesData.Restore();
            if (this.configuration != null)
            {
                this.configuration.EWyb(this.graph);
            }
        }

        /// <summary>Delegate that determines how the specified edge is handled.</summary>
        ///
        /// <param name="edge">the edge to test</param>
        internal delegate EdgeIncludeMode EdgeModeGetter(Edge edge);
    }
}
