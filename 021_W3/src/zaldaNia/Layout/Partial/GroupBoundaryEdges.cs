// Missing from the first commit; written from its callers and subclasses.
// oXNU, the group boundary edges of the other version's group code, is this GroupBoundaryEdges.
global using oXNU = zaldaNia.Layout.Partial.GroupBoundaryEdges;
namespace zaldaNia.Layout.Partial
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// The edges that cross the border of each group node: those entering the group or its content
  /// from outside and those leaving it. They are collected when the instance is created, so edges
  /// hidden later are still reported.
  /// </summary>
  public partial class GroupBoundaryEdges
  {
    private readonly System.Collections.Generic.Dictionary<Node, YList<Edge>> incoming =
      new System.Collections.Generic.Dictionary<Node, YList<Edge>>();
    private readonly System.Collections.Generic.Dictionary<Node, YList<Edge>> outgoing =
      new System.Collections.Generic.Dictionary<Node, YList<Edge>>();

    internal GroupBoundaryEdges(LayoutGraphGrouping grouping)
    {
      foreach (Node group in grouping.GetDescendants(grouping.Root))
      {
        if (!grouping.IsGroupNode(group))
        {
          continue;
        }
        var inside = new System.Collections.Generic.HashSet<Node>(grouping.GetDescendants(group)) { group };
        var groupIncoming = new YList<Edge>();
        var groupOutgoing = new YList<Edge>();
        foreach (Node node in inside)
        {
          foreach (Edge edge in node.InEdges)
          {
            if (!inside.Contains(edge.Source))
            {
              groupIncoming.Add(edge);
            }
          }
          foreach (Edge edge in node.OutEdges)
          {
            if (!inside.Contains(edge.Target))
            {
              groupOutgoing.Add(edge);
            }
          }
        }
        incoming[group] = groupIncoming;
        outgoing[group] = groupOutgoing;
      }
    }

    /// <summary>The edges from outside that end at the group or at a node inside it.</summary>
    internal YList<Edge> GetIncomingEdges(Node group) =>
      incoming.TryGetValue(group, out YList<Edge> edges) ? edges : new YList<Edge>();

    /// <summary>The edges from the group or a node inside it that end outside.</summary>
    internal YList<Edge> GetOutgoingEdges(Node group) =>
      outgoing.TryGetValue(group, out YList<Edge> edges) ? edges : new YList<Edge>();
  }
}
