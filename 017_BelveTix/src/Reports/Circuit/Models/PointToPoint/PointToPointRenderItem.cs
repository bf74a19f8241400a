/*
 * Pairs one point-to-point row with the query and formatting options that accompany it.
 */
namespace BelveTix.Reports.Circuit.Models.PointToPoint;

public sealed class PointToPointRenderItem
{
    public PointToPointRow Data { get; set; } = new();
    public PointToPointQueryOptions QueryOptions { get; set; } = new();
    public PointToPointFormattingOptions Options { get; set; } = new();
}
