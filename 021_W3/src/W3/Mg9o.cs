/*
 * Searches for node position swaps within groups of nodes, under a time limit. ApplyLayoutImpl
 * starts a timer and calls Optimize. Optimize computes each node's bounds relative to its center,
 * collects swap groups keyed by parent and group id, and builds one SwapAnnealingOptimizer. That
 * optimizer's swap filter combines an allowed-area check with a minimum-edge-length check. The
 * groups are then optimized either all together under the total time limit, or one at a time with
 * unrelated nodes hidden and each group given a cumulative share of that limit. The start time
 * recorded by StartTimer is shared state read by every time check, so it must be set before
 * Optimize runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;

namespace W3
{
    internal class Mg9o: zaldaNia.Layout.LayoutStageBase
    {
        #region Properties

        /// <summary>
        /// If this setting is <see langword="true" />, the layout temporarily hides the nodes that are not related to the
        /// currently processed group of nodes and handles one group after the other.
        /// <para>
        /// The default value is <see langword="false" />.
        /// </para>
        /// </summary>
        /// <value>
        /// Whether it is allowed to leave items out temporarily.
        /// </value>
        public bool Ig9q()
        {
            return hideUnrelatedItems;
        }

        /// <summary>
        /// If this setting is <see langword="true" />, the layout temporarily hides the nodes that are not related to the
        /// currently processed group of nodes and handles one group after the other.
        /// <para>
        /// The default value is <see langword="false" />.
        /// </para>
        /// </summary>
        /// <value>
        /// Whether it is allowed to leave items out temporarily.
        /// </value>
        public void wg9k(bool value)
        {
            hideUnrelatedItems = value;
        }

        /// <summary>
        /// Time limit in milliseconds, since IsTimeExceeded and IsStepAllowed compare it with
        /// elapsed milliseconds; the default is 1000.
        /// </summary>
        public double xg9V()
        {
            return maximumDuration;
        }

        /// <summary>
        /// Read anew at every time check, so the value in effect during a run is the one the checks
        /// see.
        /// </summary>
        public void Ig9p(double value)
        {
            maximumDuration = value;
        }

        /// <summary>
        /// Passed to the optimizer as MaxIterations when it is created in CreateOptimizer; the
        /// default is int.MaxValue.
        /// </summary>
        internal int zg9f()
        {
            return iterationLimit;
        }

        internal void xg90(int value)
        {
            iterationLimit = value;
        }

        /// <summary>
        /// Scorer handed to the optimizer in CreateOptimizer; it is read once per run, so a change
        /// takes effect on the next layout.
        /// </summary>
        public TabularSwapScorer dg9s()
        {
            return style;
        }

        public void tg96(TabularSwapScorer value)
        {
            style = value;
        }

        /// <summary>
        /// When true, GetRelativeNodeBounds grows each node's bounds to enclose its labels, which
        /// enlarges both the overlap test and the allowed-area check.
        /// </summary>
        public bool Mg9C()
        {
            return considerNodeLabels;
        }

        public void Xg94(bool value)
        {
            considerNodeLabels = value;
        }

        #endregion

        #region Internal Fields

        /// <summary>
        /// Per-node flag; CollectGroups keeps nodes mapped to true out of every swap group,
        /// alongside group nodes and nodes that overlap others.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        public static readonly zaldaNia.Layout.Graph.NodeDataKey<bool> zgcy = bXdP.GXWX;

        // the data to group nodes
        [zaldaNia.Annotations.NotNull]
        public static readonly zaldaNia.Layout.Graph.NodeDataKey<object> WgcN = bXdP.jXW5;

        // the minimum distance to be kept between the end nodes of an edge
        [zaldaNia.Annotations.NotNull]
        public static readonly zaldaNia.Layout.Graph.EdgeDataKey<double> fgcL = bXdP.FXWy;
        #endregion

        #region Private Fields

        /// <summary>
        /// Seeded with a constant, so a new instance starts from the same random sequence; the
        /// instance is reused across runs, so repeated layouts continue that sequence.
        /// </summary>
        private readonly RandomSource randomSource = new RandomSource(42L);

        private double maximumDuration = 1000;

        private int iterationLimit = int.MaxValue;

        private bool hideUnrelatedItems;

        private bool considerNodeLabels;

        private TabularSwapScorer style = new LevelDistanceCost(false, SwapObjective.qg9O | SwapObjective.qg9r, 1, 1);

        /// <summary>
        /// Set by StartTimer at the start of each ApplyLayoutImpl; every elapsed-time check
        /// measures from it.
        /// </summary>
        private DateTime startTime;
        #endregion

        #region Methods

        public Mg9o() : base(null)
        {
        }

        private void StartTimer()
        {
            startTime = TimeLimitClock.Start();
        }

        /// <summary>
        /// True once the whole limit has passed; used when all groups are optimized together.
        /// </summary>
        private bool IsTimeExceeded()
        {
            return TimeLimitClock.ElapsedMilliseconds(startTime) > xg9V();
        }

        /// <summary>
        /// Gives step i a cumulative deadline of (step + 1) / stepCount of the time limit, so time
        /// left unused by earlier groups carries over. Example: a limit of 1000 ms, 4 groups and
        /// step 1 give 1000 / 4 * 2 = 500 ms. It returns false past that deadline or once the abort
        /// controller reports a stop.
        /// </summary>
        private bool IsStepAllowed(int step, int stepCount, zaldaNia.Layout.Graph.LayoutAbortController abortController)
        {
            long elapsedMilliseconds = TimeLimitClock.ElapsedMilliseconds(startTime);
            double stepLimit = xg9V() / stepCount * (step + 1);
            if (elapsedMilliseconds > stepLimit || abortController.Check())
            {
                return false;
            }
            return true;
        }
        #endregion

        #region LayoutStageBase Members

        /// <summary>
        /// Performs the actual layout on the specified graph.
        /// </summary>
        /// <param name="graph">The graph.</param>
        /// <remarks>
        /// This method is expected to alter the position information of the nodes and the ports of
        /// all nodes and edges in the specified graph.
        /// </remarks>
        protected override void ApplyLayoutImpl(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            // Fewer than two nodes leave nothing to swap; the method exits before any edge is
            // touched or the timer starts.
            if (graph.Nodes.Count <= 1 || graph.Edges.Count == 0)
            {
                return;
            }

            // Done before StartTimer, so this pass does not count against the time budget.
            foreach (var edge in graph.Edges)
            {
                edge.ResetPath(true);
            }

            // Must precede Optimize, because every time check there reads startTime.
            StartTimer();

            var layoutAbortController = graph.Context.LayoutAbortController;

            Optimize(graph, layoutAbortController);
        }
        #endregion

        #region Overlap removal stuff

        /// <summary>
        /// One optimizer serves all groups, and its swap filter is built once from the full group
        /// list. The allowed areas therefore reflect all groups even when they are processed one by
        /// one.
        /// </summary>
        private SwapAnnealingOptimizer CreateOptimizer(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Geometry.RectD[] nodeBounds, List<List<zaldaNia.Layout.Graph.Node>> groups)
        {
            var swapValidator = CreateSwapValidator(graph, nodeBounds, groups);

            // create layout
            var optimizer = new SwapAnnealingOptimizer(graph, randomSource, dg9s());
            optimizer.SwapFilter = swapValidator;
            optimizer.MaxIterations = zg9f();
            return optimizer;
        }

        /// <summary>
        /// The validators read this array by node.Index, so it must follow the order of
        /// graph.Nodes.
        /// </summary>
        private zaldaNia.Geometry.RectD[] GetNodeBounds(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            return graph.Nodes.Select(node => GetRelativeNodeBounds(graph, node)).ToArray();
        }

        private zaldaNia.Geometry.RectD GetRelativeNodeBounds(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node node)
        {
            var rectD = NodeMarginSupport.GetBoundsWithMargins(graph, node);
            if (Mg9C())
            {
                foreach (var label in node.Labels)
                {
                    rectD = zaldaNia.Geometry.RectD.Add(rectD, label.Layout.GetBounds());
                }
            }
            // Translating by the negated center makes the rectangle relative to the node's center.
            // Example: center (100, 50) and bounds (80, 40, 40, 20) give (-20, -10, 40, 20).
            return rectD.GetTranslated(-GetCenter(node));
        }

        /// <summary>
        /// Builds, for each non-group node, the center-relative area its bounds may occupy. Group
        /// nodes contribute fixed border strips and label boxes, leaf nodes contribute their
        /// absolute bounds, and array maps each leaf's node index to its slot in that list. Entries
        /// for group nodes in the result stay at their default.
        /// </summary>
        private static zaldaNia.Geometry.RectD[] CalculateAllowedAreas(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Geometry.RectD[] nodeBounds, List<List<zaldaNia.Layout.Graph.Node>> groups)
        {
            var groupingView = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);
            var array = new int[graph.Nodes.Count];
            var list = new List<zaldaNia.Geometry.RectD>();
            var mapper = graph.Context.GetItemData<zaldaNia.Geometry.InsetsD?>(zaldaNia.Layout.LayoutKeys.GroupNodePaddingDataKey) ?? zaldaNia.Utils.Mappers.FromConstant<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.InsetsD?>(null);
            foreach (var node in graph.Nodes)
            {
                if (groupingView.HasChildren(node))
                {
                    var rectD = nodeBounds[node.Index].GetTranslated(GetCenter(node));
                    // A node without padding data uses empty insets, so its inner box equals its
                    // layout box.
                    var insetsD = mapper[node] ?? zaldaNia.Geometry.InsetsD.Empty;
                    zaldaNia.Geometry.RectD rectD2 = new zaldaNia.Geometry.RectD(node.Layout.TopLeft, node.Layout.Size).GetReduced(insetsD);
                    // Top, bottom, left and right strips lie between the outer box (bounds with
                    // margins, made absolute) and the padded inner box. Example: outer Y 0 and
                    // inner Y 20 give a top strip 20 high.
                    list.Add(new zaldaNia.Geometry.RectD(rectD.X, rectD.Y, rectD.Width, rectD2.Y - rectD.Y));
                    list.Add(new zaldaNia.Geometry.RectD(rectD.X, rectD2.GetMaxY(), rectD.Width, rectD.GetMaxY() - rectD2.GetMaxY()));
                    list.Add(new zaldaNia.Geometry.RectD(rectD.X, rectD.Y, rectD2.X - rectD.X, rectD.Height));
                    list.Add(new zaldaNia.Geometry.RectD(rectD2.GetMaxX(), rectD.Y, rectD.GetMaxX() - rectD2.GetMaxX(), rectD.Height));
                    foreach (var label in node.Labels)
                    {
                        list.Add(label.Layout.GetBounds());
                    }
                }
                else
                {
                    array[node.Index] = list.Count;
                    list.Add(nodeBounds[node.Index].GetTranslated(GetCenter(node)));
                }
            }
            // array2 keeps every rectangle as it is; array3 starts as a copy in which each grouped
            // leaf's slot is then replaced by a larger target box.
            var array2 = list.ToArray();
            var array3 = new zaldaNia.Geometry.RectD[list.Count];
            array2.CopyTo(array3, 0);
            // Each leaf's target is the union of its group's relative bounds moved to the leaf's
            // center, so it can hold any member of that group centered there. Leaves outside every
            // group keep their own bounds.
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    var mutableRectangle = new zaldaNia.Geometry.MutableRectangle();
                    foreach (var groupMember in group)
                    {
                        zaldaNia.Geometry.RectangleExtensions.Add(mutableRectangle, nodeBounds[groupMember.Index]);
                    }
                    var rectD3 = mutableRectangle.ToRectD();
                    foreach (var node3 in group)
                    {
                        if (!groupingView.HasChildren(node3))
                        {
                            var num = array[node3.Index];
                            array3[num] = rectD3.GetTranslated(GetCenter(node3));
                        }
                    }
                }
            }
            else
            {
                // Without a group list, every leaf gets the union over all nodes, group nodes
                // included.
                var mutableRectangle2 = new zaldaNia.Geometry.MutableRectangle();
                foreach (var node4 in graph.Nodes)
                {
                    zaldaNia.Geometry.RectangleExtensions.Add(mutableRectangle2, nodeBounds[node4.Index]);
                }
                var rectD4 = mutableRectangle2.ToRectD();
                foreach (var node5 in graph.Nodes)
                {
                    if (!groupingView.HasChildren(node5))
                    {
                        var num2 = array[node5.Index];
                        array3[num2] = rectD4.GetTranslated(GetCenter(node5));
                    }
                }
            }
            // Sgcm.ygcE receives the fixed rectangles and the target boxes; its result is read at
            // the same slots as those arrays.
            var array4 = Sgcm.ygcE(array2, array3);
            var array5 = new zaldaNia.Geometry.RectD[graph.Nodes.Count];
            foreach (var node6 in graph.Nodes)
            {
                if (!groupingView.HasChildren(node6))
                {
                    var num3 = array[node6.Index];
                    // Converted back to center-relative coordinates, so it compares directly with
                    // nodeBounds in CreateAreaValidator.
                    array5[node6.Index] = array4[num3].GetTranslated(-GetCenter(node6));
                }
            }
            return array5;
        }

        private static zaldaNia.Geometry.PointD GetCenter(zaldaNia.Layout.Graph.Node node)
        {
            return node.Layout.Center;
        }

        /// <summary>
        /// Group nodes are never swapped, nor are nodes the excluded mapper flags.
        /// </summary>
        private static bool IsMovable(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.LayoutGraphGrouping grouping, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> excluded)
        {
            return !grouping.HasChildren(node) && !excluded[node];
        }

        private List<List<zaldaNia.Layout.Graph.Node>> GetGroups(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Geometry.RectD[] nodeBounds)
        {
            // Without group data, every node gets the same id, so CollectGroups forms one group
            // per parent.
            var mapper = graph.Context.GetItemData<object>(WgcN) ?? zaldaNia.Utils.Mappers.FromConstant<zaldaNia.Layout.Graph.Node, object>("single-group");
            return CollectGroups(graph, nodeBounds, mapper);
        }

        private void Optimize(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.LayoutAbortController abortController)
        {
            var rectDs = GetNodeBounds(graph);
            var groups = GetGroups(graph, rectDs);
            // No group has two movable nodes, so there is nothing to swap.
            if (groups.Count == 0)
            {
                return;
            }
            var optimizer = CreateOptimizer(graph, rectDs, groups);
            if (Ig9q())
            {
                // UnhideAll runs after each group, so every pass hides nodes starting from the
                // full graph.
                var hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);

                for (var i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    // The lambda captures the loop variable i; it is only called inside Optimize
                    // during this same iteration, so it sees the current step. The optimizer stops
                    // once the function returns true, so it gets the negated step check.
                    var subProcessIsAllowed = new Func<bool>(() => !IsStepAllowed(i, groups.Count, abortController));
                    HideUnrelatedNodes(graph, hider, group);
                    // Only the current group is passed on each pass, and the hider keeps just its
                    // members and their neighbors visible.
                    optimizer.Optimize(new List<List<zaldaNia.Layout.Graph.Node>> { group }, 5, 5, 5, subProcessIsAllowed);
                    hider.UnhideAll();
                }
            }
            else
            {
                // Returns true when the run must stop: once the whole time limit has passed, or
                // otherwise when the abort controller reports a stop.
                var subProcessIsAllowed2 = new Func<bool>(() =>
                {
                    if (!IsTimeExceeded())
                    {
                        return abortController.Check();
                    }
                    return true;
                });
                // All groups go into one call, so the single deadline covers them together.
                optimizer.Optimize(groups, 5, 5, 5, subProcessIsAllowed2);
            }
        }

        /// <summary>
        /// A swap passes only if both checks accept it; the area check runs first, and &amp;&amp;
        /// skips the distance check when it fails.
        /// </summary>
        private System.Func<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node, int[], bool> CreateSwapValidator(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Geometry.RectD[] nodeBounds, List<List<zaldaNia.Layout.Graph.Node>> groups)
        {
            var positionPreserver = CreateDistanceValidator(graph);
            var noOverlaps = CreateAreaValidator(graph, nodeBounds, groups);
            return (n1, n2, nodeToPosition) => noOverlaps(n1, n2, nodeToPosition) && positionPreserver(n1, n2, nodeToPosition);
        }

        /// <summary>
        /// Allowed areas are computed once here. The lambda requires each node's own relative
        /// bounds to fit inside the area looked up for it.
        /// </summary>
        private System.Func<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node, int[], bool> CreateAreaValidator(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Geometry.RectD[] nodeBounds, List<List<zaldaNia.Layout.Graph.Node>> groups)
        {
            var allowedAreas = CalculateAllowedAreas(graph, nodeBounds, groups);
            return (n1, n2, nodeToPoint) =>
            {
                // Entries of nodeToPoint are used as node indices into allowedAreas, so n1 is
                // tested against the allowed area of the node index stored for it.
                var num = nodeToPoint[n1.Index];
                var num2 = nodeToPoint[n2.Index];
                var rect = nodeBounds[n1.Index];
                var rect2 = nodeBounds[n2.Index];
                var rect3 = allowedAreas[num];
                var rect4 = allowedAreas[num2];
                return rect3.Contains(rect, 0d) && rect4.Contains(rect2, 0d);
            };
        }

        // if edge distances are available then keep at least the minimum distance
        private System.Func<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node, int[], bool> CreateDistanceValidator(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            var idealDistances = graph.Context.GetItemData<double>(fgcL);
            // Without this data key, every swap passes the distance check.
            if (idealDistances == null)
            {
                return (n1, n2, nodeToPosition) => true;
            }
            // The minimum is taken with the current length, so an edge already shorter than its
            // ideal distance only has to stay no shorter than it is now. Example: ideal 50 and
            // current 30 give a minimum of 30, and a later length of 25 rejects the swap.
            var edgeMinLengths = graph.Edges.Select(edge => Math.Min(idealDistances[edge], GetEdgeLength(edge))).ToArray();
            return (n1, n2, nodeToPosition) =>
            {
                // Lengths come from the nodes' layout centers at call time, not from
                // nodeToPosition, and only edges at n1 or n2 are checked.
                foreach (var edge in n1.Edges)
                {
                    if (GetEdgeLength(edge) < edgeMinLengths[edge.Index])
                    {
                        return false;
                    }
                }
                foreach (var edge2 in n2.Edges)
                {
                    if (GetEdgeLength(edge2) < edgeMinLengths[edge2.Index])
                    {
                        return false;
                    }
                }
                return true;
            };
        }

        /// <summary>
        /// Center-to-center distance, ignoring node size and any bends.
        /// </summary>
        private double GetEdgeLength(zaldaNia.Layout.Graph.Edge edge)
        {
            return edge.Source.Layout.Center.DistanceTo(edge.Target.Layout.Center);
        }

        /// <summary>
        /// Keeps the group's members and every node joined to them by an edge, and hides all
        /// others; the dictionary serves only as a set.
        /// </summary>
        private void HideUnrelatedNodes(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.LayoutGraphHider hider, List<zaldaNia.Layout.Graph.Node> group)
        {
            var dictionary = new Dictionary<zaldaNia.Layout.Graph.Node, bool>();
            foreach (var node in group)
            {
                dictionary[node] = true;
                foreach (var item in node.Edges)
                {
                    dictionary[item.Source] = true;
                    dictionary[item.Target] = true;
                }
            }
            foreach (var node2 in graph.Nodes.Where(node => !dictionary.ContainsKey(node)))
            {
                hider.Hide(node2);
            }
        }

        private List<List<zaldaNia.Layout.Graph.Node>> CollectGroups(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Geometry.RectD[] nodeBounds, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, object> groupIds)
        {
            var list = new List<List<zaldaNia.Layout.Graph.Node>>();
            var groupingView = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);
            var hashtable = new Dictionary<string, List<zaldaNia.Layout.Graph.Node>>();
            var excludedNodes = graph.Context.GetItemData<bool>(zgcy) ?? zaldaNia.Utils.Mappers.FromConstant<zaldaNia.Layout.Graph.Node, bool>(false);
            var overlappingNodes = FindOverlappingNodes(graph, nodeBounds);
            // Combines explicit exclusion with overlap, so a node that overlaps another at the
            // start is never moved.
            var mapper = zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Node, bool>(node => excludedNodes[node] || overlappingNodes[node], null);
            foreach (var node in graph.Nodes)
            {
                // Nodes with a null id, group nodes, and excluded or overlapping nodes are
                // skipped.
                var obj = groupIds[node];
                if (obj != null && IsMovable(node, groupingView, mapper))
                {
                    // The key joins parent and id, so equal ids under different parents form
                    // separate groups.
                    var text = groupingView.GetParent(node) + ";" + obj + ";";
                    if (!hashtable.ContainsKey(text))
                    {
                        var item = new List<zaldaNia.Layout.Graph.Node>();
                        list.Add(item);
                        hashtable[text] = item;
                    }
                    hashtable[text].Add(node);
                }
            }
            // Singleton groups are dropped because a swap needs two nodes. The rest are ordered by
            // size, smallest first; OrderBy keeps first-seen order among groups of equal size.
            return (from g in list
                    where g.Count > 1
                    select g).OrderBy(group => group.Count).ToList();
        }

        /// <summary>
        /// Marks every non-group node whose absolute bounds overlap another node's bounds.
        /// </summary>
        private static zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> FindOverlappingNodes(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Geometry.RectD[] nodeBounds)
        {
            var mapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
            var planeObjects = new zaldaNia.Utils.YList<NodeBoundsObject>(graph.Nodes.Where(n => !graph.IsGroupNode(n)).Select(n => new NodeBoundsObject(n, nodeBounds[n.Index].GetTranslated(GetCenter(n)))));
            OverlapSweep.ReportOverlaps<NodeBoundsObject>(planeObjects, new OverlapMarker(mapper));
            return mapper;
        }

        /// <summary>
        /// Pairs a node with its absolute bounds, so the overlap callback can map a reported
        /// rectangle back to its node.
        /// </summary>
        private sealed class NodeBoundsObject : zaldaNia.Geometry.IPlaneObject
        {
            private readonly zaldaNia.Layout.Graph.Node node;

            private readonly zaldaNia.Geometry.RectD bounds;

            public NodeBoundsObject(zaldaNia.Layout.Graph.Node node, zaldaNia.Geometry.RectD bounds)
            {
                this.node = node;
                this.bounds = bounds;
            }

            public zaldaNia.Layout.Graph.Node GetNode()
            {
                return node;
            }

            public zaldaNia.Geometry.RectD Bounds => bounds;
        }

        /// <summary>
        /// Sets both nodes of each reported pair in the shared mapper; a node reported several
        /// times simply stays true.
        /// </summary>
        private sealed class OverlapMarker : OverlapSweep.IOverlapHandler
        {
            private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> overlapping;

            public OverlapMarker(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> overlapping)
            {
                this.overlapping = overlapping;
            }

            /// <summary>
            /// The casts rely on FindOverlappingNodes passing only NodeBoundsObject instances to
            /// the sweep.
            /// </summary>
            public void OnOverlap(object a, object b)
            {
                overlapping[((NodeBoundsObject)a).GetNode()] = true;
                overlapping[((NodeBoundsObject)b).GetNode()] = true;
            }
        }
        #endregion
    }
}
