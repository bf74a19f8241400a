/*
 * Lays out a series node by stacking two child shapes vertically around their shared joint node.
 * The upper child's sink is the joint and the lower child's source is the joint. Both children are
 * centered horizontally. The lower child is placed below the joint and the upper child above it,
 * with a spacing that depends on whether the joint is a two-way split or join. Connectors of
 * children that have no nodes are pinned to their edges' port locations. A shape with no in-edges
 * is finalized as the root.
 */
using System;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;
using zaldaNia.Utils;

namespace W3
{
    internal class SeriesComposer : SeriesParallelComposer
    {
        public override SubgraphShape Compose(Node node, CompositionContext context)
        {
            LayoutGraph graph = context.GetGraph();
            SubgraphShape shape = context.GetShape(node);
            SubgraphShape firstShape = context.GetShape(node.FirstOutEdge.Target);
            SubgraphShape lastShape = context.GetShape(node.LastOutEdge.Target);
            SubgraphShape upperShape;
            SubgraphShape lowerShape;
            // The first/last out-edge order decides nothing on its own. Whichever child's source
            // equals the other's sink is the lower one, and if neither pairing holds, composition
            // throws.
            if (firstShape.GetSource() == lastShape.GetSink())
            {
                upperShape = lastShape;
                lowerShape = firstShape;
            }
            else
            {
                if (lastShape.GetSource() != firstShape.GetSink())
                {
                    throw new InvalidOperationException("Sources and Sink don't match");
                }
        
                upperShape = firstShape;
                lowerShape = lastShape;
            }
    
            Node joint = lowerShape.GetSource();
            SubgraphShape jointShape = context.CreateShape(joint);
            jointShape.AddNode(joint, graph);
            shape.AddNode(joint, graph);
            NodeClassifier classifier = context.GetNodeClassifier();
            // Centers the lower child on the joint. A child with null bounds (no nodes) uses its
            // connector-based center instead.
            lowerShape.Move(jointShape.GetBounds().GetCenterX() - (lowerShape.GetBounds() != null ? lowerShape.GetBounds().GetCenterX() : lowerShape.GetCenterX()),
                0);
            upperShape.Move(shape.GetBounds().GetCenterX() - (upperShape.GetBounds() != null ? upperShape.GetBounds().GetCenterX() : upperShape.GetCenterX()),
                0);
            SeriesParallelComposer.AlignJoint(joint, upperShape, lowerShape, context);
            if (context.ShouldRouteEdges())
            {
                zaldaNia.Layout.Router.EdgeRouter router = new zaldaNia.Layout.Router.EdgeRouter(joint, graph, context.GetNodeInfoMap(), context.GetEdgeInfoMap());
                router.Route(jointShape, context, upperShape.GetSinkConnectors(), lowerShape.GetSourceConnectors());
            }
    
            shape.Append(jointShape, false);
            double spacing = SeriesParallelComposer.CalculateEdgeSpacing(lowerShape.GetSourceConnectors(), graph, true, context, jointShape);
            // When the joint is a split node with exactly two out-edges, the plain edge spacing is
            // used; otherwise AdjustSourceDistance adjusts it.
            double lowerDistance = classifier.IsSplitNode(joint) && joint.OutDegree == 2 ? spacing : AdjustSourceDistance(lowerShape, spacing, context);
            // Puts the lower child's top lowerDistance below the shape's bottom. For example, max
            // Y 50, distance 20 and lower min Y 0 give a move of 70.
            lowerShape.Move(0, shape.GetMaxY() + lowerDistance - lowerShape.GetMinY());
            shape.Append(lowerShape, false);
            double upperDistance;
            if (lowerShape.HasNodes()) {
                SeriesParallelComposer.PlaceSourceConnectors(jointShape, lowerShape, shape, context);
            }
            else {
                foreach (SubgraphShape.Connector connector in lowerShape.GetSinkConnectors()) {
                    connector.SetLocation(connector.GetEdge().SourcePortLocation);
                }
            }
    
            spacing = SeriesParallelComposer.CalculateEdgeSpacing(upperShape.GetSinkConnectors(), graph, false, context, jointShape);
            upperDistance = classifier.IsJoinNode(joint) && joint.InDegree == 2 ? spacing : AdjustSinkDistance(upperShape, spacing, context);
            // Puts the upper child's bottom upperDistance above the shape's current top, which
            // already includes the joint and the lower child.
            upperShape.Move(0, shape.GetMinY() - upperDistance - upperShape.GetMaxY());
            shape.Append(upperShape, false);
            if (upperShape.HasNodes()) {
                SeriesParallelComposer.PlaceSinkConnectors(jointShape, upperShape, shape, context);
            }
            else {
                foreach (SubgraphShape.Connector connector in upperShape.GetSourceConnectors()) {
                    connector.SetLocation(connector.GetEdge().TargetPortLocation);
                }
            }
    
            if (node.InDegree == 0) {
                FinalizeShape(shape, upperShape.GetSource(), lowerShape.GetSink(), context);
            }
    
            return shape;
        }
    }
}
