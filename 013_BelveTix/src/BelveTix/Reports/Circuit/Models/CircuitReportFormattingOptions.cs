using BelveTix.Reports.Models;

namespace BelveTix.Reports.Circuit.Models
{
    /// <summary>
    /// Formatting options for circuit reports (Point-to-Point, Speaker Schedule, etc.)
    /// Controls how report data is formatted and output to different formats.
    /// </summary>
    public abstract class CircuitReportFormattingOptions
    {
        /// <summary>
        /// Whether to save the report to a file.
        /// </summary>
        public bool SaveToFile { get; set; }

        /// <summary>
        /// Output path for saved files.
        /// Only used if SaveToFile is true.
        /// </summary>
        public string? OutputPath { get; set; }

        /// <summary>
        /// Whether to include project header in the report.
        /// </summary>
        public bool IncludeProjectHeader { get; set; }


        /// <summary>
        /// Tells whether numbers are rounded to the precision settings below.
        /// </summary>
        public bool SetPrecision { get; set; } = true;

        /// <summary>
        /// Project name to display in the header.
        /// </summary>
        public string? ProjectName { get; set; } = string.Empty;

        /// <summary>
        /// Delimiter used in formatted strings (e.g., between circuit name and other info).
        /// </summary>
        public string? Delimiter { get; set; } = "-";

        /// <summary>
        /// Tells whether text in the report is shown in upper case.
        /// </summary>
        public bool AllCaps { get; set; }

        /// <summary>
        /// Whether to use short descriptions for device type column.
        /// </summary>
        public bool UseShortDescription { get; set; }

        /// <summary>
        /// Current precision for decimal formatting.
        /// </summary>
        public int CurrentPrecision { get; set; } = 3;

        /// <summary>
        /// Voltage precision for decimal formatting.
        /// </summary>
        public int VoltagePrecision { get; set; } = 2;

        /// <summary>
        /// Total width the report's columns share, in the units the layout uses.
        /// </summary>
        public double OverallReportWidthUnits { get; set; }

    }
}
