/*
 * Computes final node coordinates for an orthogonal representation by compacting it with a
 * SegmentGraphCompactor and scaling the result. eNiT must supply the representation first. The
 * setters fix the scale (g2lz), the boundary mode, the compactor choice (bundlingMode), the depth
 * and the flag passed on through j2sJ, and vNiU reads all of them. vNiU resets edge shapes,
 * optionally adds constraints for flagged faces, runs the compactor into a temporary center map
 * and writes the scaled centers onto each node's layout.
 */
using zaldaNia;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
namespace W3
{
    internal sealed class StraightLineRoutingStage : E2hN
    {
        /// <summary>
        /// This is the scale factor for both axes; it starts at 0, so ENiv must set it before vNiU
        /// or every center collapses to the origin.
        /// </summary>
        public int g2lz;
        private short bundlingMode;
        /// <summary>
        /// This value is passed to the compactor through y2sG.
        /// </summary>
        private int depth = 3;
        private short boundaryMode;
        private OrthogonalRepresentation lwg;
        private LayoutGraph g;
        private bool dm;
        public StraightLineRoutingStage()
        {
        }
        public void eNiT(OrthogonalRepresentation lwg)
        {
            this.lwg = lwg;
            this.g = lwg.GetGraph();
        }
        public void ENiv(int dd)
        {
            g2lz = dd;
        }
        public void e2lc(short v)
        {
            boundaryMode = v;
        }
        public void o2lq(short h)
        {
            bundlingMode = h;
        }
        public int c2lh()
        {
            return depth;
        }
        public void b2lV(int eg)
        {
            depth = eg;
        }
        public bool a2lF()
        {
            return dm;
        }
        public void t2lf(bool value)
        {
            dm = value;
        }
        /// <summary>
        /// Resets every edge through SetAngle and SetWeight, adds two constraints per boundary sequence when
        /// boundaryMode is 1, runs the selected strategy, then scales the result by g2lz.
        /// </summary>
        public void vNiU()
        {
            foreach (Edge e in g.Collect_All_Edges())
            {
                // Inserted edges are skipped, and every other edge has its reverse shape updated
                // before angles and weights are reset below.
                if (!lwg.IsInsertedEdge(e)) { lwg.UpdateReverseShape(e); }
            }
            foreach (Edge dp in lwg.GetGraph().Edges)
            {
                lwg.SetAngle(dp, 1);
                lwg.SetWeight(dp, 1d);
            }
            IMapper<Face, bool> indexToBoundary = g.Context.GetData<IMapper<Face, bool>>(s2VQ.H2Vi);
            if (boundaryMode == 1)
            {
                foreach (Face seq in lwg.Faces())
                {
                    if (indexToBoundary[seq])
                    {
                        // Slots are filled by M2qc on edges where o2fD is 1; a slot nobody writes
                        // stays null and is passed on to CompactionConstraint as is.
                        Node[] nodes = new Node[4];
                        foreach (Edge e in seq.GetEdges())
                        {
                            if (lwg.GetAngle(e) == 1)
                            {
                                // If several qualifying edges map to the same direction index, the
                                // last one in face order wins.
                                nodes[lwg.GetFirstDirection(e).M2qc()] = e.Source;
                            }
                        }
                        // Both constraints take the arguments 2 and 1; the first ties nodes[1] to
                        // nodes[0] Right, and the second ties nodes[2] to nodes[1] Down.
                        CompactionConstraint co = new CompactionConstraint(nodes[1], nodes[0], 2, 1, OrthogonalDirection.Right);
                        lwg.AddItem(co);
                        CompactionConstraint wl = new CompactionConstraint(nodes[2], nodes[1], 2, 1, OrthogonalDirection.Down);
                        lwg.AddItem(wl);
                    }
                }
            }
            SegmentGraphCompactor dg = new SegmentGraphCompactor();
            dg.y2sG(depth);
            // A bundlingMode outside 0 to 2 calls neither a2sx nor j2sP, so the compactor runs
            // with whatever it holds by default; each listed case pairs its compactor with a
            // DetourShortener.
            switch (bundlingMode)
            {
                case 0:
                    dg.a2sx(new TopologicalOrderCompactor());
                    dg.j2sP(new DetourShortener());
                    break;
                case 1:
                    dg.a2sx(new MinCostFlowCompactor());
                    dg.j2sP(new DetourShortener());
                    break;
                case 2:
                    dg.a2sx(new RankAssignmentCompactor());
                    dg.j2sP(new DetourShortener());
                    break;
            }
            IMapper<Node, PointD> resultingnodeCenters = g.CreateNodeDataMap<PointD>();

            // The representation and the flag are set before n2sA, and the loop below reads the
            // centers from the map handed to n2sA.
            dg.T2se(lwg);
            dg.j2sJ(a2lF());
            dg.n2sA(resultingnodeCenters);
            int elasticity = g2lz;
            int vsigny = g2lz;
            // Each center is multiplied by g2lz on both axes, so (3, 2) with g2lz 20 becomes (60,
            // 40); the result is stored both in the map and on the node's layout.
            foreach (Node pr in g.Nodes)
            {
                PointD point = resultingnodeCenters[pr];
                PointD pointD = new PointD(point.X * elasticity, point.Y * vsigny);

                resultingnodeCenters[pr] = pointD;
                pr.Layout.SetCenter(pointD.X, pointD.Y);
            }
            g.DisposeDataMap(resultingnodeCenters);
        }
    }
}
