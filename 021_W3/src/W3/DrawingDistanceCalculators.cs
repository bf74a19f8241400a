/*
 * Provides two IDrawingDistanceCalculator implementations that give the minimum X gap between
 * neighbouring nodes in a layer. NodeSpacingDistanceCalculator reads optional per-node spacing and
 * minimum-distance data from the graph context. BorderLineDistanceCalculator derives the gap from
 * the nodes' border lines. When PortPositionHelpers.q7DW returns true, it instead uses lines
 * widened by port constraints and port positions. Initialize must run before GetMinimumDistance;
 * after Dispose, NodeSpacingDistanceCalculator returns 0.
 */
namespace W3 {
    using System;
    using zaldaNia.Analysis;
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Hierarchical;
    using zaldaNia.Utils;
    using YNodeList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;

    /// <summary>
    /// Adds the right spacing of the left node to the left spacing of the right node, then takes
    /// the larger of that sum and the larger of the two minimum distances.
    /// </summary>
    sealed class NodeSpacingDistanceCalculator : IDrawingDistanceCalculator {
        private IMapper<Node, double> leftSpacing;
        private IMapper<Node, double> rightSpacing;
        private IMapper<Node, double> leftMinimumDistance;
        private IMapper<Node, double> rightMinimumDistance;
        private bool hasData;

        public static readonly NodeDataKey<double> LeftSpacingDataKey = bXdP.kXWv;
        public static readonly NodeDataKey<double> RightSpacingDataKey = bXdP.CXWn;
        public static readonly NodeDataKey<double> LeftMinimumDistanceDataKey = bXdP.XXWU;
        public static readonly NodeDataKey<double> RightMinimumDistanceDataKey = bXdP.zXWH;

        public void Initialize(LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
            leftSpacing = graph.Context.GetItemData<double>(LeftSpacingDataKey);
            rightSpacing = graph.Context.GetItemData<double>(RightSpacingDataKey);
            leftMinimumDistance = graph.Context.GetItemData<double>(LeftMinimumDistanceDataKey);
            rightMinimumDistance = graph.Context.GetItemData<double>(RightMinimumDistanceDataKey);
            // When none of the four data keys is registered, GetMinimumDistance returns 0 without
            // any lookups.
            hasData = (leftMinimumDistance != null) || (rightMinimumDistance != null) || (leftSpacing != null) || (rightSpacing != null);
        }

        public void Dispose(LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
            leftMinimumDistance = null;
            rightMinimumDistance = null;
            leftSpacing = null;
            rightSpacing = null;
            hasData = false;
        }

        public double GetMinimumDistance(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext, Node left, Node right) {
            if (!hasData) {
                return 0.0;
            }
            // A null neighbour, as at either end of a layer, contributes 0. Example:
            // rightSpacing[left] 5 plus leftSpacing[right] 3 gives 8; minimum distances 10 and 4
            // give 10; the result is 10.
            var rightNodeSpacing = (leftSpacing != null) && (right != null) ? leftSpacing[right] : 0.0;
            var leftNodeSpacing = (rightSpacing != null) && (left != null) ? rightSpacing[left] : 0.0;
            var minimumDistance = System.Math.Max(((leftMinimumDistance != null) && (right != null)) ? leftMinimumDistance[right] : 0.0, ((rightMinimumDistance != null) && (left != null)) ? rightMinimumDistance[left] : 0.0);
            return System.Math.Max(rightNodeSpacing + leftNodeSpacing, minimumDistance);
        }
    }

    sealed class BorderLineDistanceCalculator : IDrawingDistanceCalculator {
        private HierarchicalEdgeLabelHandler layoutInfo;
        private bool usePreciseDistances;

        /// <summary>
        /// Passed on unchanged to q7DW.
        /// </summary>
        public bool UsePreciseDistances {
            get { return usePreciseDistances; }
            set { usePreciseDistances = value; }
        }

