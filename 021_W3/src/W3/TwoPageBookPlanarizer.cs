// Missing from the first commit; written from its callers and subclasses (PlanarEmbeddingCalculator, UpwardEdgeOrienter, Qg2C,
// J2wJ).
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// Planarizes a graph as a book with two pages: the node order of g2MM puts the nodes on a
  /// line, HeaviestPathFinder keeps the edges that fit above it (leading) and below it (trailing) without
  /// crossings, and the rest are removed from the graph (vNiq) to be inserted later. With the
  /// extended search (d2MA) the order is computed k2MY times with ties broken at random, and the
  /// one that removes the fewest edges is kept.
  /// </summary>
  internal partial class TwoPageBookPlanarizer
  {
    public virtual Node rNiz() { return M2MO; }
    public virtual Node TNSd() { return L2Mr; }

    public virtual void cNit(PlanarizationInfo layoutData)
    {
      I2Ml = layoutData;
      C2Mu = layoutData.GetGraph();
      if (C2Mu.Nodes.Count == 0 || C2Mu.Edges.Count == 0)
      {
        q2MP = new YList<Edge>();
        S2MR = true;
        return;
      }
      g2MM.DNSe(C2Mu);
      g2MM.E2rX(E2Mm());
      int[] ranks = new int[C2Mu.Nodes.Count];
      HeaviestPathFinder ranking = new HeaviestPathFinder(C2Mu, Mappers.FromDelegate<Edge, int>(I2Ml.GetPrimaryWeight, null));
      YList<Node> order = E2M7(ranks, ranking);
      ranking.I287(order, ranks);
      q2MP = ranking.j283();
      IMapper<Node, Edge> predecessorEdges = C2Mu.CreateNodeDataMap<Edge>();
      IMapper<Node, Edge> successorEdges = C2Mu.CreateNodeDataMap<Edge>();
      R2MX(predecessorEdges, successorEdges, order);
      tNSW(new YList<Edge>((IEnumerable<Edge>) ranking.z28y()), new YList<Edge>((IEnumerable<Edge>) ranking.P28m()), predecessorEdges, successorEdges, ranks);
      C2Mu.DisposeDataMap<Edge>(predecessorEdges);
      C2Mu.DisposeDataMap<Edge>(successorEdges);
      layoutData.CalculateFaces();
      Face outerFace = null;
      foreach (Face face in layoutData.GetFaces())
      {
        if (outerFace == null || outerFace.GetEdges().Count < face.GetEdges().Count)
        {
          outerFace = face;
        }
      }
      layoutData.SetOuterFace(outerFace);
      S2MR = true;
    }

    /// <summary>Every edge gets its reverse edge, so that each node's out-edges hold all its edges.</summary>
    protected virtual void lNS2()
    {
      foreach (Edge edge in C2Mu.Edges.ToYList())
      {
        I2Ml.CreateReverseEdge(edge);
      }
    }

    /// <summary>
    /// Orders each node's out-edges as the book drawing shows them when turning clockwise: the
    /// edge to its predecessor on the line, the edges above the line, the edge to its successor,
    /// and the edges below the line.
    /// </summary>
    protected virtual void tNSW(YList<Edge> leadingEdges, YList<Edge> trailingEdges, IMapper<Node, Edge> predecessorEdges, IMapper<Node, Edge> successorEdges, int[] ranks)
    {
      IMapper<Node, YList<Edge>> leadingByNode = C2Mu.CreateNodeDataMap<YList<Edge>>();
      IMapper<Node, YList<Edge>> trailingByNode = C2Mu.CreateNodeDataMap<YList<Edge>>();
      I2M5(leadingEdges, leadingByNode);
      I2M5(trailingEdges, trailingByNode);
      lNS2();
      foreach (Node node in C2Mu.Nodes.ToYList())
      {
        var order = new YList<Edge>();
        AddOutEdge(order, node, predecessorEdges[node]);
        YList<Edge> leading = leadingByNode[node];
        if (leading != null)
        {
          H2MN(ranks, leading, node);
          foreach (Edge edge in leading)
          {
            AddOutEdge(order, node, edge);
          }
        }
        AddOutEdge(order, node, successorEdges[node]);
        YList<Edge> trailing = trailingByNode[node];
        if (trailing != null)
        {
          n2My(ranks, trailing, node);
          foreach (Edge edge in trailing)
          {
            AddOutEdge(order, node, edge);
          }
        }
        node.SortOutEdges((e1, e2) => IEnumerableExtensions.Compare(order.IndexOf(e1), order.IndexOf(e2)));
      }
      C2Mu.DisposeDataMap<YList<Edge>>(leadingByNode);
      C2Mu.DisposeDataMap<YList<Edge>>(trailingByNode);
    }

    private void AddOutEdge(YList<Edge> order, Node node, Edge edge)
    {
      if (edge != null)
      {
        order.Add(edge.Source == node ? edge : I2Ml.GetReverse(edge));
      }
    }

    /// <summary>The planarization that cNit hands in, and its graph.</summary>
    protected PlanarizationInfo I2Ml;
    protected LayoutGraph C2Mu;

    /// <summary>The node order the book is built on (least degree first by default).</summary>
    protected MinimumDegreeOrderer g2MM = new LeastDegreeOrder();

    /// <summary>Whether cNit has run, and the first and last node of its order.</summary>
    protected bool S2MR;
    protected Node M2MO;
    protected Node L2Mr;

    /// <summary>The node whose first edge (Y2Mx) a subclass takes to pick the outer face.</summary>
    protected Node B2M8;
    protected Edge Y2Mx;

    /// <summary>The edges that cNit removed.</summary>
    protected YList<Edge> q2MP;

    private bool extendedSearch;
    private int searchRounds = 1;

    public void d2MA(bool value) => extendedSearch = value;

    public void k2MY(int value) => searchRounds = value;

    /// <summary>Whether ties of the node order are broken at random (the extended search).</summary>
    protected bool E2Mm() => extendedSearch;

    public YList<Edge> vNiq() => q2MP;

    /// <summary>
    /// The node order, with each node's position from 1 in ranks; the extended search keeps the
    /// order of k2MY that removes the fewest edges. The graph is left as it was.
    /// </summary>
    protected YList<Node> E2M7(int[] ranks, HeaviestPathFinder ranking)
    {
      int rounds = extendedSearch ? Math.Max(1, searchRounds) : 1;
      YList<Node> best = null;
      int fewestRemoved = int.MaxValue;
      for (int round = 0; round < rounds && fewestRemoved > 0; round++)
      {
        var order = new YList<Node>();
        g2MM.VNSM(order);
        if (rounds == 1)
        {
          best = order;
          break;
        }
        SetRanks(order, ranks);
        ranking.I287(order, ranks);
        YList<Edge> removed = ranking.j283();
        if (removed.Count < fewestRemoved)
        {
          fewestRemoved = removed.Count;
          best = order;
        }
        foreach (Edge edge in removed)
        {
          C2Mu.Reinsert(edge);
        }
      }
      SetRanks(best, ranks);
      M2MO = best.First;
      L2Mr = best.Last;
      B2M8 = best.First;
      return best;
    }

    private static void SetRanks(YList<Node> order, int[] ranks)
    {
      int rank = 0;
      foreach (Node node in order)
      {
        ranks[node.Index] = ++rank;
      }
    }

    /// <summary>The edges that join consecutive nodes of the order, as their predecessor and successor edges.</summary>
    protected void R2MX(IMapper<Node, Edge> predecessorEdges, IMapper<Node, Edge> successorEdges, YList<Node> order)
    {
      Node previous = null;
      foreach (Node node in order)
      {
        if (previous != null)
        {
          Edge edge = previous.GetEdgeTo(node) ?? node.GetEdgeTo(previous);
          if (edge != null)
          {
            predecessorEdges[node] = edge;
            successorEdges[previous] = edge;
          }
        }
        previous = node;
      }
    }

    /// <summary>Hands each edge to the lists of both its end nodes.</summary>
    protected void I2M5(YList<Edge> edges, IMapper<Node, YList<Edge>> edgesByNode)
    {
      foreach (Edge edge in edges)
      {
        foreach (Node node in new[] { edge.Source, edge.Target })
        {
          YList<Edge> list = edgesByNode[node];
          if (list == null)
          {
            edgesByNode[node] = list = new YList<Edge>();
          }
          list.Add(edge);
        }
      }
    }

    /// <summary>
    /// Sorts the node's edges above the line clockwise: first those to earlier nodes, nearest
    /// first, then those to later nodes, farthest first.
    /// </summary>
    protected void H2MN(int[] ranks, YList<Edge> edges, Node node)
    {
      int n = C2Mu.Nodes.Count;
      int own = ranks[node.Index];
      edges.Sort((e1, e2) => -IEnumerableExtensions.Compare(Key(e1), Key(e2)));
      int Key(Edge edge)
      {
        int rank = ranks[edge.Opposite(node).Index];
        return rank < own ? rank + n : rank;
      }
    }

    /// <summary>
    /// Sorts the node's edges below the line clockwise: first those to later nodes, nearest
    /// first, then those to earlier nodes, farthest first.
    /// </summary>
    protected void n2My(int[] ranks, YList<Edge> edges, Node node)
    {
      int n = C2Mu.Nodes.Count;
      int own = ranks[node.Index];
      edges.Sort((e1, e2) => IEnumerableExtensions.Compare(Key(e1), Key(e2)));
      int Key(Edge edge)
      {
        int rank = ranks[edge.Opposite(node).Index];
        return rank > own ? rank : rank + n;
      }
    }

    /// <summary>The default node order: least degree first.</summary>
    private sealed class LeastDegreeOrder : MinimumDegreeOrderer
    {
    }
  }
}
