using System;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;

namespace W3
{
    /// <summary>
    /// A strategy which is responsible for subtree placement for the DoubleLayerSubtreePlacer
    /// </summary>
    internal sealed class DoubleLayerPlacementStrategy : FramedSubtreePlacerBase
    {
        internal RootAligner Ptb;
        internal bool Kt9;
        internal double vtK = 0.33;
        internal double lta = 20.0;

        /// <param name="modificationMatrix">passed to the super class (maybe <code>null</code>).</param>
        public DoubleLayerPlacementStrategy([CanBeNull] PlacerMatrix modificationMatrix = null)
           : base(modificationMatrix ?? PlacerMatrix.Identity)
        {
            Ptb = RootAligner.DoubleLayerInitial;
        }

        /// <inheritdoc/>
        protected override ParentConnectorDirection GetChildConnectorDirection([NotNull]Node child)
        {
            return ParentConnectorDirection.Up;
        }

        /// <inheritdoc/>
        [NotNull]
        protected override D0e PlaceSubtreeCore([NotNull]Node localRoot, ParentConnectorDirection parentconnectorDirection)
        {
            var result = L0g(localRoot);
            if (localRoot.OutDegree == 0)
            {
                RouteToParent(localRoot, parentconnectorDirection, result);
                return result;
            }
            //prepare leftmost child
            //prepare a border line the is horizontal and
            // passes through the annotations of the children's connectors
            var parentBorderLine = new BorderLine(0);
            //go through all NextOutEdge nodes
            var leftBorderLine = new BorderLine(0); //initial root bounds
            var verticalRootBorder = new BorderLine(leftBorderLine.MaxValue);
            result.e00(leftBorderLine, 0);
            result.w0f();
            double minY = Double.MaxValue;
            double rightMaxX = Double.MinValue;
            double rootConnectorY;
            // The caller guarantees at least one out-edge here, since leaves returned earlier.
            var firstEdge = localRoot.FirstOutEdge;
            Node child = firstEdge.Target;

            //first subtree
            //attach first child to the left of the root
            //move it such that it doesn't cut the right border of the root.
            var ttree = D07(child);
            ttree.n0n();
            ttree.m04(leftBorderLine, lta, false);
            //proceed to the bottom of the subtree's root node
            ttree.O0s(parentBorderLine, lta / 2);

            var edge = firstEdge;
            var shape1 = P0W(edge, ttree);
            shape1.N90(0);
            shape1.R53D();

            minY = Math.Min(minY, ttree.I0G());
            // Both trackers are fed the same I0G value.
            rightMaxX = Math.Max(rightMaxX, ttree.I0G());
            rootConnectorY = shape1.V53S().Y;
            ttree.n0n();
            ttree.VI7(parentBorderLine);
            ttree.XIX(verticalRootBorder);

            var prevSubtree = ttree;
            //go through nodes in order and attach two children to the left of
            //right border of previous subtree
            /*
             * place next two subtree with their inner sides together
             * now connect the two children with their root children the following way
             * - move them such that their bottom border is below parent's root
             * children.
             * - place the second child by moving it towards root's left border such that it
             * doesn't cut root's right border.
             * alternatively: move next tree towards the left border until the it
             * would intersect the right border of the sibling subtree.
             */
            var subtreeBorderDistance = this.lta * vtK;
            var leftSubtree = localRoot.FirstOutEdge;
            // Children are taken two at a time; the loop stops when no right partner remains,
            // leaving an odd last child unpaired.
            while (leftSubtree != null)
            {
                //create the children for left subtree
                var rightSubtree = leftSubtree.Next;
                if (rightSubtree == null)
                {
                    break;
                }
                var nextLeftSubtree = rightSubtree.Next;
                //left subtree follows
                var leftSubtreeShape = D07(rightSubtree.Target);

                D0e rightSubtreeShape = null;
                if (nextLeftSubtree != null)
                {
                    rightSubtreeShape = D07(nextLeftSubtree.Target);

                    rightSubtreeShape.m04(leftBorderLine, lta, false);
                }

                BorderLine borderLine;
                if (rightSubtreeShape == null)
                {
                    borderLine = new BorderLine(prevSubtree.s0i());
                }
                else {
                    borderLine = new BorderLine(Math.Max(prevSubtree.s0i(), rightSubtreeShape.s0i()));
                }

                leftSubtreeShape.m04(borderLine, subtreeBorderDistance, false); // Go on the top border slightly up
                //place the right subtree to the right of the left subtree
                double distanceToBorder = parentBorderLine.GetDistanceTo(leftSubtreeShape.E0P(Side.Left));
                double availableDistance = parentBorderLine.GetDistanceTo(new BorderLine(leftBorderLine.MaxValue, borderLine.MaxValue, leftSubtreeShape.I0G()));

                leftSubtreeShape.x0h(Math.Min(distanceToBorder, availableDistance) - lta / 2);

                parentBorderLine.SetMaxValue(leftBorderLine.MaxValue, borderLine.MaxValue, leftSubtreeShape.I0G());
                //update borders
                if (rightSubtreeShape != null)
                {
                    rightSubtreeShape.O0s(parentBorderLine, lta / 2);
                    var lshape = P0W(nextLeftSubtree, rightSubtreeShape);
                    lshape.N90(0);
                    lshape.R53D();

                    minY = Math.Min(minY, rightSubtreeShape.I0G());
                    rightMaxX = Math.Max(rightMaxX, rightSubtreeShape.I0G());
                    rightSubtreeShape.n0n();
                    rightSubtreeShape.VI7(parentBorderLine);
                    rightSubtreeShape.XIX(verticalRootBorder);
                    ttree.G09(rightSubtreeShape);
                }

                var rshape = P0W(rightSubtree, leftSubtreeShape);
                rshape.N90(0);
                rshape.R53D();

                minY = Math.Min(minY, leftSubtreeShape.I0G());
                rightMaxX = Math.Max(rightMaxX, leftSubtreeShape.I0G());
                leftSubtreeShape.n0n();
                leftSubtreeShape.XIX(verticalRootBorder);
                leftSubtreeShape.VI7(parentBorderLine);
                ttree.G09(leftSubtreeShape);

                //proceed
                leftSubtree = nextLeftSubtree;
                // When the pair had no second subtree prevSubtree becomes null, and the loop then
                // stops because rightSubtree is null on the next turn.
                prevSubtree = rightSubtreeShape;

            }
            //place the root 
            if (TreeLayout.HasCriticalOutEdge(localRoot, S0Y))
            {
                RootAligner.CriticalEdge.AlignRoot(result, M0R, lta);
            }
            else {
                Ptb.AlignRootAndPorts(result, M0R, this.lta / 2,Kt9, S0Y);
            }
            minY = Math.Min(minY, result.c0J());
            rightMaxX = Math.Max(rightMaxX, result.k0w());

            var rootBorderLine = new BorderLine(minY, rightMaxX, rootConnectorY);

            result.AIE(rootBorderLine);
            result.G09(ttree);

            RouteToParent(localRoot, parentconnectorDirection,result);
            return result;
        }

