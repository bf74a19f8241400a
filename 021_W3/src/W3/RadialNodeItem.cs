// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class RadialNodeItem : RadialItem
  {
    private readonly Node node;

    internal RadialNodeItem(int circle, int position, Node node) : base(circle, position)
    {
      this.node = node;
    }

    /// <summary>The node the item stands for.</summary>
    internal Node OWBG() => node;
  }
}
