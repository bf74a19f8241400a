namespace zaldaNia.Layout.Grouping
{
    using System;
    using System.Collections.Generic;
    using W3;
    using zaldaNia.Annotations;
    using zaldaNia.Geometry;
    using zaldaNia.Layout.Graph;

    /// <summary>
    /// This stage implements a layout algorithm that works around existing groups.
    /// Groups will be hidden for the core layout and their size will be adapted to 
    /// the layout outcome.
    /// </summary>
    public class GroupHidingStage : LayoutStageBase
    {
        /// <summary>
        /// Set only while group nodes are hidden; RestoreGroupNodes does nothing when it is null.
        /// </summary>
        private LayoutGraphHider hider;
        private RestoreToken groupingRestoreToken;
        private readonly RecursiveGroupLayout groupLayout;
        private bool resetEdgePaths;

        /// <summary>
        /// Creates a new instance of <see cref="GroupHidingStage"/> with an optional core layout.
        /// </summary>
        /// <param name="coreLayout">Optional core graph layout algorithm to execute after groups have been hidden.</param>
        public GroupHidingStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
            : base(coreLayout)
        {
            // Used after the core layout to recompute group bounds around their new content.
            groupLayout = new RecursiveGroupLayout(null, null);
            groupLayout.ConsiderEmptyGroups = true;
        }

        /// <summary>
        /// Gets or sets a flag that specifies whether edges at hidden group nodes
        /// will be cleared of their control points when the groups are restored.
        /// </summary>
        public bool ResetEdgePaths
        {
            get
            {
                return resetEdgePaths;
            }
            set
            {
                resetEdgePaths = value;
            }
        }

        /// <summary>
        /// Whether or not to consider empty groups for hiding.
        /// </summary>
        /// <remarks>
        /// If this option is enabled, empty groups are hidden by this layout algorithm
        /// and will not be affected by the core layout stage, i.e., the core layout will not take
        /// the nodes of empty groups into account.
        /// </remarks>
        public bool HidingEmptyGroupNodes
        {
            get
            {
                return groupLayout.ConsiderEmptyGroups;
            }
            set
            {
                groupLayout.ConsiderEmptyGroups = value;
            }
        }

        internal void HideGroups([NotNull] LayoutGraph graph)
        {
            this.HideGroupNodes(graph);
            this.HideGroupingStructure(graph);
        }

        /// <summary>
        /// Restores in reverse order of hiding: grouping structure first, then group nodes.
        /// </summary>
        internal void RestoreGroups()
        {
            this.RestoreGroupingStructure();
            this.RestoreGroupNodes();
        }

        private void HideGroupNodes(LayoutGraph graph)
        {
            if (!GraphPathHelpers.HasLayoutGrid(graph))
            {
                return;
            }

            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            bool hidingEmptyGroupNodes = this.HidingEmptyGroupNodes;
            HashSet<object> set = new HashSet<object>();
            // Without empty-group hiding, only groups that are the parent of some node are hidden,
            // so empty groups stay visible to the core layout.
            if (!hidingEmptyGroupNodes)
            {
                foreach (Node node in graph.Nodes)
                {
                    set.Add(grouping.GetParent(node));
                }
            }

            this.hider = new LayoutGraphHider(graph);
            foreach (Node node2 in graph.Nodes)
            {
                if (grouping.IsGroupNode(node2) && (hidingEmptyGroupNodes || set.Contains(node2)))
                {
                    this.hider.Hide(node2);
                }
            }
        }

        private void RestoreGroupNodes()
        {
            if (this.hider == null)
            {
                return;
            }

            // Hidden nodes are captured before unhiding, because the hider's list is no longer
            // available afterwards.
            HashSet<Node> set = new HashSet<Node>();
            if (this.ResetEdgePaths)
            {
                foreach (Node node in this.hider.HiddenNodes)
                {
                    set.Add(node);
                }
            }

            this.hider.UnhideAll();
            LayoutGraph graph = this.hider.Graph;
            // Group bounds are recomputed only after all group nodes are back in the graph.
            groupLayout.ApplyLayout(graph);
            this.hider = null;
            if (this.ResetEdgePaths)
            {
                foreach (Edge edge in graph.Edges)
                {
                    // An edge is cleaned if either end was a hidden group; the port offset is
                    // cleared only on the side that touched it.
                    bool flag = set.Contains(edge.Source);
                    bool flag2 = set.Contains(edge.Target);
                    if (flag || flag2)
                    {
                        edge.ClearBends();
                        if (flag)
                        {
                            edge.SourcePortOffset = PointD.Origin;
                        }

                        if (flag2)
                        {
                            edge.TargetPortOffset = PointD.Origin;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the implementation of <see cref="IGroupBoundsCalculator"/> to use.
        /// </summary>
        /// <remarks>
        /// By configuring a custom <see cref="IGroupBoundsCalculator"/> implementation, you can specify the bounds of the group nodes yourself.
        /// </remarks>
        [CanBeNull]
        public IGroupBoundsCalculator GroupBoundsCalculator
        {
            get
            {
                return this.groupLayout.GroupBoundsCalculator;
            }
            set
            {
                this.groupLayout.GroupBoundsCalculator = value;
            }
        }

        private void HideGroupingStructure(LayoutGraph graph)
        {
            this.groupingRestoreToken = LayoutGraphGrouping.HideGrouping(graph);
        }

        private void RestoreGroupingStructure()
        {
            var grouping = this.groupingRestoreToken;
            grouping?.Restore();
            this.groupingRestoreToken = null;
        }

        /// <summary>
        /// Applies the core layout after hiding the groups.
        /// </summary>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // Without a core layout, groups are neither hidden nor resized.
            if (CoreLayout == null)
            {
                return;
            }

            this.HideGroups(graph);    
            // The core layout runs in its own context layer so data it sets does not remain
            // afterwards.
            using (graph.Context.PushLayer(null))
            {
                CoreLayout.ApplyLayout(graph);
            }

            // Not reached if the core layout throws, so groups then stay hidden.
            this.RestoreGroups();
        }
    }
}
