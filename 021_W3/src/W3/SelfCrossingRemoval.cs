// Missing from the first commit; written from its caller (EdgeRouter.ApplyPostProcessing) and the
// keys that LayoutDataKeys names for it: the edge router's post-processing step that cuts the loops
// out of routed paths that cross themselves.
namespace W3
{
  using System.Collections.Generic;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Router;
  using zaldaNia.Utils;

  internal sealed class SelfCrossingRemoval : ILayoutAlgorithm
  {
    /// <summary>The descriptor of each edge; its self-crossing cost decides whether loops are cut.</summary>
    internal static readonly EdgeDataKey<EdgeRouterEdgeDescriptor> vW0s = LayoutDataKeys.SelfCrossingRemovalLayoutDescriptorDataKey;

    /// <summary>Edges that keep their paths as they are.</summary>
    internal static readonly EdgeDataKey<bool> qW06 = LayoutDataKeys.SelfCrossingRemovalIgnoredEdgesDataKey;

    private readonly zaldaNia.Layout.Internal.EdgeRoutingData routingData;

    internal SelfCrossingRemoval(zaldaNia.Layout.Internal.EdgeRoutingData routingData)
    {
      this.routingData = routingData;
    }

    /// <summary>
    /// Cuts every loop out of the paths of the routed edges whose self-crossing cost is positive: where
    /// a segment crosses a later, non-adjacent segment, the path goes straight from the one to the
    /// other through the crossing point. The ports stay where they are.
    /// </summary>
    public void ApplyLayout(LayoutGraph graph)
    {
      IMapper<Edge, EdgeRouterEdgeDescriptor> descriptors = graph.Context.GetItemData(vW0s);
      IMapper<Edge, bool> ignored = graph.Context.GetItemData(qW06);
      foreach (Edge edge in graph.Edges)
      {
        if (ignored != null && ignored[edge] || routingData != null && !routingData.IsHierarchicalEdge(edge))
        {
          continue;
        }
        EdgeRouterEdgeDescriptor descriptor = descriptors?[edge];
        if (descriptor == null || descriptor.EdgeRouterCosts.SelfCrossingCost <= 0)
        {
          continue;
        }
        PointD[] points = GraphPathHelpers.GetPathPoints(edge);
        PointD[] shortened = RemoveLoops(points);
        if (shortened.Length != points.Length)
        {
          GraphPathHelpers.SetPathPoints(edge, shortened);
        }
      }
    }

    private static PointD[] RemoveLoops(PointD[] points)
    {
      var path = new List<PointD>(points);
      bool cut = true;
      while (cut)
      {
        cut = false;
        for (int i = 0; i + 3 < path.Count && !cut; i++)
        {
          var first = new LineSegment(path[i], path[i + 1]);
          // The farthest crossing segment is taken first, so the largest loop goes at once.
          for (int j = path.Count - 2; j >= i + 2 && !cut; j--)
          {
            PointD? crossing = LineSegment.GetIntersection(first, new LineSegment(path[j], path[j + 1]));
            if (crossing != null)
            {
              path.RemoveRange(i + 1, j - i);
              path.Insert(i + 1, crossing.Value);
              cut = true;
            }
          }
        }
      }
      return path.ToArray();
    }
  }
}
