/*
 * Lays out the children of a parallel node side by side, left to right, between one shared source
 * and one shared sink. Compose first reorders the node's out-edges to match the source's out-edge
 * order. It then takes each child in turn. A child that holds only an edge is given a one-by-one
 * dummy node. Each child is aligned vertically and pushed right past the shape built so far, using
 * border lines and a spacing value. The shape's last-child-edge flag carries from one child to the
 * next and changes both the spacing and the right border. A node with no in-edges is the root, so
 * its finished shape is finalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;

namespace W3
{
    internal class ParallelComposer : SeriesParallelComposer
    {
        public override SubgraphShape Compose(Node node, CompositionContext context)
        {
            SortOutEdges(node, context);
            SubgraphShape shape = context.GetShape(node);
            // Out-edges are already sorted here, so children are appended in the source's out-edge
            // order.
            for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
            {
                SubgraphShape childShape = context.GetShape(edge.Target);
                // A child matches when each of the shape's endpoints is still null (nothing
                // appended yet) or equals the child's endpoint. A child that does not match ends
                // composition with the exception below.
                if (shape.GetSource() == null || shape.GetSource() == childShape.GetSource())
                {
                    if (shape.GetSink() == null || shape.GetSink() == childShape.GetSink())
                    {
                        bool isEdge = false;
                        // A child with no nodes is a bare edge; the dummy node gives it a body
                        // that can be measured and moved.
                        if (!childShape.HasNodes())
                        {
                            InsertDummyNode(childShape, context);
                            isEdge = true;
                        }
                        double alignment = context.GetVerticalAlignment();
                        SubgraphShape.ShapeBounds childBounds = childShape.GetBounds();
                        SubgraphShape.ShapeBounds bounds = shape.GetBounds();
                        // Moves the child so its alignment point lands at y = 0. For example, y =
                        // 10, height = 40 and alignment 0.5 give a move of -30, so the child's
                        // vertical middle sits at 0.
                        childShape.Move(0, -childBounds.GetY() - childBounds.Height * alignment);
                        double offset = 0;
                        double spacing = GetSpacing(context, shape.IsLastChildEdge(), isEdge);
                        // Bounds are null only before the first child is appended, so the first
                        // child just moves right by the spacing.
                        if (bounds != null)
                        {
                            BorderLine rightBorder = GetRightBorder(shape, spacing, context);
                            BorderLine leftBorder = GetLeftBorder(childShape, isEdge, context);
                            // The offset is the negated distance between the two borders, so after
                            // adding spacing the child sits clear of the shape's right side.
                            offset = -rightBorder.GetDistanceTo(leftBorder);
                        }
                        childShape.Move(offset + spacing, 0);
                        shape.Append(childShape, true);
                        // Stored so the next child's spacing and right border know whether this
                        // child was a bare edge.
                        shape.SetLastChildEdge(isEdge);
                        continue;
                    }
                }
                throw new InvalidOperationException("Sources and Sinks don't match");
            }
            // In-degree 0 marks the root of the decomposition, and only the root's shape is
            // finalized.
            if (node.InDegree == 0)
            {
                FinalizeShape(shape, shape.GetSource(), shape.GetSink(), context);
            }
            return shape;
        }

        /// <summary>
        /// Builds the right border from the shape's max X. Above the rightmost source connector and
        /// below the rightmost sink connector, the border takes that connector's X, so the next
        /// child may come closer there.
        /// </summary>
        private BorderLine GetRightBorder(SubgraphShape shape, double spacing, CompositionContext context)
        {
            PointD? topLocation = GetRightmostConnectorLocation(shape, true);
            PointD top = topLocation.Value;
            PointD? bottomLocation = GetRightmostConnectorLocation(shape, false);
            PointD bottom = bottomLocation.Value;
            BorderLine border = new BorderLine(double.MinValue, double.MaxValue, shape.GetMaxX());
            border.SetValue(double.MinValue, top.Y, top.X);
            border.SetValue(bottom.Y, double.MaxValue, bottom.X);
            // The shape's own right outline is skipped when the last child was a bare edge and
            // edges are not routed. Otherwise the outline, widened by the spacing, is merged in
            // through MergeWithMax.
            if (!shape.IsLastChildEdge() || context.ShouldRouteEdges())
            {
                BorderLine shapeBorder = shape.GetBorderLine(Side.Right).CreateCopy(false, false);
                shapeBorder.Enlarge(spacing, spacing, true);
                border.MergeWithMax(shapeBorder);
            }
            return border;
        }

        /// <summary>
        /// Mirrors GetRightBorder on the child's left side, starting from min X and using the
        /// leftmost connectors. No spacing is added here, because the caller already adds it.
        /// </summary>
        private BorderLine GetLeftBorder(SubgraphShape shape, bool isEdge, CompositionContext context)
        {
            PointD? topLocation = GetLeftmostConnectorLocation(shape, true);
            PointD top = topLocation.Value;
            PointD? bottomLocation = GetLeftmostConnectorLocation(shape, false);
            PointD bottom = bottomLocation.Value;
            BorderLine border = new BorderLine(double.MinValue, double.MaxValue, shape.GetMinX());
            border.SetValue(double.MinValue, top.Y, top.X);
            border.SetValue(bottom.Y, double.MaxValue, bottom.X);
            if (!isEdge || context.ShouldRouteEdges())
            {
                BorderLine shapeBorder = shape.GetBorderLine(Side.Left).CreateCopy(false, false);
                border.MergeWithMin(shapeBorder);
            }
            return border;
        }

        /// <summary>
        /// Scans the source or sink connectors in a single pass and keeps the earlier one on ties.
        /// An empty list gives null.
        /// </summary>
        private static PointD? GetLeftmostConnectorLocation(SubgraphShape shape, bool atSource)
        {
            IList<SubgraphShape.Connector> connectors = atSource ? shape.GetSourceConnectors() : shape.GetSinkConnectors();
            SubgraphShape.Connector result = null;
            foreach (SubgraphShape.Connector connector in connectors)
            {
                if (result == null || result.GetX() > connector.GetX())
                {
                    result = connector;
                }
            }
            
            if (result == null)
            {
                return null;
            }
            
            return result.GetLocation();
        }

        /// <summary>
        /// Same scan as GetLeftmostConnectorLocation, but it keeps the connector with the largest
        /// X.
        /// </summary>
        private static PointD? GetRightmostConnectorLocation(SubgraphShape shape, bool atSource)
        {
            IList<SubgraphShape.Connector> connectors = atSource ? shape.GetSourceConnectors() : shape.GetSinkConnectors();
            SubgraphShape.Connector result = null;
            foreach (SubgraphShape.Connector connector in connectors)
            {
                if (result == null || result.GetX() < connector.GetX())
                {
                    result = connector;
                }
            }
            
            if (result == null)
            {
                return null;
            }
            
            return result.GetLocation();
        }

        /// <summary>
        /// With edge-to-edge 5, node-to-edge 10 and node-to-node 20, two edges give 5, one edge
        /// gives 10 and two nodes give 20. The larger values are also taken through Math.Max
        /// whenever a node is involved.
        /// </summary>
        private static double GetSpacing(CompositionContext context, bool lastWasEdge, bool isEdge)
        {
            if (lastWasEdge && isEdge)
            {
                return context.GetEdgeToEdgeSpacing();
            }
            
            if (lastWasEdge | isEdge)
            {
                return Math.Max(context.GetNodeToEdgeSpacing(), context.GetEdgeToEdgeSpacing());
            }
            
            return Math.Max(context.GetNodeToNodeSpacing(), Math.Max(context.GetNodeToEdgeSpacing(), context.GetEdgeToEdgeSpacing()));
        }

        /// <summary>
        /// Needs at least one out-edge. The shared source is read from the first child's shape.
        /// </summary>
        private static void SortOutEdges(Node node, CompositionContext context) {
            Node source = context.GetShape(node.FirstOutEdge.Target).GetSource();
            IMapper<Edge, int> edgeIndices = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
            int index = 0;
            // Numbers the source's out-edges in their current order.
            foreach (Edge outEdge in source.OutEdges) {
                edgeIndices[outEdge] = index++;
            }
    
            // Orders the children by the index of the edge on each child's first source connector,
            // so left-to-right order follows the source's edge order.
            node.SortOutEdges((o1, o2) => {
                SubgraphShape shape1 = context.GetShape(o1.Target);
                SubgraphShape shape2 = context.GetShape(o2.Target);
                Edge edge1 = shape1.GetSourceConnectors()[0].GetEdge();
                Edge edge2 = shape2.GetSourceConnectors()[0].GetEdge();
                return W3.IEnumerableExtensions.Compare(edgeIndices[edge1], edgeIndices[edge2]);
            });
        }

        /// <summary>
        /// Splits the bare edge on the child's first sink connector into source→dummy and
        /// dummy→target. The two new edges copy its port locations and port constraints, and they
        /// replace the child's connectors.
        /// </summary>
        private void InsertDummyNode(SubgraphShape shape, CompositionContext context)
        {
            LayoutGraph graph = context.GetGraph();
            IMapper<Node, SeriesParallelLayout.DummyNodeInfo> nodeInfos = context.GetNodeInfoMap();
            IMapper<Edge, SeriesParallelLayout.SplitEdgeInfo> edgeInfos = context.GetEdgeInfoMap();
            Edge edge = shape.GetSinkConnectors()[0].GetEdge();
            Node dummy = graph.CreateNode();
            dummy.Layout.SetSize(1d,1d);
            nodeInfos[dummy] = new SeriesParallelLayout.DummyNodeInfo(edge);
            shape.AddNode(dummy, graph);
            context.GetNodeClassifier().RegisterDummyNode(dummy, edge);
            Node source = shape.GetSource();
            shape.GetSourceConnectors().Clear();
            Edge inEdge = graph.CreateEdge(source, dummy, edge, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
            inEdge.SourcePortLocation = edge.SourcePortLocation;
            PortConstraintHelper portHelper = PortConstraintHelper.Create(graph);
            portHelper.SetPortConstraint(inEdge, true, portHelper.GetPortConstraint(edge, true));
            shape.GetSourceConnectors().Add(new SubgraphShape.Connector(inEdge, dummy.Layout.Center));
            Node target = edge.Target;
            shape.GetSinkConnectors().Clear();
            Edge outEdge = graph.CreateEdge(dummy, target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
            outEdge.TargetPortLocation = edge.TargetPortLocation;
            portHelper.SetPortConstraint(outEdge, false, portHelper.GetPortConstraint(edge, false));
            shape.GetSinkConnectors().Add(new SubgraphShape.Connector(outEdge, dummy.Layout.Center));
            // Records the split so later steps can treat the two new edges as the replaced edge.
            edgeInfos[edge] = new SeriesParallelLayout.SplitEdgeInfo(true, inEdge, outEdge);
            SubgraphShape dummyShape = context.CreateShape(dummy);
            if (context.ShouldRouteEdges()) {
                zaldaNia.Layout.Router.EdgeRouter router = new zaldaNia.Layout.Router.EdgeRouter(dummy, graph, nodeInfos, edgeInfos);
                router.Route(dummyShape, context, null, null);
            }
    
            shape.Append(dummyShape, true);
            // Both new edges are mapped back to the original edge of the split one.
            context.AddEdgeMapping(edge, context.GetOriginalEdge(edge), inEdge);
            context.AddEdgeMapping(edge, context.GetOriginalEdge(edge), outEdge);
        }
    }
}
