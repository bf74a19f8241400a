#define SequenceLayersByNearestColumn

using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3 {
  /// <summary>
  /// Keeps the isolated nodes of a layer together while the layers are sequenced.
  /// Isolated nodes with the same layer, group node, node type and column are reduced to one node
  /// for the wrapped <see cref="ISequencer"/>. Afterwards that node is moved towards the start of its layer,
  /// as far as groups, columns and sequence constraints allow, and the other nodes are put back in front of it.
  /// </summary>
  /// <seealso cref="LeafNodeBundlingSequencer"/>
  internal sealed class IsolatedNodeSequencer : ISequencer {
    private readonly ISequencer nextSequencer;
    private readonly bool onlyMarkedNodes;

    public IsolatedNodeSequencer(ISequencer next, bool onlyMarked) {
      nextSequencer = next;
      onlyMarkedNodes = onlyMarked;
    }

    private bool IsCandidate(Node node, HierarchicalLayoutNodeContext nodeContext, i7fV specialNodes, IMapper<Node, bool> markedNodes) {
      return node.Degree == 0 && nodeContext.SameLayerEdgeCount == 0 && nodeContext.Type == HierarchicalLayoutNodeType.Regular &&
          IsNotSpecial(node, nodeContext, specialNodes) &&
          IsMarked(markedNodes, node);
    }

    private static bool IsNotSpecial(Node node, HierarchicalLayoutNodeContext nodeContext, i7fV specialNodes) {
      return specialNodes == null || !specialNodes.BelongsToTabularGroup(node, nodeContext);
    }

    private bool IsMarked(IMapper<Node, bool> markedNodes, Node node) {
      return !onlyMarkedNodes || markedNodes == null || markedNodes[node];
    }

    #region Implementation of ISequencer
    public void SequenceNodeLayers(LayoutGraph graph, HierarchicalLayoutContext context) {
      IHierarchicalConstraintSupport constraints = graph.Context.GetData<IHierarchicalConstraintSupport>(W3.LayoutDataKeys.CoreConstraintSupportDataKey);
      GroupingSupport layerUpdater = graph.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
      i7fV specialNodes = i7fV.Get(graph);
      IMapper<Node, bool> markedNodes = graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey);
      IMapper<Node, object> nodeTypes = graph.Context.GetItemData<object>(LayoutKeys.NodeTypeDataKey);
      var hider = new LayoutGraphHider(graph);
      Dictionary<IsolatedNodeKey, YList<Node>> isolatedNodes = new Dictionary<IsolatedNodeKey, YList<Node>>();
      HashSet<Node> restrictedNodes = null;
      var found = false;
      var layers = context.Layers;
      for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++) {
        var layer = layers[layerIndex];
        for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next) {
          Node node = cell.Info;
          HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
          if (!IsCandidate(node, nodeContext, specialNodes, markedNodes)) {
            continue;
          }

          if (IsRestricted(graph, node, constraints)) {
            if (restrictedNodes == null) {
              restrictedNodes = new HashSet<Node>();
            }

            restrictedNodes.Add(node);
          } else {
            IsolatedNodeKey key = CreateKey(layerIndex, node, nodeContext, nodeTypes);
            if (isolatedNodes.ContainsKey(key)) {
              isolatedNodes[key].Add(node);
              layer.Remove(node);
              hider.Hide(node);
            } else {
              var list = new YList<Node>();
              list.Add(node);
              isolatedNodes[key] = list;
            }
          }

          found = true;
        }
      }

      if (found) {
        layerUpdater.UpdateGroupLayers(context);
        layerUpdater.RebuildStructure(context);
      }

      nextSequencer.SequenceNodeLayers(graph, context);
      if (!found) {
        return;
      }

      // now the layers are sequenced by the next sequencer
      // move each isolated node towards the start of its layer
      // and put back the nodes that were hidden for it
      for (var layerIndex = 0; layerIndex < layers.Count; layerIndex++) {
        var layer = layers[layerIndex];
        var order = new YList<Node>(layer.Nodes);
        for (ListCell<Node> cell = order.FirstCell; cell != null; cell = cell.Next) {
          Node node = cell.Info;
          var nodeContext = context.GetNodeContext(node);
          if (!IsCandidate(node, nodeContext, specialNodes, markedNodes)) {
            continue;
          }

          ListCell<Node> predecessor = cell.Previous;
          ListCell<Node> anchor = null;
          if (predecessor != null) {
#if SequenceLayersByNearestColumn
            for (Node predecessorNode = predecessor.Info; predecessor != null && predecessorNode != null && !MustStopBefore(cell, predecessor, graph, context, constraints); predecessorNode = predecessor?.Info) {
              predecessor = predecessor.Previous;
            }

#endif
            if (predecessor == null) {
              ListCell<Node> movedCell = cell;
              cell = cell.Previous;
              order.RemoveCell(movedCell);
              order.AddFirstCell(movedCell);
              anchor = movedCell;
            }
#if SequenceLayersByNearestColumn
            else if (predecessor != cell.Previous) {
              ListCell<Node> movedCell = cell;
              cell = cell.Previous;
              order.RemoveCell(movedCell);
              order.InsertCellAfter(movedCell, predecessor);
              anchor = movedCell;
            }
#endif
            else {
              anchor = cell;
            }
          } else {
            anchor = cell;
          }

          // put back the nodes that were hidden for this node
          if (restrictedNodes == null || !restrictedNodes.Contains(node)) {
            var key = CreateKey(layerIndex, node, nodeContext, nodeTypes);
            isolatedNodes.TryGetValue(key, out var hiddenNodes);
            InsertHiddenNodes(layer, order, anchor, hiddenNodes, hider);
          }
        }

        layer.SetNodeOrder(order);
      }

      layerUpdater.UpdateGroupLayers(context);
      layerUpdater.RebuildStructure(context);
    }

    private class IsolatedNodeKey {
      private readonly int layerIndex;
      private readonly LayoutGrid.Column column;
      private readonly Node groupNode;
      private readonly object nodeType;

      public IsolatedNodeKey(int layer, Node group, object type, LayoutGrid.Column layoutColumn) {
        layerIndex = layer;
        groupNode = group;
        nodeType = type;
        column = layoutColumn;
      }

      public override bool Equals(object obj) {
        if (ReferenceEquals(this, obj)) {
          return true;
        }

        if (obj == null || GetType() != obj.GetType()) {
          return false;
        }

        IsolatedNodeKey other = (IsolatedNodeKey) obj;
        if (layerIndex == other.layerIndex) {
          if (column != null ? column.Equals(other.column) : other.column == null) {
            if (groupNode != null ? groupNode.Equals(other.groupNode) : other.groupNode == null) {
              return nodeType == null ? other.nodeType == null : nodeType.Equals(other.nodeType);
            }
          }
        }

        return false;
      }

      public override int GetHashCode() {
        return HashCode.Combine(layerIndex, column, groupNode, nodeType);
      }
    }

    private static IsolatedNodeKey CreateKey(int layerIndex, Node node, HierarchicalLayoutNodeContext nodeContext, IMapper<Node, object> nodeTypes) {
      object type = nodeTypes != null ? nodeTypes[node] : null;
      return new IsolatedNodeKey(layerIndex, nodeContext.GroupNode, type, nodeContext.Column);
    }

    private static void InsertHiddenNodes(HierarchicalLayoutLayer layer, YList<Node> order, ListCell<Node> anchor, YList<Node> hiddenNodes,
                             LayoutGraphHider hider) {
      if (hiddenNodes == null) {
        return;
      }

      ListCell<Node> current = anchor;
      foreach (Node node in hiddenNodes) {
        // skip the node that is already in the layer
        if (node.Equals(current.Info)) {
          continue;
        }

        current = order.InsertBefore(node, current);
        layer.Add(node);
        hider.Unhide(node, true);
      }
    }

    /// <summary>
    /// Determines if the given node is not to be sequenced, because it has been marked as not insertable.
    /// </summary>
    private static bool IsRestricted(LayoutGraph graph, Node node, IHierarchicalConstraintSupport constraints) {
      return constraints != null && constraints.XNjI(graph, node);
    }

    private static bool MustStopBefore(ListCell<Node> cell, ListCell<Node> predecessor, LayoutGraph graph, HierarchicalLayoutContext context, IHierarchicalConstraintSupport constraints) {
      Node node = cell.Info;
      Node predecessorNode = predecessor.Info;
      var nodeContext = context.GetNodeContext(node);
      var predecessorContext = context.GetNodeContext(predecessorNode);
      Node group = nodeContext.GroupNode;
      Node predecessorGroup = predecessorContext.GroupNode;
      // Hold together groups 
      if (group != predecessorGroup && !IsAncestorGroup(group, predecessorGroup, context)) {
        return true;
      }

      // Leave stubnodes in their group alone
      if (predecessorContext.Type == HierarchicalLayoutNodeType.GroupBegin && group == predecessorGroup) {
        return true;
      }

      LayoutGrid.Column column = nodeContext.Column;
      LayoutGrid.Column predecessorColumn = predecessorContext.Column;
      if (column != null && predecessorColumn != null) {
        if (column.CompareTo(predecessorColumn) > 0) {
          return true;
        }
      }

      if (constraints != null && constraints.XNjI(graph, predecessorNode, node)) {
        return true;
      }

      // Don't cross group borders
      if (predecessorContext.Type == HierarchicalLayoutNodeType.GroupEnd) {
        var groupCell = predecessor.Previous;
        var groupCellContext = predecessorContext;
        while (groupCell != null && (groupCellContext.Type != HierarchicalLayoutNodeType.GroupBegin || groupCellContext.GroupNode != predecessorContext.GroupNode)) {
          if (MustStopBefore(cell, groupCell, graph, context, constraints)) {
            return true;
          }

          groupCell = groupCell.Previous;
          if (groupCell != null) {
            groupCellContext = context.GetNodeContext(groupCell.Info);
          }
        }
      }

      return false;
    }

    private static bool IsAncestorGroup(Node group, Node node, HierarchicalLayoutContext context) {
      Node current = node;
      for (; group != current && current != null; current = context.GetNodeContext(current).GroupNode) {
      }

      return current == group;
    }
    #endregion
  }
}
