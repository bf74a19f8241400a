/*
 * Keeps a MirrorTree of a GroupVisitorTree whose nodes come from oNDN as BundleGroupTreeNode, and
 * moves edges between super-node levels. Xg2r replaces each edge whose end descriptors fail AgdT
 * with an edge between the ggdR nodes of the pair from Vgdv, recording the original; qg2G restores
 * the originals. fg2M assigns each edge to the tree node of its ends' shared JNDm and throws on a
 * mismatch, so Xg2r must come first. sg2e hands the mirror back with HgdD and disposes the edge
 * map, so it must be the last call.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
  internal class SuperNodeEdgeConnector : IVisitorNodeCreator, IVisitorTree {
    protected LayoutGraph qg2D;
    protected GroupVisitorTree og2j;
    protected MirrorTree ig2w;
    /// <summary>
    /// Maps each replacement edge from Xg2r to the edge it stands for; it lives until sg2e disposes
    /// it.
    /// </summary>
    private readonly IMapper<Edge, Edge> originalEdges;
    private readonly YList<Edge> replacementEdges;

    public SuperNodeEdgeConnector(LayoutGraph g, GroupVisitorTree lg) {
      qg2D = g;
      og2j = lg;
      ig2w = og2j.Ngdi();
      replacementEdges = new YList<Edge>();
      originalEdges = qg2D.CreateEdgeDataMap<Edge>();

      // The constructor registers this object with the mirror tree once; fg2M does so again before
      // assigning edges.
      fg2R();

    }

    public void fg2R() {
      ig2w.lgWW(this);
    }
    public void sg2e() {
      og2j.HgdD(ig2w);
      qg2D.DisposeDataMap<Edge>(originalEdges);
    }

    public IVisitorNode oNDN() {
      return new BundleGroupTreeNode();
    }

    public IVisitorNode ONDL() {
      return ig2w.ONDL();
    }

    /// <summary>
    /// Assigns every edge to the descriptor of the super node that holds both of its end nodes.
    /// </summary>
    public void fg2M() {
      fg2R();
      Edge e;
      foreach (Edge edge in qg2D.Edges) {
        e = edge;
        GraphVisitorNode sourceNodeDescriptors = og2j.tgdL(edge.Source);
        GraphVisitorNode targetNodeDescriptors = og2j.tgdL(edge.Target);

        // An edge whose ends still have different JNDm nodes means Xg2r has not replaced it.
        if (sourceNodeDescriptors.JNDm() != targetNodeDescriptors.JNDm()) {
          throw new Exception("Replace edges by their representatives!");
        }

        ((BundleGroupTreeNode) ig2w.xgWg((VisitorNode) sourceNodeDescriptors.JNDm())).igWR(e);
      }
    }

    /// <summary>
    /// Create adjacency hulls for a specific super node.
    /// </summary>
    public void ig2x(GraphVisitorNode v) {
      ((BundleGroupTreeNode) ig2w.xgWg(v)).PgWM(qg2D);
    }

    /// <summary>
    /// Removes the adjacency hulls for a specific super node.
    /// </summary>
    public void Jg28(GraphVisitorNode v) {
      ((BundleGroupTreeNode) ig2w.xgWg(v)).lgWx(qg2D);
    }

    /// <summary>
    /// Create adjacency hulls for all super nodes.
    /// </summary>
    public void Mg2P() {
      // Nodes for which nNDE is true are skipped by the visitor; ig2x applies the same call to one
      // node without that check.
      VisitorTreeTraversal.Visit(new e5z3(this), ig2w);
    }

    /// <summary>
    /// Removes the adjacency hulls for all super nodes.
    /// </summary>
    public void Hg2O() {
      VisitorTreeTraversal.Visit(new j5z1(this), ig2w);
    }

    public void Xg2r() {
      GraphVisitorNode lv1;
      GraphVisitorNode lv2;
      GraphVisitorNode RingQueue = null;
      GraphVisitorNode lg2 = null;
      // The loop iterates over a copy because it creates and removes edges.
      foreach (Edge edge in new List<Edge>(qg2D.Edges)) {
        lv1 = og2j.tgdL(edge.Source);
        lv2 = og2j.tgdL(edge.Target);
        if (!VisitorTreeUtil.AgdT(lv1, lv2)) {

          IVisitorNode[] hF = VisitorTreeUtil.Vgdv(lv1, lv2);
          RingQueue = (GraphVisitorNode) hF[0];
          lg2 = (GraphVisitorNode) hF[1];

          // The replacement edge is appended after the existing edges at both end nodes, then
          // recorded before the original is removed.
          Edge e = qg2D.CreateEdge(RingQueue.ggdR(), lg2.ggdR(), null, RelativePosition.After, null, RelativePosition.After);
          Mg2i().Add(e);
          originalEdges[e] = edge;
          qg2D.Remove(edge);
        }
      }
    }

    public void qg2G() {
      foreach (Edge newEdge in Mg2i()) {
        // The original edge is reinserted before its replacement is removed; the replacement list
        // itself is left as it is.
        qg2D.Reinsert(originalEdges[newEdge]);
        qg2D.Remove(newEdge);
      }
    }

    public YList<Edge> Mg2i() {
      return replacementEdges;
    }

    public Edge qg2Q(Edge neE) {
      return originalEdges[neE];
    }

    public sealed class e5z3 : ITreeNodeVisitor {
      private readonly SuperNodeEdgeConnector owner;

      public void jNDY(IVisitorNode node) {
        // Nodes for which nNDE is true get no call, matching the check in j5z1.
        if (node.nNDE()) {
          return;
        }
        ((BundleGroupTreeNode) node).PgWM(owner.qg2D);
      }

      internal e5z3(SuperNodeEdgeConnector owner) {
        this.owner = owner;
      }
    }

    public sealed class j5z1 : ITreeNodeVisitor {
      private readonly SuperNodeEdgeConnector owner;

      public void jNDY(IVisitorNode node) {
        if (node.nNDE()) {
          return;
        }
        ((BundleGroupTreeNode) node).lgWx(owner.qg2D);
      }

      internal j5z1(SuperNodeEdgeConnector owner) {
        this.owner = owner;
      }
    }
  }
}
