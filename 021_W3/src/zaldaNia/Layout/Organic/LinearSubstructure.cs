/*
 * Lays the nodes of a substructure out in one row and, on restore, rotates that row to follow the
 * direction of its outer connections. The proxy centre is recorded before the base restore removes
 * the proxy, and AdjustProxyTargetRing falls back on it when the first and last outer edges reach
 * the same outside node. LinearLayouter places nodes left to right with a fixed gap between their
 * extents.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic {
internal class LinearSubstructure : Substructure {
  private readonly double distance;
  private PointD centroid;

  internal LinearSubstructure(YList<Node> nodes, LayoutGraph graph, double distance, bool symmetric) : base(nodes, graph) {
    this.distance = distance;
    this.symmetric = symmetric;
  }

  internal override SubstructureLayouter DoCreateSubstructureLayouter() {
    return new LinearLayouter(){ Distance = distance};
  }

  public override void Restore(LayoutGraphHider lgHider) {
    // Must be read before base.Restore, which removes proxyRoot from the graph.
    centroid = proxyRoot.Layout.Center;
    base.Restore(lgHider);
  }

  protected override void AdjustProxyTargetRing(LayoutGraphHider lgHider, PointD proxyRootLocation) {
    if (outerEdges == null) {
      return;
    }

    HashSet<Node> nodeGroupSet = new HashSet<Node>(nodes);
    Edge baseEdge = outerEdges.First;
    // node0 is the outside endpoint of the first outer edge, and proxyRootNeighbor is the outside
    // endpoint of the last one.
    Node node0 = nodeGroupSet.Contains(baseEdge.Source) ? baseEdge.Target : baseEdge.Source;
    Edge baseEdge2 = outerEdges.Last;
    Node proxyRootNeighbor = nodeGroupSet.Contains(baseEdge2.Source) ? baseEdge2.Target : baseEdge2.Source;
    bool sameNodes = node0 == proxyRootNeighbor;
    // When both outer edges reach the same outside node, the stored centroid replaces it as the
    // second point, because a vector from node0 to itself would have zero length.
    Vector2d axis = SubstructureUtil.CreateVector(node0.Layout.Center, sameNodes ? centroid : proxyRootNeighbor.Layout.Center);
    double angle = Vector2d.CalcAngle(SubstructureUtil.CreateVector(
        baseEdge.Opposite(node0).Layout.Center, sameNodes ? centroid : baseEdge2.Opposite(proxyRootNeighbor).Layout.Center), axis);

    SymmetryLayouter layouter = new SymmetryLayouter();
    layouter.SetAngle(angle);
    layouter.SetCenter(proxyRootLocation);
    layouter.LayoutSubstructure(this);
  }
}

internal class LinearLayouter : SubstructureLayouter {
  private double distance = 5;

  public double Distance {
    get => distance;
    set => distance = value;
  }

  protected internal override void LayoutNodes(LayoutGraph graph) {
    double lastFirst = 0;
    double maxHeight = 0;
    foreach (Node current in graph.Nodes) {
      // Each node takes its half size on either side of its centre. With sizes 10 and 20 and a
      // distance of 5, the centres land at x=5 and x=25, which leaves a 5-unit gap between the
      // nodes' edges.
      double nodeSize = SubstructureUtil.GetNodeSize(current) * 0.5;
      maxHeight = Math.Max(maxHeight, nodeSize);
      lastFirst += nodeSize;
      current.Layout.SetCenter(lastFirst, 0);
      lastFirst += nodeSize + Distance;
    }

    foreach (Node current in graph.Nodes) {
      // Every centre gets the largest half size as its y value, which is 10 in the example above.
      current.Layout.SetCenter(current.Layout.CenterX, maxHeight);
    }
  }
}
}
