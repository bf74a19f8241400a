/*
 * Removes parallel edges from a graph, keeping one edge per pair of nodes whatever its direction,
 * and remembers the removed ones. g2xC removes them, and a2x4 appends them to a list. r2xz
 * disposes the edge data map that g2xC creates, so it relies on g2xC having run.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class ParallelEdgeRemover
    {
        private readonly YList<Edge> removedEdges;
        private IMapper<Edge, YList<Edge>> parallelEdges;
        private LayoutGraph graph;

        public ParallelEdgeRemover()
        {
            removedEdges = new YList<Edge>();
        }

        public void g2xC(LayoutGraph graph)
        {
            this.graph = graph;
            parallelEdges = this.graph.CreateEdgeDataMap<YList<Edge>>();
            IMapper<Node, Edge> representatives = this.graph.CreateNodeDataMap<Edge>();
            // representatives maps each neighbor to the first edge from this node to it. Any later
            // edge to the same neighbor is recorded under that first edge, pushed on removedEdges
            // and removed from the graph.
            foreach (Node node in this.graph.Nodes) {
                foreach (Edge edge in node.Edges) {
                    Node opposite = edge.Opposite(node);
                    Edge representative = representatives[opposite];
                    // Meeting the representative itself again does not count it as its own
                    // parallel.
                    if (representative != edge) {
                        if (representative == null) {
                            representatives[opposite] = edge;
                        } else {
                            YList<Edge> parallels = parallelEdges[representative];
                            if (parallels == null) {
                                parallelEdges[representative] = parallels = new YList<Edge>();
                            }
                            parallels.Add(edge);
                            removedEdges.Push(edge);
                            this.graph.Remove(edge);
                        }
                    }
                }
                // Clearing the entries for this node's remaining neighbors lets the same map serve
                // the next node.
                foreach (Edge edge in node.Edges) {
                    Node opposite = edge.Opposite(node);
                    representatives[opposite] = null;
                }
            }
            this.graph.DisposeDataMap(representatives);
        }

        /// <summary>
        /// Copies every removed edge into result; the graph is left without them.
        /// </summary>
        public void a2x4(PlanarizationInfo a, YList<Edge> result)
        {
            foreach (Edge edge in removedEdges) {
                result.Add(edge);
            }
        }

        public void r2xz()
        {
            graph.DisposeDataMap(parallelEdges);
        }
    }
}
