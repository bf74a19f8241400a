/*
 * Gives every node of each layer of a hierarchical layout a center taken from existing coordinates
 * and edge paths, then orders each layer by those x values. SequenceNodeLayers reads grouping
 * data. When all nodes flagged by GetAlternativeNodes fall in one bounded group, it runs
 * AssignCoordinates twice on reduced layer sets with other nodes hidden, then does a final
 * ordering; otherwise it runs AssignCoordinates once. AssignCoordinates derives a y band per
 * layer, fills the shared edgePaths field and places nodes by type. LayerSegments and Segment
 * split paths among bends, and PropagateX passes x values up to waiting bends.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;


namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// This class implements a node sequencer to support keeping the same relative position of nodes in a layer.
    /// </summary>
    public class FromSketchSequencer : ISequencer
    {
        /// <summary>
        /// Set at the start of SequenceNodeLayers from the graph context. AssignCoordinates,
        /// PrepareEdgePaths and the group-node cases all read it, so SequenceNodeLayers has to run
        /// before any of them.
        /// </summary>
        private W3.GroupingSupport groupingInfo;
        /// <summary>
        /// Set on each SequenceNodeLayers call from RecursiveEdgeSupport.GetInstance and may be
        /// null. AssignCoordinates and PrepareEdgePaths check it before use, and AssignCoordinates
        /// calls c7H4 on it as its last step.
        /// </summary>
        private W3.RecursiveEdgeSupport edgeOrderInfo;
        /// <summary>
        /// Per-edge paths that SourcePoint, TargetPoint, EdgePath and InnerPoints use instead of
        /// the edge's own geometry. PrepareEdgePaths fills it and AssignCoordinates sets it back to
        /// null at the end. While it is null, or has no entry for an edge, those helpers fall back
        /// to the edge's port locations and GetPathList.
        /// </summary>
        private IMapper<Edge, YList<PointD>> edgePaths;

        /// <summary>
        /// Follows a chain of nodes from one of several bends that share the same x.
        /// SeparateAlongPaths advances all followers one edge at a time until their x values
        /// differ, and then uses that order for the bends.
        /// </summary>
        private sealed class PathFollower
        {
            /// <summary>
            /// The bend whose x is finally nudged; it stays fixed while Current moves along the
            /// chain.
            /// </summary>
            internal readonly Node Dummy;
            /// <summary>
            /// Current moves one edge per step in SeparateAlongPaths, and X caches its center x at
            /// the moment it was reached.
            /// </summary>
            internal Node Current;
            internal double X;

            internal PathFollower(Node dummy, Node sequenceNode, double x)
            {
                Dummy = dummy;
                Current = sequenceNode;
                X = x;
            }
        }

        /// <summary>
        /// Cuts one edge path into the pieces that lie in the vertical band of one layer and hands
        /// their x values to up to three bend nodes. Pieces crossing the upper line, the lower line
        /// or both are counted apart from pieces staying inside the band, because GetCandidates
        /// prefers crossing pieces when there are enough of them.
        /// </summary>
        private sealed class LayerSegments
        {
            private readonly LayoutGraph graph;
            /// <summary>
            /// upperBound is the smaller y (top of the band) and lowerBound the larger. layerY is
            /// both the y at which segment x values are evaluated and the y at which assigned nodes
            /// are centered.
            /// </summary>
            private readonly double upperBound, lowerBound, layerY;
            private YList<Segment> segments;
            /// <summary>
            /// fullCount counts segments touching both bounds and partialCount those touching
            /// exactly one. CompleteSegment decrements partialCount when it turns the last partial
            /// segment into a full one, which keeps the counts in step with the list.
            /// </summary>
            private int partialCount, fullCount;

            internal LayerSegments(LayoutGraph graph, YList<PointD> innerPoints, double upper, double lower,
                          double layerY)
            {
                this.graph = graph;
                this.upperBound = upper;
                this.lowerBound = lower;
                this.layerY = layerY;
                partialCount = 0;
                fullCount = 0;
                // Segments are built once here. AssignNodes later consumes them by removing the
                // ones it hands out.
                CollectSegments(innerPoints);
            }

            internal int SegmentCount()
            {
                return segments.Count;
            }


            /// <summary>
            /// Scans consecutive point pairs (p_0, p_1) and classifies each step: entering or
            /// leaving over the upper line, entering or leaving over the lower line, jumping over
            /// the whole band, or ending strictly inside. Inside points wait in segmentPoints until
            /// a crossing closes them. Example with bounds 10 and 20: the path (0,0),(0,15),(5,25)
            /// first opens a partial upper segment from (0,0) to (0,15). The lower crossing then
            /// completes it into one full segment with ends (0,0) and (5,25) and inner point
            /// (0,15).
            /// </summary>
            private void CollectSegments(YList<PointD> innerPoints)
            {
                segments = new YList<Segment>();
                if (innerPoints.Count != 0)
                {
                    Segment currentSegment = null;
                    PointD p_0 = innerPoints.FirstCell.Info;
                    // collect inner points of segment
                    YList<PointD> segmentPoints = new YList<PointD>();
                    // The first point has no predecessor to form a crossing with, so it is kept
                    // only when strictly inside the band.
                    if (p_0.Y > upperBound && p_0.Y < lowerBound)
                    {
                        segmentPoints.Add(p_0);
                    }
                    // Holds every point already used by a segment, so AddInnerSegment never builds
                    // a second segment from the same points.
                    HashSet<PointD> assignedPoints = new HashSet<PointD>();
                    ListCell<PointD> currentCell = innerPoints.FirstCell.Next;
                    while (currentCell != null)
                    {
                        PointD p_1 = currentCell.Info;
                        // we cross the line starting at upper bound but not ending there
                        if (p_0.Y < upperBound && p_1.Y > upperBound && p_1.Y <= lowerBound)
                        {
                            segmentPoints.Add(p_1);
                            // An open segment that covers only the opposite bound is merged with
                            // this crossing into one full segment, and currentSegment is cleared.
                            // Otherwise this step starts a new partial segment that a later
                            // crossing may complete.
                            if (currentSegment != null
                                && !currentSegment.CoversUpperBound() && currentSegment.CoversLowerBound())
                            {
                                // completes the partial segments that end at this line
                                CompleteSegment(currentSegment.Target, p_0, segmentPoints, assignedPoints,
                                      true, true, true);
                                currentSegment = null;
                            }
                            else
                            {
                                // The partial segment is kept in currentSegment so that a
                                // following crossing of the lower line can complete it.
                                currentSegment = AddSegment(p_0, p_1, null, true, false, assignedPoints);
                            }

                        }// we cross the line starting at upper bound but not staring there
                        else if (p_1.Y < upperBound && p_0.Y > upperBound && p_0.Y <= lowerBound)
                        {
                            if (currentSegment != null
                                && !currentSegment.CoversUpperBound() && currentSegment.CoversLowerBound())
                            {
                                // completes the partial segments that end at this line
                                CompleteSegment(currentSegment.Target, p_1, segmentPoints, assignedPoints,
                                      true, true, true);
                                currentSegment = null;
                            }
                            else
                            {
                                // Before a leaving segment is added, the pending inside points
                                // become their own inner segment. The last one, p_0, is dropped
                                // first because it becomes this crossing segment's end and is not
                                // yet in assignedPoints.
                                if (segmentPoints.Count != 0)
                                {
                                    segmentPoints.RemoveCell(segmentPoints.LastCell);
                                    AddInnerSegment(segmentPoints, assignedPoints);
                                    segmentPoints.Clear();
                                }
                                // Ends are stored as (inside point, outside point) so Source and
                                // Target follow the top-to-bottom order of the band.
                                currentSegment = AddSegment(p_1, p_0, null, true, false, assignedPoints);
                            }
                        }// we cross the line starting at lower bound but not ending there
                        else if (p_0.Y > lowerBound && p_1.Y >= upperBound && p_1.Y < lowerBound)
                        {
                            segmentPoints.Add(p_1);
                            if (currentSegment != null
                                && currentSegment.CoversUpperBound() && !currentSegment.CoversLowerBound())
                            {
                                // completes the partial segments that end at this line
                                CompleteSegment(p_0, currentSegment.Source, segmentPoints, assignedPoints,
                                      true, true, false);
                                currentSegment = null;
                            }
                            else
                            {
                                currentSegment = AddSegment(p_1, p_0, null, false, true, assignedPoints);
                            }

                        }// we cross the line starting at lower bound but not there
                        else if (p_1.Y > lowerBound && p_0.Y >= upperBound && p_0.Y < lowerBound)
                        {
                            if (currentSegment != null
                                && currentSegment.CoversUpperBound() && !currentSegment.CoversLowerBound())
                            {
                                // completes the partial segments that end at this line
                                CompleteSegment(p_1, currentSegment.Source, segmentPoints, assignedPoints,
                                      true, true, false);
                                currentSegment = null;
                            }
                            else
                            {
                                if (segmentPoints.Count != 0)
                                {
                                    segmentPoints.RemoveCell(segmentPoints.LastCell);
                                    AddInnerSegment(segmentPoints, assignedPoints);
                                    segmentPoints.Clear();
                                }
                                currentSegment = AddSegment(p_0, p_1, null, false, true, assignedPoints);
                            }

                            // we completely cross the layer
                        }
                        else if (p_0.Y < upperBound && p_1.Y > lowerBound)
                        {

                            // A step that jumps over the whole band gives a full segment with no
                            // inner points, and ComputeX then interpolates straight between its
                            // ends. currentSegment is cleared because nothing is left open.
                            AddSegment(p_0, p_1, null, true, true, assignedPoints);
                            currentSegment = null;
                        }
                        else if (p_0.Y > lowerBound && p_1.Y < upperBound)
                        {
                            AddSegment(p_1, p_0, null, true, true, assignedPoints);
                            currentSegment = null;
                        }// we are completely inside the layer
                        else if (p_1.Y > upperBound && p_1.Y < lowerBound)
                        {
                            segmentPoints.Add(p_1);
                        }

                        // p_0 always trails p_1 by one cell, so every step sees exactly one pair.
                        p_0 = p_1;
                        currentCell = currentCell.Next;
                    }

                    // there are remaining points which don't end at either bound,
                    // make the partial segment for it
                    if (segmentPoints.Count != 0)
                    {
                        AddInnerSegment(segmentPoints, assignedPoints);
                    }

                }
            }

            /// <summary>
            /// Makes a segment touching neither bound from the given inside points, leaving out
            /// those already used by another segment. Nothing is added when all of them are used.
            /// Such segments count in neither fullCount nor partialCount, and ComputeX averages
            /// their x values.
            /// </summary>
            private void AddInnerSegment(YList<PointD> segmentPoints, HashSet<PointD> assignedPoints)
            {
                YList<PointD> newSegmentList = new YList<PointD>();
                foreach (PointD segmentPoint in segmentPoints)
                {
                    if (!assignedPoints.Contains(segmentPoint))
                    {
                        newSegmentList.Add(segmentPoint);
                    }
                }
                if (newSegmentList.Count != 0)
                {
                    AddSegment(null, null, newSegmentList, false, false, assignedPoints);
                }
            }


            /// <summary>
            /// Replaces the most recently added segment, which has to be the open partial one, with
            /// a full segment. Its left end is targetUnassigned, its right end is sourceUnassigned,
            /// and reverse flips the collected inside points first. The caller's pending inside
            /// points are cleared afterwards, so they are consumed exactly once.
            /// </summary>
            private void CompleteSegment(PointD? sourceUnassigned, PointD? targetUnassigned, YList<PointD> currentSegmentPoints,
                              HashSet<PointD> assignedPoints,
                              bool coversLowerBound, bool coversUpperBound, bool reverse)
            {
                segments.RemoveCell(segments.LastCell);
                partialCount--;
                if (reverse)
                {
                    currentSegmentPoints.Reverse();
                }
                AddSegment(targetUnassigned, sourceUnassigned, currentSegmentPoints, coversLowerBound,
                      coversUpperBound, assignedPoints);
                currentSegmentPoints.Clear();
            }


            /// <summary>
            /// Appends a segment whose Source is leftPoint and whose Target is rightPoint, and
            /// records both ends and all inner points in assignedPoints. Both flags count the
            /// segment in fullCount, one flag in partialCount, and no flag in neither.
            /// </summary>
            private Segment AddSegment(PointD? leftPoint, PointD? rightPoint, YList<PointD> innerPoints,
                              bool coversUpperBound, bool coversLowerBound, HashSet<PointD> assignedPoints)
            {
                Segment result = new Segment(leftPoint, rightPoint, innerPoints, coversUpperBound, coversLowerBound);
                segments.Add(result);

                // keep track of assigned points
                if (leftPoint != null)
                {
                    assignedPoints.Add(leftPoint.Value);
                }

                if (rightPoint != null)
                {
                    assignedPoints.Add(rightPoint.Value);
                }

                if (innerPoints != null && innerPoints.Count != 0)
                {
                    for (int i = 0; i < innerPoints.Count; i++)
                    {
                        PointD pd = innerPoints[i];
                        assignedPoints.Add(pd);
                    }
                }

                if (coversUpperBound && coversLowerBound)
                {
                    fullCount++;
                }
                else if (coversUpperBound || coversLowerBound)
                {
                    partialCount++;
                }
                return result;
            }


            /// <summary>
            /// Chooses the segments that AssignNodes distributes. With onlyFullSegment and at least
            /// threshold full segments, only full ones are returned. Otherwise, if full plus
            /// partial segments reach threshold, those touching any bound are returned; otherwise
            /// every segment is. Example: threshold 2, one full and one partial segment,
            /// onlyFullSegment true: fullCount 1 is below 2, the sum 2 is enough, so both
            /// bound-touching segments are returned.
            /// </summary>
            private YList<Segment> GetCandidates(int threshold, bool onlyFullSegment)
            {
                YList<Segment> result;
                if (onlyFullSegment && fullCount >= threshold)
                {
                    result = new YList<Segment>();
                    for (ListCell<Segment> cell = segments.FirstCell; cell != null; cell = cell.Next)
                    {
                        Segment segment = cell.Info;
                        if (segment.CoversBoth())
                        {
                            result.Add(segment);
                        }
                    }
                }
                else if ((fullCount + partialCount) >= threshold)
                {
                    result = new YList<Segment>();
                    for (ListCell<Segment> cell = segments.FirstCell; cell != null; cell = cell.Next)
                    {
                        Segment segment = cell.Info;
                        if (segment.CoversUpperBound() || segment.CoversLowerBound())
                        {
                            result.Add(segment);
                        }
                    }
                }
                else
                {
                    // In this case the object's own list is returned, so removals in AssignNodes
                    // also shrink segments.
                    result = segments;
                }
                return result;
            }


            /**
        	 * Assigns a part of the x coordinate to the given bends, i.e.,
        	 * the segments computed in the constructor are assigned to the bends
        	 * ordered by x coordinate order.
        	 */

            internal void AssignNodes(Node n1, Node n2, Node n3, W3.FYu<Node> unassignedDummies, Edge edge,
                               int threshold,
                               bool onlyFullSegment)
            {
                // if only one node is specified the given segments are evenly divided to
                // that node and segments should not span more than one layer in that case
                bool onlySecondIsSpecified = n2 != null && n1 == null && n3 == null;
                // onlySecondIsSpecified is passed as GetCandidates' flag, so full segments are
                // preferred only when n2 alone is given. The method's onlyFullSegment argument is
                // used only in the check below.
                YList<Segment> currentSegments = GetCandidates(threshold, onlySecondIsSpecified);

                // A null node counts as already placed, so the even distribution skips it. n1
                // draws from the front of the candidates, n3 from the back, and n2 from the front,
                // the back or the middle depending on which of the other two exist.
                bool assignFirstByPos = n1 == null;
                bool assignThirdByPos = n3 == null;
                bool assignSecondByPos = n2 == null;

                // check whether many segments were found (then at least one node gets
                // x-coordinates by segmentation)
                if (onlyFullSegment && currentSegments.Count > threshold)
                {
                    // When onlyFullSegment is set and candidates outnumber threshold, a given node
                    // can be matched by position. This happens when its first predecessor is
                    // neither end of the edge and JYr does not hold for that predecessor in
                    // unassignedDummies. The node then takes the candidate closest to that
                    // predecessor's center x, and AssignClosest removes it so no later node takes
                    // it too.
                    Node source = edge.Source;
                    Node target = edge.Target;
                    if (n1 != null && n1.InDegree != 0)
                    {
                        Node n1Pred = n1.FirstInEdge.Source;
                        if (n1Pred != source && n1Pred != target
                            && !unassignedDummies.JYr(n1Pred))
                        {
                            assignFirstByPos = true;

                            double x = n1Pred.Layout.CenterX;
                            // get segment closest to this x coordinate
                            AssignClosest(n1, unassignedDummies, currentSegments, x);
                        }
                    }
                    if (n3 != null && n3.InDegree != 0)
                    {
                        Node n3Pred = n3.FirstInEdge.Source;
                        if (n3Pred != source && n3Pred != target
                            && !unassignedDummies.JYr(n3Pred))
                        {
                            assignThirdByPos = true;

                            double x = n3Pred.Layout.CenterX;
                            // get segment closest to this x coordinate
                            AssignClosest(n3, unassignedDummies, currentSegments, x);
                        }
                    }
                    if (n2 != null && n2.InDegree != 0)
                    {
                        Node n2Pred = n2.FirstInEdge.Source;

                        if (n2Pred != source && n2Pred != target
                            && !unassignedDummies.JYr(n2Pred))
                        {
                            assignSecondByPos = true;
                            double x = n2Pred.Layout.CenterX;
                            // get segment closest to this x coordinate
                            AssignClosest(n2, unassignedDummies, currentSegments, x);
                        }
                    }
                }

                // evenly distribute remaining nodes
                if (!assignFirstByPos)
                {
                    // Even distribution: n1 takes the first remaining candidate and n3 the last,
                    // and each is removed so n2 cannot reuse it. Example: with five candidates and
                    // all three nodes unplaced, n1 gets index 0, n3 index 4, and n2 index 3/2 = 1
                    // of the three left, which is the middle one.
                    AssignToSegment(n1, unassignedDummies, currentSegments.First);
                    currentSegments.RemoveCell(currentSegments.FirstCell);
                }
                if (!assignThirdByPos)
                {
                    AssignToSegment(n3, unassignedDummies, currentSegments.Last);
                    currentSegments.RemoveCell(currentSegments.LastCell);
                }
                if (!assignSecondByPos)
                {
                    // With only n1 given, n2 takes the next candidate after it; with only n3, the
                    // one before it. When both or neither are given, n2 takes the middle of what
                    // remains.
                    if (n1 != null && n3 == null)
                    {
                        AssignToSegment(n2, unassignedDummies, currentSegments.First);
                    }
                    else if (n1 == null && n3 != null)
                    {
                        AssignToSegment(n2, unassignedDummies, currentSegments.Last);
                    }
                    else
                    {
                        AssignToSegment(n2, unassignedDummies, currentSegments[currentSegments.Count / 2]);
                    }
                }
            }

            /// <summary>
            /// Picks the candidate whose ComputeX is nearest to x and stops early on an exact
            /// match. It removes that candidate, centers node at that x on layerY and passes the x
            /// up the node's incoming chain. Ties keep the earlier candidate, because only a
            /// strictly smaller distance replaces the best. Example: candidates at 10, 30 and 50
            /// with x = 36 give distances 26, 6 and 14, so 30 is taken.
            /// </summary>
            private void AssignClosest(Node node, W3.FYu<Node> unassignedDummies,
                              YList<Segment> currentSegments, double x)
            {
                // determine closest segment
                double distance = Double.MaxValue;
                double bestX = Double.MaxValue;
                ListCell<Segment> closestSegment = null;
                for (ListCell<Segment> segmentCell = currentSegments.FirstCell;
                     segmentCell != null; segmentCell = segmentCell.Next)
                {
                    double newX = segmentCell.Info.ComputeX(upperBound, lowerBound, layerY);

                    double d = Math.Abs(x - newX);
                    if (d < distance)
                    {
                        distance = d;
                        closestSegment = segmentCell;
                        bestX = newX;
                        if (distance == 0)
                        {
                            break;
                        }
                    }
                }

                // assign closest x value and remove segment
                currentSegments.RemoveCell(closestSegment);
                // The node's y is moved to layerY along with the new x.
                node.Layout.SetCenter(bestX, layerY);
                PropagateX(graph, unassignedDummies, node, node.FirstInEdge, bestX);
            }

            /// <summary>
            /// Centers node at the segment's x on layerY and hands the same x to PropagateX, so
            /// waiting nodes above it in its chain line up with it.
            /// </summary>
            private void AssignToSegment(Node node, W3.FYu<Node> unassignedDummies, Segment segment)
            {
                double xPos = segment.ComputeX(upperBound, lowerBound, layerY);
                node.Layout.SetCenter(xPos, layerY);
                PropagateX(graph, unassignedDummies, node, node.FirstInEdge, xPos);
            }


        }

        /// <summary>
        /// A piece of a path inside one layer band: optional ends Source and Target, inner points,
        /// and flags for the band lines it crosses. In CollectSegments, crossing segments always
        /// get both ends, while inner segments get no ends and only points. ComputeX relies on this
        /// when it reads Source.Value and Target.Value.
        /// </summary>
        private sealed class Segment
        {
            private readonly YList<PointD> innerPoints;
            internal readonly PointD? Source;
            internal readonly PointD? Target;
            private readonly bool coversUpper;
            private readonly bool coversLower;

            internal Segment(PointD? source, PointD? target,
                          YList<PointD> innerPoints, bool coversUpperBound, bool coversLowerBound)
            {
                this.Source = source;
                this.Target = target;
                if (innerPoints != null)
                {
                    this.innerPoints = new YList<PointD>(innerPoints);
                }
                coversUpper = coversUpperBound;
                coversLower = coversLowerBound;
            }

            /// <summary>
            /// Inner-only segments return the mean x of their points; for example, x values 2, 4
            /// and 9 give 5. Crossing segments with inner points add Source and Target to that
            /// list, interpolate along it at layerY, then remove them again so later calls see the
            /// same list. Crossing segments without inner points interpolate directly. Example:
            /// Source (0,0), Target (10,20) and layerY 15 give 0 + 10 * 15/20 = 7.5.
            /// </summary>
            internal double ComputeX(double upperBound, double lowerBound, double layerY)
            {

                if (innerPoints != null && (!coversUpper && !coversLower))
                {
                    double sx = 0;
                    // the average is choosen
                    for (int i = 0; i < innerPoints.Count; i++)
                    {
                        PointD pd = innerPoints[i];
                        sx += pd.X;
                    }
                    return sx / innerPoints.Count;
                }
                // The bounds passed here limit which inner points InterpolatePathX treats as
                // inside the band.
                if (innerPoints != null)
                {
                    innerPoints.AddFirst(Source.Value);
                    innerPoints.AddLast(Target.Value);
                    double result = InterpolatePathX(innerPoints, upperBound, lowerBound, layerY);
                    innerPoints.RemoveCell(innerPoints.FirstCell);
                    innerPoints.RemoveCell(innerPoints.LastCell);
                    return result;
                }
                return InterpolateX(Source.Value, Target.Value, layerY);
            }

            internal bool CoversBoth()
            {
                return (coversLower && coversUpper);
            }

            internal bool CoversUpperBound()
            {
                return coversUpper;
            }

            internal bool CoversLowerBound()
            {
                return coversLower;
            }
        }


        /**
	 * Sequences the nodes of given layout graph, i.e., changes the order of nodes in their layers,
	 * and saves the result in the given context.
	 * @param graph the [[LayoutGraph]] that was given to the layout core
	 * @param layoutContext the context that has to be adjusted after node ordering
	 */
        public virtual void SequenceNodeLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
            // Both fields are set here before any helper runs, because AssignCoordinates and
            // PrepareEdgePaths read them.
            groupingInfo = graph.Context.GetData<W3.GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
            edgeOrderInfo = W3.RecursiveEdgeSupport.GetInstance(graph);

            IMapper<Node, IRectangle> groupBoundsDp = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);

            // Flags the nodes GetAlternativeNodes returns for these alternative group bounds; only
            // flagged nodes are examined below.
            IMapper<Node, bool> unnecessary = groupingInfo.GetAlternativeNodes(graph, layoutContext, groupBoundsDp, null);

            HashSet<W3.GroupTreeNode> groups = new HashSet<W3.GroupTreeNode>();
            // Without alternative group bounds the set stays empty, and the single
            // AssignCoordinates pass at the end runs.
            if (groupBoundsDp != null)
            {
                for (int i = 0; i < layers.Count; i++)
                {
                    for (ListCell<Node> n = layers[i].Nodes.FirstCell; n != null; n = n.Next)
                    {
                        Node node = n.Info;
                        if (unnecessary[node])
                        {

                            // Climbs from a flagged node's parent to the first ancestor that has
                            // alternative bounds and records that ancestor's group data. The set
                            // drops duplicates, so groups.Count is the number of distinct groups
                            // the flagged nodes belong to.
                            Node ga = groupingInfo.GetParent(node);

                            while (groupBoundsDp[ga] == null && ga != null)
                            {
                                ga = groupingInfo.GetParent(ga);
                            }

                            groups.Add(groupingInfo.GetGroupData(ga));
                        }
                    }
                }
            }


            // The two-pass handling runs only when every flagged node lies in one and the same
            // bounded group. No group or several groups lead to the single pass below.
            if (groups.Count == 1)
            {
                W3.GroupTreeNode group = W3.CollectionUtil.CreateIterator<W3.GroupTreeNode>(groups).Next();
                IMapper<HierarchicalLayoutLayer, int> layer2Index = zaldaNia.Utils.Mappers.CreateMapper<HierarchicalLayoutLayer, int>();
                // First pass: t holds only the flagged nodes, in one new Regular layer for each
                // original layer that contains any. Every other node is hidden, so
                // AssignCoordinates sees only the group's inner part. layer2Index records the
                // original index of each new layer.
                HierarchicalLayoutContext t = new HierarchicalLayoutContext(layoutContext, new YList<HierarchicalLayoutLayer>());

                LayoutGraphHider hider = new LayoutGraphHider(graph);


                for (int i = 0; i < layers.Count; i++)
                {
                    HierarchicalLayoutLayer layer = layers[i];
                    HierarchicalLayoutLayer newLayer = null;
                    for (ListCell<Node> n = layer.Nodes.FirstCell; n != null; n = n.Next)
                    {
                        Node node = n.Info;

                        if (unnecessary[node])
                        {
                            if (newLayer == null)
                            {
                                newLayer = t.InsertLayer(HierarchicalLayoutLayerType.Regular, t.Layers.Count);
                                layer2Index[newLayer] = i;
                            }

                            newLayer.Add(node);
                        }
                        else
                        {
                            hider.Hide(node);
                        }
                    }
                }


                // The true flag makes PrepareEdgePaths clip alternative edge paths to the bounds
                // of their group.
                AssignCoordinates(graph, t, true);

                // The hidden nodes are restored before the second pass hides the flagged nodes
                // instead.
                hider.UnhideAll();

                IList<Node> addedNodes = new YList<Node>();

                // The X and Width of this rectangle place the generated nodes, and its Y seeds y
                // for layers without Regular nodes.
                IRectangle bounds = group.Q7lm;

                double y = bounds.Y;
                HierarchicalLayoutContext t2 = new HierarchicalLayoutContext(layoutContext, new YList<HierarchicalLayoutLayer>());

                // Both carry state from the previous layer: wasLower says it had no Regular node,
                // and p0Y is the largest bottom found among its Regular nodes.
                bool wasLower = true;
                double p0Y = 0;

                for (int i = 0; i < layers.Count; i++)
                {

                    HierarchicalLayoutLayer layer = layers[i];
                    HierarchicalLayoutLayer newLayer = t2.InsertLayer(HierarchicalLayoutLayerType.Regular, t2.Layers.Count);

                    bool isLower = true;

                    // Top and bottom range of this layer's Regular nodes, widened node by node in
                    // the loop below.
                    double p0Min = double.MaxValue;
                    double p0Max = double.Epsilon;


                    for (ListCell<Node> n = layer.Nodes.FirstCell; n != null; n = n.Next)
                    {
                        Node node = n.Info;
                        if (unnecessary[node])
                        {
                            hider.Hide(node);
                        }
                        else
                        {
                            // Only Regular nodes clear isLower and widen the y range; other kinds
                            // are just added to the new layer.
                            if (t2.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Regular)
                            {
                                isLower = false;
                                p0Min = Math.Min(p0Min, node.Layout.Y);
                                p0Max = Math.Max(p0Max, node.Layout.Y + node.Layout.Height);
                            }
                            newLayer.Add(node);
                        }
                    }


                    // Each original layer whose index lies between the group's fromLayer and
                    // toLayer indexes gets a generated node. It is as wide as the group, 4 units
                    // tall, and belongs to the group's parent through its node context.
                    if (i >= group.fromLayer.Index && i <= group.toLayer.Index)
                    {
                        Node generated = graph.CreateNode(null);
                        HierarchicalLayoutNodeContext nodeContext = layoutContext.ItemFactory.CreateNormalNodeContext(generated);
                        if (nodeContext != null)
                        {
                            nodeContext.GroupNode = groupingInfo.GetParent(group.graphNode);
                        }
                        addedNodes.Add(generated);


                        // In the group's first layer the node sits at the group's left edge, at
                        // the smaller of the group top and this layer's Regular top.
                        if (i == group.fromLayer.Index)
                        {
                            generated.Layout.SetLocation(bounds.X, Math.Min(bounds.Y, p0Min));

                        }
                        else
                        {
                            // Later layers: a layer without Regular nodes that follows another
                            // such layer reuses y. One that follows a layer with Regular nodes
                            // starts 0.1 below that layer's bottom and stores the value in y. A
                            // layer with Regular nodes uses its own top p0Min. Example: the
                            // previous bottom is 120 and the current layer is empty, so v = 120.1.
                            double v;
                            if (isLower)
                            {
                                if (wasLower)
                                {
                                    v = y;
                                }
                                else
                                {
                                    v = p0Y + 0.1;
                                    y = v;
                                }
                            }
                            else
                            {
                                v = p0Min;
                                y = v;
                            }
                            generated.Layout.SetLocation(bounds.X, v);
                        }

                        generated.Layout.SetSize(bounds.Width, 4);

                        newLayer.Add(generated);

                    }
                    wasLower = isLower;
                    p0Y = p0Max;
                }


                // Second pass over t2, with flagged nodes hidden and the generated nodes present;
                // false turns clipping off.
                AssignCoordinates(graph, t2, false);

                hider.UnhideAll();

                // Generated nodes are removed once the pass is done, so only the x values they
                // helped to produce remain.
                foreach (var added in addedNodes)
                {
                    graph.Remove(added);
                }

                // Sets each node's context back to its layer in layoutContext, after t and t2 had
                // put the nodes into layers of their own.
                for (int i = 0; i < layers.Count; i++)
                {
                    HierarchicalLayoutLayer layer = layers[i];
                    for (ListCell<Node> n = layer.Nodes.FirstCell; n != null; n = n.Next)
                    {
                        Node node = n.Info;
                        layoutContext.GetNodeContext(node).setLayer(layer);
                    }
                }

                double groupCenterX = bounds.X + bounds.Width * 0.5;

                // Final ordering: two flagged or two unflagged nodes compare by center x. A
                // flagged node against an unflagged one is compared as if it stood at
                // groupCenterX. Example: with a group center of 50, a flagged node at 10 and an
                // unflagged node at 40 compare as 50 against 40, so the flagged node sorts after
                // it.
                GivenSequenceSequencer sequencer = new GivenSequenceSequencer(null);
                sequencer.SequenceComparison = (n1, n2) =>
                {
                    bool con1 = unnecessary[n1];
                    bool con2 = unnecessary[n2];

                    if (con1 == con2)
                    {
                        return W3.IEnumerableExtensions.Compare(n1.Layout.CenterX, n2.Layout.CenterX);
                    }
                    if (con1)
                    {
                        return W3.IEnumerableExtensions.Compare(groupCenterX, n2.Layout.CenterX);
                    }
                    return W3.IEnumerableExtensions.Compare(n1.Layout.CenterX, groupCenterX);
                };
                sequencer.SequenceNodeLayers(graph, layoutContext);

            }
            else
            {
                AssignCoordinates(graph, layoutContext, false);
            }

            // Runs on both paths, after the new order has been applied.
            groupingInfo.ApplyGroupOrder(layoutContext);
        }

        /// <summary>
        /// Computes a y band and a y coordinate for each layer and gives every node a center taken
        /// from edge geometry according to its node type. It then separates bends that ended up
        /// with equal x and sorts each layer by x with GivenSequenceSequencer. Finally it resets
        /// edgePaths and calls c7H4 on edgeOrderInfo. Nodes in handledNodes were already placed
        /// together with an earlier node of the same layer and are skipped.
        /// </summary>
        private void AssignCoordinates(LayoutGraph graph, HierarchicalLayoutContext layoutContext, bool wasReverseHierarchy)
        {
            IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;

            IMapper<Node, IRectangle> groupBoundsDp = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
            IMapper<Edge, IEnumerable<PointD>> edgePathDp = graph.Context.GetItemData<IEnumerable<PointD>>(HierarchicalLayout.AlternativeEdgePathDataKey);

            int layerCount = layers.Count;
            // upper[i] becomes the smallest top and lower[i] the largest bottom of the Regular and
            // ProxyForEdgeAtGroup nodes in layer i, taken from alternative group bounds where
            // present. The MaxValue and MinValue start values mark layers with no such node.
            double[] upper = new double[layerCount];
            double[] lower = new double[layerCount];
            YList<Node>[] sameLayerNodes = new YList<Node>[layerCount];

            W3.ArrayOps.SetAll(upper, double.MaxValue);
            W3.ArrayOps.SetAll(lower, double.MinValue);

            for (int i = 0; i < layerCount; i++)
            {
                for (ListCell<Node> n = layers[i].Nodes.FirstCell; n != null; n = n.Next)
                {
                    Node node = n.Info;
                    HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
                    if (nodeContext.Type == HierarchicalLayoutNodeType.Regular
                        || nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                    {
                        IRectangle sRect = GetBounds(node, groupBoundsDp);
                        double h = sRect.Height;
                        double y = sRect.Y;
                        double low = y + h;
                        if (lower[i] < low)
                        {
                            lower[i] = low;
                        }
                        if (upper[i] > y)
                        {
                            upper[i] = y;
                        }
                    }
                }
            }

            // Forward fill for layers without a top: layer 0 uses its bottom minus 1. Later layers
            // use one unit below the previous layer's bottom when it is known, else one unit below
            // the previous top. Example: the previous layer spans 100 to 140 and this one is
            // empty, so upper = 141.
            for (int i = 0; i < layerCount; i++)
            {
                if (upper[i] == double.MaxValue)
                {
                    if (i < 1)
                    {
                        upper[i] = lower[i] - 1;
                    }
                    else if (lower[i - 1] != double.MinValue)
                    {
                        upper[i] = lower[i - 1] + 1;
                    }
                    else
                    {
                        upper[i] = upper[i - 1] + 1;
                    }
                }
            }

            // Backward fill for layers without a bottom: they take the next layer's top, and the
            // last layer takes its own top plus 1. It runs after the forward fill, so the tops it
            // reads are already filled in.
            for (int i = layerCount - 1; i >= 0; i--)
            {
                if (lower[i] == double.MinValue)
                {
                    if (i < layerCount - 1)
                    {
                        lower[i] = upper[i + 1];
                    }
                    else
                    {
                        lower[i] = upper[i] + 1;
                    }
                }
            }

            double[] layerCoordinates = new double[layerCount];
            // Group-node layers sit between their neighbours instead of in their own band. A
            // SourceGroupNodes layer lies between the previous bottom and the next top, at one
            // quarter of the gap when a TargetGroupNodes layer follows directly, and that one then
            // lies at three quarters. Example: previous bottom 100 and following top 140 give 110
            // and 130. Indexes i-1, i+1 and i+2 are read without checks, so these layer types need
            // neighbours.
            for (int i = 0; i < layerCount; i++)
            {
                HierarchicalLayoutLayer layer = layers[i];
                if (layer.Type == HierarchicalLayoutLayerType.SourceGroupNodes)
                {
                    if (layers[i + 1].Type == HierarchicalLayoutLayerType.TargetGroupNodes)
                    {
                        layerCoordinates[i] = (lower[i - 1]*3 + upper[i + 2])*0.25;
                    }
                    else
                    {
                        layerCoordinates[i] = (lower[i - 1] + upper[i + 1])*0.5;
                    }
                }
                else if (layer.Type == HierarchicalLayoutLayerType.TargetGroupNodes)
                {
                    if (layers[i - 1].Type == HierarchicalLayoutLayerType.SourceGroupNodes)
                    {
                        layerCoordinates[i] = (lower[i - 2] + upper[i + 1]*3)*0.25;
                    }
                    else
                    {
                        layerCoordinates[i] = (lower[i - 1] + upper[i + 1])*0.5;
                    }
                }
                else
                {
                    layerCoordinates[i] = ((upper[i] + lower[i])*0.5);
                }
            }

            // Paths have to be ready before the node loop, because SourcePoint, TargetPoint,
            // EdgePath and InnerPoints all read edgePaths.
            PrepareEdgePaths(graph, layoutContext, upper, lower, wasReverseHierarchy);

            // handledNodes collects nodes placed together with another node of their layer, which
            // are skipped when reached. unassignedDummies collects bends that found no position
            // yet; PropagateX later gives them the x of a successor that was placed.
            W3.FYu<Node> handledNodes = new W3.FYu<Node>();
            W3.FYu<Node> unassignedDummies = new W3.FYu<Node>();

            for (int i = 0; i < layerCount; i++)
            {
                HierarchicalLayoutLayer layer = layers[i];

                // previous layer in the adjustedSequence (i.e., crossings have
                // already been removed in the previous layer)
                int previousLayerIdx, nextLayerIdx;
                // These indexes skip a paired group-node layer in the same way as the layer y
                // computation above. Only the SourceGroupNode and TargetGroupNode cases use them.
                if (layer.Type == HierarchicalLayoutLayerType.SourceGroupNodes)
                {
                    previousLayerIdx = i - 1;
                    if (layers[i + 1].Type == HierarchicalLayoutLayerType.TargetGroupNodes)
                    {
                        nextLayerIdx = i + 2;
                    }
                    else
                    {
                        nextLayerIdx = i + 1;
                    }
                }
                else if (layer.Type == HierarchicalLayoutLayerType.TargetGroupNodes)
                {
                    nextLayerIdx = i + 1;
                    if (layers[i - 1].Type == HierarchicalLayoutLayerType.SourceGroupNodes)
                    {
                        previousLayerIdx = i - 2;
                    }
                    else
                    {
                        previousLayerIdx = i - 1;
                    }
                }
                else
                {
                    previousLayerIdx = i - 1;
                    nextLayerIdx = i + 1;
                }


                double y = layerCoordinates[i];
                YList<Node> curSameLayerNodes = new YList<Node>();

                for (ListCell<Node> n = layer.Nodes.FirstCell; n != null; n = n.Next)
                {
                    Node node = n.Info;
                    if (handledNodes.JYr(node))
                    {
                        continue;
                    }

                    HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
                    double nodeX = node.Layout.CenterX;
                    HierarchicalLayoutNodeType type = nodeContext.Type;
                    // Regular nodes are only moved when they have alternative group bounds, which
                    // center them in those bounds at this layer's y; otherwise they keep their
                    // position.
                    if (type == HierarchicalLayoutNodeType.Regular)
                    {
                        if (groupBoundsDp != null)
                        {
                            IRectangle bounds = groupBoundsDp[node];
                            if (bounds != null)
                            {
                                node.Layout.SetCenter(bounds.X + bounds.Width * 0.5, y);
                            }
                        }
                        // While bends are waiting, each incoming edge is followed through
                        // AssociatedEdge links until a link is null or points back to itself. If
                        // E7Ht holds for the edge reached, its end point at this node is passed up
                        // the chain by PropagateX.
                        if (unassignedDummies.IYi() > 0)
                        {
                            foreach (Edge inEdge in node.InEdges)
                            {
                                Edge originalEdge = inEdge;
                                for (Edge next = layoutContext.GetEdgeContext(originalEdge).AssociatedEdge;
                                     next != null && next != originalEdge;
                                     originalEdge = next, next = layoutContext.GetEdgeContext(originalEdge).AssociatedEdge)
                                {
                                }
                                if (edgeOrderInfo != null && edgeOrderInfo.E7Ht(originalEdge))
                                {
                                    PointD anchor = node == originalEdge.Source ? SourcePoint(originalEdge) : TargetPoint(originalEdge);
                                    PropagateX(graph, unassignedDummies, node, inEdge, anchor.X);
                                }
                            }
                        }
                    }
                    else if (type == HierarchicalLayoutNodeType.SourceGroupNode)
                    {
                        // Group nodes take the mean x at which their edges reach the neighbouring
                        // band. Incoming edges are read against the top of the next layer and
                        // outgoing ones against the bottom of the previous layer; a node with no
                        // edges gets x 0.
                        nodeX = 0;
                        // get average position of the incoming/outgoing edges
                        if (node.InDegree > 0)
                        {
                            nodeX = AverageEdgeX(layoutContext, node, upper[nextLayerIdx], y, true);
                        }
                        else if (node.OutDegree > 0)
                        {
                            nodeX = AverageEdgeX(layoutContext, node, lower[previousLayerIdx], y, false);
                        }

                        node.Layout.SetCenter(nodeX, y);
                    }
                    else if (type == HierarchicalLayoutNodeType.TargetGroupNode)
                    {
                        nodeX = 0;
                        // get average position of the incoming/outgoing edges
                        if (node.OutDegree > 0)
                        {
                            nodeX = AverageEdgeX(layoutContext, node, lower[previousLayerIdx], y, false);
                        }
                        else if (node.InDegree > 0)
                        {
                            nodeX = AverageEdgeX(layoutContext, node, upper[nextLayerIdx], y, true);
                        }
                        node.Layout.SetCenter(nodeX, y);
                    }
                    else if (type == HierarchicalLayoutNodeType.SourceBackLoopProxy)
                    {
                        // The path runs from the source point to the target point; the source
                        // point comes from the associated edge when it has an alternative path,
                        // else from the first same-layer edge. It is scanned backwards for the
                        // last point above both the path start and y, and x is interpolated on the
                        // step after that point. Without such a point the two path ends are used.
                        // Example: steps (0,0) to (10,20) at y 15 give 7.5.
                        Edge associatedEdge = nodeContext.AssociatedEdge;
                        HierarchicalLayoutEdgeContext e = layoutContext.GetEdgeContext(associatedEdge);
                        if (e.AssociatedEdge != null)
                        {
                            associatedEdge = e.AssociatedEdge;
                        }

                        YList<PointD> path = InnerPoints(associatedEdge);
                        Edge sl = nodeContext.FirstSameLayerEdgeCell.Info;

                        bool hasFixedControlPoint = edgePathDp != null && edgePathDp[associatedEdge] != null;
                        PointD p0 = SourcePoint(hasFixedControlPoint ? associatedEdge : sl);
                        path.AddFirst(p0);
                        path.AddLast(TargetPoint(associatedEdge));
                        PointD p1 = path.Last;
                        PointD p2 = path.First;
                        ListCell<PointD> current = path.LastCell.Previous;

                        while (current != null)
                        {
                            PointD p = current.Info;
                            if (p.Y < p2.Y && p.Y < y)
                            {
                                // now p is the point where the line crosses the layout
                                p2 = p;
                                p1 = current.Next.Info;
                                break;
                            }
                            current = current.Previous;
                        }
                        // A horizontal step would divide by zero, so the mean of its two x values
                        // is used instead.
                        if (p1.Y != p2.Y)
                        {
                            nodeX = p2.X + (p1.X - p2.X)*((y - p2.Y)/(p1.Y - p2.Y));
                        }
                        else
                        {
                            nodeX = (p2.X + p1.X)*0.5;
                        }
                        node.Layout.SetCenter(nodeX, y);
                    }
                    else if (type == HierarchicalLayoutNodeType.TargetBackLoopProxy)
                    {
                        // Mirror of the source case. The path is scanned forward from its second
                        // point for the first point below both the path end and y, and x is
                        // interpolated on the step ending there. Without such a point the two path
                        // ends are used.
                        Edge associatedEdge = nodeContext.AssociatedEdge;
                        HierarchicalLayoutEdgeContext e = layoutContext.GetEdgeContext(associatedEdge);
                        if (e.AssociatedEdge != null)
                        {
                            associatedEdge = e.AssociatedEdge;
                        }

                        YList<PointD> path = InnerPoints(associatedEdge);
                        Edge sl = nodeContext.FirstSameLayerEdgeCell.Info;

                        bool hasFixedControlPoint = edgePathDp != null && edgePathDp[associatedEdge] != null;
                        path.AddLast(TargetPoint(hasFixedControlPoint ? associatedEdge : sl));
                        path.AddFirst(SourcePoint(associatedEdge));

                        PointD p1 = path.Last;
                        PointD p2 = path.First;
                        ListCell<PointD> current = path.FirstCell.Next;
                        while (current != null)
                        {
                            PointD p = current.Info;
                            if (p.Y > p1.Y && p.Y > y)
                            {
                                p2 = current.Previous.Info;
                                p1 = p;
                                // now p is the point where the line crosses the node
                                break;
                            }
                            current = current.Next;
                        }

                        if (p1.Y != p2.Y)
                        {
                            nodeX = p2.X + (p1.X - p2.X)*((y - p2.Y)/(p1.Y - p2.Y));
                        }
                        else
                        {
                            nodeX = (p2.X + p1.X)*0.5;
                        }
                        node.Layout.SetCenter(nodeX, y);
                    }
                    else if (type == HierarchicalLayoutNodeType.SameLayerCenterNode)
                    {
                        // The edge's path is extended by the port locations of its two same-layer
                        // edges. isReversedEdge true selects steps whose y increases, and false
                        // those whose y does not. The first selected step that spans the vertical
                        // middle of the two ends is interpolated at y; if none spans it, the last
                        // selected step is used. A horizontal result falls back to the mean x of
                        // the path ends.
                        Edge edge = nodeContext.AssociatedEdge;
                        LayoutPortCandidate srcPortCandidate = layoutContext.GetEdgeContext(edge).SelectedSourcePortCandidate;
                        LayoutPortCandidate tgtPortCandidate = layoutContext.GetEdgeContext(edge).SelectedTargetPortCandidate;
                        bool isReversedEdge = (srcPortCandidate != null && srcPortCandidate.IsOnTopSide) ||
                                              (tgtPortCandidate != null && tgtPortCandidate.IsOnBottomSide);
                        YList<PointD> points = W3.GraphPathHelpers.GetOriginalPathList(edge);
                        Edge upper_sl = nodeContext.FirstSameLayerEdgeCell.Info;
                        Edge lower_sl = nodeContext.FirstSameLayerEdgeCell.Next.Info;
                        PointD p_00, p_01;

                        // Which same-layer edge supplies the start point depends on whether
                        // upper_sl joins this node to the edge's source.
                        if (upper_sl.Opposite(node) == edge.Source)
                        {
                            points.AddFirst(upper_sl.SourcePortLocation);
                            points.AddLast(lower_sl.TargetPortLocation);
                        }
                        else
                        {
                            points.AddFirst(lower_sl.SourcePortLocation);
                            points.AddLast(upper_sl.TargetPortLocation);
                        }
                        p_00 = points.First;
                        p_01 = points.Last;

                        // Example: ends at y 10 and 50 give middleY 30, so a step from y 20 to y
                        // 40 stops the search.
                        double middleY = (p_00.Y + p_01.Y)*0.5;
                        for (ListCell<PointD> current = points.FirstCell.Next; current != null; current = current.Next)
                        {
                            PointD p1 = current.Previous.Info;
                            PointD p2 = current.Info;
                            if (isReversedEdge == (p2.Y > p1.Y))
                            {
                                // we found one of both lines that can be intersected
                                p_00 = (p2.Y < p1.Y) ? p2 : p1;
                                p_01 = (p2.Y > p1.Y) ? p2 : p1;
                                if (p_00.Y < middleY && p_01.Y >= middleY)
                                {
                                    break;
                                }
                            }
                        }
                        if ((p_01.Y - p_00.Y) != 0)
                        {
                            nodeX = p_00.X + (p_01.X - p_00.X)*((y - p_00.Y)/(p_01.Y - p_00.Y));
                        }
                        else
                        {
                            PointD head = points.First;
                            double minX = head.X;
                            PointD tail = points.Last;
                            double maxX = tail.X;
                            nodeX = (minX + maxX)*0.5;
                        }
                        node.Layout.SetCenter(nodeX, y);
                    }
                    else if (type == HierarchicalLayoutNodeType.Bend)
                    {
                        Edge bendAssociatedEdge = nodeContext.AssociatedEdge;
                        HierarchicalLayoutEdgeContext bendEdgeCtx = layoutContext.GetEdgeContext(bendAssociatedEdge);
                        HierarchicalLayoutNodeContext bendSrcCtx = layoutContext.GetNodeContext(bendAssociatedEdge.Source);
                        HierarchicalLayoutNodeContext bendTgtCtx = layoutContext.GetNodeContext(bendAssociatedEdge.Target);

                        PointD? fromClosestPredNode = null;
                        PointD? fromClosestSuccNode = null;
                        bool hasSequenceInfo = false;
                        bool isReversedBend = false;
                        Node firstBend = null;
                        Node middleBend = null;
                        Node lastBend = null;

                        // A bend whose edge context links onward is traced to its original edge,
                        // and if E7Ht holds, that edge's end points are used. Categories x7Kr and
                        // Y7Ko mark the bend as reversed, and it is placed alone. Otherwise all
                        // bends of that edge in this layer are sorted into first, middle and last
                        // by the BendType of their RecursiveEdgeBend neighbours and marked
                        // handled.
                        if (bendEdgeCtx != null && bendEdgeCtx.AssociatedEdge != null)
                        {
                            Edge a_e = GetOriginalEdge(layoutContext, nodeContext);

                            hasSequenceInfo = edgeOrderInfo != null && edgeOrderInfo.E7Ht(a_e);
                            if (hasSequenceInfo)
                            {
                                bendAssociatedEdge = a_e;

                                fromClosestPredNode = SourcePoint(bendAssociatedEdge);
                                fromClosestSuccNode = TargetPoint(bendAssociatedEdge);

                                W3.EdgeCategory direction = edgeOrderInfo.S7Hq(a_e);
                                if (direction == W3.EdgeCategory.x7Kr || direction == W3.EdgeCategory.Y7Ko)
                                {
                                    isReversedBend = true;
                                    handledNodes.hYP(node);
                                }
                                else
                                {
                                    YList<Node> a_dummies = GetBendsOfEdge(layer, a_e, layoutContext);
                                    // The edge needs one to three bend nodes in this layer; any
                                    // other count stops the layout with InvalidOperationException.
                                    if (a_dummies.Count == 0 || a_dummies.Count > 3)
                                    {
                                        throw new InvalidOperationException("Zero or > 3 bend nodes of the edge in the same layer!");
                                    }

                                    foreach (var a_dummy in a_dummies)
                                    {
                                        Edge bendEdge = layoutContext.GetNodeContext(a_dummy).AssociatedEdge;
                                        HierarchicalLayoutNodeContext bendBendSrcCtx = layoutContext.GetNodeContext(bendEdge.Source);
                                        HierarchicalLayoutNodeContext bendBendTgtCtx = layoutContext.GetNodeContext(bendEdge.Target);
                                        HierarchicalLayoutNodeType srcType = bendBendSrcCtx.Type;
                                        HierarchicalLayoutNodeType tgtType = bendBendTgtCtx.Type;
                                        W3.BendType bendType;
                                        if (srcType == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                                        {
                                            bendType = ((W3.RecursiveEdgeBendNodeContext) bendBendSrcCtx).GetBendType();
                                        }
                                        else if (tgtType == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                                        {
                                            bendType = ((W3.RecursiveEdgeBendNodeContext) bendBendTgtCtx).GetBendType();
                                        }
                                        else if (a_dummies.Count == 1)
                                        {
                                            bendType = W3.BendType.Middle;
                                        }
                                        else
                                        {
                                            bendType = W3.BendType.Middle;
                                        }

                                        if (bendType == W3.BendType.Source)
                                        {
                                            firstBend = a_dummy;
                                        }
                                        else if (bendType == W3.BendType.Target)
                                        {
                                            lastBend = a_dummy;
                                        }
                                        else
                                        {
                                            middleBend = a_dummy;
                                        }

                                        handledNodes.hYP(a_dummy);
                                    }
                                }
                            }
                        }

                        // Only bends without sequence information take part in the later
                        // separation of equal x values.
                        if (!hasSequenceInfo && !isReversedBend)
                        {
                            curSameLayerNodes.Add(node);
                        }

                        // A bend is placed alone when there is no sequence information, when it is
                        // reversed, or when exactly one of first, middle and last was found. All
                        // three found go to AssignThreeBends, and any other mix goes to
                        // AssignBends.
                        if (!hasSequenceInfo || isReversedBend
                            || (middleBend != null && firstBend == null && lastBend == null
                                || firstBend != null && middleBend == null && lastBend == null
                                || lastBend != null && middleBend == null && firstBend == null))
                        {
                            if (!hasSequenceInfo || isReversedBend)
                            {
                                // Plain case: a polyline through this edge is built and
                                // interpolated at y within this layer's band.
                                Node s = bendAssociatedEdge.Source;
                                Node t = bendAssociatedEdge.Target;
                                YList<PointD> path;

                                // For a GroupNodeInterconnector the associated edge's path is
                                // used. When its context has none, the in-edges at its source and
                                // then the out-edges at its target are searched for an edge whose
                                // associated context has the same SourceGroup and TargetGroup as
                                // the EdgeGroupId values of this edge's ends.
                                if (bendEdgeCtx.Type == HierarchicalLayoutEdgeType.GroupNodeInterconnector)
                                {
                                    Edge e = bendEdgeCtx.AssociatedEdge;
                                    if (e == null)
                                    {
                                        // nasty case we don't have the original edge, so search for it...
                                        Edge current = bendAssociatedEdge.Source.FirstInEdge;
                                        e = layoutContext.GetEdgeContext(current).AssociatedEdge;
                                        HierarchicalLayoutEdgeContext ctx = layoutContext.GetEdgeContext(e);
                                        // search for the entry edge with the same source and target group node first
                                        while (current != null && (!bendSrcCtx.EdgeGroupId.Equals(ctx.SourceGroup) ||
                                                                   !bendTgtCtx.EdgeGroupId.Equals(ctx.TargetGroup)))
                                        {
                                            current = current.NextLinked;
                                            e = layoutContext.GetEdgeContext(current).AssociatedEdge;
                                            ctx = layoutContext.GetEdgeContext(e);
                                        }
                                        if (current == null)
                                        {
                                            // try again at target outgoing edges
                                            current = bendAssociatedEdge.Target.FirstOutEdge;
                                            e = layoutContext.GetEdgeContext(current).AssociatedEdge;
                                            ctx = layoutContext.GetEdgeContext(e);
                                            // search for the exit edge with the same source and target group node
                                            while (current != null && (!bendSrcCtx.EdgeGroupId.Equals(ctx.SourceGroup) ||
                                                                       !bendTgtCtx.EdgeGroupId.Equals(ctx.TargetGroup)))
                                            {
                                                current = current.Next;
                                                e = layoutContext.GetEdgeContext(current).AssociatedEdge;
                                                ctx = layoutContext.GetEdgeContext(e);
                                            }
                                        }
                                    }
                                    s = bendAssociatedEdge.Source;
                                    t = bendAssociatedEdge.Target;
                                    bendAssociatedEdge = e;
                                    fromClosestPredNode = SourcePoint(bendAssociatedEdge);
                                    fromClosestSuccNode = TargetPoint(bendAssociatedEdge);
                                }
                                else
                                {
                                    // extend edge unless opposite is a group node or a real endpoint
                                    // because then the bend node is only part of a multiple segmented bend
                                    if (bendSrcCtx.Type == HierarchicalLayoutNodeType.SourceGroupNode
                                        || bendSrcCtx.Type == HierarchicalLayoutNodeType.TargetGroupNode)
                                    {
                                        // With sequence information, s is the source of the bend's
                                        // own associated edge. Without it, s is the current edge's
                                        // source, and the path moves one link to that edge's
                                        // associated edge. Either way the path start is pinned to
                                        // the source point of the edge finally used.
                                        if (hasSequenceInfo)
                                        {
                                            s = nodeContext.AssociatedEdge.Source;
                                        }
                                        else
                                        {
                                            s = bendAssociatedEdge.Source;
                                            bendAssociatedEdge = layoutContext.GetEdgeContext(bendAssociatedEdge).AssociatedEdge;
                                        }
                                        t = bendAssociatedEdge.Target;
                                        fromClosestPredNode = SourcePoint(bendAssociatedEdge);
                                    }

                                    if (bendTgtCtx.Type == HierarchicalLayoutNodeType.SourceGroupNode
                                        || bendTgtCtx.Type == HierarchicalLayoutNodeType.TargetGroupNode)
                                    {
                                        if (hasSequenceInfo)
                                        {
                                            t = nodeContext.AssociatedEdge.Target;
                                        }
                                        else
                                        {
                                            t = bendAssociatedEdge.Target;
                                            bendAssociatedEdge = layoutContext.GetEdgeContext(bendAssociatedEdge).AssociatedEdge;
                                        }
                                        s = bendAssociatedEdge.Source;
                                        fromClosestSuccNode = TargetPoint(bendAssociatedEdge);
                                    }
                                }
                                // The path starts with inner points only, and both ends are added
                                // from the best anchor available. In order, these are a pinned
                                // point, the end point of an edge with an alternative path, a port
                                // location found by walking single edges to s or t, or the center
                                // of a group proxy.
                                path = InnerPoints(bendAssociatedEdge);

                                if (fromClosestPredNode != null)
                                {
                                    path.AddFirst(fromClosestPredNode.Value);
                                }
                                else if (edgePathDp != null && edgePathDp[bendAssociatedEdge] != null)
                                {
                                    path.AddFirst(SourcePoint(bendAssociatedEdge));
                                }
                                else
                                {
                                    // Walks first in-edges upward until one starts at s; the walk
                                    // ends with null if the chain stops first.
                                    Edge portLoc = node.FirstInEdge;
                                    for (; portLoc != null && portLoc.Source != s; portLoc = portLoc.Source.FirstInEdge)
                                    {
                                    }
                                    if (portLoc != null)
                                    {
                                        // add port-location as a fix point
                                        path.AddFirst(portLoc.SourcePortLocation);
                                    }
                                    else if (bendSrcCtx.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                                    {
                                        // use the position of the proxy for the source group
                                        path.AddFirst(bendAssociatedEdge.Source.Layout.Center);
                                    }
                                }

                                if (fromClosestSuccNode != null)
                                {
                                    path.AddLast(fromClosestSuccNode.Value);
                                }
                                else if (edgePathDp != null && edgePathDp[bendAssociatedEdge] != null)
                                {
                                    path.AddLast(TargetPoint(bendAssociatedEdge));
                                }
                                else
                                {
                                    Edge portLoc = node.FirstOutEdge;
                                    for (; portLoc != null && portLoc.Target != t; portLoc = portLoc.Target.FirstOutEdge)
                                    {
                                    }
                                    if (portLoc != null)
                                    {
                                        // add port-location as a fix point
                                        path.AddLast(portLoc.TargetPortLocation);
                                    }
                                    else if (bendTgtCtx.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                                    {
                                        // use the position of the proxy for the target group
                                        path.AddLast(bendAssociatedEdge.Target.Layout.Center);
                                    }
                                }

                                nodeX = InterpolatePathX(path, upper[i], lower[i], y);
                                node.Layout.SetCenter(nodeX, y);
                            }
                            else
                            {
                                // A sequenced bend found alone: its role decides which segment it
                                // takes in AssignSingleBend.
                                W3.BendType type2 = firstBend != null ?
                                               W3.BendType.Source :
                                               (lastBend != null ? W3.BendType.Target : W3.BendType.Middle);
                                AssignSingleBend(graph, layoutContext, node, type2, bendAssociatedEdge, upper[i], lower[i], y, unassignedDummies);
                            }
                        }
                        else if (firstBend != null && lastBend != null && middleBend != null)
                        {
                            // EdgePath includes both ends of the edge, so AssignThreeBends cuts
                            // the whole path and does not add ends itself.
                            AssignThreeBends(graph, layoutContext, upper[i], lower[i], y, EdgePath(bendAssociatedEdge), firstBend, middleBend, lastBend,
                                  unassignedDummies, bendAssociatedEdge);
                        }
                        else
                        {
                            AssignBends(graph, layoutContext, i, upper[i], lower[i], y, unassignedDummies, bendAssociatedEdge, firstBend, middleBend,
                                  lastBend);
                        }
                    }
                    else if (type == HierarchicalLayoutNodeType.GroupBegin)
                    {
                        // Group begin and end markers sit on the left and right edges of the
                        // group's Q7lm rectangle at this layer's y.
                        W3.GroupTreeNode group = groupingInfo.GetGroupData(nodeContext.GroupNode);
                        node.Layout.SetCenter(group.Q7lm.X, y);
                    }
                    else if (type == HierarchicalLayoutNodeType.GroupEnd)
                    {
                        W3.GroupTreeNode group = groupingInfo.GetGroupData(nodeContext.GroupNode);
                        node.Layout.SetCenter(group.Q7lm.X + group.Q7lm.Width, y);
                    }
                    else if (type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                    {
                        // If a same-layer edge joins this node to another RecursiveEdgeBend node
                        // still in the graph, both are sorted into first, middle and last by their
                        // BendType. The partner is marked handled, and AssignBends places the
                        // pair; otherwise the node is placed alone by its own BendType.
                        Node partnerNode = null;
                        ListCell<Edge> sameLayerEdgeCell = nodeContext.FirstSameLayerEdgeCell;
                        if (sameLayerEdgeCell != null)
                        {
                            partnerNode = sameLayerEdgeCell.Info.Opposite(node);
                        }

                        Edge recursiveEdge = layoutContext.GetNodeContext(node).AssociatedEdge;
                        if (partnerNode != null && graph.Contains(partnerNode)
                            && layoutContext.GetNodeContext(partnerNode).Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                        {
                            Node first = null, middle = null, last = null;
                            switch (((W3.RecursiveEdgeBendNodeContext) layoutContext.GetNodeContext(node)).GetBendType())
                            {
                                case W3.BendType.Source:
                                    first = node;
                                    break;
                                case W3.BendType.Target:
                                    last = node;
                                    break;
                                default:
                                    middle = node;
                                    break;
                            }

                            switch (((W3.RecursiveEdgeBendNodeContext) layoutContext.GetNodeContext(partnerNode)).GetBendType())
                            {
                                case W3.BendType.Source:
                                    first = partnerNode;
                                    break;
                                case W3.BendType.Target:
                                    last = partnerNode;
                                    break;
                                default:
                                    middle = partnerNode;
                                    break;
                            }

                            handledNodes.hYP(partnerNode);

                            AssignBends(graph, layoutContext, i, upper[i], lower[i], y, unassignedDummies, recursiveEdge, first, middle, last);
                        }
                        else
                        {
                            W3.BendType type2 = ((W3.RecursiveEdgeBendNodeContext) layoutContext.GetNodeContext(node)).GetBendType();

                            AssignSingleBend(graph, layoutContext, node, type2, recursiveEdge, upper[i], lower[i], y, unassignedDummies);
                        }
                    }
                    else if (type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                    {
                        // If edgePaths holds a path for the proxy's edge, the proxy takes the x of
                        // the path end when it is the edge's target, or of the path start when it
                        // is the source.
                        Edge fromGroupedEdge = nodeContext.AssociatedEdge;
                        YList<PointD> list = edgePaths?[fromGroupedEdge];
                        if (list != null)
                        {
                            if (fromGroupedEdge.Target == node)
                            {
                                node.Layout.Center = new PointD(list.Last.X, y);
                            }
                            else if (fromGroupedEdge.Source == node)
                            {
                                node.Layout.Center = new PointD(list.First.X, y);
                            }
                        }

                        // A waiting predecessor then gets the proxy's end point x through
                        // PropagateX, but only when E7Ht holds for the edge.
                        if (node.FirstInEdge != null && unassignedDummies.IYi() > 0 && edgeOrderInfo != null
                            && edgeOrderInfo.E7Ht(fromGroupedEdge))
                        {
                            Node prec = node.FirstInEdge.Source;
                            if (unassignedDummies.JYr(prec))
                            {
                                PointD anchor = node == fromGroupedEdge.Source ? SourcePoint(fromGroupedEdge) : TargetPoint(fromGroupedEdge);
                                PropagateX(graph, unassignedDummies, node, node.FirstInEdge, anchor.X);
                            }
                        }
                    }
                }
                // Only layers with at least two bends without sequence information are kept for
                // SeparateSameLayerNodes; other entries stay null.
                if (curSameLayerNodes.Count > 1)
                {
                    sameLayerNodes[i] = curSameLayerNodes;
                }
            }
            // Separation runs before the sort, so the nudged x values decide the order.
            SeparateSameLayerNodes(layoutContext, sameLayerNodes);

            // The x values computed above are handed to GivenSequenceSequencer as the ordering key
            // for every layer.
            GivenSequenceSequencer sequencer = new GivenSequenceSequencer(null);
            sequencer.SequenceComparison = (n1, n2) => W3.IEnumerableExtensions.Compare(n1.Layout.CenterX, n2.Layout.CenterX);
            sequencer.SequenceNodeLayers(graph, layoutContext);

            // PrepareEdgePaths creates edgePaths only when it has something to store, so clearing
            // it here keeps a later call from reading entries from this one.
            edgePaths = null;
            edgeOrderInfo?.c7H4();
        }

        /// <summary>
        /// Applies SeparateLayerNodes to each layer index that holds a list; null entries are
        /// layers with fewer than two candidates.
        /// </summary>
        private static void SeparateSameLayerNodes(HierarchicalLayoutContext layoutContext, YList<Node>[] sameLayerNodes)
        {
            for (int idx = 0; idx < sameLayerNodes.Length; idx++)
            {
                YList<Node> curSameLayerNodes = sameLayerNodes[idx];
                if (curSameLayerNodes != null)
                {
                    SeparateLayerNodes(layoutContext, idx, curSameLayerNodes);
                }
            }
        }

        /// <summary>
        /// Sorts the candidates by center x, then repeatedly takes the first node together with all
        /// following nodes of exactly the same x. Each group of two or more is separated. Example:
        /// x values 5, 5, 7, 9, 9 give the groups {5,5} and {9,9}. The loop stops once at most one
        /// node is left, so a last single node is not examined.
        /// </summary>
        private static void SeparateLayerNodes(HierarchicalLayoutContext layoutContext, int idx,
                                 YList<Node> curSameLayerNodes)
        {
            curSameLayerNodes.Sort((Node o1, Node o2) =>
                                             W3.IEnumerableExtensions.Compare(o1.Layout.CenterX, o2.Layout.CenterX));
            while (curSameLayerNodes.Count > 1)
            {
                YList<Node> sameNodes = new YList<Node>();
                sameNodes.Add(curSameLayerNodes.Pop());
                double current = sameNodes.First.Layout.CenterX;
                while (curSameLayerNodes.Count != 0 && current == curSameLayerNodes.First.Layout.CenterX)
                {
                    sameNodes.Add(curSameLayerNodes.Pop());
                }
                if (sameNodes.Count >= 2)
                {
                    SeparateEqualNodes(layoutContext, idx, sameNodes);
                }
            }
        }

        /// <summary>
        /// Follows successors into later layers first, and predecessors into earlier layers only
        /// when that finds no distinct order.
        /// </summary>
        private static void SeparateEqualNodes(HierarchicalLayoutContext layoutContext, int idx, YList<Node> nodes)
        {
            if (!SeparateAlongPaths(layoutContext, idx, nodes, true))
            {
                SeparateAlongPaths(layoutContext, idx, nodes, false);
            }
        }

        /// <summary>
        /// Starts one PathFollower per node at its first successor (forward) or first predecessor,
        /// or at the node itself when it has none. As soon as all follower x values differ, the
        /// nodes are ordered by them; the first keeps its x and the others get consecutive x values
        /// 0.000001 apart after it. Example: three nodes at 50 whose successors are at 80, 20 and
        /// 60 become 50, 50.000001 and 50.000002 in the order 20, 60, 80. Returns false when no
        /// follower can move or the layers run out.
        /// </summary>
        private static bool SeparateAlongPaths(HierarchicalLayoutContext layoutContext, int idx_0, YList<Node> currents, bool forward)
        {
            PathFollower[] path = new PathFollower[currents.Count];
            int h = 0;
            foreach (Node node in currents)
            {
                Node dest;
                if (forward)
                {
                    dest = node.OutDegree > 0 ? node.FirstOutEdge.Target : node;
                }
                else
                {
                    dest = node.InDegree > 0 ? node.FirstInEdge.Source : node;
                }
                path[h] = new PathFollower(node, dest, dest.Layout.CenterX);
                h++;
            }
            // idx only limits the number of steps to the layers left in that direction; followers
            // move along edges, not by layer index.
            for (int idx = forward ? idx_0 + 1 : idx_0 - 1;
                 forward ? idx < layoutContext.Layers.Count : idx >= 0;
                 idx += forward ? 1 : -1)
            {
                if (HasDistinctPositions(path))
                {
                    W3.ArrayOps.StableSort<PathFollower>(path, (s1, s2) => W3.IEnumerableExtensions.Compare(s1.X, s2.X));

                    Node n1 = path[0].Dummy;
                    // Each later node in the sorted order sits 0.000001 further right, so the
                    // sequencer's x sort reproduces this order.
                    double nx = n1.Layout.CenterX + 0.000001;
                    for (int i = 1; i < path.Length; i++)
                    {
                        Node nG = path[i].Dummy;
                        nG.Layout.SetCenter(nx, nG.Layout.CenterY);
                        nx += 0.000001;
                    }

                    return true;
                }
                bool changed = false;
                for (int i = 0; i < path.Length; i++)
                {
                    PathFollower ps = path[i];
                    if (forward)
                    {
                        if (ps.Current.OutDegree > 0)
                        {
                            ps.Current = ps.Current.FirstOutEdge.Target;
                            ps.X = ps.Current.Layout.CenterX;
                            changed = true;
                        }
                    }
                    else
                    {
                        if (ps.Current.InDegree > 0)
                        {
                            ps.Current = ps.Current.FirstInEdge.Source;
                            ps.X = ps.Current.Layout.CenterX;
                            changed = true;
                        }
                    }
                }
                if (!changed)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// True when no two follower x values are equal. Equal neighbours in the given order return
        /// false early, and then a sorted copy is checked for equal neighbours.
        /// </summary>
        private static bool HasDistinctPositions(PathFollower[] followers)
        {
            double[] positions = new double[followers.Length];
            for (int i = 0; i < followers.Length; i++)
            {
                double x = followers[i].X;
                if (i > 0 && x == followers[i - 1].X)
                {
                    return false;
                }
                positions[i] = x;
            }
            W3.ArrayOps.Sort(positions);
            for (int i = 1; i < positions.Length; i++)
            {
                if (positions[i - 1] == positions[i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Sums, over the node's incoming or outgoing edges, the x at which each edge's path
        /// crosses y, after following AssociatedEdge up to two links, and divides by the degree.
        /// Incoming edges use the band from the path's first y to layerU, and outgoing ones from
        /// layerU to the path's last y. Both callers check for a nonzero degree first, so the
        /// division is defined.
        /// </summary>
        private double AverageEdgeX(HierarchicalLayoutContext layoutContext, Node createdNode, double layerU, double y,
                            bool incoming)
        {
            double sum = 0;
            foreach (Edge edge in (incoming ? createdNode.InEdges : createdNode.OutEdges))
            {
                Edge associatedEdge = layoutContext.GetEdgeContext(edge).AssociatedEdge;
                HierarchicalLayoutEdgeContext e = layoutContext.GetEdgeContext(associatedEdge);
                if (e != null && e.AssociatedEdge != null)
                {
                    associatedEdge = e.AssociatedEdge;
                }

                YList<PointD> points = EdgePath(associatedEdge);

                if (incoming)
                {
                    sum += InterpolatePathX(points, points.First.Y, layerU, y);
                }
                else
                {
                    sum += InterpolatePathX(points, layerU, points.Last.Y, y);
                }
            }
            return sum/(incoming ? createdNode.InDegree : createdNode.OutDegree);
        }


        /// <summary>
        /// Fills edgePaths: each edge from GetAlternativePathEdges gets its alternative path. With
        /// crossedBoundaries, alternative edges whose clipped end is not already a proxy of the
        /// enclosing bounded group instead get their current path clipped to that group's f7lR
        /// rectangle. Finally, when j7Hc holds, edgePaths is created if needed and passed with both
        /// bound arrays to G7HC.
        /// </summary>
        private void PrepareEdgePaths(LayoutGraph graph, HierarchicalLayoutContext layoutContext, double[] upper, double[] lower,
                          bool crossedBoundaries)
        {
            // this implementation fixes bends extracted from edges that cross group boundaries
            // at the intersection of the segment that is closest to the preferred intersection point...
            IMapper<Edge, IEnumerable<PointD>> edgePathDp = graph.Context.GetItemData<IEnumerable<PointD>>(HierarchicalLayout.AlternativeEdgePathDataKey);
            IMapper<Node, IRectangle> groupBoundsDp = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
            YList<Edge> orderedEdges = groupingInfo.GetAlternativePathEdges();
            if (orderedEdges != null && orderedEdges.Count != 0)
            {
                edgePaths = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<PointD>>();


                foreach (Edge edge in orderedEdges)
                {
                    YList<PointD> path = new YList<PointD>(edgePathDp[edge]);
                    // Paths of edges whose context is Reversed are stored reversed, so SourcePoint
                    // reads what was the alternative path's last point.
                    if (layoutContext.GetEdgeContext(edge).Reversed)
                    {
                        path.Reverse();
                    }
                    this.edgePaths[edge] = path;
                }

                if (crossedBoundaries)
                {
                    IMapper<Node, int> index2Layer = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
                    IMapper<Node, bool> unnecessaryNodes = groupingInfo.GetAlternativeNodes(graph, layoutContext, groupBoundsDp, index2Layer);

                    foreach (Edge edge in orderedEdges)
                    {
                        if (groupingInfo.IsAlternativeEdge(edge))
                        {
                            // The end to clip is the source when the source is a flagged node,
                            // else the target; the same flag selects the clipping direction.
                            bool isReversed = unnecessaryNodes[edge.Source];
                            Node nToBeClipped = isReversed ? edge.Source : edge.Target;

                            Node nsourceGroupNode = nToBeClipped;

                            // climb!
                            while (nsourceGroupNode != null && groupBoundsDp[nsourceGroupNode] == null)
                            {
                                nsourceGroupNode = groupingInfo.GetParent(nsourceGroupNode);
                            }
                            // Unless the ancestor found is a group node, the layout stops with
                            // InvalidOperationException.
                            if (!groupingInfo.IsGroupNode(nsourceGroupNode))
                            {
                                throw new InvalidOperationException("Did not find group node!");
                            }

                            if (nsourceGroupNode != null)
                            {
                                if (layoutContext.GetNodeContext(nToBeClipped).Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                                        || layoutContext.GetNodeContext(nToBeClipped).GroupNode != nsourceGroupNode)
                                {
                                    W3.GroupTreeNode group = groupingInfo.GetGroupData(nsourceGroupNode);
                                    YList<PointD> path = W3.GraphPathHelpers.GetPathList(edge);
                                    // Clipping starts from the edge's current path, not from the
                                    // alternative path stored above.
                                    ClipPathToGroup(path, group.f7lR, isReversed);

                                    // A clipped path with fewer than two points leaves the earlier
                                    // entry in place.
                                    if (path.Count >= 2)
                                    {
                                        this.edgePaths[edge] = path;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // This runs even when there were no alternative path edges, so edgePaths may be
            // created here for the first time.
            if (edgeOrderInfo != null && edgeOrderInfo.j7Hc())
            {
                if (edgePaths == null)
                {
                    edgePaths = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<PointD>>();
                }
                edgeOrderInfo.G7HC(graph, layoutContext, edgePaths, upper, lower, crossedBoundaries);
            }
        }

        /// <summary>
        /// With reverse, points are dropped from the front until one lies in the rectangle. The run
        /// of inside points is kept, everything from the first outside point on is removed, and a
        /// clip point for that step is appended. Without reverse the same is done from the back,
        /// and the clip point is prepended. Example (reverse, square 0..10):
        /// (-5,5),(2,5),(8,5),(15,5) becomes (2,5),(8,5),(10,5).
        /// </summary>
        private static void ClipPathToGroup(YList<PointD> path, RectD fromCache, bool reverse)
        {
            if (reverse)
            {
                ListCell<PointD> next = path.FirstCell;
                while (next != null && !Contains(next.Info, fromCache))
                {
                    next = next.Next;
                    path.Pop();
                }

                if (next != null)
                {
                    ListCell<PointD> interesting = next.Next;
                    PointD? q0 = next.Info;
                    PointD? q1 = null;
                    while (interesting != null && Contains(interesting.Info, fromCache))
                    {
                        q0 = interesting.Info;
                        interesting = interesting.Next;
                    }
                    if (interesting != null)
                    {
                        q1 = interesting.Info;
                        ListCell<PointD> current = interesting;
                        while (current != null)
                        {
                            ListCell<PointD> temp = current.Next;
                            path.RemoveCell(current);
                            current = temp;
                        }
                    }
                    if (q0 != null && q1 != null)
                    {
                        path.AddLast(ClipPoint(q0.Value, q1.Value, fromCache));
                    }
                }
            }
            else
            {
                ListCell<PointD> next_1 = path.LastCell;
                while (next_1 != null && !Contains(next_1.Info, fromCache))
                {
                    next_1 = next_1.Previous;
                    path.PopLast();
                }

                if (next_1 != null)
                {
                    ListCell<PointD> interesting = next_1.Previous;

                    PointD? q0 = next_1.Info;
                    PointD? q1 = null;
                    while (interesting != null && Contains(interesting.Info, fromCache))
                    {
                        q0 = interesting.Info;
                        interesting = interesting.Previous;
                    }
                    if (interesting != null)
                    {
                        q1 = interesting.Info;
                        ListCell<PointD> current = interesting;
                        while (current != null)
                        {
                            ListCell<PointD> temp = current.Previous;
                            path.RemoveCell(current);
                            current = temp;
                        }
                    }
                    if (q0 != null && q1 != null)
                    {
                        path.AddFirst(ClipPoint(q0.Value, q1.Value, fromCache));
                    }
                }
            }
        }


        /// <summary>
        /// Inclusive test: points on the rectangle border count as inside.
        /// </summary>
        private static bool Contains(PointD v0, RectD bounds)
        {
            return ((v0.X <= bounds.X + bounds.Width) &&
                    (v0.X >= bounds.X) &&
                    (v0.Y <= bounds.Y + bounds.Height) &&
                    (v0.Y >= bounds.Y));
        }

        /// <summary>
        /// Starts from v0 and, on each axis separately, replaces the coordinate with the rectangle
        /// side that v1 lies beyond; an axis where v1 is inside keeps v0's value. Example: v0
        /// (8,5), v1 (15,12) and rectangle 0..10 give (10,10).
        /// </summary>
        private static PointD ClipPoint(PointD v0, PointD v1, RectD bounds)
        {
            double resultX = v0.X;
            double resultY = v0.Y;
            if (v1.X < bounds.X)
            {
                resultX = bounds.X;
            }
            else if (v1.X > bounds.X + bounds.Width)
            {
                resultX = bounds.X + bounds.Width;
            }
            if (v1.Y < bounds.Y)
            {
                resultY = bounds.Y;
            }
            else if (v1.Y > bounds.Y + bounds.Height)
            {
                resultY = bounds.Y + bounds.Height;
            }
            return new PointD(resultX, resultY);
        }

        /// <summary>
        /// Last point of the edge's entry in edgePaths, or the target port location when there is
        /// no entry; SourcePoint below mirrors it with the first point.
        /// </summary>
        private PointD TargetPoint(Edge associatedEdge)
        {
            if (edgePaths == null || edgePaths[associatedEdge] == null)
            {
                return associatedEdge.TargetPortLocation;
            }
            else
            {
                return edgePaths[associatedEdge].Last;
            }
        }

        private PointD SourcePoint(Edge associatedEdge)
        {
            if (edgePaths == null || edgePaths[associatedEdge] == null)
            {
                return associatedEdge.SourcePortLocation;
            }
            else
            {
                return edgePaths[associatedEdge].First;
            }
        }

        /// <summary>
        /// A new list built from the edge path without its first and last points; callers then add
        /// the end points they need.
        /// </summary>
        private YList<PointD> InnerPoints(Edge associatedEdge)
        {
            YList<PointD> points = new YList<PointD>(EdgePath(associatedEdge));
            points.RemoveCell(points.FirstCell);
            points.RemoveCell(points.LastCell);
            return points;
        }

        /// <summary>
        /// The entry from edgePaths when present, else GetPathList of the edge.
        /// </summary>
        private YList<PointD> EdgePath(Edge associatedEdge)
        {
            if (edgePaths == null || edgePaths[associatedEdge] == null)
            {
                return W3.GraphPathHelpers.GetPathList(associatedEdge);
            }
            else
            {
                return edgePaths[associatedEdge];
            }
        }

        /// <summary>
        /// Builds the path through this layer's band: from W7K7 when v7Hz holds for the edge, else
        /// from the inner points plus the end points of ends in other layers. The path is then cut
        /// into segments. With any segment, the node takes one according to its role. Without
        /// segments it copies a placed predecessor's x. Otherwise it waits in unassignedDummies,
        /// except for a RecursiveEdgeBend whose first same-layer edge is not an upper one, which
        /// takes the source x, the target x or their mean.
        /// </summary>
        private void AssignSingleBend(LayoutGraph graph, HierarchicalLayoutContext layoutContext,
                          Node node, W3.BendType type,
                          Edge edge,
                          double upper, double lower, double layerY, W3.FYu<Node> unassignedDummies)
        {

            HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
            int layer = nodeContext.Layer;
            YList<PointD> path;
            if (edgeOrderInfo.v7Hz(edge))
            {
                path = edgeOrderInfo.W7K7(edge, type, EdgePath(edge));
            }
            else
            {
                path = InnerPoints(edge);
                if (layer != layoutContext.GetNodeContext(edge.Source).Layer)
                {
                    path.AddFirst(SourcePoint(edge));
                }
                if (layer != layoutContext.GetNodeContext(edge.Target).Layer)
                {
                    path.AddLast(TargetPoint(edge));
                }
            }

            LayerSegments seg = new LayerSegments(graph, path, upper, lower, layerY);

            // Threshold 1 with the onlyFullSegment flag lets AssignNodes match by predecessor
            // position as soon as more than one full segment is found.
            if (seg.SegmentCount() >= 1)
            {
                if (type == W3.BendType.Source)
                {
                    seg.AssignNodes(node, null, null, unassignedDummies, edge, 1, true);
                }
                else if (type == W3.BendType.Target)
                {
                    seg.AssignNodes(null, null, node, unassignedDummies, edge, 1, true);
                }
                else
                {
                    seg.AssignNodes(null, node, null, unassignedDummies, edge, 1, true);
                }
            }
            else
            { // must assign every node to something, otherwise they get assigned all by the same layer value...
                // copy the position from the predecessor
                if (node.FirstInEdge != null && !unassignedDummies.JYr(node.FirstInEdge.Source))
                {
                    double px = node.FirstInEdge.Source.Layout.CenterX;
                    node.Layout.SetCenter(px, layerY);
                }
                else
                {
                    // Only a RecursiveEdgeBend with a same-layer edge that is not an upper one is
                    // placed from the end points; every other node waits for PropagateX.
                    ListCell<Edge> nextEdge = null;
                    if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend && nodeContext.FirstSameLayerEdgeCell != null)
                    {
                        nextEdge = nodeContext.FirstSameLayerEdgeCell;
                    }
                    if (nextEdge == null || layoutContext.GetEdgeContext(nextEdge.Info).UpperSameLayerEdge)
                    {
                        unassignedDummies.hYP(node);
                    }
                    else
                    {
                        double curX;
                        if (type == W3.BendType.Target)
                        {
                            curX = TargetPoint(edge).X;
                        }
                        else if (type == W3.BendType.Source)
                        {
                            curX = SourcePoint(edge).X;
                        }
                        else
                        {
                            curX = (SourcePoint(edge).X + TargetPoint(edge).X)*0.5;
                        }
                        node.Layout.SetCenter(curX, layerY);
                        PropagateX(graph, unassignedDummies, node, node.FirstInEdge, curX);
                    }
                }
            }
        }

        /// <summary>
        /// With v7Hz each given bend is placed alone with its role. Otherwise three or more
        /// segments are shared out by AssignNodes with threshold 3. With fewer, each bend copies
        /// its predecessor's x when that predecessor is placed; else it takes the path x at the
        /// band top (first), the band bottom (last) or layerY (middle) and passes it up with
        /// PropagateX.
        /// </summary>
        private void AssignThreeBends(LayoutGraph graph, HierarchicalLayoutContext layoutContext, double upper, double lower, double layerY,
                YList<PointD> path, Node first, Node middle, Node last, W3.FYu<Node> unassignedDummies, Edge associatedEdge)
        {
            if (edgeOrderInfo.v7Hz(associatedEdge))
            {
                if (first != null)
                {
                    AssignSingleBend(graph, layoutContext, first, W3.BendType.Source, associatedEdge, upper, lower, layerY, unassignedDummies);
                }
                if (middle != null)
                {
                    AssignSingleBend(graph, layoutContext, middle, W3.BendType.Middle, associatedEdge, upper, lower, layerY, unassignedDummies);
                }
                if (last != null)
                {
                    AssignSingleBend(graph, layoutContext, last, W3.BendType.Target, associatedEdge, upper, lower, layerY, unassignedDummies);
                }
            }
            else
            {
                LayerSegments seg = new LayerSegments(graph, path, upper, lower, layerY);
                if (seg.SegmentCount() >= 3)
                {
                    seg.AssignNodes(first, middle, last, unassignedDummies, associatedEdge, 3, false);
                }
                else
                {
                    // All three bends are read through their first in-edge here, so each needs
                    // one.
                    Node predecessor = first.FirstInEdge.Source;

                    if (!unassignedDummies.JYr(predecessor))
                    {
                        double px = predecessor.Layout.CenterX;
                        first.Layout.SetCenter(px, layerY);
                    }
                    else
                    {
                        // ordering issues... none of those nodes is assigned by segmentation... so their relative order
                        // is undefined unless we set the points explicitly
                        double firstX = InterpolatePathX(path, upper, lower, upper);
                        first.Layout.SetCenter(firstX, layerY);
                        PropagateX(graph, unassignedDummies, first, first.FirstInEdge, firstX);
                    }

                    Node target = last.FirstInEdge.Source;
                    if (!unassignedDummies.JYr(target))
                    {
                        double px = target.Layout.CenterX;
                        last.Layout.SetCenter(px, layerY);
                    }
                    else
                    {
                        double lastX = InterpolatePathX(path, upper, lower, lower);
                        last.Layout.SetCenter(lastX, layerY);
                        PropagateX(graph, unassignedDummies, last, last.FirstInEdge, lastX);
                    }

                    Node source = middle.FirstInEdge.Source;
                    if (!unassignedDummies.JYr(source))
                    {
                        double px = source.Layout.CenterX;
                        middle.Layout.SetCenter(px, layerY);
                    }
                    else
                    {
                        double middleX = InterpolatePathX(path, upper, lower, layerY);
                        middle.Layout.SetCenter(middleX, layerY);
                        PropagateX(graph, unassignedDummies, middle, middle.FirstInEdge, middleX);
                    }
                }
            }
        }

        /// <summary>
        /// The two-bend counterpart of AssignThreeBends. The path gets the source point only if the
        /// source lies in another layer and either the path has inner points or the target also
        /// lies elsewhere. It gets the target point only if the target lies elsewhere and the path
        /// is not empty. Two or more segments go through AssignNodes with threshold 2.
        /// </summary>
        private void AssignBends(LayoutGraph graph, HierarchicalLayoutContext layoutContext, int i,
                          double upper, double lower, double y, W3.FYu<Node> unassignedDummies, Edge associatedEdge,
                          Node first, Node middle, Node last)
        {
            if (edgeOrderInfo.v7Hz(associatedEdge))
            {
                if (first != null)
                {
                    AssignSingleBend(graph, layoutContext, first, W3.BendType.Source, associatedEdge, upper, lower, y, unassignedDummies);
                }
                if (middle != null)
                {
                    AssignSingleBend(graph, layoutContext, middle, W3.BendType.Middle, associatedEdge, upper, lower, y, unassignedDummies);
                }
                if (last != null)
                {
                    AssignSingleBend(graph, layoutContext, last, W3.BendType.Target, associatedEdge, upper, lower, y, unassignedDummies);
                }
            }
            else
            {

                YList<PointD> path = InnerPoints(associatedEdge);
                bool srcIsSameLayer = i == layoutContext.GetNodeContext(associatedEdge.Source).Layer;
                bool bsTrgIsSameLayer = i == layoutContext.GetNodeContext(associatedEdge.Target).Layer;

                // When both ends lie in this layer, or only the source lies elsewhere and there
                // are no inner points, the path gains no end point.
                if (!srcIsSameLayer)
                {
                    if (path.Count != 0 || !bsTrgIsSameLayer)
                    {
                        path.AddFirst(SourcePoint(associatedEdge));
                    }
                }
                if (!bsTrgIsSameLayer && path.Count != 0)
                {
                    path.AddLast(TargetPoint(associatedEdge));
                }


                LayerSegments seg = new LayerSegments(graph, path, upper, lower, y);
                if (seg.SegmentCount() >= 2)
                {
                    seg.AssignNodes(first, middle, last, unassignedDummies, associatedEdge, 2, false);
                }
                else
                {
                    // Fallback: n1 is last or else first, and n2 is middle or else first. When
                    // both have placed predecessors, each copies its predecessor's center, both x
                    // and y.
                    Node n1 = last ?? first;
                    Node n2 = middle ?? first;
                    Edge s1 = n1.FirstInEdge;
                    Edge s2 = n2.FirstInEdge;
                    if (s1 != null && s2 != null
                        && !unassignedDummies.JYr(s1.Source) && !unassignedDummies.JYr(s2.Source)
                    )
                    {
                        // these nodes can be positioned via the incoming edges
                        n1.Layout.SetCenter(s1.Source.Layout.Center.X, s1.Source.Layout.Center.Y);
                        n2.Layout.SetCenter(s2.Source.Layout.Center.X, s2.Source.Layout.Center.Y);
                    }
                    else
                    {
                        // Otherwise, a RecursiveEdgeBend whose first same-layer edge is not an
                        // upper one places each given node at the source x, the target x or their
                        // mean and propagates it. Example: source x 10 and target x 30 put middle
                        // at 20. In every other case n1 and n2 wait in unassignedDummies.
                        HierarchicalLayoutNodeContext nodeContext = first != null
                                                                      ? layoutContext.GetNodeContext(first)
                                                                      : layoutContext.GetNodeContext(middle);
                        bool updated = false;
                        if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend && nodeContext.FirstSameLayerEdgeCell != null)
                        {
                            Edge trgEdge = nodeContext.FirstSameLayerEdgeCell.Info;
                            updated = !layoutContext.GetEdgeContext(trgEdge).UpperSameLayerEdge;
                        }
                        if (!updated)
                        {
                            unassignedDummies.hYP(n1);
                            unassignedDummies.hYP(n2);
                            return;
                        }
                        else
                        {
                            PointD p_00 = SourcePoint(associatedEdge);
                            double x0 = p_00.X;
                            PointD p_01 = TargetPoint(associatedEdge);

                            double x1 = p_01.X;
                            double averageX = (x0 + x1)*0.5;

                            if (middle != null)
                            {
                                middle.Layout.SetCenter(averageX, y);
                                PropagateX(graph, unassignedDummies, middle, middle.FirstInEdge, averageX);
                            }
                            if (first != null)
                            {
                                first.Layout.SetCenter(x0, y);
                                PropagateX(graph, unassignedDummies, first, first.FirstInEdge, x0);
                            }
                            if (last != null)
                            {
                                last.Layout.SetCenter(x1, y);
                                PropagateX(graph, unassignedDummies, last, last.FirstInEdge, x1);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Walks up from edge.Source through first in-edges while JYr holds for each node in
        /// unassignedDummies, setting its center x to newX and keeping its y. The walk stops at the
        /// first node for which JYr does not hold, or at one without an in-edge. Nodes are not
        /// taken out of unassignedDummies here, so a later call can set them again. Nothing happens
        /// when node has no in-edge.
        /// </summary>
        internal static void PropagateX(LayoutGraph graph, W3.FYu<Node> unassignedDummies, Node node, Edge edge, double newX)
        {
            {
                if (node.FirstInEdge == null)
                {
                    return;
                }
                for (Node s = edge.Source;
                     unassignedDummies.JYr(s); s = s.FirstInEdge.Source)
                {
                    s.Layout.SetCenter(newX, s.Layout.CenterY);
                    if (s.FirstInEdge == null)
                    {
                        break;
                    }
                }
                // we assigned all corresponding dummy nodes along this edge
            }
        }

        /// <summary>
        /// Alternative group bounds of the node when given, else its layout bounds; the layer band
        /// computation in AssignCoordinates uses it.
        /// </summary>
        private static IRectangle GetBounds(Node node, IMapper<Node, IRectangle> groupBoundsDp)
        {
            if (groupBoundsDp != null)
            {
                IRectangle bounds = groupBoundsDp[node];
                if (bounds != null)
                {
                    return bounds;
                }
            }
            return node.Layout.Bounds;
        }

        /// <summary>
        /// The x at which the line through p0 and p1 reaches y, extended past the points when y
        /// lies outside them. A horizontal pair gives the mean x instead. Example: (0,0) and
        /// (10,20) at y 5 give 2.5.
        /// </summary>
        internal static double InterpolateX(PointD p0, PointD p1, double y)
        {
            if (p1.Y != p0.Y)
            {
                return p0.X + (p1.X - p0.X) * ((y - p0.Y) / (p1.Y - p0.Y));
            }
            return (p0.X + p1.X) * 0.5;
        }

        /// <summary>
        /// Paths of fewer than three points use InterpolateX on their ends. Otherwise it finds the
        /// first inner point not above upperBound and the last inner point not below lowerBound; if
        /// they are the same point, that point's x is returned. Else it walks forward to the first
        /// point at or below y and interpolates on the step ending there. Example:
        /// (0,0),(0,10),(10,20),(10,30) with bounds 5..25 and y 15 gives 5.
        /// </summary>
        internal static double InterpolatePathX(YList<PointD> path, double upperBound, double lowerBound, double y)
        {
            if (path.Count < 3)
            {
                return InterpolateX(path.First, path.Last, y);
            }
            ListCell<PointD> firstInside = path.FirstCell.Next;
            while (firstInside.Next != null && firstInside.Info.Y < upperBound)
            {
                firstInside = firstInside.Next;
            }
            ListCell<PointD> lastInside = path.LastCell.Previous;
            while (lastInside.Previous != null && lastInside.Info.Y > lowerBound)
            {
                lastInside = lastInside.Previous;
            }
            if (lastInside == firstInside)
            {
                return firstInside.Info.X;
            }
            ListCell<PointD> crossing = firstInside.Previous;
            while (crossing.Next != null && crossing.Info.Y < y)
            {
                crossing = crossing.Next;
            }
            if (crossing.Previous == null)
            {
                return crossing.Info.X;
            }
            PointD p0 = crossing.Previous.Info;
            PointD p1 = crossing.Info;
            if (p0.Y != p1.Y)
            {
                return p0.X + (p1.X - p0.X) * ((y - p0.Y) / (p1.Y - p0.Y));
            }
            return (p0.X + p1.X) * 0.5;
        }

        /// <summary>
        /// Collects the Bend nodes of the layer whose chain of associated edges leads to edge;
        /// AssignCoordinates requires one to three of them.
        /// </summary>
        private static YList<Node> GetBendsOfEdge(HierarchicalLayoutLayer layer, Edge edge, HierarchicalLayoutContext layoutContext)
        {
            YList<Node> result = new YList<Node>();
            for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
            {
                Node node = cell.Info;
                HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
                if (nodeContext.Type == HierarchicalLayoutNodeType.Bend && edge.Equals(GetOriginalEdge(layoutContext, nodeContext)))
                {
                    result.Add(node);
                }
            }
            return result;
        }

        /// <summary>
        /// Follows AssociatedEdge links from the node's edge until a link is null or points back to
        /// the current edge, and returns the last edge reached.
        /// </summary>
        private static Edge GetOriginalEdge(HierarchicalLayoutContext layoutContext, HierarchicalLayoutNodeContext nodeContext)
        {
            Edge edge = nodeContext.AssociatedEdge;
            for (Edge next = layoutContext.GetEdgeContext(edge).AssociatedEdge;
                 next != null && next != edge;
                 edge = next, next = layoutContext.GetEdgeContext(edge).AssociatedEdge)
            {
            }
            return edge;
        }
    }
}
