// Missing from the first commit; written from its callers (SubtreeCompactor, EdgeLabelConflictRerouting): a
// plane object that carries an item and the bounds it covers.
namespace W3
{
  using zaldaNia.Geometry;

  internal sealed class BoundedPlaneItem<T> : IPlaneObject
  {
    private readonly RectD bounds;

    internal BoundedPlaneItem(T item, RectD bounds)
    {
      Item = item;
      this.bounds = bounds;
    }

    /// <summary>The item that this plane object stands for.</summary>
    internal T Item { get; }

    public RectD Bounds
    {
      get { return bounds; }
    }
  }
}
