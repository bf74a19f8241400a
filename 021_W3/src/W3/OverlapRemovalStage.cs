/*
 * Runs the optional core layout, then pushes nodes apart on an OverlapRemovalGraph built while all
 * edges are hidden. A first loop repeatedly triangulates, recomputes ideal spring lengths and
 * relaxes until the cost reaches zero. A second loop sweeps for overlapping node pairs, adds a
 * constraint for each one and relaxes again until a sweep finds none. Both loops also end on
 * abort, or when Relax sets the shared stopped flag after the time limit. Positions are written
 * back and edges unhidden only at the end.
 */
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class OverlapRemovalStage : zaldaNia.Layout.LayoutStageBase
    {
        private System.DateTime startTime;

        private int iterationCount;

        private bool stopped;

        /// <summary>
        /// TimeSpan.MaxValue means no time limit, leaving only the abort controller to end a long
        /// run.
        /// </summary>
        private System.TimeSpan maximumDuration = System.TimeSpan.MaxValue;

        internal static readonly zaldaNia.Layout.Graph.NodeDataKey<bool> AffectedNodesDataKey = bXdP.EXgv;

        private double minimumDistance = 10.0;

        public OverlapRemovalStage([zaldaNia.Annotations.CanBeNull] zaldaNia.Layout.ILayoutAlgorithm coreLayout = null) : base(coreLayout)
        {
        }

        [System.Runtime.CompilerServices.SpecialName]
        public System.TimeSpan GetMaximumDuration()
        {
            return this.maximumDuration;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetMaximumDuration(System.TimeSpan value)
        {
            this.maximumDuration = value;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public double GetMinimumDistance()
        {
            return this.minimumDistance;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetMinimumDistance(double value)
        {
            this.minimumDistance = value;
        }

        protected override void ApplyLayoutImpl([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            if (this.CoreLayout != null)
            {
                this.CoreLayout.ApplyLayout(graph);
            }

            // These three fields are shared with Relax and are reset here, so each run starts with
            // a fresh clock, no stop request and a zero iteration count.
            this.startTime = TimeLimitClock.Start();
            this.stopped = false;
            this.iterationCount = 0;
            zaldaNia.Layout.Graph.LayoutGraphHider layoutGraphHider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);
            layoutGraphHider.HideEdges(graph.Edges);
            var mapper = graph.Context.GetItemData<bool>(OverlapRemovalStage.AffectedNodesDataKey);
            OverlapRemovalGraph problem = new OverlapRemovalGraph(graph, GetMinimumDistance(), mapper);
            double error;
            zaldaNia.Layout.Graph.LayoutAbortController abortController = graph.Context.LayoutAbortController;
            // Relax returns double.MinValue when the cost is already zero, which fails error > 0.0
            // and ends this loop. A positive return means it stopped gaining more than 0.01% per
            // pass or was stopped, and another triangulation round follows unless stopped is set.
            for (error = double.MaxValue; !abortController.Check() && !this.stopped && error > 0.0;)
            {
                DelaunayTriangulator.Triangulate(problem);
                for (int i = 0; i < problem.GetEdgeConstraintCount(); i++)
                {
                    problem.GetEdgeConstraint(i).computeIdealLength();
                }

                error = this.Relax(problem, abortController);
            }

            var foundOverlaps = true;
            while (!abortController.Check() && !this.stopped && foundOverlaps)
            {
                DelaunayTriangulator.Triangulate(problem);
                // A new collector is built for each pass, so its found flag reflects only this
                // sweep.
                OverlapCollector collector = new OverlapCollector(problem);
                OverlapSweep.ReportOverlaps<NodeInfo>(problem.GetAllNodeBuilders(), collector);
                foundOverlaps = collector.FoundOverlap();
                if (foundOverlaps)
                {
                    for (int i = 0; i < problem.GetEdgeConstraintCount(); i++)
                    {
                        problem.GetEdgeConstraint(i).computeIdealLength();
                    }

                    // When the cost is zero, Relax returns at once without moving any node, so
                    // another pass would start from the same positions; breaking here ends the
                    // loop even though overlaps were reported.
                    if (this.Relax(problem, abortController) == double.MinValue)
                    {
                        break;
                    }
                }
            }

            problem.ApplyPositions();
            layoutGraphHider.UnhideAll();
        }

        private double Relax(OverlapRemovalGraph problem, zaldaNia.Layout.Graph.LayoutAbortController abortController)
        {
            double error = problem.CalculateCost();
            if (error == 0.0)
            {
                return double.MinValue;
            }

            // Starting at twice the current error makes the first improvement test pass for any
            // positive error. The loop then stops once one pass gains no more than 0.01%: going
            // from 100 to 99.995 gains 0.005, which is below 0.01, and ends it.
            double previousError = 2.0 * error;
            var nodes = problem.GetMovableNodeBuilders();
            // The counter advances once per pass over all nodes and is a field, so it accumulates
            // across Relax calls. With more than 5000 movable nodes the time and abort check runs
            // every 500 passes, otherwise every 1500.
            var checkInterval = nodes.Count > 5000 ? 500 : 1500;
            while (!this.stopped && error > 0.0 && previousError - error > 0.0001 * previousError)
            {
                this.iterationCount++;
                previousError = error;
                foreach (NodeInfo node in nodes)
                {
                    // Only nodes with a positive GetBottom value that are not yet marked
                    // considered are moved in this pass.
                    if (node.GetBottom() > .0 && !node.IsConsidered())
                    {
                        double weightedX = 0.0;
                        double weightedY = 0.0;
                        double weightSum = 0.0;
                        double maxFixedY = double.MinValue;
                        for (int index = 0; index < node.GetEntryCount(); index++)
                        {
                            AlignmentSpring constraint = node.GetEntry(index);
                            NodeInfo neighbor = constraint.getOpposite(node);
                            double neighborX = neighbor.GetCenterX();
                            double neighborY = neighbor.GetCenterY();
                            if (neighbor.RespectsOccupiedRanks() && neighborY > maxFixedY)
                            {
                                maxFixedY = neighborY;
                            }

                            double dx = node.GetCenterX() - neighborX;
                            double dy = node.GetCenterY() - neighborY;
                            // For each spring, neighbor + factor*(dx, dy) is the point at distance
                            // L from the neighbor along the current direction toward this node.
                            // The new center is the average of these points weighted by k.
                            // Example: a neighbor at (0,0), the node at (3,4) and L 10 give factor
                            // 2 and target (6,8).
                            double factor = constraint.L / System.Math.Sqrt(dx * dx + dy * dy);
                            double weight = constraint.k;
                            weightedX += weight * (neighborX + factor * dx);
                            weightedY += weight * (neighborY + factor * dy);
                            weightSum += weight;
                        }

                        node.SetCenterX(weightedX / weightSum);
                        node.SetCenterY(weightedY / weightSum);
                        for (int index = 0; index < node.GetEntryCount(); index++)
                        {
                            AlignmentSpring constraint = node.GetEntry(index);
                            double oldValue = constraint.K;
                            double newValue = constraint.calculateEnergy();
                            // Each spring's change in energy is added to the running error and
                            // passed to IncreaseBottom on both endpoints, keeping those per-node
                            // values in step with the cost after the move.
                            double delta = newValue - oldValue;
                            // A node is marked considered when a spring to a neighbor that
                            // respects occupied ranks did not lose energy and still has some;
                            // while the flag stays set, the check above skips the node.
                            if (constraint.getOpposite(node).RespectsOccupiedRanks() && newValue >= oldValue && newValue > 0.0)
                            {
                                node.SetConsidered(true);
                            }

                            if (delta != 0.0)
                            {
                                error += delta;
                                constraint.Source.IncreaseBottom(delta);
                                constraint.Target.IncreaseBottom(delta);
                            }
                        }

                        // maxFixedY is the largest center Y among neighbors that respect occupied
                        // ranks, and ExtendRight receives it plus 0.1.
                        if (node.GetBottom() >= node.GetTop() && node.IsConsidered())
                        {
                            node.ExtendRight(maxFixedY + 0.1);
                        }
                    }
                }

                if (this.iterationCount >= checkInterval)
                {
                    this.iterationCount = 0;
                    System.TimeSpan elapsed = TimeLimitClock.Elapsed(this.startTime);
                    // Setting stopped also ends both loops in ApplyLayoutImpl, so a timeout still
                    // leads to ApplyPositions and unhiding.
                    if (abortController.Check() || elapsed > this.GetMaximumDuration())
                    {
                        this.stopped = true;
                        return error;
                    }
                }
            }

            return error;
        }

        private sealed class OverlapCollector : OverlapSweep.IOverlapHandler
        {
            private readonly OverlapRemovalGraph problem;

            private bool foundOverlap;

            internal OverlapCollector(OverlapRemovalGraph problem)
            {
                this.problem = problem;
            }

            public bool FoundOverlap()
            {
                return this.foundOverlap;
            }

            public void OnOverlap(object first, object second)
            {
                NodeInfo firstNode = (NodeInfo)first;
                NodeInfo secondNode = (NodeInfo)second;
                // Pairs reported by the sweep are skipped when NodeInfo.Intersects denies a real
                // intersection, or when both nodes respect occupied ranks. A constraint is
                // therefore added only when at least one node of the pair does not respect
                // occupied ranks.
                if (!NodeInfo.Intersects(firstNode, secondNode) || (firstNode.RespectsOccupiedRanks() && secondNode.RespectsOccupiedRanks()))
                {
                    return;
                }

                this.problem.CreateEdgeConstraint(firstNode, secondNode);
                this.foundOverlap = true;
            }
        }
    }

}
