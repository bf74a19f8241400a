/*
 * Runs an orthogonal layout through a stack of layout stages, where ApplyLayout links CoreLayout
 * in as the innermost step and settings live in fields or on the stacked stages. CoreLayout swaps
 * in a per-run edge descriptor map and an optional bus port assigner. It may attach chain, tree
 * and cycle handlers, and it returns early when the tree handler lays out the whole graph.
 * Otherwise, unless target edge groups dominate, it reverses every edge, swaps the source and
 * target group id data and rewrites edge label placements, so the side with more group ids ends up
 * at the target. Port groups are then built per edge, merged for bundled edges and split again
 * before the core stage runs, and every temporary change to edges, labels and context data is
 * undone afterwards.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using W3;
using Edge = zaldaNia.Layout.Graph.Edge;
using LayoutGraph = zaldaNia.Layout.Graph.LayoutGraph;
using LayoutKeys = zaldaNia.Layout.LayoutKeys;
using LayoutOrientation = zaldaNia.Layout.LayoutOrientation;
using Node = zaldaNia.Layout.Graph.Node;
using OrthogonalLayout = zaldaNia.Layout.Orthogonal.OrthogonalLayout;
using PortGroup = W3.p2Sz;
namespace W3
{
    /// <summary>
    /// Core class of the orthogonal layout. It runs the orthogonal layout stage and handles tree, chain and
    /// cycle substructures, edge groups and the preferred placements of edge labels.
    /// </summary>
    /// <seealso cref='OrthogonalLayout' />
    internal partial class OrthogonalLayoutCore : ILayoutAlgorithm
    {
        /// <summary>
        /// When true, a run that ends on the whole-tree path positions edge labels before the tree
        /// handler is disposed, and the value is also passed to the separate tree processor.
        /// </summary>
        private bool integratedEdgeLabeling;
        /// <summary>
        /// Passed to the label keeper stage through ConfigureLabelingStage and to the separate tree
        /// processor; its setter reconfigures the stage at once.
        /// </summary>
        private bool considerNodeLabels;
        /// <summary>
        /// Holds each edge label's original preferred placement while edges are reversed. It is
        /// created anew in each reversing run, filled by StoreLabelPreferredPlacements and emptied
        /// by RestoreLabelPreferredPlacements.
        /// </summary>
        private IDictionary<EQJ, EdgeLabelPreferredPlacement> temporaryPreferredPlacementMap;
        /// <summary>
        /// Created lazily by GetDefaultEdgeDescriptor and used for every edge that has no
        /// registered descriptor or a null entry.
        /// </summary>
        private OrthogonalLayoutEdgeDescriptor defaultEdgeDescriptor;
        private bool optimizeLayout;
        /// <summary>
        /// The three style fields start at their enum default value; a None style makes CoreLayout
        /// skip creating the matching handler.
        /// </summary>
        private TreeSubstructureStyle treeSubstructureStyle;
        private ChainSubstructureStyle chainSubstructureStyle;
        private CycleSubstructureStyle cycleSubstructureStyle;
        /// <summary>
        /// CoreLayout turns this off for one run, without changing the field, when the timeout rule
        /// applies.
        /// </summary>
        private bool sourceTargetConstrainedCycleDetection;
        /// <summary>
        /// When true, CoreLayout creates no port assigner and no chain, tree or cycle handler, and
        /// the core stage is told to use the existing layout.
        /// </summary>
        private bool usingExistingLayout;
        /// <summary>
        /// Shared by the core stage, the separate tree processor and the component layout, which
        /// receives it at the start of every ApplyLayout; the setter accepts only values of 1 or
        /// more.
        /// </summary>
        private int gridSize = 20;
        /// <summary>
        /// The setter rejects values below 3, so the default is already the smallest allowed tree
        /// size.
        /// </summary>
        private int minimumStructureSize = 3;
        /// <summary>
        /// The setter accepts any value from 2 upward; the default of 4 sits above that limit.
        /// </summary>
        private int minimumChainSize = 4;
        /// <summary>
        /// The setter rejects values below 4, so the default equals the smallest allowed cycle
        /// size.
        /// </summary>
        private int minimumCycleSize = 4;
        /// <summary>
        /// MaxValue means no limit, and CoreLayout checks the timeout rule only for smaller values;
        /// the value is also handed to the core stage in every run.
        /// </summary>
        private TimeSpan timeout = TimeSpan.MaxValue;
        /// <summary>
        /// The stage properties below look stages up here by type, so settings made through them
        /// are stored on the stage objects in this stack.
        /// </summary>
        private readonly LayoutStageStack layoutStageStack = new LayoutStageStack();
        /// <summary>
        /// With AutoDetect, CreateSubtreeLayoutStage uses the overall orientation as the preferred
        /// tree orientation.
        /// </summary>
        private SubstructureOrientation subtreeOrientation = SubstructureOrientation.AutoDetect;
        /// <summary>
        /// When false, CoreLayout creates no bus port assigner, so no port info is reversed and the
        /// directed map is not overridden.
        /// </summary>
        private bool portAssignmentEnabled = true;
        /// <summary>
        /// When false, or when the timeout rule applies, the core stage gets the non-exact setting.
        /// </summary>
        private bool improvedPlanarization = true;

        /// <summary>
        /// Constructs an instance with default settings.
        /// </summary>
        public OrthogonalLayoutCore()
        {
            compactor = new b2K4();
            // Defaults go first because ConfigureLabelingStage looks its stage up in the stack;
            // both label flags are still false at this point.
            ConfigureDefaults();
            ConfigureLabelingStage();
        }

        /// <summary>
        /// Sets up the default layout stages and its default configurations.
        /// </summary>
        private void ConfigureDefaults()
        {
            // Enables the stack's default stages first, because the calls below fetch the routers,
            // the group hiding stage and the orientation stage from this stack and change their
            // settings.
            layoutStageStack.EnableDefaults();

            // Both routers start disabled; the public setters can turn them on again.
            SetParallelEdgeRouterEnabled(false);
            SetSelfLoopRouterEnabled(false);

            // Empty group nodes are not hidden, and edge paths are reset when groups are hidden.
            GroupHidingStage.HidingEmptyGroupNodes = false;
            GroupHidingStage.ResetEdgePaths = true;
            // Edge labels are ignored by this outer orientation stage, which is the same setting
            // CoreLayout gives to the orientation stages it creates.
            OrientationLayoutStage.EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore;
        }

        /// <summary>
        /// The sequence of layout stages as they will be applied.
        /// </summary>
        [NotNull]
        public LayoutStageStack Workflow => layoutStageStack;

        /// <summary>
        /// Gets or sets the <see cref='OrientationStage'/> for this layout instance.
        /// </summary>
        [NotNull]
        internal OrientationStage OrientationLayoutStage
        {
            // Reads and writes go through the stack by type, so replacing the stage also changes
            // what GetOrientation and SetOrientation act on.
            get => layoutStageStack.Get<OrientationStage>();
            set => layoutStageStack.ReplaceOrRemove<OrientationStage>(value);
        }

        /// <summary>
        /// Gets or sets the global <see cref="ComponentLayout"/> for this instance.
        /// </summary>
        [NotNull]
        public ComponentLayout ComponentLayout
        {
            // Replacing this stage also replaces the object that ApplyLayout hands the grid
            // spacing to.
            get => layoutStageStack.Get<ComponentLayout>();
            set => layoutStageStack.ReplaceOrRemove<ComponentLayout>(value);
        }

        /// <summary>
        /// Gets the <see cref="SelfLoopRouter"/> that determines the routing for self-loops.
        /// </summary>
        [NotNull]
        public SelfLoopRouter SelfLoopRouter => layoutStageStack.Get<SelfLoopRouter>();

        /// <summary>
        /// Gets the <see cref="ParallelEdgeRouter"/>.
        /// </summary>
        [NotNull]
        public ParallelEdgeRouter ParallelEdgeRouter => layoutStageStack.Get<ParallelEdgeRouter>();

        /// <summary>
        /// Gets the <see cref="GenericLabeling"/>.
        /// </summary>
        [NotNull]
        public GenericLabeling GenericLabeling => layoutStageStack.Get<GenericLabeling>();

        /// <summary>
        /// Gets the <see cref="GroupHidingStage"/>.
        /// </summary>
        [NotNull]
        public GroupHidingStage GroupHidingStage => layoutStageStack.Get<GroupHidingStage>();

        /// <summary>
        /// Gets the <see cref="SubgraphLayoutStage"/>.
        /// </summary>
        [NotNull]
        public SubgraphLayoutStage SubgraphLayoutStage => layoutStageStack.Get<SubgraphLayoutStage>();

        /// <summary>
        /// Sets whether the <see cref="OrientationStage"/> is enabled.
        /// </summary>
        public void SetOrientationStageEnabled(bool value)
        {
            // Only the Enabled flag changes; CoreLayout still reads this stage's orientation and
            // mirroring through CombineOrientation and CreateSubtreeLayoutStage.
            OrientationLayoutStage.Enabled = value;
        }

        /// <summary>
        /// Gets whether the <see cref="ParallelEdgeRouter"/> is enabled.
        /// </summary>
        /// <remarks>
        /// If enabled, the router will determine the routing for parallel edges.
        /// </remarks>
        public bool GetParallelEdgeRouterEnabled()
        {
            // ConfigureDefaults turns this router off, so it stays off until the setter below
            // enables it.
            return ParallelEdgeRouter.Enabled;
        }

        /// <summary>
        /// Sets whether the <see cref="ParallelEdgeRouter"/> is enabled.
        /// </summary>
        /// <remarks>
        /// If enabled, the router will determine the routing for parallel edges.
        /// </remarks>
        public void SetParallelEdgeRouterEnabled(bool value)
        {
            ParallelEdgeRouter.Enabled = value;
        }

        /// <summary>
        /// Sets whether the <see cref="SelfLoopRouter"/> is enabled.
        /// </summary>
        /// <remarks>
        /// If enabled, the router will determine the routing for <i>self-loops</i>.
        /// </remarks>
        public void SetSelfLoopRouterEnabled(bool value)
        {
            SelfLoopRouter.Enabled = value;
        }

        /// <summary>
        /// Sets whether the <see cref="GenericLabeling"/> is enabled.
        /// </summary>
        /// <remarks>
        /// If enabled, the labeling algorithm will be applied.
        /// </remarks>
        public void SetGenericLabelingEnabled(bool value)
        {
            GenericLabeling.Enabled = value;
        }

        /// <summary>
        /// Sets whether the <see cref="SubgraphLayoutStage"/> is enabled.
        /// </summary>
        public void SetSubgraphLayoutStageEnabled(bool value)
        {
            SubgraphLayoutStage.Enabled = value;
        }

        /// <summary>
        /// Gets the orientation in which the layout is calculated.
        /// </summary>
        public LayoutOrientation GetOrientation()
        {
            // Also read by CreateSubtreeLayoutStage to derive the orientation of tree structures.
            return OrientationLayoutStage.Orientation;
        }

        /// <summary>
        /// Sets the orientation in which the layout is calculated.
        /// </summary>
        public void SetOrientation(LayoutOrientation value)
        {
            OrientationLayoutStage.Orientation = value;
        }

        /// <summary>
        /// Gets the timeout for the layout algorithm.
        /// </summary>
        public TimeSpan GetTimeout()
        {
            return timeout;
        }

        /// <summary>
        /// Sets the timeout for the layout algorithm.
        /// </summary>
        /// <remarks>
        /// A zero timeout, or a timeout of less than 10 seconds for graphs with more than 1000 edges,
        /// disables the more expensive planarization and cycle detection steps.
        /// </remarks>
        /// <exception cref='ArgumentException'>If the given timeout is negative.</exception>
        public void SetTimeout(TimeSpan value)
        {
            // Only negative spans are rejected; a zero span is accepted and makes CoreLayout use
            // the cheaper settings for every graph.
            if (value.Ticks < 0)
            {
                throw new System.ArgumentException("Negative duration");
            }
            timeout = value;
        }

        /// <summary>
        /// Determines whether heuristic layout optimization should be performed.
        /// </summary>
        public bool GetOptimized()
        {
            return optimizeLayout;
        }

        /// <summary>
        /// Determines whether heuristic layout optimization should be performed.
        /// </summary>
        public void SetOptimized(bool value)
        {
            optimizeLayout = value;
        }

        /// <summary>
        /// Gets the substructure style used for tree structures in the graph.
        /// </summary>
        public TreeSubstructureStyle GetTreeSubstructureStyle()
        {
            return treeSubstructureStyle;
        }

        /// <summary>
        /// Sets the substructure style used for tree structures in the graph.
        /// </summary>
        public void SetTreeSubstructureStyle(TreeSubstructureStyle value)
        {
            treeSubstructureStyle = value;
        }

        /// <summary>
        /// Gets the minimum size of trees to consider.
        /// </summary>
        public int GetMinimumTreeSize()
        {
            return minimumStructureSize;
        }

        /// <summary>
        /// Sets the minimum size of trees to consider.
        /// </summary>
        /// <exception cref="ArgumentException">if you pass a value that is less than 3.</exception>
        public void SetMinimumTreeSize(int value)
        {
            // Values of 3 and up are stored unchanged; a rejected value leaves the previous size
            // in place.
            if (value < 3)
            {
                throw new System.ArgumentException("Minimum subtree size must be at least 3");
            }
            minimumStructureSize = value;
        }

        /// <summary>
        /// Gets the preferred orientation of tree structures.
        /// The <see cref="SubstructureOrientation.AutoDetect" /> value indicates that the algorithm
        /// itself should determine the orientation for subtrees.
        /// </summary>
        public SubstructureOrientation GetTreeOrientation()
        {
            return subtreeOrientation;
        }

        /// <summary>
        /// Sets the preferred orientation of tree structures.
        /// The <see cref="SubstructureOrientation.AutoDetect" /> value indicates that the algorithm
        /// itself should determine the orientation for subtrees.
        /// </summary>
        public void SetTreeOrientation(SubstructureOrientation value)
        {
            subtreeOrientation = value;
        }

        /// <summary>
        /// Gets the substructure style used for chains in the graph.
        /// </summary>
        public ChainSubstructureStyle GetChainSubstructureStyle()
        {
            return chainSubstructureStyle;
        }

        /// <summary>
        /// Sets the substructure style used for chains in the graph.
        /// </summary>
        public void SetChainSubstructureStyle(ChainSubstructureStyle value)
        {
            chainSubstructureStyle = value;
        }

        /// <summary>
        /// Gets the minimum size of chains to consider.
        /// </summary>
        public int GetMinimumChainSize()
        {
            return minimumChainSize;
        }

        /// <summary>
        /// Sets the minimum size of chains to consider.
        /// </summary>
        /// <exception cref="ArgumentException">if the value is less than 2</exception>
        public void SetMinimumChainSize(int value)
        {
            // A chain of 2 nodes is the smallest accepted size; the previous value is kept when
            // the call throws.
            if (value < 2)
            {
                throw new System.ArgumentException("Chain size (number of nodes) must at least be 2");
            }
            minimumChainSize = value;
        }

        /// <summary>
        /// Gets the substructure style used for cycles in the graph.
        /// </summary>
        public CycleSubstructureStyle GetCycleSubstructureStyle()
        {
            return cycleSubstructureStyle;
        }

        /// <summary>
        /// Sets the substructure style used for cycles in the graph.
        /// </summary>
        public void SetCycleSubstructureStyle(CycleSubstructureStyle value)
        {
            cycleSubstructureStyle = value;
        }

        /// <summary>
        /// Gets the minimum size of cycles to consider.
        /// </summary>
        public int GetMinimumCycleSize()
        {
            return minimumCycleSize;
        }

        /// <summary>
        /// Sets the minimum size of cycles to consider.
        /// </summary>
        /// <exception cref="System.ArgumentException">If the value is less than 4.</exception>
        public void SetMinimumCycleSize(int value)
        {
            // The previous value stays in effect when this throws.
            if (value < 4)
            {
                throw new System.ArgumentException("Minimum cycle size must be at least 4");
            }
            minimumCycleSize = value;
        }

        /// <summary>
        /// Gets whether the port assignment for edge groups is used.
        /// </summary>
        public bool GetPortAssignmentEnabled()
        {
            return portAssignmentEnabled;
        }

        /// <summary>
        /// Sets whether the port assignment for edge groups is used.
        /// </summary>
        public void SetPortAssignmentEnabled(bool value)
        {
            portAssignmentEnabled = value;
        }

        /// <summary>
        /// Factory method that creates the default edge descriptor.
        /// </summary>
        /// <returns>Returns the default orthogonal edge descriptor.</returns>
        protected OrthogonalLayoutEdgeDescriptor CreateDefaultOrthogonalEdgeDescriptor()
        {
            return new OrthogonalLayoutEdgeDescriptor();
        }

        /// <summary>
        /// Gets the default orthogonal layout settings for all edges in the graph.
        /// </summary>
        /// <remarks>
        /// If there is an edge descriptor registered in the data context that returns
        /// a non-null value for a certain edge, it will have precedence over the default settings.
        /// </remarks>
        public OrthogonalLayoutEdgeDescriptor GetDefaultEdgeDescriptor()
        {
            // The descriptor is created on first request and then kept, so every later call and
            // the per-edge fallback in GetOrthogonalEdgeDescriptor share that one instance.
            return defaultEdgeDescriptor ?? (defaultEdgeDescriptor = CreateDefaultOrthogonalEdgeDescriptor());
        }

        /// <summary>
        /// Sets the default orthogonal layout settings for all edges in the graph.
        /// </summary>
        /// <exception cref="ArgumentException">If the passed value is <c>null</c>.</exception>
        public void SetDefaultEdgeDescriptor(OrthogonalLayoutEdgeDescriptor value)
        {
            // A null default is refused, so GetDefaultEdgeDescriptor never falls back to creating
            // a new one after this setter has run.
            if (value == null)
            {
                throw new ArgumentException();
            }
            defaultEdgeDescriptor = value;
        }

        /// <summary>
        /// Gets whether node labels are considered.
        /// </summary>
        public bool GetConsiderNodeLabels()
        {
            return considerNodeLabels;
        }

        /// <summary>
        /// Sets whether node labels are considered.
        /// </summary>
        public void SetConsiderNodeLabels(bool value)
        {
            considerNodeLabels = value;
            // Reconfigures the label keeper stage at once, so the stage reflects the current pair
            // of label flags.
            ConfigureLabelingStage();
        }

        /// <summary>
        /// Gets whether the source/target constrained cycle detection is used.
        /// </summary>
        public bool GetUsesSourceTargetConstrainedCycleDetection()
        {
            return sourceTargetConstrainedCycleDetection;
        }

        /// <summary>
        /// Sets whether the source/target constrained cycle detection is used.
        /// </summary>
        public void SetUsesSourceTargetConstrainedCycleDetection(bool value)
        {
            sourceTargetConstrainedCycleDetection = value;
        }

        /// <summary>
        /// Gets whether edge labels are placed by the layout itself.
        /// </summary>
        public bool GetIntegratedEdgeLabeling()
        {
            return integratedEdgeLabeling;
        }

        /// <summary>
        /// Sets whether edge labels are placed by the layout itself.
        /// </summary>
        public void SetIntegratedEdgeLabeling(bool value)
        {
            integratedEdgeLabeling = value;
            // As with node labels, the stage is reconfigured right away with both current flags.
            ConfigureLabelingStage();
        }

        private void ConfigureLabelingStage()
        {
            // Passes the keeper stage from the stack together with both flags; the constructor and
            // both label setters are the only callers.
            LabelPositionKeeperStage.Configure(
                layoutStageStack.Get<LabelPositionKeeperStage>(),
                integratedEdgeLabeling,
                considerNodeLabels
            );
        }

        /// <summary>
        /// Gets the grid spacing.
        /// </summary>
        public int GetGridSpacing()
        {
            return gridSize;
        }

        /// <summary>
        /// Sets the grid spacing.
        /// </summary>
        /// <exception cref="ArgumentException">If the value is less than 1.</exception>
        public void SetGridSpacing(int value)
        {
            // Zero and negative spacings are rejected; the message includes the refused value.
            if (value < 1)
            {
                throw new System.ArgumentException("Illegal value for grid size: " + value);
            }

            gridSize = value;
        }

        /// <summary>
        /// Gets whether the existing layout is used, which disables the substructure handling.
        /// </summary>
        public bool IsUsingExistingLayout()
        {
            return usingExistingLayout;
        }

        /// <summary>
        /// Sets whether the existing layout is used, which disables the substructure handling.
        /// </summary>
        public void SetUsingExistingLayout(bool value)
        {
            usingExistingLayout = value;
        }

        /// <summary>
        /// Gets whether the improved planarization is allowed.
        /// </summary>
        public bool GetAllowsImprovedPlanarization()
        {
            return improvedPlanarization;
        }

        /// <summary>
        /// Sets whether the improved planarization is allowed.
        /// </summary>
        public void SetAllowsImprovedPlanarization(bool value)
        {
            improvedPlanarization = value;
        }

        /// <summary>
        /// Sets whether the <see cref="ComponentLayout"/> is enabled.
        /// </summary>
        public void SetConsiderCompactedComponents(bool value)
        {
            // Only toggles the component layout stage; its grid spacing is still overwritten at
            // every ApplyLayout.
            ComponentLayout.Enabled = value;
        }

        /// <summary>
        /// Sets whether the <see cref="GroupHidingStage"/> is enabled.
        /// </summary>
        public void SetGroupHidingStageEnabled(bool value)
        {
            GroupHidingStage.Enabled = value;
        }

        /// <summary>
        /// Carries out the actual layout on a given graph.
        /// </summary>
        /// <param name="graph">The graph to layout.</param>
        public void ApplyLayout([NotNull] LayoutGraph graph)
        {
            // Copied on every run, so a grid spacing set after construction also reaches the
            // component layout.
            ComponentLayout.GridSpacing = GetGridSpacing();

            // LinkCoreLayouts chains the stack's stages around CoreLayout, and the chained result
            // is applied to the graph, so CoreLayout runs inside the outer stages.
            LayoutStageStack
                .LinkCoreLayouts(
                    layoutStageStack.Stack,
                    CoreLayout
                ).ApplyLayout(graph);
        }

        private OrthogonalLayoutEdgeDescriptor GetOrthogonalEdgeDescriptor(IMapper<Edge, OrthogonalLayoutEdgeDescriptor> edgeDescriptorMap, Edge edge)
        {
            // A missing map and a null entry for this edge both fall back to the shared default
            // descriptor.
            if (edgeDescriptorMap != null && edgeDescriptorMap[edge] != null)
            {
                return edgeDescriptorMap[edge];
            }
            return GetDefaultEdgeDescriptor();
        }

        /// <summary>
        /// Internal method that actually performs the layout calculation.
        /// </summary>
        protected internal void CoreLayout(LayoutGraph graph)
        {
            // Local copies let the timeout rule switch both settings off for one run without
            // touching the stored values.
            var layoutExact = GetAllowsImprovedPlanarization();
            var sourceTargetConstraintsEnabled = GetUsesSourceTargetConstrainedCycleDetection();

            // Example: a 5 second timeout on a graph with 1500 edges meets both conditions, so
            // both locals become false; with 800 edges and the same timeout they keep their
            // configured values.
            if (timeout < TimeSpan.MaxValue)
            {
                // expensive steps are skipped for a zero timeout or for large graphs with a short timeout
                if (timeout == TimeSpan.Zero || (graph.Edges.Count > 1000 && timeout.TotalSeconds < 10))
                {
                    layoutExact = false;
                    sourceTargetConstraintsEnabled = false;
                }
            }

            // May be null when the caller registered no descriptors; both exit paths put it back
            // or remove the per-run map.
            var edgeDescriptorMap = graph.Context.GetItemData(EdgeDescriptorDataKey);

            // When target groups dominate, the internal orientation is bottom to top and no edge
            // is reversed; otherwise it is top to bottom and every edge is reversed further down.
            bool targetGroupsDominate = HasDominantTargetGroups(graph);
            LayoutOrientation actualLayoutAndEdgeGroupOrientation =
              targetGroupsDominate ?
              LayoutOrientation.BottomToTop :
              LayoutOrientation.TopToBottom;

            // This stage later wraps the core stage and runs it; labels are ignored here as well.
            OrientationStage edgeConstraintApplicationOrientationStage =
              new OrientationStage(null, actualLayoutAndEdgeGroupOrientation);
            edgeConstraintApplicationOrientationStage.EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore;

            var finalOrientationLayoutStage = OrientationLayoutStage;

            // The core stage is built with the product of the internal and the user's orientation.
            // Example: BottomToTop combined with a user LeftToRight gives RightToLeft.
            OrientationStage orientationLayoutStage =
              CombineOrientation(edgeConstraintApplicationOrientationStage, finalOrientationLayoutStage);

            var orthogonalStageCore =
              new s2io(orientationLayoutStage);
            // The same timeout that chose the cheaper settings above is handed to the core stage.
            orthogonalStageCore.h2iQ(timeout);

            // work on copies of the edge descriptors
            var temporaryEdgeDescriptorMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<OrthogonalLayoutEdgeDescriptor>();

            // Every edge gets an entry made from its own descriptor or the default one, so later
            // lookups through the key find an entry for each edge present now.
            foreach (var edge in graph.Edges)
            {
                temporaryEdgeDescriptorMap[edge] = GetOrthogonalEdgeDescriptor(edgeDescriptorMap, edge).CreateCopy();
            }

            // Replaces the caller's map under the public key for this run; ReverseEdges later
            // fetches descriptors through this key.
            graph.Context.AddItemData(EdgeDescriptorDataKey, temporaryEdgeDescriptorMap);

            // Kept so it can be put back after the layout; null means the caller gave no directed
            // data.
            var originalDirectedMap = graph.Context.GetItemData(DirectedDataKey);
            // No assigner is created when the existing layout is used or port assignment is off,
            // and every later use checks it for null.
            BusComponentAssigner layouterPortAssignment =
                (IsUsingExistingLayout() || !GetPortAssignmentEnabled()) ? null : new BusComponentAssigner();

            if (layouterPortAssignment != null)
            {
                layouterPortAssignment.x2FT(temporaryEdgeDescriptorMap);
                layouterPortAssignment.E2pt(graph);
                // Only a given directed map is overridden: a fresh map copies each edge's flag and
                // then clears it for the edges that u2FU returns, so the caller's map itself is
                // never written.
                if (originalDirectedMap != null)
                {
                    var directedMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
                    graph.Context.AddItemData(DirectedDataKey, directedMap);
                    foreach (var edge in graph.Edges)
                    {
                        directedMap[edge] = originalDirectedMap[edge];
                    }
                    foreach (var edge in layouterPortAssignment.u2FU())
                    {
                        directedMap[edge] = false;
                    }
                }
            }
            // The core stage receives the assigner even when it is null.
            orthogonalStageCore.H2SD(layouterPortAssignment);

            OrthogonalChainHandler chainStageCore = null;
            // The chain handler also gets the cycle style and the minimum cycle size next to its
            // own settings.
            if (!IsUsingExistingLayout() && GetChainSubstructureStyle() != ChainSubstructureStyle.None)
            {
                chainStageCore = new OrthogonalChainHandler(GetChainSubstructureStyle(), GetMinimumChainSize());
                chainStageCore.p2tC(temporaryEdgeDescriptorMap);
                chainStageCore.p2tZ(GetCycleSubstructureStyle());
                chainStageCore.b2t6(GetMinimumCycleSize());
            }

            SubstructureProcessor subtreeLayout = null;
            if (!IsUsingExistingLayout() && GetTreeSubstructureStyle() != TreeSubstructureStyle.None)
            {
                // Ports are released before the tree check and assigned again afterwards if the
                // graph is not a whole tree. The tree check (UND2) therefore runs on the graph without the
                // assigned ports.
                if (layouterPortAssignment != null)
                {
                    layouterPortAssignment.K2pF(graph);
                }
                // Edge groups run top to bottom exactly when the edges will be reversed, so the
                // tree handler receives the negated dominance flag.
                subtreeLayout = CreateSubtreeLayoutStage(!targetGroupsDominate, orientationLayoutStage, edgeConstraintApplicationOrientationStage, chainStageCore);
                subtreeLayout.m2c9(temporaryEdgeDescriptorMap);
                if (subtreeLayout.UND2(graph))
                {
                    // the whole graph was laid out as a tree
                    if (integratedEdgeLabeling)
                    {
                        PositionEdgeLabels(graph);
                    }
                    // Disposal is manual here: the tree core does not dispose itself. It
                    // runs after PositionEdgeLabels, so labels are placed on the final tree paths.
                    subtreeLayout.Dispose(graph);
                    // Before leaving early, the caller's descriptor map is put back, or the
                    // per-run map is removed when the caller had none.
                    if (edgeDescriptorMap != null)
                    {
                        graph.Context.AddItemData(EdgeDescriptorDataKey, edgeDescriptorMap);
                    }
                    else
                    {
                        graph.Context.Remove(EdgeDescriptorDataKey);
                    }
                    // This path returns before collinear bends are removed and before the final
                    // A2ph call made at the end of the full path.
                    if (originalDirectedMap != null)
                    {
                        graph.Context.AddItemData(DirectedDataKey, originalDirectedMap);
                    }
                    return;
                }
                if (layouterPortAssignment != null)
                {
                    layouterPortAssignment.E2pt(graph);
                }
            }

            // Chains are detected after the tree decision and before edge reversal.
            // p2tp and I2tF (before and after the reversal) then let the chain core keep its detection
            // in step with the reversed edges.
            if (chainStageCore != null)
            {
                chainStageCore.f2tw(graph);
            }

            // The cycle handler analyses the graph after the tree decision and the chain
            // detection.
            CycleSubstructureToolkit cycleStageCore = null;
            if (!IsUsingExistingLayout() && GetCycleSubstructureStyle() != CycleSubstructureStyle.None)
            {
                cycleStageCore = new CycleSubstructureToolkit(GetCycleSubstructureStyle(), GetMinimumCycleSize());
                cycleStageCore.AnalyzeCycles(graph);
            }

            // Port groups for source and target ends, filled below and published through the
            // context for the core stage; both are removed and disposed after the core has run.
            var sourcePortGroupIds = graph.CreateEdgeDataMap<PortGroup>();
            var targetPortGroupIds = graph.CreateEdgeDataMap<PortGroup>();
            // Restore is called only in the reversing branch after the layout, matching the branch
            // that replaces this token.
            RestoreToken reversalToken = RestoreToken.Create(null);

            if (!targetGroupsDominate)
            {
                if (chainStageCore != null)
                {
                    chainStageCore.p2tp(graph);
                }
                // Placements are stored before the edges flip, because the rewritten placements
                // describe the label relative to the reversed edge.
                temporaryPreferredPlacementMap = new HashMap<EQJ, EdgeLabelPreferredPlacement>();
                StoreLabelPreferredPlacements(graph, graph.Edges, temporaryPreferredPlacementMap);
                // Reverses every edge, swaps the first and last segment lengths of their
                // descriptors and swaps the source and target group id data; the returned token
                // undoes all of it.
                reversalToken = ReverseEdges(graph, graph.Edges);
                if (layouterPortAssignment != null)
                {
                    // Each edge's port info is reversed along with the edge, so the assigner's
                    // view matches the new direction.
                    foreach (var edge in graph.Edges)
                    {
                        var portInfo = layouterPortAssignment.e2pp(edge);
                        if (portInfo != null)
                        {
                            portInfo.Reverse();
                        }
                    }
                }
                if (chainStageCore != null)
                {
                    chainStageCore.I2tF(graph);
                }
            }

            // Runs after the reversal, so it reads the swapped group id keys and the reversed edge
            // ends.
            ConfigureDefaultPortGroups(graph, sourcePortGroupIds, targetPortGroupIds, chainStageCore);
            // Groups are split first by topological order and then by first incoming edge; each
            // pass works only on the edges it leaves visible.
            SeparateBundledPortGroups(graph, sourcePortGroupIds, targetPortGroupIds);
            SeparateSharedPortGroups(graph, sourcePortGroupIds, targetPortGroupIds);
            // Published under the port group keys so the core stage can read them; both keys are
            // removed again after the layout.
            graph.Context.AddItemData(PortGroup.N2Dl, sourcePortGroupIds);
            graph.Context.AddItemData(PortGroup.o2Du, targetPortGroupIds);

            orthogonalStageCore.G2iD(GetDefaultEdgeDescriptor());
            orthogonalStageCore.Q2iK(GetOptimized());
            orthogonalStageCore.h2iU(graph.Context.GetItemData(LabelPositionKeeperStage.NodeLabelPositionsDataKey) != null);
            orthogonalStageCore.X2iJ(graph.Context.GetItemData(LabelPositionKeeperStage.EdgeLabelPositionsDataKey) != null);
            orthogonalStageCore.f2is(0);
            // The core stage gets 2 when improved planarization is allowed and not disabled by the
            // timeout rule, and 3 otherwise.
            if (layoutExact)
            {
                orthogonalStageCore.k2Sg(2);
            }
            else
            {
                orthogonalStageCore.k2Sg(3);
            }
            // Uses the local flag, which the timeout rule may have cleared.
            orthogonalStageCore.W2i9(sourceTargetConstraintsEnabled);
            orthogonalStageCore.A2Se(true);
            orthogonalStageCore.I2ip(IsUsingExistingLayout());
            orthogonalStageCore.j2iq(GetGridSpacing());
            // Handlers that were not created are passed as null.
            orthogonalStageCore.C2S8(subtreeLayout);
            orthogonalStageCore.t2Sr(chainStageCore);
            orthogonalStageCore.h2SQ(cycleStageCore);

            // The cores hide their nodes again only after all cores have been handed to the orthogonal stage, and in
            // the order cycle, chain, tree.
            if (cycleStageCore != null)
            {
                cycleStageCore.HideCycleNodes();
            }
            if (chainStageCore != null)
            {
                chainStageCore.A2tT();
            }
            if (subtreeLayout != null)
            {
                subtreeLayout.QNDg(graph);
            }

            // The internal orientation stage wraps the configured core stage and runs it on the
            // graph.
            edgeConstraintApplicationOrientationStage.CoreLayout = orthogonalStageCore;
            edgeConstraintApplicationOrientationStage.ApplyLayout(graph);

            // Keys and maps are released before edges are turned back, in the order they were
            // added.
            graph.Context.Remove(PortGroup.N2Dl);
            graph.DisposeDataMap(sourcePortGroupIds);
            graph.Context.Remove(PortGroup.o2Du);
            graph.DisposeDataMap(targetPortGroupIds);

            // Placements are restored before the edges are reversed back, and port info is
            // reversed a second time so it matches the original edge direction again.
            if (!targetGroupsDominate)
            {
                // The original placements are restored whether or not integrated labeling is on.
                RestoreLabelPreferredPlacements(graph, graph.Edges, temporaryPreferredPlacementMap);
                reversalToken.Restore();
                if (layouterPortAssignment != null)
                {
                    // turn the port info back together with the edges
                    foreach (var edge in graph.Edges)
                    {
                        var portInfo = layouterPortAssignment.e2pp(edge);
                        if (portInfo != null)
                        {
                            portInfo.Reverse();
                        }
                    }
                }
            }

            // The caller's directed map replaces the per-run map created for the port assigner.
            if (originalDirectedMap != null)
            {
                graph.Context.AddItemData(DirectedDataKey, originalDirectedMap);
            }

            // The descriptor map is put back or removed exactly as on the early tree exit.
            if (edgeDescriptorMap != null)
            {
                graph.Context.AddItemData(EdgeDescriptorDataKey, edgeDescriptorMap);
            }
            else
            {
                graph.Context.Remove(EdgeDescriptorDataKey);
            }

            // remove collinear bends
            new RemoveCollinearBendsStage().ApplyLayout(graph);

            // A2ph runs last, after the edges have their original direction and collinear bends
            // are gone.
            if (layouterPortAssignment != null)
            {
                layouterPortAssignment.A2ph(graph);
            }
        }

        /// <summary>
        /// Builds the tree handler for one run. The preferred tree orientation goes through
        /// GetTreeSkewness together with the overall orientation and the edge group direction. The
        /// Integrated style gets a TreeSubstructureStage that is linked to the chain handler in
        /// both directions, and any other style gets a TreeSubstructureProcessor. Both kinds then
        /// receive the same size, style and descriptor settings.
        /// </summary>
        private SubstructureProcessor CreateSubtreeLayoutStage(
            bool topToBottom,
            OrientationStage orientationLayoutStage,
            OrientationStage edgeConstraintApplicationOrientationStage,
            OrthogonalChainHandler chainStageCore)
        {
            SubstructureProcessor subtreeLayout;
            LayoutOrientation guessedSubtreeOrientation;
            // Example: with AutoDetect and an overall TopToBottom, the preference is also
            // TopToBottom, so the result is TopToBottom when topToBottom is true and BottomToTop
            // otherwise.
            if (GetTreeOrientation() == SubstructureOrientation.AutoDetect)
            {
                guessedSubtreeOrientation = GetTreeSkewness(
                    GetOrientation(),
                    GetOrientation(),
                    topToBottom);
            }
            else
            {
                // The chosen SubstructureOrientation is cast to LayoutOrientation before the
                // mapping.
                guessedSubtreeOrientation = GetTreeSkewness(
                    GetOrientation(),
                    (LayoutOrientation)GetTreeOrientation(),
                    topToBottom);
            }

            if (GetTreeSubstructureStyle() == TreeSubstructureStyle.Integrated)
            {
                var integratedSubtreeLayout = new TreeSubstructureStage(guessedSubtreeOrientation, chainStageCore);
                subtreeLayout = integratedSubtreeLayout;
                if (chainStageCore != null)
                {
                    chainStageCore.C2t0(integratedSubtreeLayout);
                }
            }
            else
            {
                // The separate processor is told whether the combined core orientation is
                // mirrored.
                bool orientationLayoutStageIsMirrored = orientationLayoutStage.IsMirrored(orientationLayoutStage.Orientation);
                subtreeLayout = new TreeSubstructureProcessor(
                    GetConsiderNodeLabels(),
                    GetIntegratedEdgeLabeling(),
                    gridSize,
                    GetOrientation(),
                    orientationLayoutStageIsMirrored,
                    edgeConstraintApplicationOrientationStage,
                    chainStageCore,
                    topToBottom
                  );
            }

            // The computed orientation is handed back to the handler as a SubstructureOrientation
            // by cast.
            subtreeLayout.h2cf((SubstructureOrientation)guessedSubtreeOrientation);
            subtreeLayout.P2cV(GetTreeSubstructureStyle());
            subtreeLayout.j2cZ(GetMinimumTreeSize());
            subtreeLayout.m2cB(GetChainSubstructureStyle());
            subtreeLayout.C2cz(GetMinimumChainSize());
            subtreeLayout.u2cq(
              GetDefaultEdgeDescriptor()
            );

            return subtreeLayout;
        }

        /// <summary>
        /// Combines the orientations and mirroring of two orientation stages into a new stage.
        /// </summary>
        private OrientationStage CombineOrientation(OrientationStage orientation1, OrientationStage orientation2)
        {
            // Example: an unmirrored BottomToTop combined with a mirrored LeftToRight gives
            // RightToLeft; exactly one side is mirrored, so the new stage mirrors RightToLeft.
            LayoutOrientation firstOrientation = orientation1.Orientation;
            LayoutOrientation secondOrientation = orientation2.Orientation;
            LayoutOrientation combineOrientation = CombineOrientations(firstOrientation, secondOrientation);
            bool isMirroredOrientation1 = orientation1.IsMirrored(firstOrientation);
            bool isMirroredOrientation2 = orientation2.IsMirrored(secondOrientation);
            bool isMirroredConstraintApplicationOrientation = GetCombinedBottomUp(isMirroredOrientation1, isMirroredOrientation2);
            MirroredOrientations mirroredCombinedOrientation = GetMirroredOrientations(combineOrientation, isMirroredConstraintApplicationOrientation);
            return new OrientationStage(null, combineOrientation)
            {
                MirroredOrientations = mirroredCombinedOrientation,
                EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore
            };
        }

        /// <summary>
        /// Returns None when nothing is mirrored; otherwise it returns the mirror flag for the
        /// given orientation, and TopToBottom or any unlisted value gets the TopToBottom flag.
        /// </summary>
        private MirroredOrientations GetMirroredOrientations(LayoutOrientation orientation, bool bottomUp)
        {
            if (!bottomUp)
            {
                return MirroredOrientations.None;
            }
            switch (orientation)
            {
                case LayoutOrientation.BottomToTop:
                    return MirroredOrientations.BottomToTop;
                case LayoutOrientation.LeftToRight:
                    return MirroredOrientations.LeftToRight;
                case LayoutOrientation.RightToLeft:
                    return MirroredOrientations.RightToLeft;
                default:
                    return MirroredOrientations.TopToBottom;
            }
        }

        /// <summary>
        /// Mirroring twice cancels out: true and true give false, and true with false gives true.
        /// </summary>
        private bool GetCombinedBottomUp(bool orientation1, bool orientation2)
        {
            // returns true if only one of the orientations is mirrored
            return orientation1 ^ orientation2;
        }

        /// <summary>
        /// Computes the combined orientation of two orientations.
        /// </summary>
        /// <remarks>
        /// Result = orientation1 * orientation2
        /// </remarks>
        private LayoutOrientation CombineOrientations(
            LayoutOrientation orientation1, LayoutOrientation orientation2)
        {
            // TopToBottom acts as the identity and returns orientation2 unchanged. BottomToTop
            // flips both axes, so BottomToTop times BottomToTop is TopToBottom. Each inner default
            // covers TopToBottom and any other value of orientation2, and an unknown orientation1
            // throws.
            switch (orientation1)
            {
                case LayoutOrientation.TopToBottom:
                    switch (orientation2)
                    {
                        default:
                            return LayoutOrientation.TopToBottom;
                        case LayoutOrientation.BottomToTop:
                            return LayoutOrientation.BottomToTop;
                        case LayoutOrientation.LeftToRight:
                            return LayoutOrientation.LeftToRight;
                        case LayoutOrientation.RightToLeft:
                            return LayoutOrientation.RightToLeft;
                    }
                case LayoutOrientation.BottomToTop:
                    switch (orientation2)
                    {
                        default:
                            return LayoutOrientation.BottomToTop;
                        case LayoutOrientation.BottomToTop:
                            return LayoutOrientation.TopToBottom;
                        case LayoutOrientation.LeftToRight:
                            return LayoutOrientation.RightToLeft;
                        case LayoutOrientation.RightToLeft:
                            return LayoutOrientation.LeftToRight;
                    }
                // The horizontal cases turn the second orientation by a quarter: LeftToRight times
                // LeftToRight gives BottomToTop, and LeftToRight times RightToLeft gives
                // TopToBottom.
                case LayoutOrientation.LeftToRight:
                    switch (orientation2)
                    {
                        default:
                            return LayoutOrientation.LeftToRight;
                        case LayoutOrientation.BottomToTop:
                            return LayoutOrientation.RightToLeft;
                        case LayoutOrientation.LeftToRight:
                            return LayoutOrientation.BottomToTop;
                        case LayoutOrientation.RightToLeft:
                            return LayoutOrientation.TopToBottom;
                    }
                case LayoutOrientation.RightToLeft:
                    switch (orientation2)
                    {
                        default:
                            return LayoutOrientation.RightToLeft;
                        case LayoutOrientation.BottomToTop:
                            return LayoutOrientation.LeftToRight;
                        case LayoutOrientation.LeftToRight:
                            return LayoutOrientation.TopToBottom;
                        case LayoutOrientation.RightToLeft:
                            return LayoutOrientation.BottomToTop;
                    }
                default:
                    throw new ArgumentException("Non-existing enum value", nameof(orientation1));
            }
        }

        /// <summary>
        /// Calculates the orientation that is used internally for tree structures.
        /// </summary>
        /// <param name="layoutOrientation">The overall orientation.</param>
        /// <param name="subtreeRotationAllowance">The preferred orientation of tree structures.</param>
        /// <param name="topToBottom">Whether the edge groups are oriented from top to bottom.</param>
        private static LayoutOrientation GetTreeSkewness(LayoutOrientation layoutOrientation, LayoutOrientation subtreeRotationAllowance, bool topToBottom)
        {
            // For a vertical overall orientation, a vertical preference is flipped by topToBottom
            // and a horizontal one passes through. Example: TopToBottom with a BottomToTop
            // preference gives BottomToTop when topToBottom is true and TopToBottom when it is
            // false.
            if (layoutOrientation == LayoutOrientation.TopToBottom)
            {
                if (subtreeRotationAllowance == LayoutOrientation.TopToBottom)
                {
                    return topToBottom ? LayoutOrientation.TopToBottom : LayoutOrientation.BottomToTop;
                }
                else if (subtreeRotationAllowance == LayoutOrientation.BottomToTop)
                {
                    return topToBottom ? LayoutOrientation.BottomToTop : LayoutOrientation.TopToBottom;
                }
                else if (subtreeRotationAllowance == LayoutOrientation.LeftToRight)
                {
                    return LayoutOrientation.LeftToRight;
                }
                else
                {
                    // right to left
                    return LayoutOrientation.RightToLeft;
                }
            }
            else if (layoutOrientation == LayoutOrientation.BottomToTop)
            {
                // Bottom to top inverts the vertical results of the top to bottom case, while
                // horizontal preferences still pass through unchanged.
                if (subtreeRotationAllowance == LayoutOrientation.TopToBottom)
                {
                    return topToBottom ? LayoutOrientation.BottomToTop : LayoutOrientation.TopToBottom;
                }
                else if (subtreeRotationAllowance == LayoutOrientation.BottomToTop)
                {
                    return topToBottom ? LayoutOrientation.TopToBottom : LayoutOrientation.BottomToTop;
                }
                else if (subtreeRotationAllowance == LayoutOrientation.LeftToRight)
                {
                    return LayoutOrientation.LeftToRight;
                }
                else
                {
                    // right to left
                    return LayoutOrientation.RightToLeft;
                }
            }
            else if (layoutOrientation == LayoutOrientation.LeftToRight)
            {
                // A LeftToRight overall orientation rotates the preference: TopToBottom maps to
                // RightToLeft and BottomToTop to LeftToRight, while horizontal preferences become
                // vertical and depend on topToBottom.
                if (subtreeRotationAllowance == LayoutOrientation.TopToBottom)
                {
                    return LayoutOrientation.RightToLeft;
                }
                else if (subtreeRotationAllowance == LayoutOrientation.BottomToTop)
                {
                    return LayoutOrientation.LeftToRight;
                }
                else if (subtreeRotationAllowance == LayoutOrientation.LeftToRight)
                {
                    return topToBottom ? LayoutOrientation.TopToBottom : LayoutOrientation.BottomToTop;
                }
                else
                {
                    // right to left
                    return topToBottom ? LayoutOrientation.BottomToTop : LayoutOrientation.TopToBottom;
                }
            }
            // Reached for RightToLeft and any other overall orientation; these results are the
            // opposites of the LeftToRight case, so for example a TopToBottom preference becomes
            // LeftToRight.
            if (subtreeRotationAllowance == LayoutOrientation.TopToBottom)
            {
                return LayoutOrientation.LeftToRight;
            }
            else if (subtreeRotationAllowance == LayoutOrientation.BottomToTop)
            {
                return LayoutOrientation.RightToLeft;
            }
            else if (subtreeRotationAllowance == LayoutOrientation.LeftToRight)
            {
                return topToBottom ? LayoutOrientation.BottomToTop : LayoutOrientation.TopToBottom;
            }
            else
            {
                // right to left
                return topToBottom ? LayoutOrientation.TopToBottom : LayoutOrientation.BottomToTop;
            }
        }

        /// <summary>
        /// For each label on the given edges, remembers the original placement and installs a
        /// rewritten one that describes the label relative to the edge in reversed direction.
        /// Nothing happens when no edge label data is registered, and edges without a label array
        /// are skipped.
        /// </summary>
        internal static void StoreLabelPreferredPlacements(LayoutGraph graph, IEnumerable<Edge> edges, IDictionary<EQJ, EdgeLabelPreferredPlacement> temporaryPreferredPlacementMap)
        {
            var edgeLabelData = graph.Context.GetItemData(LabelPositionKeeperStage.EdgeLabelPositionsDataKey);
            foreach (var edge in edges)
            {
                if (edgeLabelData != null)
                {
                    var labels = edgeLabelData[edge];
                    if (labels != null)
                    {
                        for (int labelIdx = 0; labelIdx < labels.Length; ++labelIdx)
                        {
                            var label = labels[labelIdx];
                            // The original placement object is kept as it is; only a new object is
                            // assigned to the label below.
                            var prefPlace = label.pQF;
                            // store old policy ...
                            temporaryPreferredPlacementMap[label] = prefPlace;

                            // modify policy ...
                            var standardizedPlace = CreateStandardizedPreferredEdgeLabelPlacement(prefPlace);
                            // The label gets a fresh placement object built from the standardized
                            // copy, so the object saved in the map is never modified.
                            var newPrefPlace = new EdgeLabelPreferredPlacement(standardizedPlace);
                            label.pQF = newPrefPlace;

                            // Reversing an edge flips which side counts as left for flow-relative
                            // placements, so a label that wanted the left side is set to the right
                            // side and the other way around.
                            if (standardizedPlace.IsRelativeToEdgeFlow())
                            {
                                if (standardizedPlace.AllowsLeftOfEdge())
                                {
                                    newPrefPlace.EdgeSide = LabelEdgeSides.RightOfEdge;
                                    newPrefPlace.AngleRotationOnRightSide = LabelAngleOnRightSideRotations.Clockwise;
                                    newPrefPlace.AddHalfRotationOnRightSide = false;
                                }
                                else if (standardizedPlace.AllowsRightOfEdge())
                                {
                                    newPrefPlace.EdgeSide = LabelEdgeSides.LeftOfEdge;
                                    // Example: an angle of 0.5 with counter-clockwise rotation and
                                    // a half rotation on the right side becomes -0.5 + pi, about
                                    // 2.64, for the left side.
                                    double tmpAngle = standardizedPlace.Angle;
                                    if (standardizedPlace.AngleRotationOnRightSide == LabelAngleOnRightSideRotations.CounterClockwise)
                                    {
                                        tmpAngle = -tmpAngle;
                                    }
                                    if (standardizedPlace.AddHalfRotationOnRightSide)
                                    {
                                        // additional flip of 180 degree
                                        tmpAngle += Math.PI;
                                    }
                                    newPrefPlace.Angle = tmpAngle;
                                }
                            }
                            // An angle measured against the edge flow turns by half a circle when
                            // the flow is reversed.
                            if (standardizedPlace.AngleReference == LabelAngleReferences.RelativeToEdgeFlow)
                            {
                                newPrefPlace.Angle = newPrefPlace.Angle + Math.PI;
                            }

                            if (standardizedPlace.AllowsTarget())
                            {
                                newPrefPlace.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
                            }
                            else if (standardizedPlace.AllowsSource())
                            {
                                newPrefPlace.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places every label of every edge with one positioner; CoreLayout calls this only on the
        /// whole-tree path, where the core stage never runs.
        /// </summary>
        private static void PositionEdgeLabels(LayoutGraph graph)
        {
            var edgeLabels = graph.Context.GetItemData(LabelPositionKeeperStage.EdgeLabelPositionsDataKey);
            if (edgeLabels != null)
            {
                var labelPositioner = new EdgeLabelPositioner();
                foreach (var edge in graph.Edges)
                {
                    var labels = edgeLabels[edge];
                    if (labels != null)
                    {
                        for (int labelIdx = 0; labelIdx < labels.Length; ++labelIdx)
                        {
                            var label = labels[labelIdx];
                            labelPositioner.Position(graph, label);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Labels with a stored entry get their original placement object back, and labels without
        /// one keep what they have. The map is cleared afterwards, so the next run starts empty.
        /// </summary>
        internal static void RestoreLabelPreferredPlacements(LayoutGraph graph, IEnumerable<Edge> edges, IDictionary<EQJ, EdgeLabelPreferredPlacement> temporaryPreferredPlacementMap)
        {
            var edgeLabels = graph.Context.GetItemData(LabelPositionKeeperStage.EdgeLabelPositionsDataKey);
            foreach (var edge in edges)
            {
                if (edgeLabels != null)
                {
                    var labels = edgeLabels[edge];
                    if (labels != null)
                    {
                        for (int labelIdx = 0; labelIdx < labels.Length; ++labelIdx)
                        {
                            EQJ label = labels[labelIdx];
                            if (temporaryPreferredPlacementMap.ContainsKey(label))
                            {
                                var prefPlace = temporaryPreferredPlacementMap[label];
                                label.pQF = prefPlace;
                            }
                        }
                    }
                }
            }
            temporaryPreferredPlacementMap.Clear();
        }

        /// <summary>
        /// Records each change on the token as it is made, so Restore can undo the whole reversal:
        /// every edge reversal gets an action that reverses the same edge again, and every
        /// descriptor swap gets an action that swaps it back.
        /// </summary>
        internal static RestoreToken ReverseEdges(LayoutGraph graph, IEnumerable<Edge> edges)
        {
            var tokenList = new RestoreTokenCore();
            var edgeDescriptorMap = graph.Context.GetItemData(EdgeDescriptorDataKey);
            foreach (var edge in edges)
            {
                graph.ReverseEdge(edge);
                tokenList.AddAction(() => graph.ReverseEdge(edge));
                // The descriptor is looked up by edge object after the reversal; edges without a
                // map or without an entry are only reversed.
                var edgeDescriptor =
                      edgeDescriptorMap != null ? edgeDescriptorMap[edge] : null;
                if (edgeDescriptor != null)
                {
                    ReverseEdgeDescriptor(edgeDescriptor);
                    tokenList.AddAction(() => ReverseEdgeDescriptor(edgeDescriptor));
                }
            }

            bool pushedLayer = false;

            // swap the source and target group ids
            var itemData1 = graph.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey);
            var itemData2 = graph.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey);

            if (itemData2 != null)
            {
                tokenList.AddToken(graph.Context.MapItemData(LayoutKeys.SourceEdgeGroupIdDataKey, itemData2));
            }
            else
            {
                pushedLayer = true;
                tokenList.AddToken(graph.Context.HideItemData(LayoutKeys.SourceEdgeGroupIdDataKey));
            }

            if (itemData1 != null)
            {
                tokenList.AddToken(graph.Context.MapItemData(LayoutKeys.TargetEdgeGroupIdDataKey, itemData1));
            }
            else
            {
                pushedLayer = true;
                tokenList.AddToken(graph.Context.HideItemData(LayoutKeys.TargetEdgeGroupIdDataKey));
            }

            if (pushedLayer)
            {
                // make modifications to the context local
                tokenList.AddToken(graph.Context.PushLayer(null));
            }
            return tokenList;
        }

        /// <summary>
        /// Swapping the two minimum segment lengths keeps them at the same physical ends. Example:
        /// first 10 and last 30 become first 30 and last 10, and a second call restores them.
        /// </summary>
        private static void ReverseEdgeDescriptor(OrthogonalLayoutEdgeDescriptor edgeDescriptor)
        {
            double minimumFirstSegmentLength = edgeDescriptor.MinimumFirstSegmentLength;
            edgeDescriptor.MinimumFirstSegmentLength = edgeDescriptor.MinimumLastSegmentLength;
            edgeDescriptor.MinimumLastSegmentLength = minimumFirstSegmentLength;
        }

        /// <summary>
        /// Hides every edge for which neither end group passes a2DE, orders the nodes topologically
        /// and gives new groups to the edges that run forward in that order. Hidden edges keep
        /// their groups and are shown again at the end.
        /// </summary>
        private static void SeparateBundledPortGroups(LayoutGraph graph, IMapper<Edge, PortGroup> sourcePortGroupIds, IMapper<Edge, PortGroup> targetPortGroupIds)
        {
            var hider = new LayoutGraphHider(graph);
            foreach (var edge in graph.Edges)
            {
                var sourceGroup = sourcePortGroupIds[edge];
                var targetGroup = targetPortGroupIds[edge];
                if (!sourceGroup.a2DE() && !targetGroup.a2DE())
                {
                    hider.Hide(edge);
                }
            }

            // One rank per node index, computed on the graph while the edges above are hidden.
            var ranks = new int[graph.Nodes.Count];
            TopologicalSorting.AssignTopologicalOrder(graph, ranks);

            IDictionary<PortGroup, PortGroup> replacements = new HashMap<PortGroup, PortGroup>();
            foreach (var edge in graph.Edges)
            {
                // Example: for an edge u to v with rank(u) 2 and rank(v) 5, a source group that
                // passes a2DE gets a new PortGroup built from its C2DW and j2D7 values; edges
                // running backwards trigger nothing.
                if (ranks[edge.Source.Index] < ranks[edge.Target.Index])
                {
                    var sourceGroup = sourcePortGroupIds[edge];
                    // A group seen again reuses its first replacement, so edges that shared a
                    // group still share one afterwards.
                    var replacement = replacements[sourceGroup];
                    if (replacement == null && sourceGroup.a2DE())
                    {
                        replacement = new PortGroup(sourceGroup.C2DW(), sourceGroup.j2D7(), 1, false, 1);
                        replacements[sourceGroup] = replacement;
                    }
                    var targetGroup = targetPortGroupIds[edge];
                    replacement = replacements[targetGroup];
                    if (replacement == null && targetGroup.a2DE())
                    {
                        replacement = new PortGroup(targetGroup.C2DW(), targetGroup.j2D7(), 1, false, 1);
                        replacements[targetGroup] = replacement;
                    }
                }
            }

            // Replacement runs before unhiding, so only the edges that stayed visible are changed.
            ReplacePortGroups(graph, sourcePortGroupIds, targetPortGroupIds, replacements);
            hider.UnhideAll();
        }

        /// <summary>
        /// Hides every edge for which neither end group passes X2DN and gives new groups to the
        /// groups of all edges that are not the first to enter their target node. The replacements
        /// keep the old C2D5 value instead of the fixed 1 used in SeparateBundledPortGroups.
        /// </summary>
        internal void SeparateSharedPortGroups(LayoutGraph graph, IMapper<Edge, PortGroup> sourcePortGroupIds, IMapper<Edge, PortGroup> targetPortGroupIds)
        {
            var hider = new LayoutGraphHider(graph);
            foreach (var edge in graph.Edges)
            {
                var sourceGroup = sourcePortGroupIds[edge];
                var targetGroup = targetPortGroupIds[edge];
                if (!sourceGroup.X2DN() && !targetGroup.X2DN())
                {
                    hider.Hide(edge);
                }
            }

            // Both flag arrays are sized by the current edge and node counts, with one flag per
            // edge or node.
            IMapper<Edge, bool> firstIncomingEdges = W3.ArrayMappers.CreateEdgeMapper(new bool[graph.Edges.Count]);
            IMapper<Node, bool> hasIncomingEdge = W3.ArrayMappers.CreateNodeMapper(new bool[graph.Nodes.Count]);
            // In edge order, the first edge that reaches each target node is marked. Example: for
            // e1, e2 and e3 entering node t, only e1 is marked.
            foreach (var edge in graph.Edges)
            {
                if (!hasIncomingEdge[edge.Target])
                {
                    firstIncomingEdges[edge] = true;
                    hasIncomingEdge[edge.Target] = true;
                }
            }

            IDictionary<PortGroup, PortGroup> replacements = new HashMap<PortGroup, PortGroup>();
            foreach (var edge in graph.Edges)
            {
                if (!firstIncomingEdges[edge])
                {
                    var sourceGroup = sourcePortGroupIds[edge];
                    var replacement = replacements[sourceGroup];
                    if (replacement == null && sourceGroup.X2DN())
                    {
                        replacement = new PortGroup(sourceGroup.C2DW(), sourceGroup.j2D7(), sourceGroup.C2D5(), false, 1);
                        replacements[sourceGroup] = replacement;
                    }
                    var targetGroup = targetPortGroupIds[edge];
                    replacement = replacements[targetGroup];
                    if (replacement == null && targetGroup.X2DN())
                    {
                        replacement = new PortGroup(targetGroup.C2DW(), targetGroup.j2D7(), targetGroup.C2D5(), false, 1);
                        replacements[targetGroup] = replacement;
                    }
                }
            }

            ReplacePortGroups(graph, sourcePortGroupIds, targetPortGroupIds, replacements);
            hider.UnhideAll();
        }

        /// <summary>
        /// Every edge whose group is a key gets the replacement, while null groups and groups
        /// without a replacement stay. Because the map is keyed by group, each visible edge holding
        /// a replaced group gets the same new object, including edges that did not trigger the
        /// replacement.
        /// </summary>
        private static void ReplacePortGroups(LayoutGraph graph, IMapper<Edge, PortGroup> sourcePortGroupIds, IMapper<Edge, PortGroup> targetPortGroupIds, IDictionary<PortGroup, PortGroup> replacements)
        {
            foreach (var edge in graph.Edges)
            {
                var sourceGroup = sourcePortGroupIds[edge];
                if (sourceGroup != null && replacements.ContainsKey(sourceGroup))
                {
                    sourcePortGroupIds[edge] = replacements[sourceGroup];
                }
                var targetGroup = targetPortGroupIds[edge];
                if (targetGroup != null && replacements.ContainsKey(targetGroup))
                {
                    targetPortGroupIds[edge] = replacements[targetGroup];
                }
            }
        }

        /// <summary>
        /// Uses the key from OrthogonalLayout, so descriptors registered for that layout are what
        /// CoreLayout reads and replaces for the duration of a run.
        /// </summary>
        public static readonly EdgeDataKey<OrthogonalLayoutEdgeDescriptor> EdgeDescriptorDataKey = OrthogonalLayout.EdgeDescriptorDataKey;

        public static readonly EdgeDataKey<double> EdgeCrossingCostDataKey = OrthogonalLayout.EdgeCrossingCostDataKey;

        public static readonly EdgeDataKey<double> EdgeBendCostDataKey = OrthogonalLayout.EdgeBendCostDataKey;

        /// <summary>
        /// Read by CoreLayout and ConfigureDefaultPortGroups; CoreLayout may swap in a per-run map
        /// and puts the original back.
        /// </summary>
        public static readonly EdgeDataKey<bool> DirectedDataKey = LayoutDataKeys.DirectedOrthogonalDirectedEdgeDataKey;

        /// <summary>
        /// Assigns the default port groups to all edges and then the groups given by the edge group ids.
        /// </summary>
        private void ConfigureDefaultPortGroups(LayoutGraph graph, IMapper<Edge, PortGroup> sourcePortGroupIds, IMapper<Edge, PortGroup> targetPortGroupIds, OrthogonalChainHandler chainStageCore)
        {
            var directedMap = graph.Context.GetItemData(DirectedDataKey);
            var sourceGroupIds = graph.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey);
            var targetGroupIds = graph.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey);

            // Each edge gets a fresh group object shared by both of its ends, built with one set
            // of arguments for directed edges and another for the rest.
            foreach (var edge in graph.Edges)
            {
                if (directedMap != null && directedMap[edge])
                {
                    var directedGroup = new PortGroup(1, 2, 2, false, 1);
                    sourcePortGroupIds[edge] = directedGroup;
                    targetPortGroupIds[edge] = directedGroup;
                }
                else
                {
                    var regularGroup = new PortGroup(0, 2, 1, false, 1);
                    sourcePortGroupIds[edge] = regularGroup;
                    targetPortGroupIds[edge] = regularGroup;
                }
            }

            // Groups from bundled group ids then overwrite these defaults, source ends first and
            // then target ends, each pass writing only to its own map.
            ConfigureDefaultPortGroupIds(graph, sourceGroupIds, true, directedMap, sourcePortGroupIds, chainStageCore);
            ConfigureDefaultPortGroupIds(graph, targetGroupIds, false, directedMap, targetPortGroupIds, chainStageCore);
        }

        /// <summary>
        /// Counts the edges that have a source group id and those that have a target group id, and
        /// reports whether target ids are at least as many.
        /// </summary>
        private bool HasDominantTargetGroups(LayoutGraph graph)
        {
            var sourceGroupIds = graph.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey);
            var targetGroupIds = graph.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey);
            // Without source ids the targets win, even when no target ids exist either; without
            // target ids but with source ids, the sources win.
            if (sourceGroupIds == null)
            {
                return true;
            }
            if (targetGroupIds == null)
            {
                return false;
            }
            // Example: 4 edges with source ids and 4 with target ids give true, because a tie
            // favours the targets; 5 and 4 give false.
            int targetGroupCount = 0;
            int sourceGroupCount = 0;
            foreach (var edge in graph.Edges)
            {
                if (sourceGroupIds[edge] != null)
                {
                    sourceGroupCount++;
                }
                if (targetGroupIds[edge] != null)
                {
                    targetGroupCount++;
                }
            }
            return targetGroupCount >= sourceGroupCount;
        }

        /// <summary>
        /// Groups the edges that have a group id into bundles per end node and gives each bundle of
        /// two or more edges one shared PortGroup. Edges without an id and single-edge bundles keep
        /// the defaults set before.
        /// </summary>
        private void ConfigureDefaultPortGroupIds(LayoutGraph graph, IMapper<Edge, object> itemData, bool useSource, IMapper<Edge, bool> mapper, IMapper<Edge, PortGroup> pgIds, OrthogonalChainHandler chainStageCore)
        {
            if (itemData != null)
            {
                //find bundles
                var bundles = new YList<YList<Edge>>();
                IDictionary<object, YList<Edge>> nameBundles = new HashMap<object, YList<Edge>>();

                foreach (var edge in graph.Edges)
                {
                    if (itemData[edge] == null)
                    {
                        continue;
                    }

                    // Edges for which the chain handler's D2tj returns true stay out of every
                    // bundle.
                    if (chainStageCore != null && chainStageCore.D2tj(edge))
                    {
                        continue;
                    }

                    // Bundles are keyed by the pair of group id and end node, so equal ids at
                    // different nodes form separate bundles. Example: edges a, b and c leaving
                    // node n with id x form one bundle, and d leaving node m with id x forms its
                    // own.
                    object nodeBundleIdPair = new GroupingSupport.GroupKey(itemData[edge], useSource ? edge.Source : edge.Target);
                    var bundle = nameBundles[nodeBundleIdPair];
                    if (bundle == null)
                    {
                        bundle = new YList<Edge>(edge);
                        nameBundles[nodeBundleIdPair] = bundle;
                        bundles.Add(bundle);
                    }
                    else
                    {
                        bundle.Add(edge);
                    }
                }

                //put them into the port group assignments
                foreach (var bundle in bundles)
                {
                    // A single edge gains nothing from a shared group and keeps its default one.
                    if (bundle.Count <= 1)
                    {
                        continue;
                    }

                    // One directed edge is enough to build the bundle's group with the directed
                    // arguments.
                    bool atLeastOneEdgeIsDirected = false;
                    foreach (Edge bundleEdge in bundle)
                    {
                        if (mapper != null && mapper[bundleEdge])
                        {
                            atLeastOneEdgeIsDirected = true;
                            break;
                        }
                    }
                    // One group object is shared by all edges of the bundle; the fourth argument
                    // is true for target-side bundles.
                    var g = new PortGroup(
                      (short)(atLeastOneEdgeIsDirected ? 1 : 0),
                      (short)1,
                      atLeastOneEdgeIsDirected ? (short)2 : (short)1,
                      !useSource,
                      1);
                    foreach (var bundleEdge in bundle)
                    {
                        pgIds[bundleEdge] = g;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a copy of the given preferred placement with explicit placement along the edge, edge side and
        /// side reference.
        /// </summary>
        private static EdgeLabelPreferredPlacement CreateStandardizedPreferredEdgeLabelPlacement(EdgeLabelPreferredPlacement oldPreferredEdgeLabelPlacement)
        {
            // Collapses each choice to a single value by priority: center before target before
            // source along the edge, on-edge before left before right for the side, and
            // flow-relative before left-above before right-above for the side reference. Allowing
            // the target or the target port yields AtSource, so in CoreLayout the label stays at
            // the same end once the edge is reversed. Example: a placement that allows both sides
            // becomes LeftOfEdge.
            var newPreferredEdgeLabelPlacement = new EdgeLabelPreferredPlacement(oldPreferredEdgeLabelPlacement);

            if (oldPreferredEdgeLabelPlacement.AllowsCenter())
            {
                newPreferredEdgeLabelPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtCenter;
            }
            else if (oldPreferredEdgeLabelPlacement.AllowsTarget() || oldPreferredEdgeLabelPlacement.AllowsTargetPort())
            {
                newPreferredEdgeLabelPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtSource;
            }
            else
            {
                newPreferredEdgeLabelPlacement.PlacementAlongEdge = LabelAlongEdgePlacements.AtTarget;
            }

            if (oldPreferredEdgeLabelPlacement.AllowsOnEdge())
            {
                newPreferredEdgeLabelPlacement.EdgeSide = LabelEdgeSides.OnEdge;
            }
            else if (oldPreferredEdgeLabelPlacement.AllowsLeftOfEdge())
            {
                newPreferredEdgeLabelPlacement.EdgeSide = LabelEdgeSides.LeftOfEdge;
            }
            else
            {
                newPreferredEdgeLabelPlacement.EdgeSide = LabelEdgeSides.RightOfEdge;
            }

            if (oldPreferredEdgeLabelPlacement.IsRelativeToEdgeFlow())
            {
                newPreferredEdgeLabelPlacement.SideReference = LabelSideReferences.RelativeToEdgeFlow;
            }
            else if (oldPreferredEdgeLabelPlacement.IsAbsoluteWithLeftAbove())
            {
                newPreferredEdgeLabelPlacement.SideReference = LabelSideReferences.AbsoluteWithLeftAbove;
            }
            else
            {
                newPreferredEdgeLabelPlacement.SideReference = LabelSideReferences.AbsoluteWithRightAbove;
            }

            // Angle reference, rotation and half-rotation settings are carried over unchanged, so
            // StoreLabelPreferredPlacements can adjust the angle from the original values.
            newPreferredEdgeLabelPlacement.AngleReference = oldPreferredEdgeLabelPlacement.AngleReference;

            // angle is not modified
            newPreferredEdgeLabelPlacement.AngleRotationOnRightSide = oldPreferredEdgeLabelPlacement.AngleRotationOnRightSide;
            newPreferredEdgeLabelPlacement.AddHalfRotationOnRightSide = oldPreferredEdgeLabelPlacement.AddHalfRotationOnRightSide;

            return newPreferredEdgeLabelPlacement;
        }
    }
}
