/*
 * Stores one function value as an int id, a required name and an optional description.
 */
namespace jalnenex.serverdb.Models;

public class PnlFunctionValuesEnum
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }
}
