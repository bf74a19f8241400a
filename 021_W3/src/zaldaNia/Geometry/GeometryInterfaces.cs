using zaldaNia.Annotations;
using zaldaNia.Utils;
namespace zaldaNia.Geometry
{
    /// <summary>
    /// A mutable view of a 2-dimensional point.
    /// </summary>
    public interface IMutablePoint : IPoint
    {
        /// <summary>
        /// Gets or sets the x-coordinate of <c>this</c> point.
        /// </summary>
        new double X { get; set; }
        /// <summary>
        /// Gets or sets the y-coordinate of <c>this</c> point.
        /// </summary>
        new double Y { get; set; }
    }
    /// <summary>
    /// A mutable view of a 2-dimensional rectangle.
    /// </summary>
    public interface IMutableRectangle : IMutableSize, ISize, IRectangle
    {
        /// <summary>
        /// Gets or sets the x-coordinate of the lower-left point of <c>this</c> rectangle.
        /// </summary>
        new double X { get; set; }
        /// <summary>
        /// Gets or sets the y-coordinate of the lower-left point of <c>this</c> rectangle.
        /// </summary>
        new double Y { get; set; }
    }
    /// <summary>
    /// A mutable view of 2-dimensional size.
    /// </summary>
    public interface IMutableSize : ISize
    {
        /// <summary>
        /// Gets or sets the width of <c>this</c> object.
        /// </summary>
        new double Width { get; set; }
        /// <summary>
        /// Gets or sets the height of <c>this</c> object.
        /// </summary>
        new double Height { get; set; }
    }
    /// <summary>
    /// A view of an object representing a rectangle which is not necessarily axis-parallel.
    /// </summary>
    public interface IOrientedRectangle : ISize
    {
        /// <summary>
        /// Returns the x-coordinate of the anchor point of <c>this</c> rectangle.
        /// </summary>
        double AnchorX { get; }
        /// <summary>
        /// Returns the y-coordinate of the anchor point of <c>this</c> rectangle.
        /// </summary>
        double AnchorY { get; }
        /// <summary>
        /// Returns the x-coordinate of the up vector of <c>this</c> rectangle.
        /// </summary>
        double UpX { get; }
        /// <summary>
        /// Returns the y-coordinate of the up vector of <c>this</c> rectangle.
        /// </summary>
        double UpY { get; }
    }
    /// <summary>
    /// A read-only view of a 2-dimensional object occupying a certain area in the plane.
    /// </summary>
    public interface IPlaneObject
    {
        /// <summary>
        /// Returns the axis-parallel bounds of <c>this</c> object.
        /// </summary>
        [NotNull]
        RectD Bounds { get; }
    }
    /// <summary>
    /// A read-only view of a 2-dimensional point.
    /// </summary>
    /// <see cref="T:zaldaNia.Geometry.PointD" />
    public interface IPoint
    {
        /// <summary>
        /// Returns the x-coordinate of <c>this</c> point.
        /// </summary>
        double X { get; }
        /// <summary>
        /// Returns the y-coordinate of <c>this</c> point.
        /// </summary>
        double Y { get; }
    }
    /// <summary>
    /// A read-only view of a 2-dimensional rectangle.
    /// </summary>
    public interface IRectangle : ISize
    {
        /// <summary>
        /// Returns the x-coordinate of the lower-left point of <c>this</c> rectangle.
        /// </summary>
        double X { get; }
        /// <summary>
        /// Returns the y-coordinate of the lower-left point of <c>this</c> rectangle.
        /// </summary>
        double Y { get; }
    }
    /// <summary>
    /// A read-only view of a 2-dimensional size.
    /// </summary>
    public interface ISize
    {
        /// <summary>
        /// Returns the width of <c>this</c> object.
        /// </summary>
        double Width { get; }
        /// <summary>
        /// Returns the height of <c>this</c> object.
        /// </summary>
        double Height { get; }
    }
}
