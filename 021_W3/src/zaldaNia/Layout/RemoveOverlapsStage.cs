using System;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Annotations;

namespace zaldaNia.Layout
{
    /// <summary>
    /// Layout stage that removes node overlaps while preserving the topology of the graph.
    /// </summary>
    public class RemoveOverlapsStage : LayoutStageBase
    {
        double minimumNodeDistance;
        OverlapRemovalPolicy withEdgeRouting;
        TimeSpan stopDuration = TimeSpan.MaxValue;
        HorizontalOverlapCriterion horizontalOverlapCriterion = HorizontalOverlapCriterion.LessMovement;

        /// <summary>
        /// Creates a new instance of RemoveOverlapsStage.
        /// </summary>
        public RemoveOverlapsStage() : base(null)
        {
        }

        /// <summary>
        /// The minimum distance of node bounds that overlaps should be removed from.
        /// </summary>
        /// <value>The minimum distance of node bounds that overlaps should be removed.</value>
        public double MinimumNodeDistance
        {
            get { return minimumNodeDistance; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("Minimum node distance is negative: " + value);
                }
                minimumNodeDistance = value;
            }
        }

        /// <summary>
        /// Duration limit for this algorithm.
        /// </summary>
        /// <remarks>The algorithm terminates as soon as either a layout result has been found that produces no overlaps or
        /// the duration is exceeded.</remarks>
        /// <value>TimeSpan.MaxValue</value>
        public TimeSpan StopDuration
        {
            get { return stopDuration; }
            set
            {
                if (value.Ticks < 0)
                {
                    throw new System.ArgumentException("Duration is negative: " + value);
                }
                stopDuration = value;
            }
        }

        /// <summary>
        /// The policy to use for resolving overlaps
        /// </summary>
        public OverlapRemovalPolicy OverlapRemovalPolicy
        {
            get { return withEdgeRouting; }
            set { withEdgeRouting = value; }
        }

        /// <summary>
        /// The criterion to use for distinguishing horizontal overlaps.
        /// </summary>
        /// <remarks>
        /// The algorithm defaults to to <see cref="F:zaldaNia.Layout.HorizontalOverlapCriterion.LessMovement">HorizontalOverlapCriterion.LESS_MOVEMENT</see>
        /// </remarks>
        /// <value>the criterion. Defaults to <see cref="F:zaldaNia.Layout.HorizontalOverlapCriterion.LessMovement">HorizontalOverlapCriterion.LESS_MOVEMENT</see></value>
        public HorizontalOverlapCriterion HorizontalOverlapCriterion
        {
            get { return horizontalOverlapCriterion; }
            set { horizontalOverlapCriterion = value; }
        }

        /// <summary>
        /// Node data key to be used with <see cref="M:zaldaNia.Layout.ILayoutStage.AddNodeData(zaldaNia.Layout.NodeDataKey,zaldaNia.Utils.IDataProvider)" /> to set a different minimal distance
        /// for a certain node that differs from <see cref="P:zaldaNia.Layout.RemoveOverlapsStage.MinimumNodeDistance" />
        /// </summary>
        /// <remarks>
        /// <para>
        /// The distance is applied on all the four sides of the node around the node position (the rectangle's bounds).
        /// </para>
        /// </remarks>
        [NotNull]
        public static readonly NodeDataKey<double> MinimumDistanceDataKey = W3.LayoutDataKeys.RemoveOverlapsMinimumDistanceDataKey;

        /// <summary>
        /// Node data key to be used with <see cref="M:zaldaNia.Layout.ILayoutStage.AddNodeData(zaldaNia.Layout.NodeDataKey,zaldaNia.Utils.IDataProvider)" /> to mark a node as fixed,
        /// i.e. to prevent the node from moving during remove overlaps.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<bool> FixedNodeDataKey = W3.LayoutDataKeys.RemoveOverlapsFixedNodeDataKey;

        /// <summary>
        /// Applies the layout to the specified graph.
        /// </summary>
        /// <param name="graph">the graph the algorithm is applied to.</param>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            ApplyCoreLayout(graph);

            // Fewer than two nodes cannot overlap, so only the core layout is applied.
            if (graph.Nodes.Count < 2)
            {
                return;
            }
            switch (OverlapRemovalPolicy)
            {
                case OverlapRemovalPolicy.PreserveRelativeLocations:
                    var trs = new W3.OverlapRemovalStage(null);
                    trs.SetMaximumDuration(StopDuration);
                    trs.SetMinimumDistance(MinimumNodeDistance);
                    trs.ApplyLayout(graph);
                    return;
            }

