using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
	/// <summary>
	/// Manages the existing hierarchical groups.
	/// </summary>
	sealed class GroupHierarchyManager : GroupItem
	{
	    /// <summary>
	    /// The graph whose nodes and edges every assignment pass iterates.
	    /// </summary>
	    internal LayoutGraph graph;
	    /// <summary>
	    /// Holds the per-node contexts whose GroupNode values decide what GetParentItem returns.
	    /// </summary>
	    internal HierarchicalLayoutContext context;
	    /// <summary>
	    /// Maps each group node with children to its item, and the null key to this root; it stays
	    /// null when the graph is not grouped.
	    /// </summary>
	    internal HashMap<Node, GroupItem> groupItems;
	    /// <summary>
	    /// All group items ordered by Index, with this root first at position 0.
	    /// </summary>
	    internal List<GroupItem> groups;
	    /// <summary>
	    /// False when the graph is not grouped or when only the root item was created.
	    /// </summary>
	    internal bool hasGroups;

	    /// <summary>
	    /// Passes a null node to the base, so this instance stands for the top level that holds
	    /// every node without a parent group.
	    /// </summary>
	    internal GroupHierarchyManager(HierarchicLayoutEngine owner, LayoutGraph graph, HierarchicalLayoutContext context) : base(owner, (Node)null) 
	    {
	        // Starts as true and is cleared on either exit path that finds no real groups.
	        hasGroups = true;
	        this.graph = graph;
	        this.context = context;
	        groups = new List<GroupItem>();
	        // On this early exit groupItems stays null and groups stays empty, so this root is not
	        // listed in groups either.
	        if (!GroupingSupport.IsGrouped(graph))
	        {
	            hasGroups = false;
	            return;
	        }
	        LayoutGraphGrouping groupGrouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
	        this.groupItems = new HashMap<Node, GroupItem>();
	        // Maps each node either to its new GroupItem or to the node itself, so the second pass
	        // can add both kinds to a parent through the same object value.
	        ItemMap<Node, object> itemMap = new ItemMap<Node, object>();
	        groups.Add(this);
	        groupItems[null] = this;

	        // Root takes Index 0 and groups take 1, 2, … in graph.Nodes order; with group nodes A
	        // and B met in that order, A gets 1 and B gets 2.
	        int counter = 0;
	        Index = counter++;
	        foreach (Node node in graph.Nodes)
	        {
	            // A group node without children gets no GroupItem and is treated as an ordinary
	            // node from here on.
	            if (groupGrouping.IsGroupNode(node) && groupGrouping.HasChildren(node)) 
	            {
	                GroupItem groupItem = new GroupItem(owner, node);
	                groupItem.Index = counter++;
	                itemMap[node] = groupItem;
	                groups.Add(groupItem);
	                groupItems[node] = groupItem;
	            }
	            else 
	            {
	                itemMap[node] = node;
	            }
	        }
	        // Parents are linked in a second pass because a node's parent group may come later in
	        // graph.Nodes than the node itself.
	        foreach (Node node in graph.Nodes) 
	        {
	            Node parentNode = groupGrouping.GetParent(node);
	            object item = itemMap[node];
	            // A node without a parent group goes under this root item.
	            object parent = parentNode != null ? itemMap[parentNode] : null;
	            if (parent == null)
	                parent = this;
	            // The cast relies on the parent node having been mapped to a GroupItem in the
	            // first pass, which holds when the grouping reports it as a group node with
	            // children.
	            GroupItem parentGroupItem = (GroupItem)parent;
	            if (item is GroupItem) 
	            {
	                ((GroupItem)item).Parent = parentGroupItem;
	            }
	            // Top-level nodes receive the root's Node, which is null.
	            context.GetNodeContext(node).GroupNode = parentGroupItem.Node;
	            AddToGroup(item, parentGroupItem);
	        }
	        // Only the root itself was listed, so no real group exists.
	        if (groups.Count <= 1)
	            hasGroups = false;
	    }

	    /// <summary>
	    /// Hands each layer to OrderLayer, starting at the first cell of the layer's node list and
	    /// with this root as the group.
	    /// </summary>
	    internal void OrderLayers(HierarchicalLayoutContext context)
	    {
	        IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
	        for (int i = 0; i < layers.Count; i++)
	        {
	            HierarchicalLayoutLayer layer = layers[i];
	            YList<Node> nodes = layer.Nodes;
	            OrderLayer(layer, nodes.FirstCell, context, this);
	        }
	    }

	    /// <summary>
	    /// Recomputes, for each group, the first and last layer holding one of its direct children;
	    /// nodes marked in excludedNodes are skipped, and a null mapper skips none.
	    /// </summary>
	    internal void UpdateLayerSpans(HierarchicalLayoutContext context, IMapper<Node, bool> excludedNodes)
	    {
	        foreach (GroupItem i in groups)
	        {
	            // Spans are cleared first so groups that lost all their nodes do not keep old
	            // layers.
	            i.FirstLayer = null;
	            i.LastLayer = null;
	            i.FirstNormalLayer = null;
	            i.LastNormalLayer = null;
	        }
	        IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
	        for (int j = 0; j < layers.Count; j++)
	        {
	            HierarchicalLayoutLayer layer = layers[j];
	            // Layers are scanned in ascending order, so the first hit sets the lowest layer
	            // and later hits overwrite the last layer.
	            for (ListCell<Node> item = layer.Nodes.FirstCell; item != null; item = item.Next)
	            {
	                Node node = item.Info;
	                if (excludedNodes == null || !excludedNodes[node])
	                {
	                    GroupItem parent = GetParentItem(node);
	                    // If no parent item is returned, the group is looked up through the owner
	                    // from the node context.
	                    if (parent == null)
	                    {
	                        HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
	                        parent = owner.GetGroupItem(nodeContext.GroupNode);
	                    }
	                    if (parent.FirstLayer == null)
	                    {
	                        parent.FirstLayer = layer;
	                    }
	                    // The Normal span skips SourceGroupNodes and TargetGroupNodes layers; a
	                    // group with nodes in layers 2 (SourceGroupNodes), 3 and 4 gets FirstLayer
	                    // 2, FirstNormalLayer 3, and LastNormalLayer and LastLayer 4.
	                    if (parent.FirstNormalLayer == null
	                        && layer.Type != HierarchicalLayoutLayerType.SourceGroupNodes 
	                        && layer.Type != HierarchicalLayoutLayerType.TargetGroupNodes) 
	                    {
	                        parent.FirstNormalLayer = layer;
	                    }
	                    if (layer.Type != HierarchicalLayoutLayerType.SourceGroupNodes
	                         && layer.Type != HierarchicalLayoutLayerType.TargetGroupNodes) 
	                    {
	                        parent.LastNormalLayer = layer;
	                    }
	                    parent.LastLayer = layer;
	                }
	            }
	        }
	        // Runs only after all direct-parent spans of this pass are set.
	        CompleteLayerSpans();
	    }

	    /// <summary>
	    /// Moves a bend or target-group node with exactly one out edge into the group of that
	    /// edge's target, when the target lies in a different group whose span starts at this
	    /// node's layer.
	    /// </summary>
	    internal void MoveBendsIntoTargetGroups(HierarchicalLayoutContext context)
	    {
	        // Column clamping is only needed when the owner reports column constraints.
	        bool replaceParents = owner.HasColumnConstraints();
	        foreach (Node node in graph.Nodes)
	        {
	            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
	            if (node.OutDegree == 1) 
	            {
	                if (nodeContext.Type == HierarchicalLayoutNodeType.Bend || nodeContext.Type == HierarchicalLayoutNodeType.TargetGroupNode) 
	                {
	                    Edge outEdge = node.FirstOutEdge;
	                    Node targetGroupNode = context.GetNodeContext(outEdge.Target).GroupNode;
	                    if (targetGroupNode != null && targetGroupNode != nodeContext.GroupNode) 
	                    {
	                        int layerIndex = nodeContext.Layer;
	                        GroupItem targetGroup = owner.GetGroupItem(targetGroupNode);
	                        // The move happens only when this node's layer is the target group's
	                        // first layer and that layer is not a Normal layer, so FirstLayer must
	                        // already be set by UpdateLayerSpans.
	                        if (targetGroup.FirstLayer.Index == layerIndex && targetGroup.FirstLayer.Type != HierarchicalLayoutLayerType.Normal) 
	                        {
	                            GroupItem currentGroup = owner.GetGroupItem(nodeContext.GroupNode);

	                            // The node is removed from both the layer items and the children
	                            // of its old group, so it is listed in exactly one group
	                            // afterwards.
	                            currentGroup.GetLayerItems(layerIndex).Remove(node);
	                            currentGroup.RemoveChild(node);
	                            SetGroup(node, targetGroup);
	                            // SetGroup has already run, so nodeContext.GroupNode here is the
	                            // target group's node and the column is clamped to the target
	                            // group's range.
	                            if (replaceParents)
	                                ClampColumn(nodeContext.GroupNode, nodeContext);
	                            targetGroup.AddChild(node);
	                            targetGroup.GetLayerItems(layerIndex).Add(node);
	                        }
	                    }
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// Gives each bend of a long edge a group: by default the deepest group shared by the
	    /// edge's source and target, refined by the source-side and target-side groups whose spans
	    /// still cover the bend's layer.
	    /// </summary>
	    internal void AssignBendGroups(HierarchicalLayoutContext context, GroupNodeInfo groupInfo)
	    {
	        // Marks chain heads so each bend chain is walked only once.
	        IMapper<Node, bool> visited = IndexMaps.FromArray<bool>(new bool[graph.Nodes.Count]);
	        foreach (Node node in graph.Nodes)
	        {
	            Node node2 = node;
	            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node2);
	            if (nodeContext.Type == HierarchicalLayoutNodeType.Bend)
	            {
	                Edge edge = nodeContext.AssociatedEdge;
	                // A chain head is recognised by its first in-edge coming straight from the
	                // associated edge's source; the walk then follows out edges until it reaches a
	                // node that is not a bend.
	                if (!visited[node2] && node2.FirstInEdge.Source == edge.Source) 
	                {
	                    visited[node2] = true;
	                    while (nodeContext.Type == HierarchicalLayoutNodeType.Bend) 
	                    {
	                        Node source = edge.Source;
	                        Node target = edge.Target;

	                        // Both paths list groups innermost first and end at the item without a
	                        // parent.
	                        YList<GroupItem> sourceBreadCrumbList = GetGroupPath(source);
	                        YList<GroupItem> targetBreadCrumbList = GetGroupPath(target);
	                        GroupItem commonGroup = this;
	                        // Popping the shared outer items leaves the deepest common group in
	                        // commonGroup; source path [G, R] and target path [R] pop R, so
	                        // commonGroup is R and the source list is [G].
	                        while (sourceBreadCrumbList.Count != 0 && targetBreadCrumbList.Count != 0 && sourceBreadCrumbList.Last == targetBreadCrumbList.Last) 
	                        {
	                            commonGroup = sourceBreadCrumbList.PopLast();
	                            targetBreadCrumbList.PopLast();
	                        }
	                        nodeContext.GroupNode = commonGroup.Node;

	                        int layerIndex = nodeContext.Layer;
	                        // The innermost non-dummy source group whose LastLayer reaches this
	                        // bend's layer wins; with G spanning layers 1 to 3, a bend at layer 2
	                        // goes into G, while a bend at layer 4 keeps the common group.
	                        for (ListCell<GroupItem> item = sourceBreadCrumbList.FirstCell; item != null; item = item.Next) 
	                        {
	                            GroupItem sourceGroup = item.Info;
	                            if (!groupInfo.IsDummyGroup(sourceGroup.Node) && sourceGroup.LastLayer.Index >= layerIndex) 
	                            { 
	                                nodeContext.GroupNode = sourceGroup.Node;
	                                break;
	                            }
	                        }
	                        // The target-side check runs second, so a matching target group
	                        // overrides the source-side choice.
	                        for (ListCell<GroupItem> item = targetBreadCrumbList.FirstCell; item != null; item = item.Next) 
	                        {
	                            GroupItem targetGroup = item.Info;
	                            if (!groupInfo.IsDummyGroup(targetGroup.Node) && targetGroup.FirstLayer.Index <= layerIndex) 
	                            {
	                                nodeContext.GroupNode = targetGroup.Node;
	                                break;
	                            }
	                        }
	                        // Moves to the next node of the same chain; source and target stay
	                        // those of the associated edge.
	                        node2 = node2.FirstOutEdge.Target;
	                        nodeContext = context.GetNodeContext(node2);
	                    }
	                }
	            }
	        }

	        // Children are added in a separate pass after all chains have their final GroupNode.
	        bool replaceParents = owner.HasColumnConstraints();
	        foreach (Node node in graph.Nodes) 
	        {
	            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
	            if (nodeContext.Type == HierarchicalLayoutNodeType.Bend) 
	            {
	                if (replaceParents)
	                    ClampColumn(nodeContext.GroupNode, nodeContext);
	                GetParentItem(node).AddChild(node);
	            }
	        }
	    }

	    /// <summary>
	    /// Keeps a node's column inside the column range the owner reports for the given group
	    /// node; callers pass the group the node is being placed into.
	    /// </summary>
	    internal void ClampColumn(Node oldParent, HierarchicalLayoutNodeContext nodeContext)
	    {
	        LayoutGrid.Column column = nodeContext.Column;
	        // A node without an assigned column is left unchanged.
	        if (column == null)
	            return;

	        LayoutGrid.Column leftMostColumn = owner.GetLeftmostColumn(oldParent);
	        LayoutGrid.Column rightMostColumn = owner.GetRightmostColumn(oldParent);
	        int index = column.Index;
	        // A column left of the range is moved to its bound; with bounds 2 to 5, column 1
	        // becomes 2 and column 7 becomes 5.
	        if (leftMostColumn != null && leftMostColumn.Index > index) 
	        {
	            nodeContext.Column = leftMostColumn;
	            return;
	        } 
	        if (rightMostColumn != null && rightMostColumn.Index < index) 
	        {
	            nodeContext.Column = rightMostColumn;
	            return;
	        }
	        // When the group has no bounds at all the column is cleared; if only one bound exists,
	        // only that side is checked.
	        if (leftMostColumn == null && rightMostColumn == null)
	        {
	            nodeContext.Column = null;
	        }
	    }

	    /// <summary>
	    /// Collects the groups enclosing a node, innermost first, using GetEnclosingItem for the
	    /// first step and GetParentItem above it.
	    /// </summary>
	    private YList<GroupItem> GetGroupPath(Node node)
	    {
	        YList<GroupItem> outList = new YList<GroupItem>();
	        for (GroupItem item = GetEnclosingItem(node); item != null; item = GetParentItem(item))
	        {
	            outList.Add(item);
	        }
	        return outList;
	    }

	    /// <summary>
	    /// Works like GetParentItem, except that GroupBegin, GroupEnd and ProxyForEdgeAtGroup nodes
	    /// are treated as lying in the parent of their group node.
	    /// </summary>
	    private GroupItem GetEnclosingItem(object graphItem)
	    {
	        if (graphItem is GroupItem) 
	        {
	            graphItem = ((GroupItem)graphItem).Node;
	            // The root item has no node and so no enclosing item, which ends the walk in
	            // GetGroupPath.
	            if (graphItem == null)
	                return null;
	        }
	        if (graphItem is Node) 
	        {
	            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext((Node)graphItem);
	            Node parentNode = nodeContext.GroupNode;
	            GroupItem parentItem;
	            // Border and proxy nodes of a group skip one level, so a path built from them
	            // starts outside the group they mark.
	            if (parentNode != null && (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd || nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)) 
	            {
	                parentItem = owner.GetGroupItem(owner.GetParentGroup(parentNode));
	            }
	            else 
	            {
	                parentItem = owner.GetGroupItem(parentNode);
	            }
	            if (parentItem != null)
	                return parentItem;
	        }
	        // Reached when the owner finds no item for the group node, or when the argument is
	        // neither a Node nor a GroupItem.
	        throw new InvalidOperationException("Item has no parent");
	    }

	    /// <summary>
	    /// Lists the parent item of a node and all items above it, innermost first; unlike
	    /// GetGroupPath it does not skip a level for border nodes.
	    /// </summary>
	    internal YList<GroupItem> GetAncestors(Node node)
	    {
	        YList<GroupItem> ancestors = new YList<GroupItem>();
	        for (GroupItem item = GetParentItem(node); item != null; item = GetParentItem(item))
	        {
	            ancestors.Add(item);
	        }
	        return ancestors;
	    }

	    /// <summary>
	    /// Only the context is updated; callers add the node to the group's children themselves.
	    /// </summary>
	    internal void SetGroup(Node node, GroupItem groupItem)
	    {
	        context.GetNodeContext(node).GroupNode = groupItem.Node;
	    }

	    /// <summary>
	    /// For a GroupItem the lookup uses its group node, and the root returns null since its Node
	    /// is null.
	    /// </summary>
	    internal GroupItem GetParentItem(object graphItem)
	    {
	        if (graphItem is GroupItem) 
	        {
	            graphItem = ((GroupItem)graphItem).Node;
	            if (graphItem == null)
	                return null;
	        }
	        if (graphItem is Node) 
	        {
	            // The context's GroupNode is the single source of a node's parent, so any pass
	            // that changes it changes later lookups.
	            Node parentNode = context.GetNodeContext((Node)graphItem).GroupNode;
	            GroupItem parentItem = owner.GetGroupItem(parentNode);
	            if (parentItem != null)
	                return parentItem;
	        }
	        throw new InvalidOperationException("Item has no parent");
	    }

	    internal void AddToGroup(object graphItem, GroupItem parentItem)
	    {
	        parentItem.AddChild(graphItem);
	    }

	    /// <summary>
	    /// Gets whether this instance actually found any explicitly defined groups.
	    /// </summary>
	    public bool HasGroups
	    {
	        get 
	        {
	            return hasGroups;
	        }
	    }

	    /// <summary>
	    /// Checks whether an edge should be manually replaced at the deepest common group node level.
	    /// </summary>
	    private bool AssignBackLoopProxiesToCommonGroup(Edge edge, HierarchicalLayoutContext context, GroupProxyMap proxyMap)
	    {
	        // Returns true after placing both back-loop proxy ends in the parent of a group, when
	        // one end's associated node is a ProxyForEdgeAtGroup and the other end's node lies
	        // inside that proxy's group.
	        Node source = edge.Source;
	        Node target = edge.Target;
	        HierarchicalLayoutNodeContext sourceNodeContext = context.GetNodeContext(source);
	        HierarchicalLayoutNodeContext targetNodeContext = context.GetNodeContext(target);

	        GroupItem edgeGroup = null;
	        // Target side first: the other end counts as its associated node when it is itself a
	        // SourceBackLoopProxy.
	        if (targetNodeContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy)
	        {
	            Node targetProxy = targetNodeContext.AssociatedNode;
	            if (context.GetNodeContext(targetProxy).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	            {
	                GroupItem targetProxyGroup = GetParentItem(targetProxy);
	                Node sourceNode = source;
	                if (sourceNodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy)
	                {
	                    sourceNode = sourceNodeContext.AssociatedNode;
	                }
	                if (owner.IsInGroup(sourceNode, targetProxyGroup.Node))
	                {
	                    edgeGroup = GetParentItem(targetProxyGroup);
	                }
	            }
	        }
	        // The source side is checked only when the target side found no group.
	        if (edgeGroup == null && sourceNodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy) 
	        {
	            Node sourceProxy = sourceNodeContext.AssociatedNode;
	            if (context.GetNodeContext(sourceProxy).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	            {
	                GroupItem sourceProxyGroup = GetParentItem(sourceProxy);
	                Node targetNode = target;
	                if (targetNodeContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy) 
	                {
	                    targetNode = targetNodeContext.AssociatedNode;
	                }
	                if (owner.IsInGroup(targetNode, sourceProxyGroup.Node))
	                {
	                    edgeGroup = GetParentItem(sourceProxyGroup);
	                }
	            }
	        }

	        if (edgeGroup != null) 
	        {
	            // The group is passed through the proxy map before it is used.
	            edgeGroup = ResolveGroup(proxyMap, edgeGroup);
	            if (targetNodeContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy) 
	            {
	                ClampColumn(edgeGroup.Node, targetNodeContext);
	                SetGroup(target, edgeGroup);
	                edgeGroup.AddChild(target);
	            }
	            if (sourceNodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy) 
	            {
	                ClampColumn(edgeGroup.Node, sourceNodeContext);
	                SetGroup(source, edgeGroup);
	                edgeGroup.AddChild(source);
	            }
	            return true;
	        }
	        return false;
	    }

	    /// <summary>
	    /// Places back-loop proxies that AssignBackLoopProxiesToCommonGroup left unplaced, choosing
	    /// the nearest group whose span reaches the opposite end's layer.
	    /// </summary>
	    internal void AssignBackLoopProxies(HierarchicalLayoutContext context)
	    {
	        GroupProxyMap proxyMap = GroupProxyMap.Get(graph);

	        foreach (Edge edge in graph.Edges) 
	        {
	            if (!AssignBackLoopProxiesToCommonGroup(edge, context, proxyMap)) 
	            {
	                Node source = edge.Source;
	                Node target = edge.Target;
	                HierarchicalLayoutNodeContext sourceNodeContext = context.GetNodeContext(source);
	                HierarchicalLayoutNodeContext targetNodeContext = context.GetNodeContext(target);

	                if (targetNodeContext.Type == HierarchicalLayoutNodeType.TargetBackLoopProxy) 
	                {
	                    Node targetProxy = targetNodeContext.AssociatedNode;
	                    if (context.GetNodeContext(targetProxy).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && sourceNodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy)
	                    {
	                        // try to keep source proxy and target proxy in the same subgraph
	                        GroupItem commonGroup = GetParentItem(GetParentItem(targetProxy));
	                        if (sourceNodeContext.Layer >= commonGroup.FirstLayer.Index && sourceNodeContext.Layer <= commonGroup.LastLayer.Index) 
	                        {
	                            commonGroup = ResolveGroup(proxyMap, commonGroup);
	                            ClampColumn(commonGroup.Node, sourceNodeContext);
	                            ClampColumn(commonGroup.Node, targetNodeContext);
	                            SetGroup(target, commonGroup);
	                            SetGroup(source, commonGroup);
	                            commonGroup.AddChild(target);
	                            commonGroup.AddChild(source);
	                            continue;
	                        }
	                    }
	                    GroupItem sourceGroup = null;
	                    // A source back-loop proxy is placed through its associated node; for a
	                    // ProxyForEdgeAtGroup this is the group above that proxy's group.
	                    if (sourceNodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy) 
	                    {
	                        Node sourceProxy = sourceNodeContext.AssociatedNode;
	                        if (context.GetNodeContext(sourceProxy).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	                        {
	                            sourceGroup = GetParentItem(GetParentItem(sourceProxy));
	                        } 
	                        else 
	                        {
	                            sourceGroup = GetParentItem(sourceNodeContext.AssociatedNode);
	                        }
	                        sourceGroup = ResolveGroup(proxyMap, sourceGroup);
	                        ClampColumn(sourceGroup.Node, sourceNodeContext);
	                        SetGroup(source, sourceGroup);
	                        sourceGroup.AddChild(source);
	                    } 
	                    else if (sourceNodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	                    {
	                        sourceGroup = GetParentItem(GetParentItem(source));
	                    } 
	                    else
	                    {
	                        sourceGroup = GetParentItem(source);
	                    }
	                    int targetLayerIndex = targetNodeContext.Layer;
	                    GroupItem item = sourceGroup;
	                    // Walks outward until a group's LastLayer reaches the target layer or the
	                    // root is reached; a start group spanning layers 1 to 3 with the target at
	                    // layer 5 moves up to a parent spanning 0 to 6.
	                    for (; item != this && item.LastLayer.Index < targetLayerIndex; item = GetParentItem(item)) 
	                    {
	                    }
	                    item = ResolveGroup(proxyMap, item);

	                    ClampColumn(item.Node, targetNodeContext);
	                    SetGroup(target, item);
	                    item.AddChild(target);

	                } 
	                else if (sourceNodeContext.Type == HierarchicalLayoutNodeType.SourceBackLoopProxy) 
	                {
	                    GroupItem targetGroup;
	                    if (targetNodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	                    {
	                        targetGroup = GetParentItem(GetParentItem(target));
	                    } 
	                    else 
	                    {
	                        targetGroup = GetParentItem(target);
	                    }
	                    int sourceLayerIndex = sourceNodeContext.Layer;
	                    GroupItem item = targetGroup;
	                    for (; item != this && item.FirstLayer.Index > sourceLayerIndex; item = GetParentItem(item)) 
	                    { 
	                    }
	                    item = ResolveGroup(proxyMap, item);
	                    ClampColumn(item.Node, sourceNodeContext);
	                    SetGroup(source, item);
	                    item.AddChild(source);
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// Places each same-layer center node by looking at the proxies on its first in-edge and
	    /// first out-edge.
	    /// </summary>
	    internal void AssignSameLayerCenterNodes(HierarchicalLayoutContext context)
	    {
	        GroupProxyMap proxyMap = GroupProxyMap.Get(graph);
	        foreach (Node centerNode in graph.Nodes) 
	        {
	            HierarchicalLayoutNodeContext centerNodeContext = context.GetNodeContext(centerNode);
	            if (centerNodeContext.Type == HierarchicalLayoutNodeType.SameLayerCenterNode) 
	            {
	                Node sourceProxy = centerNode.FirstInEdge.Source;
	                HierarchicalLayoutNodeContext sourceProxyContext = context.GetNodeContext(sourceProxy);
	                Node targetProxy = centerNode.FirstOutEdge.Target;
	                HierarchicalLayoutNodeContext targetProxyContext = context.GetNodeContext(targetProxy);

	                // The source proxy's group is the default when no case below matches.
	                GroupItem parentGroup = GetParentItem(sourceProxy);

	                // With two group proxies, IsInGroup between their group nodes decides which
	                // group's parent is used, and equal group nodes use the parent of that group.
	                if (sourceProxyContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup && targetProxyContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	                {
	                    if (owner.IsInGroup(sourceProxyContext.GroupNode, targetProxyContext.GroupNode)) 
	                    {
	                        parentGroup = GetParentItem(targetProxyContext.GroupNode);
	                    } 
	                    else if (owner.IsInGroup(targetProxyContext.GroupNode, sourceProxyContext.GroupNode)) 
	                    {
	                        parentGroup = GetParentItem(sourceProxyContext.GroupNode);
	                    } 
	                    else if (targetProxyContext.GroupNode == sourceProxyContext.GroupNode) 
	                    {
	                        parentGroup = GetParentItem(sourceProxyContext.GroupNode);
	                    }
	                } 
	                else if (sourceProxyContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	                {
	                    parentGroup = GetParentItem(sourceProxyContext.GroupNode);
	                } 
	                else if (targetProxyContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	                {
	                    parentGroup = GetParentItem(targetProxyContext.GroupNode);
	                } 
	                else if (sourceProxyContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend) 
	                {
	                    if (targetProxyContext.Type == HierarchicalLayoutNodeType.Regular) 
	                    {
	                        parentGroup = GetParentItem(targetProxy);
	                    } 
	                    else 
	                    {
	                        parentGroup = owner.GetCommonGroupItem(sourceProxy, targetProxy);
	                    }
	                } 
	                else if (targetProxyContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend) 
	                {
	                    if (sourceProxyContext.Type == HierarchicalLayoutNodeType.Regular) 
	                    {
	                        parentGroup = GetParentItem(sourceProxy);
	                    } 
	                    else 
	                    {
	                        parentGroup = owner.GetCommonGroupItem(sourceProxy, targetProxy);
	                    }
	                }
	                // Every branch ends here, so proxy-map replacement, clamping and adding apply
	                // to every center node.
	                parentGroup = ResolveGroup(proxyMap, parentGroup);

	                ClampColumn(parentGroup.Node, centerNodeContext);
	                SetGroup(centerNode, parentGroup);
	                parentGroup.AddChild(centerNode);
	            }
	        }
	    }

	    /// <summary>
	    /// When the map lists the group's node, the parent item of its replacement node is
	    /// returned; a null map or an unlisted node returns the group unchanged.
	    /// </summary>
	    private GroupItem ResolveGroup(GroupProxyMap proxyMap, GroupItem target)
	    {
	        if (proxyMap != null && proxyMap.Contains(target.Node)) 
	        {
	            return GetParentItem(proxyMap.GetReplacement(target.Node));
	        }
	        return target;
	    }

	    /// <summary>
	    /// Calls ExpandLayer on each group listed in this root's layer items, layer by layer; plain
	    /// nodes in those lists are skipped, so AssignLayerItems must have run.
	    /// </summary>
	    public void ExpandLayers(HierarchicalLayoutContext context)
	    {
	        IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
	        for (int i = 0; i < layers.Count; i++)
	        {
	            for (ListCell<object> item = GetLayerItems(i).FirstCell; item != null; item = item.Next)
	            {
	                if (item.Info is GroupItem)
	                {
	                    ((GroupItem)item.Info).ExpandLayer(i, context);
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// Chooses the group for a SourceGroupNode or TargetGroupNode at layerId, from the groups
	    /// enclosing the nodes it connects on both sides.
	    /// </summary>
	    private GroupItem FindGroupForGroupConnector(int layerId, Node node, bool source)
	    {
	        // Source connectors accept groups ending one layer before layerId, target connectors
	        // groups starting one layer after; a source connector at layer 4 accepts a group
	        // spanning 1 to 3 because 3 + 1 >= 4.
	        int inLayerMinus = source ? 0 : 1;
	        int inLayerPlus = source ? 1 : 0;
	        HashMap<GroupItem, object> depthMap = new HashMap<GroupItem, object>();
	        ItemSet<GroupItem> visited = new ItemSet<GroupItem>();

	        if (source) 
	        {
	            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(node.FirstInEdge.Source);
	            // A group proxy next to the connector decides directly: the answer is the parent
	            // of that proxy's group.
	            if (sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) 
	            {
	                return GetParentItem(owner.GetGroupItem(sourceContext.GroupNode));
	            }
	        } 
	        else 
	        {
	            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(node.FirstOutEdge.Target);
	            if (targetContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup) {
	                return GetParentItem(owner.GetGroupItem(targetContext.GroupNode));
	            }
	        }
	        // Predecessor side first; depthMap gives each qualifying ancestor its distance from
	        // the outermost one, so for ancestors [G2, G1, R] G2 gets 3, G1 2 and R 1.
	        YList<Node> junctionNodes = CollectJunctionNodes(node, true);

	        HashMap<GroupItem, int> containsNodesSet = new HashMap<GroupItem, int>();
	        YList<GroupItem> sourceBreadCrumbList = new YList<GroupItem>();
	        foreach (Node junctionNode in junctionNodes)
	        {
	            GroupItem group2 = GetParentItem(junctionNode);
	            if (group2 != null)
	            {
	                if (containsNodesSet.ContainsKey(group2))
	                {
	                    int l = containsNodesSet[group2];
	                    containsNodesSet[group2] = l + 1;
	                }
	                else
	                {
	                    containsNodesSet[group2] = 1;
	                }
	            }
	            YList<GroupItem> breadCrumbList = GetAncestors(junctionNode);
	            int breadCrumbCount = breadCrumbList.Count;
	            for (ListCell<GroupItem> item = breadCrumbList.FirstCell; item != null; item = item.Next) 
	            {
	                GroupItem parent = item.Info;
	                if (parent.LastLayer.Index + inLayerPlus >= layerId && parent.FirstLayer.Index - inLayerMinus <= layerId && !visited.Contains(parent)) {
	                    sourceBreadCrumbList.Add(parent);
	                    visited.Add(parent);
	                    depthMap[parent] = breadCrumbCount;
	                }
	                breadCrumbCount--;
	            }
	        }
	        // With several predecessor junctions, the first qualifying ancestor that directly
	        // contains all of them is returned.
	        if (source && junctionNodes.Count > 1)
	        {
	            foreach (GroupItem group in sourceBreadCrumbList)
	            {
	                if (containsNodesSet.ContainsKey(group) && containsNodesSet[group] == junctionNodes.Count)
	                {
	                    return group;
	                }
	            }
	        }
	        // Successor side: groups already seen on the predecessor side go to the alternative
	        // list, new ones are appended to the source list with their own depth.
	        YList<Node> targetJunctionNodes = CollectJunctionNodes(node, false);
	        YList<GroupItem> primaryBreadCrumbList = new YList<GroupItem>();
	        YList<GroupItem> alternativeBreadCrumbList = new YList<GroupItem>();
	        visited.Clear();
	        containsNodesSet.Clear();
	        foreach (Node junctionNode in targetJunctionNodes)
	        {
	            GroupItem parentGroup2 = GetParentItem(junctionNode);
	            if (parentGroup2 != null)
	            {
	                if (containsNodesSet.ContainsKey(parentGroup2))
	                {
	                    int l = containsNodesSet[parentGroup2];
	                    containsNodesSet[parentGroup2] = l + 1;
	                }
	                else
	                {
	                    containsNodesSet[parentGroup2] = 1;
	                }
	            }
	            YList<GroupItem> breadCrumbList = GetAncestors(junctionNode);
	            int breadCrumbCount = breadCrumbList.Count;
	            for (ListCell<GroupItem> item = breadCrumbList.FirstCell; item != null; item = item.Next) 
	            {
	                GroupItem parent = item.Info;
	                if (parent.LastLayer.Index + inLayerPlus >= layerId && parent.FirstLayer.Index - inLayerMinus <= layerId) 
	                {
	                    if (!visited.Contains(parent)) 
	                    {
	                        primaryBreadCrumbList.Add(parent);
	                        visited.Add(parent);
	                        if (depthMap.ContainsKey(parent)) {
	                            alternativeBreadCrumbList.Add(parent);
	                        } 
	                        else 
	                        {
	                            sourceBreadCrumbList.Add(parent);
	                            depthMap[parent] = breadCrumbCount;
	                        }
	                    }
	                    breadCrumbCount--;
	                }
	            }
	        }

	        // The same direct-containment test as above, applied to the successor junctions of a
	        // target connector.
	        if (!source && targetJunctionNodes.Count > 1)
	        {
	            foreach (GroupItem g in primaryBreadCrumbList)
	            {
	                if (containsNodesSet.ContainsKey(g) && containsNodesSet[g] == targetJunctionNodes.Count)
	                {
	                    return g;
	                }
	            }
	        }

	        // Groups found on both sides are preferred; otherwise the candidates from either side
	        // are used.
	        YList<GroupItem> nonEmptyBreadCrumbList = alternativeBreadCrumbList.Count == 0 ? sourceBreadCrumbList : alternativeBreadCrumbList;

	        if (nonEmptyBreadCrumbList.Count == 0) 
	        {
	            // No candidate qualifies for this layer.
	            return null;
	        } 

	        // The deepest candidate wins, and on equal depth the earlier one is kept.
	        GroupItem maxGroup = nonEmptyBreadCrumbList.First;
	        int maxMemberCount = (int)depthMap[maxGroup];
	        foreach (GroupItem parent in nonEmptyBreadCrumbList) 
	        {
	            int memberCount = (int)depthMap[parent];
	            if (maxMemberCount < memberCount) 
	            {
	                maxGroup = parent;
	                maxMemberCount = memberCount;
	            }
	        }

	        return maxGroup;
	    }

	    /// <summary>
	    /// Collects the nearest neighbours on one side that are not group connector nodes, passing
	    /// through chains of SourceGroupNode and TargetGroupNode nodes by a stack walk.
	    /// </summary>
	    private YList<Node> CollectJunctionNodes(Node node, bool isInEdge)
	    {
	        YList<Node> outList = new YList<Node>();
	        YList<Node> nodeStack = new YList<Node>();
	        if (isInEdge)
	        {
	            nodeStack.AddAll(node.Predecessors);
	        }
	        else
	        {
	            nodeStack.AddAll(node.Successors);
	        }
	        while (nodeStack.Count != 0) 
	        {
	            Node neighbour = nodeStack.Pop();
	            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(neighbour);
	            if (nodeContext.Type == HierarchicalLayoutNodeType.SourceGroupNode || nodeContext.Type == HierarchicalLayoutNodeType.TargetGroupNode) 
	            {
	                if (isInEdge) 
	                {
	                    nodeStack.AddAll(neighbour.Predecessors);
	                }
	                else
	                {
	                    nodeStack.AddAll(neighbour.Successors);
	                }
	            }
	            else
	            {
	                outList.Add(neighbour);
	            }
	        }
	        return outList;
	    }

	    /// <summary>
	    /// Places every group connector node in the group chosen by FindGroupForGroupConnector, so
	    /// layer spans must be current.
	    /// </summary>
	    internal void AssignGroupConnectorNodes(HierarchicalLayoutContext context)
	    {
	        IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
	        for (int i = 0; i < layers.Count; i++)
	        {
	            for (ListCell<Node> item = layers[i].Nodes.FirstCell; item != null; item = item.Next) 
	            {
	                Node node = item.Info;
	                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
	                if (nodeContext.Type == HierarchicalLayoutNodeType.SourceGroupNode) 
	                {
	                    GroupItem parent = FindGroupForGroupConnector(i, node, true);
	                    ClampColumn(parent.Node, nodeContext);
	                    nodeContext.GroupNode = parent.Node;
	                    AddToGroup(node, parent);
	                } 
	                else if (nodeContext.Type == HierarchicalLayoutNodeType.TargetGroupNode) 
	                {
	                    GroupItem parent = FindGroupForGroupConnector(i, node, false);
	                    ClampColumn(parent.Node, nodeContext);
	                    nodeContext.GroupNode = parent.Node;
	                    AddToGroup(node, parent);
	                }
	            }
	        }
	    }

	    /// <summary>
	    /// Rebuilds each group's per-layer item lists from the current layers and node contexts.
	    /// </summary>
	    public void AssignLayerItems(HierarchicalLayoutContext context)
	    {
	        for (int i = 0; i < groups.Count; i++)
	        {
	            // Lists are cleared first so nodes moved to another group are not listed twice.
	            groups[i].ClearLayerItems();
	        }
	        IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
	        for (int i = 0; i < layers.Count; i++)
	        {
	            for (ListCell<Node> item = layers[i].Nodes.FirstCell; item != null; item = item.Next)
	            {
	                Node node = item.Info;
	                GroupItem groupItem = GetParentItem(node);
	                groupItem.GetLayerItems(i).Add(node);
	                // A GroupBegin node's group also enters its enclosing group's list at that
	                // layer, so the nested group appears there as one item.
	                if (context.GetNodeContext(node).Type == HierarchicalLayoutNodeType.GroupBegin) 
	                {
	                    GetParentItem(groupItem).GetLayerItems(i).Add(groupItem);
	                }
	            }
	        }
	    }
	}
}
