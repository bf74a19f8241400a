/*
 * Runs a hierarchical ILayerAssigner on its own, behind the IGraphLayerAssigner interface. It
 * builds a temporary layout context and seeds it with a fresh node context per node. After running
 * the assigner, it writes each node's layer position into layerIndexDP and, if asked, turns around
 * edges that point from a later layer to an earlier one, recording them in edgesToReverse.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using zaldaNia.Geometry;

namespace W3
{
    internal sealed class StandaloneLayerAssigner : IGraphLayerAssigner
    {
        private ILayerAssigner assigner;

        public StandaloneLayerAssigner(ILayerAssigner layerAssigner)
        {
            if (layerAssigner == null)
            {
                throw new ArgumentNullException();
            }
            assigner = layerAssigner;
        }

        /// <summary>
        /// Returns the number of layers. Each node gets a fresh RegularNodeContext context first, because the
        /// assigner reads node contexts from the layout context.
        /// </summary>
        public int d7Sc(LayoutGraph graph, IMapper<Node, int> layerIndexDP, YList<Edge> edgesToReverse, bool reverseEdges = true)
        {
            IMapper<Node, HierarchicalLayoutNodeContext> nodeContextDP = zaldaNia.Utils.Mappers.CreateMapper<Node, HierarchicalLayoutNodeContext>();
            IMapper<Edge, HierarchicalLayoutEdgeContext> edgeContextDP = zaldaNia.Utils.Mappers.CreateMapper<Edge, HierarchicalLayoutEdgeContext>();
            HierarchicalLayoutContext layoutContext = new HierarchicalLayoutContext(nodeContextDP, edgeContextDP, new YList<HierarchicalLayoutLayer>());

            IEnumerator<Node> enumerator = graph.Nodes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var node = enumerator.Current;
                var hierarchicalLayoutNodeContext = new RegularNodeContext(null, null, IncrementalNodeHint.None, default(InsetsD?));
                nodeContextDP[node] = hierarchicalLayoutNodeContext;
            }

            assigner.AssignLayers(graph, layoutContext);

            // The layer index is the layer's position in the context's list, so the first layer is
            // 0.
            for (int i = 0; i < layoutContext.Layers.Count; i++)
            {
                IEnumerator<Node> enumerator2 = layoutContext.Layers[i].Nodes.GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    Node node2 = enumerator2.Current;
                    layerIndexDP[node2] = i;
                }
            }
            // edgesToReverse is cleared only when reversing; otherwise the caller's list is left
            // as it was.
            if (reverseEdges)
            {
                edgesToReverse.Clear();
                IEnumerator<Edge> enumerator3 = graph.Edges.GetEnumerator();
                while (enumerator3.MoveNext())
                {
                    var edge = enumerator3.Current;
                    // Edges within one layer, or pointing to a later layer, keep their direction.
                    if (layerIndexDP[edge.Source] > layerIndexDP[edge.Target])
                    {
                        // ChangeEdge swaps source and target in the graph, and the edge is
                        // recorded so the caller knows which edges now run against their input
                        // direction.
                        graph.ChangeEdge(edge, edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
                        edgesToReverse.Add(edge);
                    }
                }
            }

            return layoutContext.Layers.Count;
        }

        /// <summary>
        /// The interface entry point always reverses edges.
        /// </summary>
        int IGraphLayerAssigner.AssignLayers(LayoutGraph layoutGraph, IMapper<Node, int> layerIndexDP, YList<Edge> edgesToReverse)
        {
            return d7Sc(layoutGraph, layerIndexDP, edgesToReverse, reverseEdges: true);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public ILayerAssigner P7St()
        {
            return assigner;
        }

        /// <summary>
        /// A null assigner is rejected here with ArgumentException, while the constructor uses
        /// ArgumentNullException.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void t7Sq(ILayerAssigner value)
        {
            if (value == null)
            {
                throw new ArgumentException("null");
            }
            assigner = value;
        }
    }
}