            // Every policy except PreserveRelativeLocations falls through to the iterative
            // topology preserving approach.
            applyTopologyPreserving(graph);
        }

        private void applyTopologyPreserving(LayoutGraph graph)
        {
            Node[] nodes = graph.Nodes.ToArray();
            double[] xs = new double[nodes.Length];
            double[] ys = new double[nodes.Length];
            double[] ws = new double[nodes.Length];
            double[] hs = new double[nodes.Length];
            double avgX = 0;
            double avgY = 0;
            double minx = double.MaxValue;
            double miny = double.MaxValue;
            double maxx = double.MinValue;
            double maxy = double.MinValue;
            // Records original centers, node sizes padded by the minimum distance, the bounding
            // box, and the sums of the centers for the centroid.
            for (int i = nodes.Length - 1; i >= 0; i--)
            {
                NodeLayout nl = nodes[i].Layout;
                ws[i] = nl.Width + minimumNodeDistance;
                hs[i] = nl.Height + minimumNodeDistance;
                double x = nl.X + nl.Width / 2.0;
                double y = nl.Y + nl.Height / 2.0;
                avgX += xs[i] = x;
                avgY += ys[i] = y;

                double w = 0.5 * nl.Width;
                double h = 0.5 * nl.Height;

                if (x + w > maxx)
                {
                    maxx = x + w;
                }
                if (y + h > maxy)
                {
                    maxy = y + h;
                }
                if (x - w < minx)
                {
                    minx = x - w;
                }
                if (y - h < miny)
                {
                    miny = y - h;
                }
            }
            // Clamped to 1 so that a zero size bounding box, for example all nodes stacked on one
            // point, still yields a positive area for the spread ratio.
            double area = Math.Max((maxx - minx) * (maxy - miny), 1);
            IMapper<Node, bool> nodeFixedMap = graph.Context.GetItemData<bool>(FixedNodeDataKey);
            // Duration budgets under 100 ms switch to the fast mode and disable fixed node
            // handling.
            bool fastMode = StopDuration.TotalMilliseconds < 100;
            W3.OverlapRemover rm = new W3.OverlapRemover(null);
            rm.SetMinimumDistance(minimumNodeDistance);
            rm.SetSimpleMode(fastMode);
            rm.SetBalanced(nodeFixedMap == null && !fastMode);
            rm.SetHorizontalOverlapCriterion(HorizontalOverlapCriterion);
            W3.OverlapRemover rmos = rm;
            int iterations = 10;
            do
            {
                rmos.ApplyLayout(graph);
                // A budget below 1 ms allows exactly one overlap removal pass.
                if (StopDuration.TotalMilliseconds < 1)
                {
                    break;
                }
                // Mean squared and maximum displacement of each node from its target center after
                // the pass.
                double spread = 0;
                double maxDistance = 0;
                for (int i = nodes.Length - 1; i >= 0; i--)
                {
                    double dx = xs[i] - nodes[i].Layout.CenterX;
                    double dy = ys[i] - nodes[i].Layout.CenterY;
                    spread += dx * dx + dy * dy;
                    maxDistance = Math.Max(maxDistance, dx * dx + dy * dy);
                }
                spread /= nodes.Length;
                // Ratio of root mean square displacement to 2.5 percent of the side of the area;
                // above 1.01 the nodes were pushed too far, so the targets are spread out and the
                // pass repeated.
                double newArea = Math.Sqrt(spread) / (Math.Sqrt(area) * 0.025d);
                // At most ten rescaling rounds run, and none when no node moved at least the
                // minimum distance.
                if (newArea > 1.01 && iterations-- > 0 && Math.Sqrt(maxDistance) >= minimumNodeDistance)
                {
                    double dwx = avgX / nodes.Length;
                    double dwy = avgY / nodes.Length;
                    avgX = avgY = 0;
                    // Growth per round lies between 1.05 and 2; for newArea 4 it is 1.05 + 2 *
                    // 0.05 = 1.15, and the area grows by the square of that.
                    double scale = Math.Min(2d, 1.05 + Math.Sqrt(newArea) * 0.05);
                    area *= (scale * scale);
                    for (int i = nodes.Length - 1; i >= 0; i--)
                    {
                        xs[i] = (dwx + (xs[i] - dwx) * scale);
                        ys[i] = (dwy + (ys[i] - dwy) * scale);
                        avgX += xs[i];
                        avgY += ys[i];
                        // Fixed nodes keep their position while their target center is still
                        // scaled, so later spread measurements include them.
                        if (nodeFixedMap == null || !nodeFixedMap[nodes[i]])
                            nodes[i].Layout.SetCenter(xs[i], ys[i]);
                    }
                    continue;
                }
                break;
            } while (true);
        }
    }
}
