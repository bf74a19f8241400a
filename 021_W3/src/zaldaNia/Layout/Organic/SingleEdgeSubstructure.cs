/*
 * Represents nodes that hang between a source and a target node. During the layout these nodes are
 * stood in for by a single proxy edge from source to target. Their edges are hidden in a private
 * hider and the proxy node is hidden as well, so only that edge remains, and its length value is
 * written to the direction data. PrepareProxyElements stores the proxy's offset from the edge
 * midpoint; RestoreProxyElements and RecoverOriginalElements put the proxy back at that midpoint,
 * with and without the offset. Restore resets member edge paths and adds one bend per edge group.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Organic {
internal class SingleEdgeSubstructure : EdgeBasedSubstructure {
  private Edge proxyRootEdge;
  private readonly LayoutGraphHider edgeHider;
  private readonly IMapper<Edge, double?> directions;
  private double deltax;
  private double deltay;
  private readonly double distance;

  internal SingleEdgeSubstructure(Node source, Node target, YList<Node> nodes, LayoutGraph graph, OrganicLayout organicLayout, IMapper<Edge, double?> directions) : base(source, target, nodes, graph, organicLayout) {
    this.directions = directions;
    this.distance = organicLayout.DefaultMinimumNodeDistance;
    edgeHider = new LayoutGraphHider(graph);
  }

  public override void HideSubstructure(LayoutGraphHider lgHider) {
    // The covering radius is measured before base.HideSubstructure shifts the nodes into
    // proxy-relative coordinates and hides them.
    double lpRadius = SubstructureUtil.GetRadiusOfCoveringCircle(organicLayout, graph, nodes, false);
    base.HideSubstructure(lgHider);
    // With the proxy node hidden too, only proxyRootEdge, created by the layouter during the base
    // call, represents the substructure. The value written for it next is the proxy height plus
    // twice the larger of the minimum distance and the radius: height 10, distance 20, radius 30
    // gives 10 + 60 = 70.
    lgHider.Hide(proxyRoot);

    // add edge size information
    if (directions != null) {
      // we add the radius of the proxy node to find the size of the respective symmetric edge
      directions[proxyRootEdge] = proxyRoot.Layout.Height + (2 * Math.Max(SubstructureUtil.GetMinimumNodeDistance(organicLayout), lpRadius));
    }
  }

  internal override SubstructureLayouter DoCreateSubstructureLayouter() {
    SimpleEdgeLayouter layouter = new SimpleEdgeLayouter(this){ Distance = distance };
    layouter.SetCoreNodeData(SubstructureLayouter.CreateCoreNodeData(this));
    return layouter;
  }

  public override void RemoveProxyElements() {
    // Brings back every edge hidden by RerouteEdgesToProxy, then drops the proxy edge.
    edgeHider.UnhideAll();
    graph.Remove(proxyRootEdge);
  }

  public override void RerouteEdgesToProxy() {
    foreach (Node node in nodes) {
      // Instead of rerouting edges to the proxy, every edge of every member node, including those
      // to source and target, is hidden in this substructure's own hider.
      edgeHider.HideEdges(node.Edges);
    }
  }

  public override void RestoreProxyElements(LayoutGraphHider lgHider) {
    lgHider.Unhide(proxyRoot, true);
    // Places the proxy at the edge midpoint plus the offset saved in PrepareProxyElements, so it
    // keeps its position relative to the edge as the edge's ends move.
    PointD center = GetCenter(proxyRootEdge);
    double centerY = center.Y + deltay;
    proxyRoot.Layout.SetCenter(center.X + deltax, centerY);
  }

  public override void Restore(LayoutGraphHider lgHider) {
    base.Restore(lgHider);
    foreach (Node node in nodes) {
      foreach (Edge edge in node.Edges) {
        // Clears existing bends before any group bends are added.
        edge.ResetPath(true);
      }
    }

    if (hasEdgeGroups) {
      RestorePaths(sourceGroups);
      RestorePaths(targetGroups);
    }
  }

  private void RestorePaths(IList<EdgeGroup> edgegroups) {
    foreach (EdgeGroup edgeGroup in edgegroups) {
      // Edges without a group id get no shared bend.
      if (!NullGroup.Equals(edgeGroup.GetGroupId())) {
        PointD groupCenter = SubstructureUtil.GetCenter(edgeGroup.GetNodes()).Value;

        // The vector between anchor node and group centre is scaled by 0.33 and added to the
        // centre; a vector of (30,0) moves the bend point 9.9 units along x.
        Vector2d directionVector = new Vector2d(edgeGroup.GetAnchorNode().Layout.Center, groupCenter);
        directionVector.Scale(0.33);
        PointD targetPointIfNodeGroupNotEmpty = Vector2d.Add(groupCenter, directionVector);

        foreach (Edge bundleEdge in edgeGroup.GetEdges()) {
          bundleEdge.AddBend(targetPointIfNodeGroupNotEmpty.X, targetPointIfNodeGroupNotEmpty.Y, null, RelativePosition.After);
        }
      }
    }
  }

  public override void RecoverOriginalElements(LayoutGraphHider lgHider) {
    // Only when both ends of the proxy edge are still in the graph; otherwise the proxy node stays
    // hidden.
    if (graph.Contains(proxyRootEdge.Source) && graph.Contains(proxyRootEdge.Target)) {
      lgHider.Unhide(proxyRoot, true);
      PointD centerB = GetCenter(proxyRootEdge);
      proxyRoot.Layout.SetCenter(centerB.X, centerB.Y);
    }
  }

  public override void PrepareProxyElements(LayoutGraphHider lgHider) {
    if (graph.Contains(proxyRootEdge.Source) && graph.Contains(proxyRootEdge.Target)) {
      PointD proxyRootPos = proxyRoot.Layout.Center;
      PointD proxyRootPos2 = GetCenter(proxyRootEdge);
      // Offset of the proxy from the edge midpoint, which RestoreProxyElements adds back.
      deltax = proxyRootPos.X - proxyRootPos2.X;
      deltay = proxyRootPos.Y - proxyRootPos2.Y;
      lgHider.Hide(proxyRoot);
    }
  }

  protected override void AdjustProxyTargetRing(LayoutGraphHider lgHider, PointD proxyRootLocation) {
    // The angle of the proxy edge against the x axis drives the symmetric rotation of the members.
    Vector2d vector = Vector2d.CreateNormalized(SubstructureUtil.CreateVector(proxyRootEdge.SourcePortLocation, proxyRootEdge.TargetPortLocation));
    double angle = Vector2d.CalcAngle(new Vector2d(1, 0), vector);
    SymmetryLayouter layouter = new SymmetryLayouter();
    layouter.SetAngle(angle);
    layouter.SetCenter(proxyRootLocation);
    layouter.LayoutSubstructure(this);
  }

  /// <summary>
  /// Returns the mid point of this edge.
  /// </summary>
  private static PointD GetCenter(Edge edge) {
    PointD p1 = edge.SourcePortLocation;
    PointD p2 = edge.TargetPortLocation;
    double x1 = p1.X;
    double x2 = p2.X;
    double y1 = p1.Y;
    double y2 = p2.Y;
    // If both ports are at the same point, that point is the mid point.
    double dist = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
    // Coinciding ports would give a zero distance in the divisions below. For ports (0,0) and
    // (6,8) the distance is 10 and the offset 5, giving (3,4).
    if (dist == 0) {
      return new PointD(x1, y1);
    }
    double offset = dist / 2;
    double offsetX = x1 + (offset * (x2 - x1) / dist);
    double offsetY = y1 + (offset * (y2 - y1) / dist);
    return new PointD(offsetX, offsetY);
  }

  private sealed class SimpleEdgeLayouter : LinearLayouter {
    private readonly SingleEdgeSubstructure owner;

    public SimpleEdgeLayouter(SingleEdgeSubstructure owner) {
      this.owner = owner;
    }

    internal override void DoLayout(Substructure substructure, LayoutGraph graph, LayoutGraph layoutGraph) {
      // Only creates the proxy edge from source to target and stores it on the owner;
      // RemoveProxyElements removes it again later.
      owner.proxyRootEdge = graph.CreateEdge(owner.source, owner.target, null, RelativePosition.After, null, RelativePosition.After);
    }
  }
}
}
