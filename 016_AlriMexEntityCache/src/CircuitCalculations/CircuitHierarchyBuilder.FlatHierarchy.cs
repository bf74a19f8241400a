namespace AlriMex.EntityCache.CircuitCalculations;

using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using System.Collections.Generic;

#region Public API

/// <summary>
/// Provides circuit hierarchy navigation by following FirstChildCircuitId
/// and NextChildCircuitId pointers.
/// </summary>
public partial class CircuitHierarchyBuilder
{
    /// <summary>
    /// Flattens the given circuits and all their descendants, each circuit followed by its children.
    /// </summary>
    private IEnumerable<CircuitHierarchyNode> FlattenHierarchy(List<CircuitHierarchyNode> nodes)
    {
        // Depth-first pre-order, so a parent always comes before its children. For A with children
        // B and C, where B has child D, the order is A, B, D, C.
        foreach (var rootNode in nodes)
        {
            yield return rootNode;

            // Each level nests one more iterator, so deep trees cost more per item, and a circular
            // child link would recurse without end.
            foreach (var descendant in FlattenHierarchy(rootNode.ChildCircuits))
                yield return descendant;
        }
    }

    /// <summary>
    /// Gets all devices for all circuits flattened.
    /// Each circuit is first returned without a device, followed by one entry per device.
    /// </summary>
    public IEnumerable<(CircuitHierarchyNode Node, CircuitDeviceInfo? Device)> GetFlatHierarchyWithDevices()
    {
        foreach (var node in GetFlatHierarchy())
        {
            // The null-device entry marks where a circuit starts. A circuit with no devices yields
            // only this entry, and callers rely on it to tell circuits apart.
            yield return (node, null);

            foreach (var device in node.Devices)
                yield return (node, device);
        }
    }
}
#endregion
