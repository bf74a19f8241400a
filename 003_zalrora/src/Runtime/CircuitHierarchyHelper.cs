/*
 * Builds the selection tree of circuits: starting from the given circuits, it follows devices that
 * allow cross-type passthrough to the circuits originating at those devices, records these
 * source-to-child links, and turns them into nested CircuitSelectionClass nodes with an origin
 * node for each feeding device between a circuit and its children. The shorter overloads run the
 * four-argument BuildCircuitHierarchy, which does a breadth-first discovery over ProjectCache and
 * then calls the recursive BuildHierarchyNode for each root. The edge dictionary is shared by that
 * recursion, which alters it temporarily. GetSelectedCircuitIds later walks the finished tree to
 * collect checked circuit IDs.
 */
using jalnenex.Dialogs;
using jalnenex.workingdb;
using zalrora.UI;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.LabelGenerators;
using SytaRa.DependencyInjection;
using System.Text.Json;
using Telerik.Windows.Controls;

namespace zalrora.Runtime
{
    /// <summary>
    /// 电路层级构建辅助类 - 参照 PanelHelper 的层级设计模式
    /// 将原来的一级列表改为树形层级结构
    ///
    /// 性能优化策略：
    /// 1. 使用 HashSet&lt;Guid&gt; 替代 List&lt;Guid&gt;.Contains（O(1) vs O(n)）
    /// 2. 使用 Dictionary&lt;Guid, Circuit&gt; 替代 dc.Circuits.Local.FirstOrDefault（O(1) vs O(n)）
    /// 3. 实体访问通过 ProjectCache（对象地址缓存）
    /// </summary>
    public static class CircuitHierarchyHelper
    {
        /// <summary>
        /// 构建电路层级配置（树形结构）- 电路专用
        /// </summary>
        /// <param name="circuits">电路列表</param>
        /// <param name="dc">数据库上下文</param>
        /// <returns>层级电路列表（树形结构）</returns>
        public static List<CircuitSelectionClass> BuildCircuitHierarchy(
            IEnumerable<jalnenex.workingdb.Circuit> circuits,
            WorkingDbModel dc)
        {
            // The discarded out list and the null progress dialog mean the caller gets only the
            // tree, and no progress text is written.
            return BuildCircuitHierarchy(circuits, dc, out _, null);
        }

        /// <summary>
        /// 构建电路层级配置（树形结构）- 支持输出子电路源信息
        /// </summary>
        /// <param name="circuits">电路列表</param>
        /// <param name="dc">数据库上下文</param>
        /// <param name="childOrigins">子电路源信息（输出参数）</param>
        /// <returns>层级电路列表（树形结构）</returns>
        public static List<CircuitSelectionClass> BuildCircuitHierarchy(
            IEnumerable<jalnenex.workingdb.Circuit> circuits,
            WorkingDbModel dc,
            out List<ChildOriginInfo> childOrigins)
        {
            return BuildCircuitHierarchy(circuits, dc, out childOrigins, null);
        }

