/*
 * Runs the core layout. When GraphPathHelpers.HasLayoutGrid reports a grid on the graph, it first
 * adds an edge from every node that has a parent to that parent, and removes exactly those edges
 * again once the core layout returns. Without a core layout the stage does nothing in either case.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;

namespace W3
{
    /// <summary>
    /// Stage that connects each grouped node to its parent with a temporary edge
    /// while the core layout runs.
    /// </summary>
    internal class GroupParentEdgeStage: LayoutStageBase
    {
        /// <summary>
        /// Passing null leaves the stage without a core layout until one is assigned, and until
        /// then ApplyLayoutImpl changes nothing.
        /// </summary>
        public GroupParentEdgeStage() : base(null)
        {
        }

        protected override void ApplyLayoutImpl([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            if (GraphPathHelpers.HasLayoutGrid(graph))
            {
                zaldaNia.Layout.ILayoutAlgorithm coreLayout = this.CoreLayout;
                if (coreLayout != null)
                {
                    // Sized to the node count, since at most one edge per node is added.
                    System.Collections.Generic.List<Edge> temporaryEdges = new System.Collections.Generic.List<Edge>(graph.Nodes.Count);
                    foreach (Node node in graph.Nodes)
                    {
                        Node parent = graph.GetParent(node);
                        if (parent != null)
                        {
                            temporaryEdges.Add(graph.CreateEdge(node, parent, null, RelativePosition.After, null, RelativePosition.After));
                        }
                    }

                    coreLayout.ApplyLayout(graph);
                    for (int i = 0; i < temporaryEdges.Count; i++)
                    {
                        graph.Remove(temporaryEdges[i]);
                    }
                }
            }
            else
            {
                zaldaNia.Layout.ILayoutAlgorithm coreLayout2 = this.CoreLayout;
                if (coreLayout2 != null)
                {
                    coreLayout2.ApplyLayout(graph);
                }
            }
        }
    }
}
