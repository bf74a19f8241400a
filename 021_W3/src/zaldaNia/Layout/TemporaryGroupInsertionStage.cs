/*
 * Runs a core layout on a graph whose grouping is temporarily extended by extra groups, given per
 * node through TemporaryGroupDescriptorDataKey. CreateStructureGraph builds a separate tree: a
 * root, one node per graph node mirroring the current parent–child grouping, and one node per
 * temporary group descriptor spliced between a node and its former parent. ApplyLayoutImpl walks
 * that tree from the root. For each descriptor it creates a real 1×1 group node in the graph and
 * rewrites parents on a copied grouping, while the padding, minimum size, margin and
 * recursive-layout mappers take the descriptor values. After the core layout, each descriptor
 * receives its node's bounds, the inserted nodes are removed and all backed-up data is restored.
 */
using zaldaNia.Annotations;
using System;
using System.Collections.Generic;
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout {

    /// <summary>
    /// A layout stage that allows to temporarily group together sets of nodes for the sake of 
    /// enforcing layouts that respect the grouping of the input graph and the temporary overlay.
    /// </summary>
    /// <remarks>
    /// <para>
    /// It does so by temporarily replacing the grouping information with a new grouping structure that is able to represent a combination of both the actual grouping
    /// of the graph and the temporary grouping.
    /// </para>
    /// <para>
    /// Note: If the graph does not provide the <see cref="TemporaryGroupDescriptorDataKey"/>, or no temporary group nodes have to be inserted,
    /// the stage only applies the core layout.
    /// </para>
    /// </remarks>
    /// <seealso cref="ILayoutAlgorithm"/>
    public class TemporaryGroupInsertionStage : LayoutStageBase
    {

        /// <summary>
        /// Key to mark nodes that were temporarily inserted by this stage.
        /// </summary>
        [NotNull] 
        public static readonly NodeDataKey<bool> InsertedGroupNodeDataKey = W3.LayoutDataKeys.InsertedGroupNodeDataKey;

        /// <summary>
        /// Key to assign nodes to temporary groups.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<TemporaryGroupDescriptor> TemporaryGroupDescriptorDataKey = W3.LayoutDataKeys.TemporaryGroupDescriptorDataKey;

        /// <summary>
        /// Mappers fetched in BackupProperties for one run; inserted group nodes get descriptor
        /// values written into them, and ResetProperties restores them afterwards.
        /// </summary>
        private DelegatingMapper<Node, InsetsD?> _paddingBackup;
        private DelegatingMapper<Node, SizeD?> _minimumSizeBackup;
        private DelegatingMapper<Node, InsetsD?> _marginsBackup;
        /// <summary>
        /// Fetched only when an inserted group carries a recursive group layout; set back to null
        /// by ResetProperties.
        /// </summary>
        private DelegatingMapper<Node, ILayoutAlgorithm> _recursiveGroupLayouts;

        /// <summary>
        /// Copy of the graph's grouping taken in BackupProperties; inserted group nodes and changed
        /// parents are written to it during a run, and ResetProperties restores it.
        /// </summary>
        private LayoutGraphGrouping _originalGrouping;

        /// <summary>
        /// Initializes a new instance of the <see cref="TemporaryGroupInsertionStage" /> class with the specified core layout.
        /// </summary>
        /// <param name="coreLayout">The core layout.</param>
        public TemporaryGroupInsertionStage([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout) 
        {
        }

        /// <summary>
        /// Applies the layout of the core layout algorithm and ensures correct hierarchical grouping of nodes in the temporary groups.
        /// </summary>
        /// <param name="graph">The graph to layout</param>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) 
        {
            // Maps structure-graph nodes to the graph nodes they stand for; a structure node of a
            // temporary group has no entry until its real group node is created below.
            var groupNodeCopies = new YDictionary<Node, Node>();
            // Maps each structure-graph node created for a temporary group to its descriptor.
            var ogGroups = new YDictionary<Node, TemporaryGroupDescriptor>();
            var structureGraph = CreateStructureGraph(groupNodeCopies, ogGroups, graph);

            // we do not have temporary group information or the copied grouping information yields no further insertions
            if (structureGraph == null || structureGraph.Nodes.Count == graph.Nodes.Count + 1) 
            {
                // The structure graph holds a root plus one node per graph node, so exactly one
                // more node than the graph means nothing was inserted (e.g. 5 graph nodes, 6
                // structure nodes); only the core layout runs and nothing is backed up.
                CoreLayout?.ApplyLayout(graph);
                return;
            }
            // The backup must precede any grouping or mapper change so that ResetProperties can
            // undo them.
            BackupProperties(graph);
            // Inserted group nodes are marked true under this key for the duration of the core
            // layout; the key is removed again afterwards.
            var datamap = Mappers.CreateMapper<Node, bool>();
            graph.Context.AddItemData(InsertedGroupNodeDataKey, datamap);

            // create new original group nodes
            var topNodes = structureGraph.Nodes.First.Successors.ToYList();
            var originalInsertedGroups = new YList<Node>();
            var groupDescriptorMap = graph.CreateNodeDataMap<TemporaryGroupDescriptor>();
            // Stack walk starting from the root's successors; children are pushed only after their
            // parent is handled, so a parent's real node is already in groupNodeCopies when its
            // child is reached.
            while (topNodes.Count > 0) 
            {
                var currentNode = topNodes.Pop();
                var structureGraphGroupNode = GetFirstParent(currentNode);
                // The root has no entry in groupNodeCopies, so children of the root get a null
                // parent and end up at top level.
                var originalStructureGraphGroupNode = structureGraphGroupNode == null ? null : groupNodeCopies[structureGraphGroupNode];

                var original = groupNodeCopies[currentNode];
                // No original means this structure node stands for a temporary group.
                if (original == null) 
                {
                    var groupNode = graph.CreateNode(1, 1);
                    groupNodeCopies[currentNode] = groupNode;
                    originalInsertedGroups.Add(groupNode);
                    // Group flag and parent are set on the copied grouping rather than on the
                    // graph's own data, so ResetProperties can undo them.
                    _originalGrouping.SetIsGroupNode(groupNode, true);
                    _originalGrouping.SetParent(groupNode, originalStructureGraphGroupNode);

                    var tempGroupDescriptor = ogGroups[currentNode];
                    if (tempGroupDescriptor != null) 
                    {
                        // The descriptor is kept per node so the computed bounds can be handed
                        // back after the layout.
                        groupDescriptorMap[groupNode] = tempGroupDescriptor;
                        _paddingBackup[groupNode] = tempGroupDescriptor.Padding;
                        _minimumSizeBackup[groupNode] = tempGroupDescriptor.MinimumSize;
                        _marginsBackup[groupNode] = tempGroupDescriptor.Margins;
                    }

                    datamap[groupNode] = true;
                } 
                else 
                {
                    // A real graph node is moved under its new parent, which may now be an
                    // inserted temporary group.
                    _originalGrouping.SetParent(original, originalStructureGraphGroupNode);
                }

                // Every structure node has exactly one incoming edge, so each node is pushed once.
                topNodes.AddAll(currentNode.OutEdges.Select(e => e.Target));
            }

            // Recursive group layouts are registered before the core layout runs, so they are
            // already in place when it does.
            foreach (var node in originalInsertedGroups) 
            {
                var tempDescriptor = groupDescriptorMap[node];
                if (tempDescriptor?.RecursiveGroupLayoutAlgorithm != null) 
                {
                    IncludeRecursiveGroupLayout(node, graph, tempDescriptor.RecursiveGroupLayoutAlgorithm);
                }
            }

            CoreLayout?.ApplyLayout(graph);

            foreach (var node in originalInsertedGroups) 
            {
                var tempDescriptor = groupDescriptorMap[node];
                if (tempDescriptor != null) {
                    // The temporary group's layout result goes back to its descriptor before the
                    // node is removed.
                    tempDescriptor.ComputedBounds = node.Layout.Bounds;
                }
                graph.Remove(node);
            }
            graph.DisposeDataMap(groupDescriptorMap);
            graph.Context.Remove(InsertedGroupNodeDataKey);
            ResetProperties();
        }

        /// <summary>
        /// Writes the recursive layout for an inserted group node into the mapper for
        /// RecursiveGroupLayout.GroupNodeLayoutDataKey, fetching that mapper on first use in a run;
        /// ResetProperties restores it.
        /// </summary>
        private void IncludeRecursiveGroupLayout(Node node, LayoutGraph graph, ILayoutAlgorithm recursiveGroupLayout) 
        {
            if (_recursiveGroupLayouts == null) 
            {
                _recursiveGroupLayouts = graph.Context.GetItemMapper<ILayoutAlgorithm>(RecursiveGroupLayout.GroupNodeLayoutDataKey, true);
            }
            _recursiveGroupLayouts[node] = recursiveGroupLayout;
        }

        /// <summary>
        /// Returns the source of the node's first incoming edge, or null if there is none;
        /// structure-graph nodes have at most one incoming edge.
        /// </summary>
        private static Node GetFirstParent(Node node) 
        {
            if (node.InDegree == 0) 
            {
                return null;
            }

            return node.FirstInEdge.Source;
        }

        /// <summary>
        /// Copies the grouping and obtains restorable mappers for group padding, minimum group size
        /// and node margins so that one run can change them.
        /// </summary>
        private void BackupProperties([NotNull] LayoutGraph graph) 
        {
            _originalGrouping = LayoutGraphGrouping.CopyGrouping(graph);
            _paddingBackup = graph.Context.GetItemMapper<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey, true);
            _minimumSizeBackup = graph.Context.GetItemMapper<SizeD?>(LayoutKeys.MinimumGroupNodeSizeDataKey, true);
            _marginsBackup = graph.Context.GetItemMapper<InsetsD?>(LayoutKeys.NodeMarginDataKey, true);
        }

        /// <summary>
        /// Undoes BackupProperties and IncludeRecursiveGroupLayout; clearing _recursiveGroupLayouts
        /// makes the next run fetch a fresh mapper.
        /// </summary>
        private void ResetProperties() 
        {
            _originalGrouping?.Restore();
            _paddingBackup?.Restore();
            _minimumSizeBackup?.Restore();
            _marginsBackup?.Restore();
            _recursiveGroupLayouts?.Restore();
            _recursiveGroupLayouts = null;
        }

        // create structure graph
        private static LayoutGraph CreateStructureGraph([NotNull] YDictionary<Node, Node> alreadyCreated,
                                                        [NotNull] YDictionary<Node, TemporaryGroupDescriptor> tempGroups,
                                                        LayoutGraph graph) 
        {
            // Without descriptor data there is nothing to insert, and the caller only runs the
            // core layout.
            var tempGroupDescriptorMap = graph.Context.GetItemData(TemporaryGroupDescriptorDataKey);
            if (tempGroupDescriptorMap == null) 
            {
                return null;
            }

            var ret = LayoutGraph.CreateStructureGraph();
            // The root is created first; ApplyLayoutImpl relies on this when it reads Nodes.First.
            var root = ret.CreateNode();
            var origGraphGrouping = LayoutGraphGrouping.CreateReadOnlyView(graph);

            var nodeToOrig = graph.CreateNodeDataMap<Node>();
            // First pass mirrors the grouping tree: each graph node gets one structure node, with
            // an edge from its parent's structure node or, for top-level nodes, from the root.
            var collectNodesStack = new YList<Node>(origGraphGrouping.GetChildren(origGraphGrouping.Root));
            while (collectNodesStack.Count > 0) {
                var node = collectNodesStack.Pop();
                var newChild = ret.CreateNode();
                alreadyCreated[newChild] = node;
                nodeToOrig[node] = newChild;
                var parent = origGraphGrouping.GetParent(node);
                if (parent == null) 
                {
                    ret.CreateEdge(root, newChild);
                } 
                else 
                {
                    // A group with a temporary descriptor must share it with each of its children;
                    // this is checked for every parent–child pair.
                    CheckTempGroupMatch(parent, node, tempGroupDescriptorMap);
                    var newParent = nodeToOrig[parent];
                    ret.CreateEdge(newParent, newChild);
                }

                if (origGraphGrouping.IsGroupNode(node)) 
                {
                    collectNodesStack.AddAll(origGraphGrouping.GetChildren(node));
                }
            }
            // Second pass: for each topmost node carrying a descriptor, its chain of descriptors
            // is spliced in between the node and its structure parent.
            var tempGroupToGroupNode = new Dictionary<TemporaryGroupDescriptor, Node>();
            // Holds, for each temporary group's structure node, the structure node it was first
            // inserted under, so that a descriptor reused under a different parent is rejected.
            var structureGraphNodeToOriginal = ret.CreateNodeDataMap<Node>();
            collectNodesStack.AddAll(origGraphGrouping.GetChildren(origGraphGrouping.Root));

            while (collectNodesStack.Count > 0) {
                var node = collectNodesStack.Pop();
                var tempGroupDesc = tempGroupDescriptorMap[node];
                if (tempGroupDesc != null) 
                {
                    // The node's single incoming structure edge is rewired so that the inserted
                    // chain sits between the original parent and the node.
                    var edgeWithOriginalSource = nodeToOrig[node].FirstInEdge;
                    var originalSource = edgeWithOriginalSource.Source;

                    var currentTempGroup = tempGroupDesc;
                    while (currentTempGroup != null) 
                    {
                        // Walks up the descriptor parents. For example, node n has descriptor A
                        // whose parent is B, both new, under the root: root→n becomes root→A→n,
                        // then root→B→A→n.
                        tempGroupToGroupNode.TryGetValue(currentTempGroup, out var tempGroupNode);
                        if (tempGroupNode == null) 
                        {
                            // create new temp group
                            var newNode = ret.CreateNode();
                            structureGraphNodeToOriginal[newNode] = originalSource;
                            ret.CreateEdge(newNode, edgeWithOriginalSource.Target);
                            // The edge keeps its source and now ends at the new group, so the next
                            // round inserts the parent descriptor above it.
                            ret.ChangeEdge(edgeWithOriginalSource, originalSource, newNode);

                            tempGroupToGroupNode[currentTempGroup] = newNode;

                            tempGroups[newNode] = currentTempGroup;
                            currentTempGroup = currentTempGroup.Parent;
                        } 
                        else 
                        {
                            // Throws when an existing temporary group would gain a member from
                            // under a different original parent.
                            if (originalSource != structureGraphNodeToOriginal[tempGroupNode])
                                throw new ArgumentException(
                                    "The specified temporary groups have to be hierarchically nested and comply with the current grouping structure.");

                            // Reaching an existing group ends the chain, and the edge is
                            // reattached to start at that group; for example, a second root-level
                            // node with descriptor A becomes a child of A's node.
                            ret.ChangeEdge(edgeWithOriginalSource, tempGroupNode, edgeWithOriginalSource.Target);
                            break;
                        }
                    }
                }
                else if (origGraphGrouping.IsGroupNode(node))
                {
                    // Nodes with a descriptor are not descended into: CheckTempGroupMatch has
                    // already made all their children share that descriptor, and those children
                    // stay inside the group.
                    collectNodesStack.AddAll(origGraphGrouping.GetChildren(node));
                }
            }

            ret.DisposeDataMap(structureGraphNodeToOriginal);
            graph.DisposeDataMap(nodeToOrig);

            return ret;
        }

        /// <summary>
        /// Throws when the parent has a temporary descriptor and the child's descriptor is not
        /// equal to it, including when the child has none.
        /// </summary>
        private static void CheckTempGroupMatch([NotNull] Node parent, [NotNull] Node child,
                                                [NotNull] IMapper<Node, TemporaryGroupDescriptor> tempGroupDescriptorMap)
        {
            var tempGroup = tempGroupDescriptorMap[parent];
            if (tempGroup != null && !tempGroup.Equals(tempGroupDescriptorMap[child]))
            {
                throw new ArgumentException(
                    "Original group node is assigned to temporary group but not all descendant nodes are in the same temporary group.");
            }
        }
    }
}
