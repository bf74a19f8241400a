using BelveTix.Reports.Models;

namespace BelveTix.Reports.Device.Models
{
    /// <summary>
    /// Most defaults are true, so a new instance produces upper-case text, fixed precision and
    /// components grouped last unless changed. Report generators overwrite ReportColumns on the
    /// instance they are given.
    /// </summary>
    public class DeviceReportFormattingOptions
    {
        /// <summary>
        /// Whether to convert text to all caps
        /// </summary>
        public bool AllCaps { get; set; } = true;

        /// <summary>
        /// List of columns to include in the report output
        /// </summary>
        public List<ReportColumn> ReportColumns { get; set; } = new();

        /// <summary>
        /// If true, the data format is converted to a standard format. If false, the data format is left as is.
        /// This is used to ensure that the data is in a consistent format for the report.
        /// </summary>
        public bool SetPrecision { get; set; } = true;

        /// <summary>
        /// Whether to place assembly components in a separate group after all devices (true) 
        /// or interleave them with their main devices (false)
        /// </summary>
        public bool PlaceAssemblyComponentsLast { get; set; } = true;

        /// <summary>
        /// Whether to include assembly component details below/beside devices.
        /// When false, hides assembly components group and qty M column, substituting QtyV values.
        /// </summary>
        public bool IncludeAssemblyComponents { get; set; } = true;

/// <summary>
/// Whether worksheets should be saved to disk.
/// When false, worksheets remain in memory only.
/// </summary>
public bool SaveToFile { get; set; }

/// <summary>
/// Path used when saving worksheets if persistence is enabled.
/// </summary>
public string? OutputPath { get; set; }

/// <summary>
/// Optional project name injected into formatting output.
/// </summary>
public string? ProjectName { get; set; }

/// <summary>
/// Indicates whether a project header row should be created. Mirrors previous behaviour when true.
/// </summary>
public bool IncludeProjectHeader { get; set; }

/// <summary>
/// When true, the report title uses the block type/short description and the department name is omitted.
/// </summary>
public bool UseShortDescription { get; set; }

/// <summary>
/// Requested report width in width units (0.25 inch each). Null/zero leaves the report at its natural width.
/// When a positive target is set, width-proportional text wraps and the report is scaled to fit that width.
/// </summary>
public int? OverallReportWidthUnits { get; set; }

/// <summary>
/// True to drop any report column whose values are all empty across the report's rows.
/// </summary>
public bool RemoveEmptyColumns { get; set; }

/// <summary>
/// Optional thumbnail bitmaps keyed by symbol name (e.g. "pullstation") for the report's Symbol column.
/// When present and the Symbol column is included, these fixed bitmaps are used instead of any
/// worksheet/drawing lookup.
/// </summary>
public Dictionary<string, byte[]>? SymbolImages { get; set; }
    }
}
