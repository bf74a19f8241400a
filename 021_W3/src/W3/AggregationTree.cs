// Missing from the first commit; written from its callers.
// The aggregation hierarchy of a graph as a tree: one tree node per aggregation info (the nodes'
// infos and all their ancestors), with an edge from each parent info to each child info.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Analysis;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class AggregationTree
  {
    private LayoutGraph tree = new LayoutGraph();
    private Dictionary<NodeAggregationInfo, Node> infoNodes = new Dictionary<NodeAggregationInfo, Node>();
    private Dictionary<Node, NodeAggregationInfo> nodeInfos = new Dictionary<Node, NodeAggregationInfo>();
    private Dictionary<Node, Node> treeToGraph = new Dictionary<Node, Node>();
    private Dictionary<Node, Node> graphToTree = new Dictionary<Node, Node>();

    internal AggregationTree(LayoutGraph graph, IMapper<Node, NodeAggregationInfo> aggregationInfos)
    {
      foreach (Node node in graph.Nodes)
      {
        NodeAggregationInfo info = aggregationInfos[node];
        if (info == null)
        {
          continue;
        }
        Node treeNode = GetOrCreate(info);
        graphToTree[node] = treeNode;
        if (!treeToGraph.ContainsKey(treeNode))
        {
          treeToGraph[treeNode] = node;
        }
      }
    }

    private Node GetOrCreate(NodeAggregationInfo info)
    {
      Node treeNode;
      if (infoNodes.TryGetValue(info, out treeNode))
      {
        return treeNode;
      }
      treeNode = tree.CreateNode();
      infoNodes[info] = treeNode;
      nodeInfos[treeNode] = info;
      if (info.ParentNodeAggregation != null)
      {
        tree.CreateEdge(GetOrCreate(info.ParentNodeAggregation), treeNode);
      }
      return treeNode;
    }

    /// <summary>The hierarchy tree.</summary>
    internal LayoutGraph DXUK()
    {
      return tree;
    }

    /// <summary>The roots of the hierarchy tree.</summary>
    internal YList<Node> nXUH()
    {
      var roots = new YList<Node>();
      foreach (Node node in tree.Nodes)
      {
        if (node.InDegree == 0)
        {
          roots.Add(node);
        }
      }
      return roots;
    }

    /// <summary>The children of a tree node.</summary>
    internal YList<Node> aXUc(Node treeNode)
    {
      var children = new YList<Node>();
      foreach (Edge edge in treeNode.OutEdges)
      {
        children.Add(edge.Target);
      }
      return children;
    }

    /// <summary>The children of all the given tree nodes.</summary>
    internal YList<Node> aXUc(IEnumerable<Node> treeNodes)
    {
      var children = new YList<Node>();
      foreach (Node treeNode in treeNodes)
      {
        foreach (Node child in aXUc(treeNode))
        {
          children.Add(child);
        }
      }
      return children;
    }

    /// <summary>The aggregation info a tree node stands for.</summary>
    internal NodeAggregationInfo rXUn(Node treeNode)
    {
      NodeAggregationInfo info;
      return nodeInfos.TryGetValue(treeNode, out info) ? info : null;
    }

    /// <summary>The graph node whose info the tree node stands for; null for an info no node has.</summary>
    internal Node jXUv(Node treeNode)
    {
      Node node;
      return treeToGraph.TryGetValue(treeNode, out node) ? node : null;
    }

    /// <summary>The tree node of a graph node's info.</summary>
    internal Node bXUU(Node graphNode)
    {
      Node treeNode;
      return graphToTree.TryGetValue(graphNode, out treeNode) ? treeNode : null;
    }

    /// <summary>
    /// Where the paths of two tree nodes meet: their nearest common ancestor and its two children
    /// on the paths to them. The children are null when one node lies on the other's path.
    /// </summary>
    internal CommonAncestorInfo zXUa(Node first, Node second)
    {
      if (first == null || second == null)
      {
        return new CommonAncestorInfo(null, null, null);
      }
      var ancestors = new Dictionary<Node, Node>();
      Node below = null;
      for (Node node = first; node != null; node = Parent(node))
      {
        ancestors[node] = below;
        below = node;
      }
      below = null;
      for (Node node = second; node != null; node = Parent(node))
      {
        Node firstBelow;
        if (ancestors.TryGetValue(node, out firstBelow))
        {
          return new CommonAncestorInfo(node, firstBelow, below);
        }
        below = node;
      }
      return new CommonAncestorInfo(null, null, null);
    }

    private static Node Parent(Node treeNode)
    {
      foreach (Edge edge in treeNode.InEdges)
      {
        return edge.Source;
      }
      return null;
    }

    /// <summary>Releases the tree.</summary>
    internal void cXUq()
    {
      tree.Clear();
      infoNodes.Clear();
      nodeInfos.Clear();
      treeToGraph.Clear();
      graphToTree.Clear();
    }

    /// <summary>A common ancestor (bNND) and its children on the paths to the two nodes (iNNJ, uNNU).</summary>
    internal sealed class CommonAncestorInfo
    {
      private readonly Node ancestor;
      private readonly Node first;
      private readonly Node second;

      internal CommonAncestorInfo(Node ancestor, Node first, Node second)
      {
        this.ancestor = ancestor;
        this.first = first;
        this.second = second;
      }

      internal Node bNND()
      {
        return ancestor;
      }

      internal Node iNNJ()
      {
        return first;
      }

      internal Node uNNU()
      {
        return second;
      }
    }
  }
}
