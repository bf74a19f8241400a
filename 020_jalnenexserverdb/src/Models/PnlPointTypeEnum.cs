/*
 * Holds one point type entry: an int id, a required name and an optional description.
 */
namespace jalnenex.serverdb.Models;

public class PnlPointTypeEnum
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }
}
