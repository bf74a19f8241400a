namespace zaldaNia.Layout
{
    /// <summary>
    /// Determines the direction into which edge labels associated to labeling models that use
    /// <see cref="T:zaldaNia.Layout.LabelAngleReferences" />.RelativeToEdgeFlow are allowed to rotate.
    /// </summary>
    public enum LabelAngleOnRightSideRotations : sbyte
    {
        /// <summary>
        /// Labels are rotated in clockwise direction.
        /// </summary>
        Clockwise = 1,
        /// <summary>
        /// Labels are rotated in counter-clockwise direction.
        /// </summary>
        CounterClockwise = 2,
    }
}
