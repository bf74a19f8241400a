namespace W3
{
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;

    /// <summary>
    /// Cursor over edge arrays.
    /// </summary>
    internal interface IEdgeArrayCursor : ICursor<Edge[]>
    {
        /// <summary>
        /// This sets the edge array at the cursor's position.
        /// </summary>
        void HNi4(Edge[] value);
    }
}
