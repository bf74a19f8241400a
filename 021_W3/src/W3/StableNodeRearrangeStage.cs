using System;
using System.Collections.Generic;
using System.Linq;

using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Partial;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Layout stage that, after the core layout, moves stable nodes that sit too close to others
    /// using a partial layout within the remaining time.
    /// </summary>
    internal class StableNodeRearrangeStage : LayoutStageBase
    {
        private double nodeDistance;
        private TimeSpan maximumDuration;
        private DateTime startTime;
        private RearrangeScope mode;
        public static readonly NodeDataKey<bool> pgEt = bXdP.HXg3;

        // creates a stage that rearranges stable nodes
        // which are too close to other nodes
        public StableNodeRearrangeStage(ILayoutAlgorithm a) : base(a)
        {
        }

        // factory method that improves code readability
        internal static StableNodeRearrangeStage CgES(ILayoutAlgorithm a, double b, TimeSpan c, RearrangeScope d, DateTime e)
        {
            // All settings are set before use, since ApplyLayoutImpl reads them.
            var stage = new StableNodeRearrangeStage(a);
            stage.BgEw(b);
            stage.wgEv(c);
            stage.ogE9(d);
            stage.jgEK(e);
            return stage;
        }

        public double YgEj()
        {
            return nodeDistance;
        }

        public void BgEw(double a)
        {
            nodeDistance = a;
        }

        public TimeSpan JgET()
        {
            return maximumDuration;
        }

        public void wgEv(TimeSpan a)
        {
            maximumDuration = a;
        }


        public DateTime GgEH()
        {
            return startTime;
        }

        public void jgEK(DateTime a)
        {
            startTime = a;
        }

        public RearrangeScope IgEa()
        {
            return mode;
        }

        public void ogE9(RearrangeScope a)
        {
            mode = a;
        }

        // determines whether there exist stable nodes, indicated by the data provider
        // at pgEt, whose enlarged bounds overlap those of another node, and marks them
        private bool MarkCrowdedStableNodes(LayoutGraph a, IMapper<Node, bool> b)
        {
            IMapper<Node, bool> stabilityProvider = a.Context.GetItemData<bool>(pgEt);
            var stc_nodeWrappers = new YList<IPlaneObject>();
            foreach (var node in a.Nodes)
            {
                // Every node is wrapped, including unstable ones, so overlaps between a stable and
                // an unstable node are found.
                stc_nodeWrappers.Add(new stc_NodeWrapper(this, node, stabilityProvider[node]));
            }
            
            var c = new stc_AssignFixedNodes(b);
            OverlapSweep.ReportOverlaps<IPlaneObject>(stc_nodeWrappers, c);
            return c.HasMarkedNodes();
        }

        // rearranges the marked stable nodes with a partial layout within the remaining time
        protected override void ApplyLayoutImpl(LayoutGraph lg)
        {
            // The core layout runs first; the rearrangement only corrects its result.
            ApplyCoreLayout(lg);


            // Remaining budget is the maximum duration minus the time elapsed since the start.
            TimeSpan waitForStability = JgET() - TimeLimitClock.Elapsed(GgEH());
            // Skips when the mode is off, no stability data is present, or no time is left.
            if (IgEa() == RearrangeScope.agf5K || lg.Context.GetItemData<bool>(pgEt) == null || waitForStability <= TimeSpan.Zero)
            {
                return;
            }

            // The map marks the nodes that are placed by the partial layout.
            IMapper<Node, bool> fixedMap = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
            if (!MarkCrowdedStableNodes(lg, fixedMap))
            {
                return;
            }

            // keep these in mind
            lg.Context.AddItemData<bool>(PartialLayout.NodeScopeDataKey, fixedMap);
         

            LayoutGraphHider tmpSubgraphHider = new LayoutGraphHider(lg);

            // exclude all edges as they are not needed
            tmpSubgraphHider.HideEdges(lg.Edges);

            // hide grid because its layout data might interfere with the layout algo
            RestoreToken gridRestoreToken = lg.Context.HideItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            // Because PartialLayout does not support caching it is executed outside of any cache sequence
            // that the running layout might utilize. To workaround this we push a new layer to the layout
            // context. This ensures that we can cleanly reset the state of the layout context after the
            // PartialLayout has run.
            using (lg.Context.PushLayer(null))
            {

                // Arrange nodes
                new PartialLayout()
                {
                    StopDuration = waitForStability,
                    SubgraphPlacement = SubgraphPlacement.FromSketch,
                    MinimumNodeDistance = (int)Math.Ceiling(YgEj()),
                    ComponentAssignmentStrategy = ComponentAssignmentStrategy.Single,
                    EdgeRoutingStyle = RoutingStyle.StraightLine,
                    ConsiderNodeAlignment = false
                }.ApplyLayout(lg);
            }

            // restore
            gridRestoreToken.Restore();
            lg.Context.Remove<bool>(PartialLayout.NodeScopeDataKey);
            tmpSubgraphHider.UnhideAll();
        }

        // wrapper class which adds the stability flag to IPlaneObject
        // meaning we can use a plane subdivision;
        // its bounds are the node's bounds enlarged by half the node distance
        private sealed class stc_NodeWrapper : IPlaneObject
        {
            // bounds of wrapper
            private readonly RectD bounds;

            // indicates whether stable for a significant amount of time
            private readonly bool stable;

            // points to node
            private readonly Node node;

            private readonly StableNodeRearrangeStage owner;

            internal stc_NodeWrapper(StableNodeRearrangeStage a, Node b, bool c)
            {
                owner = a;
                node = b;
                bounds = getBounds(b.Layout.Bounds, owner.YgEj() * 0.5d);
                stable = c;
            }

            public RectD Bounds
            {
                get
                {
                    return bounds;
                }
            }


            public bool IsStable()
            {
                return stable;
            }

            public Node GetNode()
            {
                return node;
            }

            // makes every node look slightly larger
            private RectD getBounds(RectD a, double rho)
            {
                var da = a.GetTopLeft();
                // Grows by rho on each side; e.g. a node distance of 10 gives 5 per side, so two
                // wrappers touch exactly when the nodes are 10 apart.
                return new RectD(da.X - rho, da.Y - rho, a.Width + 2 * rho, a.Height + 2 * rho);
            }
        }
        
        // Marks each stable node whose enlarged bounds overlap
        // the enlarged bounds of another node
        private sealed class stc_AssignFixedNodes : OverlapSweep.IOverlapHandler
        {
            private bool markedAny;
            private readonly IMapper<Node, bool> markedNodes;
            internal stc_AssignFixedNodes(IMapper<Node, bool> a)
            {
                markedNodes = a;
            }

            public bool HasMarkedNodes()
            {
                return markedAny;
            }

            public void OnOverlap(object a, object b)
            {
                var node = (stc_NodeWrapper)a;
                var test = (stc_NodeWrapper)b;
                // Pairs whose enlarged bounds do not intersect are ignored.
                if (!RectangleOps.Overlaps(node.Bounds, test.Bounds))
                {
                    return;
                }
                // Only the stable members of an overlapping pair are marked; an unstable node is
                // never moved by this stage.
                if (node.IsStable())
                {
                    markedAny = true;
                    markedNodes[node.GetNode()] = true;
                }
                if (test.IsStable())
                {
                    markedAny = true;
                    markedNodes[test.GetNode()] = true;
                }
            }  
        }
    }
}
