using System;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Describes the sides a port may be placed at.
    /// </summary>
    [Flags]
    public enum PortSides
    {
        /// <summary>
        /// Directly above the node.
        /// </summary>
        Top = 0x00000001,
        /// <summary>
        /// Directly right of the node.
        /// </summary>
        Right = 0x00000004,
        /// <summary>
        /// Directly left of the node.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.PortSides.StartInFlow" />
        Left = 0x00000008,
        /// <summary>
        /// Directly below the node.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.PortSides.EndInFlow" />
        Bottom = 0x00000002,
        /// <summary>
        /// At the end in regard to the direction of the edge flow.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.PortSides.Bottom" />
        EndInFlow = 0x00000010,
        /// <summary>
        /// At the start in regard to the direction of the edge flow.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.PortSides.Left" />
        StartInFlow = 0x00000020,
        /// <summary>
        /// Left in regard to the direction of the edge flow.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.PortSides.LeftInFlow" />
        LeftInFlow = 0x00000040,
        /// <summary>
        /// Right in regard to the direction of the edge flow.
        /// </summary>
        /// <seealso cref="P:zaldaNia.Layout.PortSides.Top" />
        RightInFlow = 0x00000080,
        /// <summary>
        /// Any of the sides is allowed.
        /// </summary>
        Any = 0x000000FF,
    }
}
