// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// Helps MWR5 join the members of an edge group at a common junction node: it places the
  /// junction where the members share no points (NWxY), registers each junction node as an
  /// obstacle of the routing partition (kWx1), and forgets them when the joining is done (vWxE).
  /// </summary>
  internal partial class EdgeGroupJunctionHelper
  {
    private readonly zaldaNia.Layout.Router.EdgeRouter edgeRouter;
    private readonly System.Collections.Generic.List<Node> junctions = new System.Collections.Generic.List<Node>();

    internal EdgeGroupJunctionHelper(LayoutGraph graph, LayoutGraphGrouping grouping, zaldaNia.Layout.Router.EdgeRouter edgeRouter)
    {
      this.edgeRouter = edgeRouter;
    }

    /// <summary>
    /// A junction outside the common node, on the side that faces the members' other ends on
    /// average, at least the minimum length (and the node-to-edge distance) away from the node.
    /// </summary>
    internal PointD NWxY(SWMa hyperEdge, LayoutGraph graph, zaldaNia.Layout.Internal.EdgeRoutingData data, double minimumLength)
    {
      Node common = hyperEdge.GetCommonNode();
      RectD bounds = common.Layout.Bounds;
      PointD center = common.Layout.Center;
      double dx = 0, dy = 0;
      foreach (Edge edge in hyperEdge.GetEdges())
      {
        Node other = edge.Opposite(common);
        dx += other.Layout.CenterX - center.X;
        dy += other.Layout.CenterY - center.Y;
      }
      double distance = System.Math.Max(minimumLength, edgeRouter.MinimumNodeToEdgeDistance);
      if (System.Math.Abs(dx) >= System.Math.Abs(dy))
      {
        return new PointD(dx >= 0 ? bounds.X + bounds.Width + distance : bounds.X - distance, center.Y);
      }
      return new PointD(center.X, dy >= 0 ? bounds.Y + bounds.Height + distance : bounds.Y - distance);
    }

    /// <summary>Makes the junction node an obstacle of the partition the path search uses.</summary>
    internal void kWx1(Node junction, ObstaclePartition partition)
    {
      zaldaNia.Layout.Router.RoutingObstacle obstacle = edgeRouter.CurrentPartition.kWSM(junction.Layout.Bounds, junction);
      partition.AddObstacle(obstacle, edgeRouter.CurrentPartition.MWS1());
      junctions.Add(junction);
    }

    /// <summary>Forgets the junction nodes registered for the graph.</summary>
    internal void vWxE(LayoutGraph graph)
    {
      junctions.Clear();
    }
  }
}
