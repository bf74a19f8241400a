using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Utils;

namespace W3 {
  internal sealed class vg2I {
    /// <summary>
    /// Replaces edges whose end nodes lie inside super nodes by edges between the representatives.
    /// </summary>
    /// <param name="g">The graph instance to modify.</param>
    public static void Ig2Z(PlanarEmbeddingData g, IMapper<Edge, List<EQJ>> edge2Labels, IMapper<Edge, OrthogonalLayoutEdgeDescriptor> edge2LayoutDescriptor) {
      LayoutGraph lG = g.GetGraph();
      GroupVisitorTree nD = g.GetHierarchy();
      bool ok;
      Edge[] edges = lG.Collect_All_Edges();
      for (int i0 = 0; i0 < edges.Length; i0++) {
        ok = false;
        Edge e = edges[i0];

        Node s = e.Source;
        Node t = e.Target;
        GraphVisitorNode sA = nD.tgdL(s);
        GraphVisitorNode tA = nD.tgdL(t);
        // Only ends inside a super node are moved to its representative; edges with no such end
        // are left untouched.
        if (!sA.nNDE()) {
          s = ((GraphVisitorNode)VisitorTreeUtil.ogdH(sA)).ggdR();
          ok = true;
        }
        if (!tA.nNDE()) {
          t = ((GraphVisitorNode)VisitorTreeUtil.ogdH(tA)).ggdR();
          ok = true;
        }
        if (ok) {
          Edge ee = lG.CreateEdge(s, t, null, RelativePosition.After, null, RelativePosition.After);
          // The new edge inherits the labels and descriptor of the edge it replaces, and that edge
          // is then removed.
          g.MarkInserted(ee);
          g.SetSingleEdge(e, ee);

          if (edge2Labels != null) {
            edge2Labels[ee] = edge2Labels[e];
          }

          if (edge2LayoutDescriptor != null) {
            edge2LayoutDescriptor[ee] = edge2LayoutDescriptor[e];
          }

          lG.Remove(e);
        }
      }
    }

    public static void Fg2s(PlanarEmbeddingData g) {
      Ig2Z(g, null, null);
    }

    /// <summary>
    /// Gathers back label edge subpaths.
    /// </summary>
    public static void gg26(PlanarEmbeddingData graph, YList<Edge> mergedEdges) {
      foreach (Edge origEdge in mergedEdges) {
        YList<Edge> labelPath = graph.GetEdgeChain(origEdge);

        if (labelPath != null) { // there is a label path
          // fix endings
          Edge n1 = labelPath.Last;
          Edge m1 = graph.GetSingleEdge(n1);
          if (m1 != null) {
            kg2B(graph, graph.GetEdgeList(m1), n1.Source, n1.Target);
          }
          n1 = labelPath.First;
          m1 = graph.GetSingleEdge(n1);
          if (m1 != null) {
            kg2B(graph, graph.GetEdgeList(m1), n1.Source, n1.Target);
          }
        } else { // there was no path
          Edge e2 = graph.GetSingleEdge(origEdge);
          if (e2 != null) {
            kg2B(graph, graph.GetEdgeList(e2), origEdge.Source, origEdge.Target);
          }
        }
      }
    }

    /// <summary>
    /// Edges before the first edge leaving s, and from the first edge leaving t onward, are passed
    /// to MarkDeleted. The edges between them are kept. If s never occurs, every edge is passed;
    /// with no list recorded, none is.
    /// </summary>
    private static void kg2B(PlanarEmbeddingData g, YList<Edge> l, Node s, Node t) {
      if (l == null) {
        return;
      }
      ICursor<Edge> cur = l.GetCursor();
      while (cur.Ok && cur.Current.Source != s) {
        g.MarkDeleted(cur.Current);
        cur.Next();
      }
      while (cur.Ok && cur.Current.Source != t) {
        cur.Next();
      }
      while (cur.Ok) {
        g.MarkDeleted(cur.Current);
        cur.Next();
      }
    }
  }
}