        /// <summary>
        /// 构建电路层级配置（树形结构）- 支持输出子电路源信息和进度对话框
        /// </summary>
        /// <param name="circuits">电路列表</param>
        /// <param name="dc">数据库上下文</param>
        /// <param name="childOrigins">子电路源信息（输出参数）</param>
        /// <param name="parentProgress">父级进度对话框（Line2 用于显示构建进度）</param>
        /// <returns>层级电路列表（树形结构）</returns>
        public static List<CircuitSelectionClass> BuildCircuitHierarchy(
            IEnumerable<jalnenex.workingdb.Circuit> circuits,
            WorkingDbModel dc,
            out List<ChildOriginInfo> childOrigins,
            JalnenexProgressDialog parentProgress)
        {
            var result = new List<CircuitSelectionClass>();
            // Assigned before any early return, so the out parameter is always a list; it stays
            // empty on the empty-input path and the flat path.
            childOrigins = new List<ChildOriginInfo>();
            // Keyed by "DrawingId-EntityHandle" of the feeding device and filled during recursion;
            // its values are copied to childOrigins at the end.
            var childOriginMap = new Dictionary<string, ChildOriginInfo>();

            // 性能优化：使用 HashSet 进行 O(1) 查找
            var circuitIdSet = circuits.Select(c => c.CircuitId).ToHashSet();
            if (circuitIdSet.Count == 0)
                return result;

            // The as-cast gives null when the registered provider is not a ProjectCache; discovery
            // is then skipped and the flat list is returned.
            var cache = ServiceLocator.GetService<ICacheProvider>() as ProjectCache;
            // Maps a source circuit ID to the IDs of circuits fed through its passthrough devices;
            // these are the edges of the tree.
            var addedEdges = new Dictionary<Guid, HashSet<Guid>>();
            // Despite its name this holds circuit IDs, namely both ends of every edge, so circuits
            // reached only by discovery still get into circuitMap.
            var pragmaVisitedDevices = new HashSet<Guid>();

            #region PRAGMA BFS 探测（通过设备透传）

            if (cache != null)
            {
                var visitedHandles = new HashSet<string>();  // 防止重复探测同一设备实例
                // 性能优化：使用 HashSet 进行 O(1) 去重，避免重复处理同一源电路
                var processedOriginCircuits = new HashSet<Guid>();
                // Seeded with all input IDs; discovered circuits are enqueued too, so the walk
                // continues through chains of passthrough devices.
                var pragmaQueue = new Queue<Guid>(circuitIdSet);  // PRAGMA 探测的 BFS 队列

                while (pragmaQueue.Count > 0)
                {
                    var sourceCircuitId = pragmaQueue.Dequeue();
                    // Each circuit is expanded at most once, which also ends the loop when links
                    // form a cycle.
                    if (!processedOriginCircuits.Add(sourceCircuitId)) continue;  // O(1) 已存在则跳过
                    var cachedDevices = cache.CircuitDevices.GetAll()
                        .Where(d => d.Entity.CircuitId == sourceCircuitId);

                    foreach (var circuitDevice in cachedDevices.ToList())
                    {
                        // 获取实际的电路设备表（EntitiesTable）
                        EntitiesTable? et = cache.Entities.Get((new(circuitDevice.Entity.DrawingId, circuitDevice.Entity.EntityHandle)))?.Entity;
                        DeviceTable? dt = et is null ? null : cache.Devices.Get(et.DeviceId)?.Entity;
                        // The table returned by ResolveEffectiveDeviceTable replaces the instance
                        // table, and only one whose PnlAllowCrossTypePassthrough is true lets the
                        // walk continue.
                        dt = cache.ResolveEffectiveDeviceTable(circuitDevice.Entity.DeviceTypeId, dt);

                        if (dt is null || dt.PnlAllowCrossTypePassthrough is not true)
                            continue;

                        // 根据设备实例（位号）去重，避免重复探测同一设备在不同上下文中
                        var deviceInstanceKey = $"{circuitDevice.Entity.DrawingId}-{circuitDevice.Entity.EntityHandle}-{circuitDevice.Entity.DeviceTypeId}";
                        // The key joins drawing, entity handle and device type, so a device
                        // instance found on several circuits is explored only from the first
                        // circuit that reaches it.
                        if (!visitedHandles.Add(deviceInstanceKey))
                            continue;

                        // Circuits whose origin is this device instance, minus the circuit the
                        // device sits on, so a device never links a circuit to itself.
                        var originCircuits = cache.GetCircuitsByOrigin(
                            circuitDevice.Entity.DrawingId,
                            circuitDevice.Entity.EntityHandle).Where(c => c.CircuitId != circuitDevice.Entity.CircuitId).ToList();

                        if (originCircuits.Count == 0)
                            continue;

                        foreach (var originCircuit in originCircuits)
                        {
                            // When the device has a TypeId, links are kept only if some cached
                            // circuit limit has the same TypeId; the test ignores originCircuit,
                            // so it accepts or rejects all origin circuits of the device together.
                            if (circuitDevice.Entity.TypeId.HasValue
                                && !cache.CircuitLimits.GetAll().Any(l => l.Entity.TypeId == circuitDevice.Entity.TypeId!.Value))
                                continue;

                            pragmaVisitedDevices.Add(sourceCircuitId);
                            pragmaVisitedDevices.Add(originCircuit.CircuitId);

                            if (!addedEdges.ContainsKey(sourceCircuitId))
                                addedEdges[sourceCircuitId] = new HashSet<Guid>();
                            // The HashSet keeps a repeated source-to-target pair as a single edge.
                            addedEdges[sourceCircuitId].Add(originCircuit.CircuitId);

                            pragmaQueue.Enqueue(originCircuit.CircuitId);
                        }
                    }
                }
            }

            // Also reached when cache is null or no device allows passthrough: every input circuit
            // becomes a level-0 leaf with no children.
            if (addedEdges.Count == 0)
            {
                int prgCount = 0;
                if (parentProgress != null)
                    parentProgress.Line2 = "正在处理电路...";
                // Iterates the original sequence, not the ID set, so a circuit listed twice gives
                // two nodes, while the total in the progress text counts distinct IDs.
                foreach (var circuit in circuits)
                {
                    prgCount++;
                    // Progress text changes only on every fifth circuit.
                    if (parentProgress != null && prgCount % 5 == 0)
                    {
                        string nextDynPanel = circuit.DynPanel ?? "未知配电箱";
                        string nextCircuitName = circuit.CircuitName ?? circuit.DisplayNameWithQty;
                        parentProgress.Line2 = $"正在构建层级树... {prgCount}/{circuitIdSet.Count} - {nextDynPanel}-{nextCircuitName}";
                    }
                    var node = new CircuitSelectionClass
                    {
                        CircuitId = circuit.CircuitId,
                        DisplayName = circuit.DisplayNameWithQty,
                        HierarchyLevel = 0
                    };
                    result.Add(node);
                }

                return result;
            }

            #endregion

            #region 构建层级树

            // Only circuits already tracked in the context's Local view are available; IDs without
            // a local entity are skipped later, both as roots and as children.
            var circuitMap = dc.Circuits.Local
                .Where(c => circuitIdSet.Contains(c.CircuitId) || pragmaVisitedDevices.Contains(c.CircuitId))
                .ToDictionary(c => c.CircuitId);

            // 收集所有作为子电路出现的电路ID
            var examinedEntityKeys = new HashSet<Guid>();
            foreach (var childSet in addedEdges.Values)
            {
                foreach (var childId in childSet)
                {
                    examinedEntityKeys.Add(childId);
                }
            }
            // Roots are input circuits that are no edge's target. Example: inputs {A, B} with edge
            // A→B give the single root A, and B appears beneath it. Input circuits that are all
            // targets, as with A→B and B→A, get no root and do not appear.
            var rootCircuitIds = circuitIdSet.Where(id => !examinedEntityKeys.Contains(id)).ToList();

            if (parentProgress != null)
            {
                parentProgress.Line2 = $"正在构建层级树...共 {rootCircuitIds.Count} 个根电路";
            }
            int circuitCount = 0;
            foreach (var circuitId in rootCircuitIds)
            {
                if (circuitMap.ContainsKey(circuitId))
                {
                    circuitCount++;
                    var circuit = circuitMap[circuitId];
                    if (parentProgress != null)
                    {
                        string dynPanel = circuit.DynPanel ?? "未知配电箱";
                        string circuitName = circuit.CircuitName ?? circuit.DisplayNameWithQty;
                        parentProgress.Line2 = $"正在构建层级树... {circuitCount}/{rootCircuitIds.Count} - {dynPanel}-{circuitName}";
                    }
                    // Roots start at level 0; the count and total passed along serve only progress
                    // reporting.
                    var node = BuildHierarchyNode(circuit, circuitMap, addedEdges, 0,
                        childOriginMap, cache, parentProgress, circuitCount, rootCircuitIds.Count);
                    result.Add(node);
                }
            }
            // 收集子分路字典的所有值到输出列表
            childOrigins = childOriginMap.Values.ToList();

            #endregion

            return result;
        }

