/*
 * Force-directed layout for interactive organic layouts. GroupedForceModel sets up a ForceLayouter
 * with edge attraction and node repulsion. When the graph is grouped, it adds forces that hold
 * children near their group node and a handler that resizes each group node to its children's
 * bounds. InteractiveForceLayouter runs the simulation in one of two ways: on its own thread,
 * pausing when converged and sleeping to stay within a work ratio, or in caller-driven time slices
 * through SingleThreadContext. Node and edge handles are attached to a shared UpdateQueue at
 * start; queued updates are applied between steps and at finish. ConvergenceCriterion decides when
 * the run ends and reports progress.
 */
using System;
using W3;

namespace InteractiveOrganicCore
{
    /// <summary>
    /// Force model whose attraction and repulsion are aware of the group hierarchy, plus the extra
    /// group forces and handlers from GroupForces.
    /// </summary>
    internal sealed class GroupedForceModel : ForceModel
    {
        /// <summary>
        /// Registers all GroupForces parts on the same layouter, so they share one GroupForces
        /// instance and its grouping and nodeOrder fields.
        /// </summary>
        public override void Configure(ForceLayouter a)
        {
            base.Configure(a);
            // Group nodes must stay in the simulated graph, because the group handlers and forces
            // below read node states of group nodes.
            a.Stages.Find<zaldaNia.Layout.Grouping.GroupHidingStage>().Enabled = false;
            // Handler order matters: the setup handler fills grouping and nodeOrder, the step
            // handler reads them, and the finish handler clears grouping so the next run starts
            // without it.
            var b = new GroupForces();
            a.AddSetupHandler(b.GetInitializer());
            a.AddStepHandler(b.GetRadiusUpdater());
            a.AddFinishHandler(b.CreateResetHandler());
            double c = GetForceWeight();
            // Both group forces use the same weight as returned by GetForceWeight.
            a.AddForce(new ForceEntry(b.GetParentAttraction(), ForceEntry.DefaultMode, 0, 200, c));
            a.AddForce(new ForceEntry(b.GetChildAttraction(), ForceEntry.DefaultMode, 0, 200, c));
        }

        internal override IForce CreateAttraction()
        {
            return new EdgeAttraction();
        }

        internal override IForce CreateRepulsion()
        {
            return new NodeRepulsion();
        }

