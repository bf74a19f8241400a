// Missing from the first commit; written from its callers and subclasses: an edge of the planar
// embedder (PlanarEmbedder) between two of its nodes (EmbedderNode), carrying the real graph edges it stands for.
namespace W3
{
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class EmbedderEdge
  {
    private EmbedderNode first;
    private readonly EmbedderNode second;
    private readonly YList<Edge> realEdges;
    private bool embedded;
    private int orientation = 1;

    internal EmbedderEdge(EmbedderNode first, EmbedderNode second)
    {
      this.first = first;
      this.second = second;
    }

    internal EmbedderEdge(EmbedderNode first, EmbedderNode second, Edge realEdge) : this(first, second)
    {
      if (realEdge != null)
      {
        realEdges = new YList<Edge>();
        realEdges.Add(realEdge);
      }
    }

    /// <summary>The weight the edge adds to a path along a face.</summary>
    internal virtual int QNSw() { return 1; }

    /// <summary>Whether the edge was added by the embedder rather than taken from the graph.</summary>
    internal virtual bool aNSD() { return false; }

    /// <summary>Whether the edge stands for edges of the graph.</summary>
    internal virtual bool mNSj() { return true; }

    /// <summary>The first end.</summary>
    internal EmbedderNode H2oM()
    {
      return first;
    }

    /// <summary>Moves the first end to the given node.</summary>
    internal void w2oR(EmbedderNode node)
    {
      first = node;
    }

    /// <summary>The second end.</summary>
    internal EmbedderNode G2oe()
    {
      return second;
    }

    /// <summary>The end opposite to the given one.</summary>
    internal EmbedderNode R2ou(EmbedderNode node)
    {
      return node == first ? second : first;
    }

    /// <summary>The graph edges the edge stands for; null for an edge of the embedder's own.</summary>
    internal YList<Edge> N2ol()
    {
      return realEdges;
    }

    /// <summary>The first graph edge the edge stands for.</summary>
    internal Edge L2or()
    {
      return realEdges != null ? realEdges.First : null;
    }

    /// <summary>Adds a parallel graph edge.</summary>
    internal void W2oP(Edge edge)
    {
      realEdges.Add(edge);
    }

    /// <summary>Marks the edge as embedded.</summary>
    internal void G2oo()
    {
      embedded = true;
    }

    internal bool p2oG()
    {
      return embedded;
    }

    /// <summary>The orientation: 1, or -1 once flipped.</summary>
    internal int o2o8()
    {
      return orientation;
    }

    /// <summary>Flips the orientation.</summary>
    internal void A2ox()
    {
      orientation = -orientation;
    }

    public override string ToString()
    {
      return first.FNSG() + "-" + second.FNSG();
    }
  }
}
