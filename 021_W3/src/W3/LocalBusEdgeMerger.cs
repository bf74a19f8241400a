// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Moves the local bus edges of a bundle onto an outer bus edge inside the planar embedding:
  /// each local bus edge is split at a new local bus node, and the outer bus edge is laid as a path
  /// through these nodes, one face at a time, next to the previous path.
  /// </summary>
  internal partial class LocalBusEdgeMerger
  {
    private readonly PlanarizationInfo embedding;

    public LocalBusEdgeMerger(PlanarizationInfo embedding)
    {
      this.embedding = embedding;
    }

    /// <summary>
    /// Lays the outer bus edge from its source to its target as a path that crosses the given
    /// local bus edges in list order. The path starts right after the reverse of oldFirst (an edge
    /// ending at the source) and ends right after the reverse of oldLast (an edge ending at the
    /// target). The outer bus edge stays out of the graph; the path is recorded as its segments.
    /// Returns the path edges from source to target; their inner nodes are local bus nodes.
    /// </summary>
    public YList<Edge> P2eQ(YList<Edge> targets, Edge oldFirst, Edge oldLast, Edge outerBusEdge)
    {
      LayoutGraph graph = embedding.GetGraph();
      YList<Edge> path = new YList<Edge>();
      YList<Node> busNodes = new YList<Node>();
      Node previous = outerBusEdge.Source;
      Edge start = oldFirst;
      foreach (Edge target in targets)
      {
        Face face = embedding.GetFace(start);
        Node busNode = embedding.SubdivideEdge(target, 1).First.Target;
        // Of the two halves ending at the new node, the one on the current face closes the
        // path edge; the other one opens the next face.
        Edge stop = null;
        Edge next = null;
        foreach (Edge inEdge in busNode.InEdges)
        {
          if (embedding.GetFace(inEdge) == face)
          {
            stop = inEdge;
          }
          else
          {
            next = inEdge;
          }
        }
        Edge edge = graph.CreateEdge(previous, busNode);
        embedding.SplitFace(face, edge, start, stop);
        path.Add(edge);
        busNodes.Add(busNode);
        previous = busNode;
        start = next;
      }
      Edge lastEdge = graph.CreateEdge(previous, outerBusEdge.Target);
      embedding.SplitFace(embedding.GetFace(start), lastEdge, start, oldLast);
      path.Add(lastEdge);
      // The new nodes are ends of local bus edges, not crossings.
      foreach (Node busNode in busNodes)
      {
        embedding.MarkNormal(busNode);
      }
      embedding.UpdateRecoveryInfo(outerBusEdge, new YList<Edge>(path), u2en.u2eK);
      return path;
    }
  }
}
