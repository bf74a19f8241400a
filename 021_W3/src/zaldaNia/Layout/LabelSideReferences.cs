using System;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Determines how a label is placed on a
    /// <see cref="T:zaldaNia.Layout.LabelEdgeSides" /> side.
    /// </summary>
    /// <seealso cref="T:zaldaNia.Layout.LabelEdgeSides" />
    [Flags]
    public enum LabelSideReferences : sbyte
    {
        /// <summary>
        /// The basic side used here is relative to the direction of the edge's flow.
        /// </summary>
        RelativeToEdgeFlow = 0b1,
        /// <summary>
        /// Edge labels are absolutely placed on an edge's side relative to the x axis. The direction is left above.
        /// <seealso cref="F:zaldaNia.Layout.LabelSideReferences.AbsoluteWithLeftAbove" />
        /// </summary>
        AbsoluteWithLeftAbove = 0b10,
        /// <summary>
        /// Edge labels are absolutely placed on an edge's side relative to the x axis. The direction is right above.
        /// <seealso cref="F:zaldaNia.Layout.LabelSideReferences.AbsoluteWithRightAbove" />
        /// </summary>
        AbsoluteWithRightAbove = 0b100,
    }
}
