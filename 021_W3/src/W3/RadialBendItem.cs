// Missing from the first commit; written from its callers.
namespace W3
{
  using System;
  using zaldaNia.Layout.Graph;

  /// <summary>A bend of an edge that crosses a circle between its end nodes' circles.</summary>
  internal partial class RadialBendItem : RadialItem
  {
    private readonly Edge edge;

    internal RadialBendItem(int circle, int position, Edge edge) : base(circle, position)
    {
      this.edge = edge;
    }

    /// <summary>The edge the bend belongs to.</summary>
    internal Edge gWsj() => edge;

    private double preferredAngle;

    /// <summary>The angle the bend would take on a straight line between its edge's end items.</summary>
    internal double kWsw() => preferredAngle;

    /// <summary>
    /// Computes <see cref="kWsw"/>: the end items' angles interpolated by the radii of the circles,
    /// so the bends of one edge run evenly from its upper to its lower end.
    /// </summary>
    internal void OWsJ(RadialCircle[] layers)
    {
      RadialItem upper = parentItem;
      while (upper is RadialBendItem)
      {
        upper = upper.parentItem;
      }
      RadialItem lower = this;
      while (lower is RadialBendItem)
      {
        RadialItem next = lower.children.Count > 0 ? lower.children.First : lower.linked.Count > 0 ? lower.linked.First : null;
        if (next == null)
        {
          break;
        }
        lower = next;
      }
      if (upper == null || lower is RadialBendItem)
      {
        preferredAngle = upper != null ? upper.GetMiddleAngle() : GetMiddleAngle();
        return;
      }
      double upperRadius = layers[upper.layerIndex].GetRadius();
      double lowerRadius = layers[lower.layerIndex].GetRadius();
      double ratio = lowerRadius > upperRadius ? (layers[layerIndex].GetRadius() - upperRadius) / (lowerRadius - upperRadius) : 0.5;
      double difference = lower.GetMiddleAngle() - upper.GetMiddleAngle();
      difference -= 2 * Math.PI * Math.Round(difference / (2 * Math.PI));
      double angle = (upper.GetMiddleAngle() + difference * ratio) % (2 * Math.PI);
      preferredAngle = angle < 0 ? angle + 2 * Math.PI : angle;
    }
  }
}
