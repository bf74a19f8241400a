// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// The minimum distances kept around nodes (MinDistAroundNodes): per node, the room its ports or
  /// labels need beyond its box, published under s2bj while the owner uses them (MinDistAroundNodes.Block.cs).
  /// </summary>
  internal partial class MinDistAroundNodes
  {
    internal partial class SideDistances
    {
      private readonly int top;
      private readonly int bottom;
      private readonly int left;
      private readonly int right;

      internal SideDistances(int top, int bottom, int left, int right)
      {
        this.top = top;
        this.bottom = bottom;
        this.left = left;
        this.right = right;
      }

      internal int Top() => top;

      internal int Bottom() => bottom;

      internal int Left() => left;

      internal int Right() => right;
    }
  }
}
