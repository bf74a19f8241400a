/*
 * Copies the nodes and edges of a LayoutGraph into another graph. That graph is either a fresh one
 * from the factory or an existing target, which may be the source itself. GraphCopier fixes the
 * order of work: the factory's PreCopyGraphData runs first, then each requested node is copied and
 * recorded in a map from original to copy, then edges are copied between the mapped endpoints, and
 * last PostCopyGraphData receives both maps. IGraphCopyFactory does the per-element work.
 * DefaultCopyFactory copies node bounds, labels, port offsets, bends and the preferred placement
 * of edge labels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Multipage;
using zaldaNia.Layout.Graph;

namespace W3 {
#pragma warning disable 1591
    /// <summary>
    /// Keeps no state besides the factory, and each copy call builds its own maps, so one instance
    /// can be reused for several copies.
    /// </summary>
    internal class GraphCopier
    {
        private readonly IGraphCopyFactory copyFactory;

        /// <summary>
        /// A null factory throws ArgumentNullException here rather than failing later in the middle
        /// of a copy.
        /// </summary>
        public GraphCopier(IGraphCopyFactory copyFactory)
        {
            if (copyFactory == null)
            {
                throw new ArgumentNullException("copyFactory");
            }
            this.copyFactory = copyFactory;
        }

        /// <summary>
        /// Copies every node of graph into target, plus the edges among them, and returns the new
        /// nodes in the order graph enumerates its nodes.
        /// </summary>
        public YList<Node> CopyGraph(LayoutGraph graph, LayoutGraph target)
        {
            return this.CopyNodes(graph, graph.Nodes, target);
        }

        /// <summary>
        /// GetNodesToCopy yields all nodes, so this produces a full copy in a new graph created by
        /// the factory.
        /// </summary>
        public LayoutGraph CreateCopy(LayoutGraph graph)
        {
            return this.CreateCopy(graph, this.GetNodesToCopy(graph));
        }

        /// <summary>
        /// Only the given nodes are copied, so edges of graph with an endpoint outside that set get
        /// no copy in the result.
        /// </summary>
        public LayoutGraph CreateCopy(LayoutGraph graph, IEnumerable<Node> nodes)
        {
            LayoutGraph target = this.copyFactory.CreateGraph();
            this.CopyCore(this.copyFactory, graph, nodes, null, target);
            return target;
        }

        public YList<Node> CopyNodes(LayoutGraph graph, ILinkedItemEnumerable<Node> nodes, LayoutGraph target)
        {
            return this.CopyCore(this.copyFactory, graph, nodes, null, target);
        }

        /// <summary>
        /// Returns the new nodes in the order of nodes. A null sourceEdges means every edge of
        /// graph is considered.
        /// </summary>
        private YList<Node> CopyCore(IGraphCopyFactory factory, LayoutGraph graph, IEnumerable<Node> nodes, IEnumerable<Edge> sourceEdges, LayoutGraph target)
        {
            factory.PreCopyGraphData(graph, target);
            YList<Node> yList = new YList<Node>();
            Myk<Node, Node> nodeMap = new Myk<Node, Node>();
            Myk<Edge, Edge> edgeMap = new Myk<Edge, Edge>();
            // When copying into the same graph, the loop walks a fixed snapshot of the nodes, not
            // the live collection that CopyNode keeps adding to.
            if (graph == target)
            {
                nodes = new YList<Node>(nodes);
            }
            // Nodes must be copied before any edge, because each edge copy is attached to the
            // mapped copies of its endpoints.
            foreach (Node node in nodes)
            {
                Node node2 = this.CopyNode(factory, target, node);
                nodeMap[node] = node2;
                yList.Add(node2);
            }
            IEnumerable<Edge> edgeSource = sourceEdges;
            if (sourceEdges == null)
            {
                edgeSource = graph.Edges;
            }
            IEnumerable<Edge> enumerable = edgeSource;
            if (graph == target)
            {
                // The same snapshot is taken for edges, since CopyEdge adds to the collection
                // being enumerated when graph and target are one graph.
                enumerable = new YList<Edge>(enumerable);
            }
            foreach (Edge edge in enumerable)
            {
                Node source = edge.Source;
                Node target2 = edge.Target;
                Node source2 = nodeMap[source];
                Node target3 = nodeMap[target2];
                // An edge is copied only when both endpoints map to non-null copies. With A and B
                // copied and C left out, A→B is copied and A→C is not.
                if (source2 != null && target3 != null)
                {
                    Edge value = this.CopyEdge(factory, target, source2, target3, edge);
                    edgeMap[edge] = value;
                }
            }
            // Runs after all copies exist, so it can use both the node map and the edge map.
            factory.PostCopyGraphData(graph, target, nodeMap, edgeMap);
            return yList;
        }

        /// <summary>
        /// Routes through the factory passed in rather than the field, so CopyCore works with
        /// whichever factory it was handed.
        /// </summary>
        protected Edge CopyEdge(IGraphCopyFactory factory, LayoutGraph graph, Node newSource, Node newTarget, Edge edge)
        {
            return factory.CopyEdge(graph, newSource, newTarget, edge);
        }

        protected ICursor<Edge> GetEdgeCursor(LayoutGraph graph)
        {
            return graph.Create_Edge_Cursor();
        }

        protected Node CopyNode(IGraphCopyFactory factory, LayoutGraph graph, Node node)
        {
            return factory.CopyNode(graph, node);
        }

        protected IEnumerable<Node> GetNodesToCopy(LayoutGraph graph)
        {
            return graph.Nodes;
        }

        internal interface IGraphCopyFactory
        {
            Node CopyNode(LayoutGraph p0, Node p1);

            Edge CopyEdge(LayoutGraph p0, Node p1, Node p2, Edge p3);

            LayoutGraph CreateGraph();

            void PreCopyGraphData(LayoutGraph p0, LayoutGraph p1);

            void PostCopyGraphData(LayoutGraph p0, LayoutGraph p1, IDictionary<Node, Node> p2, IDictionary<Edge, Edge> p3);
        }

        internal class DefaultCopyFactory : IGraphCopyFactory
        {
            public virtual Node CopyNode(LayoutGraph graph, Node original)
            {
                NodeLayout layout = original.Layout;
                // The copy takes the original's position and size as one rectangle; labels are
                // added afterwards.
                Node node = graph.CreateNode(new RectD(layout.X, layout.Y, layout.Width, layout.Height));
                this.CopyNodeLabels(original, graph, node);
                return node;
            }

            protected void CopyNodeLabels(Node originalNode, LayoutGraph targetGraph, Node newNode)
            {
                // Existing labels are removed first, so the new node ends up with exactly the
                // copies of the original's labels.
                newNode.ClearLabels();
                foreach (NodeLabel label in originalNode.Labels)
                {
                    this.CopyNodeLabel(newNode, label);
                }
            }

            protected virtual NodeLabel CopyNodeLabel(Node newNode, NodeLabel originalLabel)
            {
                return LabelRectangleHelpers.rQG(newNode, originalLabel.Layout, originalLabel);
            }

            public virtual Edge CopyEdge(LayoutGraph graph, Node newSource, Node newTarget, Edge originalEdge)
            {
                LayoutGraph graph2 = originalEdge.Graph;
                LayoutGraph layoutGraph = graph;
                Edge newEdge = layoutGraph.CreateEdge(newSource, newTarget, null, RelativePosition.After, null, RelativePosition.After);
                LayoutGraph graph3 = graph2;
                // Port offsets are copied next. Bends are then appended in the original order, so
                // the copied route passes through the same points.
                newEdge.SourcePortOffset = originalEdge.SourcePortOffset;
                newEdge.TargetPortOffset = originalEdge.TargetPortOffset;
                foreach (Bend bend in originalEdge.Bends)
                {
                    newEdge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
                }
                this.CopyEdgeLabels(graph3, originalEdge, layoutGraph, newEdge);
                return newEdge;
            }

            public LayoutGraph CreateGraph()
            {
                LayoutGraph result = new LayoutGraph();
                // Registers the mapper that CopyEdgeLabel looks up to store a label's preferred
                // placement. Without it, placements would not be carried into graphs made here.
                result.Context.AddItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey, zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, EdgeLabelPreferredPlacement>());
                return result;
            }

            protected void CopyEdgeLabels(LayoutGraph originalGraph, Edge originalEdge, LayoutGraph targetGraph, Edge newEdge)
            {
                newEdge.ClearLabels();
                foreach (EdgeLabel label in originalEdge.Labels)
                {
                    this.CopyEdgeLabel(newEdge, label);
                }
            }

            protected virtual EdgeLabel CopyEdgeLabel(Edge newEdge, EdgeLabel originalLabel)
            {
                EdgeLabel edgeLabel = newEdge.AddLabel(originalLabel.Layout);
                EdgeLabelPreferredPlacement data = originalLabel.GetData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
                // The placement is copied only when the original label has one and the new label's
                // graph has the mapper. A target that did not come from CreateGraph may lack the
                // mapper, and then the placement is skipped.
                if (data != null)
                {
                    IMapper<EdgeLabel, EdgeLabelPreferredPlacement> itemData = edgeLabel.Owner.Graph.Context.GetItemData<EdgeLabelPreferredPlacement>(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey);
                    if (itemData != null)
                    {
                        itemData[edgeLabel] = data;
                    }
                }
                return edgeLabel;
            }

            public virtual void PreCopyGraphData(LayoutGraph original, LayoutGraph copy)
            {
                // A layer is pushed on the copy's context, and the copy then shares the source's
                // abort controller object.
                copy.Context.PushLayer(null);
                copy.Context.LayoutAbortController = original.Context.LayoutAbortController;
            }

            /// <summary>
            /// Needs no work after copying, so the node and edge maps go unused here.
            /// </summary>
            public void PostCopyGraphData(LayoutGraph graph, LayoutGraph target, IDictionary<Node, Node> originalNodesToNewNodes, IDictionary<Edge, Edge> originalEdgesToNewEdges)
            {
            }
        }
    }
#pragma warning restore 1591
}