        public double GetMinimumDistance(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext, Node pred, Node succ) {
            double distance;
            // At a layer end only one node exists. The result is the largest of 0, that node's
            // descriptor MinimumDistance, and how far its border line reaches past the node. A
            // successor line with MinValue -6 gives 6; a predecessor line with MaxValue 50 on a
            // node of width 40 gives 10.
            if (pred == null || succ == null) {
                distance = 0.0;
                if (succ != null) {
                    var succContext = layoutContext.GetNodeContext(succ);
                    var succBorder = (succContext as RegularNodeContext)?.GetBorderLine(3);
                    if (succContext.NodeDescriptor != null) {
                        distance = System.Math.Max(distance, succContext.NodeDescriptor.MinimumDistance);
                    }
                    if (succBorder != null) {
                        distance = System.Math.Max(distance, -succBorder.MinValue);
                    }
                }
                if (pred != null) {
                    var predContext = layoutContext.GetNodeContext(pred);
                    var predLayout = pred.Layout;
                    var predBorder = (predContext as RegularNodeContext)?.GetBorderLine(1);
                    if (predContext.NodeDescriptor != null) {
                        distance = System.Math.Max(distance, predContext.NodeDescriptor.MinimumDistance);
                    }
                    if (predBorder != null) {
                        distance = System.Math.Max(distance, predBorder.MaxValue - predLayout.Width);
                    }
                }
                return distance;
            }
            var succNodeContext = layoutContext.GetNodeContext(succ);
            var succNodeLayout = succ.Layout;
            var predNodeContext = layoutContext.GetNodeContext(pred);
            var predNodeLayout = pred.Layout;
            var succLine = (succNodeContext as RegularNodeContext)?.GetBorderLine(3);
            var predLine = (predNodeContext as RegularNodeContext)?.GetBorderLine(1);
            // When q7DW returns true, GetBorderLineDistance is used instead, which also accounts
            // for port constraints and port positions.
            if (PortPositionHelpers.q7DW(graph, layoutContext, pred, succ, UsePreciseDistances, layoutInfo)) {
                return GetBorderLineDistance(pred, succ, graph, layoutContext);
            }

            distance = 0.0;
            if (succLine != null) {
                var succY = succNodeLayout.Y;
                var succX = succNodeLayout.X;
                distance = System.Math.Max(distance, -succLine.MinValue);
                if (predLine != null) {
                    // Both lines are shifted into graph coordinates only for GetDistanceTo. They
                    // are shifted back in reverse order afterwards, so the lines from
                    // GetBorderLine end as they were found.
                    succLine.AddPositionOffset(succY);
                    succLine.AddValueOffset(succX);
                    var predX = predNodeLayout.X;
                    var predY = predNodeLayout.Y;
                    distance = System.Math.Max(distance, predLine.MaxValue - predNodeLayout.Width);
                    predLine.AddPositionOffset(predY);
                    predLine.AddValueOffset(predX);
                    var lineDistance = predLine.GetDistanceTo(succLine);
                    // A double.MaxValue result is treated as no overlap and adds nothing.
                    // Otherwise, a predecessor at X 0 with width 40 and a successor at X 100 give
                    // a gap of 60; a lineDistance of 20 then requires 40.
                    if (lineDistance != double.MaxValue) {
                        var gap = succNodeLayout.X - (predNodeLayout.X + predNodeLayout.Width);
                        distance = System.Math.Max(distance, gap - lineDistance);
                    }
                    predLine.AddValueOffset(-predX);
                    predLine.AddPositionOffset(-predY);
                    succLine.AddValueOffset(-succX);
                    succLine.AddPositionOffset(-succY);
                }
            }
            else if (predLine != null) {
                distance = System.Math.Max(distance, predLine.MaxValue - predNodeLayout.Width);
            }
            return distance;
        }

