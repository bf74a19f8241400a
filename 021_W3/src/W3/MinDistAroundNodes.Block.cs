// More of MinDistAroundNodes (a shell of an earlier session): the published distance map. A piece of the block
// (its key is in LayoutDataKeys, which does not build yet), so it waits with it out of the build.
namespace W3
{
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class MinDistAroundNodes
  {
    /// <summary>The key the per-node distances are published under.</summary>
    internal static readonly NodeDataKey<SideDistances> s2bj = LayoutDataKeys.MinDistAroundNodesMinDistDataKey;

    private readonly LayoutGraph graph;
    private readonly IMapper<Node, SideDistances> distances;

    /// <summary>Publishes an (empty) distance map on the graph; the grid size is not needed here.</summary>
    internal MinDistAroundNodes(LayoutGraph graph, int gridSize)
    {
      this.graph = graph;
      distances = Mappers.CreateMapper<Node, SideDistances>();
      graph.Context.AddItemData(s2bj, distances);
    }

    /// <summary>Widens the node by its distances, each rounded up to a whole unit, and records them.</summary>
    internal SideDistances L2bQ(Node node, double top, double bottom, double left, double right)
    {
      SideDistances result = new SideDistances((int)System.Math.Ceiling(top), (int)System.Math.Ceiling(bottom), (int)System.Math.Ceiling(left), (int)System.Math.Ceiling(right));
      Widen(node, result, 1);
      distances[node] = result;
      return result;
    }

    /// <summary>Shrinks the widened nodes back and takes the distance map off the graph again.</summary>
    internal void N2bD()
    {
      foreach (Node node in graph.Nodes)
        if (distances[node] != null)
          Widen(node, distances[node], -1);
      graph.Context.Remove(s2bj);
    }

    private static void Widen(Node node, SideDistances d, int sign)
    {
      NodeLayout l = node.Layout;
      l.Bounds = new zaldaNia.Geometry.RectD(l.X - sign * d.Left(), l.Y - sign * d.Top(), l.Width + sign * (d.Left() + d.Right()), l.Height + sign * (d.Top() + d.Bottom()));
    }
  }
}
