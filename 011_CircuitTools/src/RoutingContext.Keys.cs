internal sealed partial class RoutingContext
{
    /// <summary>The connection form's id.</summary>
    internal System.Guid ConnForm_guid() => _id;

    /// <summary>The connection form's name.</summary>
    internal string ConnForm_name() => _name;

    /// <summary>The id of the drawing (external reference) the form stands in.</summary>
    internal System.Guid xref_guid() => _drawingId;

    /// <summary>The layer the node is grouped by.</summary>
    internal string GetLayerKey() => _layerName;
}

internal static class RoutingContextKeys
{
    /// <summary>True when there is no context (a NodeKey whose Key was never set) or it names no
    /// connection form, so it keys no node.</summary>
    internal static bool IsNull(this RoutingContext context) =>
        context == null || (context.ConnForm_guid() == System.Guid.Empty && string.IsNullOrEmpty(context.ConnForm_name()));
}
