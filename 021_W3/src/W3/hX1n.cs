// Missing from the first commit; written from its callers (LayoutConstraintTranslatorContext, ConstrainedComponentLayout, ConstraintCollectingStageBase, OrganicLayout) and
// its subclass OptionalData: the recorded organic constraints, handed in insertion order to a
// IConstraintReceiver receiver.
namespace W3
{
  using System;
  using System.Collections.Generic;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal abstract partial class hX1n
  {
    /// <summary>
    /// Edge direction data (a positive value points down, a negative one up, null or NaN
    /// undirected) that nX1H hands to the receiver's lNwu.
    /// </summary>
    internal static readonly EdgeDataKey<double?> QXlW = new EdgeDataKey<double?>("W3.hX1n.QXlW");

    private readonly List<Action<LayoutGraph, IConstraintReceiver>> constraints = new List<Action<LayoutGraph, IConstraintReceiver>>();

    private LayoutGraph graph;

    /// <summary>The orientation stage that the order mapper reads between bX1K and UX14.</summary>
    internal OrientationStage yXlX;

    public virtual bool IsEmpty()
    {
      return constraints.Count == 0;
    }

    /// <summary>Keeps node2 at least the distance after node1 in the orientation.</summary>
    internal void VX1c(Node node1, Node node2, double distance, ConstraintOrientation orientation)
    {
      constraints.Add((g, receiver) =>
      {
        if (g.Contains(node1) && g.Contains(node2))
        {
          receiver.xNwE(node1, node2, distance, orientation);
        }
      });
    }

    /// <summary>Keeps the nodes' coordinates between min and max.</summary>
    internal void lX1t(IEnumerable<Node> nodes, double min, double max)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.lNDP(Present(g, list), min, max));
    }

    /// <summary>Keeps the nodes within the rectangle from (minx, miny) to (maxx, maxy).</summary>
    internal void DX1q(IEnumerable<Node> nodes, double minx, double miny, double maxx, double maxy)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.lNDP(Present(g, list), minx, miny, maxx - minx, maxy - miny));
    }

    internal void rX1k(IEnumerable<Node> nodes, ConstraintOrientation orientation)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.IND8(Present(g, list), orientation));
    }

    /// <summary>Places all nodes2 after all nodes1 with at least the distance.</summary>
    internal void BX1h(IEnumerable<Node> nodes1, IEnumerable<Node> nodes2, ConstraintOrientation orientation, double distance)
    {
      YList<Node> first = ToList(nodes1);
      YList<Node> second = ToList(nodes2);
      constraints.Add((g, receiver) => receiver.TNwY(Present(g, first), Present(g, second), orientation, distance));
    }

    internal void eX1V(IEnumerable<Node> nodes, ConstraintOrientation orientation)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.IND8(Present(g, list), orientation));
    }

    internal void BX1p(IEnumerable<Node> nodes, ConstraintOrientation orientation, double distance)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.IND8(Present(g, list), orientation, distance));
    }

    /// <summary>Places the nodes in their given order at equal distances.</summary>
    internal void YX1F(IEnumerable<Node> nodes, ConstraintOrientation orientation)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.SNw1(Present(g, list), orientation));
    }

    /// <summary>Aligns the nodes in the orientation.</summary>
    internal void KX1f(IEnumerable<Node> nodes, ConstraintOrientation orientation)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.xNDx(Present(g, list), orientation));
    }

    /// <summary>Aligns the nodes in the orientation, keeping the distance.</summary>
    internal void vX10(IEnumerable<Node> nodes, ConstraintOrientation orientation, double distance)
    {
      YList<Node> list = ToList(nodes);
      constraints.Add((g, receiver) => receiver.xNDx(Present(g, list), orientation, distance));
    }

    /// <summary>
    /// Hands every recorded constraint, restricted to the nodes of the graph, to the receiver,
    /// then the edge directions registered on the graph under QXlW.
    /// </summary>
    internal void nX1H(LayoutGraph graph, IConstraintReceiver receiver)
    {
      this.graph = graph;
      foreach (Action<LayoutGraph, IConstraintReceiver> constraint in constraints)
      {
        constraint(graph, receiver);
      }
      IMapper<Edge, double?> directions = graph.Context.GetItemData(QXlW);
      if (directions != null)
      {
        receiver.lNwu(new YList<Edge>(graph.Edges), directions);
      }
    }

    /// <summary>Takes the orientation stage installed on the graph last handed to nX1H.</summary>
    internal void bX1K()
    {
      yXlX = (graph != null ? OrientationStage.GetInstalledStage(graph) : null) ?? new OrientationStage();
    }

    internal void UX14()
    {
      yXlX = null;
    }

    private static YList<Node> ToList(IEnumerable<Node> nodes)
    {
      return new YList<Node>(nodes);
    }

    private static YList<Node> Present(LayoutGraph graph, YList<Node> nodes)
    {
      YList<Node> present = new YList<Node>();
      foreach (Node node in nodes)
      {
        if (graph.Contains(node))
        {
          present.Add(node);
        }
      }
      return present;
    }
  }
}
