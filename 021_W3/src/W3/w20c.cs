// Missing from the first commit; written from its callers (O2Id, strict mode).
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Layout.Graph;

  /// <summary>
  /// Remembers the edges of the graph before planarization and, once the orthogonal
  /// representation is complete (substructures and parallel routes included), brings the reverse
  /// half of every segment of these edges in step with its shape.
  /// </summary>
  internal sealed class w20c
  {
    private List<Edge> originalEdges;

    public void P20t(LayoutGraph graph)
    {
      originalEdges = new List<Edge>(graph.Edges);
    }

    public void F20F(OrthogonalRepresentation representation)
    {
      if (originalEdges == null)
      {
        return;
      }
      PlanarizationInfo embedding = representation.GetPlanarInformation() as PlanarizationInfo;
      foreach (Edge edge in originalEdges)
      {
        IEnumerable<Edge> segments = embedding != null ? embedding.GetSegments(edge) : new[] { edge };
        foreach (Edge segment in segments)
        {
          if (segment.Graph != null && !representation.IsInsertedEdge(segment) && representation.GetShape(segment) != null)
          {
            representation.UpdateReverseShape(segment);
          }
        }
      }
    }

    public void j20p()
    {
      originalEdges = null;
    }
  }
}
