// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class NodeLabelFallbackPlacer
  {
    /// <summary>A box of the given size, upright and centered on the node: where a label with no
    /// candidate is put.</summary>
    internal IOrientedRectangle GetLayout(Node node, ISize size)
    {
      var box = new OrientedRectangle(0, 0, size.Width, size.Height, 0, -1);
      box.SetCenter(node.Layout.CenterX, node.Layout.CenterY);
      return box;
    }
  }
}
