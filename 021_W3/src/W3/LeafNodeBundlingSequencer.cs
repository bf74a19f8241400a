/*
 * Bundles leaf nodes of each layer so that the wrapped sequencer orders one node per bundle. It
 * collects, per layer, degree-one regular nodes whose single neighbor is a regular node of higher
 * degree. It then splits them step by step by neighbor, port candidate, port alignment, node type,
 * group node and column, and every group with more than one node becomes a bundle. Collapse
 * removes and hides the other members before sequencing, and Expand restores them next to the
 * representative afterwards. Group layers and structure are rebuilt around both steps.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3 {
  /// <summary>
  /// Bundles the degree-one nodes of a layer that share their neighbor, port candidate, port alignment,
  /// node type, group node and column.
  /// All but the first node of each bundle are hidden while the wrapped <see cref="ISequencer"/> orders the layers,
  /// and are put back right after that node afterwards.
  /// </summary>
  /// <seealso cref="IsolatedNodeSequencer"/>
  internal sealed class LeafNodeBundlingSequencer : ISequencer {
    private readonly ISequencer nextSequencer;
    /// <summary>
    /// When true, nodes that the incremental-nodes mapping maps to false are left out of bundling;
    /// a missing mapping excludes nothing.
    /// </summary>
    private readonly bool onlyMarkedNodes;
    /// <summary>
    /// These fields are set at the start of each SequenceNodeLayers call and read by the filter and
    /// split methods, which therefore depend on that call having run first. Each of the mappings
    /// and helpers may be null, and every use checks for that.
    /// </summary>
    private IMapper<Node, object> nodeTypes;
    private HierarchicalLayoutContext layoutContext;
    private IHierarchicalConstraintSupport sequenceConstraints;
    private i7fV specialNodes;
    private BusBundleHandler groupInfo;
    private IMapper<Node, bool> markedNodes;

    internal LeafNodeBundlingSequencer(ISequencer next, bool onlyMarked) {
      nextSequencer = next;
      onlyMarkedNodes = onlyMarked;
    }

    #region Implementation of ISequencer
    public void SequenceNodeLayers(LayoutGraph graph, HierarchicalLayoutContext context) {
      layoutContext = context;
      nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
      specialNodes = i7fV.Get(graph);
      sequenceConstraints = graph.Context.GetData<IHierarchicalConstraintSupport>(W3.LayoutDataKeys.CoreConstraintSupportDataKey);
      groupInfo = BusBundleHandler.getFrom(graph);
      markedNodes = graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey);
      // Bundles are collected from the layer order as it stands before anything is hidden, so each
      // bundle's first node is its leftmost member in the incoming order.
      List<NodeBundle> bundles = CollectBundles(context);
      foreach (NodeBundle bundle in bundles) {
        bundle.Collapse(graph, context);
      }

      var layerUpdater = graph.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
      // Group layers and structure are rebuilt only when at least one bundle changed the layers,
      // both here and after the wrapped sequencer.
      if (!CollectionOps.IsNullOrEmpty(bundles)) {
        layerUpdater.UpdateGroupLayers(context);
        layerUpdater.RebuildStructure(context);
      }

      nextSequencer.SequenceNodeLayers(graph, context);
      if (!CollectionOps.IsNullOrEmpty(bundles)) {
        foreach (NodeBundle bundle in bundles) {
          // Expand finds each layer through its representative's layer index, so the
          // representatives must still be present after the wrapped sequencer has run.
          bundle.Expand(context);
        }

        layerUpdater.UpdateGroupLayers(context);
        layerUpdater.RebuildStructure(context);
      }
    }
    #endregion

    /// <summary>
    /// Holds one bundle's nodes and uses the first as representative. The hider is created in
    /// Collapse and reused in Expand, so Collapse must run before Expand on the same bundle.
    /// </summary>
    private sealed class NodeBundle {
      private readonly Node representative;
      private readonly YList<Node> nodes;
      private LayoutGraphHider hider;

      internal NodeBundle(YList<Node> bundleNodes) {
        nodes = bundleNodes;
        representative = bundleNodes.First;
      }

      internal void Collapse(LayoutGraph graph, HierarchicalLayoutContext context) {
        var nodeContext = context.GetNodeContext(representative);
        // All members share this layer, because CollectBundles builds bundles from one layer at a
        // time.
        var layer = context.Layers[nodeContext.Layer];
        hider = new LayoutGraphHider(graph);
        foreach (Node node in nodes) {
          if (node != representative) {
            layer.Remove(node);
            hider.Hide(node);
          }
        }
      }

      internal void Expand(HierarchicalLayoutContext context) {
        HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(representative);
        var layer = context.Layers[nodeContext.Layer];
        var order = new YList<Node>(layer.Nodes);
        ListCell<Node> representativeCell = order.FindCell(representative);
        // The representative has degree one, so its first edge is its only edge. With an incoming
        // edge the neighbor is the edge source, so LastSourcePortPosition is the slot at the
        // shared neighbor. Copying it to each restored node keeps all bundle edges on that slot.
        HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(representative.Edges.First);
        bool incoming = representative.InDegree > 0;
        int portSlot = incoming ? edgeContext.LastSourcePortPosition : edgeContext.LastTargetPortPosition;
        foreach (Node node in nodes) {
          if (node != representative) {
            hider.Unhide(node, true);
            layer.Add(node);
            // Every node is inserted directly after the representative, so restored nodes end up
            // in reverse list order. For example, the bundle r, a, b yields r, b, a.
            order.InsertAfter(node, representativeCell);
            HierarchicalLayoutEdgeContext nodeEdgeContext = context.GetEdgeContext(node.Edges.First);
            if (incoming) {
              nodeEdgeContext.LastSourcePortPosition = portSlot;
            } else {
              nodeEdgeContext.LastTargetPortPosition = portSlot;
            }
          }
        }

        // The edited copy becomes the layer order only here; the Add calls above do not place
        // nodes at their sequence position.
        layer.SetNodeOrder(order);
      }
    }

    /// <summary>
    /// Nodes without a column get -1, so all column-less nodes of a group stay together.
    /// </summary>
    private static int GetColumnIndex(HierarchicalLayoutNodeContext nodeContext) {
      return nodeContext.Column?.Index ?? -1;
    }

    private sealed class PortCandidateKey {
      /// <summary>
      /// A null selected candidate is replaced by this free candidate with side Any. Nodes without
      /// a candidate therefore bundle together, and also with nodes whose non-concrete candidate
      /// has side Any.
      /// </summary>
      private static readonly LayoutPortCandidate DefaultCandidate = LayoutPortCandidate.CreateFree(PortSides.Any, 0.0, 1, null);
      private readonly LayoutPortCandidate candidate;

      internal PortCandidateKey(LayoutPortCandidate portCandidate) {
        candidate = portCandidate ?? DefaultCandidate;
      }

      public override bool Equals(object obj) {
        if (ReferenceEquals(this, obj)) {
          return true;
        }

        if (obj == null || GetType() != obj.GetType()) {
          return false;
        }

        PortCandidateKey other = (PortCandidateKey) obj;
        // Two keys are equal when they agree on whether IsConcrete holds and on Side; Offset is
        // compared only when IsConcrete holds. All other candidate properties are ignored, so
        // candidates that differ only there fall into the same bundle.
        if (candidate.IsConcrete != other.candidate.IsConcrete || candidate.Side != other.candidate.Side) {
          return false;
        }

        if (candidate.IsConcrete && candidate.Offset != other.candidate.Offset) {
          return false;
        }

        return true;
      }

      public override int GetHashCode() {
        // This hash uses only properties that Equals compares, so keys that Equals treats as
        // equal always end up in the same dictionary bucket.
        return (candidate.IsConcrete ? 1 : 0) * 31 + candidate.Side.GetHashCode();
      }
    }

    /// <summary>
    /// Splits every group by column index. Subgroups are appended in order of their first node, and
    /// nodes keep their relative order, so later bundle representatives stay the leftmost member.
    /// </summary>
    private YList<YList<Node>> SplitByColumn(YList<YList<Node>> groups) {
      var result = new YList<YList<Node>>();
      foreach (YList<Node> group in groups) {
        var byColumn = new Dictionary<int?, YList<Node>>();
        foreach (Node node in group) {
          HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
          int? column = GetColumnIndex(nodeContext);
          if (byColumn.ContainsKey(column)) {
            byColumn[column].Add(node);
          } else {
            YList<Node> split = new YList<Node>(node);
            byColumn[column] = split;
            result.Add(split);
          }
        }
      }

      return result;
    }

    private YList<YList<Node>> SplitByGroup(YList<YList<Node>> groups) {
      // The sentinel stands in for a missing group node, because Dictionary keys cannot be null.
      object noGroup = new object();
      var result = new YList<YList<Node>>();
      foreach (YList<Node> group in groups) {
        Dictionary<object, YList<Node>> byGroup = new Dictionary<object, YList<Node>>();
        foreach (Node node in group) {
          object groupKey = layoutContext.GetNodeContext(node).GroupNode ?? noGroup;
          if (byGroup.ContainsKey(groupKey)) {
            byGroup[groupKey].Add(node);
          } else {
            YList<Node> split = new YList<Node>(node);
            byGroup[groupKey] = split;
            result.Add(split);
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Groups of one node are not bundled and are sequenced as they are.
    /// </summary>
    private List<NodeBundle> CollectBundles(HierarchicalLayoutContext context) {
      var layers = context.Layers;
      var bundles = new List<NodeBundle>();
      for (int i = 0; i < layers.Count; i++) {
        HierarchicalLayoutLayer layer = layers[i];
        foreach (YList<Node> group in GroupNodes(layer.Nodes)) {
          if (group.Count > 1) {
            bundles.Add(new NodeBundle(group));
          }
        }
      }

      return bundles;
    }

    /// <summary>
    /// Each step only splits the groups of the previous one, so a final group agrees on every
    /// criterion. The order matters because GroupByNeighbor drops nodes that are not degree-one
    /// leaves, which the later splits assume when they read FirstEdge.
    /// </summary>
    private YList<YList<Node>> GroupNodes(YList<Node> layerNodes) {
      return SplitByColumn(SplitByGroup(SplitByNodeType(SplitByPortAlignment(SplitByPortCandidate(GroupByNeighbor(FilterCandidates(layerNodes)))))));
    }

    /// <summary>
    /// This sentinel replaces null node types and, in SplitByPortAlignment, null alignments, since
    /// neither can be a dictionary key.
    /// </summary>
    private static readonly object NoNodeType = new object();

    private static object GetNodeType(Node node, IMapper<Node, object> types) {
      if (types == null) {
        return NoNodeType;
      }

      return types[node] ?? NoNodeType;
    }

    /// <summary>
    /// Besides unmarked nodes, this skips nodes in sortable special groups, nodes whose group node
    /// is a bus node and nodes the sequence constraints restrict.
    /// </summary>
    private YList<Node> FilterCandidates(YList<Node> layerNodes) {
      var candidates = new YList<Node>();
      foreach (Node node in layerNodes) {
        if (!IsExcluded(node)) {
          if (specialNodes != null && specialNodes.IsInSortableGroup(node)) {
            continue;
          }

          HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
          if (nodeContext.GroupNode != null && groupInfo != null && groupInfo.isBusNode(nodeContext.GroupNode)) {
            continue;
          }

          if (sequenceConstraints != null && sequenceConstraints.XNjI(node.Graph, node)) {
            continue;
          }

          candidates.Add(node);
        }
      }

      return candidates;
    }

    private bool IsExcluded(Node node) {
      return onlyMarkedNodes && markedNodes != null && !markedNodes[node];
    }

    private YList<YList<Node>> GroupByNeighbor(YList<Node> nodes) {
      var result = new YList<YList<Node>>();
      var byNeighbor = new Dictionary<Node, YList<Node>>();
      foreach (Node node in nodes) {
        HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);
        // Only regular nodes with exactly one edge and no same-layer edges qualify.
        if (node.Degree != 1 || nodeContext.SameLayerEdgeCount > 0 || nodeContext.Type != HierarchicalLayoutNodeType.Regular) {
          continue;
        }

        // With degree one, the neighbor cursor starts on the only neighbor.
        Node neighbor = node.GetNeighborCursor().Current;
        // A neighbor of degree one means two leaves joined only to each other, for example A–B.
        // Such pairs are skipped, as are neighbors that are not regular nodes.
        if (neighbor.Degree <= 1 || layoutContext.GetNodeContext(neighbor).Type != HierarchicalLayoutNodeType.Regular) {
          continue;
        }

        if (byNeighbor.ContainsKey(neighbor)) {
          byNeighbor[neighbor].Add(node);
        } else {
          YList<Node> group = new YList<Node>(node);
          byNeighbor[neighbor] = group;
          result.Add(group);
        }
      }

      return result;
    }

    private YList<YList<Node>> SplitByPortCandidate(YList<YList<Node>> groups) {
      var result = new YList<YList<Node>>();
      foreach (YList<Node> group in groups) {
        Dictionary<PortCandidateKey, YList<Node>> byCandidate = new Dictionary<PortCandidateKey, YList<Node>>();
        foreach (Node node in group) {
          Edge edge = node.FirstEdge;
          HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
          // The key uses the candidate at the neighbor's end of the edge. For a node that is the
          // edge source this is the target candidate, otherwise the source candidate.
          PortCandidateKey key = new PortCandidateKey(edge.Source == node ? edgeContext.SelectedTargetPortCandidate : edgeContext.SelectedSourcePortCandidate);
          if (byCandidate.ContainsKey(key)) {
            byCandidate[key].Add(node);
          } else {
            YList<Node> split = new YList<Node>(node);
            byCandidate[key] = split;
            result.Add(split);
          }
        }
      }

      return result;
    }

    private YList<YList<Node>> SplitByPortAlignment(YList<YList<Node>> groups) {
      var result = new YList<YList<Node>>();
      foreach (YList<Node> group in groups) {
        Dictionary<object, YList<Node>> byAlignment = new Dictionary<object, YList<Node>>();
        foreach (Node node in group) {
          Edge edge = node.FirstEdge;
          HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
          // An edge end with no alignment groups with the others that have none.
          object alignment = (edge.Source == node ? edgeContext.TargetPortAlignment : edgeContext.SourcePortAlignment) ?? NoNodeType;
          if (byAlignment.ContainsKey(alignment)) {
            byAlignment[alignment].Add(node);
          } else {
            YList<Node> split = new YList<Node>(node);
            byAlignment[alignment] = split;
            result.Add(split);
          }
        }
      }

      return result;
    }

    private YList<YList<Node>> SplitByNodeType(YList<YList<Node>> groups) {
      // Without a node-type mapping every node would get the same sentinel, so the groups pass
      // through unchanged.
      if (nodeTypes == null) {
        return groups;
      }

      var result = new YList<YList<Node>>();
      foreach (YList<Node> group in groups) {
        Dictionary<object, YList<Node>> byType = new Dictionary<object, YList<Node>>();
        foreach (Node node in group) {
          object type = GetNodeType(node, nodeTypes);
          if (byType.ContainsKey(type)) {
            byType[type].Add(node);
          } else {
            YList<Node> split = new YList<Node>(node);
            byType[type] = split;
            result.Add(split);
          }
        }
      }

      return result;
    }
  }
}
