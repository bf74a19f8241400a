// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Orders the nodes of a graph by taking, again and again, a node of least degree among those
  /// left, counting only the edges to nodes not yet taken.
  /// </summary>
  internal abstract partial class MinimumDegreeOrderer
  {
    /// <summary>The graph whose nodes are ordered.</summary>
    protected LayoutGraph v2ry;
    /// <summary>Per node index, the degree counting only the nodes not yet taken.</summary>
    protected int[] p2rL;
    /// <summary>Per node index, whether the node has been taken.</summary>
    protected bool[] j2rm;
    /// <summary>Whether a tie among nodes of least degree is broken at random (K2r7).</summary>
    protected bool C2rN;
    private readonly Random random = new Random(0);

    public virtual void DNSe(LayoutGraph graph)
    {
      v2ry = graph;
    }

    protected virtual void TNSx()
    {
      p2rL = new int[v2ry.Nodes.Count];
      j2rm = new bool[v2ry.Nodes.Count];
      foreach (Node node in v2ry.Nodes)
      {
        p2rL[node.Index] = node.Degree;
      }
    }

    /// <summary>Puts the candidates of least degree into the selection.</summary>
    protected virtual void dNS8(List<Node> candidates, List<Node> selection)
    {
      selection.Clear();
      int minDegree = int.MaxValue;
      foreach (Node node in candidates)
      {
        int degree = p2rL[node.Index];
        if (degree < minDegree)
        {
          minDegree = degree;
          selection.Clear();
        }
        if (degree == minDegree)
        {
          selection.Add(node);
        }
      }
    }

    /// <summary>Takes one node of the selection, appends it to the order and lowers its neighbours' degrees.</summary>
    public virtual void FNSP(List<Node> candidates, List<Node> selection, List<Node> updatedNodes, YList<Node> order)
    {
      Node chosen = C2rN ? K2r7(selection) : selection[0];
      candidates.Remove(chosen);
      order.Add(chosen);
      updatedNodes.Clear();
      j2rm[chosen.Index] = true;
      foreach (Edge edge in chosen.Edges)
      {
        Node neighbour = edge.Opposite(chosen);
        if (!j2rm[neighbour.Index])
        {
          p2rL[neighbour.Index]--;
          updatedNodes.Add(neighbour);
        }
      }
    }

    /// <summary>Appends all nodes of the graph set by DNSe to the list, in the order described above.</summary>
    public virtual void VNSM(YList<Node> nodes)
    {
      TNSx();
      var candidates = new List<Node>(v2ry.Nodes);
      var selection = new List<Node>();
      var updatedNodes = new List<Node>();
      while (candidates.Count > 0)
      {
        dNS8(candidates, selection);
        FNSP(candidates, selection, updatedNodes, nodes);
      }
    }

    /// <summary>One of the tied nodes, picked at random.</summary>
    protected Node K2r7(List<Node> nodes)
    {
      return nodes[random.Next(nodes.Count)];
    }
  
    /// <summary>The lists that VNSM's steps hand on in a subclass: the nodes updated by the last
    /// step (X2rE) and the selection of least degree (K2r3).</summary>
    protected List<Node> X2rE = new List<Node>();
    protected List<Node> K2r3 = new List<Node>();
    /// <summary>Shuffles nodes and edges where ties are broken at random.</summary>
    protected readonly RandomSource e2rY = new RandomSource(0);

    /// <summary>Sets whether a tie among nodes of least degree is broken at random (C2rN).</summary>
    public virtual void E2rX(bool value)
    {
      C2rN = value;
    }
  }
}
