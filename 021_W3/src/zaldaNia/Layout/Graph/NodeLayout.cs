using System.Diagnostics;
using zaldaNia.Geometry;

namespace zaldaNia.Layout.Graph
{
  /// <summary>
  /// Represents the layout information of a node as axis-aligned rectangle in a (local) coordinate system.
  /// </summary>
  public sealed class NodeLayout : IPlaneObject
  {
#pragma warning disable 1591
    double x, y, width, height;
#pragma warning restore 1591

    /// <summary>
    /// Initializes a new instance of the <see cref="NodeLayout"/> class.
    /// </summary>
    /// <remarks>
    /// The new node layout has its top left corner at <c>(x,y)</c>, its width set to <see paramref="width"/> and
    /// its height to <c>height</c>.
    /// </remarks>
    /// <param name="x">local X coordinate of the node layout</param>
    /// <param name="y">local Y coordinate of the node layout</param>
    /// <param name="width">node width</param>
    /// <param name="height">node height</param>
    public NodeLayout(double x, double y, double width = 30, double height = 30)
    {
      // Width and height are not checked here; only the property setters run the debug-only hook.
      this.x = x;
      this.y = y;
      this.width = width;
      this.height = height;
    }

    internal NodeLayout(NodeLayout other)
    {
      x = other.x;
      y = other.y;
      width = other.width;
      height = other.height;
    }

    /// <summary>
    /// Gets or sets the <see cref="RectD"/> that represents this node's bounds.
    /// </summary>
    public RectD Bounds { get { return new RectD(x, y, width, height); } set {
      // Setting the bounds writes the fields directly and bypasses the Width and Height setter
      // hooks.
      x = value.X;
      y = value.Y;
      width = value.Width;
      height = value.Height;
    } }

    internal void SetLocation(double xb, double yb) { X = xb; Y = yb; }
    /// <summary>
    /// Gets or sets the <see cref="PointD"/> that represents the location of the top left position of this node layout.
    /// </summary>
    public PointD TopLeft { get { return new PointD(x, y); } set { X = value.X; Y = value.Y; } }

    internal void SetCenter(double xb, double yb)
    {
      // The corner is set from the current size, so a resize must happen before a center is
      // placed. Example: width 30 and center 50 give X = 35.
      X = xb - width / 2;
      Y = yb - height / 2;
    }

    internal void SetSize(double w, double h)
    {
      Width = w;
      Height = h;
    }

    /// <summary>
    /// Gets or sets the x-coordinate of the center of this node layout in a local coordinate system.
    /// </summary>
    public double CenterX { get { return x + width / 2; } set { x = value - width / 2; } }

    /// <summary>
    /// Gets or sets the y-coordinate of the center of this node layout in a local coordinate system.
    /// </summary>
    public double CenterY { get { return y + height / 2; } set { y = value - height / 2; } }

    /// <summary>
    /// Gets or sets the <see cref="PointD"/> that represents the center of this node layout.
    /// </summary>
    public PointD Center { get { return new PointD(CenterX, CenterY); } set { CenterX = value.X; CenterY = value.Y; } }

    /// <summary>
    /// Sets or retrieves the node layout size.
    /// </summary>
    public SizeD Size { get { return new SizeD(width, height); } set { Width = value.Width; Height = value.Height; } }

    /// <summary>
    /// Gets or sets the height of this node layout.
    /// </summary>
    /// <remarks>
    /// The height value must not be negative.
    /// </remarks>
    public double Height
    {
      get { return height; }
      set
      {
        SNWhenTrue(value);
        height = value;
      }
    }

    /// <summary>
    /// Conditional("DEBUG") removes calls to this method outside debug builds, so the rule against
    /// negative values is not enforced in release.
    /// </summary>
    [Conditional("DEBUG")]
    static void SNWhenTrue(double value)
    {
    }

    /// <summary>
    /// Gets or sets the width of this node layout.
    /// </summary>
    /// <remarks>
    /// The width value must not be negative.
    /// </remarks>
    public double Width
    {
      get { return width; }
      set
      {
        DNWhenTrue(value);
        width = value;
      }
    }

    [Conditional("DEBUG")]
    static void DNWhenTrue(double value)
    {
    }

    /// <summary>
    /// Gets or sets the left position of this node layout's bounding box.
    /// </summary>
    public double X { get { return x; } set { x = value; } }

    /// <summary>
    /// Gets or sets the top position of this node layout's bounding box.
    /// </summary>
    public double Y { get { return y; } set { y = value; } }
  }
}
