using System.Text.Json.Serialization;

namespace SytaRa;

/// <summary>
/// Represents the structure of a BOM JSON file.
/// </summary>
public class BomFile
{
    /// <summary>
    /// Gets or sets the unique identifier for the BOM.
    /// </summary>
    [JsonPropertyName("bomId")]
    public Guid BomId { get; set; }

    /// <summary>
    /// Gets or sets the name of the BOM.
    /// </summary>
    [JsonPropertyName("bomName")]
    public string? BomName { get; set; }

    /// <summary>
    /// Gets or sets the project zip code.
    /// </summary>
    [JsonPropertyName("projectZipCode")]
    public string? ProjectZipCode { get; set; }

    /// <summary>
    /// Gets or sets the project city.
    /// </summary>
    [JsonPropertyName("projectCity")]
    public string? ProjectCity { get; set; }

    /// <summary>
    /// Gets or sets the project state.
    /// </summary>
    [JsonPropertyName("projectState")]
    public string? ProjectState { get; set; }

    /// <summary>
    /// Gets or sets the construction type.
    /// </summary>
    [JsonPropertyName("constructionType")]
    public string? ConstructionType { get; set; }

    /// <summary>
    /// Gets or sets the occupancy classification.
    /// </summary>
    [JsonPropertyName("occupancyClassification")]
    public string? OccupancyClassification { get; set; }

    /// <summary>
    /// Gets or sets the project type.
    /// </summary>
    [JsonPropertyName("projectType")]
    public string? ProjectType { get; set; }

    /// <summary>
    /// Gets or sets the vertical.
    /// </summary>
    [JsonPropertyName("vertical")]
    public string? Vertical { get; set; }

    /// <summary>
    /// Gets or sets the list of devices.
    /// </summary>
    [JsonPropertyName("devices")]
    public List<Device>? Devices { get; set; }
}
