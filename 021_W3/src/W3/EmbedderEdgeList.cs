// Missing from the first commit; written from its callers: the ordered list of embedding edges
// around a node of the planar embedder (PlanarEmbedder), with a cursor over it.
namespace W3
{
  using System.Collections.Generic;

  internal partial class EmbedderEdgeList
  {
    private readonly List<EmbedderEdge> edges = new List<EmbedderEdge>();

    /// <summary>Removes all edges.</summary>
    internal void b2ov()
    {
      edges.Clear();
    }

    /// <summary>Adds the edge at the end.</summary>
    internal void K2oH(EmbedderEdge edge)
    {
      edges.Add(edge);
    }

    /// <summary>Removes the edge.</summary>
    internal void Remove(EmbedderEdge edge)
    {
      edges.Remove(edge);
    }

    /// <summary>Adds the edges of the other list at the end, in their order.</summary>
    internal void l2o9(EmbedderEdgeList other)
    {
      edges.AddRange(other.edges.ToArray());
    }

    /// <summary>Adds the edges of the other list at the end, in their order.</summary>
    internal void B2ot(EmbedderEdgeList other)
    {
      l2o9(other);
    }

    /// <summary>Adds the edges of the other list at the front, in their order.</summary>
    internal void b2oh(EmbedderEdgeList other)
    {
      edges.InsertRange(0, other.edges.ToArray());
    }

    /// <summary>Adds the edges of the other list at the front, in their order.</summary>
    internal void H2oc(EmbedderEdgeList other)
    {
      b2oh(other);
    }

    /// <summary>Adds the edge at the front.</summary>
    internal void AddFirst(EmbedderEdge edge)
    {
      edges.Insert(0, edge);
    }

    /// <summary>Reverses the order.</summary>
    internal void n2oU()
    {
      edges.Reverse();
    }

    internal int Count => edges.Count;

    internal EmbedderEdge First => edges.Count > 0 ? edges[0] : null;

    internal EmbedderEdge Last => edges.Count > 0 ? edges[edges.Count - 1] : null;

    /// <summary>A cursor from the first edge on.</summary>
    internal EdgeListCursor T2on()
    {
      return new EdgeListCursor(this);
    }

    public override string ToString()
    {
      return "[" + string.Join(", ", edges) + "]";
    }

    /// <summary>Walks the list from the first edge on.</summary>
    internal sealed class EdgeListCursor
    {
      private readonly EmbedderEdgeList list;
      private int index;

      internal EdgeListCursor(EmbedderEdgeList list)
      {
        this.list = list;
      }

      /// <summary>Whether another edge follows.</summary>
      internal bool Q50K()
      {
        return index < list.edges.Count;
      }

      /// <summary>The next edge.</summary>
      internal object NextEdge()
      {
        return list.edges[index++];
      }
    }
  }
}
