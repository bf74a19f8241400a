using zaldaNia.Geometry;
namespace zaldaNia.Layout
{
    /// <summary>
    /// Specifies the orientation along which a constraint is placed.
    /// </summary>
    public enum ConstraintOrientation : sbyte
    {
        /// <summary>
        /// Value that represents the horizontal orientation.
        /// </summary>
        Horizontal,
        /// <summary>
        /// Value that represents the vertical orientation.
        /// </summary>
        Vertical,
        /// <summary>
        /// Value indicating an internal <see cref="T:zaldaNia.Layout.ConstraintOrientation" /> that is preferred over the general orientation, i.e. one of the
        /// above conditions must be preferred.
        /// </summary>
        Both,
    }
}
