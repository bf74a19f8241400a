/*
 * Grows nodes so that their ports fit, and computes how long a node side must be for a given port
 * distribution. m7DR compares a side's current size with the needed size and, if it is too small,
 * resizes width or height through t7De or g7DM. Those two methods also carry port offsets that sat
 * on the old border edge over to the new edge. P7Dx computes the needed side length, either from
 * plain port gaps or, when grid port support is active, from spacings aligned to the port grid.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Orientation;
using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;

namespace W3
{
    internal sealed class PortGridNodeEnlarger
    {
        [NotNull]
        private readonly HierarchicalLayoutContext context;
        [NotNull]
        private readonly GridPortSupport grid;

        public PortGridNodeEnlarger([NotNull] HierarchicalLayoutContext layoutContext, [NotNull] GridPortSupport gridSupport)
        {
            context = layoutContext;
            grid = gridSupport;
        }

        /// <summary>
        /// Nothing changes when the side is already at least nodeSize; a horizontal side is
        /// widened, and any other side is made taller.
        /// </summary>
        public static void m7DR([NotNull] Node node, [NotNull] O7DV side, double nodeSize)
        {
            if (side.NodeSize() >= nodeSize)
            {
                return;
            }
            if (side.IsHorizontal())
            {
                t7De(node, nodeSize);
                return;
            }
            g7DM(node, nodeSize);
        }

        /// <summary>
        /// Port offsets are center-relative, so a port on the right border has X equal to half the
        /// width. For example, widening from 40 to 60 moves X 20 to 30 and X −20 to −30, while X 5
        /// stays put. A tolerance of 0.001 decides whether a port counts as being on the border.
        /// </summary>
        public static void t7De([NotNull] Node node, double nodeWidth)
        {
            double oldHalf = node.Layout.Width / 2.0;
            node.Layout.Width = nodeWidth;
            double newHalf = nodeWidth / 2.0;
            foreach (var item in node.InEdges)
            {
                bool atRight = Math.Abs(item.TargetPortOffset.X - oldHalf) < 0.001;
                if (atRight)
                {
                    item.TargetPortOffset = new PointD(newHalf, item.TargetPortOffset.Y);
                }
                bool atLeft = Math.Abs(item.TargetPortOffset.X + oldHalf) < 0.001;
                if (atLeft)
                {
                    item.TargetPortOffset = new PointD(-newHalf, item.TargetPortOffset.Y);
                }
            }
            foreach (var item2 in node.OutEdges)
            {
                bool atRight = Math.Abs(item2.SourcePortOffset.X - oldHalf) < 0.001;
                if (atRight)
                {
                    item2.SourcePortOffset = new PointD(newHalf, item2.SourcePortOffset.Y);
                }
                bool atLeft = Math.Abs(item2.SourcePortOffset.X + oldHalf) < 0.001;
                if (atLeft)
                {
                    item2.SourcePortOffset = new PointD(-newHalf, item2.SourcePortOffset.Y);
                }
            }
        }

        /// <summary>
        /// This mirrors t7De on the Y axis: offsets at plus or minus half the old height move to
        /// plus or minus half the new height, and X is kept.
        /// </summary>
        public static void g7DM([NotNull] Node node, double nodeHeight)
        {
            double oldHalf = node.Layout.Height / 2.0;
            node.Layout.Height = nodeHeight;
            double newHalf = nodeHeight / 2.0;
            foreach (var item in node.InEdges)
            {
                bool atBottom = Math.Abs(item.TargetPortOffset.Y - oldHalf) < 0.001;
                if (atBottom)
                {
                    item.TargetPortOffset = new PointD(item.TargetPortOffset.X, newHalf);
                }
                bool atTop = Math.Abs(item.TargetPortOffset.Y + oldHalf) < 0.001;
                if (atTop)
                {
                    item.TargetPortOffset = new PointD(item.TargetPortOffset.X, -newHalf);
                }
            }
            foreach (var item2 in node.OutEdges)
            {
                bool atBottom = Math.Abs(item2.SourcePortOffset.Y - oldHalf) < 0.001;
                if (atBottom)
                {
                    item2.SourcePortOffset = new PointD(item2.SourcePortOffset.X, newHalf);
                }
                bool atTop = Math.Abs(item2.SourcePortOffset.Y + oldHalf) < 0.001;
                if (atTop)
                {
                    item2.SourcePortOffset = new PointD(item2.SourcePortOffset.X, -newHalf);
                }
            }
        }

        /// <summary>
        /// Returns 0 when offsetGap is negative, or when any chunk is fixed, because those cases
        /// need no extra length.
        /// </summary>
        public double P7Dx([NotNull] Node node, [NotNull] o7v1 distribution, double offsetGap, double gapDistance)
        {
            if (offsetGap < 0.0)
            {
                return 0.0;
            }
            if (distribution.Chunks.Any((X7TI chunk) => chunk.IsFixed()))
            {
                return 0.0;
            }
            if (!grid.IsActive() || grid.GetPortAssignmentMode(node, node.Graph) == PortAssignmentMode.Default)
            {
                if (distribution.GetPortCount() <= 0)
                {
                    return 0.0;
                }
                // In plain mode, n ports need n − 1 gaps plus gapDistance gaps at each end, plus
                // the chunks' thickness. For example, 3 ports, a gap of 10 and a gapDistance of
                // 0.5 give 30 plus the thickness.
                return ((double)(distribution.GetPortCount() - 1) + 2.0 * gapDistance) * offsetGap + distribution.GetTotalThickness();
            }
            else
            {
                if (offsetGap <= 0.0 || distribution.GetPortCount() == 0)
                {
                    return 0.0;
                }
                double gridSpacing = grid.GetUnifiedDistance();
                double spacing;
                // In sub-grid mode, the grid spacing is halved while the half stays at least 0.1
                // and at least offsetGap; for example, grid 10 and gap 3 give 5. Otherwise the gap
                // is rounded up to a grid multiple, so gap 13 on grid 10 gives 20.
                if (offsetGap < gridSpacing && grid.GetPortAssignmentMode(node, node.Graph) == PortAssignmentMode.OnSubgrid)
                {
                    double subSpacing;
                    for (subSpacing = gridSpacing; subSpacing / 2.0 >= 0.1 && subSpacing / 2.0 >= offsetGap; subSpacing /= 2.0)
                    {
                    }
                    spacing = subSpacing;
                }
                else
                {
                    spacing = Math.Ceiling(offsetGap / gridSpacing) * gridSpacing;
                }
                HierarchicalLayoutNodeDescriptor nodeDescriptor = context.GetNodeContext(node).NodeDescriptor;
                double reference = grid.GetOuterPortMaximum(nodeDescriptor, distribution.Side.IsHorizontal());
                double before;
                double after;
                // before and after are the distances from the reference to the neighbouring grid
                // lines. The C# remainder keeps the dividend's sign, so with spacing 5, reference
                // −12 gives before 2 and after 3, while reference 12 gives after 2 and before 3.
                if (reference <= 0.0)
                {
                    before = -(reference % spacing);
                    after = -before + spacing;
                }
                else
                {
                    after = reference % spacing;
                    before = spacing - after;
                }
                double span;
                // An even count spans symmetric pairs plus the larger offset, and an odd count
                // uses the smaller one. With spacing 5, before 2 and after 3, 4 ports give 2·(5+3)
                // = 16, and 3 ports give 2·(5+2) = 14.
                if (distribution.GetPortCount() % 2 == 0)
                {
                    int pairs = distribution.GetPortCount() / 2 - 1;
                    span = 2.0 * (spacing * (double)pairs + Math.Max(before, after));
                }
                else
                {
                    int pairs = (distribution.GetPortCount() - 1) / 2;
                    span = 2.0 * (spacing * (double)pairs + Math.Min(before, after));
                }
                if (distribution.GetPortCount() == 1)
                {
                    double gap = offsetGap * gapDistance;
                    return span + 2.0 * gap;
                }
                // The end gaps are spread as a fraction of the inner spacing: 3 ports with a
                // gapDistance of 0.5 give a factor of 1.5, so a span of 14 becomes 21.
                double factor = 1.0 + 2.0 * gapDistance / (double)(distribution.GetPortCount() - 1);
                return span * factor;
            }
        }
    }
}
