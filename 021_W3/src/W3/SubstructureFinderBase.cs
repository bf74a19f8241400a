using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Abstract helper class with functionality that is needed to find different sorts of substructures in graphs.
    /// </summary>
    internal abstract class SubstructureFinderBase
    {

        /// <summary>
        /// Returns the substructures this analyzer finds in the given graph.
        /// </summary>
        internal abstract IList<Substructure> iNJd(LayoutGraph graph);


        /// <summary>
        /// Annotates each node of the graph with its current degree.
        /// </summary>
        protected void HXpD(LayoutGraph graph, IMapper<Node, int> nodeDegreeMapper)
        {
            foreach (Node node in graph.Nodes)
            {
                nodeDegreeMapper[node] = node.Degree;
            }
        }


        /// <summary>
        /// Hides all nodes that are marked as ignored in the graph context.
        /// </summary>
        protected void cXpj(LayoutGraph graph, LayoutGraphHider hider)
        {
            // With no ignore data registered nothing is hidden.
            IMapper<Node, bool> ignoredNodesMapper = graph.Context.GetItemData<bool>(SubstructureAnalyzer.eXpc);
            if (ignoredNodesMapper != null)
            {
                foreach (Node node in graph.Nodes)
                {
                    if (ignoredNodesMapper[node])
                    {
                        hider.Hide(node);
                    }
                }
            }
        }


        /// <summary>
        /// Extracts all node types from a graph.
        /// </summary>
        protected IList<object> PXpw(LayoutGraph graph)
        {
            IMapper<Node, object> nodeType = graph.Context.GetItemData<object>(SubstructureAnalyzer.pXpt);
            List<object> list = new List<object>();
            // With no type data every node counts as one type, which is represented by a single
            // null entry.
            if (nodeType == null)
            {
                list.Add(null);
                return list;
            }
            HashSet<object> values = new HashSet<object>();
            foreach (Node node in graph.Nodes)
            {
                object type = nodeType[node];
                // HashSet.Add is false for a repeated type, so the list keeps each type once in
                // the order first seen.
                if (values.Add(type))
                {
                    list.Add(type);
                }
            }
            return list;
        }


        /// <summary>
        /// Adds the edges of 'node' that are no self-loops and pass the check against 'filter' to 'subst'.
        /// </summary>
        protected void QXpJ(Node node, Substructure subst, ISet<Edge> filter)
        {
            foreach (Edge edge in node.Edges)
            {
                // Edges that the filter check rejects are left out.
                if (!edge.SelfLoop && CollectionUtil.AddIfAbsent<Edge>(filter, edge))
                {
                    subst.AddInterstructureEdge(edge);
                }
            }
        }


        /// <summary>
        /// Checks the directedness of all edges and reverses edges whose directedness is negative.
        /// </summary>
        /// <param name="graph">The graph to analyze.</param>
        /// <param name="edgeDirectednessMapper">Provides the directedness for every edge.</param>
        /// <param name="reversedEdges">A list that will be filled with all reversed edges.</param>
        /// <returns>A tuple of flags (isUndirected, isPartiallyDirected).</returns>
        protected bool[] RXpT(LayoutGraph graph, IMapper<Edge, double?> edgeDirectednessMapper, YList<Edge> reversedEdges)
        {
            var isUndirected = true;
            var isPartiallyDirected = false;
            if (edgeDirectednessMapper != null)
            {
                var atLeastOneUndirectedEdgeSeen = false;
                foreach (Edge edge in graph.Edges)
                {
                    // A missing value counts as 0, which means undirected.
                    double directedness = edgeDirectednessMapper[edge].GetValueOrDefault();
                    if (directedness != 0)
                    {
                        isUndirected = false;
                        if (directedness < 0)
                        {
                            // Reversed edge with negative directedness - reverse
                            GraphPathHelpers.ReverseEdge(graph, edge);
                            reversedEdges.Add(edge);
                        }
                    }
                    else
                    {
                        // Edge with zero directedness - will treat as undirected
                        atLeastOneUndirectedEdgeSeen = true;
                    }
                }

                // Partially directed means some edges have zero directedness and at least one does
                // not; with no mapper the graph counts as fully undirected.
                isPartiallyDirected = atLeastOneUndirectedEdgeSeen && !isUndirected;
            }
            return new[] { isUndirected, isPartiallyDirected };
        }


        /// <summary>
        /// Reverts the edge reversals that were made by <see cref="RXpT"/>.
        /// </summary>
        protected void tXpv(LayoutGraph graph, YList<Edge> revertEdges)
        {
            // Reversing the same edges a second time restores their original direction.
            foreach (Edge edge in revertEdges)
            {
                // Revert edge reversal that was done to undo the influence of negative directedness for the
                // search.
                GraphPathHelpers.ReverseEdge(graph, edge);
            }
        }
    }
}
