/*
 * Defines data shapes for devices. Device maps each property to a camelCase JSON name through
 * JsonPropertyName, including chartColorRGB, whose C# name is already lower-case. DeviceRow
 * flattens one device line together with its bill-of-materials and project details. It has no JSON
 * attributes, so serializers use its property names as they are. Device's Qty and DeviceRow's
 * PartQuantityInBom are plain ints with no range checks.
 */
using System.Text.Json.Serialization;

namespace SytaRa
{
    public class Device
    {
        [JsonPropertyName("deviceId")]
        public Guid DeviceId { get; set; }

        [JsonPropertyName("qty")]
        public int Qty { get; set; }

        [JsonPropertyName("manufacturerName")]
        public string? ManufacturerName { get; set; }

        [JsonPropertyName("partNo")]
        public string? PartNo { get; set; }

        [JsonPropertyName("model")]
        public string? Model { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("categoryName")]
        public string? CategoryName { get; set; }

        // Drawing-side fields of a device-count row (see AnalyticsHelper.CreateBomFile).
        [JsonPropertyName("deviceName")]
        public string? DeviceName { get; set; }

        [JsonPropertyName("objectHandle")]
        public string? ObjectHandle { get; set; }

        [JsonPropertyName("uType")]
        public string? UType { get; set; }

        [JsonPropertyName("layer")]
        public string? Layer { get; set; }

        [JsonPropertyName("chartColorRGB")]
        public string? chartColorRGB { get; set; }

        [JsonPropertyName("chartLineType")]
        public string? ChartLineType { get; set; }
    }

    /// <summary>
    /// Each row repeats the BOM and project fields next to a single device's fields, so one row
    /// stands alone without a join. For example, three devices in one BOM give three rows with the
    /// same BomId.
    /// </summary>
    public class DeviceRow
    {
        public Guid BomId { get; set; }
        public string? BomName { get; set; }
        public string? ProjectZipCode { get; set; }
        public string? ProjectCity { get; set; }
        public string? ProjectState { get; set; }
        public string? ConstructionType { get; set; }
        public string? OccupancyClassification { get; set; }
        public string? ProjectType { get; set; }
        public string? Vertical { get; set; }
        public Guid DeviceId { get; set; }
        public string? PartNumber { get; set; }
        public string? ManufacturerName { get; set; }
        public string? Model { get; set; }
        public string? Description { get; set; }
        public string? Category { get; set; }
        public int PartQuantityInBom { get; set; }
    }
}
