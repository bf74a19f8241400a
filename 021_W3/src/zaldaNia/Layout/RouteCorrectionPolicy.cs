namespace zaldaNia.Layout
{
    /// <summary>
    /// Policy that describes how to deal with edge paths that result from changed port locations.
    /// </summary>
    public enum RouteCorrectionPolicy
    {
        /// <summary>
        /// Keeps the path's points, changes the bends at the end points of the path to fit the new port location
        /// and creates new bends if the first edge segment is orthogonal and does not touch the new port location.
        /// </summary>
        MovePorts,
        /// <summary>
        /// Keeps the path's points, changes the bends at the end points of the path to fit the new port location
        /// and tries to prolong the first edge segment that does not touch the new port location to touch the port.
        /// </summary>
        LocalOrthogonal,
        /// <summary>
        /// Extends the first edge segment to the intersection of the node's boundary and moves the ports there.
        /// If there is no intersection with the node's boundary (i.e the first segment is a low deflection like \),
        /// the algorithm falls back to changing the end points of the path and
        /// creates new bends if the first edge segment is orthogonal and does not touch the new port location.
        /// </summary>
        MovePortsToBorder,
    }
}
