// More of G2bG (a shell of an earlier session): the published distance map. A piece of the block
// (its key is in LayoutDataKeys, which does not build yet), so it waits with it out of the build.
namespace W3
{
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class G2bG
  {
    /// <summary>The key the per-node distances are published under.</summary>
    internal static readonly NodeDataKey<B5Z6> s2bj = LayoutDataKeys.MinDistAroundNodesMinDistDataKey;

    private readonly LayoutGraph graph;
    private readonly IMapper<Node, B5Z6> distances;

    /// <summary>Publishes an (empty) distance map on the graph; the grid size is not needed here.</summary>
    internal G2bG(LayoutGraph graph, int gridSize)
    {
      this.graph = graph;
      distances = Mappers.CreateMapper<Node, B5Z6>();
      graph.Context.AddItemData(s2bj, distances);
    }

    /// <summary>Records the node's distances, each rounded up to a whole unit.</summary>
    internal B5Z6 L2bQ(Node node, double top, double bottom, double left, double right)
    {
      B5Z6 result = new B5Z6((int)System.Math.Ceiling(top), (int)System.Math.Ceiling(bottom), (int)System.Math.Ceiling(left), (int)System.Math.Ceiling(right));
      distances[node] = result;
      return result;
    }

    /// <summary>Takes the distance map off the graph again.</summary>
    internal void N2bD()
    {
      graph.Context.Remove(s2bj);
    }
  }
}
