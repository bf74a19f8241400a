using System;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Specifies the flow directions in which a layout algorithm may be mirrored.
    /// </summary>
    [Flags]
    public enum MirroredOrientations
    {
        /// <summary>
        /// No orientation is mirrored.
        /// </summary>
        None = 0,
        /// <summary>
        /// The direction is from top ( <i>12 pm</i> ) to bottom ( <i>6 pm</i> ).
        /// </summary>
        TopToBottom = 0x00000001,
        /// <summary>
        /// The direction is from right ( <i>3 pm</i> ) to left ( <i>9 am</i> ).
        /// </summary>
        RightToLeft = 0x00000002,
        /// <summary>
        /// The direction is from bottom ( <i>6 pm</i> ) to top ( <i>12 pm</i> ).
        /// </summary>
        BottomToTop = 0x00000004,
        /// <summary>
        /// The direction is from left ( <i>9 am</i> ) to right ( <i>3 pm</i> ).
        /// </summary>
        LeftToRight = 0x00000008,
    }
}
