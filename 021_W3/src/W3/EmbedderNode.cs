// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;

  internal abstract partial class EmbedderNode
  {
    internal abstract int GetNumber();
    internal abstract string FNSG();
    internal abstract EmbedderGraphNode ONSS();
    internal virtual bool VNSi() { return default; }

    /// <summary>The node's embedding edges in order; the first and the last one lie on the outer face.</summary>
    internal EmbedderEdgeList U2o3 = new EmbedderEdgeList();

    internal EmbedderEdgeList x2od()
    {
      return U2o3;
    }

    /// <summary>The outer edge at the given end of the list (0 the first, otherwise the last).</summary>
    internal EmbedderEdge G2o7(int side)
    {
      return side == 0 ? U2o3.First : U2o3.Last;
    }

    /// <summary>The end of the list that holds the edge; the given side when the edge is at both.</summary>
    internal int G2oX(EmbedderEdge edge, int side)
    {
      if (U2o3.First == edge && U2o3.Last == edge)
      {
        return side;
      }
      return U2o3.First == edge ? 0 : 1;
    }

    /// <summary>Adds the edge at the front of the list.</summary>
    internal void s2oL(EmbedderEdge edge)
    {
      U2o3.AddFirst(edge);
    }

    /// <summary>Adds the edge at the end of the list.</summary>
    internal void J2oN(EmbedderEdge edge)
    {
      U2o3.K2oH(edge);
    }

    internal void b2oE(EmbedderEdge edge)
    {
      U2o3.Remove(edge);
    }

    /// <summary>Whether the node has two different outer edges.</summary>
    internal bool s2oy()
    {
      return U2o3.First != U2o3.Last;
    }

    /// <summary>The first outer edge.</summary>
    internal EmbedderEdge h2o2()
    {
      return U2o3.First;
    }

    /// <summary>The other outer edge than the given one.</summary>
    internal EmbedderEdge x2oW(EmbedderEdge edge)
    {
      return U2o3.First == edge ? U2o3.Last : U2o3.First;
    }

    /// <summary>The edge held back while the node's outer edges are merged; none is kept.</summary>
    internal EmbedderEdge P2o5()
    {
      return null;
    }
  }
}
