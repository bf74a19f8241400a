/*
 * Assigns hierarchical layers by breadth-first layering from a set of start nodes. Afterwards it
 * reverses each edge that points from a higher layer to a lower one. Start nodes are the nodes
 * marked in CoreNodesDataKey. If there are none, each connected component contributes its nodes of
 * in-degree 0, or its first node when it has no such node. The method returns the number of layers
 * and reports the reversed edges in reversedEdges.
 */
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;
using YNodeList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;

namespace zaldaNia.Layout.Hierarchical
{
    public class BfsLayerAssigner : W3.IGraphLayerAssigner, ILayerAssigner
    {
        [NotNull]
        public static readonly NodeDataKey<bool> CoreNodesDataKey = W3.bXdP.pXWT;

        /// <summary>
        /// Explicit IGraphLayerAssigner implementation: AssignLayerIds fills layerID and returns
        /// the layer count.
        /// </summary>
        int W3.IGraphLayerAssigner.AssignLayers(LayoutGraph graph, IMapper<Node, int> layerID, YList<Edge> reversedEdges) => AssignLayerIds(graph, layerID, reversedEdges);

        internal int AssignLayerIds(LayoutGraph graph, IMapper<Node, int> layerIds, YList<Edge> reversedEdges)
        {
            // An empty graph yields 0 layers and leaves reversedEdges untouched.
            if (graph.IsEmpty)
            {
                return 0;
            }
            YNodeList[] layers = null;
            IMapper<Node, bool> coreNodes = graph.Context.GetItemData<bool>(CoreNodesDataKey);
            YNodeList startNodes = new YNodeList();
            if (coreNodes != null)
            {
                foreach (Node node in graph.Nodes)
                {
                    if (coreNodes[node])
                    {
                        startNodes.Add(node);
                    }
                }
            }
            if (startNodes.tRP == 0)
            {
                var components = W3.GraphConnectivity.FindConnectedComponents(graph, null);
                foreach (YNodeList component in components)
                {
                    bool hasRoot = false;
                    foreach (Node node2 in component)
                    {
                        if (node2.InDegree == 0)
                        {
                            startNodes.Add(node2);
                            hasRoot = true;
                        }
                    }
                    // A component with no node of in-degree 0, such as a directed cycle, still
                    // gets one start node.
                    if (!hasRoot)
                    {
                        startNodes.Add(component.First);
                    }
                }
            }
            layers = W3.BfsLayerer.OXn1(graph, startNodes, layerIds, TraversalDirection.Undirected, 0);
            reversedEdges.Clear();
            foreach (Edge edge in graph.Edges)
            {
                // Edges within one layer are kept as they are. Each edge going to a lower layer is
                // pushed onto reversedEdges before ReverseEdge is called on it.
                if (layerIds[edge.Source] > layerIds[edge.Target])
                {
                    reversedEdges.Push(edge);
                    W3.GraphPathHelpers.ReverseEdge(graph, edge);
                }
            }
            return layers.Length;
        }

        public virtual void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext) => new W3.LayerAssignerWrapper(this).AssignLayers(graph, layoutContext);
    }
}
