/*
 * Holds a series-parallel component kind together with two nodes named source and target. All
 * three are set once in the constructor and read back through three getters, and no value is
 * checked for null.
 */
using zaldaNia.Layout.Graph;

namespace W3
{
    internal sealed class ComponentTerminals
    {
        private readonly SeriesParallelNodeKind component;

        private readonly Node source;

        private readonly Node target;

        public ComponentTerminals(SeriesParallelNodeKind component, Node source, Node target)
        {
            this.component = component;
            this.source = source;
            this.target = target;
        }

        public SeriesParallelNodeKind GetComponent()
        {
            return component;
        }

        public Node GetSource()
        {
            return source;
        }

        public Node GetTarget()
        {
            return target;
        }
    }
}
