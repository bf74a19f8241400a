/*
 * Produces a sequence of nodes for a given graph; the graph and the result are annotated NotNull.
 */
namespace W3
{
    using System.Collections.Generic;
    using zaldaNia.Layout.Graph;

    internal interface INodeSequencer
    {        
        [zaldaNia.Annotations.NotNull]
        IEnumerable<Node> GetNodeSequence([zaldaNia.Annotations.NotNull] LayoutGraph graph);
    }
}
