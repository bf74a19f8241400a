/*
 * Computes reservation line segments for a group that is opened or closed during a partial layout.
 * CalculateGroupPortReservationLines first asks CreateClosure for a reservation area and a port
 * point. For a closing group, CreateClosure resizes the group node from the neighbours of its
 * edges and places the point between them; otherwise it picks a Y from PortReservationLineInfo
 * entries made for edges whose ends carry open/close buttons. For an opening group the area goes
 * to PortReservationPathBuilder; otherwise one horizontal segment through the port point is
 * returned. OpeningClosingMargin is the gap kept from nodes in these computations.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Partial;
using zaldaNia.Utils;

namespace W3
{

    internal sealed class GroupPortReservation
    {
        private double openingClosingMargin;

        public GroupPortReservation()
        {
            // Default margin of 30, used unless a caller changes it before computing lines.
            OpeningClosingMargin = 30;
        }

        public double OpeningClosingMargin
        {
            set { openingClosingMargin = value; }
            get { return openingClosingMargin; }
        }

        public IOrderedSet<LineSegment> CalculateGroupPortReservationLines(LayoutGraph layoutGraph,
            PortReservationContext portReservationContext, ISet<LayoutGraphItem> nodesWithOpenCloseButtons,
            PointD connectionPointAssignment, bool isGroupOpening)
        {
            // edges are possibly at least partially in the closed group, i.e. closed group is a port in the model
            YList<Edge> affectedEdges = portReservationContext.AffectedIncidentEdges;
            // area around the group bounds for which no edges are to be routed
            PortCandidateInfo reservationArea = CreateClosure(layoutGraph, portReservationContext,
                nodesWithOpenCloseButtons, affectedEdges, connectionPointAssignment);
            IOrderedSet<LineSegment> reservationLines;

            if (isGroupOpening)
            {
                // create a port reservation path through relevant edges
                reservationLines = PortReservationPathBuilder.CreatePortReservationPath(layoutGraph,
                    portReservationContext, reservationArea, connectionPointAssignment, true, OpeningClosingMargin);
            }
            else
            {
                // For a non-opening group the result is one horizontal segment at the port point's
                // Y, reaching one bounding-box width beyond each side. Example: bounds from x 100
                // to 200 give a segment from 0 to 300.
                reservationLines = new OrderedSet<LineSegment>(LineSegment.Comparer);
                RectD originalGroupBounds = BoundsCalculator.GetBoundingBox(layoutGraph, false, false, false);
                double left = originalGroupBounds.X;
                double right = RectangleHelper.GetMaxX(originalGroupBounds);
                LineSegment lineSegment2 = new LineSegment(
                    new PointD(left - (right - left), reservationArea.PortPoint.Y),
                    new PointD(right + (right - left), reservationArea.PortPoint.Y), 0);
                reservationLines.Add(lineSegment2);
            }

            return reservationLines;
        }

        /// <summary>
        /// Returns the reservation area as a rectangle three bounding-box widths wide, starting one
        /// width left of the graph bounds, with the port point at the assigned connection X.
        /// </summary>
        private PortCandidateInfo CreateClosure(LayoutGraph layoutGraph, PortReservationContext portReservationContext,
            ISet<LayoutGraphItem> nodesWithOpenCloseButtons, YList<Edge> affectedEdges,
            PointD connectionPointAssignment)
        {
            RectD originalGroupBounds = BoundsCalculator.GetBoundingBox(layoutGraph, false, false, false);
            double minX = originalGroupBounds.X;
            double maxX = RectangleHelper.GetMaxX(originalGroupBounds);
            double minY = originalGroupBounds.Y;
            double maxY = RectangleHelper.GetMaxY(originalGroupBounds);
            double height = maxY - minY;

            RectD targetBounds = BoundsCalculator.GetNodesBoundingBox(portReservationContext.CandidateNodes
                                              .ToArray());
            double minTY = targetBounds.Y;

            // put target connection point below its nodes
            IMapper<Edge, double?> edgeOrientation =
                    layoutGraph.Context.GetItemData<double?>(PartialLayout.EdgeOrientationDataKey);
            // In the closing branch, the group node's new height and the area's Y come from the
            // centres of the nodes at the far ends of its edges, split by edge orientation.
            if (portReservationContext.IsGroupClosing())
            {
                // need to consider group node only
                LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(layoutGraph);
                GroupEdgeBucketMapper bucketMapper = new GroupEdgeBucketMapper(grouping);
                Node tgNode = portReservationContext.PortGroupNode();

                YList<Edge> downFacingEdges = bucketMapper.GetIncomingEdges(tgNode);
                YList<Edge> upFacingEdges = bucketMapper.GetOutgoingEdges(tgNode);
                // in case collapse-state for navigating the graph is roaming, the aggregated bucket should be queried instead
                if (downFacingEdges == null || downFacingEdges.Count == 0)
                {
                    // The node's own in and out edges are added only when neither bucket holds an
                    // edge.
                    if (upFacingEdges == null || upFacingEdges.Count == 0)
                    {
                        downFacingEdges.AddAll(tgNode.InEdges);
                        upFacingEdges.AddAll(tgNode.OutEdges);
                    }
                }

                double maxUpY = minY;
                bool hasTopEdge = false;
                double minDownY = maxY;
                bool hasBottomEdge = false;
                // A missing orientation counts as 1, and 0 adds nothing. An incoming edge's source
                // feeds minDownY when negative and maxUpY when positive; an outgoing edge's target
                // uses the opposite signs. Without an orientation map both flags stay false.
                if (edgeOrientation != null)
                {
                    foreach (Edge outEdge in downFacingEdges)
                    {
                        double ratio = edgeOrientation[outEdge] ?? 1d;
                        Node node = outEdge.Source;
                        if (ratio < 0)
                        {
                            // down-facing directed to target
                            minDownY = Math.Min(minDownY, node.Layout.CenterY);
                            hasBottomEdge = true;
                        }
                        else if (ratio > 0)
                        {
                            // up-facing directed to target
                            maxUpY = Math.Max(maxUpY, node.Layout.CenterY);
                            hasTopEdge = true;
                        }
                        
                    }
                    foreach (Edge inEdge in upFacingEdges)
                    {
                        double ratio = edgeOrientation[inEdge] ?? 1d;
                        // The source of an outgoing edge is the group node itself, so the target is used.
                        Node node = inEdge.Target;
                        if (ratio > 0)
                        {
                            // down-facing directed to target
                            minDownY = Math.Min(minDownY, node.Layout.CenterY);
                            hasBottomEdge = true;
                        }
                        else if (ratio < 0)
                        {
                            // up-facing directed to target
                            maxUpY = Math.Max(maxUpY, node.Layout.CenterY);
                            hasTopEdge = true;
                        }
                    }
                }
                
                // With neighbours on both sides, the group takes the gap between them, but never
                // less than its current height. Example: maxUpY 100, minDownY 300 and height 80
                // give t 200, so the group becomes 200 high and the connection Y is 200.
                double t = 0;
                double tgHeight = tgNode.Layout.Height;
                if (hasTopEdge && hasBottomEdge)
                {
                    t = minDownY - maxUpY;
                }
                else
                {
                    t = tgHeight;
                }

                double extentY = Math.Max(tgHeight, t);
                SizeD tgNewSize = new SizeD(tgNode.Layout.Width, extentY);
                tgNode.Layout.SetSize(tgNewSize.Width, tgNewSize.Height);
                tgNode.Layout.SetSize(tgNewSize.Width, tgNewSize.Height);

                // With neighbours on one side only, the connection Y sits half the new height plus
                // the margin and the matching group padding away from them. With none, it stays 0.
                double targetConY = 0;
                InsetsD? padding =
                    layoutGraph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey)[tgNode];
                InsetsD groupPadding = padding ?? InsetsD.Empty;
                if (hasTopEdge && hasBottomEdge)
                {
                    targetConY = (minDownY + maxUpY) / 2.0;
                }
                else if (hasTopEdge && !hasBottomEdge)
                {
                    targetConY = 0 + maxUpY + tgNewSize.Height / 2.0 + openingClosingMargin + groupPadding.Top;
                }
                else if (!hasTopEdge && hasBottomEdge)
                {
                    targetConY = 0 + minDownY - tgNewSize.Height / 2.0 - openingClosingMargin - groupPadding.Bottom;
                }

                // The area's top edge is the connection Y itself, and its height is the new group
                // height.
                return new PortCandidateInfo(minX - (maxX - minX), targetConY, (maxX - minX) * 3, extentY,
                    new PointD(connectionPointAssignment.X, targetConY));
            }

            // the group node is not closing, but has already other nodes inside and has an open/close-button 
            IMapper<Node, double> tempNodeRelation = layoutGraph.CreateNodeDataMap<double>();

            // Records each movable node's offset from the top of the candidate nodes' bounding
            // box. The map is disposed once the line infos are built.
            foreach (Node node in portReservationContext.MovableNodes)
            {
                double relativeDelta = node.Layout.Y - minTY;
                tempNodeRelation[node] = relativeDelta;
            }

            // One slot per affected edge. A slot stays null for an edge with orientation 0 or
            // without a button at either end.
            PortReservationLineInfo[] lineInfos = new PortReservationLineInfo[affectedEdges.Count];
            int index = 0;
            foreach (Edge affectedEdge in affectedEdges)
            {
                // Orientation defaults to 1 when the map or the edge's value is missing. A
                // positive value keeps the source as the upper node and the target as the lower
                // one; a negative value swaps them.
                double? ratio = edgeOrientation != null ? (edgeOrientation[affectedEdge] ?? 1) : 1;
                if (ratio != 0)
                {
                    // in order to only consider edges that are actually affecting the movable node bounds
                    Node sourceNode = CalculateOrientationDependentNode(affectedEdge, true, ratio ?? 1);
                    Node targetNode = CalculateOrientationDependentNode(affectedEdge, false, ratio ?? 1);
                    // A button on the upper node yields a kind 0 line at that node's bottom plus
                    // the margin, less the lower node's offset.
                    if (nodesWithOpenCloseButtons.Contains(sourceNode))
                    {
                        double marginForClosed = sourceNode.Layout.CenterY + sourceNode.Layout.Height / 2.0
                                                 + openingClosingMargin - tempNodeRelation[targetNode];
                        lineInfos[index] = new PortReservationLineInfo(marginForClosed, 0);
                    }

                    // A button on the lower node yields a kind 1 line at its top minus the margin
                    // and the upper node's height, less the upper node's offset. When both ends
                    // have buttons, this entry replaces the kind 0 one.
                    if (nodesWithOpenCloseButtons.Contains(targetNode))
                    {
                        double heightForClosedGroup = sourceNode.Layout.Height;
                        double marginForClosed = targetNode.Layout.CenterY - targetNode.Layout.Height / 2.0
                                                 - openingClosingMargin - heightForClosedGroup -
                                                 tempNodeRelation[sourceNode];
                        lineInfos[index] = new PortReservationLineInfo(marginForClosed, 1);
                    }
                }

                index++;
            }
            layoutGraph.DisposeDataMap(tempNodeRelation);

            // choose the candidate position that is bounded by the most reservation lines
            int maxCount = 0;
            // Each line's Y is a candidate. It scores the kind 1 lines whose Y is not less than
            // the candidate plus the kind 0 lines whose Y is not greater, counting itself. The
            // nearest of each set gives the lower and upper gaps, which start at the bounding-box
            // height. Only a strictly higher score replaces the best, so ties keep the earliest.
            // Example: kind 0 at 100 and kind 1 at 160 both score 2, so 100 wins with upper gap 0
            // and lower gap 60.
            double position = 0;
            double lowerSpace = height;
            double upperSpace = height;
            for (int i = 0; i < lineInfos.Length; i++)
            {
                if (lineInfos[i] != null)
                {
                    double candidate = lineInfos[i].PosY;
                    int count = 0;
                    double lowerGap = height;
                    double upperGap = height;
                    for (int j = 0; j < lineInfos.Length; j++)
                    {
                        if (lineInfos[j] != null)
                        {
                            if (lineInfos[j].PosY >= candidate && lineInfos[j].LocX == 1)
                            {
                                double gap = lineInfos[j].PosY - candidate;
                                if (gap < lowerGap)
                                {
                                    lowerGap = gap;
                                }
                                count++;
                            }
                            if (lineInfos[j].PosY <= candidate && lineInfos[j].LocX == 0)
                            {
                                double gap = candidate - lineInfos[j].PosY;
                                if (gap < upperGap)
                                {
                                    upperGap = gap;
                                }
                                count++;
                            }
                        }
                    }
                    if (count > maxCount)
                    {
                        maxCount = count;
                        position = candidate;
                        upperSpace = upperGap;
                        lowerSpace = lowerGap;
                    }
                }
            }
            // The chosen Y is shifted by half the candidate nodes' height. With no line infos it
            // starts from 0, and both spaces equal the group bounds height.
            position += targetBounds.Height / 2.0;

            return new PortCandidateInfo(minX - (maxX - minX), position - upperSpace, (maxX - minX) * 3,
                upperSpace + lowerSpace, new PointD(connectionPointAssignment.X, position));
        }

        /// <summary>
        /// Orders an edge's ends by orientation: a positive value makes the source the upper node,
        /// a negative value makes it the target. A value of 0 gives null, which CreateClosure
        /// avoids by skipping such edges.
        /// </summary>
        private static Node CalculateOrientationDependentNode(Edge edge, bool upperNode, double ratio)
        {
            if (ratio == 0)
            {
                return null;
            }

            Node sourceNode = ratio > 0 ? edge.Source : edge.Target;
            Node targetNode = ratio > 0 ? edge.Target : edge.Source;
            return upperNode ? sourceNode : targetNode;
        }
    }
}
