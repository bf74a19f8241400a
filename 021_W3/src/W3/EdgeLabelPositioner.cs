// Missing from the first commit: the positioner the orthogonal layout core (OrthogonalLayoutCore)
// calls for edge labels when the whole graph was laid out as a tree. Written from that caller.
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace W3
{
  /// <summary>
  /// Puts an edge label's box where its preferred placement asks for: at the source, the center or
  /// the target of the edge path, left of it, right of it or on it.
  /// </summary>
  internal sealed class EdgeLabelPositioner
  {
    private const double DefaultDistance = 2.0;

    internal void Position(LayoutGraph graph, EQJ label)
    {
      Edge edge = ((EdgeLabel) label.WQU()).Owner;
      EdgeLabelPreferredPlacement placement = label.pQF;
      double distance = placement.DistanceToEdge < 0 ? DefaultDistance : placement.DistanceToEdge;
      var placer = new EdgeLabelBoxPlacer(placement.IsRelativeToEdgeFlow(),
        placement.AngleReference == LabelAngleReferences.RelativeToEdgeFlow, false, placement.Angle, distance);
      label.DQa = placer.GetLabelBox(new SizeD(label.Width, label.Height), edge.auxData, edge.Source.Layout,
        edge.Target.Layout, GetPosition(placement));
    }

    private static DiscreteEdgeLabelPositions GetPosition(EdgeLabelPreferredPlacement placement)
    {
      // One position is chosen in the order center, source, target along the edge, and on edge,
      // left, right across it.
      int along = placement.AllowsCenter() ? 1 : placement.AllowsSource() ? 0 : 2;
      if (placement.AllowsOnEdge())
      {
        return along == 0 ? DiscreteEdgeLabelPositions.SourceCenter
          : along == 1 ? DiscreteEdgeLabelPositions.Center : DiscreteEdgeLabelPositions.TargetCenter;
      }
      if (placement.AllowsLeftOfEdge())
      {
        return along == 0 ? DiscreteEdgeLabelPositions.SourceHead
          : along == 1 ? DiscreteEdgeLabelPositions.Head : DiscreteEdgeLabelPositions.TargetHead;
      }
      return along == 0 ? DiscreteEdgeLabelPositions.SourceTail
        : along == 1 ? DiscreteEdgeLabelPositions.Tail : DiscreteEdgeLabelPositions.TargetTail;
    }
  }
}
