/*
 * Cleans up edge paths after the core layout has run, one edge at a time. For each edge not marked
 * as checked, TryAlignSegments runs again and again. Each pass cuts the points that lie inside the
 * source or target node at the node border. It trims the first and last segments by their minimum
 * length plus the node insets. It then hands all segments to a sweep-line intersection search and
 * replaces the non-adjacent crossing pair that lies farthest apart in the path by their crossing
 * point. For edges whose descriptor asks for octilinear routing, CheckOctilinear then shortcuts
 * one crossing of a vertical and a horizontal segment that have a single segment between them, and
 * the nested constraint classes carry each segment with its 1-based position so the visitor can
 * measure how far apart two crossing segments are.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Geometry;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using W3;

using Math=System.Math;

namespace zaldaNia.Layout.Organic {

        /// <summary>
        /// Layout stage that removes detours from edge paths and, for edges routed in octilinear
        /// style, joins a crossing vertical and horizontal segment at their crossing point.
        /// </summary>
        sealed class OctilinearVertexEdgeLayoutStage : LayoutStageBase {
            /// <summary>
            /// This shares the edge router's descriptor key, so the routing style and the minimum
            /// first and last segment lengths set for the router are read here too.
            /// </summary>
            public static readonly EdgeDataKey<EdgeRouterEdgeDescriptor> EdgeDescriptorKey = zaldaNia.Layout.Router.EdgeRouter.EdgeDescriptorDataKey;
            /// <summary>
            /// Edges mapped to true under this key are left untouched by this stage.
            /// </summary>
            public static readonly EdgeDataKey<bool> EdgeCheckedKey = LayoutKeys.EdgeChecked;

            readonly OrganicLayouter _parent;

            internal OctilinearVertexEdgeLayoutStage(OrganicLayouter parent) : base( null ) {
                _parent = parent;
            }
            
          /// <summary>
          /// Actually adjusts the affected edges.
          /// </summary>
          protected override void ApplyLayoutImpl( LayoutGraph graphToLayout ) {
            // The core layout runs first, so the cleanup below works on the paths it produced;
            // with no core layout only the existing paths are cleaned.
            if ( CoreLayout != null ) {
              CoreLayout.ApplyLayout( graphToLayout );
            }
            
            IMapper<Edge, bool> checkedEdges = graphToLayout.Context.GetItemData<bool>( EdgeCheckedKey );
            var edgeDescriptors = graphToLayout.Context.GetItemData<EdgeRouterEdgeDescriptor>( EdgeDescriptorKey );
            foreach ( Edge edge in graphToLayout.Edges ) {
              // With no checked-edge map, every edge is processed.
              if ( checkedEdges == null || !checkedEdges[edge] ) {
                // Every applied crossing removes at least two original path points and adds one,
                // so this loop ends; it repeats only while a pass reports more than one crossing
                // pair.
                while ( TryAlignSegments( edge, graphToLayout ) ) {
                }
                
                // A missing descriptor map or a missing descriptor counts as not octilinear.
                if ( edgeDescriptors?[edge]?.RoutingStyle == RoutingStyle.Octilinear ) {
                  CheckOctilinear( edge );
                }
              }
            }
          }
          
          /// <summary>
          /// Looks for a vertical and a horizontal segment among two segments that are one segment apart
          /// and, if they cross, replaces the path between them by a single bend at their crossing point.
          /// </summary>
          /// <param name="edge"></param>
          void CheckOctilinear( Edge edge ) {
            // A window of four consecutive points gives two segments with one segment between
            // them; idx stops at Length - 4 so idx + 3 stays in range, and paths with fewer than
            // four points are skipped.
            PointD[] allPoints = edge.GetPointsInclPorts();
            for ( int idx = 0; idx <= allPoints.Length - 4; idx++ ) {
              LineSegment firstSeg = new LineSegment( allPoints[idx], allPoints[idx + 1] );
              LineSegment secondSeg = new LineSegment( allPoints[idx + 2], allPoints[idx + 3] );
              // The first segment is tried first for each role; if both segments are vertical, or
              // both horizontal, the other role stays null and the window is skipped.
              LineSegment verticalSeg = OrthogonalPathHelper.IsVertical( firstSeg, 1.0E-06 ) ? firstSeg : OrthogonalPathHelper.IsVertical( secondSeg, 1.0E-06 ) ? secondSeg : null;
              LineSegment horizontalSeg = OrthogonalPathHelper.IsHorizontal( firstSeg, 1.0E-06 ) ? firstSeg : OrthogonalPathHelper.IsHorizontal( secondSeg, 1.0E-06 ) ? secondSeg : null;
              if ( verticalSeg != null && horizontalSeg != null ) {
                double minY = Math.Min( verticalSeg.FirstEndPoint.Y, verticalSeg.SecondEndPoint.Y );
                double maxY = Math.Max( verticalSeg.FirstEndPoint.Y, verticalSeg.SecondEndPoint.Y );
                // Within the 1e-6 tolerance both end points share this x, and both ends of the
                // horizontal segment share its y, so either end could be read.
                double x = verticalSeg.FirstEndPoint.X;
                double minX = Math.Min( horizontalSeg.FirstEndPoint.X, horizontalSeg.SecondEndPoint.X );
                double maxX = Math.Max( horizontalSeg.FirstEndPoint.X, horizontalSeg.SecondEndPoint.X );
                double y = horizontalSeg.FirstEndPoint.Y;
                // The horizontal y must lie strictly inside the vertical span, and the vertical
                // x strictly inside the horizontal span. Touching at an endpoint does not
                // count.
                if ( minY < y && maxY > y && minX < x && maxX > x ) {
                  // Example: (0,0),(0,10),(-5,8),(5,8) with idx 0 gives x 0 and y 8, which lie
                  // inside both spans, so the path becomes (0,0),(0,8),(5,8) and points idx+1 and
                  // idx+2 are dropped.
                  List<PointD> newPoints = new List<PointD>();
                  for ( int index = 0; index <= idx; index++ ) {
                    newPoints.Add( allPoints[index] );
                  }

                  newPoints.Add( new PointD( x, y ) );
                  for ( int index = idx + 3; index < allPoints.Length; index++ ) {
                    newPoints.Add( allPoints[index] );
                  }

                  // Only the first crossing found is applied, and this method runs once per edge.
                  edge.SetPointsInclPorts( newPoints );
                  return;
                }
              }
            }
          }

          /// <summary>
          /// Returns true only when the search saw at least two qualifying crossing pairs, which
          /// makes the caller run it again; with exactly one pair the path is still shortened but
          /// false is returned. Points inside the end nodes are kept as they were and serve only to
          /// find the border points for the search.
          /// </summary>
          bool TryAlignSegments( Edge edge, LayoutGraph graphToLayout ) {
            // Make a copy of the list of points
            // apply this path.
            PointD[] allPoints = edge.GetPath().ToArray();

            if ( allPoints.Length < 5 ) { // not enough points in list to remove more than 2 and still have a path that is not a straight line
              return false;
            }

            // After both scans, allPoints[leftPtIdx..rightPtIdx] is the part of the path outside
            // both end nodes; the updated points are the border crossings that stand in for the
            // inner points during the search.
            int leftPtIdx = 0;
            int rightPtIdx = allPoints.Length - 1;
            PointD? updatedFirstPt=null;
            PointD? updatedLastPt=null;
            // This is the last point seen strictly inside the node; it stays null if the path
            // starts outside, and then no border point is computed.
            PointD? lastPtPathLeft=null;
            
            RectD bounds = edge.Source.Layout.Bounds;
            PointD topLeft = bounds.GetTopLeft();
            PointD topRight = new PointD(bounds.X + bounds.Width, bounds.Y);
            PointD bottomLeft = new PointD(bounds.X, bounds.Y + bounds.Height);
            PointD bottomRight = new PointD(bounds.X + bounds.Width, bounds.Y + bounds.Height);
            // find out how many points were routed inside the source node bounds
            // remove all these points and add a new point right outside the bounds
            for ( ;leftPtIdx < allPoints.Length;leftPtIdx++ ) {
              PointD point = allPoints[leftPtIdx];
              if ( IsInsideBounds( bounds, point.X, point.Y ) ) {
                lastPtPathLeft = point;
              }
              else {
                // The border crossing is kept only when it differs from the first outside point;
                // otherwise that point already serves as the start of the path.
                PointD? pointToCheck = CalcOctilinearBorderPoints( lastPtPathLeft, point, topLeft, topRight, bottomLeft, bottomRight );
                if ( pointToCheck != null && point.DistanceTo( pointToCheck.Value ) > 1.0E-06 )
                {
                  updatedFirstPt = pointToCheck;
                }
                break;
              }
            }

            bounds = edge.Target.Layout.Bounds;
            topLeft = bounds.GetTopLeft();
            topRight = new PointD(bounds.X + bounds.Width, bounds.Y);
            bottomLeft = new PointD(bounds.X, bounds.Y + bounds.Height);
            bottomRight = new PointD(bounds.X + bounds.Width, bounds.Y + bounds.Height);
            lastPtPathLeft = null;
            // The scan stops at leftPtIdx, so the source scan and the target scan never take the
            // same point twice.
            for ( ;rightPtIdx >= leftPtIdx;rightPtIdx-- ) {
              PointD point = allPoints[rightPtIdx];
              if ( IsInsideBounds( bounds, point.X, point.Y ) ) {
                lastPtPathLeft = point;
              } else {
                PointD? pointToCheck = CalcOctilinearBorderPoints(lastPtPathLeft, point, topLeft, topRight, bottomLeft, bottomRight);
                if (pointToCheck != null && point.DistanceTo( pointToCheck.Value ) > 1.0E-06 )
                {
                  updatedLastPt = pointToCheck;
                }
                break;
              }
            }
            
            // Example: source-inside points p0 and p1 followed by p2 outside give a search path
            // that starts at the border point B between p1 and p2, then p2.
            YList<PointD> path = new YList<PointD>();
            if ( updatedFirstPt != null ) {
              path.Add( updatedFirstPt.Value );
            }
            
            for (int index = leftPtIdx; index <= rightPtIdx; index++) {
              path.Add(allPoints[index]);
            }

            if ( updatedLastPt != null ) {
              path.Add( updatedLastPt.Value );
            }

            PointD[] pathPoints = path.ToArray();
            int numSegments = pathPoints.Length - 1;
            // At least four segments are needed, because only segments whose indices differ by two
            // or more may be merged.
            if ( numSegments < 4 ) {
              return false;
            }
            
            // add constraints from min first/last segment size
            var descriptors = graphToLayout.Context.GetItemData<EdgeRouterEdgeDescriptor>(EdgeDescriptorKey);
            var descriptor = descriptors != null ? descriptors[edge] : null;

            var obstacles = new YList<IPlaneObject>();

            // Segment indices are 1-based: segment k runs from pathPoints[k-1] to pathPoints[k],
            // and the rebuild below relies on this.
            int segIdx = 1;
            foreach (LineSegment lineSegment in pathPoints.GetSegments())
            {
              // Without a descriptor, the first and last segments fall through to the final branch
              // and are used whole.
              if ( segIdx == 1 && descriptor != null )
              {
                var minLength = descriptor.MinimumFirstSegmentLength;
                InsetsD insets = LayoutGraphUtil.GetNodeInsets( graphToLayout, edge.Source );
                // The inset on the side where the segment leaves the source is added: Right for
                // rightward, Left for leftward, Bottom for downward, and Top for upward or
                // zero-length segments. Example: minimum 10, right inset 5 and a rightward segment
                // of length 30 give 15, so the constraint covers the last 15 units.
                if ( lineSegment.DeltaX > 1E-06 )
                {
                  minLength += insets.Right;
                }
                else if ( lineSegment.DeltaX < -1E-06 ) 
                {
                  minLength += insets.Left;
                }
                else if ( lineSegment.DeltaY > 1E-06 )
                {
                  minLength += insets.Bottom;
                }
                else
                {
                  minLength += insets.Top;
                }

                // If the required length is not shorter than the segment, no constraint is added
                // and this segment can never be merged.
                if ( minLength < lineSegment.Length() )
                {
                  if ( minLength == 0 )
                  {
                    obstacles.Add( new SegmentAlignmentConstraint( lineSegment, segIdx ) );
                  }
                  else
                  {
                    // The constraint starts minLength along the segment from its first end point,
                    // so a crossing found there keeps that much of the first segment.
                    var segmentCur = new Vector2D( lineSegment.SecondEndPoint, lineSegment.FirstEndPoint );
                    segmentCur.Normalize();
                    segmentCur.Scale( minLength );
                    var pointCur = Vector2D.Translate( lineSegment.FirstEndPoint, segmentCur );
                    obstacles.Add( new SegmentAlignmentConstraint( pointCur, lineSegment.SecondEndPoint, segIdx ) );                    
                  }
                }
              }
              else if ( segIdx == numSegments && descriptor != null )
              {
                var minLength = descriptor.MinimumLastSegmentLength;
                InsetsD insets = LayoutGraphUtil.GetNodeInsets( graphToLayout, edge.Target );
                // This mirrors the first-segment case: the segment enters the target, so a
                // rightward segment meets the target's Left side, and so on.
                if (lineSegment.DeltaX > 1E-06)
                {
                  minLength += insets.Left;
                }
                else if (lineSegment.DeltaX < -1E-06)
                {
                  minLength += insets.Right;
                }
                else if (lineSegment.DeltaY > 1E-06)
                {
                  minLength += insets.Top;
                }
                else
                {
                  minLength += insets.Bottom;
                }

                if (minLength < lineSegment.Length())
                {
                  if (minLength == 0)
                  {
                    obstacles.Add(new SegmentAlignmentConstraint(lineSegment, segIdx));
                  }
                  else
                  {
                    var segmentCur = new Vector2D( lineSegment.SecondEndPoint, lineSegment.FirstEndPoint );
                    segmentCur.Normalize();
                    segmentCur.Scale( -minLength );
                    // The scaled vector points backward along the segment. Adding it to
                    // SecondEndPoint therefore trims the segment at its end, like the
                    // first-segment case.
                    var pointCur = Vector2D.Translate(lineSegment.SecondEndPoint, segmentCur);
                    obstacles.Add(new SegmentAlignmentConstraint( lineSegment.FirstEndPoint, pointCur, segIdx ) );
                  }
                }
              }
              else
              {
                // Inner segments always take part at full length.
                obstacles.Add( new SegmentAlignmentConstraint( lineSegment, segIdx ) );
              }
              
              ++segIdx;
            }
            
            // A new visitor is made for each pass, so Found and ResultConstraint describe only
            // this path.
            SegmentAlignmentSearch visitor = new SegmentAlignmentSearch();
            SegmentIntersectionVisitor.SearchForSegmentIntersections<IPlaneObject>(obstacles, visitor);
            SharedSegmentAlignmentConstraint firstAlignmentToApply = visitor.ResultConstraint;
            // The rebuilt path keeps the original points inside the source, then the pathPoints
            // before FirstIndex, the crossing, the pathPoints from SecondIndex on, and the
            // original points inside the target. Example: six points with segments 1 and 4
            // crossing at P give p0, P, p4, p5.
            if ( firstAlignmentToApply != null ) {
              PointD[] allPts = pathPoints;
              YList<PointD> fixPoints = new YList<PointD>();

              int idx;
              for ( idx = 0; idx < leftPtIdx; ++idx ) {
                fixPoints.Add( allPoints[idx] );
              }

              for (int index = 0; index < firstAlignmentToApply.FirstIndex; ++index) {
                // The border point at index 0 only served the search, so it is dropped here and
                // the original inner points added above take its place.
                if (index != 0 || !updatedFirstPt.HasValue || !updatedFirstPt.Equals(allPts[index]))
                {
                  fixPoints.Add(allPts[index]);
                }
              }

              fixPoints.Add(firstAlignmentToApply.Intersection);

              for (int index = firstAlignmentToApply.SecondIndex; index < allPts.Length; ++index) {
                // The target border point is dropped in the same way, in favour of the original
                // points appended next.
                if (index != allPts.Length-1 || !updatedLastPt.HasValue || !updatedLastPt.Equals(allPts[index]) )
                {
                  fixPoints.Add(allPts[index]);
                }
              }

              for ( idx = rightPtIdx + 1; idx < allPoints.Length; ++idx ) {
                fixPoints.Add( allPoints[idx] );
              }

              edge.SetPath( fixPoints );
            }

            return visitor.Found;
          }
          
          /// <summary>
          /// The comparison is strict, so a point on the node border is outside. Example: with X 0
          /// and Width 10, x 0 and x 10 are outside and x 5 is inside.
          /// </summary>
          static bool IsInsideBounds(RectD bounds, double x, double y) {
            return x > bounds.X && x - bounds.X < bounds.Width && y > bounds.Y && y - bounds.Y < bounds.Height;
          }

          /// <summary>
          /// Sides are tried in the order top, right, bottom, left and the first hit wins, so a
          /// segment through a corner gets the point on the earlier side. Returns null if either
          /// point is null.
          /// </summary>
          PointD? CalcOctilinearBorderPoints(PointD? lastPt, PointD? point, PointD topLeft, PointD topRight, PointD bottomLeft, PointD bottomRight) {
            if (lastPt == null || point == null) {
              return null;
            }

            PointD? intersection = ComputeLineIntersection(lastPt.Value, point.Value, topLeft, topRight);
            if ( intersection == null ) {
              intersection = ComputeLineIntersection(lastPt.Value, point.Value, topRight, bottomRight);
            }

            if (intersection == null ) {
              intersection = ComputeLineIntersection(lastPt.Value, point.Value, bottomRight, bottomLeft);
            }

            if (intersection == null ) {
              intersection = ComputeLineIntersection(lastPt.Value, point.Value, bottomLeft, topLeft);
            }

            return intersection;
          }

          static PointD? ComputeLineIntersection( PointD lastPt, PointD point, PointD borderPt1, PointD borderPt2 ) {
            LineSegment seg2 = new LineSegment(borderPt1, borderPt2);
            // A null result from the 1e-8 tolerance test means this side is not hit.
            return LineSegment.GetIntersection(new LineSegment(lastPt, point), seg2, 1E-08);
          }

                /// <summary>
                /// This segment visitor searches the intersecting pair of constraints whose segments lie farthest apart
                /// </summary>
                sealed class SegmentAlignmentSearch : SegmentIntersectionVisitor.SegmentIntersectionVisitorInterface {
                    internal SharedSegmentAlignmentConstraint ResultConstraint;
                    internal bool Found;

                    internal SegmentAlignmentSearch() {
                        ResultConstraint = null;
                        Found = false;
                    }

                    /// <summary>
                    /// Adjacent segments, with an index gap of 0 or 1, are skipped because they
                    /// meet at their shared bend. Among the other pairs the largest gap wins, and
                    /// ties go to the pair reported first. Found turns true once a second
                    /// qualifying pair arrives, whether or not it replaces the first. Example:
                    /// pairs (1,3) then (2,5) give (2,5) with weight 3 and Found true.
                    /// </summary>
                    public void  handleSegmentIntersection( object o1, object o2 ) {
                        SegmentAlignmentConstraint obj1 = (SegmentAlignmentConstraint) o1;
                        SegmentAlignmentConstraint obj2 = (SegmentAlignmentConstraint) o2;
                        // Only pairs whose segments intersect within 1e-8 are counted.
                        PointD? intersection = LineSegment.GetIntersection( obj1.Segment, obj2.Segment, 1e-8 );
                        if ( intersection != null ) {
                            int num = Math.Abs( obj2.Index - obj1.Index );
                            if ( num <= 1 ) {
                                return;
                            }
                            if ( ResultConstraint != null ) {
                                Found = true;
                            }
                            if ( ResultConstraint == null || num > ResultConstraint.Weight ) {
                                ResultConstraint = new SharedSegmentAlignmentConstraint( obj1, obj2, intersection.Value, num );
                            }
                        }
                    }
                }

                #region Nested type: SegmentAlignmentConstraint

                /// <summary>
                /// A wrapper class that represents a polyline segment.
                /// This implements the IPlaneObject interface which is used for intersection queries
                /// using the sweep line algorithm.
                /// </summary>
                sealed class SegmentAlignmentConstraint : IPlaneObject {
                    /// <summary>
                    /// This is the segment's 1-based position in the searched path.
                    /// </summary>
                    internal readonly int Index;
                    internal readonly LineSegment Segment;

                    internal SegmentAlignmentConstraint( LineSegment segment, int index ) : this( segment.FirstEndPoint, segment.SecondEndPoint, index ) {
                    }

                    internal SegmentAlignmentConstraint( PointD p1, PointD p2, int index ) {
                        Segment = new LineSegment( p1, p2 );
                        Index = index;
                    }


                    #region IPlaneObject Members

                    /// <summary>
                    /// These are the bounds used by the sweep search; for a trimmed first or last
                    /// segment they cover only the trimmed part.
                    /// </summary>
                    public RectD Bounds {
                        get { return Segment.Bounds; }
                    }

                    #endregion
                }

                #endregion

                #region Nested type: SharedSegmentAlignmentConstraint

                /// <summary>
                /// This class represents a pair of intersecting constraints.
                /// </summary>
                sealed class SharedSegmentAlignmentConstraint {
                    readonly SegmentAlignmentConstraint _seg1;
                    readonly SegmentAlignmentConstraint _seg2;
                    readonly PointD _intersection;
                    /// <summary>
                    /// The index gap between the two segments, used to prefer the pair that removes
                    /// the most bends.
                    /// </summary>
                    readonly int _weight;

                    internal SharedSegmentAlignmentConstraint( SegmentAlignmentConstraint first, SegmentAlignmentConstraint second, PointD intersection, int weight ) {
                        _seg1 = first;
                        _seg2 = second;
                        _intersection = intersection;
                        _weight = weight;
                    }

                    internal PointD Intersection {
                        get { return _intersection; }
                    }

                    internal int Weight {
                        get { return _weight; }
                    }

                    // FirstIndex = index of the first segment in the polygon path of the current edge that is part of the alignment constraint
                    public int FirstIndex {
                        // The pair is ordered by index so the rebuild can copy the points before
                        // the lower index and from the higher index on.
                        get { return Math.Min( _seg1.Index, _seg2.Index ); }
                    }

                    // SecondIndex = index of the second segment in the polygon path of the current edge that is part of the alignment constraint
                    public int SecondIndex {
                        get { return Math.Max( _seg1.Index, _seg2.Index ); }
                    }
                }

                #endregion
        }
}
