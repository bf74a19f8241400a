/*
 * Builds and caches a tree of circuits, starting from the root circuits reported by
 * CircuitSummaryProvider and descending depth-first through each circuit's child circuits. Each
 * node is filled from ProjectCache with the circuit name, the parent name, origin-device details
 * and an ordered list of the circuit's devices. BuildHierarchy fills the root list and an
 * ID-to-node dictionary together, and keeps both until Invalidate clears them, so every public
 * query reuses the same tree instead of re-reading the cache. Queries that need a flat view walk
 * the tree in pre-order, with each parent before its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;

namespace AlriMex.EntityCache.CircuitCalculations
{
    /// <summary>
    /// Builds the full hierarchy tree starting from Root circuits.
    /// </summary>
    public class CircuitHierarchyBuilder
    {
        private readonly ProjectCache projectCache;
        private readonly CircuitSummaryProvider summaryProvider;
        private readonly ILogger<CircuitHierarchyBuilder>? logger;

        /// <summary>
        /// Set only after a full build completes; while it is non-null, BuildHierarchy returns this
        /// same list instance, so later cache changes stay invisible until Invalidate is called.
        /// </summary>
        private List<CircuitHierarchyNode>? cachedHierarchy;
        /// <summary>
        /// Replaced with an empty dictionary at the start of each build and filled by CreateNode;
        /// it doubles as the visited set that stops a child circuit from being attached twice.
        /// </summary>
        private Dictionary<Guid, CircuitHierarchyNode>? nodesByCircuitId;

        public CircuitHierarchyBuilder(
            ProjectCache cache,
            CircuitSummaryProvider summaryProvider,
            ILogger<CircuitHierarchyBuilder>? logger = null)
        {
            projectCache = cache ?? throw new ArgumentNullException(nameof(cache));
            this.summaryProvider = summaryProvider ?? throw new ArgumentNullException(nameof(summaryProvider));
            this.logger = logger;
        }

        /// <summary>
        /// Build the complete circuit hierarchy starting from Root circuits.
        /// </summary>
        public List<CircuitHierarchyNode> BuildHierarchy()
        {
            if (cachedHierarchy != null)
                return cachedHierarchy;

            nodesByCircuitId = new Dictionary<Guid, CircuitHierarchyNode>();
            var roots = new List<CircuitHierarchyNode>();

            var rootCircuits = summaryProvider.GetRootCircuits().ToList();

            foreach (var root in rootCircuits)
            {
                var node = CreateNode(
                    root.CircuitId,
                    parentCircuitId: null,
                    level: 0,
                    circuitPath: root.CircuitName,
                    devicePath: ResolvePartNo(root));

                // A root whose circuit entity or summary is missing yields null and is dropped,
                // together with everything beneath it.
                if (node != null)
                {
                    roots.Add(node);
                    PopulateChildCircuits(node);
                }
            }

            cachedHierarchy = roots;

            return roots;
        }

        /// <summary>
        /// Get a specific circuit node by ID.
        /// </summary>
        public CircuitHierarchyNode? GetCircuitNode(Guid circuitId)
        {
            // Called first so the dictionary exists; an ID that was never reached from a root, or
            // whose node could not be created, returns null.
            BuildHierarchy();
            return nodesByCircuitId?.TryGetValue(circuitId, out var node) == true ? node : null;
        }

        /// <summary>
        /// Get all circuits in a flat list with their level and parent info.
        /// </summary>
        public IEnumerable<CircuitHierarchyNode> GetFlatHierarchy()
        {
            var hierarchy = BuildHierarchy();
            return FlattenHierarchy(hierarchy);
        }

        /// <summary>
        /// Get all circuits with their devices, preserving hierarchy order.
        /// Returns (CircuitNode, Device) tuples in hierarchical order.
        /// </summary>
        public IEnumerable<(CircuitHierarchyNode Circuit, CircuitDeviceInfo Device)> GetFlatHierarchyWithDevices()
        {
            // Because this method is an iterator, the build runs only when enumeration begins, not
            // when the method is called; circuits with no devices contribute no pairs.
            var hierarchy = BuildHierarchy();

            foreach (var node in FlattenHierarchy(hierarchy))
            {
                foreach (var device in node.Devices)
                {
                    yield return (node, device);
                }
            }
        }

        /// <summary>
        /// Invalidate the cached hierarchy.
        /// </summary>
        public void Invalidate()
        {
            cachedHierarchy = null;
            nodesByCircuitId = null;
        }

        /// <summary>
        /// Get all child circuit IDs efficiently using flattened hierarchy.
        /// </summary>
        public HashSet<Guid> GetChildCircuitIds()
        {
            // Keeps a node when it has child circuits or when none of its devices is flagged as
            // origin; e.g. a leaf whose device list holds an origin device is excluded, while a
            // node with an empty device list is included.
            return GetFlatHierarchy()
                .Where(n => n.ChildCircuits.Any() || !n.Devices.Any(d => d.IsOrigin))
                .Select(n => n.CircuitId)
                .ToHashSet();
        }

        /// <summary>
        /// Get child circuits referenced by a device (drawing + entity handle) across all hierarchy nodes.
        /// Uses efficient flat hierarchy enumeration.
        /// </summary>
        public List<Guid> GetChildCircuitsFromDevice(Guid drawingId, string entityHandle)
        {
            // EntityHandle is compared with ordinal, case-sensitive string equality; Distinct
            // collapses an ID that shows up in more than one node.
            return GetFlatHierarchy()
                .Where(h => h.Devices.Any(d => d.DrawingId == drawingId && d.EntityHandle == entityHandle))
                .Select(h => h.CircuitId)
                .Distinct()
                .ToList();
        }

        // --- Private Methods ---

        private CircuitHierarchyNode? CreateNode(
            Guid circuitId,
            Guid? parentCircuitId,
            int level,
            string circuitPath,
            string devicePath)
        {
            var cachedCircuit = projectCache.Circuits.Get(circuitId);
            // Both the cached circuit entity and the summary must exist, or no node is made and
            // the caller skips this circuit's whole subtree.
            if (cachedCircuit?.Entity == null)
                return null;

            var summary = summaryProvider.GetCircuitSummary(circuitId);
            if (summary == null)
                return null;

            var node = new CircuitHierarchyNode
            {
                CircuitId = circuitId,
                CircuitName = cachedCircuit.Entity.CircuitName ?? string.Empty,
                ParentCircuitId = parentCircuitId,
                ParentCircuitName = parentCircuitId.HasValue
                    ? projectCache.Circuits.Get(parentCircuitId.Value)?.Entity?.CircuitName
                    : null,
                CircuitLevel = level,
                CircuitPath = circuitPath,
                DevicePath = devicePath
            };

            // Origin fields are set only when the summary names an origin drawing; otherwise the
            // node keeps its defaults, including the placeholder part number.
            if (summary.OriginDrawingId.HasValue)
            {
                node.CircuitOriginDrawingId = summary.OriginDrawingId.Value;
                node.CircuitOriginEntityHandle = summary.OriginEntityHandle ?? string.Empty;
                node.CircuitOriginDeviceId = summary.OriginDeviceId;
                node.CircuitOriginPartNo = summary.OriginPartNo ?? "(No Origin Device)";

                if (summary.OriginDeviceId.HasValue)
                {
                    var originDevice = projectCache.Devices.Get(summary.OriginDeviceId.Value)?.Entity;
                    node.CircuitOriginDescription = originDevice?.Description;
                }
            }

            node.Devices = LoadDeviceInfos(circuitId);

            // Registered before PopulateChildCircuits runs on this node, so a child list that
            // leads back to this circuit or an ancestor is skipped by the ContainsKey check and
            // the recursion ends; the null-forgiving operator relies on CreateNode being reached
            // only during a build.
            nodesByCircuitId![circuitId] = node;

            return node;
        }

        private void PopulateChildCircuits(CircuitHierarchyNode parentNode)
        {
            var childCircuits = summaryProvider
                .GetChildCircuits(parentNode.CircuitId)
                .ToList();

            foreach (var child in childCircuits)
            {
                // A child already in the dictionary is skipped, so a circuit reachable through
                // several parents is attached only under the first parent visited depth-first.
                if (nodesByCircuitId?.ContainsKey(child.CircuitId) == true)
                    continue;

                // Paths extend the parent's with " → "; e.g. root A with origin part P1 and child
                // B with no origin part give CircuitPath "A → B" and DevicePath "P1 → (No Origin
                // Device)".
                var circuitPath = parentNode.CircuitPath + " → " + child.CircuitName;
                var devicePath = parentNode.DevicePath + " → " + ResolvePartNo(child);

                var childNode = CreateNode(
                    child.CircuitId,
                    parentNode.CircuitId,
                    parentNode.CircuitLevel + 1,
                    circuitPath,
                    devicePath);

                if (childNode != null)
                {
                    parentNode.ChildCircuits.Add(childNode);
                    PopulateChildCircuits(childNode);
                }
            }
        }

        private List<CircuitDeviceInfo> LoadDeviceInfos(Guid circuitId)
        {
            var devices = new List<CircuitDeviceInfo>();

            // Scans every cached circuit device for each circuit; OrderBy is stable, so devices
            // with equal Sequence keep the cache's enumeration order.
            var orderedDevices = projectCache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity.CircuitId == circuitId)
                .OrderBy(cd => cd.Entity.Sequence)
                .ToList();

            foreach (var cachedCircuitDevice in orderedDevices)
            {
                var deviceEntity = projectCache.Entities.Get((cachedCircuitDevice.Entity.DrawingId, cachedCircuitDevice.Entity.EntityHandle))?.Entity;
                // Only entities flagged missing are skipped; a device with no entity at all is
                // still listed, with a null DeviceId and a table resolved from a null base table.
                if (deviceEntity?.IsMissing == true)
                    continue;
                var baseDeviceTable = deviceEntity != null
                    ? projectCache.Devices.Get(deviceEntity.DeviceId)?.Entity
                    : null;
                var deviceTable = projectCache.ResolveEffectiveDeviceTable(cachedCircuitDevice.Entity.DeviceTypeId, baseDeviceTable);

                var connectionType = cachedCircuitDevice.Entity.TypeId != null
                   ? projectCache.LimitTypes.Get(cachedCircuitDevice.Entity.TypeId.Value)?.Entity
                   : null;

                // Without a device table, AllowsPassthrough falls back to false and
                // AddressQuantity to 1.
                var deviceInfo = new CircuitDeviceInfo
                {
                    CircuitDeviceId = cachedCircuitDevice.Entity.CircuitDeviceId,
                    DrawingId = cachedCircuitDevice.Entity.DrawingId,
                    EntityHandle = cachedCircuitDevice.Entity.EntityHandle,
                    Sequence = cachedCircuitDevice.Entity.Sequence,
                    IsOrigin = cachedCircuitDevice.Entity.IsOrigin,
                    IsEol = cachedCircuitDevice.Entity.IsEol,
                    ConnectionTypeId = cachedCircuitDevice.Entity.TypeId,
                    ConnectionTypeName = connectionType?.TypeName,
                    DeviceId = deviceEntity?.DeviceId,
                    PartNo = deviceTable?.PartNo,
                    Description = deviceTable?.Description,
                    AllowsPassthrough = deviceTable?.PnlAllowCrossTypePassthrough ?? false,
                    AddressQuantity = deviceTable?.AddressQuantity ?? 1
                };

                // Looks for a circuit anchored on the same drawing entity as this device; the
                // device is marked as a passthrough feeding that circuit only when such a circuit
                // exists and its table allows passthrough.
                var targetCircuit = projectCache.Circuits.GetAll()
                    .FirstOrDefault(c =>
                        c.Entity.DrawingId == cachedCircuitDevice.Entity.DrawingId &&
                        c.Entity.EntityHandle == cachedCircuitDevice.Entity.EntityHandle);
                if (targetCircuit != null && deviceInfo.AllowsPassthrough)
                {
                    deviceInfo.IsPassthroughDevice = true;
                    deviceInfo.OutputCircuitId = targetCircuit.Entity.CircuitId;
                    deviceInfo.OutputCircuitName = targetCircuit.Entity.CircuitName;
                }

                devices.Add(deviceInfo);
            }

            return devices;
        }

        private string ResolvePartNo(CircuitSummary summary)
        {
            // Uses the same placeholder text that CircuitHierarchyNode.CircuitOriginPartNo
            // defaults to.
            return summary.OriginPartNo ?? "(No Origin Device)";
        }

        private IEnumerable<CircuitHierarchyNode> FlattenHierarchy(List<CircuitHierarchyNode> nodes)
        {
            // Pre-order, depth-first and lazy: for A with children B (which has child C) and D,
            // the order is A, B, C, D.
            foreach (var node in nodes)
            {
                yield return node;
                foreach (var child in FlattenHierarchy(node.ChildCircuits))
                {
                    yield return child;
                }
            }
        }
    }
}
