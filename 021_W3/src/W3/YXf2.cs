/*
 * Reorganises a tree of node aggregations so that, where possible, each aggregation's child count
 * lies between a minimum and a maximum size, after first running an optional wrapped
 * IAggregationAlgorithm. kNoy copies the bounds, node type policy, geometric flag and time limit
 * from the settings into fields, picks a mode and calls Cluster. Cluster builds an
 * AggregationStructure tree that mirrors the NodeAggregationInfo parent links, then walks it from
 * the deepest nodes up: it dissolves child clusters into parents that have too few children, and
 * splits parents that have too many into new virtual clusters. Afterwards aggregation nodes left
 * with fewer than two children are removed, unless a node type rule keeps them, and each original
 * node's info is pointed at its new parent. The fields set by kNoy are shared state that every
 * helper reads, and CanContinue is polled throughout so that work stops, or falls back to a
 * simpler merge strategy, once it returns false.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal class YXf2 : IAggregationAlgorithm
    {
        /// <summary>
        /// Optional wrapped algorithm; when null, bNJN reports true and kNoy goes straight to its
        /// own clustering.
        /// </summary>
        private readonly IAggregationAlgorithm core;

        /// <summary>
        /// Settings from the last kNoy call that passed its size check; once set, CanContinue asks
        /// them via jXV5 instead of comparing against timeLimit.
        /// </summary>
        private NodeAggregationSettings configuration;
        /// <summary>
        /// Set at the start of each Cluster run and read by CanContinue only while configuration is
        /// null.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Node type lookup fetched from the graph context in Cluster; when null,
        /// HaveCompatibleTypes accepts every pair and the SeparateAtLeaves type bookkeeping is
        /// skipped.
        /// </summary>
        private IMapper<zaldaNia.Layout.Graph.Node, Object> nodeTypeData;
        private VXfI mode;
        /// <summary>
        /// Bounds on an aggregation's child count; Cluster swaps them for the run when minimumSize
        /// exceeds maximumSize and swaps them back before returning.
        /// </summary>
        private int minimumSize;
        private int maximumSize;
        private NodeTypePolicy nodeTypePolicy;
        private bool geometric;
        /// <summary>
        /// TimeSpan.MaxValue means no limit: CanContinue then returns true without reading the
        /// clock.
        /// </summary>
        private TimeSpan timeLimit = TimeSpan.MaxValue;

        /// <summary>
        /// Wraps core, which kNoy runs before its own pass; the sizes, mode and policy keep their
        /// defaults until kNoy copies them from the settings.
        /// </summary>
        internal YXf2(IAggregationAlgorithm core)
        {
            this.core = core;
        }

        /// <summary>
        /// Builds an instance without a core, so bNJN always returns true; kNoy overwrites these
        /// bounds and this mode when its size check passes.
        /// </summary>
        internal YXf2(Int32 minimumSize, Int32 maximumSize, VXfI mode)
        {
            SetMinimumSize(minimumSize);
            SetMaximumSize(maximumSize);
            SetMode(mode);
        }

        #region Getter / Setter

        public TimeSpan GetTimeLimit()
        {
            return timeLimit;
        }

        public void SetTimeLimit(TimeSpan value)
        {
            timeLimit = value;
        }

        public VXfI GetMode()
        {
            return mode;
        }

        public void SetMode(VXfI value)
        {
            mode = value;
        }

        public Int32 GetMinimumSize()
        {
            return minimumSize;
        }

        public void SetMinimumSize(Int32 value)
        {
            minimumSize = value;
        }

        public Int32 GetMaximumSize()
        {
            return maximumSize;
        }

        public void SetMaximumSize(Int32 value)
        {
            maximumSize = value;
        }

        public NodeTypePolicy GetNodeTypePolicy()
        {
            return nodeTypePolicy;
        }

        public void SetNodeTypePolicy(NodeTypePolicy value)
        {
            nodeTypePolicy = value;
        }

        public Boolean IsGeometric()
        {
            return geometric;
        }

        public void SetGeometric(Boolean value)
        {
            geometric = value;
        }

        #endregion
        
        /// <summary>
        /// Delegates the check to core when there is one, otherwise accepts any settings.
        /// </summary>
        public Boolean bNJN(NodeAggregationSettings config)
        {
            return core == null || core.bNJN(config);
        }

        /// <summary>
        /// Runs core first; its own pass follows only when core returned true or is absent, and
        /// only when the size check on LXV3 and dXV1 below passes.
        /// </summary>
        public Boolean kNoy(LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, NodeAggregationInfo> nodeAggregationInfos, NodeAggregationSettings config)
        {
            Boolean result;
            if (core != null)
            {
                result = core.kNoy(graph, nodeAggregationInfos, config);
            }
            else
            {
                result = true;
            }

            if (result)
            {
                // Skipped when LXV3 is at most 1 and dXV1 is at least the node count; for example,
                // minimum 1 with maximum 100 on 50 nodes skips clustering, while minimum 2 on the
                // same graph runs it.
                if (config.LXV3() > 1 || config.dXV1() < graph.Nodes.Count)
                {
                    configuration = config;
                    SetMinimumSize(config.LXV3());
                    SetMaximumSize(config.dXV1());
                    SetNodeTypePolicy(config.WXVu());
                    SetGeometric(config.iXVN() == NodeAggregationPolicy.Geometric);
                    TimeSpan limit = config.AXVy();
                    SetTimeLimit(limit);

                    // && binds tighter than ||, so cXfZ is chosen for a limit under one second, or
                    // for graphs with more than 5000 nodes and more than 5000 edges; a 10 second
                    // limit with 6000 nodes and 4000 edges still gets hXfs. Only hXfs enables the
                    // shared-edge bookkeeping and affinity-based merging.
                    if (limit.TotalSeconds < 1.0 || graph.Nodes.Count > 5000 && graph.Edges.Count > 5000)
                    {
                        SetMode(VXfI.cXfZ);
                    }
                    else
                    {
                        SetMode(VXfI.hXfs);
                    }

                    Cluster(graph, nodeAggregationInfos);
                }
            }

            // Returns true whether core failed or not, and whether clustering ran or not.
            return true;
        }

        public override String ToString()
        {
            return "UniformClustering{core=" + core + "}";
        }

        /// <summary>
        /// With settings present, jXV5 alone decides; otherwise the time elapsed since startTime is
        /// compared against timeLimit. Once this returns false, Cluster's main loop stops and
        /// MergeClusters switches to the simple strategy.
        /// </summary>
        private Boolean CanContinue()
        {
            if (configuration != null)
            {
                return configuration.jXV5();
            }

            if (GetTimeLimit() == TimeSpan.MaxValue)
            {
                return true;
            }

            return TimeLimitClock.Elapsed(startTime) < GetTimeLimit();
        }

        /// <summary>
        /// Restructures the aggregation tree built from nodeAggregationInfos and writes the
        /// resulting parent links back into those infos; when called without kNoy, the fields set
        /// by the constructor or the setters apply.
        /// </summary>
        internal void Cluster(LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, NodeAggregationInfo> nodeAggregationInfos)
        {
            startTime = TimeLimitClock.Start();
            // Must be fetched before the AggregationStructure is built, because Build reads
            // owner.nodeTypeData to assign node and cluster types.
            nodeTypeData = graph.Context.GetItemData<Object>(LayoutKeys.NodeTypeDataKey);
            
            AggregationStructure structure = new AggregationStructure(this, graph, nodeAggregationInfos, GetNodeTypePolicy());

            LayoutGraph structureGraph = structure.StructureGraph;

            // With the bounds reversed, e.g. minimum 8 and maximum 3, the run works with 3 to 8;
            // swapped records this so that both exit paths can restore the caller's order.
            Boolean swapped = false;
            if (GetMinimumSize() > GetMaximumSize())
            {
                SwapSizes();
                swapped = true;
            }

            // Nothing to do when the tree has fewer than three nodes, time is already up, both
            // bounds are open (0 and Int32.MaxValue), or every node with children already has a
            // count inside the bounds. An empty input graph also ends here, because Build then
            // creates no nodes.
            if (structureGraph.Nodes.Count < 3 || !CanContinue() || GetMinimumSize() == 0 && GetMaximumSize() == Int32.MaxValue || !HasInvalidClusterSize(structureGraph))
            {
                structure.DisposeMaps();
                if (swapped)
                {
                    SwapSizes();
                }
                return;
            }
            
            IMapper<zaldaNia.Layout.Graph.Node, Int32> depths = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Int32>();
            BfsLayerer.OXn1(structureGraph, new YList<zaldaNia.Layout.Graph.Node>(structure.Root), depths, TraversalDirection.Undirected, 0);
            YList<zaldaNia.Layout.Graph.Node> nodes = LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Node>(structureGraph.Nodes);

            // Sorts by descending value in depths, which OXn1 fills starting from Root; with
            // depths counting layers away from Root, children are handled before their ancestors,
            // so a parent is examined after the splits and merges below it.
            nodes.Sort((o1, o2) => -IEnumerableExtensions.Compare(depths[o1], depths[o2]));

            // Stays empty unless the branch below fills it; MergeClusters and its helpers skip
            // null entries when they read it.
            IMapper<zaldaNia.Layout.Graph.Node, SharedEdgeInfo> sharedEdgeInfos = structureGraph.CreateNodeDataMap<SharedEdgeInfo>();
            if (GetMode() == VXfI.hXfs && !IsGeometric() && CanContinue())
            {
                // Maps each structure node to the original edges whose cluster paths pass through
                // it, and each edge to those nodes; these are condensed into per-node shared-edge
                // counts and then dropped.
                IMapper<zaldaNia.Layout.Graph.Node, YList<zaldaNia.Layout.Graph.Edge>> nodeEdges = structureGraph.CreateNodeDataMap<YList<zaldaNia.Layout.Graph.Edge>>();
                IMapper<zaldaNia.Layout.Graph.Edge, YList<zaldaNia.Layout.Graph.Node>> edgeNodes = graph.CreateEdgeDataMap<YList<zaldaNia.Layout.Graph.Node>>();
                CollectEdgePaths(graph, structure, nodeEdges, edgeNodes);
                CreateSharedEdgeInfos(structureGraph, sharedEdgeInfos, nodeEdges, edgeNodes);
                structureGraph.DisposeDataMap(nodeEdges);
                graph.DisposeDataMap(edgeNodes);
            }

            // When this is null, IsTopLevel treats no node as top-level and SplitCluster moves
            // every child.
            IMapper<zaldaNia.Layout.Graph.Node, Boolean> topLevelNodes = graph.Context.GetItemData<Boolean>(LayoutDataKeys.NodeAggregationTopLevelNodesDataKey);

            // Collects nodes that SplitCluster and MergePair created, moved or merged; the loop
            // skips any node in it.
            System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> handled = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>();

            foreach (zaldaNia.Layout.Graph.Node node in nodes)
            {
                // Once CanContinue turns false, the remaining nodes stay as they are, but the
                // cleanup and write-back below still run.
                if (!CanContinue())
                {
                    break;
                }
                if (!handled.Contains(node))
                {
                    Int32 childCount = node.OutDegree;
                    // A parent with 1 to minimum − 1 children, e.g. 2 children under minimum 4, is
                    // grown by dissolving qualifying child clusters into it through MergeClusters.
                    if (childCount > 0 && childCount < GetMinimumSize())
                    {
                        YList<zaldaNia.Layout.Graph.Node> children = LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Node>(node.Successors);
                        YList<zaldaNia.Layout.Graph.Node> mergeable = new YList<zaldaNia.Layout.Graph.Node>();

                        foreach (zaldaNia.Layout.Graph.Node child in children)
                        {
                            // A child qualifies only if it is an aggregation node, is not over the
                            // maximum, and the node being handled is not top-level. The group is
                            // merged only when at least two children qualify, and only those
                            // children are passed on to the merge.
                            if (child.OutDegree <= GetMaximumSize() && structure.IsAggregationNode(child) && !IsTopLevel(node, structure, topLevelNodes))
                            {
                                mergeable.Add(child);
                            }
                        }
                        if (mergeable.Count >= 2)
                        {
                            MergeClusters(structureGraph, mergeable, structure, sharedEdgeInfos, handled);
                        }
                    }
                    else if (node.OutDegree > GetMaximumSize())
                    {
                        // Reached for parents with more than maximum children outside the too-few
                        // case; their children are regrouped under new virtual clusters.
                        SplitCluster(structureGraph, node, structure, topLevelNodes, handled);
                    }
                }
            }

            structureGraph.DisposeDataMap(sharedEdgeInfos);

            // Runs after all splits and merges so that it sees the child counts they produced,
            // e.g. a last split cluster that holds a single child.
            RemoveSmallAggregationNodes(structureGraph, structure);

            // Copies the final tree back: each original node that has an info gets its structure
            // parent's info as its new parent aggregation; a node without a structure parent keeps
            // its previous parent.
            foreach (zaldaNia.Layout.Graph.Node original in graph.Nodes)
            {
                NodeAggregationInfo info = nodeAggregationInfos[original];
                if (info != null)
                {
                    zaldaNia.Layout.Graph.Node parent = structure.GetParent(structure.GetStructureNode(original));
                    if (parent != null)
                    {
                        NodeAggregationInfo parentInfo = structure.GetAggregationInfo(parent);
                        info.SetParentNodeAggregation(parentInfo);
                    }
                }
            }

            // Maps are released and the bounds restored on this path too, as on the early exit
            // above.
            structure.DisposeMaps();
            if (swapped)
            {
                SwapSizes();
            }
        }

        /// <summary>
        /// Condenses edge paths into one SharedEdgeInfo per structure node: for node N,
        /// SharedEdgeCounts[M] counts the original edges whose node lists contain both N and M.
        /// Example: an edge between leaves in sibling clusters A and B under P lists A and B, so A
        /// counts B once and B counts A once.
        /// </summary>
        private void CreateSharedEdgeInfos(LayoutGraph structureGraph, IMapper<zaldaNia.Layout.Graph.Node, SharedEdgeInfo> sharedEdgeInfos, IMapper<zaldaNia.Layout.Graph.Node, YList<zaldaNia.Layout.Graph.Edge>> nodeEdges, IMapper<zaldaNia.Layout.Graph.Edge, YList<zaldaNia.Layout.Graph.Node>> edgeNodes)
        {
            foreach (zaldaNia.Layout.Graph.Node node in structureGraph.Nodes)
            {
                YList<zaldaNia.Layout.Graph.Edge> edges = nodeEdges[node];
                if (edges != null)
                {
                    SharedEdgeInfo info = new SharedEdgeInfo(node);
                    System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> hashSet = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>();
                    foreach (zaldaNia.Layout.Graph.Edge edge in edges)
                    {
                        foreach (zaldaNia.Layout.Graph.Node other in edgeNodes[edge])
                        {
                            if (!node.Equals(other))
                            {
                                // hashSet keeps Neighbors free of duplicates, while the count
                                // below still rises once for each shared edge.
                                if (hashSet.Add(other))
                                {
                                    info.Neighbors.Add(other);
                                }
                                info.SharedEdgeCounts[other] += 1;
                            }
                        }
                    }
                    sharedEdgeInfos[node] = info;
                }
            }
        }

        /// <summary>
        /// Removes aggregation nodes with zero or one child, lifting a single child up to the
        /// grandparent; under SeparateAtLeaves a node is kept when it and its parent both carry
        /// cluster types and these differ.
        /// </summary>
        private void RemoveSmallAggregationNodes(LayoutGraph structureGraph, AggregationStructure structure)
        {
            foreach (zaldaNia.Layout.Graph.Node node in structure.AggregationNodes)
            {
                if (node.OutDegree < 2)
                {
                    bool removable = true;
                    if (GetNodeTypePolicy() == NodeTypePolicy.SeparateAtLeaves)
                    {
                        zaldaNia.Layout.Graph.Node parent = structure.GetParent(node);
                        Object parentType = parent == null ? null : structure.GetClusterType(parent);
                        if (parentType != null)
                        {
                            Object type = structure.GetClusterType(node);
                            removable = type == null || parentType.Equals(type);
                        }
                    }
                    if (removable)
                    {
                        // With one child and a parent, the child's edge is redirected to the
                        // parent before removal, so the child stays attached to the tree.
                        if (node.OutDegree == 1)
                        {
                            zaldaNia.Layout.Graph.Node child = node.FirstSuccessor;
                            zaldaNia.Layout.Graph.Node parent = structure.GetParent(node);
                            if (parent != null)
                            {
                                structureGraph.ChangeEdge(node.GetEdgeTo(child), parent, child, null, RelativePosition.After, null, RelativePosition.After);
                                ReparentInfo(child, parent, structure);
                                // Lets the parent inherit the removed node's cluster type when it
                                // has none, so later type checks still see that type.
                                if (GetNodeTypePolicy() == NodeTypePolicy.SeparateAtLeaves && structure.GetClusterType(parent) == null && structure.GetClusterType(node) != null)
                                {
                                    structure.SetClusterType(parent, structure.GetClusterType(node));
                                }
                            }
                        }
                        structureGraph.Remove(node);
                    }
                }
            }
        }

        /// <summary>
        /// Regroups parent's children under new virtual clusters of about clusterSize children
        /// each; children beyond clusterSize * clusterCount go into overflow clusters nested under
        /// the first-level clusters, with at most maximum children per parent.
        /// </summary>
        private void SplitCluster(LayoutGraph structureGraph, zaldaNia.Layout.Graph.Node parent, AggregationStructure structure, IMapper<zaldaNia.Layout.Graph.Node, Boolean> topLevelNodes, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> handled)
        {
            Int32 childCount = structure.GetChildCount(parent);
            // Example: minimum 2, maximum 5 and 12 children give averageSize 3 (7 * 0.5 truncated)
            // and estimatedCount 12 / 3 = 4, inside the bounds, so clusterCount is 3 and
            // clusterSize is max(12 / 3, 2) = 4: three clusters of four children.
            Int32 averageSize = (Int32)((GetMaximumSize() + GetMinimumSize()) * 0.5);

            Int32 estimatedCount = childCount / averageSize;
            Int32 clusterCount;
            if (estimatedCount >= GetMinimumSize() && estimatedCount <= GetMaximumSize())
            {
                clusterCount = averageSize;
            }
            else if (estimatedCount < GetMinimumSize())
            {
                clusterCount = GetMinimumSize();
            }
            else
            {
                clusterCount = GetMaximumSize();
            }
            Int32 clusterSize = Math.Max(childCount / clusterCount, GetMinimumSize());

            // Example: minimum 2, maximum 3 and 20 children give averageSize 2 and estimatedCount
            // 10, above the maximum, so clusterCount is 3, and 20 / 3 = 6 ≥ 3. This block then
            // sets clusterCount 2 and clusterSize 2, so the first 4 children fill two first-level
            // clusters and the other 16 go into overflow clusters.
            if (childCount / clusterCount >= GetMaximumSize())
            {
                clusterCount = Math.Max(clusterCount - 1, 1);
                clusterSize = Math.Max(GetMaximumSize() - 1, 1);
            }

            Int32 index = 0;
            zaldaNia.Layout.Graph.Node cluster = null;
            NodeAggregationInfo parentInfo = structure.GetAggregationInfo(parent);

            NodeAggregationInfo clusterInfo;

            YList<zaldaNia.Layout.Graph.Edge> edges;
            // Top-level children that are not aggregation nodes stay directly under parent; only
            // the collected edges are moved.
            if (topLevelNodes != null)
            {
                edges = new YList<zaldaNia.Layout.Graph.Edge>();
                foreach (zaldaNia.Layout.Graph.Edge edge in parent.OutEdges)
                {
                    zaldaNia.Layout.Graph.Node child = edge.Target;
                    if (structure.IsAggregationNode(child) || !IsTopLevel(child, structure, topLevelNodes))
                    {
                        edges.Add(edge);
                    }
                }
            }
            else
            {
                edges = new YList<zaldaNia.Layout.Graph.Edge>((IEnumerable<zaldaNia.Layout.Graph.Edge>)parent.OutEdges);
            }

            // openClusters holds clusters that can still receive overflow clusters; nextClusters
            // gathers the overflow clusters that become the next level down.
            YList<zaldaNia.Layout.Graph.Node> openClusters = new YList<zaldaNia.Layout.Graph.Node>();
            YList<zaldaNia.Layout.Graph.Node> nextClusters = new YList<zaldaNia.Layout.Graph.Node>();
            zaldaNia.Layout.Graph.Node currentParent = null;

            foreach (zaldaNia.Layout.Graph.Edge edge in edges)
            {
                zaldaNia.Layout.Graph.Node target = edge.Target;
                // A new cluster starts at the first edge and then every clusterSize edges; with
                // clusterSize 4 that is at index 0, 4 and 8.
                if (cluster == null || index % clusterSize == 0)
                {
                    cluster = structureGraph.CreateNode();
                    // Within the first clusterSize * clusterCount children, the cluster hangs
                    // directly under parent; the cluster from index 0 also becomes the first
                    // parent for overflow clusters.
                    if (index < clusterSize * clusterCount)
                    {
                        structureGraph.CreateEdge(parent, cluster);
                        clusterInfo = new NodeAggregationInfo(parentInfo, true);
                        structure.SetAggregationInfo(cluster, clusterInfo);
                        openClusters.Add(cluster);
                        if (index == 0)
                        {
                            currentParent = cluster;
                        }
                    }
                    else
                    {
                        // currentParent is null here only when index 0 already lay beyond
                        // clusterSize * clusterCount; a parent is then taken from openClusters, or
                        // from nextClusters moved into it when openClusters is empty.
                        if (currentParent == null)
                        {
                            if (openClusters.Count > 0)
                            {
                                currentParent = openClusters.Pop();
                            }
                            else
                            {
                                openClusters.AddAll(nextClusters);
                                nextClusters = new YList<zaldaNia.Layout.Graph.Node>();
                                currentParent = openClusters.Pop();
                            }
                        }

                        nextClusters.Add(cluster);
                        // Overflow clusters take currentParent's info as their parent, so the info
                        // chain follows the new nesting.
                        parentInfo = structure.GetAggregationInfo(currentParent);

                        structureGraph.CreateEdge(currentParent, cluster);
                        clusterInfo = new NodeAggregationInfo(parentInfo, true);
                        structure.SetAggregationInfo(cluster, clusterInfo);
                    }

                    // Registered so that RemoveSmallAggregationNodes later drops the cluster if it
                    // ends up with fewer than two children.
                    structure.AggregationNodes.Add(cluster);
                    handled.Add(cluster);
                }

                // The child's edge is recreated from the cluster and its info is pointed at the
                // cluster's info, keeping the tree and the info chain in step.
                structureGraph.Remove(edge);
                structureGraph.CreateEdge(cluster, target);
                ReparentInfo(target, cluster, structure);

                // Under SeparateAtLeaves, the cluster takes the type of a typed non-aggregation
                // child; a later typed child overwrites it.
                if (GetNodeTypePolicy() == NodeTypePolicy.SeparateAtLeaves && nodeTypeData != null && !structure.IsAggregationNode(target))
                {
                    Object type = structure.GetNodeType(target);
                    if (type != null)
                    {
                        structure.SetClusterType(cluster, type);
                    }
                }

                // For overflow children: once currentParent holds maximum children and other open
                // clusters remain, another one takes over; when openClusters is empty, the
                // overflow clusters made so far become the open ones, and from then on both
                // variables refer to the same list.
                if (index >= clusterSize * clusterCount)
                {
                    if (currentParent.OutDegree == GetMaximumSize() && !currentParent.Equals(cluster) && openClusters.Count > 0)
                    {
                        currentParent = openClusters.Pop();
                    }
                    else if (openClusters.Count == 0)
                    {
                        openClusters = nextClusters;
                    }
                }

                // Moved children are marked so that the main loop does not revisit them.
                handled.Add(target);
                index++;
            }

            // parent has lost its direct leaves to the new clusters, so its cluster type is reset
            // to the type of the first typed non-aggregation child still directly under it, or to
            // null if there is none.
            if (GetNodeTypePolicy() == NodeTypePolicy.SeparateAtLeaves && nodeTypeData != null && structure.GetClusterType(parent) != null)
            {
                structure.SetClusterType(parent, null);
                foreach (zaldaNia.Layout.Graph.Node child in parent.Successors)
                {
                    if (!structure.IsAggregationNode(child))
                    {
                        Object type = structure.GetNodeType(child);
                        if (type != null)
                        {
                            structure.SetClusterType(parent, type);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dissolves pairs of sibling clusters into their common parent until a merge is refused,
        /// no pair fits, or fewer than two siblings remain; simple mode takes the first fitting
        /// pair, and hXfs chooses by shared-edge affinity.
        /// </summary>
        private void MergeClusters(LayoutGraph structureGraph, YList<zaldaNia.Layout.Graph.Node> siblings, AggregationStructure structure, IMapper<zaldaNia.Layout.Graph.Node, SharedEdgeInfo> sharedEdgeInfos, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> handled)
        {
            // Ascending out-degree puts the smallest cluster first, which MergeFirstFittingPair
            // and the hXfs branch both start from.
            if (siblings.Count > 2 && !IsGeometric())
            {
                siblings.Sort((o1, o2) => IEnumerableExtensions.Compare(o1.OutDegree, o2.OutDegree));
            }

            Boolean done = false;
            // simple is recomputed after each hXfs step, so once CanContinue turns false the loop
            // falls back to MergeFirstFittingPair.
            Boolean simple = IsGeometric() || GetMode() != VXfI.hXfs || !CanContinue();

            // done follows the helpers' convention: false after a successful merge, true when the
            // chosen pair could not be merged or no pair exists.
            while (!done && siblings.Count > 1)
            {
                if (siblings.Count == 2)
                {
                    done = MergePair(structureGraph, siblings.First, siblings.Last, siblings, structure, handled);
                    continue;
                }
                if (simple)
                {
                    done = MergeFirstFittingPair(structureGraph, siblings, structure, handled);
                    continue;
                }

                if (GetMode() == VXfI.hXfs)
                {
                    // When the first sibling has fewer than minimum children, MergeByAffinity
                    // picks its partner; otherwise FindBestPair picks the pair that shares the
                    // most edges.
                    zaldaNia.Layout.Graph.Node smallest = siblings.First.OutDegree < GetMinimumSize() ? siblings.First : null;
                    if (smallest != null)
                    {
                        done = MergeByAffinity(structureGraph, smallest, siblings, sharedEdgeInfos, structure, handled);
                    }
                    else
                    {
                        SharedEdgeInfo[] infos = new SharedEdgeInfo[siblings.Count];
                        Int32 index = 0;
                        foreach (zaldaNia.Layout.Graph.Node sibling in siblings)
                        {
                            infos[index] = sharedEdgeInfos[sibling];
                            index++;
                        }
                        System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> candidates = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>(siblings);
                        YList<zaldaNia.Layout.Graph.Node> pair = FindBestPair(infos, structure, candidates);
                        // An empty pair means no candidate passed CanMerge, which ends the loop.
                        done = pair.Count == 0 || MergePair(structureGraph, pair.First, pair.Last, siblings, structure, handled);
                    }

                    simple = !CanContinue();
                }
            }
        }

        /// <summary>
        /// Swaps the two bounds through the setters; calling it twice restores them.
        /// </summary>
        private void SwapSizes()
        {
            Int32 minimum = GetMinimumSize();
            SetMinimumSize(GetMaximumSize());
            SetMaximumSize(minimum);
        }

        /// <summary>
        /// Structure nodes built only for parent infos have no original node, so they are never
        /// top-level.
        /// </summary>
        private Boolean IsTopLevel(zaldaNia.Layout.Graph.Node node, AggregationStructure structure, IMapper<zaldaNia.Layout.Graph.Node, Boolean> topLevelNodes)
        {
            if (topLevelNodes == null)
            {
                return false;
            }

            zaldaNia.Layout.Graph.Node original = structure.GetOriginalNode(node);
            return original != null && topLevelNodes[original];
        }

        /// <summary>
        /// Leaves are ignored; with bounds 2 to 5, any node with exactly 1 child or more than 5
        /// children makes this true and lets Cluster proceed.
        /// </summary>
        private Boolean HasInvalidClusterSize(LayoutGraph structureGraph)
        {
            foreach (zaldaNia.Layout.Graph.Node node in structureGraph.Nodes)
            {
                Int32 childCount = node.OutDegree;
                if (childCount != 0 && (childCount > GetMaximumSize() || childCount < GetMinimumSize()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps node's info consistent with the structure tree after an edge move; nodes without
        /// an info are left alone.
        /// </summary>
        private void ReparentInfo(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Node newParent, AggregationStructure structure)
        {
            NodeAggregationInfo value = structure.GetAggregationInfo(node);
            if (value != null)
            {
                NodeAggregationInfo parentInfo = structure.GetAggregationInfo(newParent);
                value.SetParentNodeAggregation(parentInfo);
            }
        }

        /// <summary>
        /// Over all sibling infos, picks the candidate pair with the highest shared-edge count that
        /// CanMerge accepts; the strict comparison keeps the first pair found on ties. Returns an
        /// empty list when no pair qualifies, otherwise exactly two nodes.
        /// </summary>
        private YList<zaldaNia.Layout.Graph.Node> FindBestPair(SharedEdgeInfo[] infos, AggregationStructure structure, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> candidates)
        {
            YList<zaldaNia.Layout.Graph.Node> pair = new YList<zaldaNia.Layout.Graph.Node>();
            zaldaNia.Layout.Graph.Node bestFirst = null;
            zaldaNia.Layout.Graph.Node bestSecond = null;
            Int32 bestCount = Int32.MinValue;

            for (Int32 i = 0; i < infos.Length; i++)
            {
                SharedEdgeInfo info = infos[i];
                if (info != null)
                {
                    zaldaNia.Layout.Graph.Node first = info.ClusterNode;
                    foreach (zaldaNia.Layout.Graph.Node neighbor in info.Neighbors)
                    {
                        // Neighbors can lie outside this sibling group; only siblings are
                        // candidates.
                        if (candidates.Contains(neighbor))
                        {
                            Int32 count = info.SharedEdgeCounts[neighbor];
                            if (bestCount < count && CanMerge(first, neighbor, structure))
                            {
                                bestCount = Math.Max(bestCount, count);
                                bestFirst = first;
                                bestSecond = neighbor;
                            }
                        }
                    }
                }
            }

            if (bestFirst != null && bestSecond != null)
            {
                pair.Add(bestFirst);
                pair.Add(bestSecond);
            }

            return pair;
        }

        /// <summary>
        /// Dissolving first and second into their parent leaves it with their children plus its
        /// other parent.OutDegree − 2 children. Example: a parent with clusters of 2, 1 and 4
        /// children and maximum 6; merging the first two gives 2 + 1 + 1 = 4 ≤ 6. first and second
        /// must share that parent.
        /// </summary>
        private Boolean CanMerge(zaldaNia.Layout.Graph.Node first, zaldaNia.Layout.Graph.Node second, AggregationStructure structure)
        {
            zaldaNia.Layout.Graph.Node parent = structure.GetParent(first);
            return structure.GetChildCount(first) + structure.GetChildCount(second) + (structure.GetChildCount(parent) - 2) <= GetMaximumSize() && HaveCompatibleTypes(first, second, structure);
        }

        /// <summary>
        /// Under SeparateAtLeaves with type data, each node gets an effective type: whichever of
        /// its node type and cluster type is set, or that type when both are set and equal;
        /// conflicting types on one node reject the merge at once.
        /// </summary>
        private Boolean HaveCompatibleTypes(zaldaNia.Layout.Graph.Node first, zaldaNia.Layout.Graph.Node second, AggregationStructure structure)
        {
            if (GetNodeTypePolicy() != NodeTypePolicy.SeparateAtLeaves || nodeTypeData == null)
            {
                return true;
            }

            Object nodeType = structure.GetNodeType(first);
            Object clusterType = structure.GetClusterType(first);
            Object value;
            if (nodeType == null || clusterType == null)
            {
                value = nodeType == null ? clusterType : nodeType;
            }
            else if (clusterType.Equals(nodeType))
            {
                value = nodeType;
            }
            else
            {
                return false;
            }

            Object nodeType2 = structure.GetNodeType(second);
            Object clusterType2 = structure.GetClusterType(second);
            Object value2;
            if (nodeType2 == null || clusterType2 == null)
            {
                value2 = nodeType2 == null ? clusterType2 : nodeType2;
            }
            else if (clusterType2.Equals(nodeType2))
            {
                value2 = nodeType2;
            }
            else
            {
                return false;
            }

            // Two untyped nodes always fit.
            if (value == null && value2 == null)
            {
                return true;
            }

            if (value != null && value2 != null && !value.Equals(value2))
            {
                return false;
            }

            // If the parent has a cluster type, at least one node must carry it. Example: first
            // typed X, second untyped and parent typed Y gives false; with the parent typed X it
            // gives true.
            zaldaNia.Layout.Graph.Node parent = structure.GetParent(first);
            Object parentType = structure.GetClusterType(parent);
            if (parentType != null)
            {
                if (value != null && value.Equals(parentType))
                {
                    return true;
                }
                return value2 != null && value2.Equals(parentType);
            }
            return true;
        }

        /// <summary>
        /// Pairs the first sibling with each sibling from the end backwards and merges the first
        /// pair whose combined count fits the maximum; only size is checked here, and MergePair
        /// checks types. Example: out-degrees 1, 2, 5, three children in the parent and maximum 5:
        /// 1 + 5 + 1 = 7 fails, 1 + 2 + 1 = 4 fits. Returns true, ending the merge loop, when
        /// nothing fits.
        /// </summary>
        private Boolean MergeFirstFittingPair(LayoutGraph structureGraph, YList<zaldaNia.Layout.Graph.Node> siblings, AggregationStructure structure, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> handled)
        {
            zaldaNia.Layout.Graph.Node[] array = siblings.ToArray();
            zaldaNia.Layout.Graph.Node parent = structure.GetParent(array[0]);
            Int32 first = 0;
            for (Int32 last = array.Length - 1; first < last; last--)
            {
                zaldaNia.Layout.Graph.Node firstNode = array[first];
                zaldaNia.Layout.Graph.Node lastNode = array[last];
                if (structure.GetChildCount(firstNode) + structure.GetChildCount(lastNode) + (structure.GetChildCount(parent) - 2) <= GetMaximumSize())
                {
                    return MergePair(structureGraph, firstNode, lastNode, siblings, structure, handled);
                }
            }

            return true;
        }

        /// <summary>
        /// Orders siblings with smallest first and the rest by descending value in sharedCounts,
        /// then lets MergeFirstFittingPair try smallest against them from the end of that order.
        /// </summary>
        private Boolean MergeByAffinity(LayoutGraph structureGraph, zaldaNia.Layout.Graph.Node smallest, YList<zaldaNia.Layout.Graph.Node> siblings, IMapper<zaldaNia.Layout.Graph.Node, SharedEdgeInfo> sharedEdgeInfos, AggregationStructure structure, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> handled)
        {
            IMapper<zaldaNia.Layout.Graph.Node, Int32> sharedCounts = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, Int32>();

            foreach (zaldaNia.Layout.Graph.Node sibling in siblings)
            {
                SharedEdgeInfo info = sharedEdgeInfos[sibling];
                if (info != null)
                {
                    sharedCounts[sibling] = info.SharedEdgeCounts[sibling];
                }
            }

            siblings.Sort((o1, o2) =>
            {
                if (o1.Equals(smallest))
                {
                    return -1;
                }
                if (o2.Equals(smallest))
                {
                    return 1;
                }
                return -IEnumerableExtensions.Compare(sharedCounts[o1], sharedCounts[o2]);
            });
            return MergeFirstFittingPair(structureGraph, siblings, structure, handled);
        }

        /// <summary>
        /// Merges by dissolving both clusters into their shared parent and deleting them; returns
        /// false on success so that MergeClusters keeps going, and true when CanMerge refuses.
        /// </summary>
        private Boolean MergePair(LayoutGraph structureGraph, zaldaNia.Layout.Graph.Node first, zaldaNia.Layout.Graph.Node second, YList<zaldaNia.Layout.Graph.Node> siblings, AggregationStructure structure, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> handled)
        {
            if (CanMerge(first, second, structure))
            {
                // Dissolve finds each node's parent through its in-edge, so the nodes are removed
                // from the graph only after both dissolves.
                Dissolve(structureGraph, first, structure);
                Dissolve(structureGraph, second, structure);
                siblings.Remove(first);
                siblings.Remove(second);
                handled.Add(first);
                handled.Add(second);
                structureGraph.Remove(first);
                structureGraph.Remove(second);
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each original edge whose endpoints both have structure parents, records the clusters
        /// it passes through from each endpoint's parent up to, but not including, their lowest
        /// common ancestor. An edge inside one cluster records nothing, because that cluster is
        /// itself the ancestor.
        /// </summary>
        private static void CollectEdgePaths(LayoutGraph graph, AggregationStructure structure, IMapper<zaldaNia.Layout.Graph.Node, YList<zaldaNia.Layout.Graph.Edge>> nodeEdges, IMapper<zaldaNia.Layout.Graph.Edge, YList<zaldaNia.Layout.Graph.Node>> edgeNodes)
        {
            LayoutGraph structureGraph = structure.StructureGraph;
            IMapper<zaldaNia.Layout.Graph.Node, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>> addedEdges = structureGraph.CreateNodeDataMap<System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>>();

            foreach (zaldaNia.Layout.Graph.Node node in structureGraph.Nodes)
            {
                // The maps are fresh, so every structure node gets an empty edge list and a dedup
                // set here.
                if (nodeEdges[node] == null)
                {
                    nodeEdges[node] = new YList<zaldaNia.Layout.Graph.Edge>();
                    addedEdges[node] = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>();
                }
            }

            // Every edge gets a node list, even if the loop below adds nothing to it.
            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
            {
                edgeNodes[edge] = new YList<zaldaNia.Layout.Graph.Node>();
            }

            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
            {
                zaldaNia.Layout.Graph.Node source = structure.GetStructureNode(edge.Source);
                zaldaNia.Layout.Graph.Node target = structure.GetStructureNode(edge.Target);
                zaldaNia.Layout.Graph.Node sourceParent = structure.GetParent(source);

                zaldaNia.Layout.Graph.Node targetParent = structure.GetParent(target);
                // An edge touching the root structure node has no parent there and is skipped.
                if (sourceParent != null && targetParent != null)
                {
                    zaldaNia.Layout.Graph.Node ancestor = structure.GetLowestCommonAncestor(sourceParent, targetParent);
                    AddEdgeToPath(edge, structure.GetPathToRoot(sourceParent), ancestor, nodeEdges, addedEdges, edgeNodes);
                    // With the same parent one path is enough, and since that parent is the
                    // ancestor, the walk stops at once.
                    if (!sourceParent.Equals(targetParent))
                    {
                        AddEdgeToPath(edge, structure.GetPathToRoot(targetParent), ancestor, nodeEdges, addedEdges, edgeNodes);
                    }
                }
            }

            structureGraph.DisposeDataMap(addedEdges);
        }

        /// <summary>
        /// Walks path from its start toward the root and stops at ancestor, so ancestor and
        /// everything above it are left out; addedEdges keeps an edge from being listed twice for
        /// one node.
        /// </summary>
        private static void AddEdgeToPath(zaldaNia.Layout.Graph.Edge edge, YList<zaldaNia.Layout.Graph.Node> path, zaldaNia.Layout.Graph.Node ancestor, IMapper<zaldaNia.Layout.Graph.Node, YList<zaldaNia.Layout.Graph.Edge>> nodeEdges, IMapper<zaldaNia.Layout.Graph.Node, System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Edge>> addedEdges, IMapper<zaldaNia.Layout.Graph.Edge, YList<zaldaNia.Layout.Graph.Node>> edgeNodes)
        {
            foreach (zaldaNia.Layout.Graph.Node node in path)
            {
                if (node.Equals(ancestor))
                {
                    break;
                }

                if (addedEdges[node].Add(edge))
                {
                    nodeEdges[node].Add(edge);
                }
                edgeNodes[edge].Add(node);
            }
        }

        /// <summary>
        /// Moves every child of node to node's parent and points the children's infos at it; node
        /// itself is left childless for the caller to remove.
        /// </summary>
        private void Dissolve(LayoutGraph structureGraph, zaldaNia.Layout.Graph.Node node, AggregationStructure structure)
        {
            zaldaNia.Layout.Graph.Node parent = structure.GetParent(node);
            // The edges are copied first, because ChangeEdge moves each one out of node.OutEdges
            // during the loop.
            foreach (zaldaNia.Layout.Graph.Edge edge in new YList<zaldaNia.Layout.Graph.Edge>((IEnumerable<zaldaNia.Layout.Graph.Edge>)node.OutEdges))
            {
                zaldaNia.Layout.Graph.Node child = edge.Target;
                structureGraph.ChangeEdge(edge, parent, child, null, RelativePosition.After, null, RelativePosition.After);
                ReparentInfo(child, parent, structure);
            }

            // The parent's cluster type is recomputed from its direct non-aggregation children;
            // with no break, the last typed one wins.
            structure.SetClusterType(parent, null);
            foreach (zaldaNia.Layout.Graph.Node sibling in parent.Successors)
            {
                if (!structure.IsAggregationNode(sibling))
                {
                    Object type = structure.GetNodeType(sibling);
                    if (type != null)
                    {
                        structure.SetClusterType(parent, type);
                    }
                }
            }
            // Taking the node out of AggregationNodes keeps RemoveSmallAggregationNodes from
            // visiting it after MergePair deletes it from the graph.
            if (structure.GetAggregationInfo(node).isVirtual)
            {
                structure.AggregationNodes.Remove(node);
            }
        }

        /// <summary>
        /// Tree view of the aggregation hierarchy on a separate structure graph: one node per
        /// original node, extra nodes for parent infos that no original node carries, and possibly
        /// a synthetic root, with edges from parent to child. It holds the mappings between
        /// original nodes, structure nodes and infos, and the node and cluster types used by
        /// SeparateAtLeaves.
        /// </summary>
        private sealed class AggregationStructure
        {
            private readonly LayoutGraph graph;
            internal readonly LayoutGraph StructureGraph;
            internal readonly YList<zaldaNia.Layout.Graph.Node> AggregationNodes;
            private readonly IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> structureNodes;
            /// <summary>
            /// Structure node to its original node; unset for nodes built only for parent infos and
            /// for the synthetic root.
            /// </summary>
            private readonly IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Layout.Graph.Node> originalNodes;
            /// <summary>
            /// Input info per original node; only stored here and released in DisposeMaps.
            /// </summary>
            private readonly IMapper<zaldaNia.Layout.Graph.Node, NodeAggregationInfo> originalInfos;
            private readonly IMapper<zaldaNia.Layout.Graph.Node, NodeAggregationInfo> aggregationInfos;
            /// <summary>
            /// From an info to the structure node that stands for it, so that children link to an
            /// existing parent while building.
            /// </summary>
            private readonly Myk<NodeAggregationInfo, zaldaNia.Layout.Graph.Node> infoNodes;
            private readonly IMapper<zaldaNia.Layout.Graph.Node, YList<zaldaNia.Layout.Graph.Node>> pathsToRoot;
            /// <summary>
            /// True for nodes treated as virtual aggregations, including the synthetic root.
            /// </summary>
            private readonly IMapper<zaldaNia.Layout.Graph.Node, Boolean> aggregationFlags;
            private readonly NodeTypePolicy nodeTypePolicy;
            /// <summary>
            /// nodeTypes holds the type of the original node behind a structure node; clusterTypes
            /// holds the type assigned to a cluster from its direct children.
            /// </summary>
            private readonly IMapper<zaldaNia.Layout.Graph.Node, Object> nodeTypes;
            private readonly IMapper<zaldaNia.Layout.Graph.Node, Object> clusterTypes;
            private readonly YXf2 owner;

            /// <summary>
            /// Every map is created before Build so that Build can fill them; the maps on graph and
            /// StructureGraph are released by DisposeMaps.
            /// </summary>
            internal AggregationStructure(YXf2 owner, LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, NodeAggregationInfo> nodeAggregationInfos, NodeTypePolicy nodeTypePolicy)
            {
                this.owner = owner;
                this.graph = graph;
                structureNodes = graph.CreateNodeDataMap<zaldaNia.Layout.Graph.Node>();
                originalInfos = graph.CreateNodeDataMap<NodeAggregationInfo>();
                StructureGraph = LayoutGraph.CreateStructureGraph();
                originalNodes = StructureGraph.CreateNodeDataMap<zaldaNia.Layout.Graph.Node>();
                AggregationNodes = new YList<zaldaNia.Layout.Graph.Node>();
                aggregationInfos = StructureGraph.CreateNodeDataMap<NodeAggregationInfo>();
                infoNodes = new Myk<NodeAggregationInfo, zaldaNia.Layout.Graph.Node>();
                pathsToRoot = StructureGraph.CreateNodeDataMap<YList<zaldaNia.Layout.Graph.Node>>();
                this.nodeTypePolicy = nodeTypePolicy;
                nodeTypes = StructureGraph.CreateNodeDataMap<Object>();
                clusterTypes = StructureGraph.CreateNodeDataMap<Object>();
                aggregationFlags = StructureGraph.CreateNodeDataMap<Boolean>();
                Build(graph, nodeAggregationInfos);
            }

            /// <summary>
            /// Stays null when the input graph is empty.
            /// </summary>
            internal zaldaNia.Layout.Graph.Node Root { get; private set; }

            /// <summary>
            /// Builds the tree in three passes: a structure node per original node, parent edges
            /// along each info's ParentNodeAggregation chain, then the path and type caches.
            /// </summary>
            private void Build(LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, NodeAggregationInfo> nodeAggregationInfos)
            {
                if (graph.Nodes.Count == 0)
                {
                    return;
                }

                // Synthetic root that collects every chain whose topmost info has no parent; it is
                // removed again below if it gets only one child.
                zaldaNia.Layout.Graph.Node root = StructureGraph.CreateNode();
                NodeAggregationInfo rootInfo = new NodeAggregationInfo((NodeAggregationInfo)null, true);
                aggregationInfos[root] = rootInfo;
                aggregationFlags[root] = true;
                AggregationNodes.Add(root);

                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                {
                    NodeAggregationInfo info = nodeAggregationInfos[node];
                    originalInfos[node] = info;
                    zaldaNia.Layout.Graph.Node structureNode = StructureGraph.CreateNode();
                    structureNodes[node] = structureNode;
                    originalNodes[structureNode] = node;
                    // Virtual infos make their structure node an aggregation node, which
                    // SplitCluster, MergeClusters and RemoveSmallAggregationNodes act on.
                    if (info.isVirtual)
                    {
                        AggregationNodes.Add(structureNode);
                        aggregationFlags[structureNode] = true;
                    }
                    infoNodes[info] = structureNode;
                    aggregationInfos[structureNode] = info;
                }

                System.Collections.Generic.HashSet<NodeAggregationInfo> visited = new System.Collections.Generic.HashSet<NodeAggregationInfo>();
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                {
                    NodeAggregationInfo info = nodeAggregationInfos[node];
                    // An info seen before, either directly or as another node's ancestor, already
                    // has its upward edge, so it is not linked again.
                    if (visited.Add(info))
                    {
                        zaldaNia.Layout.Graph.Node child = structureNodes[node];
                        if (info == null)
                        {
                            StructureGraph.CreateEdge(root, child);
                        }
                        else
                        {
                            NodeAggregationInfo parentInfo = info.ParentNodeAggregation;
                            if (parentInfo == null)
                            {
                                StructureGraph.CreateEdge(root, child);
                            }
                            while (parentInfo != null)
                            {
                                // Reaching an ancestor info seen before means its chain is already
                                // linked, so child is attached to it and the walk stops.
                                if (!visited.Add(parentInfo))
                                {
                                    zaldaNia.Layout.Graph.Node existingParent = infoNodes[parentInfo];
                                    StructureGraph.CreateEdge(existingParent, child);
                                    break;
                                }
                                zaldaNia.Layout.Graph.Node parentNode = infoNodes[parentInfo];
                                // A parent info with no structure node yet gets a fresh node,
                                // which has no original node mapping.
                                if (parentNode == null || !StructureGraph.Contains(parentNode))
                                {
                                    parentNode = StructureGraph.CreateNode();
                                    if (parentInfo.isVirtual)
                                    {
                                        AggregationNodes.Add(parentNode);
                                        aggregationFlags[parentNode] = true;
                                    }
                                    infoNodes[parentInfo] = parentNode;
                                    aggregationInfos[parentNode] = parentInfo;
                                }
                                StructureGraph.CreateEdge(parentNode, child);
                                parentInfo = parentInfo.ParentNodeAggregation;
                                child = parentNode;
                                // The top of the chain hangs under the synthetic root.
                                if (parentInfo == null)
                                {
                                    StructureGraph.CreateEdge(root, child);
                                }
                            }
                        }
                    }
                }

                // When a single chain reaches the root, its topmost node becomes the root, so
                // depths and paths start there.
                if (root.OutDegree == 1)
                {
                    zaldaNia.Layout.Graph.Node oldRoot = root;
                    root = root.FirstOutEdge.Target;
                    StructureGraph.Remove(oldRoot);
                    AggregationNodes.Remove(oldRoot);
                }
                Root = root;
                // The cached paths reflect the tree as built; CollectEdgePaths reads them before
                // any split or merge, and clusters created later have no entry.
                foreach (zaldaNia.Layout.Graph.Node node in StructureGraph.Nodes)
                {
                    pathsToRoot[node] = CreatePathToRoot(node);
                }

                // Node types come from owner.nodeTypeData for every node reached below root; root
                // itself gets none. Then each node's cluster type is taken from its first typed
                // child whose info is not virtual.
                if (nodeTypePolicy == NodeTypePolicy.SeparateAtLeaves && owner.nodeTypeData != null)
                {
                    YList<zaldaNia.Layout.Graph.Node> stack = new YList<zaldaNia.Layout.Graph.Node>(root);
                    YList<zaldaNia.Layout.Graph.Node> order = new YList<zaldaNia.Layout.Graph.Node>();
                    while (stack.tRP != 0)
                    {
                        zaldaNia.Layout.Graph.Node current = stack.Pop();
                        order.Push(current);
                        foreach (zaldaNia.Layout.Graph.Edge edge in current.OutEdges)
                        {
                            zaldaNia.Layout.Graph.Node target = edge.Target;
                            stack.Push(target);
                            zaldaNia.Layout.Graph.Node original = originalNodes[target];
                            if (original != null)
                            {
                                SetNodeType(target, owner.nodeTypeData[original]);
                            }
                        }
                    }
                    foreach (zaldaNia.Layout.Graph.Node current in order)
                    {
                        foreach (zaldaNia.Layout.Graph.Edge edge in current.OutEdges)
                        {
                            zaldaNia.Layout.Graph.Node target = edge.Target;
                            if (!aggregationInfos[target].isVirtual)
                            {
                                Object type = nodeTypes[target];
                                if (type != null)
                                {
                                    SetClusterType(current, type);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            internal int GetChildCount(zaldaNia.Layout.Graph.Node node)
            {
                return node.OutDegree;
            }

            public object GetNodeType(zaldaNia.Layout.Graph.Node node)
            {
                return nodeTypes[node];
            }

            public void SetNodeType(zaldaNia.Layout.Graph.Node node, object type)
            {
                nodeTypes[node] = type;
            }

            public object GetClusterType(zaldaNia.Layout.Graph.Node node)
            {
                return clusterTypes[node];
            }

            public void SetClusterType(zaldaNia.Layout.Graph.Node node, object type)
            {
                clusterTypes[node] = type;
            }

            public bool IsAggregationNode(zaldaNia.Layout.Graph.Node node)
            {
                return aggregationFlags[node];
            }

            /// <summary>
            /// Returns the first node on first's path to the root that also lies on second's, or
            /// null if none does; a path of length one means that node is the root, which is
            /// returned directly. Example: paths [A, P, R] and [B, P, R] give P.
            /// </summary>
            internal zaldaNia.Layout.Graph.Node GetLowestCommonAncestor(zaldaNia.Layout.Graph.Node first, zaldaNia.Layout.Graph.Node second)
            {
                zaldaNia.Layout.Graph.Node ancestor = null;
                YList<zaldaNia.Layout.Graph.Node> firstPath = GetPathToRoot(first);
                YList<zaldaNia.Layout.Graph.Node> secondPath = GetPathToRoot(second);
                if (firstPath.Count == 1)
                {
                    ancestor = firstPath.First;
                }
                else if (secondPath.Count == 1)
                {
                    ancestor = secondPath.First;
                }
                else
                {
                    System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node> secondNodes = new System.Collections.Generic.HashSet<zaldaNia.Layout.Graph.Node>(secondPath);
                    foreach (zaldaNia.Layout.Graph.Node node in firstPath)
                    {
                        if (secondNodes.Contains(node))
                        {
                            ancestor = node;
                            break;
                        }
                    }
                }
                return ancestor;
            }

            internal YList<zaldaNia.Layout.Graph.Node> GetPathToRoot(zaldaNia.Layout.Graph.Node node)
            {
                return pathsToRoot[node];
            }

            /// <summary>
            /// Starts with node itself, then adds each parent up to the root.
            /// </summary>
            private YList<zaldaNia.Layout.Graph.Node> CreatePathToRoot(zaldaNia.Layout.Graph.Node node)
            {
                YList<zaldaNia.Layout.Graph.Node> path = new YList<zaldaNia.Layout.Graph.Node>();
                path.Add(node);
                for (zaldaNia.Layout.Graph.Node parent = GetParent(node); parent != null; parent = GetParent(parent))
                {
                    path.Add(parent);
                }
                return path;
            }

            /// <summary>
            /// The parent is the other end of the first in-edge; the root, having none, gives null.
            /// </summary>
            internal zaldaNia.Layout.Graph.Node GetParent(zaldaNia.Layout.Graph.Node node)
            {
                zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge;
                if (inEdge != null)
                {
                    return inEdge.Opposite(node);
                }
                return null;
            }

            internal zaldaNia.Layout.Graph.Node GetOriginalNode(zaldaNia.Layout.Graph.Node node)
            {
                return originalNodes[node];
            }

            /// <summary>
            /// Throws InvalidOperationException for a node that Build did not map, instead of
            /// returning null.
            /// </summary>
            internal zaldaNia.Layout.Graph.Node GetStructureNode(zaldaNia.Layout.Graph.Node node)
            {
                zaldaNia.Layout.Graph.Node structureNode = structureNodes[node];
                if (structureNode == null)
                {
                    throw new InvalidOperationException();
                }
                return structureNode;
            }

            internal NodeAggregationInfo GetAggregationInfo(zaldaNia.Layout.Graph.Node node)
            {
                return aggregationInfos[node];
            }

            /// <summary>
            /// Also sets the aggregation flag from isVirtual, so clusters made in SplitCluster
            /// count as aggregation nodes.
            /// </summary>
            internal void SetAggregationInfo(zaldaNia.Layout.Graph.Node node, NodeAggregationInfo info)
            {
                aggregationInfos[node] = info;
                aggregationFlags[node] = info.isVirtual;
            }

            /// <summary>
            /// Releases the node maps created in the constructor; it must come after the last use
            /// of this structure.
            /// </summary>
            public void DisposeMaps()
            {
                graph.DisposeDataMap(structureNodes);
                graph.DisposeDataMap(originalInfos);
                StructureGraph.DisposeDataMap(originalNodes);
                StructureGraph.DisposeDataMap(aggregationInfos);
                StructureGraph.DisposeDataMap(pathsToRoot);
                StructureGraph.DisposeDataMap(nodeTypes);
                StructureGraph.DisposeDataMap(clusterTypes);
                StructureGraph.DisposeDataMap(aggregationFlags);
            }
        }

        /// <summary>
        /// For one structure node: Neighbors lists, once each and in first-seen order, the nodes
        /// that share at least one original edge with ClusterNode, and SharedEdgeCounts holds how
        /// many edges each shares.
        /// </summary>
        private sealed class SharedEdgeInfo
        {
            internal readonly zaldaNia.Layout.Graph.Node ClusterNode;
            internal readonly YList<zaldaNia.Layout.Graph.Node> Neighbors;
            internal readonly IMapper<zaldaNia.Layout.Graph.Node, int> SharedEdgeCounts;

            public SharedEdgeInfo(zaldaNia.Layout.Graph.Node clusterNode)
            {
                ClusterNode = clusterNode;
                Neighbors = new YList<zaldaNia.Layout.Graph.Node>();
                SharedEdgeCounts = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
            }
        }
    }
}
