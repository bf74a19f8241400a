/*
 * Places the children of one tree node side by side in a single row or column, then positions that
 * node relative to them and routes the edges from it to each child. PlaceSubtree keeps the two
 * shape mappers in fields for the length of one call. DoPlaceSubtree packs the child subtree
 * shapes against a zero-valued border line and moves the root shape according to the effective
 * root alignment. It can then line the root up with one port and moves the root again to make room
 * for the edge forks; only after that does it merge the children into the root's shape.
 * CalculateSlopedSourceEdgeLayout and CalculateSourceEdgeLayoutPath write the bends, while
 * WriteParentEdgeLayout stores target points on the returned shape for the edge entering the root,
 * which CalculateSourceEdgeLayoutPath appends when it routes an edge to that shape. The
 * orientation and reversed-order flag set by Transformation steer every geometric branch.
 */
namespace zaldaNia.Layout.Tree
{
    using System;
    using System.Collections.Generic;
    using zaldaNia.Annotations;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Geometry;
    using zaldaNia.Utils;

    /// <summary>
    /// A subtree placer used by <see cref="TreeLayout"/> to distribute an organizational tree among a single
    /// layer of descendants.
    /// </summary>
    public class SingleLayerSubtreePlacer : IFromSketchSubtreePlacer, ISubtreePlacer
    {
        /// <summary>
        /// Creates a new instance of <see cref="SingleLayerSubtreePlacer"/> with the given properties.
        /// </summary>
        /// <param name="transformation">The transformation specifies how (and if) the subtree will be transformed.</param>
        /// <param name="rootAlignment">The alignment of the local root node within a subtree.</param>
        /// <param name="edgeRoutingStyle">The routing style of all incident edges in a subtree.</param>
        /// <param name="verticalDistance">The minimal vertical distance in terms of units between the connector of
        /// a subtree and its target node.</param>
        /// <param name="horizontalDistance">The minimal horizontal distance in terms of units between the connector
        /// and the next subtree.</param>
        /// <param name="minFirstSegmentLength">The minimum distance from the node of a child subtree to the last
        /// routing point of the connecting edge.</param>
        /// <param name="minLastSegmentLength">The minimum distance from the parent node of a subtree to the first
        /// routing point of its connecting edge.</param>
        /// <param name="minSlope">The minimum slope in terms of the vertical gap between first and last segment divided
        /// by the horizontal gap for edges that emerge from a subtree and are not parallel to the horizontal distance
        /// of their endpoints.</param>
        /// <param name="minSlopeHeight">The minimum combined height of the first and last segment for edges that emerge
        /// from a subtree and are not parallel to the horizontal distance of their endpoints.</param>
        public SingleLayerSubtreePlacer(SubtreeTransform transformation = SubtreeTransform.None, 
                                            SingleLayerSubtreePlacerRootAlignment rootAlignment = SingleLayerSubtreePlacerRootAlignment.Center, 
                                            SingleLayerSubtreePlacerRoutingStyle edgeRoutingStyle = SingleLayerSubtreePlacerRoutingStyle.Orthogonal, 
                                            double verticalDistance = 20, double horizontalDistance = 20, 
                                            double minFirstSegmentLength = 20, double minLastSegmentLength = 20, 
                                            double minSlope = 0.1, double minSlopeHeight = 0)
        {
            // Every argument goes through its property setter, so the setters' checks apply here
            // too. Negative distances, an undefined routing style, an unknown transformation or a
            // root alignment outside the accepted range all throw ArgumentException from the
            // constructor.
            Transformation = transformation;
            RootAlignment = rootAlignment;
            EdgeRoutingStyle = edgeRoutingStyle;
            VerticalDistance = verticalDistance;
            HorizontalDistance = horizontalDistance;
            MinimumFirstSegmentLength = minFirstSegmentLength;
            MinimumLastSegmentLength = minLastSegmentLength;
            MinimumSlope = minSlope;
            MinimumSlopeHeight = minSlopeHeight;
        }

        /// <summary>
        /// The constructor always assigns RootAlignment, so this initializer is replaced before any
        /// placement happens. A new instance really starts with the constructor parameter's value,
        /// Center unless another is passed.
        /// </summary>
        private SingleLayerSubtreePlacerRootAlignment rootAlignment = SingleLayerSubtreePlacerRootAlignment.Left;
        /// <summary>
        /// Likewise replaced by the constructor through EdgeRoutingStyle.
        /// </summary>
        private SingleLayerSubtreePlacerRoutingStyle edgeRoutingStyle = SingleLayerSubtreePlacerRoutingStyle.Orthogonal;

        /// <summary>
        /// In top-to-bottom and bottom-to-top this is the gap between the root and the layer of
        /// children. In the left-to-right and right-to-left branches it is instead the gap between
        /// stacked siblings, and it is also the amount by which sibling borders are enlarged before
        /// packing.
        /// </summary>
        private double verticalDistance;
        /// <summary>
        /// In vertical orientations this is the gap between neighbouring siblings; in horizontal
        /// ones it is the gap between root and children. Halves and quarters of it size several
        /// detours in WriteParentEdgeLayout.
        /// </summary>
        private double horizontalDistance;

        /// <summary>
        /// DoPlaceSubtree turns this into edgeOffset, adding half a unit when it is positive, and
        /// uses that offset when placing the fork coordinates.
        /// </summary>
        private double minFirstSegmentLength;
        /// <summary>
        /// Used as the last segment length only when at least one child is not a root-edge subtree;
        /// otherwise the root-to-children gap is used in its place. WriteParentEdgeLayout also uses
        /// it as a lower bound for every detour it sizes with Math.Max.
        /// </summary>
        private double minLastSegmentLength;

        /// <summary>
        /// -1 lies outside the accepted range of 0 to 1, and the constructor does not set
        /// VerticalAlignment. Aligning children along a common line therefore stays off until the
        /// property gets a value in that range.
        /// </summary>
        private double verticalAlignment = -1;

        /// <summary>
        /// Multiplied by the largest port-to-fork offset to get the polyline slope height. The
        /// constructor overwrites this initializer through MinimumSlope.
        /// </summary>
        private double minSlope = 0.1;
        /// <summary>
        /// Lower bound for the slope height. It applies only in polyline style, and only when some
        /// port is offset from its child's fork.
        /// </summary>
        private double minSlopeHeight;

        /// <summary>
        /// Starts at 0 and the constructor does not set it, so channel spacing of edge groups is
        /// off by default. Even when positive, it needs orthogonal routing and a root alignment
        /// other than the two bus variants.
        /// </summary>
        private double minChannelSegmentDistance;

        /// <summary>
        /// Gets or sets the minimal distance gap between adjacent channel segments.
        /// </summary>
        /// <remarks>
        /// A value of <c>0</c> disables channel routing.
        /// </remarks>
        public double MinimumChannelSegmentDistance
        {
            get { return minChannelSegmentDistance; }
            set 
            {
                // A negative value is rejected before the field changes, so a failed set leaves
                // the previous distance in place.
                if(value < 0)
                {
                    throw new ArgumentException("Minimum channel segment distance must not be negative.");
                }
                minChannelSegmentDistance = value; 
            }
        }

        /// <summary>
        /// DoPlaceSubtree reads this right after moving the root by its alignment and before
        /// merging the children into the root's shape. At that point AlignRootToPorts shifts only
        /// the root.
        /// </summary>
        private bool alignPorts;

        /// <summary>
        /// Gets or sets whether subtrees are arranged so that the node ports are located on a common horizontal or
        /// vertical line.
        /// </summary>
        /// <value>
        /// Per default, this feature is disabled.
        /// </value>
        /// <value><c>true</c> if this is to arrange the subtrees so that the node ports are placed on a straight
        /// horizontal or vertical line; otherwise, <c>false</c>.
        /// </value>
        public bool AlignPorts
        {
            get { return alignPorts; }
            set { alignPorts = value; }
        }

        /// <summary>
        /// This implementation always returns <see langword="null"/> and the registered <see cref="TreeLayout"/> instance
        /// is supposed to provide a suitable <see cref="ISubtreePlacerProcessor"/> implementation.
        /// </summary>
        [CanBeNull]
        public virtual ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot)
        {
            return null;
        }

        /// <summary>
        /// Inclusive range check on the property value. 0 aligns children by the core-box edge that
        /// faces the root, 1 by the far edge and 0.5 by the centre. NaN fails both comparisons and
        /// so disables alignment as well.
        /// </summary>
        private bool IsValidVerticalAlignment()
        {
            return VerticalAlignment >= 0 && VerticalAlignment <= 1;
        }