        /// <summary>
        /// 递归构建单个电路的层级节点
        /// </summary>
        private static CircuitSelectionClass BuildHierarchyNode(
            jalnenex.workingdb.Circuit circuit,
            Dictionary<Guid, jalnenex.workingdb.Circuit> circuitMap,
            Dictionary<Guid, HashSet<Guid>> addedEdges,
            int hierarchyLevel,
            Dictionary<string, ChildOriginInfo> childOriginMap,
            ProjectCache? cache,
            jalnenex.Dialogs.JalnenexProgressDialog? parentProgress,
            int parentCircuitCount,
            int parentTotalCount)
        {
            // Levels advance by two per circuit generation: a circuit at level n has origin nodes
            // at n+1 and child circuits at n+2.
            var node = new CircuitSelectionClass
            {
                CircuitId = circuit.CircuitId,
                DisplayName = circuit.DisplayNameWithQty,
                HierarchyLevel = hierarchyLevel,
            };

            // 获取当前电路的子电路（通过源电路字典查找）
            if (addedEdges.ContainsKey(circuit.CircuitId))
            {
                var childIds = addedEdges[circuit.CircuitId];
                // 递归期间暂时移除当前电路的边，环路回到当前电路时即终止
                addedEdges.Remove(circuit.CircuitId);

                // 按源分组子电路（避免同一源的重复子电路）
                var groupedChildCircuits = new Dictionary<string, List<jalnenex.workingdb.Circuit>>();

                foreach (var childId in childIds)
                {
                    if (circuitMap.ContainsKey(childId))
                    {
                        var childCircuit = circuitMap[childId];
                        // Children are grouped by the device they originate from, giving one
                        // intermediate node per feeding device.
                        var originKey = $"{childCircuit.DrawingId}-{childCircuit.EntityHandle}";
                        if (!groupedChildCircuits.ContainsKey(originKey))
                        {
                            groupedChildCircuits[originKey] = new List<jalnenex.workingdb.Circuit>();
                        }
                        groupedChildCircuits[originKey].Add(childCircuit);
                    }
                }

                // 为每个源创建中间节点
                foreach (var group in groupedChildCircuits.OrderBy(g => g.Key))
                {
                    var firstChild = group.Value.First();
                    var childEt = firstChild.EntitiesTable;

                    // 记录子分路信息到字典（避免重复添加）
                    var childOriginKey = $"{firstChild.DrawingId}-{firstChild.EntityHandle}";
                    // The first group seen for a device is recorded and later ones never overwrite
                    // it; DrawingId!.Value throws when the child circuit has no DrawingId.
                    if (!childOriginMap.ContainsKey(childOriginKey))
                    {
                        var panelName = cache?.DeviceLabels.GenerateDeviceLabels(firstChild.DrawingId!.Value, firstChild.EntityHandle)?.DynDeviceLabel;
                        childOriginMap[childOriginKey] = new ChildOriginInfo
                        {
                            DrawingId = firstChild.DrawingId!.Value,
                            EntityHandle = firstChild.EntityHandle,
                            BlockImage = childEt?.DeviceTable?.DefaultBlockDefinition_BlockId?.BlockImage,
                            PanelName = firstChild.DynPanel ?? panelName,
                            PartNo = childEt?.DeviceTable?.PartNo
                        };
                    }
                    var childPanelName = cache?.DeviceLabels.GenerateDeviceLabels(firstChild.DrawingId!.Value, firstChild.EntityHandle)?.DynDeviceLabel;
                    // CircuitId is Guid.Empty and IsOriginNode is true, so GetSelectedCircuitIds
                    // never returns this node; the panel name falls back to the generated device
                    // label when DynPanel is null.
                    var childNode = new CircuitSelectionClass
                    {
                        CircuitId = Guid.Empty,
                        DisplayName = $"分路配电箱：{firstChild.DynPanel ?? "未知配电箱"}",
                        HierarchyLevel = hierarchyLevel + 1,
                        IsOriginNode = true,
                        OriginDrawingId = firstChild.DrawingId,
                        OriginEntityHandle = firstChild.EntityHandle,
                        BlockImage = childEt?.DeviceTable?.DefaultBlockDefinition_BlockId?.BlockImage,//如果不展开设备，就没有 EntitiesTable
                        PanelName = firstChild.DynPanel ?? childPanelName,
                        PartNo = childEt?.DeviceTable?.PartNo
                    };

                    // 添加该源下的所有子电路
                    int idx = 0;
                    int idxc = group.Value.Count;
                    // Example: root A at level 0 fed through device D to B and C gives an origin
                    // node for D at level 1, then B and C, sorted by name, at level 2.
                    foreach (var childCircuit in group.Value.OrderBy(c => c.CircuitName))
                    {
                        idx++;
                        // Progress is reported only for direct children of a root, every tenth
                        // child.
                        if (parentProgress != null && hierarchyLevel == 0 && idx % 10 == 0)
                        {
                            string dynPanel = childCircuit.DynPanel ?? "未知配电箱";
                            string circuitName = childCircuit.CircuitName ?? childCircuit.DisplayNameWithQty;
                            parentProgress.Line2 = $"正在构建层级树... {dynPanel}-{circuitName}";
                        }
                        var grandChildNode = BuildHierarchyNode(childCircuit, circuitMap, addedEdges, hierarchyLevel + 2, childOriginMap,
                            cache, parentProgress, idx, idxc);
                        childNode.ChildCircuits.Add(grandChildNode);
                    }

                    node.ChildCircuits.Add(childNode);
                }
                // Restoring the edges lets the same circuit expand again when another root or
                // branch reaches it, so one circuit can appear in several branches.
                addedEdges[circuit.CircuitId] = childIds;
            }

            return node;
        }

        #region 层级配置导出 (BOM统计模板)

        /// <summary>
        /// 从层级电路列表中获取所有选中的电路ID
        /// </summary>
        public static List<Guid> GetSelectedCircuitIds(IEnumerable<CircuitSelectionClass> circuitSelections)
        {
            // Nodes are visited depth-first, parent before children, and the IDs come out in that
            // order.
            var result = new List<Guid>();

            foreach (var selection in circuitSelections)
            {
                CollectSelectedCircuits(selection, result);
            }

            return result;
        }

        /// <summary>
        /// 递归收集选中的电路ID
        /// </summary>
        private static void CollectSelectedCircuits(CircuitSelectionClass node, List<Guid> result)
        {
            // IsChecked == true excludes both false and null; a circuit shown in several branches
            // may be added once per checked copy.
            if (node.IsChecked == true && !node.IsOriginNode && node.CircuitId != Guid.Empty)
            {
                result.Add(node.CircuitId);
            }

            // Children are visited even when their parent is unchecked, so a checked circuit
            // beneath an unchecked one is still collected.
            foreach (var child in node.ChildCircuits)
            {
                CollectSelectedCircuits(child, result);
            }
        }
        #endregion
    }
}
