using System.Collections.Generic;
using System.ComponentModel;

namespace zalrora.UI;

public partial class CircuitDeviceNode : INotifyPropertyChanged
{
    /// <summary>
    /// Enumerates the subtree below this node depth-first, optionally starting with the node itself.
    /// </summary>
    public IEnumerable<CircuitDeviceNode> EnumerateDescendants(bool includeSelf)
    {
        // Pre-order: the parent always comes before its children, in the order of Children.
        if (includeSelf)
        {
            yield return this;
        }
        foreach (CircuitDeviceNode child in Children)
        {
            // Passing true makes each child appear before its own subtree; nested iterators add
            // work per level, so deep trees cost more.
            foreach (CircuitDeviceNode descendant in child.EnumerateDescendants(true))
            {
                yield return descendant;
            }
        }
    }
}
