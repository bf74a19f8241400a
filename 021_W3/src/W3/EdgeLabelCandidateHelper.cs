/*
 * Generates weighted label candidate boxes for one edge label from the geometry of its path. RgFw
 * first decides which end bounds and which path points to test against. When one end node encloses
 * the other, it shrinks that end to a tiny box at its port. It then collects candidates in three
 * passes: at the start of the first segment, at the end of the last segment, and at evenly spaced
 * fractions along every segment. For each segment, GetPositionDescriptors picks sides, distances,
 * step factors and offsets, CreateLabelLayouts rotates one box per descriptor at the origin, and
 * PlaceLabel moves that box beside the segment. The end passes also route boxes through two static
 * DiscreteEdgeLabelCandidates instances whose Distance is rewritten on every use, so that state is
 * shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    ///   Helper class for the edge label candidate providers.
    /// </summary>
    internal sealed class EdgeLabelCandidateHelper
    {
        /// <summary>
        ///   A private object to prevent accidental instantiation of this class from outside.
        /// </summary>
        private EdgeLabelCandidateHelper()
        {
        }

        /// <summary>
        ///   Creates an edge geometry for testing the label geometry.
        /// </summary>
        private static Edge CreateTestEdge( EdgePathSnapshot edge, NodeLayout sourceLayout, NodeLayout targetLayout)
        {
            // Builds a new two-node LayoutGraph on each call, so the test edge carries the given
            // node sizes, centers, port offsets and bends in its own graph rather than in the
            // graph being labeled.
            LayoutGraph g = new LayoutGraph();
            Node source = g.CreateNode();
            Node target = g.CreateNode();
            source.Layout.SetSize( sourceLayout.Width, sourceLayout.Height );
            target.Layout.SetSize( targetLayout.Width, targetLayout.Height );
            source.Layout.SetCenter( sourceLayout.CenterX, sourceLayout.CenterY );
            target.Layout.SetCenter( targetLayout.CenterX, targetLayout.CenterY );
            Edge e = g.CreateEdge( source, target );
            // The offsets come from the snapshot, so a port offset that RgFw reset to
            // PointD.Origin at a nested end takes effect here.
            e.SourcePortOffset = edge.sourcePortOffset;
            e.TargetPortOffset = edge.targetPortOffset;
            // Bends are appended in snapshot order, which keeps the test path in the same sequence
            // as the owner's path.
            foreach ( PointD p in edge.bendLocations )
            {
                e.AddBend( p.X, p.Y );
            }
            return e;
        }

        /// <summary>
        /// Returns the discrete label position model for the source or the target end of the edge.
        /// </summary>
        private static DiscreteEdgeLabelCandidates GetDiscretePositionModel( bool forSource )
        {
            // Index 0 holds the source-end model and index 1 the target-end model; both are static
            // instances, so settings made on them in RgFw carry over to later calls.
            return DiscretePositionModels[forSource ? 0 : 1];
        }

        /// <summary>
        ///   Returns the preferred candidate descriptors of the specified label.
        /// </summary>
        internal static IList<LabelCandidate> RgFw(LayoutGraph graph, Edge owner, EdgeLabel label, bool testPlacement,
                                                   IMapper<Edge, double[]> edgeSegmentsDpKey)
        {
            // The three branches below fix edgeSourceLayout, edgeTargetLayout, their bounds and
            // the point list; everything after them works only with those values and with
            // checkEdge.
            NodeLayout sourceLayout = owner.Source.Layout;
            NodeLayout targetLayout = owner.Target.Layout;
            NodeLayout edgeSourceLayout;
            NodeLayout edgeTargetLayout;
            RectD sourceBounds;
            RectD targetBounds;
            PointD[] edgePoints;
            // checkEdge feeds CreateTestEdge for the end candidates; in the nested cases the port
            // offset of the shrunken end is reset below.
            EdgePathSnapshot checkEdge = owner.auxData.CreateSnapshot();
            List<LabelCandidate> result = new List<LabelCandidate>();

            // This case applies when the source node contains both the top-left and the
            // bottom-right corner of the target node, and every path segment's bounds touch the
            // source's slightly grown bounds. The source end is then replaced by a 0.001-wide
            // square on the source port, so distance checks against sourceBounds measure to the
            // port rather than to the enclosing node.
            if ( IsNodeInside( sourceLayout, targetLayout ) && IsGoodIntersection( sourceLayout, owner ) )
            {
                PointD sourcePortLocation = owner.SourcePortLocation;
                // Subtracting 5E-4, half of the 1E-3 size, centers the square on the port: a port
                // at (100, 50) gives a square from (99.9995, 49.9995) to (100.0005, 50.0005).
                edgeSourceLayout = new NodeLayout( sourcePortLocation.X - 5E-4, sourcePortLocation.Y - 5E-4, 1E-3, 1E-3 );
                sourceBounds = new RectD( edgeSourceLayout.X, edgeSourceLayout.Y, edgeSourceLayout.Width, edgeSourceLayout.Height );
                edgeTargetLayout = owner.Target.Layout;
                targetBounds = NodeMarginSupport.GetBoundsWithMargins(graph, owner.Target);
                // With the square centered on the port, a zero offset keeps the test edge's source
                // end at the port location.
                checkEdge.sourcePortOffset = PointD.Origin;
                // The nested cases take the owner's full path points, whereas the general case
                // below asks LayoutGeometry.GetVisiblePath for the points against both node
                // layouts.
                edgePoints = GraphPathHelpers.GetPathPoints(owner);
            }
            else if ( IsNodeInside( targetLayout, sourceLayout ) && IsGoodIntersection( targetLayout, owner ) )
            {
                edgeSourceLayout = owner.Source.Layout;
                sourceBounds = NodeMarginSupport.GetBoundsWithMargins(graph, owner.Source);
                PointD targetPortLocation = owner.TargetPortLocation;
                edgeTargetLayout = new NodeLayout( targetPortLocation.X - 5E-4, targetPortLocation.Y - 5E-4, 1E-3, 1E-3 );
                targetBounds = new RectD( edgeTargetLayout.X, edgeTargetLayout.Y, edgeTargetLayout.Width, edgeTargetLayout.Height );
                checkEdge.targetPortOffset = PointD.Origin;
                edgePoints = GraphPathHelpers.GetPathPoints(owner);
            }
            else
            {
                // Neither end qualifies as nested, so both ends keep their node layouts and
                // margin-extended bounds.
                edgeSourceLayout = owner.Source.Layout;
                sourceBounds = NodeMarginSupport.GetBoundsWithMargins(graph, owner.Source);
                edgeTargetLayout = owner.Target.Layout;
                targetBounds = NodeMarginSupport.GetBoundsWithMargins(graph, owner.Target);
                edgePoints = LayoutGeometry.GetVisiblePath( checkEdge, edgeSourceLayout, edgeTargetLayout, 0 );
            }

            // With fewer than two points there is no segment to place along, so an empty list is
            // returned; ComputeMaxCandidateCount below also relies on at least two points for its
            // divisor.
            if ( edgePoints.Length < 2 )
            {
                return result;
            }

            IOrientedRectangle labelLayout = label.Layout;

            // A box with zero width or height gets no geometric work: its current layout is
            // returned as the single candidate with weight 1.
            if ( labelLayout.Width == 0 || labelLayout.Height == 0 )
            {
                result.Add( new LabelCandidate( labelLayout, 1.0 ) );
                return result;
            }

            EdgeLabelPreferredPlacement preferredPlacement = label.PreferredPlacement;
            // One per-segment cap is shared by all segments of this edge; it is derived from the
            // point count and the graph's edge count.
            int maxCounter = ComputeMaxCandidateCount( graph, edgePoints );

            // Segment 0 runs from edgePoints[0] to edgePoints[1]; a zero-length first segment
            // gives no start candidates because it has no direction to place along.
            LineSegment firstSeg = GraphPathHelpers.GetSegmentAt( edgePoints, 0 );
            if ( firstSeg.Length() > 0 )
            {
                // Start candidates are built only when the source or the source port is an allowed
                // end.
                if ( preferredPlacement.AllowsSource() || preferredPlacement.AllowsSourcePort() )
                {
                    foreach ( PositionDescriptor positionDescriptor in GetPositionDescriptors( preferredPlacement, firstSeg ) )
                    {
                        // The shared source model gets this descriptor's distance and the
                        // rgVS(false) call before any of the descriptor's layouts are passed
                        // through it.
                        DiscreteEdgeLabelCandidates horizontalPlacementModel = GetDiscretePositionModel( true );
                        horizontalPlacementModel.Distance = positionDescriptor.Distance;
                        horizontalPlacementModel.rgVS( false );

                        foreach ( OrientedRectangle orientedLayout in CreateLabelLayouts( label, preferredPlacement, firstSeg, positionDescriptor ) )
                        {
                            // Anchors the box at the segment's first end point, so the candidate
                            // sits at the very start of the path.
                            PlaceLabel( orientedLayout, firstSeg, firstSeg.FirstEndPoint, positionDescriptor );
                            if ( testPlacement )
                            {
                                // Upright turning is done only when the caller asks for it through
                                // testPlacement.
                                LayoutGeometry.TurnUpright( orientedLayout );
                            }

                            // The angle is shifted by one full turn before igVK is called; for
                            // example, an angle of -0.5 becomes about 5.783, which is the same
                            // direction.
                            double outputAngle = 2 * Math.PI + orientedLayout.Angle;
                            horizontalPlacementModel.igVK( outputAngle );
                            // A new test edge is created for every candidate, and the model's kNjG
                            // result for it becomes the candidate box, weighted by ComputeWeight.
                            Edge dummyEdge = CreateTestEdge( checkEdge, edgeSourceLayout, edgeTargetLayout );
                            LabelCandidate candidate = new LabelCandidate( horizontalPlacementModel.kNjG( dummyEdge, orientedLayout ), ComputeWeight( preferredPlacement, positionDescriptor ) );
                            result.Add( candidate );
                        }
                    }
                }
            }

            // Index edgePoints.Length - 2 picks the last segment: with four points it is the
            // segment from point 2 to point 3. With two points the first and last segment are the
            // same, so both end passes run on it.
            LineSegment lastSeg = GraphPathHelpers.GetSegmentAt( edgePoints, edgePoints.Length - 2 );
            if ( lastSeg.Length() > 0 )
            {
                if ( preferredPlacement.AllowsTarget() || preferredPlacement.AllowsTargetPort() )
                {
                    foreach ( PositionDescriptor positionDescriptor in GetPositionDescriptors( preferredPlacement, lastSeg ) )
                    {
                        // Same steps as the start pass, but with the target model and with the box
                        // anchored at the segment's second end point.
                        DiscreteEdgeLabelCandidates horizontalPlacementModel = GetDiscretePositionModel( false );
                        horizontalPlacementModel.Distance = positionDescriptor.Distance;
                        horizontalPlacementModel.rgVS( false );

                        foreach ( OrientedRectangle orientedLayout in CreateLabelLayouts( label, preferredPlacement, lastSeg, positionDescriptor ) )
                        {
                            PlaceLabel( orientedLayout, lastSeg, lastSeg.SecondEndPoint, positionDescriptor );
                            if ( testPlacement )
                            {
                                LayoutGeometry.TurnUpright( orientedLayout );
                            }

                            double outputAngle = 2 * Math.PI + orientedLayout.Angle;
                            horizontalPlacementModel.igVK( outputAngle );
                            Edge dummyEdge = CreateTestEdge( checkEdge, edgeSourceLayout, edgeTargetLayout );
                            LabelCandidate candidate = new LabelCandidate( horizontalPlacementModel.kNjG( dummyEdge, orientedLayout ), ComputeWeight( preferredPlacement, positionDescriptor ) );
                            result.Add( candidate );
                        }
                    }
                }
            }

            // The path's first and last points stand in for the ports when port distances are
            // measured below.
            PointD firstPos = edgePoints[ 0 ];
            PointD lastPos = edgePoints[ edgePoints.Length - 1 ];
            // Relaxed weights apply only to a straight two-point edge, and only when the CollectionOps.IsNullOrEmpty
            // test holds for the end candidates gathered so far.
            bool bRelaxedWeights = edgePoints.Length == 2 && CollectionOps.IsNullOrEmpty( result );

            // Candidates along each segment are added after the end candidates, and this includes
            // the first and last segments again.
            foreach ( LineSegment ls in GraphPathHelpers.GetSegments( edgePoints ) )
            {
                double overallSegLen = ls.Length();
                if ( overallSegLen > 0 )
                {
                    // Descriptors are rebuilt for each segment because the side choice depends on
                    // the segment's direction.
                    PositionDescriptor[] positionDescriptors = GetPositionDescriptors( preferredPlacement, ls );
                    foreach ( PositionDescriptor positionDescriptor in positionDescriptors )
                    {
                        foreach ( OrientedRectangle ol in CreateLabelLayouts( label, preferredPlacement, ls, positionDescriptor ) )
                        {
                            // A single descriptor under relaxed weights raises the minimum number
                            // of reference points from 3 to 5; ComputeReferencePoints may still
                            // return more, up to maxCounter or one above it when the count is made
                            // odd.
                            int numberOfCandidates = bRelaxedWeights && positionDescriptors.Length == 1 ? 5 : 3;

                            // Each reference point is a fraction of the segment's length, measured
                            // from its first end.
                            foreach ( double referencePoint in ComputeReferencePoints( ol, ls, positionDescriptor, numberOfCandidates, maxCounter ) )
                            {
                                OrientedRectangle newLayout = new OrientedRectangle( ol );
                                // Scaling the segment vector by the fraction gives the anchor: for
                                // a segment from (0, 0) to (100, 0) and a fraction of 0.25, the
                                // anchor is (25, 0).
                                MutableVector2D edgeDir = ls.GetPointVector();
                                edgeDir.Scale( referencePoint );
                                PointD newCenter = MutableVector2D.MovePoint( ls.FirstEndPoint, edgeDir );

                                PlaceLabel( newLayout, ls, newCenter, positionDescriptor );
                                if ( testPlacement )
                                {
                                    LayoutGeometry.TurnUpright( newLayout );
                                }

                                bool bFound = false;
                                // When FrJ holds, every position along the segment is kept.
                                // Otherwise a candidate must be nearer to one of the preferred
                                // ends than the threshold from LabelAtEndThreshold.qgpB.
                                if ( preferredPlacement.AllowsCenter() )
                                {
                                    bFound = true;
                                }
                                else
                                {
                                    // wgt becomes the smallest distance from the box to any
                                    // allowed end: the source or target bounds (the tiny port
                                    // square in a nested case), or the path's first or last point.
                                    // With none of the four end flags set, it stays
                                    // double.MaxValue.
                                    double wgt = double.MaxValue;
                                    if ( preferredPlacement.AllowsSource() )
                                    {
                                        wgt = Math.Min( wgt, DistanceToRectangle( sourceBounds, newLayout ) );
                                    }
                                    if ( preferredPlacement.AllowsTarget() )
                                    {
                                        wgt = Math.Min( wgt, DistanceToRectangle( targetBounds, newLayout ) );
                                    }
                                    if ( preferredPlacement.AllowsSourcePort() )
                                    {
                                        wgt = Math.Min( wgt, RectangleOps.DistanceToPoint(newLayout, firstPos) );
                                    }
                                    if ( preferredPlacement.AllowsTargetPort() )
                                    {
                                        wgt = Math.Min( wgt, RectangleOps.DistanceToPoint(newLayout, lastPos) );
                                    }
                                    // The threshold is requested from LabelAtEndThreshold.qgpB for
                                    // each candidate with the same arguments; a candidate passes
                                    // only when its nearest allowed end is strictly closer than
                                    // that threshold.
                                    bFound = wgt < LabelAtEndThreshold.qgpB( graph, owner, preferredPlacement, edgeSegmentsDpKey );
                                }
                                if (bFound)
                                {
                                    // ComputeWeight gives 1 or 0 depending on whether the
                                    // descriptor's distance matches the preferred one.
                                    LabelCandidate candidate = new LabelCandidate( newLayout, ComputeWeight( preferredPlacement, positionDescriptor ) );
                                    result.Add( candidate );
                                }
                            }
                        }
                    }
                }
            }
            // The list is ordered as start candidates, then end candidates, then candidates along
            // the segments from first to last.
            return result;
        }

        /// <summary>
        ///   Checks if the specified node is completely contained inside of the other node.
        /// </summary>
        private static bool IsNodeInside(NodeLayout n1, NodeLayout n2)
        {
            // Testing the top-left and bottom-right corners of n2 suffices for axis-aligned boxes:
            // n1 (0, 0, 100, 100) and n2 (10, 10, 20, 20) give corners (10, 10) and (30, 30), both
            // inside, so the result is true.
            return RectangleOps.Contains(n1.X, n1.Y, n1.Width, n1.Height, n2.X, n2.Y) &&
                   RectangleOps.Contains(n1.X, n1.Y, n1.Width, n1.Height, n2.X + n2.Width, n2.Y + n2.Height);
        }

        /// <summary>
        ///   Checks if all segments of the edge intersects the bounds of the node.
        /// </summary>
        private static bool IsGoodIntersection(NodeLayout node, Edge edge)
        {
            // The 0.001 margin on every side lets segments that end exactly on the node border
            // count as touching; a node at (0, 0, 50, 50) becomes (-0.001, -0.001, 50.002,
            // 50.002).
            double e = 0.001;
            RectD b = new RectD(node.X-e, node.Y-e, node.Width+2*e, node.Height+2*e);
            foreach (LineSegment ls in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
            {
                // Only each segment's bounding box is tested, so a diagonal segment passes when
                // its bounds touch the grown node box even if the line itself does not. The first
                // miss returns false.
                if (!RectangleOps.OverlapsOrTouches(b, ls.Bounds))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        ///   Computes the approximal maximum number of candidates to step through.
        /// </summary>
        private static int ComputeMaxCandidateCount(LayoutGraph graph, PointD[] edgePoints)
        {
            // The base budget is 30 reference points divided among the segments, lowered to 15
            // above 100 edges and to 10 above 500 edges, then raised to at least 5. Four points
            // and 200 edges give floor(15 / 3) = 5; two points and 50 edges give 30.
            int maxCounter = (int) Math.Floor( 30.0 / (edgePoints.Length - 1) );
            if ( graph.Edges.Count > 500 )
            {
                maxCounter = (int) Math.Floor( 10.0 / (edgePoints.Length - 1) );
            }
            else if ( graph.Edges.Count > 100 )
            {
                maxCounter = (int) Math.Floor( 15.0 / (edgePoints.Length - 1) );
            }
            maxCounter = Math.Max( maxCounter, 5 );
            return maxCounter;
        }

        /// <summary>
        ///   Generates and chooses all the positions descriptors valid for the specified label and edge segment.
        /// </summary>
        private static PositionDescriptor[] GetPositionDescriptors(EdgeLabelPreferredPlacement preferredPlacement, LineSegment edgeSegment)
        {
            // The step factors and offsets depend only on the array length, and AssignDistances
            // relies on the order that generation produces: an optional centered entry first, then
            // pairs of side entries.
            PositionDescriptor[] result = GeneratePositionDescriptors(preferredPlacement, edgeSegment);
            AssignStepFactors( result );
            AssignOffsets(result);
            AssignDistances( result, preferredPlacement );
            return result;
        }

        /// <summary>
        ///   Generates all the positions descriptors valid for the specified label and edge segment.
        /// </summary>
        private static PositionDescriptor[] GeneratePositionDescriptors(EdgeLabelPreferredPlacement preferredPlacement, LineSegment edgeSegment)
        {

            // The X direction uses an exact sign test but Y uses a 0.001 tolerance, so a segment
            // with |DeltaY| up to 0.001 counts as horizontal; a vertical segment is neither moving
            // left nor moving right.
            bool bSegMovingLeft = edgeSegment.DeltaX < 0;
            bool bSegMovingRight = edgeSegment.DeltaX > 0;
            bool bSegMovingUp = edgeSegment.DeltaY < -0.001;
            bool bSegMovingDown = edgeSegment.DeltaY > 0.001;
            bool bSegHoriz = !bSegMovingUp && !bSegMovingDown;

            bool bRightOfEdge = preferredPlacement.AllowsRightOfEdge();
            bool bLeftOfEdge = preferredPlacement.AllowsLeftOfEdge();
            bool bOnEdge = preferredPlacement.AllowsOnEdge();
            bool bRelativeToFlow = preferredPlacement.IsRelativeToEdgeFlow();
            bool bLeftInNorth = preferredPlacement.IsAbsoluteWithLeftAbove();
            bool bRightInNorth = preferredPlacement.IsAbsoluteWithRightAbove();

            // There is room for at most five entries: one centered entry plus two pairs.
            PositionDescriptor[] result = new PositionDescriptor[5];
            int idx = 0;

            // generate centered position
            if (bOnEdge)
            {
                // The centered entry is added only when placement on the edge is allowed.
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Centered, false );
            }

            bool bSegRightOrHoriz = false;
            // A mirrored Left pair is made when left of edge is allowed and, under an absolute
            // angle mode, the segment runs downward, runs horizontally right with the right side
            // above, or runs horizontally left with the left side above.
            if (bLeftOfEdge &&
                ((bSegRightOrHoriz && (bSegMovingDown || bSegHoriz)) ||
                 (!bSegRightOrHoriz &&
                  ((bSegMovingDown && (bLeftInNorth || bRightInNorth)) ||
                   (bSegMovingRight && bSegHoriz && bRightInNorth) ||
                   (bSegMovingLeft && bSegHoriz && bLeftInNorth)))))
            {
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Left, true );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Left, true );
            }
            else if (bRightOfEdge &&
                     ((bSegRightOrHoriz && bSegMovingUp) ||
                      (!bSegRightOrHoriz &&
                       (bRelativeToFlow ||
                        (bSegMovingUp && (bLeftInNorth || bRightInNorth)) ||
                        (bSegMovingRight && bSegHoriz && bLeftInNorth) ||
                        (bSegMovingLeft && bSegHoriz && bRightInNorth)))))
            {
                // This is reached only when the first test fails. Right of edge allowed, together
                // with an edge-flow reference, an upward segment in an absolute mode, or the
                // horizontal cases with the sides swapped, yields an unmirrored Left pair.
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Left, false );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Left, false );
            }

            // The second test chooses the other pair independently. Worked case: relative to edge
            // flow with only left of edge allowed, the first test fails, the else-if needs right
            // of edge, and this test passes through bRelativeToFlow, so two unmirrored Right
            // entries result, plus a centered one if on edge is allowed.
            if ( bLeftOfEdge &&
                 ( ( bSegRightOrHoriz && bSegMovingUp ) ||
                   ( !bSegRightOrHoriz &&
                     ( bRelativeToFlow ||
                       ( bSegMovingUp && ( bLeftInNorth || bRightInNorth ) ) ||
                       ( bSegMovingRight && bSegHoriz && bLeftInNorth ) ||
                       ( bSegMovingLeft && bSegHoriz && bRightInNorth ) ) ) ) )
            {
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Right, false );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Right, false );
            }
            else if ( bRightOfEdge &&
                      ( ( bSegRightOrHoriz && ( bSegMovingDown || bSegHoriz ) ) ||
                        ( !bSegRightOrHoriz &&
                          ( ( bSegMovingDown && ( bLeftInNorth || bRightInNorth ) ) ||
                            ( bSegMovingRight && bSegHoriz && bRightInNorth ) ||
                            ( bSegMovingLeft && bSegHoriz && bLeftInNorth ) ) ) ) )
            {
                // A mirrored Right pair is made for right of edge allowed, using the same
                // direction cases as the mirrored Left pair above.
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Right, true );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Right, true );
            }

            // When nothing was chosen, for example when neither side nor the edge itself is
            // allowed, all five unmirrored entries are used so that every side is still tried.
            if ( idx == 0 )
            {
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Centered, false );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Left, false );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Left, false );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Right, false );
                result[ idx++ ] = new PositionDescriptor( EdgeLabelSegmentSide.Right, false );
            }
            else if ( idx < 5 )
            {
                // Shorter selections are copied into an exactly sized array, so Length reflects
                // the count: 1 for centered only, 2 for one pair, 3 for centered plus a pair, 4
                // for two pairs.
                PositionDescriptor[] tmp = new PositionDescriptor[ idx ];
                for ( var i = 0; i < idx; i++ )
                {
                    tmp[i] = result[i];
                }
                result = tmp;
            }

            return result;
        }

        /// <summary>
        ///   Choose the distances for all the positions descriptors valid for the specified label and edge segment.
        /// </summary>
        private static void AssignDistances(PositionDescriptor[] positionDescriptors, EdgeLabelPreferredPlacement preferredPlacement)
        {
            // A DistanceToEdge of zero or less maps to 40, and other values round up, so 12.3
            // becomes 13. In every layout the first entry of a side pair gets 0, the second gets
            // dist, and a centered entry gets 0.
            int dist = preferredPlacement.DistanceToEdge <= 0 ? 40 : (int) Math.Ceiling( preferredPlacement.DistanceToEdge );
            if ( positionDescriptors.Length == 1 )
            {
                positionDescriptors[ 0 ].Distance = 0;
            }
            else if ( positionDescriptors.Length == 2 )
            {
                positionDescriptors[ 0 ].Distance = 0;
                positionDescriptors[ 1 ].Distance = dist;
            }
            else if ( positionDescriptors.Length == 3 )
            {
                positionDescriptors[ 0 ].Distance = 0;
                positionDescriptors[ 1 ].Distance = 0;
                positionDescriptors[ 2 ].Distance = dist;
            }
            else if ( positionDescriptors.Length == 4 )
            {
                positionDescriptors[ 0 ].Distance = 0;
                positionDescriptors[ 1 ].Distance = dist;
                positionDescriptors[ 2 ].Distance = 0;
                positionDescriptors[ 3 ].Distance = dist;
            }
            else if ( positionDescriptors.Length == 5 )
            {
                positionDescriptors[ 0 ].Distance = 0;
                positionDescriptors[ 1 ].Distance = 0;
                positionDescriptors[ 2 ].Distance = dist;
                positionDescriptors[ 3 ].Distance = 0;
                positionDescriptors[ 4 ].Distance = dist;
            }
        }

        /// <summary>
        ///   Choose the step factors for all the positions descriptors
        ///   valid for the specified label and edge segment.
        /// </summary>
        /// <seealso cref="PositionDescriptor.StepFactor" />
        private static void AssignStepFactors( PositionDescriptor[] posDesc )
        {
            // Only the five-entry set varies: the far entries of each pair (indices 2 and 4) get
            // factor 2, which roughly halves the number of reference points ComputeReferencePoints
            // derives from the segment length.
            if ( posDesc.Length < 5 )
            {
                for (var i = 0; i < posDesc.Length; i++)
                {
                    posDesc[i].StepFactor = 1;
                }
            }
            // The two ifs cover disjoint lengths, so at most one of them assigns.
            if ( posDesc.Length == 5 )
            {
                posDesc[ 0 ].StepFactor = 1;
                posDesc[ 1 ].StepFactor = 1;
                posDesc[ 2 ].StepFactor = 2;
                posDesc[ 3 ].StepFactor = 1;
                posDesc[ 4 ].StepFactor = 2;
            }
        }

        /// <summary>
        ///   Choose the offsets for all the positions descriptors.
        /// </summary>
        /// <seealso cref="PositionDescriptor.Offset" />
        private static void AssignOffsets( PositionDescriptor[] posDesc )
        {
            if ( posDesc.Length < 5 )
            {
                for (var i = 0; i < posDesc.Length; i++)
                {
                    posDesc[i].Offset = 0;
                }
            }
            // In the five-entry set, the near entries of each pair (indices 1 and 3) get offset 1,
            // which in ComputeReferencePoints keeps their points off the segment ends.
            if ( posDesc.Length == 5 )
            {
                posDesc[ 0 ].Offset = 0;
                posDesc[ 1 ].Offset = 1;
                posDesc[ 2 ].Offset = 0;
                posDesc[ 3 ].Offset = 1;
                posDesc[ 4 ].Offset = 0;
            }
        }

        /// <summary>
        /// Returns the distance of the shape to the specified rectangle.
        /// </summary>
        private static double DistanceToRectangle( RectD r, OrientedRectangle shape )
        {
            return RectangleOps.DistanceToOriented(r, shape);
        }

        /// <summary>
        /// Returns a weight indicating how much the specified preferred placement descriptor
        /// differs from the given target constraints.
        /// </summary>
        private static double ComputeWeight( EdgeLabelPreferredPlacement labelConstraint, PositionDescriptor posDesc )
        {
            // A negative preferred distance gives every descriptor a weight of 1.
            if (labelConstraint.DistanceToEdge < 0)
            {
                return 1;
            }
            double cVal;
            // The expected distance is 0 for a centered descriptor when placement on the edge is
            // allowed, and the preferred distance otherwise.
            if ( posDesc.Placement == EdgeLabelSegmentSide.Centered && labelConstraint.AllowsOnEdge() )
            {
                cVal = 0;
            }
            else
            {
                cVal = labelConstraint.DistanceToEdge;
            }
            // Only a match within 0.001 gives 1. With DistanceToEdge 10 the pair distances are 0
            // and 10, so the far entry scores 1 and the near one 0. With DistanceToEdge 0, dist
            // becomes 40, so the near entries and an on-edge centered entry score 1.
            return Math.Abs( cVal - posDesc.Distance ) < 0.001 ? 1 : 0;
        }

        /// <summary>
        ///   Returns a label layout for a given angle, label size and vector.
        /// </summary>
        /// <param name="angle">The rotation angle in radian to be applied to the label layout.</param>
        /// <param name="vector">A vector that would be the direction of the label rotated by the angle.</param>
        /// <param name="labelSize">Size of the label layout.</param>
        /// <returns>The label layout.</returns>
        private static OrientedRectangle CreateLabelLayout( SizeD labelSize, MutableVector2D vector, double angle )
        {
            // Rotation is skipped for a zero angle, and the box is built at Origin; PlaceLabel
            // later sets its center.
            MutableVector2D labelDir = angle != 0 ? vector.Rotated(angle) : vector;
            return RectangleOps.CreateAlongDirection(Origin, labelSize, labelDir);
        }

        /// <summary>
        ///   Returns an array of label layouts generated for the given edge label and position descriptor.
        /// </summary>
        private static OrientedRectangle[] CreateLabelLayouts( EdgeLabel label, EdgeLabelPreferredPlacement preferredPlacement, LineSegment edgeSegment, PositionDescriptor posDesc )
        {
            // Exactly one rectangle is returned in every case, so the callers' loops over this
            // array run once per descriptor.
            IList<OrientedRectangle> list = new List<OrientedRectangle>();
            SizeD size = label.Size;
            // determine the direction of the edge segment
            MutableVector2D labelDir = edgeSegment.GetPointVector();
            // A zero-length segment has no direction, so the page-up vector stands in for it.
            if (labelDir.Length() == 0)
            {
                labelDir = Up;
            }

            // determine the angle to the orientation of the edge segment or absolute rotation
            // for the aligned label layout
            double angle = preferredPlacement.Angle;

            // create a vector in the orientation of the edge segment
            MutableVector2D edgeL = labelDir.Rotated(-Math.PI / 2);
            // Normalizing keeps only the rotated direction, so the segment's length does not carry
            // into the label direction.
            edgeL.Normalize();

            EdgeLabelSegmentSide rot = posDesc.Placement;
            // The centre placement, an unmirrored Left and a mirrored Right all use the plain
            // angle. The other sides use the right-side rotation rule.
            if ( rot == EdgeLabelSegmentSide.Centered || (rot == EdgeLabelSegmentSide.Left && !posDesc.Mirrored) || (rot == EdgeLabelSegmentSide.Right && posDesc.Mirrored))
            {
                // label must be aligned
                MutableVector2D labelDir2 = null;
                // Absolute angles are measured from Up and edge-flow angles from edgeL; the
                // configured angle is used unchanged in this branch.
                switch (preferredPlacement.AngleReference)
                {
                    case LabelAngleReferences.Absolute:
                        // label must be aligned regardless of the edge segment orientation
                        labelDir2 = Up;
                        break;
                    case LabelAngleReferences.RelativeToEdgeFlow:
                        // label must be aligned with edge segment
                        labelDir2 = edgeL;
                        break;
                }
                // we have found both the vector for the orientation and the custom angle
                list.Add( CreateLabelLayout( size, labelDir2, angle ) );
            }
            else
            {
                // The remaining sides (unmirrored Right and mirrored Left) take the right-side
                // rule: Clockwise keeps the angle, CounterClockwise negates it, and
                // AddHalfRotationOnRightSide adds π. An angle of 0.3, counterclockwise with the
                // half turn, gives -0.3 + π, about 2.842.
                switch (preferredPlacement.AngleReference)
                {
                    case LabelAngleReferences.Absolute:
                        switch (preferredPlacement.AngleRotationOnRightSide)
                        {
                            case LabelAngleOnRightSideRotations.Clockwise:
                                list.Add( CreateLabelLayout( size, Up, preferredPlacement.AddHalfRotationOnRightSide ? angle + Math.PI : angle) );
                                break;
                            case LabelAngleOnRightSideRotations.CounterClockwise:
                                list.Add( CreateLabelLayout( size, Up, preferredPlacement.AddHalfRotationOnRightSide ? -angle + Math.PI : -angle ) );
                                break;
                        }
                        break;
                    case LabelAngleReferences.RelativeToEdgeFlow:
                        switch (preferredPlacement.AngleRotationOnRightSide)
                        {
                            case LabelAngleOnRightSideRotations.Clockwise:
                                list.Add( CreateLabelLayout( size, edgeL, preferredPlacement.AddHalfRotationOnRightSide ? angle + Math.PI : angle ) );
                                break;
                            case LabelAngleOnRightSideRotations.CounterClockwise:
                                list.Add( CreateLabelLayout( size, edgeL, preferredPlacement.AddHalfRotationOnRightSide ? -angle + Math.PI : -angle ) );
                                break;
                        }
                        break;
                }
            }

            // This is reached when the right-side rule matched none of the switch cases.
            if ( list.Count == 0 )
            {
                // if there is no valid orientation, the page orientation is used
                return new [] { CreateLabelLayout( size, Up, angle ) };
            }
            return list.ToArray();
        }

        /// <summary>
        ///   Moves the specified layout to its position relative to the given point on the edge segment.
        /// </summary>
        private static void PlaceLabel( OrientedRectangle orientedLayout, LineSegment edgeSegment, PointD pointVal, PositionDescriptor posDesc )
        {
            // Centered boxes sit directly on the anchor point.
            if ( posDesc.Placement == EdgeLabelSegmentSide.Centered )
            {
                orientedLayout.SetCenter( pointVal.X, pointVal.Y );
            }
            else
            {
                // UnitNormal derives the side direction from the segment direction. Left negates it to
                // go to the opposite side.
                MutableVector2D horzDir = MutableVector2D.UnitNormal(edgeSegment.GetPointVector());
                if ( posDesc.Placement == EdgeLabelSegmentSide.Left )
                {
                    horzDir = new MutableVector2D( -horzDir.GetX(), -horzDir.GetY() );
                }
                // The box is first pushed out by its distance plus its width plus its height,
                // which is far enough that the whole box lies on one side of the segment's line
                // whatever its rotation.
                horzDir.Scale( posDesc.Distance + orientedLayout.Width + orientedLayout.Height );
                PointD newCenter = MutableVector2D.MovePoint(pointVal, horzDir);

                orientedLayout.SetCenter( newCenter.X, newCenter.Y );
                PointD[] cornerAndCenter = RectangleOps.GetCorners(orientedLayout);
                // The nearest corner's distance to the segment's infinite line tells how far the
                // push overshot.
                double distance = MinDistance(edgeSegment, cornerAndCenter);

                MutableVector2D reverseh = new MutableVector2D( -horzDir.GetX(), -horzDir.GetY() );
                reverseh.Normalize();
                // Moving back by that distance minus |Distance| leaves the nearest corner exactly
                // |Distance| from the line. Example: for a horizontal segment, an unrotated 20 by
                // 10 box and Distance 5, the center moves 35 out, the nearest edge is then 30
                // away, and the box moves back 25 so it ends 5 from the line.
                reverseh.Scale( distance - Math.Abs( posDesc.Distance ) );
                newCenter = MutableVector2D.MovePoint(newCenter, reverseh);

                orientedLayout.SetCenter( newCenter.X, newCenter.Y );
            }
        }

        /// <summary>
        /// Returns the minimum distance between the given line segment and the set of
        /// specified points.
        /// </summary>
        private static double MinDistance( LineSegment edgeSegment, PointD[] cornerAndCenter )
        {
            // An empty point array yields double.MaxValue.
            double dist = double.MaxValue;
            for (var i = 0; i < cornerAndCenter.Length; i++)
            {
                double newDist = DistanceToLine(edgeSegment, cornerAndCenter[i]);
                if (newDist < dist)
                {
                    dist = newDist;
                }
            }
            return dist;
        }

        /// <summary>
        ///   Returns all reference points for a given edge segment, label and placement descriptor.
        /// </summary>
        private static double[] ComputeReferencePoints( OrientedRectangle newLayout, LineSegment edgeSegment, PositionDescriptor posDesc, int numberOfCandidates, int maximumNumberOfCandidates )
        {
            // Steps the label along the segment, using the label's own extent as spacing. A ray of
            // length max(width, height) from the box center in the segment direction hits the box
            // border at half its extent along the segment, so doubling gives the full extent; 1 is
            // used when there is no hit.
            PointD labelCenter = newLayout.Center;

            MutableVector2D labelDir = edgeSegment.GetPointVector();
            labelDir.Normalize();
            labelDir.Scale(Math.Max(newLayout.Width, newLayout.Height));

            PointD outerPoint = MutableVector2D.MovePoint(labelCenter, labelDir);

            LineSegment hl = new LineSegment(labelCenter, outerPoint);
            PointD? intPt = newLayout.IntersectionPoint(
                hl.FirstEndPoint, hl.SecondEndPoint, 0);
            double distance = intPt == null ? 1 : 2 * PointD.Distance( labelCenter, intPt.Value );

            // calculate maximum number of candidate positions to step through
            var maxCandidates = (int) Math.Floor( edgeSegment.Length() / ( distance * posDesc.StepFactor ) );
            // prevent step size smaller than length of label / bigger than edge segment
            maxCandidates = Math.Max( maxCandidates, numberOfCandidates );
            // The cap is applied after the floor, so the cap wins. Since ComputeMaxCandidateCount
            // returns at least 5 and RgFw passes 3 or 5, the floor survives.
            maxCandidates = Math.Min( maxCandidates, maximumNumberOfCandidates );
            // An odd count puts one point exactly at the middle: the middle index yields 0.5 for
            // both offsets.
            if ( maxCandidates % 2 == 0 )
            {
                maxCandidates++;
            }
            // Example: a 20 by 10 box along a horizontal segment of length 200 with step factor 1
            // gives 200 / 20 = 10 positions, raised to 11 to make the count odd. Offset 0 gives a
            // step of 1/10 and points 0, 0.1, ..., 1; offset 1 gives a step of 1/12 and points
            // 1/12 to 11/12, which stay away from both ends.
            double step = 1.0 / (maxCandidates - 1 + 2 * posDesc.Offset);

            var result = new double[maxCandidates];
            var idx = 0;
            for ( int i = posDesc.Offset; i < maxCandidates + posDesc.Offset; i++ )
            {
                result[idx++] = step * i;
            }
            if (posDesc.Offset == 0)
            {
                // Forces the last point to exactly 1 so that rounding in step * i cannot leave it
                // short of the segment end.
                result[maxCandidates - 1] = 1;
            }

            return result;
        }

        /// <summary>
        ///   Returns the distance between the line through the specified edge segment and the point.
        /// </summary>
        private static double DistanceToLine( LineSegment edgeSegment, PointD pointVal )
        {
            // Computes the perpendicular distance to the infinite line by Pythagoras: |u|² minus
            // the squared projection (u·t)²/|t|². For the segment (0, 0) to (10, 0) and the point
            // (3, 4): a = 30, l2 = 100, px = 9, 25 - 9 = 16, so the result is 4. Callers pass only
            // segments of nonzero length, since l2 is the divisor.
            PointD sourcePoint = edgeSegment.FirstEndPoint;
            PointD targetPoint = edgeSegment.SecondEndPoint;
            double tx = targetPoint.X - sourcePoint.X;
            double ty = targetPoint.Y - sourcePoint.Y;
            double ux = pointVal.X - sourcePoint.X;
            double uy = pointVal.Y - sourcePoint.Y;

            double a = ux * tx + uy * ty;

            double l2 = ( tx * tx + ty * ty );
            double px = ( a * a ) / l2;

            double dist = (( ux * ux + uy * uy) - px );
            // Rounding can make the difference slightly negative for points on the line, and
            // Math.Sqrt would turn a negative value into NaN.
            if (dist < 0)
            {
                dist = 0;
            }
            return Math.Sqrt( dist );
        }

        /// <summary>
        /// Page orientation
        /// </summary>
        private static readonly MutableVector2D Up = new MutableVector2D(0, -1);

        /// <summary>
        /// The origin used as anchor for newly created label layouts.
        /// </summary>
        private static readonly PointD Origin = new PointD(0, 0);

        /// <summary>
        /// Discrete label position models for the source and the target end of an edge.
        /// </summary>
        private static readonly DiscreteEdgeLabelCandidates[] DiscretePositionModels = new[]
            {
                new DiscreteEdgeLabelCandidates (DiscreteEdgeLabelPositions.SourceHead | DiscreteEdgeLabelPositions.SourceTail | DiscreteEdgeLabelPositions.SourceCenter),
                new DiscreteEdgeLabelCandidates (DiscreteEdgeLabelPositions.TargetHead | DiscreteEdgeLabelPositions.TargetTail | DiscreteEdgeLabelPositions.TargetCenter)
            };

        /// <summary>
        ///   Internally used data type storing all preferences directly affected by the chosen candidate.
        /// </summary>
        private sealed class PositionDescriptor
        {
            /// <summary>
            ///   The placement used by the current position.
            /// </summary>
            internal readonly EdgeLabelSegmentSide Placement;

            /// <summary>
            ///   Whether the alignment of the label is mirrored for this position.
            /// </summary>
            internal readonly bool Mirrored;

            /// <summary>
            ///   The factor applied to the step size between candidates.
            /// </summary>
            internal double StepFactor;

            /// <summary>
            ///   The offset of the first candidate step.
            /// </summary>
            internal int Offset;

            /// <summary>
            ///   The distance of the label to the edge.
            /// </summary>
            internal int Distance;

            /// <summary>
            /// Only placement and mirroring are set here; StepFactor, Offset and Distance keep
            /// their defaults until GetPositionDescriptors runs the Assign methods.
            /// </summary>
            internal PositionDescriptor( EdgeLabelSegmentSide placement, bool mirrored )
            {
                this.Placement = placement;
                this.Mirrored = mirrored;
            }
        }
    }
}
