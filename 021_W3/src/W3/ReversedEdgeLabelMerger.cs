using System.Collections.Generic;
using System.Runtime.CompilerServices;
using zaldaNia.Algorithms;
using zaldaNia.Layout;
using zaldaNia.Layout.Grouping;

namespace W3
{
    /// <summary>
    /// Before the base step runs, moves the label list of every marked edge onto its counterpart
    /// edge so that each pair carries one combined list.
    /// </summary>
    internal class ReversedEdgeLabelMerger : W2ha
    {
        public override void lNSz()
        {
            MergeReversedEdgeLabels();
            base.lNSz();
            // Cleared after the base step, which may have set it.
            I2Vx = false;
        }

        protected void MergeReversedEdgeLabels()
        {
            bool[] isMarked = b2V3.ComputeKandinskyEdges();
            foreach (zaldaNia.Layout.Graph.Edge originalEdge in P2V1.Edges)
            {
                zaldaNia.Layout.Graph.Edge edge = originalEdge;
                if (isMarked[edge.Index])
                {
                    zaldaNia.Layout.Graph.Edge edge2 = g2VY.GetCyclicNextOutEdge(b2V3.GetReverseEdge(edge));
                    // Both ends are resolved through GetReverseEdge when IsInsertedEdge holds, so labels land on the
                    // same edge whichever side of the pair is visited.
                    if (b2V3.IsInsertedEdge(edge2))
                    {
                        edge2 = b2V3.GetReverseEdge(edge2);
                    }

                    if (b2V3.IsInsertedEdge(edge))
                    {
                        edge = b2V3.GetReverseEdge(edge);
                    }

                    List<EQJ> list = U2Vl[edge];
                    List<EQJ> list2 = U2Vl[edge2];
                    // The source slot is cleared before the merge; when both sides resolve to the
                    // same edge, the non-null branches below write the list back.
                    U2Vl[edge] = null;
                    if (list2 != null && list != null)
                    {
                        // Whether the edge as enumerated satisfies IsInsertedEdge decides which list
                        // receives the other and is kept.
                        if (b2V3.IsInsertedEdge(originalEdge))
                        {
                            vu.jO(list2, list);
                            U2Vl[edge2] = list2;
                        }
                        else
                        {
                            vu.jO(list, list2);
                            U2Vl[edge2] = list;
                        }
                    }
                    else if (list2 != null)
                    {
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
