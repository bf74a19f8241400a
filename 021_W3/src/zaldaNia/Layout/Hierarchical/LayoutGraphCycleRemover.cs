// Missing from the first commit; written from its caller (RecursiveGroupLayerAssigner): a read-only
// view of the cycle removal hints stored in a graph. Nothing in this version stores such hints.
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Hierarchical
{
    internal sealed class LayoutGraphCycleRemover
    {
        private readonly LayoutGraph graph;

        private LayoutGraphCycleRemover(LayoutGraph graph)
        {
            this.graph = graph;
        }

        internal static LayoutGraphCycleRemover CreateReadonlyView([NotNull] LayoutGraph graph)
        {
            return new LayoutGraphCycleRemover(graph);
        }
    }
}
