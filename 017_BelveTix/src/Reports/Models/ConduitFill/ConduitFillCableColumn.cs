/*
 * Describes one cable type shown as a conduit-fill column; the diameter is optional and the area
 * is kept as text.
 */
namespace BelveTix.Reports.Models.ConduitFill;

public sealed class ConduitFillCableColumn
{
    public string Model { get; set; } = string.Empty;
    public string CrossSectionArea { get; set; } = string.Empty;
    public decimal? NominalOutsideDiameter { get; set; }
    public string Label { get; set; } = string.Empty;
}
