using zaldaNia.Geometry;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Specifies the coordinates a node may be located at.
    /// <para>
    /// If a node is aligned to the <b>grid</b>, its <i>x</i> coordinate is a multiple of the
    /// grid size and its <i>y</i> coordinate is a multiple of the grid size, too.
    /// </para>
    /// <para>
    /// If a node is aligned to an <i>x</i>/<i>y</i> <b>tick</b>, its <i>x</i>/<i>y</i> coordinate is a multiple of
    /// <see cref="F:zaldaNia.Geometry.PointD.X" />/<see cref="F:zaldaNia.Geometry.PointD.Y" /> from its <see cref="P:zaldaNia.Layout.Graph.ILayoutNode.Bounds" />.
    /// </para>
    /// </summary>
    public enum AlignmentPolicy : sbyte
    {
        /// <summary>
        /// Specifies that the <i>y</i> coordinates of the nodes should coincide with a level on the <i>y</i> axis
        /// defined by the vertical <b>guidelines</b>,
        /// i.e. positions where <i>i</i>&#183;<see cref="P:zaldaNia.Geometry.PointD.Y" /> are allowed values for the <i>y</i> coordinate.
        /// </summary>
        SnapY,
        /// <summary>
        /// Specifies that the <i>x</i> coordinates of the nodes should coincide with a level on the <i>x</i> axis
        /// defined by the horizontal guidelines,
        /// i.e. positions where <i>i</i>&#183;<see cref="P:zaldaNia.Geometry.PointD.X" /> are allowed values for the <i>x</i> coordinate.
        /// </summary>
        SnapX,
        /// <summary>
        /// Specifies that the nodes' <i>x</i> and <i>y</i> coordinate should coincide with a tick on the <i>x</i> and <i>y</i>
        /// axis respectively.
        /// <p>
        /// Nodes are aligned to the grid or guidelines if grid/guidelines are active. Otherwise the origin of the <i>x</i> axis
        /// lies in the upper left corner of the actual layout.
        /// </p>
        /// </summary>
        SnapXY,
    }
}
