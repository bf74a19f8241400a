/*
 * Rebuilds the adjacency lists of the nodes of the hierarchy held by PlanarEmbeddingData. The out
 * edges are classified first, then a visitor walks the tree. For each visited inner node that has
 * child edges, the child-edge list is rebuilt from a face walk, and the non-child list is
 * reordered to follow the new child order. SortOutEdges then runs on the node.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Sorts the adjacency lists of the tree nodes according to their
    /// pre-iteration lists while visiting the tree.
    /// </summary>
    internal sealed class AdjacencyListSorter
    {
        private readonly PlanarEmbeddingData owner;
        private readonly GroupVisitorTree treeManager;

        public AdjacencyListSorter(PlanarEmbeddingData parent)
        {
            owner = parent;
            treeManager = owner.GetHierarchy();
        }

        /// <summary>
        /// Convenience entry point that builds a sorter for the given data and runs it once.
        /// </summary>
        public static void OgXG(PlanarEmbeddingData parent)
        {
            AdjacencyListSorter obj = new AdjacencyListSorter(parent);
            obj.LgXQ();
        }


        public void LgXQ()
        {
            // Runs before the traversal, because the visitor reads each node's child and non-child
            // edge lists.
            owner.ClassifyAllOutEdges();
            VisitorTreeTraversal.LgWY(new TreeNodeVisitor(this), treeManager);
        }

        /// <summary>
        /// Requires a non-empty child list; the visitor only calls this when Count is not zero.
        /// </summary>
        public void fgXi(Node node)
        {
            YList<Edge> preiterationList = owner.GetChildEdges(node);
            YList<Edge> adders = new YList<Edge>();
            Edge currentEdge = preiterationList.First;
            Edge backMapper = owner.GetNextFaceEdge(currentEdge);
            adders.AddFirst(currentEdge);
            // Walks the face from the first child edge until it returns to that edge. An edge
            // ending at the node is swapped for its reverse, so it is collected on the next pass.
            // Every edge starting at the node is added at the front, so the new list holds the
            // walk in reverse order and the starting edge ends up last.
            while (currentEdge != backMapper)
            {
                if (backMapper.Target == node)
                {
                    backMapper = owner.GetReverseEdge(backMapper);
                }
                else
                {
                    if (backMapper.Source == node)
                    {
                        adders.AddFirst(backMapper);
                    }

                    backMapper = owner.GetNextFaceEdge(backMapper);
                }
            }

            owner.SetChildEdges(node, adders);
        }

        /// <summary>
        /// Uses the child list already rewritten by fgXi, so call order matters.
        /// </summary>
        public void sgXS(Node node1)
        {
            YList<Edge> preits = owner.GetChildEdges(node1);
            YList<Edge> outs = owner.GetNonChildEdges(node1);
            YList<Edge> correctOuts = new YList<Edge>();
            foreach (Edge pres in preits)
            {
                Edge outEdge = owner.GetPartnerEdge(pres);
                // The partner is turned so that it starts at node1; otherwise it could not match
                // an entry of node1's non-child list.
                if (node1 == outEdge.Target)
                {
                    outEdge = owner.GetReverseEdge(outEdge);
                } // get reverse...

                // Partners are added at the front, so they come out in reverse child order, and
                // each is taken out of outs so it is not listed twice.
                correctOuts.AddFirst(outEdge);
                outs.Remove(outEdge);
            }

            // Non-child edges with no child partner keep their relative order and follow the
            // partner edges.
            correctOuts.AddAll((IEnumerable<Edge>)outs);
            owner.SetNonChildEdges(node1, correctOuts);
        }

        private sealed class TreeNodeVisitor : ITreeNodeVisitor
        {
            private readonly AdjacencyListSorter sorter;

            public void jNDY(IVisitorNode node)
            {
                GraphVisitorNode
                treeNode = (GraphVisitorNode)node;
                Node
                node2 = treeNode.ggdR();
                // The node for which ONDL is true is skipped entirely and is never passed to SortOutEdges.
                if (treeNode.ONDL())
                {
                    return;
                }

                YList<Edge>
                Ts = sorter.owner.GetChildEdges(node2);
                // Leaves and nodes without pre-iteration edges are only passed to SortOutEdges, without
                // sorting.
                if (treeNode.nNDE() || Ts.Count == 0)
                {
                    sorter.owner.SortOutEdges(node2);
                    return;
                }

                // fgXi must run before sgXS, since sgXS iterates the child list that fgXi
                // rewrites.
                sorter.fgXi(node2);
                sorter.sgXS(node2);
                sorter.owner.SortOutEdges(node2);
            }

            internal TreeNodeVisitor(AdjacencyListSorter sorter)
            {
                this.sorter = sorter;
            }
        }
    }
}
