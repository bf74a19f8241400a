using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3 {
	internal class qqn {
		private readonly YList<Node> virtualNodes;
		private readonly TreeLayout tLayout;

		internal qqn(TreeLayout tLayout) {
			virtualNodes = new YList<Node>();
			this.tLayout = tLayout;
		}

    // builds a Mapping Tree data structure from the graph
    internal Utc BuildMappingTree(LayoutGraph graph) {
      // Returns null when no node has a compact placer; RemoveNodeData accepts that null.
      if (!ContainsTreeEdges(graph)) { // nothing to do
        return null;
      }

      // Subtree roots are collected before the virtual nodes are inserted, so this list never
      // contains virtual nodes.
      var postOrder = GetPostorderNodeCollection(graph); // in postorder
      var subtreeRoot = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();  // array that contains a bool for every node, describing whether this node is a subtree root
      // Virtual nodes are marked as subtree roots here, before the assistant map is built, since
      // that map reads subtreeRoot.
      CreateVirtualNodes(graph, subtreeRoot);
      var assistantChildMap = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
      CreateAssistantChildMap(graph, assistantChildMap, subtreeRoot);

      var outInfo = new BottomUpReductionStep()
        .mq6(graph, postOrder, subtreeRoot, assistantChildMap, tLayout);

      // Placers are assigned while the virtual nodes still exist, because the search for the
      // actual subtree root can reach one of them.
      AdjustAssistantLayout(graph, outInfo);
      // Must run last; the mapping tree was computed on the modified graph and the original edges
      // are restored afterwards.
      RemoveVirtualNodes(graph);
			return outInfo;
		}

    // dispose all allocated resources used for the Mapping Tree
    internal void RemoveNodeData(Utc utc, LayoutGraph graph) {
      if (utc != null) {
        utc.Destructor();
      }
    }

    // determines whether the node has a compact placer
    private bool HasCompactPlacer(Node node) {
      return tLayout.GetLayoutData(node) != null;
    }

    // determines whether the graph contains tree edges
    private bool ContainsTreeEdges(LayoutGraph graph) {
      foreach(Node n in graph.Nodes){
        if (HasCompactPlacer(n)){
          return true;
        }
      }
      return false;
    }

    // returns the root nodes of subtrees in postorder
    private YList<Node> GetPostorderNodeCollection(LayoutGraph graph) {
      YList<Node> result = new YList<Node>();
      Node root = TreeAlgorithms.GetRoot(graph);
      YList<Node> preOrder = new YList<Node>();
      // Depth-first preorder with an explicit stack; reversing it puts every child before its
      // parent.
      YList<Node> buffer = new YList<Node>(root);
      while (buffer.Size != 0) {
        Node currentNode = buffer.Pop();
        preOrder.Add(currentNode);
        buffer.AddAll(currentNode.Successors);
      }
      preOrder.Reverse();
      foreach(Node child in preOrder) {
        Node parent = (child.InDegree == 0) ? null : child.FirstInEdge.Source;
        if (HasCompactPlacer(child)){
          // A node counts as a subtree root when it has a compact placer and its parent has none
          // or it has no parent.
          if (parent == null || !HasCompactPlacer(parent)){
            result.Add(child);
          }
        }
      } 
      return result;
    }

    // changes the tree structure in the case that one node has more than one assistant
    // child node
    private void AdjustAssistantLayout(LayoutGraph graph, Utc utc) {
      IMapper<Node, object> strategyMementoDpKey =
        graph.Context.GetItemData(CompactSubtreePlacer.StrategyMementoDataKey);
      foreach (Node n in graph.Nodes) {
        if (!utc.IsSubtreeRoot(n) && tLayout.GetLayoutData(n) != null) {
          SubtreePlacement order = utc.GetSetUp(n);
          CompactSubtreePlacer.s5YW mem = (strategyMementoDpKey == null)
							? null
							: (CompactSubtreePlacer.s5YW)strategyMementoDpKey[n];
          // Stacking is kept only when the stored memento was stacked and the new order is
          // vertical or horizontal.
          bool stacking = (mem != null && mem.N5Y2 == SubtreePlacement.Stacked &&
                           (order == SubtreePlacement.Vertical || order == SubtreePlacement.Horizontal));
          if (strategyMementoDpKey != null) {
            strategyMementoDpKey[n] = new CompactSubtreePlacer.s5YW(stacking
								? SubtreePlacement.Stacked
								: order);
          }
          CompactSubtreePlacer.DelegatingPlacerProcessor sp = tLayout.GetLayoutData(n);
          // if order is assistant set the child subtree placer
          if (order == SubtreePlacement.Assistant) {
            // add assistant subtree placer
            AssistantSubtreePlacer assistant = new AssistantSubtreePlacer();
            sp.n53I(assistant);
            // now search for the actual subtreeroot
            Node node2 = null;
            // The first child marked as a subtree root is taken as the actual subtree root below
            // the assistant placer.
            foreach (Node child in n.Successors) {
              if (utc.IsSubtreeRoot(child)) {
                node2 = child;
                break;
              }
            }
            if (null != node2) {
              CompactSubtreePlacer csp = new CompactSubtreePlacer();
              SubtreePlacement order2 = utc.GetSetUp(node2);
              ISubtreePlacer pl = csp.NtE(node2, order2, stacking);
              assistant.ChildSubtreePlacer = pl;
            }
            // if order is not assistant just set the orientation according to utc
          } else {
            ISubtreePlacer pl = sp.c53Z().NtE(n, order, stacking);
            sp.n53I(pl);
          }


        }
      }
    }

    // remove the virtual nodes that might have been introduced in the tree structure
    // in compact placer and set the new layout
    private void RemoveVirtualNodes(LayoutGraph graph) {
      if (virtualNodes.Size != 0) {
        foreach (Node virtualNode in virtualNodes) {
          Node virtualTarget = virtualNode.FirstInEdge.Source;
          // The next edge is read first because ChangeEdge moves the current edge out of this
          // node's list.
          for (Edge outEdge = virtualNode.FirstOutEdge, nextOutEdge; outEdge != null; outEdge = nextOutEdge) {
            nextOutEdge = outEdge.Next;
            // Children move back to the source of the virtual node, appended at the end of its
            // out-edges.
            graph.ChangeEdge(outEdge, virtualTarget, outEdge.Target, null, RelativePosition.After,
                              null, RelativePosition.After);
          }
          graph.Remove(virtualNode);
        }
      }
    }

    private static bool IsParentNodeOfAssistant(Node node,
                                                IMapper<Node, bool> isAssistantMap) {
      // returns whether node has a parent and is marked in isAssistantMap
      if (null == isAssistantMap || node.InDegree == 0) {
        return false;
      }
      return isAssistantMap[node];
    }

    private void CreateVirtualNodes(LayoutGraph graph, IMapper<Node, bool> subtreeRoot) {
      // creates a virtual node below each parent of assistant nodes that takes its non-assistant children
      IMapper<Node, bool> isAssistantMap = graph.Context.GetItemData(AssistantSubtreePlacer.AssistantNodeDataKey);
      if (null == isAssistantMap) {
        return;
      }
      ISet<Node> staySet = new HashSet<Node>();
      foreach (Node node in graph.Nodes) {
        // The set stops a parent from being handled twice when several of its assistant children
        // are visited.
        if (IsParentNodeOfAssistant(node, isAssistantMap) && staySet.Add(node)) {
          Node source = node.FirstInEdge.Source;
          Node virtualNode = graph.CreateNode();
          // The virtual node gets a 1 by 1 size so the size multiples stay at one cell.
          virtualNode.Layout.SetSize(1, 1);
          for (Edge outEdge = source.FirstOutEdge, nextOutEdge; outEdge != null; outEdge = nextOutEdge) {
            nextOutEdge = outEdge.Next;
            Node target = outEdge.Target;
            // Non-assistant children are moved under the virtual node; assistant children stay
            // with the original parent.
            if (!isAssistantMap[target]) {
              graph.ChangeEdge(outEdge, virtualNode, target, null,
                               RelativePosition.After, null, RelativePosition.After);
            } else {
              staySet.Add(target);
            }
          }
          // A virtual node with no children is removed again, so only parents that still have
          // non-assistant children get one.
          if (virtualNode.OutDegree > 0) {
            graph.CreateEdge(source, virtualNode, null, RelativePosition.After, null,
                              RelativePosition.After);
            virtualNodes.Add(virtualNode);
            subtreeRoot[virtualNode] = true;
          } else {
            graph.Remove(virtualNode);
          }
        }
      }
    }

    // counts the successors of the node that are leaves
    internal static int LeafNodesCount(Node node) {
      // Counts only direct children without successors; a leaf itself returns 0.
      if (node.OutDegree == 0) {
        return 0;
      }
      int n = 0;
      foreach (Node successor in node.Successors) {
        if (successor.OutDegree == 0) {
          n++;
        }
      }
      return n;
    }

    // sets for each node the assistant child node map value
    private void CreateAssistantChildMap(LayoutGraph graph, IMapper<Node, int> mapNodeLeafs, IMapper<Node, bool> subtreeRoot) {
      IMapper<Node, bool> isAssistantMap = graph.Context.GetItemData(AssistantSubtreePlacer.AssistantNodeDataKey);
      foreach (Node node in graph.Nodes) {
        // Codes are assigned in priority order: 1 assistant parent, 3 single child, then 5 or 2
        // for four or more children that are all leaves, 4 for other subtree roots, 0 otherwise.
        if (IsAssistantNode(node, isAssistantMap)) {
          mapNodeLeafs[node] = 1;
        }
        else if (node.OutDegree == 1) {
          mapNodeLeafs[node] = 3;
        }
        else {
          var leafNodesCount = LeafNodesCount(node);
          if (leafNodesCount == node.OutDegree && leafNodesCount >= 4) {
            if (subtreeRoot[node]) {
              mapNodeLeafs[node] = 5;
            }
            else {
              mapNodeLeafs[node] = 2;
            }
          }
          else if (subtreeRoot[node]) {
            mapNodeLeafs[node] = 4;
          }
          else {
            mapNodeLeafs[node] = 0;
          }
        }
      }
    }


    // has node an assistant child node?
    private static bool IsAssistantNode(Node node, IMapper<Node, bool> isAssistantMap) {
      if (null==isAssistantMap) {
        return false;
      }
      foreach (Node child in node.Successors) {
        if (IsParentNodeOfAssistant(child, isAssistantMap)) {
          return true;
        }
      }
      return false;
    }

  }
}
