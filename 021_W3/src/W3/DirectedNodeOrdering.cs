/*
 * Picks nodes by lowest remaining degree, as its base orderer does, but only among nodes whose
 * pending count of direction-1 edges has dropped to zero or below. Taking a node lowers the degree
 * of each neighbour not yet taken, and lowers its pending count for each direction-1 edge between
 * them.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Orders the nodes by their degree, taking only nodes whose incoming
    /// directed edges all come from nodes that were already removed.
    /// </summary>
    internal class DirectedNodeOrdering : MinimumDegreeOrderer
    {
        protected IMapper<Edge, int> edgeDirections;
        /// <summary>
        /// Indexed by node index; TNSx counts the direction-1 edges ending at each node, and FNSP
        /// lowers the counts as neighbours are taken.
        /// </summary>
        protected int[] pendingInDegrees;

        public override void DNSe(LayoutGraph graph)
        {
            base.DNSe(graph);
            pendingInDegrees = new int[graph.Nodes.Count];
        }

        /// <summary>
        /// SetEdgeDirections must be called before this runs, since the direction of every edge is
        /// read here.
        /// </summary>
        protected override void TNSx()
        {
            base.TNSx();
            for (int i = 0; i < v2ry.Nodes.Count; i++)
            {
                pendingInDegrees[i] = 0;
            }

            foreach (Edge e in v2ry.Edges)
            {
                if (edgeDirections[e] == 1)
                {
                    pendingInDegrees[e.Target.Index]++;
                }
            }
        }

        public void SetEdgeDirections(IMapper<Edge, int> directions)
        {
            edgeDirections = directions;
        }

        /// <summary>
        /// Keeps the candidates that have nothing pending and the lowest degree. Example:
        /// candidates of degree 3 and 2, where the degree-2 one is still pending, select the
        /// degree-3 one. If every candidate is pending, the selection stays empty.
        /// </summary>
        protected override void dNS8(List<Node> candidates, List<Node> selection)
        {
            selection.Clear();
            int minDegree = Int32.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                Node node = candidates[i];
                int degree = p2rL[node.Index];
                if (pendingInDegrees[node.Index] <= 0)
                {
                    if (degree < minDegree)
                    {
                        minDegree = degree;
                        selection.Clear();
                    }

                    if (degree == minDegree)
                    {
                        selection.Add(node);
                    }
                }
            }
        }

        /// <summary>
        /// Needs a non-empty selection. A neighbour joined by several edges loses one degree per
        /// edge and appears once per edge in updatedNodes.
        /// </summary>
        public override void FNSP(List<Node> candidates, List<Node> selection, List<Node> updatedNodes, YList<Node> order)
        {
            Node chosen = C2rN ? K2r7(selection) : selection[0];

            // remove node
            int position = candidates.IndexOf(chosen);
            if (position >= 0)
            {
                candidates.RemoveAt(position);
            }

            order.Add(chosen);

            // now up-date adjacent nodes
            updatedNodes.Clear();

            j2rm[chosen.Index] = true;
            foreach (Edge edge in chosen.Edges)
            {
                Node neighbour = edge.Opposite(chosen);
                int neighbourIndex = neighbour.Index;
                if (!j2rm[neighbourIndex])
                {
                    if (edgeDirections[edge] == 1)
                    {
                        pendingInDegrees[neighbourIndex]--;
                    }

                    p2rL[neighbourIndex]--;
                    updatedNodes.Add(neighbour);
                }
            }
        }
    }
}
