using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace W3
{
  /// <summary>
  /// Edge label candidates at a set of discrete positions near the source, in the middle and near
  /// the target of the edge, each on the path or on one of its sides.
  /// </summary>
  internal class DiscreteEdgeLabelCandidates : EdgeLabelCandidates, IEdgeLabelBoxCandidates
  {
    private readonly DiscreteEdgeLabelPositions positions;
    private double angle;
    private bool sideRelativeToEdgeFlow;
    private bool angleRelativeToEdgeFlow = true;
    private double weight = 1.0;

    internal DiscreteEdgeLabelCandidates(DiscreteEdgeLabelPositions positions)
    {
      this.positions = positions;
    }

    /// <summary>The distance between a label and the edge.</summary>
    public double Distance { get; set; } = 2.0;

    /// <summary>Sets the label's angle.</summary>
    internal void igVK(double value) => angle = value;

    /// <summary>Sets whether head and tail sides follow the edge's direction.</summary>
    internal void kgVG(bool value) => sideRelativeToEdgeFlow = value;

    /// <summary>Sets whether the angle is measured against the edge's segment.</summary>
    internal void rgVS(bool value) => angleRelativeToEdgeFlow = value;

    /// <summary>Sets the weight of the candidates.</summary>
    internal void CgVw(double value) => weight = value;

    public override IEnumerable<LabelCandidate> BuildCandidates(EdgeLabel label)
    {
      var result = new List<LabelCandidate>();
      foreach (OrientedRectangle box in GetBoxes(label.Owner, new SizeD(label.Width, label.Height)))
      {
        result.Add(new LabelCandidate(box, weight));
      }
      return result;
    }

    /// <summary>The candidate box whose center lies nearest to the center of the given box.</summary>
    public OrientedRectangle kNjG(Edge edge, IOrientedRectangle box)
    {
      PointD center = box.GetCenter();
      OrientedRectangle best = null;
      double bestDistance = double.PositiveInfinity;
      foreach (OrientedRectangle candidate in GetBoxes(edge, box.GetSize()))
      {
        double distance = PointD.Distance(center, candidate.GetCenter());
        if (distance < bestDistance)
        {
          bestDistance = distance;
          best = candidate;
        }
      }
      return best ?? new OrientedRectangle(box);
    }

    /// <summary>The box of the first of this model's positions.</summary>
    public OrientedRectangle jNjQ(Edge edge, ISize size)
    {
      foreach (OrientedRectangle candidate in GetBoxes(edge, new SizeD(size.Width, size.Height)))
      {
        return candidate;
      }
      return null;
    }

    private List<OrientedRectangle> GetBoxes(Edge edge, SizeD size)
    {
      var placer = new EdgeLabelBoxPlacer(sideRelativeToEdgeFlow, angleRelativeToEdgeFlow, angleRelativeToEdgeFlow, angle, Distance);
      var result = new List<OrientedRectangle>();
      foreach (DiscreteEdgeLabelPositions position in Enum.GetValues(typeof(DiscreteEdgeLabelPositions)))
      {
        // Only the single positions are placed; the combined values only name sets of them.
        int bits = (int) position;
        if (bits == 0 || (bits & (bits - 1)) != 0 || (positions & position) == 0)
        {
          continue;
        }
        result.Add(placer.GetLabelBox(size, edge.auxData, edge.Source.Layout, edge.Target.Layout, position));
      }
      return result;
    }
  }
}
