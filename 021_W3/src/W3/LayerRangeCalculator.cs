/*
 * Assigns layers to the nodes of a partially fixed graph, then derives for a node to be placed a
 * vertical band between the nearest layers holding fixed nodes. CalculateLayers first layers only
 * the fixed nodes from their current positions. It then inserts the in-scope nodes through an
 * incremental assigner. Finally it records, per layer, the vertical extent and mean centre of the
 * fixed nodes. GetLayer and GetInsertionBounds read the arrays it fills, so CalculateLayers must
 * run first. GetSearchBounds supplies the fallback region around the chosen items.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Partial;
using zaldaNia.Utils;
namespace W3
{
    internal sealed class LayerRangeCalculator
    {
        /// <summary>
        /// Layer of each node; stays -1 for any node found in no layer after both assignment
        /// passes.
        /// </summary>
        private IMapper<Node, int> layerIndices = null;
        /// <summary>
        /// Vertical extent of the fixed nodes only. A layer without fixed nodes keeps an inverted
        /// range, with its top at the graph's bottom edge and its bottom at the graph's top edge.
        /// </summary>
        private double[] layerTops = null;
        private double[] layerBottoms = null;
        private double[] layerCenters = null;
        /// <summary>
        /// True where at least one fixed node sits in the layer; only such layers bound an
        /// insertion band.
        /// </summary>
        private bool[] layerHasFixedNodes = null;
        /// <summary>
        /// Tallest node of any kind in the layer, or the span of its fixed nodes if that is larger.
        /// </summary>
        private double[] layerHeights = null;
        private readonly double spacing;
        internal LayerRangeCalculator(double spacing)
        {
            this.spacing = spacing;
        }
        public void CalculateLayers(LayoutGraph graph, LayoutGraphGrouping grouping)
        {
            this.layerIndices = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            RectD graphBounds = LayoutGeometry.GetGraphBounds(graph, false, false, false);
            IMapper<Node, HierarchicalLayoutNodeContext> nodeContexts = zaldaNia.Utils.Mappers.CreateMapper<Node, HierarchicalLayoutNodeContext>();
            IMapper<Edge, HierarchicalLayoutEdgeContext> edgeContexts = zaldaNia.Utils.Mappers.CreateMapper<Edge, HierarchicalLayoutEdgeContext>();
            YList<HierarchicalLayoutLayer> layers = new YList<HierarchicalLayoutLayer>();
            HierarchicalLayoutContext context = new HierarchicalLayoutContext(nodeContexts, edgeContexts, layers);
            foreach (Node node in graph.Nodes)
            {
                // Start every node at -1; the layer loop below overwrites this for nodes that
                // appear in a layer.
                this.layerIndices[node] = -1;
                HierarchicalLayoutNodeContext nodeContext = new RegularNodeContext(null, null, IncrementalNodeHint.None, (InsetsD?)null);
                nodeContexts[node] = nodeContext;
            }
            // Scope marks the nodes to be placed. They are hidden together with group nodes, so
            // the first pass layers only the fixed nodes.
            IMapper<Node, bool> scope = graph.Context.GetItemData<bool>(PartialLayout.NodeScopeDataKey);
            LayoutGraphHider hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
            YList<Node> scopeNodes = new YList<Node>();
            foreach (Node node in graph.Nodes)
            {
                if (grouping.IsGroupNode(node))
                    hider.Hide(node);
                else if (scope[node])
                {
                    scopeNodes.Add(node);
                    hider.Hide(node);
                }
            }
            foreach (Edge edge in graph.Edges)
                if (edge.SelfLoop)
                    hider.Hide(edge);
            // Layers the remaining fixed nodes from their sketch coordinates.
            new FromSketchLayerAssigner()
            {
                MaximumNodeSize = 30
            }
            .AssignLayers(graph, context);
            // Brings the scope nodes back so the second assigner can slot them into the layer
            // list.
            hider.UnhideNodes(scopeNodes, true);
            IMapper<Edge, double?> edgeOrientations = graph.Context.GetItemData<double?>(PartialLayout.EdgeOrientationDataKey);
            RestoreTokenCore reversals = new RestoreTokenCore();
            using (IEnumerator<Edge> enumerator = graph.Edges.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Edge edge = enumerator.Current;
                    // Without orientation data every edge counts as 1.0 and keeps its direction. A
                    // value of 0 hides the edge, and a negative value reverses it for layering.
                    double? orientationValue = edgeOrientations != null ? edgeOrientations[edge] : new double?();
                    double orientation = orientationValue ?? 1.0;
                    if (edge.SelfLoop || orientation == 0.0)
                        hider.Hide(edge);
                    else if (orientation < 0.0)
                    {
                        Edge reversedEdge = edge;
                        graph.ReverseEdge(reversedEdge);
                        // Each reversal is queued so Restore can flip the edge back once layering
                        // is done.
                        reversals.AddAction((Action)(() => graph.ReverseEdge(reversedEdge)));
                    }
                }
            }
            // Maps the scope flags onto the incremental-node key, on the same token that Restore
            // later replays alongside the reversals.
            reversals.AddToken(graph.Context.MapItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey, scope));
            // Second pass treats the scope nodes as incremental and places them into the layer
            // list shared through the context.
            new ConstraintIncrementalLayerAssigner(new WeightedLayerAssigner(null)).AssignLayers(graph, context);
            reversals.Restore();
            this.layerTops = new double[layers.Count];
            this.layerBottoms = new double[layers.Count];
            this.layerHeights = new double[layers.Count];
            this.layerCenters = new double[layers.Count];
            this.layerHasFixedNodes = new bool[layers.Count];
            int layerIndex = 0;
            int layerCount = layers.Count;
            while (layerIndex < layerCount)
            {
                HierarchicalLayoutLayer layer = layers[layerIndex];
                // Inverted start range, so the first fixed node's Min and Max set both ends.
                this.layerTops[layerIndex] = RectangleOps.MaxY((IRectangle)graphBounds);
                this.layerBottoms[layerIndex] = graphBounds.Y;
                int fixedCount = 0;
                foreach (Node layerNode in layer.Nodes)
                {
                    this.layerHeights[layerIndex] = System.Math.Max(this.layerHeights[layerIndex], layerNode.Layout.Height);
                    this.layerIndices[layerNode] = layerIndex;
                    // Only fixed nodes shape the extent and centre; scope nodes only raise the
                    // layer height.
                    if (!scope[layerNode])
                    {
                        ++fixedCount;
                        this.layerCenters[layerIndex] += layerNode.Layout.CenterY;
                        this.layerTops[layerIndex] = System.Math.Min(this.layerTops[layerIndex], layerNode.Layout.Y);
                        this.layerBottoms[layerIndex] = System.Math.Max(this.layerBottoms[layerIndex], layerNode.Layout.Y + layerNode.Layout.Height);
                        this.layerHeights[layerIndex] = System.Math.Max(this.layerHeights[layerIndex], this.layerBottoms[layerIndex] - this.layerTops[layerIndex]);
                    }
                }
                if (fixedCount > 0)
                {
                    this.layerHasFixedNodes[layerIndex] = true;
                    // Mean centre of the fixed nodes, e.g. centres 40 and 60 give 50.
                    this.layerCenters[layerIndex] /= (double)fixedCount;
                }
                ++layerIndex;
            }
            // Also restores the group nodes, and the edges hidden for self-loops or zero
            // orientation.
            hider.UnhideAll();
        }
        public int GetLayer(Node node)
        {
            return this.layerIndices[node];
        }
        /// <summary>
        /// Returns a band as wide as the search bounds in which the node may sit vertically, or
        /// null for a node with no layer. The top is the bottom of the nearest fixed layer above
        /// plus spacing. The bottom is the top of the nearest fixed layer below minus spacing.
        /// Either defaults to the search bounds' edge. E.g. a bottom of 50 above, a top of 200
        /// below and spacing 10 give y 60 and height 130.
        /// </summary>
        internal RectD? GetInsertionBounds(Node node, LayoutGraph graph, ISet<LayoutGraphItem> items)
        {
            int layerIndex = this.layerIndices[node];
            if (layerIndex < 0)
                return new RectD?();
            RectD searchBounds = this.GetSearchBounds(graph, node, items);
            double top = searchBounds.Y;
            double previousCenter = searchBounds.Y;
            for (int index = layerIndex - 1; index >= 0; --index)
            {
                if (this.layerHasFixedNodes[index])
                {
                    top = this.layerBottoms[index] + this.spacing;
                    previousCenter = this.layerCenters[index];
                    break;
                }
            }
            double bottom = RectangleOps.MaxY((IRectangle)searchBounds);
            double nextCenter = RectangleOps.MaxY((IRectangle)searchBounds);
            for (int index = layerIndex + 1; index < this.layerHasFixedNodes.Length; ++index)
            {
                if (this.layerHasFixedNodes[index])
                {
                    bottom = this.layerTops[index] - this.spacing;
                    nextCenter = this.layerCenters[index];
                    break;
                }
            }
            // Gap too small for the node: fall back to the centres of the neighbouring fixed
            // layers.
            if (bottom - top <= node.Layout.Height)
            {
                if (nextCenter - previousCenter > node.Layout.Height)
                    return new RectD?(new RectD(searchBounds.X, previousCenter, searchBounds.Width, nextCenter - previousCenter));
                // Band of exactly the node height, centred between the two centres. E.g.
                // previousCenter 100, nextCenter 120 and height 30 give offset 5 and y 95.
                double offset = (previousCenter - nextCenter + node.Layout.Height) * 0.5;
                return new RectD?(new RectD(searchBounds.X, previousCenter - offset, searchBounds.Width, node.Layout.Height));
            }
            return new RectD?(new RectD(searchBounds.X, top, searchBounds.Width, bottom - top));
        }
        /// <summary>
        /// Bounding box of the nodes in items, or of every node if items is null. It is grown on
        /// each side by spacing, the node's own size and 100. E.g. x from 0 to 200 with spacing 10
        /// and width 40 gives x -150 and width 500. With no matching node, it returns a node-sized
        /// rectangle at the origin.
        /// </summary>
        private RectD GetSearchBounds(LayoutGraph graph, Node node, ISet<LayoutGraphItem> items)
        {
            SizeD size = new SizeD(node.Layout.Width, node.Layout.Height);
            bool found = false;
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (Node other in graph.Nodes)
            {
                if (items == null || items.Contains((LayoutGraphItem)other))
                {
                    NodeLayout nodeLayout = other.Layout;
                    minX = System.Math.Min(minX, nodeLayout.X);
                    minY = System.Math.Min(minY, nodeLayout.Y);
                    maxX = System.Math.Max(maxX, nodeLayout.X + nodeLayout.Width);
                    maxY = System.Math.Max(maxY, nodeLayout.Y + nodeLayout.Height);
                    found = true;
                }
            }
            if (found)
                return new RectD(minX - this.spacing - size.Width - 100.0, minY - this.spacing - size.Height - 100.0, maxX - minX + 2.0 * (this.spacing + 100.0 + size.Width), maxY - minY + 2.0 * (this.spacing + 100.0 + size.Height));
            return new RectD(0.0, 0.0, size.Width, size.Height);
        }
    }
}
