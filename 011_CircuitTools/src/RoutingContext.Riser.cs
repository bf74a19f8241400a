using System;
using System.Collections.Generic;

/// <summary>
/// What the riser layout reads of a node's context: its circuits, its kind, its level and its panel
/// data. The graph builder fills them; a context that has none of them is a plain device node.
/// </summary>
internal sealed partial class RoutingContext
{
    private bool _isRiserPanel;
    private string _direction;

    /// <summary>The circuits that pass through the node.</summary>
    internal List<Guid> CircuitIds { get; set; }

    internal bool IsGroupNode { get; set; }

    internal bool IsRootNode { get; set; }

    internal bool IsTableNode { get; set; }

    internal bool IsDynamicPanelNode { get; set; }

    /// <summary>The level (floor elevation) the node stands on.</summary>
    internal decimal Level { get; set; }

    internal double Width
    {
        get => (double)_width;
        set => _width = (decimal)value;
    }

    /// <summary>The circuits that share a dynamic panel, with the group name each is drawn under.</summary>
    internal List<(Guid Id, string GroupName)> Siblings { get; set; }

    /// <summary>The kind of form a table node is drawn as.</summary>
    internal string FormType { get; set; }

    internal bool IsRiserPanel() => _isRiserPanel;

    /// <summary>The side a riser panel's lines leave from.</summary>
    internal string GetDirection() => _direction;
}
