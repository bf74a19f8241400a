using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout {
  /// <summary>
  /// Layout stage that places nodes at the barycenters of their neighbors.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The nodes for which <see cref="AffectedNodesDataKey"/> is mapped to <see langword="true"/> are hidden while
  /// the core layout runs. Afterwards, they are placed at the barycenters of their neighbors, restricted to the
  /// bounds of their parent group node if grouping is considered.
  /// </para>
  /// <para>
  /// Optionally, the pre-layout node sizes can be restored using <see cref="AffectedNodesSizeDataKey"/>.
  /// </para>
  /// </remarks>
  public class PlaceNodesAtBarycenterStage : LayoutStageBase {
    private bool _resetPorts;
    private bool _removeBends = true;
    private bool _considerGrouping = true;

    /// <summary>
    /// Creates a new PlaceNodesAtBarycenter stage.
    /// The specified <paramref name="coreLayout"/> is run by the PlaceNodesAtBarycenterStage.
    /// </summary>
    public PlaceNodesAtBarycenterStage([CanBeNull] ILayoutAlgorithm coreLayout = null)
      : base(coreLayout) {
    }

    /// <summary>
    /// Gets or sets a value that indicates whether the bends of edges adjacent to the moved nodes
    /// should be removed.
    /// </summary>
    public bool RemoveBends {
      get { return _removeBends; }
      set { _removeBends = value; }
    }

    /// <summary>
    /// Gets or sets a value that indicates whether to reset node ports of edges adjacent to the moved nodes.
    /// </summary>
    public bool ResetPorts {
      get { return _resetPorts; }
      set { _resetPorts = value; }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to consider graph grouping.
    /// </summary>
    public bool ConsiderGrouping {
      get { return _considerGrouping; }
      set { _considerGrouping = value; }
    }

    /// <summary>
    /// The dp key for an <see cref="bool"/> value indicating whether a node should be moved to the
    /// barycenter of its neighbors.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<bool> AffectedNodesDataKey = W3.LayoutDataKeys.BarycenterAffectedNodesDataKey;
    /// <summary>
    /// The dp key to restore node sizes if set.
    /// </summary>
    [NotNull]
    public static readonly NodeDataKey<ISize> AffectedNodesSizeDataKey = W3.LayoutDataKeys.BarycenterAffectedNodesSizeDataKey;

    /// <summary>
    /// Runs the <see cref="CoreLayout"/> to obtain a valid layout and then moves all nodes that have been
    /// registered for calculation of their barycenter to the position calculated by the barycenters of their
    /// neighbors.
    /// </summary>
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) {
      // Without affected-node data the stage only runs the core layout and leaves every node, bend
      // and port as the core layout set it.
      IMapper<Node, bool> calcBarycenter = graph.Context.GetItemData(AffectedNodesDataKey);
      if (calcBarycenter == null) {
        ApplyCoreLayout(graph);
        return;
      }

      // Hidden nodes are invisible to the core layout, so it arranges the rest of the graph as if
      // they did not exist; all are restored by UnhideAll below.
      LayoutGraphHider hider = new LayoutGraphHider(graph);

      YList<Node> nodesToBeHidden = new YList<Node>();
      foreach (Node node in graph.Nodes) {
        if (calcBarycenter[node]) {
          nodesToBeHidden.Add(node);
          hider.Hide(node);
        }
      }

      ApplyCoreLayout(graph);
      // Bounds are taken before unhiding, so the fallback point is the top-left corner of the
      // laid-out visible nodes only. For example, visible nodes spanning (10,20) to (300,400) give
      // the fallback (10,20).
      RectD nodeBounds = W3.LayoutGraphUtil.GetNodeBounds(graph.Nodes);
      PointD barycenterInfTop = new PointD(nodeBounds.X, nodeBounds.Y);

      // Sizes can only be restored and centers set after unhiding, because hidden nodes are not
      // part of the graph.
      hider.UnhideAll();

      IMapper<Node, ISize> nodeSizes = graph.Context.GetItemData(AffectedNodesSizeDataKey);
      if (nodeSizes != null) {
        foreach (var node in nodesToBeHidden) {
          var size = nodeSizes[node];
          // A null size keeps the node's current size.
          if (size != null) {
            node.Layout.SetSize(size.Width, size.Height);
          }
        }
      }

      // A flat graph has no groups, so no group view is built and no node is clamped to a group.
      LayoutGraphGrouping groupView = ConsiderGrouping && !LayoutGraphHelper.IsFlat(graph)
          ? LayoutGraphGrouping.CreateReadOnlyView(graph)
          : null;
      // Group nodes are centered first, children before parents, so the clamping below and the
      // barycenters of the non-group nodes see their final positions.
      if (groupView != null) {
        // Set node centers regardless of chained dependencies.
        SetGroupNodeCenterForGroup(groupView.Root, groupView, new Partial.GroupBoundaryEdges(groupView), calcBarycenter, barycenterInfTop);
        // update group nodes
        UpdateGroupNodeGeometries(groupView, calcBarycenter);
      }

      // The priority is the node count minus the number of fixed neighbors, so nodes with more
      // fixed neighbors come out first if the queue removes the smallest priority. For example,
      // with 10 nodes, a node with 3 fixed neighbors gets 7 and one with none gets 10.
      int upperBound = graph.Nodes.Count;
      NodePriorityQueue queue = new NodePriorityQueue(graph);
      foreach (Node node in nodesToBeHidden) {
        // Affected group nodes already have their centers from the group pass and are not queued
        // again.
        if (groupView == null || !groupView.IsGroupNode(node)) {
          int fixedNeighborCount = 0;
          foreach (Node neighbor in node.Neighbors) {
            if (!calcBarycenter[neighbor]) {
              fixedNeighborCount++;
            }
          }
          queue.Add(node, upperBound - fixedNeighborCount);
        }
      }

      while (!queue.Empty) {
        Node node = queue.RemoveMin();
        PointD? barycenter = GetBarycenter(node, queue, groupView);
        // A node with no placed neighbor and no parent group falls back to the top-left corner of
        // the core layout.
        PointD newPos = barycenter ?? barycenterInfTop;
        node.Layout.SetCenter(newPos.X, newPos.Y);
        foreach (Node neighbor in node.Neighbors) {
          // Each placed node counts as one more fixed neighbor for the unplaced nodes around it,
          // so their priority drops by one.
          if (queue.Contains(neighbor) && calcBarycenter[neighbor]) {
            queue.ChangePriority(neighbor, queue.GetPriority(neighbor) - 1);
          }
        }
      }

      if (RemoveBends) {
        foreach (Edge edge in graph.Edges) {
          // Only edges touching a moved node are reset; their old bends would not fit the new
          // positions. ResetPorts decides whether their ports are reset as well.
          if (calcBarycenter[edge.Source] || calcBarycenter[edge.Target]) {
            edge.ResetPath(ResetPorts);
          }
        }
      }
    }

    /// <summary>
    /// Computes the barycenter of the neighbors of <paramref name="node"/> restricted by the bounds of its parent
    /// group node.
    /// </summary>
    /// <param name="node">The node whose neighbors barycenter should be calculated.</param>
    /// <param name="nodesToBeLayedOut">The nodes that have not been placed yet.</param>
    /// <param name="groupView">The optional grouping information.</param>
    /// <returns>The barycenter or <see langword="null"/> if node has no placed neighbor and no parent group node.</returns>
    private static PointD? GetBarycenter(Node node, NodePriorityQueue nodesToBeLayedOut,
        LayoutGraphGrouping groupView) {
      double sumX = 0;
      double sumY = 0;
      int divisor = 0;
      foreach (Node neighbor in node.Neighbors) {
        // Calculate the barycenter of node's neighbors but ignoring 
        // neighbors that have not been placed yet
        if (!nodesToBeLayedOut.Contains(neighbor)) {
          divisor++;
          sumX += neighbor.Layout.CenterX;
          sumY += neighbor.Layout.CenterY;
        }
      }
      // A null result means no placed neighbor, which is different from a barycenter at (0,0).
      PointD? barycenter = divisor == 0 ? null : (PointD?) new PointD(sumX / divisor, sumY / divisor);

      // The barycenter is also restricted by the group node that contains the node.
      Node cluster = groupView == null ? null : groupView.GetParent(node);
      return cluster != null 
          ? GetBarycenterRestrictedByCluster(barycenter, GetClusterLayout(cluster.Layout.Bounds, new SizeD(node.Layout.Width, node.Layout.Height))) 
          : barycenter;
    }

    /// <summary>
    /// Computes the area inside the given <paramref name="bounds"/> in which the center of a node with the given size
    /// can be placed.
    /// </summary>
    private static RectD GetClusterLayout(RectD bounds, SizeD nodeSize) {
      // The area left for the center shrinks by the node size so the whole node fits. It is
      // clamped at zero, so a node larger than its group is centered in it. For example, group
      // bounds (0,0,100,60) and node size 40x20 give the area (20,10,60,40).
      double width = Math.Max(0, bounds.Width - nodeSize.Width);
      double height = Math.Max(0, bounds.Height - nodeSize.Height);
      double centerX = bounds.X + bounds.Width * 0.5;
      double centerY = bounds.Y + bounds.Height * 0.5;

      return new RectD(centerX - width * 0.5, centerY - height * 0.5, width, height);
    }

    /// <summary>
    /// Restricts a point to lie inside a given area.
    /// </summary>
    /// <param name="barycenter">The point whose position will be restricted.</param>
    /// <param name="clusterLayout">The chosen area.</param>
    /// <returns>The restricted point.</returns> 
    private static PointD? GetBarycenterRestrictedByCluster(PointD? barycenter, RectD? clusterLayout) {
      if (clusterLayout == null) {
        return barycenter;
      }

      var clusterBounds = clusterLayout.Value;
      // With no barycenter the node goes to the middle of the allowed area.
      if (barycenter == null) {
        //take middle of cluster
        return new PointD(clusterBounds.X + clusterBounds.Width * .5, clusterBounds.Y + clusterBounds.Height * .5);
      }
      else {
        var barycenterPoint = barycenter.Value;
        double yInside;
        // Each axis is clamped to the edges of the area on its own, so a point outside moves to
        // the nearest point of the rectangle.
        if (barycenterPoint.Y < clusterBounds.Y) {
          yInside = clusterBounds.Y;
        } else if (barycenterPoint.Y > clusterBounds.Y + clusterBounds.Height) {
          yInside = clusterBounds.Y + clusterBounds.Height;
        } else {
          yInside = barycenterPoint.Y;
        }

        double xInside;
        if (barycenterPoint.X < clusterBounds.X) {
          xInside = clusterBounds.X;
        } else if (barycenterPoint.X > clusterBounds.X + clusterBounds.Width) {
          xInside = clusterBounds.X + clusterBounds.Width;
        } else {
          xInside = barycenterPoint.X;
        }

        //restrict barycenter by cluster
        return new PointD(xInside, yInside);
      }
    }

    /// <summary>
    /// Recursively sets the center of each affected group node to the mean of its fixed members and
    /// fixed outside neighbors. Returns the count of points that went into the mean, so the parent
    /// can weight the child's center by that count. A null group is treated as the root and is
    /// never moved itself.
    /// </summary>
    private static int SetGroupNodeCenterForGroup(Node group,
                                                  LayoutGraphGrouping groupView,
                                                  Partial.GroupBoundaryEdges interEdges,
                                                  IMapper<Node, bool> movableNode,
                                                  PointD fallback) {
      double centerXOfGroup = 0.0;
      double centerYOfGroup = 0.0;
      int nodesAtGroupCount = 0;

      bool movesTowardsGroup = group != null && movableNode[group];
      // collect neighbors
      if (movesTowardsGroup) {
        // collect incoming edges
        foreach (var inEdge in interEdges.GetIncomingEdges(group)) {
          Node node = inEdge.Source;
          if (!movableNode[node]) {
            nodesAtGroupCount++;
            centerXOfGroup += node.Layout.CenterX;
            centerYOfGroup += node.Layout.CenterY;
          }
        }

        // collect outgoing edges
        foreach (var outEdge in interEdges.GetOutgoingEdges(group)) {
          Node node = outEdge.Target;
          if (!movableNode[node]) {
            nodesAtGroupCount++;
            centerXOfGroup += node.Layout.CenterX;
            centerYOfGroup += node.Layout.CenterY;
          }
        }

        // collect group node neighbors
        foreach (var candidate in group.Edges) {
          Node node = candidate.Opposite(group);
          // Self-loops and edges to the group's own children are skipped; they would pull the
          // group towards itself.
          if (!candidate.SelfLoop && !movableNode[node] && groupView.GetParent(node) != group) {
            nodesAtGroupCount++;
            centerXOfGroup += node.Layout.CenterX;
            centerYOfGroup += node.Layout.CenterY;
          }
        }
      }

      // Children are visited even when this group is fixed, so nested affected groups still get
      // centered.
      foreach (Node child in groupView.GetChildren(group)) {
        if (groupView.IsGroupNode(child)) {
          int childNodeCount = SetGroupNodeCenterForGroup(child, groupView, interEdges, movableNode, fallback);
          nodesAtGroupCount += childNodeCount;
          // The child's center stands for all of its counted points. For example, a child group
          // centered at (50,0) with 3 points adds (150,0) and 3 to the sums.
          centerXOfGroup += child.Layout.CenterX * childNodeCount;
          centerYOfGroup += child.Layout.CenterY * childNodeCount;
        } else if (!movableNode[child]) {
          nodesAtGroupCount++;
          centerXOfGroup += child.Layout.CenterX;
          centerYOfGroup += child.Layout.CenterY;
        }
      }

      // assign center for the group node
      if (movesTowardsGroup) {
        // A group with nothing fixed around it goes to the fallback corner.
        PointD centerOfGroup = nodesAtGroupCount == 0 ? fallback : new PointD(centerXOfGroup / nodesAtGroupCount, centerYOfGroup / nodesAtGroupCount);
        // Set center
        group.Layout.SetCenter(centerOfGroup.X, centerOfGroup.Y);
      }
      return nodesAtGroupCount;
    }

    private static void UpdateGroupNodeGeometries(LayoutGraphGrouping groupView, IMapper<Node, bool> movableNode) {
      // Traversal of group nodes from the root downwards
      YList<Node> groupNodes = new YList<Node>(groupView.GetChildren(groupView.Root));
      // Parents are popped before their children are added, so each group is clamped into its
      // parent's final bounds.
      while (groupNodes.Count != 0) {
        Node candidate = groupNodes.Pop();
        if (groupView.IsGroupNode(candidate)) {
          Node parent = groupView.GetParent(candidate);
          if (movableNode[candidate]) {
            if (parent != null) {
              // Restrict node center to parent group node bounds
              SizeD actualNodeSize = new SizeD(candidate.Layout.Width, candidate.Layout.Height);
              RectD parentBounds = parent.Layout.Bounds;

              // Value is never null here: with a non-null point and a non-null area the
              // restriction always returns a point.
              PointD newCenter = GetBarycenterRestrictedByCluster(candidate.Layout.Center, GetClusterLayout(parentBounds, actualNodeSize)).Value;

              candidate.Layout.SetCenter(newCenter.X, newCenter.Y);
            }
          }
          groupNodes.AddAll(groupView.GetChildren(candidate));
        }
      }
    }
  }
}
