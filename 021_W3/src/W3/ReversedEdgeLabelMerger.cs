/*
 * Merges the label lists kept in U2Vl for pairs of edges selected by ComputeKandinskyEdges, so
 * that each pair's labels sit on one edge before the base lNSz processing runs. For each marked
 * edge, the partner is the cyclic next out edge of its reverse edge. Either edge of the pair that
 * satisfies IsInsertedEdge is first replaced by its reverse. The marked edge's entry is then
 * cleared, and the merged or surviving list is stored under the partner.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Algorithms;
using zaldaNia.Layout;
using zaldaNia.Layout.Grouping;

namespace W3
{
    internal class ReversedEdgeLabelMerger : StubEdgeLabelHandler
    {
        public override void lNSz()
        {
            // Merging runs first so that base.lNSz works on the combined lists; SplittingEdges is
            // cleared only after the base call returns.
            MergeReversedEdgeLabels();
            base.lNSz();
            SplittingEdges = false;
        }

        protected void MergeReversedEdgeLabels()
        {
            bool[] isMarked = RouterField.ComputeKandinskyEdges();
            foreach (zaldaNia.Layout.Graph.Edge originalEdge in graph.Edges)
            {
                zaldaNia.Layout.Graph.Edge edge = originalEdge;
                if (isMarked[edge.Index])
                {
                    zaldaNia.Layout.Graph.Edge edge2 = OwnerField.GetCyclicNextOutEdge(RouterField.GetReverseEdge(edge));
                    // Both ends are resolved through GetReverseEdge when IsInsertedEdge holds, so labels land on the
                    // same edge whichever side of the pair is visited.
                    if (RouterField.IsInsertedEdge(edge2))
                    {
                        edge2 = RouterField.GetReverseEdge(edge2);
                    }

                    if (RouterField.IsInsertedEdge(edge))
                    {
                        edge = RouterField.GetReverseEdge(edge);
                    }

                    List<EQJ> list = U2Vl[edge];
                    List<EQJ> list2 = U2Vl[edge2];
                    // The entry is cleared before any list is written back, and every write goes
                    // to edge2. When both lists are null, edge2's entry is left untouched.
                    U2Vl[edge] = null;
                    if (list2 != null && list != null)
                    {
                        // Whether the edge as enumerated satisfies IsInsertedEdge decides which list
                        // receives the other and is kept.
                        if (RouterField.IsInsertedEdge(originalEdge))
                        {
                            CollectionOps.AddAll(list2, list);
                            U2Vl[edge2] = list2;
                        }
                        else
                        {
                            CollectionOps.AddAll(list, list2);
                            U2Vl[edge2] = list;
                        }
                    }
                    else if (list2 != null)
                    {
                        // When only one side had labels, that list moves to edge2 unchanged.
                        U2Vl[edge2] = list2;
                    }
                    else if (list != null)
                    {
                        U2Vl[edge2] = list;
                    }
                }
            }
        }
    }
}
