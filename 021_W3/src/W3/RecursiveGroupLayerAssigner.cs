/*
 * Assigns layers to a grouped graph one hierarchy level at a time. At each level, edges of every
 * child group's descendants are redirected onto the group node, incrementally hinted nodes and
 * edges are hidden, and the wrapped assigner layers what remains. The hidden elements of that
 * level are then reinserted and layered, and the redirected edges are restored. Each layer holding
 * a group node is then replaced by the merged layers of that group's contents, which are layered
 * recursively. The fields formerSources and formerTargets are shared across the recursion, so each
 * level restores its edges before it recurses. In open mode, temporary edges are added before the
 * recursion and removed after it, and patched layer constraints are restored after it.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using LayoutGraph = zaldaNia.Layout.Graph.LayoutGraph;
using LayoutGraphGrouping = zaldaNia.Layout.Graph.LayoutGraphGrouping;
using LinkedItemEnumerableExtensions = zaldaNia.Utils.LinkedItemEnumerableExtensions;
using Node = zaldaNia.Layout.Graph.Node;
using Edge = zaldaNia.Layout.Graph.Edge;
using RelativePosition = zaldaNia.Layout.RelativePosition;
using GroupAlignmentPolicy = zaldaNia.Layout.Hierarchical.GroupAlignmentPolicy;
using zaldaNia.Layout.Hierarchical;

namespace W3
{
  /// <summary>
  /// Wraps one assigner for the graph at each level and a second one for the nodes that each level
  /// reinserts incrementally.
  /// </summary>
  internal sealed class RecursiveGroupLayerAssigner : zaldaNia.Layout.Hierarchical.ILayerAssigner
  {
 private readonly HierarchicalLayoutCore core;
 private readonly zaldaNia.Layout.Hierarchical.ILayerAssigner layerAssigner;
 private readonly zaldaNia.Layout.Hierarchical.ILayerAssigner incrementalLayerAssigner;
 private readonly IMapper<Node,IncrementalNodeHint> nodeHints;
 private readonly IMapper<Edge,IncrementalEdgeHint> edgeHints;
 private readonly IMapper<Node,bool> incrementalGroupHints;
 /// <summary>
 /// When set, AssignLayers adds a temporary edge between the two end representatives of each edge
 /// that the grouping does not report as normal.
 /// </summary>
 private readonly bool openGroup;
 /// <summary>
 /// When set, ordering constraints between nodes in different groups are lifted onto their group
 /// ancestors for the duration of the layering.
 /// </summary>
 private readonly bool integratedGroupConstraints;
 private readonly GroupAlignmentPolicy groupAlignment;
 /// <summary>
 /// Maps each edge whose target was redirected to a group node to its real target.
 /// ContractNodesAndMarkNonTreeEdges creates a new map on every call, including calls made from
 /// recursive levels.
 /// </summary>
 private ItemMap<Edge,Node> formerTargets;
 /// <summary>
 /// Counterpart of formerTargets for edges whose source was redirected to a group node.
 /// </summary>
 private ItemMap<Edge,Node> formerSources;

    internal RecursiveGroupLayerAssigner(HierarchicalLayoutCore core, zaldaNia.Layout.Hierarchical.ILayerAssigner incrementalRemainingLayerAssigner,
        zaldaNia.Layout.Hierarchical.ILayerAssigner remainingLayerAssigner, IMapper<Node, IncrementalNodeHint> incrementalRemainingNodeHints,
        IMapper<Edge, IncrementalEdgeHint> incrementalRemainingEdgeHints,
        IMapper<Node, bool> incrementalRemainingGroupHints, bool openGroup, bool integratedGroupConstraints,
        GroupAlignmentPolicy alignment) {
      this.core = core;
      layerAssigner = remainingLayerAssigner;
      incrementalLayerAssigner = incrementalRemainingLayerAssigner;
      nodeHints = incrementalRemainingNodeHints;
      edgeHints = incrementalRemainingEdgeHints;
      incrementalGroupHints = incrementalRemainingGroupHints;
      this.openGroup = openGroup;
      this.integratedGroupConstraints = integratedGroupConstraints;
      groupAlignment = alignment;
    }

    public void AssignLayers(LayoutGraph lg, HierarchicalLayoutContext context) {
      LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(lg);

      // In open mode two contracted edges of two nodes from different groups might still not include both nodes.
      // We must fix that by introducing parent - parent edges for those cases.
      IMapper<Node,Node> parentMapper = Mappers.FromDelegate<Node,Node>(node => node != null ? grouping.GetParent(node) : null, null);
      // Passed unchanged to every recursion level, which swaps its node data for the current root
      // while that level is layered.
      ContractedGraph<Node> contractedGraph = new ContractedGraph<Node>(lg, parentMapper);
      YList<Edge> openGroupEdges = new YList<Edge>();
      if (openGroup) {
        IList<Node> pathUp = new List<Node>();
        IList<Node> pathDown = new List<Node>();
        // Iterates over a snapshot list, because the loop body adds edges to lg.
        foreach (Edge e in lg.Edges.ToYList()) {
          if (!grouping.IsNormalEdge(e)) {
            pathUp.Clear();
            pathDown.Clear();
            Node src = e.Source;
            Node tgt = e.Target;
            // Collects the ancestors of the source, outermost first, up to but not including the
            // root. The target's ancestors are collected the same way on the next loop.
            for (Node p = grouping.GetParent(src); p != grouping.Root; p = grouping.GetParent(p)) {
              pathUp.Insert(0, p);
            }
            for (Node p = grouping.GetParent(tgt); p != grouping.Root; p = grouping.GetParent(p)) {
              pathDown.Insert(0, p);
            }
            int depth = 0;
            // The paths run from below the root downward, so the common prefix holds the shared
            // ancestors and its last entry is the nearest one.
            while (depth < pathUp.Count && depth < pathDown.Count && pathUp[depth] == pathDown[depth]) {
              depth++;
            }
            // Example: the source lies in group A and the target in group B, and both groups lie
            // in G. Then pathUp is [G, A], pathDown is [G, B], depth becomes 1 and lca is G. If
            // the paths share no ancestor, depth stays 0 and the root is used.
            Node lca = depth > 0 ? pathUp[depth - 1] : grouping.Root;
            Node src2 = grouping.GetRepresentative(src, lca);
            Node tgt2 = grouping.GetRepresentative(tgt, lca);
            // These edges stay in lg through the whole recursion so that both representatives get
            // layered together; the loop at the end of AssignLayers removes them.
            openGroupEdges.Add(lg.CreateEdge(src2, tgt2, null, RelativePosition.After, null, RelativePosition.After));
          }
        }
      }

      // Null when the option is off or when the graph has no layer constraints.
      var groupConstraints = integratedGroupConstraints ? ConstraintsGroupTreeEdgesForConstraints(lg, grouping) : null;

      // Starts the recursion with a null root. Nested groups are reached through the layer loop in
      // RecursiveNodeLayering.
      RecursiveNodeLayering(lg, null, grouping, contractedGraph, context);

      if (groupConstraints == null) {
      } else {
        groupConstraints.Restore();
      }

      foreach (Edge e in openGroupEdges) {
        lg.Remove(e);
      }
    }

    [CanBeNull]
    private static LayoutGraphLayerConstraints ConstraintsGroupTreeEdgesForConstraints(
        LayoutGraph lg, LayoutGraphGrouping grouping) {
      // Returns null if there is nothing to patch. Otherwise every constraint is rewritten into a
      // writable copy.
      LayoutGraphLayerConstraints constraints = LayoutGraphLayerConstraints.CreateReadonlyView(lg);
      if (constraints.IsEmpty) {
        return null;
      }
      LayoutGraphLayerConstraints patchedConstraints = LayoutGraphLayerConstraints.CreateWritableCopy(lg);

      foreach (Node node in lg.Nodes) {
        IEnumerable<Tuple<OrderingConstraint,Node>> layerNeighbors = constraints.GetConstraintsWithTargets(node);
        if (layerNeighbors != null) {
          foreach (Tuple<OrderingConstraint,Node> holder in layerNeighbors) {
            OrderingConstraint constraint = holder.Item1;
            if (constraint.Type == OrderingConstraintType.AtHead) {
              // Head and tail constraints are re-added with the value 1 and keep their node, so no
              // group lifting applies to them.
              patchedConstraints.PlaceAtTop(node, 1);
            } else if (constraint.Type == OrderingConstraintType.AtTail) {
              patchedConstraints.PlaceAtBottom(node, 1);
            } else {
              Node src = node;
              Node other = holder.Item2;
              if (other != null) {
                PathCollapseInfo pci = FirstNotCommonParentsOfNodes(src, other, grouping);
                // Lifts the constraint only when both ends have a first non-shared ancestor
                // distinct from the other end. If one node is an ancestor of the other, the walk
                // runs off the shorter path, Collider or Target stays null, and the original nodes
                // are kept.
                if (pci.Collider != null && pci.Collider != other && pci.Target != null && pci.Target != src) {
                  src = pci.Collider;
                  other = pci.Target;
                }
                switch (constraint.Type) {
                case OrderingConstraintType.Before:
                  patchedConstraints.PlaceInOrder(src, other, constraint.MinimumDistance, constraint.Weight,
                    constraint.Priority);
                  break;
                case OrderingConstraintType.SameLayer:
                  // The arguments are passed as (other, src), in the reverse of the PlaceInOrder
                  // call above.
                  patchedConstraints.PlaceInSameLayer(other, src, constraint.Priority);
                  break;
                }
              }
            }
          }
        }
      }
      return patchedConstraints;
    }

    /// <summary>
    /// Both fields stay null when the two nodes share a parent.
    /// </summary>
    private sealed class PathCollapseInfo {
      internal Node Collider;
      internal Node Target;
    }

    /// <summary>
    /// Builds each node's path from the top ancestor down to the node itself and skips the common
    /// prefix. The first differing entries are returned. Example: a lies in X and b lies in Y, and
    /// X and Y share a parent P. The paths are [P, X, a] and [P, Y, b], so Collider is X and Target
    /// is Y.
    /// </summary>
    private static PathCollapseInfo FirstNotCommonParentsOfNodes(Node a, Node b, LayoutGraphGrouping grouping) {
      PathCollapseInfo pci = new PathCollapseInfo();
      if (grouping.GetParent(a) == grouping.GetParent(b)) {
        return pci;
      }
      YList<Node> pathUpA = new YList<Node>();
      for (Node p = a; p != null; p = grouping.GetParent(p)) {
        pathUpA.AddFirst(p);
      }
      YList<Node> paralleltmp = new YList<Node>();
      for (Node p = b; p != null; p = grouping.GetParent(p)) {
        paralleltmp.AddFirst(p);
      }

      pci.Collider = null;
      pci.Target = null;
      ICursor<Node> ca = pathUpA.GetCursor();
      ICursor<Node> cp = paralleltmp.GetCursor();
      while (ca.Ok && cp.Ok && ca.Current == cp.Current) {
        ca.Next();
        cp.Next();
      }

      if (ca.Ok) {
        pci.Collider = ca.Current;
      }
      if (cp.Ok) {
        pci.Target = cp.Current;
      }

      return pci;
    }

    /// <summary>
    /// The steps run in a fixed order: contract, layer, reinsert incremental elements, uncontract,
    /// then expand group layers. The nested RecursiveNodeLayering calls happen only after this
    /// level's redirected edges are restored.
    /// </summary>
    private void RecursiveNodeLayering(LayoutGraph graph, Node root, LayoutGraphGrouping grouping,
        ContractedGraph<Node> parentContractedGraph, HierarchicalLayoutContext context) {
      // Only the direct children of root are contracted. Deeper groups are contracted when the
      // recursion reaches them.
      ContractNodesAndMarkNonTreeEdges(graph, grouping, grouping.GetChildren(root));

      parentContractedGraph.SwapOldNodeData(root);

      // Contract the hint provider mappers if any.
      ContractedYGraph contractedHintGraph =
          core.GetContractedHintGraph(LayoutGraphCycleRemover.CreateReadonlyView(graph),
              LayoutGraphRouteDefinition.CreateReadonlyView(graph));
      contractedHintGraph.Contract(graph);

      // Handling incremental nodes.
      HierarchicalLayoutCore.IncrementalElements incrementalElements =
          HandleIncrementalElementsAndGroups(graph);

      // Assign layers via the original assigner.
      layerAssigner.AssignLayers(graph, context);

      LayoutPatcher.ResetNonExpandedGroupLabelRepresentatives(graph, context, core.UseMaxSizeRemainingGraph);

      // Reinsert the incremental elements of this level and layer them.
      RestoreIncrementalNodesAndGroups(graph, context, incrementalElements, grouping, root);

      // Restore former state.
      contractedHintGraph.Uncontract(graph);
      parentContractedGraph.UnswapOldNodeData();
      // Must run before the loop below, because each recursive call replaces formerTargets and
      // formerSources with new maps.
      RestoreContractedNodesAndUnmarkNonTreeEdges(graph);

      // Iterate over the layering and replace each layer that holds group nodes
      // by the merged layers of the groups' contents.
      IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
      int layerIndex = 0;
      // layerIndex skips past newly inserted sub-layers, so they are not expanded a second time at
      // this level.
      while (layerIndex < layers.Count) {
        YList<Node> realNodes = layers[layerIndex].Nodes;
        HierarchicalLayoutContext subLayering = new HierarchicalLayoutContext(context,
            new YList<HierarchicalLayoutLayer>());
        YList<Node> normalSubNodes = new YList<Node>();
        bool hasGroupNode = false;

        foreach (Node n in realNodes) {
          if (grouping.IsGroupNode(n)) {
            HierarchicalLayoutContext subGroupLayering = new HierarchicalLayoutContext(context,
                new YList<HierarchicalLayoutLayer>());
            RecursiveNodeLayering(graph, n, grouping, parentContractedGraph, subGroupLayering);
            IReadOnlyList<HierarchicalLayoutLayer> subGroupLayers = subGroupLayering.Layers;
            // A group whose contents produced no layers stays in the layer like an ordinary node.
            if (subGroupLayers.Count > 0) {
              // Each group's layers are merged into one shared sub-layering, so several groups in
              // the same layer are stacked according to groupAlignment.
              MultiComponentLayerAssigner.MergeLayers(subGroupLayering, subLayering, (LayerMergingPolicy) groupAlignment);
              hasGroupNode = true;
            } else {
              normalSubNodes.Add(n);
            }
          } else {
            normalSubNodes.Add(n);
          }
        }

        if (hasGroupNode) {
          int newLayerCount = subLayering.Layers.Count;
          int anchor = 0;
          // Example with 5 merged layers: Top gives anchor 0, Center gives 5 / 2 = 2, and Bottom
          // gives 4. With 4 layers, Center gives 2.
          switch (groupAlignment) {
          case GroupAlignmentPolicy.Top:
            anchor = 0;
            break;
          case GroupAlignmentPolicy.Center:
            anchor = newLayerCount / 2;
            break;
          case GroupAlignmentPolicy.Bottom:
            anchor = newLayerCount - 1;
            break;
          }
          
          // place normal nodes in the anchor layer
          foreach (Node n in normalSubNodes) {
            // Non-group nodes of the expanded layer join a single merged layer and are not spread
            // over all of them.
            subLayering.Layers[anchor].Add(n);
          }

          // insert the merged layers in place of the current layer
          for (int i = 0; i < newLayerCount; i++) {
            HierarchicalLayoutLayer subLayer = subLayering.Layers[i];
            // Each insertion shifts the original layer down by one. After newLayerCount insertions
            // it sits at layerIndex + newLayerCount, which is the index removed below. Example:
            // layerIndex 3 with 2 new layers inserts at 3 and 4, then removes index 5.
            HierarchicalLayoutLayer newLayer = context.InsertLayer(subLayer.Type, layerIndex + i);
            foreach (Node n in subLayer.Nodes) {
              newLayer.Add(n);
            }
          }
          layerIndex += newLayerCount;

          context.RemoveLayer(layerIndex);
        } else {
          layerIndex++;
        }
      }
    }

    /// <summary>
    /// Removes hidden nodes together with all their edges, plus edges that have a hint of their
    /// own. Removed elements are recorded in the returned object so that
    /// RestoreIncrementalNodesAndGroups can put them back.
    /// </summary>
    private HierarchicalLayoutCore.IncrementalElements HandleIncrementalElementsAndGroups(LayoutGraph graph) {
      HierarchicalLayoutCore.IncrementalElements incrementalElements =
          new HierarchicalLayoutCore.IncrementalElements();

      IMapper<Node, IRectangle> groupBoundsMapper =
          graph.Context.GetItemData<IRectangle>(HierarchicalLayout
              .AlternativeGroupBoundsDataKey);

      // Remove nodes that shall be placed incrementally later on.
      if (nodeHints != null || groupBoundsMapper != null) {
        foreach (Node n in graph.Nodes) {
          // Evaluates to null when nodeHints is null, so the continue below then skips every node,
          // even when alternative group bounds exist.
          IncrementalNodeHint? nodeHint = nodeHints?[n];
          if (nodeHint != IncrementalNodeHint.LayerIncrementally &&
              nodeHint != IncrementalNodeHint.IncrementalGroup) {
            continue;
          }

          // A node that has alternative group bounds stays in the graph despite its incremental
          // hint.
          if (groupBoundsMapper == null || groupBoundsMapper[n] == null) {
            // hide incrementally inserted nodes - and delay insertion
            incrementalElements.Nodes.Add(n);
          }
        }

        // also remove the incident edges
        foreach (Node n in incrementalElements.Nodes) {
          // Each incident edge is recorded and removed before its node is removed.
          foreach (Edge edge in n.Edges) {
            incrementalElements.Edges.Add(edge);
            graph.Remove(edge);
          }

          graph.Remove(n);
        }
      }
      if (edgeHints != null) {
        foreach (Edge edge in graph.Edges) {
          IncrementalEdgeHint edgeHint = edgeHints[edge];
          // Edges hinted None or SequenceIncrementally stay in the graph. Edges with any other
          // hint are hidden.
          if (edgeHint != IncrementalEdgeHint.None &&
              edgeHint != IncrementalEdgeHint.SequenceIncrementally) {
            // hide incrementally inserted edges - and delay insertion
            incrementalElements.Edges.Add(edge);
            graph.Remove(edge);
          }
        }
      }
      return incrementalElements;
    }

    /// <summary>
    /// Only hidden nodes whose parent is root are layered at this level. Edges come back only
    /// once both ends are in the graph again. Nested hidden nodes are reinserted after layering so
    /// that deeper levels handle them.
    /// </summary>
    private void RestoreIncrementalNodesAndGroups(LayoutGraph graph, HierarchicalLayoutContext context,
        HierarchicalLayoutCore.IncrementalElements incrementalElements, LayoutGraphGrouping grouping, Node root) {
      foreach (Node node in incrementalElements.Nodes) {
        if (grouping.GetParent(node) == root) {
          graph.Reinsert(node);
          // Marks each node reinserted at this level as an incremental group for the incremental
          // assigner.
          incrementalGroupHints[node] = true;
        }
      }
      // The index advances only when nothing is removed, because RemoveAt shifts the next edge
      // into slot i.
      for (int i = 0; i < incrementalElements.Edges.Count;) {
        Edge edge = incrementalElements.Edges[i];
        if (edge != null && graph.Contains(edge.Source) && graph.Contains(edge.Target)) {
          // This edge can safely be restored.
          graph.Reinsert(edge);

          // remove it. Per definition it should not be part of any further incremental task.
          incrementalElements.Edges.RemoveAt(i);
        } else {
          i++;
        }
      }

      // Place incrementally inserted nodes.
      if (incrementalElements.Nodes.Count > 0) {
        // Runs when any node was hidden, including when all of them belong to deeper levels.
        incrementalLayerAssigner.AssignLayers(graph, context);
      }

      // Nested hidden nodes return to the graph without being layered here. Their edges may follow
      // in the loop below.
      foreach (Node node in incrementalElements.Nodes) {
        if (grouping.GetParent(node) != root) {
          graph.Reinsert(node);
        }
      }
      foreach (Edge edge in incrementalElements.Edges) {
        // Restores edges whose ends are now both present. Only edges not already in the graph are
        // restored.
        if (edge != null && !graph.Contains(edge) && graph.Contains(edge.Source) && graph.Contains(edge.Target)) {
          graph.Reinsert(edge);
        }
      }

      // Same removal-while-iterating pattern as above. Edges whose ends are still missing stay in
      // RemainingEdges.
      for (int i = 0; i < incrementalElements.RemainingEdges.Count;) {
        Edge edge = incrementalElements.RemainingEdges[i];
        if (graph.Contains(edge.Source) && graph.Contains(edge.Target)) {
          // Both incident nodes have already been placed, so the edge can be restored.
          graph.Reinsert(edge);

          // Edge has been restored so remove it.
          incrementalElements.RemainingEdges.RemoveAt(i);
        }
        else {
          i++;
        }
      }
    }

    /// <summary>
    /// For every child group, collects the in- and out-edges of all its descendants, excluding the
    /// group itself. Each one is rewired onto the group, and the original end is stored. An edge
    /// between two descendants is retargeted to the group in the first loop. The second loop then
    /// sees Target == curr and leaves its source in place.
    /// </summary>
    private void ContractNodesAndMarkNonTreeEdges(LayoutGraph graph, LayoutGraphGrouping grouping,
        IEnumerable<Node> childrenOfGroup) {
      formerTargets = new ItemMap<Edge, Node>();
      formerSources = new ItemMap<Edge, Node>();

      foreach (Node curr in childrenOfGroup) {
        if (grouping.IsGroupNode(curr)) {
          YList<Node> decendants = new YList<Node>();
          GetDecendantsInHierarchy(grouping, curr, decendants);

          YList<Edge> inEdges = new YList<Edge>();
          YList<Edge> outEdges = new YList<Edge>();
          foreach (Node group in decendants) {
            inEdges.AddAll(group.InEdges);
            outEdges.AddAll(group.OutEdges);
          }

          // Mark all edges that are not part of the tree (i.e. inDOWN edges of groups).
          foreach (Edge inEdge in inEdges) {
            if (inEdge.Source != curr) {
              // Remember the former target for restoring the edge.
              formerTargets[inEdge] = inEdge.Target;

              // Contract the node's representative edge's target to this group's representative node.
              graph.ChangeEdge(inEdge, inEdge.Source, curr, null, RelativePosition.After, null,
                  RelativePosition.After);
            }
          }

          // Mark all edges that are not part of the tree (i.e. outUP edges of groups).
          foreach (Edge outEdge in outEdges) {
            if (outEdge.Target != curr) {
              // Remember the former source for restoring the edge.
              formerSources[outEdge] = outEdge.Source;

              // Contract the node's representative edge's source to this group's representative node.
              graph.ChangeEdge(outEdge, curr, outEdge.Target, null, RelativePosition.After, null,
                  RelativePosition.After);
            }
          }
        }
      }
    }

    /// <summary>
    /// Depth-first and pre-order: each child is added before its own descendants. The parent itself
    /// is not added.
    /// </summary>
    private void GetDecendantsInHierarchy(LayoutGraphGrouping grouping, Node parent, YList<Node> decendants) {
      IEnumerable<Node> children = grouping.GetChildren(parent);
      foreach (Node c in children) {
        decendants.Add(c);
        if (grouping.IsGroupNode(c)) {
          GetDecendantsInHierarchy(grouping, c, decendants);
        }
      }
    }

    /// <summary>
    /// Undoes the contraction on a snapshot of the edges: sources first, then targets. An edge
    /// recorded in both maps gets both ends back. The null checks skip edges with no recorded
    /// former end.
    /// </summary>
    private void RestoreContractedNodesAndUnmarkNonTreeEdges(LayoutGraph graph) {
      YList<Edge> edges = graph.Edges.ToYList();
      foreach (Edge edge in edges) {
        Node outSrc = formerSources[edge];
        if (outSrc != null) {
          // Restore edge.
          graph.ChangeEdge(edge, outSrc, edge.Target, null, RelativePosition.After, null,
              RelativePosition.After);
        }
      }

      foreach (Edge edge in edges) {
        Node inTgt = formerTargets[edge];
        if (inTgt != null) {
          // Restore inEdge.
          graph.ChangeEdge(edge, edge.Source, inTgt, null, RelativePosition.After, null,
              RelativePosition.After);
        }
      }
    }
  }
}
