using jalnenex.workingdb;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.UI
{
    /// <summary>
    /// Builds a parent/child tree from flat CircuitDevice rows.
    /// Each row's BranchCircuitDeviceId names its tree parent; the row with
    /// IsOrigin=1 is the root. Rows without a resolvable parent are placed
    /// under the origin, or remain top-level when there is no origin.
    /// </summary>
    public static partial class CircuitDeviceTreeBuilder
    {
        /// <summary>
        /// Build tree from flat model. Returns root nodes (usually one,
        /// could be many if data is malformed).
        /// </summary>
        public static List<CircuitDeviceNode> Build(IEnumerable<CircuitDevice> devices)
        {
            var list = devices != null
                ? devices.ToList()
                : new List<CircuitDevice>();
            if (list.Count == 0)
                return new List<CircuitDeviceNode>();

            // Map all devices to nodes
            var nodesByGuid = new Dictionary<Guid, CircuitDeviceNode>(list.Count);
            foreach (var d in list)
            {
                var node = new CircuitDeviceNode(d);
                // A lock on branch 0, a negative branch or a null branch is dropped on reload.
                if (d.BranchNoLocked == true && d.BranchNo > 0)
                {
                    // User explicitly locked this branch — reload preserves the lock
                    node.IsBranchNoLocked = true;
                    node.LockedBranchNo = d.BranchNo;
                }
                // A repeated CircuitDeviceId replaces the earlier node, so only the last row with
                // that id gets into the tree.
                nodesByGuid[d.CircuitDeviceId] = node;
            }

            // Origin = the row with IsOrigin == 1
            var origin = list.FirstOrDefault(d => d.IsOrigin);

            var roots = new List<CircuitDeviceNode>();
            // The order of this loop sets child order, so siblings end up sorted by BranchOrder,
            // then DisplayOrder, and rows with nulls go last.
            foreach (var node in nodesByGuid.Values
                .OrderBy(n => n.Device.BranchOrder ?? int.MaxValue)
                .ThenBy(n => n.Device.DisplayOrder ?? int.MaxValue))
            {
                var device = node.Device;
                if (origin != null && device.CircuitDeviceId == origin.CircuitDeviceId)
                {
                    roots.Add(node);
                    continue;
                }

                CircuitDeviceNode parent = null;
                // An empty id or an id pointing to itself counts as having no parent, which stops
                // a node from being its own child.
                if (device.BranchCircuitDeviceId.HasValue
                    && device.BranchCircuitDeviceId.Value != Guid.Empty
                    && device.BranchCircuitDeviceId.Value != device.CircuitDeviceId
                    && nodesByGuid.TryGetValue(device.BranchCircuitDeviceId.Value, out var foundParent))
                {
                    parent = foundParent;
                }
                else if (origin != null
                    && device.CircuitDeviceId != origin.CircuitDeviceId)
                {
                    // Orphan: surface under origin as a branch
                    parent = nodesByGuid[origin.CircuitDeviceId];
                }

                if (parent != null)
                {
                    parent.Children.Add(node);
                    node.Parent = parent;
                }
                else
                {
                    roots.Add(node);
                }
            }

            // Propagate origin-branch flag to depth-1 nodes (branches off origin)
            if (origin != null && nodesByGuid.TryGetValue(origin.CircuitDeviceId, out var originNode))
            {
                foreach (var child in originNode.Children)
                {
                    // Children placed here as orphans get false, since they do not name the origin
                    // directly.
                    child.IsOnOriginBranch = child.Device.BranchCircuitDeviceId.HasValue
                        && child.Device.BranchCircuitDeviceId.Value == origin.CircuitDeviceId;
                }
            }

            return roots;
        }

        /// <summary>Enumerate all nodes depth-first across one or more roots.</summary>
        public static IEnumerable<CircuitDeviceNode> Flatten(IEnumerable<CircuitDeviceNode> roots)
        {
            foreach (var root in roots)
                foreach (var n in root.EnumerateDescendants(true))
                    yield return n;
        }
    }
}
