/*
 * Chooses port sides for edges in a hierarchical riser flowchart layout by wrapping a default
 * PortCandidateSelector and then overwriting or filling in its choices. After layering it only
 * delegates. After sequencing it runs the base selector, then in a fixed order it writes edge
 * priorities, optionally pins Left/Right sides by node level, optionally spreads DynamicPanel
 * edges along the bottom and top, fills still-empty sides for busy or table nodes, and finally
 * splits the remaining edges between Left and Right. Later steps depend on earlier ones: the
 * pushout fills only sides that are still null, and smart routing keeps existing Left/Right
 * choices and skips the nodes recorded by the DynamicPanel step. Two ThreadStatic fields carry
 * state between steps within one pass, and each step rebuilds its node data from the current graph
 * data provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zalrora.Enums;
using zalrora.Settings;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace CircuitTools.Graphing.Flowchart
{
    /// <summary>
    /// Both selection phases start with the wrapped selector's result, so every rule below adjusts
    /// the default candidates instead of replacing the whole selection.
    /// </summary>
    public class RiserPortSelector : IPortCandidateSelector
    {
        /// <summary>
        /// Holds the wrapped selector; both phases call it before any riser-specific logic runs.
        /// </summary>
        private readonly PortCandidateSelector _baseSelector;

        /// <summary>
        /// Holds the super-exit edges for the current smart-routing pass only; ApplySmartRouting
        /// sets it and clears it in a finally block so ProcessNodeSmartRouting can read it without
        /// a parameter.
        /// </summary>
        [ThreadStatic]
        private static HashSet<Edge> currentSuperExits;

        /// <summary>
        /// The parameterless form wraps a freshly created default PortCandidateSelector.
        /// </summary>
        public RiserPortSelector()
            : this(new PortCandidateSelector())
        {
        }

        /// <summary>
        /// The given selector is stored as passed; both phases call it.
        /// </summary>
        public RiserPortSelector(PortCandidateSelector baseSelector)
        {
            _baseSelector = baseSelector;
        }

        /// <summary>
        /// Holds the DynamicPanel nodes whose ports were set by ApplyDynamicRiserPortCandidates.
        /// Only SelectAfterSequencing creates this set, so the helpers that read it must run inside
        /// that method.
        /// </summary>
        [ThreadStatic]
        private static HashSet<Node> _dynamicOverrideNodes;

        /// <summary>
        /// The layering phase has no riser-specific rules and passes straight to the wrapped
        /// selector.
        /// </summary>
        public void SelectAfterLayering(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            _baseSelector.SelectAfterLayering(graph, layoutContext);
        }

        public void SelectAfterSequencing(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            // Run base selector first to set up default policy-selected candidates
            _baseSelector.SelectAfterSequencing(graph, layoutContext);

            // This set is ThreadStatic, so each thread sees only the nodes of its own layout run. It is rebuilt on
            // every pass, so nodes from a previous graph never suppress smart routing in this one.
            if (_dynamicOverrideNodes == null) _dynamicOverrideNodes = new HashSet<Node>();
            // Clearing must come before the DynamicPanel step, which dereferences this set, and
            // before ApplySmartRouting, which reads it.
            _dynamicOverrideNodes.Clear();

            ApplyEdgePriorities(graph);

            // Apply standard port candidate logic for RiserClass selection
            if (SettingsHelper.CurrentProjectSettings.TreeLayoutSettings.RiserLayoutType == zalrora.Enums.LegacyLayoutType.Standard)
            {
                // Runs only for the Standard riser layout type and overwrites the base selector's
                // sides for non-typical edges between levels.
                SelectFlowchartRiserCandidates(graph, layoutContext);
            }

            // Apply context-aware port candidate logic for DynamicPanel nodes
            if (SettingsHelper.CurrentProjectSettings.TreeLayoutSettings.RiserDrawDynamicPanels)
            {
                // Runs before the pushout and smart routing, so the Bottom/Top ports it sets are
                // already in place when those later steps check for existing candidates.
                ApplyDynamicRiserPortCandidates(graph, layoutContext);
            }

            // Apply global lateral pushout for table nodes and nodes with many edges
            ApplyGlobalLateralPushout(graph, layoutContext);

            // Apply Smart Routing: keep one preferred edge per node side and spread
            // the remaining edges over the left and right ports.
            ApplySmartRouting(graph, layoutContext);
        }

        /// <summary>
        /// Inverts the provider's key-to-node table into node-to-RoutingContext by calling Key() on
        /// each key. It returns an empty map when no provider is current, and then every lookup in
        /// the callers fails, so they skip those nodes and edges. If two keys map to the same node,
        /// the later one wins.
        /// </summary>
        private static Dictionary<Node, RoutingContext> BuildNodeDataMap()
        {
            var map = new Dictionary<Node, RoutingContext>();
            var provider = GraphDataProviderHelper.Current;
            if (provider == null) return map;
            foreach (var kvp in provider.GetNodesByKey())
            {
                map[kvp.Value] = kvp.Key.Key();
            }
            return map;
        }

        /// <summary>
        /// Gives each edge a critical-edge priority in tiers: typical edges get 0, edges from a
        /// group node get 3 plus a tiebreak, edges touching a root node get 2 plus half a tiebreak,
        /// and all others get 1 plus half a tiebreak.
        /// </summary>
        private static void ApplyEdgePriorities(LayoutGraph graph)
        {
            Dictionary<Node, RoutingContext> nodeDataMap = BuildNodeDataMap();
            var provider = GraphDataProviderHelper.Current;
            if (provider == null) return;

            // Edges that never get an entry, because they have no EdgeKey, read as the default
            // priority 0.0.
            var prioMap = new DictionaryMapper<Edge, double>(0.0);

            List<CircuitRiserSettings> riserSettings = SettingsHelper.CurrentProjectSettings.TreeLayoutSettings.CircuitRiserSettings ?? new List<CircuitRiserSettings>();
            // Maps CircuitId to configured priority. ToDictionary throws on a duplicate CircuitId,
            // so circuit IDs in the settings must be unique.
            var circuitMid = riserSettings
                .Where(s => s != null)
                .ToDictionary(s => s.CircuitId, s => s.Priority);

            foreach (Edge edge in graph.Edges)
            {
                var edgeKey = provider.GetEdgeDataPrimary()[edge] as EdgeKey;
                if (edgeKey == null) continue;

                if (edgeKey.IsTypical)
                {
                    prioMap[edge] = 0;
                    continue;
                }

                nodeDataMap.TryGetValue(edge.Source, out var sourceData);
                nodeDataMap.TryGetValue(edge.Target, out var targetData);

                int minMid = 0;
                if (circuitMid.Count > 0)
                {
                    // Takes the smallest configured priority among the source node's circuits.
                    // Nodes with no data, no circuit IDs or no configured circuit yield 0.
                    var sourceMids = sourceData?.CircuitIds?
                        .Where(id => circuitMid.ContainsKey(id))
                        .Select(id => circuitMid[id])
                        .DefaultIfEmpty(0)
                        .Min() ?? 0;
                    var targetMids = targetData?.CircuitIds?
                        .Where(id => circuitMid.ContainsKey(id))
                        .Select(id => circuitMid[id])
                        .DefaultIfEmpty(0)
                        .Min() ?? 0;

                    // When both ends have a configured priority the smaller one is used; otherwise
                    // Max picks whichever side has one. Example: source 2 and target 4 give 2,
                    // while source 0 and target 4 give 4.
                    minMid = sourceMids > 0 && targetMids > 0 ? Math.Min(sourceMids, targetMids) : Math.Max(sourceMids, targetMids);
                }

                // A smaller configured priority gives a larger tiebreak, and for positive integer
                // priorities the value is at most 1, so edges stay inside their tier. Example:
                // minMid 2 gives 0.5, so 3.5 for a group source, 2.25 next to a root, and 1.25
                // otherwise.
                double tieBreaker = minMid > 0 ? 1.0 / minMid : 0.0;

                if (sourceData?.IsGroupNode == true)
                {
                    prioMap[edge] = 3.0 + tieBreaker;
                }
                else if (sourceData?.IsRootNode == true || targetData?.IsRootNode == true)
                {
                    prioMap[edge] = 2.0 + (tieBreaker * 0.5);
                }
                else
                {
                    prioMap[edge] = 1.0 + (tieBreaker * 0.5);
                }
            }

            try
            {
                // If AddItemData throws ArgumentException, the exception is swallowed, the
                // priorities computed above are not registered, and layout continues.
                graph.Context.AddItemData(HierarchicalLayout.CriticalEdgePriorityDataKey, prioMap);
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// For non-typical edges between two plain nodes on different levels, this puts the source
        /// port on the Left and the target port on the Right when the target's level is higher, and
        /// the reverse when it is lower. Existing candidates are overwritten, and the pushout and
        /// smart routing later leave these Left/Right sides alone.
        /// </summary>
        private static void SelectFlowchartRiserCandidates(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            Dictionary<Node, RoutingContext> nodeDataMap = BuildNodeDataMap();
            var provider = GraphDataProviderHelper.Current;

            foreach (Edge edge in graph.Edges)
            {
                if (provider != null && provider.GetEdgeDataPrimary()[edge] is EdgeKey eKey && eKey.IsTypical)
                {
                    continue;
                }

                // Edges where either end has no routing data are left with the base selector's
                // choice.
                if (nodeDataMap.TryGetValue(edge.Source, out RoutingContext sourceData) &&
                    nodeDataMap.TryGetValue(edge.Target, out RoutingContext targetData))
                {
                    if (!sourceData.IsTableNode && !targetData.IsTableNode &&
                        !sourceData.IsDynamicPanelNode && !targetData.IsDynamicPanelNode)
                    {
                        decimal sourceLevel = sourceData.Level;
                        decimal targetLevel = targetData.Level;

                        if (sourceLevel != targetLevel)
                        {
                            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
                            if (edgeContext != null)
                            {
                                if (targetLevel > sourceLevel)
                                {
                                    edgeContext.SelectedSourcePortCandidate = LayoutPortCandidate.CreateFree(PortSides.Left);
                                    edgeContext.SelectedTargetPortCandidate = LayoutPortCandidate.CreateFree(PortSides.Right);
                                }
                                else // sourceLevel > targetLevel
                                {
                                    edgeContext.SelectedSourcePortCandidate = LayoutPortCandidate.CreateFree(PortSides.Right);
                                    edgeContext.SelectedTargetPortCandidate = LayoutPortCandidate.CreateFree(PortSides.Left);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each DynamicPanel node, this spreads outgoing edges along the bottom side ordered by
        /// circuit group name and incoming edges along the top side in InEdges order, overwriting
        /// any earlier candidates.
        /// </summary>
        private static void ApplyDynamicRiserPortCandidates(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            Dictionary<Node, RoutingContext> nodeDataMap = BuildNodeDataMap();
            var provider = GraphDataProviderHelper.Current;

            // Clears the set again so only nodes found in this pass are recorded.
            _dynamicOverrideNodes.Clear();

            foreach (Node node in graph.Nodes)
            {
                Dictionary<Guid, string> groupNameMap;

                if (nodeDataMap.TryGetValue(node, out RoutingContext nodeData) && nodeData.IsDynamicPanelNode)
                {
                    // Record this node as a DynamicPanel sibling-group node so that
                    // ApplySmartRouting skips its ports.
                    _dynamicOverrideNodes.Add(node);

                    double halfW = nodeData.Width / 2.0;
                    // Maps sibling IDs to group names, using an empty string for a null name.
                    // ToDictionary throws if two siblings share an Id.
                    groupNameMap = nodeData.Siblings?.ToDictionary(
                        s => s.Id,
                        s => s.GroupName ?? string.Empty) ?? new Dictionary<Guid, string>();

                    List<(Edge Edge, string CircuitName)> outgoing = new List<(Edge, string)>();
                    foreach (Edge outEdge in node.OutEdges)
                    {
                        EdgeKey eKey = null;
                        if (provider != null)
                        {
                            eKey = provider.GetEdgeDataPrimary()[outEdge] as EdgeKey;
                        }

                        // Assigned circuit IDs take precedence when there is at least one;
                        // otherwise the allowed IDs are used, and either may be null.
                        List<Guid> circuitIds = (eKey?.AssignedCircuitIds?.Count > 0)
                            ? eKey.AssignedCircuitIds
                            : eKey?.AllowedCircuitIds;
                        // Among the edge's circuits that belong to a sibling, the alphabetically
                        // first group name labels the edge. Edges with no match get an empty
                        // string, which sorts first.
                        string circuitName = circuitIds
                            ?.Where(id => groupNameMap.ContainsKey(id))
                            .Select(id => groupNameMap[id])
                            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault() ?? string.Empty;

                        outgoing.Add((outEdge, circuitName));
                    }

                    // List.Sort is not stable, so edges with equal circuit names may end up in any
                    // relative order.
                    outgoing.Sort((a, b) => string.Compare(a.CircuitName, b.CircuitName, StringComparison.OrdinalIgnoreCase));

                    for (int i = 0; i < outgoing.Count; i++)
                    {
                        HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(outgoing[i].Edge);
                        if (edgeContext == null) continue;

                        // Offsets run evenly from -0.8 to +0.8 of the half width, so ports cover
                        // the middle 80 percent of the side. Example: Width 100 with three edges
                        // gives -40, 0 and 40, and a single edge sits centred at 0.
                        double tX = outgoing.Count == 1 ? 0.0 : (-halfW * 0.8) + (halfW * 1.6 * i / (outgoing.Count - 1));
                        edgeContext.SelectedSourcePortCandidate = LayoutPortCandidate.CreateFree(PortSides.Bottom, tX);
                    }

                    // Incoming edges are spread the same way but in the graph's own InEdges order,
                    // without sorting by circuit.
                    List<Edge> incoming = new List<Edge>(node.InEdges);
                    for (int i = 0; i < incoming.Count; i++)
                    {
                        HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(incoming[i]);
                        if (edgeContext == null) continue;

                        double tX = incoming.Count == 1 ? 0.0 : (-halfW * 0.8) + (halfW * 1.6 * i / (incoming.Count - 1));
                        edgeContext.SelectedTargetPortCandidate = LayoutPortCandidate.CreateFree(PortSides.Top, tX);
                    }
                }
            }
        }

        /// <summary>
        /// For format table nodes and nodes with more than four edges, excluding DynamicPanel
        /// nodes, this gives each non-typical edge to or from a node on another level a Left or
        /// Right port, but only where no candidate was chosen yet.
        /// </summary>
        private static void ApplyGlobalLateralPushout(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            Dictionary<Node, RoutingContext> nodeDataMap = BuildNodeDataMap();
            var provider = GraphDataProviderHelper.Current;

            foreach (Node node in graph.Nodes)
            {
                if (!nodeDataMap.TryGetValue(node, out var nodeData)) continue;

                // === LATERAL PUSHOUT (Format/Table nodes and nodes with many edges) ===
                bool isFormatNode = nodeData.IsTableNode && (nodeData.FormType?.StartsWith(StringLookup.LookupString(735556706)) == true);
                // Degree counts incoming and outgoing edges together, so a node with three in and
                // two out qualifies.
                if (isFormatNode || node.Degree > 4)
                {
                    if (!nodeData.IsDynamicPanelNode)
                    {
                        decimal nodeLevel = nodeData.Level;

                        // Outgoing edges: if target is higher level, push source port to Left side, otherwise to Right side
                        foreach (Edge outEdge in node.OutEdges)
                        {
                            if (provider != null)
                            {
                                if (provider.GetEdgeDataPrimary()[outEdge] is EdgeKey eKey && eKey.IsTypical)
                                {
                                    continue;
                                }
                            }

                            if (nodeDataMap.TryGetValue(outEdge.Target, out var targetNodeData))
                            {
                                decimal targetLevel = targetNodeData.Level;
                                if (targetLevel != nodeLevel)
                                {
                                    HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(outEdge);
                                    // The null check keeps earlier choices from the base selector,
                                    // the Standard riser rule and the DynamicPanel step.
                                    if (edgeContext != null && edgeContext.SelectedSourcePortCandidate == null)
                                    {
                                        // A target on a higher level puts the source port on the
                                        // Left, and a lower one puts it on the Right.
                                        if (targetLevel > nodeLevel)
                                        {
                                            edgeContext.SelectedSourcePortCandidate = LayoutPortCandidate.CreateFree(PortSides.Left);
                                        }
                                        else
                                        {
                                            edgeContext.SelectedSourcePortCandidate = LayoutPortCandidate.CreateFree(PortSides.Right);
                                        }
                                    }
                                }
                            }
                        }

                        // Incoming edges: if source is higher level, push target port to Left side, otherwise to Right side
                        foreach (Edge inEdge in node.InEdges)
                        {
                            if (provider != null)
                            {
                                if (provider.GetEdgeDataPrimary()[inEdge] is EdgeKey eKey && eKey.IsTypical)
                                {
                                    continue;
                                }
                            }

                            if (nodeDataMap.TryGetValue(inEdge.Source, out var sourceNodeData))
                            {
                                decimal sourceLevel = sourceNodeData.Level;
                                if (sourceLevel != nodeLevel)
                                {
                                    HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(inEdge);
                                    if (edgeContext != null && edgeContext.SelectedTargetPortCandidate == null)
                                    {
                                        // This mirrors the outgoing rule: a source on a higher
                                        // level puts this target port on the Left.
                                        if (sourceLevel > nodeLevel)
                                        {
                                            edgeContext.SelectedTargetPortCandidate = LayoutPortCandidate.CreateFree(PortSides.Left);
                                        }
                                        else
                                        {
                                            edgeContext.SelectedTargetPortCandidate = LayoutPortCandidate.CreateFree(PortSides.Right);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the super-exit edges, falling back to a fresh complex-node analysis when the
        /// helper returns null, then balances the source side and the target side of every node
        /// with at least two edges.
        /// </summary>
        private static void ApplySmartRouting(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            HashSet<Edge> superExits = LayoutHelper.FindComplexNodeSuperExitEdges(graph);
            currentSuperExits = superExits ?? GraphLayoutBuilder.AnalyzeComplexNodes(graph, false, null).OrderedSuperExitEdges;

            try
            {
                foreach (Node node in graph.Nodes)
                {
                    // Nodes with fewer than two edges have nothing to balance.
                    if (node.Degree < 2) continue;
                    // Skip any node that carries a dynamic sibling panel
                    if (_dynamicOverrideNodes.Contains(node)) continue;

                    ProcessNodeSmartRouting(node, isSource: true, context);
                    ProcessNodeSmartRouting(node, isSource: false, context);
                }
            }
            finally
            {
                // Clearing in finally keeps this pass's super exits from affecting a later pass on
                // the same thread, even if routing throws.
                currentSuperExits = null;
            }
        }

        /// <summary>
        /// Returns the sort key for smart routing: the edge label, then the line-type label, then
        /// the first allowed circuit ID as text, and otherwise an empty string, which sorts first.
        /// </summary>
        private static string GetEdgeCircuitLabel(Edge edge)
        {
            var provider = GraphDataProviderHelper.Current;
            if (provider == null) return string.Empty;

            if (provider.GetEdgeDataPrimary()[edge] is EdgeKey eKey)
            {
                if (!string.IsNullOrEmpty(eKey.Label)) return eKey.Label;
                if (!string.IsNullOrEmpty(eKey.LineTypeLabel)) return eKey.LineTypeLabel;
                if (eKey.AllowedCircuitIds?.Count > 0) return eKey.AllowedCircuitIds[0].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Keeps one preferred edge on this side of the node as it is and splits the rest between
        /// Left and Right, sorted by circuit label. Edges that already have a Left or Right
        /// candidate are not touched.
        /// </summary>
        private static void ProcessNodeSmartRouting(Node node, bool isSource, HierarchicalLayoutContext context)
        {
            List<Edge> edges = node.OutEdges.ToList();
            if (!isSource)
            {
                edges = node.InEdges.ToList();
            }

            // With one edge or none there is nothing to spread.
            if (edges.Count <= 1) return;

            Edge? unboundEdge = null;
            Edge? simpleEdge = null;

            // Looks for the first non-reversed, non-self-loop edge that is not typical. If there
            // is none, the first eligible typical edge is kept instead. If every edge is skipped,
            // no edge is preferred and all of them take part in the split.
            foreach (Edge edge in edges)
            {
                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
                if (edgeContext == null || edgeContext.Reversed) continue;
                if (edge.Source == edge.Target) continue; // Skip self loops

                var provider = GraphDataProviderHelper.Current;
                bool isTypical = false;
                if (provider != null)
                {
                    if (provider.GetEdgeDataPrimary()[edge] is EdgeKey eKey)
                    {
                        isTypical = eKey.IsTypical;
                    }
                }

                if (!isTypical)
                {
                    unboundEdge = edge;
                    break;
                }
                else if (simpleEdge == null)
                {
                    simpleEdge = edge;
                }
            }

            Edge? bestBoundEdge = unboundEdge != null ? unboundEdge : simpleEdge;

            if (currentSuperExits != null)
            {
                // A super-exit edge takes precedence over the choice above, and it is searched
                // among all edges, including reversed ones and self loops.
                var superExitInList = edges.FirstOrDefault(e => currentSuperExits.Contains(e));
                if (superExitInList != null)
                {
                    bestBoundEdge = superExitInList;
                }
            }

            List<Edge> sortedEdges = new List<Edge>();
            foreach (Edge edge in edges)
            {
                if (edge == bestBoundEdge) continue;

                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
                if (edgeContext == null) continue;

                LayoutPortCandidate current = isSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
                // Only edges with no candidate or with a Top/Bottom candidate are redistributed,
                // so Bottom/Top ports from the base selector are overwritten here.
                if (current == null || (current.Side != PortSides.Left && current.Side != PortSides.Right))
                {
                    sortedEdges.Add(edge);
                }
            }

            if (sortedEdges.Count == 0) return;

            // GetEdgeCircuitLabel looks up the provider on every comparison; ties between equal
            // labels keep no guaranteed order.
            sortedEdges.Sort((x, y) => string.Compare(GetEdgeCircuitLabel(x), GetEdgeCircuitLabel(y), StringComparison.OrdinalIgnoreCase));

            for (int i = 0; i < sortedEdges.Count; i++)
            {
                Edge edge = sortedEdges[i];
                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
                if (edgeContext == null) continue;

                // Integer division gives the first half, rounded down, to the Left. Example: five
                // edges give indices 0 and 1 Left and indices 2 to 4 Right, while a single edge
                // goes to the Right.
                PortSides side = i < sortedEdges.Count / 2 ? PortSides.Left : PortSides.Right;

                if (isSource)
                {
                    // Apply to source port candidates
                    LayoutPortCandidate candidate = LayoutPortCandidate.CreateFree(side, 0.0);
                    edgeContext.SelectedSourcePortCandidate = candidate;
                }
                else
                {
                    // Apply to target port candidates
                    LayoutPortCandidate candidate = LayoutPortCandidate.CreateFree(side, 0.0);
                    edgeContext.SelectedTargetPortCandidate = candidate;
                }
            }
        }
    }
}
