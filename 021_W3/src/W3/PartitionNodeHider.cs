// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Hides and shows the nodes of a graph partition by partition; a partition is the set of nodes
  /// with the same id in the map given to the constructor.
  /// </summary>
  internal partial class PartitionNodeHider<T>
  {
    private readonly LayoutGraph graph;
    private readonly LayoutGraphHider hider;
    private readonly System.Collections.Generic.Dictionary<object, YList<Node>> partitions =
      new System.Collections.Generic.Dictionary<object, YList<Node>>();

    internal PartitionNodeHider(LayoutGraph graph, IMapper<Node, T> partitionIds)
    {
      this.graph = graph;
      hider = new LayoutGraphHider(graph);
      aXNu(partitionIds);
    }

    /// <summary>Reads the partition ids anew; every node of the graph must be shown.</summary>
    internal void aXNu(IMapper<Node, T> partitionIds)
    {
      partitions.Clear();
      foreach (Node node in graph.Nodes)
      {
        object id = partitionIds[node];
        if (id == null)
        {
          continue;
        }
        if (!partitions.TryGetValue(id, out YList<Node> nodes))
        {
          partitions[id] = nodes = new YList<Node>();
        }
        nodes.Add(node);
      }
    }

    private YList<Node> NodesOf(object id) =>
      id != null && partitions.TryGetValue(id, out YList<Node> nodes) ? nodes : new YList<Node>();

    /// <summary>Hides every partition.</summary>
    internal void SXN8() => hider.HideAll();

    /// <summary>Shows every hidden node and edge again.</summary>
    internal void YXNP() => hider.UnhideAll();

    /// <summary>Shows the nodes of the partition and their edges to shown nodes.</summary>
    internal void uXNe(object id) => hider.UnhideNodes(NodesOf(id), true);

    /// <summary>Hides the nodes of the partition with their edges.</summary>
    internal void JXNR(object id)
    {
      foreach (Node node in NodesOf(id))
      {
        if (node.Graph == graph)
        {
          hider.Hide(node);
        }
      }
    }

    /// <summary>Shows only the nodes of the partition and the edges between them.</summary>
    internal void GXNM(object id)
    {
      hider.UnhideAll();
      hider.ShowOnly(NodesOf(id), true);
    }
  }
}
