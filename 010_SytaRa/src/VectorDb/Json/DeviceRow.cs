/*
 * One device line of a bill of materials, carrying the project header fields on every row.
 * CreateBomFile replaces null header values, except BomName, with empty strings.
 */
namespace SytaRa.VectorDb.Json;

public class DeviceRow
{
    public string? BomId { get; set; }
    public string? BomName { get; set; }
    public string? ProjectZipCode { get; set; }
    public string? ProjectCity { get; set; }
    public string? ProjectState { get; set; }
    public string? ConstructionType { get; set; }
    public string? OccupancyClassification { get; set; }
    public string? ProjectType { get; set; }
    public string? Vertical { get; set; }
    public string DeviceName { get; set; }
    public int DeviceQty { get; set; }
    public string ShapeHandle { get; set; }
    public string CsetColor { get; set; }
    /// <summary>
    /// Defaults to an empty string, so the grouping key in CreateBomFile does not get a null style
    /// unless one is assigned.
    /// </summary>
    public string UType { get; set; } = "";
    public string CsetId { get; set; }
    public string Layer { get; set; }
}
