/*
 * Sorts edges for routing. Edges whose end-node centers are closer fall into a higher distance
 * class and come first. Within a class, an edge with a higher port weight comes first, and
 * remaining ties go to the shorter edge. The constructor computes each edge's port weight once and
 * stores it for Compare to read.
 */
namespace W3
{
  using System.Collections.Generic;
  using static W3.PortCandidateMatcher;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Router;
  using zaldaNia.Utils;

  internal sealed class FixedPortEdgeComparer : IComparer<Edge>
  {
    private readonly IMapper<Edge, int> edgeWeights;

    public FixedPortEdgeComparer(LayoutGraph graph, PathSearchConfiguration configuration)
    {
      // The constructor sums a weight here for every edge then in the graph. Compare only reads
      // these stored weights, so they reflect the configuration at construction time.
      edgeWeights = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
      foreach (Edge edge in graph.Edges)
      {
        EdgePortCandidateAssignment edgeInfo = configuration.GetPortCandidateInfo(edge);
        IList<CandidateMatch> matches = edgeInfo.KWqe(true);
        IList<CandidateMatch> matches2 = edgeInfo.KWqe(false);
        int weight = GetPortWeight(matches) + GetPortWeight(matches2);
        edgeWeights[edge] = weight;
      }
    }
    /// <summary>
    /// Example: a distance of 50 gives class 3, 500 gives 2, and 1000 or more gives 1. A higher
    /// class means a shorter edge.
    /// </summary>
    private static int GetDistanceClass(double distance)
    {
      if (distance < 100.0)
      {
        return 3;
      }
      if (distance < 1000.0)
      {
        return 2;
      }
      return 1;
    }
    /// <summary>
    /// Returns 0 for a null or empty list, or as soon as any match allows PortSides.Any, even if a
    /// non-fixed match came before it. Otherwise it returns 3 when all matches are fixed and 1 when
    /// any is not. The summed edge weight therefore lies between 0 and 6.
    /// </summary>
    private static int GetPortWeight(IList<CandidateMatch> matches)
    {
      if (matches == null || CollectionUtil.IsNullOrEmpty<CandidateMatch>(matches))
      {
        return 0;
      }
      bool hasWeakMatch = false;
      foreach (CandidateMatch current in matches)
      {
        if (current.Sides() == PortSides.Any)
        {
          return 0;
        }
        if (!current.IsFixed())
        {
          hasWeakMatch = true;
        }
      }
      if (!hasWeakMatch)
      {
        return 3;
      }
      return 1;
    }
    /// <summary>
    /// A negative result puts x first. Example: distances of 50 and 500 give classes 3 and 2, so x
    /// comes first. With equal classes, weights of 6 and 3 also put x first.
    /// </summary>
    public int Compare(Edge x, Edge y)
    {
      double distanceX = zaldaNia.Geometry.PointD.Distance(x.Source.Layout.Center, x.Target.Layout.Center);
      double distanceY = zaldaNia.Geometry.PointD.Distance(y.Source.Layout.Center, y.Target.Layout.Center);
      int classX = GetDistanceClass(distanceX);
      int classY = GetDistanceClass(distanceY);
      if (classX < classY)
      {
        return 1;
      }
      if (classY < classX)
      {
        return -1;
      }
      int weightX = edgeWeights[x];
      int weightY = edgeWeights[y];
      if (weightX < weightY)
      {
        return 1;
      }
      if (weightY < weightX)
      {
        return -1;
      }
      if (distanceX < distanceY)
      {
        return -1;
      }
      if (distanceY < distanceX)
      {
        return 1;
      }
      return 0;
    }
  }
}
