/*
 * Holds one conduit size entry with a Guid key, a required size string, and an optional inner
 * diameter, name, description and area. It has no navigation to other entities.
 */
namespace jalnenex.serverdb.Models;

public class ConduitTable
{
    private Guid _conduitId;
    private string _size;
    private decimal? _innerDiameterIn;
    private string _name;
    private string _description;
    private double? _dynTotalArea;

    public Guid ConduitId { get => _conduitId; set => _conduitId = value; }
    public string Size { get => _size; set => _size = value; }
    public decimal? InnerDiameterIn { get => _innerDiameterIn; set => _innerDiameterIn = value; }
    public string? Name { get => _name; set => _name = value; }
    public string? Description { get => _description; set => _description = value; }
    /// <summary>
    /// DynTotalArea is double? while InnerDiameterIn is decimal?, so arithmetic that mixes them
    /// needs an explicit cast.
    /// </summary>
    public double? DynTotalArea { get => _dynTotalArea; set => _dynTotalArea = value; }
}
