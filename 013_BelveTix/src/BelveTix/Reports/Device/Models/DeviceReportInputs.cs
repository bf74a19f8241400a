/*
 * Holds the inputs for a device report: a query-side options object (drawing, handles, columns and
 * flags) and a render payload that carries device rows, optional assembly-component rows and the
 * formatting options. The render payload keeps components two ways, as one nullable list and as
 * lists keyed by a device id string. Several flags start out true, so a freshly built options
 * object already includes assembly components, places them last, applies precision and upper-cases
 * text.
 */
using BelveTix.Reports.Models;

namespace BelveTix.Reports.Device.Models;

public sealed class DeviceReportRenderPayload
{
    public String WorksheetBaseName { get; set; } = String.Empty;
    public DeviceReportVariant Variant { get; set; }
    public List<DeviceReportRow> Devices { get; set; } = new();
    /// <summary>
    /// Nullable, unlike Devices, so an absent component list stays distinct from an empty one.
    /// </summary>
    public List<DeviceReportRow>? AssemblyComponents { get; set; }
    public Dictionary<String, List<DeviceReportRow>> AssemblyComponentsByDeviceId { get; set; } = new();
    public DeviceReportFormattingOptions Options { get; set; } = new();
}

public class DeviceReportFormattingOptions
{
    public Boolean SaveToFile { get; set; }
    public String? OutputPath { get; set; }
    public String? ProjectName { get; set; }
    public Boolean IncludeProjectHeader { get; set; }
    public Boolean AllCaps { get; set; } = true;
    public Boolean UseShortDescription { get; set; }
    /// <summary>
    /// Null leaves the overall width unset, as opposed to a width of zero units.
    /// </summary>
    public Int32? OverallReportWidthUnits { get; set; }
    public List<ReportColumn> ReportColumns { get; set; } = new();
    public Boolean SetPrecision { get; set; } = true;
    public Boolean RemoveEmptyColumns { get; set; }
    public Boolean PlaceAssemblyComponentsLast { get; set; } = true;
    public Boolean IncludeAssemblyComponents { get; set; } = true;
    /// <summary>
    /// Null means no images are supplied; when given, images are keyed by string.
    /// </summary>
    public Dictionary<String, Byte[]>? SymbolImages { get; set; }
}

public class DeviceReportQueryOptions
{
    /// <summary>
    /// One shared static instance: every caller sees the same ReportColumns list, so changing it
    /// affects every later use. Its QueryColumnName values are query expressions rather than plain
    /// names, including a COUNT(*) aggregate aliased as Quantity.
    /// </summary>
    public static DeviceReportQueryOptions FingerprintQueryOptions = new()
    {
        ReportColumns = new List<ReportColumn>
        {
            new() { QueryColumnName = "et.DeviceId", ColumnName = "Device Id" },
            new() { QueryColumnName = "dt.PartNo", ColumnName = "Part No" },
            new() { QueryColumnName = "COUNT(*) AS Quantity", ColumnName = "Quantity" }
        }
    };

    public List<String>? HandlesList { get; set; }
    public Guid DrawingGuid { get; set; }
    public List<ReportColumn> ReportColumns { get; set; } = new();
    public Boolean IncludeExistingParts { get; set; } = true;
    public Boolean IncludeAssemblyComponents { get; set; } = true;
    public Boolean PlaceAssemblyComponentsLast { get; set; } = true;
    public Boolean EnforceExcludeFromLegend { get; set; } = true;
}
