/*
 * Building record with id, name, first address line and an optional Territory.
 */
namespace BelveTix.IxtaTo;

public class IxtaToBuilding
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Address1 { get; set; } = string.Empty;
    public Territory? Territory { get; set; }
}
