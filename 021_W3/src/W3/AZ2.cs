/*
 * Places a tree node's subtree: its children are laid out side by side in edge order against a
 * shared baseline, then the root is aligned over them and each child edge is given a bend point.
 * PlaceSubtreeCore drives this, using IsRightOfChild and CountRightChildren to sort edges by which
 * side of the child the port is on, and ends with AdjustParentConnector for the edge from the
 * parent. The fields are set from outside and read during each placement. Only KZN values from 0
 * to 1 turn on baseline alignment of the children.
 */
using System;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
namespace W3
{
    sealed class AZ2 : FramedSubtreePlacerBase
    {
        /// <summary>
        /// Root aligner used unless the node has a critical out-edge, in which case the
        /// CriticalEdge aligner is used.
        /// </summary>
        internal FramedSubtreePlacerBase.RootAligner BZy = FramedSubtreePlacerBase.RootAligner.AlignedInitial;
        /// <summary>
        /// Spacing used for gaps between children, baseline distance and root alignment.
        /// </summary>
        internal double rZE = 20d;
        /// <summary>
        /// Fraction of a child's core box height to align on; the default of -1 is outside 0..1, so
        /// HasAlignment is false.
        /// </summary>
        internal double KZN = -1d;
        /// <summary>
        /// Vertical step between staggered bends; staggering happens only when this is positive and
        /// JZm is set.
        /// </summary>
        internal double SZL;
        internal bool JZm;
        internal bool yZA;

        public AZ2() : base(null)
        {
        }

        /// <summary>
        /// Every child's connector to this node is placed with the Up direction.
        /// </summary>
        protected override zaldaNia.Layout.Tree.ParentConnectorDirection GetChildConnectorDirection([NotNull] zaldaNia.Layout.Graph.Node child) => zaldaNia.Layout.Tree.ParentConnectorDirection.Up;

