namespace zaldaNia.Layout
{
    /// <summary>
    /// Constants used to specify how the <see cref="T:zaldaNia.Layout.Radial.RadialLayout" /> should consider labels placed on nodes.
    /// </summary>
    public enum RadialNodeLabelPlacement
    {
        /// <summary>
        /// The layout algorithm will ignore node labels.
        /// </summary>
        Ignore,
        /// <summary>
        /// The layout algorithm will generically try to compute a optimized position for each node label. The result is
        /// still dependent on each layout algorithm.
        /// </summary>
        Consider,
        /// <summary>
        /// The algorithm uses a generic labeling for all node labels.
        /// </summary>
        Generic,
        /// <summary>
        /// The algorithm attaches labels to the respective node similar to the ray on which the node lies.
        /// <img class="image"
        ///     src="RadialNodeLabelModelParameterRayLike.png"
        ///     alt="Circular Sample Graph Image"/>
        /// </summary>
        RayLike,
        /// <summary>
        /// The algorithm attaches labels to the respective node similar to the ray on which the node lies
        /// if and only if the node is a leaf. Nodes on inner levels will receive generic labeling.
        /// <img class="image"
        ///     src="RadialNodeLabelModelParameterRayLikeLeaves.png"
        ///     alt="Circular Sample Graph Image"/>
        /// </summary>
        RayLikeLeaves,
        /// <summary>
        /// The algorithm attaches labels to the respective node in a horizontal orientation.
        /// <img class="image"
        ///     src="RadialNodeLabelModelParameterHorizontal.png"
        ///     alt="Circular Sample Graph Image"/>
        /// </summary>
        Horizontal,
    }
}
