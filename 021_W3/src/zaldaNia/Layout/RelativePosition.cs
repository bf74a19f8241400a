using zaldaNia.Utils;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Specifies an absolute relative position.
    /// </summary>
    public enum RelativePosition
    {
        /// <summary>
        /// Denotes a position before another reference point.
        /// </summary>
        Before = 1,
        /// <summary>
        /// Denotes a position after another reference point.
        /// </summary>
        After = 0,
    }
}