        [NotNull]
        protected override D0e PlaceSubtreeCore([NotNull] zaldaNia.Layout.Graph.Node localRoot, zaldaNia.Layout.Tree.ParentConnectorDirection direction)
        {
            // A leaf has no children to place, so only the connector from its parent is adjusted.
            D0e shape = L0g(localRoot);
            if (localRoot.OutDegree == 0)
            {
                AdjustParentConnector(localRoot, direction, shape);
                return shape;
            }
            // The root shape is shifted by the negated s0i value, with the spacing added to the
            // shift when JZm is set.
            if (JZm)
                shape.b0q(-(shape.s0i() + rZE));
            else
                shape.b0q(-shape.s0i());
            double maxChildBaselineDist = 0;
            // Finds the largest gap between a child's alignment point and its d0T value. Example:
            // KZN 0.5, MinY 10, Height 40, d0T 5 gives |10 + 20 - 5| = 25, so the baseline sits at
            // 25 + 20 = 45.
            if (HasAlignment())
            {
                foreach (zaldaNia.Layout.Graph.Node child in localRoot.Successors)
                {
                    D0e childShape = new D0e(j01, subtreeShapeProvider[child]);
                    zaldaNia.Layout.Tree.TreeLayout.SubtreeShape.CoreBox bounds = childShape.C0o();
                    double d = System.Math.Abs(((bounds.MinY + KZN * bounds.Height) - childShape.d0T()));
                    maxChildBaselineDist = System.Math.Max(maxChildBaselineDist, d);
                }
            }
            zaldaNia.Layout.BorderLine rightBorder = null;
            // The baseline spans the whole x range, so every child is placed against the same
            // height.
            zaldaNia.Layout.BorderLine baseline = new BorderLine(double.MinValue, double.MaxValue, maxChildBaselineDist + rZE);
            D0e firstChild = null;
            D0e lastChild = null;
            foreach (zaldaNia.Layout.Graph.Edge edge in localRoot.OutEdges)
            {
                zaldaNia.Layout.Graph.Node target = edge.Target;
                D0e childShape = D07(target);
                if (firstChild == null)
                {
                    firstChild = childShape;
                }
                lastChild = childShape;
                double alignmentOffset = 0;
                if (HasAlignment())
                {
                    zaldaNia.Layout.Tree.TreeLayout.SubtreeShape.CoreBox childBounds = childShape.C0o();
                    // Signed form of the gap used above, so each child's alignment point lands on
                    // the shared baseline.
                    alignmentOffset = ((childBounds.Height * KZN) + (childBounds.MinY - childShape.d0T()));
                }
                childShape.m04(baseline, -alignmentOffset, false);
                double childTop = childShape.s0Q();
                // Sets the child's left border to its I0G value from 0 down to its top.
                childShape.E0P(zaldaNia.Layout.Side.Left).SetMinValue(0, childTop, childShape.I0G());
                if (rightBorder == null)
                {
                    // The first child's right border becomes the running border, and the following
                    // steps change it in place.
                    rightBorder = childShape.E0P(zaldaNia.Layout.Side.Right);
                }
                // A copy is enlarged so that widening by the spacing does not change the running
                // border itself.
                BorderLine enlargedBorder = rightBorder.CreateCopy(false, false);
                enlargedBorder.Enlarge(rZE, rZE, true);
                childShape.O0s(enlargedBorder, rZE);
                double childX = childShape.I0G();
                // The running border is extended to this child's I0G value over its height and
                // passed to the child before the next child is placed against it.
                rightBorder.SetMaxValue(0, childTop, childX);
                childShape.VI7(rightBorder);
                childShape.w0f();
            }

            if (zaldaNia.Layout.Tree.TreeLayout.HasCriticalOutEdge(localRoot, S0Y))
                FramedSubtreePlacerBase.RootAligner.CriticalEdge.AlignRoot(shape, M0R, rZE);
            else
                BZy.AlignRootAndPorts(shape, M0R, rZE, yZA, S0Y);
            shape.w0f();


            // Staggered bends apply only when SZL is positive and JZm is set.
            bool specRoots = SZL > 0 && JZm;

            int rightChildren = CountRightChildren(localRoot);
            int specWay = localRoot.OutDegree - rightChildren;
            if (specRoots)
            {
                // Example: 5 children with 3 right of their ports and 2 others, SZL 10: shift = (3
                // - 1) * 10 = 20. The baseline then starts at -20, so the deepest staggered bend
                // ends at 0.
                double specShift = (System.Math.Max(specWay, rightChildren) - 1) * SZL;
                shape.b0q(-specShift);
                shape.w0f();
                // The baseline object is reused; this overwrites the child-placement height with
                // the bend start height.
                baseline.SetValue(double.MinValue, double.MaxValue, -specShift);
            }
            else
            {
                baseline.SetValue(double.MinValue, double.MaxValue, 0);
            }


            OrthogonalBoundedRoute.PointBound connectorPoint;
            if (JZm)
            {
                connectorPoint = new OrthogonalBoundedRoute.PointBound(new zaldaNia.Geometry.PointD(0, baseline.MaxValue));
            }
            else
            {
                // Without JZm, the shared bend sits half the root's OI1 height above the baseline.
                connectorPoint = new OrthogonalBoundedRoute.PointBound(new zaldaNia.Geometry.PointD(0, baseline.MaxValue - shape.OI1().Height / 2));
            }
            double baseY = baseline.MaxValue;
            int rightCount = 0;
            int specLasy = 0;
            // connect children and all edges of localRoots
            foreach (zaldaNia.Layout.Graph.Edge edge in localRoot.OutEdges)
            {
                zaldaNia.Layout.Graph.Node target = edge.Target;
                D0e childShape = D07(target);
                // create poly line connections
                OrthogonalBoundedRoute.ChildEdgeRoute connector = P0W(edge, childShape);
                if (specRoots)
                {
                    if (IsRightOfChild(edge))
                    {
                        // Right-side edges step down in edge order. With baseY -20 and SZL 10,
                        // three such edges get -20, -10 and 0.
                        connector.s9H(new OrthogonalBoundedRoute.PointBound(new zaldaNia.Geometry.PointD(0, baseY + rightCount * SZL)));
                        rightCount++;
                    }
                    else
                    {
                        // The counter is incremented first, so the first other-side edge gets the
                        // deepest step. With specWay 2 and SZL 10, the edges get baseY + 10, then
                        // baseY.
                        specLasy++;
                        connector.s9H(new OrthogonalBoundedRoute.PointBound(new zaldaNia.Geometry.PointD(0, baseY + ((specWay - specLasy) * SZL))));
                    }
                }
                else
                {
                    connector.s9H(connectorPoint);
                }

                connector.N90(1);
                connector.A9p(0);
                connector.u53w();
            }

            shape.gIY(M0R);

            if (firstChild != null)
            {
                // Border from the leftmost to the rightmost of the root edges and the outer
                // children's I0G values, at the first child's top.
                zaldaNia.Layout.BorderLine offBor = new BorderLine(System.Math.Min(shape.c0J(), firstChild.I0G()), System.Math.Max(shape.k0w(), lastChild.I0G()), firstChild.s0Q());
                shape.AIE(offBor);
            }



            AdjustParentConnector(localRoot, direction, shape);
            return shape;
        }

