/*
 * Reserves room for labels around each node by pushing the node's four border lines outward in its
 * RegularNodeContext. g7Sp decides which nodes to visit and hands each one to V7SF. V7SF moves the
 * node to the origin for the duration of the work, so all label coordinates become node-relative.
 * It then adds node labels, port labels (through AddPortLabelBorders) and, if asked, places the
 * cached NodeArrowLabel items above or below the node before restoring the node's location. Border
 * line index 0 serves the top side, 1 the right, 2 the bottom and 3 the left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using zaldaNia.Geometry;

namespace W3
{
    internal class LabelSpaceReserver
    {
        private readonly HierarchicalEdgeLabelHandler core;

        /// <summary>
        /// Lower bound on the gap between a placed NodeArrowLabel and the border it sits against;
        /// V7SF uses the larger of this and the label's own b7NB value.
        /// </summary>
        private double minimumDistance = 1.0;

        public LabelSpaceReserver(HierarchicalEdgeLabelHandler core)
        {
            this.core = core;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public double J7Ss()
        {
            return minimumDistance;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void c7S6(double value)
        {
            minimumDistance = value;
        }

        /// <summary>
        /// A node is visited when either flag is set, or when t7LK returns a non-empty list for it;
        /// otherwise its borders are left untouched.
        /// </summary>
        public void g7Sp(LayoutGraph graph, HierarchicalLayoutContext context, bool processAll, bool processSpots)
        {
            foreach (var node in graph.Nodes)
            {
                List<g7U3> portStructures = core.t7LK(node);
                if (processAll || processSpots || (portStructures != null && !CollectionOps.IsNullOrEmpty<g7U3>(portStructures)))
                {
                    V7SF(graph, node, context, processSpots);
                }
            }
        }

        public void V7SF(LayoutGraph graph, Node node, HierarchicalLayoutContext context, bool processSpots)
        {
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            RegularNodeContext borders = nodeContext as RegularNodeContext;
            if (borders == null)
            {
                // Only RegularNodeContext contexts carry border lines; other nodes get no reserved space.
                return;
            }
            // The original location is saved here because the node is moved to the origin below
            // and must be put back on both exit paths.
            NodeLayout layout = node.Layout;
            double x = layout.X;
            double y = layout.Y;
            double height = layout.Height;
            double halfHeight = height * 0.5;
            double halfWidth = layout.Width * 0.5;
            // With the node at (0,0), adding half the width or height to a center-relative offset
            // gives a coordinate measured from the node's top-left corner.
            layout.SetLocation(0.0, 0.0);
            EQJ[] labels = A7SI(graph, node);
            if (labels != null && labels.Length != 0)
            {
                int i = 0;
                while (i < labels.Length)
                {
                    EQJ label = labels[i];
                    // Each node label box extends all four borders, creating missing border lines
                    // because the last argument is true.
                    g7SZ(borders, layout, label.VQt() + halfWidth, label.iQk() + halfHeight, label.Width, label.Height, true);
                    i++;
                }
            }
            List<g7U3> portStructures = core.t7LK(node);
            if (portStructures != null)
            {
                AddPortLabelBorders(borders, layout, portStructures, context);
            }
            // Without spot processing, the location is restored here, since the method returns
            // early.
            if (!processSpots)
            {
                layout.SetLocation(x, y);
                return;
            }
            List<NodeArrowLabel> spots = HierarchicalEdgeLabelHandler.GetCachedNodeArrowLabels(node, graph);
            if (spots != null && !CollectionOps.IsNullOrEmpty<NodeArrowLabel>(spots))
            {
                // Sorting by the port's uySN coordinate makes labels of the same port adjacent,
                // and the stable sort keeps their order within a port.
                ListHelpers.StableSort<NodeArrowLabel>(spots, (o1, o2) => IEnumerableExtensions.Compare(o1.C7NI().uySN(), o2.C7NI().uySN()));
                NodeArrowLabel prev = null;
                k7O2 helper = core.Y7Le();
                foreach (var item in spots)
                {
                    var part = item.C7NI();
                    // A change of port coordinate closes the previous port's group: a notch 2
                    // units wide (coordinate ±1) is pushed on the top border (eyS5 true) or bottom
                    // border to that label's stored position.
                    if (prev != null && prev.C7NI().uySN() != part.uySN())
                    {
                        BorderLine borderLine = prev.C7NI().eyS5() ? borders.GetOrCreateBorderLine(0, layout) : borders.GetOrCreateBorderLine(2, layout);
                        double prevPosition = prev.K7Ld() + halfHeight;
                        double prevCoord = prev.C7NI().uySN() + halfWidth;
                        // The extra margin is 15 plus half the label height, but only when both
                        // helper checks pass. For example, a label height of 10 gives 20;
                        // otherwise the margin is 0.
                        double margin = helper.fHb() && helper.tKY(HierarchicalLayout.GetOriginalEdge(prev.M7Ns(), context)) ? (15.0 + prev.Height * 0.5) : 0.0;
                        if (prev.C7NI().eyS5())
                        {
                            borderLine.SetMinValue(prevCoord - 1.0, prevCoord + 1.0, prevPosition - margin);
                        }
                        else
                        {
                            borderLine.SetMaxValue(prevCoord - 1.0, prevCoord + 1.0, prevPosition + margin);
                        }
                    }
                    double width = item.x7N4().Width;
                    // With a positive B7LX, the label starts B7LX before the port. Otherwise it
                    // starts at port + d7Ly − width. For example, with port uySN 0, halfWidth 30,
                    // d7Ly 5 and width 20, the label starts at 15 and ends at 35.
                    double start = (item.B7LX() > 0.0) ? (part.uySN() + halfWidth - item.B7LX()) : (part.uySN() + halfWidth + item.d7Ly() - width);
                    double end = start + width;
                    // Labels with no positive width are not placed and do not become prev, so they
                    // never close a group.
                    if (!(start >= end))
                    {
                        OrientedRectangle rectangle = item.x7N4().DQa;
                        double centerX = start + width / 2.0;
                        // The center is set with y 0 first, so GetLabelCenterY measures the border
                        // distance from a known starting position.
                        rectangle.SetCenter(centerX, 0.0);
                        bool atTop = part.eyS5();
                        InsetsD? insets = nodeContext.PortConstraint;
                        // The preferred position lies just outside the node plus its insets: above
                        // the top, or below the height. This reads PortConstraint through Value,
                        // so it expects the insets to be set.
                        double preferredY = atTop ? (-insets.Value.Top - item.Height * 0.5) : (height + insets.Value.Bottom + item.Height * 0.5);
                        BorderLine topBorder = borders.GetOrCreateBorderLine(0, layout);
                        BorderLine bottomBorder = borders.GetOrCreateBorderLine(2, layout);
                        double distance = Math.Max(J7Ss(), item.b7NB());
                        double centerY = GetLabelCenterY(rectangle, atTop ? topBorder : bottomBorder, distance, preferredY, atTop);
                        rectangle.SetCenter(centerX, centerY);
                        // The center is stored relative to the node's vertical center, the reverse
                        // of the +halfHeight used when K7Ld is read back.
                        item.F7LW(centerY - halfHeight);
                        // Merging the placed rectangle into all four borders makes later labels on
                        // the same side be pushed past this one.
                        topBorder.MergeWithMin(OrientedRectangleBorderLines.CreateTopBorderLine(rectangle));
                        bottomBorder.MergeWithMax(OrientedRectangleBorderLines.CreateBottomBorderLine(rectangle));
                        borders.GetOrCreateBorderLine(3, layout).MergeWithMin(OrientedRectangleBorderLines.CreateLeftBorderLine(rectangle));
                        borders.GetOrCreateBorderLine(1, layout).MergeWithMax(OrientedRectangleBorderLines.CreateRightBorderLine(rectangle));
                        prev = item;
                    }
                }
                // The last group has no following port to trigger the in-loop close, so it is
                // closed here in the same way.
                if (prev != null)
                {
                    NodeArrowLabel.VerticalSidePort structurePart = prev.C7NI();
                    double coord = structurePart.uySN() + halfWidth;
                    BorderLine lastBorder = structurePart.eyS5() ? borders.GetOrCreateBorderLine(0, layout) : borders.GetOrCreateBorderLine(2, layout);
                    double position = prev.K7Ld() + halfHeight;
                    double lastMargin = helper.fHb() && helper.tKY(HierarchicalLayout.GetOriginalEdge(prev.M7Ns(), context)) ? (15.0 + prev.Height * 0.5) : 0.0;
                    if (structurePart.eyS5())
                    {
                        lastBorder.SetMinValue(coord - 1.0, coord + 1.0, position - lastMargin);
                    }
                    else
                    {
                        lastBorder.SetMaxValue(coord - 1.0, coord + 1.0, position + lastMargin);
                    }
                }
            }
            layout.SetLocation(x, y);
        }

        /// <summary>
        /// For each port structure, this adds every label box to the borders and collects the
        /// labels' bounding box. That box, widened by a margin of 15 when both helper checks pass,
        /// then becomes a notch 2 units wide at the port anchor on the structure's side.
        /// </summary>
        private void AddPortLabelBorders(RegularNodeContext borders, NodeLayout layout, List<g7U3> portStructures, HierarchicalLayoutContext context)
        {
            double halfHeight = layout.Height * 0.5;
            double halfWidth = layout.Width * 0.5;
            k7O2 helper = core.Y7Le();
            foreach (g7U3 portStructure in portStructures)
            {
                double minY = double.MaxValue;
                double maxY = double.Epsilon;
                double minX = double.MaxValue;
                double maxX = double.Epsilon;
                foreach (var rectDPart in portStructure.GetLabels())
                {
                    g7SZ(borders, layout, rectDPart.VQt() + halfWidth, rectDPart.iQk() + halfHeight, rectDPart.Width, rectDPart.Height, true);
                    minY = Math.Min(minY, rectDPart.iQk());
                    maxY = Math.Max(maxY, rectDPart.iQk() + rectDPart.Height);
                    minX = Math.Min(minX, rectDPart.VQt());
                    maxX = Math.Max(maxX, rectDPart.VQt() + rectDPart.Width);
                }
                // The bounds were gathered in center-relative offsets and are shifted here into
                // the node's top-left frame, like the anchor below.
                minY += halfHeight;
                maxY += halfHeight;
                minX += halfWidth;
                maxX += halfWidth;
                PointD pointD = portStructure.GetAnchorOffset();
                var portX = pointD.X + halfWidth;
                var portY = pointD.Y + halfHeight;
                // Unlike in V7SF, this margin is a flat 15 and does not depend on label height.
                var margin = helper.fHb() && helper.tKY(HierarchicalLayout.GetOriginalEdge(portStructure.GetEdge(), context)) ? 15.0 : 0.0;
                minY -= margin;
                maxY += margin;
                minX -= margin;
                maxX += margin;
                var side = portStructure.GetSide();
                switch (side)
                {
                    case Side.Top:
                        // Example: in a 60×60 node, an anchor offset of (−10, −30) gives portX 20,
                        // so the top border over 19..21 is set to minY.
                        borders.GetOrCreateBorderLine(0, layout).SetMinValue(portX - 1.0, portX + 1.0, minY);
                        break;
                    case Side.Bottom:
                        borders.GetOrCreateBorderLine(2, layout).SetMaxValue(portX - 1.0, portX + 1.0, maxY);
                        break;
                    case Side.Left:
                        borders.GetOrCreateBorderLine(3, layout).SetMinValue(portY - 1.0, portY + 1.0, minX);
                        break;
                    case Side.Right:
                        borders.GetOrCreateBorderLine(1, layout).SetMaxValue(portY - 1.0, portY + 1.0, maxX);
                        break;
                    // Only the four sides are handled; any other Side value stops the layout with
                    // an exception.
                    default:
                        throw new InvalidOperationException("Port label at unknown side!");
                }
            }
        }

        /// <summary>
        /// This returns the label's center Y so that its gap to the given border equals distance,
        /// limited by preferredY: Min keeps the label at least as high as preferredY on top, and
        /// Max keeps it at least as low on the bottom.
        /// </summary>
        private static double GetLabelCenterY(OrientedRectangle rectangle, BorderLine borderLine, double distance, double preferredY, bool atTop)
        {
            PointD center = rectangle.Center;
            if (atTop)
            {
                double distanceTo = OrientedRectangleBorderLines.CreateBottomBorderLine(rectangle).GetDistanceTo(borderLine);
                // The center moves by the measured gap minus the wanted distance; for example, a
                // gap of 12 and a distance of 5 move it by 7.
                double val = center.Y + (distanceTo - distance);
                return Math.Min(preferredY, val);
            }
            BorderLine upperBorder = OrientedRectangleBorderLines.CreateTopBorderLine(rectangle);
            double shift = borderLine.GetDistanceTo(upperBorder) - distance;
            return Math.Max(preferredY, center.Y - shift);
        }

        /// <summary>
        /// Returns the node's label boxes from the graph context data registered under the
        /// node-label key, or null when no such mapper is registered.
        /// </summary>
        protected EQJ[] A7SI(LayoutGraph graph, Node node)
        {
            IMapper<Node, EQJ[]> itemData = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
            if (itemData != null)
            {
                return itemData[node];
            }
            return null;
        }

        /// <summary>
        /// Extends each border to cover the box. For example, x 10, y −5, width 20 and height 8 set
        /// the top to −5 over 10..30, the right to 30 over −5..3, the bottom to 3 over 10..30 and
        /// the left to 10 over −5..3. When useLayout is false, only border lines that already exist
        /// are touched.
        /// </summary>
        public void g7SZ(RegularNodeContext borders, NodeLayout layout, double x, double y, double width, double height, bool useLayout)
        {
            BorderLine borderLine = useLayout ? borders.GetOrCreateBorderLine(0, layout) : borders.GetBorderLine(0);
            if (borderLine != null)
            {
                borderLine.SetMinValue(x, x + width, y);
            }
            BorderLine borderLine2 = useLayout ? borders.GetOrCreateBorderLine(1, layout) : borders.GetBorderLine(1);
            if (borderLine2 != null)
            {
                borderLine2.SetMaxValue(y, y + height, x + width);
            }
            BorderLine borderLine3 = useLayout ? borders.GetOrCreateBorderLine(2, layout) : borders.GetBorderLine(2);
            if (borderLine3 != null)
            {
                borderLine3.SetMaxValue(x, x + width, y + height);
            }
            BorderLine borderLine4 = useLayout ? borders.GetOrCreateBorderLine(3, layout) : borders.GetBorderLine(3);
            if (borderLine4 != null)
            {
                borderLine4.SetMinValue(y, y + height, x);
            }
        }
    }
}
