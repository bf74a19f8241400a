// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout
{
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// Replaces every bend of the affected edges by a small dummy node, so that the core layout
  /// treats the bends as fixed points, and joins the pieces back into the original edges after.
  /// </summary>
  public partial class BendSubstitutionStage : ILayoutStage
  {
    private readonly double nodeSize;
    [CanBeNull] private readonly EdgeDataKey<bool> affectedEdgesDataKey;
    /// <summary>
    /// Shared between Prepare and Restore; it is null outside a Prepare/Restore pair, and Restore
    /// resets it to null so a second Restore call does nothing.
    /// </summary>
    private List<Substitution> substitutions;

    /// <param name="nodeSize">Width and height of each dummy node.</param>
    /// <param name="affectedEdgesDataKey">Marks the edges whose bends are replaced; null for all edges.</param>
    public BendSubstitutionStage(double nodeSize, [CanBeNull] EdgeDataKey<bool> affectedEdgesDataKey, [CanBeNull] ILayoutAlgorithm coreLayout = null)
    {
      CoreLayout = coreLayout;
      this.nodeSize = nodeSize;
      this.affectedEdgesDataKey = affectedEdgesDataKey;
    }

    /// <summary>
    /// When set, Restore gives each original edge the route its pieces got (through the dummy
    /// centers); otherwise the edges get their original bends back.
    /// </summary>
    public bool AdoptAffectedEdges { get; set; }

    public ILayoutAlgorithm CoreLayout { get; set; }

    /// <summary>A disabled stage only runs its core layout.</summary>
    public bool Enabled { get; set; } = true;

    public void ApplyLayout(LayoutGraph graph)
    {
      // A disabled stage skips both Prepare and Restore, so the graph keeps its edges and bends as
      // they are.
      if (!Enabled)
      {
        CoreLayout?.ApplyLayout(graph);
        return;
      }
      Prepare(graph);
      // Restore runs in finally so that the dummy nodes and pieces are removed and the original
      // edges are reinserted even when the core layout throws.
      try
      {
        CoreLayout?.ApplyLayout(graph);
      }
      finally
      {
        Restore(graph);
      }
    }

    protected void Prepare([NotNull] LayoutGraph graph)
    {
      substitutions = new List<Substitution>();
      // A null mapper means every edge that has bends is substituted.
      IMapper<Edge, bool> affected = affectedEdgesDataKey != null ? graph.Context.GetItemData(affectedEdgesDataKey) : null;
      // The edge list is copied first because the loop creates pieces and removes edges while
      // iterating.
      foreach (Edge edge in graph.Edges.ToList())
      {
        if (edge.Bends.Count == 0 || (affected != null && !affected[edge]))
        {
          continue;
        }
        var substitution = new Substitution(edge);
        foreach (Bend bend in edge.Bends)
        {
          substitution.OriginalPath.Add(bend.Location);
        }
        PointD sourcePort = edge.SourcePortLocation;
        PointD targetPort = edge.TargetPortLocation;
        Node previous = edge.Source;
        // Each bend gets one dummy and one incoming piece; the piece after the loop reaches the
        // target. For example, bends b0 and b1 give dummies d0 and d1 and the pieces source-d0,
        // d0-d1 and d1-target, so n bends give n dummies and n+1 pieces.
        for (int i = 0; i < substitution.OriginalPath.Count; i++)
        {
          Node dummy = graph.CreateNode();
          dummy.Layout.Size = new SizeD(nodeSize, nodeSize);
          dummy.Layout.Center = substitution.OriginalPath[i];
          substitution.Nodes.Add(dummy);
          Edge piece = graph.CreateEdge(previous, dummy);
          // Only the first piece gets the source port and only the last gets the target port; the
          // ports of the middle pieces are left as the graph created them.
          if (i == 0)
          {
            piece.SourcePortLocation = sourcePort;
          }
          substitution.Pieces.Add(piece);
          previous = dummy;
        }
        Edge last = graph.CreateEdge(previous, edge.Target);
        last.TargetPortLocation = targetPort;
        substitution.Pieces.Add(last);
        substitution.SourcePort = sourcePort;
        substitution.TargetPort = targetPort;
        // The original edge leaves the graph so that the core layout sees only the pieces; the
        // Substitution keeps it for Reinsert.
        graph.Remove(edge);
        substitutions.Add(substitution);
      }
    }

    protected void Restore([NotNull] LayoutGraph graph)
    {
      if (substitutions == null)
      {
        return;
      }
      // Substitutions are undone in reverse order of creation.
      for (int i = substitutions.Count - 1; i >= 0; i--)
      {
        Substitution substitution = substitutions[i];
        var path = new List<PointD>();
        PointD sourcePort = substitution.SourcePort;
        PointD targetPort = substitution.TargetPort;
        if (AdoptAffectedEdges)
        {
          // The route interleaves each piece's bends with the center of the dummy that piece ends
          // at. The last piece has no dummy, because Nodes holds one entry fewer than Pieces. With
          // two dummies the route is: bends of piece 0, center of d0, bends of piece 1, center of
          // d1, bends of piece 2.
          for (int j = 0; j < substitution.Pieces.Count; j++)
          {
            Edge piece = substitution.Pieces[j];
            if (j == 0)
            {
              sourcePort = piece.SourcePortLocation;
            }
            foreach (Bend bend in piece.Bends)
            {
              path.Add(bend.Location);
            }
            if (j < substitution.Nodes.Count)
            {
              path.Add(substitution.Nodes[j].Layout.Center);
            }
            if (j == substitution.Pieces.Count - 1)
            {
              targetPort = piece.TargetPortLocation;
            }
          }
        }
        else
        {
          path.AddRange(substitution.OriginalPath);
        }
        foreach (Edge piece in substitution.Pieces)
        {
          graph.Remove(piece);
        }
        foreach (Node dummy in substitution.Nodes)
        {
          graph.Remove(dummy);
        }
        Edge edge = substitution.Edge;
        // Any bends the reinserted edge holds are removed first, so that the collected path fully
        // replaces them.
        graph.Reinsert(edge);
        foreach (Bend bend in edge.Bends.ToList())
        {
          graph.Remove(bend);
        }
        foreach (PointD p in path)
        {
          graph.AddBend(edge, p.X, p.Y);
        }
        // Without AdoptAffectedEdges these are the port locations stored by Prepare. With it, they
        // come from the first and last pieces after the core layout.
        edge.SourcePortLocation = sourcePort;
        edge.TargetPortLocation = targetPort;
      }
      substitutions = null;
    }

    /// <summary>
    /// Holds the original edge, its bend locations and ports, and the dummies and pieces that
    /// replace it. The Nodes and Pieces lists are in path order, from source to target.
    /// </summary>
    private sealed class Substitution
    {
      internal readonly Edge Edge;
      internal readonly List<PointD> OriginalPath = new List<PointD>();
      internal readonly List<Node> Nodes = new List<Node>();
      internal readonly List<Edge> Pieces = new List<Edge>();
      internal PointD SourcePort;
      internal PointD TargetPort;

      internal Substitution(Edge edge)
      {
        Edge = edge;
      }
    }
  }
}