        /// <summary>
        /// Places the subtree rooted at the given local root node.
        /// The returned <see cref="TreeLayout.SubtreeShape"/> should not intersect with the nodes of the subtree. But
        /// the shape may intersect with edges. The processing <see cref="TreeLayout"/> may perform such modifications even
        /// after the subtree has been placed by this placer instance.
        /// </summary>
        /// <param name="nodeShapeProvider">A mapper that can be used to access original node shapes.</param>
        /// <param name="subtreeShapeProvider">A mapper that can be used to access subtree shapes of children of the <paramref name="localRoot"/>.</param>
        /// <param name="graph">The complete graph to be used for layout purposes (this graph contains the subtree rooted at the localRoot node).</param>
        /// <param name="localRoot">The local root that represents the root of this subtree.</param>
        /// <param name="parentConnectorDirection">How the parent of the root node is connected to the root node.</param>
        /// <returns>The shape of the placed subtree.</returns>
        [NotNull]
        public TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection parentConnectorDirection)
        {
            // The mappers live in fields only for this call, read by GetSubtreeShape and
            // CreateDefaultSubtreeShape. The finally block clears them even when placement throws,
            // so those helpers work only inside PlaceSubtree, and two placements on one instance
            // must not overlap.
            subtreeLayoutProvider = subtreeShapeProvider;
            nodeLayoutProvider = nodeShapeProvider;

            try
            {
                return DoPlaceSubtree(localRoot, parentConnectorDirection, graph);
            }
            finally
            {
                subtreeLayoutProvider = null;
                nodeLayoutProvider = null;
            }
        }

        /// <summary>
        /// Mirrors the side-specific alignments when children are visited in reverse order (FlipX,
        /// Rotate180, RotateRightFlipY, RotateLeft): Left and Right swap, Leading and Trailing
        /// swap, and the two bus variants swap. Any other value, such as Center or Median, is
        /// symmetric and passes through unchanged. Example: Left with FlipX yields Right.
        /// </summary>
        private SingleLayerSubtreePlacerRootAlignment CalculateEffectiveRootAlignment()
        {
            if (!flipRoutingDirection)
            {
                return rootAlignment;
            }
            if (rootAlignment == SingleLayerSubtreePlacerRootAlignment.Left)
            {
                return SingleLayerSubtreePlacerRootAlignment.Right;
            }
            if (rootAlignment == SingleLayerSubtreePlacerRootAlignment.Leading)
            {
                return SingleLayerSubtreePlacerRootAlignment.Trailing;
            }
            if (rootAlignment == SingleLayerSubtreePlacerRootAlignment.LeadingOnBus)
            {
                return SingleLayerSubtreePlacerRootAlignment.TrailingOnBus;
            }
            if (rootAlignment == SingleLayerSubtreePlacerRootAlignment.Right)
            {
                return SingleLayerSubtreePlacerRootAlignment.Left;
            }
            if (rootAlignment == SingleLayerSubtreePlacerRootAlignment.Trailing)
            {
                return SingleLayerSubtreePlacerRootAlignment.Leading;
            }
            if (rootAlignment == SingleLayerSubtreePlacerRootAlignment.TrailingOnBus)
            {
                return SingleLayerSubtreePlacerRootAlignment.LeadingOnBus;
            }
            return rootAlignment;
        }

        /// <summary>
        /// Does the work of PlaceSubtree. A leaf returns its own node shape, changed only by the
        /// parent-edge step at the end. Otherwise each orientation branch runs in a fixed order:
        /// move the root beside the zero border line, optionally push that line for alignment, then
        /// pack each child against the line and against its predecessors. After that it moves the
        /// root by the alignment offset, optionally snaps it to a port and moves it again to make
        /// room for the forks. The children are merged only at the end, so every earlier Move
        /// affects the root alone.
        /// </summary>
        [NotNull]
        private TreeLayout.SubtreeShape DoPlaceSubtree([NotNull] Node localRoot, ParentConnectorDirection parentConnectorDirection, LayoutGraph graph)
        {
            TreeLayout.SubtreeShape resultSubtreeShape;

            NodeLayout nodeLayout = localRoot.Layout;
            // Calculate effective root alignment.
            SingleLayerSubtreePlacerRootAlignment effectiveRootAlignment = CalculateEffectiveRootAlignment();

            // A leaf has no children to place. Its default shape is returned after only the
            // parent-edge step at the end.
            if (localRoot.OutDegree == 0)
            {
                resultSubtreeShape = CreateDefaultSubtreeShape(localRoot);

            }
            else
            {
                // Example: minFirstSegmentLength 20 gives an edgeOffset of 20.5; a value of 0
                // leaves it at 0 with no extra half unit.
                double edgeOffset = minFirstSegmentLength + (minFirstSegmentLength > 0 ? 0.5 : 0);
                // Checks the configured rootAlignment rather than the effective one. Flipping maps
                // a bus alignment only to the other bus alignment, so the outcome is the same
                // either way.
                bool calculateEdgeGroupPositions = minChannelSegmentDistance > 0 && edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Orthogonal && rootAlignment != SingleLayerSubtreePlacerRootAlignment.LeadingOnBus && rootAlignment != SingleLayerSubtreePlacerRootAlignment.TrailingOnBus;

                // Size of the group of out edges that fail the group predicate. The fork
                // computation sets it and the routing loop at the end consumes it.
                int edgeGroupCountBefore = 0;

                // Accumulator for all child shapes. The first child's shape object becomes the
                // accumulator and later children are merged into it, so that shape is modified in
                // place.
                TreeLayout.SubtreeShape lastSubtreeShape = null;
                resultSubtreeShape = CreateDefaultSubtreeShape(localRoot);
                // The two fork coordinates give the bend positions of every orthogonal or polyline
                // edge along the axis between root and children. For other routing styles both
                // stay 0.
                double childForkCoordinate = 0;
                double rootForkCoordinate = 0;
                if (IsVertical())
                {
                    // The zero-valued line spanning the whole range is where the near edge of
                    // every child goes; all other positions in this branch are measured from it.
                    BorderLine verticalBorderLine = new BorderLine(double.MinValue, double.MaxValue, 0);
                    bool topToBottom = orientation == LayoutOrientation.TopToBottom;

                    // initialize vertical alignment
                    BorderLine lastHorizontalBorderLine = null;
                    double hubCoordinate = 0;

                    int currentChild = 0;
                    // Index of the middle child, or of the first of the two middle children. 5
                    // children give 2, 4 give 1, 2 give 0 and 1 gives 0.
                    int middleIndex = localRoot.OutDegree % 2 == 1 ? (localRoot.OutDegree - 1) / 2 : (localRoot.OutDegree / 2) - 1;
                    bool centerBetweenMidIndex = localRoot.OutDegree % 2 == 0;
                    // Moves the root to the side of the line away from the children, leaving
                    // verticalDistance as measured by the border lines' GetDistanceTo. In
                    // top-to-bottom the root ends up on the negative-y side.
                    if (topToBottom)
                    {
                        resultSubtreeShape.Move(0, resultSubtreeShape.GetBorderLine(Side.Bottom).GetDistanceTo(verticalBorderLine) - verticalDistance);
                    }
                    else
                    {
                        resultSubtreeShape.Move(0, -verticalBorderLine.GetDistanceTo(resultSubtreeShape.GetBorderLine(Side.Top)) + verticalDistance);
                    }

                    // align vertically
                    if (IsValidVerticalAlignment())
                    {
                        // Finds the largest distance from a child subtree's near edge to its
                        // alignment point inside the core box. Example, top-to-bottom with
                        // alignment 0.5: core MinY 10, height 40 and subtree MinY 0 give |10 + 20
                        // - 0| = 30. The line is then pushed that far toward the children, so no
                        // child's near edge crosses to the root's side of 0.
                        double maxOffsetFromCenter = 0;
                        foreach (Node node in localRoot.Successors)
                        {
                            TreeLayout.SubtreeShape subtreeShape = GetSubtreeShape(node);
                            TreeLayout.SubtreeShape.CoreBox nodeShape = subtreeShape.GetCoreBox();

                            double distance;
                            if (topToBottom)
                            {
                                distance = Math.Abs(nodeShape.MinY + verticalAlignment * nodeShape.Height - subtreeShape.MinY);
                            }
                            else
                            {
                                distance = Math.Abs(subtreeShape.MaxY - (nodeShape.MaxY - verticalAlignment * nodeShape.Height));
                            }
                            maxOffsetFromCenter = Math.Max(maxOffsetFromCenter, distance);
                        }

                        // The sign follows the side the children lie on: positive y for
                        // top-to-bottom, negative for bottom-to-top.
                        if (topToBottom)
                        {
                            verticalBorderLine.AddValueOffset(maxOffsetFromCenter);
                        }
                        else
                        {
                            verticalBorderLine.AddValueOffset(-maxOffsetFromCenter);
                        }
                    }
                    // The port extent starts at the root's centre and widens to include every
                    // source port's y. Only the bus alignments read it, through
                    // VerticalPortOffset.
                    double portMinY = localRoot.Layout.CenterY;
                    double portMaxY = portMinY;
                    // One entry per out edge, in the visiting order used below. The routing-style
                    // block later walks the edges in the same order and reads the entries by the
                    // same index, so the two loops must keep matching orders.
                    double[] hubForkCoordinates = new double[localRoot.OutDegree];

                    // for each child
                    {
                        // When the transformation flips, children are visited from the last out
                        // edge backwards; this is how the flipped transforms mirror the sibling
                        // order.
                        Edge outEdge = flipRoutingDirection ? localRoot.LastOutEdge : localRoot.FirstOutEdge;
                        while (outEdge != null)
                        {
                            TreeLayout.SubtreeShape subtreeShape = GetSubtreeShape(outEdge.Target);
                            PointD sourcePortLocation = outEdge.SourcePortLocation;
                            if (portMinY > sourcePortLocation.Y)
                            {
                                portMinY = sourcePortLocation.Y;
                            }
                            if (portMaxY < sourcePortLocation.Y)
                            {
                                portMaxY = sourcePortLocation.Y;
                            }

                            // Moves the child so that its alignment point lies on the border line;
                            // with alignment off the offset is 0 and the child's near edge touches
                            // the line. Example: with the line at 30, a child with offset 30 ends
                            // with its top at 0 and a child with offset 10 ends with its top at
                            // 20. Both alignment points are then at 30.
                            if (topToBottom)
                            {
                                double verticalAlignmentOffset = 0;
                                if (IsValidVerticalAlignment())
                                {
                                    TreeLayout.SubtreeShape.CoreBox nodeShape = subtreeShape.GetCoreBox();
                                    verticalAlignmentOffset = nodeShape.Height * verticalAlignment + (nodeShape.MinY - subtreeShape.MinY);
                                }
                                subtreeShape.Move(0, -verticalBorderLine.GetDistanceTo(subtreeShape.GetBorderLine(Side.Top))
                                        - verticalAlignmentOffset);
                            }
                            else
                            {
                                // Mirror of the top-to-bottom case. The offset is measured from
                                // the child's bottom, and the child is moved so that this
                                // bottom-side alignment point lies on the line.
                                double verticalAlignmentOffset = 0;
                                if (IsValidVerticalAlignment())
                                {
                                    TreeLayout.SubtreeShape.CoreBox nodeShape = subtreeShape.GetCoreBox();
                                    verticalAlignmentOffset = nodeShape.Height * verticalAlignment + (subtreeShape.MaxY - nodeShape.MaxY);
                                }

                                subtreeShape.Move(0, subtreeShape.GetBorderLine(Side.Bottom).GetDistanceTo(verticalBorderLine)
                                        + verticalAlignmentOffset);
                            }
                            // connect to parent shape
                            subtreeShape.AddLineSegment(subtreeShape.ConnectorX, subtreeShape.ConnectorY, subtreeShape
                                    .ConnectorX, 0);

                            // move in horizontal direction and resize
                            if (lastHorizontalBorderLine != null)
                            {
                                // Packs each later child beside the running right border of the
                                // children already placed. A copy of its left border, enlarged by
                                // verticalDistance, is measured against that border, and the child
                                // moves to sit horizontalDistance away. Working on a copy leaves
                                // the child's own border unchanged.
                                BorderLine copy = subtreeShape.GetBorderLine(Side.Left).CreateCopy(false, false);
                                copy.Enlarge(verticalDistance, verticalDistance, false);
                                subtreeShape.Move(-lastHorizontalBorderLine.GetDistanceTo(copy) + horizontalDistance, 0);
                                // The running border keeps the maximum over all placed children. A
                                // tall earlier child therefore still pushes later ones away, even
                                // when the child just before is narrow.
                                lastHorizontalBorderLine.MergeWithMax(subtreeShape.GetBorderLine(Side.Right));
                            }
                            else
                            {
                                // The first child stays at its aligned position, and its right
                                // border becomes the running border.
                                lastHorizontalBorderLine = subtreeShape.GetBorderLine(Side.Right);
                            }
                            // Recorded after the horizontal move. Children are not moved again in
                            // this method, so these values are still the children's connector
                            // positions when the edges are routed.
                            hubForkCoordinates[currentChild] = subtreeShape.ConnectorX;
                            if (lastSubtreeShape == null)
                            {
                                lastSubtreeShape = subtreeShape;
                            }
                            else
                            {
                                lastSubtreeShape.MergeWith(subtreeShape);
                            }

                            // Median hub: for an even count the connectors of the two middle
                            // children are averaged, e.g. connectors at 40 and 100 give 70. For an
                            // odd count the middle child's connector is used as is.
                            if (centerBetweenMidIndex)
                            {
                                if (currentChild == middleIndex)
                                {
                                    hubCoordinate = subtreeShape.ConnectorX;
                                }
                                else if (currentChild == middleIndex + 1)
                                {
                                    hubCoordinate += subtreeShape.ConnectorX;
                                    hubCoordinate *= 0.5;
                                }
                            }
                            else if (currentChild == middleIndex)
                            {
                                hubCoordinate = subtreeShape.ConnectorX;
                            }

                            // calculate target edge layout
                            CalculateTargetEdgeLayout(null, subtreeShape, outEdge);

                            outEdge = flipRoutingDirection ? outEdge.Previous : outEdge.Next;
                            currentChild++;

                        }

                        // align horizontally
                        TreeLayout.SubtreeShape.ExtendedBox localRootShape = resultSubtreeShape.GetExtendedBox();

                        // Three spans over all children: extended boxes, core boxes and connector
                        // positions. The root's extended box was read before any merge, so it
                        // still describes the root alone.
                        double horizontalMin = double.MaxValue;
                        double horizontalMax = double.MinValue;
                        double horizontalChannelMin = double.MaxValue;
                        double horizontalChannelMax = double.MinValue;
                        double childrenHorizontalMin = double.MaxValue;
                        double childrenHorizontalMax = double.MinValue;

                        bool hasNonRootEdge = false;
                        foreach (Node n in resultSubtreeShape.GetRoot().Successors)
                        {
                            TreeLayout.SubtreeShape shape = GetSubtreeShape(n);

                            TreeLayout.SubtreeShape.ExtendedBox nodeBounds = shape.GetExtendedBox();
                            horizontalMin = Math.Min(horizontalMin, nodeBounds.MinX);
                            horizontalMax = Math.Max(horizontalMax, nodeBounds.MaxX);

                            TreeLayout.SubtreeShape.CoreBox nodeShape = shape.GetCoreBox();
                            childrenHorizontalMin = Math.Min(childrenHorizontalMin, nodeShape.MinX);
                            childrenHorizontalMax = Math.Max(childrenHorizontalMax, nodeShape.MaxX);

                            horizontalChannelMin = Math.Min(horizontalChannelMin, shape.ConnectorX);
                            horizontalChannelMax = Math.Max(horizontalChannelMax, shape.ConnectorX);
                            // Becomes true as soon as one child is not a root-edge subtree. It
                            // decides below whether minLastSegmentLength or verticalDistance
                            // serves as the last segment length.
                            hasNonRootEdge |= !shape.IsRootEdgeSubtree();

                        }

                        double horizontalOffset;
                        double busOffset = 0;
                        // When TreeLayout reports a critical out edge, it overrides every
                        // alignment and the root is centred on that child's centre x.
                        Edge criticalEdge = TreeLayout.GetCriticalOutEdge(resultSubtreeShape.GetRoot(), graph);
                        if (criticalEdge != null)
                        {
                            horizontalOffset = criticalEdge.Target.Layout.CenterX - localRootShape.CenterX;
                        }
                        else
                        {
                            // Each offset is the target position minus the current position of the
                            // root's extended box. Example for Center: children spanning x 0 to
                            // 200 and a root box centred at 30 give 100 - 30 = 70.
                            switch (effectiveRootAlignment)
                            {
                                case SingleLayerSubtreePlacerRootAlignment.Center:
                                default:
                                    horizontalOffset = ((horizontalMin + horizontalMax) * 0.5) - localRootShape.CenterX;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.CenterOfPorts:
                                    horizontalOffset = ((horizontalChannelMin + horizontalChannelMax) * 0.5) - localRootShape.CenterX;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.CenterOfChildren:
                                    horizontalOffset = ((childrenHorizontalMin + childrenHorizontalMax) * 0.5) - localRootShape.CenterX;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Median:
                                    horizontalOffset = hubCoordinate - localRootShape.CenterX;
                                    break;
                                // Left and Right line up one edge of the root with the children's
                                // outer edge. Trailing and Leading place the whole root beyond the
                                // children's span, horizontalDistance past the right end or before
                                // the left end.
                                case SingleLayerSubtreePlacerRootAlignment.Left:
                                    horizontalOffset = horizontalMin - localRootShape.MinX;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Right:
                                    horizontalOffset = horizontalMax - localRootShape.MaxX;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Trailing:
                                    horizontalOffset = horizontalMax - localRootShape.MinX + horizontalDistance;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Leading:
                                    horizontalOffset = horizontalMin - localRootShape.MaxX - horizontalDistance;
                                    break;
                                // In the bus variants the root is also moved along y into the
                                // children's layer. Its left border, shifted by that same amount
                                // and enlarged, is measured against the children's right border.
                                // The root then sits beside the children at whichever of the two
                                // distances is larger, plus horizontalDistance.
                                case SingleLayerSubtreePlacerRootAlignment.TrailingOnBus:
                                {
                                    if (topToBottom)
                                    {
                                        // For orthogonal or polyline routing the base is the
                                        // negated root centre y. Example: centre y -50 and
                                        // verticalDistance 20 give 50 - 10 = 40 in top-to-bottom,
                                        // and 50 + 10 = 60 in bottom-to-top.
                                        busOffset = VerticalPortOffset(localRoot.Layout.CenterY, portMinY, portMaxY) - verticalDistance * 0.5;
                                    }
                                    else
                                    {
                                        busOffset = VerticalPortOffset(localRoot.Layout.CenterY, portMinY, portMaxY) + verticalDistance * 0.5;
                                    }
                                    BorderLine childrenBorderLine = lastSubtreeShape.GetBorderLine(Side.Right);
                                    BorderLine rootBorderLine = resultSubtreeShape.GetBorderLine(Side.Left).CreateCopy(false, false);
                                    rootBorderLine.AddPositionOffset(busOffset);
                                    rootBorderLine.Enlarge(verticalDistance, verticalDistance, false);
                                    horizontalOffset = Math.Max(horizontalMax - localRootShape.MinX, -childrenBorderLine.GetDistanceTo(rootBorderLine))
                                            + horizontalDistance;
                                    break;
                                }
                                // Mirror of TrailingOnBus. The root's right border is measured
                                // against the children's left border, the smaller offset is taken
                                // and horizontalDistance is subtracted, which puts the root to the
                                // left of the children.
                                case SingleLayerSubtreePlacerRootAlignment.LeadingOnBus:
                                {
                                    if (topToBottom)
                                    {
                                        busOffset = VerticalPortOffset(localRoot.Layout.CenterY, portMinY, portMaxY) - verticalDistance * 0.5;
                                    }
                                    else
                                    {
                                        busOffset = VerticalPortOffset(localRoot.Layout.CenterY, portMinY, portMaxY) + verticalDistance * 0.5;
                                    }
                                    BorderLine childrenBorderLine = lastSubtreeShape.GetBorderLine(Side.Left);
                                    BorderLine rootBorderLine = resultSubtreeShape.GetBorderLine(Side.Right).CreateCopy(false, false);
                                    rootBorderLine.AddPositionOffset(busOffset);
                                    rootBorderLine.Enlarge(verticalDistance, verticalDistance, true);
                                    horizontalOffset = Math.Min(horizontalMin - localRootShape.MaxX, rootBorderLine.GetDistanceTo(childrenBorderLine))
                                            - horizontalDistance;
                                    break;
                                }
                            }
                        }
                        // Moves only the root, since the children are merged later. busOffset is 0
                        // unless a bus alignment was chosen.
                        resultSubtreeShape.Move(horizontalOffset, busOffset);

                        if (alignPorts)
                        {
                            AlignRootToPorts(resultSubtreeShape);
                        }

                        // Only orthogonal and polyline edges get fork coordinates. For other
                        // styles both forks stay 0, the routing helpers ignore them, and the root
                        // keeps the distance it got from the first move.
                        bool polyline = edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Polyline;
                        if (edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Orthogonal || polyline)
                        {
                            currentChild = 0;
                            // Largest distance along x between a source port and the connector of
                            // the child it leads to. It sets how steep the polyline's middle
                            // segment must be.
                            double maxPortOffsetFromCenter = 0;
                            {
                                outEdge = flipRoutingDirection ? resultSubtreeShape.GetRoot().LastOutEdge : resultSubtreeShape.GetRoot().FirstOutEdge;
                                while (outEdge != null)
                                {
                                    // portY holds an x value here: the horizontal centre of the
                                    // root's current shape plus the port's x offset.
                                    double portY = (resultSubtreeShape.MinX + resultSubtreeShape.MaxX) * 0.5 + outEdge.SourcePortOffset.X;
                                    double forkCoordinate = hubForkCoordinates[currentChild];
                                    maxPortOffsetFromCenter = Math.Max(maxPortOffsetFromCenter, Math.Abs(portY - forkCoordinate));
                                    outEdge = flipRoutingDirection ? outEdge.Previous : outEdge.Next;
                                    currentChild++;
                                }
                            }

                            double slopeHeight = 0;
                            // Example: a largest offset of 100 with minSlope 0.1 and
                            // minSlopeHeight 0 gives a slope height of 10. Orthogonal routing
                            // gives 0, and so do ports that sit exactly over their children's
                            // connectors.
                            if (polyline && maxPortOffsetFromCenter > 0)
                            {
                                slopeHeight = Math.Max(maxPortOffsetFromCenter * minSlope, minSlopeHeight);
                            }
                            else
                            {
                                slopeHeight = 0;
                            }

                            double lastSegmentLength = hasNonRootEdge ? minLastSegmentLength : verticalDistance;
                            // The root must be far enough from the children to fit the first
                            // segment, the slope and the last segment. Example with the defaults
                            // and orthogonal routing: 0 + 20.5 + 20 = 40.5, and Max(20, 40.5) =
                            // 40.5.
                            double height = slopeHeight + edgeOffset + lastSegmentLength;

                            double minimumHubRootDistance = Math.Max(verticalDistance, height);
                            // Edges whose port lies right of their child's connector form one
                            // group, and the rest form the other; the larger group sets how many
                            // channels are reserved. Example: 5 children, 2 with the port to the
                            // right, channel distance 5: 40.5 + (1 + Max(2, 3)) * 5 = 60.5.
                            if (calculateEdgeGroupPositions)
                            {
                                int edgeGroupCount = CountFirstSegmentDirectionChanges(localRoot);
                                edgeGroupCountBefore = localRoot.OutDegree - edgeGroupCount;
                                minimumHubRootDistance += (1 + Math.Max(edgeGroupCount, edgeGroupCountBefore)) * minChannelSegmentDistance;
                            }


                            // Pulls the root further away so the gap grows from verticalDistance
                            // to minimumHubRootDistance, then places the forks between root and
                            // children. Trace with 40.5, lastSegmentLength 20, edgeOffset 20.5 and
                            // slope 0: minimumHubY = -40.5 + Min(20.5, Max(20.25, 20.5)) = -20.
                            // maximumHubY = -Min(20, Max(20.25, 20)) = -20, so both forks sit at y
                            // = -20, 20 from the children's line.
                            if (topToBottom)
                            {
                                resultSubtreeShape.Move(0, -minimumHubRootDistance + verticalDistance);
                                double minimumHubY = -minimumHubRootDistance + Math.Min(minimumHubRootDistance - lastSegmentLength - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, edgeOffset));
                                double maximumHubY = -Math.Min(minimumHubRootDistance - edgeOffset - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, lastSegmentLength));
                                double optimalHubY = (minimumHubY + maximumHubY) * 0.5;
                                // The slope is split evenly around the midpoint: the root-side
                                // fork is half the slope height nearer the root, the child-side
                                // fork half nearer the children. With slope 10 and midpoint -20
                                // they are -25 and -15.
                                rootForkCoordinate = optimalHubY - slopeHeight * 0.5;
                                childForkCoordinate = optimalHubY + slopeHeight * 0.5;
                            }
                            else
                            {
                                // Mirror for bottom-to-top: the root moves toward positive y and
                                // the signs are reversed, so the root-side fork is the larger
                                // coordinate.
                                resultSubtreeShape.Move(0, minimumHubRootDistance - verticalDistance);
                                double maximumHubY = minimumHubRootDistance - Math.Min(minimumHubRootDistance - lastSegmentLength - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, edgeOffset));
                                double minimumHubY = Math.Min(minimumHubRootDistance - edgeOffset - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, lastSegmentLength));
                                double optimalHubY = (maximumHubY + minimumHubY) * 0.5;
                                rootForkCoordinate = optimalHubY + slopeHeight * 0.5;
                                childForkCoordinate = optimalHubY - slopeHeight * 0.5;
                            }
                        }
                        // From here on the children belong to the root's shape. Any later Move of
                        // the returned shape, including one made by a caller, carries the whole
                        // subtree.
                        resultSubtreeShape.MergeWith(lastSubtreeShape);
                    }
                }
                else
                {
                    // Same procedure as the vertical branch with x and y exchanged. Left-to-right
                    // corresponds to top-to-bottom, with the root at negative x and the children
                    // starting at x = 0, and right-to-left corresponds to bottom-to-top. Siblings
                    // are stacked vertically here, so the two spacing settings swap roles in most
                    // places.
                    bool rightToLeft = orientation == LayoutOrientation.RightToLeft;

                    BorderLine horizontalBorderLine = new BorderLine(double.MinValue, double.MaxValue, 0);

                    // initialize horizontal alignment
                    BorderLine lastVerticalBorderLine = null;
                    double hubCoordinate = 0;

                    int currentChild = 0;
                    int middleIndex = localRoot.OutDegree % 2 == 1 ? (localRoot.OutDegree - 1) / 2 : (localRoot.OutDegree / 2) - 1;
                    bool centerBetweenMidIndex = localRoot.OutDegree % 2 == 0;

                    // Places the root horizontalDistance from the zero line, on the side away from
                    // the children.
                    if (rightToLeft)
                    {
                        resultSubtreeShape.Move(-horizontalBorderLine.GetDistanceTo(resultSubtreeShape.GetBorderLine(Side.Left)) + horizontalDistance, 0);
                    }
                    else
                    {
                        resultSubtreeShape.Move(resultSubtreeShape.GetBorderLine(Side.Right).GetDistanceTo(horizontalBorderLine) - horizontalDistance, 0);
                    }

                    // align horizontally
                    if (IsValidVerticalAlignment())
                    {
                        // Same alignment search along x: the distance from a child's near edge to
                        // the point at VerticalAlignment of its core-box width.
                        double maxDistanceFromCenter = 0;
                        foreach (Node node in localRoot.Successors)
                        {
                            TreeLayout.SubtreeShape subtreeShape = GetSubtreeShape(node);
                            TreeLayout.SubtreeShape.CoreBox nodeShape = subtreeShape.GetCoreBox();

                            double distance;
                            if (!rightToLeft)
                            {
                                distance = Math.Abs(nodeShape.MinX + verticalAlignment * nodeShape.Width - subtreeShape.MinX);
                            }
                            else
                            {
                                distance = Math.Abs(subtreeShape.MaxX - (nodeShape.MaxX - verticalAlignment * nodeShape.Width));
                            }
                            maxDistanceFromCenter = Math.Max(maxDistanceFromCenter, distance);
                        }
                        if (rightToLeft)
                        {
                            horizontalBorderLine.AddValueOffset(-maxDistanceFromCenter);
                        }
                        else
                        {
                            horizontalBorderLine.AddValueOffset(maxDistanceFromCenter);
                        }
                    }

                    // Port extent along x. Only the bus alignments read it, through
                    // HorizontalPortOffset.
                    double portMinX = localRoot.Layout.CenterX;
                    double portMaxX = portMinX;
                    double[] hubForkCoordinates = new double[localRoot.OutDegree];

                    // for each child
                    {
                        Edge outEdge = flipRoutingDirection ? localRoot.LastOutEdge : localRoot.FirstOutEdge;
                        while (outEdge != null)
                        {
                            TreeLayout.SubtreeShape subtreeShape = GetSubtreeShape(outEdge.Target);
                            PointD sourcePortLocation = outEdge.SourcePortLocation;
                            if (portMinX > sourcePortLocation.X)
                            {
                                portMinX = sourcePortLocation.X;
                            }
                            if (portMaxX < sourcePortLocation.X)
                            {
                                portMaxX = sourcePortLocation.X;
                            }

                            // Moves each child so that its x alignment point lies on the line;
                            // with alignment off, its near edge touches the line.
                            if (rightToLeft)
                            {
                                double horizontalAlignmentOffset = 0;
                                if (IsValidVerticalAlignment())
                                {
                                    TreeLayout.SubtreeShape.CoreBox nodeShape = subtreeShape.GetCoreBox();
                                    horizontalAlignmentOffset = nodeShape.Width * verticalAlignment + (subtreeShape.MaxX - nodeShape.MaxX);
                                }
                                subtreeShape.Move(subtreeShape.GetBorderLine(Side.Right).GetDistanceTo(horizontalBorderLine)
                                        + horizontalAlignmentOffset, 0);
                            }
                            else
                            {
                                double horizontalAlignmentOffset = 0;
                                if (IsValidVerticalAlignment())
                                {
                                    TreeLayout.SubtreeShape.CoreBox nodeShape = subtreeShape.GetCoreBox();
                                    horizontalAlignmentOffset = nodeShape.Width * verticalAlignment + (nodeShape.MinX - subtreeShape.MinX);
                                }
                                subtreeShape.Move(-horizontalBorderLine.GetDistanceTo(subtreeShape.GetBorderLine(Side.Left))
                                        - horizontalAlignmentOffset, 0);
                            }

                            // connect to parent shape
                            subtreeShape.AddLineSegment(subtreeShape.ConnectorX, subtreeShape.ConnectorY, 0, subtreeShape
                                    .ConnectorY);

                            // move in vertical direction and resize
                            if (lastVerticalBorderLine != null)
                            {
                                // Stacks later children below the running bottom border. A copy of
                                // the child's top border, enlarged by verticalDistance, is
                                // measured against that border, and the child moves to sit
                                // verticalDistance below it.
                                BorderLine copy = subtreeShape.GetBorderLine(Side.Top).CreateCopy(false, false);
                                copy.Enlarge(verticalDistance, verticalDistance, false);
                                double distance = lastVerticalBorderLine.GetDistanceTo(copy);
                                subtreeShape.Move(0, -distance + verticalDistance);
                                lastVerticalBorderLine.MergeWithMax(subtreeShape.GetBorderLine(Side.Bottom));
                            }
                            else
                            {
                                lastVerticalBorderLine = subtreeShape.GetBorderLine(Side.Bottom);
                            }

                            // Recorded after stacking. The routing loop later uses this connector
                            // y as the child-side coordinate of the edge.
                            hubForkCoordinates[currentChild] = subtreeShape.ConnectorY;
                            if (lastSubtreeShape == null)
                            {
                                lastSubtreeShape = subtreeShape;
                            }
                            else
                            {
                                lastSubtreeShape.MergeWith(subtreeShape);
                            }

                            // Median hub along y, computed as in the vertical branch.
                            if (centerBetweenMidIndex)
                            {
                                if (currentChild == middleIndex)
                                {
                                    hubCoordinate = subtreeShape.ConnectorY;
                                }
                                else if (currentChild == middleIndex + 1)
                                {
                                    hubCoordinate += subtreeShape.ConnectorY;
                                    hubCoordinate *= 0.5;
                                }
                            }
                            else if (currentChild == middleIndex)
                            {
                                hubCoordinate = subtreeShape.ConnectorY;
                            }

                            // calculate target edge layout
                            CalculateTargetEdgeLayout(null, subtreeShape, outEdge);
                            outEdge = flipRoutingDirection ? outEdge.Previous : outEdge.Next;

                            currentChild++;
                        }

                        // align vertically
                        TreeLayout.SubtreeShape.ExtendedBox localRootShape = resultSubtreeShape.GetExtendedBox();

                        // Spans along y over extended boxes, core boxes and connectors. The root's
                        // extended box was read before any merge.
                        double verticalMin = double.MaxValue;
                        double verticalMax = double.MinValue;
                        double verticalChannelMin = double.MaxValue;
                        double verticalChannelMax = double.MinValue;
                        double childrenVerticalMin = double.MaxValue;
                        double childrenVerticalMax = double.MinValue;
                        bool hasNonRootEdge = false;
                        foreach (Node n in resultSubtreeShape.GetRoot().Successors)
                        {
                            TreeLayout.SubtreeShape shape = GetSubtreeShape(n);

                            TreeLayout.SubtreeShape.ExtendedBox nodeBounds = shape.GetExtendedBox();
                            verticalMin = Math.Min(verticalMin, nodeBounds.MinY);
                            verticalMax = Math.Max(verticalMax, nodeBounds.MaxY);

                            TreeLayout.SubtreeShape.CoreBox nodeShape = shape.GetCoreBox();
                            childrenVerticalMin = Math.Min(childrenVerticalMin, nodeShape.MinY);
                            childrenVerticalMax = Math.Max(childrenVerticalMax, nodeShape.MaxY);

                            verticalChannelMin = Math.Min(verticalChannelMin, shape.ConnectorY);
                            verticalChannelMax = Math.Max(verticalChannelMax, shape.ConnectorY);
                            hasNonRootEdge |= !shape.IsRootEdgeSubtree();
                        }

                        double busOffset = 0;
                        double verticalOffset;
                        // A critical edge overrides the alignment and centres the root on that
                        // child's centre y.
                        Edge criticalEdge = TreeLayout.GetCriticalOutEdge(resultSubtreeShape.GetRoot(), graph);
                        if (criticalEdge != null)
                        {
                            verticalOffset = criticalEdge.Target.Layout.CenterY - localRootShape.CenterY;
                        }
                        else
                        {
                            // Left and Right here line up the root with the top and bottom of the
                            // children's span. Trailing puts the root verticalDistance below that
                            // span and Leading verticalDistance above it.
                            switch (effectiveRootAlignment)
                            {
                                case SingleLayerSubtreePlacerRootAlignment.Center:
                                default:
                                    verticalOffset = ((verticalMax + verticalMin) * 0.5) - localRootShape.CenterY;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.CenterOfPorts:
                                    verticalOffset = ((verticalChannelMin + verticalChannelMax) * 0.5) - localRootShape.CenterY;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.CenterOfChildren:
                                    verticalOffset = ((childrenVerticalMin + childrenVerticalMax) * 0.5) - localRootShape.CenterY;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Median:
                                    verticalOffset = hubCoordinate - localRootShape.CenterY;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Left:
                                    verticalOffset = verticalMin - localRootShape.MinY;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Right:
                                    verticalOffset = verticalMax - localRootShape.MaxY;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Trailing:
                                    verticalOffset = verticalMax - localRootShape.MinY + verticalDistance;
                                    break;
                                case SingleLayerSubtreePlacerRootAlignment.Leading:
                                    verticalOffset = verticalMin - localRootShape.MaxY - verticalDistance;
                                    break;
                                // Bus variant along y: busOffset moves the root along x into the
                                // children's column. The root's top border is compared with the
                                // children's bottom border, which puts the root below them.
                                case SingleLayerSubtreePlacerRootAlignment.TrailingOnBus:
                                {
                                    if (!rightToLeft)
                                    {
                                        // For orthogonal and polyline routing HorizontalPortOffset
                                        // returns the negated root centre x. Half of
                                        // horizontalDistance is subtracted for left-to-right and
                                        // added for right-to-left.
                                        busOffset = HorizontalPortOffset(localRoot.Layout.CenterX, portMinX, portMaxX) - horizontalDistance * 0.5;
                                    }
                                    else
                                    {
                                        busOffset = HorizontalPortOffset(localRoot.Layout.CenterX, portMinX, portMaxX) + horizontalDistance * 0.5;
                                    }

                                    BorderLine childrenBorderLine = lastSubtreeShape.GetBorderLine(Side.Bottom);
                                    BorderLine rootBorderLine = resultSubtreeShape.GetBorderLine(Side.Top).CreateCopy(false, false);
                                    rootBorderLine.AddPositionOffset(busOffset);
                                    rootBorderLine.Enlarge(horizontalDistance, horizontalDistance, false);
                                    verticalOffset = Math.Max(verticalMax - localRootShape.MinY,
                                        -childrenBorderLine.GetDistanceTo(rootBorderLine)) + verticalDistance;
                                    break;
                                }
                                // Mirror of TrailingOnBus: the root's bottom border is compared
                                // with the children's top border, and the root ends
                                // verticalDistance above them.
                                case SingleLayerSubtreePlacerRootAlignment.LeadingOnBus:
                                {
                                    if (!rightToLeft)
                                    {
                                        busOffset = HorizontalPortOffset(localRoot.Layout.CenterX, portMinX, portMaxX) - horizontalDistance * 0.5;
                                    }
                                    else
                                    {
                                        busOffset = HorizontalPortOffset(localRoot.Layout.CenterX, portMinX, portMaxX) + horizontalDistance * 0.5;
                                    }
                                    BorderLine childrenBorderLine = lastSubtreeShape.GetBorderLine(Side.Top);
                                    BorderLine rootBorderLine = resultSubtreeShape.GetBorderLine(Side.Bottom).CreateCopy(false, false);
                                    rootBorderLine.AddPositionOffset(busOffset);
                                    rootBorderLine.Enlarge(horizontalDistance, horizontalDistance, true);
                                    verticalOffset = Math.Min(verticalMin - localRootShape.MaxY,
                                        rootBorderLine.GetDistanceTo(childrenBorderLine)) - verticalDistance;
                                    break;
                                }
                            }
                        }
                        // Moves only the root: along x by busOffset and along y by the alignment
                        // offset.
                        resultSubtreeShape.Move(busOffset, verticalOffset);

                        if (alignPorts)
                        {
                            AlignRootToPorts(resultSubtreeShape);
                        }

                        bool polyline = edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Polyline;
                        if (edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Orthogonal || polyline)
                        {
                            currentChild = 0;
                            double maxPortOffsetFromCenter = 0;
                            {
                                // Unlike the vertical branch, this port coordinate is the absolute
                                // y of the source port. It is compared with each child's connector
                                // y in the same order in which hubForkCoordinates was filled.
                                outEdge = flipRoutingDirection ? resultSubtreeShape.GetRoot().LastOutEdge : resultSubtreeShape.GetRoot().FirstOutEdge;
                                while (outEdge != null)
                                {
                                    double portX = outEdge.SourcePortLocation.Y;
                                    double forkCoordinate = hubForkCoordinates[currentChild];
                                    maxPortOffsetFromCenter = Math.Max(maxPortOffsetFromCenter, Math.Abs(portX - forkCoordinate));
                                    outEdge = flipRoutingDirection ? outEdge.Previous : outEdge.Next;
                                    currentChild++;
                                }
                            }

                            double slopeHeight = 0;
                            if (polyline && maxPortOffsetFromCenter > 0)
                            {
                                slopeHeight = Math.Max(maxPortOffsetFromCenter * minSlope, minSlopeHeight);
                            }
                            else
                            {
                                slopeHeight = 0;
                            }

                            // Depth along x needed for the first segment, the slope and the last
                            // segment; it is never less than horizontalDistance.
                            double lastSegmentLength = hasNonRootEdge ? minLastSegmentLength : horizontalDistance;
                            double width = slopeHeight + edgeOffset + lastSegmentLength;
                            double minimumHubRootDistance = Math.Max(horizontalDistance, width);
                            // In this orientation the channel space is only a lower bound.
                            // Example: 40.5 against 20 + Max(2, 3) * 5 = 35 leaves 40.5, whereas
                            // the vertical branch would add (1 + 3) * 5. The groups here split
                            // ports with a larger y than their child's connector from the rest.
                            if (calculateEdgeGroupPositions)
                            {
                                int edgeGroupCount = CountMatchingSourcePortCandidates(localRoot);
                                edgeGroupCountBefore = localRoot.OutDegree - edgeGroupCount;
                                minimumHubRootDistance = Math.Max(minimumHubRootDistance, horizontalDistance + (Math.Max(edgeGroupCount, edgeGroupCountBefore) * minChannelSegmentDistance));
                            }

                            // Left-to-right: the root moves to more negative x and the forks are
                            // placed between root and children as in the top-to-bottom trace. The
                            // names maximumHubX and minimumHubX are exchanged relative to that
                            // branch, which does not change their average.
                            if (!rightToLeft)
                            {
                                resultSubtreeShape.Move(-minimumHubRootDistance + horizontalDistance, 0);
                                double maximumHubX = -minimumHubRootDistance + Math.Min(minimumHubRootDistance - lastSegmentLength - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, edgeOffset));
                                double minimumHubX = -Math.Min(minimumHubRootDistance - edgeOffset - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, lastSegmentLength));
                                double optimalHubX = (minimumHubX + maximumHubX) * 0.5;
                                rootForkCoordinate = optimalHubX - slopeHeight * 0.5;
                                childForkCoordinate = optimalHubX + slopeHeight * 0.5;
                            }
                            else
                            {
                                // Right-to-left mirror: the root moves toward positive x and the
                                // root-side fork is the larger coordinate.
                                resultSubtreeShape.Move(minimumHubRootDistance - horizontalDistance, 0);
                                double maximumHubX = minimumHubRootDistance - Math.Min(minimumHubRootDistance - lastSegmentLength - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, edgeOffset));
                                double minimumHubX = Math.Min(minimumHubRootDistance - edgeOffset - slopeHeight, Math.Max((minimumHubRootDistance - slopeHeight) * 0.5, lastSegmentLength));
                                double optimalHubX = (minimumHubX + maximumHubX) * 0.5;
                                rootForkCoordinate = optimalHubX + slopeHeight * 0.5;
                                childForkCoordinate = optimalHubX - slopeHeight * 0.5;
                            }

                        }
                        // The children are merged into the root's shape only now, after all moves
                        // of the root.
                        resultSubtreeShape.MergeWith(lastSubtreeShape);
                    }
                }
                // Route the edges from the local root to its children.
                int localRootEdgeCount = 0;
                // Counters for the two channel groups. localRootEdgeCount counts edges that pass
                // the group predicate and choosenInEdgeCount counts the others, each in visiting
                // order.
                int choosenInEdgeCount = 0;
                // In bottom-to-top and right-to-left the root lies on the positive side of the
                // children. Negating the channel offsets there keeps them pointing from the root
                // toward the children in every orientation.
                bool runOrderedListForwards = orientation == LayoutOrientation.BottomToTop ||
                    orientation == LayoutOrientation.RightToLeft;
                // Walks the root's out edges in the same order as the placement loop.
                for (Edge inEdge = (flipRoutingDirection ? localRoot.LastOutEdge : localRoot.FirstOutEdge); inEdge != null;)
                {
                    TreeLayout.SubtreeShape subtreeShape = GetSubtreeShape(inEdge.Target);
                    if (calculateEdgeGroupPositions)
                    {
                        // The predicate is the one used to size the groups: port right of the
                        // child's connector in vertical orientations, port with a larger y than
                        // the connector in horizontal ones.
                        if (IsVertical() ? NeedsChannelPortAssignment(inEdge) : WritesTowardsHub(inEdge))
                        {
                            // Edges passing the predicate get offsets 0, d, 2d and so on, in
                            // visiting order.
                            double offset = localRootEdgeCount * minChannelSegmentDistance;
                            if (runOrderedListForwards)
                            {
                                offset *= -1;
                            }
                            CalculateSlopedSourceEdgeLayout(nodeLayout, subtreeShape, inEdge, childForkCoordinate + offset, rootForkCoordinate + offset);
                            localRootEdgeCount++;
                        }
                        else
                        {
                            // The counter is raised before use. With edgeGroupCountBefore 3 and
                            // channel distance 5, the other edges get (3 - 1) * 5 = 10, then 5,
                            // then 0.
                            choosenInEdgeCount++;
                            double offset = (edgeGroupCountBefore - choosenInEdgeCount) * minChannelSegmentDistance;
                            if (runOrderedListForwards)
                            {
                                offset *= -1;
                            }
                            CalculateSlopedSourceEdgeLayout(nodeLayout, subtreeShape, inEdge, childForkCoordinate + offset, rootForkCoordinate + offset);
                        }
                    }
                    else
                    {
                        // Without channels, every edge shares the same two fork coordinates.
                        CalculateSlopedSourceEdgeLayout(nodeLayout, subtreeShape, inEdge, childForkCoordinate, rootForkCoordinate);
                    }
                    // Adds the freshly routed edge to the shape, so its segments become part of
                    // the subtree outline.
                    resultSubtreeShape.AddEdgeSegments(graph, inEdge);
                    inEdge = flipRoutingDirection ? inEdge.Previous : inEdge.Next;
                }
            }

            // Only a node with an incoming edge gets parent-edge points, and the first in edge is
            // the one used.
            if (localRoot.FirstInEdge != null)
            {
                WriteParentEdgeLayout(localRoot, nodeLayout, resultSubtreeShape, localRoot.FirstInEdge, parentConnectorDirection);
            }
            return resultSubtreeShape;
        }

        /// <summary>
        /// Returns the shape already computed for the given child. It works only while PlaceSubtree
        /// has set the mapper field.
        /// </summary>
        [CanBeNull]
        private TreeLayout.SubtreeShape GetSubtreeShape([NotNull] Node node)
        {
            return subtreeLayoutProvider[node];
        }

        /// <summary>
        /// Returns the node's own shape from the node-shape mapper; DoPlaceSubtree starts every
        /// result from it.
        /// </summary>
        [CanBeNull]
        private TreeLayout.SubtreeShape CreateDefaultSubtreeShape([NotNull] Node node)
        {
            return nodeLayoutProvider[node];
        }

        /// <summary>
        /// Shifts the root's shape along the sibling axis so that one of its source ports lands on
        /// the connector of the child it leads to, which straightens that edge. The child is chosen
        /// by the effective alignment. For Center it is the child needing the smallest shift, for
        /// Median the middle child or the nearer of the two middle ones, and for Left and Right the
        /// first or last out edge's child. Other alignments leave the root in place.
        /// </summary>
        private void AlignRootToPorts(TreeLayout.SubtreeShape subtreeShape)
        {
            // Leaves a leaf unchanged, since every branch below needs at least one child.
            if (subtreeShape.GetRoot().OutDegree < 1)
            {
                return;
            }
            SingleLayerSubtreePlacerRootAlignment effectiveRootAlignment = CalculateEffectiveRootAlignment();
            if (IsVertical())
            {
                if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Center)
                {
                    // Example: children whose connectors lie 6 and -20 from their ports give a
                    // shift of 6, the smaller absolute difference. A shift of exactly 0 means a
                    // port already matches, and nothing moves.
                    double horizontalOffset = 0;
                    double maxDeviation = double.MaxValue;
                    foreach (Node node in subtreeShape.GetRoot().Successors)
                    {
                        TreeLayout.SubtreeShape childSubtreeShape = GetSubtreeShape(node);
                        double localPortX = node.FirstInEdge.SourcePortLocation.X;
                        double offsetX = childSubtreeShape.ConnectorX - localPortX;
                        if (Math.Abs(offsetX) < maxDeviation)
                        {
                            maxDeviation = Math.Abs(offsetX);
                            horizontalOffset = offsetX;
                        }
                    }
                    if (horizontalOffset != 0)
                    {
                        subtreeShape.Move(horizontalOffset, 0);
                        return;
                    }
                }
                else if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Median)
                {
                    Node localRootNode = subtreeShape.GetRoot();
                    // Picks the middle children by successor order, not by the flipped visiting
                    // order.
                    YList<Node> children = LinkedItemEnumerableExtensions.ToYList(localRootNode.Successors);
                    if (localRootNode.OutDegree % 2 == 1)
                    {
                        // Odd count, e.g. 5 children: Floor(2.5) = 2, the exact middle.
                        int middleIndex = (int)Math.Floor(localRootNode.OutDegree / 2.0);
                        Node target = children[middleIndex];
                        TreeLayout.SubtreeShape childlayout = GetSubtreeShape(target);
                        double localPortX = target.FirstInEdge.SourcePortLocation.X;
                        subtreeShape.Move(childlayout.ConnectorX - localPortX, 0);
                        return;
                    }
                    else
                    {
                        // Even count, e.g. 4 children: Floor(2) - 1 = 1. Children 1 and 2 are
                        // compared, and the smaller shift wins.
                        int middleIndex = (int)Math.Floor(localRootNode.OutDegree / 2.0) - 1;
                        Node target1 = children[middleIndex];
                        Node target2 = children[middleIndex + 1];
                        TreeLayout.SubtreeShape childlayout1 = GetSubtreeShape(target1);
                        TreeLayout.SubtreeShape childlayout2 = GetSubtreeShape(target2);
                        double localPortX1 = target1.FirstInEdge.SourcePortLocation.X;
                        double offsetX1 = childlayout1.ConnectorX - localPortX1;
                        double localPortX2 = target2.FirstInEdge.SourcePortLocation.X;
                        double offsetX2 = childlayout2.ConnectorX - localPortX2;
                        double horizontalOffset = Math.Abs(offsetX1) < Math.Abs(offsetX2) ? offsetX1 : offsetX2;
                        subtreeShape.Move(horizontalOffset, 0);
                        return;
                    }
                }
                else if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Left)
                {
                    // Left takes the child of the first out edge; the effective alignment has
                    // already been mirrored for flipped transforms.
                    Node target = subtreeShape.GetRoot().FirstOutEdge.Target;
                    TreeLayout.SubtreeShape childlayout = GetSubtreeShape(target);
                    double localPortX = target.FirstInEdge.SourcePortLocation.X;
                    subtreeShape.Move(childlayout.ConnectorX - localPortX, 0);
                    return;
                }
                else if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Right)
                {
                    Node target = subtreeShape.GetRoot().LastOutEdge.Target;
                    TreeLayout.SubtreeShape childlayout = GetSubtreeShape(target);
                    double localPortX = target.FirstInEdge.SourcePortLocation.X;
                    subtreeShape.Move(childlayout.ConnectorX - localPortX, 0);
                    return;
                }
            }
            else
            {
                // Same choices along y for the horizontal orientations.
                if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Center)
                {
                    double verticalOffset = 0;
                    double maxDeviation = double.MaxValue;
                    foreach (Node node in subtreeShape.GetRoot().Successors)
                    {
                        TreeLayout.SubtreeShape childSubtreeShape = GetSubtreeShape(node);
                        double localPortY = node.FirstInEdge.SourcePortLocation.Y;
                        double offsetY = childSubtreeShape.ConnectorY - localPortY;
                        if (Math.Abs(offsetY) < maxDeviation)
                        {
                            maxDeviation = Math.Abs(offsetY);
                            verticalOffset = offsetY;
                        }
                    }
                    if (verticalOffset != 0)
                    {
                        subtreeShape.Move(0, verticalOffset);
                        return;
                    }
                }
                else if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Median)
                {
                    Node localRootNode = subtreeShape.GetRoot();
                    YList<Node> children = LinkedItemEnumerableExtensions.ToYList(localRootNode.Successors);
                    if (localRootNode.OutDegree % 2 == 1)
                    {
                        int middleIndex = (int)Math.Floor(localRootNode.OutDegree / 2.0);
                        Node target = children[middleIndex];
                        TreeLayout.SubtreeShape childlayout = GetSubtreeShape(target);
                        double localPortY = target.FirstInEdge.SourcePortLocation.Y;
                        subtreeShape.Move(0, childlayout.ConnectorY - localPortY);
                        return;
                    }
                    else
                    {
                        int middleIndex = (int)Math.Floor(localRootNode.OutDegree / 2.0) - 1;
                        Node target1 = children[middleIndex];
                        Node target2 = children[middleIndex + 1];
                        TreeLayout.SubtreeShape childlayout1 = GetSubtreeShape(target1);
                        TreeLayout.SubtreeShape childlayout2 = GetSubtreeShape(target2);
                        double localPortY1 = target1.FirstInEdge.SourcePortLocation.Y;
                        double offsetY1 = childlayout1.ConnectorY - localPortY1;
                        double localPortY2 = target2.FirstInEdge.SourcePortLocation.Y;
                        double offsetY2 = childlayout2.ConnectorY - localPortY2;
                        double verticalOffset = Math.Abs(offsetY1) < Math.Abs(offsetY2) ? offsetY1 : offsetY2;
                        subtreeShape.Move(0, verticalOffset);
                        return;
                    }
                }
                else if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Left)
                {
                    Node target = subtreeShape.GetRoot().FirstOutEdge.Target;
                    TreeLayout.SubtreeShape childlayout = GetSubtreeShape(target);
                    double localPortY = target.FirstInEdge.SourcePortLocation.Y;
                    subtreeShape.Move(0, childlayout.ConnectorY - localPortY);
                    return;
                }
                else if (effectiveRootAlignment == SingleLayerSubtreePlacerRootAlignment.Right)
                {
                    Node target = subtreeShape.GetRoot().LastOutEdge.Target;
                    TreeLayout.SubtreeShape childlayout = GetSubtreeShape(target);
                    double localPortY = target.FirstInEdge.SourcePortLocation.Y;
                    subtreeShape.Move(0, childlayout.ConnectorY - localPortY);
                    return;
                }
            }
        }

        /// <summary>
        /// Group predicate for horizontal orientations: true when the edge's source port has a
        /// larger y than its child's connector. Equal values fall into the other group.
        /// </summary>
        private bool WritesTowardsHub(Edge edge)
        {
            Node target = edge.Target;
            TreeLayout.SubtreeShape layout = GetSubtreeShape(target);
            return edge.SourcePortLocation.Y > layout.ConnectorY;
        }

        /// <summary>
        /// Group predicate for vertical orientations: true when the source port lies strictly right
        /// of the child's connector x.
        /// </summary>
        private bool NeedsChannelPortAssignment(Edge edge)
        {
            Node target = edge.Target;
            TreeLayout.SubtreeShape layout = GetSubtreeShape(target);
            return edge.SourcePortLocation.X > layout.ConnectorX;
        }

        /// <summary>
        /// Size of the group passing NeedsChannelPortAssignment. The caller takes OutDegree minus
        /// this as the size of the other group.
        /// </summary>
        private int CountFirstSegmentDirectionChanges(Node node)
        {
            int count = 0;
            foreach (Edge edge in node.OutEdges)
            {
                if (NeedsChannelPortAssignment(edge))
                {
                    ++count;
                }
            }
            return count;
        }

        /// <summary>
        /// Same count using WritesTowardsHub, for horizontal orientations.
        /// </summary>
        private int CountMatchingSourcePortCandidates(Node node)
        {
            int count = 0;
            foreach (Edge edge in node.OutEdges)
            {
                if (WritesTowardsHub(edge))
                {
                    ++count;
                }
            }
            return count;
        }

        /// <summary>
        /// True for the two orientations in which the children form a row.
        /// </summary>
        private bool IsVertical()
        {
            return orientation == LayoutOrientation.TopToBottom ||
                    orientation == LayoutOrientation.BottomToTop;
        }

        /// <summary>
        /// Base of the bus offset in vertical orientations. Orthogonal and polyline routing always
        /// use the negated root centre. Other styles use the negated largest port y in
        /// top-to-bottom and the negated smallest in bottom-to-top. Example: ports at y 10 and 30,
        /// straight-line style, top-to-bottom give -30.
        /// </summary>
        private double VerticalPortOffset(double center, double min, double max)
        {
            if (edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Orthogonal || edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Polyline)
            {
                return -center;
            }
            LayoutOrientation transformation = orientation;
            if (transformation == LayoutOrientation.TopToBottom)
            {
                return -max;
            }
            else if (transformation == LayoutOrientation.BottomToTop)
            {
                return -min;
            }
            return -center;
        }

        /// <summary>
        /// Along x: right-to-left uses the negated smallest port x and left-to-right the negated
        /// largest, unless the style is orthogonal or polyline, which use the negated centre.
        /// </summary>
        private double HorizontalPortOffset(double center, double min, double max)
        {
            if (edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Orthogonal || edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Polyline)
            {
                return -center;
            }
            switch (orientation)
            {
                case LayoutOrientation.RightToLeft:
                    return -min;
                case LayoutOrientation.LeftToRight:
                    return -max;
                default:
                    return -center;
            }
        }


        /// <summary>
        /// Adds target points to the subtree shape for the incoming edge, according to orientation,
        /// connector direction and the side of the port candidate, then refreshes the connector
        /// shape. Directions None and Any return before anything is added or refreshed. Detours use
        /// the larger of a fraction of the spacing and minLastSegmentLength. Example:
        /// horizontalDistance 20 and minLastSegmentLength 5 give Max(5, 5) = 5 for a quarter and
        /// Max(10, 5) = 10 for a half.
        /// </summary>
        private void WriteParentEdgeLayout([NotNull] Node localRoot, [NotNull] NodeLayout rootLayout, [NotNull] TreeLayout.SubtreeShape subtreeShape, [NotNull] Edge parentEdge, ParentConnectorDirection parentConnectorDirection)
        {
            if (parentConnectorDirection == ParentConnectorDirection.None || parentConnectorDirection == ParentConnectorDirection.Any)
            {
                return;
            }
            // determine used port locations at the parent node
            LayoutPortCandidate port = W3.PortCandidateSupport.nUV(parentEdge.Graph).IUZ(parentEdge, true) ?? LayoutPortCandidate.CreateFree(PortSides.Any, 0, 1, null);

            // Right and bottom edges of the root's node layout, used as anchors for detours on
            // those sides.
            double rootLayoutMaxX = rootLayout.X + rootLayout.Width;
            double rootLayoutMaxY = rootLayout.Y + rootLayout.Height;
            double verticalDistanceHalf = verticalDistance * 0.5;
            double horizontalDistanceHalf = horizontalDistance * 0.5;
            double verticalDistanceFourth = verticalDistance * 0.25;
            double horizontalDistanceFourth = horizontalDistance * 0.25;
            // Each orientation handles the connector directions listed under it; a combination not
            // listed adds no points.
            switch (orientation)
            {
                case LayoutOrientation.RightToLeft:
                           // Right-to-left: Up and Left share one case. Left with a leaf whose
                           // port is on the left side needs just one point left of the node.
                           switch (parentConnectorDirection)
                        {
                            case ParentConnectorDirection.Up:
                            case ParentConnectorDirection.Left:
                                if (parentConnectorDirection == ParentConnectorDirection.Left && localRoot.OutDegree == 0 && port.IsOnSide(PortSides.Left))
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else
                                {
                                    // Right side: a point beyond the subtree's right edge at the
                                    // connector y.
                                    if (port.Side == PortSides.Right)
                                    {
                                        double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(subtreeShape.MaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    else if (port.Side == PortSides.Bottom)
                                    {
                                        // Bottom side: two points are added, one below the root at
                                        // the connector x and one right of the subtree at the
                                        // connector y.
                                        double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);

                                        subtreeShape.AddTargetPoint(subtreeShape.MaxX + horizontalDistanceHalf, subtreeShape.ConnectorY);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    else if (port.Side == PortSides.Left)
                                    {
                                        double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    // For Left the route also passes above the whole subtree, at
                                    // MinY minus half verticalDistance, or minus the larger detour
                                    // when the port is on top, and reaches the subtree's left
                                    // edge.
                                    if (parentConnectorDirection == ParentConnectorDirection.Left)
                                    {
                                        double xOffset = port.Side == PortSides.Top ? Math.Max(verticalDistanceHalf, minLastSegmentLength) : verticalDistanceHalf;
                                        subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, subtreeShape.MinY - xOffset);
                                        subtreeShape.AddTargetPoint(subtreeShape.MinX, subtreeShape.MinY - xOffset);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                }
                                break;
                            // Right: a single point above or below the root for a top or bottom
                            // port; for a left port, a point left of the root plus one above it.
                            case ParentConnectorDirection.Right:
                                if (port.Side == PortSides.Top)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Bottom)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Left)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalDistanceHalf);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                break;
                            // Down: a point right of the subtree, a pair above the root and right
                            // of the subtree for a top port, or a point left of the root for a
                            // left port.
                            case ParentConnectorDirection.Down:
                                if (port.Side == PortSides.Right)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.MaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Top)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);

                                    subtreeShape.AddTargetPoint(subtreeShape.MaxX + horizontalDistanceHalf, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Left)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                break;
                        }
                    break;
                // Left-to-right mirrors right-to-left, with the root's left and right sides
                // exchanged.
                case LayoutOrientation.LeftToRight:
                    switch (parentConnectorDirection)
                        {
                            case ParentConnectorDirection.Up:
                            case ParentConnectorDirection.Right:
                                // Right with a leaf whose port is on the right side needs just one
                                // point right of the node.
                                if (parentConnectorDirection == ParentConnectorDirection.Right && localRoot.OutDegree == 0 && port.IsOnSide(PortSides.Right))
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else
                                {
                                    if (port.Side == PortSides.Right)
                                    {
                                        double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    else if (port.Side == PortSides.Bottom)
                                    {
                                        double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);
                                        subtreeShape.AddTargetPoint(subtreeShape.MinX - horizontalDistanceHalf, subtreeShape.ConnectorY);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    else if (port.Side == PortSides.Left)
                                    {
                                        double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    // For Right the route passes above the whole subtree and ends
                                    // at its right edge.
                                    if (parentConnectorDirection == ParentConnectorDirection.Right)
                                    {
                                        double yOffset = port.Side == PortSides.Top ? Math.Max(verticalDistanceHalf, minLastSegmentLength) : verticalDistanceHalf;
                                        subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, subtreeShape.MinY - yOffset);
                                        subtreeShape.AddTargetPoint(subtreeShape.MaxX, subtreeShape.MinY - yOffset);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                }
                                break;
                            case ParentConnectorDirection.Left:
                                // Left: a single point above or below the root for a top or bottom
                                // port; for a right port, a point right of the root plus one above
                                // it.
                                if (port.Side == PortSides.Top)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Bottom)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Right)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalDistanceHalf);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                break;
                            case ParentConnectorDirection.Down:
                                // Down: detours on the right use the root's right edge, while the
                                // left-port detour is measured from the subtree's MinX.
                                if (port.Side == PortSides.Right)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Top)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);

                                    subtreeShape.AddTargetPoint(subtreeShape.MinX - horizontalDistanceHalf, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Left)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.MinX - horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                break;
                        }
                    break;
                // Top-to-bottom: vertical detours below the root use a quarter of
                // verticalDistance, and the other detours use half of the relevant distance.
                case LayoutOrientation.TopToBottom:
                    switch (parentConnectorDirection)
                    {
                        case ParentConnectorDirection.Up:
                            // Up: a point beside the root for a left or right port. A bottom port
                            // gets a point under the root and another left of the root.
                            if (port.Side == PortSides.Right)
                            {
                                double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                subtreeShape.SetCustomParentConnectorCoords(true);
                            }
                            else if (port.Side == PortSides.Bottom)
                            {
                                double verticalArcLength = Math.Max(minLastSegmentLength, verticalDistanceFourth);
                                subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);

                                subtreeShape.AddTargetPoint(rootLayout.X - horizontalDistanceHalf, subtreeShape.ConnectorY);
                                subtreeShape.SetCustomParentConnectorCoords(true);
                            }
                            else if (port.Side == PortSides.Left)
                            {
                                double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                subtreeShape.SetCustomParentConnectorCoords(true);
                            }
                            break;
                        case ParentConnectorDirection.Right:
                            // Right: a point above or below the root. A left port gets a point
                            // left of the root and then one above the whole subtree.
                            if (port.Side == PortSides.Top)
                            {
                                double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);
                                subtreeShape.SetCustomParentConnectorCoords(true);
                            }
                            else if (port.Side == PortSides.Bottom)
                            {
                                double verticalArcLength = Math.Max(verticalDistanceFourth, minLastSegmentLength);
                                subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);
                                subtreeShape.SetCustomParentConnectorCoords(true);
                            }
                            else if (port.Side == PortSides.Left)
                            {
                                double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, subtreeShape.MinY - verticalDistanceHalf);
                                subtreeShape.SetCustomParentConnectorCoords(true);
                            }
                            break;
                        case ParentConnectorDirection.Down:
                        case ParentConnectorDirection.Left:
                            // Down with a leaf whose port is on the bottom needs just one point
                            // under the node.
                            if (parentConnectorDirection == ParentConnectorDirection.Down && localRoot.OutDegree == 0 && port.IsOnSide(PortSides.Bottom))
                            {
                                double verticalArcLength = Math.Max(verticalDistanceFourth, minLastSegmentLength);
                                subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);
                                subtreeShape.SetCustomParentConnectorCoords(true);
                            }
                            else
                            {
                                if (port.Side == PortSides.Right)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, subtreeShape.MinY - verticalDistanceHalf);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Top)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Bottom)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                // For Down the route runs left of the whole subtree, from the
                                // connector y to the subtree's bottom edge. It uses half
                                // horizontalDistance, or the larger detour when the port is on the
                                // left.
                                if (parentConnectorDirection == ParentConnectorDirection.Down)
                                {
                                    double xOffset = port.Side == PortSides.Left ? Math.Max(horizontalDistanceHalf, minLastSegmentLength) : horizontalDistanceHalf;
                                    subtreeShape.AddTargetPoint(subtreeShape.MinX - xOffset, subtreeShape.ConnectorY);
                                    subtreeShape.AddTargetPoint(subtreeShape.MinX - xOffset, subtreeShape.MaxY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                            }
                            break;
                    }
                    break;
                // Bottom-to-top mirrors top-to-bottom vertically. Here most detours above the root
                // use a quarter of verticalDistance; the leaf shortcut for Up uses half.
                case LayoutOrientation.BottomToTop:
                    switch (parentConnectorDirection)
                        {
                            case ParentConnectorDirection.Down:
                                // Down: a point beside the root for a left or right port. A top
                                // port gets a point above the root and another left of the root.
                                if (port.Side == PortSides.Right)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Top)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);

                                    subtreeShape.AddTargetPoint(rootLayout.X - horizontalDistanceHalf, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Left)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                break;
                            case ParentConnectorDirection.Right:
                                // Right: for a bottom port the point is placed below the whole
                                // subtree, measured from its MaxY rather than the root's.
                                if (port.Side == PortSides.Top)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceFourth, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Bottom)
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, subtreeShape.MaxY + verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else if (port.Side == PortSides.Left)
                                {
                                    double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(rootLayout.X - horizontalArcLength, subtreeShape.ConnectorY);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, subtreeShape.MaxY + verticalDistanceHalf);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                break;
                            case ParentConnectorDirection.Up:
                            case ParentConnectorDirection.Left:
                                // Up with a leaf whose port is on top needs just one point above
                                // the node.
                                if (parentConnectorDirection == ParentConnectorDirection.Up && localRoot.OutDegree == 0 && port.IsOnSide(PortSides.Top))
                                {
                                    double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                    subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);
                                    subtreeShape.SetCustomParentConnectorCoords(true);
                                }
                                else
                                {
                                    if (port.Side == PortSides.Right)
                                    {
                                        double horizontalArcLength = Math.Max(horizontalDistanceHalf, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(rootLayoutMaxX + horizontalArcLength, subtreeShape.ConnectorY);
                                        subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, subtreeShape.MaxY + verticalDistanceHalf);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    else if (port.Side == PortSides.Top)
                                    {
                                        double verticalArcLength = Math.Max(verticalDistanceFourth, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayout.Y - verticalArcLength);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    else if (port.Side == PortSides.Bottom)
                                    {
                                        double verticalArcLength = Math.Max(verticalDistanceHalf, minLastSegmentLength);
                                        subtreeShape.AddTargetPoint(subtreeShape.ConnectorX, rootLayoutMaxY + verticalArcLength);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                    // For Up the route runs left of the whole subtree, from the
                                    // connector y up to the subtree's top edge.
                                    if (parentConnectorDirection == ParentConnectorDirection.Up)
                                    {
                                        double xOffset = port.Side == PortSides.Left ? Math.Max(horizontalDistanceHalf, minLastSegmentLength) : horizontalDistanceHalf;
                                        subtreeShape.AddTargetPoint(subtreeShape.MinX - xOffset, subtreeShape.ConnectorY);
                                        subtreeShape.AddTargetPoint(subtreeShape.MinX - xOffset, subtreeShape.MinY);
                                        subtreeShape.SetCustomParentConnectorCoords(true);
                                    }
                                }
                                break;
                        }
                    

                    break;
            }
            // Reached only when the direction is neither None nor Any, after all target points
            // have been added.
            subtreeShape.UpdateConnectorShape();
        }

        /// <summary>
        /// Calculates the edge layout for an incoming child edge.
        /// This method can be called for every child outgoing edge and calculates the route for the edge. It can be
        /// overwritten in order to calculate new edge positions. This version clears the bends of the edge.
        /// </summary>
        protected virtual void CalculateTargetEdgeLayout([CanBeNull] NodeLayout rootLayout, [NotNull] TreeLayout.SubtreeShape childShape, [NotNull] Edge edge)
        {
            // Runs for each child during placement, before any edge is routed. Because the
            // straight-line path adds no bends, clearing them here is what leaves straight-line
            // edges straight.
            edge.ClearBends();
        }

        /// <summary>
        /// Calculates the edge layout for an outgoing edge.
        /// </summary>
        protected virtual void CalculateSlopedSourceEdgeLayout([NotNull] NodeLayout rootLayout, [NotNull] TreeLayout.SubtreeShape childShape, [NotNull] Edge edge, double childForkCoordinate, double rootForkCoordinate)
        {
            // For styles other than orthogonal and polyline, CalculateSourceEdgeLayout runs first.
            // The path call after it starts by clearing bends, or returns at once for straight
            // lines, so the bends of the two passes do not pile up. A subclass adding bends in
            // CalculateSourceEdgeLayout therefore sees them replaced in orthogonal-at-root style.
            if (edgeRoutingStyle != SingleLayerSubtreePlacerRoutingStyle.Orthogonal && edgeRoutingStyle != SingleLayerSubtreePlacerRoutingStyle.Polyline)
            {
                CalculateSourceEdgeLayout(rootLayout, childShape, edge);
            }
            CalculateSourceEdgeLayoutPath(childShape, edge, childForkCoordinate, rootForkCoordinate);
        }
        /// <summary>
        /// Calculates the edge layout for an outgoing edge.
        /// </summary>
        protected virtual void CalculateSourceEdgeLayout([NotNull] NodeLayout rootLayout, [NotNull] TreeLayout.SubtreeShape childShape, [NotNull] Edge edge)
        {
            CalculateSourceEdgeLayoutPath(childShape, edge, 0, 0);
        }
        /// <summary>
        /// Writes the final bends. Straight-line style returns before clearing, so it keeps
        /// whatever bends the edge has and appends no target points.
        /// </summary>
        private void CalculateSourceEdgeLayoutPath(TreeLayout.SubtreeShape childShape, Edge edge, double childForkCoordinate, double rootForkCoordinate)
        {
            if (edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.StraightLine)
            {
                return;
            }

            edge.ClearBends();

            if (edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Orthogonal || edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.Polyline)
            {
                // Two bends per edge: one at the root-side fork level at the port's x and one at
                // the child-side fork level at the child's connector x. In orthogonal style the
                // two forks are equal, which gives a middle segment parallel to the sibling axis.
                // In polyline style they differ by the slope height, e.g. -25 and -15, so that
                // segment is sloped.
                PointD local = edge.SourcePortLocation;
                // Both vertical orientations share one formula, as do both horizontal ones; the
                // fork values already carry the orientation's sign.
                if (orientation == LayoutOrientation.BottomToTop)
                {
                    edge.AddBend(local.X, rootForkCoordinate, null, RelativePosition.After);
                    edge.AddBend(childShape.ConnectorX, childForkCoordinate, null, RelativePosition.After);
                }
                else if (orientation == LayoutOrientation.TopToBottom)
                {
                    edge.AddBend(local.X, rootForkCoordinate, null, RelativePosition.After);
                    edge.AddBend(childShape.ConnectorX, childForkCoordinate, null, RelativePosition.After);
                }
                else if (orientation == LayoutOrientation.RightToLeft)
                {
                    edge.AddBend(rootForkCoordinate, local.Y, null, RelativePosition.After);
                    edge.AddBend(childForkCoordinate, childShape.ConnectorY, null, RelativePosition.After);
                }
                else
                {
                    edge.AddBend(rootForkCoordinate, local.Y, null, RelativePosition.After);
                    edge.AddBend(childForkCoordinate, childShape.ConnectorY, null, RelativePosition.After);
                }
            }
            else if (edgeRoutingStyle == SingleLayerSubtreePlacerRoutingStyle.OrthogonalAtRoot)
            {
                // Orthogonal-at-root: a single bend at the child's connector x on the port's y.
                // The edge leaves the root along the sibling axis and then runs straight to the
                // child.
                PointD local = edge.SourcePortLocation;
                if (orientation == LayoutOrientation.BottomToTop)
                {
                    edge.AddBend(childShape.ConnectorX, local.Y, null, RelativePosition.After);
                }
                else if (orientation == LayoutOrientation.TopToBottom)
                {
                    edge.AddBend(childShape.ConnectorX, local.Y, null, RelativePosition.After);
                }
                else if (orientation == LayoutOrientation.RightToLeft)
                {
                    edge.AddBend(local.X, childShape.ConnectorY, null, RelativePosition.After);
                }
                else
                {
                    edge.AddBend(local.X, childShape.ConnectorY, null, RelativePosition.After);
                }
            }
            // Appends the target points stored on the child's shape, where WriteParentEdgeLayout
            // placed them when that child's subtree was placed.
            childShape.AppendTargetPoints(edge);
        }

        /// <summary>
        /// Gets or sets the <see cref="SubtreeTransform"/> used by this instance.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// If an unknown transformation is passed.
        /// </exception>
        public SubtreeTransform Transformation
        {
            set
            {
                // Each transform maps to an orientation plus a reversed-sibling-order flag. None
                // and FlipX give top-to-bottom, FlipY and Rotate180 give bottom-to-top,
                // RotateRight and RotateRightFlipY give right-to-left, and RotateLeftFlipY and
                // RotateLeft give left-to-right. The second of each pair sets the flag.
                placementTransformation = value;
                if (value == SubtreeTransform.None || value == SubtreeTransform.FlipX)
                {
                    orientation = LayoutOrientation.TopToBottom;
                    flipRoutingDirection = value == SubtreeTransform.FlipX;
                }
                else if (value == SubtreeTransform.FlipY || value == SubtreeTransform.Rotate180)
                {
                    orientation = LayoutOrientation.BottomToTop;
                    flipRoutingDirection = value == SubtreeTransform.Rotate180;
                }
                else if (value == SubtreeTransform.RotateRight || value == SubtreeTransform.RotateRightFlipY)
                {
                    orientation = LayoutOrientation.RightToLeft;
                    flipRoutingDirection = value == SubtreeTransform.RotateRightFlipY;
                }
                else if (value == SubtreeTransform.RotateLeftFlipY || value == SubtreeTransform.RotateLeft)
                {
                    orientation = LayoutOrientation.LeftToRight;
                    flipRoutingDirection = value == SubtreeTransform.RotateLeft;
                }
                else
                {
                    throw new ArgumentException();
                }
            }
            get
            {
                return placementTransformation;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SingleLayerSubtreePlacerRootAlignment"/> used by this instance.
        /// </summary>
        public SingleLayerSubtreePlacerRootAlignment RootAlignment
        {
            get { return rootAlignment; }
            set 
            { 
                // Accepts a value only if its underlying number lies from Leading through
                // CenterOfChildren inclusive, so the check depends on the declaration order of
                // SingleLayerSubtreePlacerRootAlignment.
                if (value < SingleLayerSubtreePlacerRootAlignment.Leading || value > SingleLayerSubtreePlacerRootAlignment.CenterOfChildren)
                {
                    throw new ArgumentException();
                }
                rootAlignment = value; 
            }
        }

        /// <summary>
        /// Gets or sets the relative vertical alignment of nodes.
        /// </summary>
        /// <remarks>
        /// Values outside the range from <c>0</c> to <c>1</c> disable the alignment.
        /// </remarks>
        public double VerticalAlignment
        {
            get { return verticalAlignment; }
            set
            {
                // No range check: out-of-range values are stored as given and disable alignment
                // through IsValidVerticalAlignment.
                verticalAlignment = value;
            }
        }

        /// <summary>
        /// Assigns to each child of the given local root the parent connector direction that corresponds to the
        /// orientation of this placer.
        /// </summary>
        public void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
        {
            // Every child receives the same value, the orientation cast to
            // ParentConnectorDirection, so the two enums must share numeric values. Visiting order
            // does not matter here.
            for (Edge e = localRoot.FirstOutEdge; e != null; e = e.Next)
            {
                Node child = e.Target;
                connectorMap[child] = (ParentConnectorDirection)orientation;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SingleLayerSubtreePlacerRoutingStyle"/> used by this instance.
        /// </summary>
        public SingleLayerSubtreePlacerRoutingStyle EdgeRoutingStyle
        {
            get { return edgeRoutingStyle; }
            set { 
                // Enum.IsDefined rejects numbers cast to the enum that no member declares.
                if (!Enum.IsDefined(typeof(SingleLayerSubtreePlacerRoutingStyle), value))
                {
                    throw new ArgumentException();
                }
                edgeRoutingStyle = value; 
            }
        }

        /// <summary>
        /// Gets or sets the minimal vertical distance.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// If a negative distance is passed.
        /// </exception>
        public double VerticalDistance
        {
            get { return verticalDistance; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("VerticalDistance must not be negative");
                }
                verticalDistance = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum length of the first segment of the routed edges.
        /// </summary>
        public double MinimumFirstSegmentLength
        {
            get { return minFirstSegmentLength; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Minimum first segment length must not be negative");
                }
                minFirstSegmentLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum length of the last segment of the routed edges.
        /// </summary>
        public double MinimumLastSegmentLength
        {
            get { return minLastSegmentLength; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Minimum last segment length must not be negative");
                }
                minLastSegmentLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum slope of the sloped segment of polyline edges, relative to the largest offset
        /// between a port and the fork coordinate of its child.
        /// </summary>
        /// <seealso cref="MinimumSlopeHeight"/>
        public double MinimumSlope
        {
            get { return minSlope; }
            // No validation; the value matters only in polyline style.
            set { minSlope = value; }
        }

        /// <summary>
        /// Gets or sets the minimum height of the slope segment.
        /// </summary>
        /// <seealso cref="MinimumSlope"/>
        public double MinimumSlopeHeight
        {
            get { return minSlopeHeight; }
            set { minSlopeHeight = value; }
        }

        /// <summary>
        /// Gets or sets the horizontal distance.
        /// </summary>
        /// <exception cref="ArgumentException">
        /// If a negative distance is passed.
        /// </exception>
        public double HorizontalDistance
        {
            get { return horizontalDistance; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("HorizontalDistance must not be negative");
                }
                horizontalDistance = value;
            }
        }

        /// <summary>
        /// Obtain a <see cref="Comparison{T}"/> that sorts child subtree roots based on
        /// their relative position.
        /// </summary>
        /// <returns>A <see cref="Comparison{T}"/> of <see cref="Edge"/> instances.</returns>
        [NotNull]
        public Comparison<Edge> CreateFromSketchComparison()
        {

            // Matches the visiting order of DoPlaceSubtree: ascending along the sibling axis, or
            // descending when the transformation reverses children. Vertical orientations compare
            // target centre x, the others centre y.
            if (flipRoutingDirection)
            {
                if (IsVertical())
                {
                    return descendingXComparer.Compare;
                }
                return descendingYComparer.Compare;
            }
            if (IsVertical())
            {
                return ascendingXComparer.Compare;
            }
            return ascendingYComparer.Compare;
        }

        /// <summary>
        /// Compares two edges by the centre of their target nodes along one axis; a Factor of -1
        /// reverses the result.
        /// </summary>
        internal sealed class PositionComparer : IComparer<Edge>
        {
            private readonly bool compareY;

            public int Factor { get; set; } = 1;

            internal PositionComparer(bool compareY)
            {
                this.compareY = compareY;
            }

            public int Compare(Edge a, Edge b)
            {
                int result = compareY ? W3.IEnumerableExtensions.Compare(a.Target.Layout.CenterY, b.Target.Layout.CenterY) : W3.IEnumerableExtensions.Compare(a.Target.Layout.CenterX, b.Target.Layout.CenterX);
                return Factor * result;
            }
        }

        /// <summary>
        /// Shared static instances, so CreateFromSketchComparison allocates no comparer; each
        /// Factor is set once here.
        /// </summary>
        private static readonly IComparer<Edge> ascendingYComparer = new PositionComparer(true);
        private static readonly IComparer<Edge> ascendingXComparer = new PositionComparer(false);
        private static readonly IComparer<Edge> descendingYComparer = new PositionComparer(true) { Factor = -1 };
        private static readonly IComparer<Edge> descendingXComparer = new PositionComparer(false) { Factor = -1 };

        /// <summary>
        /// Non-null only during PlaceSubtree, whose finally block resets both fields.
        /// </summary>
        private IMapper<Node, TreeLayout.SubtreeShape> subtreeLayoutProvider;
        private IMapper<Node, TreeLayout.SubtreeShape> nodeLayoutProvider;

        /// <summary>
        /// Creates a shallow copy of this instance by calling <see cref="object.MemberwiseClone"/>.
        /// </summary>
        [NotNull]
        public object Clone()
        {
            // The copy shares the two mapper fields, which are null outside PlaceSubtree. Every
            // other field is a number, flag or enum value.
            return MemberwiseClone();
        }

        /// <summary>
        /// Returned by the Transformation getter. Placement itself reads only orientation and
        /// flipRoutingDirection.
        /// </summary>
        private SubtreeTransform placementTransformation;
        private LayoutOrientation orientation;
        /// <summary>
        /// Set together with orientation by the Transformation setter. True means children are
        /// visited from the last out edge and side-specific alignments are mirrored.
        /// </summary>
        private bool flipRoutingDirection;

        internal LayoutOrientation GetTransformation()
        {
            return orientation;
        }

        /// <summary>
        /// Changes only orientation; placementTransformation and flipRoutingDirection keep their
        /// values, so Transformation may then report a transform that does not match the
        /// orientation.
        /// </summary>
        internal void SetTransformation(LayoutOrientation value)
        {
            if (Enum.IsDefined(typeof(LayoutOrientation), value))
            {
                orientation = value;
                return;
            }
            throw new ArgumentException();
        }
    }
}
