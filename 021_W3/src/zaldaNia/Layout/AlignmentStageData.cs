using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Layout.Grid;
using W3;

namespace zaldaNia.Layout {
    /// <summary>
    /// Wrapper class for layout specific data to be exchanged with a
    /// <see cref="AlignmentStage"/>
    /// </summary>
    public sealed class AlignmentStageData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel>
        where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class {

        private ItemMapping<TNode, IPoint> snapOffsets;

        private ItemMapping<TNode, InsetsD?> nodeMargins;

        private LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutGridData;

        /// <summary>
        /// The offsets applied to the nodes for the alignment policies
        /// <see cref="AlignmentPolicy.SnapX"/>, <see cref="AlignmentPolicy.SnapY"/>, or <see cref="AlignmentPolicy.SnapXY"/> depending on
        /// whether the nodes are sorted into columns, rows or both.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, IPoint> SnapOffsets {
            // Created lazily with a null default, so the getter never returns null.
            get => snapOffsets ?? (snapOffsets = new ItemMapping<TNode, IPoint>(null));
            set => snapOffsets = value;
        }

        /// <summary>
        /// Gets or sets per-node margins between node border and edge connectors.
        /// </summary>
        [NotNull]
        public ItemMapping<TNode, InsetsD?> NodeMargins {
            // Created lazily with a null default; a node without a mapped value gets null margins.
            get => nodeMargins ?? (nodeMargins = new ItemMapping<TNode, InsetsD?>(null));
            set => nodeMargins = value;
        }

        /// <summary>
        /// The layout grid information
        /// </summary>
        [NotNull]
        public LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel> LayoutGridData {
            // Created lazily on first access; the getter never returns null.
            get => layoutGridData ?? (layoutGridData = new LayoutGridData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
            set => layoutGridData = value;
        }

        /// <summary>
        /// Grid data is passed on only if it was created, because the null-conditional call skips
        /// it otherwise. The margin and offset mappings are passed on from their fields even when
        /// they are still null.
        /// </summary>
        internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph) {
            LoadData(layoutDataGraph, LayoutKeys.NodeMarginDataKey, nodeMargins);
            layoutGridData?.Apply(layoutDataGraph);
            LoadData<IPoint, IPoint>(layoutDataGraph, AlignmentStage.SnapOffsetDataKey, snapOffsets, ImmutableLayoutValues.XXDJ);
        }
    }
}
