/*
 * Configures and runs an orthogonal layout built on an OrthogonalGroupGridLayout core wrapped by a
 * stack of layout stages. Some setters forward options to the core at once; others only store them
 * in fields, which ApplyCoreLayout copies into the core or into a one-off OrthogonalLayout.
 * ApplyLayout hides self-loops at group nodes when self-loop routing is off and syncs the
 * component layout with grid spacing and labeling flags. It then runs the stage stack with
 * ApplyCoreLayout as its core, routes the hidden loops with a scoped SelfLoopRouter, and may place
 * their labels. Changing either integrated labeling flag reconfigures the label position keeper
 * stage immediately.
 */
#nullable enable

using System;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Grouping;
using static W3.LabelPositionKeeperStage;
using static W3.MgfY;

namespace W3
{
    internal class OrthogonalLayoutAlgorithm : ILayoutAlgorithm
    {
        /// <summary>
        /// Lays out graphs with more than one node; several setters write options straight into it,
        /// so its state persists between layout calls.
        /// </summary>
        private readonly OrthogonalGroupGridLayout core;

        /// <summary>
        /// Null until first requested through GetEdgeDescriptor or set through SetEdgeDescriptor.
        /// </summary>
        private OrthogonalLayoutEdgeDescriptor? edgeDescriptor;

        /// <summary>
        /// Last accepted quality in [0, 1]; the core flags derived from it are pushed when it is
        /// set, not at layout time.
        /// </summary>
        private double quality;

        private bool integratedEdgeLabeling;

        private bool integratedNodeLabeling;

        private bool alignDegreeOneNodes;

        /// <summary>
        /// Defaults to unlimited; copied into the core or the single-node layout on each
        /// ApplyCoreLayout call.
        /// </summary>
        private TimeSpan stopDuration = TimeSpan.MaxValue;

        /// <summary>
        /// Holds the stages wrapped around the core; the stage properties below fetch individual
        /// stages from it by type.
        /// </summary>
        private readonly LayoutStageStack layoutStages = new LayoutStageStack();

        private bool preferParallelRoutes = true;

        /// <summary>
        /// These keys reuse the OrthogonalLayout keys, so per-edge data registered under them is
        /// shared with that layout.
        /// </summary>
        public static readonly EdgeDataKey<OrthogonalLayoutEdgeDescriptor> EdgeDescriptorDataKey =
            OrthogonalLayout.EdgeDescriptorDataKey;

        public static readonly EdgeDataKey<double> EdgeCrossingCostDataKey = OrthogonalLayout.EdgeCrossingCostDataKey;

        public static readonly EdgeDataKey<double> EdgeBendCostDataKey = OrthogonalLayout.EdgeBendCostDataKey;

        /// <summary>
        /// The core is created first because SetQuality and ConfigureStages forward options to it.
        /// The labeling stage is configured only after ConfigureStages has enabled the default
        /// stages it is fetched from.
        /// </summary>
        public OrthogonalLayoutAlgorithm()
        {
            this.core = new OrthogonalGroupGridLayout();
            this.SetQuality(1);
            this.ConfigureStages();
            this.UpdateLabelingStage();
        }

        /// <summary>
        /// Self-loop routing starts disabled, which makes ApplyLayout hide and route group-node
        /// self-loops itself. Parallel-edge routing follows the core's h24J result.
        /// </summary>
        private void ConfigureStages()
        {
            this.LayoutStages.EnableDefaults();
            this.SetGroupHidingEnabled(false);
            this.SetSelfLoopRoutingEnabled(false);
            this.SetParallelEdgeRoutingEnabled(this.core.h24J());
            this.Orientation.EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore;
        }

        [NotNull]
        public LayoutStageStack LayoutStages => this.layoutStages;

        [NotNull]
        public OrientationStage Orientation => this.LayoutStages.Get<OrientationStage>();

        [NotNull]
        public SelfLoopRouter SelfLoopRouting => this.LayoutStages.Get<SelfLoopRouter>();

        [NotNull]
        public ParallelEdgeRouter ParallelEdgeRouting => this.LayoutStages.Get<ParallelEdgeRouter>();

        [NotNull]
        public GenericLabeling GenericLabelingStage => this.LayoutStages.Get<GenericLabeling>();

        [NotNull]
        public GroupHidingStage GroupHiding => this.LayoutStages.Get<GroupHidingStage>();

        /// <summary>
        /// Configured from the two integrated labeling flags; ApplyLayout reads its edge-label
        /// setting to decide whether self-loop labels are placed.
        /// </summary>
        [NotNull]
        public LabelPositionKeeperStage IntegratedLabelingStage => this.LayoutStages.Get<LabelPositionKeeperStage>();

        public void SetGroupHidingEnabled(bool value)
        {
            this.GroupHiding.Enabled = value;
        }

        public bool IsParallelEdgeRoutingEnabled()
        {
            return this.ParallelEdgeRouting.Enabled;
        }

