/*
 * Shared formatting settings for circuit reports. The defaults are precision on, a "-" delimiter,
 * current precision 3, voltage precision 2 and file saving off.
 */
namespace BelveTix.Reports.Circuit.Models
{
    public abstract class CircuitReportFormattingOptions
    {
        public bool SetPrecision { get; set; } = true;
        public string ProjectName { get; set; } = string.Empty;
        public string Delimiter { get; set; } = "-";
        public int CurrentPrecision { get; set; } = 3;
        public int VoltagePrecision { get; set; } = 2;
        public bool SaveToFile { get; set; }
        /// <summary>
        /// The lump sum summary report passes this path to the writer only when SaveToFile is true.
        /// </summary>
        public string? OutputPath { get; set; }
        public bool IncludeProjectHeader { get; set; }
        public bool AllCaps { get; set; }
        public bool UseShortDescription { get; set; }

        /// <summary>
        /// Overall report width in units. 0 = disabled.
        /// </summary>
        public double OverallReportWidthUnits { get; set; } = 0;
    }
}