        /// <summary>
        /// Works on copies of the border lines. Where a node has no border line, it uses a straight
        /// line along the facing node side, so no shared line is changed. Each line is first
        /// widened by its node's PortConstraint insets. Every stretch of the combined position
        /// range above or below a node is then set to that node's centre X plus the Y7Dd offset.
        /// The remaining gap after GetDistanceTo is returned, or double.MinValue when GetDistanceTo
        /// reports double.MaxValue.
        /// </summary>
        private double GetBorderLineDistance(Node pred, Node succ, LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
            var predLayout = pred.Layout;
            var succLayout = succ.Layout;
            var succContext = layoutContext.GetNodeContext(succ);
            var succBorder = (succContext as RegularNodeContext)?.GetBorderLine(3);
            BorderLine succLine;
            if (succBorder == null)
            {
                succLine = new BorderLine(succLayout.Y, succLayout.Y + succLayout.Height, succLayout.X);
            }
            else
            {
                succLine = succBorder.CreateCopy(false, false);
                succLine.AddPositionOffset(succLayout.Y);
                succLine.AddValueOffset(succLayout.X);
            }
            var predContext = layoutContext.GetNodeContext(pred);
            var predBorder = (predContext as RegularNodeContext)?.GetBorderLine(1);
            BorderLine predLine;
            if (predBorder == null)
            {
                predLine = new BorderLine(predLayout.Y, predLayout.Y + predLayout.Height, predLayout.X + predLayout.Width);
            }
            else
            {
                predLine = predBorder.CreateCopy(false, false);
                predLine.AddPositionOffset(predLayout.Y);
                predLine.AddValueOffset(predLayout.X);
            }
            InsetsD? succInsets = succContext.PortConstraint;
            double minValue = succLayout.X - succInsets.Value.Left;
            succLine.SetMinValue(succLayout.Y - succInsets.Value.Top, succLayout.Y + succLayout.Height + succInsets.Value.Bottom, minValue);
            InsetsD? predInsets = predContext.PortConstraint;
            double maxValue = predLayout.X + predLayout.Width + predInsets.Value.Right;
            predLine.SetMaxValue(predLayout.Y - predInsets.Value.Top, predLayout.Y + predLayout.Height + predInsets.Value.Bottom, maxValue);
            double minPosition = System.Math.Min(predLine.MinPosition, succLine.MinPosition);
            double maxPosition = System.Math.Max(predLine.MaxPosition, succLine.MaxPosition);
            double succCenterX = succLayout.X + succLayout.Width / 2.0;
            if (succLayout.Y > minPosition)
            {
                double value = PortPositionHelpers.Y7Dd(succ, graph, true, layoutContext, true) + succCenterX;
                succLine.SetMinValue(minPosition, succLayout.Y, value);
            }
            if (maxPosition > succLayout.Y + succLayout.Height)
            {
                double value = PortPositionHelpers.Y7Dd(succ, graph, false, layoutContext, true) + succCenterX;
                succLine.SetMinValue(succLayout.Y + succLayout.Height, maxPosition, value);
            }
            double predCenterX = predLayout.X + predLayout.Width / 2.0;
            if (maxPosition > predLayout.Y + predLayout.Height)
            {
                double value = PortPositionHelpers.Y7Dd(pred, graph, false, layoutContext, false) + predCenterX;
                predLine.SetMaxValue(predLayout.Y + predLayout.Height, maxPosition, value);
            }
            if (minPosition < predLayout.Y)
            {
                double value = PortPositionHelpers.Y7Dd(pred, graph, true, layoutContext, false) + predCenterX;
                predLine.SetMaxValue(minPosition, predLayout.Y, value);
            }
            double distanceTo = predLine.GetDistanceTo(succLine);
            if (distanceTo != double.MaxValue)
            {
                return succLayout.X - (predLayout.X + predLayout.Width) - distanceTo;
            }
            return double.MinValue;
        }

        public void Dispose(LayoutGraph graph, HierarchicalLayoutContext layoutContext) { }

        /// <summary>
        /// The handler stored here is passed to q7DW on every GetMinimumDistance call with two
        /// nodes.
        /// </summary>
        public void Initialize(LayoutGraph graph, HierarchicalLayoutContext layoutContext) => layoutInfo = HierarchicalEdgeLabelHandler.GetHandler(graph);
    }
}
