/*
 * Keeps a chosen anchor of the drawing in place across a core layout. GetReferences is called
 * before and after the core layout. It turns each node, edge and label whose kind has a policy
 * mapper into one reference rectangle chosen by that policy. CalculateAnchorPoint takes the center
 * of the union of those rectangles. TransformGraph then shifts node positions, grid columns and
 * rows, and edge bends by the difference between the two anchor points, leaving label layouts
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
using LayoutGrid = zaldaNia.Layout.Grid.LayoutGrid;

namespace zaldaNia.Layout
{
    public class LayoutAnchoringStage : LayoutStageBase
    {
        [NotNull]
        public static readonly NodeDataKey<LayoutAnchoringPolicy> NodeAnchoringPolicyDataKey = W3.bXdP.gXWu;

        [NotNull]
        public static readonly EdgeDataKey<LayoutAnchoringPolicy> EdgeAnchoringPolicyDataKey = W3.bXdP.OXW1;
        
        [NotNull]
        public static readonly NodeLabelDataKey<LayoutAnchoringPolicy> NodeLabelAnchoringPolicyDataKey = W3.bXdP.TXWl;

        [NotNull]
        public static readonly EdgeLabelDataKey<LayoutAnchoringPolicy> EdgeLabelAnchoringPolicyDataKey = W3.bXdP.AXWY;

        public LayoutAnchoringStage([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
        {        
        }

        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            var nodePolicies = graph.Context.GetItemData(NodeAnchoringPolicyDataKey);
            var edgePolicies = graph.Context.GetItemData(EdgeAnchoringPolicyDataKey);
            var nodeLabelPolicies = graph.Context.GetItemData(NodeLabelAnchoringPolicyDataKey);
            var edgeLabelPolicies = graph.Context.GetItemData(EdgeLabelAnchoringPolicyDataKey);
            
            if (nodePolicies == null && edgePolicies == null && nodeLabelPolicies == null && edgeLabelPolicies == null)
            {
                // no policies available => nothing to be done here
                ApplyCoreLayout(graph);
                return;
            }
            
            // Has to be taken before ApplyCoreLayout, which is what moves the items.
            var referencesBefore = GetReferences(graph, nodePolicies, edgePolicies, nodeLabelPolicies, edgeLabelPolicies);
            var point = CalculateAnchorPoint(referencesBefore);
            
            ApplyCoreLayout(graph);

            var referencesAfter = GetReferences(graph, nodePolicies, edgePolicies, nodeLabelPolicies, edgeLabelPolicies);
            var pointAfter = CalculateAnchorPoint(referencesAfter);
            
            // Example: an anchor at (50, 50) before and (120, 80) after gives a delta of (-70,
            // -30), so a node laid out at X=200 ends at X=130; if either anchor is null nothing is
            // moved.
            if (point.HasValue && pointAfter.HasValue)
            {
                // translate the graph so the anchor point is at its original coordinates
                double deltaX = point.Value.X - pointAfter.Value.X;
                double deltaY = point.Value.Y - pointAfter.Value.Y;

                TransformGraph(graph, deltaX, deltaY);
            }            
        }

        /// <summary>
        /// A grid can be reached from several nodes' cell descriptors; the set shifts each grid
        /// once, so three nodes in one grid with deltaX 10 move every column by 10, not 30.
        /// </summary>
        private static void TransformGraph(LayoutGraph graph, double deltaX, double deltaY)
        {            
            var gridDescriptors = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            var transformedGrids = new HashSet<LayoutGrid>();
            
            foreach (var node in graph.Nodes)
            {
                node.Layout.X += deltaX;
                node.Layout.Y += deltaY;
                
                // also move the grid columns and rows if there is a grid
                var gridDescriptor = gridDescriptors?[node];
                if (gridDescriptor?.LayoutGrid is { } grid && !transformedGrids.Contains(grid))
                {
                    transformedGrids.Add(grid);
                    foreach (var gridColumn in grid.GetColumns())
                    {
                        gridColumn.Position += deltaX;
                    }

                    foreach (var gridRow in grid.GetRows())
                    {
                        gridRow.Position += deltaY;
                    }
                } 
            }
            
            foreach (var edge in graph.Edges)
            {
                // Only the bend points of each edge are shifted here.
                var path = edge.Bends;
                foreach (var point in path)
                {
                    point.X = point.X + deltaX;
                    point.Y = point.Y + deltaY;
                }
            }
        }

        /// <summary>
        /// These overloads are virtual per item kind, so a subclass can choose which rectangle
        /// stands for an item under a given policy.
        /// </summary>
        protected virtual RectD GetReference([NotNull] Node node, LayoutAnchoringPolicy policy)
        {
            return GetReference(node.Layout.Bounds, policy);
        }

        protected virtual RectD GetReference([NotNull] Edge edge, LayoutAnchoringPolicy policy)
        {
            return GetReference(GetBounds(edge), policy);
        }

        protected virtual RectD GetReference([NotNull] NodeLabel label, LayoutAnchoringPolicy policy)
        {
            return GetReference(label.Layout.GetBounds(), policy);
        }

        protected virtual RectD GetReference([NotNull] EdgeLabel label, LayoutAnchoringPolicy policy)
        {
            return GetReference(label.Layout.GetBounds(), policy);
        }
        
        /// <summary>
        /// Point policies give a zero-size rectangle at that center or corner, and Bounds keeps the
        /// whole box. None gives RectD.Empty, and any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static RectD GetReference([NotNull] RectD bounds, LayoutAnchoringPolicy policy)
        {
            switch (policy)
            {
                case LayoutAnchoringPolicy.Center:
                    return new RectD(bounds.GetCenter(), SizeD.Zero);
                case LayoutAnchoringPolicy.UpperLeft:
                    return new RectD(bounds.GetTopLeft(), SizeD.Zero);
                case LayoutAnchoringPolicy.UpperRight:
                    return new RectD(bounds.GetTopRight(), SizeD.Zero);
                case LayoutAnchoringPolicy.LowerRight:
                    return new RectD(bounds.GetBottomRight(), SizeD.Zero);
                case LayoutAnchoringPolicy.LowerLeft:
                    return new RectD(bounds.GetBottomLeft(), SizeD.Zero);
                case LayoutAnchoringPolicy.Bounds:
                    return bounds;
                case LayoutAnchoringPolicy.None:
                    return RectD.Empty;
                default:
                    throw new ArgumentOutOfRangeException(nameof(policy), policy, null);
            }
        }

        /// <summary>
        /// Union of all path points, so the reference covers the whole routed path, not just its
        /// bends.
        /// </summary>
        private static RectD GetBounds([NotNull] Edge edge)
        {
            MutableRectangle result = new MutableRectangle();
            foreach (EdgePathPoint point in edge.PathPoints)
            {
                result.Add(point.X, point.Y);
            }
            return result.ToRectD();
        }

        /// <summary>
        /// Returns null when the union of all references is empty, for instance when there are
        /// none, and ApplyLayoutImpl then skips the shift.
        /// </summary>
        [CanBeNull]
        protected virtual PointD? CalculateAnchorPoint([NotNull] IEnumerable<RectD> references)
        {
            MutableRectangle result = new MutableRectangle();
            foreach (RectD reference in references)
            {
                result.Add(reference);
            }

            return result.IsEmpty() ? null : (PointD?) result.GetCenter();
        }
        
        /// <summary>
        /// Adds one rectangle per item of each kind that has a mapper, including items whose policy
        /// is None, in the order nodes, edges, node labels, edge labels; the before and after calls
        /// build their lists the same way from the same graph.
        /// </summary>
        [NotNull]
        private List<RectD> GetReferences([NotNull] LayoutGraph graph,
            IMapper<Node, LayoutAnchoringPolicy> nodePolicies,
            IMapper<Edge, LayoutAnchoringPolicy> edgePolicies,
            IMapper<NodeLabel, LayoutAnchoringPolicy> nodeLabelPolicies,
            IMapper<EdgeLabel, LayoutAnchoringPolicy> edgeLabelPolicies)
        {
            List<RectD> referencesBefore = new List<RectD>();
            if (nodePolicies != null)
            {
                foreach (var node in graph.Nodes)
                {
                    referencesBefore.Add(GetReference(node, nodePolicies[node]) );
                }
            }
            if (edgePolicies != null)
            {
                foreach (var edge in graph.Edges)
                {
                    referencesBefore.Add(GetReference(edge, edgePolicies[edge]));
                }
            }
            if (nodeLabelPolicies != null)
            {
                foreach (var nodeLabel in graph.NodeLabels)
                {
                    referencesBefore.Add(GetReference(nodeLabel, nodeLabelPolicies[nodeLabel]));
                }
            }
            if (edgeLabelPolicies != null)
            {
                foreach (var edgeLabel in graph.EdgeLabels)
                {
                    referencesBefore.Add(GetReference(edgeLabel, edgeLabelPolicies[edgeLabel]));
                }
            }

            return referencesBefore;
        }
    }
}
