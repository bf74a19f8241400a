namespace zaldaNia.Layout.Grouping
{
    using System;
    using System.Collections.Generic;
    using W3;
    using zaldaNia.Annotations;
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Grid;
    using zaldaNia.Utils;

    /// <summary>
    /// Implementation of IGroupBoundsCalculator that calculates the bounds of a group node
    /// from its children, the padding and the minimum size settings of this instance.
    /// </summary>
    public class GroupBoundsCalculator : IGroupBoundsCalculator
    {
        /// <summary>
        /// Default minimum group node size, zero unless set.
        /// </summary>
        private SizeD defaultMinimumNodeSize;
        /// <summary>
        /// Whether or not to take labels of descendant nodes of a group node into account when calculating group node bounds.
        /// </summary>
        private bool considerNodeLabels;
        /// <summary>
        /// Whether or not to take labels of edges running from one descendant node to another into consideration when calculating group node bounds.
        /// </summary>
        private bool considerEdgeLabels;
        
        /// <summary>
        /// Space between the top border of the group node and the highest node in the group.
        /// </summary>
        private double topPadding = 15;
        /// <summary>
        /// Space between the bottom border of the group node and the lowest node in the group.
        /// </summary>
        private double bottomPadding = 15;
        /// <summary>
        /// Space between the left border of the group node and the leftmost node in the group.
        /// </summary>
        private double leftPadding = 15;
        /// <summary>
        /// Space between the right border of the group node and the rightmost node in the group.
        /// </summary>
        private double rightPadding = 15;

        /// <summary>
        /// Describes how to align the group along the horizontal axis
        /// in case the minimum group node size is larger than the default bounding box of the children.
        /// If, for example, this value is 0, the group will be moved to the left of the space reserved for the group node,
        /// i.e., the difference in width will be added to the right of the group.
        /// </summary>
        private double xAlignment = 0.5;
        /// <summary>
        /// Describes how to align the group along the vertical axis
        /// in case the minimum group node size is larger than the default bounding box of the children.
        /// If, for example, this value is 0, the group will be moved towards the top border of the group node,
        /// i.e., the difference in vertical space will be added below the group.
        /// </summary>
        private double yAlignment = 0.5;

        /// <summary>
        /// Whether or not to take the insets of nodes specified by <see cref="LayoutKeys.NodeMarginsDataKey"/> into account.
        /// </summary>
        private bool considerNodeMargins = true;

        /// <summary>
        /// Union of node layout boxes, ignoring labels and margins; an empty list gives a zero
        /// rectangle at the origin.
        /// </summary>
        internal static RectD CalculateNodeBounds(LayoutGraph graph, YList<Node> nodes)
        {
            if (nodes.tRP == 0)
            {
                return new RectD(0.0, 0.0, 0.0, 0.0);
            }

            ICursor<Node> cursor = nodes.GetCursor();
            Node node = nodes.First;
            // Starts from the first node so no sentinel extremes are needed.
            MutableRectangle rectangle = new MutableRectangle(node.Layout.X, node.Layout.Y, node.Layout.Width, node.Layout.Height);
            cursor.Next();
            while (cursor.Ok)
            {
                node = cursor.Current;
                double x = node.Layout.X;
                double y = node.Layout.Y;
                double minX = Math.Min(rectangle.X, x);
                double minY = Math.Min(rectangle.Y, y);
                double maxX = Math.Max(RectangleOps.MaxX(rectangle), x + node.Layout.Width);
                double maxY = Math.Max(RectangleOps.MaxY(rectangle), y + node.Layout.Height);
                RectangleExtensions.SetShape(rectangle, minX, minY, maxX - minX, maxY - minY);
                cursor.Next();
            }

            return rectangle.ToRectD();
        }
        
        /// <summary>
        /// Calculates the bounds of the given group node based on the given children and the settings of this instance.
        /// </summary>
        /// <param name="graph">The graph that contains the given group node.</param>
        /// <param name="groupNode">The node to calculate the bounds for.</param>
        /// <param name="children">The child nodes of this group node that should be inside.</param>
        public virtual RectD CalculateBounds(LayoutGraph graph, Node groupNode, IReadOnlyList<Node> children)
        {
            // Order matters: padding first, then the minimum size applies to the padded box, then
            // the grid may enlarge it again.
            RectD bounds;
            if (children.Count == 0)
            {
                // A group without children shrinks to a zero-size box at its current center, which
                // padding and the minimum size then grow.
                bounds = new RectD(groupNode.Layout.Center, SizeD.Zero);
            }
            else
            {
                // Only edges whose both ends are children are passed on, so edge labels of
                // outgoing edges do not widen the group.
                var temp = new FYu<Node>(children);
                var e1 = new List<Edge>();
                foreach (var child in children)
                {
                    foreach (var edge in child.OutEdges)
                    {
                        if (temp.JYr(edge.Target))
                        {
                            e1.Add(edge);
                        }
                    }
                }

                bounds = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(graph, children, e1, considerNodeLabels, considerEdgeLabels, considerNodeMargins);
            }

            bounds = AddPadding(graph, groupNode, bounds);
            bounds = ApplyMinimumSize(graph, groupNode, bounds);
            return AdjustToLayoutGrid(graph, groupNode, bounds).ToRectD();
        }

        /// <summary>
        /// Grows the box to the minimum size, taking per-node data over the default; a box already
        /// large enough is left unchanged.
        /// </summary>
        private RectD ApplyMinimumSize(LayoutGraph graph, Node groupNode, RectD bounds)
        {
            SizeD? nullable = graph.Context.GetItemData<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey)?[groupNode];
            // A zero default with no per-node value means no minimum at all.
            if (!nullable.HasValue && DefaultMinimumNodeSize.Equals(new SizeD(0, 0)))
            {
                return bounds;
            }

            double minWidth = nullable.HasValue ? nullable.GetValueOrDefault().Width : DefaultMinimumNodeSize.Width;
            double minHeight = nullable.HasValue ? nullable.GetValueOrDefault().Height : DefaultMinimumNodeSize.Height;

            var mutableRect = new MutableRectangle(bounds);
            var x = mutableRect.X;
            var y = mutableRect.Y;
            var width = mutableRect.Width;
            var height = mutableRect.Height;

            if (width < minWidth)
            {
                var difference = minWidth - width;
                // The alignment decides how the extra space is split; e.g. width 80, minimum 100
                // and alignment 0.5 move x left by 10 and add 10 on the right.
                var adjustment = xAlignment * difference;
                x -= adjustment;
                width = minWidth;
            }

            if (height < minHeight)
            {
                var difference = minHeight - height;
                var adjustment = yAlignment * difference;
                y -= adjustment;
                height = minHeight;
            }

            RectangleExtensions.SetShape(mutableRect, x, y, width, height);
            return mutableRect.ToRectD();
        }

        /// <summary>
        /// When a layout grid is used, the box is combined with the extent of the group's grid rows
        /// and columns; without cell data or a grid for this group the box is returned unchanged.
        /// </summary>
        private static IRectangle AdjustToLayoutGrid(LayoutGraph graph, Node groupNode, IRectangle bounds)
        {
            if (graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey) == null)
            {
                return bounds;
            }

            LayoutGrid grid = graph.Context.GetData(RecursiveGroupLayout.GridMapperDataKey)?[groupNode];
            if (grid == null)
            {
                return bounds;
            }

            // Extremes start at opposite limits so the first column or row sets them.
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (LayoutGrid.Column column in grid.GetColumns())
            {
                minX = Math.Min(minX, column.Position);
                maxX = Math.Max(maxX, column.Position + column.Width);
            }

            foreach (LayoutGrid.Row row in grid.GetRows())
            {
                minY = Math.Min(minY, row.Position);
                maxY = Math.Max(maxY, row.Position + row.Height);
            }

            MutableRectangle rectangle = new MutableRectangle(minX, minY, maxX - minX, maxY - minY);
            MutableRectangle rectangle2 = new MutableRectangle(bounds);
            RectangleOps.SetToUnion(bounds, rectangle, rectangle2);
            return rectangle2;
        }

        /// <summary>
        /// This method will add the additional insets given by padding to the given bounds and will return the result.
        /// </summary>
        [NotNull]
        internal RectD AddPadding([NotNull] LayoutGraph graph, [NotNull] Node groupNode, [NotNull] RectD bounds)
        {
            double top = topPadding;
            double bottom = bottomPadding;
            double right = rightPadding;
            double left = leftPadding;
            // Per-node padding replaces all four default values together rather than single sides.
            InsetsD? insetsD = graph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey)?[groupNode];

            if (insetsD.HasValue)
            {
                top = insetsD.Value.Top;
                bottom = insetsD.Value.Bottom;
                left = insetsD.Value.Left;
                right = insetsD.Value.Right;
            }

            // Example: bounds (0, 0, 100, 50) with padding 15 on each side give (-15, -15, 130,
            // 80).
            return new RectD(bounds.X - left, bounds.Y - top, bounds.Width + left + right, bounds.Height + top + bottom);
        }

        /// <summary>
        /// Default insets added to the bounds of children when calculating the group bounds.
        /// </summary>
        [NotNull]
        public InsetsD DefaultPadding
        {
            get
            {
                return new InsetsD(leftPadding, topPadding, rightPadding, bottomPadding);
            }
            set
            {
                topPadding = value.Top;
                leftPadding = value.Left;
                bottomPadding = value.Bottom;
                rightPadding = value.Right;
            }
        }

        /// <summary>
        /// Gets or sets the value specifying the horizontal alignment of the group along the horizontal axis of the group node bounds if
        /// the minimum group node size is larger than the default bounding box of the children.
        /// If, for example, this value is <c>0</c>, the group will be placed at the left of the space reserved
        /// for the group node, i.e., the difference in width will be added to the right of the group.
        /// </summary>
        public double XAlignment
        {
            get
            {
                return xAlignment;
            }
            set
            {
                // Values outside 0 to 1 would place the children outside the enlarged box, so they
                // are rejected.
                if (0 <= value && value <= 1)
                {
                    this.xAlignment = value;
                }
                else
                {
                    throw new ArgumentException("xAlignment must be between 0 and 1. Given alignment is: " + value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the value specifying the vertical alignment of the group along the vertical axis of the group node bounds if
        /// the minimum group node size is larger than the default bounding box of the children.
        /// If, for example, this value is <c>0</c>, the group will be placed at the top of the space reserved for the group node,
        /// i.e., the difference in vertical space will be added below the group.
        /// </summary>
        public double YAlignment
        {
            get
            {
                return yAlignment;
            }
            set
            {
                // Same range rule as XAlignment.
                if (0 <= value && value <= 1)
                {
                    this.yAlignment = value;
                }
                else
                {
                    throw new ArgumentException("yAlignment must be between 0 and 1. Given alignment is: " + value);
                }
            }
        }

        /// <summary>
        /// The default minimum size of group nodes.
        /// This value is used only for group nodes that have no minimum size given by <see cref="LayoutKeys.MinimumGroupNodeSizeDataKey"/>.
        /// If the <see cref="DefaultMinimumNodeSize"/> is not set, the minimum bounding box for groups is not limited.
        /// </summary>
        [NotNull]
        public SizeD DefaultMinimumNodeSize
        {
            get
            {
                return defaultMinimumNodeSize;
            }
            set
            {
                defaultMinimumNodeSize = value;
            }
        }

        /// <summary>
        /// Indicates whether or not to take labels of descendant nodes of a group node into account when calculating the 
        /// bounds of the group node.
        /// </summary>
        /// <seealso cref="ConsiderEdgeLabels"/>
        public bool ConsiderNodeLabels
        {
            get
            {
                return considerNodeLabels;
            }
            set
            {
                considerNodeLabels = value;
            }
        }

        /// <summary>
        /// Indicates whether or not to take labels of edges running from one descendant node of a group node to another into
        /// consideration when calculating the bounds of the group node.
        /// </summary>
        /// <seealso cref="ConsiderNodeLabels"/>
        public bool ConsiderEdgeLabels
        {
            get
            {
                return considerEdgeLabels;
            }
            set
            {
                considerEdgeLabels = value;
            }
        }

        /// <summary>
        /// Indicates whether or not to take insets specified by <see cref="LayoutKeys.NodeMarginsDataKey"/> into account
        /// when calculating the bounds of the group node.
        /// </summary>
        public bool ConsiderNodeMargins
        {
            get
            {
                return considerNodeMargins;
            }
            set
            {
                considerNodeMargins = value;
            }
        }
    }
}
