namespace BelveTix.Reports.Circuit.Models.PointToPoint;

/// <summary>
/// Strongly-typed payload for point-to-point rendering.
/// </summary>
public sealed class PointToPointRenderPayload
{
    /// <summary>
    /// Starts empty, never null, so renderers can enumerate it directly.
    /// </summary>
    public List<PointToPointRenderItem> Items { get; set; } = [];
}
