/*
 * Places a tree of nodes by turning declarative constraints into a weighted constraint problem
 * that is solved group by group. Nodes must be added first. Each builder method then drops unknown
 * nodes, wraps the rest in a LayouterConstraint and attaches it to every node, but only when they
 * all share one parent. Solve reads the nodes' current bounds into NodeInfo records, hangs
 * parentless nodes under a private root and lays out each group bottom-up, expanding its
 * children's constraints into solver constraints sorted by priority. Finally ApplyLayout writes
 * bounds top-down and ApplyGridLayout updates the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class ConstraintLayouter
    {
        /// <summary>
        /// Synthetic top group. Initialize appends every parentless node to it, so top-level nodes
        /// are solved together as one group. It has no NodeInfo, and the code compares against it
        /// by reference to skip group resizing and bounds updates at this level.
        /// </summary>
        private readonly RootNode root;
        private double spacingX;
        private double spacingY;
        /// <summary>
        /// Keeps the NodeInfo records in the order the nodes were added. Solve initializes them in
        /// this order, and the overlap search scans this list.
        /// </summary>
        private readonly ArrayList<NodeInfo> nodeInfos;
        /// <summary>
        /// Maps each added node to its record. IsUnknown treats a null result from this lookup as a
        /// node that was never added, which is how the builder methods drop such nodes.
        /// </summary>
        private readonly DefaultingHashMap<IConstraintLayoutNode, NodeInfo> nodeInfoMap;
        /// <summary>
        /// Set by gXRA or sXRE, and the latest call replaces any earlier grid. When set, its
        /// constraints are added only while the root group is solved, and Solve writes the solved
        /// rows and columns back to the grid afterwards.
        /// </summary>
        private GridConstraint gridConstraint;
        /// <summary>
        /// Recreated with the same seed at the start of every Solve and used only by tXuK.
        /// Identical input therefore yields identical random axis choices.
        /// </summary>
        private SeededRandom random;
        /// <summary>
        /// Optional. When set, ResizeGroup calls it last, and its returned size replaces whatever
        /// width and height were computed for the group.
        /// </summary>
        private ISizeAdjuster groupSizeAdjuster;
        /// <summary>
        /// Passed to every OverlapCollector. A candidate pair is discarded when GNTb returns false,
        /// and a null filter keeps every pair.
        /// </summary>
        private IOverlapFilter overlapFilter;
        /// <summary>
        /// May be null. LayoutGroup checks it once before solving each group, and the same instance
        /// is handed to every Solver created.
        /// </summary>
        private readonly zaldaNia.Layout.Graph.LayoutAbortController abortController;
        /// <summary>
        /// Every Register method consults it at registration time, so setting it affects only
        /// constraints added afterwards. Constraints it rejects are never attached to any node and
        /// are never solved.
        /// </summary>
        private IGridCellFilter constraintFilter;
        /// <summary>
        /// Optional hook that LayoutGroup runs on each group's children after those children have
        /// been solved and before the group itself is solved.
        /// </summary>
        private IChildArranger childArranger;

        internal void nXRS(IOverlapFilter filter)
        {
            overlapFilter = filter;
        }

        /// <summary>
        /// LXux reads allowOverlaps. LXRa sets that flag directly, and CXRc sets it from its node
        /// selection. CXRw below controls a different flag, adjustGroupBounds.
        /// </summary>
        internal bool LXux()
        {
            return allowOverlaps;
        }

        /// <summary>
        /// adjustGroupBounds decides three things: whether groups are resized to their content in
        /// LayoutGroup, whether ApplyLayout writes bounds onto groups that have children, and
        /// whether ApplyLayout re-centres their content.
        /// </summary>
        internal void CXRw(bool value)
        {
            adjustGroupBounds = value;
        }

        public void vXRT(IGridCellFilter filter)
        {
            constraintFilter = filter;
        }

        internal IChildArranger LXRU()
        {
            return childArranger;
        }

        internal void YXRn(IChildArranger arranger)
        {
            childArranger = arranger;
        }

        /// <summary>
        /// The distance factor is clamped to 0..1, so scaled distances never grow beyond their full
        /// value.
        /// </summary>
        internal void sXRK(double value)
        {
            distanceFactor = Math.Min(Math.Max(value, 0d), 1d);
        }

        /// <summary>
        /// Spacing is used in two ways. It is halved to form the margin of each overlap box in
        /// SXuH, and it is added in full to the centre gap in tXuK. Both uses are scaled by
        /// distanceFactor.
        /// </summary>
        internal void xXu8(double x, double y)
        {
            spacingX = x;
            spacingY = y;
        }

        /// <summary>
        /// Sets allowOverlaps alone, without touching any node's overlapAllowed flag. CXRc sets
        /// both together, and whichever call comes last decides the flag.
        /// </summary>
        internal void LXRa(bool value)
        {
            allowOverlaps = value;
        }

        /// <summary>
        /// Adds the given nodes at once, with no abort controller.
        /// </summary>
        internal ConstraintLayouter(ArrayList<IConstraintLayoutNode> nodes) : this(nodes, null) {}
        internal ConstraintLayouter() : this((zaldaNia.Layout.Graph.LayoutAbortController)null) {}

        /// <summary>
        /// Chains to the base constructor first, so the collections exist before QXuP adds the
        /// nodes.
        /// </summary>
        internal ConstraintLayouter(ArrayList<IConstraintLayoutNode> nodes, zaldaNia.Layout.Graph.LayoutAbortController layoutAbortController) : this(layoutAbortController)
        {
            QXuP(nodes);
        }

        /// <summary>
        /// Defaults: overlaps allowed, full distances and group bounds adjusted. These initializers
        /// run before any constructor body, so every constructor starts from these values.
        /// </summary>
        private bool allowOverlaps = true;
        private double distanceFactor = 1d;
        private bool adjustGroupBounds = true;

        internal ConstraintLayouter(zaldaNia.Layout.Graph.LayoutAbortController layoutAbortController)
        {
            // Each layouter owns its own root, so separate layouters never share top-level groups.
            root = new RootNode();
            nodeInfos = new ArrayList<NodeInfo>();
            nodeInfoMap = new DefaultingHashMap<IConstraintLayoutNode, NodeInfo>();
            overlapFilter = null;
            abortController = layoutAbortController;
        }

        /// <summary>
        /// Each node gets a new NodeInfo, in list order. Adding the same node twice stores two
        /// records in nodeInfos, while the map keeps only the later one. Returns this, so calls can
        /// be chained.
        /// </summary>
        internal ConstraintLayouter QXuP<TNode>(ArrayList<TNode> nodes) where TNode : IConstraintLayoutNode
        {
            for (int i = 0; i < nodes.Size(); i++)
            {
                YXur((IConstraintLayoutNode)nodes.Get(i));
            }

            return this;
        }

        /// <summary>
        /// Must happen before any constraint that names the node is added. Constraints built
        /// earlier silently skip it as unknown.
        /// </summary>
        internal void YXur(IConstraintLayoutNode node)
        {
            AddNode(node);
        }

        /// <summary>
        /// Call after all nodes, constraints and options are set. Node bounds are read from the
        /// nodes at this point, so their current geometry is the starting layout. Nodes receive new
        /// bounds only inside this call.
        /// </summary>
        internal void Solve(BlockManager variableBlockManager = null)
        {
            // A fixed seed makes the random axis choice in tXuK reproducible from run to run.
            random = new SeededRandom(32342L);

            // Initialize attaches parentless nodes to the root and creates fresh x and y solver
            // variables at each node's current centre. It must therefore precede every step that
            // builds solver constraints.
            for (int i = 0; i < nodeInfos.Size(); i++)
            {
                nodeInfos.Get(i).Initialize(root);
            }

            // Group-level separations are registered before any group is solved, so LayoutGroup
            // finds them in the children's constraint lists.
            if (!allowOverlaps)
            {
                AddGroupOverlapConstraints();
            }

            // Apart from arranger runs, LayoutGroup changes only NodeInfo values. ApplyLayout then
            // turns the final centres and sizes into node bounds, parents before children.
            LayoutGroup(root, variableBlockManager);
            ApplyLayout(root);

            // Grid rows and columns are updated after the nodes, from the delimiter variables that
            // the root solve produced.
            if (gridConstraint != null)
            {
                ApplyGridLayout();
            }
        }

        /// <summary>
        /// For each pair of overlapping groups, the fixed children of both groups supply four
        /// extreme nodes. Index 0 holds the smallest left edge, 1 the smallest top, 2 the largest
        /// right edge and 3 the largest bottom. The start values ensure the first fixed node
        /// compared wins every slot.
        /// </summary>
        private void AddGroupOverlapConstraints()
        {
            ArrayList<IConstraintLayoutNode[]> overlappingGroups = FindOverlappingGroups();

            for (int i = 0; i < overlappingGroups.Size(); i++)
            {
                var pair = overlappingGroups.Get(i);
                // Each pair holds two group nodes, in the order the sweep reported them.
                var firstGroup = pair[0];
                var secondGroup = pair[1];
                var extremeNodes = new IConstraintLayoutNode[4];
                var extremeValues = new double[4];
                extremeValues[0] = double.MaxValue;
                extremeValues[1] = double.MaxValue;
                extremeValues[2] = double.MinValue;
                extremeValues[3] = double.MinValue;
                // The extreme values are shared across both calls, so the four extremes are taken
                // over the fixed nodes of both groups together.
                var firstFreeNodes = SplitFixedNodes(firstGroup.GetChildren(), extremeNodes, extremeValues);
                var secondFreeNodes = SplitFixedNodes(secondGroup.GetChildren(), extremeNodes, extremeValues);

                // If the leftmost and rightmost fixed nodes belong to different groups, the groups
                // are kept apart horizontally. Otherwise a vertical split is tried. When the same
                // group holds both extremes on both axes, no constraint is added.
                if (!ReferenceEquals(extremeNodes[0].GetParent(), extremeNodes[2].GetParent()))
                {
                    // Each separation stays inside one group, because the free list and the
                    // extreme node come from the same group. The left group's free children go
                    // before its leftmost fixed child, and the right group's free children go
                    // after its rightmost fixed child, which pushes each group's free content away
                    // from the other. Distance 0 lets them touch. An empty free list makes the
                    // call return without registering anything.
                    var leftFreeNodes = ReferenceEquals(extremeNodes[0].GetParent(), firstGroup) ? firstFreeNodes : secondFreeNodes;
                    var rightFreeNodes = ReferenceEquals(extremeNodes[0].GetParent(), firstGroup) ? secondFreeNodes : firstFreeNodes;
                    var leftmost = new ArrayList<IConstraintLayoutNode>();
                    leftmost.Append(extremeNodes[0]);
                    var rightmost = new ArrayList<IConstraintLayoutNode>();
                    rightmost.Append(extremeNodes[2]);
                    this.AddSeparationConstraint(leftFreeNodes, leftmost, ConstraintOrientation.Horizontal, 0d, ConstraintPriority.OPE);
                    this.AddSeparationConstraint(rightmost, rightFreeNodes, ConstraintOrientation.Horizontal, 0d, ConstraintPriority.OPE);
                }
                else if (!ReferenceEquals(extremeNodes[1].GetParent(), extremeNodes[3].GetParent()))
                {
                    // Same pattern on the vertical axis. Free children of the group holding the
                    // topmost fixed child go above that child, and the other group's free children
                    // go below its bottommost fixed child.
                    var topFreeNodes = ReferenceEquals(extremeNodes[1].GetParent(), firstGroup) ? firstFreeNodes : secondFreeNodes;
                    var bottomFreeNodes = ReferenceEquals(extremeNodes[1].GetParent(), firstGroup) ? secondFreeNodes : firstFreeNodes;
                    var topmost = new ArrayList<IConstraintLayoutNode>();
                    topmost.Append(extremeNodes[1]);
                    var bottommost = new ArrayList<IConstraintLayoutNode>();
                    bottommost.Append(extremeNodes[3]);
                    this.AddSeparationConstraint(topFreeNodes, topmost, ConstraintOrientation.Vertical, 0d, ConstraintPriority.OPE);
                    this.AddSeparationConstraint(bottommost, bottomFreeNodes, ConstraintOrientation.Vertical, 0d, ConstraintPriority.OPE);
                }
            }
        }

        /// <summary>
        /// Returns each overlapping pair of group content boxes as a two-element node array, in the
        /// order the sweep reports them.
        /// </summary>
        private ArrayList<IConstraintLayoutNode[]> FindOverlappingGroups()
        {
            var boxes = new YList<IPlaneObject>();
            // Must run before the boxes are built, because GroupContentBox.RequiresSeparation
            // reads the hasOverlappingContent flags set here. A pair is kept only if at least one
            // of its groups is marked.
            MarkGroupOverlaps(root);

            for (int i = 0; i < nodeInfos.Size(); i++)
            {
                var info = nodeInfos.Get(i);

                // Only groups that have fixed children get a content box for the overlap search.
                if (info.children.Size() > 0 && info.hasFixedChildren)
                {
                    boxes.Add(GroupContentBox.CreateForGroup(info, spacingX, spacingY, distanceFactor));
                }
            }

            var collector = new OverlapCollector(overlapFilter);
            OverlapSweep.ReportOverlaps(boxes, collector);

            return collector.GetPairs();
        }

        /// <summary>
        /// Post-order traversal: each child's subtree is marked before the child's flags are read.
        /// Marks therefore propagate from any depth up to every enclosing group below the root.
        /// </summary>
        private void MarkGroupOverlaps(IConstraintLayoutNode group)
        {
            var groupInfo = GetInfo(group);
            var children = group.GetChildren();

            for (int i = 0; i < children.Size(); i++)
            {
                var child = children.Get(i);
                MarkGroupOverlaps(child);

                if (!ReferenceEquals(group, root))
                {
                    var childInfo = GetInfo(child);

                    // A group is marked when any descendant has overlapping content or may not
                    // overlap. The root itself is never marked.
                    if (childInfo.hasOverlappingContent || !childInfo.overlapAllowed)
                    {
                        groupInfo.hasOverlappingContent = true;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the nodes into free ones, which are returned, and fixed ones, which only update
        /// the shared extreme arrays. Fixed status is judged by the node's own pNwK, not by
        /// NodeInfo.isFixed. Comparisons are strict, so on a tie the node seen first keeps the
        /// slot; the first group is scanned first and so wins ties. Example: fixed nodes spanning x
        /// 10..30 and 5..20 leave slot 0 with the second node (left 5) and slot 2 with the first
        /// (right 30).
        /// </summary>
        private ArrayList<IConstraintLayoutNode> SplitFixedNodes(ArrayList<IConstraintLayoutNode> nodes, IConstraintLayoutNode[] extremeNodes, double[] extremeValues)
        {
            var freeNodes = new ArrayList<IConstraintLayoutNode>();
            for (int i = 0; i < nodes.Size(); i++)
            {
                var node = nodes.Get(i);

                if (node.pNwK())
                {
                    var bounds = node.CNwD();
                    var left = bounds.X;
                    var right = bounds.X + bounds.Width;
                    var top = bounds.Y;
                    var bottom = bounds.Y + bounds.Height;

                    if (left < extremeValues[0])
                    {
                        extremeValues[0] = left;
                        extremeNodes[0] = node;
                    }

                    if (top < extremeValues[1])
                    {
                        extremeValues[1] = top;
                        extremeNodes[1] = node;
                    }

                    if (right > extremeValues[2])
                    {
                        extremeValues[2] = right;
                        extremeNodes[2] = node;
                    }

                    if (bottom > extremeValues[3])
                    {
                        extremeValues[3] = bottom;
                        extremeNodes[3] = node;
                    }
                }
                else
                {
                    freeNodes.Append(node);
                }
            }

            return freeNodes;
        }

        /// <summary>
        /// Recursive, children before the group itself. Example: for root → G → {a, b}, a and b are
        /// visited first and have nothing to solve. Then G's constraints are solved and G is
        /// resized. Only then does the root solve G among its siblings, using G's new size.
        /// </summary>
        private void LayoutGroup(IConstraintLayoutNode group, BlockManager variableBlockManager = null)
        {
            var children = group.GetChildren();

            // Children are laid out before their group, so group sizes are known when the parent's
            // constraints are built. Once the abort controller fires, no further groups are
            // solved.
            if (children.Size() > 0 && (abortController == null || !abortController.Check()))
            {
                // Depth-first: a child's whole subtree is solved and resized before the next child
                // is visited.
                for (int i = 0; i < children.Size(); i++)
                {
                    var child = children.Get(i);
                    LayoutGroup(child, variableBlockManager);
                }

                // Child centers are written to the nodes before the arranger runs and read back
                // after it. This way the arranger sees and changes the current solved positions.
                if (LXRU() != null)
                {
                    for (int i = 0; i < children.Size(); i++)
                    {
                        var child = children.Get(i);
                        var info = GetInfo(child);
                        // Centre and size become a top-left rectangle: centre 50 with width 20
                        // gives x = 40.
                        child.CNwj(new RectD(info.centerX - info.width / 2.0, info.centerY - info.height / 2.0, info.width, info.height));
                    }

                    // The arranger receives the live child list and may move the children through
                    // their bounds setter.
                    LXRU().Run(children);

                    for (int i = 0; i < children.Size(); i++)
                    {
                        var child = children.Get(i);
                        var info = GetInfo(child);
                        var bounds = child.CNwD();
                        info.centerX = bounds.X + bounds.Width / 2.0;
                        info.centerY = bounds.Y + bounds.Height / 2.0;
                    }
                }

                // Besides building the constraint, this marks the group as fixed and as having
                // fixed children when any child is fixed. ResizeGroup and ApplyLayout later read
                // those flags, so this call must come before them.
                var fixedPositionConstraint = CreateFixedPositionConstraint(group);
                var constraints = new ArrayList<Constraint>();
                // Grid constraints come first in the list, and they are added only while the root
                // group is being solved.
                AddGridConstraints(constraints, children, group);
                var groupConstraints = CollectConstraints(children, group);

                for (int i = 0; i < groupConstraints.Size(); i++)
                {
                    constraints.AppendAll(groupConstraints.Get(i).ENDR());
                }

                // Empty when no child is fixed. Its emptiness also decides below whether the
                // origin offset is applied.
                var fixedPositionConstraints = fixedPositionConstraint.ENDR();
                constraints.AppendAll(fixedPositionConstraints);
                // Every child's own x and y variables are included even when no constraint
                // mentions them, so unconstrained children are still part of the solve.
                var variables = CollectVariables(constraints, children);
                // Reorders this same list object in place before the solver receives it.
                SortByPriority(constraints);
                // A new solver is created for each group. When a block manager is given, every
                // group solved in this call shares it.
                var solver = new Solver(variables, constraints, abortController, 5, variableBlockManager);
                solver.SetSatisfyListener(new SolverCallback(this, children, solver, groupConstraints));
                // The solver invokes the callback added above. Each call adds fresh non-overlap
                // constraints and lets grid constraints recentre their delimiters.
                solver.Solve();
                // Fixed-position constraints tie each fixed child to the heavy originX/originY
                // variables. The solver may still move the origin a little, so the whole result is
                // shifted back by the origin's solved value. Example: if originX ends at 3 and a
                // fixed node's x at 103, the node's center becomes 100, its requested position.
                // With no fixed children the offset is 0.
                var offsetX = !fixedPositionConstraints.IsEmpty() ? -fixedPositionConstraint.originX.GetPosition() : 0.0;
                var offsetY = !fixedPositionConstraints.IsEmpty() ? -fixedPositionConstraint.originY.GetPosition() : 0.0;

                for (int i = 0; i < children.Size(); i++)
                {
                    var child = children.Get(i);
                    var info = GetInfo(child);
                    // The children's centres now hold their solved positions. The group's own
                    // centre is set later, by its parent's solve.
                    info.centerX = info.xVariable.GetPosition() + offsetX;
                    info.centerY = info.yVariable.GetPosition() + offsetY;
                }

                // Resizing uses the centres just solved. With adjustGroupBounds off, the group
                // keeps its initial size.
                if (!ReferenceEquals(group, root) && adjustGroupBounds)
                {
                    ResizeGroup(group, children);
                }
            }
            else if (children.Size() > 0 && !ReferenceEquals(group, root) && adjustGroupBounds)
            {
                ResizeGroup(group, children);
            }

            // Every non-root group, leaves included, refreshes its outer box here. Parents read
            // these boxes through GetGroupBounds, and HierarchicalSeparationConstraint reads them
            // through GetContentCenter.
            if (!ReferenceEquals(group, root))
            {
                UpdateGroupBounds(group, children);
            }
        }

        /// <summary>
        /// Children with MNw8 set are never treated as fixed. For the root, GetInfo returns null
        /// because the root was never added, so no flags are set there.
        /// </summary>
        private FixedPositionConstraint CreateFixedPositionConstraint(IConstraintLayoutNode group)
        {
            var fixedNodes = new ArrayList<IConstraintLayoutNode>();
            var children = group.GetChildren();
            var groupInfo = GetInfo(group);

            for (int i = 0; i < children.Size(); i++)
            {
                var child = children.Get(i);
                var childInfo = GetInfo(child);

                // Only children whose NodeInfo.isFixed is set are pinned. Initialize copies that
                // flag from pNwK.
                if (!child.MNw8() && childInfo.isFixed)
                {
                    if (groupInfo != null)
                    {
                        // Marking isFixed here also makes the group count as a fixed child when
                        // its parent is solved, so fixed status propagates up one level per group
                        // solve.
                        groupInfo.isFixed = true;
                        groupInfo.hasFixedChildren = true;
                    }

                    fixedNodes.Append(child);
                }
            }

            return new FixedPositionConstraint(this, fixedNodes);
        }

        /// <summary>
        /// Also records the root's children as the grid's node list. GridConstraint.ENDR reads that
        /// list when it ties nodes to cells.
        /// </summary>
        private void AddGridConstraints(ArrayList<Constraint> constraints, ArrayList<IConstraintLayoutNode> nodes, IConstraintLayoutNode group)
        {
            if (!ReferenceEquals(group, root) || gridConstraint == null)
            {
                return;
            }

            for (int i = 0; i < nodes.Size(); i++)
            {
                var node = nodes.Get(i);
                CheckCellAssignment(node, gridConstraint.cellMapper);
            }

            gridConstraint.nodes = nodes;
            constraints.AppendAll(gridConstraint.ENDR());
        }

        /// <summary>
        /// Each root-level node that has children is checked against the cell mapper before the
        /// grid constraints are built. A violation throws ArgumentException, which propagates out
        /// of Solve.
        /// </summary>
        private void CheckCellAssignment(IConstraintLayoutNode node, IMapper<IConstraintLayoutNode, LayoutGrid.CellDescriptor> cellMapper)
        {
            // Leaf nodes are not checked, so they may span several cells.
            if (node.GetChildren().Size() <= 0)
            {
                return;
            }

            var cellDescriptor = cellMapper[node];

            // A group node may occupy at most one cell. A null or empty cell list is accepted.
            if (cellDescriptor != null && !CollectionUtil.IsEmpty<LayoutGrid.Cell>(cellDescriptor.Cells) && Enumerable.Count<LayoutGrid.Cell>(cellDescriptor.Cells) > 1)
            {
                throw new ArgumentException("A group node may not span multiple cells.");
            }

            if (node.GetParent() == null)
            {
                return;
            }

            var otherCellDescriptor = cellMapper[node];

            if (ReferenceEquals(otherCellDescriptor, cellDescriptor))
            {
                return;
            }

            if (otherCellDescriptor.Equals(cellDescriptor))
            {
                return;
            }

            throw new ArgumentException("Nodes must be assigned to the same cell as their enclosing group nodes.");
        }

        /// <summary>
        /// A constraint is registered on every node it names, so siblings sharing one constraint
        /// would list it several times. The seen set keeps only the first occurrence, in order of
        /// first appearance. Only constraints in the children's lists count, so each constraint is
        /// solved when its nodes' common parent is laid out.
        /// </summary>
        private ArrayList<LayouterConstraint> CollectConstraints(ArrayList<IConstraintLayoutNode> nodes, IConstraintLayoutNode group)
        {
            var seen = new FYu<LayouterConstraint>();
            var result = new ArrayList<LayouterConstraint>();

            for (int i = 0; i < nodes.Size(); i++)
            {
                var node = nodes.Get(i);
                var nodeConstraints = GetInfo(node).constraints;

                for (int j = 0; j < nodeConstraints.Size(); j++)
                {
                    var constraint = nodeConstraints.Get(j);

                    // Each constraint is taken once even when several children share it. For
                    // groups where DNw9 is true, only relative-position constraints are kept.
                    if (!seen.JYr(constraint) && (!group.DNw9() || constraint is RelativePositionConstraint))
                    {
                        seen.hYP(constraint);
                        result.Append(constraint);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Variables from the constraints come first, including helper variables such as the
        /// fixed-position origin, band borders and midlines. The children's own variables follow.
        /// </summary>
        private ArrayList<Variable> CollectVariables(ArrayList<Constraint> constraints, ArrayList<IConstraintLayoutNode> nodes)
        {
            var seen = new HashSet<Variable>();
            var variables = new ArrayList<Variable>();

            for (int i = 0; i < constraints.Size(); i++)
            {
                var constraint = constraints.Get(i);

                // Add returns false for a variable already seen, so each variable appears once, in
                // first-seen order.
                if (seen.Add(constraint.GetLeft()))
                {
                    variables.Append(constraint.GetLeft());
                }

                if (seen.Add(constraint.GetRight()))
                {
                    variables.Append(constraint.GetRight());
                }
            }

            for (int j = 0; j < nodes.Size(); j++)
            {
                var node = nodes.Get(j);
                var info = GetInfo(node);

                if (seen.Add(info.xVariable))
                {
                    variables.Append(info.xVariable);
                }

                if (seen.Add(info.yVariable))
                {
                    variables.Append(info.yVariable);
                }
            }

            return variables;
        }

        /// <summary>
        /// Stable bucket sort by priority. The order is PPN (used by fixed positions), then uPL
        /// (alignment bounds and grid rows and columns), then every other priority, then JPA
        /// (non-overlap separations), then OPE. Order within a bucket is unchanged. Example: [OPE
        /// a, PPN b, gPm c, PPN d] becomes [b, d, c, a].
        /// </summary>
        private void SortByPriority(ArrayList<Constraint> constraints)
        {
            var fixedPositions = new ArrayList<Constraint>();
            var bounds = new ArrayList<Constraint>();
            var others = new ArrayList<Constraint>();
            var overlaps = new ArrayList<Constraint>();
            var separations = new ArrayList<Constraint>();

            for (int i = 0; i < constraints.Size(); i++)
            {
                var constraint = constraints.Get(i);

                switch (constraint.GetPriority())
                {
                    case ConstraintPriority.PPN:
                        fixedPositions.Append(constraint);

                        continue;

                    case ConstraintPriority.uPL:
                        bounds.Append(constraint);

                        continue;

                    case ConstraintPriority.JPA:
                        overlaps.Append(constraint);

                        continue;

                    case ConstraintPriority.OPE:
                        separations.Append(constraint);

                        continue;
                }

                others.Append(constraint);
            }

            // The list is cleared and refilled in place, because the caller passes this same list
            // object on to the solver.
            constraints.ClearAll();
            constraints.AppendAll(fixedPositions);
            constraints.AppendAll(bounds);
            constraints.AppendAll(others);
            constraints.AppendAll(overlaps);
            constraints.AppendAll(separations);
        }

        /// <summary>
        /// Reads each node's current solved position, not its stored centre, so it can run between
        /// solver rounds. Only nodes whose wNwP returned true when their record was created take
        /// part.
        /// </summary>
        internal ArrayList<IConstraintLayoutNode[]> SXuH(ArrayList<IConstraintLayoutNode> nodes)
        {
            var boxes = new YList<IPlaneObject>();

            for (int i = 0; i < nodes.Size(); i++)
            {
                var node = nodes.Get(i);
                var info = GetInfo(node);

                if (info.checkOverlaps)
                {
                    // Each box is grown by half the spacing on every side. Two boxes then touch
                    // exactly when their nodes are closer than the full spacing. Example: spacingX
                    // 10 adds 5 per side.
                    boxes.Add(NodeBox.Create(info, spacingX / 2.0, spacingY / 2.0, distanceFactor));
                }
            }

            var collector = new OverlapCollector(overlapFilter);
            OverlapSweep.ReportOverlaps(boxes, collector);

            return collector.GetPairs();
        }

        /// <summary>
        /// Builds one non-overlap constraint per overlapping pair, from the current solver
        /// positions. The four overlap values measure how far one node reaches past the other;
        /// firstLeftOverlap, for instance, is first's right edge minus second's left edge. Example:
        /// first spans 0..40 and second spans 30..80, so firstLeftOverlap = 10 and
        /// secondLeftOverlap = 80. The smaller value means first lies to the left.
        /// </summary>
        internal ArrayList<Constraint> tXuK(ArrayList<IConstraintLayoutNode[]> pairs)
        {
            var constraints = new ArrayList<Constraint>();

            for (int i = 0; i < pairs.Size(); i++)
            {
                var firstNode = pairs.Get(i)[0];
                var secondNode = pairs.Get(i)[1];
                // Both nodes come from the sweep over registered nodes, so both always have
                // records.
                var first = nodeInfoMap[firstNode];
                var second = nodeInfoMap[secondNode];
                var firstTop = first.yVariable.GetPosition() - first.TopExtent();
                var firstBottom = first.yVariable.GetPosition() + first.BottomExtent();
                var firstLeft = first.xVariable.GetPosition() - first.LeftExtent();
                var firstRight = first.xVariable.GetPosition() + first.RightExtent();
                var secondTop = second.yVariable.GetPosition() - second.TopExtent();
                var secondBottom = second.yVariable.GetPosition() + second.BottomExtent();
                var secondLeft = second.xVariable.GetPosition() - second.LeftExtent();
                var secondRight = second.xVariable.GetPosition() + second.RightExtent();
                var secondAboveOverlap = secondBottom - firstTop;
                var firstAboveOverlap = firstBottom - secondTop;
                var secondLeftOverlap = secondRight - firstLeft;
                var firstLeftOverlap = firstRight - secondLeft;
                // The gap is the sum of the two facing extents, chosen by which side each node
                // lies on. Example: first on the left with right extent 20 and second with left
                // extent 15 gives gapX = 35. Spacing is added to it and the sum is scaled by
                // distanceFactor.
                var gapX = firstLeftOverlap < secondLeftOverlap ? first.RightExtent() + second.LeftExtent() : first.LeftExtent() + second.RightExtent();
                var gapY = firstAboveOverlap < secondAboveOverlap ? first.BottomExtent() + second.TopExtent() : first.TopExtent() + second.BottomExtent();
                var flagCount = 0;
                // Nodes are pushed apart along the axis with the smaller overlap, so the smaller
                // move is tried first. Example: an x overlap of 5 and a y overlap of 30 give a
                // horizontal separation.
                var horizontal = Math.Min(firstLeftOverlap, secondLeftOverlap) < Math.Min(firstAboveOverlap, secondAboveOverlap);

                if (distanceFactor < 1d)
                {
                    if (horizontal)
                    {
                        flagCount += first.horizontalOverlapStart ? 1 : 0;
                        flagCount += first.horizontalOverlapEnd ? 1 : 0;
                        flagCount += second.horizontalOverlapStart ? 1 : 0;
                        flagCount += second.horizontalOverlapEnd ? 1 : 0;
                    }
                    else
                    {
                        flagCount += first.verticalOverlapStart ? 1 : 0;
                        flagCount += first.verticalOverlapEnd ? 1 : 0;
                        flagCount += second.verticalOverlapStart ? 1 : 0;
                        flagCount += second.verticalOverlapEnd ? 1 : 0;
                    }

                    // When more than two overlap flags are set on the chosen axis, the nodes are
                    // squeezed from several sides. The axis is then picked at random. The
                    // generator is seeded with a constant in Solve, so repeated runs give the same
                    // choice.
                    if (flagCount > 2)
                    {
                        horizontal = random.NEs();
                    }
                }

                // Example: gapX 35, spacingX 10 and distanceFactor 1 ask for 45 between the two
                // centres on the x axis.
                AddNonOverlapConstraint(constraints, first, second, firstAboveOverlap < secondAboveOverlap, firstLeftOverlap < secondLeftOverlap, horizontal, (gapX + spacingX) * distanceFactor, (gapY + spacingY) * distanceFactor);
            }

            return constraints;
        }

        /// <summary>
        /// Orders the two variables on the chosen axis, so the node lying first becomes the source.
        /// Example: horizontal with firstLeft true gives source = first.xVariable and target =
        /// second.xVariable.
        /// </summary>
        private void AddNonOverlapConstraint(ArrayList<Constraint> constraints, NodeInfo first, NodeInfo second, bool firstAbove, bool firstLeft, bool horizontal, double distanceX, double distanceY)
        {
            var firstVariable = horizontal ? first.xVariable : first.yVariable;
            var secondVariable = horizontal ? second.xVariable : second.yVariable;
            var firstBefore = horizontal
                               ? firstLeft
                               : firstAbove;
            var source = firstBefore ? firstVariable : secondVariable;
            var target = firstBefore ? secondVariable : firstVariable;
            var pending = new PendingSeparation(source, horizontal
                                           ? distanceX
                                           : distanceY, target, LayouterConstraintKind.cPY);

            // If a separation of this type already exists between the two variables on the chosen
            // axis, adding a second one would only duplicate it. The pair is then separated on the
            // other axis instead, and that attempt may also add nothing.
            if (!TryAddConstraint(first, second, pending, constraints, horizontal))
            {
                // The retry uses the opposite axis's variables and ordering flag. When the first
                // attempt was horizontal, this one orders by firstAbove on y.
                var otherFirstVariable = !horizontal ? first.xVariable : first.yVariable;
                var otherSecondVariable = !horizontal ? second.xVariable : second.yVariable;
                var otherFirstBefore = !horizontal
                                   ? firstLeft
                                   : firstAbove;

                var otherSource = otherFirstBefore ? otherFirstVariable : otherSecondVariable;
                var otherTarget = otherFirstBefore ? otherSecondVariable : otherFirstVariable;
                var otherPending = new PendingSeparation(otherSource, !horizontal
                                                ? distanceX
                                                : distanceY, otherTarget, LayouterConstraintKind.cPY);

                TryAddConstraint(first, second, otherPending, constraints, !horizontal);
            }
        }

        /// <summary>
        /// Only the first node's variable on the chosen axis is inspected, and only constraints
        /// tagged cPY count. Any other constraint between the pair, or a cPY constraint on the
        /// other axis, does not block. Returns true after appending the new constraint.
        /// </summary>
        private bool TryAddConstraint(NodeInfo first, NodeInfo second, PendingSeparation pending, ArrayList<Constraint> constraints, bool horizontal)
        {
            var firstVariable = horizontal ? first.xVariable : first.yVariable;
            var secondVariable = horizontal ? second.xVariable : second.yVariable;
            var outgoing = firstVariable.GetInConstraints();

            for (int i = 0; i < outgoing.Size(); i++)
            {
                var existing = outgoing.Get(i);

                // Both directions are checked. An existing edge first→second or second→first of
                // type cPY counts as already separating the pair.
                if (existing.GetData() == LayouterConstraintKind.cPY && ReferenceEquals(existing.GetLeft(), secondVariable))
                {
                    return false;
                }
            }

            var incoming = firstVariable.GetOutConstraints();

            for (int j = 0; j < incoming.Size(); j++)
            {
                var existing = incoming.Get(j);

                if (existing.GetData() == LayouterConstraintKind.cPY && ReferenceEquals(existing.GetRight(), secondVariable))
                {
                    return false;
                }
            }

            constraints.Append(pending.Create());

            return true;
        }

        /// <summary>
        /// The bounds fields hold each node's outer box. A leaf copies its own size and centre. A
        /// group takes the union of its children's outer boxes widened by its insets, not its own
        /// width and height. Example: children covering x 0..100 with insets 10 left and 10 right
        /// give boundsWidth 120 and boundsCenterX 50.
        /// </summary>
        private void UpdateGroupBounds(IConstraintLayoutNode group, ArrayList<IConstraintLayoutNode> children)
        {
            var info = GetInfo(group);

            if (children.IsEmpty())
            {
                info.boundsWidth = info.width;
                info.boundsHeight = info.height;
                info.boundsCenterX = info.centerX;
                info.boundsCenterY = info.centerY;
            }
            else
            {
                // Value is read without a check because the children list is not empty on this
                // branch.
                var contentBounds = GetGroupBounds(children).Value;
                var bounds = ExpandByInsets(group.GetInsets(), contentBounds);
                info.boundsWidth = bounds.Width;
                info.boundsHeight = bounds.Height;
                info.boundsCenterX = bounds.X + bounds.Width / 2.0;
                info.boundsCenterY = bounds.Y + bounds.Height / 2.0;
            }
        }

        /// <summary>
        /// Three cases. A group with neither fixed children nor MNwa set is fitted to its content
        /// plus insets. A group with fixed children but without MNwa keeps its centre and only
        /// grows. With MNwa set, the size stays as it is. Each computed size is raised to the
        /// group's minimum size. Example for the first case: content 100 wide, insets 10 and 10 and
        /// minimum 50 give width 120.
        /// </summary>
        private void ResizeGroup(IConstraintLayoutNode group, ArrayList<IConstraintLayoutNode> children)
        {
            var info = GetInfo(group);
            var contentBounds = GetBounds(children);
            var minimumSize = group.GetMinimumSize();

            if (!info.hasFixedChildren && !group.MNwa())
            {
                var bounds = ExpandByInsets(group.GetInsets(), contentBounds.Value);
                info.width = Math.Max(bounds.Width, minimumSize.Width);
                info.height = Math.Max(bounds.Height, minimumSize.Height);
            }
            else if (!group.MNwa())
            {
                var insets = group.GetInsets();
                // Starting from the current size means this branch never shrinks the group.
                var width = info.width;
                var height = info.height;
                var centerX = info.centerX;
                var centerY = info.centerY;

                for (int i = 0; i < children.Size(); i++)
                {
                    var child = children.Get(i);

                    // Children with MNw8 set do not count toward the growth.
                    if (!child.MNw8())
                    {
                        var childInfo = GetInfo(child);
                        var left = childInfo.centerX - childInfo.LeftExtent();
                        var right = childInfo.centerX + childInfo.RightExtent();
                        var top = childInfo.centerY - childInfo.TopExtent();
                        var bottom = childInfo.centerY + childInfo.BottomExtent();
                        // A group with fixed children keeps its center, so it grows symmetrically
                        // to cover the farthest child side plus the inset. Example: center 100
                        // with a child edge at 160 and right inset 10 gives a width of at least
                        // (60 + 10) × 2 = 140.
                        width = Math.Max(width, Math.Max(Math.Abs(left - centerX) + insets.Left, Math.Abs(right - centerX) + insets.Right) * 2.0);
                        height = Math.Max(height, Math.Max(Math.Abs(bottom - centerY) + insets.Bottom, Math.Abs(top - centerY) + insets.Top) * 2.0);
                    }
                }

                info.width = Math.Max(width, minimumSize.Width);
                info.height = Math.Max(height, minimumSize.Height);
            }

            if (groupSizeAdjuster != null)
            {
                // The content bounds passed along include fixed children. They are null when every
                // child has MNw8 set.
                var size = groupSizeAdjuster.PNTN(group, info.width, info.height, GetBounds(children, true));
                info.width = size.Width;
                info.height = size.Height;
            }
        }

        /// <summary>
        /// Top-down pass. A group first receives bounds built from its centre and size, then its
        /// children's centres may be shifted, and only then are the children processed. Each
        /// child's bounds therefore already include any shift from its parent.
        /// </summary>
        private void ApplyLayout(IConstraintLayoutNode group)
        {
            var children = group.GetChildren();

            if (!ReferenceEquals(group, root))
            {
                var info = GetInfo(group);
                var bounds = new RectD(info.centerX - info.width / 2.0, info.centerY - info.height / 2.0, info.width, info.height);
                // The inner bounds are the group's rectangle shrunk by its insets. They are the
                // target for re-centring the content below.
                var innerBounds = ShrinkByInsets(group.GetInsets(), bounds);

                // A group without children always receives its bounds, even when group bounds are
                // not adjusted.
                if (adjustGroupBounds || info.children.IsEmpty())
                {
                    group.CNwj(bounds);
                }

                // Re-centring applies only to groups that were fitted to their content: no fixed
                // children, adjustGroupBounds on, MNwa not set and at least one child. Example: an
                // inner area centred at 60 and content centred at 50 move every child 10 to the
                // right.
                if (!info.hasFixedChildren && adjustGroupBounds && !group.MNwa() && !children.IsEmpty())
                {
                    var contentBounds = GetBounds(children).Value;
                    var contentCenterX = contentBounds.X + contentBounds.Width / 2.0;
                    var contentCenterY = contentBounds.Y + contentBounds.Height / 2.0;
                    var innerCenterX = innerBounds.X + innerBounds.Width / 2.0;
                    var innerCenterY = innerBounds.Y + innerBounds.Height / 2.0;
                    var offset = new MutableVector2D(innerCenterX - contentCenterX, innerCenterY - contentCenterY);

                    // Children are shifted so their content is centered in the group's inner area.
                    // No shift is made when the offset is exactly zero.
                    if (offset.GetX() != 0d || offset.GetY() != 0d)
                    {
                        for (int i = 0; i < children.Size(); i++)
                        {
                            var child = children.Get(i);
                            var childInfo = GetInfo(child);
                            childInfo.centerX += offset.GetX();
                            childInfo.centerY += offset.GetY();
                        }
                    }
                }
            }

            for (int j = 0; j < children.Size(); j++)
            {
                var child = children.Get(j);
                ApplyLayout(child);
            }
        }

        /// <summary>
        /// Copies the solved delimiter positions into the grid. Example: a row between delimiters
        /// at 30 and 75 gets Position 30 and Height 45. Both arrays stay null when
        /// GridConstraint.ENDR never ran, for example when the root had no children or the abort
        /// controller fired first. In that case nothing is written.
        /// </summary>
        private void ApplyGridLayout()
        {
            var grid = gridConstraint.grid;
            var rows = grid.GetRows();
            var columns = grid.GetColumns();
            var rowVariables = gridConstraint.rowVariables;
            var columnVariables = gridConstraint.columnVariables;

            if (rowVariables != null)
            {
                foreach (var row in rows)
                {
                    // Row i spans from delimiter i to delimiter i+1, so its height is the
                    // difference between the two.
                    var top = rowVariables[row.Index].GetPosition();
                    var bottom = rowVariables[row.Index + 1].GetPosition();
                    row.Position = top;
                    row.Height = bottom - top;
                }
            }

            if (columnVariables == null)
            {
                return;
            }

            foreach (var column in columns)
            {
                var left = columnVariables[column.Index].GetPosition();
                var right = columnVariables[column.Index + 1].GetPosition();
                column.Position = left;
                column.Width = right - left;
            }
        }

        /// <summary>
        /// Includes fixed nodes.
        /// </summary>
        private RectD? GetBounds(ArrayList<IConstraintLayoutNode> nodes)
        {
            return GetBounds(nodes, true);
        }

        /// <summary>
        /// Union of node boxes built from the stored centres and extents, so the extra side extents
        /// widen it. Nodes with MNw8 set are skipped, and fixed nodes are also skipped when
        /// includeFixedNodes is false. Returns null when nothing was counted. Example: centre 50,
        /// width 20 and a right extra of 5 give a right edge of 65.
        /// </summary>
        private RectD? GetBounds(ArrayList<IConstraintLayoutNode> nodes, bool includeFixedNodes)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            bool found = false;

            for (int i = 0; i < nodes.Size(); i++)
            {
                var node = nodes.Get(i);
                var info = GetInfo(node);

                if (node.MNw8() || (!includeFixedNodes && info.isFixed))
                {
                    continue;
                }

                minX = Math.Min(info.centerX - info.LeftExtent(), minX);
                maxX = Math.Max(info.centerX + info.RightExtent(), maxX);
                minY = Math.Min(info.centerY - info.TopExtent(), minY);
                maxY = Math.Max(info.centerY + info.BottomExtent(), maxY);
                found = true;
            }

            if (!found)
            {
                return null;
            }

            var width = maxX - minX;
            var height = maxY - minY;

            return new RectD(minX, minY, width, height);
        }

        /// <summary>
        /// Like GetBounds, but built from the outer boxes that UpdateGroupBounds stored, so each
        /// child group contributes its inset-widened content box.
        /// </summary>
        private RectD? GetGroupBounds(ArrayList<IConstraintLayoutNode> nodes)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            bool found = false;

            for (int i = 0; i < nodes.Size(); i++)
            {
                var node = nodes.Get(i);
                var info = GetInfo(node);

                if (node.MNw8())
                {
                    continue;
                }

                minX = Math.Min(info.boundsCenterX - info.boundsWidth * 0.5, minX);
                maxX = Math.Max(info.boundsCenterX + info.boundsWidth * 0.5, maxX);
                minY = Math.Min(info.boundsCenterY - info.boundsHeight * 0.5, minY);
                maxY = Math.Max(info.boundsCenterY + info.boundsHeight * 0.5, maxY);
                found = true;
            }

            if (!found)
            {
                return null;
            }

            var width = maxX - minX;
            var height = maxY - minY;

            return new RectD(minX, minY, width, height);
        }

        /// <summary>
        /// Registers an inclusion constraint on both nodes. RegisterPair drops it unless both nodes
        /// share one parent. An invalid axis throws before the unknown-node check runs.
        /// </summary>
        internal void pXup(IConstraintLayoutNode node, IConstraintLayoutNode otherNode, double distance, ConstraintOrientation orientation)
        {
            CheckAxis(orientation);

            if (IsUnknown(node) || IsUnknown(otherNode))
            {
                return;
            }

            var constraint = new InclusionConstraint(this, node, otherNode, orientation, distance);
            RegisterPair(constraint, node, otherNode);
        }

        /// <summary>
        /// Adds one constraint per axis. offsetsX and offsetsY are read by each node's position in
        /// the filtered list.
        /// </summary>
        internal void AddRelativePositionConstraints<TNode>(IConstraintLayoutNode reference, ArrayList<TNode> nodes, double[] offsetsX, double[] offsetsY) where TNode : IConstraintLayoutNode
        {
            this.AddRelativePositionConstraint(reference, nodes, offsetsX, ConstraintOrientation.Horizontal);
            this.AddRelativePositionConstraint(reference, nodes, offsetsY, ConstraintOrientation.Vertical);
        }

        internal void AddRelativePositionConstraint<TNode>(IConstraintLayoutNode reference, ArrayList<TNode> nodes, double[] offsets, ConstraintOrientation orientation) where TNode : IConstraintLayoutNode
        {
            CheckAxis(orientation);
            var knownNodes = FilterKnown(nodes);

            // When the reference is unknown, the last known node takes its place and leaves the
            // node list. Example: an unknown reference with known nodes [a, b, c] ends with
            // reference c and nodes [a, b]. Offsets are still read by index, so a and b use
            // offsets 0 and 1.
            for (var info = GetInfo(reference); info == null && !knownNodes.IsEmpty(); info = GetInfo(reference))
            {
                reference = CollectionOps.RemoveLast(knownNodes);
            }

            // Nothing is added when no known reference remains or the node list has become empty.
            if (!IsUnknown(reference) && !IsEmpty(knownNodes))
            {
                var constraint = new RelativePositionConstraint(this, reference, knownNodes, offsets, orientation);
                RegisterWithReference(constraint, reference, knownNodes);
            }
        }

        /// <summary>
        /// Default overload: priority gPm, with distances measured between facing sides.
        /// </summary>
        internal void AddSeparationConstraint<TFirst, TSecond>(ArrayList<TFirst> firstNodes, ArrayList<TSecond> secondNodes, ConstraintOrientation orientation, double distance) where TFirst : IConstraintLayoutNode where TSecond : IConstraintLayoutNode
        {
            this.AddSeparationConstraint(firstNodes, secondNodes, orientation, distance, ConstraintPriority.gPm);
        }

        internal void AddSeparationConstraint<TFirst, TSecond>(ArrayList<TFirst> firstNodes, ArrayList<TSecond> secondNodes, ConstraintOrientation orientation, double distance, ConstraintPriority priority) where TFirst : IConstraintLayoutNode where TSecond : IConstraintLayoutNode
        {
            this.AddSeparationConstraint(firstNodes, secondNodes, orientation, distance, priority, false);
        }

        /// <summary>
        /// firstNodes come before secondNodes along the axis. With absoluteDistance false, the
        /// facing extents are added to the distance. With true, the distance is used as the centre
        /// gap as given.
        /// </summary>
        internal void AddSeparationConstraint<TFirst, TSecond>(ArrayList<TFirst> firstNodes, ArrayList<TSecond> secondNodes, ConstraintOrientation orientation, double distance, ConstraintPriority priority, bool absoluteDistance) where TFirst : IConstraintLayoutNode where TSecond : IConstraintLayoutNode
        {
            CheckAxis(orientation);

            // Negative distances are rejected before any registration takes place.
            if (distance < 0d)
            {
                throw new ArgumentException("Negative distances for separation constraints are not supported");
            }

            var knownFirst = FilterKnown(firstNodes);
            var knownSecond = FilterKnown(secondNodes);

            // If every node on either side is unknown, nothing is added.
            if (IsEmpty(knownFirst) || IsEmpty(knownSecond))
            {
                return;
            }

            var constraint = new SeparationConstraint(this, knownFirst, orientation, knownSecond, distance, priority, absoluteDistance);
            RegisterGroups(constraint, knownFirst, knownSecond);
        }

        /// <summary>
        /// Unlike the other separations, source and target may belong to different groups.
        /// RegisterHierarchical attaches the constraint to their sibling ancestors instead of the
        /// nodes themselves.
        /// </summary>
        public void zXR2(IConstraintLayoutNode source, IConstraintLayoutNode target, ConstraintOrientation orientation, double distance)
        {
            CheckAxis(orientation);

            if (distance < 0d)
            {
                throw new ArgumentException("Negative distances for separation constraints are not supported");
            }

            if (IsUnknown(source) || IsUnknown(target))
            {
                return;
            }

            var constraint = new HierarchicalSeparationConstraint(this, source, orientation, target, distance);
            RegisterHierarchical(constraint);
        }

        /// <summary>
        /// Exact alignment: every node's centre coordinate across the axis equals the first node's.
        /// A horizontal alignment ties y values, and a vertical one ties x values.
        /// </summary>
        internal void jXRg(ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation)
        {
            CheckAxis(orientation);
            nodes = this.FilterKnown(nodes);

            if (IsEmpty(nodes))
            {
                return;
            }

            var constraint = new AlignmentConstraint(this, nodes, orientation);
            RegisterGroup(constraint, nodes);
        }

        /// <summary>
        /// Range alignment: the nodes may spread across the axis within a window of the given range
        /// around the first node.
        /// </summary>
        internal void NXR7(ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation, double range)
        {
            CheckAxis(orientation);
            nodes = this.FilterKnown(nodes);

            if (IsEmpty(nodes))
            {
                return;
            }

            var constraint = new AlignmentConstraint(this, nodes, orientation, range);
            RegisterGroup(constraint, nodes);
        }

        /// <summary>
        /// Orders the nodes along the axis in list order. Here the list is filtered before the axis
        /// is checked; an invalid axis still throws the same error.
        /// </summary>
        internal void JXRX(ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation)
        {
            nodes = this.FilterKnown(nodes);
            CheckAxis(orientation);

            if (IsEmpty(nodes))
            {
                return;
            }

            var constraint = new SequenceConstraint(this, nodes, orientation);
            RegisterGroup(constraint, nodes);
        }

        /// <summary>
        /// Adds one band per orientation, each with a fixed position and priority gPm. The vertical
        /// band receives positionY and sizeY, and the horizontal band receives positionX and sizeX.
        /// </summary>
        internal void yXR5(ArrayList<IConstraintLayoutNode> nodes, double positionY, double positionX, double sizeY, double sizeX)
        {
            nodes = this.FilterKnown(nodes);

            if (IsEmpty(nodes))
            {
                return;
            }

            var verticalConstraint = new BandConstraint(this, nodes, ConstraintOrientation.Vertical, positionY, sizeY, ConstraintPriority.gPm);
            var horizontalConstraint = new BandConstraint(this, nodes, ConstraintOrientation.Horizontal, positionX, sizeX, ConstraintPriority.gPm);
            RegisterGroup(verticalConstraint, nodes);
            RegisterGroup(horizontalConstraint, nodes);
        }

        /// <summary>
        /// Same as hXRN, but with priority PPN, the priority that the fixed-position constraints
        /// use.
        /// </summary>
        internal void EXRy(ArrayList<IConstraintLayoutNode> nodes, double sizeY, double sizeX)
        {
            hXRN(nodes, sizeY, sizeX, ConstraintPriority.PPN);
        }

        /// <summary>
        /// Bands of the given sizes whose borders have weight 0, so only the spread of the nodes is
        /// limited, not where the band lies.
        /// </summary>
        internal void hXRN(ArrayList<IConstraintLayoutNode> nodes, double sizeY, double sizeX, ConstraintPriority priority)
        {
            nodes = this.FilterKnown(nodes);

            if (IsEmpty(nodes))
            {
                return;
            }

            var verticalConstraint = new BandConstraint(this, nodes, ConstraintOrientation.Vertical, sizeY, priority);
            var horizontalConstraint = new BandConstraint(this, nodes, ConstraintOrientation.Horizontal, sizeX, priority);
            RegisterGroup(verticalConstraint, nodes);
            RegisterGroup(horizontalConstraint, nodes);
        }

        /// <summary>
        /// Keeps middle between first and second on both axes. cXRL and iXRm differ only in the
        /// flag passed on to every generated constraint.
        /// </summary>
        internal void cXRL(IConstraintLayoutNode first, IConstraintLayoutNode second, IConstraintLayoutNode middle)
        {
            if (IsUnknown(first) || IsUnknown(second) || IsUnknown(middle))
            {
                return;
            }

            var constraint = new BetweenConstraint(this, first, second, middle, false);
            RegisterNodes(constraint, new[] { first, second, middle });
        }

        internal void iXRm(IConstraintLayoutNode first, IConstraintLayoutNode second, IConstraintLayoutNode middle)
        {
            if (IsUnknown(first) || IsUnknown(second) || IsUnknown(middle))
            {
                return;
            }

            var constraint = new BetweenConstraint(this, first, second, middle, true);
            RegisterNodes(constraint, new[] { first, second, middle });
        }

        /// <summary>
        /// A grid whose row and column delimiters are created by the constraint itself.
        /// </summary>
        internal void gXRA(LayoutGrid grid, IMapper<IConstraintLayoutNode, LayoutGrid.CellDescriptor> cellMapper)
        {
            gridConstraint = new GridConstraint(this, grid, cellMapper);
        }

        /// <summary>
        /// Uses registered nodes as delimiters: their y variables serve as row borders and their x
        /// variables as column borders. Example: a grid with 3 rows needs 4 row delimiters. Every
        /// delimiter must have been added as a node.
        /// </summary>
        internal void sXRE(ArrayList<IConstraintLayoutNode> rowDelimiters, ArrayList<IConstraintLayoutNode> columnDelimiters, LayoutGrid grid, IMapper<IConstraintLayoutNode, LayoutGrid.CellDescriptor> cellMapper)
        {
            if (IsEmpty(rowDelimiters) || IsEmpty(columnDelimiters))
            {
                return;
            }

            // The user-supplied delimiter nodes must match the grid: one more delimiter than rows
            // or columns. If either list is empty, no grid constraint is set.
            if (rowDelimiters.Size() != grid.GetRows().Count + 1)
            {
                throw new ArgumentException("The number of row delimiters must be equal to the number of rows in the grid + 1");
            }

            if (columnDelimiters.Size() != grid.GetColumns().Count + 1)
            {
                throw new ArgumentException("The number of column delimiters must be equal to the number of columns in the grid + 1");
            }

            gridConstraint = new GridConstraint(this, rowDelimiters, columnDelimiters, grid, cellMapper);
        }

        /// <summary>
        /// Distribution with the default minimum gap of -1, so the gap is derived from the current
        /// layout.
        /// </summary>
        internal void sXR3(ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation)
        {
            nodes = this.FilterKnown(nodes);

            if (IsEmpty(nodes))
            {
                return;
            }

            var constraint = new DistributionConstraint(this, nodes, orientation);
            RegisterGroup(constraint, nodes);
        }

        /// <summary>
        /// Distribution whose gap is at least minimumGap.
        /// </summary>
        internal void yXRY(ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation, double minimumGap)
        {
            nodes = this.FilterKnown(nodes);

            if (IsEmpty(nodes))
            {
                return;
            }

            var constraint = new DistributionConstraint(this, nodes, orientation, minimumGap);
            RegisterGroup(constraint, nodes);
        }

        /// <summary>
        /// Selects the nodes that must not overlap. Unknown nodes are dropped first, so a selection
        /// of only unknown nodes counts as empty.
        /// </summary>
        internal void CXRc(ArrayList<IConstraintLayoutNode> nodes)
        {
            nodes = this.FilterKnown(nodes);

            for (int i = 0; i < nodeInfos.Size(); i++)
            {
                // All nodes are first reset to allow overlaps, so a later call replaces the
                // earlier selection. An empty selection turns overlap removal off.
                nodeInfos.Get(i).overlapAllowed = true;
            }

            if (nodes.Size() == 0)
            {
                allowOverlaps = true;
                return;
            }

            allowOverlaps = false;

            // The boxes of these nodes report RequiresSeparation, so any overlap involving one of
            // them can yield a constraint.
            for (int j = 0; j < nodes.Size(); j++)
            {
                var info = GetInfo(nodes.Get(j));
                info.overlapAllowed = false;
            }
        }

        /// <summary>
        /// The NodeInfo constructor throws for negative weights, and in that case nothing is
        /// stored.
        /// </summary>
        private void AddNode(IConstraintLayoutNode node)
        {
            var info = new NodeInfo(node);
            nodeInfos.Append(info);
            nodeInfoMap[node] = info;
        }

        private NodeInfo GetInfo(IConstraintLayoutNode node)
        {
            return nodeInfoMap[node];
        }

        /// <summary>
        /// Returns a new list in the original order, so the caller's list is never changed.
        /// Constraints keep this copy, and DistributionConstraint later sorts it in place.
        /// </summary>
        private ArrayList<IConstraintLayoutNode> FilterKnown<TNode>(ArrayList<TNode> nodes) where TNode : IConstraintLayoutNode
        {
            var result = new ArrayList<IConstraintLayoutNode>();

            for (int i = 0; i < nodes.Size(); i++)
            {
                var node = (IConstraintLayoutNode)nodes.Get(i);

                if (!IsUnknown(node))
                {
                    result.Append(node);
                }
            }

            return result;
        }

        private bool IsUnknown(IConstraintLayoutNode node)
        {
            // A node counts as unknown when it is null or was never added. Constraints naming it
            // are silently ignored.
            return node == null || GetInfo(node) == null;
        }

        internal void rXRq(ISizeAdjuster adjuster)
        {
            groupSizeAdjuster = adjuster;
        }

        private bool IsEmpty(ArrayList<IConstraintLayoutNode> nodes)
        {
            return nodes == null || nodes.Size() == 0;
        }

        /// <summary>
        /// Attached to every node in the list, so CollectConstraints finds it when their common
        /// parent group is solved.
        /// </summary>
        private void RegisterGroup(LayouterConstraint constraint, ArrayList<IConstraintLayoutNode> nodes)
        {
            if (constraintFilter != null && !constraintFilter.ENTL(constraint.GetKind(), nodes))
            {
                return;
            }

            // The constraint's parent is taken from the first node. Lyzx then accepts the nodes
            // only if all of them share that parent; otherwise nothing is registered.
            constraint.gyzP(nodes.Get(0));

            if (!constraint.Lyzx(nodes))
            {
                return;
            }

            constraint.Byzr(nodes);
        }

        /// <summary>
        /// All nodes are checked before any registration, so a node with a different parent leaves
        /// no partial registration behind.
        /// </summary>
        private void RegisterNodes(LayouterConstraint constraint, IConstraintLayoutNode[] nodes)
        {
            if (constraintFilter != null && !constraintFilter.ENTL(constraint.GetKind(), nodes))
            {
                return;
            }

            constraint.gyzP(nodes[0]);

            for (int i = 0; i < nodes.Length; i++)
            {
                if (!constraint.ayz8(nodes[i]))
                {
                    return;
                }
            }

            for (int i = 0; i < nodes.Length; i++)
            {
                constraint.PyzO(nodes[i]);
            }
        }

        /// <summary>
        /// The parent is taken from the reference, and the reference is registered after the other
        /// nodes.
        /// </summary>
        private void RegisterWithReference(LayouterConstraint constraint, IConstraintLayoutNode reference, ArrayList<IConstraintLayoutNode> nodes)
        {
            if (constraintFilter != null && !constraintFilter.ENTL(constraint.GetKind(), reference, nodes))
            {
                return;
            }

            constraint.gyzP(reference);

            if (!constraint.Lyzx(nodes))
            {
                return;
            }

            constraint.Byzr(nodes);
            constraint.PyzO(reference);
        }

        /// <summary>
        /// The parent is taken from first, so only second needs checking before both are
        /// registered.
        /// </summary>
        private void RegisterPair(LayouterConstraint constraint, IConstraintLayoutNode first, IConstraintLayoutNode second)
        {
            if (constraintFilter != null && !constraintFilter.ENTL(constraint.GetKind(), first, second))
            {
                return;
            }

            constraint.gyzP(first);

            if (!constraint.ayz8(second))
            {
                return;
            }

            constraint.PyzO(first);
            constraint.PyzO(second);
        }

        /// <summary>
        /// The parent is taken from the first node of the first list. Both lists must share it, or
        /// nothing is registered.
        /// </summary>
        private void RegisterGroups(LayouterConstraint constraint, ArrayList<IConstraintLayoutNode> firstNodes, ArrayList<IConstraintLayoutNode> secondNodes)
        {
            if (constraintFilter != null && !constraintFilter.ENTL(constraint.GetKind(), firstNodes, secondNodes))
            {
                return;
            }

            constraint.gyzP(firstNodes.Get(0));

            if (!constraint.Lyzx(firstNodes) || !constraint.Lyzx(secondNodes))
            {
                return;
            }

            constraint.Byzr(firstNodes);
            constraint.Byzr(secondNodes);
        }

        /// <summary>
        /// Attached to the sibling ancestors, so the constraint is solved when their common parent
        /// is laid out. When one node is an ancestor of the other, nothing is registered.
        /// </summary>
        private void RegisterHierarchical(HierarchicalSeparationConstraint constraint)
        {
            if (!constraint.ResolveAncestors())
            {
                return;
            }

            constraint.PyzO(constraint.sourceAncestor);
            constraint.PyzO(constraint.targetAncestor);
        }

        /// <summary>
        /// Only the two axis values are accepted; anything else throws ArgumentException.
        /// </summary>
        private void CheckAxis(ConstraintOrientation orientation)
        {
            if (orientation == ConstraintOrientation.Horizontal || orientation == ConstraintOrientation.Vertical)
            {
                return;
            }

            throw new ArgumentException("Unsupported axis specified");
        }

        /// <summary>
        /// Example: bounds (10, 20, 100, 50) with insets left 5, top 5, right 10 and bottom 15 give
        /// (5, 15, 115, 70).
        /// </summary>
        private RectD ExpandByInsets(InsetsD insets, RectD bounds)
        {
            return new RectD(bounds.X - insets.Left, bounds.Y - insets.Top, bounds.Width + insets.Left + insets.Right, bounds.Height + insets.Top + insets.Bottom);
        }

        /// <summary>
        /// The inverse of ExpandByInsets: (5, 15, 115, 70) with the same insets gives back (10, 20,
        /// 100, 50). A null argument returns the bounds unchanged.
        /// </summary>
        private RectD ShrinkByInsets(InsetsD? insets, RectD bounds)
        {
            if (!insets.HasValue)
            {
                return bounds;
            }

            var value = insets.Value;

            return new RectD(bounds.X + value.Left, bounds.Y + value.Top, bounds.Width - (value.Left + value.Right), bounds.Height - (value.Top + value.Bottom));
        }

        /// <summary>
        /// Working record for one node during a solve. centerX and centerY hold the latest solved
        /// centre, and width and height hold the possibly resized size. The bounds fields hold the
        /// outer box set by UpdateGroupBounds. The four overlap flags are set by OverlapCollector
        /// and read by tXuK.
        /// </summary>
        private sealed class NodeInfo
        {
            internal bool isFixed;
            internal bool hasFixedChildren;
            internal bool hasOverlappingContent;
            internal readonly IConstraintLayoutNode node;
            internal readonly ArrayList<LayouterConstraint> constraints;
            internal Variable xVariable;
            internal Variable yVariable;
            internal bool horizontalOverlapStart;
            internal bool horizontalOverlapEnd;
            internal bool verticalOverlapStart;
            internal bool verticalOverlapEnd;
            internal double centerX;
            internal double centerY;
            internal double width;
            internal double height;
            internal double weight;
            internal double boundsWidth;
            internal double boundsHeight;
            internal double boundsCenterX;
            internal double boundsCenterY;
            internal ArrayList<IConstraintLayoutNode> children;
            internal IConstraintLayoutNode parent;
            internal bool overlapAllowed = true;
            internal readonly bool checkOverlaps = true;

            internal NodeInfo(IConstraintLayoutNode node)
            {
                constraints = new ArrayList<LayouterConstraint>();
                this.node = node;

                // Negative weights are rejected when the info is created, before any variable uses
                // them.
                if (this.node.bNwT() < 0d)
                {
                    throw new ArgumentException("The weight needs to be non-negative.");
                }

                // Overlap checking follows the node's wNwP answer at creation time and does not
                // change later.
                checkOverlaps = node.wNwP();
            }

            /// <summary>
            /// Runs once per Solve. Parentless nodes are appended to the root's child list, while
            /// their own parent link stays null.
            /// </summary>
            public void Initialize(RootNode root)
            {
                if (node.GetParent() == null)
                {
                    root.AddChild(node);
                }

                children = node.GetChildren();
                var bounds = node.CNwD();
                centerX = bounds.X + bounds.Width / 2d;
                centerY = bounds.Y + bounds.Height / 2d;
                weight = node.bNwT();
                width = bounds.Width;
                height = bounds.Height;
                boundsWidth = bounds.Width;
                boundsHeight = bounds.Height;
                parent = node.GetParent();
                // Each variable is created with the node's weight and its current centre as
                // desired position.
                xVariable = new Variable(weight, centerX);
                yVariable = new Variable(weight, centerY);
                // isFixed comes from pNwK, the same flag that SplitFixedNodes reads directly from
                // the node.
                isFixed = node.pNwK();
            }

            /// <summary>
            /// Each extent is half the size plus the node's extra amount for that side: HNwo for
            /// right, qNwG for left, ENwQ for bottom and FNwi for top. Example: width 40 and HNwo 5
            /// give a right extent of 25.
            /// </summary>
            public double RightExtent()
            {
                return width / 2d + node.HNwo();
            }

            internal double LeftExtent()
            {
                return width / 2d + node.qNwG();
            }

            internal double BottomExtent()
            {
                return height / 2d + node.ENwQ();
            }

            internal double TopExtent()
            {
                return height / 2d + node.FNwi();
            }
        }

        /// <summary>
        /// Keeps each node at a fixed offset from the reference on one axis. The offsets array is
        /// indexed in step with the node list.
        /// </summary>
        private class RelativePositionConstraint : LayouterConstraint
        {
            private readonly double[] offsets;
            private readonly IConstraintLayoutNode reference;
            private readonly ConstraintOrientation orientation;
            private readonly ArrayList<IConstraintLayoutNode> nodes;
            private readonly ConstraintLayouter owner;

            internal RelativePositionConstraint(ConstraintLayouter owner, IConstraintLayoutNode reference, ArrayList<IConstraintLayoutNode> nodes, double[] offsets, ConstraintOrientation orientation) : base(owner)
            {
                this.owner = owner;
                this.offsets = offsets;
                this.reference = reference;
                this.orientation = orientation;
                this.nodes = nodes;
            }

            /// <summary>
            /// CheckAxis already rejected any other axis value when the constraint was built, so
            /// the exception is not reached through the layouter's methods.
            /// </summary>
            public override ArrayList<Constraint> ENDR()
            {
                if (orientation == ConstraintOrientation.Horizontal)
                {
                    return CreateConstraints(nodes, ConstraintOrientation.Horizontal);
                }

                if (orientation == ConstraintOrientation.Vertical)
                {
                    return CreateConstraints(nodes, ConstraintOrientation.Vertical);
                }

                throw new ArgumentException("The type is not correctly defined");
            }

            private ArrayList<Constraint> CreateConstraints(ArrayList<IConstraintLayoutNode> targets, ConstraintOrientation axis)
            {
                var result = new ArrayList<Constraint>();
                var referenceInfo = owner.GetInfo(reference);

                for (int i = 0; i < targets.Size(); i++)
                {
                    var target = targets.Get(i);
                    var targetInfo = owner.GetInfo(target);
                    var horizontal = axis == ConstraintOrientation.Horizontal;
                    var referenceVariable = axis == ConstraintOrientation.Horizontal ? referenceInfo.xVariable : referenceInfo.yVariable;
                    var targetVariable = horizontal ? targetInfo.xVariable : targetInfo.yVariable;
                    var offset = offsets[i];

                    // A negative offset is expressed by swapping reference and target and negating
                    // the gap, so the gap handed to Constraint.Create is never negative. Offsets are read by
                    // index, so offsets must hold at least as many entries as targets.
                    if (offset >= 0d)
                    {
                        // Example: offset 30 yields (reference, 30, target), and offset -30 yields
                        // (target, 30, reference).
                        result.Append(Constraint.Create(referenceVariable, offset, targetVariable, true));
                    }
                    else
                    {
                        result.Append(Constraint.Create(targetVariable, -offset, referenceVariable, true));
                    }
                }

                return result;
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.vPG;
            }
        }

        /// <summary>
        /// Orders the nodes by their trailing edge, spaces neighbours by a common gap, and then
        /// aligns them on the other axis.
        /// </summary>
        private class DistributionConstraint : LayouterConstraint
        {
            internal readonly ArrayList<IConstraintLayoutNode> nodes;
            internal readonly ConstraintOrientation orientation;
            internal readonly double minimumGap;
            private readonly ConstraintLayouter owner;

            /// <summary>
            /// A minimum gap of -1 means "none given". ENDR then falls back to the average current
            /// gap.
            /// </summary>
            internal DistributionConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation) : this(owner, nodes, orientation, -1d) {}

            internal DistributionConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation, double minimumGap) : base(owner)
            {
                this.owner = owner;
                this.nodes = nodes;
                this.orientation = orientation;
                this.minimumGap = minimumGap;
            }

            public override ArrayList<Constraint> ENDR()
            {
                var result = new ArrayList<Constraint>();
                // The nodes are sorted in place by their trailing edge, so the stored list itself
                // is reordered before neighbouring pairs are chained.
                nodes.StableSort(new Comparison<IConstraintLayoutNode>(CompareByEnd));
                // GetMaximumInsetSum is never negative, so the default minimum gap of -1 never
                // wins this comparison. With the default, the average free space may raise the gap
                // further.
                var gap = Math.Max(GetMaximumInsetSum(), minimumGap);

                // The count check guards GetAverageGap against dividing by zero when only one node
                // is in the list.
                if (minimumGap < 0d && nodes.Size() > 1)
                {
                    gap = Math.Max(GetAverageGap(), gap);
                }

                // One pair of neighbours per step, so n nodes give n-1 separations.
                for (int i = 1; i < nodes.Size(); i++)
                {
                    var previous = nodes.Get(i - 1);
                    var previousInfo = owner.GetInfo(previous);
                    var previousVariable = orientation == ConstraintOrientation.Horizontal ? previousInfo.xVariable : previousInfo.yVariable;
                    var current = nodes.Get(i);
                    var currentInfo = owner.GetInfo(current);
                    var currentVariable = orientation == ConstraintOrientation.Horizontal ? currentInfo.xVariable : currentInfo.yVariable;
                    var distance = gap;

                    if (orientation == ConstraintOrientation.Horizontal)
                    {
                        distance += previousInfo.width / 2d;
                        distance += currentInfo.width / 2d;
                    }
                    else
                    {
                        distance += previousInfo.height / 2d;
                        distance += currentInfo.height / 2d;
                    }

                    // Gap plus the two half sizes is the center-to-center distance. Example: gap
                    // 10 between widths 40 and 60 gives 10 + 20 + 30 = 60, and 30 at a factor of
                    // 0.5.
                    distance *= owner.distanceFactor;

                    // Only at a distance factor of exactly 1 are the zero-weight helper
                    // constraints added. With a smaller factor only the separation below remains.
                    if (owner.distanceFactor == 1d)
                    {
                        // A zero-weight helper variable is placed at the distance from the
                        // previous node, and the current node is tied to it with gap 0.
                        var helper = new Variable(0d, 0d);
                        result.Append(Constraint.Create(previousVariable, distance, helper, true));
                        result.Append(Constraint.Create(currentVariable, 0d, helper));
                    }

                    // The separation itself uses priority OPE and is added at every distance
                    // factor.
                    var separation = Constraint.Create(previousVariable, distance, currentVariable);
                    separation.SetPriority(ConstraintPriority.OPE);
                    result.Append(separation);
                }

                // A horizontal distribution also aligns the nodes' y centres exactly, and a
                // vertical one aligns their x centres.
                var alignment = new AlignmentConstraint(owner, nodes, orientation);
                result.AppendAll(alignment.ENDR());

                return result;
            }

            private double GetMaximumInsetSum()
            {
                // Largest sum of the facing extra extents between neighbours in sorted order. It
                // is 0 for fewer than two nodes.
                var maximum = 0d;

                for (int i = 1; i < nodes.Size(); i++)
                {
                    var previous = nodes.Get(i - 1);
                    var current = nodes.Get(i);

                    if (orientation == ConstraintOrientation.Horizontal)
                    {
                        maximum = Math.Max(previous.HNwo() + current.qNwG(), maximum);
                    }
                    else
                    {
                        maximum = Math.Max(previous.FNwi() + current.ENwQ(), maximum);
                    }
                }

                return maximum;
            }

            private double GetAverageGap()
            {
                var totalSize = 0d;
                var minimum = double.MaxValue;
                var maximum = double.MinValue;

                for (int i = 0; i < nodes.Size(); i++)
                {
                    var bounds = nodes.Get(i).CNwD();
                    var size = 0d;

                    if (orientation == ConstraintOrientation.Horizontal)
                    {
                        size = bounds.Width;
                    }
                    else
                    {
                        size = bounds.Height;
                    }

                    totalSize += size;
                    minimum = Math.Min(orientation == ConstraintOrientation.Horizontal ? bounds.X : bounds.Y, minimum);
                    maximum = Math.Max(orientation == ConstraintOrientation.Horizontal ? bounds.X + size : bounds.Y + size, maximum);
                }

                // The free space along the axis is averaged over the n-1 gaps and clamped at 0
                // when the nodes overlap. Example: widths 10, 20 and 30 spanning 0..100 give (100
                // - 0 - 60) / 2 = 20.
                return Math.Max((maximum - minimum - totalSize) / (nodes.Size() - 1), 0d);
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.gPo;
            }

            /// <summary>
            /// Trailing edge along the axis: centre 50 and width 20 give 60 horizontally.
            /// </summary>
            private int CompareByEnd(IConstraintLayoutNode first, IConstraintLayoutNode second)
            {
                var firstInfo = owner.GetInfo(first);
                var secondInfo = owner.GetInfo(second);
                var firstEnd = orientation == ConstraintOrientation.Horizontal ? firstInfo.centerX + firstInfo.width / 2d : firstInfo.centerY + firstInfo.height / 2d;
                var secondEnd = orientation == ConstraintOrientation.Horizontal ? secondInfo.centerX + secondInfo.width / 2d : secondInfo.centerY + secondInfo.height / 2d;

                return W3.IEnumerableExtensions.Compare(firstEnd, secondEnd);
            }
        }

        /// <summary>
        /// Works on both axes at once. strict is passed unchanged to every generated constraint.
        /// </summary>
        private class BetweenConstraint : LayouterConstraint
        {
            internal readonly IConstraintLayoutNode first;
            internal readonly IConstraintLayoutNode second;
            internal readonly IConstraintLayoutNode middle;
            internal readonly bool strict;
            private readonly ConstraintLayouter owner;

            internal BetweenConstraint(ConstraintLayouter owner, IConstraintLayoutNode first, IConstraintLayoutNode second, IConstraintLayoutNode middle, bool strict) : base(owner)
            {
                this.owner = owner;
                this.first = first;
                this.second = second;
                this.middle = middle;
                this.strict = strict;
            }

            public override ArrayList<Constraint> ENDR()
            {
                var firstInfo = owner.GetInfo(first);
                var secondInfo = owner.GetInfo(second);
                var middleInfo = owner.GetInfo(middle);
                var result = new ArrayList<Constraint>();
                // The middle node's center must lie at least half its size beyond the first node
                // and before the second node, on both axes.
                result.Append(Constraint.Create(firstInfo.xVariable, middleInfo.width / 2d, middleInfo.xVariable, strict));
                result.Append(Constraint.Create(firstInfo.yVariable, middleInfo.height / 2d, middleInfo.yVariable, strict));
                result.Append(Constraint.Create(middleInfo.xVariable, middleInfo.width / 2d, secondInfo.xVariable, strict));
                result.Append(Constraint.Create(middleInfo.yVariable, middleInfo.height / 2d, secondInfo.yVariable, strict));

                return result;
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.cPO;
            }
        }

        /// <summary>
        /// Separates two node sets along one axis. If either side has a single node, that node is
        /// separated from each node of the other side directly. Otherwise every node is separated
        /// from a shared zero-weight midline variable. When both sides have one node, the first
        /// side is treated as the single one.
        /// </summary>
        private class SeparationConstraint : LayouterConstraint
        {
            internal readonly ArrayList<IConstraintLayoutNode> firstNodes;
            internal readonly ArrayList<IConstraintLayoutNode> secondNodes;
            internal readonly ConstraintOrientation orientation;
            internal readonly ConstraintPriority priority;
            internal readonly bool absoluteDistance;
            private readonly double distance;
            private readonly ConstraintLayouter owner;

            internal SeparationConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> firstNodes, ConstraintOrientation orientation, ArrayList<IConstraintLayoutNode> secondNodes, double distance, ConstraintPriority priority, bool absoluteDistance) : base(owner)
            {
                this.owner = owner;
                this.orientation = orientation;
                this.firstNodes = firstNodes;
                this.secondNodes = secondNodes;
                this.distance = distance;
                this.priority = priority;
                this.absoluteDistance = absoluteDistance;
            }

            public override ArrayList<Constraint> ENDR()
            {
                var result = new ArrayList<Constraint>();

                if (firstNodes.Size() == 1 || secondNodes.Size() == 1)
                {
                    var singleFirst = firstNodes.Size() == 1;
                    var single = singleFirst ? firstNodes.Get(0) : secondNodes.Get(0);
                    var singleInfo = owner.GetInfo(single);
                    var singleVariable = orientation == ConstraintOrientation.Horizontal ? singleInfo.xVariable : singleInfo.yVariable;
                    // The single node faces the other side with its trailing extent when it comes
                    // first, and with its leading extent otherwise.
                    var singleExtent = GetExtent(singleInfo, singleFirst);
                    var others = singleFirst ? secondNodes : firstNodes;

                    for (int i = 0; i < others.Size(); i++)
                    {
                        var other = others.Get(i);
                        result.Append(CreateSingleConstraint(singleVariable, singleExtent, other, singleFirst));
                    }
                }
                else
                {
                    var midline = new Variable(0d, 0d);

                    for (int j = 0; j < firstNodes.Size(); j++)
                    {
                        var node = firstNodes.Get(j);
                        result.Append(CreateMidlineConstraint(midline, node, true));
                    }

                    for (int k = 0; k < secondNodes.Size(); k++)
                    {
                        var node = secondNodes.Get(k);
                        result.Append(CreateMidlineConstraint(midline, node, false));
                    }
                }

                return result;
            }

            private Constraint CreateSingleConstraint(Variable singleVariable, double singleExtent, IConstraintLayoutNode other, bool singleFirst)
            {
                var otherInfo = owner.GetInfo(other);
                // With an absolute distance, the value is used as the center gap as given.
                // Otherwise both facing extents are added to it.
                var gap = absoluteDistance ? distance : singleExtent + distance + GetExtent(otherInfo, !singleFirst);
                var otherVariable = orientation == ConstraintOrientation.Horizontal ? otherInfo.xVariable : otherInfo.yVariable;
                var source = singleFirst
                                   ? singleVariable
                                   : otherVariable;

                var target = singleFirst ? otherVariable : singleVariable;
                // Example: a single first node with right extent 20, distance 10 and the other
                // node's left extent 15 give a gap of 45.
                var constraint = Constraint.Create(source, gap, target);
                constraint.SetPriority(priority);

                return constraint;
            }

            private Constraint CreateMidlineConstraint(Variable midline, IConstraintLayoutNode node, bool before)
            {
                var info = owner.GetInfo(node);
                // Each side keeps half the distance plus its own extent from the shared midline,
                // so the two sets end up at least the full distance apart.
                var gap = absoluteDistance ? distance / 2d : GetExtent(info, before) + distance / 2d;
                var variable = orientation == ConstraintOrientation.Horizontal ? info.xVariable : info.yVariable;
                var source = before
                                   ? variable
                                   : midline;

                var target = before ? midline : variable;
                // Example: distance 10, a first-side node with right extent 20 and a second-side
                // node with left extent 15 give gaps of 25 and 20, so the two nodes end up 45
                // apart through the midline.
                var constraint = Constraint.Create(source, gap, target);
                constraint.SetPriority(priority);

                return constraint;
            }

            /// <summary>
            /// trailing selects the right or bottom extent; otherwise the left or top extent is
            /// used, on the constraint's axis.
            /// </summary>
            private double GetExtent(NodeInfo info, bool trailing)
            {
                double result;

                if (trailing)
                {
                    if (orientation == ConstraintOrientation.Horizontal)
                    {
                        result = info.RightExtent();
                    }
                    else
                    {
                        result = info.BottomExtent();
                    }
                }
                else
                {
                    if (orientation == ConstraintOrientation.Horizontal)
                    {
                        result = info.LeftExtent();
                    }
                    else
                    {
                        result = info.TopExtent();
                    }
                }

                return result;
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.dPP;
            }
        }

        /// <summary>
        /// Keeps target at least distance beyond source on one axis, even when the two live in
        /// different groups. It does this by constraining the two ancestors that are siblings under
        /// their deepest common parent.
        /// </summary>
        private class HierarchicalSeparationConstraint : LayouterConstraint
        {
            internal readonly IConstraintLayoutNode source;
            internal readonly IConstraintLayoutNode target;
            internal IConstraintLayoutNode sourceAncestor;
            internal IConstraintLayoutNode targetAncestor;
            internal readonly ConstraintOrientation orientation;
            private readonly double distance;
            private readonly ConstraintLayouter owner;

            internal HierarchicalSeparationConstraint(ConstraintLayouter owner, IConstraintLayoutNode source, ConstraintOrientation orientation, IConstraintLayoutNode target, double distance) : base(owner)
            {
                this.owner = owner;
                this.orientation = orientation;
                this.source = source;
                this.target = target;
                this.distance = distance;
            }

            public override ArrayList<Constraint> ENDR()
            {
                var result = new ArrayList<Constraint>();
                var horizontal = orientation == ConstraintOrientation.Horizontal;
                double sourceOffset;
                double targetOffset;

                // When a node is its own sibling-level ancestor, no correction is needed.
                // Otherwise the offset is how far the node lies from the centre of its ancestor's
                // content.
                if (ReferenceEquals(sourceAncestor, source))
                {
                    sourceOffset = 0d;
                }
                else
                {
                    // Reads the outer boxes that UpdateGroupBounds stored while the ancestor group
                    // was solved. That happens before the common parent is solved.
                    var ancestorCenter = GetContentCenter(sourceAncestor, horizontal);
                    var sourceInfo = owner.GetInfo(source);
                    sourceOffset = (horizontal ? sourceInfo.centerX : sourceInfo.centerY) - ancestorCenter;
                }

                if (ReferenceEquals(targetAncestor, target))
                {
                    targetOffset = 0d;
                }
                else
                {
                    var ancestorCenter = GetContentCenter(targetAncestor, horizontal);
                    var targetInfo = owner.GetInfo(target);
                    targetOffset = ancestorCenter - (horizontal ? targetInfo.centerX : targetInfo.centerY);
                }

                // The variables of the sibling ancestors carry the constraint, not those of source
                // and target.
                var sourceVariable = horizontal ? owner.GetInfo(sourceAncestor).xVariable : owner.GetInfo(sourceAncestor).yVariable;
                var targetVariable = horizontal ? owner.GetInfo(targetAncestor).xVariable : owner.GetInfo(targetAncestor).yVariable;
                // The gap between the two sibling ancestors is adjusted so the distance holds
                // between the original nodes. Example: the source 15 right of its ancestor's
                // content center and the target 5 left of its own give 15 + distance + 5.
                result.Append(Constraint.Create(sourceVariable, sourceOffset + distance + targetOffset, targetVariable));

                return result;
            }

            private double GetContentCenter(IConstraintLayoutNode group, bool horizontal)
            {
                var minimum = double.MaxValue;
                var maximum = double.MinValue;
                var children = group.GetChildren();

                for (int i = 0; i < children.Size(); i++)
                {
                    var info = owner.GetInfo(children.Get(i));
                    minimum = Math.Min(minimum, horizontal ? info.boundsCenterX - info.boundsWidth * 0.5 : info.boundsCenterY - info.boundsHeight * 0.5);
                    maximum = Math.Max(maximum, horizontal ? info.boundsCenterX + info.boundsWidth * 0.5 : info.boundsCenterY + info.boundsHeight * 0.5);
                }

                // Midpoint of the children's outer bounds along the axis. The result is only
                // defined when the group has children.
                return minimum + (maximum - minimum) * 0.5;
            }

            /// <summary>
            /// This finds, for source and target, the ancestors that are siblings under their
            /// deepest common parent, so the separation can be applied at that level. It returns
            /// false when one node is an ancestor of the other, because then no sibling pair
            /// exists.
            /// </summary>
            public bool ResolveAncestors()
            {
                // If the two nodes are the same or already siblings, they are their own ancestors
                // and no offset is needed.
                if (ReferenceEquals(source, target) || ReferenceEquals(source.GetParent(), target.GetParent()))
                {
                    sourceAncestor = source;
                    targetAncestor = target;

                    return true;
                }

                // sourceAncestors lists the source's ancestors from nearest to farthest, and
                // ancestorSet holds the same nodes for lookup.
                var sourceAncestors = new ArrayList<IConstraintLayoutNode>();
                var ancestorSet = new HashSet<IConstraintLayoutNode>();

                // A parentless source has no chain. Only the null entry added below is in it, and
                // the final loop then matches index 0.
                if (source.GetParent() == null)
                {
                    sourceAncestor = source;
                }
                else
                {
                    var ancestor = source;

                    while (ancestor.GetParent() != null)
                    {
                        // While climbing from the source, meeting the target means the target
                        // encloses the source.
                        ancestor = ancestor.GetParent();

                        if (ReferenceEquals(ancestor, target))
                        {
                            return false;
                        }

                        ancestorSet.Add(ancestor);
                        sourceAncestors.Append(ancestor);
                    }
                }

                // The null entry stands for the level above the topmost ancestor. Because of it, a
                // common parent of null, meaning both chains end at top level, is still found in
                // the loop below.
                sourceAncestors.Append(null);
                var current = target;

                for (; current.GetParent() != null; )
                {
                    var parent = current.GetParent();

                    // While climbing from the target, meeting the source means the source encloses
                    // the target.
                    if (ReferenceEquals(parent, source))
                    {
                        return false;
                    }

                    // The climb stops at the first ancestor of the target that is also an ancestor
                    // of the source. current is then the target-side child of the common ancestor.
                    if (ancestorSet.Contains(parent))
                    {
                        break;
                    }

                    current = parent;
                }

                // If the climb ended at a top-level node without finding a shared ancestor,
                // current is that node and commonAncestor is null, which matches the null entry.
                targetAncestor = current;
                var commonAncestor = targetAncestor.GetParent();

                // Example: source a in group G1 and target b in group G2, where both groups are
                // children of a top-level P. The source chain is [G1, P, null]. Climbing from b
                // stops at G2 because P is in the set, so targetAncestor is G2. The common
                // ancestor P sits at index 1, and sourceAncestor becomes G1.
                for (int i = 0; i < sourceAncestors.Size(); i++)
                {
                    if (!ReferenceEquals(sourceAncestors.Get(i), commonAncestor))
                    {
                        continue;
                    }

                    // The source-side sibling is the entry just before the common ancestor in the
                    // chain. Index 0 means the source itself is a direct child of it.
                    sourceAncestor = i == 0 ? source : sourceAncestors.Get(i - 1);
                }

                return true;
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.SP8;
            }
        }

        /// <summary>
        /// Aligns centres across the axis: horizontal orientation works on y, and vertical on x. A
        /// range of NaN selects exact alignment.
        /// </summary>
        private class AlignmentConstraint : LayouterConstraint
        {
            internal readonly ArrayList<IConstraintLayoutNode> nodes;
            internal readonly ConstraintOrientation orientation;
            internal readonly double range;
            private readonly ConstraintLayouter owner;

            internal AlignmentConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation, double range) : this(owner, nodes, orientation)
            {
                this.range = range;
            }

            internal AlignmentConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation) : base(owner)
            {
                this.owner = owner;
                this.orientation = orientation;
                this.nodes = nodes;
                range = double.NaN;
            }

            public override ArrayList<Constraint> ENDR()
            {
                // NaN marks "no range given", which means exact alignment. Any number, including
                // 0, selects the range form.
                if (double.IsNaN(range))
                {
                    return CreateExactAlignment();
                }

                return CreateRangeAlignment();
            }

            private ArrayList<Constraint> CreateExactAlignment()
            {
                var result = new ArrayList<Constraint>();

                if (nodes.IsEmpty())
                {
                    return result;
                }

                var first = nodes.Get(0);

                // Every node is aligned against the first one, so n nodes yield n-1 constraints.
                // An empty list yields none.
                for (int i = 1; i < nodes.Size(); i++)
                {
                    var node = nodes.Get(i);
                    result.Append(Align(first, node));
                }

                return result;
            }

            private ArrayList<Constraint> CreateRangeAlignment()
            {
                var result = new ArrayList<Constraint>();

                if (nodes.IsEmpty())
                {
                    return result;
                }

                // Both window borders have weight 0 and start at 0.
                var lower = new Variable(0d, 0d);
                var upper = new Variable(0d, 0d);
                var first = nodes.Get(0);

                // A horizontal alignment puts nodes on one row, so it works on y; a vertical
                // alignment works on x.
                var firstVariable = orientation == ConstraintOrientation.Horizontal ? owner.GetInfo(first).yVariable : owner.GetInfo(first).xVariable;

                // The window borders lie half the range on each side of the first node. The other
                // nodes are kept between the two borders. Example: range 40 with the first node at
                // y = 100 gives lower ≤ 80 and upper ≥ 120.
                result.Append(Constraint.Create(lower, range / 2d, firstVariable, true));
                result.Append(Constraint.Create(firstVariable, range / 2d, upper, true));

                for (int i = 1; i < nodes.Size(); i++)
                {
                    var node = nodes.Get(i);
                    // Each further node gets a lower and an upper bound against the borders, both
                    // at priority uPL.
                    result.Append(Bound(node, true, lower, upper));
                    result.Append(Bound(node, false, lower, upper));
                }

                return result;
            }

            private Constraint Align(IConstraintLayoutNode first, IConstraintLayoutNode second)
            {
                var firstVariable = orientation == ConstraintOrientation.Horizontal ? owner.GetInfo(first).yVariable : owner.GetInfo(first).xVariable;
                var secondVariable = orientation == ConstraintOrientation.Horizontal ? owner.GetInfo(second).yVariable : owner.GetInfo(second).xVariable;

                // Gap 0 between the two centre coordinates.
                return Constraint.Create(firstVariable, 0d, secondVariable, true);
            }

            private Constraint Bound(IConstraintLayoutNode node, bool lowerBound, Variable lower, Variable upper)
            {
                var variable = orientation == ConstraintOrientation.Horizontal ? owner.GetInfo(node).yVariable : owner.GetInfo(node).xVariable;

                if (lowerBound)
                {
                    var constraint = Constraint.Create(lower, 0d, variable);
                    constraint.SetPriority(ConstraintPriority.uPL);

                    return constraint;
                }
                else
                {
                    var constraint = Constraint.Create(variable, 0d, upper);
                    constraint.SetPriority(ConstraintPriority.uPL);

                    return constraint;
                }
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.OPx;
            }
        }

        private class BandConstraint : LayouterConstraint
        {
            internal readonly ArrayList<IConstraintLayoutNode> nodes;
            internal readonly ConstraintOrientation orientation;
            internal readonly double size;
            internal readonly bool fixedPosition;
            internal readonly double position;
            private readonly ConstraintLayouter owner;
            /// <summary>
            /// The initializer is always overwritten, because every constructor chains to the one
            /// that assigns priority.
            /// </summary>
            private readonly ConstraintPriority priority = ConstraintPriority.gPm;

            internal BandConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation, double size, bool fixedPosition, double position, ConstraintPriority priority) : base(owner)
            {
                this.owner = owner;
                this.nodes = nodes;
                this.orientation = orientation;
                this.size = size;
                this.fixedPosition = fixedPosition;
                this.position = position;
                this.priority = priority;
            }

            /// <summary>
            /// Floating band: position 0 and weight-0 borders.
            /// </summary>
            internal BandConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation, double size, ConstraintPriority priority) : this(owner, nodes, orientation, size, false, 0d, priority) {}

            /// <summary>
            /// Position precedes size in this overload, and the band gets a fixed position.
            /// </summary>
            internal BandConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation, double position, double size, ConstraintPriority priority) : this(owner, nodes, orientation, size, true, position, priority) {}

            public override ArrayList<Constraint> ENDR()
            {
                var result = new ArrayList<Constraint>();
                // With a fixed position both band borders get weight 1000000, so the band stays at
                // the requested position. Without one the weight is 0 and the band floats freely.
                var start = new Variable(fixedPosition ? 1000000d : 0d, position);
                var end = new Variable(fixedPosition ? 1000000d : 0d, position);
                // Together with the border constraints, the node bounds lie within start..end, and
                // the band spans size from start to end.
                result.Append(Constraint.Create(start, size, end, true));

                for (int i = 0; i < nodes.Size(); i++)
                {
                    var node = nodes.Get(i);
                    var info = owner.GetInfo(node);
                    // A horizontal band is a horizontal strip, so it limits the y coordinates. Its
                    // leading and trailing sides use the top and bottom extents.
                    var variable = orientation == ConstraintOrientation.Horizontal ? info.yVariable : info.xVariable;
                    var leadingExtent = orientation == ConstraintOrientation.Horizontal ? info.TopExtent() : info.LeftExtent();
                    var leading = Constraint.Create(start, leadingExtent, variable);
                    leading.SetPriority(priority);
                    result.Append(leading);
                    var trailingExtent = orientation == ConstraintOrientation.Horizontal ? info.BottomExtent() : info.RightExtent();
                    var trailing = Constraint.Create(variable, trailingExtent, end);
                    trailing.SetPriority(priority);
                    result.Append(trailing);
                }

                return result;
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.APM;
            }
        }

        /// <summary>
        /// Chains the nodes in list order. Lists with fewer than two nodes produce nothing, because
        /// the loop bound Size() - 1 is then 0 or -1.
        /// </summary>
        private class SequenceConstraint : LayouterConstraint
        {
            internal readonly ArrayList<IConstraintLayoutNode> nodes;
            internal readonly ConstraintOrientation orientation;
            private readonly ConstraintLayouter owner;

            internal SequenceConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, ConstraintOrientation orientation) : base(owner)
            {
                this.owner = owner;
                this.nodes = nodes;
                this.orientation = orientation;
            }

            public override ArrayList<Constraint> ENDR()
            {
                var result = new ArrayList<Constraint>();

                for (int i = 0; i < nodes.Size() - 1; i++)
                {
                    var node = nodes.Get(i);
                    var next = nodes.Get(i + 1);
                    result.Append(CreateOrder(node, next));
                }

                return result;
            }

            private Constraint CreateOrder(IConstraintLayoutNode first, IConstraintLayoutNode second)
            {
                var firstInfo = owner.GetInfo(first);
                var firstVariable = orientation == ConstraintOrientation.Horizontal ? firstInfo.xVariable : firstInfo.yVariable;
                var secondInfo = owner.GetInfo(second);
                var secondVariable = orientation == ConstraintOrientation.Horizontal ? secondInfo.xVariable : secondInfo.yVariable;
                var firstExtent = orientation == ConstraintOrientation.Horizontal ? firstInfo.RightExtent() : firstInfo.BottomExtent();
                var secondExtent = orientation == ConstraintOrientation.Horizontal ? secondInfo.LeftExtent() : secondInfo.TopExtent();
                // Consecutive nodes are ordered with their facing extents as the minimum center
                // distance. Example: right extent 20 and left extent 15 give 35.
                var distance = firstExtent + secondExtent;

                return Constraint.Create(firstVariable, distance, secondVariable);
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.gPe;
            }
        }

        /// <summary>
        /// Pins every fixed child to its stored centre relative to a shared origin pair.
        /// </summary>
        private class FixedPositionConstraint : LayouterConstraint
        {
            internal readonly ArrayList<IConstraintLayoutNode> nodes;
            internal readonly Variable originX;
            internal readonly Variable originY;
            private readonly ConstraintLayouter owner;

            internal FixedPositionConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes) : base(owner)
            {
                this.owner = owner;
                this.nodes = nodes;
                // A weight of 1000000 makes the origin far stiffer than any node variable, so
                // moving it costs the solver much more than moving nodes. The origin stays close
                // to 0, and fixed children keep their absolute coordinates relative to it.
                originX = new Variable(1000000d, 0d);
                originY = new Variable(1000000d, 0d);
            }

            public override ArrayList<Constraint> ENDR()
            {
                var result = new ArrayList<Constraint>();

                for (int i = 0; i < nodes.Size(); i++)
                {
                    var node = nodes.Get(i);
                    var info = owner.GetInfo(node);

                    // The gap passed to Constraint.Create is kept non-negative by swapping the operand order
                    // for negative coordinates. Example: centerX = -40 gives x + 40 = origin,
                    // while centerX = 40 gives origin + 40 = x.
                    var horizontal = info.centerX < 0d
                                   ? Constraint.Create(info.xVariable, -info.centerX, originX, true)
                                   : Constraint.Create(originX, info.centerX, info.xVariable, true);

                    var vertical = info.centerY < 0d
                                ? Constraint.Create(info.yVariable, -info.centerY, originY, true)
                                : Constraint.Create(originY, info.centerY, info.yVariable, true);

                    // Priority PPN puts these constraints first when SortByPriority orders the
                    // group's constraints.
                    horizontal.SetPriority(ConstraintPriority.PPN);
                    vertical.SetPriority(ConstraintPriority.PPN);
                    result.Append(horizontal);
                    result.Append(vertical);
                }

                return result;
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.IPR;
            }
        }

        /// <summary>
        /// Two modes. With createsDelimiters set, it builds its own delimiter variables and centres
        /// the grid; otherwise it reuses the x and y variables of delimiter nodes. In both modes,
        /// row and column minimum sizes are enforced and root-level nodes are tied to their cells.
        /// nodes must be set before ENDR runs, and AddGridConstraints does that.
        /// </summary>
        private class GridConstraint : LayouterConstraint
        {
            internal ArrayList<IConstraintLayoutNode> nodes;
            internal readonly LayoutGrid grid;
            internal readonly IMapper<IConstraintLayoutNode, LayoutGrid.CellDescriptor> cellMapper;
            internal readonly ArrayList<IConstraintLayoutNode> rowDelimiters;
            internal readonly ArrayList<IConstraintLayoutNode> columnDelimiters;
            internal Variable[] rowVariables;
            internal Variable[] columnVariables;
            internal Variable rowCenter;
            internal Variable columnCenter;
            internal readonly bool createsDelimiters;
            private ArrayList<Constraint> constraints;
            private readonly ConstraintLayouter owner;

            internal GridConstraint(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> rowDelimiters, ArrayList<IConstraintLayoutNode> columnDelimiters, LayoutGrid grid, IMapper<IConstraintLayoutNode, LayoutGrid.CellDescriptor> cellMapper) : base(owner)
            {
                this.owner = owner;
                this.rowDelimiters = rowDelimiters;
                this.columnDelimiters = columnDelimiters;
                this.grid = grid;
                this.cellMapper = cellMapper;
            }

            internal GridConstraint(ConstraintLayouter owner, LayoutGrid grid, IMapper<IConstraintLayoutNode, LayoutGrid.CellDescriptor> cellMapper) : base(owner)
            {
                this.owner = owner;
                this.grid = grid;
                this.cellMapper = cellMapper;
                createsDelimiters = true;
            }

            public override ArrayList<Constraint> ENDR()
            {
                SetConstraints(new ArrayList<Constraint>());

                if (createsDelimiters)
                {
                    var rowCount = grid.GetRows().Count;
                    var columnCount = grid.GetColumns().Count;

                    SetConstraints(new ArrayList<Constraint>());
                    // There is one delimiter more than rows. Delimiter i is the top of row i, and
                    // delimiter i+1 is its bottom.
                    rowVariables = new Variable[rowCount + 1];
                    columnVariables = new Variable[columnCount + 1];
                    // The two centre variables have weight 0 and start at 0. CenterRows and
                    // CenterColumns give them their desired positions.
                    rowCenter = new Variable(0d, 0d);
                    columnCenter = new Variable(0d, 0d);

                    // The totals sum each row's and each column's minimum size and are used below
                    // to centre the grid. Example: row heights 24, 30 and 40 give 94, so 47 lies
                    // on each side of the row centre.
                    var totalHeight = AddRowConstraints(grid);
                    var totalWidth = AddColumnConstraints(grid);

                    AddNodeConstraints(nodes, cellMapper);

                    var halfHeight = totalHeight / 2d;
                    CenterRows(halfHeight);
                    var halfWidth = totalWidth / 2d;
                    CenterColumns(halfWidth);

                    return GetConstraints();
                }

                // The delimiter nodes supply the variables, so every delimiter must have a
                // NodeInfo.
                rowVariables = new Variable[rowDelimiters.Size()];

                for (int j = 0; j < rowDelimiters.Size(); j++)
                {
                    rowVariables[j] = owner.GetInfo(rowDelimiters.Get(j)).yVariable;
                }

                columnVariables = new Variable[columnDelimiters.Size()];

                for (int k = 0; k < columnDelimiters.Size(); k++)
                {
                    columnVariables[k] = owner.GetInfo(columnDelimiters.Get(k)).xVariable;
                }

                AddRowConstraints(grid);
                AddColumnConstraints(grid);
                AddNodeConstraints(nodes, cellMapper);

                return GetConstraints();
            }

            /// <summary>
            /// Chains consecutive row delimiters with each row's minimum height, at priority uPL.
            /// When the grid creates its own delimiters, the inner and last ones are created here
            /// with weight 0.
            /// </summary>
            private double AddRowConstraints(LayoutGrid layoutGrid)
            {
                var rows = layoutGrid.GetRows();

                if (createsDelimiters)
                {
                    // Only the first delimiter is given weight 1 here. All inner delimiters get
                    // weight 0, and CenterRows gives the last one weight 1 as well.
                    rowVariables[0] = new Variable(1d, 0d);
                }

                double total = 0d;

                foreach (var row in rows)
                {
                    var index = row.Index;
                    var bottomPadding = row.BottomPadding;
                    var topPadding = row.TopPadding;
                    // A row is never shorter than its two paddings together. Example: minimum 20
                    // with paddings 8 + 16 gives 24.
                    var height = Math.Max(row.MinimumHeight, bottomPadding + topPadding);
                    total += height;

                    if (createsDelimiters)
                    {
                        rowVariables[index + 1] = new Variable(0d, 0d);
                    }

                    // Example: row 0 with height 24 links rowVariables[0] and rowVariables[1] with
                    // gap 24.
                    var constraint = Constraint.Create(rowVariables[index], height, rowVariables[index + 1]);
                    constraint.SetPriority(ConstraintPriority.uPL);
                    GetConstraints().Append(constraint);
                }

                return total;
            }

            /// <summary>
            /// Same scheme as the rows, using column widths and paddings. Example: minimum width 10
            /// with paddings 6 + 8 gives 14.
            /// </summary>
            private double AddColumnConstraints(LayoutGrid layoutGrid)
            {
                var columns = layoutGrid.GetColumns();

                if (createsDelimiters)
                {
                    columnVariables[0] = new Variable(1d, 0d);
                }

                double total = 0d;

                foreach (var column in columns)
                {
                    var index = column.Index;
                    var leftPadding = column.LeftPadding;
                    var rightPadding = column.RightPadding;
                    var width = Math.Max(column.MinimumWidth, leftPadding + rightPadding);
                    total += width;

                    if (createsDelimiters)
                    {
                        columnVariables[index + 1] = new Variable(0d, 0d);
                    }

                    var constraint = Constraint.Create(columnVariables[index], width, columnVariables[index + 1]);
                    constraint.SetPriority(ConstraintPriority.uPL);
                    GetConstraints().Append(constraint);
                }

                return total;
            }

            /// <summary>
            /// Example: cells in columns 2, 0 and 1 give first column 0 and last column 2.
            /// </summary>
            private LayoutGrid.Column[] GetColumnRange(LayoutGrid.CellDescriptor descriptor)
            {
                int minimumIndex = int.MaxValue;
                int maximumIndex = int.MinValue;
                LayoutGrid.Column firstColumn = null;
                LayoutGrid.Column lastColumn = null;

                foreach (var cell in descriptor.Cells)
                {
                    var column = cell.Column;
                    int index = column.Index;

                    // This tracks the lowest and highest column index among the descriptor's
                    // cells. Both entries stay null when the descriptor has no cells.
                    if (minimumIndex > index)
                    {
                        minimumIndex = index;
                        firstColumn = column;
                    }

                    // The strict test means a repeated maximum index keeps the first column seen.
                    if (maximumIndex >= index)
                    {
                        continue;
                    }

                    maximumIndex = index;
                    lastColumn = column;
                }

                return new[]
                       {
                               firstColumn,
                               lastColumn
                       };
            }

            private LayoutGrid.Row[] GetRowRange(LayoutGrid.CellDescriptor descriptor)
            {
                int minimumIndex = int.MaxValue;
                int maximumIndex = int.MinValue;
                LayoutGrid.Row firstRow = null;
                LayoutGrid.Row lastRow = null;

                // Same scan as GetColumnRange, over row indices.
                foreach (var cell in descriptor.Cells)
                {
                    var row = cell.Row;
                    int index = row.Index;

                    if (minimumIndex > index)
                    {
                        minimumIndex = index;
                        firstRow = row;
                    }

                    if (maximumIndex >= index)
                    {
                        continue;
                    }

                    maximumIndex = index;
                    lastRow = row;
                }

                return new[]
                       {
                               firstRow,
                               lastRow
                       };
            }

            private void AddNodeConstraints(ArrayList<IConstraintLayoutNode> gridNodes, IMapper<IConstraintLayoutNode, LayoutGrid.CellDescriptor> mapper)
            {
                for (int i = 0; i < gridNodes.Size(); i++)
                {
                    var node = gridNodes.Get(i);

                    // Only nodes without a parent are tied to grid cells here. Nested nodes follow
                    // their group, and CheckCellAssignment requires them to share its cell.
                    if (!ReferenceEquals(node.GetParent(), null))
                    {
                        continue;
                    }

                    var info = owner.nodeInfoMap[node];
                    var descriptor = mapper[node];

                    // Nodes without a cell descriptor are left unconstrained by the grid.
                    if (descriptor == null)
                    {
                        continue;
                    }

                    var rowRange = GetRowRange(descriptor);
                    var firstRow = rowRange[0];
                    var lastRow = rowRange[1];
                    // A node spanning several rows is bounded above by the top of its first row
                    // and below by the bottom delimiter of its last row. The row paddings are
                    // added to the node's own extents.
                    var top = rowVariables[firstRow.Index];
                    var bottom = rowVariables[lastRow.Index + 1];
                    // Example: a node in rows 1 and 2 uses rowVariables[1] above and
                    // rowVariables[3] below. With top padding 4 and top extent 10, the top
                    // constraint's gap is 14.
                    GetConstraints().Append(Constraint.Create(top, firstRow.TopPadding + info.TopExtent(), info.yVariable));
                    GetConstraints().Append(Constraint.Create(info.yVariable, lastRow.BottomPadding + info.BottomExtent(), bottom));
                    var columnRange = GetColumnRange(descriptor);
                    var firstColumn = columnRange[0];
                    var lastColumn = columnRange[1];
                    // Columns follow the same rule, using the left padding of the first column and
                    // the right padding of the last.
                    var left = columnVariables[firstColumn.Index];
                    var right = columnVariables[lastColumn.Index + 1];
                    GetConstraints().Append(Constraint.Create(left, firstColumn.LeftPadding + info.LeftExtent(), info.xVariable));
                    GetConstraints().Append(Constraint.Create(info.xVariable, lastColumn.RightPadding + info.RightExtent(), right));
                }
            }

            private void CenterRows(double halfHeight)
            {
                rowCenter.SetDesiredPosition(halfHeight);
                // Both outer delimiters and the center start at half the total height. The
                // constraints below then force half the height on each side of the center.
                rowVariables[0].SetDesiredPosition(halfHeight);
                rowVariables[rowVariables.Length - 1].SetDesiredPosition(halfHeight);
                // Raising the last delimiter's weight to 1 matches the first delimiter, so both
                // outer borders are weighted equally.
                rowVariables[rowVariables.Length - 1].SetWeight(1d);
                var upper = Constraint.Create(rowVariables[0], halfHeight, rowCenter);
                upper.SetPriority(ConstraintPriority.uPL);
                var lower = Constraint.Create(rowCenter, halfHeight, rowVariables[rowVariables.Length - 1]);
                lower.SetPriority(ConstraintPriority.uPL);
                GetConstraints().Append(upper);
                GetConstraints().Append(lower);
            }

            private void CenterColumns(double halfWidth)
            {
                // Columns are centred the same way as rows, around half the total width.
                columnCenter.SetDesiredPosition(halfWidth);
                columnVariables[0].SetDesiredPosition(halfWidth);
                columnVariables[columnVariables.Length - 1].SetDesiredPosition(halfWidth);
                columnVariables[columnVariables.Length - 1].SetWeight(1d);
                var leftHalf = Constraint.Create(columnVariables[0], halfWidth, columnCenter);
                leftHalf.SetPriority(ConstraintPriority.uPL);
                var rightHalf = Constraint.Create(columnCenter, halfWidth, columnVariables[columnVariables.Length - 1]);
                rightHalf.SetPriority(ConstraintPriority.uPL);
                GetConstraints().Append(leftHalf);
                GetConstraints().Append(rightHalf);
            }

            internal ArrayList<Constraint> GetConstraints()
            {
                return constraints;
            }

            internal void SetConstraints(ArrayList<Constraint> value)
            {
                constraints = value;
            }

            public override void mNTa()
            {
                if (!createsDelimiters)
                {
                    return;
                }

                // Between solver rounds the center and both outer delimiters are reset to the
                // midpoint of the current outer values. This recentring applies only to delimiters
                // this constraint created itself.
                var rowMiddle = (rowVariables[0].GetPosition() + rowVariables[rowVariables.Length - 1].GetPosition()) / 2d;
                rowCenter.SetDesiredPosition(rowMiddle);
                rowVariables[0].SetDesiredPosition(rowMiddle);
                rowVariables[rowVariables.Length - 1].SetDesiredPosition(rowMiddle);
                var columnMiddle = (columnVariables[0].GetPosition() + columnVariables[columnVariables.Length - 1].GetPosition()) / 2d;
                columnCenter.SetDesiredPosition(columnMiddle);
                columnVariables[0].SetDesiredPosition(columnMiddle);
                columnVariables[columnVariables.Length - 1].SetDesiredPosition(columnMiddle);
            }

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.EPl;
            }
        }

        /// <summary>
        /// Keeps otherNode inside the span around node on one axis, using two weight-0 helper
        /// variables as borders.
        /// </summary>
        private class InclusionConstraint : LayouterConstraint
        {
            private readonly IConstraintLayoutNode node;
            private readonly IConstraintLayoutNode otherNode;
            private readonly ConstraintOrientation orientation;
            private readonly double distance;
            private readonly ConstraintLayouter owner;

            public InclusionConstraint(ConstraintLayouter owner, IConstraintLayoutNode node, IConstraintLayoutNode otherNode, ConstraintOrientation orientation, double distance) : base(owner)
            {
                this.owner = owner;
                this.node = node;
                this.otherNode = otherNode;
                this.orientation = orientation;
                this.distance = distance;
            }

            public override ArrayList<Constraint> ENDR()
            {
                return CreateConstraints();
            }

            public override void mNTa() {}

            internal override LayouterConstraintKind GetKind()
            {
                return LayouterConstraintKind.cPY;
            }

            private ArrayList<Constraint> CreateConstraints()
            {
                var result = new ArrayList<Constraint>(4);
                var start = new Variable(0d, 0d);
                var end = new Variable(0d, 0d);
                var nodeInfo = owner.GetInfo(node);
                var nodeVariable = orientation == ConstraintOrientation.Horizontal ? nodeInfo.xVariable : nodeInfo.yVariable;
                var otherInfo = owner.GetInfo(otherNode);
                var otherVariable = orientation == ConstraintOrientation.Horizontal ? otherInfo.xVariable : otherInfo.yVariable;

                // The other node is kept between start and end, and the node itself lies at least
                // its extent plus the other's extent plus the distance from both. Together these
                // place the other node inside the node's span.
                var leadingDistance = (orientation == ConstraintOrientation.Horizontal
                               ? nodeInfo.LeftExtent() + otherInfo.RightExtent()
                               : nodeInfo.TopExtent()
                               + otherInfo.BottomExtent()) + distance;

                // Example: horizontal orientation, node left extent 30, other right extent 10 and
                // distance 5 give a leading gap of 45.
                result.Append(Constraint.Create(start, leadingDistance, nodeVariable, true));

                var trailingDistance = (orientation == ConstraintOrientation.Horizontal
                                ? nodeInfo.RightExtent() + otherInfo.LeftExtent()
                                : nodeInfo.BottomExtent()
                                + otherInfo.TopExtent()) + distance;

                result.Append(Constraint.Create(nodeVariable, trailingDistance, end, true));
                // otherNode's centre is tied between the two helper borders with gap 0.
                result.Append(Constraint.Create(start, 0d, otherVariable));
                result.Append(Constraint.Create(otherVariable, 0d, end));

                return result;
            }
        }

        /// <summary>
        /// Holds the operands of a non-overlap constraint, so TryAddConstraint can check for an
        /// existing one before anything is created. Create tags the constraint with its kind and
        /// priority JPA.
        /// </summary>
        private sealed class PendingSeparation
        {
            private readonly Variable source;
            private readonly Variable target;
            private readonly double distance;
            private readonly LayouterConstraintKind type;

            internal PendingSeparation(Variable source, double distance, Variable target, LayouterConstraintKind type)
            {
                this.source = source;
                this.distance = distance;
                this.target = target;
                this.type = type;
            }

            public Constraint Create()
            {
                var constraint = Constraint.Create(source, distance, target, type);
                constraint.SetPriority(ConstraintPriority.JPA);

                return constraint;
            }
        }

        /// <summary>
        /// Collects the overlap pairs reported by the sweep. It applies the separation check, the
        /// size check and the filter check, in that order.
        /// </summary>
        private sealed class OverlapCollector : OverlapSweep.IOverlapHandler
        {
            private readonly IOverlapFilter filter;
            private readonly ArrayList<IConstraintLayoutNode[]> pairs;

            internal OverlapCollector(IOverlapFilter filter)
            {
                pairs = new ArrayList<IConstraintLayoutNode[]>();
                this.filter = filter;
            }

            public void OnOverlap(object a, object b)
            {
                // Both box kinds derive from NodeBox, so group content boxes pass this cast too.
                var firstBox = (NodeBox)a;
                var secondBox = (NodeBox)b;

                // The casts yield null only for null inputs, and such reports are ignored.
                if (firstBox == null || secondBox == null)
                {
                    return;
                }

                // A pair is reported only if at least one box requires separation.
                if (!firstBox.RequiresSeparation() && !secondBox.RequiresSeparation())
                {
                    return;
                }

                var firstBounds = firstBox.Bounds;
                var secondBounds = secondBox.Bounds;
                var firstLeft = firstBounds.X;
                var firstRight = firstLeft + firstBounds.Width;
                var secondLeft = secondBounds.X;
                var secondRight = secondLeft + secondBounds.Width;
                // The overlap is the smaller of the two reach-past distances. Example: first 0..40
                // and second 30..80 give min(10, 80) = 10.
                var overlapX = Math.Min(firstRight - secondLeft, secondRight - firstLeft);
                var firstTop = firstBounds.Y;
                var firstBottom = firstTop + firstBounds.Height;
                var secondTop = secondBounds.Y;
                var secondBottom = secondTop + secondBounds.Height;
                var overlapY = Math.Min(firstBottom - secondTop, secondBottom - firstTop);

                // Pairs whose overlap on either axis is at most 0.001 are treated as not
                // overlapping. This keeps rounding noise from creating constraints.
                if (!(Math.Min(overlapX, overlapY) > 0.001))
                {
                    return;
                }

                var firstNode = firstBox.Info.node;
                var secondNode = secondBox.Info.node;

                if (filter != null && !filter.GNTb(firstNode, secondNode))
                {
                    return;
                }

                GetPairs().Append(new[]
                           {
                                   firstNode,
                                   secondNode
                           });

                // These flags record from which sides each box is overlapped. tXuK counts them to
                // detect nodes squeezed from several directions.
                if (firstRight > secondLeft + 0.001)
                {
                    // Example: first 0..40 and second 30..80 set first's horizontalOverlapStart
                    // (40 > 30) and horizontalOverlapEnd (80 > 40), and second's start (30 > 0).
                    // Second's end stays unset, because 40 is not beyond 80.
                    firstBox.Info.horizontalOverlapStart = true;
                }

                if (secondRight > firstRight + 0.001)
                {
                    firstBox.Info.horizontalOverlapEnd = true;
                }

                if (secondLeft > firstLeft + 0.001)
                {
                    secondBox.Info.horizontalOverlapStart = true;
                }

                if (firstRight > secondRight + 0.001)
                {
                    secondBox.Info.horizontalOverlapEnd = true;
                }

                if (firstBottom > secondTop + 0.001)
                {
                    firstBox.Info.verticalOverlapStart = true;
                }

                if (secondBottom > firstBottom + 0.001)
                {
                    firstBox.Info.verticalOverlapEnd = true;
                }

                if (secondTop > firstTop + 0.001)
                {
                    secondBox.Info.verticalOverlapStart = true;
                }

                if (firstBottom > secondBottom + 0.001)
                {
                    secondBox.Info.verticalOverlapEnd = true;
                }
            }

            public ArrayList<IConstraintLayoutNode[]> GetPairs()
            {
                return pairs;
            }
        }

        /// <summary>
        /// Axis-aligned box for the overlap sweep, built from a node's solved position, extents,
        /// margin and distance factor.
        /// </summary>
        private class NodeBox : IPlaneObject
        {
            internal readonly NodeInfo Info;
            internal readonly RectD bounds;

            protected NodeBox(NodeInfo info, RectD bounds)
            {
                Info = info;
                this.bounds = bounds;
            }

            internal static NodeBox Create(NodeInfo info, double marginX, double marginY, double factor)
            {
                var boxBounds = ComputeBounds(info, marginX, marginY, factor);
                return new NodeBox(info, boxBounds);
            }

            public RectD Bounds
            {
                get { return bounds; }
            }

            internal static RectD ComputeBounds(NodeInfo info, double marginX, double marginY, double factor)
            {
                // Example: extents 20 and 20, margin 5 and factor 0.5 give width 20, a box width
                // of 25 and a left edge 12.5 left of the centre.
                var width = (info.LeftExtent() + info.RightExtent()) * factor;
                var height = (info.TopExtent() + info.BottomExtent()) * factor;

                // The margin and the node extents are both scaled by the factor around the node's
                // current solved center, so a factor below 1 shrinks the area that must stay free.
                return new RectD(info.xVariable.GetPosition() - (info.LeftExtent() + marginX) * factor, info.yVariable.GetPosition() - (info.TopExtent() + marginY) * factor, width + marginX * 2d * factor, height + marginY * 2d * factor);
            }

            public virtual bool RequiresSeparation()
            {
                // Plain node boxes require separation only for nodes selected by CXRc.
                return !Info.overlapAllowed;
            }
        }

        /// <summary>
        /// A box around a group's content, taken from its children's current node bounds through
        /// CNwD, not from solver variables.
        /// </summary>
        private sealed class GroupContentBox : NodeBox
        {
            internal static GroupContentBox CreateForGroup(NodeInfo info, double marginX, double marginY, double factor)
            {
                var boxBounds = ComputeContentBounds(info, marginX, marginY, factor);
                return new GroupContentBox(info, boxBounds);
            }

            internal static RectD ComputeContentBounds(NodeInfo info, double marginX, double marginY, double factor)
            {
                var children = info.node.GetChildren();
                var first = children.Get(0);
                var bounds = first.CNwD();
                var left = bounds.X - first.qNwG();
                var right = bounds.X + bounds.Width + first.HNwo();
                var top = bounds.Y - first.FNwi();
                var bottom = bounds.Y + bounds.Height + first.ENwQ();

                for (int i = 1; i < children.Size(); i++)
                {
                    bounds = children.Get(i).CNwD();
                    // The insets of the first child are used for the bounds of every child.
                    left = Math.Min(left, bounds.X - first.qNwG());
                    top = Math.Min(top, bounds.Y - first.FNwi());
                    right = Math.Max(right, bounds.X + bounds.Width + first.HNwo());
                    bottom = Math.Max(bottom, bounds.Y + bounds.Height + first.ENwQ());
                }

                return new RectD(left, top, right - left, bottom - top);
            }

            public override bool RequiresSeparation()
            {
                return Info.hasOverlappingContent;
            }

            public GroupContentBox(NodeInfo info, RectD bounds) : base(info, bounds) {}
        }

        /// <summary>
        /// Base of all high-level constraints. gyzP records a parent taken from a node, and ayz8
        /// and Lyzx accept nodes whose parent is that same object by reference. PyzO and Byzr
        /// append the constraint to the nodes' constraint lists. ENDR expands it into solver
        /// constraints, and mNTa is called after every solver round.
        /// </summary>
        internal abstract class LayouterConstraint
        {
            internal IConstraintLayoutNode jyzo;
            private readonly ConstraintLayouter owner;
            public abstract ArrayList<Constraint> ENDR();
            public abstract void mNTa();
            internal abstract LayouterConstraintKind GetKind();

            /// <summary>
            /// Returns false at the first node whose parent differs from jyzo. An empty list
            /// passes.
            /// </summary>
            internal bool Lyzx(ArrayList<IConstraintLayoutNode> nodes)
            {
                for (int i = 0; i < nodes.Size(); i++)
                {
                    var node = nodes.Get(i);

                    if (!ayz8(node))
                    {
                        return false;
                    }
                }

                return true;
            }

            internal bool ayz8(IConstraintLayoutNode node)
            {
                // Parents are compared by reference, so two nodes under the root both have parent
                // null and match.
                if (!ReferenceEquals(node.GetParent(), jyzo))
                {
                    return false;
                }

                return true;
            }

            public void gyzP(IConstraintLayoutNode node)
            {
                jyzo = node.GetParent();
            }

            internal void PyzO(IConstraintLayoutNode node)
            {
                // The node must have a NodeInfo. The registration paths call this only for known
                // nodes.
                owner.GetInfo(node).constraints.Append(this);
            }

            internal void Byzr(ArrayList<IConstraintLayoutNode> nodes)
            {
                for (int i = 0; i < nodes.Size(); i++)
                {
                    PyzO(nodes.Get(i));
                }
            }

            internal LayouterConstraint(ConstraintLayouter owner)
            {
                this.owner = owner;
            }
        }

        /// <summary>
        /// Synthetic root group. It reports weight 0, ANwO -1, zero insets and extents, and no
        /// parent. Its fixed, MNwa and DNw9 flags are false, and it ignores bounds written to it.
        /// </summary>
        private sealed class RootNode : IConstraintLayoutNode
        {
            private readonly ArrayList<IConstraintLayoutNode> children;

            public void AddChild(IConstraintLayoutNode child)
            {
                children.Append(child);
            }

            public RectD CNwD()
            {
                // The root reports a very large size whose doubled value, as used in X + Width,
                // stays finite.
                return new RectD(0d, 0d, 8.988465674311579E+307, 8.988465674311579E+307);
            }

            public InsetsD GetInsets()
            {
                return new InsetsD(0d, 0d, 0d, 0d);
            }

            public SizeD GetMinimumSize()
            {
                return SizeD.Zero;
            }

            public bool pNwK()
            {
                return false;
            }

            public bool MNwa()
            {
                return false;
            }

            public bool DNw9()
            {
                return false;
            }

            public object JNww()
            {
                return null;
            }

            public void CNwj(RectD bounds) {}
            
            public double bNwT()
            {
                return 0d;
            }

            public IConstraintLayoutNode GetParent()
            {
                return null;
            }

            public ArrayList<IConstraintLayoutNode> GetChildren()
            {
                return children;
            }

            public int ANwO()
            {
                return -1;
            }

            public double HNwo()
            {
                return 0d;
            }

            public double qNwG()
            {
                return 0d;
            }

            public double ENwQ()
            {
                return 0d;
            }

            public double FNwi()
            {
                return 0d;
            }

            public bool wNwP()
            {
                return false;
            }

            public bool MNw8()
            {
                // The root returns true here, so it is skipped wherever nodes with MNw8 set are
                // filtered out.
                return true;
            }

            public RootNode()
            {
                children = new ArrayList<IConstraintLayoutNode>();
            }
        }

        private sealed class SolverCallback : Solver.ISatisfyListener
        {
            private readonly ArrayList<IConstraintLayoutNode> nodes;
            private readonly Solver solver;
            private readonly ArrayList<LayouterConstraint> constraints;
            private readonly ConstraintLayouter owner;

            internal SolverCallback(ConstraintLayouter owner, ArrayList<IConstraintLayoutNode> nodes, Solver solver, ArrayList<LayouterConstraint> constraints)
            {
                this.owner = owner;
                this.nodes = nodes;
                this.solver = solver;
                this.constraints = constraints;
            }

            /// <summary>
            /// Overlap constraints are recomputed from the current positions in each solver round,
            /// because every round moves the nodes.
            /// </summary>
            public void OnSatisfied()
            {
                if (!owner.allowOverlaps)
                {
                    var pairs = owner.SXuH(nodes);
                    // The new pairs go straight into the running solver. tXuK's duplicate check
                    // keeps a pair already separated on the same axis from getting a second
                    // constraint.
                    solver.AddConstraints(owner.tXuK(pairs));
                }

                for (int i = 0; i < constraints.Size(); i++)
                {
                    // Only GridConstraint does work here; every other kind's mNTa is empty.
                    constraints.Get(i).mNTa();
                }

                // Called last in each round, after the new constraints are in place.
                solver.ResetUnsatisfiableConstraints();
            }
        }

        /// <summary>
        /// Returning false from GNTb drops a candidate overlap pair.
        /// </summary>
        internal interface IOverlapFilter
        {
            bool GNTb(IConstraintLayoutNode first, IConstraintLayoutNode second);
        }

        /// <summary>
        /// Receives the computed size and the content bounds, which may be null. The returned size
        /// is used as is.
        /// </summary>
        internal interface ISizeAdjuster
        {
            SizeD PNTN(IConstraintLayoutNode group, double width, double height, RectD? contentBounds);
        }

        /// <summary>
        /// Receives a group's children after their bounds were written from the current solved
        /// centres. Positions it sets are read back.
        /// </summary>
        internal interface IChildArranger
        {
            void Run(ArrayList<IConstraintLayoutNode> nodes);
        }

        /// <summary>
        /// One overload per registration path: a pair for RegisterPair, two lists for
        /// RegisterGroups, an array for RegisterNodes, a list for RegisterGroup, and a reference
        /// with a list for RegisterWithReference. Returning false drops the constraint.
        /// </summary>
        internal interface IGridCellFilter
        {
            bool ENTL(LayouterConstraintKind type, IConstraintLayoutNode first, IConstraintLayoutNode second);
            bool ENTL(LayouterConstraintKind type, ArrayList<IConstraintLayoutNode> firstNodes, ArrayList<IConstraintLayoutNode> secondNodes);
            bool ENTL(LayouterConstraintKind type, IConstraintLayoutNode[] nodes);
            bool ENTL(LayouterConstraintKind type, ArrayList<IConstraintLayoutNode> nodes);
            bool ENTL(LayouterConstraintKind type, IConstraintLayoutNode reference, ArrayList<IConstraintLayoutNode> nodes);
        }
    }
}
