using zaldaNia.Layout.Graph;

namespace W3
{
    /// <summary>
    /// Holds a component together with its source and target nodes; all three are fixed when
    /// constructed.
    /// </summary>
    internal sealed class ComponentTerminals
    {
        private readonly jWdu component;

        private readonly Node source;

        private readonly Node target;

        public ComponentTerminals(jWdu component, Node source, Node target)
        {
            this.component = component;
            this.source = source;
            this.target = target;
        }

        public jWdu GetComponent()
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
