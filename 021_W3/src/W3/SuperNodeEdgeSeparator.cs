using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
  /// <summary>
  /// Separates the edges of a graph into inner edges and the outer edges
  /// that connect the components around the super nodes of a decomposition.
  /// </summary>
  internal sealed class SuperNodeEdgeSeparator {
    private readonly LayoutGraph graph;
    private readonly GroupVisitorTree decomposition;
    private readonly SuperNodeEdgeConnector nodeHelper;
    private readonly YList<Edge> innerEdges;
    private readonly YList<Edge> outerEdgeList;

    public SuperNodeEdgeSeparator(LayoutGraph lg, GroupVisitorTree lv) {
      graph = lg;
      decomposition = lv;
      nodeHelper = new SuperNodeEdgeConnector(graph, decomposition);
      outerEdgeList = new YList<Edge>();
      innerEdges = new YList<Edge>();
    }

    public void Ng2b() {
      nodeHelper.sg2e();
    }

    public YList<Edge> ag2t() {
      return innerEdges;
    }

    public YList<Edge> cg2k() {
      return outerEdgeList;
    }

    /// <summary>
    /// Calculates the edges of the graph that are not outer edges.
    /// </summary>
    /// <param name="g">The graph to be transformed.</param>
    /// <param name="dp2">The decomposition of the graph.</param>
    /// <returns>A list of all edges of the graph that are not outer edges.</returns>
    public static YList<Edge> Mg2a(LayoutGraph g, GroupVisitorTree dp2) {
      var ff = new SuperNodeEdgeSeparator(g, dp2);
      ff.sg29();
      ff.Ng2b();
      return ff.ag2t();
    }

    public void sg29() {
      cg2k().Clear();
      ag2t().Clear();
      ag2t().AddAll(graph.Edges);

      // Crossing edges are replaced before fg2M, which throws on edges whose ends lie under
      // different parents.
      nodeHelper.Xg2r();
      nodeHelper.fg2M();
      CollectOuterEdges();

      // Walks backward so that originals appended at the end are not visited again. Each
      // replacement edge found is swapped for the edge it stands for.
      ICursor<Edge> outerEdges = cg2k().GetCursor();
      outerEdges.ToLast();

      while (outerEdges.Ok) {
        Edge o1 = outerEdges.Current;
        Edge o2 = nodeHelper.qg2Q(o1);
        if (o2 != null) {
          cg2k().AddLast(o2);
          cg2k().Remove(o1);
        }
        outerEdges.Previous();
      }

      // The inner edges are every edge minus the outer ones; qg2G then puts the original edges
      // back into the graph.
      ag2t().RemoveAll(this.cg2k());

      nodeHelper.qg2G();
    }

    private void CollectOuterEdges() {
      nodeHelper.Mg2P();
      VisitorTreeTraversal.Visit(new OuterEdgeCollector(this), nodeHelper);
      nodeHelper.Hg2O();
    }

    private sealed class OuterEdgeCollector : ITreeNodeVisitor {
      internal BundleGroupTreeNode descriptor;
      internal YList<Edge> componentEdges;
      private readonly SuperNodeEdgeSeparator owner;
      public void jNDY(IVisitorNode v) {
        descriptor = (BundleGroupTreeNode) v;
        if (descriptor.nNDE()) {
          return;
        }

        // The hulls of one super node are removed only while its edges are collected, then
        // rebuilt, so each node sees the others still hulled.
        descriptor.lgWx(owner.graph);
        componentEdges = SpanningTrees.SpanningTree(owner.graph);
        owner.cg2k().AddAll(componentEdges.GetCursor());
        descriptor.PgWM(owner.graph);
      }

      internal OuterEdgeCollector(SuperNodeEdgeSeparator a) {
        owner = a;
      }
    }
  }
}
