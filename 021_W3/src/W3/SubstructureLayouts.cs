/*
 * Builds the per-substructure layouts used by the organic layout: cycles, stars, chains, compact
 * disks and node pairs. It also finds cycle substructures in a graph. Each SubstructureBase
 * subclass captures its nodes and settings in its constructor, and kNDH hands back a configured
 * SubstructureLayoutBase. Its jNDn runs a library layout on the subgraph, and iNDU later rotates
 * or mirrors the result so it lines up with the edges leaving the substructure. Nested layout
 * classes write results back into their owning substructure (circleOffset, helperEdge), so their
 * hooks must run before the owner reads those fields. CycleManager scans edge groups and creates
 * one igoy per accepted ring, marking nodes as used so no node joins two rings.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;
using zaldaNia.Layout.Circular;
using zaldaNia.Geometry;
namespace W3
{
	    /// <summary>
	    /// Places a subgraph on a single circle with SingleCycleLayout, with component arrangement
	    /// off and sketch mode on. When a chain circle start node is set, that node is pinned at
	    /// the origin and the other nodes form a ring around it.
	    /// </summary>
	    internal class SingleCycleSubstructureLayout:SubstructureLayoutBase
	    {
	        /// <summary>
	        /// Configured once in the constructor and reused by every jNDn call.
	        /// </summary>
	        private readonly SingleCycleLayout circularLayout;
	        /// <summary>
	        /// Used twice in jNDn: as the spacing between ring nodes and as the extra gap added to
	        /// the minimum radius around the pinned center node.
	        /// </summary>
	        private double minNodeDistance;
	        /// <summary>
	        /// Optional; null gives a plain ring with no center node. jNDn does not use this node
	        /// directly but the node XgSx returns for it.
	        /// </summary>
	        private Node chainCircleStart;
	        internal SingleCycleSubstructureLayout()
	        {
	            circularLayout = new SingleCycleLayout();
	            circularLayout.ComponentLayoutStage.Enabled = false;
	            circularLayout.SetFromSketchMode(true);
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public double fgrB()
	        {
	            return minNodeDistance;
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public void igrC(double a)
	        {
	            minNodeDistance = a;
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public Node pgrz()
	        {
	            return chainCircleStart;
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public void igod(Node a)
	        {
	            chainCircleStart = a;
	        }

	        private static double GetMargin(Node node)
	        {
	            // The margin is half of the value OrganicSubstructureHelpers.QgSm returns for the node. Example: 30
	            // gives 15.
	            return OrganicSubstructureHelpers.QgSm(node) * 0.5d;
	        }

	        protected internal override void jNDn(LayoutGraph layoutGraph)
	        {
	            // Resolved through XgSx only when a start node was set; otherwise the local stays
	            // null and every center-node step below is skipped.
	            Node chainCircleStartNode = pgrz() == null ? null : XgSx(pgrz());

	            if (chainCircleStartNode != null)
	            {
	                // The node is centered at the origin and then removed, so the circular layout
	                // cannot put it on the ring, and it keeps the origin position when it is
	                // reinserted.
	                chainCircleStartNode.Layout.SetCenter(0.0, 0.0);
	                layoutGraph.Remove(chainCircleStartNode);

	                // The minimum radius must clear the largest margin among the ring nodes plus
	                // the center node's margin plus fgrB(). Example: largest ring margin 15,
	                // center margin 20 and fgrB() 10 give a minimum radius of 45.
	                double maxMargin = 0;
	                foreach (Node node in layoutGraph.Nodes)
	                {
	                    maxMargin = Math.Max(maxMargin, GetMargin(node));
	                }
	                circularLayout.SetMinimumRadius((maxMargin + GetMargin(chainCircleStartNode)) + fgrB());
	            }
	            // When wgSG() returns a value, the graph's current node sequence is handed over as
	            // the predefined order, so the ring follows that order.
	            if (wgSG() != null)
	            {
	                circularLayout.predefinedNodeOrder = layoutGraph.Nodes;
	            }

	            // The cast truncates, so 12.7 becomes 12; the minimum radius above uses the
	            // untruncated value.
	            circularLayout.SetMinimumNodeDistance((int) fgrB());
	            circularLayout.ApplyLayout(layoutGraph);

	            if (chainCircleStartNode != null)
	            {
	                // Reinsertion comes after ApplyLayout so the center node still sits at the
	                // origin, in the middle of the ring.
	                layoutGraph.Reinsert(chainCircleStartNode);
	            }
	            //reset all paths, otherwise the invalid startparameters are compared with the wrong path
	            foreach (Edge e in layoutGraph.Edges)
	            {
	                e.ResetPath(true);
	            }
	        }
	    }

	    /// <summary>
	    /// Creates a Hamiltonian cycle where the nodes to be layouted are part of a linear subtree.
	    /// </summary>
	    internal class igoy : SubstructureBase
	        {

	            /// <summary>
	            /// Set in aNDK from the first outgoing edge to the endpoint outside the bucket.
	            /// Stays null when OutgoingEdges is null.
	            /// </summary>
	            private Node linearSubtreeOccupationCandidate;
	            /// <summary>
	            /// The bucket endpoint of that same edge. After layout, its position anchors the
	            /// circle in iNDU.
	            /// </summary>
	            private Node cycleBalloonOccupationCandidate;
	            /// <summary>
	            /// The larger of the organic minimum node distance and the covering radius,
	            /// computed once in the constructor.
	            /// </summary>
	            private readonly double mindistance;
	            /// <summary>
	            /// Written by the nested CycleLayout.uNDt after the ring is placed, and read in
	            /// iNDU. It stays null until then, and while it is null iNDU does nothing.
	            /// </summary>
	            private MutableVector2D circleOffset;


	            internal igoy(YList<Node> subgraphNodes, LayoutGraph layoutGraph, OrganicLayout layout)
	                : base(subgraphNodes, layoutGraph)
	            {
	                mindistance = Math.Max(OrganicSubstructureHelpers.GetMinimumNodeDistance(layout),
	                    OrganicSubstructureHelpers.GetCoveringRadius(layout, layoutGraph, subgraphNodes, true));
	                // fgiC becomes true only for the CircularNested cycle style.
	                fgiC = layout.CycleSubstructureStyle == CycleSubstructureStyle.CircularNested;
	            }

	            internal override SubstructureLayoutBase kNDH()
	            {
	                // CycleLayout gets this instance as owner so its uNDt can store circleOffset
	                // back here. No node comparer and no chain circle start node are given.
	                CycleLayout patternCycle = new CycleLayout(this);
	                patternCycle.igrC(mindistance);
	                patternCycle.vgSQ(null);
	                return patternCycle;
	            }

	            protected override HashSet<Node> aNDK()
	            {
	                // The base computes the bucket first. This override only derives the two
	                // candidates from it and returns it unchanged.
	                HashSet<Node> bucket = base.aNDK();
	                // The first edge in OutgoingEdges links the cycle to the rest of the graph. Its
	                // endpoint inside the bucket becomes the cycle candidate and the other
	                // endpoint the subtree candidate.
	                if (OutgoingEdges != null) /* Found, so init the two nodes */
	                {
	                    Edge edge = OutgoingEdges.First;
	                    // If Source lies outside the bucket, the edge is taken as entering from
	                    // outside, so Target becomes the cycle candidate.
	                    if (bucket.Contains(edge.Source))
	                    {
	                        cycleBalloonOccupationCandidate = edge.Source;
	                        linearSubtreeOccupationCandidate = edge.Target;
	                    }
	                    else
	                    {
	                        cycleBalloonOccupationCandidate = edge.Target;
	                        linearSubtreeOccupationCandidate = edge.Source;
	                    }
	                }
	                return bucket;
	            }

	            protected override void iNDU(LayoutGraphHider hider, PointD targetCenter)
	            {
	                // The offset is set only when OutgoingEdges was non-null during layout. Without it
	                // there is nothing to align.
	                if (circleOffset == null)
	                    return;

	                /* determine new center point for circle */
	                PointD newCenter = cycleBalloonOccupationCandidate.Layout.Center;
	                // Subtracting the recorded offset from the cycle candidate's current center
	                // gives the circle's current center. Example: candidate at (110, 40) with
	                // offset (10, -20) gives a circle center of (100, 60).
	                PointD circleCenter = new PointD(newCenter.X - circleOffset.GetX(), 
	                    newCenter.Y - circleOffset.GetY());
	                // This vector connects the outside subtree candidate with the circle center.
	                // Its angle against the recorded offset tells how far the ring must turn.
	                MutableVector2D fv = OrganicSubstructureHelpers.CreateVector(linearSubtreeOccupationCandidate.Layout.Center, circleCenter);

	                /* determine the angle between target and fixed node */
	                double angleTarget = MutableVector2D.AngleBetween(circleOffset, fv);

	                /* update node of pattern */
	                CenteredSubstructureLayout interval = new CenteredSubstructureLayout();
	                // The angle and targetCenter go to a fresh CenteredSubstructureLayout, which
	                // VgSR applies to this substructure.
	                interval.pgim(angleTarget);
	                interval.xgi3(targetCenter);
	                interval.VgSR(this);
	            }

	            private class CycleLayout : SingleCycleSubstructureLayout
	            {
	                /// <summary>
	                /// The igoy whose circleOffset this layout writes.
	                /// </summary>
	                private readonly igoy owner;

	                internal override void uNDt(SubstructureBase a, LayoutGraph b, LayoutGraph c)
	                {
	                    // The base runs first, so the cycle candidate already has its placed
	                    // center when it is read below.
	                    base.uNDt(a, b, c);

	                    // Guarded the same way as aNDK, so the cycle candidate is non-null
	                    // whenever it is read here.
	                    if (owner.OutgoingEdges != null)
	                    {
	                        owner.circleOffset = OrganicSubstructureHelpers.DgSy(owner.cycleBalloonOccupationCandidate.Layout.Center);
	                    }
	                }

	                internal CycleLayout(igoy owner)
	                {
	                    this.owner = owner;
	                }
	            }
	        }

	    /// <summary>
	    /// Layout subgraph for star as a cycle.
	    /// </summary>
	    internal class StarCycleSubstructure : SubstructureBase
	    {
	        /// <summary>
	        /// The larger of the organic minimum node distance and the covering radius, computed
	        /// once.
	        /// </summary>
	        private readonly double minNodeDistance;

	        internal StarCycleSubstructure(YList<Node> subgraphNodes, LayoutGraph layoutGraph, OrganicLayout layout)
	            : base(subgraphNodes, layoutGraph)
	        {
	            minNodeDistance = Math.Max(OrganicSubstructureHelpers.GetMinimumNodeDistance(layout),
	                OrganicSubstructureHelpers.GetCoveringRadius(layout, layoutGraph, subgraphNodes, true));
	            // fgiC becomes true only for the CircularNested star style.
	            fgiC = layout.StarSubstructureStyle == zaldaNia.Layout.Organic.StarSubstructureStyle.CircularNested;
	        }

	        /// <summary>
	        /// Returns the first node in Nodes whose degree exceeds 1, counting all its edges in
	        /// the graph. Example: a hub with four leaves has leaf degrees of 1 and a hub degree of
	        /// 4, so the hub is returned. Returns null if every node has degree 0 or 1.
	        /// </summary>
	        private Node GetCenterNode()
	        {
	            foreach (Node node in Nodes)
	            {
	                if (node.Degree > 1)
	                {
	                    return node;
	                }
	            }
	            return null;
	        }

	        /// <summary>
	        /// The center node becomes the chain circle start, so
	        /// SingleCycleSubstructureLayout.jNDn pins it at the origin and arranges the other
	        /// nodes around it. If GetCenterNode returns null, the result is a plain ring.
	        /// </summary>
	        internal override SubstructureLayoutBase kNDH()
	        {
	            SingleCycleSubstructureLayout patternCycle = new SingleCycleSubstructureLayout();

	            patternCycle.igrC(minNodeDistance);
	            patternCycle.vgSQ(SubstructureLayoutBase.CreateSubstructureOrder(this));
	            patternCycle.igod(GetCenterNode());

	            return patternCycle;
	        }
	    }

	    /// <summary>
	    /// Layout subgraph as a chain.
	    /// </summary>
	    internal class ChainSubstructure : SubstructureBase
	        {
	            /// <summary>
	            /// Passed through unchanged to ChainCircleLayout in kNDH.
	            /// </summary>
	            private readonly double minNodeDistance;

	            internal ChainSubstructure(YList<Node> subgraphNodes, LayoutGraph layoutGraph, double distance, bool circularNested)
	                : base(subgraphNodes, layoutGraph)
	            {
	                minNodeDistance = distance;
	                // fgiC comes straight from the caller rather than from a layout style.
	                fgiC = circularNested;
	            }

	            internal override SubstructureLayoutBase kNDH()
	            {
	                ChainCircleLayout cecl = new ChainCircleLayout();
	                cecl.GgGB(minNodeDistance);
	                return cecl;
	            }

	            [System.Runtime.CompilerServices.SpecialName]
	            protected override RectD nNDb()
	            {
	                // The bounding box of all chain nodes, returned as a new RectD with the same
	                // values.
	                RectD vBounds = LayoutGeometry.GetNodeBounds(Nodes.ToArray());
	                return new RectD(vBounds.X, vBounds.Y, vBounds.Width, vBounds.Height);
	            }

	            protected internal override bool yNDa()
	            {
	                // Chains always answer false here.
	                return false;
	            }

	            protected override void iNDU(LayoutGraphHider hider, PointD targetCenter)
	            {
	                // With no outgoing edges there is nothing to compare against, so the chain is
	                // left as laid out.
	                if (OutgoingEdges == null)
	                    return;

	                RectD vBounds = LayoutGeometry.GetNodeBounds(Nodes.ToArray());
	                // Only the first segment of the first and of the last outgoing edge is
	                // measured against the chain's bounds.
	                SizeD firstSize = CalcOverlappingArea(GraphPathHelpers.GetFirstSegment(OutgoingEdges.First), vBounds);
	                SizeD lastSize = CalcOverlappingArea(GraphPathHelpers.GetFirstSegment(OutgoingEdges.Last), vBounds);
	                SubstructureMirror adjustOperation = new SubstructureMirror();
	                // Mirrors when the two overlaps together exceed the bounds. Example: bounds
	                // width 100 with overlap widths 60 and 50 gives 110 > 100, so it mirrors with
	                // LgGF(false).
	                if (firstSize.Width + lastSize.Width > vBounds.Width)
	                {
	                    adjustOperation.LgGF(false);
	                    adjustOperation.VgSR(this);
	                }
	                // Checked independently of the width test. Both mirrors can run in one call,
	                // reusing the same SubstructureMirror with LgGF changed.
	                if (firstSize.Height + lastSize.Height > vBounds.Height)
	                {
	                    adjustOperation.LgGF(true);
	                    adjustOperation.VgSR(this);
	                }
	            }

	            /// <summary>
	            /// Determines the extent of the line segment that lies within a given rectangular area.
	            /// </summary>
	            private static SizeD CalcOverlappingArea(LineSegment lineSegment, RectD rectangle)
	            {
	                // Clips the segment's axis-aligned extent to the rectangle, not the exact part
	                // of a slanted line. Example: x from 50 to 200 against a rectangle spanning x
	                // 0 to 100 gives dx1 50, dx2 100 and a width of 50.
	                double sx1 = Math.Min(lineSegment.FirstEndPoint.X, lineSegment.SecondEndPoint.X);
	                double sx2 = Math.Max(lineSegment.FirstEndPoint.X, lineSegment.SecondEndPoint.X);
	                double dx1 = Math.Max(sx1, rectangle.X);
	                double dx2 = Math.Min(sx2, rectangle.X + rectangle.Width);
	                double sy1 = Math.Min(lineSegment.FirstEndPoint.Y, lineSegment.SecondEndPoint.Y);
	                double sy2 = Math.Max(lineSegment.FirstEndPoint.Y, lineSegment.SecondEndPoint.Y);
	                double dy1 = Math.Max(sy1, rectangle.Y);
	                double dy2 = Math.Min(sy2, rectangle.Y + rectangle.Height);
	                // When there is no overlap on an axis, the difference is negative and is
	                // clamped to 0.
	                return new SizeD(Math.Max(0, dx2 - dx1), Math.Max(0, dy2 - dy1));
	            }
	        }

	    /// <summary>
	    /// Base for substructures laid out as compact disks. Subclasses supply the layout through
	    /// MNDT, and kNDH always turns on margin override on it.
	    /// </summary>
	    internal abstract class Agoe : SubstructureBase
	    {
	        /// <summary>
	        /// The organic layout passed to the constructor, exposed through vgox.
	        /// </summary>
	        internal OrganicLayout TgoP;

	        public Agoe(YList<Node> subgraphNodes, LayoutGraph layoutGraph, OrganicLayout layout, bool circularNested)
	            : base(subgraphNodes, layoutGraph)
	        {
	            this.TgoP = layout;
	            this.fgiC = circularNested;
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public OrganicLayout vgox()
	        {
	            return TgoP;
	        }

	        /// <summary>
	        /// Called once per kNDH call to get the layout to configure.
	        /// </summary>
	        protected abstract CompactDiskSubstructureLayout MNDT();

	        internal override SubstructureLayoutBase kNDH()
	        {
	            CompactDiskSubstructureLayout cecl = MNDT();
	            // Makes the returned layout run with zero node margins, which are removed again
	            // after layout.
	            cecl.vgoD(true);
	            return cecl;
	        }
	    }

	    /// <summary>
	    /// Runs CompactDiskLayout on a subgraph, optionally with zero node margins and with ring
	    /// layers controlled by diskOption.
	    /// </summary>
	    internal class CompactDiskSubstructureLayout : SubstructureLayoutBase
	    {
	        private readonly CompactDiskLayout compactDiskLayout;

	        /// <summary>
	        /// When true, jNDn registers zero margins for every node before layout and removes the
	        /// margin data afterwards.
	        /// </summary>
	        private bool overrideNodeMargins;
	        /// <summary>
	        /// Passed to setRingLayers on every jNDn call.
	        /// </summary>
	        private bool diskOption;

	        public CompactDiskSubstructureLayout()
	        {
	            compactDiskLayout = new CompactDiskLayout();
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public bool igoS()
	        {
	            return overrideNodeMargins;
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public void vgoD(bool a)
	        {
	            overrideNodeMargins = a;
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public bool mgoJ()
	        {
	            return diskOption;
	        }

	        [System.Runtime.CompilerServices.SpecialName]
	        public void fgoT(bool a)
	        {
	            diskOption = a;
	        }

	        internal void ggoo(double a)
	        {
	            compactDiskLayout.MinimumNodeDistance = a;
	        }

	        internal CompactDiskLayout EgoG()
	        {
	            return compactDiskLayout;
	        }

	        /// <summary>
	        /// Steps: optional zero margins, then the ring layer setting, then the layout, then
	        /// margin removal. Removal must follow the layout so the zero margins are in effect
	        /// while it runs.
	        /// </summary>
	        protected internal override void jNDn(LayoutGraph layoutGraph)
	        {
	            if (igoS())
	            {
	                SetZeroNodeMargins(layoutGraph);
	            }


	            compactDiskLayout.setRingLayers(mgoJ());
	            compactDiskLayout.ApplyLayoutCore(layoutGraph);

	            if (igoS())
	            {
	                RemoveNodeMargins(layoutGraph);
	            }
	        }

	        private void SetZeroNodeMargins(LayoutGraph layoutGraph)
	        {
	            // The getter returns zero insets for every node and no setter is supplied, so the
	            // layout only reads the margins.
	            layoutGraph.Context.AddItemData(LayoutKeys.NodeMarginDataKey,
	                new DataGetter<Node, InsetsD?>(node => new InsetsD(0.0)),
	                (DataSetter<Node, InsetsD?>) null);
	        }

	        private void RemoveNodeMargins(LayoutGraph layoutGraph)
	        {
	            // Removes the whole NodeMarginDataKey entry from the context.
	            layoutGraph.Context.Remove(LayoutKeys.NodeMarginDataKey);
	        }
	    }

	    /// <summary>
	    /// Substructure around a node pair (Xgro and TgrG). It links the pair with a temporary
	    /// helper edge, sets edge lengths for it, and after restore adds a bend to each routed edge
	    /// group.
	    /// </summary>
	    internal class ugoa : ygre
	    {
	        private readonly bool isCircularDirected;
	        /// <summary>
	        /// May be null, in which case OND9 sets no lengths.
	        /// </summary>
	        private readonly IMapper<Edge, double?> edgeLengths;
	        private readonly bool adjustableHandles;
	        /// <summary>
	        /// Created by InsertHelperEdge during the nested layouts' uNDt, length set in OND9, and
	        /// removed from Vgis in Restore.
	        /// </summary>
	        private Edge helperEdge;

	        internal ugoa(Node first, Node second, YList<Node> subgraph, LayoutGraph layoutGraph,
	            OrganicLayout layout, IMapper<Edge, double?> edgeLengths, bool isCircularDirected,
	            bool adjustableHandles)
	            : base(first, second, subgraph, layoutGraph, layout)
	        {
	            this.edgeLengths = edgeLengths;
	            this.isCircularDirected = isCircularDirected;
	            this.adjustableHandles = adjustableHandles;
	        }

	        internal override SubstructureLayoutBase kNDH()
	        {
	            double minDistance = OrganicSubstructureHelpers.GetMinimumNodeDistance(qgrr);

	            IComparer<Node> nodeComparer = SubstructureLayoutBase.CreateSubstructureOrder(this);

	            // Directed cycles use a StarSubstructureLayout subclass and all other cases a
	            // CircularGroupsSubstructureLayout subclass. Both get the same node order and
	            // minimum distance.
	            if (isCircularDirected)
	            {
	                CircularDirectedLayout bcecl = new CircularDirectedLayout(this);
	                bcecl.vgSQ(nodeComparer);
	                bcecl.JgQb(minDistance);
	                return bcecl;
	            }
	            else
	            {
	                DefaultLayout bcecl = new DefaultLayout(this);
	                bcecl.vgSQ(nodeComparer);
	                bcecl.igi2(minDistance);
	                return bcecl;
	            }
	        }

	        public override void OND9(LayoutGraphHider layoutGraphHider)
	        {
	            //remember edgelength before small edge is removed and restored
	            double averageDistance = OrganicSubstructureHelpers.GetCoveringRadius(qgrr, Vgis, Nodes, false);

	            // The base runs only after the covering radius has been measured.
	            base.OND9(layoutGraphHider);

	            if (edgeLengths != null)
	            {
	                double edgeDistance = Math.Max(
	                    OrganicSubstructureHelpers.GetMinimumNodeDistance(qgrr),
	                    averageDistance);
	                // The helper edge length spans the QgSm value of RepresentativeNode plus the distance on
	                // both sides. Example: QgSm 40 and edgeDistance 15 give 70, and each handle
	                // edge then gets max(15, 70 * 0.33) = 23.1.
	                double length = OrganicSubstructureHelpers.QgSm(RepresentativeNode) + (2 * edgeDistance);
	                edgeLengths[helperEdge] = length;
	                // Each edge of RepresentativeNode gets the handle length only when
	                // adjustableHandles is set; otherwise only the helper edge changes.
	                if (adjustableHandles)
	                {
	                    foreach (Edge edge in RepresentativeNode.Edges)
	                    {
	                        edgeLengths[edge] = Math.Max(edgeDistance, length * 0.33d);
	                    }
	                }
	            }
	        }

	        public override void Restore(LayoutGraphHider layoutGraphHider)
	        {
	            base.Restore(layoutGraphHider);

	            /* remove the generated small edge */
	            Vgis.Remove(helperEdge);

	            // The bends are added only when AgiB is true, after the helper edge is gone.
	            if (AgiB)
	            {
	                RouteEdgeGroups(NgrQ);
	                RouteEdgeGroups(bgri);
	            }
	        }

	        /// <summary>
	        /// For each group, a bend is added near the bounding box of the group's opposite nodes,
	        /// pulled toward or away from the reference node along the line between them.
	        /// </summary>
	        private void RouteEdgeGroups(IList<AdjacentEdgeGroup> groups)
	        {
	            foreach (AdjacentEdgeGroup group in groups)
	            {
	                // Groups whose key equals SubstructureBase.CgiI are left unrouted.
	                if (!SubstructureBase.CgiI.Equals(group.igGN()))
	                {
	                    // The bounding box of the nodes at the far ends of the group's edges; its
	                    // center p2 is the base point.
	                    RectD bounds = LayoutGeometry.GetNodeBounds(group.XgGE());
	                    PointD p2 = new PointD(RectangleOps.CenterX(bounds), RectangleOps.CenterY(bounds));
	                    MutableVector2D v =
	                        new MutableVector2D(group.OgGm().Layout.Center, p2);
	                    v.Normalize();
	                    // Half the average side of the box. Example: a 40 by 60 box gives 25, so
	                    // P1 is p2 moved 25 units along the direction defined by the reference
	                    // node's center and p2.
	                    double startRadius = (bounds.Width + bounds.Height)/4;
	                    v.Scale(startRadius);
	                    PointD P1 = MutableVector2D.MovePoint(p2, v);

	                    /* early bend direction (in relation to endpoint-endpoint edge).*/
	                    MutableVector2D DAB =
	                        new MutableVector2D(group.OgGm().Layout.Center, P1);
	                    // The factor is 0.66 only when the layout is circular directed and there
	                    // is more than one group; otherwise it is 0.33.
	                    double early = isCircularDirected && groups.Count > 1 ? 0.66 : 0.33;
	                    DAB.Scale(early);

	                    PointD P2 = MutableVector2D.MovePoint(P1, DAB);
	                    foreach (Edge edge in group.kgGA())
	                    {
	                        // Every edge in the group gets the same bend point, appended after its
	                        // existing bends.
	                        edge.AddBend(P2.X, P2.Y, null, RelativePosition.After);
	                    }
	                }
	            }
	        }

	        /// <summary>
	        /// The angle of the unit normal of the line between Xgro and TgrG, measured against the
	        /// x axis. It is applied as a rotation around targetCenter through
	        /// CenteredSubstructureLayout.
	        /// </summary>
	        protected override void iNDU(LayoutGraphHider hider, PointD targetCenter)
	        {
	            /* determine edge vector */
	            MutableVector2D v = MutableVector2D.UnitNormal(OrganicSubstructureHelpers.CreateVector(Xgro.Layout.Center, TgrG.Layout.Center));

	            /* determine the angle between target and fixed node */
	            double angle = MutableVector2D.AngleBetween(new MutableVector2D(1.0, 0.0), v);

	            /* update node of pattern */
	            CenteredSubstructureLayout interval = new CenteredSubstructureLayout();
	            interval.pgim(angle);
	            interval.xgi3(targetCenter);
	            interval.VgSR(this);
	        }

	        /// <summary>
	        /// Creates the helper edge between the pair and then drops the node mapping that
	        /// AddNodeMapping registered under dataKey. This pairs the two calls made by the nested
	        /// layouts.
	        /// </summary>
	        internal void InsertHelperEdge(LayoutGraph layoutGraph, NodeDataKey<int> dataKey)
	        {
	            helperEdge = layoutGraph.CreateEdge(Xgro, TgrG, null,
	                RelativePosition.After, null, RelativePosition.After);

	            // Removes the key only if data is present under it.
	            if (layoutGraph.Context.GetItemData(dataKey) != null)
	            {
	                layoutGraph.Context.Remove(dataKey);
	            }
	        }

	        /// <summary>
	        /// Registers the mapper from egSY under dataKey; nothing is registered when egSY
	        /// returns null.
	        /// </summary>
	        internal void AddNodeMapping(SubstructureBase subgraphManager, LayoutGraph layoutGraph, NodeDataKey<int> dataKey)
	        {
	            IMapper<Node, int> iMapper = OrganicSubstructureHelpers.egSY(subgraphManager);
	            if (iMapper != null)
	            {
	                layoutGraph.Context.AddItemData(dataKey, iMapper);
	            }
	        }

	        private class CircularDirectedLayout : StarSubstructureLayout
	        {
	            private readonly ugoa owner;

	            internal override void uNDt(SubstructureBase subgraphManager, LayoutGraph layoutGraph, LayoutGraph hiddenGraph)
	            {
	                base.uNDt(subgraphManager, layoutGraph, hiddenGraph);
	                // The helper edge is created only after the base has finished.
	                owner.InsertHelperEdge(layoutGraph, SgQq);
	            }

	            internal override void vNDc(SubstructureBase subgraphManager, LayoutGraph layoutGraph)
	            {
	                // The mapping is registered before the base runs, so it is available under
	                // SgQq while the base runs.
	                owner.AddNodeMapping(subgraphManager, layoutGraph, SgQq);
	                base.vNDc(subgraphManager, layoutGraph);
	            }

	            internal CircularDirectedLayout(ugoa owner)
	            {
	                this.owner = owner;
	            }
	        }

	        private class DefaultLayout : CircularGroupsSubstructureLayout
	        {
	            private readonly ugoa owner;

	            internal override void uNDt(SubstructureBase subgraphManager, LayoutGraph layoutGraph, LayoutGraph hiddenGraph)
	            {
	                base.uNDt(subgraphManager, layoutGraph, hiddenGraph);
	                owner.InsertHelperEdge(layoutGraph, ngi7);
	            }

	            internal override void vNDc(SubstructureBase subgraphManager, LayoutGraph layoutGraph)
	            {
	                // The mapping is registered before the base runs, so it is available under
	                // ngi7 while the base runs.
	                owner.AddNodeMapping(subgraphManager, layoutGraph, ngi7);
	                base.vNDc(subgraphManager, layoutGraph);
	            }

	            internal DefaultLayout(ugoa owner)
	            {
	                this.owner = owner;
	            }
	        }
	    }

	    /// <summary>
	    /// Comparer base whose Compare is left to subclasses. It also stores an optional secondary
	    /// comparer through Cgo0 and returns it from bgof.
	    /// </summary>
	    internal abstract class NodeComparerBase<T> : IComparer<T>
	    {
	        private IComparer<T> secondaryComparer;

	        public abstract int Compare(T first, T second);

	        internal IComparer<T> bgof()
	        {
	            return secondaryComparer;
	        }

	        internal void Cgo0(IComparer<T> comparer)
	        {
	            secondaryComparer = comparer;
	        }

	        protected NodeComparerBase()
	        {
	        }
	    }

	    /// <summary>
	    /// Finds rings of nodes in the graph and creates one igoy substructure per accepted ring.
	    /// </summary>
	    internal class CycleManager : SubstructureManager
	    {
	        internal CycleManager(OrganicLayout layoutFactory, IMapper<Node, SubstructureBase> nodeCellMap)
	            : base(layoutFactory, nodeCellMap)
	        {
	            // Edge groups with fewer edges than CycleSubstructureSize are skipped in
	            // CreateSubstructureParameters.
	            minimumSize = layoutFactory.CycleSubstructureSize;
	        }

	        internal override List<SubstructureBase> CreateSubstructureParameters(LayoutGraph layoutGraph)
	        {
	            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
	            LayoutGraphHider hider = new LayoutGraphHider(layoutGraph);

	            // When a layout grid is present, group nodes are hidden for the scan and unhidden
	            // before returning.
	            if (GraphPathHelpers.HasLayoutGrid(layoutGraph))
	            {
	                foreach (Node node in layoutGraph.Nodes)
	                {
	                    if (grouping.IsGroupNode(node))
	                    {
	                        hider.Hide(node);
	                    }
	                }
	            }

	            List<SubstructureBase> bucket = new List<SubstructureBase>();

	            // Each returned edge list is checked as one ring candidate.
	            YList<Edge>[] edgesWithEqualEndpoints = W3.GraphConnectivity.FindBiconnectedComponents(layoutGraph, null, null);
	            // Fresh per-node counters sized by node count for every call. They are reset after
	            // each edge list so the next list starts from zero.
	            IMapper<Node, int> outgoingEdgeCount = W3.ArrayMappers.CreateNodeMapper(new int[layoutGraph.Nodes.Count]);
	            IMapper<Node, int> incommingEdgeCount = W3.ArrayMappers.CreateNodeMapper(new int[layoutGraph.Nodes.Count]);
	            IMapper<Node, bool> usedNode = W3.ArrayMappers.CreateNodeMapper(new bool[layoutGraph.Nodes.Count]);

	            // May be null; every edge then counts as undirected.
	            IMapper<Edge, double?> edgeDirectedness = layoutGraph.Context.GetItemData(LayoutKeys.EdgeDirectednessDataKey);

	            foreach (YList<Edge> bucket1 in edgesWithEqualEndpoints)
	            {
	                if (bucket1.Count >= minimumSize)
	                {
	                    YList<Node> triangleCandidateNodes = new YList<Node>();
	                    int degreeNodesSum = 0;
	                    int directedEdgeCount = 0;
	                    // Every candidate node must share this parent, taken from the first edge's
	                    // source.
	                    Node cellGroup = grouping.GetParent(bucket1.First.Source);

	                    bool valid = true;
	                    foreach (Edge edge in bucket1)
	                    {
	                        if (edgeDirectedness != null)
	                        {
	                            // A missing directedness value is read as 0, which counts as
	                            // undirected.
	                            if (edgeDirectedness[edge].GetValueOrDefault() != 0)
	                            {
	                                directedEdgeCount++;
	                            }
	                        }

	                        Node node1 = edge.Source;
	                        // Both counters are zero only the first time a node is seen, so each
	                        // node is added to the list and its degree summed exactly once.
	                        if (outgoingEdgeCount[node1] + incommingEdgeCount[node1] == 0)
	                        {
	                            triangleCandidateNodes.Add(node1);
	                            degreeNodesSum += node1.Degree;
	                            // A node is rejected when it has a different parent, is not
	                            // allowed in substructures, or was already used by an earlier
	                            // accepted ring.
	                            if (grouping.GetParent(node1) != cellGroup || !IsAllowedInSubstructure(node1) ||
	                                usedNode[node1])
	                            {
	                                valid = false;
	                                break;
	                            }
	                        }
	                        outgoingEdgeCount[node1] = outgoingEdgeCount[node1] + 1;

	                        Node node2 = edge.Target;
	                        // An edge whose endpoints lie in different cells rejects the whole
	                        // edge list.
	                        if (!AreInSameCell(node1, node2))
	                        {
	                            valid = false;
	                            break;
	                        }

	                        if (outgoingEdgeCount[node2] + incommingEdgeCount[node2] == 0)
	                        {
	                            triangleCandidateNodes.Add(node2);
	                            degreeNodesSum += node2.Degree;
	                            if (grouping.GetParent(node2) != cellGroup || !IsAllowedInSubstructure(node2) ||
	                                usedNode[node2])
	                            {
	                                valid = false;
	                                break;
	                            }
	                        }
	                        incommingEdgeCount[node2] = incommingEdgeCount[node2] + 1;
	                    }

	                    /* now found candidates must be checked if they are really applicable */
	                    if (valid && triangleCandidateNodes.Count == bucket1.Count)
	                    {
	                        // Ring edges account for two degree per node, so at most two extra
	                        // edge ends may leave the ring. Example: 5 nodes with a degree sum of
	                        // 12 gives 12 - 10 = 2, which passes; a degree sum of 13 fails.
	                        if ((degreeNodesSum - 2*triangleCandidateNodes.Count <= 2))
	                        {
	                            // The edges must be all undirected or all directed; a mix rejects
	                            // the candidate.
	                            if (directedEdgeCount == 0 || directedEdgeCount == bucket1.Count)
	                            {
	                                bool possiblePattern = true;
	                                // All candidates must give an equal getSubstructureType result, otherwise the
	                                // ring is not used.
	                                Object nodeHashSet = getSubstructureType(triangleCandidateNodes.First);
	                                foreach (Node node in triangleCandidateNodes)
	                                {
	                                    Object node1HashSet =
	                                        getSubstructureType(node);
	                                    if (!(nodeHashSet.Equals(node1HashSet)))
	                                    {
	                                        possiblePattern = false;
	                                        break;
	                                    }

	                                    if (directedEdgeCount == 0)
	                                    {
	                                        // In the undirected case, each node must touch exactly
	                                        // two edges of the list, in either direction.
	                                        if (outgoingEdgeCount[node] + incommingEdgeCount[node] != 2)
	                                        {
	                                            possiblePattern = false;
	                                            break;
	                                        }
	                                    }
	                                    else
	                                    {
	                                        // In the directed case, each node needs exactly one
	                                        // outgoing and one incoming edge, so the ring is
	                                        // consistently oriented.
	                                        if ((outgoingEdgeCount[node] != 1) || (incommingEdgeCount[node] != 1))
	                                        {
	                                            possiblePattern = false;
	                                            break;
	                                        }
	                                    }
	                                }

	                                if (possiblePattern)
	                                {
	                                    bucket.Add(new igoy(triangleCandidateNodes, layoutGraph, algorithm));

	                                    // Marking the nodes as used makes any later edge list
	                                    // containing one of them fail the check above.
	                                    foreach (Node node1 in triangleCandidateNodes)
	                                    {
	                                        usedNode[node1] = true;
	                                    }
	                                }
	                            }
	                        }
	                    }

	                    // Runs for every candidate list, accepted or not, including after a break.
	                    // Each node whose counters changed was added to the list first, so all
	                    // counters return to zero.
	                    foreach (Node node1 in triangleCandidateNodes)
	                    {
	                        outgoingEdgeCount[node1] = 0;
	                        incommingEdgeCount[node1] = 0;
	                    }
	                }
	            }


	            /* unhide nodes */
	            hider.UnhideAll();

	            return bucket;
	        }
	    }

	    /// <summary>
	    /// Layout subgraph with circle style.
	    /// </summary>
	    internal class CircleSubstructureLayout : SubstructureLayoutBase
	        {
	            /// <summary>
	            /// Built once in the constructor with single-cycle partitioning and component
	            /// arrangement disabled.
	            /// </summary>
	            private readonly CircularLayout circularLayout;

	            internal CircleSubstructureLayout()
	            {
	                circularLayout = new CircularLayout();
	                circularLayout.PartitioningPolicy = PartitioningPolicy.SingleCycle;
	                circularLayout.ComponentLayout.Enabled = false;
	            }

	            [System.Runtime.CompilerServices.SpecialName]
	            public double Dgo4()
	            {
	                return minNodeDistance;
	            }

	            [System.Runtime.CompilerServices.SpecialName]
	            public void Ygoz(double a)
	            {
	                minNodeDistance = a;
	            }

	            private double minNodeDistance;

	            [System.Runtime.CompilerServices.SpecialName]
	            public bool wgGW()
	            {
	                return organicStyle;
	            }

	            [System.Runtime.CompilerServices.SpecialName]
	            public void PgG2(bool a)
	            {
	                organicStyle = a;
	            }

	            private bool organicStyle;

	            /// <summary>
	            /// Distance and partition style are copied into the partition descriptor on every
	            /// call: Organic when wgGW() is true, Disk otherwise.
	            /// </summary>
	            protected internal override void jNDn(LayoutGraph layoutGraph)
	            {
	                circularLayout.PartitionDescriptor.MinimumNodeDistance = Dgo4();
	                circularLayout.PartitionDescriptor.Style = wgGW()
	                    ? PartitionStyle.Organic
	                    : PartitionStyle.Disk;
	                circularLayout.ApplyLayout(layoutGraph);
	            }
	        }

	    /// <summary>
	    /// Manages a group of edges that are adjacent to the same node.
	    /// </summary>
	    internal sealed class AdjacentEdgeGroup
	    {
	        /// <summary>
	        /// Compared by RouteEdgeGroups against SubstructureBase.CgiI; groups with that key get
	        /// no bends.
	        /// </summary>
	        private readonly object groupKey;
	        private readonly YList<Edge> edges;
	        /// <summary>
	        /// Kept parallel to edges: entry i is the far endpoint of edge i as seen from
	        /// referenceNode.
	        /// </summary>
	        private readonly YList<Node> oppositeNodes;
	        private readonly Node referenceNode;

	        internal AdjacentEdgeGroup(object key, Node node)
	        {
	            groupKey = key;
	            referenceNode = node;
	            edges = new YList<Edge>();
	            oppositeNodes = new YList<Node>();
	        }

	        internal object igGN()
	        {
	            return groupKey;
	        }

	        /// <summary>
	        /// Throws InvalidOperationException for an edge that touches neither endpoint's side at
	        /// referenceNode. Otherwise it appends the edge and its opposite node in the same
	        /// order.
	        /// </summary>
	        internal void cgGL(Edge edge)
	        {
	            if ((edge.Source != referenceNode) && (edge.Target != referenceNode))
	            {
	                throw new InvalidOperationException(
	                    "Edge cannot be added to group because it is not adjacent to refNode");
	            }
	            edges.Add(edge);
	            oppositeNodes.Add(edge.Opposite(referenceNode));
	        }

	        internal Node OgGm()
	        {
	            return referenceNode;
	        }

	        internal YList<Edge> kgGA()
	        {
	            return edges;
	        }

	        /// <summary>
	        /// The opposite nodes as an array, in the order their edges were added, as needed by
	        /// LayoutGeometry.GetNodeBounds.
	        /// </summary>
	        internal Node[] XgGE()
	        {
	            return oppositeNodes.ToArray();
	        }
	    }
}
