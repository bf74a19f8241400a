using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
  /// <summary>
  /// Edge label candidates that can place a label box along an edge.
  /// </summary>
  internal interface IEdgeLabelBoxCandidates
  {
    /// <summary>The candidate box nearest to the given box on the edge.</summary>
    OrientedRectangle kNjG(Edge edge, IOrientedRectangle box);

    /// <summary>A candidate box of the given size on the edge.</summary>
    OrientedRectangle jNjQ(Edge edge, ISize size);
  }
}
