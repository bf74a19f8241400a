using System;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Determines how <em>edge</em> labels are allowed to be placed
    /// along their edge.
    /// </summary>
    [Flags]
    public enum LabelAlongEdgePlacements : sbyte
    {
        /// <summary>
        /// Any arbitrary position along an edge is allowed.
        /// </summary>
        Anywhere = 0,
        /// <summary>
        /// Labels must be placed at the edge's source.
        /// The actual position of the label is constant and depends on the layout stage.
        /// </summary>
        AtSource = 1,
        /// <summary>
        /// Labels must be placed at the edge's target.
        /// The actual position of the label is constant and depends on the layout stage.
        /// </summary>
        AtTarget = 2,
        /// <summary>
        /// Labels must be placed at the edge's center.
        /// The actual position of the label is constant and depends on the layout stage.
        /// </summary>
        AtCenter = 4,
        /// <summary>
        /// Defines that a label must be placed at its edge's source port.
        /// </summary>
        AtSourcePort = 8,
        /// <summary>
        /// Defines that a label must be placed at its edge's target port.
        /// </summary>
        AtTargetPort = 16,
    }
}
