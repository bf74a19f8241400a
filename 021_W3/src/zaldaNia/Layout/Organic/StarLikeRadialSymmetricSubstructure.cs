/*
 * Star substructure whose leaves can be grouped by edge group ids, so that edges of one group
 * share a bend point after layout. The constructor takes the hub out of the node list, builds the
 * groups and orders the leaves by group. When groups exist, RerouteEdgesToProxy adds an inner
 * proxy that stands in for the hub inside the substructure. The layouter adds the inner proxy to
 * the node list so it is laid out with the leaves. Restore uses its final centre to place the
 * group bends and then removes it.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Organic {
internal class StarLikeRadialSymmetricSubstructure : Substructure {
  private Node innerProxy;
  private readonly Node centerNode;
  private readonly OrganicLayout organicLayout;

  internal StarLikeRadialSymmetricSubstructure(YList<Node> nodes, LayoutGraph graph, OrganicLayout organicLayout) : base(nodes,graph) {
    this.organicLayout = organicLayout;
    // Candidate lists hold degree-one leaves plus the hub, so the first member with degree above
    // one is the hub; removing it leaves only leaves in nodes.
    centerNode = GetDirectedSubstructureNode();
    nodes.Remove(centerNode);

    DetermineEdgeGroups();
    hasEdgeGroups = !W3.CollectionUtil.IsNullOrEmpty(groups);
  }

  private void DetermineEdgeGroups() {
    if (!HasGroupIdData()) {
      return;
    }

    bool groupTransitiveNodes = false;
    Dictionary<object, Group> edgeGroupToGroupMap = new Dictionary<object, Group>();
    foreach (Node prunedNode in nodes) {
      Edge edge = centerNode.GetEdgeTo(prunedNode);
      // The group id comes from the source or the target provider, depending on whether the hub is
      // the edge's source.
      object edgeGroup = GetGroupIdData(edge, edge.Source == centerNode);
      if (!edgeGroupToGroupMap.ContainsKey(edgeGroup)) {
        Group group = new Group(edgeGroup, prunedNode);
        edgeGroupToGroupMap[edgeGroup] = group;
        groups.Add(group);
      } else {
        edgeGroupToGroupMap[edgeGroup].AddNode(prunedNode);
        // Becomes true only when a non-null group id is seen a second time, meaning some real
        // group has at least two leaves.
        if (edgeGroup != NullGroup) {
          groupTransitiveNodes = true;
        }
      }
    }

    // For ids A, B, null, null no real group repeats, so the grouping is dropped and hasEdgeGroups
    // ends up false.
    if (!groupTransitiveNodes) {
      // we clear the edge groups, since this information is insignificant, if we don't have to deal with at least two sets
      groups.Clear();
      return;
    }

    if (groups.Count > 1) {
      // sort edge groups with respect to decreasing count (non-group nodes are always at last position)
      ListUtil.Sort(groups, (group1, group2) => {
        // NullGroup counts as size 0, so it sorts after every real group, which has at least one
        // node; the negated compare makes the order descending. Sizes A=3, B=2 and null=4 sort as
        // A, B, null.
        int groupSizeOne = group1.GetGroupId() == NullGroup ? 0 : group1.GetSize();
        int groupSizeTwo = group2.GetGroupId() == NullGroup ? 0 : group2.GetSize();
        return -CompareUtil.Compare(groupSizeOne, groupSizeTwo);
      });

      // Maps each leaf to the position of its group after sorting, which drives the leaf sort
      // below.
      IMapper<Node, int> groupIndexMap = MapperUtil.CreateHashMapper<Node, int>();

      for (int index = 0; index < groups.Count; ++index) {
        foreach (Node groupNode in groups[index].GetNodes()) {
          groupIndexMap[groupNode] = index;
        }
      }

      // we adapt the node sequence with respect to the new edge group ordering
      ListUtil.Sort(nodes, (o1, o2) => CompareUtil.Compare(groupIndexMap[o1], groupIndexMap[o2]));
    }
  }

  private Node GetDirectedSubstructureNode() {
    foreach (Node node in nodes) {
      if (node.Degree > 1) {
        return node;
      }
    }

    return null;
  }

  internal override SubstructureLayouter DoCreateSubstructureLayouter() {
    SimpleStarLayouter layouter = new SimpleStarLayouter(this);
    layouter.SetNodeDistance(SubstructureUtil.GetMinimumNodeDistance(organicLayout));
    layouter.SetCoreNodeData(SubstructureLayouter.CreateCoreNodeData(this));
    return layouter;
  }

  public override void RerouteEdgesToProxy() {
    base.RerouteEdgesToProxy();
    // Since the hub was removed from nodes, the outer edges are the leaf-to-hub edges, now
    // attached to proxyRoot. The inner proxy gets one edge per leaf, with the leaf as source when
    // the leaf was the source of its original edge.
    if (!W3.CollectionUtil.IsNullOrEmpty(groups) && outerEdges != null) {
      innerProxy = CreateProxyRoot(nodes.First);
      foreach (Edge edge in outerEdges) {
        Node originalNode = proxyRootMap[edge];
        if (edge.Source == proxyRoot) {
          graph.CreateEdge(originalNode, innerProxy, null, RelativePosition.After, null, RelativePosition.After);
        } else {
          graph.CreateEdge(innerProxy, originalNode, null, RelativePosition.After, null, RelativePosition.After);
        }
      }
    }
  }

  public override void Restore(LayoutGraphHider lgHider) {
    base.Restore(lgHider);

      // The inner proxy is part of nodes, so by this point it has been moved to its final absolute
      // position along with the leaves.
      if (innerProxy != null) {
        PointD center = innerProxy.Layout.Center;

        foreach (Group group in groups) {
          if (group.GetGroupId() != NullGroup) {
            PointD targetPointIfNodeGroupNotEmpty = SubstructureUtil.GetCenter(group.GetNodes()).Value;

            // determine the distance of each node group to the centroid of the proxy node
            double distanceToCenter = center.DistanceTo(targetPointIfNodeGroupNotEmpty);

            // move the target location further away from the center, if the node group is not too close to it
            if (distanceToCenter > 10) {
              // A group centroid more than 10 units away is pushed outward by a quarter of its
              // distance: with the centre at (0,0) and the centroid at (40,0), the bend lands at
              // (50,0).
              Vector2d directionVector = new Vector2d(center, targetPointIfNodeGroupNotEmpty);
              directionVector.Normalize();
              directionVector.Scale(distanceToCenter * 0.25);
              targetPointIfNodeGroupNotEmpty = Vector2d.Add(targetPointIfNodeGroupNotEmpty, directionVector);
            }

            foreach (Node nodeGroupNode in group.GetNodes()) {
              // All edges of one group bend at the same point, so they meet there before reaching
              // the hub.
              nodeGroupNode.GetEdgeTo(centerNode).AddBend(targetPointIfNodeGroupNotEmpty.X, targetPointIfNodeGroupNotEmpty.Y, null, RelativePosition.After);
            }
          }
        }

        graph.Remove(innerProxy);
      }
  }

  private class SimpleStarLayouter : StructureLayouter {
    private readonly StarLikeRadialSymmetricSubstructure owner;

    internal override void DoLayout(Substructure substructure, LayoutGraph graph, LayoutGraph layoutGraph) {
      base.DoLayout(substructure, graph, layoutGraph);

      // Removes the origin data that UpdateHideMap registered, if present, once the base layout
      // has used it.
      if (graph.Context.GetItemData<int>(StructureLayouter.LayouterOriginDataKey) != null) {
        graph.Context.Remove<int>(StructureLayouter.LayouterOriginDataKey);
      }
    }

    internal override void UpdateHideMap(Substructure substructure, LayoutGraph graph) {
      if (owner.innerProxy != null) {
        // Adds the inner proxy to the members before the hide map is built, so it is laid out and
        // hidden together with the leaves.
        owner.nodes.Add(owner.innerProxy);
      }

      IMapper<Node, int> nodeIndexMapper = SubstructureUtil.GetNodeIndexMapper(substructure);
      if (nodeIndexMapper != null) {
        graph.Context.AddItemData<int>(StructureLayouter.LayouterOriginDataKey, nodeIndexMapper);
      }

      base.UpdateHideMap(substructure, graph);
    }

    internal SimpleStarLayouter(StarLikeRadialSymmetricSubstructure owner) {
      this.owner = owner;
    }
  }
}
}
