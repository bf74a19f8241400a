/*
 * A record pairing an id with an optional conduit number and segment label.
 */
namespace jalnenex.workingdb;

public class DynAssignedConduitId
{
    public Guid Id { get; set; }

    public int? DynConduitId { get; set; }

    public string? DynSegmentLabel { get; set; }
}
