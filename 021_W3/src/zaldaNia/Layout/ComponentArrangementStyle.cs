namespace zaldaNia.Layout
{
    /// <summary>
    /// Describes styles for arranging components that are returned by
    /// <see cref="M:zaldaNia.Layout.ComponentLayout.ComponentsOf(zaldaNia.Layout.Graph.LayoutGraph)" /> and
    /// <see cref="M:zaldaNia.Graph.GraphExtensions.ConnectedComponents(zaldaNia.Graph.IGraph)" /> algorithm.
    /// </summary>
    public enum ComponentArrangementStyle : sbyte
    {
        /// <summary>
        /// Components are not rearranged in this style.
        /// </summary>
        None,
        /// <summary>A simple component arrangement that arranges all components in rows.</summary>
        Rows,
        /// <summary>A simple component arrangement that arranges all components in a single row.</summary>
        SingleRow,
        /// <summary>A simple component arrangement that arranges all components in a single column.</summary>
        SingleColumn,
        /// <summary>
        /// Components are arranged so as to pack in a rectangle with the corner distribution being
        /// dependent on the overall orientation of the layout.
        /// </summary>
        PackedRectangle,
        /// <summary>
        /// Components are arranged to pack in a very compact rectangular shape with the corner distribution being
        /// dependent on the overall orientation of the layout.
        /// <para>
        /// The arrangement style may be much slower than the other PackedStyles available. If the compacted
        /// packing is not necessary, consider using <see cref="F:zaldaNia.Layout.ComponentArrangementStyle.PackedRectangle" /> instead.
        /// </para>
        /// </summary>
        PackedCompactRectangle,
        /// <summary>
        /// Components are arranged so as to pack in a circle with the corner/right distribution being
        /// dependent on the overall orientation of the layout.
        /// </summary>
        PackedCircle,
        /// <summary>
        /// Components are arranged to pack in a circle with a compact radius with the corner/right distribution being
        /// dependent on the overall orientation of the layout.
        /// <para>
        /// The algorithm may take very long for graphs with more than 60 components. If the compacted
        /// packing is not necessary, consider using <see cref="F:zaldaNia.Layout.ComponentArrangementStyle.PackedCircle" /> instead.
        /// </para>
        /// </summary>
        PackedCompactCircle,
        /// <summary>
        /// Components are arranged to certain number of rows.
        /// </summary>
        MultiRows,
        /// <summary>
        /// Components are arranged to certain number of rows in a compact style.
        /// </summary>
        MultiRowsCompact,
        /// <summary>
        /// Components are arranged to certain number of rows while keeping a constrained maximum height of the diagram.
        /// </summary>
        MultiRowsHeightConstraint,
        /// <summary>
        /// Components are arranged to certain number of rows and compacted.
        /// </summary>
        MultiRowsHeightConstraintCompact,
        /// <summary>
        /// Components are arranged to certain number of columns while keeping a constrained maximum width.
        /// </summary>
        MultiRowsWidthConstraint,
        /// <summary>
        /// Components are arranged to certain number of columns and compacted.
        /// </summary>
        MultiRowsWidthConstraintCompact,
        /// <summary>
        /// No summary is given for this member. Its value follows from its position: counting from
        /// None = 0, it is 14, and KeepCenters and TryKeepCenters come after it as 15 and 16.
        /// Inserting or reordering members above this line shifts those numbers too. The enum's
        /// underlying type is sbyte, so any stored or cast numeric value would then map to a
        /// different style.
        /// </summary>
        MultiRowsTypeSeparated,
        /// <summary>
        /// Components are arranged in a way that preserves the relative locations of nodes before layout.
        /// Should be used with a graph where nodes are aligned on a grid or when components are already packed tightly. If used
        /// to arrange components of an arbitrary graph, the component arrangement is only applied, if it results in no
        /// overlap of nodes and edges from different components. Subgraph components are then aligned diagonally in
        /// sequence.
        /// </summary>
        KeepCenters,
        /// <summary>
        /// Arranges components that tightly pack, like with <see cref="F:zaldaNia.Layout.ComponentArrangementStyle.KeepCenters" />. Should be used
        /// with graph where nodes are aligned on a grid or when components are already packed tightly. But if the result
        /// creates overlaps between nodes or edges, it falls back to arranging subgraph components diagonally in sequence.
        /// </summary>
        TryKeepCenters,
    }
}
