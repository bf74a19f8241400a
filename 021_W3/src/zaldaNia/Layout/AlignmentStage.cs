using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout {
    /// <summary>
    /// A layout stage that improves the alignment of edges and thus their quality with respect to some aesthetic criteria.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class can be used as <seealso cref="ILayoutStage"/> that aligns edges, ports,
    /// and labels of a given graph. In order to do so it first applies
    /// the wrapped layout algorithm (or the one specified in the constructor)
    /// to the given input graph.
    /// Then, it improves edge and label alignment by optimizing edge bend positions with respect to their
    /// connectors, i.e. their source/target ports and their source/target node. This is particularly important for orthogonal
    /// and octilinear layouts, as these layouts are merely based on topological criteria and in general do not generate very
    /// aesthetic layouts: For instance, it is quite common to see very short edges between connections at ports,
    /// which in most cases is undesirable.
    /// </para>
    /// <para>
    /// The AlignmentStage features the option to restrict the node placements to a grid. Only node placements inside the graph
    /// that are already close enough to the grid, as given by <see cref="AlignmentStage.SnapDistance"/>, will be snapped
    /// according to the <see cref="AlignmentStage.AlignmentPolicy"/>.
    /// </para>
    /// <para>
    /// There is no guarantee to work in all cases and won't cover all possible use-cases.
    /// If you want to get a grid-like placement of elements use  the <see cref="GridLayout"/> class.
    /// </para>
    /// </remarks>
    public class AlignmentStage: LayoutStageBase {

        /// <summary>
        /// Data key used to store the current snap offset
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<IPoint> SnapOffsetDataKey = bXdP.BXdV;

        [NotNull]
        internal static readonly NodeDataKey<int> PrimaryIndexDataKey = bXdP.NXdh;

        [NotNull]
        internal static readonly NodeDataKey<int> SecondaryIndexDataKey = bXdP.DXdp;

        private bool addedPrimaryIndexData;

        private bool addedSecondaryIndexData;

        private readonly GroupAlignmentStage gridStage;

        /// <summary>
        /// Gets and sets the size of each grid cell.
        /// </summary>
        /// <exception cref="ArgumentException">when set to a negative value</exception>
        public double GridSpacing {
            // Zero is accepted; only negative values are rejected.
            get => gridStage.GetLineSpacing();
            set {
                if (value < 0) {
                    throw new ArgumentException("Grid Spacing cannot be negative");
                }
                gridStage.SetLineSpacing(value);
            }
        }

        /// <summary>
        /// Gets and sets whether to prevent streching of node labels of nodes in different columns and rows.
        /// </summary>
        public bool SeparateStripes {
            get => gridStage.GetIntraCompBAMode();
            set => gridStage.SetIntraCompBAMode(value);
        }

        /// <summary>
        /// Gets and sets if node labels are taken into consideration when placing nodes.
        /// </summary>
        /// <remarks>
        /// If enabled, sufficient space will be left around any node label according to its width, height,
        /// and preferred placement.
        /// </remarks>
        public BasicNodeLabelPlacement NodeLabelPlacement {
            get => gridStage.GetConsiderNodeLabels() ? BasicNodeLabelPlacement.Consider : BasicNodeLabelPlacement.Ignore;
            set => gridStage.SetConsiderNodeLabels(value == BasicNodeLabelPlacement.Consider);
        }

        internal bool IsConsiderNodeLabels() => gridStage.GetConsiderNodeLabels();

        internal void SetConsiderNodeLabels(bool consider) => gridStage.SetConsiderNodeLabels(consider);

        /// <summary>
        /// Gets and sets the minimum distance
        /// that will be enforced between an edges segment and any node when
        /// performing the alignment.
        /// </summary>
        public double MinimumNodeDistance {
            get => gridStage.GetMinimumNodeDistance();
            set => gridStage.SetMinimumNodeDistance(value);
        }

        /// <summary>
        /// The alignment policy which should be used when aligning nodes to a grid.
        /// You can choose to snap nodes to grid columns, rows or both.
        /// </summary>
        public AlignmentPolicy AlignmentPolicy {
            get => gridStage.GetAlignmentPolicy();
            set => gridStage.SetAlignmentPolicy(value);
        }

        /// <summary>
        /// The maximum distance to the nearest grid line
        /// within which node placements may be snapped.
        /// </summary>
        public double SnapDistance {
            get => gridStage.GetSnapDistance();
            set => gridStage.SetSnapDistance(value);
        }

        /// <summary>
        /// This is passed straight to the grid stage and is not copied onto the alignment helper in
        /// Configure.
        /// </summary>
        internal void SetAdditionalOption(bool enabled) => gridStage.KeepOriginalEdgePorts(enabled);

        internal bool GetAdditionalOption() => gridStage.KeepOriginalEdgePorts();

        /// <summary>
        /// Constructor for the layout stage.
        /// </summary>
        /// <param name="coreLayout">The core layout algorithm to use.</param>
        public AlignmentStage([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout) {
            gridStage = new GroupAlignmentStage();
        }

        /// <summary>
        /// Ensures that all edges and ports are aligned to the underlying grid.
        /// </summary>
        /// <param name="graph">The graph to lay out.</param>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) {
            // An empty graph has nothing to align, but any layout grid still has its columns and
            // rows shrunk to their minimum size and repacked from zero.
            if (graph.IsEmpty) {
                ResetLayoutGrid(graph);
                return;
            }
            // The wrapped layout runs first, so the alignment below always works on its result.
            ApplyCoreLayout(graph);

            // The grid stage is prepared before alignment and finished after it, so the finish
            // step also runs when alignment is skipped.
            gridStage.CollectNeededItems(graph);

            // Alignment is skipped when the graph check fails; only then do the index data and
            // temporary keys stay untouched.
            if (ShouldAlign(graph)) {
                var rTHHelper = new RTH();
                rTHHelper.CollectNeededItems(graph);

                // Settings are copied onto the helper, and any missing index data is added, before
                // the helper runs.
                Configure(rTHHelper, graph);
                rTHHelper.ApplyLayout(graph);

                // run post processor
                TransferIndexData(graph);
                // remove temporary data
                RemoveTemporaryData(graph);
            }
            gridStage.ApplyLayout(graph);
        }

        /// <summary>
        /// Returns false straight away when the graph check succeeds; otherwise the result depends
        /// on whether node labels are considered.
        /// </summary>
        private bool ShouldAlign(LayoutGraph a) {
            if (GraphPathHelpers.IsFlat(a)) {
                return false;
            }
            var dTkk = new OverlapChecker(false, IsConsiderNodeLabels());

            return dTkk.MTh(a);
        }

        /// <summary>
        /// Columns and rows are laid side by side in order: each one starts where the previous one
        /// ends. For example, minimum widths 30 and 50 give column positions 0 and 30.
        /// </summary>
        private void ResetLayoutGrid(LayoutGraph a) {
            var layoutGrid = GraphPathHelpers.GetLayoutGrid(a);
            if (layoutGrid != null) {
                // Columns are reset only for policies that snap on x, and rows only for policies
                // that snap on y.
                if (AlignmentPolicy == AlignmentPolicy.SnapXY || AlignmentPolicy == AlignmentPolicy.SnapX) {
                    LayoutGrid.Column column = null;
                    foreach (LayoutGrid.Column column2 in layoutGrid.GetColumns()) {
                        column2.Width = column2.MinimumWidth;
                        if (column == null) {
                            column2.Position = 0;
                        } else {
                            column2.Position = column.Position + column.Width;
                        }
                        column = column2;
                    }
                }
                if (AlignmentPolicy == AlignmentPolicy.SnapXY || AlignmentPolicy == AlignmentPolicy.SnapY) {
                    LayoutGrid.Row row = null;
                    foreach (LayoutGrid.Row row2 in layoutGrid.GetRows()) {
                        row2.Height = row2.MinimumHeight;
                        if (row == null) {
                            row2.Position = 0;
                        } else {
                            row2.Position = row.Position + row.Height;
                        }
                        row = row2;
                    }
                }
            }
        }

        private void Configure(RTH a, LayoutGraph b) {
            a.SetMinimumNodeDistance(MinimumNodeDistance);
            a.SetIntraCompBAMode(SeparateStripes);
            a.SetAlignmentPolicy(AlignmentPolicy);
            a.SetConsiderNodeLabels(IsConsiderNodeLabels());
            a.SetSnapDistance(SnapDistance);

            // Index data supplied by the caller is reused and flagged as not added, so cleanup
            // never removes data the stage did not create.
            var dictionary2 = b.Context.GetItemData(PrimaryIndexDataKey);
            if (dictionary2 == null) {
                dictionary2 = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
                b.Context.AddItemData(PrimaryIndexDataKey, dictionary2);
                addedPrimaryIndexData = true;
            } else {
                addedPrimaryIndexData = false;
            }
            IMapper<Node, int> mapper = b.Context.GetItemData(SecondaryIndexDataKey);
            if (mapper == null) {
                mapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
                b.Context.AddItemData(SecondaryIndexDataKey, mapper);
                addedSecondaryIndexData = true;
            } else {
                addedSecondaryIndexData = false;
            }
        }

        private void TransferIndexData(LayoutGraph a) {
            var maej_ = a.Context.GetItemData(PrimaryIndexDataKey);
            CopyToArray(maej_, gridStage.vertexToColumn, a);
            var secondaryMapper = a.Context.GetItemData(SecondaryIndexDataKey);
            CopyToArray(secondaryMapper, gridStage.vertexToRow, a);
        }

        /// <summary>
        /// The array is indexed by node index, so it must hold at least as many slots as the graph
        /// has nodes.
        /// </summary>
        private void CopyToArray(IMapper<Node, int> a, int[] b, LayoutGraph c) {
            foreach (var n in c.Nodes) {
                b[n.Index] = a[n];
            }
        }

        /// <summary>
        /// The flags are cleared after removal so a later run does not remove caller data by
        /// mistake.
        /// </summary>
        private void RemoveTemporaryData(LayoutGraph graph) {
            if (addedPrimaryIndexData) {
                graph.Context.Remove(PrimaryIndexDataKey);
                addedPrimaryIndexData = false;
            }
            if (addedSecondaryIndexData) {
                graph.Context.Remove(SecondaryIndexDataKey);
                addedSecondaryIndexData = false;
            }
        }
    }
}