        public void SetParallelEdgeRoutingEnabled(bool value)
        {
            this.ParallelEdgeRouting.Enabled = value;
        }

        public bool IsSelfLoopRoutingEnabled()
        {
            return this.SelfLoopRouting.Enabled;
        }

        public void SetSelfLoopRoutingEnabled(bool value)
        {
            this.SelfLoopRouting.Enabled = value;
        }

        public void SetGenericLabelingEnabled(bool value)
        {
            this.GenericLabelingStage.Enabled = value;
        }

        public TimeSpan GetStopDuration()
        {
            return this.stopDuration;
        }

        public void SetStopDuration(TimeSpan value)
        {
            // Zero is accepted; only negative tick counts are rejected.
            if (value.Ticks < 0)
            {
                throw new ArgumentException("Negative duration");
            }

            this.stopDuration = value;
        }

        public bool GetAlignDegreeOneNodes()
        {
            return this.alignDegreeOneNodes;
        }

        public void SetAlignDegreeOneNodes(bool value)
        {
            this.alignDegreeOneNodes = value;
        }

        public bool GetCoreOptionA()
        {
            return this.core.y24f();
        }

        public void SetCoreOptionA(bool value)
        {
            this.core.i240(value);
        }

        public bool GetCoreOptionB()
        {
            return this.core.F24Z();
        }

        public void SetCoreOptionB(bool value)
        {
            this.core.s24s(value);
        }

        /// <summary>
        /// Protected factory that GetEdgeDescriptor calls on first access when no descriptor was
        /// set.
        /// </summary>
        protected OrthogonalLayoutEdgeDescriptor CreateEdgeDescriptor()
        {
            return new OrthogonalLayoutEdgeDescriptor();
        }

        public OrthogonalLayoutEdgeDescriptor GetEdgeDescriptor()
        {
            if (this.edgeDescriptor == null)
            {
                this.edgeDescriptor = this.CreateEdgeDescriptor();
            }

            return this.edgeDescriptor;
        }

        public void SetEdgeDescriptor(OrthogonalLayoutEdgeDescriptor value)
        {
            // Null is rejected rather than reset to the lazily created default.
            if (value == null)
            {
                throw new ArgumentException();
            }

            this.edgeDescriptor = value;
        }

        public bool GetIntegratedNodeLabeling()
        {
            return this.integratedNodeLabeling;
        }

        public void SetIntegratedNodeLabeling(bool value)
        {
            this.integratedNodeLabeling = value;
            // Each change to either flag reapplies both flags to the labeling stage, keeping the
            // stage in step with the fields.
            this.UpdateLabelingStage();
        }

        public bool GetIntegratedEdgeLabeling()
        {
            return this.integratedEdgeLabeling;
        }

        public void SetIntegratedEdgeLabeling(bool value)
        {
            this.integratedEdgeLabeling = value;
            this.UpdateLabelingStage();
        }

        private void UpdateLabelingStage()
        {
            // Passes the edge flag before the node flag to the Configure method imported from
            // LabelPositionKeeperStage.
            Configure(this.IntegratedLabelingStage, this.integratedEdgeLabeling, this.integratedNodeLabeling);
        }

        public bool GetPreferParallelRoutes()
        {
            return this.preferParallelRoutes;
        }

        public void SetPreferParallelRoutes(bool value)
        {
            this.preferParallelRoutes = value;
        }

        public double GetQuality()
        {
            return this.quality;
        }

        public void SetQuality(double value)
        {
            // Both bounds are inclusive, so 0 and 1 are legal.
            if (value < 0 || value > 1)
            {
                throw new ArgumentException("Illegal value for quality value: " + value);
            }

            // Example: 0.3 sends false to r2z3 (0.3 < 0.5) and true to H2zm (0.3 >= 0.2); 0.6
            // sends true to both and 0.1 false to both. The field is updated only after both core
            // calls.
            this.core.r2z3(!(value < 0.5));
            this.core.H2zm(!(value < 0.2));
            this.quality = value;
        }

        public int GetGridSpacing()
        {
            return this.core.r2zW();
        }

        public void SetGridSpacing(int value)
        {
            // Values below 1, such as 0 or negatives, are rejected before reaching the core.
            if (value < 1)
            {
                throw new ArgumentException("Illegal value for grid size: " + value);
            }

            this.core.w2z2(value);
        }

        public ComponentLayout GetComponentLayout()
        {
            return this.core.Q24u;
        }

        public void SetComponentLayout(ComponentLayout value)
        {
            this.core.Q24u = value;
        }

        public void SetComponentLayoutEnabled(bool value)
        {
            // Toggles the Enabled flag on the object returned by GetComponentLayout, which is read
            // from the core.
            this.GetComponentLayout().Enabled = value;
        }

        public void SetOrientationEnabled(bool value)
        {
            this.Orientation.Enabled = value;
        }

