using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Free node label candidates: positions that slide along the four sides of the node, outside
  /// it, and the node's center.
  /// </summary>
  internal static class FreeNodeLabelCandidates
  {
    /// <summary>
    /// The candidates for the label: on each side of the node, <paramref name="steps"/> + 1 boxes
    /// spread evenly from one corner to the other and touching the node, then one in the center.
    /// </summary>
    internal static IList<LabelCandidate> fg6b(LayoutGraph graph, Node node, NodeLabel label, int steps)
    {
      NodeLayout layout = node.Layout;
      IOrientedRectangle box = label.Layout;
      double w = box.Width, h = box.Height;
      var result = new List<LabelCandidate>();
      for (int i = 0; i <= steps; i++)
      {
        double t = steps > 0 ? (double) i / steps : 0.5;
        double x = layout.X - w + t * (layout.Width + w);
        double y = layout.Y - h + t * (layout.Height + h);
        // Above and below: the box's top-left runs along the top and bottom sides.
        result.Add(Candidate(x, layout.Y - h, w, h));
        result.Add(Candidate(x, layout.Y + layout.Height, w, h));
        // Left and right.
        result.Add(Candidate(layout.X - w, y, w, h));
        result.Add(Candidate(layout.X + layout.Width, y, w, h));
      }
      result.Add(Candidate(layout.CenterX - w / 2, layout.CenterY - h / 2, w, h));
      return result;
    }

    private static LabelCandidate Candidate(double x, double y, double w, double h)
    {
      // An upright box is anchored at its lower-left corner.
      return new LabelCandidate(new OrientedRectangle(x, y + h, w, h, 0, -1), 1);
    }

    /// <summary>
    /// The candidates of a node label: a fixed label keeps only its current box (weight 1); a
    /// label whose candidates give none gets the free candidates of <see cref="fg6b" />;
    /// otherwise the given candidates are used.
    /// </summary>
    internal static YList<LabelCandidate> gg6K(LayoutGraph graph, Node node, NodeLabel label, NodeLabelCandidates candidates, bool fixedLabel)
    {
      YList<LabelCandidate> result = new YList<LabelCandidate>();
      if (fixedLabel)
      {
        result.Add(new LabelCandidate(label.Layout, 1.0));
      }
      else if (candidates == null || CollectionUtil.IsEmpty<LabelCandidate>(candidates.BuildCandidates(label)))
      {
        result.AddAll((IEnumerable<LabelCandidate>) fg6b(graph, node, label, 4));
      }
      else
      {
        result.AddAll(candidates.BuildCandidates(label));
      }
      return result;
    }
  }
}
