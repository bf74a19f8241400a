// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Multi-parent structures of the tree layout: nodes that have the same parents, the same
  /// children and the same group node form a group. While the tree is laid out, each group is one
  /// dummy node as wide as its members side by side: the first member's edges are moved to the
  /// dummy and the other members are hidden, so the graph is a tree. <see cref="Restore"/> puts the
  /// members side by side where the dummy stands and gives back all their edges.
  /// </summary>
  public partial class MultiParentSupport
  {
    /// <summary>The gap between the members of a group.</summary>
    private const double MemberSpacing = 10;

    private readonly LayoutGraphHider hider;
    private readonly Dictionary<Node, YList<Node>> membersOfDummy = new Dictionary<Node, YList<Node>>();
    private readonly Dictionary<Edge, KeyValuePair<Node, Node>> originalEnds = new Dictionary<Edge, KeyValuePair<Node, Node>>();

    internal MultiParentSupport([NotNull] LayoutGraph graph)
    {
      hider = new LayoutGraphHider(graph);
      var groups = new Dictionary<Node, YList<Node>>();
      foreach (YList<Node> members in FindGroups(graph, null))
      {
        groups[members.First] = members;
        foreach (Node member in members.Skip(1))
        {
          hider.Hide(member);
        }
      }

      var dummyOf = new Dictionary<Node, Node>();
      foreach (KeyValuePair<Node, YList<Node>> group in groups)
      {
        double width = -MemberSpacing;
        double height = 0;
        foreach (Node member in group.Value)
        {
          width += member.Layout.Width + MemberSpacing;
          height = System.Math.Max(height, member.Layout.Height);
        }
        NodeLayout repLayout = group.Key.Layout;
        Node dummy = graph.CreateNode(new RectD(repLayout.X, repLayout.Y, width, height));
        dummyOf[group.Key] = dummy;
        membersOfDummy[dummy] = group.Value;
      }

      foreach (Node rep in groups.Keys)
      {
        foreach (Edge edge in rep.Edges.ToList())
        {
          if (!originalEnds.ContainsKey(edge))
          {
            originalEnds[edge] = new KeyValuePair<Node, Node>(edge.Source, edge.Target);
          }
        }
      }
      foreach (KeyValuePair<Edge, KeyValuePair<Node, Node>> entry in originalEnds)
      {
        Node source = dummyOf.TryGetValue(entry.Value.Key, out Node s) ? s : entry.Value.Key;
        Node target = dummyOf.TryGetValue(entry.Value.Value, out Node t) ? t : entry.Value.Value;
        graph.ChangeEdge(entry.Key, source, target);
      }
      foreach (Node rep in groups.Keys)
      {
        hider.Hide(rep);
      }
    }

    /// <summary>Whether the node stands for a group.</summary>
    internal bool IsDummyNode([NotNull] Node node) => membersOfDummy.ContainsKey(node);

    /// <summary>Whether the node is one that stands for a group in the tree.</summary>
    internal bool IsMultiParentNode([NotNull] Node node) => IsDummyNode(node);

    /// <summary>Whether a child of the node stands for a group.</summary>
    internal bool IsMultiParentRoot([NotNull] Node node)
    {
      foreach (Edge edge in node.OutEdges)
      {
        if (IsDummyNode(edge.Target))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>The placer for a node at a group: the dummy already has the group's size, so the placer is used as it is.</summary>
    [NotNull]
    internal ISubtreePlacer WrapPlacer([NotNull] ISubtreePlacer placer) => placer;

    /// <summary>The nodes that stand for the groups.</summary>
    [NotNull]
    internal IEnumerable<Node> GetDummyNodes() => membersOfDummy.Keys.ToList();

    /// <summary>Places the labels of the edge from the parent as for any node, with the same gap on both axes.</summary>
    internal void PadEdgeLabels([NotNull] TreeLayout.SubtreeShape shape, ParentConnectorDirection direction, double margin,
      [CanBeNull] ILabelBoundsCollector labelBounds, [CanBeNull] IMapper<Edge, LabelProxy[]> edgeLabelProxies,
      [CanBeNull] IMapper<Edge, bool> reversedEdges)
    {
      Node node = shape.GetRoot();
      new SubtreeShapePadding(node, node.Graph).PadEdgeLabels(shape, direction, margin, margin, labelBounds, edgeLabelProxies, reversedEdges);
    }

    /// <summary>
    /// Puts the members of each group side by side (first member first) where its dummy stands,
    /// gives the moved edges back to their ends, removes the dummies and shows the hidden members;
    /// edges at the members are drawn straight.
    /// </summary>
    internal void Restore([NotNull] LayoutGraph graph)
    {
      hider.UnhideAll();
      foreach (KeyValuePair<Node, YList<Node>> entry in membersOfDummy)
      {
        NodeLayout dummyLayout = entry.Key.Layout;
        double x = dummyLayout.X;
        foreach (Node member in entry.Value)
        {
          member.Layout.SetLocation(x, dummyLayout.Y + (dummyLayout.Height - member.Layout.Height) * 0.5);
          x += member.Layout.Width + MemberSpacing;
        }
      }
      foreach (KeyValuePair<Edge, KeyValuePair<Node, Node>> entry in originalEnds)
      {
        graph.ChangeEdge(entry.Key, entry.Value.Key, entry.Value.Value);
      }
      foreach (KeyValuePair<Node, YList<Node>> entry in membersOfDummy)
      {
        graph.Remove(entry.Key);
        foreach (Node member in entry.Value)
        {
          foreach (Edge edge in member.Edges)
          {
            edge.ResetPath(false);
          }
        }
      }
      membersOfDummy.Clear();
      originalEnds.Clear();
    }

    /// <summary>Whether the graph is a tree once the members of each group but the first are hidden.</summary>
    internal static bool HasMultiParentCycle([NotNull] LayoutGraph graph, [CanBeNull] LayoutGraphGrouping grouping)
    {
      var hider = new LayoutGraphHider(graph);
      IdentifyPseudoRoots(graph, hider, null, grouping);
      bool tree = TreeAlgorithms.IsTree(graph, false);
      hider.UnhideAll();
      return tree;
    }

    /// <summary>
    /// Hides all members of each group but the first; with a map, every member is mapped to that
    /// first member.
    /// </summary>
    internal static void IdentifyPseudoRoots([NotNull] LayoutGraph graph, [NotNull] LayoutGraphHider hider,
      [CanBeNull] IMapper<Node, Node> pseudoRoots, [CanBeNull] LayoutGraphGrouping grouping)
    {
      foreach (YList<Node> members in FindGroups(graph, grouping))
      {
        foreach (Node member in members)
        {
          if (pseudoRoots != null)
          {
            pseudoRoots[member] = members.First;
          }
          if (member != members.First)
          {
            hider.Hide(member);
          }
        }
      }
    }

    /// <summary>
    /// The groups of two or more nodes with the same parents, children and group node that share
    /// several parents or a child with several parents, in node order.
    /// </summary>
    private static List<YList<Node>> FindGroups(LayoutGraph graph, LayoutGraphGrouping grouping)
    {
      LayoutGraphGrouping hierarchy = grouping ?? LayoutGraphGrouping.CreateReadOnlyView(graph);
      var byKey = new Dictionary<string, YList<Node>>();
      var keys = new List<string>();
      foreach (Node node in graph.Nodes)
      {
        if (node.Degree == 0)
        {
          continue;
        }
        string key = CreateKey(node, hierarchy);
        if (!byKey.TryGetValue(key, out YList<Node> members))
        {
          members = new YList<Node>();
          byKey[key] = members;
          keys.Add(key);
        }
        members.Add(node);
      }
      var groups = new List<YList<Node>>();
      foreach (string key in keys)
      {
        YList<Node> members = byKey[key];
        if (members.Count > 1 && (members.First.InDegree > 1 || members.First.OutEdges.Any(e => e.Target.InDegree > 1)))
        {
          groups.Add(members);
        }
      }
      return groups;
    }

    private static string CreateKey(Node node, LayoutGraphGrouping hierarchy)
    {
      var key = new StringBuilder();
      foreach (int index in node.InEdges.Select(e => e.Source.Index).OrderBy(i => i))
      {
        key.Append(index).Append(',');
      }
      key.Append('|');
      foreach (int index in node.OutEdges.Select(e => e.Target.Index).OrderBy(i => i))
      {
        key.Append(index).Append(',');
      }
      Node group = hierarchy.GetParent(node);
      key.Append('|').Append(group == null ? -1 : group.Index);
      return key.ToString();
    }
  }
}