        private void RouteToParent([NotNull]Node node, ParentConnectorDirection parentPreference,[NotNull]D0e result)
        {
            OrthogonalBoundedRoute.TwoShapeRoute nodeShape = e02(node, result);
            result.n0n();
            // A node with no incoming edge needs no route to a parent.
            if (node.FirstInEdge == null)
            {
                return;
            }
            //move the root 
            var portCandidate = z0X(node);
            // Each branch adds bends around the node depending on the side of its port candidate,
            // so the stem leaves toward the requested parent direction.
            switch (parentPreference)
            {
                case ParentConnectorDirection.Up:  //north
                    if (portCandidate.Side == PortSides.Right)
                    { //top right
                        nodeShape.a9h(0, true);
                    }
                    else if (portCandidate.Side == PortSides.Bottom)
                    {       //bottom
                        nodeShape.h96(0, true);
                        nodeShape.a9h(0, true);
                    }
                    else if (portCandidate.Side == PortSides.Left)
                    {  // top left
                        nodeShape.E9F(0, true);
                    }
                    nodeShape.N90(1);
                    break;
                case ParentConnectorDirection.Right: //east
                    // A leaf whose port already faces the parent side needs no extra bends.
                    if (node.OutDegree != 0 || !portCandidate.IsOnSide(PortSides.Right))
                    { //left of
                        if (portCandidate.IsOnSide(PortSides.Top))
                        { //left of
                            nodeShape.s9I(0, true);
                        }
                        else if (portCandidate.Side == PortSides.Right)
                        { //top right
                            nodeShape.a9h(0, true);
                            nodeShape.s9I(0, true);
                        }
                        else if (portCandidate.Side == PortSides.Bottom)
                        { //     bottom
                            nodeShape.h96(0, true);
                            nodeShape.a9h(0, true);
                            nodeShape.s9I(0, true);
                        }
                        else if (portCandidate.Side == PortSides.Left)
                        { // top left
                            nodeShape.E9F(0, true);
                            nodeShape.s9I(1, true);
                        }
                    }
                    nodeShape.N9k(1);
                    break;
                case ParentConnectorDirection.Down: //south
                    if (node.OutDegree != 0 || !portCandidate.IsOnSide(PortSides.Bottom))
                    {
                        if (portCandidate.IsOnSide(PortSides.Top))
                        { //left of
                            nodeShape.s9I(0, true);
                            nodeShape.E9F(1, true);
                        }
                        else if (portCandidate.Side == PortSides.Right)
                        { //top right
                            nodeShape.a9h(0, true);
                            nodeShape.s9I(0, true);
                            nodeShape.a9h(1, true);
                        }
                        else if (portCandidate.Side == PortSides.Bottom)
                        { //bottom
                            nodeShape.h96(0, true);
                            nodeShape.a9h(0, true);
                            nodeShape.s9I(0, true);
                            nodeShape.a9h(1, true);
                        }
                        else if (portCandidate.Side == PortSides.Left)
                        { // top left
                            nodeShape.E9F(0, true);
                            nodeShape.s9I(0, true);
                            nodeShape.E9F(1, true);
                        }
                    }
                    nodeShape.l9s(1);
                    break;
                case ParentConnectorDirection.Left: //west
                    if (node.OutDegree != 0 || !portCandidate.IsOnSide(PortSides.Left))
                    {
                        if (portCandidate.Side == PortSides.Top)
                        { //left of
                            nodeShape.s9I(0, true);
                        }
                        else if (portCandidate.Side == PortSides.Right)
                        { //top right
                            nodeShape.a9h(0, true);
                            nodeShape.s9I(0, true);
                        }
                        else if (portCandidate.Side == PortSides.Bottom)
                        { //bottom
                            nodeShape.h96(0, true);
                            nodeShape.E9F(0, true);
                            nodeShape.s9I(0, true);
                        }
                        else if (portCandidate.IsOnSide(PortSides.Left))
                        { // top left
                            nodeShape.E9F(0, true);
                            nodeShape.s9I(0, true);
                        }
                    }
                    nodeShape.A9p(1);
                    break;
            }
            result.n0n();
        }
    }
}
