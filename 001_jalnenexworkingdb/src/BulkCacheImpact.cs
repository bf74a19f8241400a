/*
 * Holds integer counters: two row tallies and four per-table delete counts, all defaulting to
 * zero.
 */
namespace jalnenex.workingdb;

public class BulkCacheImpact
{
    public int EntityRows { get; set; }
    public int SegmentRows { get; set; }

    public int CircuitsDeleted { get; set; }
    public int CircuitLimitsDeleted { get; set; }
    public int CircuitDevicesDeleted { get; set; }
    public int DeviceTypesDeleted { get; set; }
}
