/*
 * Holds one ring of the radial layout: its index, its radius, its ring offset and the ordered
 * items placed on it.
 */
using zaldaNia.Utils;

namespace W3;

internal sealed class RadialCircle
{
  private readonly int index;
  /// <summary>
  /// Radius and ring offset stay 0 until they are set.
  /// </summary>
  private double radius;
  private double ringOffset;
  private readonly YList<RadialItem> nodes;

  internal RadialCircle(int index)
  {
    this.index = index;
    this.nodes = new YList<RadialItem>();
  }

  internal int GetIndex() => this.index;

  internal double GetRadius() => this.radius;

  internal void SetRadius(double radius) => this.radius = radius;

  internal double GetRingOffset() => this.ringOffset;

  internal void SetRingOffset(double ringOffset) => this.ringOffset = ringOffset;

  internal ListCell<RadialItem> GetFirstCell() => this.nodes.FirstCell;

  internal ListCell<RadialItem> GetLastCell() => this.nodes.LastCell;

  /// <summary>
  /// Neighbors wrap around the ring, so the last item's successor is the first. On a one-item ring,
  /// an item is its own neighbor.
  /// </summary>
  internal ListCell<RadialItem> GetCyclicSuccessor(ListCell<RadialItem> cell) => cell.Next ?? this.nodes.FirstCell;

  internal ListCell<RadialItem> GetCyclicPredecessor(ListCell<RadialItem> cell) => cell.Previous ?? this.nodes.LastCell;

  internal void Add(RadialItem node) => this.nodes.Add(node);
}
