using System;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Determines if a label is placed on an edge's path or on its left or right side.
    /// </summary>
    [Flags]
    public enum LabelEdgeSides : sbyte
    {
        /// <summary>
        /// Edge labels can be placed anywhere.
        /// </summary>
        Anywhere = 0,
        /// <summary>
        /// Edge labels must be placed on an edge.
        /// </summary>
        OnEdge = 0b100000,
        /// <summary>
        /// Edge labels must be placed on an edge's left side.
        /// This is relative to the direction of the edge's flow.
        /// </summary>
        /// <seealso cref="T:zaldaNia.Layout.LabelAngleReferences" />.RelativeToEdgeFlow
        LeftOfEdge = 0b1000000,
        /// <summary>
        /// Edge labels must be placed on an edge's right side.
        /// This is relative to the direction of the edge's flow.
        /// </summary>
        /// <seealso cref="T:zaldaNia.Layout.LabelAngleReferences" />.RelativeToEdgeFlow
        RightOfEdge = -0b10000000,
    }
}
