/*
 * Maps a numeric system id to its display name.
 */
namespace jalnenex.workingdb
{
public class SystemsTable
{
    public SystemsTable()
    {
    }

    public long SystemId { get; set; }
    public string SystemName { get; set; }
}
}
