// Missing from the first commit; written from its caller SubstructureHandler and its siblings
// (GroupManager, ChainManager, CycleManager, ParallelSubstructureFinder): the star substructures, a hub with its leaves, laid out
// by JgQF (radial styles) or StarCycleSubstructure (circular).
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Utils;

  internal sealed class StarManager : SubstructureManager
  {
    internal StarManager(OrganicLayout layout, IMapper<Node, SubstructureBase> nodeToSubstructure) : base(layout, nodeToSubstructure)
    {
      minimumSize = layout.StarSubstructureSize;
    }

    protected internal override object getSubstructureType(Node node)
    {
      // Without type separation every leaf counts as one type.
      return algorithm.StarSubstructureTypeSeparation ? base.getSubstructureType(node) : DefaultType;
    }

    /// <summary>
    /// A hub becomes a star with its allowed leaves (degree one, same cell) of one type when there
    /// are at least minimumSize - 1 of them; the hub comes first in the node list.
    /// </summary>
    internal override List<SubstructureBase> CreateSubstructureParameters(LayoutGraph graph)
    {
      List<SubstructureBase> stars = new List<SubstructureBase>();
      foreach (Node hub in graph.Nodes)
      {
        if (hub.Degree < 2 || !IsAllowedInSubstructure(hub))
        {
          continue;
        }
        Dictionary<object, YList<Node>> leavesByType = new Dictionary<object, YList<Node>>();
        foreach (Edge edge in hub.Edges)
        {
          Node leaf = edge.Opposite(hub);
          if (leaf == hub || leaf.Degree != 1 || !IsAllowedInSubstructure(leaf) || !AreInSameCell(hub, leaf))
          {
            continue;
          }
          object type = getSubstructureType(leaf);
          if (!leavesByType.TryGetValue(type, out YList<Node> leaves))
          {
            leaves = new YList<Node>();
            leavesByType[type] = leaves;
          }
          leaves.Add(leaf);
        }
        foreach (YList<Node> leaves in leavesByType.Values)
        {
          if (leaves.Count >= minimumSize - 1 && leaves.Count > 0)
          {
            YList<Node> nodes = new YList<Node>();
            nodes.Add(hub);
            foreach (Node leaf in leaves)
            {
              nodes.Add(leaf);
            }
            stars.Add(CreateStar(nodes, graph));
            // A hub is the center of one star only.
            break;
          }
        }
      }
      return stars;
    }

    private SubstructureBase CreateStar(YList<Node> nodes, LayoutGraph graph)
    {
      StarSubstructureStyle style = algorithm.StarSubstructureStyle;
      if (style == StarSubstructureStyle.CircularNested)
      {
        return new StarCycleSubstructure(nodes, graph, algorithm);
      }
      return new JgQF(nodes, graph, algorithm);
    }
  }
}
