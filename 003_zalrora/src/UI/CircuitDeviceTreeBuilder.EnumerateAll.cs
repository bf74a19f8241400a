using System.Collections.Generic;

namespace zalrora.UI;

/// <summary>
/// Helpers that work across several circuit device trees.
/// </summary>
public static partial class CircuitDeviceTreeBuilder
{
    /// <summary>
    /// Enumerates every node of the given trees, each root followed by its descendants.
    /// </summary>
    public static IEnumerable<CircuitDeviceNode> EnumerateAll(IEnumerable<CircuitDeviceNode> roots)
    {
        // Runs lazily, so roots and Children are read while the caller iterates, and a root listed
        // twice is yielded twice.
        foreach (CircuitDeviceNode root in roots)
        {
            foreach (CircuitDeviceNode node in root.EnumerateDescendants(true))
            {
                yield return node;
            }
        }
    }
}
