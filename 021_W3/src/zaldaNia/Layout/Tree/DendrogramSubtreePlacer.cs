/*
 * Places a node's children side by side in one row below the node and joins their edges into a
 * shared horizontal stem, giving a dendrogram-like shape. Each child subtree is first moved
 * vertically against a border line at 0. It is then moved horizontally against the merged right
 * borders of the children placed before it, using MinimumSubtreeDistance as the gap. The root is
 * then centred over its critical child, or over the span of all children, and lifted
 * MinimumRootDistance above the topmost child. A final pass adds stem points to every child edge,
 * merges each child shape into the root's shape and, when the node has a parent, adds points for
 * the requested parent direction.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tree
{
    public class DendrogramSubtreePlacer : IFromSketchSubtreePlacer
    {
        private double  minimumSubtreeDistance = 30.0;
        private double minimumRootDistance = 30.0;

        public DendrogramSubtreePlacer()
        {
        }

        /// <summary>
        /// The distance between the bottom node border and its connection with child nodes
        /// </summary>
        public double MinimumRootDistance
        {
            get { return minimumRootDistance; }
            set {
                // Zero is allowed. A negative value throws ArgumentException without a message.
                if (value < 0.0 ){
                    throw new ArgumentException();
                }
                minimumRootDistance = value;
            }
        }

        /// <summary>
        /// Minimum distance between the left side and right side of adjacent nodes
        /// </summary>
        public double MinimumSubtreeDistance
        {
            get { return minimumSubtreeDistance; }
            set
            {
                if (value < 0.0)
                {
                    throw new ArgumentException();
                }
                minimumSubtreeDistance = value;
            }
        }

        /// <inheritdoc/>
        public void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
        {
            // Every child connects upward, whatever its position.
            for (Edge edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next)
            {
                Node target = edge.Target;
                connectorMap[target] = ParentConnectorDirection.Up;
            }
        }

        /// <inheritdoc/>
        [NotNull]
        public TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull]LayoutGraph graph, [NotNull]Node localRoot, ParentConnectorDirection parentConnectorDirection)
        {
            // A leaf returns its own node shape unchanged, with no routing added.
            var nodeSubtreeShape = nodeShapeProvider[localRoot];
            if (localRoot.OutDegree == 0)
            {
                return nodeSubtreeShape;
            }
            //move node up
            //Move child trees down
            var parentBorderLine = new BorderLine(0);
            var leftBorderLine = new BorderLine(0);
            var distance = this.minimumSubtreeDistance;
            var minY = double.MaxValue;
            double rootRootX;
            double leftMinX = double.MaxValue;
            double rightMaxX = double.MinValue;
            Edge rootChildStemEdge;
            double rootRootY;

            for (Edge childStemEdge = localRoot.FirstOutEdge; childStemEdge != null; childStemEdge = childStemEdge.Next)
            {
                //move node down and shift left side
                //determine its borders and move it right
                var child = childStemEdge.Target;
                // Old bends are removed so that only the target points added in the routing loop
                // end up on the edge.
                childStemEdge.ClearBends();
                var childSubtreeShape = subtreeShapeProvider[child];

                //move down
                double distanceToChild = childSubtreeShape.GetBorderLine(Side.Bottom).GetDistanceTo(parentBorderLine);
                childSubtreeShape.Move(0, distanceToChild);

                //and move right
                var childBorderBounds = childSubtreeShape.GetBorderLine(Side.Left).CreateCopy(false, false);
                // The copied left border is widened by the subtree distance, so the gap is
                // measured against an enlarged outline.
                childBorderBounds.Enlarge(distance, distance, false);
                double distanceToParent = leftBorderLine.GetDistanceTo(childBorderBounds);
                double availableDistance = childSubtreeShape.ConnectorX - leftBorderLine.MaxValue;
                // Traced: distanceToParent 50, availableDistance 80 and distance 30 give a move of
                // -(50 - 30) = -20, which shifts the child 20 units to the left. The smaller of
                // the two distances limits the move.
                childSubtreeShape.Move(-(Math.Min(distanceToParent, availableDistance) - distance), 0);

                //update left border
                leftBorderLine.MergeWithMax(childSubtreeShape.GetBorderLine(Side.Right));
                // Besides the child's right border, a border line ending at 20 with the child's
                // connector x as its value is merged in, so later children are kept clear of that
                // connector too.
                leftBorderLine.MergeWithMax(new BorderLine(double.MinValue, 20, childSubtreeShape.ConnectorX));

                //update root-root connection wise min y
                minY = Math.Min(minY, childSubtreeShape.MinY);

                //also remember some x-coordinates range of tree nodes
                var childBorder = childSubtreeShape.GetCoreBox();
                leftMinX = Math.Min(leftMinX, childBorder.MinX);
                rightMaxX = Math.Max(rightMaxX, childBorder.MaxX);
            }

            //position root
            rootChildStemEdge = TreeLayout.GetCriticalOutEdge(nodeSubtreeShape.GetRoot(), graph);
            if (rootChildStemEdge != null)
            {
                // A critical out edge fixes the root's x to that child's centre, overriding the
                // midpoint.
                rootRootX = rootChildStemEdge.Target.Layout.CenterX;
            }
            else {
                // Example: children spanning x 0 to 200 give a root x of 100.
                rootRootX = (leftMinX + rightMaxX) * 0.5;
            }
            rootRootY = localRoot.Layout.CenterX;
            var prevMaxY = nodeSubtreeShape.MaxY;
            // The horizontal part is the difference between the chosen x and the root's CenterX.
            // The vertical part puts the root's bottom MinimumRootDistance above the topmost
            // child. For example, minY 50, old maxY 40 and distance 30 give a move of -20, so the
            // new maxY is 20.
            nodeSubtreeShape.Move(rootRootX - rootRootY, minY - prevMaxY - MinimumRootDistance);

            // determine y-coordinate of the merged stem edge.
            var midY = minY - MinimumRootDistance * 0.5;

            // now route the stem edges
            // add points right below the child nodes and a bend for connecting to the subtree's root
            for (Edge childEdge = localRoot.FirstOutEdge; childEdge != null; childEdge = childEdge.Next)
            {
                var child = childEdge.Target;
                var childSubtreeShape = subtreeShapeProvider[child];


                // From the child's connector, the stem runs up to midY and then to the source
                // port's x at midY. With the example above, midY is 50 - 15 = 35, halfway between
                // the root at 20 and the children at 50.
                childSubtreeShape.AddLineSegment(childSubtreeShape.ConnectorX, childSubtreeShape.ConnectorY,
                        childSubtreeShape.ConnectorX, midY);

                childSubtreeShape.AddTargetPoint(childSubtreeShape.ConnectorX, midY);
                childSubtreeShape.AddLineSegment(childSubtreeShape.ConnectorX, childSubtreeShape.ConnectorY,
                        childEdge.SourcePortLocation.X, midY);
                childSubtreeShape.AddTargetPoint(childEdge.SourcePortLocation.X, midY);
                // Copies the collected target points onto the edge as its new bends.
                childSubtreeShape.AppendTargetPoints(childEdge);
                nodeSubtreeShape.MergeWith(childSubtreeShape);
            }

            // A root without incoming edges needs no parent connection, so no extra points are
            // added.
            if (localRoot.InDegree > 0)
            {
                switch (parentConnectorDirection)
                {
                    default:
                    case ParentConnectorDirection.None:
                    case ParentConnectorDirection.Up:
                    case ParentConnectorDirection.Any:
                        break;
                    case ParentConnectorDirection.Down:
                        // For Down, the route goes above the shape, around its left side and down
                        // to MaxY, each step offset by MinimumSubtreeDistance where applicable.
                        nodeSubtreeShape.AddTargetPoint(nodeSubtreeShape.ConnectorX, nodeSubtreeShape.MinY - MinimumSubtreeDistance);
                        nodeSubtreeShape.AddTargetPoint(nodeSubtreeShape.MinX - MinimumSubtreeDistance, nodeSubtreeShape.ConnectorY);
                        nodeSubtreeShape.AddTargetPoint(nodeSubtreeShape.ConnectorX, nodeSubtreeShape.MaxY);
                        nodeSubtreeShape.UpdateConnectorShape();
                        break;
                    case ParentConnectorDirection.Right:
                        // Right and Left add one point above the shape and then one at the
                        // matching side's extreme x.
                        nodeSubtreeShape.AddTargetPoint(nodeSubtreeShape.ConnectorX, nodeSubtreeShape.MinY - MinimumSubtreeDistance);
                        nodeSubtreeShape.AddTargetPoint(nodeSubtreeShape.MaxX, nodeSubtreeShape.ConnectorY);
                        nodeSubtreeShape.UpdateConnectorShape();
                        break;
                    case ParentConnectorDirection.Left:
                        nodeSubtreeShape.AddTargetPoint(nodeSubtreeShape.ConnectorX, nodeSubtreeShape.MinY - MinimumSubtreeDistance);
                        nodeSubtreeShape.AddTargetPoint(nodeSubtreeShape.MinX, nodeSubtreeShape.ConnectorY);
                        nodeSubtreeShape.UpdateConnectorShape();
                        break;
                }
            }
            return nodeSubtreeShape;
        }
        [zaldaNia.Annotations.CanBeNull]
        public virtual ISubtreePlacerProcessor CreateProcessor([NotNull]TreeLayout treeLayout, [NotNull]LayoutGraph graph, [NotNull]Node currentRoot)
        {
            // No preprocessing or postprocessing is needed, so the layout gets no processor for
            // this placer.
            return null;
        }

        [NotNull]
        public Comparison<Edge> CreateFromSketchComparison()
        {
            return W3.TreeRootHelpers.ByTargetPosition();
        }

    }
}
