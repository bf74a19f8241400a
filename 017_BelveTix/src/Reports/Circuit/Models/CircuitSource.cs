/*
 * Describes one circuit source, a panel located by entity handle and drawing. It carries drawing
 * and sheet details, part and model numbers, and the circuits grouped under it.
 */
namespace BelveTix.Reports.Circuit.Models
{
public class CircuitSource
    {
        public string EntityHandle { get; set; } = string.Empty;
        public Guid DrawingId { get; set; }
        public string PanelName { get; set; } = string.Empty;
        public string NodeName { get; set; } = string.Empty;
        public string PartType { get; set; } = string.Empty;
        /// <summary>
        /// Empty by default; the lump sum summary adds it to the source label only when it is
        /// non-empty.
        /// </summary>
        public string SourceDevicePartNo { get; set; } = string.Empty;
        public string ModelNumber { get; set; } = string.Empty;
        public string DrawingNumber { get; set; } = string.Empty;
        public string SheetNumber { get; set; } = string.Empty;
        public string? OutputDevType { get; set; }
        public string CircuitTemplate { get; set; } = string.Empty;
        public int ChildCount { get; set; }
        public decimal? EstimatedWarnVoltage { get; set; }
        public List<CircuitReportData> Circuits { get; set; } = new();
    }
}
