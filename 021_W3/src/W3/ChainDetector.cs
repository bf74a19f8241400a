/*
 * Finds simple paths, called chains here, with at least Length nodes. Nodes with more than two
 * edges or flagged as excluded are hidden first, and so are edges joining nodes of different
 * memberships and edges where directedness changes along the path. What remains splits into
 * connected components. Any component with two degree-one ends is walked from one end to the
 * other. Everything hidden is then restored before the found chains are passed to QXpJ from both
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Detects chain substructures with a minimum length.
    /// </summary>
    internal class ChainDetector : SubstructureFinderBase
    {
        /// <summary>
        /// Gets/sets the minimum length of the detected structures.
        /// </summary>        
        public int Length
        {
            get
            {
                return length;
            }

            set
            {
                length = value;
            }
        }

        /// <summary>
        /// Detects chain substructures with a minimum length.
        /// </summary>        
        internal override IList<Substructure> iNJd(LayoutGraph graph)
        {
            List<Substructure> result = new List<Substructure>();

            // A chain needs at least length nodes, so a smaller graph cannot contain one.
            if (graph.Nodes.Count < length)
            {
                return result;
            }

            IMapper<Node, bool> excludedFlags = graph.Context.GetItemData<bool>(SubstructureAnalyzer.eXpc);
            YList<Node> hideNodes = new YList<Node>();

            // hide nodes with degree >2 or flagged as excluded
            foreach (Node node in graph.Nodes)
            {
                // After this hiding every visible node has degree at most 2, so each visible
                // component is a path, a cycle or a single node.
                if (node.Degree > 2 || (excludedFlags != null && excludedFlags[node]))
                {
                    hideNodes.Add(node);
                }
            }

            LayoutGraphHider hider = new LayoutGraphHider(graph);
            hider.HideNodes(hideNodes);

            IMapper<Node, object> memberships = graph.Context.GetItemData<object>(SubstructureAnalyzer.pXpt);
            if (memberships != null)
            {
                // hide edges with different membership
                foreach (Edge edge in graph.Edges)
                {
                    // Edges whose two ends carry different membership values are hidden, so no
                    // chain crosses memberships.
                    if (AreDifferentMemberships(edge, memberships))
                    {
                        hider.Hide(edge);
                    }
                }
            }

            IMapper<Edge, double?> edgeDirectedness = graph.Context.GetItemData<double?>(SubstructureAnalyzer.CXp9);
            YList<Edge> directednessHideEdges = new YList<Edge>();
            bool[] noDirectedness = RXpT(graph, edgeDirectedness, directednessHideEdges);
            if (!noDirectedness[0])
            {
                foreach (Node node in graph.Nodes)
                {
                    // Degree here counts only the edges still visible after the hiding above.
                    if (node.Degree == 2)
                    {
                        ICursor<Edge> cursor = node.GetEdgeCursor();
                        Edge firstEdge = cursor.Current;
                        bool firstIsNotZero = edgeDirectedness[firstEdge].HasValue && edgeDirectedness[firstEdge].Value != 0;
                        cursor.Next();
                        Edge secondEdge = cursor.Current;
                        bool secondIsNotZero = edgeDirectedness[secondEdge].HasValue && edgeDirectedness[secondEdge].Value != 0;
                        // The second edge is hidden, cutting the chain at this node, when exactly
                        // one of its two edges has a nonzero directedness. It is also hidden when
                        // both do but the node is not one-in/one-out. For example, a→n and n→b are
                        // kept, while a→n and b→n give InDegree 2, so one is cut.
                        if (firstIsNotZero != secondIsNotZero ||
                            (firstIsNotZero && (node.OutDegree != 1 || node.InDegree != 1)))
                        {
                            hider.Hide(secondEdge);
                        }
                    }
                }
            }

            IList<object> membershipColors = PXpw(graph);

            PartitionNodeHider<object> tokenSupport = null;
            // check whether memberships are used
            if (membershipColors.Count > 1)
            {
                tokenSupport = new PartitionNodeHider<object>(graph, memberships);
            }

            foreach (object color in membershipColors)
            {
                if (tokenSupport != null)
                {
                    tokenSupport.GXNM(color);
                }

                foreach (YList<Node> nodes in W3.GraphConnectivity.FindConnectedComponents(graph, null))
                {
                    // Components with fewer than length nodes are skipped.
                    if (nodes.Count >= length)
                    {
                        // find end-node
                        Node start = null;
                        Node end = null;
                        foreach (Node node in nodes)
                        {
                            // The first two degree-one nodes found become the ends. A cycle has
                            // none and is skipped.
                            if (node.Degree == 1)
                            {
                                if (start == null)
                                {
                                    start = node;
                                }
                                else
                                {
                                    end = node;
                                    break;
                                }
                            }
                        }
                        if (start != null && end != null)
                        {
                            YList<Node> path = new YList<Node>();
                            YList<Edge> pathEdges = new YList<Edge>();
                            path.Add(start);
                            Node current = start;
                            Edge lastEdge = start.FirstEdge;
                            // The walk advances along the one edge at the current node that
                            // differs from the edge it arrived by. It stops when it reaches a node
                            // whose degree is not 2, which is the other end.
                            while (lastEdge != null)
                            {
                                // take one incident edge
                                pathEdges.Add(lastEdge);
                                Node opposite = lastEdge.Opposite(current);
                                path.Add(opposite);
                                current = opposite;
                                Edge nextEdge = null;
                                if (opposite.Degree == 2)
                                {
                                    foreach (Edge adjEdge in opposite.Edges)
                                    {
                                        if (lastEdge != adjEdge)
                                        {
                                            nextEdge = adjEdge;
                                            break;
                                        }
                                    }
                                    if (nextEdge == null)
                                    {
                                        continue;
                                    }
                                }
                                lastEdge = nextEdge;
                            }
                            // The substructure records the nodes in walk order with the edges
                            // between them, and passes null for the third argument.
                            result.Add(new Substructure(path, pathEdges, (YList<Edge>) null));
                        }
                    }
                }
            }
            if (tokenSupport != null)
            {
                tokenSupport.YXNP();
            }
            // Everything is restored before QXpJ runs, so it sees the full graph rather than the
            // hidden view.
            hider.UnhideAll();
            tXpv(graph, directednessHideEdges);
            foreach (Substructure s in result)
            {
                // One set, seeded with the chain's own edges, is shared by the calls from both
                // ends.
                var visited = new HashSet<Edge>(s.Edges);
                QXpJ(s.Nodes.First, s, visited);
                QXpJ(s.Nodes.Last, s, visited);
            }
            return result;
        }

        /// <summary>
        /// Default minimum: a chain needs three nodes.
        /// </summary>
        private int length = 3;

        private static bool AreDifferentMemberships(Edge edge, IMapper<Node, object> memberships)
        {
            if (memberships == null)
            {
                return false;
            }
            object sourceColor = memberships[edge.Source];
            object targetColor = memberships[edge.Target];
            // True when exactly the source's value is null, or when the source's value is non-null
            // and not equal to the target's value. Two null values count as the same membership.
            return sourceColor == null && targetColor != null || sourceColor != null && !sourceColor.Equals(targetColor);
        }
    }
}
