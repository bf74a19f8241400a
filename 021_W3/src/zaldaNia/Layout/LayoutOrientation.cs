namespace zaldaNia.Layout
{
    /// <summary>
    /// Specifies the orientations that a layout algorithm must provide.
    /// </summary>
    public enum LayoutOrientation : sbyte
    {
        /// <summary>
        /// The direction is from top ( <i>12 pm</i> ) to bottom ( <i>6 pm</i> ).
        /// </summary>
        TopToBottom,
        /// <summary>
        /// The direction is from left ( <i>9 am</i> ) to right ( <i>3 pm</i> ).
        /// </summary>
        LeftToRight,
        /// <summary>
        /// The direction is from right ( <i>3 pm</i> ) to left ( <i>9 am</i> ).
        /// </summary>
        RightToLeft = 3,
        /// <summary>
        /// The direction is from bottom ( <i>6 pm</i> ) to top ( <i>12 pm</i> ).
        /// </summary>
        BottomToTop = 2,
    }
}
