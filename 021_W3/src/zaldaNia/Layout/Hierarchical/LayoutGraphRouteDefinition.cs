// Missing from the first commit; written from its caller (RecursiveGroupLayerAssigner): a read-only
// view of the route definition hints stored in a graph. Nothing in this version stores such hints.
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Hierarchical
{
    internal sealed class LayoutGraphRouteDefinition
    {
        private readonly LayoutGraph graph;

        private LayoutGraphRouteDefinition(LayoutGraph graph)
        {
            this.graph = graph;
        }

        internal static LayoutGraphRouteDefinition CreateReadonlyView([NotNull] LayoutGraph graph)
        {
            return new LayoutGraphRouteDefinition(graph);
        }
    }
}
