// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class RadialItem
  {
    /// <summary>The layer (ring) the item is placed on; 0 is the root.</summary>
    internal int layerIndex;
    /// <summary>The child items in their order around the parent.</summary>
    internal YList<RadialItem> children;
    /// <summary>The item this one hangs from.</summary>
    internal RadialItem parentItem;
    /// <summary>The item's position among the items of its layer.</summary>
    internal int positionInLayer;
    // Angles (radians) and widths of the item's sector: maxSectorAngle maximal and usedSectorAngle used sector angle,
    // startAngle its start angle, neededAngle the angle the item itself needs, placementAngle the angle it is placed at;
    // itemWidth the width of the item, subtreeWidth the width of its subtree and sectorGap the gap between sectors.
    internal double maxSectorAngle;
    internal double usedSectorAngle;
    internal double startAngle;
    internal double neededAngle;
    internal double placementAngle;
    internal double itemWidth;
    internal double subtreeWidth;
    internal double sectorGap;

    /// <summary>Items linked to this one that are not its tree children (edge chains off the tree).</summary>
    internal readonly YList<RadialItem> linked = new YList<RadialItem>();

    internal RadialItem(int circle, int position)
    {
      layerIndex = circle;
      positionInLayer = position;
      children = new YList<RadialItem>();
    }

    /// <summary>Adds a tree child.</summary>
    internal void AddChild(RadialItem child) => children.Add(child);

    /// <summary>Links an item that hangs from this one outside the tree.</summary>
    internal void Link(RadialItem item) => linked.Add(item);

    /// <summary>Whether the item has tree children.</summary>
    internal bool HasChildren() => children.Count > 0;

    /// <summary>Orders the children by their position on their layer.</summary>
    internal void SortChildrenByPosition() => children.Sort((first, second) => first.positionInLayer.CompareTo(second.positionInLayer));

    /// <summary>The angle of the middle of the item's sector.</summary>
    internal double GetMiddleAngle() => startAngle + maxSectorAngle / 2d;

    /// <summary>Clears the sector data before the sectors are assigned anew.</summary>
    internal void ResetSectors()
    {
      maxSectorAngle = 0d;
      usedSectorAngle = 0d;
      startAngle = 0d;
      neededAngle = 0d;
      subtreeWidth = 0d;
      sectorGap = 0d;
    }
  }
}
