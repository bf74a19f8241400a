// Missing from the first commit; written from its callers (CandidateLabelingBase and ConflictGraphLabelingBase, which run it after the
// core labeling when ReduceLabelOverlaps is set): the post-processing that shifts labels still
// overlapping nodes, edges or other labels to a nearby freer place. Its settings are the number
// of rounds (Kgst), the farthest shift (fgsa), the step between tried shifts (Xgsj) and whether
// node labels (DgsT) and edge labels (Ugsn) may move; overlaps are weighted with the costs that
// the constructor is given.
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace W3
{
  internal sealed class LabelOverlapReducer
  {
    private readonly LabelingCosts costs;
    private int rounds = 1;
    private double maximumShift;
    private double step = 1;
    private bool moveNodeLabels;
    private bool moveEdgeLabels;

    internal LabelOverlapReducer(LabelingCosts costs)
    {
      this.costs = costs;
    }

    internal void Kgst(int value) => rounds = value;

    internal void fgsa(double value) => maximumShift = value;

    internal void Xgsj(double value) => step = value;

    internal void DgsT(bool value) => moveNodeLabels = value;

    internal void Ugsn(bool value) => moveEdgeLabels = value;

    /// <summary>
    /// Moves each label that may be placed (its mapper gives true) to the shift, in one of eight
    /// directions, that lowers its overlap cost the most; stops after a round that moved nothing.
    /// </summary>
    internal void GgsA(LayoutGraph graph, IMapper<NodeLabel, bool> nodeLabels, IMapper<EdgeLabel, bool> edgeLabels)
    {
      var movable = new List<object>();
      if (moveNodeLabels && nodeLabels != null)
      {
        foreach (NodeLabel label in graph.NodeLabels)
        {
          if (nodeLabels[label])
          {
            movable.Add(label);
          }
        }
      }
      if (moveEdgeLabels && edgeLabels != null)
      {
        foreach (EdgeLabel label in graph.EdgeLabels)
        {
          if (edgeLabels[label])
          {
            movable.Add(label);
          }
        }
      }
      for (int round = 0; round < rounds; round++)
      {
        bool moved = false;
        foreach (object label in movable)
        {
          IOrientedRectangle box = label is NodeLabel nodeLabel ? nodeLabel.Layout : ((EdgeLabel) label).Layout;
          double cost = GetOverlapCost(graph, label, box);
          IOrientedRectangle best = null;
          for (double distance = step; cost > 0 && distance <= maximumShift; distance += step)
          {
            for (int dx = -1; dx <= 1; dx++)
            {
              for (int dy = -1; dy <= 1; dy++)
              {
                if (dx == 0 && dy == 0)
                {
                  continue;
                }
                OrientedRectangle shifted = RectangleOps.Translated(box, dx * distance, dy * distance);
                double shiftedCost = GetOverlapCost(graph, label, shifted);
                if (shiftedCost < cost)
                {
                  cost = shiftedCost;
                  best = shifted;
                }
              }
            }
          }
          if (best != null)
          {
            if (label is NodeLabel movedNodeLabel)
            {
              movedNodeLabel.Layout = best;
            }
            else
            {
              ((EdgeLabel) label).Layout = best;
            }
            moved = true;
          }
        }
        if (!moved)
        {
          break;
        }
      }
    }

    // A node label may lie on its own node and an edge label on its own edge.
    private double GetOverlapCost(LayoutGraph graph, object label, IOrientedRectangle box)
    {
      Node ownNode = (label as NodeLabel)?.Owner;
      Edge ownEdge = (label as EdgeLabel)?.Owner;
      // Items whose bounds miss the box's bounds cannot overlap it and are skipped.
      RectD bounds = OrientedRectangleExtensions.GetBounds(box);
      double cost = 0;
      foreach (Node node in graph.Nodes)
      {
        if (node != ownNode && bounds.Intersects(node.Layout.Bounds))
        {
          cost += costs.NodeOverlapCost * LabelOverlapMeasures.GetOverlapArea(box, node.Layout.Bounds);
        }
      }
      foreach (Edge edge in graph.Edges)
      {
        if (edge != ownEdge)
        {
          foreach (LineSegment segment in GraphPathHelpers.GetPathSegments(edge))
          {
            if (bounds.IntersectsLine(segment.FirstEndPoint, segment.SecondEndPoint))
            {
              cost += costs.EdgeOverlapCost * LabelOverlapMeasures.GetLengthInside(box, segment);
            }
          }
        }
      }
      foreach (NodeLabel other in graph.NodeLabels)
      {
        if (other != label && bounds.Intersects(OrientedRectangleExtensions.GetBounds(other.Layout)))
        {
          cost += costs.LabelOverlapCost * LabelOverlapMeasures.GetBoxOverlapArea(box, other.Layout);
        }
      }
      foreach (EdgeLabel other in graph.EdgeLabels)
      {
        if (other != label && bounds.Intersects(OrientedRectangleExtensions.GetBounds(other.Layout)))
        {
          cost += costs.LabelOverlapCost * LabelOverlapMeasures.GetBoxOverlapArea(box, other.Layout);
        }
      }
      return cost;
    }
  }
}
