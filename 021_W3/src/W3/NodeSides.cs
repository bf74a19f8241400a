/*
 * Holds four NodeSideCell objects for one node layout, indexed 0 to 3, and merges another
 * instance's layers and tracks into them side by side.
 */
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// All four sides of a node.
  /// </summary>
  internal sealed class NodeSides
  {
    private readonly NodeSideCell[] sides;

    public NodeSides([NotNull] NodeLayout nodeLayout)
    {
      sides = new NodeSideCell[4];

      for (int i = 0; i < 4; i++)
      {
        sides[i] = new NodeSideCell(i, nodeLayout);
      }
    }

    [NotNull]
    public NodeSideCell M7tZ(int i)
    {
      // The mask wraps any index into 0..3, so -1 selects side 3 and 5 selects side 1.
      return sides[(i + 4) & 3];
    }

    public void P7ts([NotNull] NodeSides otherPorts)
    {
      for (int i = 0; i < 4; i++)
      {
        M7tZ(i).AddLayersAndTracks(otherPorts.M7tZ(i));
      }
    }
  }
}
