namespace zaldaNia.Layout
{
    /// <summary>
    /// This class constant is used to specify the actual style used to connect curve edges.
    /// </summary>
    public enum CurveConnectionStyle : sbyte
    {
        /// <summary>
        /// An edge type that preserves the exit and entry port.
        /// </summary>
        KeepPort,
        /// <summary>
        /// An edge type that only connects near or at the node's center so that node shapes and ports have to be inferred.
        /// </summary>
        Organic,
    }
}
