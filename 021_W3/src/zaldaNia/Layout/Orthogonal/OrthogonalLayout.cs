/*
 * Configures and runs an orthogonal graph layout. Public properties check and store settings, and
 * ApplyLayout wraps ApplyLayoutCore in the layout stage stack, which covers labeling, orientation,
 * components and port placement. ApplyLayoutCore picks one of three engines: a group engine when
 * HasLayoutGrid is true and group nodes exist; a core engine when edges carry orientations or edge
 * group ids; otherwise a pipeline of embedding, shape, routing and drawing steps chosen from
 * LayoutMode, FromSketchMode and QualityTimeRatio. After a normal run, the data maps and context
 * entries each path adds are disposed, removed or restored. Changing either label placement
 * setting reconfigures the label position keeper stage at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using W3;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Orthogonal
{
    /// <summary>
    /// The fields hold settings only and are read afresh by ApplyLayoutCore on each run, so a
    /// change affects the next layout. Orientation and component settings live in stages inside
    /// layoutStages rather than in fields.
    /// </summary>
    public class OrthogonalLayout : ILayoutAlgorithm
    {
        /// <summary>
        /// This takes effect only in Strict mode. It reaches R2Z7 only when not in sketch mode, and
        /// it also reaches the strict shape and compaction stages.
        /// </summary>
        private bool uniformPortAssignment;

        private TreeSubstructureStyle treeSubstructureStyle;

        private ChainSubstructureStyle chainSubstructureStyle;

        private CycleSubstructureStyle cycleSubstructureStyle;

        private bool alignDegreeOneNodes;

        /// <summary>
        /// The default is 25, and the setter rejects values below 1. ForcedStraightLine mode passes
        /// three times this value to the engine, which is 75 by default.
        /// </summary>
        private int gridSpacing;

        /// <summary>
        /// The default is 3, which is also the minimum the setter accepts.
        /// </summary>
        private int treeSubstructureSize;

        /// <summary>
        /// The default is 4, and the setter accepts values down to 2.
        /// </summary>
        private int chainSubstructureSize;

        /// <summary>
        /// The default is 4, which is also the minimum the setter accepts.
        /// </summary>
        private int cycleSubstructureSize;

        private NodeLabelPlacement nodeLabelPlacement;

        private EdgeLabelPlacement edgeLabelPlacement;

        /// <summary>
        /// The constructor creates this, and the setter rejects null, so it is never null when
        /// passed to the engines.
        /// </summary>
        private OrthogonalLayoutEdgeDescriptor defaultEdgeDescriptor;

        /// <summary>
        /// TimeSpan.MaxValue means no limit. Any smaller value registers a stop time with the abort
        /// controller, and a small value can switch off the quality flags in ApplyLayoutCore.
        /// </summary>
        private TimeSpan stopDuration;

        /// <summary>
        /// The default is 0.6. The quality helpers compare it against 0.3, 0.5, 0.6 and 0.8.
        /// </summary>
        private double qualityTimeRatio;

        private OrthogonalLayoutMode layoutMode;

        private SubstructureOrientation treeSubstructureOrientation;

        private bool preferParallelRoutes;

        /// <summary>
        /// When true, the chain, tree and cycle handlers and the parallel-route assigner are not
        /// created. The embedding and shape stages switch to their sketch-based variants.
        /// </summary>
        private bool fromSketchMode;

        /// <summary>
        /// Per-node marks that CopySketchMarks copies into a temporary map for the sketch embedder.
        /// </summary>
        [NotNull]
        private static readonly NodeDataKey<bool> SketchNodeMarkDataKey = bXdP.HX7g;

        /// <summary>
        /// Per-edge marks that CopySketchMarks copies for the sketch embedder and the sketch shape
        /// stage.
        /// </summary>
        [NotNull]
        private static readonly EdgeDataKey<bool> SketchEdgeMarkDataKey = bXdP.aX72;

        /// <summary>
        /// Per-edge descriptors. During a pipeline run a copy is registered under this key, and the
        /// caller's map is put back afterwards.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<OrthogonalLayoutEdgeDescriptor> EdgeDescriptorDataKey = bXdP.FX7d;

        /// <summary>
        /// A null or zero value means undirected. A positive value marks the edge directed as is. A
        /// negative value marks it directed and reverses it for the duration of the layout.
        /// </summary>
        [NotNull]
        public static readonly EdgeDataKey<double?> EdgeOrientationDataKey = bXdP.eX7W;

        [NotNull]
        public static readonly EdgeDataKey<double> EdgeCrossingCostDataKey = bXdP.gXgz;

        [NotNull]
        public static readonly EdgeDataKey<double> EdgeBendCostDataKey = bXdP.VXg4;

        /// <summary>
        /// Created in the constructor before ConfigureLayoutStages and UpdateLabelingStage run,
        /// both of which read it.
        /// </summary>
        private readonly LayoutStageStack layoutStages;

        /// <summary>
        /// Gets or sets the maximum duration for which the layout calculation may last.
        /// <para>
        /// Must not be negative.
        /// </para>
        /// </summary>
        public TimeSpan StopDuration
        {
            get { return stopDuration; }
            set
            {
                // Zero is accepted. In ApplyLayoutCore a zero duration turns off every quality
                // flag, giving the fastest settings.
                if (value.Ticks < 0) throw new ArgumentException("Negative duration");
                stopDuration = value;
            }
        }

        /// <summary>
        /// Gets or sets how the layout algorithm balances the layout latency between layout quality and speed.
        /// <para>
        /// This setter can be used to make a compromise between the layout quality/aesthetics and the layout
        /// algorithm's speed.
        /// </para>
        /// <para>
        /// Must be in <em>[0,1]</em>.
        /// </para>
        /// </summary>
        public double QualityTimeRatio
        {
            get { return qualityTimeRatio; }
            set
            {
                // Both bounds are inclusive, so 0.0 and 1.0 are valid.
                if ((value < 0.0) || (value > 1.0)) throw new ArgumentException("Ratio must lie within [0,1]");
                qualityTimeRatio = value;
            }
        }

        /// <summary>
        /// Gets or sets whether ports of one node are processed all at the same time or not.
        /// </summary>
        public bool UniformPortAssignment
        {
            get { return uniformPortAssignment; }
            set { uniformPortAssignment = value; }
        }

        public TreeSubstructureStyle TreeSubstructureStyle
        {
            get { return treeSubstructureStyle; }
            set { treeSubstructureStyle = value; }
        }

        public int TreeSubstructureSize
        {
            get { return treeSubstructureSize; }
            set
            {
                // Trees with fewer than three nodes are rejected as a substructure size.
                if (value < 3) throw new ArgumentException("Minimum subtree size must be at least 3");
                treeSubstructureSize = value;
            }
        }

        /// <summary>
        /// The root of tree substructures is placed according to this orientation, relative to the
        /// general layout orientation.
        /// The default value is AutoDetect.
        /// </summary>
        public SubstructureOrientation TreeSubstructureOrientation
        {
            get { return treeSubstructureOrientation; }
            set { treeSubstructureOrientation = value; }
        }

        public ChainSubstructureStyle ChainSubstructureStyle
        {
            get { return chainSubstructureStyle; }
            set { chainSubstructureStyle = value; }
        }

        public int ChainSubstructureSize
        {
            get { return chainSubstructureSize; }
            set
            {
                // A chain needs at least two nodes.
                if (value < 2) throw new ArgumentException("Chain size (number of nodes) must at least be 2");
                chainSubstructureSize = value;
            }
        }

        public CycleSubstructureStyle CycleSubstructureStyle
        {
            get { return cycleSubstructureStyle; }
            set { cycleSubstructureStyle = value; }
        }

        public int CycleSubstructureSize
        {
            get { return cycleSubstructureSize; }
            set
            {
                // A cycle must have at least four nodes.
                if (value < 4) throw new ArgumentException("Minimum cycle size must be at least 4");
                cycleSubstructureSize = value;
            }
        }

        /// <summary>
        /// Gets or sets whether parallel edges are routed with preference.
        /// </summary>
        public bool PreferParallelRoutes
        {
            get { return preferParallelRoutes; }
            set { preferParallelRoutes = value; }
        }

        /// <summary>
        /// Gets or sets the default edge descriptor that is used for edges without an individual descriptor.
        /// </summary>
        [NotNull]
        public OrthogonalLayoutEdgeDescriptor DefaultEdgeDescriptor
        {
            get { return defaultEdgeDescriptor; }
            set
            {
                // Null is rejected here because the descriptor is passed straight to every engine.
                if (value == null) throw new ArgumentException("Default edge descriptor of orthogonal layout must not be null!");
                defaultEdgeDescriptor = value;
            }
        }

        /// <summary>
        /// True only for NodeLabelPlacement.Consider. The result feeds the labeling stage, both
        /// alternative engines and the tree processor.
        /// </summary>
        internal bool A2Yq()
        {
            return NodeLabelPlacement == NodeLabelPlacement.Consider;
        }

        /// <summary>
        /// Gets or sets the node label placement this layout algorithm will assume.
        /// </summary>
        public NodeLabelPlacement NodeLabelPlacement
        {
            get { return nodeLabelPlacement; }
            set
            {
                nodeLabelPlacement = value;
                // Reconfiguring right after the store keeps the label position keeper stage in
                // step with both placement settings.
                UpdateLabelingStage();
            }
        }

        /// <summary>
        /// Gets or sets the edge label placement this layout algorithm will assume.
        /// </summary>
        public EdgeLabelPlacement EdgeLabelPlacement
        {
            get { return edgeLabelPlacement; }
            set
            {
                edgeLabelPlacement = value;
                // Same reason as the node label setter: the keeper stage receives both flags
                // together.
                UpdateLabelingStage();
            }
        }

        /// <summary>
        /// True only for EdgeLabelPlacement.Integrated.
        /// </summary>
        internal bool e2YV()
        {
            return EdgeLabelPlacement == EdgeLabelPlacement.Integrated;
        }

        /// <summary>
        /// Passes the current edge and node flags to the LabelPositionKeeperStage found in the
        /// stack. The stack must already have been set up.
        /// </summary>
        private void UpdateLabelingStage()
        {
            LabelPositionKeeperStage.Configure(GetLabelingStage(), e2YV(), A2Yq());
        }

        /// <summary>
        /// Defaults are written to the fields directly, not through setters, so no labeling update
        /// runs before the stage stack exists.
        /// </summary>
        public OrthogonalLayout()
        {
            gridSpacing = 25;
            treeSubstructureSize = 3;
            chainSubstructureSize = 4;
            cycleSubstructureSize = 4;
            nodeLabelPlacement = NodeLabelPlacement.Consider;
            edgeLabelPlacement = EdgeLabelPlacement.Integrated;
            defaultEdgeDescriptor = new OrthogonalLayoutEdgeDescriptor();
            stopDuration = TimeSpan.MaxValue;
            qualityTimeRatio = 0.6;
            treeSubstructureOrientation = SubstructureOrientation.AutoDetect;
            preferParallelRoutes = true;
            // The stack has to exist before ConfigureLayoutStages and UpdateLabelingStage, which
            // both read it.
            layoutStages = new LayoutStageStack();
            ConfigureLayoutStages();
            UpdateLabelingStage();
        }

        /// <summary>
        /// Appends port placement, then enables the default stages. Labeling, routing and group
        /// stages are read from the stack only after EnableDefaults has run. Generic labeling stays
        /// on without filling empty scopes, the parallel-edge and self-loop routers and group
        /// hiding are off, and the orientation stage ignores edge labels.
        /// </summary>
        private void ConfigureLayoutStages()
        {
            LayoutStages.Append(new PortPlacementStage(null)
            {
                RouteCorrectionPolicy = RouteCorrectionPolicy.LocalOrthogonal,
            });
            LayoutStages.EnableDefaults();

            GenericLabeling labeling = LayoutStages.Get<GenericLabeling>();
            labeling.Enabled = true;
            labeling.FillEmptyScope = false;

            // Disabled here; ApplyLayoutCore passes PreferParallelRoutes to its own handling
            // instead.
            LayoutStages.Get<ParallelEdgeRouter>().Enabled = false;

            // ApplyLayout reads this router's Enabled flag and index when it inserts the group
            // self-loop stage.
            LayoutStages.Get<SelfLoopRouter>().Enabled = false;

            GroupHidingStage groupHiding = LayoutStages.Get<GroupHidingStage>();
            groupHiding.Enabled = false;
            groupHiding.HidingEmptyGroupNodes = false;
            groupHiding.ResetEdgePaths = true;

            e2Y0.EdgeLabelPlacement = OrientationStageEdgeLabelPlacement.Ignore;
        }

        /// <summary>
        /// Gets the stage collection of this layout algorithm.
        /// </summary>
        /// <returns>a non-null stage collection object</returns>
        [NotNull]
        public LayoutStageStack LayoutStages
        {
            get { return layoutStages; }
        }

        /// <summary>
        /// The setter replaces the stage in the stack, or removes it. LayoutOrientation and both
        /// alternative engines read this same instance.
        /// </summary>
        [NotNull]
        internal OrientationStage e2Y0
        {
            get { return LayoutStages.Get<OrientationStage>(); }
            set { LayoutStages.ReplaceOrRemove<OrientationStage>(value); }
        }

        /// <summary>
        /// The internal setter lets ApplyLayout swap in a nested-group component layout for one run
        /// and then put the original back.
        /// </summary>
        [NotNull]
        public ComponentLayout ComponentLayout
        {
            get { return LayoutStages.Get<ComponentLayout>(); }
            internal set { LayoutStages.ReplaceOrRemove<ComponentLayout>(value); }
        }

        private LabelPositionKeeperStage GetLabelingStage()
        {
            return LayoutStages.Get<LabelPositionKeeperStage>();
        }

        /// <summary>
        /// Gets or sets the general layout orientation.
        /// </summary>
        public LayoutOrientation LayoutOrientation
        {
            // The orientation is held by the orientation stage, not by a field of this class.
            get { return e2Y0.Orientation; }
            set { e2Y0.Orientation = value; }
        }

        /// <summary>
        /// Shares its 0.6 threshold with IsRefinementQualityLevel. At the default ratio of 0.6 both
        /// are true and IsHighQualityLevel is false.
        /// </summary>
        private bool IsOptimizationQualityLevel()
        {
            return QualityTimeRatio >= 0.6;
        }

        /// <summary>
        /// Gets or sets whether degree 1 nodes are aligned with their neighbor, if possible.
        /// </summary>
        public bool AlignDegreeOneNodes
        {
            get { return alignDegreeOneNodes; }
            set { alignDegreeOneNodes = value; }
        }

        /// <summary>
        /// The quality levels form a ladder: basic at 0.3 or more, medium at 0.5, optimization and
        /// refinement at 0.6, high at 0.8. For example, a ratio of 0.55 sets basic and medium only.
        /// </summary>
        private bool IsHighQualityLevel()
        {
            return QualityTimeRatio >= 0.8;
        }

        private bool IsRefinementQualityLevel()
        {
            return QualityTimeRatio >= 0.6;
        }

        private bool IsBasicQualityLevel()
        {
            return QualityTimeRatio >= 0.3;
        }

        /// <summary>
        /// Gets or sets the grid distance to use.
        /// </summary>
        public int GridSpacing
        {
            get { return gridSpacing; }
            set
            {
                // The error message includes the rejected value.
                if (value < 1) throw new ArgumentException("Illegal value for grid size: " + value);
                gridSpacing = value;
            }
        }

        /// <summary>
        /// Gets or sets the layout mode.
        /// </summary>
        public OrthogonalLayoutMode LayoutMode
        {
            get { return layoutMode; }
            set { layoutMode = value; }
        }

        private bool IsMediumQualityLevel()
        {
            return QualityTimeRatio >= 0.5;
        }

        /// <summary>
        /// Gets or sets whether the existing drawing of the graph is taken into account as a sketch.
        /// </summary>
        public bool FromSketchMode
        {
            get { return fromSketchMode; }
            set { fromSketchMode = value; }
        }

        /// <summary>
        /// Applies the orthogonal layout algorithm to the specified graph.
        /// </summary>
        /// <param name="graph">the graph</param>
        protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
        {
            IMapper<Edge, double?> orientations = graph.Context.GetItemData(EdgeOrientationDataKey);
            // An edge counts only if its orientation is non-null and nonzero. With no mapper, or
            // all values null or zero, the result is false.
            bool hasOrientations = orientations != null && graph.Edges.Any(e => !(GetOrientation(orientations, e) == 0));
            // A graph whose only node is a group node skips this branch and falls through to the
            // later checks.
            if (GraphPathHelpers.HasLayoutGrid(graph) && graph.Nodes.Any(graph.IsGroupNode) && graph.Nodes.Count > 1)
            {
                OrthogonalLayoutAlgorithm groupLayout = new OrthogonalLayoutAlgorithm();
                groupLayout.SetAlignDegreeOneNodes(AlignDegreeOneNodes);
                groupLayout.SetCoreOptionA(IsMediumQualityLevel());
                groupLayout.SetGridSpacing(GridSpacing);
                groupLayout.SetEdgeDescriptor(DefaultEdgeDescriptor);
                groupLayout.SetCoreOptionB(IsBasicQualityLevel());
                // At a ratio of 0.6 or more this passes 1.0; at lower ratios it passes 0.4.
                groupLayout.SetQuality(IsRefinementQualityLevel() ? 1.0 : 0.4);
                groupLayout.SetPreferParallelRoutes(PreferParallelRoutes);
                groupLayout.SetStopDuration(StopDuration);
                groupLayout.SetIntegratedEdgeLabeling(e2YV());
                groupLayout.SetIntegratedNodeLabeling(A2Yq());
                groupLayout.ApplyLayout(graph);
            }
            else if (hasOrientations || HasEdgeGroups(graph))
            {
                // Collects undo tokens and actions so that orientation marks and reversed edges
                // are undone after the layout.
                RestoreTokenCore restorer = new RestoreTokenCore();
                if (hasOrientations)
                {
                    // Edges with nonzero orientation are marked directed for the core engine,
                    // through a delegate mapper over the same orientations.
                    restorer.AddToken(graph.Context.MapItemData<bool>(W3.OrthogonalLayoutCore.DirectedDataKey,
                        Mappers.FromDelegate<Edge, bool>(e => !(GetOrientation(orientations, e) == 0), null)));
                    // Only negative orientations are reversed. For example, values of -1, 0 and 2
                    // reverse just the first edge.
                    Edge[] reversedEdges = graph.Edges.Where(e => GetOrientation(orientations, e) < 0).ToArray();
                    if (reversedEdges.Length != 0)
                    {
                        Dictionary<EQJ, EdgeLabelPreferredPlacement> labelPlacements = new Dictionary<EQJ, EdgeLabelPreferredPlacement>();
                        // Preferred label placements are stored before reversal, so they can be
                        // written back for the original direction once the edges are restored.
                        W3.OrthogonalLayoutCore.StoreLabelPreferredPlacements(graph, reversedEdges, labelPlacements);
                        restorer.AddToken(W3.OrthogonalLayoutCore.ReverseEdges(graph, reversedEdges));
                        restorer.AddAction(() => W3.OrthogonalLayoutCore.RestoreLabelPreferredPlacements(graph, reversedEdges, labelPlacements));
                    }
                }
                W3.OrthogonalLayoutCore edgeGroupLayout = new W3.OrthogonalLayoutCore();
                edgeGroupLayout.SetOptimized(AlignDegreeOneNodes);
                edgeGroupLayout.SetAllowsImprovedPlanarization(IsMediumQualityLevel());
                edgeGroupLayout.SetGridSpacing(GridSpacing);
                edgeGroupLayout.SetUsingExistingLayout(FromSketchMode);
                edgeGroupLayout.SetDefaultEdgeDescriptor(DefaultEdgeDescriptor);
                edgeGroupLayout.SetUsesSourceTargetConstrainedCycleDetection(IsBasicQualityLevel());
                edgeGroupLayout.SetTreeSubstructureStyle(TreeSubstructureStyle);
                edgeGroupLayout.SetTreeOrientation(TreeSubstructureOrientation);
                edgeGroupLayout.SetMinimumTreeSize(TreeSubstructureSize);
                edgeGroupLayout.SetChainSubstructureStyle(ChainSubstructureStyle);
                edgeGroupLayout.SetMinimumChainSize(ChainSubstructureSize);
                edgeGroupLayout.SetCycleSubstructureStyle(CycleSubstructureStyle);
                edgeGroupLayout.SetMinimumCycleSize(CycleSubstructureSize);
                edgeGroupLayout.SetPortAssignmentEnabled(PreferParallelRoutes);
                edgeGroupLayout.SetTimeout(StopDuration);
                // The core receives the same orientation stage instance that the stack holds.
                edgeGroupLayout.OrientationLayoutStage = e2Y0;
                edgeGroupLayout.SetIntegratedEdgeLabeling(e2YV());
                edgeGroupLayout.SetConsiderNodeLabels(A2Yq());
                edgeGroupLayout.ApplyLayout(graph);

                // Runs only after ApplyLayout returns normally, and undoes the directed marks, the
                // reversals and the label placements.
                restorer.Restore();
            }
            else
            {
                // The caller's descriptors are copied into a map owned by this run. The copy is
                // registered under the key so stages read and write it, and the original mapping
                // is reinstated at the end.
                IMapper<Edge, OrthogonalLayoutEdgeDescriptor> originalDescriptors = graph.Context.GetItemData(EdgeDescriptorDataKey);
                IMapper<Edge, OrthogonalLayoutEdgeDescriptor> descriptors = graph.CreateEdgeDataMap<OrthogonalLayoutEdgeDescriptor>();
                graph.Context.AddItemData(EdgeDescriptorDataKey, descriptors);
                if (originalDescriptors != null)
                {
                    foreach (Edge edge in graph.Edges)
                    {
                        descriptors[edge] = originalDescriptors[edge];
                    }
                }

                //
                // prepare orthogonal based layout
                //
                bool strict = LayoutMode == OrthogonalLayoutMode.Strict;
                O2Id orthogonalLayout = new O2Id();
                // ForcedStraightLine gets three times the grid spacing; with the default of 25
                // that is 75.
                orthogonalLayout.O2ZL((LayoutMode == OrthogonalLayoutMode.ForcedStraightLine)
                    ? 3 * gridSpacing
                    : gridSpacing);
                orthogonalLayout.L2IC(stopDuration);
                orthogonalLayout.J2ZE(AlignDegreeOneNodes);
                orthogonalLayout.n2Iz(DefaultEdgeDescriptor);
                // True only when Strict mode, uniform port assignment and no sketch mode all hold.
                orthogonalLayout.R2Z7(strict && UniformPortAssignment && !FromSketchMode);

                IMapper<Edge, bool> sketchEdges = null;
                IMapper<Node, bool> sketchNodes = null;
                g2x0 optimizationStage;
                IOrthogonalizer shapeStage;
                E2hN routingStage = null;

                bool mediumQuality = IsMediumQualityLevel();
                bool optimizationQuality = IsOptimizationQualityLevel();
                bool refinementQuality = IsRefinementQualityLevel();
                bool basicQuality = IsBasicQualityLevel();

                // The local quality flags can be forced off below. IsHighQualityLevel is evaluated
                // directly later and is not part of this override.
                if (stopDuration < TimeSpan.MaxValue)
                {
                    // Because && binds tighter than ||, a zero duration is enough on its own.
                    // Otherwise all three conditions must hold: for example, 1500 edges, a 5
                    // second limit and a ratio of 0.4 turn all four flags off, while a ratio of
                    // 0.5 leaves them as computed.
                    if (stopDuration == TimeSpan.Zero || graph.Edges.Count > 1000 && stopDuration.TotalSeconds < 10.0 && QualityTimeRatio < 0.5)
                    {
                        mediumQuality = false;
                        optimizationQuality = false;
                        refinementQuality = false;
                        basicQuality = false;
                    }
                }

                //
                // prepare substructure layout stage
                //
                if (strict && !FromSketchMode && ChainSubstructureStyle != ChainSubstructureStyle.None)
                {
                    OrthogonalChainHandler chainLayout = new OrthogonalChainHandler(ChainSubstructureStyle, ChainSubstructureSize);
                    chainLayout.p2tC(descriptors);
                    chainLayout.p2tZ(CycleSubstructureStyle);
                    chainLayout.b2t6(CycleSubstructureSize);
                    orthogonalLayout.e2Z9(chainLayout);
                }
                else
                {
                    orthogonalLayout.e2Z9(null);
                }

                if (strict && !FromSketchMode && TreeSubstructureStyle != TreeSubstructureStyle.None)
                {
                    // implicitly set the orientation according to TreeSubstructureOrientation
                    SubstructureProcessor treeLayout = CreateTreeSubstructureLayout(e2Y0, orthogonalLayout.S2Za());
                    treeLayout.m2c9(descriptors);
                    orthogonalLayout.H2ZK(treeLayout);
                }
                else
                {
                    orthogonalLayout.H2ZK(null);
                }

                if (strict && !FromSketchMode && CycleSubstructureStyle != CycleSubstructureStyle.None)
                {
                    orthogonalLayout.c2Zq(new CycleSubstructureToolkit(CycleSubstructureStyle, CycleSubstructureSize));
                }
                else
                {
                    orthogonalLayout.c2Zq(null);
                }
                // Stays null unless Strict mode, no sketch mode and PreferParallelRoutes all hold.
                // The same instance goes to the stub label handler, the strict shape solver and
                // the strict compaction stage, and it is cleaned up after the layout.
                BusComponentAssigner parallelRoutes = null;
                if (strict && !FromSketchMode && PreferParallelRoutes)
                {
                    parallelRoutes = new BusComponentAssigner();
                    parallelRoutes.x2FT(descriptors);
                    // Receives the graph before the layout. A2ph and f2FO are called on the graph
                    // after the layout completes.
                    parallelRoutes.E2pt(graph);
                    orthogonalLayout.V2ZV(parallelRoutes);
                }

                if (strict)
                {
                    // Created in every Strict run. It receives w2Fi() only when a parallel-route
                    // assigner exists.
                    StubEdgeLabelHandler portStage = new StubEdgeLabelHandler();
                    if (parallelRoutes != null)
                    {
                        portStage.O2V5(parallelRoutes.w2Fi());
                    }

                    orthogonalLayout.P2ZU(portStage);
                }

                if (FromSketchMode)
                {
                    // Marks are copied into fresh maps so that disposing them after the layout
                    // leaves the caller's data untouched. If a key is absent, the map keeps its
                    // default values.
                    sketchEdges = graph.CreateEdgeDataMap<bool>();
                    sketchNodes = graph.CreateNodeDataMap<bool>();
                    CopySketchMarks(graph, sketchNodes, sketchEdges);
                    DrawingEmbedder sketchOptimization = new DrawingEmbedder();
                    sketchOptimization.C2R6(sketchEdges);
                    sketchOptimization.j2RC(sketchNodes);
                    // The sketch embedder receives exactly the strict flag.
                    if (strict)
                    {
                        sketchOptimization.k2ed(true);
                    }
                    else
                    {
                        sketchOptimization.k2ed(false);
                    }

                    optimizationStage = sketchOptimization;
                }
                else
                {
                    // With no sketch, the planar embedding flags follow the quality levels. r2RP
                    // receives the negation of the high level, and y2Ro receives the high level
                    // itself.
                    PlanarEmbeddingCalculator optimization = new PlanarEmbeddingCalculator();
                    optimization.L2Ri(-1);
                    optimization.r2RP(!IsHighQualityLevel());
                    optimization.l2Rj(optimizationQuality);
                    optimization.r2RM(refinementQuality);
                    optimization.y2Ro(IsHighQualityLevel());
                    optimizationStage = optimization;
                }

                // Shape stage choice: Strict with sketch uses the angle orthogonalizer, ignoring
                // the sketch-marked edges; Strict without sketch uses the flow solver with the
                // shared route assigner; every other mode uses the relaxed orthogonalizer.
                if (strict)
                {
                    if (FromSketchMode)
                    {
                        AngleOrthogonalizer sketchShape = new AngleOrthogonalizer();
                        sketchShape.SetIgnoredEdges(sketchEdges);
                        shapeStage = sketchShape;
                    }
                    else
                    {
                        OrthogonalShapeFlowSolver strictShape = new OrthogonalShapeFlowSolver();
                        strictShape.F2a5(parallelRoutes);
                        strictShape.f2aA(UniformPortAssignment);
                        strictShape.G2au(basicQuality);
                        strictShape.INSs(mediumQuality);
                        shapeStage = strictShape;
                    }
                }
                else
                {
                    RelaxedShapeOrthogonalizer relaxedShape = new RelaxedShapeOrthogonalizer();
                    relaxedShape.a2lS(basicQuality);
                    shapeStage = relaxedShape;
                }

                // Routing stage choice: Strict and Relaxed modes use compaction stages, and
                // ForcedStraightLine uses the straight-line stage. Any other LayoutMode leaves
                // routingStage null.
                if (strict)
                {
                    OrthogonalCompactionStage strictRouting = new OrthogonalCompactionStage();
                    strictRouting.l2HC(UniformPortAssignment);
                    strictRouting.c2K5(0);
                    // This context constant exists only for the duration of the strict run and is
                    // removed after ApplyLayout.
                    graph.Context.AddItemConstantData(OrthogonalCompactionStage.B2KM, 5);
                    strictRouting.w2Kd(parallelRoutes);
                    strictRouting.m2KN(2);
                    strictRouting.m2Kl(optimizationQuality);
                    // Each routing variant passes 2 to this setter at medium quality and 3
                    // otherwise.
                    if (mediumQuality)
                    {
                        strictRouting.K2KA(2);
                    }
                    else
                    {
                        strictRouting.K2KA(3);
                    }

                    routingStage = strictRouting;
                }
                else if (LayoutMode == OrthogonalLayoutMode.ForcedStraightLine)
                {
                    StraightLineRoutingStage straightLineRouting = new StraightLineRoutingStage();
                    straightLineRouting.o2lq(0);
                    if (mediumQuality)
                    {
                        straightLineRouting.b2lV(2);
                    }
                    else
                    {
                        straightLineRouting.b2lV(3);
                    }

                    straightLineRouting.e2lc(0);
                    routingStage = straightLineRouting;
                }
                else if (LayoutMode == OrthogonalLayoutMode.Relaxed)
                {
                    OrthogonalCompactionStage relaxedRouting = new OrthogonalCompactionStage();
                    relaxedRouting.c2K5(0);
                    if (mediumQuality)
                    {
                        relaxedRouting.K2KA(2);
                    }
                    else
                    {
                        relaxedRouting.K2KA(3);
                    }

                    routingStage = relaxedRouting;
                }

                // Stays null in Strict mode. Only ForcedStraightLine and Relaxed modes supply a
                // drawing step.
                O2hm drawStageDescriptor = null;

                if (LayoutMode == OrthogonalLayoutMode.ForcedStraightLine)
                {
                    NodeRingExpander straightLineDrawing = new NodeRingExpander();
                    straightLineDrawing.o2uT(0);
                    drawStageDescriptor = straightLineDrawing;
                }
                else if (LayoutMode == OrthogonalLayoutMode.Relaxed)
                {
                    HighDegreeNodeRingReplacer relaxedDrawing = new HighDegreeNodeRingReplacer();
                    relaxedDrawing.i2lN(2);
                    drawStageDescriptor = relaxedDrawing;
                }

                orthogonalLayout.e2Zr(optimizationStage);
                orthogonalLayout.u2ZQ(shapeStage);
                orthogonalLayout.X2ZD(routingStage);
                orthogonalLayout.U2ZJ(drawStageDescriptor);

                // Non-strict runs pass false here; strict runs leave the engine's own setting.
                if (!strict)
                {
                    orthogonalLayout.c2Z1(false);
                }

                // In Strict mode the edge label flag is true when translator edge label data
                // exists in the context. Otherwise it is false.
                if (strict)
                {
                    orthogonalLayout.d2ZR(graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey) != null);
                }
                else
                {
                    orthogonalLayout.d2ZR(false);
                }

                // The node label flag additionally requires LayoutMode to be exactly Strict.
                orthogonalLayout.N2Z8(graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey) != null && LayoutMode == OrthogonalLayoutMode.Strict);
                // Called after every component has been set and before ApplyLayout.
                orthogonalLayout.E2I2();
                orthogonalLayout.ApplyLayout(graph);

                // The temporary sketch maps are disposed only when sketch mode created them.
                if (FromSketchMode)
                {
                    graph.DisposeDataMap(sketchEdges);
                    graph.DisposeDataMap(sketchNodes);
                }

                if (strict)
                {
                    graph.Context.Remove(OrthogonalCompactionStage.B2KM);
                }

                // Runs after every pipeline layout in this branch. The other two branches skip it.
                new RemoveCollinearBendsStage().ApplyLayout(graph);

                // Post-layout steps on the assigner, which exists only in strict, non-sketch runs
                // with parallel routes preferred.
                if (parallelRoutes != null)
                {
                    parallelRoutes.A2ph(graph);
                    parallelRoutes.f2FO(graph);
                }

                // Reinstates the caller's mapper, or removes the key if the caller had none, so
                // the working copy is no longer reachable from the context.
                if (originalDescriptors != null)
                {
                    graph.Context.AddItemData(EdgeDescriptorDataKey, originalDescriptors);
                }
                else
                {
                    graph.Context.Remove(EdgeDescriptorDataKey);
                }

                // The copy is disposed only after the key no longer points to it.
                graph.DisposeDataMap(descriptors);
            }
        }

        /// <summary>
        /// A missing value counts as 0, so null and 0 both mean undirected. For example, null gives
        /// 0 and -2.5 gives -2.5.
        /// </summary>
        private static double GetOrientation(IMapper<Edge, double?> orientations, Edge edge)
        {
            return orientations[edge] ?? 0;
        }

        /// <summary>
        /// Applies the layout algorithm to the specified graph.
        /// </summary>
        /// <param name="graph">the graph.</param>
        public virtual void ApplyLayout([NotNull] LayoutGraph graph)
        {
            // Unlike ApplyLayoutCore, this check does not require more than one node.
            bool hasGroups = GraphPathHelpers.HasLayoutGrid(graph) && graph.Nodes.Any(graph.IsGroupNode);

            SelfLoopRouter selfLoopRouter = LayoutStages.Get<SelfLoopRouter>();
            bool selfLoopRouterEnabled = selfLoopRouter.Enabled;
            ComponentLayout originalComponentLayout = ComponentLayout;
            if (hasGroups)
            {
                selfLoopRouter.Enabled = false;
                // The group self-loop stage takes the router's position in the stack, which moves
                // the disabled router one place later.
                int selfLoopRouterIndex = LayoutStages.Stack.IndexOf(selfLoopRouter);
                LayoutStages.Stack.Insert(selfLoopRouterIndex, new GroupSelfLoopStage(e2YV()));
                // The original component layout is kept in originalComponentLayout and put back
                // after the run.
                ComponentLayout = new NestedGroupComponentLayout(null);
            }

            // These values are written to whichever component layout is active. Without groups,
            // that is the stack's own instance, and the change stays after the run.
            ComponentLayout.GridSpacing = GridSpacing;
            ComponentLayout.ComponentSpacing = 0;

            RestoreTokenCore restorer = new RestoreTokenCore();
            // The labeling configuration token is undone by restorer.Restore() once the chain has
            // run.
            restorer.AddToken(GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, nodeLabelPlacement, edgeLabelPlacement));
            // A stop time is registered only for a finite duration, and its undo action joins the
            // restorer.
            if (StopDuration < TimeSpan.MaxValue)
            {
                LayoutAbortController abortController = graph.Context.LayoutAbortController;
                restorer.AddAction(abortController.registerStopTime(StopDuration));
            }

            // Links the stack's stages around ApplyLayoutCore as the innermost layout and applies
            // the result to the graph.
            LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);
            restorer.Restore();

            // Reverts the group setup in reverse: the original component layout, the router's
            // earlier Enabled state, and removal of the inserted stage.
            if (hasGroups)
            {
                ComponentLayout = originalComponentLayout;
                selfLoopRouter.Enabled = selfLoopRouterEnabled;
                LayoutStages.Remove(LayoutStages.Get<GroupSelfLoopStage>());
            }
        }

        /// <summary>
        /// A fixed tree orientation is first made relative to LayoutOrientation. The integrated
        /// style builds a TreeSubstructureStage, treating AutoDetect as TopToBottom, and links the
        /// chain handler back to it. Other styles build a TreeSubstructureProcessor that takes its
        /// mirroring from the orientation stage. Both then receive the same substructure settings.
        /// </summary>
        private SubstructureProcessor CreateTreeSubstructureLayout(ILayoutStage orientationStage, OrthogonalChainHandler chainLayout)
        {
            SubstructureOrientation orientation = TreeSubstructureOrientation;
            if (TreeSubstructureOrientation != SubstructureOrientation.AutoDetect)
            {
                // The cast converts between the two enums by numeric value, so
                // GetTreeOrientation's result is reinterpreted as a SubstructureOrientation.
                orientation = (SubstructureOrientation) GetTreeOrientation(LayoutOrientation, TreeSubstructureOrientation);
            }

            SubstructureProcessor treeLayout;
            if (TreeSubstructureStyle == TreeSubstructureStyle.Integrated)
            {
                treeLayout = new TreeSubstructureStage(
                    (LayoutOrientation) (orientation == SubstructureOrientation.AutoDetect
                        ? SubstructureOrientation.TopToBottom
                        : orientation),
                    chainLayout);
                if (chainLayout != null)
                {
                    chainLayout.C2t0((TreeSubstructureStage) treeLayout);
                }
            }
            else
            {
                bool mirrored = false;
                // If the stage is not an OrientationStage, mirrored stays false.
                if (orientationStage is OrientationStage stage)
                {
                    mirrored = stage.IsMirrored(stage.Orientation);
                }

                treeLayout = new TreeSubstructureProcessor(A2Yq(), e2YV(), gridSpacing, LayoutOrientation, mirrored, null, chainLayout, true);
            }

            treeLayout.h2cf(orientation);
            treeLayout.P2cV(TreeSubstructureStyle);
            treeLayout.j2cZ(TreeSubstructureSize);
            treeLayout.m2cB(ChainSubstructureStyle);
            treeLayout.C2cz(ChainSubstructureSize);
            treeLayout.u2cq(DefaultEdgeDescriptor);
            return treeLayout;
        }

        /// <summary>
        /// Maps a tree orientation given relative to the layout onto an absolute orientation. For
        /// example, a LeftToRight layout with a TopToBottom tree yields RightToLeft. Each inner
        /// default branch handles RightToLeft and any other tree value.
        /// </summary>
        private static LayoutOrientation GetTreeOrientation(LayoutOrientation layoutOrientation, SubstructureOrientation substructureOrientation)
        {
            switch (layoutOrientation)
            {
                case LayoutOrientation.TopToBottom:
                {
                    switch (substructureOrientation)
                    {
                        case SubstructureOrientation.TopToBottom:
                            return LayoutOrientation.TopToBottom;
                        case SubstructureOrientation.BottomToTop:
                            return LayoutOrientation.BottomToTop;
                        case SubstructureOrientation.LeftToRight:
                            return LayoutOrientation.LeftToRight;
                        default:
                            return LayoutOrientation.RightToLeft;
                    }
                }
                case LayoutOrientation.BottomToTop:
                {
                    switch (substructureOrientation)
                    {
                        case SubstructureOrientation.TopToBottom:
                            return LayoutOrientation.BottomToTop;
                        case SubstructureOrientation.BottomToTop:
                            return LayoutOrientation.TopToBottom;
                        case SubstructureOrientation.LeftToRight:
                            return LayoutOrientation.LeftToRight;
                        default:
                            return LayoutOrientation.RightToLeft;
                    }
                }
                case LayoutOrientation.LeftToRight:
                {
                    switch (substructureOrientation)
                    {
                        case SubstructureOrientation.TopToBottom:
                            return LayoutOrientation.RightToLeft;
                        case SubstructureOrientation.BottomToTop:
                            return LayoutOrientation.LeftToRight;
                        case SubstructureOrientation.LeftToRight:
                            return LayoutOrientation.TopToBottom;
                        default:
                            return LayoutOrientation.BottomToTop;
                    }
                }
            }

            // only possible case left: RIGHT_TO_LEFT
            switch (substructureOrientation)
            {
                case SubstructureOrientation.TopToBottom:
                    return LayoutOrientation.LeftToRight;
                case SubstructureOrientation.BottomToTop:
                    return LayoutOrientation.RightToLeft;
                case SubstructureOrientation.LeftToRight:
                    return LayoutOrientation.BottomToTop;
                default:
                    return LayoutOrientation.TopToBottom;
            }
        }

        /// <summary>
        /// Copies marks item by item. When a key is missing, the target map for that item kind is
        /// left unchanged.
        /// </summary>
        private void CopySketchMarks(LayoutGraph graph, IMapper<Node, bool> nodeMarks, IMapper<Edge, bool> edgeMarks)
        {
            IMapper<Edge, bool> edgeData = graph.Context.GetItemData(SketchEdgeMarkDataKey);
            if (edgeData != null)
            {
                foreach (Edge edge in graph.Edges)
                {
                    edgeMarks[edge] = edgeData[edge];
                }
            }

            IMapper<Node, bool> nodeData = graph.Context.GetItemData(SketchNodeMarkDataKey);

            if (nodeData != null)
            {
                foreach (Node node in graph.Nodes)
                {
                    nodeMarks[node] = nodeData[node];
                }
            }
        }

        /// <summary>
        /// True if any edge has a non-null source group id, checked first, or a non-null target
        /// group id. With neither mapper present, the result is false.
        /// </summary>
        private bool HasEdgeGroups(LayoutGraph graph)
        {
            IMapper<Edge, object> sourceGroupIds = graph.Context.GetItemData(LayoutKeys.SourceEdgeGroupIdDataKey);
            if (sourceGroupIds != null)
            {
                if (graph.Edges.Any(edge => sourceGroupIds[edge] != null))
                {
                    return true;
                }
            }

            IMapper<Edge, object> targetGroupIds = graph.Context.GetItemData(LayoutKeys.TargetEdgeGroupIdDataKey);
            return targetGroupIds != null && graph.Edges.Any(edge => targetGroupIds[edge] != null);
        }
    }
}
