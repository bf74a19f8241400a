/*
 * Finds cyclic substructures in a layout graph, hides each one's non-connector nodes during
 * layout, then brings them back and routes each cycle as a four-sided orthogonal ring.
 * AnalyzeCycles builds the CyclePart list and hides nodes; RouteCycles later unhides them, assigns
 * edge shapes through RouteCycle and recomputes faces. The CyclePart list and the hider are shared
 * state: Reset clears both, and EnsureAnalyzed reruns the analysis only when the list is null.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using System.Collections;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout;

namespace W3
{
    /// <summary>
    /// this toolkit class enables preprocessing tasks and postprocessing tasks handling cyclical connected subgraphs.
    /// </summary>
    internal sealed class CycleSubstructureToolkit
    {

        /// <summary>
        /// Set only when the analysis returns exactly one substructure covering every graph node;
        /// RouteCycle then starts facing Right and uses no connector edge.
        /// </summary>
        private bool isWholeGraphCycle = false;

        private List<CyclePart> cycleParts;
        private LayoutGraphHider graphHider;
        private readonly zaldaNia.Layout.Orthogonal.CycleSubstructureStyle cycleStyle;
        private readonly int minimumSize;

        public CycleSubstructureToolkit(zaldaNia.Layout.Orthogonal.CycleSubstructureStyle style, int minimumSubstructureSize)
        {

            cycleStyle = style;
            minimumSize = minimumSubstructureSize;
        }

        internal IList<CyclePart> GetCycleParts()
        {
            return cycleParts;
        }

        /// <summary>
        /// This method analyzes the given graph to find all cyclical connected substructures in it
        /// and hides all nodes of each cycle substructure except its connector node.
        /// </summary>
        public void AnalyzeCycles(LayoutGraph graph)
        {

            // An empty list, not null, marks the graph as analyzed even for style None, so
            // EnsureAnalyzed won't rerun; the hide and unhide calls skip empty lists, so the hider
            // they use is never needed here.
            cycleParts = new List<CyclePart>();
            if (cycleStyle == zaldaNia.Layout.Orthogonal.CycleSubstructureStyle.None)
            {
                // not needed...
                return;
            }

            graphHider = new LayoutGraphHider(graph);

            IMapper<Edge, double?> directions = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            IMapper<Node, object> types = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);

            IList<Substructure> cycleSubstructures = SubstructureAnalyzer.zXpb(graph, minimumSize, types, directions);
            isWholeGraphCycle = false;

            foreach (Substructure sub in cycleSubstructures)
            {
                if ((cycleSubstructures.Count == 1) && (sub.Nodes.Count == graph.Nodes.Count))
                {
                    isWholeGraphCycle = true;
                }

                // When the analyzer gives zero for this InterEdges value, the part has no
                // connector, and HideCycleNodes hides all of its nodes.
                Node connector = sub.InterEdges.tRP == 0 ? null : sub.Nodes.First;
                cycleParts.Add(new CyclePart(connector, sub.Nodes, sub.Edges));
            }
            HideCycleNodes();
        }

        public void HideCycleNodes()
        {
            if (cycleParts != null && !(cycleParts.Count <= 0))
            {
                // Starting from a fully unhidden graph lets this run again without hiding nodes
                // twice.
                graphHider.UnhideAll();
                foreach (CyclePart storage in cycleParts)
                {
                    foreach (Node node in storage.Nodes)
                    {
                        // A null connector never equals a node, so parts without one are fully
                        // hidden.
                        if (node != storage.Connector)
                        {
                            graphHider.Hide(node);
                        }
                    }
                }
            }
        }

        public void UnhideCycleNodes()
        {
            if (cycleParts != null && !(cycleParts.Count <= 0))
            {
                graphHider.UnhideAll();
            }
        }

        /// <summary>
        /// Runs the analysis lazily: only on first use or after Reset.
        /// </summary>
        internal void EnsureAnalyzed(LayoutGraph graph)
        {
            if (cycleParts == null)
            {
                AnalyzeCycles(graph);
            }
        }

        internal void RouteCycles(OrthogonalRepresentation edgeTransformerKit, PlanarizationInfo layoutGraphAdapter)
        {
            if (isWholeGraphCycle)
            {
                // In this case the single part is the whole graph, so every node is unhidden and
                // its first edge chooses the outer face.
                CyclePart part = cycleParts[0];
                UnhideCycleNodes();
                RouteCycle(part, layoutGraphAdapter, edgeTransformerKit);
                foreach (Node node in part.Nodes)
                {
                    edgeTransformerKit.SetBend(node);
                }
                layoutGraphAdapter.CalculateFaces();
                layoutGraphAdapter.SetOuterFace(layoutGraphAdapter.GetFace(part.Edges.First));
            }
            else if (cycleParts != null && !(cycleParts.Count <= 0))
            {
                // An edge of the current outer face is kept before cycles are inserted, so the
                // same edge can pick the outer face again after CalculateFaces; with no outer
                // face, the first edge of the first part is used.
                Edge first = layoutGraphAdapter.GetOuterFace()?.GetEdges().First;
                foreach (CyclePart deployment in cycleParts)
                {
                    foreach (var node in deployment.Nodes)
                    {
                        if (node != deployment.Connector)
                        {
                            // The connector was never hidden, so only the other nodes return.
                            graphHider.Unhide(node, true);
                        }
                    }
                    RouteCycle(deployment, layoutGraphAdapter, edgeTransformerKit);
                    foreach (Node cycleNode in deployment.Nodes)
                    {
                        edgeTransformerKit.SetBend(cycleNode);
                    }
                }
                layoutGraphAdapter.CalculateFaces();
                if (first != null)
                {
                    layoutGraphAdapter.SetOuterFace(layoutGraphAdapter.GetFace(first));
                }
                else
                {
                    layoutGraphAdapter.SetOuterFace(layoutGraphAdapter.GetFace(cycleParts[0].Edges.First));
                }
            }
        }

        private void RouteCycle(CyclePart part, PlanarizationInfo adapter, OrthogonalRepresentation edgeTransformer)
        {
            Edge connection = null;
            FourItemModelDirection direction;
            if (isWholeGraphCycle || part.Connector == null)
            {
                direction = FourItemModelDirection.Right;
            }
            else
            {
                connection = part.Connector.FirstInEdge;
                string str = edgeTransformer.GetShape(connection);
                // The last character of the connector in-edge's shape string sets the entry
                // direction; FromChar throws on a character it does not know.
                direction = FourItemModelDirection.FromChar(str[str.Length - 1]);
            }

            // The side directions start one step past the entry and then step back. For entry
            // Right (1), the sides are Down, Right, Up, Left.
            FourItemModelDirection[] quarterDirections = new FourItemModelDirection[4];
            for (int i = 0; i < 4; i++)
            {
                if (i == 0)
                {
                    quarterDirections[i] = direction.Increment();
                }
                else
                {
                    quarterDirections[i] = quarterDirections[i - 1].Decrement();
                }
            }

            YList<Edge>[] arrants = new YList<Edge>[4];
            YList<Edge> cycleEdges = part.Edges;
            // The edges are split into four runs in cycle order, and the first 'remainder' runs
            // take one extra edge. For 10 edges, perQuarter is 2 and remainder is 2, giving runs
            // of 3, 3, 2 and 2. The run sizes sum to Count, so the cursor reads each edge exactly
            // once.
            int perQuarter = cycleEdges.Count / 4;
            int remainder = cycleEdges.Count - perQuarter * 4;
            // The last edge closes the ring back at the connector, where the connection is joined
            // again.
            Edge cutEdge = cycleEdges.Last;
            ICursor<Edge> cursor = cycleEdges.GetCursor();
            for (int j = 0; j < 4; j++)
            {
                YList<Edge> list = new YList<Edge>();
                for (int k = (remainder > j) ? (perQuarter + 1) : perQuarter, l = 0; l < k; l++)
                {
                    list.Add(cursor.Current);
                    cursor.Next();
                }
                arrants[j] = list;
            }

            bool bendsAtCorners = cycleStyle == zaldaNia.Layout.Orthogonal.CycleSubstructureStyle.CircularWithBendsAtCorners;
            Node currentNode;
            if (isWholeGraphCycle || part.Connector == null)
            {
                // Without a connector, the walk starts at the endpoint of the first edge that the
                // second edge does not share, so it moves from the first edge into the second.
                // This needs at least two edges.
                Edge edge = cycleEdges.First;
                Edge other = cycleEdges[1];
                if (edge.Source == other.Source || edge.Source == other.Target)
                {
                    currentNode = edge.Target;
                }
                else
                {
                    currentNode = edge.Source;
                }
            }
            else
            {
                currentNode = part.Connector;
            }

            for (int j = 0; j < 4; j++)
            {
                YList<Edge> currentArrant = arrants[j];
                Edge lastQuarterEdge = currentArrant.Last;
                foreach (Edge cyclicEdge in currentArrant)
                {
                    // The walk moves node by node around the cycle, and Opposite gives the far end
                    // of each edge.
                    Node nextNode = cyclicEdge.Opposite(currentNode);
                    adapter.MarkOriginal(cyclicEdge);
                    if (connection != null)
                    {
                        adapter.AddEdgeToFace(cyclicEdge, nextNode, edgeTransformer.GetFace(connection));
                    }
                    else
                    {
                        adapter.CreateReverseEdge(cyclicEdge);
                    }
                    // The shape goes on whichever of the edge or its reverse points in the walking
                    // direction.
                    Edge orientedEdge = (cyclicEdge.Target == nextNode) ? cyclicEdge : adapter.GetReverse(cyclicEdge);
                    // With corner bends, the last edge of each run gets two direction characters,
                    // its own side's and the next side's, so the turn falls on that edge.
                    if (bendsAtCorners && cyclicEdge == lastQuarterEdge)
                    {
                        edgeTransformer.SetShape(orientedEdge, quarterDirections[j]?.ToString() + quarterDirections[(j + 1) % 4].ToString());
                    }
                    else
                    {
                        edgeTransformer.SetShape(orientedEdge, quarterDirections[j].ToString());
                    }
                    edgeTransformer.UpdateReverseShape(orientedEdge);
                    if (connection != null && cyclicEdge == cutEdge)
                    {
                        SubstructureProcessor.r2cj(connection.Target, adapter.GetReverse(orientedEdge), adapter.GetReverse(connection), true);
                    }
                    currentNode = nextNode;
                }
            }
        }

        /// <summary>
        /// The result can hold null entries for parts that have no connector.
        /// </summary>
        internal ICollection<Node> GetConnectorNodes()
        {
            if (cycleParts == null || cycleParts.Count <= 0)
            {
                return YList<Node>.EmptyList;
            }
            List<Node> list = new List<Node>();
            foreach (var part in cycleParts)
            {
                list.Add(part.Connector);
            }
            return list;
        }

        public void Reset()
        {
            // The next EnsureAnalyzed call then runs the analysis again.
            cycleParts = null;
            graphHider = null;
        }

        /// <summary>
        /// Stores one cyclic substructure: its nodes and edges in cycle order, plus an optional
        /// connector node that stays visible while the rest is hidden.
        /// </summary>
        internal sealed class CyclePart
        {
            internal readonly Node Connector;
            internal readonly YList<Node> Nodes;
            internal readonly YList<Edge> Edges;

            public CyclePart(Node connector, YList<Node> nodes, YList<Edge> edges)
            {
                Connector = connector;
                Nodes = nodes;
                Edges = edges;
            }
        }
    }
}
