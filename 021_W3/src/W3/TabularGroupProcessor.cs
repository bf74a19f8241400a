/*
 * Moves edge labels of nodes inside tabular groups to the part of their edge that lies outside the
 * group, then undoes any move that causes an overlap. Callers first register movable labels
 * through e7fj and then call J7fw once. J7fw records a line one unit beyond each tabular group's
 * margins and lets MoveLabels shift matching source-side or target-side labels past it. It then
 * collects nodes, edge segments and labels as plane objects, and an overlap sweep feeds
 * OverlapVisitor, whose three lists decide which moved labels RestoreLabel puts back. FindSegment
 * both picks the labels to move and checks that each moved label still sits on the expected
 * segment.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;


namespace W3
{
    /// <summary>
    /// Holds the graph, the layout and the grouping helper for one run. The label set is filled
    /// before the run and only read during it.
    /// </summary>
    sealed class TabularGroupProcessor
    {
        private readonly LayoutGraph graph;
        private readonly i7fV graphLayout;
        /// <summary>
        /// Only labels in this set are ever moved by MoveLabels. It is sized by the edge count and
        /// filled through e7fj.
        /// </summary>
        private readonly HashSet<EQJ> candidateLabels;
        private readonly GroupingSupport graphAccessor;

        internal TabularGroupProcessor(LayoutGraph graph, i7fV graphLayout, GroupingSupport graphAccessor)
        {
            this.graph = graph;
            this.graphLayout = graphLayout;
            candidateLabels = ListHelpers.CreateHashSet<EQJ>(graph.Edges.Count);
            this.graphAccessor = graphAccessor;
        }

        /// <summary>
        /// Registers a label as movable; adding a label twice has no extra effect. Labels added
        /// after J7fw has run are not considered.
        /// </summary>
        internal void e7fj(EQJ edgeLabel)
        {
            candidateLabels.Add(edgeLabel);
        }

        /// <summary>
        ///   Run overlap removal.
        /// </summary>
        internal void J7fw(HierarchicalLayoutContext context)
        {
            //the edge labeling has stored its information at the edges
            IMapper<Edge, EQJ[]> accessor1 = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);

            // Looked up here but not read later in this method.
            IMapper<Node, InsetsD?> insetsAccessor = graph.Context.GetItemData<InsetsD?>(zaldaNia.Layout.LayoutKeys.NodeMarginDataKey);
            YList<IPlaneObject> objects = new YList<IPlaneObject>();

            // Labels that were moved and kept. The edge loop below skips them because MoveLabels
            // has already added a MovedLabel and a LabelBox for each of them.
            HashSet<EQJ> removed = ListHelpers.CreateHashSet<EQJ>(graph.Edges.Count);

            // Entries are only written for the group node of each tabular group, which is the node
            // MoveLabels reads through GetTabularGroup.
            IMapper<Node, double> topMap = graph.CreateNodeDataMap<double>();
            IMapper<Node, double> bottomMap = graph.CreateNodeDataMap<double>();
            for (int i = 0; i < graphLayout.tabularGroups.Length; i++)
            {
                Node node = graphLayout.tabularGroups[i].GroupNode;
                NodeLayout layout = node.Layout;
                InsetsD? value = NodeMarginSupport.GetMargins(graph, node);
                // The line sits one unit outside the margin; e.g. Y=100, Height=50 and margins 5/5
                // give top 94 and bottom 156.
                topMap[node] = layout.Y - value.Value.Top - 1;
                bottomMap[node] = layout.Y + layout.Height + value.Value.Bottom + 1;
            }

            //check if there are edges with labels
            bool needed = false;
            foreach (Node node in graph.Nodes)
            {
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                // Labels are only moved for regular nodes inside a tabular group, but every node,
                // moved or not, becomes an obstacle below.
                if (nodeContext.Type == HierarchicalLayoutNodeType.Regular && graphLayout.BelongsToTabularGroup(node, nodeContext))
                {
                    // The non-short-circuit |= makes sure both the outgoing and the incoming side
                    // are processed.
                    needed |= MoveLabels(node, true, accessor1, removed, topMap, bottomMap, objects);
                    needed |= MoveLabels(node, false, accessor1, removed, topMap, bottomMap, objects);
                }
                objects.Add(new NodeObject(node, node.Layout.Bounds));
            }

            // When no label moved there is nothing to check, so the maps are released early, the
            // same way as at the end.
            if (!needed)
            {
                graph.DisposeDataMap(bottomMap);
                graph.DisposeDataMap(topMap);
                return;
            }

            //finally, the other not-yet added objects also may create overlaps
            foreach (Edge edge in graph.Edges)
            {
                // Every segment of every edge is added, including the edge of a moved label;
                // OnOverlap ignores contacts with the label's own edge.
                foreach (LineSegment edgePart in GraphPathHelpers.GetPathSegments(edge))
                {
                    objects.Add(new EdgeSegmentObject(edge, edgePart));
                }
                EQJ[] edgeLabels = accessor1[edge];
                if (edgeLabels != null)
                {
                    for (int i = 0; i < edgeLabels.Length; i++)
                    {
                        EQJ edgeLabel = edgeLabels[i];
                        if (!removed.Contains(edgeLabel))
                        {
                            // Unmoved labels get no MovedLabel, so OnOverlap treats a hit on them
                            // as an overlap with an immovable label.
                            objects.Add(new LabelBox(edgeLabel, edgeLabel.DQa, null));
                        }
                    }
                }
            }

            OverlapVisitor visitor = new OverlapVisitor(graphAccessor);
            // OnOverlap is called for pairs of plane objects, and the visitor refines
            // label-against-label pairs with an exact rectangle test.
            OverlapSweep.ReportOverlaps<IPlaneObject>(objects, visitor);

            // Forbidden overlaps are resolved first, so the later passes can see which labels are
            // already back.
            for (int i = 0; i < visitor.ToRestore.Count; i++)
            {
                RestoreLabel(visitor.ToRestore[i]);
            }

            // Restoring either label of a pair is enough, so First goes back only when neither
            // label has gone back yet.
            for (int i = 0; i < visitor.MovedOverlaps.Count; i++)
            {
                LabelPair intersection = visitor.MovedOverlaps[i];
                if (!intersection.First.Restored && !intersection.Second.Restored)
                {
                    RestoreLabel(intersection.First);
                }
            }

            //do another loop to move previously not-moved labels now
            bool tryAgain;
            // A label whose new place covers another moved label's old box must return once that
            // label has returned. Each restore can trigger more, so the pass repeats until nothing
            // changes. It ends because every change marks a new label as Restored.
            do
            {
                tryAgain = false;
                for (int i = 0; i < visitor.DependentOverlaps.Count; i++)
                {
                    LabelPair intersection = visitor.DependentOverlaps[i];
                    if (intersection.Second.Restored && !intersection.First.Restored)
                    {
                        RestoreLabel(intersection.First);
                        tryAgain = true;
                    }
                }
            } while (tryAgain);

            graph.DisposeDataMap(bottomMap);
            graph.DisposeDataMap(topMap);
        }

        /// <summary>Helper that restores the previous layout of a moved label.</summary>
        private void RestoreLabel(MovedLabel group)
        {
            // A zero offset marks a label that was never shifted or has already been restored.
            // This keeps repeated calls from moving a label twice; either way the label counts as
            // restored.
            if (group.Dx != 0 || group.Dy != 0)
            {
                // Subtracts the offset that MoveLabels added and then zeroes it, so a second call
                // does not move the label again.
                EQJ edgeLabel = group.Label;
                edgeLabel.mQv(edgeLabel.VQt() - group.Dx, edgeLabel.iQk() - group.Dy);
                group.Dx = 0;
                group.Dy = 0;
            }
            group.Restored = true;
        }

        /// <summary>Helper method that actually moves the labels.</summary>
        private bool MoveLabels(Node node,
            bool outEdges,
            IMapper<Edge, EQJ[]> labelMapper,
            HashSet<EQJ> removed,
            IMapper<Node, double> topMap,
            IMapper<Node, double> bottomMap,
            YList<IPlaneObject> addedObjects)
        {
            // An empty side yields no move, which lets J7fw call this for both directions
            // unconditionally.
            if ((outEdges && node.OutDegree == 0) || (!outEdges && node.InDegree == 0))
            {
                return false;
            }
            bool needed = false;
            //first find a suitable space to move the labels at the source port
            Node conn = graphLayout.GetTabularGroup(node);

            IEnumerable<Edge> edges = outEdges ? node.OutEdges : node.InEdges;
            foreach (Edge edge in edges)
            {
                EQJ[] labels = labelMapper[edge];
                if (labels != null)
                {
                    PointD[] path = GraphPathHelpers.GetPathPoints(edge);
                    List<EQJ> associatedLabels = new List<EQJ>(labels.Length);
                    // A value of -1 means no segment has been found yet for this edge's labels.
                    int segment = -1;
                    for (int i = 0; i < labels.Length; i++)
                    {
                        EQJ label = labels[i];
                        // A label outside the candidate set, or one whose placement does not allow
                        // this side, is skipped and does not stop the others.
                        if (candidateLabels.Contains(label))
                        {
                            EdgeLabelPreferredPlacement place = label.pQF;
                            if ((outEdges && (place.AllowsSourcePort() || place.AllowsSource())) || (!outEdges && (place.AllowsTargetPort() || place.AllowsTarget())))
                            {
                                int tmpSegment = FindSegment(path, label);
                                // All qualifying labels of an edge must match one common segment.
                                // The first label without a match, or with a different one,
                                // empties the list, so nothing on that edge moves.
                                if (tmpSegment >= 0 && (segment == -1 || segment == tmpSegment))
                                {
                                    segment = tmpSegment;
                                    associatedLabels.Add(label);
                                    continue;
                                }
                                //no segment or incompatible with other segment
                                associatedLabels.Clear();
                                break;
                            }
                        }
                    }
                    if (associatedLabels.Count != 0)
                    {
                        LineSegment gap = null;
                        int gapIndex = -1;
                        // A two-point path is used whole as the gap, with index 0, without any
                        // vertical check.
                        if (path.Length == 2)
                        {
                            gapIndex = 0;
                            gap = new LineSegment(path[0], path[1]);
                        }
                        else
                        {
                            NodeLayout l = conn.Layout;
                            PointD lt = new PointD(l.X, l.Y);
                            PointD rt = new PointD(l.X + l.Width, l.Y);
                            PointD lb = new PointD(l.X, l.Y + l.Height);
                            PointD rb = new PointD(l.X + l.Width, l.Y + l.Height);
                            // Finds the first vertical segment that crosses the group's top edge,
                            // or failing that its bottom edge. The gap is the part of that segment
                            // outside the group: crossing point to t for outgoing edges, s to
                            // crossing point for incoming ones.
                            for (int i = 0; i < path.Length - 1; ++i)
                            {
                                PointD s = path[i];
                                PointD t = path[i + 1];

                                if (IsVertical(s, t))
                                {
                                    PointD? gapPoint = GetGapPoint(lt, rt, s, t);
                                    if (gapPoint == null)
                                    {
                                        gapPoint = GetGapPoint(lb, rb, s, t);
                                    }
                                    if (gapPoint != null)
                                    {
                                        gapIndex = i;
                                        if (outEdges)
                                        {
                                            gap = new LineSegment(gapPoint!.Value, t);
                                        }
                                        else
                                        {
                                            gap = new LineSegment(s, gapPoint!.Value);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                        if (gap is not null)
                        {
                            //check if there is enough space in the upper direction, so we can possibly push them up
                            bool below = gap.DeltaY > 0;
                            RectD labelsBounds = GetLabelsBounds(associatedLabels);
                            bool sameSegment = segment == gapIndex;
                            // Labels already on the gap segment always qualify. Labels elsewhere
                            // qualify only if their combined height fits within the gap's height
                            // and their segment runs the same vertical way as the gap.
                            if (sameSegment || ( //we may not have to move at all!
                              labelsBounds.Height <= Math.Abs(gap.DeltaY)  //first check if the overall bounds are enough space
                              && path[segment + 1].Y - path[segment].Y > 0 == below))//then also check if the labels were at least placed at the right side of y the segment
                            {
                                // Both segments are vertical, so the x offset is the distance
                                // between them; e.g. a gap at X=40 and a label segment at X=25
                                // give 15.
                                double delta_x = sameSegment ? 0 : gap.FirstEndPoint.X - path[segment].X;
                                double delta_y;
                                // With topMap 94 and label bounds Y=30, Height=20, the first
                                // branch gives 94-50=44, so the labels end at 94. The second
                                // branch, with bottomMap 156, gives 156-30=126, so they start at
                                // 156.
                                if ((below && !outEdges) || (!below && outEdges))
                                {
                                    //push to the bottom
                                    delta_y = topMap[conn] - (labelsBounds.Y + labelsBounds.Height);
                                }
                                else
                                {
                                    //push to the top
                                    delta_y = bottomMap[conn] - labelsBounds.Y;
                                }

                                for (int i = 0; i < associatedLabels.Count; i++)
                                {
                                    EQJ label = associatedLabels[i];
                                    // Keeps the offsets so RestoreLabel can take them back.
                                    MovedLabel grouping = new MovedLabel(edge, label, node, delta_x, delta_y);

                                    //create the surrounding boxes for both, the old position and the new position.
                                    LabelBox box = new LabelBox(label, new OrientedRectangle(label.DQa), grouping);

                                    // mQv receives VQt() and iQk() with the offsets added;
                                    // RestoreLabel and the else branch below subtract the same
                                    // offsets.
                                    label.mQv(label.VQt() + delta_x, label.iQk() + delta_y);
                                    // Keeps the move only if the label now matches the gap
                                    // segment; otherwise the same offsets are subtracted again.
                                    if (FindSegment(path, label) == gapIndex)
                                    {
                                        removed.Add(label);
                                        addedObjects.Add(grouping);
                                        addedObjects.Add(box);
                                        needed = true;
                                    }
                                    else
                                    {
                                        //incompatible placement
                                        label.mQv(label.VQt() - delta_x, label.iQk() - delta_y);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return needed;
        }

        /// <summary>
        /// Example: a line from (0,100) to (200,100) and a segment from (50,80) to (50,150) cross
        /// at (50,100). Only p.X is used, because the caller passes vertical segments only.
        /// </summary>
        private static PointD? GetGapPoint(PointD s, PointD t, PointD p, PointD q)
        {
            //checks whether the horizontal line (s-t) crosses the line segment (p-q) (already found to be vertical)
            if (p.X >= Math.Min(s.X, t.X) && p.X <= Math.Max(s.X, t.X) && s.Y >= Math.Min(p.Y, q.Y) && s.Y <= Math.Max(p.Y, q.Y))
            {
                return new PointD(p.X, s.Y);//return the crossing point
            }
            return null;
        }

        /// <summary>
        /// The 0.99 tolerance lets segments with a slight x drift still count as vertical.
        /// </summary>
        private static bool IsVertical(PointD segmentStart, PointD segmentEnd)
        {
            return Math.Abs(segmentStart.X - segmentEnd.X) < 0.99;
        }

        /// <summary>
        /// Bounds reads the label's current rectangle, so the sweep sees the label at its new
        /// place. Dx/Dy hold the applied offset until RestoreLabel zeroes them.
        /// </summary>
        private sealed class MovedLabel : IPlaneObject
        {
            internal readonly Edge Edge;
            internal readonly EQJ Label;
            internal readonly Node Node;
            internal double Dx;
            internal double Dy;
            internal bool Restored;

            internal MovedLabel(Edge e, EQJ edgeLabel, Node node, double dx, double dy)
            {
                Edge = e;
                Label = edgeLabel;
                Node = node;
                Dx = dx;
                Dy = dy;
            }

            public RectD Bounds
            {
                get
                {
                    return Label.DQa.Bounds;
                }
            }
        }

        /// <summary>
        /// A fixed rectangle for a label. AssociatedMoved is null for labels that were never moved,
        /// and set to the MovedLabel for a moved label's box.
        /// </summary>
        private sealed class LabelBox : IPlaneObject
        {
            internal readonly EQJ Label;
            internal readonly OrientedRectangle Box;
            internal readonly MovedLabel AssociatedMoved;

            internal LabelBox(EQJ label, OrientedRectangle box, MovedLabel associatedMoved)
            {
                Label = label;
                Box = box;
                AssociatedMoved = associatedMoved;
            }

            public RectD Bounds
            {
                get
                {
                    return Box.Bounds;
                }
            }
        }

        /// <summary>
        /// Bounds are captured when the object is built and do not follow later changes to the
        /// node.
        /// </summary>
        private sealed class NodeObject : IPlaneObject
        {
            internal readonly Node Node;
            private readonly RectD bounds;

            internal NodeObject(Node node, RectD bounds)
            {
                Node = node;
                this.bounds = bounds;
            }

            public RectD Bounds
            {
                get
                {
                    return bounds;
                }
            }
        }

        /// <summary>
        /// Stores only the segment's bounds, so overlap tests against it use its bounding box.
        /// </summary>
        private sealed class EdgeSegmentObject : IPlaneObject
        {
            internal readonly Edge Edge;
            private readonly RectD bounds;

            internal EdgeSegmentObject(Edge e, LineSegment @segment)
            {
                Edge = e;
                bounds = segment.Bounds;
            }

            public RectD Bounds
            {
                get
                {
                    return bounds;
                }
            }
        }

        /// <summary>
        /// Returns the index of the first vertical path segment the label is placed on, or -1.
        /// Non-vertical segments never match.
        /// </summary>
        private int FindSegment(PointD[] path, EQJ edgeLabel)
        {
            OrientedRectangle box = edgeLabel.DQa;
            RectD r = box.Bounds;
            EdgeLabelPreferredPlacement place = edgeLabel.pQF;

            for (int i = 0; i < path.Length - 1; ++i)
            {
                PointD s = path[i];
                PointD t = path[i + 1];
                if (IsVertical(s, t))
                {
                    double tmpDistance = GetDistance(box, s, t);
                    // A label that touches the segment with its center on it matches when on-edge
                    // placement is allowed.
                    if (tmpDistance == 0 && place.AllowsOnEdge() && IsCenterOnSegment(s, t, box.Center))
                    {
                        return i;
                    }
                    double top = Math.Min(s.Y, t.Y);
                    double bottom = Math.Max(s.Y, t.Y);
                    // Tests whether the label's y-range meets the segment's; e.g. a segment from y
                    // 0 to 100 and a label at Y=90 with Height 20 gives 100 > 90, so they meet.
                    if (r.Y < top ? r.Y + r.Height >= top : bottom > r.Y)
                    {

                        //overlapping edges
                        if (place.AllowsOnEdge() && tmpDistance < 0.01)
                        {
                            return i;
                        }
                        // Matches when the measured distance equals the preferred DistanceToEdge
                        // within 0.01. For example, a preference of 5 and a measured 5.004 match.
                        double correct = place.DistanceToEdge;
                        if (correct < 0 && Math.Abs(tmpDistance) < 0.01)
                        {
                            return i;
                        }

                        if (Math.Abs(tmpDistance - correct) < 0.01)
                        {
                            return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Tests a 0.02 square at the point against the segment, which gives a small tolerance for
        /// rounding.
        /// </summary>
        private static bool IsCenterOnSegment(PointD s, PointD t, PointD p)
        {
            return LineSegment.BoxIntersectsSegment(p.X,
              p.Y,
              p.X + 0.02,
              p.Y + 0.02,
                s.X, s.Y, t.X, t.Y);
        }

        /// <summary>
        /// Returns 0 when the rectangle meets the segment. Otherwise it returns the smallest
        /// distance from its four corners, built from the anchor, the up vector and its
        /// perpendicular, to the infinite line through the segment.
        /// </summary>
        private double GetDistance(OrientedRectangle rotatedRectangle, PointD edgeStart, PointD edgeEnd)
        {
            if (rotatedRectangle.Intersects(edgeStart, edgeEnd, 0.0))
            {
                return 0;
            }

            double width = rotatedRectangle.Width;
            double height = rotatedRectangle.Height;
            double upx = rotatedRectangle.UpX;
            double upy = rotatedRectangle.UpY;
            double anchorx = rotatedRectangle.AnchorX;
            double anchory = rotatedRectangle.AnchorY;
            double brx = anchorx + upx * height;
            double bry = anchory + upy * height;
            double trx = (anchorx + upx * height) - (upy * width);
            double trY = (anchory + upy * height) + (upx * width);
            double tlx = anchorx - (upy * width);
            double tly = anchory + (upx * width);
            return Math.Min(Math.Min(Math.Min(GetPointLineDistance(edgeStart, edgeEnd, anchorx, anchory),
              GetPointLineDistance(edgeStart, edgeEnd, brx, bry)),
              GetPointLineDistance(edgeStart, edgeEnd, trx, trY)),
              GetPointLineDistance(edgeStart, edgeEnd, tlx, tly));
        }

        /// <summary>
        /// Union of the label rectangles. It is only called with a non-empty list, so the
        /// MaxValue/MinValue seeds are always replaced.
        /// </summary>
        private RectD GetLabelsBounds(List<EQJ> edgeLabels)
        {
            double top = double.MaxValue;
            double bottom = double.MinValue;
            double xLeft = double.MaxValue;
            double xRight = double.MinValue;
            for (int i = 0; i < edgeLabels.Count; i++)
            {
                RectD boxBounds = edgeLabels[i].DQa.Bounds;
                top = Math.Min(top, boxBounds.Y);
                bottom = Math.Max(bottom, boxBounds.Y + boxBounds.Height);
                xLeft = Math.Min(xLeft, boxBounds.X);
                xRight = Math.Max(xRight, boxBounds.X + boxBounds.Width);
            }

            return new RectD(xLeft, top, xRight - xLeft, bottom - top);
        }

        /// <summary>
        /// Perpendicular distance from a point to the infinite line, via |v|² - (v·d)²/|d|².
        /// Example: the line (0,0)-(0,10) and the point (3,4) give nom 40, de_nom 100, fe 16, gg 9
        /// and a result of 3.
        /// </summary>
        private double GetPointLineDistance(PointD labelStart, PointD labelEnd, double x, double y)
        {
            //line coordinates
            double delta_x1 = labelEnd.X - labelStart.X;
            double delta_y1 = labelEnd.Y - labelStart.Y;

            //point coordinates
            double delta_x = x - labelStart.X;
            double delta_y = y - labelStart.Y;

            double nom = (delta_x * delta_x1) + (delta_y * delta_y1);
            double de_nom = (delta_x1 * delta_x1) + (delta_y1 * delta_y1);

            double fe = (nom * nom) / de_nom;

            //corner points
            double gg = delta_x * delta_x + delta_y * delta_y - fe;
            // Rounding can make gg slightly negative, and clamping keeps Math.Sqrt from returning
            // NaN.
            if (gg < 0)
            {
                gg = 0.0;
            }
            return Math.Sqrt(gg);
        }

        /// <summary>
        /// Sorts each reported pair into three lists, which J7fw then resolves in order: ToRestore,
        /// MovedOverlaps and DependentOverlaps.
        /// </summary>
        private sealed class OverlapVisitor : OverlapSweep.IOverlapHandler
        {
            private readonly GroupingSupport accessor;

            internal readonly List<MovedLabel> ToRestore;
            internal readonly List<LabelPair> DependentOverlaps;
            internal readonly List<LabelPair> MovedOverlaps;

            internal OverlapVisitor(GroupingSupport builder)
            {
                accessor = builder;
                ToRestore = new List<MovedLabel>(20);
                DependentOverlaps = new List<LabelPair>(20);
                MovedOverlaps = new List<LabelPair>(20);
            }

            /// <summary>
            /// Pairs without a MovedLabel, such as two LabelBoxes or a node and a segment, are
            /// ignored.
            /// </summary>
            public void OnOverlap(Object firstItem, Object secondItem)
            {
                //we are only interested in overlaps where at least one of them is a moved label, and not if a label is overlapping with itself
                bool firstIsMoved = firstItem is MovedLabel;
                bool secondIsMoved = secondItem is MovedLabel;

                if (firstIsMoved || secondIsMoved)
                {
                    if (firstIsMoved && secondIsMoved)
                    {
                        //two moved labels overlap -> remove only those who at a new place now
                        if (((MovedLabel)firstItem).Label.DQa.Intersects(((MovedLabel)secondItem).Label.DQa, 0d))
                        {
                            MovedOverlaps.Add(new LabelPair((MovedLabel)firstItem, (MovedLabel)secondItem));
                        }
                    }
                    else //one of them is moved, the other one not-moved
                    {
                        MovedLabel movedObject = (MovedLabel)(firstIsMoved ? firstItem : secondItem);
                        Object other = firstIsMoved ? secondItem : firstItem;

                        if (other is NodeObject)
                        {
                            Node node = ((NodeObject)other).Node;
                            // Overlapping a group node is allowed only when
                            // IsDescendant(movedObject.Node, node) holds; any other group node,
                            // and any non-group node, forces a restore.
                            if (accessor.IsGroupNode(node))
                            {
                                if (!accessor.IsDescendant(movedObject.Node, node))
                                {
                                    //the node is not part of the target structure of the edge. Get rid of the label overlap.
                                    ToRestore.Add(movedObject);
                                }
                                //else: labels coming from the edge may overlap the node
                            }
                            else
                            {
                                //this overlap is not allowed in any case.
                                ToRestore.Add(movedObject);
                            }
                        }
                        else if (other is EdgeSegmentObject)
                        {
                            // Segments of the label's own edge are ignored.
                            if (((EdgeSegmentObject)other).Edge != movedObject.Edge)
                            {
                                //overlap with another edge, this is always not allowed, even if the other edge has already been moved.
                                ToRestore.Add(movedObject);
                            }
                        }
                        else if (other is LabelBox)//one of the not-moved labels
                        {
                            LabelBox tmp = (LabelBox)other;
                            // Skips the label's own box at its old place, and records a hit only
                            // when the rectangles really intersect.
                            if (tmp.Label != movedObject.Label && movedObject.Label.DQa.Intersects(tmp.Box, 0.0))
                            {
                                // The hit is on another moved label's old place. This label only
                                // has to go back if that label goes back.
                                if (tmp.AssociatedMoved != null)//the intersected label was already moved (and should again not intersect with this one)
                                {
                                    DependentOverlaps.Add(new LabelPair(movedObject, tmp.AssociatedMoved));
                                }
                                else
                                {
                                    //the current (moved) edge label overlaps with another edge label that could not be moved.
                                    ToRestore.Add(movedObject);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In MovedOverlaps, First is the label that gets restored. In DependentOverlaps, First is
        /// the label that must follow Second when Second returns.
        /// </summary>
        private sealed class LabelPair
        {
            internal readonly MovedLabel First;
            internal readonly MovedLabel Second;

            internal LabelPair(MovedLabel lab1, MovedLabel lab2)
            {
                First = lab1;
                Second = lab2;
            }
        }
    }
}
