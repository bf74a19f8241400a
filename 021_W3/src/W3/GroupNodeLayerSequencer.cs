/*
 * Wraps another sequencer and, before delegating, bundles edges of regular nodes into temporary
 * group nodes that live in extra layers. For each regular layer it gathers a node's edges by group
 * key. A key with two or more edges becomes an EdgeGroup, but only when the first edge's selected
 * port candidate is on the top side (target groups) or the bottom side (source groups). Target
 * group nodes go into a layer inserted directly before the layer, and source group nodes into one
 * inserted directly after it. Each change is recorded as an IRestorable, and after bus marking and
 * core sequencing the records are replayed backwards to restore the original graph. Grouping data
 * is rebuilt before and after sequencing whenever anything was changed.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// <see cref="ISequencer"/> implementation that temporarily inserts layers with edge group nodes before delegating the sequencing.
    /// </summary>
    internal sealed class GroupNodeLayerSequencer : ISequencer
    {
        /// <summary>
        /// Does the actual ordering while the temporary group layers are in place.
        /// </summary>
        private readonly ISequencer coreSequencer;

        /// <summary>
        /// Marks bus layers right before the core sequencer runs, so marking sees the inserted
        /// layers too.
        /// </summary>
        private readonly BusBundleHandler layerSupport;

        internal GroupNodeLayerSequencer(ISequencer coreSequencer, BusBundleHandler layerSupport)
        {
            this.coreSequencer = coreSequencer;
            this.layerSupport = layerSupport;
        }

        /// <inheritdoc />
        public void SequenceNodeLayers(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;

            ItemFactory itemFactory = layoutContext.ItemFactory;
            // Records every change in creation order. It is replayed backwards after sequencing,
            // and its being non-empty is what triggers both grouping data rebuilds.
            YList<IRestorable> undoList = new YList<IRestorable>();
            GroupingSupport groupingData = graph.Context.GetData<GroupingSupport>(HierarchicalLayoutCore.GroupingSupportDataKey);
            // GetStandardLayers returns a snapshot of the Regular layers, so layers inserted in
            // this loop are never visited and do not disturb the enumeration.
            foreach (HierarchicalLayoutLayer layer in GetStandardLayers(layoutContext))
            {
                // Taken before any insertion for this layer. It is raised by one once a target
                // layer has been put in front of the layer.
                int layerIndex = layer.Index;
                // The indexer yields null for an unseen key, which starts a new list.
                Myk<J7v6.Tyar, YList<Edge>> edgesByGroup = new Myk<J7v6.Tyar, YList<Edge>>();
                IList<EdgeGroup> groups = new List<EdgeGroup>();
                foreach (Node node in layer.Nodes)
                {
                    if (layoutContext.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Regular)
                    {
                        foreach (Edge edge in node.Edges)
                        {
                            J7v6.Tyar groupKey = J7v6.d7Ud(node, edge, layoutContext);
                            // A null key leaves the edge ungrouped.
                            if (groupKey != null)
                            {
                                YList<Edge> groupEdges = edgesByGroup[groupKey];
                                if (groupEdges == null)
                                {
                                    groupEdges = new YList<Edge>();
                                    edgesByGroup[groupKey] = groupEdges;
                                }
                                else if (groupEdges.Count == 1)
                                {
                                    // A group is created exactly when the second edge with a key
                                    // arrives, so a lone edge never forms a group. The group
                                    // shares this list, so later edges join it, while its first
                                    // edge stays the earliest. Example: edges a, b, c with one key
                                    // create the group at b holding [a], and it ends up holding
                                    // [a, b, c].
                                    EdgeGroup group = new EdgeGroup(node, groupEdges);
                                    groups.Add(group);
                                }

                                groupEdges.Add(edge);
                            }
                        }
                    }
                }

                if (!CollectionUtil.IsNullOrEmpty(groups))
                {
                    IList<EdgeGroup> targetGroups = new List<EdgeGroup>();
                    IList<EdgeGroup> sourceGroups = new List<EdgeGroup>();
                    foreach (EdgeGroup group in groups)
                    {
                        // Groups whose first edge's port candidate is not on the matching side are
                        // dropped and leave the graph untouched.
                        if (group.IsGroupingRequired(layoutContext))
                        {
                            // Recorded before the layer and split records, so the backward replay
                            // restores the group last, after its layers and split edges are gone.
                            undoList.Add(group);
                            if (group.IsTargetGroup())
                            {
                                targetGroups.Add(group);
                            }
                            else
                            {
                                sourceGroups.Add(group);
                            }
                        }
                    }

                    if (!CollectionUtil.IsNullOrEmpty(targetGroups))
                    {
                        // Inserting at the layer's own index places the new layer directly before
                        // it and shifts the layer up by one.
                        HierarchicalLayoutLayer targetLayer = layoutContext.InsertLayer(HierarchicalLayoutLayerType.TargetGroupNodes, layerIndex);
                        IMapper<Node, bool> isTargetGroupNode = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
                        foreach (EdgeGroup group in targetGroups)
                        {
                            // Moves the group's edges onto the new group node and links that node
                            // to the owning node with a helper edge.
                            Node groupNode = group.CreateGroupNode(graph, targetLayer, layoutContext);
                            isTargetGroupNode[groupNode] = true;
                        }

                        // In the first layer there is no preceding layer whose edges need
                        // rerouting; the inserted layer is queued for removal either way.
                        if (layerIndex > 0)
                        {
                            // Only edges touching a new group node are split, and each split is
                            // recorded so that it can be merged back later.
                            foreach (ItemFactory.SplitEdgeInfo replacement in itemFactory.SplitEdgesIntoLayer(layer, false, targetLayer,
                                Mappers.FromDelegate<Edge, bool>(edge => isTargetGroupNode[edge.Source] || isTargetGroupNode[edge.Target], null)))
                            {
                                undoList.Add(new ReplacedEdge(replacement));
                            }
                        }

                        undoList.Add(new InsertedLayer(targetLayer));

                        // New nodes inherit group membership and column from the node they lead
                        // into.
                        UpdateGroupInformation(targetLayer, layoutContext, false, groupingData);
                        // Makes layerIndex address the original layer again, so the source layer
                        // lands right after it and the split below reads that layer.
                        ++layerIndex;
                    }

                    if (!CollectionUtil.IsNullOrEmpty(sourceGroups))
                    {
                        HierarchicalLayoutLayer sourceLayer = layoutContext.InsertLayer(HierarchicalLayoutLayerType.SourceGroupNodes, layerIndex + 1);
                        IMapper<Node, bool> isSourceGroupNode = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
                        foreach (EdgeGroup group in sourceGroups)
                        {
                            Node groupNode = group.CreateGroupNode(graph, sourceLayer, layoutContext);
                            isSourceGroupNode[groupNode] = true;
                        }

                        // Unlike the target side this split is not guarded by index, since the
                        // original layer always precedes the inserted source layer.
                        foreach (ItemFactory.SplitEdgeInfo replacement in itemFactory.SplitEdgesIntoLayer(layers[layerIndex], true, sourceLayer,
                            Mappers.FromDelegate<Edge, bool>(edge => isSourceGroupNode[edge.Source] || isSourceGroupNode[edge.Target], null)))
                        {
                            undoList.Add(new ReplacedEdge(replacement));
                        }

                        undoList.Add(new InsertedLayer(sourceLayer));
                        // Source-side nodes take group and column from their first predecessor
                        // instead.
                        UpdateGroupInformation(sourceLayer, layoutContext, true, groupingData);
                    }
                }
            }

            if (undoList.Count != 0)
            {
                // Recomputed only when something was inserted, so the core sequencer sees grouping
                // data that matches the expanded layering.
                groupingData.UpdateGroupLayers(layoutContext);
                groupingData.RebuildStructure(layoutContext);
            }

            layerSupport.markBusLayers(layoutContext);
            coreSequencer.SequenceNodeLayers(graph, layoutContext);
            // Reverse replay order per layer is: source layer, source splits, target layer, target
            // splits, then the groups. Later layers are undone before earlier ones, which keeps
            // each stored layer's current index valid at removal.
            for (ListCell<IRestorable> cell = undoList.LastCell; cell != null; cell = cell.Previous)
            {
                cell.Info.Restore(graph, layoutContext);
            }

            if (undoList.Count != 0)
            {
                // Rebuilt again so that grouping data no longer refers to the removed layers and
                // nodes.
                groupingData.UpdateGroupLayers(layoutContext);
                groupingData.RebuildStructure(layoutContext);
            }
        }

        /// <summary>
        /// After sequencing the new layers, it is required to update the group node information of the original target nodes.
        /// </summary>
        private void UpdateGroupInformation(HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext, bool sourceSide, GroupingSupport groupingData)
        {
            foreach (Node node in layer.Nodes)
            {
                HierarchicalLayoutNodeContext nodeContext = layoutContext.GetNodeContext(node);

                // Steps back to the original layer: the successor for a layer placed before it,
                // the predecessor for one placed after.
                Node originalNode = sourceSide ? node.FirstPredecessor : node.FirstSuccessor;
                HierarchicalLayoutNodeContext originalContext = layoutContext.GetNodeContext(originalNode);

                Node groupNode = originalContext.GroupNode;
                GroupTreeNode groupInfo = groupingData.GetGroupData(groupNode);

                // Without group data for the original node, the group node is left as is, but the
                // column is still copied.
                if (groupInfo != null)
                {
                    if (!ReferenceEquals(nodeContext.GroupNode, groupInfo.graphNode))
                    {
                        nodeContext.GroupNode = groupInfo.graphNode;
                    }

                    // Registering the node as a member lets the following UpdateGroupLayers and
                    // RebuildStructure calls account for it.
                    groupInfo.AddMember(node);
                }

                LayoutGrid.Column column = originalContext.Column;
                if (column != null)
                {
                    nodeContext.Column = column;
                }
            }
        }

        private static IList<HierarchicalLayoutLayer> GetStandardLayers([NotNull] HierarchicalLayoutContext layoutContext)
        {
            List<HierarchicalLayoutLayer> result = new List<HierarchicalLayoutLayer>();
            for (int i = 0; i < layoutContext.Layers.Count; i++)
            {
                HierarchicalLayoutLayer layer = layoutContext.Layers[i];
                if (layer.Type == HierarchicalLayoutLayerType.Regular)
                {
                    result.Add(layer);
                }
            }

            return result;
        }

        /// <summary>
        /// An undo record replayed after core sequencing.
        /// </summary>
        private interface IRestorable
        {
            void Restore(LayoutGraph graph, HierarchicalLayoutContext layoutContext);
        }

        private sealed class InsertedLayer : IRestorable
        {
            private readonly HierarchicalLayoutLayer layer;

            internal InsertedLayer(HierarchicalLayoutLayer layer)
            {
                this.layer = layer;
            }

            public void Restore(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
            {
                // Removes by the layer's current index, which holds only because records are
                // replayed in reverse order.
                layoutContext.RemoveLayer(layer.Index);
            }
        }

        private sealed class ReplacedEdge : IRestorable
        {
            private readonly ItemFactory.SplitEdgeInfo replacement;

            internal ReplacedEdge(ItemFactory.SplitEdgeInfo replacement)
            {
                this.replacement = replacement;
            }

            public void Restore(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
            {
                // Both halves are read before the split node is removed. The incoming half
                // supplies the source port position, and the outgoing half the target one.
                HierarchicalLayoutEdgeContext sourceContext = layoutContext.GetEdgeContext(replacement.SplitNode.FirstInEdge);
                HierarchicalLayoutEdgeContext targetContext = layoutContext.GetEdgeContext(replacement.SplitNode.FirstOutEdge);
                Edge edge = replacement.Edge;
                // The original edge is reattached to its old endpoints if it is still in the
                // graph, or reinserted if it was removed.
                if (graph.Contains(edge))
                {
                    graph.ChangeEdge(edge, replacement.Source, replacement.Target, null, RelativePosition.After, null,
                        RelativePosition.After);
                }
                else
                {
                    graph.Reinsert(edge);
                }

                // Puts the original edge context back into the context map, even when it is null.
                replacement.EdgeContexts[edge] = replacement.EdgeContext;
                if (replacement.EdgeContext != null)
                {
                    // A missing half yields position 0.
                    replacement.EdgeContext.LastSourcePortPosition = sourceContext?.LastSourcePortPosition ?? 0;
                    replacement.EdgeContext.LastTargetPortPosition = targetContext?.LastTargetPortPosition ?? 0;
                }

                graph.Remove(replacement.SplitNode);
            }
        }

        /// <summary>
        /// Edges of one node that share a group key. It also serves as its own undo record,
        /// removing the group node and reinserting the edges.
        /// </summary>
        private sealed class EdgeGroup : IRestorable
        {
            private readonly Node node;

            private readonly YList<Edge> edges;

            private Node groupNode;

            /// <summary>
            /// Fixed at construction. It decides target versus source grouping and which port
            /// candidate is tested.
            /// </summary>
            private readonly Edge firstEdge;

            /// <summary>
            /// Kept so that Restore can read the port position the sequencer gave the group's
            /// connection at the node.
            /// </summary>
            private Edge helperEdge;

            internal EdgeGroup([NotNull] Node node, [NotNull] YList<Edge> edges)
            {
                this.node = node;
                this.edges = edges;
                firstEdge = edges.First;
            }

            internal bool IsTargetGroup()
            {
                return firstEdge.Target == node;
            }

            internal Node CreateGroupNode(LayoutGraph graph, HierarchicalLayoutLayer layer, HierarchicalLayoutContext layoutContext)
            {
                ItemFactory itemFactory = layoutContext.ItemFactory;
                bool targetGroup = IsTargetGroup();
                groupNode = itemFactory.CreateEdgeGroupNode(layer, firstEdge);

                Node source = targetGroup ? groupNode : node;
                Node target = targetGroup ? node : groupNode;
                // For a target group the source is the new group node, so this is false. For a
                // source group the first edge leaves the node, so it is true.
                bool sameDirection = firstEdge.Source == source;
                helperEdge = itemFactory.CreateHelperEdge(source, target, firstEdge, sameDirection, !sameDirection, false, false);

                foreach (Edge edge in edges)
                {
                    // Outgoing edges are rerouted from the group node and incoming ones into it.
                    // Then each original edge is removed, so only helper edges remain.
                    if (edge.Source == node)
                    {
                        itemFactory.CreateHelperEdge(groupNode, edge.Target, edge, false, true, false, false);
                    }
                    else
                    {
                        itemFactory.CreateHelperEdge(edge.Source, groupNode, edge, true, false, false, false);
                    }

                    graph.Remove(edge);
                }

                return groupNode;
            }

            public void Restore(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
            {
                // The group node is removed before the original edges are reinserted.
                graph.Remove(groupNode);
                foreach (Edge edge in edges)
                {
                    if (!graph.Contains(edge))
                    {
                        graph.Reinsert(edge);
                    }
                }

                HierarchicalLayoutEdgeContext helperContext = layoutContext.GetEdgeContext(helperEdge);
                // Every edge in the group receives this single position at the node, taken from
                // the helper edge's end there, or 0 if that edge has no context.
                int portValue = (IsTargetGroup() ? helperContext?.LastTargetPortPosition : helperContext?.LastSourcePortPosition) ?? 0;
                foreach (Edge edge in edges)
                {
                    HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
                    if (edgeContext != null)
                    {
                        if (edge.Source == node)
                        {
                            edgeContext.LastSourcePortPosition = portValue;
                        }
                        else
                        {
                            edgeContext.LastTargetPortPosition = portValue;
                        }
                    }
                }
            }

            public bool IsGroupingRequired([NotNull] HierarchicalLayoutContext layoutContext)
            {
                // Expects the first edge to have a context, since it is dereferenced without a
                // null check.
                HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(firstEdge);
                return IsTargetGroup() && edgeContext.SelectedTargetPortCandidate != null && edgeContext.SelectedTargetPortCandidate.IsOnTopSide 
                    || !IsTargetGroup() && edgeContext.SelectedSourcePortCandidate != null && edgeContext.SelectedSourcePortCandidate.IsOnBottomSide;
            }
        }
    }
}