        /// <summary>
        /// Passed to LinkCoreLayouts by ApplyLayout, so it runs inside all enabled stages.
        /// </summary>
        protected internal void ApplyCoreLayout(LayoutGraph graph)
        {
            // With no edges the core is skipped, and only the node at the start of a fresh cursor
            // is moved to the origin.
            if (graph.Edges.Count == 0)
            {
                graph.Create_Node_Cursor().Current.Layout.SetLocation(0, 0);
            }
            else if (graph.Nodes.Count == 1)
            {
                // A single node that has edges can only carry self-loops; it is laid out by a
                // fresh OrthogonalLayout built from this object's options instead of the core.
                new OrthogonalLayout
                {
                    EdgeLabelPlacement = this.GetIntegratedEdgeLabeling() ? EdgeLabelPlacement.Integrated : EdgeLabelPlacement.Ignore,
                    StopDuration = this.stopDuration,
                    GridSpacing = this.GetGridSpacing(),
                    AlignDegreeOneNodes = this.GetAlignDegreeOneNodes(),
                    NodeLabelPlacement = this.GetIntegratedNodeLabeling() ? NodeLabelPlacement.Consider : NodeLabelPlacement.Ignore,
                    PreferParallelRoutes = this.GetPreferParallelRoutes()
                }.ApplyLayout(graph);
            }
            else
            {
                // On the multi-node path, the stored options are copied into the core on every
                // call, so changes made between layouts take effect here.
                this.core.v24c(this.stopDuration);
                this.core.N24z(this.GetEdgeDescriptor());
                this.core.Q24u = this.GetComponentLayout();
                this.core.o24k(this.GetAlignDegreeOneNodes());
                this.core.U24p(this.GetPreferParallelRoutes());
                this.core.o24X(graph);
            }
        }

        public void ApplyLayout([NotNull] LayoutGraph graph)
        {
            var yList = new YList<Edge>();
            var mapper = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            var layoutGraphHider = new LayoutGraphHider(graph);
            // Loops are hidden only while the self-loop routing stage is off; when it is on, they
            // stay in the graph for the stage stack.
            if (!IsSelfLoopRoutingEnabled())
            {
                foreach (var edge in graph.Edges)
                {
                    if (edge.SelfLoop && graph.IsGroupNode(edge.Source))
                    {
                        yList.Add(edge);
                        mapper[edge] = true;
                        layoutGraphHider.Hide(edge);
                    }
                }
            }

            // Component spacing is set equal to the grid spacing, so a grid spacing of 10 gives 10
            // for both.
            this.GetComponentLayout().GridSpacing = this.GetGridSpacing();
            this.GetComponentLayout().ComponentSpacing = this.GetGridSpacing();
            this.GetComponentLayout().NodeLabelPlacement = this.GetIntegratedNodeLabeling() ? BasicNodeLabelPlacement.Consider : BasicNodeLabelPlacement.Ignore;
            this.GetComponentLayout().EdgeLabelPlacement = this.GetIntegratedEdgeLabeling() ? BasicEdgeLabelPlacement.Consider : BasicEdgeLabelPlacement.Ignore;
            // The hidden loops stay absent for the whole stage-stack run and are restored only
            // afterwards.
            LayoutStageStack.LinkCoreLayouts(this.LayoutStages.Stack, this.ApplyCoreLayout).ApplyLayout(graph);
            if (yList.Count > 0)
            {
                layoutGraphHider.UnhideAll();
                // The self-loop scope is saved, replaced and restored in the same way as in
                // GroupSelfLoopStage, scoping the router to the loops hidden above.
                var mapper2 = graph.Context.GetItemData<bool>(SelfLoopRouter.SelfLoopScopeDataKey);
                graph.Context.AddItemData(SelfLoopRouter.SelfLoopScopeDataKey, mapper);
                new SelfLoopRouter(null).ApplyLayout(graph);
                graph.Context.Remove<bool>(SelfLoopRouter.SelfLoopScopeDataKey);
                if (mapper2 != null)
                {
                    graph.Context.AddItemData(SelfLoopRouter.SelfLoopScopeDataKey, mapper2);
                }

                var labelingStage = this.IntegratedLabelingStage;
                // Labels are placed only when the labeling stage is enabled and stores edge
                // labels; no candidate data is written back here.
                if (labelingStage != null && labelingStage.Enabled && labelingStage.GetStoreEdgeLabels())
                {
                    var mapper3 = zaldaNia.Utils.Mappers.CreateMapper<EdgeLabel, bool>();
                    foreach (var edge2 in yList)
                    {
                        foreach (var edgeLabel in edge2.Labels)
                        {
                            mapper3[edgeLabel] = true;
                        }
                    }

                    var labeling = new AnnealingLabelingSolver();
                    labeling.SetStopDuration(TimeSpan.Zero);
                    // All node labels map to false, so only the hidden loops' labels are selected.
                    labeling.Wg0n(graph, Mappers.FromConstant<NodeLabel, bool>(false), mapper3);
                }
            }
        }
    }
}
