/*
 * Adds a path-search cost when a route enters or leaves the area of a group node that is not tied
 * to the edge's own source or target. Initialize keeps the configuration's grouping.
 * InitializeCurrentPathRequest reads the current edge's group crossing cost and, only when that
 * cost is positive, caches the request's source and target data and the bounds of the combined
 * source and target cells. CalculateStartEntranceCost charges the cost when a route starts, and
 * CalculateAllCosts charges it when a step between two cells gains or loses a group node. A group
 * counts as belonging to an endpoint when its bounds, widened by a tiny tolerance, touch that
 * endpoint's cell; CleanUp drops all cached references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// <see cref="PathSearchExtension"/> that adds costs for crossing the borders of group nodes.
  /// </summary>
  sealed class GroupBorderCrossingExtension : PathSearchExtension
  {
    /// <summary>
    /// Read again for every path request from the current edge's descriptor. A value of zero or
    /// below switches the extension off for that request.
    /// </summary>
    private double groupNodeCrossingCost;

    /// <summary>
    /// Compared by reference with group nodes, so that the group that is itself the source or
    /// target of the request is not charged.
    /// </summary>
    private object sourceData;
    private object targetData;
    /// <summary>
    /// These are only assigned while the extension is enabled. Every cost method returns early when
    /// it is disabled, so the .Value reads in IsInSourceCell and IsInTargetCell do not run without
    /// them.
    /// </summary>
    private RectD? sourceCellBounds;
    private RectD? targetCellBounds;
    private LayoutGraphGrouping grouping;

    private bool enabled;

    protected internal override void CleanUp()
    {
      base.CleanUp();
      sourceData = null;
      targetData = null;
      sourceCellBounds = null;
      targetCellBounds = null;
      grouping = null;
    }

    protected internal override void Initialize(PathSearchConfiguration configuration)
    {
      base.Initialize(configuration);
      grouping = configuration.Grouping;
    }

    // per path request
    protected internal override void InitializeCurrentPathRequest()
    {
      base.InitializeCurrentPathRequest();
      // The cost belongs to the edge, not to the whole run, so it is read here rather than in
      // Initialize.
      groupNodeCrossingCost = Context.CurrentEdgeDescriptor.EdgeRouterCosts.GroupNodeCrossingCost;
      enabled = groupNodeCrossingCost > 0;
      if (enabled)
      {
        PathSearchRequest request = Context.CurrentRequest;
        sourceData = request.Source.Data;
        targetData = request.Target.Data;
        sourceCellBounds = Context.CombinedSourceCell.Bounds;
        targetCellBounds = Context.CombinedTargetCell.Bounds;
      }
    }

    protected internal override double CalculateStartEntranceCost(CellEntrance entrance)
    {
      // Edges for which IsHierarchicalEdge holds never pay a group crossing cost.
      if (!enabled || Configuration.GetLayoutDataProvider().IsHierarchicalEdge(Context.CurrentEdge))
      {
        return 0f;
      }

      double costs = 0;
      // A first entrance without a predecessor has no border behind it, so it costs nothing.
      // Otherwise the cost is added at most once, however many foreign groups the two cells touch.
      if (entrance.PreviousEntrance != null)
      {
        PartitionCell cell = entrance.Cell;
        PartitionCell pCell = entrance.PreviousEntrance.Cell;
        bool cellIntersectGroup = IntersectsForeignGroup(cell);
        if (IntersectsForeignGroup(pCell) | cellIntersectGroup)
        {
          costs += groupNodeCrossingCost;
        }
      }

      return costs;
    }

    internal override void CalculateAllCosts(CellEntrance info1, PartitionCell cell2, OrthogonalInterval[] crossings, EdgeCellInfo[] edgeCellInfos, double[] previousCrossingCost, double[] crossingCost)
    {
      if (!enabled)
      {
        return;
      }
      double crossingCosts = 0;
      // A step costs groupNodeCrossingCost whenever CrossesGroupBorder finds any group entered or
      // left, no matter how many.
      if (CrossesGroupBorder(info1, cell2))
      {
        crossingCosts = groupNodeCrossingCost;
      }

      if (crossingCosts > 0)
      {
        // Every slot of previousCrossingCost gets the same value. When there is no crossing, the
        // array keeps whatever it already held.
        ArrayOps.SetAll(previousCrossingCost, crossingCosts);
      }
    }

    /// <summary>
    /// A group is foreign here when it is neither the source data itself nor touching the combined
    /// source cell. The target is not excluded in this check.
    /// </summary>
    private bool IntersectsForeignGroup(PartitionCell cell)
    {
      foreach (Node node in cell.GetIntersectingNodes())
      {
        if (grouping.IsGroupNode(node) && node != sourceData && !IsInSourceCell(node))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Entering a group, meaning it is in cell2 but not in info1's cell, counts unless that group
    /// touches the target cell. Leaving a group counts only when it touches the target cell, is not
    /// the source data, and is not the target data while also touching the source cell.
    /// </summary>
    private bool CrossesGroupBorder(CellEntrance info1, PartitionCell cell2)
    {
      IList<Node> intersectingNodes = info1.Cell.GetIntersectingNodes();
      IList<Node> intersectingNodes2 = cell2.GetIntersectingNodes();

      ArrayList<Node> newNodes = GetAddedGroupNodes(intersectingNodes, intersectingNodes2);
      if (newNodes != null)
      {
        for (int i = 0; i < newNodes.Size(); i++)
        {
          Node node = newNodes.Get(i);
          if (!IsInTargetCell(node))
          {
            return true;
          }
        }
      }

      ArrayList<Node> removedNodes = GetRemovedGroupNodes(intersectingNodes, intersectingNodes2);
      if (removedNodes != null)
      {
        for (int i = 0; i < removedNodes.Size(); i++)
        {
          Node node = removedNodes.Get(i);
          bool sourceGroup = IsInSourceCell(node);
          bool targetGroup = IsInTargetCell(node);

          if (!(!targetGroup || node == sourceData || (sourceGroup && node == targetData)))
          {
            return true;
          }
        }
      }
      return false;
    }

    private bool IsInTargetCell(Node n)
    {
      return IsInCell(targetCellBounds.Value, n);
    }

    private bool IsInSourceCell(Node n)
    {
      return IsInCell(sourceCellBounds.Value, n);
    }

    private bool IsInCell(RectD a, Node n)
    {
      RectD rect = n.Layout.Bounds;
      // The node bounds grow by 1e-6 on each side, so a node at x = 10 with width 5 is tested as
      // 9.999999 to 15.000001. This lets bounds that miss the cell only through rounding still
      // count as touching it.
      return RectangleOps.OverlapsOrTouches(new RectD(rect.X - 1.0E-06, rect.Y - 1.0E-06, rect.Width + 2.0E-06, rect.Height + 2.0E-06), a);
    }

    /// <summary>
    /// Returns null rather than an empty list when no group node was added, and callers check for
    /// that. The Contains lookups make this quadratic in the number of nodes per cell.
    /// </summary>
    private ArrayList<Node> GetAddedGroupNodes(IList<Node> nodesA, IList<Node> nodesB)
    {
      ArrayList<Node> newNodes = null;
      for (int i = 0; i < nodesB.Count; i++)
      {
        Node node = nodesB[i];
        if (grouping.IsGroupNode(node) && !nodesA.Contains(node))
        {
          if (newNodes == null)
          {
            newNodes = new ArrayList<Node>(nodesB.Count);
          }
          newNodes.Append(node);
        }
      }
      return newNodes;
    }

    /// <summary>
    /// Mirrors GetAddedGroupNodes with the two lists swapped: it collects group nodes of the first
    /// cell that are missing from the second.
    /// </summary>
    private ArrayList<Node> GetRemovedGroupNodes(IList<Node> nodesA, IList<Node> nodesB)
    {
      ArrayList<Node> removedNodes = null;
      for (int i = 0; i < nodesA.Count; i++)
      {
        Node node = nodesA[i];
        if (grouping.IsGroupNode(node) && !nodesB.Contains(node))
        {
          if (removedNodes == null)
          {
            removedNodes = new ArrayList<Node>(nodesA.Count);
          }
          removedNodes.Append(node);
        }
      }
      return removedNodes;
    }
  }
}
