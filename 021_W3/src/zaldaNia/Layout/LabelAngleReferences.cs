namespace zaldaNia.Layout
{
    /// <summary>
    /// Determines how a label is rotated.
    /// </summary>
    public enum LabelAngleReferences : sbyte
    {
        /// <summary>
        /// Angles are measured relative to the <i>x</i> axis.
        /// </summary>
        Absolute = 1,
        /// <summary>
        /// Angles are relative to the direction of the edge where the label is placed at.
        /// </summary>
        RelativeToEdgeFlow,
    }
}
