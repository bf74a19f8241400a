// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Stands for a label while the tree layout runs: the label's box, moved with the nodes and
  /// edges it belongs to (relative or absolute, as the tree layout's steps say).
  /// </summary>
  public partial class LabelProxy
  {
    internal LabelProxy([NotNull] MutableRectangle box)
    {
      Box = box;
    }

    /// <summary>The label's box.</summary>
    [NotNull]
    public MutableRectangle Box { get; }

    public double Width => Box.Width;

    public double Height => Box.Height;

    public double GetX() => Box.X;

    public double GetY() => Box.Y;

    public void SetLocation(double x, double y) => Box.SetLocation(x, y);
  }
}
