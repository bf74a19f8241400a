/*
 * Places nodes above and below series-parallel shapes and routes the edges that cross a shape's
 * border. Subclasses build a node's shape through CreateShape. PlaceAdjacent shows the order the
 * static helpers expect. It aligns a node's shape, assigns ports with AssignPorts and measures
 * routing room with CalculateRoutingDistance. It then widens that room into a gap with
 * CalculateUpperDistance or CalculateLowerDistance, offsets and merges the shape, and routes the
 * saved crossings last. Routing picks an orthogonal, octilinear or polyline routine from the
 * context's routing style, adds bends to the edges and hands segments to a target shape. The
 * context is the shared state: graph, edge data, port location mapper, edge descriptors and all
 * distances.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;
using static zaldaNia.Layout.SeriesParallel.SeriesParallelLayout;

namespace W3
{
    internal abstract class SeriesParallelPlacer : ISeriesParallelPlacer
    {
        public abstract SeriesParallelShape CreateShape(Node node, SeriesParallelLayoutContext context);

        /// <summary>
        /// The interface member HNG5 is implemented explicitly and only forwards to CreateShape, so
        /// callers holding the interface reach the subclass's shape creation.
        /// </summary>
        SeriesParallelShape ISeriesParallelPlacer.HNG5(Node node, SeriesParallelLayoutContext context) => CreateShape(node, context);

        /// <summary>
        /// Edges with an edge data entry are hidden while the port assigner runs. In-edges are
        /// sorted by the x of their crossings in above.VW5y() and out-edges by those in
        /// below.pW5X(). Afterwards the hidden edges are restored with port offsets taken from
        /// their entries. above is read only when the node has incoming edges and below only when
        /// it has outgoing ones, so null is accepted for a side whose degree is 0.
        /// </summary>
        public static void AssignPorts(Node node, SeriesParallelShape above, SeriesParallelShape below, SeriesParallelLayoutContext context)
        {
            LayoutGraph graph = context.GetGraph();
            var edges = context.GetEdgeData();
            var portLocations = context.GetEdgePoints();
            LayoutGraphHider hider;
            hider = new LayoutGraphHider(graph);
            // Only edges whose edge data entry is non-null are hidden; the same entries later
            // supply their port offsets.
            foreach (Edge edge in node.Edges)
            {
                if (edges[edge] != null)
                {
                    hider.Hide(edge);
                }
            }

            // Building the comparison writes each crossing's n5Ms point into the edge points
            // mapper, so sorting also changes those mapper entries.
            if (node.InDegree > 0)
            {
                node.SortInEdges(CreatePortComparison(above.VW5y(), portLocations));
            }

            if (node.OutDegree > 0)
            {
                node.SortOutEdges(CreatePortComparison(below.pW5X(), portLocations));
            }
            SeriesParallelGroupSupport nodeTypes;
            nodeTypes = context.GetDecomposition();
            ISeriesParallelLayoutPortAssigner portAssigner;
            // A node for which NWdK or HWdH holds gets a new assigner in Center mode with 0.5
            // instead of the one the context has for it.
            if (nodeTypes.NWdK(node) || nodeTypes.HWdH(node))
            {
                portAssigner = new SeriesParallelLayoutPortAssigner(zaldaNia.Layout.SeriesParallel.PortAssignmentMode.Center, 0.5);
            }
            else
            {
                portAssigner = context.GetPortAssigner(node);
            }
            
            // Only a SeriesParallelLayoutPortAssigner for which RequiresPortHandling holds
            // receives the crossing lists; any other assigner works from the sorted edges alone.
            bool usesConnectors = portAssigner is SeriesParallelLayoutPortAssigner && SeriesParallelLayoutContext.RequiresPortHandling((SeriesParallelLayoutPortAssigner)portAssigner);
            if (usesConnectors)
            {
                SeriesParallelLayoutPortAssigner defaultPortAssigner;
                defaultPortAssigner = (SeriesParallelLayoutPortAssigner)portAssigner;
                if (node.InDegree > 0)
                {
                    defaultPortAssigner.SetIncomingEdgeInfos(above.VW5y());
                }

                if (node.OutDegree > 0)
                {
                    defaultPortAssigner.SetOutgoingEdgeInfos(below.pW5X());
                }
            }

            portAssigner.AssignPorts(graph, node);
            // The lists are reset to null after AssignPorts, so an assigner obtained from the
            // context is not left holding this node's crossing lists.
            if (usesConnectors)
            {
                SeriesParallelLayoutPortAssigner defaultPortAssigner;
                defaultPortAssigner = (SeriesParallelLayoutPortAssigner)portAssigner;
                if (node.InDegree > 0)
                {
                    defaultPortAssigner.SetIncomingEdgeInfos(null);
                }

                if (node.OutDegree > 0)
                {
                    defaultPortAssigner.SetOutgoingEdgeInfos(null);
                }
            }

            // Each hidden edge is put back and takes its source offset from D5M5(true) and its
            // target offset from D5M5(false) of its entry.
            foreach (Edge hiddenEdge in hider.HiddenEdges)
            {
                hider.Unhide(hiddenEdge);
                G5MX edgeInfo = edges[hiddenEdge];
                if (edgeInfo != null)
                {
                    hiddenEdge.SourcePortOffset = edgeInfo.D5M5(true).SourcePortOffset;
                    hiddenEdge.TargetPortOffset = edgeInfo.D5M5(false).TargetPortOffset;
                }
            }
        }

        /// <summary>
        /// Stacks upperNode above and lowerNode below shape, each centered on shape's zW5x box, and
        /// merges both into shape. The upper side is completed first, so the lower gap is measured
        /// against shape after the upper node has been merged. Edges are routed only after both
        /// merges.
        /// </summary>
        public void PlaceAdjacent(SeriesParallelShape shape, Node upperNode, Node lowerNode, SeriesParallelLayoutContext context)
        {
            LayoutGraph layoutGraph;
            layoutGraph = context.GetGraph();
            bool refineRouting;
            refineRouting = context.IsAlternativeMode();
            SeriesParallelShape upperShape;
            upperShape = context.CreateNodeShape(upperNode);
            upperShape.PWXa(upperNode, layoutGraph);
            // The x argument is the difference of the zW5x box centers, e.g. 100 − 30 = 70 when
            // shape's box is centered at 100 and the upper node's at 30.
            upperShape.BWXq(shape.zW5x().GetCenterX() - upperShape.zW5x().GetCenterX(), 0.0);
            // The upper node's out-edges are sorted by shape.pW5X(); no shape above it is passed.
            AssignPorts(upperNode, null, shape, context);
            // In alternative mode IWXl of a cWX1 for the upper node runs with upperShape and
            // shape.pW5X() before the routing distance is measured.
            if (refineRouting)
            {
                cWX1 upperRefiner;
                upperRefiner = new cWX1(upperNode, layoutGraph, context.GetNodeData(), context.GetEdgeData());
                upperRefiner.IWXl(upperShape, context, null, shape.pW5X());
            }

            double routingDistance;
            // The routing distance is measured against upperShape's zW5x box with upper set to
            // true, then widened into the full gap by CalculateUpperDistance.
            routingDistance = CalculateRoutingDistance(shape.pW5X(), layoutGraph, true, context, upperShape);
            double upperDistance;
            upperDistance = CalculateUpperDistance(shape, routingDistance, context);
            // The y argument is shape.GetMinY() − upperDistance − upperShape.GetMaxY(), e.g. 200 −
            // 50 − 60 = 90, the offset from upperShape.GetMaxY() 60 to 150, which is upperDistance
            // above shape's top.
            upperShape.BWXq(0.0, shape.GetMinY() - upperDistance - upperShape.GetMaxY());
            // The merge makes the upper node's edges inner edges of the shape, so the connectors
            // the upper router needs are kept first; the same holds for the lower merge below.
            IList<SeriesParallelShape.ShapeBorderCrossing> upperConnectors = new List<SeriesParallelShape.ShapeBorderCrossing>(shape.pW5X());
            shape.PWXa(upperNode, layoutGraph);
            shape.aWXv(upperShape, false);
            SeriesParallelShape lowerShape;
            lowerShape = context.CreateNodeShape(lowerNode);
            lowerShape.PWXa(lowerNode, layoutGraph);
            lowerShape.BWXq(shape.zW5x().GetCenterX() - lowerShape.zW5x().GetCenterX(), 0.0);
            // shape is passed as the shape above the lower node, so the lower node's in-edges are
            // sorted by shape.VW5y().
            AssignPorts(lowerNode, shape, null, context);
            if (refineRouting)
            {
                cWX1 lowerRefiner;
                lowerRefiner = new cWX1(lowerNode, layoutGraph, context.GetNodeData(), context.GetEdgeData());
                lowerRefiner.IWXl(lowerShape, context, shape.VW5y(), null);
            }

            routingDistance = CalculateRoutingDistance(shape.VW5y(), layoutGraph, false, context, lowerShape);
            double lowerDistance;
            lowerDistance = CalculateLowerDistance(shape, routingDistance, context);
            // Mirrors the upper offset: shape.GetMaxY() 300, lowerDistance 40 and
            // lowerShape.GetMinY() 0 give 340.
            lowerShape.BWXq(0.0, shape.GetMaxY() + lowerDistance - lowerShape.GetMinY());
            IList<SeriesParallelShape.ShapeBorderCrossing> lowerConnectors = new List<SeriesParallelShape.ShapeBorderCrossing>(shape.VW5y());
            shape.PWXa(lowerNode, layoutGraph);
            shape.aWXv(lowerShape, false);
            // Routing uses the crossing lists copied before each merge, and shape is passed both
            // as the shape whose SWX9 receives each routed edge and as the target of the segments.
            RouteUpperEdges(upperShape, upperConnectors, shape, shape, context);
            RouteLowerEdges(lowerShape, lowerConnectors, shape, shape, context);
        }

        /// <summary>
        /// Returns the gap to keep above shape.GetMinY() from the edge descriptors of the crossings
        /// in shape.pW5X(). connectors[0] is read first, so the list must hold at least one
        /// crossing.
        /// </summary>
        public double CalculateUpperDistance(SeriesParallelShape shape, double routingDistance, SeriesParallelLayoutContext context)
        {
            IList<SeriesParallelShape.ShapeBorderCrossing> connectors;
            connectors = shape.pW5X();
            SeriesParallelShape.ShapeBorderCrossing firstConnector;
            firstConnector = connectors[0];
            PointD point;
            // A single crossing straight below its edge's source port, with equal x, needs no
            // routing room. The gap is the largest of GetMinimumNodeDistance and the three length
            // minimums, less what shape already has above its box. E.g. maximum 30 with box top
            // 110 and GetMinY() 100 gives 30 − 10 = 20. The result never goes below 0.
            if (connectors.Count <= 1
                && (point = firstConnector.G5Mt().SourcePortLocation).X == firstConnector.p5Mh())
            {
                Edge firstEdge;
                firstEdge = firstConnector.G5Mt();
                SeriesParallelLayoutEdgeDescriptor firstDescriptor;
                firstDescriptor = context.GetEdgeDescriptor(firstEdge);
                SeriesParallelShape.ShapeBox bounds;
                bounds = shape.zW5x();
                double offset;
                offset = bounds != null ? bounds.GetTop() - shape.GetMinY() : 0.0;
                return Math.Max(0.0, Math.Max(context.GetMinimumNodeDistance(), Math.Max(firstDescriptor.MinimumLength, Math.Max(firstDescriptor.MinimumFirstSegmentLength, firstDescriptor.MinimumLastSegmentLength))) - offset);
            }

            double maxFirstSegment;
            maxFirstSegment = 0.0;
            double maxLastSegment;
            maxLastSegment = 0.0;
            double maxLength;
            maxLength = 0.0;
            // For crossings that bend, each one lowers its length demands by the part of the route
            // that shape's own height already provides.
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                zaldaNia.Layout.Graph.Edge edge;
                edge = connector.G5Mt();
                SeriesParallelLayoutEdgeDescriptor descriptor;
                descriptor = context.GetEdgeDescriptor(edge);
                maxFirstSegment = Math.Max(maxFirstSegment, descriptor.MinimumFirstSegmentLength);
                double connectorX;
                connectorX = connector.p5Mh();
                point = edge.SourcePortLocation;
                double horizontalDistance;
                // The horizontal run from the source port to the crossing counts toward the edge's
                // minimum length.
                horizontalDistance = Math.Abs(connectorX - point.X);
                double halfHeight;
                halfHeight = edge.Target.Layout.Height * 0.5;
                point = edge.TargetPortOffset;
                double targetOffset;
                targetOffset = halfHeight + point.Y;
                double verticalDistance;
                // The vertical distance subtracts half the target node's height plus its target
                // port offset y and shape.GetMinY() from c5Mf(). E.g. c5Mf() 130, height 40,
                // offset y 0 and GetMinY() 100 give 130 − 20 − 100 = 10.
                verticalDistance = connector.c5Mf() - targetOffset - shape.GetMinY();
                // What the minimum length still lacks, e.g. 50 − 15 − 10 = 25, is kept if it is
                // the largest over all crossings; negative values count as 0.
                maxLength = Math.Max(maxLength, Math.Max(0.0, descriptor.MinimumLength - horizontalDistance - verticalDistance));
                // Only the last segment is shortened by the vertical distance, e.g. minimum 12 and
                // distance 10 leave 2; the first segment minimum is taken in full.
                maxLastSegment = Math.Max(maxLastSegment, Math.Max(0.0, descriptor.MinimumLastSegmentLength - verticalDistance));
            }

            // The gap covers the first segment, the routing distance and the last segment, each
            // segment at least the context value GetMinimumNodeToEdgeDistance, and is never less than GetMinimumNodeDistance or the
            // remaining minimum length.
            return Math.Max(context.GetMinimumNodeDistance(), Math.Max(maxLength, Math.Max(maxFirstSegment, context.GetMinimumNodeToEdgeDistance()) + routingDistance + Math.Max(maxLastSegment, context.GetMinimumNodeToEdgeDistance())));
        }

        /// <summary>
        /// Mirror of CalculateUpperDistance for the gap below shape.GetMaxY(). It reads
        /// shape.VW5y() and checks the target port x for the straight case. Here the crossing is
        /// the edge's start, so the first and last segment roles are swapped.
        /// </summary>
        public double CalculateLowerDistance(SeriesParallelShape shape, double routingDistance, SeriesParallelLayoutContext context)
        {
            IList<SeriesParallelShape.ShapeBorderCrossing> connectors;
            connectors = shape.VW5y();
            SeriesParallelShape.ShapeBorderCrossing firstConnector;
            firstConnector = connectors[0];
            PointD point;
            if (connectors.Count <= 1
                && (point = firstConnector.G5Mt().TargetPortLocation).X == firstConnector.p5Mh())
            {
                Edge firstEdge;
                firstEdge = firstConnector.G5Mt();
                SeriesParallelLayoutEdgeDescriptor firstDescriptor;
                firstDescriptor = context.GetEdgeDescriptor(firstEdge);
                SeriesParallelShape.ShapeBox bounds;
                bounds = shape.zW5x();
                double offset;
                // The offset is the room shape already has below its box, e.g. GetMaxY() 300 and
                // box bottom 290 give 10.
                offset = shape.zW5x() != null ? shape.GetMaxY() - bounds.GetBottom() : 0.0;
                return Math.Max(0.0, Math.Max(context.GetMinimumNodeDistance(), Math.Max(firstDescriptor.MinimumLength, Math.Max(firstDescriptor.MinimumFirstSegmentLength, firstDescriptor.MinimumLastSegmentLength))) - offset);
            }

            double maxLastSegment;
            maxLastSegment = 0.0;
            double maxFirstSegment;
            maxFirstSegment = 0.0;
            double maxLength;
            maxLength = 0.0;
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                zaldaNia.Layout.Graph.Edge edge;
                edge = connector.G5Mt();
                Node source;
                source = edge.Source;
                SeriesParallelLayoutEdgeDescriptor descriptor;
                descriptor = context.GetEdgeDescriptor(edge);
                maxLastSegment = Math.Max(maxLastSegment, descriptor.MinimumLastSegmentLength);
                point = edge.TargetPortLocation;
                double horizontalDistance;
                horizontalDistance = Math.Abs(point.X - connector.p5Mh());
                double halfHeight;
                halfHeight = source.Layout.Height * 0.5;
                point = edge.SourcePortOffset;
                double sourceOffset;
                sourceOffset = halfHeight - point.Y;
                double verticalDistance;
                // E.g. source height 40 and source offset y 0 give sourceOffset 20; with c5Mf()
                // 250 and GetMaxY() 300 the vertical distance is 300 − 270 = 30.
                verticalDistance = shape.GetMaxY() - (connector.c5Mf() + sourceOffset);
                maxLength = Math.Max(maxLength, Math.Max(0.0, descriptor.MinimumLength - horizontalDistance - verticalDistance));
                // Here the first segment is shortened by the vertical distance, and the last
                // segment minimum is kept in full.
                maxFirstSegment = Math.Max(maxFirstSegment, Math.Max(0.0, descriptor.MinimumFirstSegmentLength - verticalDistance));
            }

            return Math.Max(context.GetMinimumNodeDistance(), Math.Max(maxLength, Math.Max(maxFirstSegment, context.GetMinimumNodeToEdgeDistance()) + routingDistance + Math.Max(maxLastSegment, context.GetMinimumNodeToEdgeDistance())));
        }

        /// <summary>
        /// A TargetBendRouter built from the connectors and childShape supplies points and bends.
        /// Any routing style other than Octilinear or Polyline is routed orthogonally.
        /// </summary>
        public static void RouteLowerEdges(SeriesParallelShape childShape, IList<SeriesParallelShape.ShapeBorderCrossing> connectors, SeriesParallelShape shape, SeriesParallelShape targetShape, SeriesParallelLayoutContext context)
        {
            TargetBendRouter router = new TargetBendRouter(connectors, childShape, context);
            switch (context.GetRoutingStyle())
            {
                case RoutingStyle.Octilinear:
                    RouteOctilinear(shape, targetShape, router, context);
                    break;
                case RoutingStyle.Polyline:
                    RoutePolyline(shape, targetShape, router, context);
                    break;
                default:
                    RouteOrthogonal(shape, targetShape, router, context);
                    break;
            }
        }

        /// <summary>
        /// Same as RouteLowerEdges for the crossings above the child, but with a SourceBendRouter.
        /// </summary>
        public static void RouteUpperEdges(SeriesParallelShape childShape, IList<SeriesParallelShape.ShapeBorderCrossing> connectors, SeriesParallelShape shape, SeriesParallelShape targetShape, SeriesParallelLayoutContext context)
        {
            SourceBendRouter router = new SourceBendRouter(connectors, childShape, context);
            switch (context.GetRoutingStyle())
            {
                case RoutingStyle.Octilinear:
                    RouteOctilinear(shape, targetShape, router, context);
                    break;
                case RoutingStyle.Polyline:
                    RoutePolyline(shape, targetShape, router, context);
                    break;
                default:
                    RouteOrthogonal(shape, targetShape, router, context);
                    break;
            }
        }

        /// <summary>
        /// For each crossing the router gives start and end points and the y of the horizontal
        /// segment from lNGy. Edges whose uNGL node needs port handling take bends from the router;
        /// other edges get a vertical, horizontal, vertical route. Each edge is passed to
        /// shape.SWX9 whether or not a route was added.
        /// </summary>
        private static void RouteOrthogonal(SeriesParallelShape shape, SeriesParallelShape targetShape, PWWK router, SeriesParallelLayoutContext context)
        {
            LayoutGraph layoutGraph;
            layoutGraph = context.GetGraph();
            SeriesParallelGroupSupport nodeTypes;
            nodeTypes = context.GetDecomposition();
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in router.xNGN())
            {
                Edge edge;
                edge = connector.G5Mt();
                PointD start;
                start = router.cNGm(layoutGraph, connector);
                PointD end;
                end = router.uNGA(layoutGraph, connector);
                double startX;
                startX = start.X;
                double endX;
                endX = end.X;
                double segmentY;
                segmentY = router.lNGy(start, end, edge);
                SeriesParallelLayoutEdgeDescriptor descriptor;
                descriptor = context.GetEdgeDescriptor(edge);
                Node node;
                node = router.uNGL(edge);
                if (context.RequiresPortHandling(node))
                {
                    // vNG3 is used only when neither HWdH nor NWdK holds for the node and VNG1
                    // accepts the span. Otherwise iNGE is used if the ends differ in x by more
                    // than 0.01. When they do not, no bends and no segments are added for the
                    // edge.
                    if (!nodeTypes.HWdH(node) && !nodeTypes.NWdK(node) && router.VNG1(startX, endX, descriptor))
                    {
                        IList<PointD> bends;
                        bends = router.vNG3(startX, endX, segmentY, descriptor);
                        AddBends(targetShape, start, end, edge, bends);
                    }
                    else if (Math.Abs(endX - startX) > 0.01)
                    {
                        IList<PointD> bends;
                        bends = router.iNGE(startX, endX, segmentY);
                        AddBends(targetShape, start, end, edge, bends);
                    }
                }
                else
                {
                    List<PointD> bends;
                    bends = new List<PointD>();
                    // E.g. start (10, 0), end (50, 80) and segment y 40 give bends (10, 40) and
                    // (50, 40). Ends within 0.01 in x get an empty list, so AddBends adds one
                    // straight segment.
                    if (Math.Abs(start.X - end.X) > 0.01)
                    {
                        bends.Add(new PointD(start.X, segmentY));
                        bends.Add(new PointD(end.X, segmentY));
                    }

                    AddBends(targetShape, start, end, edge, bends);
                }

                shape.SWX9(edge);
            }
        }

        /// <summary>
        /// Like RouteOrthogonal, but corners of routes at ordinary nodes are cut by
        /// GetOctilinearSegmentOffset. Edges with a horizontal run under 0.01 get one straight
        /// segment and no bends.
        /// </summary>
        private static void RouteOctilinear(SeriesParallelShape shape, SeriesParallelShape targetShape, PWWK router, SeriesParallelLayoutContext context)
        {
            LayoutGraph layoutGraph;
            layoutGraph = context.GetGraph();
            IList<SeriesParallelShape.ShapeBorderCrossing> connectors;
            connectors = router.xNGN();
            double cornerLength;
            cornerLength = context.GetOctilinearSegmentOffset();
            SeriesParallelGroupSupport nodeTypes;
            nodeTypes = context.GetDecomposition();
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                Edge edge;
                edge = connector.G5Mt();
                PointD start;
                start = router.cNGm(layoutGraph, connector);
                PointD end;
                end = router.uNGA(layoutGraph, connector);
                double startX;
                startX = start.X;
                double startY;
                startY = start.Y;
                double endX;
                endX = end.X;
                double endY;
                endY = end.Y;
                double segmentY;
                segmentY = router.lNGy(start, end, edge);
                double horizontalDistance;
                horizontalDistance = Math.Abs(startX - endX);
                if (horizontalDistance < 0.01)
                {
                    targetShape.RWXb(startX, startY, endX, endY);
                }
                else
                {
                    // Port handling is decided here by the edge's source node; the uNGL node only
                    // chooses between vNG3 and iNGE.
                    if (context.RequiresPortHandling(edge.Source))
                    {
                        Node node;
                        node = router.uNGL(edge);
                        SeriesParallelLayoutEdgeDescriptor descriptor;
                        descriptor = context.GetEdgeDescriptor(edge);
                        if (!nodeTypes.HWdH(node) && !nodeTypes.NWdK(node) && router.VNG1(startX, endX, descriptor))
                        {
                            IList<PointD> bends;
                            bends = router.vNG3(startX, endX, segmentY, descriptor);
                            AddBends(targetShape, start, end, edge, bends);
                        }
                        else if (Math.Abs(endX - startX) > 0.01)
                        {
                            IList<PointD> bends;
                            bends = router.iNGE(startX, endX, segmentY);
                            AddBends(targetShape, start, end, edge, bends);
                        }
                    }
                    else if (horizontalDistance < cornerLength * 2.0 + 1.0)
                    {
                        double cut;
                        cut = Math.Min(cornerLength, horizontalDistance * 0.5);
                        double upperY;
                        upperY = segmentY - cut;
                        double lowerY;
                        lowerY = segmentY + cut;
                        List<PointD> bends;
                        bends = new List<PointD>();
                        bends.Add(new PointD(startX, upperY));
                        bends.Add(new PointD(endX, lowerY));
                        AddBends(targetShape, start, end, edge, bends);
                    }
                    else
                    {
                        // Long runs get two cut corners, e.g. x 0 to 100 with offset 10 and
                        // segment y 40 give (0, 30), (10, 40), (90, 40), (100, 50); going left,
                        // the signs of the x shifts flip.
                        List<PointD> bends;
                        bends = new List<PointD>();
                        bends.Add(new PointD(startX, segmentY - cornerLength));
                        if (startX < endX)
                        {
                            bends.Add(new PointD(startX + cornerLength, segmentY));
                            bends.Add(new PointD(endX - cornerLength, segmentY));
                        }
                        else
                        {
                            bends.Add(new PointD(startX - cornerLength, segmentY));
                            bends.Add(new PointD(endX + cornerLength, segmentY));
                        }

                        bends.Add(new PointD(endX, segmentY + cornerLength));
                        AddBends(targetShape, start, end, edge, bends);
                    }
                }

                shape.SWX9(edge);
            }
        }

        /// <summary>
        /// The router's tNGl supplies the bends from the two end x values. There is no
        /// straight-edge case here, so whatever list it returns ends with a segment to the end
        /// point.
        /// </summary>
        private static void RoutePolyline(SeriesParallelShape shape, SeriesParallelShape targetShape, PWWK router, SeriesParallelLayoutContext context)
        {
            LayoutGraph layoutGraph;
            layoutGraph = context.GetGraph();
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in router.xNGN())
            {
                Edge edge;
                edge = connector.G5Mt();
                PointD start;
                start = router.cNGm(layoutGraph, connector);
                PointD end;
                end = router.uNGA(layoutGraph, connector);
                IList<PointD> bends;
                bends = router.tNGl(edge, start.X, end.X);
                AddBends(targetShape, start, end, edge, bends);
                shape.SWX9(edge);
            }
        }

        /// <summary>
        /// Appends the bends to the edge in order and passes each consecutive pair of points, from
        /// start through the bends to end, to targetShape.RWXb. n bends give n + 1 segments, and an
        /// empty list gives one straight segment.
        /// </summary>
        private static void AddBends(SeriesParallelShape targetShape, PointD start, PointD end, Edge edge, IList<PointD> bends)
        {
            PointD previous;
            previous = start;
            foreach (PointD bend in bends)
            {
                edge.AddBend(bend.X, bend.Y);
                targetShape.RWXb(previous.X, previous.Y, bend.X, bend.Y);
                previous = bend;
            }

            targetShape.RWXb(previous.X, previous.Y, end.X, end.Y);
        }

        /// <summary>
        /// Largest MinimumFirstSegmentLength among the crossings' edge descriptors, or 0 for an
        /// empty list.
        /// </summary>
        internal static double GetMaxFirstSegmentLength(IList<SeriesParallelShape.ShapeBorderCrossing> connectors, SeriesParallelLayoutContext context)
        {
            double maxLength;
            maxLength = 0.0;
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                Edge edge;
                edge = connector.G5Mt();
                SeriesParallelLayoutEdgeDescriptor descriptor;
                descriptor = context.GetEdgeDescriptor(edge);
                maxLength = Math.Max(maxLength, descriptor.MinimumFirstSegmentLength);
            }

            return maxLength;
        }

        /// <summary>
        /// Largest MinimumLastSegmentLength among the crossings' edge descriptors, or 0 for an
        /// empty list.
        /// </summary>
        internal static double GetMaxLastSegmentLength(IList<SeriesParallelShape.ShapeBorderCrossing> connectors, SeriesParallelLayoutContext context)
        {
            double maxLength;
            maxLength = 0.0;
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                Edge edge;
                edge = connector.G5Mt();
                SeriesParallelLayoutEdgeDescriptor descriptor;
                descriptor = context.GetEdgeDescriptor(edge);
                maxLength = Math.Max(maxLength, descriptor.MinimumLastSegmentLength);
            }

            return maxLength;
        }

        /// <summary>
        /// For polyline routing each edge needs enough height so that its slanted part is at least
        /// GetMinimumPolylineSegmentLength long, or a height proportional to its horizontal run by the GetMinimumSlope factor, whichever
        /// is larger. E.g. minimum 10 and run 6 gives a height of sqrt(100 - 36) = 8.
        /// </summary>
        internal static double CalculatePolylineDistance(IList<SeriesParallelShape.ShapeBorderCrossing> connectors, bool upper, SeriesParallelLayoutContext context)
        {
            double distance;
            distance = 0.0;
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                Edge edge;
                edge = connector.G5Mt();
                double sourceX;
                // With upper true the run is from the edge's source port to the crossing x;
                // otherwise from the crossing x to the target port.
                sourceX = upper ? edge.SourcePortLocation.X : connector.p5Mh();
                double targetX;
                targetX = !upper ? edge.TargetPortLocation.X : connector.p5Mh();
                double horizontalDistance;
                horizontalDistance = Math.Abs(sourceX - targetX);
                double minimumDistance;
                minimumDistance = context.GetMinimumPolylineSegmentLength();
                double height;
                // The height is 0 once the run reaches the minimum, which also keeps the square
                // root argument from going negative; e.g. run 12 with minimum 10 leaves only the
                // slope term.
                height = ((!(horizontalDistance < minimumDistance)) ? 0.0 : Math.Sqrt(Math.Pow(minimumDistance, 2.0) - Math.Pow(horizontalDistance, 2.0)));
                // With GetMinimumSlope 0.5 and run 12 the slope term is 6. The result is the
                // largest value over all crossings, 0 for an empty list.
                distance = Math.Max(distance, Math.Max(height, context.GetMinimumSlope() * horizontalDistance));
            }

            return distance;
        }

        /// <summary>
        /// Returns the vertical room the bends between a row of crossings and their node need,
        /// which the gap calculations put between the two segment minimums. The node is the first
        /// edge's source when upper is true and its target otherwise. connectors must be non-empty
        /// unless the style is Polyline.
        /// </summary>
        public static double CalculateRoutingDistance(IList<SeriesParallelShape.ShapeBorderCrossing> connectors, LayoutGraph graph, bool upper, SeriesParallelLayoutContext context, SeriesParallelShape shape)
        {
            RoutingStyle routingStyle;
            routingStyle = context.GetRoutingStyle();
            if (routingStyle == RoutingStyle.Polyline)
            {
                return CalculatePolylineDistance(connectors, upper, context);
            }

            Edge firstEdge;
            firstEdge = connectors[0].G5Mt();
            double cornerLength;
            cornerLength = context.GetOctilinearSegmentOffset();
            double octilinearLength;
            octilinearLength = (routingStyle == RoutingStyle.Octilinear ? cornerLength : 0.0);
            Node node;
            node = (upper ? firstEdge.Source : firstEdge.Target);
            bool isSpecialNode;
            isSpecialNode = context.RequiresPortHandling(node);
            bool distributesEdges;
            distributesEdges = context.UsesDistributedPorts(node);
            double distance;
            distance = 0.0;
            double rightCount;
            rightCount = 0.0;
            double leftCount;
            leftCount = 0.0;
            SeriesParallelShape.ShapeBox bounds;
            bounds = shape.zW5x();
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                Edge edge;
                edge = connector.G5Mt();
                double sourceX;
                sourceX = (upper ? edge.SourcePortLocation.X : connector.p5Mh());
                double targetX;
                targetX = (upper ? connector.p5Mh() : edge.TargetPortLocation.X);
                SeriesParallelLayoutEdgeDescriptor descriptor;
                descriptor = context.GetEdgeDescriptor(connector.G5Mt());
                double minX;
                minX = bounds.GetLeft();
                double maxX;
                maxX = bounds.GetRight();
                bool blocked;
                // A crossing is blocked only when its edge bends, that is, when the two x values
                // differ by more than 0.01.
                if (Math.Abs(sourceX - targetX) > 0.01)
                {
                    // Above, the crossing x is targetX. It is blocked when it lies strictly inside
                    // the box's x range, or closer to the box side it passes than the first
                    // segment minimum plus the octilinear offset. E.g. box 0..100, source 50,
                    // minimum 10, offset 0: target 105 is blocked, 110 is not.
                    if (!upper || ((!(minX < targetX) || !(maxX > targetX)) && !(Math.Abs(targetX - ((targetX > sourceX) ? maxX : minX)) < descriptor.MinimumFirstSegmentLength + octilinearLength)))
                    {
                        if (upper)
                        {
                            blocked = false;
                        }
                        else
                        {
                            if (minX < sourceX && maxX > sourceX)
                            {
                                blocked = true;
                            }
                            else
                            {
                                // Below, the crossing x is sourceX. It is blocked when it lies
                                // strictly inside the box, or closer than the last segment minimum
                                // plus the offset to the box side opposite the direction of
                                // travel.
                                blocked = Math.Abs(sourceX - ((targetX > sourceX) ? minX : maxX)) < descriptor.MinimumLastSegmentLength + octilinearLength;
                            }
                        }
                    }
                    else
                    {
                        blocked = true;
                    }
                }
                else
                {
                    blocked = false;
                }

                // For distributed ports at an ordinary node, crossings are counted by direction;
                // equal x values are counted in neither.
                if (distributesEdges && !isSpecialNode)
                {
                    if (sourceX < targetX)
                    {
                        leftCount += 1.0;
                    }
                    else if (sourceX > targetX)
                    {
                        rightCount += 1.0;
                    }
                }

                switch (routingStyle)
                {
                    // Orthogonal routes need room only at a port-handling node with a blocked
                    // crossing; otherwise the distance stays 0.
                    case RoutingStyle.Orthogonal:
                        if (isSpecialNode && blocked)
                        {
                            distance = Math.Max(distance, context.GetMinimumNodeToEdgeDistance());
                        }

                        break;
                    case RoutingStyle.Octilinear:
                        if (isSpecialNode)
                        {
                            if (blocked)
                            {
                                distance = Math.Max(distance, 3.0 * octilinearLength);
                            }
                            else
                            {
                                distance = Math.Max(distance, octilinearLength);
                            }
                        }
                        else
                        {
                            // E.g. offset 10: a run of 15 (not above 21) needs max(15, 10) = 15, a
                            // run of 40 needs 20, and a run of 0 still needs 10.
                            distance = ((!(Math.Abs(targetX - sourceX) > 2.0 * octilinearLength + 1.0)) ? Math.Max(distance, Math.Max(Math.Abs(targetX - sourceX), octilinearLength)) : Math.Max(distance, 2.0 * octilinearLength));
                        }

                        break;
                }
            }

            // Distributed ports add room for the larger group, e.g. 3 and 1 crossings with edge
            // distance 5 add max(0, 0, 10) = 10.
            if (distributesEdges && !isSpecialNode)
            {
                double edgeSpacing;
                edgeSpacing = context.GetMinimumEdgeDistance();
                return distance + Math.Max(0.0, Math.Max((rightCount - 1.0) * edgeSpacing, (leftCount - 1.0) * edgeSpacing));
            }

            return distance;
        }

        /// <summary>
        /// Each crossing's n5Ms point is stored under its edge in portLocations. The returned
        /// comparison then orders any two edges by comparing the x of their stored locations.
        /// </summary>
        private static Comparison<Edge> CreatePortComparison(IList<SeriesParallelShape.ShapeBorderCrossing> connectors, IMapper<Edge, PointD> portLocations)
        {
            foreach (SeriesParallelShape.ShapeBorderCrossing connector in connectors)
            {
                portLocations[connector.G5Mt()] = connector.n5Ms();
            }

            return delegate (Edge first, Edge second)
            {
                double firstX = portLocations[first].X;
                double secondX = portLocations[second].X;
                return W3.IEnumerableExtensions.Compare(firstX, secondX);
            };
        }
    }
}