        /// <summary>
        /// The exponent accessors cast the stored forces to the types made by CreateRepulsion and
        /// CreateAttraction. They throw InvalidCastException if another force type was put in those
        /// entries.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public override int GetRepulsionExponent()
        {
            return ((NodeRepulsion)repulsionEntry.GetForce()).GetExponent();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override void SetRepulsionExponent(int a)
        {
            ((NodeRepulsion)repulsionEntry.GetForce()).SetExponent(a);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override int GetAttractionExponent()
        {
            return ((EdgeAttraction)attractionEntry.GetForce()).GetExponent();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public override void SetAttractionExponent(int a)
        {
            ((EdgeAttraction)attractionEntry.GetForce()).SetExponent(a);
        }

        /// <summary>
        /// Walks the parent chain upward from node's parent, so a node is not its own ancestor. A
        /// node without a parent state returns false. Both attraction and repulsion use this to
        /// skip pairs where a group contains the other node at any depth.
        /// </summary>
        private static bool IsAncestor(SimulationState.NodeState ancestor, SimulationState.NodeState node)
        {
            for (SimulationState.NodeState v = node.GetParent(); v != null; v = v.GetParent())
            {
                if (v == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Holds the state shared by the group handlers and forces. grouping is null whenever the
        /// graph is not grouped or the run has finished, and that null disables ChildAttraction and
        /// GroupRadiusUpdater.
        /// </summary>
        internal sealed class GroupForces
        {
            /// <summary>
            /// Read-only grouping view set by GroupInitializer and cleared by ResetHandler.
            /// </summary>
            internal zaldaNia.Layout.Graph.LayoutGraphGrouping grouping;
            /// <summary>
            /// Descendants of the grouping root. Both group handlers walk this list from last cell
            /// to first, so a group whose child group comes later in the list sees that child's
            /// radius already updated in the same pass.
            /// </summary>
            internal zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> nodeOrder;
            internal IStageHandler radiusUpdater;
            internal IStageHandler initializer;
            internal IForce childAttraction;
            internal IForce parentAttraction;

            public GroupForces()
            {
                radiusUpdater = new GroupRadiusUpdater(this);
                initializer = new GroupInitializer(this);
                childAttraction = new ChildAttraction(this);
                parentAttraction = new ParentAttraction();
            }

            [System.Runtime.CompilerServices.SpecialName]
            public IStageHandler GetRadiusUpdater()
            {
                return radiusUpdater;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public IStageHandler GetInitializer()
            {
                return initializer;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public IForce GetParentAttraction()
            {
                return parentAttraction;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public IForce GetChildAttraction()
            {
                return childAttraction;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public IStageHandler CreateResetHandler()
            {
                return new ResetHandler(this);
            }

            private sealed class ResetHandler : IStageHandler
            {
                private readonly GroupForces owner;
                public ResetHandler(GroupForces a)
                {
                    owner = a;
                }
                /// <summary>
                /// Runs as the finish handler and drops the grouping view; nodeOrder is left in
                /// place until the next GroupInitializer run.
                /// </summary>
                public void Execute(ForceContext a, SimulationState b)
                {
                    owner.grouping = null;
                }
            }

            internal sealed class ChildAttraction : IForce
            {
                private readonly GroupForces owner;
                /// <summary>
                /// Pulls a group node toward each of its children. The group's own radius scales
                /// the pull, so larger groups are pulled more weakly. Non-group nodes, or any node
                /// while grouping is null, get the incoming vector back unchanged.
                /// </summary>
                public Point3D ComputeForce(SimulationState.NodeState a, ForceContext b, Point3D c)
                {
                    zaldaNia.Layout.Graph.LayoutGraphGrouping d = owner.grouping;
                    zaldaNia.Layout.Graph.Node e = a.GetNode();
                    if (d != null && d.IsGroupNode(e))
                    {
                        Point3D g = a.GetPosition();
                        SimulationState h = b.GetState();
                        double i = a.GetRadius();
                        foreach (zaldaNia.Layout.Graph.Node l in d.GetChildren(e))
                        {
                            Point3D s = h.GetNodeState(l).GetPosition();
                            double m = s.GetX() - g.GetX();
                            double n = s.GetY() - g.GetY();
                            double o = s.GetZ() - g.GetZ();
                            double p = Math.Sqrt(m * m + n * n + o * o);
                            // A child within 0.001 of the group centre adds nothing, because it
                            // has no usable direction.
                            if (!(p < 0.001))
                            {
                                int q = 1;
                                // A zero radius is replaced by 0.001 to avoid dividing by zero.
                                if (i == 0)
                                {
                                    i = 0.001;
                                }
                                double r;
                                switch (q)
                                {
                                    case 1:
                                        // With r = 1 / radius, each child adds its offset divided
                                        // by the group radius. For example, a child 30 units away
                                        // from a group of radius 60 adds a vector of length 0.5
                                        // toward that child.
                                        r = 1 / i;
                                        break;
                                    case 2:
                                        r = p / (i * i);
                                        break;
                                    default:
                                        r = Math.Pow(p / i, q) / p;
                                        break;
                                }

                                c.Add(m * r, n * r, o * r);
                            }
                        }
                    }
                    return c;
                }

                internal ChildAttraction(GroupForces a)
                {
                    owner = a;
                }
            }

            internal sealed class GroupRadiusUpdater : IStageHandler
            {
                private readonly GroupForces owner;
                /// <summary>
                /// Each step, moves every non-fixed group's radius toward half the largest side of
                /// the box that encloses its children's spheres. Fixed groups keep their radius.
                /// </summary>
                public void Execute(ForceContext a, SimulationState b)
                {
                    zaldaNia.Layout.Graph.LayoutGraphGrouping c = owner.grouping;
                    if (c != null)
                    {
                        for (zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> d = owner.nodeOrder.LastCell; d != null; d = d.Previous)
                        {
                            zaldaNia.Layout.Graph.Node e = d.Info;
                            if (c.IsGroupNode(e) && !b.GetNodeState(e).IsFixed())
                            {
                                zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Node> u = c.GetChildren(e);
                                // If a group has no children, the minima stay at MaxValue and the
                                // maxima at MinValue, so each extent becomes negative infinity and
                                // the Max with 50 below yields 50.
                                double g = double.MaxValue;
                                double h = double.MaxValue;
                                double i = double.MaxValue;
                                double k = double.MinValue;
                                double l = double.MinValue;
                                double m = double.MinValue;
                                double n;
                                foreach (zaldaNia.Layout.Graph.Node p in u)
                                {
                                    SimulationState.NodeState v = b.GetNodeState(p);
                                    double q = v.GetX();
                                    double r = v.GetY();
                                    double s = v.GetZ();
                                    double t = v.GetRadius();
                                    g = Math.Min(g, q - t);
                                    k = Math.Max(k, q + t);
                                    h = Math.Min(h, r - t);
                                    l = Math.Max(l, r + t);
                                    i = Math.Min(i, s - t);
                                    m = Math.Max(m, s + t);
                                }
                                SimulationState.NodeState w = b.GetNodeState(e);
                                // Worked example: children spanning x from -30 to 90, y over 80
                                // and z over 20 give half-extents 60, 40 and 10, so the target is
                                // 60. An old radius of 100 then becomes 100 * 0.4 + 60 * 0.6 = 76.
                                n = (k - g) / 2.0;
                                n = Math.Max(n, (l - h) / 2.0);
                                n = Math.Max(n, (m - i) / 2.0);
                                n = Math.Max(50, n);
                                // The 0.4 / 0.6 blend damps radius changes over several steps
                                // instead of jumping straight to the target.
                                w.SetRadius(w.GetRadius() * 0.4 + n * 0.6);
                            }
                        }
                    }
                }

                internal GroupRadiusUpdater(GroupForces a)
                {
                    owner = a;
                }
            }

            internal sealed class GroupInitializer : IStageHandler
            {
                private readonly GroupForces owner;
                /// <summary>
                /// Setup handler. It clears the shared state, then for grouped graphs marks group
                /// node states, links each node state to its parent's state, and gives every
                /// non-fixed group an initial radius and a preferred radius.
                /// </summary>
                public void Execute(ForceContext a, SimulationState b)
                {
                    owner.grouping = null;
                    owner.nodeOrder = null;
                    zaldaNia.Layout.Graph.LayoutGraph c = b.GetGraph();
                    // For an ungrouped graph, grouping and nodeOrder stay null, so the group
                    // forces and radius updater do nothing for this run.
                    if (!GroupingHelper.IsGrouped(c))
                    {
                        return;
                    }
                    zaldaNia.Layout.Graph.LayoutGraphGrouping d = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(c);
                    owner.grouping = d;
                    foreach (zaldaNia.Layout.Graph.Node g in c.Nodes)
                    {
                        SimulationState.NodeState h = b.GetNodeState(g);
                        if (d.IsGroupNode(g))
                        {
                            h.SetGroup(true);
                        }
                        // Nodes directly under the root get no parent state. That keeps
                        // ParentAttraction inactive for them and makes them siblings in
                        // EdgeAttraction's same-parent test.
                        if (d.GetParent(g) != d.Root)
                        {
                            h.SetParent(b.GetNodeState(d.GetParent(g)));
                        }
                    }
                    // nodeOrder is built after the parent links, but the radii below read only
                    // node positions and radii, not parent states.
                    owner.nodeOrder = zaldaNia.Utils.LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Node>(d.GetDescendants(d.Root));
                    {
                        // Spacing term: half the minimum distance plus half the edge length. For
                        // example, minimum distance 20 and edge length 80 give 50.
                        double i = a.GetMinimumDistance() * 0.5 + a.GetEdgeLength() * 0.5;
                        for (zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> k = owner.nodeOrder.LastCell; k != null; k = k.Previous)
                        {
                            zaldaNia.Layout.Graph.Node l = k.Info;
                            if (d.IsGroupNode(l) && !b.GetNodeState(l).IsFixed())
                            {
                                double m = 0;
                                zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Node> n = d.GetChildren(l);
                                double o = double.MaxValue;
                                double p = double.MaxValue;
                                double q = double.MaxValue;
                                double r = double.MinValue;
                                double s = double.MinValue;
                                double t = double.MinValue;
                                foreach (zaldaNia.Layout.Graph.Node u in n)
                                {
                                    SimulationState.NodeState bo = b.GetNodeState(u);
                                    double v = bo.GetRadius();
                                    // Sums 3r² over the children as a rough measure of how much
                                    // area they need.
                                    m += v * v * 3;
                                    double w = bo.GetX();
                                    double x = bo.GetY();
                                    double y = bo.GetZ();
                                    double z = bo.GetRadius();
                                    o = Math.Min(o, w - z);
                                    r = Math.Max(r, w + z);
                                    p = Math.Min(p, x - z);
                                    s = Math.Max(s, x + z);
                                    q = Math.Min(q, y - z);
                                    t = Math.Max(t, y + z);
                                }
                                // Worked example with 4 children of radius 10 and spacing 50: m =
                                // 1200, by = sqrt(1200 / 5) + 45 ≈ 60.5, ao = sqrt(60.5² * 4) *
                                // 0.5 + 50 ≈ 110.5, so the preferred radius ≈ 99.4.
                                double by = Math.Sqrt(m / (n.Count + 1)) + i * 0.9;
                                SimulationState.NodeState cx;
                                {
                                    double ao = Math.Sqrt(by * by * n.Count) * 0.5 + i;
                                    cx = b.GetNodeState(l);
                                    cx.SetPreferredRadius(ao * 0.9);
                                }
                                {
                                    double @as = (r - o) / 2.0;
                                    @as = Math.Max(@as, (s - p) / 2.0);
                                    @as = Math.Max(@as, (t - q) / 2.0);
                                    @as = Math.Max(50, @as);
                                    // The initial radius is the children's bounding half-extent
                                    // with a floor of 50, set directly. GroupRadiusUpdater blends
                                    // it only on later steps.
                                    cx.SetRadius(@as);
                                }
                            }
                        }
                    }
                }

                internal GroupInitializer(GroupForces a)
                {
                    owner = a;
                }
            }

            internal sealed class ParentAttraction : IForce
            {
                /// <summary>
                /// Pulls a node toward its parent group's centre once it is farther than half the
                /// parent's preferred radius. Nodes without a parent, or whose parent is fixed, get
                /// the vector back unchanged.
                /// </summary>
                public Point3D ComputeForce(SimulationState.NodeState a, ForceContext b, Point3D c)
                {
                    SimulationState.NodeState d = a.GetParent();
                    if (d != null && !d.IsFixed())
                    {
                        Point3D e = a.GetPosition();
                        Point3D p = d.GetPosition();
                        double g = p.GetX() - e.GetX();
                        double h = p.GetY() - e.GetY();
                        double i = p.GetZ() - e.GetZ();
                        double k = Math.Sqrt(g * g + h * h + i * i);
                        // l is how far the node lies outside the inner zone. Nodes inside that
                        // zone, or within 0.001 of its edge, feel no pull.
                        double l = k - d.GetPreferredRadius() * 0.5;
                        if (l < 0.001)
                        {
                            return c;
                        }

                        double m = d.GetPreferredRadius() * 0.5;
                        int n = 1;
                        if (m == 0)
                        {
                            m = 0.001;
                        }

                        double o;
                        switch (n)
                        {
                            case 1:
                                // o = l / (m * k) scales the unit direction to length l / m. For
                                // example, preferred radius 100 and distance 80 give l = 30, m =
                                // 50 and a pull of 0.6.
                                o = l / (m * k);
                                break;
                            case 2:
                                o = l * l / (m * m * k);
                                break;
                            default:
                                o = Math.Pow(l / m, n) / k;
                                break;
                        }

                        // When the group has grown beyond its preferred radius, the pull grows by
                        // sqrt(radius / preferred). A radius of 200 against 100 turns 0.6 into
                        // about 0.85.
                        if (d.GetRadius() > d.GetPreferredRadius())
                        {
                            o *= Math.Sqrt(d.GetRadius() / d.GetPreferredRadius());
                        }

                        c.Accumulate(g * o, h * o, i * o);
                    }

                    return c;
                }
            }
        }

        internal sealed class NodeRepulsion : IForce
        {
            [System.Runtime.CompilerServices.SpecialName]
            public int GetExponent()
            {
                return exponent;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetExponent(int a)
            {
                exponent = a;
            }

            /// <summary>
            /// Pushes this node away from every other non-fixed node. Each call therefore loops
            /// over the whole graph. The force depends on the gap between the two nodes' spheres
            /// rather than the distance between their centres.
            /// </summary>
            public Point3D ComputeForce(SimulationState.NodeState a, ForceContext b, Point3D c)
            {
                zaldaNia.Layout.Graph.Node d = a.GetNode();
                Point3D e = a.GetPosition();
                SimulationState g = b.GetState();
                double h = a.GetRadius();
                foreach (zaldaNia.Layout.Graph.Node k in g.GetGraph().Nodes)
                {
                    if (k != d)
                    {
                        SimulationState.NodeState l = g.GetNodeState(k);
                        if (!l.IsFixed())
                        {
                            Point3D m;
                            double n;
                            double o;
                            double p;
                            double q;
                            double r;
                            double s;
                            double t;
                            double u;
                            // A group never repels its own descendants, and a node never repels
                            // the groups that contain it. Otherwise children would be pushed out
                            // of their groups.
                            if ((a.IsGroup() && IsAncestor(a, l)) || (l.IsGroup() && IsAncestor(l, a)))
                            {
                                continue;
                            }
                            m = l.GetPosition();
                            n = e.GetX() - m.GetX();
                            o = e.GetY() - m.GetY();
                            p = e.GetZ() - m.GetZ();
                            q = Math.Sqrt(n * n + o * o + p * p);
                            // Nodes at exactly the same position are skipped, because the
                            // direction (n, o, p) would be zero.
                            if (q != 0)
                            {
                                r = l.GetRadius();
                                // The gap between sphere surfaces has a floor of 0.001, so
                                // overlapping spheres get a very large but finite push.
                                s = Math.Max(q - (h + r), 0.001);
                                t = b.GetEdgeLength();
                                switch (GetExponent())
                                {
                                    case 1:
                                        u = t / (s * q);
                                        break;
                                    case 2:
                                        // With the default exponent 2, the push has length
                                        // (edgeLength / gap)². For example, edge length 80, radii
                                        // 10 and 10, and centre distance 60 give gap 40 and a push
                                        // of 4.
                                        u = t * t / (s * s * q);
                                        break;
                                    default:
                                        u = Math.Pow(t / s, GetExponent()) / q;
                                        break;
                                }

                                c.Add(n * u, o * u, p * u);
                            }
                        }
                    }
                }
                return c;
            }
            /// <summary>
            /// Default repulsion exponent. GroupedForceModel.SetRepulsionExponent changes it.
            /// </summary>
            private int exponent = 2;
        }

        internal sealed class EdgeAttraction : IForce
        {
            [System.Runtime.CompilerServices.SpecialName]
            public int GetExponent()
            {
                return exponent;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetExponent(int a)
            {
                exponent = a;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public int GetInterGroupExponent()
            {
                return interGroupExponent;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetInterGroupExponent(int a)
            {
                interGroupExponent = a;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public double GetInterGroupFactor()
            {
                return interGroupFactor;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public void SetInterGroupFactor(double a)
            {
                interGroupFactor = a;
            }

            /// <summary>
            /// Pulls a node toward its neighbour across each edge, using the edge state's length as
            /// the scale. Edges whose two ends have different parent states use the inter-group
            /// factor and exponent instead.
            /// </summary>
            public Point3D ComputeForce(SimulationState.NodeState a, ForceContext b, Point3D c)
            {
                zaldaNia.Layout.Graph.Node d = a.GetNode();
                Point3D e = a.GetPosition();
                SimulationState.NodeState g = a.GetParent();
                // The incoming vector is cleared first, so the result holds only this force's
                // contributions.
                c.Reset();
                foreach (zaldaNia.Layout.Graph.Edge i in d.Edges)
                {
                    zaldaNia.Layout.Graph.Node k = i.Opposite(d);
                    // Self-loops are skipped because they have no direction.
                    if (k != d)
                    {
                        SimulationState v = b.GetState();
                        SimulationState.NodeState l = v.GetNodeState(k);
                        double m = v.GetEdgeState(i).GetLength();
                        int n = GetExponent();
                        SimulationState.NodeState o = l.GetParent();
                        double p;
                        double q;
                        double r;
                        double s;
                        double t;
                        // Different parent states mean the edge crosses a group boundary. For
                        // example, an inter-group factor of 2 doubles the length scale and so
                        // weakens the pull.
                        if (g != o)
                        {
                            m *= GetInterGroupFactor();
                            n = GetInterGroupExponent();
                            if (a.IsGroup() || l.IsGroup())
                            {
                                // An edge between a group and one of its own descendants always
                                // has ends with different parents, so it reaches this check and
                                // adds no force.
                                if (IsAncestor(a, l) || IsAncestor(l, a))
                                {
                                    continue;
                                }
                            }
                        }
                        Point3D w = l.GetPosition();
                        p = w.GetX() - e.GetX();
                        q = w.GetY() - e.GetY();
                        r = w.GetZ() - e.GetZ();
                        s = Math.Sqrt(p * p + q * q + r * r);
                        // Neighbours within 0.001 are skipped, and a zero edge length is replaced
                        // by 0.001.
                        if (!(s < 0.001))
                        {
                            if (m == 0)
                            {
                                m = 0.001;
                            }
                            switch (n)
                            {
                                case 1:
                                    // The pull has length (distance / length)ⁿ. For exponent 1,
                                    // distance 120 and length 80, that is 1.5 toward the
                                    // neighbour.
                                    t = 1 / m;
                                    break;
                                case 2:
                                    t = s / (m * m);
                                    break;
                                default:
                                    t = Math.Pow(s / m, n) / s;
                                    break;
                            }

                            c.Add(p * t, q * t, r * t);
                        }
                    }
                }
                return c;
            }
            /// <summary>
            /// Defaults: linear attraction, with the same exponent and scale for edges inside and
            /// across groups.
            /// </summary>
            private int exponent = 1;
            private int interGroupExponent = 1;
            private double interGroupFactor = 1;
        }

    }

    /// <summary>
    /// ForceLayouter that can be paused, resumed, stopped and cancelled while it runs. It either
    /// loops on its own thread, or advances in time slices that the caller drives through
    /// SingleThreadContext.
    /// </summary>
    internal sealed class InteractiveForceLayouter : ForceLayouter
    {
        /// <summary>
        /// stopped ends the step loop. stopRequested makes later DoLayout and ApplyLayout calls
        /// return without running. Stop sets both.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Milliseconds spent stepping and sleeping. Throttle compares them against workRatio.
        /// </summary>
        private long workTime;
        private long sleepTime;
        private long workStart;
        private bool layoutFinished;
        /// <summary>
        /// Guards paused. A multi-threaded run waits on this monitor while converged until Resume
        /// pulses it.
        /// </summary>
        private readonly object pauseLock;
        private readonly UpdateQueue updateQueue;
        private bool paused;
        private bool layoutRunning;
        private bool stopRequested;
        /// <summary>
        /// Guards stopped, stopRequested, layoutRunning, layoutFinished and the two promises.
        /// WaitForFinish waits on this monitor.
        /// </summary>
        private readonly object stateLock;
        /// <summary>
        /// Single-thread slicing state, set by SingleThreadContext.ContinueLayout and read by
        /// IsSliceExpired.
        /// </summary>
        private DateTime sliceStart;
        private TimeSpan sliceDuration;
        private int stepsSinceCheck;
        private DateTime lastCheck;
        private bool cancelRequested;
        /// <summary>
        /// Pending tasks handed out by Cancel and Stop. They are completed once and then cleared,
        /// so a later call creates a new promise.
        /// </summary>
        private Promise<object> cancelPromise;
        private Promise<object> stopPromise;
        private DateTime startTime;

        /// <summary>
        /// Number of steps between clock reads in single-thread mode. AdjustCheckInterval tunes it.
        /// </summary>
        private long checkInterval = 1;
        /// <summary>
        /// Largest share of time spent working when multi-threaded. 0.9 means about one tenth of
        /// the time is spent sleeping.
        /// </summary>
        private double workRatio = 0.9;
        private bool multiThreaded = true;
        /// <summary>
        /// The start handler attaches node and edge handles to updateQueue before stepping. The
        /// finish handler applies any last queued updates and pushes final results into the
        /// handles.
        /// </summary>
        public InteractiveForceLayouter(bool a) : base(a)
        {
            pauseLock = new object();
            updateQueue = new UpdateQueue();
            stateLock = new object();
            ConvergenceCriterion b = new ConvergenceCriterion();
            SetCriterion(b);
            AddStartHandler(new HandleInitializer(updateQueue));
            AddFinishHandler(new HandleUpdater(updateQueue));
        }
        protected internal override void DoLayout(zaldaNia.Layout.Graph.LayoutGraph a)
        {
            // Skips the whole layout once Stop has been called.
            if (!ResetRun())
            {
                return;
            }

            base.DoLayout(a);
        }

        /// <summary>
        /// Restarts the elapsed-time clock and the throttle counters for a new run. It returns
        /// false, leaving stopped untouched, if a stop was already requested.
        /// </summary>
        private bool ResetRun()
        {
            SetStartTime(Clock.Now());
            lock (stateLock)
            {
                if (stopRequested)
                {
                    return false;
                }
            }

            SetStopped(false);
            workTime = 0;
            sleepTime = 0;
            return true;
        }

        /// <summary>
        /// Marks the run as active under stateLock so WaitForFinish can block on it. It always
        /// marks the run finished and pulses waiters afterwards, even when base.ApplyLayout throws.
        /// </summary>
        public override void ApplyLayout(zaldaNia.Layout.Graph.LayoutGraph a)
        {
            SetStartTime(Clock.Now());
            object b = stateLock;
            bool c = false;
            try
            {
                System.Threading.Monitor.Enter(b, ref c);
                // A stop requested before the run began still counts as a finished run, so waiters
                // wake up at once.
                if (stopRequested)
                {
                    layoutRunning = false;
                    layoutFinished = true;
                    System.Threading.Monitor.PulseAll(stateLock);
                    return;
                }

                layoutRunning = true;
                layoutFinished = false;
            }
            finally
            {
                if (c)
                {
                    System.Threading.Monitor.Exit(b);
                }
            }

            try
            {
                base.ApplyLayout(a);
            }
            finally
            {
                b = stateLock;
                c = false;
                try
                {
                    System.Threading.Monitor.Enter(b, ref c);
                    layoutRunning = false;
                    layoutFinished = true;
                    System.Threading.Monitor.PulseAll(stateLock);
                }
                finally
                {
                    if (c)
                    {
                        System.Threading.Monitor.Exit(b);
                    }
                }
            }
        }

        /// <summary>
        /// Sleeps 50 ms whenever workTime * (1 - r) &gt; sleepTime * r, that is, while work exceeds
        /// share r of the total. With r = 0.9, 900 ms of work and 50 ms of sleep give 90 &gt; 45,
        /// so it sleeps; after 100 ms of sleep, 90 &gt; 90 is false.
        /// </summary>
        private void Throttle()
        {
            if (workTime * (1 - GetWorkRatio()) > sleepTime * GetWorkRatio())
            {
                DateTime a = Clock.Now();
                try
                {
                    System.Threading.Thread.Sleep(50);
                    return;
                }
                catch (Exception)
                {
                    // If the sleep throws, the graph's abort controller is checked, and it may
                    // throw to end the layout.
                    GetState().GetGraph().Context.LayoutAbortController.Check();
                    return;
                }
                finally
                {
                    // Adds the measured sleep, not the nominal 50 ms, so oversleeping counts
                    // toward the ratio.
                    sleepTime += Clock.MillisecondsSince(a);
                }
            }
        }

        /// <summary>
        /// Called by the step loop. The checks run in a fixed order: stop flag, cancel request,
        /// pending updates, slice end, and then convergence.
        /// </summary>
        protected override bool ShouldStop()
        {
            if (IsStopped())
            {
                return true;
            }

            // Cancel ends the run by throwing AlgorithmAbortedException. The stop task is rejected
            // with it and the cancel task is resolved, both under stateLock.
            if (cancelRequested)
            {
                cancelRequested = false;
                zaldaNia.Layout.Graph.AlgorithmAbortedException a = new zaldaNia.Layout.Graph.AlgorithmAbortedException();
                lock (stateLock)
                {
                    CompleteStop(a);
                    CompleteCancel();
                }
                throw a;
            }

            // Pending handle updates keep the simulation running, even when it has converged, so
            // OnStep can apply them.
            if (updateQueue.HasPending())
            {
                return false;
            }

            // In single-thread mode the current slice ends when its time is up. Convergence is not
            // checked in that case.
            if (!IsMultiThreaded() && IsSliceExpired())
            {
                return true;
            }

            if (GetCriterion().IsFinished(GetContext()))
            {
                if (IsMultiThreaded())
                {
                    // On convergence the worker thread blocks here until Resume, Stop or Cancel
                    // clears paused, instead of ending the layout.
                    lock (pauseLock)
                    {
                        paused = true;
                        while (paused)
                        {
                            try
                            {
                                System.Threading.Monitor.Wait(pauseLock);
                            }
                            catch (Exception)
                            {
                                GetState().GetGraph().Context.LayoutAbortController.Check();
                            }
                        }
                    }

                    // Stop resumes a paused run, so this check ends the run rather than stepping
                    // again.
                    if (IsStopped())
                    {
                        return true;
                    }

                    // Restarts the work timer so the time spent paused is not counted as work by
                    // Throttle.
                    MarkWorkStart();
                }
                else
                {
                    // In single-thread mode convergence sets paused and ends the slice.
                    // IsSliceExpired then keeps ending slices until Resume clears paused.
                    paused = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the cancel task at most once. Callers hold stateLock.
        /// </summary>
        private void CompleteCancel()
        {
            Promise<object> a = cancelPromise;
            cancelPromise = null;
            if (a == null)
            {
                return;
            }

            a.Resolve(null);
        }

        /// <summary>
        /// A null argument resolves the stop task normally, and an exception rejects it. In both
        /// cases the promise is cleared.
        /// </summary>
        private void CompleteStop(zaldaNia.Layout.Graph.AlgorithmAbortedException a)
        {
            Promise<object> b = stopPromise;
            stopPromise = null;
            if (a != null)
            {
                if (b != null)
                {
                    b.Reject(a);
                }
            }
            else
            {
                b?.Resolve(null);
            }
        }

        /// <summary>
        /// Ends the slice at once while paused. Otherwise it reads the clock only after
        /// checkInterval steps and reports whether the slice end has passed.
        /// </summary>
        private bool IsSliceExpired()
        {
            if (IsPaused())
            {
                return true;
            }

            if (stepsSinceCheck >= checkInterval)
            {
                DateTime a = sliceStart.Add(sliceDuration);
                DateTime b = Clock.Now();
                AdjustCheckInterval(b, a);
                stepsSinceCheck = 0;
                lastCheck = b;
                return b >= a;
            }

            return false;
        }

        /// <summary>
        /// Sets checkInterval so the next clock read lands near the end of the slice. For example,
        /// 10 steps in 5 ms (0.5 ms each) with 20 ms left give an interval of 40 steps.
        /// </summary>
        private void AdjustCheckInterval(DateTime a, DateTime b)
        {
            if (!IsPaused())
            {
                double c = (a - lastCheck).TotalMilliseconds / stepsSinceCheck;
                double d = (b - a).TotalMilliseconds;
                if (c > 0)
                {
                    if (d > 0)
                    {
                        checkInterval = (int) (d / c);
                        return;
                    }

                    // Once the slice end has passed, the interval becomes 0 so the clock is read
                    // on every step.
                    checkInterval = 0;
                }
                else
                {
                    // Steps too fast to measure double the interval instead.
                    checkInterval *= 2;
                }
            }
        }

        /// <summary>
        /// Applies queued handle changes right after each step, so edits made from other threads
        /// take effect mid-run.
        /// </summary>
        protected override void OnStep(int a)
        {
            base.OnStep(a);
            if (updateQueue.HasPending())
            {
                updateQueue.Apply(CurrentContext);
            }
        }

        /// <summary>
        /// Wakes a run waiting in ShouldStop, or lets a single-thread slice run again. It also
        /// restarts the start time, so maxDuration counts from the resume.
        /// </summary>
        public void Resume()
        {
            lock (pauseLock)
            {
                if (paused)
                {
                    paused = false;
                    System.Threading.Monitor.PulseAll(pauseLock);
                }
            }

            SetStartTime(Clock.Now());
        }

        /// <summary>
        /// Multi-threaded runs account work time and throttle after each step. Single-thread runs
        /// only count steps for IsSliceExpired.
        /// </summary>
        protected override void AfterStep()
        {
            if (IsMultiThreaded())
            {
                AddWorkTime();
                base.AfterStep();
                Throttle();
            }
            else
            {
                stepsSinceCheck++;
            }
        }

        /// <summary>
        /// Adds the time since workStart, which MarkWorkStart sets.
        /// </summary>
        private void AddWorkTime()
        {
            workTime += Clock.CurrentMilliseconds() - workStart;
        }

        private void MarkWorkStart()
        {
            workStart = Clock.CurrentMilliseconds();
        }

        /// <summary>
        /// Requests a stop and returns a task that completes when the run ends: normally through
        /// SetStopped(true), or with an AlgorithmAbortedException if it is cancelled. Repeated
        /// calls share one task until it completes.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        public System.Threading.Tasks.Task Stop()
        {
            System.Threading.Tasks.Task a;
            lock (stateLock)
            {
                stopRequested = true;
                stopped = true;
                if (stopPromise == null)
                {
                    stopPromise = new Promise<object>();
                }
                a = stopPromise.GetTask();
            }

            // A paused worker must be woken, or it would never see the stop flag.
            if (IsPaused())
            {
                Resume();
            }

            return a;
        }

        /// <summary>
        /// Both wait variants return at once if no layout is running.
        /// </summary>
        public void StopAndWait()
        {
            Stop();
            WaitForFinish();
        }

        public void CancelAndWait()
        {
            RequestCancel();
            WaitForFinish();
        }

        /// <summary>
        /// Returns a task that is resolved once ShouldStop handles the request, or when the
        /// layouter is marked stopped.
        /// </summary>
        public System.Threading.Tasks.Task Cancel()
        {
            System.Threading.Tasks.Task a;
            lock (stateLock)
            {
                if (cancelPromise == null)
                {
                    cancelPromise = new Promise<object>();
                }

                a = cancelPromise.GetTask();
            }

            RequestCancel();
            return a;
        }

        /// <summary>
        /// The flag is set without a lock. ShouldStop reads it on the worker's next check.
        /// </summary>
        private void RequestCancel()
        {
            cancelRequested = true;
            if (IsPaused())
            {
                Resume();
            }
        }

        /// <summary>
        /// Blocks until ApplyLayout marks the run finished and pulses stateLock.
        /// </summary>
        private void WaitForFinish()
        {
            lock (stateLock)
            {
                while (layoutRunning && !layoutFinished)
                {
                    try
                    {
                        System.Threading.Monitor.Wait(stateLock);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public double GetWorkRatio()
        {
            return workRatio;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetWorkRatio(double a)
        {
            workRatio = a;
        }

        /// <summary>
        /// Marking the layouter stopped resolves any pending stop and cancel tasks normally.
        /// </summary>
        internal void SetStopped(bool a)
        {
            lock (stateLock)
            {
                stopped = a;
                if (a)
                {
                    CompleteStop(null);
                    CompleteCancel();
                }
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsStopped()
        {
            lock (stateLock)
            {
                return stopped;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsPaused()
        {
            lock (pauseLock)
            {
                return paused;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public DateTime GetStartTime()
        {
            return startTime;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private void SetStartTime(DateTime a)
        {
            startTime = a;
        }

        /// <summary>
        /// Used by ConvergenceCriterion for the time limit and the progress measure.
        /// </summary>
        internal TimeSpan GetElapsed()
        {
            return Clock.Since(GetStartTime());
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsMultiThreaded()
        {
            return multiThreaded;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetMultiThreaded(bool a)
        {
            multiThreaded = a;
        }

        /// <summary>
        /// Returns a context that has already been initialized. The caller then advances the layout
        /// with ContinueLayout and ends it with StopLayout.
        /// </summary>
        public zaldaNia.Layout.Organic.InteractiveOrganicLayout.ISingleThreadContext CreateSingleThreadContext(zaldaNia.Layout.Graph.LayoutGraph a)
        {
            SingleThreadContext b = new SingleThreadContext(this, a);
            b.Start();
            return b;
        }

        private sealed class SingleThreadContext : zaldaNia.Layout.Organic.InteractiveOrganicLayout.ISingleThreadContext
        {
            private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
            private int step;
            private readonly InteractiveForceLayouter owner;

            public SingleThreadContext(InteractiveForceLayouter a, zaldaNia.Layout.Graph.LayoutGraph b)
            {
                owner = a;
                graph = b;
            }

            /// <summary>
            /// Switches the layouter into caller-driven mode before initializing. The ResetRun
            /// result is not checked here.
            /// </summary>
            public void Start()
            {
                owner.SetMultiThreaded(false);
                owner.SetAsynchronous(false);
                owner.Initialize(graph);
                owner.ResetRun();
                step = 0;
            }

            /// <summary>
            /// Starts a new slice of length a and resets the counters so the first clock read comes
            /// after one step. The step index returned by RunSteps carries over into the next
            /// slice.
            /// </summary>
            public void ContinueLayout(TimeSpan a)
            {
                owner.sliceDuration = a;
                owner.sliceStart = Clock.Now();
                owner.lastCheck = owner.sliceStart;
                owner.checkInterval = 1;
                owner.stepsSinceCheck = 0;
                step = owner.RunSteps(step);
            }

            /// <summary>
            /// Stops and finishes at most once. A later call sees IsStopped and does nothing.
            /// </summary>
            public void StopLayout()
            {
                if (!owner.IsStopped())
                {
                    owner.Stop();
                    owner.Finish(graph);
                }
            }
        }

        internal sealed class HandleUpdater : IStageHandler
        {
            private readonly UpdateQueue queue;
            public HandleUpdater(UpdateQueue a)
            {
                queue = a;
            }
            /// <summary>
            /// Finish handler. It applies any last queued updates before refreshing every node and
            /// edge handle, so the handles report the final state.
            /// </summary>
            public void Execute(ForceContext a, SimulationState b)
            {
                if (queue.HasPending())
                {
                    queue.Apply(a);
                }

                zaldaNia.Layout.Graph.LayoutGraph c = b.GetGraph();
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Organic.InteractiveOrganicNodeHandle> d = c.Context.GetItemData<zaldaNia.Layout.Organic.InteractiveOrganicNodeHandle>(zaldaNia.Layout.Organic.InteractiveOrganicLayout.NodeHandleDataKey);
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle> e;
                if (d != null)
                {
                    foreach (zaldaNia.Layout.Graph.Node h in c.Nodes)
                    {
                        d[h]?.Update();
                    }
                }

                e = c.Context.GetItemData<zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle>(zaldaNia.Layout.Organic.InteractiveOrganicLayout.EdgeHandleDataKey);
                if (e != null)
                {
                    foreach (zaldaNia.Layout.Graph.Edge k in c.Edges)
                    {
                        e[k]?.Update();
                    }
                }
            }
        }

        internal sealed class HandleInitializer : IStageHandler
        {
            private readonly UpdateQueue queue;
            public HandleInitializer(UpdateQueue a)
            {
                queue = a;
            }
            /// <summary>
            /// Start handler. It links each present handle to updateQueue and to its node or edge
            /// state, then commits the simulation state.
            /// </summary>
            public void Execute(ForceContext a, SimulationState b)
            {
                zaldaNia.Layout.Graph.LayoutGraph c = b.GetGraph();
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Organic.InteractiveOrganicNodeHandle> d = c.Context.GetItemData<zaldaNia.Layout.Organic.InteractiveOrganicNodeHandle>(zaldaNia.Layout.Organic.InteractiveOrganicLayout.NodeHandleDataKey);
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle> e;
                if (d != null)
                {
                    foreach (zaldaNia.Layout.Graph.Node h in c.Nodes)
                    {
                        zaldaNia.Layout.Organic.InteractiveOrganicNodeHandle i = d[h];
                        if (i != null)
                        {
                            i.Attach(queue, b.GetNodeState(h), h);
                        }
                    }
                }

                e = c.Context.GetItemData<zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle>(zaldaNia.Layout.Organic.InteractiveOrganicLayout.EdgeHandleDataKey);
                if (e != null)
                {
                    foreach (zaldaNia.Layout.Graph.Edge k in c.Edges)
                    {
                        zaldaNia.Layout.Organic.InteractiveOrganicEdgeHandle l = e[k];
                        if (l != null)
                        {
                            l.Attach(queue, b.GetEdgeState(k), k);
                        }
                    }
                }

                b.Commit();
            }
        }

    }

    /// <summary>
    /// Ends the run when there are fewer than two nodes, or when the time or iteration limit is
    /// hit. It also ends when the average movement and the movement change both fall below their
    /// thresholds.
    /// </summary>
    internal class ConvergenceCriterion : ITerminationCriterion
    {
        protected double movementThreshold;
        protected double changeThreshold;
        /// <summary>
        /// Default thresholds: movement 0.05 and change 0.03.
        /// </summary>
        public ConvergenceCriterion() : this(0.05, 0.03)
        {
        }
        protected int maxIterations = int.MaxValue;
        private TimeSpan maxDuration = TimeSpan.MaxValue;
        public ConvergenceCriterion(double a, double b)
        {
            movementThreshold = a;
            changeThreshold = b;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public double GetMovementThreshold()
        {
            return movementThreshold;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetMovementThreshold(double a)
        {
            movementThreshold = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public double GetChangeThreshold()
        {
            return changeThreshold;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetChangeThreshold(double a)
        {
            changeThreshold = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int GetMaxIterations()
        {
            return maxIterations;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetMaxIterations(int a)
        {
            // Zero means no iteration limit.
            if (a == 0)
            {
                maxIterations = int.MaxValue;
                return;
            }

            maxIterations = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public TimeSpan GetMaxDuration()
        {
            return maxDuration;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetMaxDuration(TimeSpan a)
        {
            maxDuration = a;
        }

        /// <summary>
        /// Progress is the largest of three measures: movement, iterations and time. The result is
        /// clamped to the range 0 to 0.9999999, so exactly 1 is reported only once IsFinished
        /// holds.
        /// </summary>
        public double GetProgress(ForceContext a)
        {
            if (IsFinished(a))
            {
                return 1;
            }

            double b = 1 - movementThreshold;
            // Maps movement linearly so that an average of 1 gives 0 and the threshold gives 1.
            // With a threshold of 0.05 and an average of 0.525, progress is 1 - 0.475 / 0.95 =
            // 0.5.
            double h = 1 - (a.GetState().GetAverageMovement() - movementThreshold) / b;
            double c = 0;
            if (maxIterations > 0 && maxIterations < int.MaxValue)
            {
                c = (double) a.GetIteration() / (double) maxIterations;
            }

            double d = Math.Max(h, c);
            double e = 0;
            if (maxDuration < TimeSpan.MaxValue)
            {
                // Requires the layouter to be an InteractiveForceLayouter. The same cast in
                // IsFinished throws for any other layouter once the graph has two or more nodes.
                e = ((InteractiveForceLayouter) a.GetLayouter()).GetElapsed().TotalMilliseconds / maxDuration.TotalMilliseconds;
            }

            d = Math.Max(d, e);
            if (d < 0)
            {
                d = 0;
            }

            if (d > 1)
            {
                d = 0.9999999;
            }

            return d;
        }

        public bool IsFinished(ForceContext a)
        {
            // Movement alone is not enough: the change in movement must also be small, so the run
            // does not stop during a brief lull.
            return a.GetState().GetGraph().Nodes.Count < 2 || ((InteractiveForceLayouter) a.GetLayouter()).GetElapsed() > maxDuration || a.GetIteration() >= maxIterations || a.GetState().GetAverageMovement() < movementThreshold && a.GetState().GetMovementChange() < changeThreshold;
        }
    }
}
