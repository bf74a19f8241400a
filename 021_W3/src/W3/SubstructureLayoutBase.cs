// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Grouping;
  using System;
  using zaldaNia.Layout.Tree;
  using System.Collections.Generic;
  using zaldaNia.Layout.Organic;
  using zaldaNia.Layout.Circular;

  internal abstract partial class SubstructureLayoutBase
  {
    protected internal abstract void jNDn(LayoutGraph graph);
    internal virtual void vNDc(SubstructureBase substructure, LayoutGraph graph) { }
    internal virtual void uNDt(SubstructureBase substructure, LayoutGraph graph, LayoutGraph targetGraph) { }
  
    /// <summary>
    /// The node of the laid-out graph that the given node of the substructure stands for. The
    /// substructure is laid out on the graph's own nodes, so it is the node itself.
    /// </summary>
    internal Node zgS8(Node node)
    {
      return node;
    }

    /// <summary>The node of the laid-out graph that the given node stands for: the node itself.</summary>
    internal Node XgSx(Node node)
    {
      return node;
    }

    private IComparer<Node> nodeComparer;

    /// <summary>The order the layout keeps for the substructure's nodes, or null for none.</summary>
    internal IComparer<Node> wgSG()
    {
      return nodeComparer;
    }

    internal void vgSQ(IComparer<Node> comparer)
    {
      nodeComparer = comparer;
    }

    /// <summary>
    /// Lays out the substructure's nodes with this layout, the rest of the graph hidden meanwhile.
    /// </summary>
    internal void VgSR(SubstructureBase substructure)
    {
      LayoutGraph graph = substructure.Vgis;
      HashSet<Node> members = new HashSet<Node>(substructure.Nodes);
      LayoutGraphHider others = new LayoutGraphHider(graph);
      others.HideNodes(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(graph.Nodes, node => !members.Contains(node))));
      vNDc(substructure, graph);
      jNDn(graph);
      uNDt(substructure, graph, graph);
      others.UnhideAll();
    }

    /// <summary>Orders nodes as the substructure lists them; other nodes come last.</summary>
    internal static IComparer<Node> CreateSubstructureOrder(SubstructureBase substructure)
    {
      Dictionary<Node, int> index = new Dictionary<Node, int>();
      foreach (Node node in substructure.Nodes)
      {
        index[node] = index.Count;
      }
      return Comparer<Node>.Create((first, second) => (index.TryGetValue(first, out int i) ? i : int.MaxValue).CompareTo(index.TryGetValue(second, out int j) ? j : int.MaxValue));
    }
  }
}