        /// <summary>
        /// An edge counts as right when its source port x is greater than the child's I0G value;
        /// the child's shape is fetched again on each call.
        /// </summary>
        bool IsRightOfChild(zaldaNia.Layout.Graph.Edge edge)
        {
            zaldaNia.Layout.Graph.Node target = edge.Target;
            D0e childShape = D07(target);
            return edge.SourcePortLocation.X > childShape.I0G();
        }
        int CountRightChildren(zaldaNia.Layout.Graph.Node node)
        {
            int ret = 0;
            foreach (zaldaNia.Layout.Graph.Edge edge in node.OutEdges)
            {
                if (IsRightOfChild(edge)) ret++;
            }
            return ret;
        }
        /// <summary>
        /// True only for KZN in the closed range 0 to 1.
        /// </summary>
        bool HasAlignment() => KZN >= 0 && KZN <= 1;

        void AdjustParentConnector(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Tree.ParentConnectorDirection direction, D0e shape)
        {
            // A node with no incoming edge has no parent connector to adjust.
            if (node.FirstInEdge == null)
            {
                return;
            }

            LayoutPortCandidate candidate = z0X(node);

            OrthogonalBoundedRoute.TwoShapeRoute connector = e02(node, shape);
            // For each direction, the port candidate's side selects the connector calls. Sides not
            // matched get no extra call, for example Up with a Top port or Left with a Left port.
            // Each direction then ends with its own final connector call.
            switch (direction)
            {
                case ParentConnectorDirection.Up:
                    if (candidate.Side == PortSides.Right)
                    {
                        connector.a9h(0, true);
                    }
                    else if (candidate.Side == PortSides.Bottom)
                    {
                        connector.h96(0, true);
                        connector.E9F(0, true);
                    }
                    else if (candidate.Side == PortSides.Left)
                    {
                        connector.E9F(0, true);
                    }

                    connector.N90(1);
                    break;
                case ParentConnectorDirection.Right:
                    // Here the Top case is tested with IsOnSide before the exact-side checks, so
                    // it is checked first.
                    if (candidate.IsOnSide(PortSides.Top))
                    {
                        connector.s9I(1, true);
                    }
                    else if (candidate.Side == PortSides.Right)
                    {
                        connector.a9h(0, true);
                        connector.s9I(1, true);
                    }
                    else if (candidate.Side == PortSides.Bottom)
                    {
                        connector.h96(0, true);
                        connector.E9F(0, true);
                        connector.s9I(1, true);
                    }
                    else if (candidate.Side == PortSides.Left)
                    {
                        connector.E9F(0, true);
                        connector.s9I(1, true);
                    }

                    connector.N9k(1);
                    break;
                case ParentConnectorDirection.Down:
                    if (candidate.Side == PortSides.Top)
                    {
                        connector.s9I(0, true);
                        connector.E9F(1, true);
                    }
                    else if (candidate.Side == PortSides.Right)
                    {
                        connector.a9h(0, true);
                        connector.s9I(0, true);
                        connector.E9F(1, true);
                    }
                    else if (candidate.Side == PortSides.Bottom)
                    {
                        connector.h96(0, true);
                        connector.E9F(1, true);
                    }
                    else if (candidate.IsOnSide(PortSides.Left))
                    {
                        connector.E9F(1, true);
                    }

                    connector.l9s(1);
                    break;
                case ParentConnectorDirection.Left:
                    if (candidate.Side == PortSides.Top)
                    {
                        connector.s9I(0, true);
                    }
                    else if (candidate.Side == PortSides.Right)
                    {
                        connector.a9h(0, true);
                        connector.s9I(1, true);
                    }
                    else if (candidate.Side == PortSides.Bottom)
                    {
                        connector.h96(0, true);
                    }

                    connector.A9p(1);
                    break;
            }

            // Called once after every direction branch, including when no side matched.
            shape.n0n();
        }
    }
}
