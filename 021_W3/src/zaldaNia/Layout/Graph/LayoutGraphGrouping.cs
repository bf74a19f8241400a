/*
 * Maintains a parent–child grouping over the nodes of a LayoutGraph, with null standing for a
 * virtual root. Per-node GroupInfo records are stored in the graph context under a private data
 * key. Each info owns a representative node in a separate HierarchyGraph, where an edge runs from
 * child to parent. A reverse map turns infos back into nodes, and a root list holds the nodes
 * whose parent is the virtual root; both are built lazily by EnsureLocalGraphInformation on the
 * first query that needs them. Instances come from factory methods: a read-only view reads the
 * existing data, while ReplaceGrouping and CopyGrouping push a context layer and install a new
 * map, which Restore undoes. Every change to the context data bumps the context serial number, and
 * IsOutdated compares that number with the one recorded at setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Graph
{
    // edge: child --> parent
    // root: virtual root node
    public sealed class LayoutGraphGrouping
    {
        /// <summary>
        /// Graph whose nodes are grouped; its Context holds the grouping data and the serial number
        /// that IsOutdated compares.
        /// </summary>
        private readonly LayoutGraph _graph;
        
        /// <summary>
        /// Nodes known to this instance: a snapshot taken at construction, to which
        /// EnsureLocalGraphInformation appends nodes added to the graph later. Stays null when
        /// ReplaceGrouping's callbacks produced at least one info, because local information is
        /// complete from the start there.
        /// </summary>
        private readonly IList<Node> _nodesOrNull;
        
        /// <summary>
        /// Node-to-info map taken from or added to the context; null when a read-only or internal
        /// view finds no grouping data, and then every node is reported as a root member.
        /// </summary>
        private IMapper<Node, GroupInfo> _nodeGroupInfoMapperOrNull;
        /// <summary>
        /// Reverse map from info to node with default null, so an info whose node is unknown to
        /// this instance maps to null and is skipped by the child and descendant queries.
        /// </summary>
        private readonly DictionaryMapper<GroupInfo, Node /*may be null*/> _groupInfoNodeMapper = new DictionaryMapper<GroupInfo, Node>((Node)null);
        /// <summary>
        /// Hierarchy graph in which LookupInitGroupInfo creates new infos; it is taken from an
        /// existing info or created when the first info is needed.
        /// </summary>
        private HierarchyGraph /*may be null*/ _graphMemberShipEdges; // optimization that doubles as graphHasNodes
        
        /// <summary>
        /// Set once the root list and reverse map are complete; guards EnsureLocalGraphInformation
        /// and is also set directly by ClearGrouping and by the relation-building constructor.
        /// </summary>
        private bool _hasLocalGraphInformation;
        /// <summary>
        /// Undo step run by Restore; null for read-only views, so Restore does nothing there.
        /// </summary>
        private Action _restoreAction;
        /// <summary>
        /// Context serial number right after this instance set itself up; any later increment,
        /// including one made by another grouping or by HideGrouping, makes IsOutdated true.
        /// </summary>
        private int _lastContextLayerInitialized;
        
        /// <summary>
        /// Children of the virtual root, in the order they were found or attached.
        /// </summary>
        private readonly YList<Node> _implicitRoot = new YList<Node>();
        /// <summary>
        /// When true, ClearGrouping, SetParent and SetIsGroupNode throw, and
        /// EnsureLocalGraphInformation installs no new map.
        /// </summary>
        private readonly bool _isReadOnlyViewOfOriginalGrouping;

        // infos do not reveal information wether they are implicitly included
        // or not.
        [NotNull]
        private static readonly NodeDataKey<GroupInfo> NodeGroupingInfoDataKey
            = new NodeDataKey<GroupInfo>("zaldaNia.Layout.Graph.LayoutGraphGrouping.NodeGroupingInfoDataKey");

        /// <summary>
        /// Wraps whatever grouping the context currently holds without pushing a layer, so no
        /// restore action is set.
        /// </summary>
        internal LayoutGraphGrouping([NotNull] LayoutGraph graph, bool readOnly)
        {
            _graph = graph;
            _isReadOnlyViewOfOriginalGrouping = readOnly;

            // May be null when the graph has no grouping data.
            _nodeGroupInfoMapperOrNull = graph.Context.GetItemData(NodeGroupingInfoDataKey);
            // Copied into a list so EnsureLocalGraphInformation can append nodes added to the
            // graph later.
            _nodesOrNull = graph.Nodes.ToList();
            _lastContextLayerInitialized = graph.Context.ContextStateSerialNumber;
        }
        
        /// <summary>
        /// Builds a fresh grouping inside a newly pushed context layer, from the two callbacks when
        /// either is given, otherwise with every node at the root.
        /// </summary>
        private LayoutGraphGrouping([NotNull] LayoutGraph graph, [CanBeNull] Func<Node, bool> isGroupNode, [CanBeNull] Func<Node, Node> getParent)
        {
            _graph = graph; 

            var creationLayer = _graph.Context.PushLayer();
            // The layer and memento captured here are what the restore action checks against and
            // pops.
            var restoreMementoGraph = _graph.Context.GetMemento();
            _restoreAction = () =>
            {
                // Throws only when the memento has changed and the context is still inside a
                // layer; otherwise the creation layer is popped.
                if (!ReferenceEquals(_graph.Context.GetMemento(), restoreMementoGraph) && _graph.Context.IsInLayer)
                {
                    throw new InvalidOperationException("Trying to discard grouping at a time where the current context layer is not the context layer at the time of creating the grouping.");
                }
                creationLayer.Restore();
                // need to forbid this specific RestoreToken by incrementing this value
                // self mutation doesn't need to work
                var contextState = _graph.Context.ContextStateSerialNumber;
                _graph.Context.SetContextStateSerialNumber(contextState + 1);
            };
            // New empty map; it replaces any previous grouping data once it is added to the
            // context at the end.
            _nodeGroupInfoMapperOrNull = new DictionaryMapper<Node, GroupInfo>((GroupInfo)null);
            // Without callbacks no infos exist and local information stays unbuilt;
            // EnsureLocalGraphInformation later puts every node at the root.
            if (isGroupNode == null && getParent == null)
            {
                _nodesOrNull = _graph.Nodes.ToList();
            }
            else
            {
                // build from given mapping data (isGroupNode and (stringy defined) parent)
                foreach (var node in _graph.Nodes)
                {
                    // A missing callback counts as "not a group" or "no parent".
                    var isGroup = isGroupNode != null && isGroupNode(node);
                    var parent = getParent != null ? getParent(node) : null;

                    // explicit group or explicit parent
                    if (isGroup || parent != null)
                    {
                        // Created lazily, so its absence after the loop shows that no node was a
                        // group or had a parent.
                        if (_graphMemberShipEdges == null)
                        {
                            _graphMemberShipEdges = new HierarchyGraph();
                        }
                        var info = LookupInitGroupInfo(node);
                        // Sets the flag from the callback, also for an info created earlier as
                        // some other node's parent.
                        info.IsExplicitGroup = isGroup;
                        if (parent != null)
                        {
                            // Creates the parent's info if its node has not been visited yet.
                            var parentInfo = LookupInitGroupInfo(parent);
                            _graphMemberShipEdges.SetParentOfNode(info.Representative, parentInfo != null ? parentInfo.Representative : null);
                        }
                    }

                    // Example: A is a group, getParent(B) returns A, C is neither; the loop gives
                    // A and B infos, an edge from B's representative to A's, and a root list of
                    // [A, C].
                    if (parent == null)
                    {
                        _implicitRoot.Add(node);
                    }
                }

                // Here the root list holds every node, so it becomes the node list and is emptied;
                // EnsureLocalGraphInformation rebuilds it on first use.
                if (_graphMemberShipEdges == null)
                {
                    // we actually don't have a grouping
                    // root is actually everything, there are no children elsewhere
                    _nodesOrNull = _implicitRoot.ToList();
                    _implicitRoot.Clear();
                }
                else
                {
                    // Infos, reverse map and root list are already complete, so
                    // EnsureLocalGraphInformation will return at once and _nodesOrNull stays null.
                    _hasLocalGraphInformation = true;
                }
            }

            // Installing the map and bumping the serial number makes older grouping instances
            // report IsOutdated; the new value is recorded so this instance does not.
            _graph.Context.AddItemData(NodeGroupingInfoDataKey, _nodeGroupInfoMapperOrNull);
            var serialNumber = _graph.Context.ContextStateSerialNumber;
            _graph.Context.SetContextStateSerialNumber(serialNumber + 1);
            _lastContextLayerInitialized = _graph.Context.ContextStateSerialNumber;
        }

        /// <summary>
        /// Shares the current grouping data; every modifying call on the result throws.
        /// </summary>
        [NotNull]
        public static LayoutGraphGrouping CreateReadOnlyView([NotNull] LayoutGraph graph)
        {
            return new LayoutGraphGrouping(graph, true);
        }
        
        /// <summary>
        /// Replaces the grouping in a new context layer that Restore pops again; with no callbacks
        /// all nodes start at the root.
        /// </summary>
        [NotNull]
        public static LayoutGraphGrouping ReplaceGrouping(
            [NotNull] LayoutGraph graph,
            [CanBeNull] Func<Node, bool> isGroupNode = null,
            [CanBeNull] Func<Node, Node> getParent = null)
        {
            return new LayoutGraphGrouping(graph, isGroupNode, getParent);
        }
        
        /// <summary>
        /// Copies through the graph's own IsGroupNode and GetParent, which the constructor calls
        /// before it adds its new map; an ungrouped graph gets an empty grouping instead.
        /// </summary>
        [NotNull]
        public static LayoutGraphGrouping CopyGrouping([NotNull] LayoutGraph graph)
            => IsGrouped(graph) ? new LayoutGraphGrouping(graph, graph.IsGroupNode, graph.GetParent) : new LayoutGraphGrouping(graph, null, null);

        /// <summary>
        /// Hides the grouping data in a new layer and returns a token that undoes it; when no data
        /// exists the token does nothing.
        /// </summary>
        [NotNull]
        public static RestoreToken HideGrouping([NotNull] LayoutGraph graph)
        {
            if (graph.Context.GetItemData(NodeGroupingInfoDataKey) != null)
            {
                // Hiding comes before the layer push, and the token undoes them in reverse order:
                // pop the layer, then unhide.
                var undoHide = graph.Context.HideItemData(NodeGroupingInfoDataKey);
                var restoreLayer = graph.Context.PushLayer();

                // The increment makes instances created before the hide report IsOutdated.
                var contextState = graph.Context.ContextStateSerialNumber;
                // need to forbid this specific RestoreToken by incrementing this value
                // self mutation doesn't need to work
                graph.Context.SetContextStateSerialNumber(contextState + 1);
                
                return RestoreToken.Create(() =>
                {
                    restoreLayer.Restore();
                    undoHide.Restore();
                    
                    // Bumping again makes instances created while the data was hidden outdated as
                    // well.
                    contextState = graph.Context.ContextStateSerialNumber;
                    // need to forbid this specific RestoreToken by incrementing this value
                    // self mutation doesn't need to work
                    graph.Context.SetContextStateSerialNumber(contextState + 1);
                });
            }

            // Token with no action: restoring it has no effect.
            return RestoreToken.Create(null);
        }
        
        /// <summary>
        /// Builds the root list and the info-to-node map on first need; afterwards it does nothing
        /// until the instance is recreated; clearing the grouping rebuilds the root list.
        /// </summary>
        private void EnsureLocalGraphInformation()
        {
            // Once set, nodes added to the graph afterwards are no longer picked up.
            if (_hasLocalGraphInformation)
                return;

            // No grouping data: every node becomes a root member. A writable instance also
            // installs an empty map and hierarchy graph so later writes have a place to go, and
            // Restore then removes that map.
            if (_nodeGroupInfoMapperOrNull == null)
            {
                if (!_isReadOnlyViewOfOriginalGrouping)
                {
                    _nodeGroupInfoMapperOrNull = new DictionaryMapper<Node, GroupInfo>((GroupInfo)null);
                    _graph.Context.AddItemData(NodeGroupingInfoDataKey, _nodeGroupInfoMapperOrNull);
                    var contextState = _graph.Context.ContextStateSerialNumber;
                    _graph.Context.SetContextStateSerialNumber(contextState + 1);
                    _lastContextLayerInitialized = _graph.Context.ContextStateSerialNumber;
                    _restoreAction = RemoveGroupingData;
                    _graphMemberShipEdges = new HierarchyGraph();
                }
                
                // Reads the snapshot, not the current graph, so in this branch nodes added after
                // construction are not in the root list.
                _implicitRoot.AddAll(_nodesOrNull);
            }
            else
            {
                // Merges nodes added to the graph since construction, keeping the snapshot order
                // and skipping duplicates.
                var needToVisitAllNodes = new HashSet<Node>();
                needToVisitAllNodes.UnionWith(_nodesOrNull);
                
                foreach (var node in _graph.Nodes)
                {
                    if (needToVisitAllNodes.Add(node))
                    {
                        _nodesOrNull.Add(node);
                    }
                }

                // This first pass fills the reverse map for every known node, so the second pass
                // can tell whether a parent belongs to this grouping.
                foreach (var node in _nodesOrNull)
                {
                    var info = _nodeGroupInfoMapperOrNull[node];
                    if (info != null)
                    {
                        _groupInfoNodeMapper[info] = node;
                        if (_graphMemberShipEdges == null)
                        {
                            // The hierarchy graph of the first info found is used for all later
                            // work here.
                            _graphMemberShipEdges = info.HierarchyGraphInOrigin;
                        }
                    }
                }

                foreach (var node in _nodesOrNull)
                {
                    var info = _nodeGroupInfoMapperOrNull[node];
                    if (info == null)
                    {
                        _implicitRoot.Add(node);
                        continue;
                    }

                    var parentInfo = _graphMemberShipEdges.GetParentOfNode(info.Representative);
                    // A parent whose info maps to no known node is treated as the root. Example:
                    // B's parent info belongs to a node outside the graph, so B joins the root
                    // list.
                    if (parentInfo == null || _groupInfoNodeMapper[parentInfo] == null)
                    {
                        _implicitRoot.Add(node);
                    }
                }

                // Reached only when no known node has an info.
                if (_graphMemberShipEdges == null)
                {
                    _graphMemberShipEdges = new HierarchyGraph();
                }
            }

            _hasLocalGraphInformation = true;
        }

        internal bool IsOutdated
        {
            get
            {
                // Example: set up at serial 5; a HideGrouping on the same graph sets 6, so this
                // returns true until a new instance is made.
                return _lastContextLayerInitialized != _graph.Context.ContextStateSerialNumber;
            }
        }

        // ======================== PUBLIC ========================

        public bool ClearGrouping()
        {
            if (_isReadOnlyViewOfOriginalGrouping)
            {
                throw new InvalidOperationException("Modification is not allowed on a read-only view of the grouping hierarchy.");
            }

            // Only a DictionaryMapper can be emptied; a null or other map leaves everything
            // unchanged and returns false.
            var mapper = _nodeGroupInfoMapperOrNull as DictionaryMapper<Node, GroupInfo>;
            if (mapper == null) return false;
            // Without a local hierarchy graph, the one referenced by the first entry is fetched so
            // its edges get cleared too.
            if (_graphMemberShipEdges == null && mapper.GetCount() > 0)
            {
                _graphMemberShipEdges = mapper.Entries.First().Value.HierarchyGraphInOrigin;
            }
            
            // Both directions of the map and the hierarchy edges are emptied together, so no info
            // remains reachable.
            mapper.Clear();
            _groupInfoNodeMapper.Clear();
            _graphMemberShipEdges?.Clear();
            // With every info gone, all nodes of the graph are root members.
            _implicitRoot.Clear();
            _implicitRoot.AddAll(_graph.Nodes);
            // Marked complete so EnsureLocalGraphInformation does not rerun over the emptied map.
            _hasLocalGraphInformation = true;
            
            return true;
        }
        
        /// <summary>
        /// Returns null for root members, and also when the parent's info has no node in this
        /// grouping.
        /// </summary>
        [CanBeNull]
        public Node GetParent([NotNull] Node node)
        {
            if (node == null)
            {
                throw new ArgumentException("Given node is the virtual root!");
            }

            // The info's own hierarchy graph answers, so nodes without a parent never trigger the
            // local build.
            var info = _nodeGroupInfoMapperOrNull?[node];
            var parentInfo = info?.HierarchyGraphInOrigin.GetParentOfNode(info.Representative);
            if (parentInfo != null)
            {
                EnsureLocalGraphInformation();
                return _groupInfoNodeMapper[parentInfo];
            }
            return null;
        }
        
        /// <summary>
        /// Moves node under parent, or to the root when parent is null; throws on a read-only view,
        /// on a null node and when the move would create a cycle.
        /// </summary>
        public void SetParent([NotNull] Node node, [CanBeNull] Node parent)
        {
            if (_isReadOnlyViewOfOriginalGrouping)
            {
                throw new InvalidOperationException("Modification is not allowed on a read-only view of the grouping hierarchy.");
            }
            
            if (node == null)
            {
                throw new ArgumentException("Given node is the virtual root!");
            }

            var childInfo = _nodeGroupInfoMapperOrNull?[node];
            if (childInfo == null && parent == null)
            {
                // nothing changes since no one called the childInfo so far which implicitly made this node a member of true root
                return;
            }

            var oldParentInfo = childInfo?.HierarchyGraphInOrigin.GetParentOfNode(childInfo.Representative);
            if (parent == null && oldParentInfo == null)
            {
                // nothing changes since this node has no parent so far
                return;
            }

            // now we actually need to prove that our graph thing is built with all local (or sufficiently many) nodes
            EnsureLocalGraphInformation();

            if (childInfo == null)
            {
                // create the new info that we want to create a relation for implicitly added node
                childInfo = LookupInitGroupInfo(node);
            }
            
            // Creates infos for both nodes if needed, neither marked as an explicit group; these
            // infos stay even if the cycle check below throws.
            var parentInfo = parent != null ? LookupInitGroupInfo(parent) : null;

            var parentInfoCheck = parentInfo;
            // Walks from the new parent up to the root; meeting the child means the child is an
            // ancestor of the parent. Example: B is in A; SetParent(A, B) starts at B, steps to A
            // and throws. SetParent(A, A) throws on the first step.
            while (parentInfoCheck != null)
            {
                if (parentInfoCheck == childInfo)
                {
                    throw new InvalidOperationException("Cannot make 'child' a descendant of itself.");
                }

                parentInfoCheck = parentInfoCheck.HierarchyGraphInOrigin.GetParentOfNode(parentInfoCheck.Representative);
            }

            // everything okay, checked graph structure - now apply it

            if (!ReferenceEquals(oldParentInfo, parentInfo))
            {
                // fix _implicitRoot
                if (oldParentInfo == null)
                {
                    // Leaving the root: the node had no parent before.
                    _implicitRoot.Remove(node);
                }
                else if (parentInfo == null)
                {
                    _implicitRoot.Add(node);
                }

                // SetParentOfNode replaces any old edge, so the child keeps at most one parent
                // edge.
                _graphMemberShipEdges.SetParentOfNode(childInfo.Representative, parentInfo != null ? parentInfo.Representative : null);
            }
        }

        /// <summary>
        /// Checks only the stored edge without building local information; unlike GetParent it
        /// returns true even when the parent's info has no node in this grouping.
        /// </summary>
        public bool HasParent([CanBeNull] Node node)
        {
            if (node == null)
            {
                return false;
            }

            var info = _nodeGroupInfoMapperOrNull?[node];
            return info?.HierarchyGraphInOrigin.GetParentOfNode(info.Representative) != null;
        }
        
        /// <summary>
        /// The virtual root is represented by null throughout; pass null to GetChildren or
        /// GetDescendants to query it.
        /// </summary>
        [CanBeNull]
        public Node Root
        {
            get
            {
                return null;
            }
        }
        
        /// <summary>
        /// For null returns the root list; otherwise the direct children from the hierarchy graph,
        /// mapped back to nodes. A node without an info yields an empty list, and IsExplicitGroup
        /// is not consulted.
        /// </summary>
        [NotNull]
        public ILinkedItemEnumerable<Node> GetChildren([CanBeNull] Node parent)
        {
            if (parent == null)
            {
                EnsureLocalGraphInformation();
                return _implicitRoot.AsLinkedItemEnumerable();
            }
            else
            {
                var info = _nodeGroupInfoMapperOrNull?[parent];
                if (info == null)
                {
                    return new YList<Node>();
                }
                EnsureLocalGraphInformation();
                var result = new YList<Node>();
                foreach (var child in _graphMemberShipEdges.GetInEdgesOfNode(info.Representative))
                {
                    var childNode = _groupInfoNodeMapper[child];
                    // childNode == null if synthetic groups are introduced in _graph
                    // (and new grouping structures reside there)
                    if (childNode != null)
                    {
                        result.AddLast(childNode);
                    }
                }

                return result;
            }
        }
        
        /// <summary>
        /// Depth-first, each node before its own descendants, children in in-edge order. Example: A
        /// holds B and C, listed B first, and B holds D; GetDescendants(A) gives [B, D, C].
        /// </summary>
        [NotNull]
        public ILinkedItemEnumerable<Node> GetDescendants([CanBeNull] Node parent)
        {
            if (parent == null)
            {
                EnsureLocalGraphInformation();
                var result = new YList<Node>();
                // For the root, each top-level node is followed by its subtree.
                foreach (Node childNode in this._implicitRoot)
                {
                    result.Add(childNode);
                    result.AddAll(GetDescendants(childNode));
                }
                return result;
            }
            else
            {
                var info = _nodeGroupInfoMapperOrNull?[parent];
                if (info == null)
                {
                    return new YList<Node>();
                }
                EnsureLocalGraphInformation();
                var result = new YList<Node>();
                // ExistsInGraph prunes any info without a node here, together with its whole
                // subtree.
                foreach (var childGroup in _graphMemberShipEdges.GetDescendantsOfNode(info.Representative, ExistsInGraph))
                {
                    var childNode = _groupInfoNodeMapper[childGroup];
                    // childNode == null if synthetic groups are introduced in _graph
                    // (and new grouping structures reside there)
                    if (childNode != null)
                    {
                        result.AddLast(childNode);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The virtual root always counts as a group; other nodes only when their info has the
        /// explicit flag.
        /// </summary>
        public bool IsGroupNode([CanBeNull] Node node)
        {
            if (node == null) { return true; }
            var info = _nodeGroupInfoMapperOrNull?[node];
            return info != null && info.IsExplicitGroup;
        }
        
        /// <summary>
        /// Setting false on a node without an info does nothing; setting true creates an info with
        /// no parent. An existing info is updated in place without building local information.
        /// </summary>
        public void SetIsGroupNode([NotNull] Node node, bool isGroup)
        {
            if (_isReadOnlyViewOfOriginalGrouping)
            {
                throw new InvalidOperationException("Modification is not allowed on a read-only view of the grouping hierarchy.");
            }
            
            if (node == null)
            {
                throw new ArgumentException("Given node is the virtual root!");
            }

            var info = _nodeGroupInfoMapperOrNull?[node];
            if (info != null)
            {
                info.IsExplicitGroup = isGroup;
                return;
            }

            if (isGroup)
            {
                EnsureLocalGraphInformation();
                LookupInitGroupInfo(node).IsExplicitGroup = true;
            }
            // else implied since node without grouping info is no node group
        }
        
        public bool HasChildren([CanBeNull] Node node)
        {
            return HasChildrenInternal(node, true);
        }
        
        /// <summary>
        /// anyChild true accepts any child mapped to a node; false also requires that node to be
        /// contained in the graph. Null asks about the root, true when the graph has nodes. A node
        /// with children but without the explicit group flag returns false.
        /// </summary>
        internal bool HasChildrenInternal([CanBeNull] Node node, bool anyChild)
        {
            if (node == null) return !_graph.IsEmpty;

            var info = _nodeGroupInfoMapperOrNull?[node];
            if (info == null || !info.IsExplicitGroup)
            {
                return false;
            }

            // A cheap in-degree test on the representative avoids building local information for
            // childless groups.
            if (info.Representative.InDegree <= 0) return false;
            EnsureLocalGraphInformation();

            foreach (var child in _graphMemberShipEdges.GetInEdgesOfNode(info.Representative))
            {
                var childNode = _groupInfoNodeMapper[child];
                if (childNode != null)
                {
                    if (anyChild || _graph.Contains(childNode))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// True when both ends share a parent, including both lying at the root.
        /// </summary>
        public bool IsNormalEdge([NotNull] Edge edge)
        {
            return ReferenceEquals(GetParent(edge.Source), GetParent(edge.Target));
        }
        
        /// <summary>
        /// Walks up from node until the next step would be group, returning the ancestor directly
        /// inside group, or node itself. Example: D in B in A: (D, A) gives B, (D, null) gives A,
        /// and (D, X) with X no ancestor walks to the root and gives null.
        /// </summary>
        [CanBeNull]
        public Node GetRepresentative([NotNull] Node node, [CanBeNull] Node group)
        {
            if (node == null)
            {
                throw new ArgumentException("no representative for virtual root!");
            }
            var parent = GetParent(node);
            while (!ReferenceEquals(parent, group) && parent != null)
            {
                node = parent;
                parent = GetParent(parent);
            }
            if (parent == null && group != null)
            {
                return null;
            }
            return node;
        }
        
        /// <summary>
        /// Runs the undo step at most once; later calls do nothing.
        /// </summary>
        public void Restore()
        {
            _restoreAction?.Invoke();
            _restoreAction = null;
        }

        /// <summary>
        /// True when data exists and either is not a DictionaryMapper or holds at least one entry,
        /// so a cleared grouping counts as ungrouped.
        /// </summary>
        public static bool IsGrouped([NotNull] LayoutGraph graph)
        {
            var mapper = graph.Context.GetItemData(NodeGroupingInfoDataKey);
            if (mapper == null)
            {
                return false;
            }
            var dictMapper = mapper as DictionaryMapper<Node, GroupInfo>;
            return dictMapper == null || dictMapper.GetCount() > 0;
        }

        /// <summary>
        /// Decides from the first node that has an info: flat when no node has one or that info's
        /// hierarchy graph holds no edges, so infos without parents still count as flat.
        /// </summary>
        public static bool IsFlat([NotNull] LayoutGraph graph)
        {
            var nodeGroupingInfoData = graph.Context.GetItemData(NodeGroupingInfoDataKey);
            // We infer this means output grouping has no hierarchy structure.
            if (nodeGroupingInfoData == null)
            {
                return true;
            }
            
            // Otherwise, if the output grouping has any (implicit) children edge.
            var descendantNode = graph.Nodes.FirstOrDefault(node => nodeGroupingInfoData[node] != null);
            return descendantNode == null || nodeGroupingInfoData[descendantNode].HierarchyGraphInOrigin.IsEmpty();
        }

        /// <summary>
        /// Only proper ancestors are candidates: node1's chain is marked, then node2's chain is
        /// searched bottom-up for the first mark. Example: B and C both in A gives A; the same node
        /// twice gives its parent. The array is indexed by Index and sized by the node count of
        /// node1's graph.
        /// </summary>
        [CanBeNull]
        public Node GetNearestCommonAncestor([CanBeNull] Node node1, [CanBeNull] Node node2)
        {
            if (node1 == null || node2 == null)
            {
                return null;
            }
            
            if (ReferenceEquals(node1, node2)) return GetParent(node1);
            var marked = new int[node1.Graph.Nodes.Count];
            for (var p = GetParent(node1); p != null; p = GetParent(p))
            {
                ++marked[p.Index];
            }
            for (var p = GetParent(node2); p != null; p = GetParent(p))
            {
                if (marked[p.Index] > 0)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the node's info, creating one in _graphMemberShipEdges with the explicit flag
        /// off and registering it in both maps; _graphMemberShipEdges must be set before the first
        /// creation.
        /// </summary>
        [NotNull]
        private GroupInfo LookupInitGroupInfo([NotNull] Node node)
        {
            GroupInfo info;
            info = _nodeGroupInfoMapperOrNull[node];
            if (info == null)
            {
                info = _graphMemberShipEdges.CreateNodeAndData(false);
                _nodeGroupInfoMapperOrNull[node] = info;
                _groupInfoNodeMapper[info] = node;
            }

            return info;
        }

        /// <summary>
        /// Restore action for a map installed by EnsureLocalGraphInformation: removes the key and
        /// bumps the serial number.
        /// </summary>
        private void RemoveGroupingData()
        {
            _graph.Context.Remove(NodeGroupingInfoDataKey);
            var contextState = _graph.Context.ContextStateSerialNumber;
            _graph.Context.SetContextStateSerialNumber(contextState + 1);
        }

        /// <summary>
        /// Predicate for descendant pruning: true only for infos whose node is known to this
        /// grouping.
        /// </summary>
        private bool ExistsInGraph(GroupInfo info)
        {
            return _groupInfoNodeMapper[info] != null;
        }

        /// <summary>
        /// Stores the hierarchy as a structure graph of representative nodes, one per info, with an
        /// edge from child to parent; _infoMapper leads from a representative back to its info.
        /// </summary>
        private sealed class HierarchyGraph
        {
            /// <summary>
            /// Counts edges only, so a graph with infos but no parent relations is empty.
            /// </summary>
            public bool IsEmpty()
            {
                return _edges.Edges.Count == 0;
            }

            public GroupInfo CreateNodeAndData(bool isExplicitGroup = false)
            {
                var representative = _edges.CreateNode();
                var info = new GroupInfo(this, representative) {IsExplicitGroup = isExplicitGroup};
                _infoMapper[representative] = info;
                return info;
            }

            public void Clear()
            {
                _edges.Clear();
                _infoMapper.Clear();
            }
            
            /// <summary>
            /// Through this method a representative has at most one outgoing edge: an edge to a
            /// different target is removed and replaced, one to the same target is left, and a null
            /// parent just removes it. Both nodes must belong to this graph.
            /// </summary>
            internal void SetParentOfNode([NotNull] Node childNode, [CanBeNull] Node parentNode)
            {
                if (!_edges.Contains(childNode))
                {
                    throw new ArgumentException("Node not in this hierarchy graph", nameof(childNode));
                }
                if (parentNode != null && !_edges.Contains(parentNode))
                {
                    throw new ArgumentException("Node not in this hierarchy graph", nameof(parentNode));
                }

                if (childNode.firstOutEdge != null)
                {
                    if (!ReferenceEquals(childNode.firstOutEdge.Target, parentNode))
                    {
                        _edges.Remove(childNode.firstOutEdge);
                        if (parentNode != null)
                        {
                            _edges.CreateEdge(childNode, parentNode);
                        }
                    }
                }
                else
                {
                    if (parentNode != null)
                    {
                        _edges.CreateEdge(childNode, parentNode);
                    }
                }
            }

            /// <summary>
            /// Reads the first outgoing edge, the only one SetParentOfNode leaves; null when there
            /// is none.
            /// </summary>
            [CanBeNull]
            internal GroupInfo GetParentOfNode([NotNull] Node childNode)
            {
                if (!_edges.Contains(childNode))
                {
                    throw new ArgumentException("Node not in this hierarchy graph", nameof(childNode));
                }

                if (childNode.firstOutEdge != null)
                {
                    Node parentNode = childNode.firstOutEdge.Target;
                    return _infoMapper[parentNode];
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Children are the sources of in-edges; the mapping to infos is deferred and runs when
            /// the result is enumerated.
            /// </summary>
            [NotNull]
            internal IEnumerable<GroupInfo> GetInEdgesOfNode([NotNull] Node parent)
            {
                if (!_edges.Contains(parent))
                {
                    throw new ArgumentException("Node not in this hierarchy graph", nameof(parent));
                }

                if (parent.InDegree == 0)
                {
                    return EmptyEnumerable<GroupInfo>.Instance;
                }
                else
                {
                    return parent.InEdges.Select(edge => _infoMapper[edge.Source]);
                }
            }

            /// <summary>
            /// Returns an empty result early for a childless parent; otherwise collects a
            /// depth-first walk filtered by existsInGraph.
            /// </summary>
            [NotNull]
            internal IEnumerable<GroupInfo> GetDescendantsOfNode([NotNull] Node parent, [NotNull] Predicate<GroupInfo> existsInGraph)
            {
                if (parent != null && (parent.InDegree == 0))
                {
                    return EmptyEnumerable<GroupInfo>.Instance;
                }
                var result = new List<GroupInfo>();
                GetChildren(parent, result, existsInGraph);
                return result;
            }

            /// <summary>
            /// Adds each accepted child before recursing into it; a rejected child's subtree is
            /// skipped entirely.
            /// </summary>
            private void GetChildren([NotNull] Node parent, [NotNull] IList<GroupInfo> infos, Predicate<GroupInfo> existsInGraph)
            {
                if (!_edges.Contains(parent))
                {
                    throw new ArgumentException("Node not in this hierarchy graph", nameof(parent));
                }

                if (parent.InDegree == 0)
                {
                    return;
                }
                foreach (var inEdge in parent.InEdges)
                {
                    var childNode = inEdge.Source;
                    GroupInfo childInfo = _infoMapper[childNode];
                    if (childInfo != null && existsInGraph(childInfo)) {
                        infos.Add(childInfo);
                        GetChildren(childNode, infos, existsInGraph);
                    }
                }
            }

            /// <summary>
            /// Holds only representative nodes and parent edges, not layout nodes.
            /// </summary>
            private readonly LayoutGraph
                _edges = LayoutGraph.CreateStructureGraph();

            /// <summary>
            /// Default null for representatives without an info.
            /// </summary>
            private readonly DictionaryMapper<Node, GroupInfo> _infoMapper = new DictionaryMapper<Node, GroupInfo>((GroupInfo)null);
        }

        /// <summary>
        /// Per-node grouping record: its hierarchy graph, its representative node there and the
        /// explicit group flag.
        /// </summary>
        private sealed class GroupInfo
        {
            internal GroupInfo([NotNull] HierarchyGraph hierarchyGraphInOrigin, Node representative)
            {
                HierarchyGraphInOrigin = hierarchyGraphInOrigin;
                Representative = representative;
            }

            [NotNull]
            internal readonly HierarchyGraph HierarchyGraphInOrigin;

            [NotNull]
            internal readonly Node /* in roots graph */
                Representative;

            /// <summary>
            /// Marks explicit groups; infos created only to record a parent relation keep it false.
            /// </summary>
            internal bool IsExplicitGroup;
        }
    }
}
